using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    // Simple IPC wire protocol:
    // <length -- 4 bytes as a big-endian 32-bit signed integer>
    // <message; length as specified above.>
    // Assumes the platform where this code is running is little-endian and does big-endian conversion if needed.
    public class BigEndianSizePrefixedWireProtocol : IMessageWireProtocol<byte[]>
    {
        /// <summary>
        /// Required at construction; ReadAsync logs each announced frame length through it.
        /// </summary>
        private readonly Logger _log;

        public BigEndianSizePrefixedWireProtocol(Logger log)
        {
            _log = Require.NotNull(log);
        }

        public async Task WriteAsync(IAsyncByteWriter byteWriter, byte[] bytes, CancellationToken token)
        {
            Require.NotNull(byteWriter);
            Require.NotNull(bytes);
            // BitConverter yields host byte order, so the reversal below keeps the wire big-endian
            // on any host. A 300-byte message gets the prefix 00 00 01 2C.
            byte[] lengthBytes = BitConverter.GetBytes(bytes.Length);
            // Convert to big endian.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(lengthBytes);
            }

            // The prefix must go out before the payload, because the reader takes exactly four
            // bytes to size the message.
            await byteWriter.WriteAsync(lengthBytes, token);
            await byteWriter.WriteAsync(bytes, token);
        }

        public async Task<byte[]> ReadAsync(IAsyncByteReader byteReader, CancellationToken token)
        {
            Require.NotNull(byteReader);
            byte[] frameLengthBuffer = new byte[ReservedBytesForFrameLength];
            // The system is only 32-bit, so 32-bits is all we ever need
            if (!await FillBufferAsync(byteReader, frameLengthBuffer, token))
            {
                throw new IpcException("connection is closed");
            }
            // Convert from big endian.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(frameLengthBuffer);
            }
            int numBytes = BitConverter.ToInt32(frameLengthBuffer, 0);
            // A corrupt prefix can decode as negative; rejecting it here keeps that value out of
            // the allocation below.
            if (numBytes < 0)
            {
                throw new IpcException($"Invalid frame length: {numBytes}");
            }
            _log.Info($"Reading incoming message with frame buffer size: {numBytes}");

            // The buffer grows as data arrives, up to the announced frame length.
            byte[] buffer = new byte[Math.Min(numBytes, InitialFrameBufferSizeInBytes)];
            int numBytesRead = 0;
            while (numBytesRead < numBytes)
            {
                if (numBytesRead == buffer.Length)
                {
                    // Growth doubles but stops at the announced length, so the returned array is
                    // exactly numBytes long. For 10000 bytes the sizes are 4096, 8192, then 10000.
                    // The long product cannot overflow before the cap.
                    Array.Resize(ref buffer, (int)Math.Min(numBytes, 2L * buffer.Length));
                }
                int numBytesReadNow = await byteReader.ReadAsync(buffer, numBytesRead,
                    buffer.Length - numBytesRead, token);
                // End of stream mid-frame is an error; a partial message is never returned.
                if (numBytesReadNow <= 0)
                {
                    throw new IpcException("Stream is closed");
                }
                numBytesRead += numBytesReadNow;
            }

            return buffer;
        }

        /// <summary>
        /// Returns false instead of throwing when the stream ends early, leaving the error to the
        /// caller.
        /// </summary>
        private async Task<bool> FillBufferAsync(IAsyncByteReader byteReader, byte[] buffer,
                CancellationToken token)
        {
            int numBytesRead = 0;
            while (numBytesRead < buffer.Length)
            {
                int numBytesReadNow = await byteReader.ReadAsync(buffer, numBytesRead,
                    buffer.Length - numBytesRead, token);
                // If we can't read any more, can't fill the buffer.
                if (numBytesReadNow <= 0)
                {
                    return false;
                }
                numBytesRead += numBytesReadNow;
            }
            return true;
        }
        /// <summary>
        /// Matches the four bytes WriteAsync emits from a 32-bit length.
        /// </summary>
        private const int ReservedBytesForFrameLength = 4;
        private const int InitialFrameBufferSizeInBytes = 4096;
    }
}
