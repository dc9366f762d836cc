/*
 * Exposes the generated datagram's current request oneof case as the integer that IDatagram asks
 * for.
 */
namespace Google.Play.Games.Ipc.Example
{
    public sealed partial class Datagram : IDatagram
    {
        public int RequestBodyType => (int)RequestCase;
    }
}
