/*
 * Creates a server-side named pipe that can both read and write, then forwards connection waits,
 * reads and writes straight to it. Disconnect drains pending output before dropping the client.
 * Dispose releases the stream once, and IsDisposed reports whether that has happened.
 */
using Google.Hpe.Utils;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
// A wrapper/abstraction for NamedPipeServerStream.
    // This is mainly so that larger classes that contain an indirect
    // instance of NamedPipeServerStream can replaced it with a member
    // who is tied to a mock NamedPipeServerStream, to get around
    // NamedPipeServerStream being sealed and not virtual.
    internal class ByteNamedPipe : IByteNamedPipe
    {
        public string PipeName { get; }

        private AtomicBoolean _disposedValue;
        private readonly NamedPipeServerStream _server;
        private const int BufferSizeInBytes = 4096;
        public ByteNamedPipe(string pipeName, int maxConcurrentConnections = 1)
        {
            PipeName = Require.NotNull(pipeName);

            // Only one access rule is added, and it grants full control to the account the process
            // runs as.
            PipeSecurity pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));

            // Byte mode keeps no message boundaries, so callers must frame their own data.
            // Asynchronous mode lets the awaited read, write and wait calls run without tying up a
            // thread. maxConcurrentConnections caps how many server instances may share this pipe
            // name.
            _server = new NamedPipeServerStream(pipeName,
                PipeDirection.InOut, maxConcurrentConnections,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                inBufferSize:BufferSizeInBytes, outBufferSize: BufferSizeInBytes,
                pipeSecurity);
        }

        public async Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            await _server.WaitForConnectionAsync(cancellationToken);
        }

        public async Task<int> ReadAsync(byte[] buffer, int start, int count,
            CancellationToken cancellationToken = default)
        {
            return await _server.ReadAsync(buffer, start, count, cancellationToken);
        }

        public async Task WriteAsync(byte[] buffer, int start, int count,
            CancellationToken cancellationToken = default)
        {
            await _server.WriteAsync(buffer, start, count, cancellationToken);
        }

        public void Disconnect()
        {
            // Skips everything when no client is connected. Otherwise Flush pushes out buffered
            // bytes, and WaitForPipeDrain blocks until the client has read them, so data already
            // written is not lost when the pipe disconnects.
            if (_server.IsConnected)
            {
                _server.Flush();
                _server.WaitForPipeDrain();
                _server.Disconnect();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The shared flag lets the stream be disposed only on the call that finds it not yet
            // set.
            if (!_disposedValue.GetAndSet(true))
            {
                if (disposing)
                {
                    _server.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // Do not change this code.
            // Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }

        public bool IsDisposed
        {
            get { return _disposedValue.Value; }
        }
    }
}
