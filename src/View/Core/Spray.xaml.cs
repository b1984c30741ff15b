/*
 * Code-behind for a control that shows an animated image. It takes its view model from the service
 * container. When the image finishes loading or fails, it clears the view model's Loading flag and
 * shows a single toast.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.ViewModel;
using Selveza.ViewModel.Core;
using System.Windows;
using System.Windows.Controls;
using XamlAnimatedGif;

namespace Selveza.View.Core
{

    public partial class Spray : UserControl
    {
        public Spray()
        {
            InitializeComponent();
            DataContext = Ioc.Default.GetService<SprayViewModel>();
        }

        private void Image_Error(DependencyObject d, AnimationErrorEventArgs e)
        {
            var viewModel = DataContext as SprayViewModel;
            // Checking Loading first means only the first load or error after a request shows a
            // toast; later events stay silent until Loading is set again.
            if (viewModel.Loading)
            {
                viewModel.Loading = false;
                MainViewModel.Warning("获取失败或未上传");
            }
        }

        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SprayViewModel;
            if (viewModel.Loading)
            {
                viewModel.Loading = false;
                MainViewModel.Info("喷漆数据加载成功");
            }
        }
    }
}
