/*
 * Prepares shared process state once for the tests: a temporary Steam folder, HKCU Steam values
 * pointing at it, and the singleton view models in the CommunityToolkit Ioc container. Tests call
 * Init first, and only the first call does any work. Parallel runs are switched off for the
 * assembly because the tests share this registry, the container's singletons and static service
 * state.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selveza.Tests
{
    /// <summary>
    /// Registers the view models that load under Mono, as the App does, and points the Steam
    /// registry values at a temporary Steam folder.
    /// </summary>
    internal static class TestSetup
    {
        /// <summary>
        /// Set before the work, so later calls return at once and Ioc.Default is configured only
        /// one time.
        /// </summary>
        private static bool Done;

        public static string SteamPath { get; } = Path.Combine(Path.GetTempPath(), "SelvezaTests", "Steam");

        public static void Init()
        {
            if (Done)
            {
                return;
            }
            Done = true;
            Directory.CreateDirectory(SteamPath);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                // Point the Steam location at the temp folder, so the services find the fake
                // install instead of a real one.
                key.SetValue("SteamPath", SteamPath);
                key.SetValue("SteamExe", Path.Combine(SteamPath, "steam.exe"));
            }
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<ViewModel.MainViewModel>()
                .AddSingleton<ViewModel.Core.ConfigViewModel>()
                .AddSingleton<ViewModel.Csgo.ConfigViewModel>()
                .AddSingleton<ViewModel.Insurgency.ConfigViewModel>()
                .AddSingleton<ViewModel.Csgo.ServersViewModel>()
                .AddSingleton<ViewModel.Insurgency.ServersViewModel>()
                .AddSingleton<ViewModel.Core.SpeedTestDialogViewModel>()
                .AddSingleton<ViewModel.DownloadDialogViewModel>()
                .AddSingleton<ViewModel.ServerJoinDialogViewModel>()
                .BuildServiceProvider());
        }
    }
}
