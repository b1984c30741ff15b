// Stand-in for the winpty .NET binding: only the winpty.dll functions and flags this project calls.
using System;
using System.Runtime.InteropServices;

namespace winpty
{
    public static class WinPty
    {
        public const ulong WINPTY_FLAG_PLAIN_OUTPUT = 2;
        public const ulong WINPTY_SPAWN_FLAG_AUTO_SHUTDOWN = 1;
        public const ulong WINPTY_SPAWN_FLAG_EXIT_AFTER_SHUTDOWN = 2;

        private const string Dll = "winpty.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr winpty_config_new(ulong agentFlags, out IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void winpty_config_free(IntPtr cfg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void winpty_config_set_initial_size(IntPtr cfg, int cols, int rows);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr winpty_open(IntPtr cfg, out IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void winpty_free(IntPtr wp);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr winpty_spawn_config_new(ulong spawnFlags, string appname, string cmdline, string cwd, string env, out IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void winpty_spawn_config_free(IntPtr cfg);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool winpty_spawn(IntPtr wp, IntPtr cfg, out IntPtr process_handle, out IntPtr thread_handle, out int create_process_error, out IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void winpty_error_free(IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "winpty_error_msg")]
        private static extern IntPtr winpty_error_msg_ptr(IntPtr err);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "winpty_conout_name")]
        private static extern IntPtr winpty_conout_name_ptr(IntPtr wp);

        /// <summary>The error's text; the native string belongs to the error object and is not freed here.</summary>
        public static string winpty_error_msg(IntPtr err) => Marshal.PtrToStringUni(winpty_error_msg_ptr(err));

        /// <summary>The console output pipe's name; owned by the winpty object.</summary>
        public static string winpty_conout_name(IntPtr wp) => Marshal.PtrToStringUni(winpty_conout_name_ptr(wp));
    }
}
