/*
 * Tracks one workshop item as bindable state and downloads it by running SteamCMD inside a winpty
 * pseudo-console. Each constructor that takes an id starts Load without awaiting it. Load fetches
 * the item's details, sets NeedUpdate by comparing update times, and releases Semaphore once
 * whatever the outcome. Update waits on that release, spawns SteamCMD and reads the console output
 * pipe through a chain of asynchronous reads handled by OutputDataReceived. That handler turns
 * recognized output into Progress and Message values, appends it to a log file, and releases
 * Semaphore again when the chain stops. Update waits for the process to exit and for that second
 * release before freeing the native handles.
 */
using Gameloop.Vdf.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Selveza.Model.Steam;
using Selveza.Service;
using Selveza.ViewModel;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using winpty;

namespace Selveza.Model
{
    public class Workshop : ObservableObject
    {
        private string _ConsumerAppId;
        public string ConsumerAppId { get => _ConsumerAppId; set => SetProperty(ref _ConsumerAppId, value); }
        private string _PublishedFileId;
        public string PublishedFileId { get => _PublishedFileId; set => SetProperty(ref _PublishedFileId, value); }
        private string _Manifest;
        public string Manifest { get => _Manifest; set => SetProperty(ref _Manifest, value); }
        private string _Title;
        public string Title { get => _Title; set => SetProperty(ref _Title, value); }
        private ulong _Size;
        public ulong Size { get => _Size; set => SetProperty(ref _Size, value); }
        private long _TimeUpdated;
        public long TimeUpdated { get => _TimeUpdated; set => SetProperty(ref _TimeUpdated, value); }
        private double _Progress;
        public double Progress { get => _Progress; set => SetProperty(ref _Progress, value); }
        private string _Message;
        public string Message { get => _Message; set => SetProperty(ref _Message, value); }
        private bool _Enabled;
        /// <summary>
        /// Set only by a failed Load in this file, to false.
        /// </summary>
        public bool Enabled { get => _Enabled; set => SetProperty(ref _Enabled, value); }
        private bool _Checked;
        /// <summary>
        /// Set when Load finds a newer remote version or when reading output fails; cleared on a
        /// successful download.
        /// </summary>
        public bool Checked { get => _Checked; set => SetProperty(ref _Checked, value); }
        private bool _Loading;
        public bool Loading { get => _Loading; set => SetProperty(ref _Loading, value); }
        private bool _NeedUpdate;
        public bool NeedUpdate { get => _NeedUpdate; set => SetProperty(ref _NeedUpdate, value); }

        /// <summary>
        /// Shared buffer for every read of the output pipe; only one read is pending at a time, so
        /// the callback decodes it in place.
        /// </summary>
        private byte[] Data;

        /// <summary>
        /// No Load starts here, so nothing releases Semaphore for Update to proceed.
        /// </summary>
        public Workshop()
        {
        }

        public Workshop(string publishedfileid)
        {
            PublishedFileId = publishedfileid;
            Title = publishedfileid;
            Load();
        }
        /// <summary>
        /// Builds from a VDF entry keyed by the published file id; its size and update time, when
        /// present, become the local baseline that Load compares with the remote details.
        /// </summary>
        public Workshop(VProperty property)
        {

            PublishedFileId = property.Key;
            Title = property.Key;
            if (property.Value is VObject data)
            {
                Parse(data);
            }
            Load();
        }
        /// <summary>
        /// The id is looked up in the given VDF object. A missing or non-object entry leaves Size
        /// and TimeUpdated at zero, so any remote update time above zero marks the item as needing
        /// an update.
        /// </summary>
        public Workshop(VObject appWorkshop, string publishedfileid)
        {
            if (appWorkshop.TryGetValue(publishedfileid, out var value))
            {
                if (value is VObject data)
                {
                    Parse(data);
                }
            }
            PublishedFileId = publishedfileid;
            Title = publishedfileid;
            Load();
        }

        /// <summary>
        /// Each key is read only when present and held as a plain value; anything else leaves that
        /// property unchanged.
        /// </summary>
        private void Parse(VObject data)
        {
            {
                if (data.TryGetValue("size", out var value))
                {
                    if (value is VValue size)
                    {
                        Size = size.Value<ulong>();
                    }
                }
            }
            {
                if (data.TryGetValue("timeupdated", out var value))
                {
                    if (value is VValue time)
                    {
                        TimeUpdated = time.Value<long>();
                    }
                }
            }
        }

        /// <summary>
        /// Reading this creates the item's folder under WorkshopContentPath when it doesn't exist
        /// yet, and returns its full path.
        /// </summary>
        public string FullPath => Directory.CreateDirectory(Path.Combine(InsurgencyService.WorkshopContentPath, PublishedFileId)).FullName;

