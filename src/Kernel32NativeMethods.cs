using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// Calls into Windows' kernel32.
    /// </summary>
    public sealed class Kernel32NativeMethods
    {
        public static Kernel32NativeMethods Instance { get; } = new Kernel32NativeMethods();

        private Kernel32NativeMethods() { }

        /// <summary>
        /// Cancels the pending IO of the handle that used the OVERLAPPED at the given address, or
        /// all of its pending IO when that is null. On false, Marshal.GetLastWin32Error tells why.
        /// </summary>
        public bool CancelIoEx(SafeHandle handle, IntPtr? overlapped)
        {
            return NativeCancelIoEx(handle, overlapped ?? IntPtr.Zero);
        }

        [DllImport("kernel32.dll", EntryPoint = "CancelIoEx", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeCancelIoEx(SafeHandle hFile, IntPtr lpOverlapped);
    }
}
