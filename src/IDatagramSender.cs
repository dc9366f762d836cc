/*
 * Declares the one-way hand-off of a finished datagram, through which Responder sends its
 * responses.
 */
namespace Google.Play.Games.Ipc
{
    public interface IDatagramSender<TDatagram>
    {
        void Send(TDatagram datagram);
    }
}
