/*
 * Runs the same connection cases against BytePipeConnection and MessagePipeConnection, each
 * wrapping an in-memory FakePipe that implements both pipe interfaces. The cases take a connection
 * through open, write, read, end of stream, failure and dispose. They check the bytes handed to
 * the pipe, the Connected flag and the ConnectionStatusChanged events raised. The messageMode flag
 * picks the class in Connect.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Google.Play.Games.Ipc.Tests
{
    // The same cases for both connections, each over a fake pipe.
    public class ConnectionTests
    {
        /// <summary>
        /// After opening, a write passes its bytes to the pipe unchanged and a read returns what
        /// the pipe holds: 2 bytes into an 8-byte buffer.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task OpenedConnectionReadsAndWrites(bool messageMode)
        {
            var pipe = new FakePipe { Incoming = new byte[] { 4, 5 } };
            var events = new List<bool>();
            using IMessageTransport connection = Connect(pipe, messageMode);
            // Attached before OpenAsync so that the opening event is recorded; the list ends as
            // exactly one true.
            connection.ConnectionStatusChanged += (s, e) => events.Add(e.Connected);

            await connection.OpenAsync();
            await connection.WriteAsync(new byte[] { 1, 2, 3 }, CancellationToken.None);
            var buffer = new byte[8];
            int read = await connection.ReadAsync(buffer, 0, 8, CancellationToken.None);

            Assert.True(connection.Connected);
            Assert.Equal(new[] { true }, events);
            // Written equals the input exactly, so neither connection adds bytes of its own to a
            // write.
            Assert.Equal(new byte[] { 1, 2, 3 }, pipe.Written);
            Assert.Equal(2, read);
            Assert.Equal(new byte[] { 4, 5 }, buffer.Take(2));
        }

        /// <summary>
        /// Four cases: the read ends either because Incoming is empty (the pipe returns 0) or
        /// because the pipe throws an IOException.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public async Task EndOrFailedReadDisconnectsOnce(bool messageMode, bool readFails)
        {
            var pipe = new FakePipe { Failure = readFails ? new IOException("broken") : null };
            var events = new List<bool>();
            using IMessageTransport connection = Connect(pipe, messageMode);
            // Before OpenAsync, a read throws IpcException rather than touching the pipe's data.
            await Assert.ThrowsAsync<IpcException>(
                () => connection.ReadAsync(new byte[1], 0, 1, CancellationToken.None));
            await connection.OpenAsync();
            // Attached after opening, so only the disconnect is recorded.
            connection.ConnectionStatusChanged += (s, e) => events.Add(e.Connected);

            // Both endings surface as 0 bytes read; in the failing case the IOException does not
            // reach the caller.
            Assert.Equal(0, await connection.ReadAsync(new byte[1], 0, 1, CancellationToken.None));

            Assert.False(connection.Connected);
            Assert.Equal(new[] { false }, events);
            // Once disconnected, reads and writes throw, and the unchanged event list shows no
            // second disconnect event.
            await Assert.ThrowsAsync<IpcException>(
                () => connection.ReadAsync(new byte[1], 0, 1, CancellationToken.None));
            await Assert.ThrowsAsync<IpcException>(
                () => connection.WriteAsync(new byte[1], CancellationToken.None));
            Assert.Equal(new[] { false }, events);
        }

        /// <summary>
        /// ThrowsAsync requires the exact type, so the pipe's IOException must come back as
        /// IpcException.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FailedWriteThrowsAndDisconnects(bool messageMode)
        {
            var pipe = new FakePipe();
            using IMessageTransport connection = Connect(pipe, messageMode);
            await connection.OpenAsync();
            // Set only after opening, so OpenAsync itself succeeds.
            pipe.Failure = new IOException("broken");

            await Assert.ThrowsAsync<IpcException>(
                () => connection.WriteAsync(new byte[1], CancellationToken.None));
            Assert.False(connection.Connected);
        }

        /// <summary>
        /// Disposing the connection also disposes its pipe, and OpenAsync afterwards throws
        /// ObjectDisposedException.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task OpenAfterDisposeThrows(bool messageMode)
        {
            var pipe = new FakePipe();
            IMessageTransport connection = Connect(pipe, messageMode);
            connection.Dispose();

            await Assert.ThrowsAsync<ObjectDisposedException>(() => connection.OpenAsync());
            Assert.True(pipe.IsDisposed);
        }

        private static IMessageTransport Connect(FakePipe pipe, bool messageMode) =>
            messageMode
                ? new MessagePipeConnection(pipe)
                : (IMessageTransport)new BytePipeConnection(pipe);

        // Reads Incoming once and then reports the end; fails every read and write while
        // Failure is set.
        private sealed class FakePipe : IByteNamedPipe, IMessageNamedPipe
        {
            /// <summary>
            /// Consumed by the first read; later reads return 0, which the connections treat as the
            /// end.
            /// </summary>
            public byte[] Incoming = new byte[0];
            public Exception Failure;
            /// <summary>
            /// Records each written buffer whole, ignoring start and count.
            /// </summary>
            public readonly List<byte> Written = new List<byte>();

            public string PipeName => "fake";

            public bool IsDisposed { get; private set; }

            /// <summary>
            /// Completes at once, so OpenAsync never waits on this fake.
            /// </summary>
            public Task WaitForConnectionAsync(CancellationToken cancellationToken) =>
                Task.CompletedTask;

            public Task ConnectNamedPipeAsync(CancellationToken cancellationToken) =>
                Task.CompletedTask;

            public Task<int> ReadAsync(byte[] buffer, int start, int count,
                CancellationToken cancellationToken = default)
            {
                // Thrown from the call itself rather than returned as a faulted task.
                if (Failure != null)
                {
                    throw Failure;
                }
                // With Incoming { 4, 5 } and count 8, this gives 2.
                int read = Math.Min(count, Incoming.Length);
                Array.Copy(Incoming, 0, buffer, start, read);
                // Emptied, so the next read returns 0.
                Incoming = new byte[0];
                return Task.FromResult(read);
            }

            public Task WriteAsync(byte[] buffer, int start, int count,
                CancellationToken cancellationToken = default)
            {
                if (Failure != null)
                {
                    throw Failure;
                }
                // Adds the whole buffer even when count is smaller.
                Written.AddRange(buffer);
                return Task.CompletedTask;
            }

            public void Disconnect() { }

            /// <summary>
            /// Only records the call, so the test can check that the connection disposed its pipe.
            /// </summary>
            public void Dispose() => IsDisposed = true;
        }
    }
}
