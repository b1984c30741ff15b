/*
 * Tracks whether the game with AppId 730 is installed and running, and reacts when either state
 * changes. A caller passes both flags into Set. A change in install state refreshes the folder
 * paths through SteamService.Get and raises OnInstalled. A start saves the config view model,
 * checks for the game window and adds the endpoints from the servers list to the game's server
 * history before raising OnRunning. CheckInstalled uses dialogs to lead the user through
 * installing the platform and then the game.
 */
#pragma warning disable CA1416
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Core;
using Selveza.Model.Csgo;
using Selveza.View;
using Selveza.ViewModel;
using Selveza.ViewModel.Csgo;
using Selveza.View.Csgo;
using HandyControl.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using ConfigViewModel = Selveza.ViewModel.Csgo.ConfigViewModel;
using MessageBox = HandyControl.Controls.MessageBox;

namespace Selveza.Service
{
    internal class CsgoService
    {
        public const uint AppId = 730;

        public static string AppPath { get; private set; }

        public static string GamePath { get; private set; }

        public static string SprayPath { get; private set; }

        public static bool Installed { get; private set; }

        public static bool Running { get; private set; }

        /// <summary>
        /// Null until SetConfig is called, because nothing else assigns it.
        /// </summary>
        public static AppConfig.CsgoConfig Config { get; private set; }

        /// <summary>
        /// Both view models are resolved from the container once, when the class is first used, and
        /// Set calls them without a null check, so they must be registered before then.
        /// </summary>
        private static ConfigViewModel Configs = Ioc.Default.GetService<ConfigViewModel>();
        private static ServersViewModel Servers = Ioc.Default.GetService<ServersViewModel>();

        public static event InstallEvent OnInstalled;
        public static event RunningEvent OnRunning;
        public delegate void InstallEvent(bool installed);
        public delegate void RunningEvent(bool running);

        /// <summary>
        /// Each flag is handled only when it differs from the stored value, so repeated calls with
        /// the same state do nothing and raise no events.
        /// </summary>
        public static void Set(bool installed, bool running)
        {
            if (Installed != installed)
            {
                Installed = installed;
                
                // The lookup also runs when installed becomes false. When Get fails the paths keep
                // their earlier values (null before any success), and OnInstalled is still raised.
                if (SteamService.Get(AppId, out VObject app, out string steamPath, out string path))
                {
                    AppPath = path;
                    // Example: AppPath "D:\lib\app" gives GamePath "D:\lib\app\csgo" and SprayPath
                    // "D:\lib\app\csgo\materials\selveza\sprays", with GetFullPath normalising the
                    // separators.
                    GamePath = Path.GetFullPath(Path.Combine(AppPath, "csgo"));
                    SprayPath = Path.GetFullPath(Path.Combine(GamePath, "materials/selveza/sprays"));
                }

                OnInstalled?.Invoke(installed);
            }

            if (Running != running)
            {
                Running = running;

                if (Running)
                {
                    Configs.SaveFile(false);
                    var process = Process.GetProcessesByName("csgo").FirstOrDefault();
                    // With no process of that name, or a main window title that does not match,
                    // the method returns here. Running is already true at that point, so the
                    // history is not updated, OnRunning is not raised, and a later call with
                    // running=true does not try again.
                    if (process == null || !process.MainWindowTitle.StartsWith("Counter-Strike: Global Offensive", StringComparison.OrdinalIgnoreCase))
                        return;
                    // Servers that have no endpoint are left out.
                    SteamService.AddServersToHist(Servers.Servers.Select(x => x.EndPoint).Where(x => x != null), AppId);
                }

                OnRunning?.Invoke(running);
            }
        }

        public static void SetConfig(AppConfig config)
        {
            Config = config.Csgo;
        }

        /// <summary>
        /// Returns true only when both the platform and the game are installed. With showDialog
        /// false it opens no UI and only reports that state.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> CheckInstalled(bool showDialog = true)
        {
            if (!SteamService.Installed)
            {
                if (!showDialog)
                    return false;
                
                // TryProcess is tried first. Only when it returns false is the user asked, and
                // then the guide dialog runs to completion and is closed on its own dispatcher.
                if (!GuideViewModel.TryProcess())
                {
                    if (MessageBox.Show("尚未安装平台, 是否立刻安装?", null, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return false;

                    var dialog = Dialog.Show<Guide>("Dialog");
                    await ((dialog.Content as Guide).DataContext as GuideViewModel).Start();
                    await dialog.Dispatcher.InvokeAsync(dialog.Close);
                }

                // The guide may have been declined or may have failed, so the platform state is
                // checked again before going on to the game.
                if (!SteamService.Installed)
                    return false;
            }

            if (Installed)
                return true;

            if (!showDialog)
                return false;

            if (MessageBox.Show("尚未安装游戏, 是否立刻安装?", null, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;

            // Starting the install does not finish it, so the call returns false and Installed
            // changes later through Set.
            await SteamService.Run($"install/{AppId}");
            return false;
        }
    }
}
