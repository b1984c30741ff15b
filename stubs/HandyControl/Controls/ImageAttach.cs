// Stand-in for the HandyControl library: only the members this project calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace HandyControl.Controls
{
    public static class ImageAttach
    {
        /// <summary>Sets the Image's Source to a bitmap of this Uri; null clears it.</summary>
        public static readonly DependencyProperty UriProperty = DependencyProperty.RegisterAttached(
            "Uri", typeof(Uri), typeof(ImageAttach), new PropertyMetadata(null, OnUriChanged));

        public static Uri GetUri(DependencyObject element) => (Uri)element.GetValue(UriProperty);

        public static void SetUri(DependencyObject element, Uri value) => element.SetValue(UriProperty, value);

        private static void OnUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image image)
            {
                return;
            }
            if (e.NewValue is not Uri uri)
            {
                image.Source = null;
                return;
            }
            try
            {
                // Loaded at once and not cached, so a local file is not held open and a changed file shows anew.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = uri;
                bitmap.EndInit();
                image.Source = bitmap;
            }
            catch (Exception)
            {
                // A local file that cannot be read or decoded shows nothing.
                image.Source = null;
            }
        }
    }
}
