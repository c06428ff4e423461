using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvitor.Infrastructure.Api
{
    /// <summary>
    /// Win32 and native API declarations. The enums list only the values this code uses.
    /// </summary>
    public static class NativeMethods
    {
        #region shell

        public enum SHChangeNotifyEvent : uint
        {
            SHCNE_ASSOCCHANGED = 0x08000000
        }

        public enum SHChangeNotifyFlags : uint
        {
            SHCNF_IDLIST = 0x0000
        }

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(SHChangeNotifyEvent wEventId, SHChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// The returned item list must be freed with ILFree. IntPtr.Zero means the path could not
        /// be resolved.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ILCreateFromPath(string pszPath);

        [DllImport("shell32.dll")]
        public static extern void ILFree(IntPtr pidl);

        /// <summary>
        /// apidl holds cidl items, each relative to pidlFolder. The result is an HRESULT, where 0
        /// means success.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, uint dwFlags);

        #endregion

        #region folder browser

        /// <summary>
        /// The delegate put in BrowseInfo.lpfn must stay referenced until SHBrowseForFolder
        /// returns. Otherwise the collector may free it while native code still calls it.
        /// </summary>
        public delegate int BrowseCallbackProc(IntPtr hwnd, FolderBrowserDialogMessage msg, IntPtr lParam, IntPtr lpData);

        public enum FolderBrowserDialogMessage : uint
        {
            Initialized = 1,
            SelChanged = 2,
            ValidateFailedA = 3,
            ValidateFailedW = 4,
            /// <summary>
            /// 0x0400 is WM_USER. 103 is the wide-character set-selection message, matching the
            /// Unicode strings here.
            /// </summary>
            EnableOk = 0x0400 + 101,
            SetSelection = 0x0400 + 103
        }

        [Flags]
        public enum BrowseInfoFlags : uint
        {
            ReturnOnlyFsDirs = 0x0001,
            EditBox = 0x0010,
            Validate = 0x0020,
            NewDialogStyle = 0x0040,
            NoNewFolderButton = 0x0200
        }

        /// <summary>
        /// The field order must match the native structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BrowseInfo
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public string pszDisplayName;
            public string lpszTitle;
            public BrowseInfoFlags ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        /// <summary>
        /// Returns IntPtr.Zero when cancelled. Otherwise the caller frees the returned item list
        /// with ILFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHBrowseForFolderW")]
        public static extern IntPtr SHBrowseForFolder(ref BrowseInfo lpbi);

        /// <summary>
        /// The StringBuilder needs room for at least 260 characters, since no length is passed.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetPathFromIDListW")]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

        /// <summary>
        /// SpecialFolder values equal the shell's folder ids, so the enum passes straight through.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, Environment.SpecialFolder nFolder, ref IntPtr ppidl);

        #endregion

        #region windows and screen

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOZORDER = 0x0004
        }

        /// <summary>
        /// A zero handle as hWndInsertAfter means the top of the z-order. With SWP_NOZORDER it is
        /// ignored.
        /// </summary>
        public static readonly HandleRef TopHandleRef = new HandleRef(null, IntPtr.Zero);

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(HandleRef hWnd, HandleRef hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Each GetDC must be paired with ReleaseDC on the same window handle. A zero handle gives
        /// the whole screen.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// The colour comes back as 0x00BBGGRR, so pure red reads 0x000000FF.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern uint GetPixel(IntPtr hdc, int nXPos, int nYPos);

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        #endregion

        #region processes, tokens and privileges

        [Flags]
        public enum DesiredAccess : uint
        {
            TOKEN_DUPLICATE = 0x0002,
            TOKEN_QUERY = 0x0008,
            TOKEN_ADJUST_PRIVILEGES = 0x0020,
            TOKEN_ADJUST_DEFAULT = 0x0080,
            TOKEN_ADJUST_SESSIONID = 0x0100,
            TOKEN_ASSIGN_PRIMARY = 0x0001
        }

        public enum LogonFlags
        {
            WithProfile = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// SizeConst = 1 makes room for exactly one entry, so PrivilegeCount must be 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TokenPrivilegeLuid
        {
            public int PrivilegeCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public LUID_AND_ATTRIBUTES[] Privileges;
        }

        /// <summary>
        /// cb must be set to Marshal.SizeOf of this structure before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// hProcess and hThread belong to the caller and must be closed with CloseHandle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Pointer-sized fields keep this layout right in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        public const uint PROCESS_QUERY_INFORMATION = 0x0400;
        public const int SecurityImpersonation = 2;
        public const int TokenPrimary = 1;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, DesiredAccess desiredAccess, ref IntPtr tokenHandle);

        /// <summary>
        /// This can return true without assigning every privilege. Marshal.GetLastWin32Error then
        /// reports 1300.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivilegeLuid newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, DesiredAccess dwDesiredAccess, IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessWithTokenW(IntPtr hToken, LogonFlags dwLogonFlags, string lpApplicationName, string lpCommandLine, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// This returns an NTSTATUS rather than a Win32 error; 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        #endregion

        #region memory

        [StructLayout(LayoutKind.Sequential)]
        public struct PerformanceInformation
        {
            public int Size;
            public IntPtr CommitTotal;
            public IntPtr CommitLimit;
            public IntPtr CommitPeak;
            /// <summary>
            /// These counts are in pages. For example, 4,194,304 pages times a PageSize of 4096 is
            /// 16 GiB.
            /// </summary>
            public IntPtr PhysicalTotal;
            public IntPtr PhysicalAvailable;
            public IntPtr SystemCache;
            public IntPtr KernelTotal;
            public IntPtr KernelPaged;
            public IntPtr KernelNonPaged;
            public IntPtr PageSize;
            public int HandlesCount;
            public int ProcessCount;
            public int ThreadCount;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetPerformanceInfo(out PerformanceInformation performanceInformation, int size);

        /// <summary>
        /// The order is (dest, src) as in C, while Buffer.MemoryCopy takes the source first. count
        /// is both the byte count and the destination size.
        /// </summary>
        public static unsafe void Memcpy(IntPtr dest, IntPtr src, int count)
        {
            Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), count, count);
        }

        #endregion
    }
}
