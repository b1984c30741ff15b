// Stand-in for the HandyControl library: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HandyControl.Controls
{
    /// <summary>
    /// A content shown over the panel that registered a token (Dialog.Token in XAML), on a
    /// semi-transparent cover, until Close is called.
    /// </summary>
    public class Dialog : ContentControl
    {
        private static readonly Dictionary<string, WeakReference> Hosts = new();

        public static readonly DependencyProperty TokenProperty = DependencyProperty.RegisterAttached(
            "Token", typeof(string), typeof(Dialog), new PropertyMetadata(null, OnTokenChanged));

        public static string GetToken(DependencyObject element) => (string)element.GetValue(TokenProperty);

        public static void SetToken(DependencyObject element, string value) => element.SetValue(TokenProperty, value);

        private static void OnTokenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            lock (Hosts)
            {
                if (e.NewValue is string token)
                {
                    Hosts[token] = new WeakReference(d);
                }
            }
        }

        public Dialog()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(Dialog)) { VisualTree = border };
        }

        /// <summary>
        /// Creates a T, wraps it in a Dialog and adds it on top of the host panel of token
        /// (falling back to the main window's root panel).
        /// </summary>
        public static Dialog Show<T>(string token) where T : new()
        {
            DependencyObject host;
            lock (Hosts)
            {
                host = token is not null && Hosts.TryGetValue(token, out var reference) ? reference.Target as DependencyObject : null;
            }
            var dispatcher = host?.Dispatcher ?? Application.Current.Dispatcher;
            return dispatcher.Invoke(() =>
            {
                var panel = host as Panel ?? Application.Current.MainWindow?.Content as Panel;
                var dialog = new Dialog { Content = new T() };
                if (panel is not null)
                {
                    Grid.SetRowSpan(dialog, int.MaxValue);
                    Grid.SetColumnSpan(dialog, int.MaxValue);
                    Panel.SetZIndex(dialog, int.MaxValue);
                    panel.Children.Add(dialog);
                }
                return dialog;
            });
        }

        public void Close()
        {
            if (Parent is Panel panel)
            {
                panel.Children.Remove(this);
            }
        }
    }
}
