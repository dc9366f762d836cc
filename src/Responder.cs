/*
 * Builds and sends the response datagrams for one request. Each datagram gets the request id in
 * ResponseTo and a flag saying whether it is the last response. Its response is stored in the
 * method's oneof case through the accessor, and the datagram is then handed to the sender. The
 * request type is used only for logging.
 */
using System;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Sends the responses to one request.
    /// </summary>
    public sealed class Responder<TResponse, TDatagram>
        where TDatagram : IDatagram, new()
    {
        /// <summary>
        /// Tagged with the declaring type via the stack frame of this static initialiser.
        /// </summary>
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IDatagramSender<TDatagram> _sender;
        private readonly IDatagramAccessor<TResponse, TDatagram> _responseAccessor;
        private readonly Type _requestType;
        private readonly string _requestId;

        public Responder(IDatagramSender<TDatagram> sender,
            IDatagramAccessor<TResponse, TDatagram> responseAccessor, Type requestType,
            string requestId)
        {
            _sender = sender;
            _responseAccessor = responseAccessor;
            _requestType = requestType;
            _requestId = requestId;
        }

        /// <summary>
        /// Sends a response to the request; terminal is false when more responses follow.
        /// </summary>
        public void Respond(TResponse response, bool terminal = true)
        {
            // Setting terminal to false lets a handler send several responses to one request, and
            // each one reaches the requester's callback, as the tests exercise.
            var datagram = new TDatagram
            {
                ResponseTo = _requestId,
                TerminalResponse = terminal
            };
            // The accessor picks the response oneof case, so the datagram carries this method's
            // response type.
            _responseAccessor.Set(datagram, response);
            // The message is split over two arguments, which Logger joins with a space.
            _log.Info($"Sending response to request (id={_requestId}) of type",
                $"{_requestType.Name}");
            _sender.Send(datagram);
        }
    }
}
