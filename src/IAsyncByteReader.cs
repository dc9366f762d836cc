using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    public interface IAsyncByteReader
    {
        /// <summary>
        /// Reads up to length bytes into the buffer at offset; returns how many were read, 0 when
        /// the connection is closed.
        /// </summary>
        Task<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken token);
    }
}
