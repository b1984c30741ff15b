#pragma warning disable CA1416
using Microsoft.Win32;
using Selveza.Model.Core;
using System.Linq;

namespace Selveza.Service
{
    /// <summary>
    /// The download node in use, one of the remote config's nodes.
    /// </summary>
    internal class NodeService
    {
        public static Node Node;

        public static AppConfig Config { get; private set; }

        public static void SetConfig(AppConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// Takes the node whose name the core settings page stored (value "node" of
        /// HKCU\Software\Selveza), else the first.
        /// </summary>
        public static void Ready()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Selveza"))
            {
                var name = key?.GetValue("node") as string;
                Node = Config?.Nodes?.FirstOrDefault(x => x.Name == name) ?? Config?.Nodes?.FirstOrDefault();
            }
        }
    }
}
