using HandyControl.Controls;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Service;
using Selveza.ViewModel;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Selveza.View
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Wires the view to the MainViewModel taken from the Ioc container; services must be
        /// registered before this window is built.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<MainViewModel>();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs first so services are ready even when the rename below fails.
            AppService.Init();
            try
            {
                var currentPath = Assembly.GetEntryAssembly().Location;
                var directory = Path.GetDirectoryName(currentPath);
                var newPath = Path.Combine(directory, "Selveza.exe");
                // Already named Selveza.exe, so there is nothing to rename.
                if (currentPath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                // Renames the running executable to Selveza.exe after removing any stale copy at
                // that name; any failure here only shows the warning below.
                File.Move(currentPath, newPath);
            }
            catch (Exception)
            {
                Growl.Error("请将文件名改为 Selveza"
                + "\n否则自动更新将不会生效", "Growl");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the whole process on close so no other window or background work keeps it
            // alive.
            Environment.Exit(0);
        }
    }
}
