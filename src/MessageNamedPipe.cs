using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Named pipe implementation with messages transport.
    /// </summary>
    public class MessageNamedPipe : IMessageNamedPipe
    {
        private const int BufferSizeInBytes = 1000; // 1000 byte

        private static readonly Logger _log = Logger.ForEnclosingType();

        private NamedPipeServerStream _server;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageNamedPipe"/> class.
        /// </summary>
        /// <param name="pipeName">The name of the named pipe.</param>
        public MessageNamedPipe(string pipeName, int bufferSize = BufferSizeInBytes)
        {
            // The only allow rule names the current user's SID, so other accounts cannot open this
            // pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            try
            {
                // One instance, message mode and overlapped IO: one client per pipe, whole
                // messages, and reads that CancellableReadAsync can cancel through CancelIoEx.
                _server = new NamedPipeServerStream(Require.NotNull(pipeName),
                    PipeDirection.InOut, 1, PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous, bufferSize, bufferSize, pipeSecurity);
                PipeName = pipeName;
            }
            catch (SystemException e)
            {
                _log.Error($"failed to initialize: {e}");
                // The error is logged and rethrown, so a failed construction never yields a
                // half-built pipe.
                throw;
            }
        }

        /// <summary>
        /// Gets the name of the named pipe.
        /// </summary>
        /// <value>The name of the named pipe.</value>
        public string PipeName { get; private set; }

        /// <summary>
        /// Waits for connection to the named pipe.
        /// </summary>
        /// <seealso cref="IMessageNamedPipe"/>.
        public Task ConnectNamedPipeAsync(CancellationToken cancellationToken)
        {
            return _server.WaitForConnectionAsync(cancellationToken);
        }

        /// <summary>
        /// Read data from the named pipe.
        /// </summary>
        /// <seealso cref="IMessageNamedPipe"/>.
        public Task<int> ReadAsync(byte[] buffer, int start, int count, CancellationToken token)
        {
            return _server.CancellableReadAsync(buffer, start, count, token);
        }

        public void Dispose()
        {
            // Exchange takes the stream exactly once, so repeated or concurrent Dispose calls
            // close it at most once; later reads and writes then hit a null stream.
            Interlocked.Exchange(ref _server, null)?.Close();
        }

        public Task WriteAsync(byte[] buffer, int start, int count, CancellationToken token)
        {
            return _server.CancellableWriteAsync(buffer, start, count, token);
        }
    }
}
