// Stand-in for the HandyControl library: only the members this project calls.
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>
    /// The system message box, shown on the UI thread over the main window. A plain class, see Growl.
    /// </summary>
    public class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            var app = Application.Current;
            if (app is null)
            {
                return System.Windows.MessageBox.Show(messageBoxText, caption ?? string.Empty, button, icon, defaultResult);
            }
            return app.Dispatcher.Invoke(() => app.MainWindow is { IsVisible: true } owner
                ? System.Windows.MessageBox.Show(owner, messageBoxText, caption ?? string.Empty, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(messageBoxText, caption ?? string.Empty, button, icon, defaultResult));
        }

        /// <summary>
        /// The custom button texts cannot be put on the system buttons, so they are listed under the message.
        /// </summary>
        public static MessageBoxResult Show(MessageBoxInfo info)
        {
            var text = info.Message;
            if (info.YesContent is not null) text += $"\n「是」: {info.YesContent}";
            if (info.NoContent is not null) text += $"\n「否」: {info.NoContent}";
            if (info.CancelContent is not null) text += $"\n「取消」: {info.CancelContent}";
            var key = info.IconKey ?? string.Empty;
            var icon = key.StartsWith("Warning") ? MessageBoxImage.Warning
                : key.StartsWith("Error") ? MessageBoxImage.Error
                : key.StartsWith("Info") ? MessageBoxImage.Information
                : key.StartsWith("Ask") ? MessageBoxImage.Question
                : MessageBoxImage.None;
            return Show(text, info.Caption, info.Button, icon, info.DefaultResult);
        }
    }
}
