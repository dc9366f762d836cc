/*
 * Implements the dispatcher interface with members that do nothing: handler registration and
 * removal are ignored, requests never call their callback, and both handshake methods return at
 * once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    public sealed class NoOpIpcDispatcher<TDatagram> : IIpcDispatcher<TDatagram>
        where TDatagram : IDatagram, IMessage<TDatagram>, new()
    {
        public event EventHandler Invalidated;

        public void Dispose() { }

        public void RegisterRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            RequestHandler<TRequest, TResponse, TDatagram> requestHandler)
        {
        }

        /// <summary>
        /// The callback is never invoked, so code that waits for a response through it will not get
        /// one.
        /// </summary>
        public void Request<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            TRequest request,
            Action<TResponse> callback)
        {
        }

        public void StartHandshake() { }

        public Task StartHandshakeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns an already completed task, so awaiting callers continue straight away.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through an IIpcDispatcher reference.
        /// </summary>
        void IIpcDispatcher<TDatagram>.RemoveRequestHandler(int requestCase) { }

        public void Flush() { }
    }
}
