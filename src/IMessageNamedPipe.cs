using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// The server end of a message-mode named pipe.
    /// </summary>
    public interface IMessageNamedPipe : IDisposable
    {
        string PipeName { get; }

        Task ConnectNamedPipeAsync(CancellationToken cancellationToken);

        Task<int> ReadAsync(byte[] buffer, int start, int count, CancellationToken token);

        Task WriteAsync(byte[] buffer, int start, int count, CancellationToken token);
    }
}