        private async Task Load()
        {
            try
            {
                Progress = 0;
                Loading = true;
                Message = "正在获取信息...";
                var workshop = await WorkshopService.Get(PublishedFileId);
                // Any failed request or result below 1 goes to the catch. The checks
                // short-circuit, so the first details entry is indexed only once resultcount is at
                // least 1.
                if (workshop is null || workshop.response.result < 1 || workshop.response.resultcount < 1 || workshop.response.publishedfiledetails[0].result < 1)
                {
                    throw new Exception("请求失败");
                }

                var detail = workshop.response.publishedfiledetails[0];

                // A detail result of 9 returns without changing NeedUpdate, Size or Title. Finally
                // still releases Semaphore, so Update can proceed and, unless validating, returns
                // at once.
                if (detail.result == 9)
                {
                    return;
                }

                // A remote time newer than the local one flags the item. For example, a local 1000
                // and a remote 1200 set NeedUpdate and Checked and raise TimeUpdated to 1200,
                // while equal times leave all three as they are.
                NeedUpdate = detail.time_updated > TimeUpdated;
                if (NeedUpdate)
                {
                    Checked = true;
                    TimeUpdated = detail.time_updated;
                }
                Size = detail.file_size;
                ConsumerAppId = $"{detail.consumer_app_id}";
                // After the title and the local update time, Size is shown in megabytes with up to
                // two decimals: 1572864 bytes gives 1.5MB and 5242880 gives 5MB.
                Title = string.Format("{0} - {1} - {2:0.##}MB", detail.title, DateTimeOffset.FromUnixTimeSeconds(detail.time_updated).ToLocalTime().ToString(@"yyyy-MM-dd HH:mm:ss"), Size / 1024d / 1024d);
            }
            catch (Exception ex)
            {
                MainViewModel.Error("获取信息失败, " + ex.Message);
                Message = "获取信息失败";
                Enabled = false;
            }
            finally
            {
                Loading = false;
                // The release sits in finally, so success, the early return and failure all let
                // Update's first wait finish; each Load gives exactly one release.
                Semaphore.Release();
            }
        }

        /// <summary>
        /// Per-item log of output chunks in a Selveza folder under the system temp path; the folder
        /// is created on each access if missing.
        /// </summary>
        private string TempPath => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Selveza")).FullName, PublishedFileId + ".log");
        public Process Process { get; private set; }
        public bool Success { get; private set; }

        private readonly SemaphoreSlim Semaphore = new SemaphoreSlim(0);
        /// <summary>
        /// Waits for Load's release first. After the process exits, it waits again for the output
        /// reader's release at the end of its reads before the native handles are freed in finally.
        /// </summary>
        public async Task Update(string steamLibrary, bool validate)
        {
            await Semaphore.WaitAsync();
            // Without validation and with no newer version found, the download is skipped and
            // counted as a success.
            if (validate is false && NeedUpdate is false)
            {
                Success = true;
                return;
            }

            Data = new byte[4096];
            Success = false;

            Message = "正在更新数据...";

            IntPtr handle = IntPtr.Zero;
            IntPtr err = IntPtr.Zero;
            IntPtr cfg = IntPtr.Zero;
            IntPtr spawnCfg = IntPtr.Zero;

            NamedPipeClientStream stream = null;
            IntPtr processHandle = IntPtr.Zero;
            IntPtr threadHandle = IntPtr.Zero;

            try
            {
                // Each run starts a fresh log, since OutputDataReceived only appends.
                if (File.Exists(TempPath))
                {
                    File.Delete(TempPath);
                }

                // Plain-output mode is requested from winpty. Every winpty call that reports
                // through err is checked right after it, and a non-zero error becomes an exception
                // handled below.
                cfg = WinPty.winpty_config_new(WinPty.WINPTY_FLAG_PLAIN_OUTPUT, out err);

                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }

                // The pseudo-console is 320 columns by 32 rows.
                WinPty.winpty_config_set_initial_size(cfg, 320, 32);

                handle = WinPty.winpty_open(cfg, out err);

                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }

                // The command logs in anonymously, installs into the given library and downloads
                // the item under its consumer app id, for example "+workshop_download_item 100 200
                // validate +quit" when validating, with an empty word in place of validate
                // otherwise. The spawn flags ask winpty to shut down once SteamCMD exits.
                spawnCfg = WinPty.winpty_spawn_config_new(WinPty.WINPTY_SPAWN_FLAG_AUTO_SHUTDOWN | WinPty.WINPTY_SPAWN_FLAG_EXIT_AFTER_SHUTDOWN, SteamCmdService.FilePath, $"{SteamCmdService.FilePath} +login anonymous +force_install_dir \"{steamLibrary}\" +workshop_download_item {_ConsumerAppId} {_PublishedFileId} {(validate ? "validate" : "")} +quit", SteamCmdService.FullPath, null, out err);

                if (err != IntPtr.Zero)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }

