/*
 * Builds the Insurgency settings view, bound to the Insurgency ConfigViewModel taken from the
 * container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel.Insurgency;
using System.Windows.Controls;

namespace Selveza.View.Insurgency
{
    public partial class Config : UserControl
    {
        public Config()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the tree exists.
            DataContext = Ioc.Default.GetService<ConfigViewModel>();
        }
    }
}
