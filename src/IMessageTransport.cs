using System;
using System.Threading.Tasks;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// A connection that bytes are read from and written to once it is open.
    /// </summary>
    public interface IMessageTransport : IAsyncByteReader, IAsyncByteWriter, IDisposable
    {
        bool Connected { get; }

        event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Waits for the other end to connect; a zero timeout waits with no limit.
        /// </summary>
        Task OpenAsync(TimeSpan timeout = default);
    }
}
