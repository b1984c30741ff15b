using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Selveza.ViewModel;
using System.Windows;

namespace Selveza
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Registers every view model once, as a singleton built on first use, so the core
        /// ConfigViewModel is not built before AppService.Init has run.
        /// </summary>
        public App()
        {
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<MainViewModel>()
                .AddSingleton<ViewModel.Core.ConfigViewModel>()
                .AddSingleton<ViewModel.Core.SprayViewModel>()
                .AddSingleton<ViewModel.Core.SpeedTestDialogViewModel>()
                .AddSingleton<ViewModel.Csgo.ConfigViewModel>()
                .AddSingleton<ViewModel.Csgo.BindsViewModel>()
                .AddSingleton<ViewModel.Csgo.ServersViewModel>()
                .AddSingleton<ViewModel.Insurgency.ConfigViewModel>()
                .AddSingleton<ViewModel.Insurgency.BindsViewModel>()
                .AddSingleton<ViewModel.Insurgency.ServersViewModel>()
                .AddSingleton<DownloadDialogViewModel>()
                .AddSingleton<WorkshopDialogViewModel>()
                .AddSingleton<ServerJoinDialogViewModel>()
                .AddSingleton<SteamCmdDialogViewModel>()
                .AddSingleton<GuideViewModel>()
                .BuildServiceProvider());
        }
    }
}
