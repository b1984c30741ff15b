/*
 * Builds the server join dialog, a Border bound to the container's ServerJoinDialogViewModel.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using System.Windows.Controls;

namespace Selveza.View
{
    public partial class ServerJoinDialog : Border
    {
        public ServerJoinDialog()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the tree exists.
            DataContext = Ioc.Default.GetService<ServerJoinDialogViewModel>();
        }
    }
}
