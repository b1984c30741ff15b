/*
 * Code-behind for a dialog border that takes its view model from the Ioc.Default container and
 * scrolls the text box that raised the event to its end whenever its text changes.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using System.Windows.Controls;

namespace Selveza.View
{
    /// <summary>
    /// SteamCmdDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SteamCmdDialog : Border
    {
        public SteamCmdDialog()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<SteamCmdDialogViewModel>();
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            (e.Source as TextBox).ScrollToEnd();
        }
    }
}
