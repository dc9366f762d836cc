using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Frames whole messages over a byte reader and writer.
    /// </summary>
    public interface IMessageWireProtocol<TMessage>
    {
        Task WriteAsync(IAsyncByteWriter byteWriter, TMessage message, CancellationToken token);

        Task<TMessage> ReadAsync(IAsyncByteReader byteReader, CancellationToken token);
    }
}
