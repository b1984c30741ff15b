// Stand-in for the HandyControl library: only the members this project calls.
using System.Windows;

namespace HandyControl.Data
{
    public class MessageBoxInfo
    {
        public string Message { get; set; }

        public string Caption { get; set; }

        public MessageBoxButton Button { get; set; }

        public MessageBoxResult DefaultResult { get; set; }

        /// <summary>Resource key of the icon; "WarningGeometry" and the like pick the system icon.</summary>
        public string IconKey { get; set; }

        public string IconBrushKey { get; set; }

        public string YesContent { get; set; }

        public string NoContent { get; set; }

        public string CancelContent { get; set; }
    }
}
