/*
 * Installs SteamCMD in steps tracked by StepIndex. It downloads the zip, unpacks it into the
 * SteamCMD folder, checks the embedded winpty package through ResourceService, then runs steamcmd
 * once with +quit under a winpty pseudo-console. A callback chain reads the console's output pipe,
 * appends the text to Output and parses progress into Percent. The end of that output lets Update
 * finish. Message and Percent describe the current step throughout.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HandyControl.Controls;
using HandyControl.Data;
using Microsoft.Win32;
using Selveza.Model.Core;
using Selveza.Properties;
using Selveza.Service;
using Selveza.View;
using Selveza.View.Core;
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using winpty;
using GroupCollection = System.Text.RegularExpressions.GroupCollection;

namespace Selveza.ViewModel
{
    public class SteamCmdDialogViewModel : ObservableObject
    {
        private int _StepIndex;
        public int StepIndex
        {
            get => _StepIndex;
            set => SetProperty(ref _StepIndex, value);
        }
        private string _Message;
        public string Message
        {
            get => _Message;
            set => SetProperty(ref _Message, value);
        }
        private double _Percent;
        public double Percent
        {
            get => _Percent;
            set => SetProperty(ref _Percent, value);
        }

        private SemaphoreSlim Finished;
        private SemaphoreSlim OutputEnded;
        public async Task Start()
        {
            Finished = new SemaphoreSlim(0);
            var zipPath = Path.Combine(SteamCmdService.FullPath, "steamcmd.zip");
            // False means the user chose to cancel the download, so the remaining steps are
            // skipped and StepIndex stays on the first step.
            if (await Download(zipPath) == false)
            {
                return;
            }
            StepIndex++;
            await Decompress(zipPath);
            StepIndex++;
            if (await ResourceService.Check("Selveza.winpty.winpty.zip", "") == false)
            {
                return;
            }
            if (await Update() == false)
            {
                return;
            }

            // The final await blocks until Update releases Finished. Update releases it only on
            // success, and after a failure this step is never reached.
            StepIndex++;
            await Finished.WaitAsync();
        }

        private async Task<bool> Download(string zipPath)
        {
            while (true)
            {
                // Each attempt recreates the file with FileMode.Create, dropping any bytes left by
                // a failed earlier try.
                using var zipStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write);

                try
                {
                    Message = "正在下载: steamcmd.zip";
                    using var response = await AppService.Client.GetAsync("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip");
                    response.EnsureSuccessStatusCode();

                    using var stream = await response.Content.ReadAsStreamAsync();

                    var data = new byte[4096];
                    // Copies the body in 4096-byte chunks until ReadAsync returns zero, which
                    // marks the end of the body.
                    while (stream.CanRead)
                    {
                        var count = await stream.ReadAsync(data, 0, data.Length);
                        if (count == 0)
                        {
                            Message = "下载完成";
                            return true;
                        }
                        await zipStream.WriteAsync(data, 0, count);
                        // Progress comes from the response stream's position and length; for
                        // example, 1,048,576 of 4,194,304 bytes gives 25.
                        Percent = 100.0 * stream.Position / stream.Length;
                    }

                }
                catch (Exception e)
                {
                    Message = $"下载失败: {e.Message}";
                    MainViewModel.Error(Message);
                    var result = HandyControl.Controls.MessageBox.Show(new MessageBoxInfo
                    {
                        IconKey = "WarningGeometry",
                        IconBrushKey = "WarningBrush",
                        Button = MessageBoxButton.YesNoCancel,
                        Caption = "下载失败",
                        YesContent = "再次尝试",
                        NoContent = "使用备用文件",
                        CancelContent = "取消下载",
                        DefaultResult = MessageBoxResult.Yes,
                        Message = $"{Message}\n建议再次尝试或使用备用文件"
                    });
                    // Yes retries the download, Cancel gives up, and No falls through to copy the
                    // embedded fallback zip.
                    if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                    else if (result == MessageBoxResult.Yes)
                    {
                        continue;
                    }

                    // Rewinds so the embedded copy is written from the start of the file, over
                    // whatever the failed attempt wrote.
                    zipStream.Position = 0;
                    using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Selveza.steamcmd.zip");
                    await resource.CopyToAsync(zipStream);
                    return true;
                }
            }

        }

        private async Task Decompress(string zipPath)
        {
            Percent = 0;
            Message = "正在解压: steamcmd.zip";

            // The zip is opened and unpacked into the SteamCMD folder, and the file is deleted
            // only after that await completes.
            await ResourceService.Check(File.OpenRead(zipPath), SteamCmdService.FullPath);
            File.Delete(zipPath);

            Percent = 100;
            Message = "解压完成";
        }
        private async Task<bool> Update()
        {
            // Resets the log, the percentage and the read buffer so a run starts clean.
            // OutputEnded is recreated for this run's read chain.
            OutputEnded = new SemaphoreSlim(0);
            Message = "正在更新";
            Percent = 0;
            Output = null;
            Outputs.Clear();
            Array.Clear(Data, 0, Data.Length);

            var handle = IntPtr.Zero;
            var err = IntPtr.Zero;
            var cfg = IntPtr.Zero;
            var spawnCfg = IntPtr.Zero;

            NamedPipeClientStream stream = null;
            var processHandle = IntPtr.Zero;
            var threadHandle = IntPtr.Zero;
            try
            {
                // Each winpty call reports failure through err. The code checks err right away and
                // turns it into an exception, which the catch below reports.
                cfg = WinPty.winpty_config_new(WinPty.WINPTY_FLAG_PLAIN_OUTPUT, out err);
                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }
                // The console is 320 columns wide and 32 rows high.
                WinPty.winpty_config_set_initial_size(cfg, 320, 32);
                handle = WinPty.winpty_open(cfg, out err);
                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }
                // The command line is the executable path followed by +quit, and it runs inside
                // the SteamCMD folder.
                spawnCfg = WinPty.winpty_spawn_config_new(WinPty.WINPTY_SPAWN_FLAG_AUTO_SHUTDOWN | WinPty.WINPTY_SPAWN_FLAG_EXIT_AFTER_SHUTDOWN, SteamCmdService.FilePath, SteamCmdService.FilePath + " +quit", SteamCmdService.FullPath, null, out err);
                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }
                // Drops the first 8 characters of the name winpty returns before using the rest as
                // the pipe name.
                var pipeName = WinPty.winpty_conout_name(handle).Substring(8);

                var processKey = pipeName.Substring(15);
                processKey = processKey.Substring(0, processKey.IndexOf('-'));

                stream = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                // The pipe is connected before winpty_spawn, so the reader is attached when the
                // process starts writing.
                stream.Connect();

                if (WinPty.winpty_spawn(handle, spawnCfg, out processHandle, out threadHandle, out int _, out err) == false)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }
                // Starts the read chain. Each callback queues the next read, so reading goes on in
                // the background while this method awaits below.
                stream.BeginRead(Data, 0, Data.Length, OutputDataReceived, stream);

                // Suspends until the read callback releases OutputEnded.
                await OutputEnded.WaitAsync();
                Finished.Release();
            }
            catch (Exception e)
            {
                MainViewModel.Error("更新失败, " + e.Message);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, freeing the pipe, both process handles and
                // every winpty object, including any still at IntPtr.Zero.
                stream?.Dispose();
                InteropService.CloseHandle(processHandle);
                InteropService.CloseHandle(threadHandle);
                WinPty.winpty_config_free(cfg);
                WinPty.winpty_spawn_config_free(spawnCfg);
                WinPty.winpty_error_free(err);
                WinPty.winpty_free(handle);
            }
            Message = "更新完成";
            return true;
        }


        private string _Output;
        public string Output
        {
            get => _Output;
            set => SetProperty(ref _Output, value);
        }
        /// <summary>
        /// One buffer serves every read, and each read overwrites it. The callback therefore
        /// decodes it before queuing the next BeginRead.
        /// </summary>
        private byte[] Data = new byte[4096];
        private StringBuilder Outputs = new StringBuilder();
        /// <summary>
        /// Read-callback chain: zero bytes signals end of output. Each chunk is scanned for "[ NN%
        /// ]" and the UI text is updated before the next read is queued.
        /// </summary>
        private void OutputDataReceived(IAsyncResult ar)
        {
            var stream = ar.AsyncState as Stream;
            var count = stream.EndRead(ar);
            if (count == 0)
            {
                OutputEnded.Release();
                return;
            }
            var str = Encoding.UTF8.GetString(Data, 0, count);
            // Matches progress markers such as "[ 45%]" or "[100%]" and captures the digits. If a
            // chunk holds several, the first one is used.
            var match = Regex.Match(str, @"\[\s*(\d*)\s*%\s*\]");
            if (match.Success)
            {
                Percent = Convert.ToDouble(match.Groups[1].Value);
            }
            Outputs.Append(str);
            // Output is rebuilt from the whole log on every chunk, so bindings always see the full
            // text.
            Output = Outputs.ToString();
            // Queues the next read from inside the callback, which keeps the chain going until a
            // zero-byte read.
            stream.BeginRead(Data, 0, Data.Length, OutputDataReceived, stream);
        }

    }
}
