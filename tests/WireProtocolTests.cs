/*
 * Tests that BigEndianSizePrefixedWireProtocol writes each message as a four-byte big-endian
 * length followed by its body, reads the messages back in the same order, and throws IpcException
 * on a broken frame. StreamBytes wraps one stream for both writing and reading, so both share a
 * single position.
 */
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Xunit;

namespace Google.Play.Games.Ipc.Tests
{
    public class WireProtocolTests
    {
        private readonly BigEndianSizePrefixedWireProtocol _protocol =
            new BigEndianSizePrefixedWireProtocol(Logger.ForTag("test"));

        [Fact]
        public async Task MessagesRoundTrip()
        {
            var stream = new MemoryStream();
            var bytes = new StreamBytes(stream);
            byte[] small = { 1, 2, 3 };
            // The 10000-byte body has a nonzero last byte, so the round trip proves the tail was
            // read, not just zeros.
            byte[] large = new byte[10000];
            large[9999] = 7;

            await _protocol.WriteAsync(bytes, small, CancellationToken.None);
            await _protocol.WriteAsync(bytes, large, CancellationToken.None);
            // Rewind so the reads start at the first frame; without this, reading would begin at
            // the end of the stream.
            stream.Position = 0;

            // A body of 3 bytes is prefixed with the length 3 in big-endian order: 00 00 00 03.
            Assert.Equal(new byte[] { 0, 0, 0, 3 }, stream.ToArray().Take(4));
            Assert.Equal(small, await _protocol.ReadAsync(bytes, CancellationToken.None));
            // This read starts right after the first frame's 4 + 3 = 7 bytes.
            Assert.Equal(large, await _protocol.ReadAsync(bytes, CancellationToken.None));
        }

        [Theory]
        [InlineData(new byte[] { 0, 0 })] // ends before the length
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })] // negative length
        [InlineData(new byte[] { 0, 0, 0, 10, 1, 2, 3 })] // ends inside the body
        public async Task BrokenFrameThrows(byte[] frame)
        {
            var bytes = new StreamBytes(new MemoryStream(frame));
            await Assert.ThrowsAsync<IpcException>(
                () => _protocol.ReadAsync(bytes, CancellationToken.None));
        }

        private sealed class StreamBytes : IAsyncByteReader, IAsyncByteWriter
        {
            private readonly Stream _stream;

            public StreamBytes(Stream stream) => _stream = stream;

            public Task<int> ReadAsync(byte[] buffer, int offset, int length,
                CancellationToken token) => _stream.ReadAsync(buffer, offset, length, token);

            public Task WriteAsync(byte[] buffer, CancellationToken token) =>
                _stream.WriteAsync(buffer, 0, buffer.Length, token);
        }
    }
}
