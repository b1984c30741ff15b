// Stand-in for the XamlAnimatedGif library: only the members this project calls; it raises Loaded/Error for the Image's source and shows the first frame only (no animation).
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif
{
    public delegate void AnimationErrorEventHandler(DependencyObject d, AnimationErrorEventArgs e);

    public class AnimationErrorEventArgs : RoutedEventArgs
    {
        public AnimationErrorEventArgs(object source, Exception exception) : base(AnimationBehavior.ErrorEvent, source)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((AnimationErrorEventHandler)genericHandler)((DependencyObject)genericTarget, this);
        }
    }

    public static class AnimationBehavior
    {
        public static readonly DependencyProperty AutoStartProperty = DependencyProperty.RegisterAttached(
            "AutoStart", typeof(bool), typeof(AnimationBehavior), new PropertyMetadata(false, OnAutoStartChanged));

        public static bool GetAutoStart(DependencyObject element) => (bool)element.GetValue(AutoStartProperty);

        public static void SetAutoStart(DependencyObject element, bool value) => element.SetValue(AutoStartProperty, value);

        /// <summary>XAML wires Loaded/Error with AddHandler, not the Add*Handler methods, so setting AutoStart on the Image starts watching it.</summary>
        private static void OnAutoStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Image image && (bool)e.NewValue)
            {
                Hook(image);
            }
        }

        /// <summary>Raised on the Image when its source has loaded.</summary>
        public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent(
            "Loaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AnimationBehavior));

        /// <summary>Raised on the Image when its source failed to download or decode.</summary>
        public static readonly RoutedEvent ErrorEvent = EventManager.RegisterRoutedEvent(
            "Error", RoutingStrategy.Bubble, typeof(AnimationErrorEventHandler), typeof(AnimationBehavior));

        public static void AddLoadedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is Image image)
            {
                Hook(image);
                image.AddHandler(LoadedEvent, handler);
            }
        }

        public static void RemoveLoadedHandler(DependencyObject d, RoutedEventHandler handler) => (d as UIElement)?.RemoveHandler(LoadedEvent, handler);

        public static void AddErrorHandler(DependencyObject d, AnimationErrorEventHandler handler)
        {
            if (d is Image image)
            {
                Hook(image);
                image.AddHandler(ErrorEvent, handler);
            }
        }

        public static void RemoveErrorHandler(DependencyObject d, AnimationErrorEventHandler handler) => (d as UIElement)?.RemoveHandler(ErrorEvent, handler);

        private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
            "Hooked", typeof(bool), typeof(AnimationBehavior), new PropertyMetadata(false));

        /// <summary>Watches the Image's Source once, however many handlers are added.</summary>
        private static void Hook(Image image)
        {
            if ((bool)image.GetValue(HookedProperty))
            {
                return;
            }
            image.SetValue(HookedProperty, true);
            DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image))
                .AddValueChanged(image, (_, _) => Watch(image));
            image.ImageFailed += (_, e) => RaiseError(image, e.ErrorException);
            Watch(image);
        }

        private static void Watch(Image image)
        {
            if (image.Source is not BitmapSource source)
            {
                return;
            }
            if (!source.IsDownloading)
            {
                image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
                return;
            }
            source.DownloadCompleted += (_, _) =>
            {
                if (image.Source == source) image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
            };
            source.DownloadFailed += (_, e) =>
            {
                if (image.Source == source) RaiseError(image, e.ErrorException);
            };
            source.DecodeFailed += (_, e) =>
            {
                if (image.Source == source) RaiseError(image, e.ErrorException);
            };
        }

        private static void RaiseError(Image image, Exception exception) => image.RaiseEvent(new AnimationErrorEventArgs(image, exception));
    }
}
