using System.Collections.Concurrent;
using System.Linq;
using Google.Hpe.Utils;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Mechanism to manage the registration of IPC request handlers.
    /// </summary>
    /// <typeparam name="TDatagram">The message type managed by the
    /// IpcRequestHandlerManager.</typeparam>
    public class IpcRequestHandlerManager<TDatagram> : IIpcRequestHandlerManager<TDatagram>
        where TDatagram : IDatagram, IMessage<TDatagram>, new()
    {
        /// <summary>
        /// Set once by Dispose through CompareAndSet, so only the first Dispose removes handlers;
        /// later register and remove calls become no-ops.
        /// </summary>
        private AtomicBoolean _isDisposed;
        private readonly IIpcDispatcher<TDatagram> _ipcDispatcher;
        /// <summary>
        /// Only the keys matter: they record which request types this manager registered, so
        /// Dispose removes just those from the shared dispatcher.
        /// </summary>
        private readonly ConcurrentDictionary<int, object> _registeredRequestHandlerTypes =
            new ConcurrentDictionary<int, object>();

        /// <summary>
        /// Initializes a new instance of the IpcRequestHandlerManager class.
        /// </summary>
        /// <param name="ipcDispatcher">Used to handle the RequestCallbackHandler
        /// registration.</param>
        public IpcRequestHandlerManager(IIpcDispatcher<TDatagram> ipcDispatcher)
        {
            _ipcDispatcher = ipcDispatcher;
        }

        /// <summary>
        /// Registers a message handler request from client.
        /// </summary>
        /// <returns>The current request handler manager.</returns>
        /// <param name="ipcMethod">Used to locate the request handler.</param>
        /// <param name="requestHandler">The callback to be invoked to handle the
        /// request.</param>
        public IIpcRequestHandlerManager<TDatagram> RegisterRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            RequestHandler<TRequest, TResponse, TDatagram> requestHandler)
        {
            if (_isDisposed.Value)
            {
                return this;
            }
            // The dispatcher is told first; a type already in the set stays one entry, so Dispose
            // removes it once.
            _ipcDispatcher.RegisterRequestHandler(ipcMethod, requestHandler);
            _registeredRequestHandlerTypes.TryAdd(ipcMethod.RequestAccessor.Type, null);
            return this;
        }

        /// <summary>
        /// Removes an existing request handler from the message handler queue.
        /// </summary>
        /// <param name="ipcMethod">Used to identify the request handler to be removed.</param>
        /// <returns>The current request handler manager.</returns>
        public IIpcRequestHandlerManager<TDatagram> RemoveRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod)
        {
            if (_isDisposed.Value)
            {
                return this;
            }
            // The removal is keyed by request type, so any handler for that type goes, whichever
            // method object registered it.
            RemoveRequestHandler(ipcMethod.RequestAccessor.Type);
            return this;
        }

        private void RemoveRequestHandler(int requestCase)
        {
            // Only types this manager added reach the dispatcher, so handlers registered elsewhere
            // are never removed from here.
            if (_registeredRequestHandlerTypes.TryRemove(requestCase, out var _))
            {
                _ipcDispatcher.RemoveRequestHandler(requestCase);
            }
        }

        public void Dispose()
        {
            // CompareAndSet makes disposal run once, even when two threads call Dispose at the
            // same time.
            if (!_isDisposed.CompareAndSet(false, true))
            {
                // Already disposed
                return;
            }
            // Remove all registered request handlers.
            foreach (var requestCase in _registeredRequestHandlerTypes.Keys.ToList())
            {
                // A snapshot of the keys is walked, so a concurrent removal cannot change the loop
                // while it runs.
                _ipcDispatcher.RemoveRequestHandler(requestCase);
            }
            _registeredRequestHandlerTypes.Clear();
        }
    }
}
