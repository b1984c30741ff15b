using CommunityToolkit.Mvvm.ComponentModel;
using Selveza.Service;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Selveza.ViewModel
{
    /// <summary>
    /// Leads a user without a running platform client to one: starts the installed client, or
    /// downloads and runs its installer.
    /// </summary>
    public class GuideViewModel : ObservableObject
    {
        private string _Message;
        public string Message
        {
            get => _Message;
            set => SetProperty(ref _Message, value);
        }
        private double _Progress;
        public double Progress
        {
            get => _Progress;
            set => SetProperty(ref _Progress, value);
        }

        /// <summary>
        /// Starts the client when it is installed but not running; false means it has to be
        /// installed first (or is already running).
        /// </summary>
        public static bool TryProcess()
        {
            if (!SteamService.Installed || Process.GetProcessesByName("steam").Length > 0)
            {
                return false;
            }
            Process.Start(SteamService.SteamExe);
            return true;
        }

        /// <summary>
        /// Downloads the installer into the temp folder, runs it and waits for it to exit, then
        /// re-reads the platform's state; a failure is reported and also completes.
        /// </summary>
        public async Task Start()
        {
            try
            {
                var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Selveza")).FullName, "SteamSetup.exe");
                Progress = 0;
                Message = "正在下载: SteamSetup.exe";
                using (var response = await AppService.Client.GetAsync("https://cdn.cloudflare.steamstatic.com/client/installer/SteamSetup.exe", HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
                    var data = new byte[4096];
                    var position = 0L;
                    int count;
                    while ((count = await stream.ReadAsync(data, 0, data.Length)) > 0)
                    {
                        await file.WriteAsync(data, 0, count);
                        position += count;
                        if (total > 0)
                        {
                            Progress = 100d * position / total;
                        }
                    }
                }
                Progress = 100;
                Message = "正在安装, 请在安装程序中完成安装";
                using (var process = Process.Start(path))
                {
                    await Task.Run(() => process.WaitForExit());
                }
                SteamService.Ready();
                Message = "安装结束";
            }
            catch (Exception e)
            {
                Message = $"安装失败: {e.Message}";
                MainViewModel.Error(Message);
            }
        }
    }
}
