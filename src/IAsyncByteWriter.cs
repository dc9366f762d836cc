using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    public interface IAsyncByteWriter
    {
        /// <summary>
        /// Writes the whole buffer.
        /// </summary>
        Task WriteAsync(byte[] buffer, CancellationToken token);
    }
}
