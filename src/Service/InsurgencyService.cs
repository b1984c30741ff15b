/*
 * Tracks whether the game with AppId 222880 is installed and running, and keeps its folder paths,
 * including the workshop manifest and content folders under the library path. Set receives both
 * flags and acts only on changes. A change in install state refreshes the paths from
 * SteamService.Get and raises OnInstalled. A start saves the config view model, adds the server
 * endpoints to the history and raises OnRunning. CheckInstalled leads the user through installing
 * the platform and the game.
 */
#pragma warning disable CA1416
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Core;
using Selveza.Model.Insurgency;
using Selveza.View;
using Selveza.ViewModel;
using Selveza.ViewModel.Insurgency;
using Selveza.View.Insurgency;
using HandyControl.Controls;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using ConfigViewModel = Selveza.ViewModel.Insurgency.ConfigViewModel;
using MessageBox = HandyControl.Controls.MessageBox;

namespace Selveza.Service
{
    internal class InsurgencyService
    {
        public const uint AppId = 222880;

        public static string AppPath { get; private set; }

        public static string GamePath { get; private set; }

        public static string SprayPath { get; private set; }

        /// <summary>
        /// Library root returned by Get alongside the app folder; the workshop paths are built from
        /// it and not from AppPath.
        /// </summary>
        public static string SteamLibrary { get; private set; }

        public static string WorkshopConfigPath { get; private set; }

        public static string WorkshopContentPath { get; private set; }

        public static bool Installed { get; private set; }

        public static bool Running { get; private set; }

        public static AppConfig.InsurgencyConfig Config { get; private set; }

        /// <summary>
        /// Resolved from the container once, when the class is first used; Set calls both without a
        /// null check.
        /// </summary>
        private static ConfigViewModel Configs = Ioc.Default.GetService<ConfigViewModel>();
        private static ServersViewModel Servers = Ioc.Default.GetService<ServersViewModel>();

        public static event InstallEvent OnInstalled;
        public static event RunningEvent OnRunning;
        public delegate void InstallEvent(bool installed);
        public delegate void RunningEvent(bool running);

        public static void Set(bool installed, bool running)
        {
            if (Installed != installed)
            {
                Installed = installed;
                
                // Runs on both install and uninstall. When Get fails, every path keeps its
                // previous value.
                if (SteamService.Get(AppId, out VObject app, out string steamPath, out string path))
                {
                    AppPath = path;
                    SteamLibrary = steamPath;
                    GamePath = Path.GetFullPath(Path.Combine(AppPath, "insurgency"));
                    SprayPath = Path.GetFullPath(Path.Combine(GamePath, "materials/selveza/sprays"));
                    // Example: steamPath "D:\lib" gives
                    // "D:\lib\steamapps\workshop\appworkshop_222880.acf" here and
                    // "D:\lib\steamapps\workshop\content\222880" for the content folder.
                    WorkshopConfigPath = Path.GetFullPath(Path.Combine(steamPath, $"steamapps/workshop/appworkshop_{AppId}.acf"));
                    WorkshopContentPath = Path.GetFullPath(Path.Combine(steamPath, $"steamapps/workshop/content/{AppId}"));
                }
                
                OnInstalled?.Invoke(Installed);
            }

            if (Running != running)
            {
                Running = running;

                if (Running)
                {
                    // No process or window check is made, so every change to running=true updates
                    // the history and raises OnRunning.
                    Configs.SaveFile(false);
                    SteamService.AddServersToHist(Servers.Servers.Select(x => x.EndPoint).Where(x => x != null), AppId);
                }

                OnRunning?.Invoke(running);
            }
        }

        public static void SetConfig(AppConfig config)
        {
            Config = config.Insurgency;
        }

        /// <summary>
        /// Returns true only when the platform is present and the game is installed; with
        /// showDialog false no UI is shown.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> CheckInstalled(bool showDialog = true)
        {
            // The guide path is also taken when IsSteamChina is true, even with the platform
            // installed. Afterwards only Installed is checked again, so IsSteamChina on its own
            // does not stop the game check when showDialog is true.
            if (!SteamService.Installed || SteamService.IsSteamChina)
            {
                if (!showDialog)
                    return false;

                // TryProcess is tried first; the prompt and the guide dialog run only when it
                // returns false.
                if (!GuideViewModel.TryProcess())
                {
                    if (MessageBox.Show("尚未安装平台, 是否立刻安装?", null, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return false;

                    var dialog = Dialog.Show<Guide>("Dialog");
                    await ((dialog.Content as Guide).DataContext as GuideViewModel).Start();
                    await dialog.Dispatcher.InvokeAsync(dialog.Close);
                }

                if (!SteamService.Installed)
                    return false;
            }

            if (Installed)
                return true;

            if (!showDialog)
                return false;

            if (MessageBox.Show("尚未安装游戏, 是否立刻安装?", null, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;

            // The install is only started, so false is returned; Installed is updated later
            // through Set.
            await SteamService.Run($"install/{AppId}");
            return false;
        }
    }
}
