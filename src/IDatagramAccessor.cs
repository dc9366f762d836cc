namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Reads and writes one case of a datagram's body.
    /// </summary>
    public interface IDatagramAccessor<TValue, TDatagram>
    {
        /// <summary>
        /// The case of the datagram's body that holds the value.
        /// </summary>
        int Type { get; }

        /// <summary>
        /// Returns the value, or null when the datagram holds another case.
        /// </summary>
        TValue Get(TDatagram datagram);

        void Set(TDatagram datagram, TValue value);
    }
}
