/*
 * Carries the new Connected value when a connection's status changes.
 */
using System;

namespace Google.Play.Games.Ipc
{
    public sealed class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatusChangedEventArgs(bool connected) {
            Connected = connected;
        }

        public bool Connected { get; }
    }
}
