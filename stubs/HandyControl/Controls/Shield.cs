// Stand-in for the HandyControl library: only the members this project calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HandyControl.Controls
{
    /// <summary>A small badge showing its Subject.</summary>
    public class Shield : ContentControl
    {
        /// <summary>
        /// In this stub, Subject is copied into Content and shown alone; HandyControl's Shield
        /// shows Subject beside a separate Status part.
        /// </summary>
        public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register(
            nameof(Subject), typeof(object), typeof(Shield), new PropertyMetadata(null, (d, e) => ((Shield)d).Content = e.NewValue));

        public object Subject
        {
            get => GetValue(SubjectProperty);
            set => SetValue(SubjectProperty, value);
        }

        public Shield()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x32, 0x6C, 0xF3));
            Foreground = Brushes.White;
            Padding = new Thickness(6, 2, 6, 2);
            Margin = new Thickness(2);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(Shield)) { VisualTree = border };
        }
    }
}
