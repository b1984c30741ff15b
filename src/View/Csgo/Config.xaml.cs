/*
 * Builds the Csgo settings view, bound to the Csgo ConfigViewModel taken from the container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel.Csgo;
using System.Windows.Controls;

namespace Selveza.View.Csgo
{
    public partial class Config : UserControl
    {
        public Config()
        {
            InitializeComponent();
            // Its Refresh value gives the Csgo server list's refresh period.
            DataContext = Ioc.Default.GetService<ConfigViewModel>();
        }
    }
}
