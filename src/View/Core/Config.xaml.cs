/*
 * Builds the core settings view and binds its XAML to the Core ConfigViewModel taken from the
 * container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel.Core;
using System.Windows.Controls;

namespace Selveza.View.Core
{
    public partial class Config : UserControl
    {
        public Config()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the bound elements exist.
            DataContext = Ioc.Default.GetService<ConfigViewModel>();
        }
    }
}