                // The pipe name passed to NamedPipeClientStream is the conout name with its first
                // 8 characters dropped.
                var conout = WinPty.winpty_conout_name(handle).Substring(8);
                var conoutId = conout.Substring(15);
                conoutId = conoutId.Substring(0, conoutId.IndexOf('-'));

                stream = new NamedPipeClientStream(".", conout, PipeDirection.In, PipeOptions.Asynchronous);
                // The output pipe is connected before the process is spawned, and Connect blocks
                // until the connection is made.
                stream.Connect();

                if (WinPty.winpty_spawn(handle, spawnCfg, out processHandle, out threadHandle, out int creationError, out err) is false)
                {
                    throw new Exception(WinPty.winpty_error_msg(err));
                }

                // A Process object is looked up by the id behind the spawned handle so WaitForExit
                // can be used on it.
                Process = Process.GetProcessById(InteropService.GetProcessId(processHandle));

                // Starts the read chain; every later read is issued from OutputDataReceived.
                stream.BeginRead(Data, 0, Data.Length, OutputDataReceived, stream);

                // Blocks the calling thread until SteamCMD ends, while output keeps arriving
                // through the callbacks.
                Process.WaitForExit();

                // Waits for the release made when the read chain stops, so OutputDataReceived has
                // finished with the pipe before finally disposes it.
                await Semaphore.WaitAsync();
            }
            catch (Exception ex)
            {
                // Errors are only reported here; Success keeps whatever value it has at this
                // point.
                MainViewModel.Error("数据更新失败, " + ex.Message);
            }
            finally
            {
                // Cleanup runs on every path, and any handle that was never opened is still
                // IntPtr.Zero when passed on.
                Process?.Dispose();
                Process = null;
                InteropService.CloseHandle(processHandle);
                InteropService.CloseHandle(threadHandle);
                stream?.Dispose();
                WinPty.winpty_config_free(cfg);
                WinPty.winpty_spawn_config_free(spawnCfg);
                WinPty.winpty_error_free(err);
                WinPty.winpty_free(handle);
            }
        }

        /// <summary>
        /// Handles one read of up to 4096 bytes of console output. The first matching phrase sets
        /// progress. Success returns without issuing another read, which ends the chain. The call
        /// that ends the chain releases Semaphore in finally, including a read of zero length at end
        /// of stream.
        /// </summary>
        private void OutputDataReceived(IAsyncResult ar)
        {
            // True only when this call has issued the next read; in that case the next callback,
            // not this one, makes the release.
            var reading = false;
            try
            {
                var stream = ar.AsyncState as Stream;
                var length = stream.EndRead(ar);
                // A zero-length read marks end of stream and ends the chain.
                if (length == 0)
                {
                    return;
                }
                // Leading and trailing CR and LF characters are trimmed, and a chunk that is blank
                // after trimming isn't logged and just triggers the next read.
                var log = Encoding.UTF8.GetString(Data, 0, length).Trim(Environment.NewLine.ToCharArray());
                if (string.IsNullOrWhiteSpace(log))
                {
                    stream.BeginRead(Data, 0, Data.Length, OutputDataReceived, stream);
                    reading = true;
                    return;
                }
                File.AppendAllLines(TempPath, new string[] { log });
                // Success is tested before the progress phrases, so a chunk holding both a
                // download notice and the success line ends the chain with Progress at 100.
                if (log.IndexOf("Success. Downloaded item ", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    Progress = 100;
                    Success = true;
                    Checked = false;
                    NeedUpdate = false;
                    Message = "数据更新完成";
                    return;
                }
                // Only the first matching phrase below applies per chunk, and a phrase split
                // across two reads isn't recognized.
                if (log.IndexOf("Connecting anonymously to Steam Public", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    Progress = 0;
                    Message = "正在连接到Steam";
                }
                else if (log.IndexOf("Waiting for client config", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    Progress = 10;
                    Message = "获取用户配置...";
                }
                else if (log.IndexOf("Waiting for user info", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    Progress = 20;
                    Message = "获取用户信息...";
                }
                else if (log.IndexOf("Downloading item ", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    Progress = 30;
                    Message = "正在下载内容...";
                }
                else if (log.IndexOf("failed (", StringComparison.OrdinalIgnoreCase) != -1
                    || log.IndexOf("ERROR! Timeout downloading item ", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // A failure phrase marks the run as failed, but reading goes on until the
                    // success line or end of stream.
                    Progress = 100;
                    Message = "数据更新失败";
                    Success = false;
                }
                stream.BeginRead(Data, 0, Data.Length, OutputDataReceived, stream);
                reading = true;
            }
            catch (Exception)
            {
                // Any exception, such as EndRead failing, marks the item as still needing an
                // update and the run as failed, and no further read is issued.
                Checked = true;
                Success = false;
                NeedUpdate = true;
            }
            finally
            {
                // Semaphore is released once per chain, by the call that didn't issue another
                // read, which is what Update's second wait depends on.
                if (!reading)
                {
                    Semaphore.Release();
                }
            }
        }
    }
}
