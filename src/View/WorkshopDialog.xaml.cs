/*
 * Builds the workshop dialog, a Border bound to the container's WorkshopDialogViewModel.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using System.Windows.Controls;

namespace Selveza.View
{
    public partial class WorkshopDialog : Border
    {
        public WorkshopDialog()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the tree exists.
            DataContext = Ioc.Default.GetService<WorkshopDialogViewModel>();
        }
    }
}
