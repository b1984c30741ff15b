// Stand-in for the HandyControl library: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>
    /// Short notices shown in the panel that registered a token (Growl.Token in XAML).
    /// A plain class: WPF types appear only in method bodies and in the accessor signatures, so a
    /// caller without WPF fails inside its own try when it calls a method.
    /// </summary>
    public class Growl
    {
        private static readonly Dictionary<string, WeakReference> Hosts = new();

        public static string GetToken(DependencyObject element)
        {
            lock (Hosts)
            {
                foreach (var pair in Hosts)
                {
                    if (ReferenceEquals(pair.Value.Target, element))
                    {
                        return pair.Key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// In this stub, tokens live in a static map rather than in an attached property as in
        /// HandyControl, and a null token is ignored, so no call ever removes a host.
        /// </summary>
        public static void SetToken(DependencyObject element, string token)
        {
            if (token is null)
            {
                return;
            }
            lock (Hosts)
            {
                Hosts[token] = new WeakReference(element);
            }
        }

        public static void Success(string message, string token) => Show(message, token, Color.FromRgb(0x2D, 0xB8, 0x4D), false);

        public static void Info(string message, string token) => Show(message, token, Color.FromRgb(0x32, 0x6C, 0xF3), false);

        public static void Warning(string message, string token) => Show(message, token, Color.FromRgb(0xE9, 0xAF, 0x20), false);

        public static void Error(string message, string token) => Show(message, token, Color.FromRgb(0xDB, 0x33, 0x40), false);

        /// <summary>
        /// Here IsCustom keeps the notice until it is clicked; in HandyControl, IsCustom keeps the
        /// caller's own icon settings, and staying open is set by StaysOpen.
        /// </summary>
        public static void Error(GrowlInfo info) => Show(info.Message, info.Token, Color.FromRgb(0xDB, 0x33, 0x40), info.IsCustom);

        /// <summary>A fatal notice stays until it is clicked.</summary>
        public static void Fatal(string message, string token) => Show(message, token, Color.FromRgb(0x26, 0x26, 0x26), true);

        private static void Show(string message, string token, Color color, bool stay)
        {
            Panel panel;
            lock (Hosts)
            {
                panel = token is not null && Hosts.TryGetValue(token, out var reference) ? reference.Target as Panel : null;
            }
            if (panel is null)
            {
                return;
            }
            panel.Dispatcher.InvokeAsync(() =>
            {
                var item = new Border
                {
                    Background = new SolidColorBrush(color),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(10, 10, 10, 0),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 320,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = message,
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                item.MouseLeftButtonUp += (_, _) => panel.Children.Remove(item);
                panel.Children.Add(item);
                if (!stay)
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        panel.Children.Remove(item);
                    };
                    timer.Start();
                }
            });
        }
    }
}
