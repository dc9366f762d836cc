namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Handles a request and answers it through the responder.
    /// </summary>
    public delegate void RequestHandler<TRequest, TResponse, TDatagram>(
        TRequest request, Responder<TResponse, TDatagram> responder)
        where TDatagram : IDatagram, new();
}
