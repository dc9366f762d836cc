/*
 * Puts the server end of a byte-mode pipe behind async calls, so a connection can run over it and
 * the tests can swap in an in-memory fake.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// The server end of a byte-mode named pipe.
    /// </summary>
    public interface IByteNamedPipe : IDisposable
    {
        string PipeName { get; }

        bool IsDisposed { get; }

        Task WaitForConnectionAsync(CancellationToken cancellationToken);

        Task<int> ReadAsync(byte[] buffer, int start, int count,
            CancellationToken cancellationToken = default);

        Task WriteAsync(byte[] buffer, int start, int count,
            CancellationToken cancellationToken = default);

        void Disconnect();
    }
}
