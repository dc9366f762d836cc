/*
 * Declares what an IPC endpoint offers: handlers registered per method, requests sent with a
 * response callback, the handshake, flushing and an invalidation event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Sends requests and hands incoming requests to their handlers.
    /// </summary>
    public interface IIpcDispatcher<TDatagram> : IDisposable
        where TDatagram : IDatagram, IMessage<TDatagram>, new()
    {
        /// <summary>
        /// Raised when the endpoint stops working; the tests expect it exactly once per fault.
        /// </summary>
        event EventHandler Invalidated;

        void RegisterRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            RequestHandler<TRequest, TResponse, TDatagram> requestHandler);

        void Request<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            TRequest request,
            Action<TResponse> callback);

        void StartHandshake();

        Task StartHandshakeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a request oneof case, the value an accessor's Type holds, rather than a method
        /// object.
        /// </summary>
        void RemoveRequestHandler(int requestCase);

        void Flush();
    }
}
