/*
 * Message-only exception thrown for closed connections and invalid frame lengths.
 */
using System;

namespace Google.Play.Games.Ipc
{
    public class IpcException : Exception
    {
        public IpcException(string message) : base(message) { }
    }
}
