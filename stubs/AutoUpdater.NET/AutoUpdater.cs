// Stand-in for the AutoUpdater.NET library: only AutoUpdater.Start, reading the update XML and offering the download.
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static int Running;

        /// <summary>
        /// Reads &lt;item&gt;&lt;version/&gt;&lt;url/&gt;&lt;changelog/&gt;&lt;/item&gt; from url; when its version is
        /// newer than the running program's, asks the user and opens the download url. Failures are ignored.
        /// </summary>
        public static void Start(string url)
        {
            if (Interlocked.Exchange(ref Running, 1) == 1)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string xml;
                    using (var client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        xml = client.DownloadString(url);
                    }
                    var item = XDocument.Parse(xml).Root;
                    var version = new Version(item.Element("version").Value.Trim());
                    var download = item.Element("url").Value.Trim();
                    // Here changelog is plain text added to the question; in AutoUpdater.NET the
                    // changelog element is the address of a page shown in its own update window.
                    var changelog = item.Element("changelog")?.Value.Trim();
                    var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                    if (version <= current)
                    {
                        return;
                    }
                    var text = $"发现新版本 {version} (当前 {current}), 是否立刻下载?";
                    if (!string.IsNullOrEmpty(changelog))
                    {
                        text += $"\n更新日志: {changelog}";
                    }
                    var result = System.Windows.MessageBoxResult.No;
                    var app = System.Windows.Application.Current;
                    if (app is null)
                    {
                        result = System.Windows.MessageBox.Show(text, "更新", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                    }
                    else
                    {
                        app.Dispatcher.Invoke(() => result = System.Windows.MessageBox.Show(text, "更新", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information));
                    }
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        // The stub only opens the download url; AutoUpdater.NET itself downloads
                        // the update file and runs it.
                        Process.Start(download);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    Interlocked.Exchange(ref Running, 0);
                }
            });
        }
    }
}
