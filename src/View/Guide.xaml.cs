/*
 * Builds the guide panel, a Border, and binds it to the GuideViewModel resolved from Ioc.Default.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using System.Windows.Controls;

namespace Selveza.View
{
    /// <summary>
    /// Guide.xaml 的交互逻辑
    /// </summary>
    public partial class Guide : Border
    {
        public Guide()
        {
            InitializeComponent();
            // Set after InitializeComponent, once the tree exists.
            DataContext = Ioc.Default.GetService<GuideViewModel>();
        }
    }
}
