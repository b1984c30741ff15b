/*
 * Builds the download dialog, a Border whose bindings use the container's DownloadDialogViewModel.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using System.Windows.Controls;

namespace Selveza.View
{
    public partial class DownloadDialog : Border
    {
        public DownloadDialog()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the tree exists.
            DataContext = Ioc.Default.GetService<DownloadDialogViewModel>();
        }
    }
}
