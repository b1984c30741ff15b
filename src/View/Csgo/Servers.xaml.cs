/*
 * Code-behind for a server list: the view model comes from the shared container, and the handlers
 * keep its Server and HasRow in step with the DataGrid selection. F5 anywhere in the host window
 * calls Refresh, a click on empty grid space clears the selection, and mouse handlers on cells and
 * badges connect to a server or open a player's profile page.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model;
using Selveza.ViewModel.Csgo;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selveza.View.Csgo
{
    /// <summary>
    /// Servers.xaml 的交互逻辑
    /// </summary>
    public partial class Servers : UserControl
    {
        public Servers()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<ServersViewModel>();
        }

        /// <summary>
        /// Listens on the whole window so F5 works wherever focus is. The handler is taken off before
        /// it is added, so a control loaded again refreshes once per F5.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).KeyDown -= Servers_KeyDown;
            Window.GetWindow(this).KeyDown += Servers_KeyDown;
        }

        private void Servers_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            (DataContext as ServersViewModel).Refresh(null);
        }

        /// <summary>
        /// Runs as the context menu opens, so HasRow tells the view model whether a row was
        /// selected at that moment.
        /// </summary>
        private void ServerMenu(object sender, ContextMenuEventArgs e)
        {
            (DataContext as ServersViewModel).HasRow = (sender as DataGrid).SelectedItem != null;
        }

        private void DataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click whose original source is the grid's ScrollViewer, not a row, landed on empty
            // space, so the selection is cleared.
            if (e.OriginalSource is ScrollViewer)
            {
                (sender as DataGrid).UnselectAll();
            }
        }

        private void ServerChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            (DataContext as ServersViewModel).Server = DataGrid.SelectedValue as Model.Csgo.Server;
        }

        private void ConnectServer(object sender, MouseButtonEventArgs e)
        {
            ((sender as DataGridCell).DataContext as Model.Csgo.Server).Connect();
        }

        private void UserProfile(object sender, MouseButtonEventArgs e)
        {
            var client = (sender as HandyControl.Controls.Shield).DataContext as BaseClient;
            // Builds the player's Steam community profile address from Steam64 and hands it to
            // Process.Start.
            Process.Start($"https://steamcommunity.com/profiles/{client.Steam64}");
        }
    }
}
