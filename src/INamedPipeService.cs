using System;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Makes the named pipes that the IPC runs over.
    /// </summary>
    public interface INamedPipeService
    {
        IMessageNamedPipe CreateMessageNamedPipe();

        IMessageNamedPipe CreateMessageNamedPipe(string pipeName);

        IByteNamedPipe CreateByteNamedPipe(string pipeName, int maxConcurrentConnections = 1);

        SafePipeHandle CreateProcessInheritableNamedPipe(
            string pipeName, int maxConcurrentConnections);

        SecurePipePair CreateSecureNamedPipePair(string pipeName);

        /// <summary>
        /// The two server streams of an <see cref="IpcHandler{TDatagram}"/>: it reads In and
        /// writes Out.
        /// </summary>
        public sealed class SecurePipePair : IDisposable
        {
            public SecurePipePair(NamedPipeServerStream inStream, NamedPipeServerStream outStream)
            {
                In = inStream;
                Out = outStream;
            }

            public NamedPipeServerStream In { get; }

            public NamedPipeServerStream Out { get; }

            public void Dispose()
            {
                In.Dispose();
                Out.Dispose();
            }
        }
    }
}
