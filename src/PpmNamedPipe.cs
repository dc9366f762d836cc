/*
 * Builds a named pipe server that allows one instance, uses message mode and asynchronous I/O, and
 * has an access list that denies network and anonymous callers. Read and write rights go to the
 * current logon session, or to the current user when no logon-session SID is found. The private
 * constructor leaves the static factory as the only way in. GetLogonSid finds that session SID by
 * scanning the current Windows identity's groups.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// Named pipe implementation with messages transport.
    /// </summary>
    public class PpmNamedPipe
    {
        /// <summary>
        /// Used for both the input and the output buffer of the pipe.
        /// </summary>
        private const int BufferSizeInBytes = 4096;

        private static readonly Logger _log = Logger.ForEnclosingType();

        private PpmNamedPipe()
        { }
        /// <summary>
        /// Creates a message named pipe server stream restricted to the current logon session.
        /// </summary>
        /// <param name="pipeName">The name of the named pipe.</param>
        public static NamedPipeServerStream CreateSecurePpmNamedPipe(string pipeName)
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            // A null result selects the user SID fallback in the allow rule below.
            var logonSid = GetLogonSid();
            if (logonSid == null)
            {
                _log.Warn($"Logon SID not found, falling back to User SID for pipe security.");
            }

            // Explicitly deny network access
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Deny));

            // Explicitly deny anonymous access
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AnonymousSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Deny));

            // Only allow the current user specifically
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                logonSid ?? WindowsIdentity.GetCurrent().User,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            try
            {
                // The instance limit of 1 means that creating a second server with the same pipe
                // name fails while this one is open.
                return new NamedPipeServerStream(Require.NotNull(pipeName),
                    PipeDirection.InOut, 1, PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous, BufferSizeInBytes, BufferSizeInBytes, pipeSecurity);
            }
            catch (SystemException e)
            {
                // Logs and rethrows, so the caller still gets the original exception.
                _log.Error($"failed to initialize: {e}");
                throw;
            }
        }

        private static SecurityIdentifier GetLogonSid()
        {
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            // With no group list there is nothing to search, so the user SID fallback applies.
            if (currentIdentity.Groups == null)
            {
                return null;
            }
            foreach (IdentityReference group in currentIdentity.Groups)
            {
                // Entries that are not SecurityIdentifier instances are skipped, and the loop
                // returns the first logon-ID SID it meets.
                if (group is SecurityIdentifier sid &&
                    sid.IsWellKnown(WellKnownSidType.LogonIdsSid))
                {
                    // The first LogonId SID is the modern/current logon session.
                    return sid;
                }
            }
            return null; // Fallback if not found
        }
    }
}
