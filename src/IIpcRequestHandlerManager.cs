/*
 * Declares a handle that groups request handler registrations so they can be undone together, one
 * method at a time or all at once on Dispose. Both calls return a manager, so registrations can be
 * chained.
 */
using System;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Registers request handlers and removes them all when disposed.
    /// </summary>
    public interface IIpcRequestHandlerManager<TDatagram> : IDisposable
        where TDatagram : IDatagram, IMessage<TDatagram>, new()
    {
        IIpcRequestHandlerManager<TDatagram> RegisterRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod,
            RequestHandler<TRequest, TResponse, TDatagram> requestHandler);

        IIpcRequestHandlerManager<TDatagram> RemoveRequestHandler<TRequest, TResponse>(
            IIpcMethod<TRequest, TResponse, TDatagram> ipcMethod);
    }
}
