namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// An IPC method: where its request and its response stand in a datagram.
    /// </summary>
    public interface IIpcMethod<TRequest, TResponse, TDatagram>
    {
        IDatagramAccessor<TRequest, TDatagram> RequestAccessor { get; }

        IDatagramAccessor<TResponse, TDatagram> ResponseAccessor { get; }
    }
}
