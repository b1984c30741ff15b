/*
 * Declares Win32 functions from advapi32, user32 and kernel32 for registry change notification,
 * foreground windows, process ids, handles and symbolic links. It also defines the predefined
 * registry root handles and the access constants those calls take. GetSymbolicLink opens a path
 * with CreateFile and asks GetFinalPathNameByHandle for the path with every link resolved.
 */
#pragma warning disable CA1416
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Selveza.Service
{
    public class InteropService
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// The unchecked cast keeps the high bit as a negative int, which IntPtr sign-extends on
        /// 64-bit, matching how Windows defines these predefined root handles.
        /// </summary>
        public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        public static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

        /// <summary>
        /// Access rights meant for the samDesired argument of RegOpenKeyEx; callers can combine
        /// them with a bitwise or.
        /// </summary>
        public const int KEY_QUERY_VALUE = 0x0001;
        public const int KEY_NOTIFY = 0x0010;
        public const int STANDARD_RIGHTS_READ = 0x00020000;

        /// <summary>
        /// Marked as flags so values can be combined, e.g. Key | Value = 0x0005 asks for notice of
        /// both subkey and value changes.
        /// </summary>
        [Flags()]
        public enum RegChangeNotifyFilter
        {
            Key = 0x0001,
            Attribute = 0x0002,
            Value = 0x0004,
            Security = 0x0008
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Takes a process handle, not a window handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern int GetProcessId(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Passed as dwFlags to CreateSymbolicLink; Directory must be used when the target is a
        /// folder.
        /// </summary>
        public enum SymbolicLink : uint
        {
            File = 0,
            Directory = 1
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint GetFinalPathNameByHandle(IntPtr hFile, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        /// <summary>
        /// Returns false and a null target when the path cannot be opened. On success the out value
        /// holds the final target with every link along the path followed.
        /// </summary>
        public static bool GetSymbolicLink(string lpSymlinkFileName, out string lpTargetFileName)
        {
            lpTargetFileName = null;
            // Opened with no access rights, because the handle is only used to query its path.
            var file = CreateFile(lpSymlinkFileName, 0, 2, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (file.IsInvalid)
            {
                return false;
            }

            var sb = new StringBuilder(1024);
            // Flags 0 asks for the normalised path with a drive letter, and the buffer holds up to
            // 1024 characters.
            GetFinalPathNameByHandle(file.DangerousGetHandle(), sb, 1024, 0);
            lpTargetFileName = sb.ToString();
            // Removes the extended-length prefix, e.g. "\\?\D:\data" becomes "D:\data".
            if (lpTargetFileName.StartsWith(@"\\?\"))
            {
                lpTargetFileName = lpTargetFileName.Substring(4);
            }
            // Only a valid handle reaches this point, so the invalid-handle branch has nothing to
            // close.
            file.Close();

            return true;
        }
    }
}
