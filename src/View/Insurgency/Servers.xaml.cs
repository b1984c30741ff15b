/*
 * Code-behind for a server list grid that passes user actions to a ServersViewModel taken from the
 * Ioc.Default container as its DataContext. Cell selection pushes the chosen Server into the view
 * model, opening the context menu sets HasRow, F5 on the host window calls Refresh, and cell or
 * shield clicks connect to a server or open a Steam profile.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selveza.Model;
using Selveza.Model.Insurgency;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel.Insurgency;

namespace Selveza.View.Insurgency
{
    public partial class Servers
    {
        public Servers()
        {
            InitializeComponent();
            // Every handler below casts this DataContext back to ServersViewModel with a
            // null-forgiving operator, so the container must supply one.
            DataContext = Ioc.Default.GetService<ServersViewModel>();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // F5 is hooked on the host window so it fires wherever focus is inside that window,
            // not only within this grid; taken off first, so a control loaded again refreshes once.
            Window.GetWindow(this).KeyDown -= Servers_KeyDown;
            Window.GetWindow(this).KeyDown += Servers_KeyDown;
        }
        
        private void Servers_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                (DataContext as ServersViewModel)!.Refresh(null);
            }
        }

        /// <summary>
        /// Runs as the context menu opens, so HasRow reflects whether a row is selected at that
        /// moment.
        /// </summary>
        private void ServerMenu(object sender, ContextMenuEventArgs e)
        {
            (DataContext as ServersViewModel)!.HasRow = ((DataGrid)sender).SelectedItem != null;
        }

        private void DataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //左键点击空白处取消选中
            if (e.OriginalSource is ScrollViewer) ((DataGrid)sender).UnselectAll();
        }

        /// <summary>
        /// With no selection, or a SelectedValue that is not a Server, Server is set to null.
        /// </summary>
        private void ServerChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            (DataContext as ServersViewModel)!.Server = DataGrid.SelectedValue as Server;
        }
        
        private void ConnectServer(object sender, MouseButtonEventArgs e)
        {
            (((DataGridCell)sender).DataContext as Server)!.Connect();
        }

        private void UserProfile(object sender, MouseButtonEventArgs e)
        {
            var client = ((HandyControl.Controls.Shield)sender).DataContext as BaseClient;
            Process.Start($"https://steamcommunity.com/profiles/{client!.Steam64}");
        }
    }
}
