using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Ipc
{
    /// <summary>
    /// This extension provide cancellable read/write extension for NamedPipeStream
    /// coming with .NET.
    /// </summary>
    public static class PipeStreamExtension
    {
        private static readonly Logger _log = Logger.ForTag("PipeStreamExtension");

        /// <summary>
        /// Cancel the pending io request.
        /// </summary>
        /// <param name="pipeStream">The pipe stream instance pointing to the
        /// pipe connection.</param>
        private static void CancelIoEx(this PipeStream pipeStream)
        {
            Win32Exception failure = null;
            nint handle;
            try
            {
                // The raw handle is read only for the warning message; the native call takes the
                // SafePipeHandle.
                handle = pipeStream.SafePipeHandle.DangerousGetHandle();
                if (!Kernel32NativeMethods.Instance.CancelIoEx(
                    pipeStream.SafePipeHandle, null))
                {
                    failure = new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch (System.ObjectDisposedException)
            {
                // A pipe closed before the callback runs has no IO left to cancel, so this is not
                // an error.
                _log.Debug(
                    $"The pipe is already disposed. We may not need to cancel the IO. Won't proceed to",
                    $"cancel the IO.");
                return;
            }

            if (failure != null)
            {
                // 1168 is ERROR_NOT_FOUND: no pending request was found, usually because the IO
                // already finished.
                if (failure.NativeErrorCode == 1168)
                {
                    _log.Info($"CancelIoEx Can't find an IO request to cancel. This usually means the operation",
                        $"has already completed.");
                    return;
                }
                // The cancel can race the IO finishing, so failure is only a warning and never
                // thrown from the cancel callback.
                _log.Warn($"Failed to cancel the pipe({handle}) IO operation: {failure.Message}",
                    $"({failure.ErrorCode}). It is possible that the operation has already completed when",
                    $"cancelling.");
            }
        }

        /// <summary>
        /// Asynchronously read from the pipe and returns the number of bytes read.
        /// </summary>
        /// <param name="pipeStream">The pipe stream instance pointing to the
        /// pipe connection.</param>
        /// <param name="buffer">The buffer for the read data.</param>
        /// <param name="offset">The offset to write the buffer.</param>
        /// <param name="count">The count of bytes to read.</param>
        /// <param name="cancellationToken">The token to cancel the reading.</param>
        /// <returns>A task that represents the asynchronous read operation returns the number of bytes read.</returns>
        public static async Task<int> CancellableReadAsync(this PipeStream pipeStream, byte[] buffer,
            int offset, int count, CancellationToken cancellationToken)
        {
            Task<int> readTask;
            if (pipeStream.IsAsync)
            {
                // BeginRead on an overlapped pipe issues the native read now, so the cancel
                // registered below can abort it with CancelIoEx.
                readTask = Task.Factory.FromAsync<int>(
                    pipeStream.BeginRead(buffer, offset, count, null, null), pipeStream.EndRead);
            }
            else
            {
                // We take it as granted to read it in a non-blocking way and won't use the
                // cancellationToken. This is on a non-overlapped pipe so the cancel cannot be properly
                // done here but we log it for convenience of debugging.
                if (cancellationToken.CanBeCanceled)
                {
                    _log.Warn($"We may not be able to cancel the pipe read operation on a non-overlapped pipe on",
                        $"time.");
                }
                // Without overlapped IO, CancelIoEx cannot stop the read, so the token may not
                // take effect until the read ends.
                return await pipeStream.ReadAsync(buffer, offset, count, cancellationToken);
            }

            // A read already done needs no cancel registration.
            if (readTask.IsCompleted)
            {
                return await readTask;
            }

            // For a non-blocking read operation.
            var cancelRegistration = cancellationToken.Register(() => pipeStream.CancelIoEx());
            try
            {
                // Cancel surfaces as the EndRead failure (OperationCanceledException or
                // IOException), not as the token's own state.
                return await readTask.ConfigureAwait(false);
            }
            finally
            {
                // Removing the registration stops a late cancel from hitting a later IO on the
                // same handle.
                cancelRegistration.Dispose();
            }
        }

        /// <summary>
        /// Asynchronously write from the pipe.
        /// </summary>
        /// <param name="pipeStream">The pipe stream instance pointing to the
        /// pipe connection.</param>
        /// <param name="buffer">The buffer with the data to write.</param>
        /// <param name="offset">The offset to read from the buffer.</param>
        /// <param name="count">The number of bytes to write.</param>
        /// <param name="cancellationToken">The token to cancel the writing.</param>
        /// <returns>A task that represents the asynchronous write operation.</returns>
        public static async Task CancellableWriteAsync(this PipeStream pipeStream, byte[] buffer,
            int offset, int count, CancellationToken cancellationToken)
        {
            Task writeTask;
            if (pipeStream.IsAsync)
            {
                // Same as reading: the overlapped write starts now so CancelIoEx can abort it.
                writeTask = Task.Factory.FromAsync(
                    pipeStream.BeginWrite(buffer, offset, count, null, null), pipeStream.EndWrite);
            }
            else
            {
                // We take it as granted to write it in a non-blocking way and won't use the
                // cancellationToken. This is on a non-overlapped pipe so the cancel cannot be properly
                // done here but we log it for convenience of debugging.
                if (cancellationToken.CanBeCanceled)
                {
                    _log.Warn($"We may not be able to cancel the pipe write operation on a non-overlapped pipe on",
                        $"time.");
                }
                await pipeStream.WriteAsync(buffer, offset, count, cancellationToken);
                return;
            }

            if (writeTask.IsCompleted)
            {
                await writeTask;
                return;
            }

            // For a non-blocking write operation.
            var ctr = cancellationToken.Register(() => pipeStream.CancelIoEx());
            try
            {
                await writeTask.ConfigureAwait(false);
            }
            finally
            {
                // Removed so a later cancel cannot abort IO started after this write.
                ctr.Dispose();
            }
        }
    }
}
