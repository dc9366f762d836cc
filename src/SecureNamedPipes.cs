using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Google.Hpe.Utils;
using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Named pipes restricted to the current user or logon session.
    /// </summary>
    public static class SecureNamedPipes
    {
        private const int BufferSizeInBytes = 4096;

        /// <summary>
        /// Creates the pipe pair of an IpcHandler: In is named pipeName-in, Out pipeName-out.
        /// </summary>
        public static INamedPipeService.SecurePipePair CreateSecureNamedPipePair(string pipeName)
        {
            NamedPipeServerStream inStream =
                PpmNamedPipe.CreateSecurePpmNamedPipe(Require.NotNull(pipeName) + "-in");
            try
            {
                return new INamedPipeService.SecurePipePair(inStream,
                    PpmNamedPipe.CreateSecurePpmNamedPipe(pipeName + "-out"));
            }
            catch
            {
                inStream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates a byte-mode server pipe that only the current user can open, whose handle a
        /// child process can inherit.
        /// </summary>
        public static SafePipeHandle CreateProcessInheritableNamedPipe(
            string pipeName, int maxConcurrentConnections)
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));

            var server = new NamedPipeServerStream(Require.NotNull(pipeName),
                PipeDirection.InOut, maxConcurrentConnections,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                BufferSizeInBytes, BufferSizeInBytes, pipeSecurity,
                HandleInheritability.Inheritable);
            return server.SafePipeHandle;
        }
    }
}
