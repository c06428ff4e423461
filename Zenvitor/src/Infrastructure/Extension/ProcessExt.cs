using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Api;

namespace Zenvitor.Infrastructure.Extension
{
    public static class ProcessExt
    {
        /// <summary>
        /// The process that started the given one (the current process when null).
        /// Throws ArgumentException when the parent is no longer running.
        /// </summary>
        public static Process GetParentProcess(Process process)
        {
            // Only a process obtained here is disposed; the caller's stays open.
            var own = process == null;
            process = process ?? Process.GetCurrentProcess();
            try
            {
                var info = new NativeMethods.ProcessBasicInformation();
                // Information class 0 fills ProcessBasicInformation.
                int status = NativeMethods.NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf(info), out _);
                if (status != 0)
                {
                    throw new System.ComponentModel.Win32Exception(status);
                }
                // Process ids fit in 32 bits, so ToInt32 does not overflow.
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            finally
            {
                if (own) process.Dispose();
            }
        }

        /// <summary>
        /// A primary token of the desktop shell's (non-elevated) user, to start a process as that user.
        /// The caller closes it with NativeMethods.CloseHandle.
        /// </summary>
        public static bool GetExplorerToken(out IntPtr token)
        {
            token = IntPtr.Zero;
            var shellWindow = NativeMethods.GetShellWindow();
            // This returns false when no desktop shell is running.
            if (shellWindow == IntPtr.Zero) return false;
            NativeMethods.GetWindowThreadProcessId(shellWindow, out var shellProcessId);
            if (shellProcessId == 0) return false;

            // Query access is enough to open the shell's token.
            var processHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, shellProcessId);
            if (processHandle == IntPtr.Zero) return false;
            var shellToken = IntPtr.Zero;
            try
            {
                // Duplicate access on the source token is all DuplicateTokenEx needs.
                if (!NativeMethods.OpenProcessToken(processHandle, NativeMethods.DesiredAccess.TOKEN_DUPLICATE, ref shellToken))
                {
                    return false;
                }
                // These rights let the duplicate serve as the primary token of a new process.
                const NativeMethods.DesiredAccess access = NativeMethods.DesiredAccess.TOKEN_QUERY | NativeMethods.DesiredAccess.TOKEN_ASSIGN_PRIMARY
                    | NativeMethods.DesiredAccess.TOKEN_DUPLICATE | NativeMethods.DesiredAccess.TOKEN_ADJUST_DEFAULT | NativeMethods.DesiredAccess.TOKEN_ADJUST_SESSIONID;
                return NativeMethods.DuplicateTokenEx(shellToken, access, IntPtr.Zero, NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out token);
            }
            finally
            {
                // The source token and process handle are closed on every path; only the duplicate
                // in token leaves this method.
                if (shellToken != IntPtr.Zero) NativeMethods.CloseHandle(shellToken);
                NativeMethods.CloseHandle(processHandle);
            }
        }
    }
}
