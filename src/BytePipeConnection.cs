/*
 * Turns a named pipe into a connection that waits for one client, then passes reads and writes
 * through while Connected is true. Any failure or empty read sets Connected to false. That raises
 * ConnectionStatusChanged and cancels the shared token source, and from then on OpenAsync refuses
 * to run. Dispose cancels and releases the pipe only once.
 */
using Google.Hpe.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Provides two-way reads and writes of bytes.
    /// </summary>
    public class BytePipeConnection : IMessageTransport, IAsyncByteWriter, IAsyncByteReader, IDisposable
    {
        private readonly Logger _log;

        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// One token source serves the connection wait, its optional timeout and the disconnect
        /// signal. A cancelled source cannot be reset.
        /// </summary>
        private readonly CancellationTokenSource _connectionCanceler =
            new CancellationTokenSource();
        private IByteNamedPipe _namedPipe;
        private bool _connected = false;
        public bool Connected
        {
            get { return _connected;}
            // The event fires only on a real change. The cancel is skipped after Dispose because
            // Cancel on a disposed source throws ObjectDisposedException.
            private set
            {
                if (_connected != value)
                {
                    _connected = value;
                    ConnectionStatusChanged?.Invoke(this,
                        new ConnectionStatusChangedEventArgs(value));

                    if (!value && !_disposed)
                    {
                        _connectionCanceler.Cancel();
                    }
               }
            }
        }

        public BytePipeConnection(IByteNamedPipe namedPipe, string tag = null)
        {
            _namedPipe = Require.NotNull(namedPipe);
            _log = null != tag ? Logger.ForTag(tag) : Logger.For<BytePipeConnection>();
        }

        /// <summary>
        /// The default zero timeout means wait indefinitely. A positive timeout ends the wait with
        /// OperationCanceledException, which is a SystemException, so it is logged and rethrown.
        /// </summary>
        public async Task OpenAsync(TimeSpan timeout = new TimeSpan())
        {
            if (_connectionCanceler.IsCancellationRequested)
            {
                throw new ObjectDisposedException(
                    "ConnectedNamedPipeAsync already cancelled. Stopping operation.");
            }

            try
            {
                _log.Info("Waiting for connection to named pipe to the service...");

                if (timeout > TimeSpan.Zero)
                {
                    _connectionCanceler.CancelAfter(timeout);
                }

                await _namedPipe.WaitForConnectionAsync(_connectionCanceler.Token);
                Connected = true;
            }
            catch (SystemException e)
            {
                _log.Error($"Failed to connect: {e}");
                throw;
            }
        }

        /// <summary>
        /// A 0 return means the connection is gone, which matches how the framing reader treats
        /// reads of 0 or less as a closed stream.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int length,
            CancellationToken token)
        {
            Check.NotNull(_namedPipe,
                "Named pipe has not been initialized or has been disposed.");

            if (!Connected)
            {
                throw new IpcException("Failed to read because connection is closed");
            }
            int numBytesRead;
            try
            {
                numBytesRead = await _namedPipe.ReadAsync(buffer, offset, length, token);
            }
            catch (OperationCanceledException)
            {
                _log.Info("Cancelled read from the named pipe.");
                throw;
            }
            catch (SystemException e)
            {
                _log.Error($"Failed to read from named pipe: {e}.");
                Connected = false;
                return 0;
            }
            if (numBytesRead <= 0)
            {
                _log.Warn($"Read failed since it read {numBytesRead} bytes.");
                Connected = false;
                numBytesRead = 0;
            }
            return numBytesRead;
        }

        public async Task WriteAsync(byte[] buffer, CancellationToken token)
        {
            Check.NotNull(_namedPipe,
                "Named pipe has not been initialized or has been disposed.");

            if (!Connected)
            {
                throw new IpcException("Failed to write because connection is closed");
            }
            try
            {
                await _namedPipe.WriteAsync(buffer, 0, buffer.Length, token);
            } catch (SystemException e)
            {
                Connected = false;
                throw new IpcException("connection is closed: " + e.Message);
            }
        }

        private bool _disposed = false;

        public void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set first, so a later Connected change from an in-flight read does
                // not call Cancel on the disposed source.
                _disposed = true;
                _connectionCanceler.Cancel();
                _connectionCanceler.Dispose();
                // Swapping in null makes later reads and writes fail the null check, and it
                // ensures the pipe is disposed only once.
                Interlocked.Exchange(ref _namedPipe, null)?.Dispose();
            }
        }
    }
}
