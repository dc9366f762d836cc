namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// A message exchanged by <see cref="IpcHandler{TDatagram}"/>: a request when RequestId is
    /// set, else a response to the request whose id is ResponseTo.
    /// </summary>
    public interface IDatagram
    {
        string RequestId { get; set; }

        string ResponseTo { get; set; }

        /// <summary>
        /// False when more responses to the same request follow.
        /// </summary>
        bool TerminalResponse { get; set; }

        /// <summary>
        /// The case of the request the datagram holds.
        /// </summary>
        int RequestBodyType { get; }
    }
}
