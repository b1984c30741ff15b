using System;
using System.Diagnostics;
using System.IO;

namespace Selveza.Service
{
    /// <summary>
    /// Where the workshop downloader (steamcmd) lives: a "steamcmd" folder beside the app.
    /// </summary>
    internal class SteamCmdService
    {
        /// <summary>
        /// Reading it creates the folder.
        /// </summary>
        public static string FullPath => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcmd")).FullName;

        public static string FilePath => Path.Combine(FullPath, "steamcmd.exe");

        /// <summary>
        /// Ends the running steamcmd processes; errors are left alone.
        /// </summary>
        public static void KillAll()
        {
            foreach (var process in Process.GetProcessesByName("steamcmd"))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
