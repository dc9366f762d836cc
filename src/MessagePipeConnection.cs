using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// It maintains a connection to the named pipe and offers methods to read
    /// and write message containing a header and body.
    /// </summary>
    public class MessagePipeConnection : IMessageTransport, IAsyncByteWriter, IAsyncByteReader
    {
        private readonly Logger _log;
        /// <summary>
        /// This one source drives the connect wait and its timeout, and is cancelled on disconnect;
        /// once cancelled, OpenAsync can never run again.
        /// </summary>
        private readonly CancellationTokenSource _connectionCanceler = new CancellationTokenSource();
        private IMessageNamedPipe _namedPipe;
        /// <summary>
        /// Both flags are plain fields with no locking, so changes from separate threads are not
        /// ordered.
        /// </summary>
        private bool _connected;
        private bool _disposed;

        public MessagePipeConnection(IMessageNamedPipe namedPipe, string tag = null)
        {
            _namedPipe = Require.NotNull(namedPipe);
            _log = tag != null ? Logger.ForTag(tag) : Logger.For<MessagePipeConnection>();
        }

        /// <summary>
        /// Occurs when the connection was connected or disconnected.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// A flag indicates if the connection is connected.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set
            {
                // Events fire only on a real change, so repeated failures raise one disconnect.
                if (_connected == value)
                {
                    return;
                }
                _connected = value;
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(value));
                // Dropping the connection cancels any pending connect wait; during disposal
                // Dispose does that cancel itself.
                if (!value && !_disposed)
                {
                    _connectionCanceler.Cancel();
                }
            }
        }

        /// <summary>
        /// Opens the named pipe and waits for a connection.
        /// </summary>
        /// <returns>A task that represents the asynchronous connect operation.</returns>
        /// <exception cref="ObjectDisposedException">Thrown to indicate the connect
        /// operation was cancelled.</exception>
        public async Task OpenAsync(TimeSpan timeout = default(TimeSpan))
        {
            // A cancelled source cannot be reset, so after a disconnect, timeout or dispose a new
            // connection object is needed.
            if (_connectionCanceler.IsCancellationRequested)
            {
                throw new ObjectDisposedException(
                    "ConnectedNamedPipeAsync already cancelled. Stopping operation.");
            }
            try
            {
                _log.Info($"Waiting for connection to named pipe to the service...");
                if (timeout > TimeSpan.Zero)
                {
                    // A zero or negative timeout means wait with no limit. CancelAfter is never
                    // undone, so it can fire after a connect succeeds, and the connection then
                    // cannot be reopened.
                    _connectionCanceler.CancelAfter(timeout);
                }
                await _namedPipe.ConnectNamedPipeAsync(_connectionCanceler.Token);
                Connected = true;
            }
            catch (SystemException e)
            {
                _log.Error($"Failed to connect: {e}");
                throw;
            }
        }

        /// <summary>
        /// Reads data from the named pipe.
        /// </summary>
        /// <param name="buffer">The buffer read from the pipe.</param>
        /// <param name="offset">The offset into the buffer at which to begin copying data
        /// from the named pipe.</param>
        /// <param name="length">The number of bytes to read.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to monitor for
        /// cancellation requests.</param>
        /// <returns>A task that represents the asynchronous operation to read.</returns>
        /// <exception cref="IpcException">Thrown when the connection has been closed.</exception>
        public async Task<int> ReadAsync(
            byte[] buffer, int offset, int length, CancellationToken token)
        {
            Check.NotNull(_namedPipe, "Named pipe has not been initialized or has been disposed.");
            if (!Connected)
            {
                throw new IpcException("Failed to read because connection is closed");
            }

            int bytesRead;
            try
            {
                bytesRead = await _namedPipe.ReadAsync(buffer, offset, length, token);
            }
            // Don't treat OperationCancelledException as an error log
            catch (OperationCanceledException)
            {
                _log.Info($"Cancelled read from the named pipe.");
                throw;
            }
            catch (SystemException e)
            {
                _log.Error($"Failed to read from named pipe: {e}.");
                // An IO failure is returned as 0 bytes and closes the connection, so callers must
                // treat 0 as end of stream, not an exception.
                Connected = false;
                return 0;
            }
            // A 0-byte read means the other end closed the pipe; it marks the connection closed
            // like an error.
            if (bytesRead <= 0)
            {
                _log.Warn($"Read failed since it read {bytesRead} bytes.");
                Connected = false;
                bytesRead = 0;
            }
            return bytesRead;
        }

        /// <summary>
        /// Writes the encapsulated frame to the named pipe.
        /// </summary>
        /// <param name="buffer">The buffer to write to named pipe.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to monitor for
        /// cancellation
        /// requests.</param>
        /// <exception cref="IpcException">Thrown when the connection has been closed.</exception>
        public async Task WriteAsync(byte[] buffer, CancellationToken token)
        {
            Check.NotNull(_namedPipe, "Named pipe has not been initialized or has been disposed.");
            if (!Connected)
            {
                throw new IpcException("Failed to write because connection is closed");
            }

            try
            {
                await _namedPipe.WriteAsync(buffer, 0, buffer.Length, token);
            }
            catch (SystemException e)
            {
                // The cause is reported as an IpcException, so callers catch one type for read and
                // write failures.
                Connected = false;
                throw new IpcException("connection is closed: " + e.Message);
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Set before cleanup, so a pending read or write that fails as the pipe is
                // disposed does not cancel the source that Dispose tears down.
                _disposed = true;
                _connectionCanceler.Cancel();
                // Ignore the cancellation exceptions, if there's any:
                // https://docs.microsoft.com/en-us/previous-versions/dd997364(v=vs.110)
                _connectionCanceler.Dispose();

                Interlocked.Exchange(ref _namedPipe, null)?.Dispose();
            }
        }
    }
}
