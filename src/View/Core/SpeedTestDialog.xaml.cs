/*
 * Code-behind for a bordered dialog that builds its XAML content and takes its speed-test view
 * model from the default service container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel.Core;
using System.Windows.Controls;

namespace Selveza.View.Core
{

    public partial class SpeedTestDialog : Border
    {
        public SpeedTestDialog()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<SpeedTestDialogViewModel>();
        }
    }
}
