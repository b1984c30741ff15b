/*
 * Backs the settings page: each property reads or writes a per-user setting and pushes the change
 * into the static service it belongs to, such as the HTTP client, the update timer or the spray
 * service. Init loads every stored value through the property setters and clamps numbers to the
 * ranges the pickers offer, so loading and user edits take the same path. Several properties hold
 * no field of their own and pass a service's static field by ref to SetValue. The commands open
 * the speed test dialog and move, open or clean the spray folder.
 */
using HandyControl.Controls;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Selveza.Model;
using Selveza.Model.Core;
using Selveza.Service;
using Selveza.View;
using Selveza.View.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Selveza.ViewModel.Core
{
    public class ConfigViewModel : BaseConfigViewModel
    {
        /// <summary>
        /// Opened writable under the current user; it is null when the subkey does not exist yet,
        /// which Init handles by creating it.
        /// </summary>
        private RegistryKey _Key = Registry.CurrentUser.OpenSubKey("Software\\Selveza", true);
        protected override ulong AppId => 0;
        protected override RegistryKey Key { get => _Key; set => _Key = value; }
        /// <summary>
        /// Starts on the one-hour option; Init replaces it with the stored choice.
        /// </summary>
        KeyValueItem _UpdaterInterval = new("每小时", 3600);
        public KeyValueItem UpdaterInterval
        {
            get => _UpdaterInterval;
            set
            {
                // This is a reference comparison; returning here avoids rewriting the setting and
                // resetting the update timer for the same item.
                if (_UpdaterInterval == value)
                {
                    return;
                }
                SetProperty(ref _UpdaterInterval, value);
                SetValue("UpdaterInterval", value.Value);
                // Applies the new schedule at once; for any value other than -1 this also triggers
                // an immediate update check.
                AppService.SetUpdaterInterval(value.Value);
            }
        }
        /// <summary>
        /// A new set is built on every read, so items must be matched by Value rather than by
        /// instance, as Init does.
        /// </summary>
        public IEnumerable<KeyValueItem> UpdaterIntervals => new HashSet<KeyValueItem>
        {
            new KeyValueItem("禁止更新", -1),
            new KeyValueItem("每小时", 3600),
            new KeyValueItem("每一天", 86400),
        };

        public int Timeout
        {
            get => _Timeout;
            set
            {
                if (_Timeout == value)
                {
                    return;
                }
                SetValue(ref _Timeout, value);
                // The client is rebuilt from both settings together, using the new timeout with
                // the current proxy choice.
                AppService.SetClient(Proxy, value);
            }
        }
        public IEnumerable<int> Timeouts { get; private set; } = Enumerable.Range(1, 100);
        private int _Timeout = 10;
        public bool Proxy
        {
            get => _Proxy;
            set
            {
                if (_Proxy == value)
                {
                    return;
                }
                SetValue(ref _Proxy, value);
                // Mirrors the Timeout setter: the new proxy choice is passed with the current
                // timeout.
                AppService.SetClient(value, Timeout);
            }
        }
        private bool _Proxy;
        public AsyncRelayCommand SpeedTestCommand => new(SpeedTest);
        private async Task SpeedTest()
        {
            var dialog = Dialog.Show<SpeedTestDialog>("Dialog");
            // The dialog's view model starts its semaphore at zero and releases it only in its
            // Close, so this waits until the user closes the dialog.
            await ((dialog.Content as SpeedTestDialog).DataContext as SpeedTestDialogViewModel).Semaphore.WaitAsync();
            await dialog.Dispatcher.InvokeAsync(dialog.Close);
        }
        public int Concurrency
        {
            get => AppService.Concurrency;
            // Writes straight into the static AppService.Concurrency field, so the value is shared
            // across the whole app.
            set => SetValue(ref AppService.Concurrency, value);
        }
        public IEnumerable<int> Concurrencies { get; private set; } = Enumerable.Range(1, 100);
        public bool Spray
        {
            get => SprayService.Enabled;
            set
            {
                if (SprayService.Enabled == value)
                {
                    return;
                }
                SetValue(ref SprayService.Enabled, value);
                SprayService.TrySync();
            }
        }
        public int SprayDelay
        {
            get => SprayService.Delay;
            set => SetValue(ref SprayService.Delay, value);
        }
        /// <summary>
        /// Twenty steps of 50: 0, 50, 100 and so on up to 950.
        /// </summary>
        public IEnumerable<int> SprayDelays => Enumerable.Range(0, 20).Select(x => x * 50);
        private bool _SprayEnabled = true;
        /// <summary>
        /// Separate from Spray: it gates the spray controls while SprayChange or SprayClean runs,
        /// and it is set with SetProperty rather than SetValue.
        /// </summary>
        public bool SprayEnabled
        {
            get => _SprayEnabled;
            set => SetProperty(ref _SprayEnabled, value);
        }
        public string SprayPath
        {
            get => SprayService.BasePath;
            set => SetValue(ref SprayService.BasePath, value);
        }
        public AsyncRelayCommand SprayFolderCommand => new(SprayFolder);
        private async Task SprayFolder()
        {
            // CreateDirectory returns the folder even when it already exists, so the spray folder
            // is created if needed before its path is passed to Process.Start.
            System.Diagnostics.Process.Start(Directory.CreateDirectory(SprayPath).FullName);
        }
        public AsyncRelayCommand SprayChangeCommand => new(SprayChange);
        private async Task SprayChange()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // Empty selections and paths with invalid characters are dropped silently, leaving the
            // current folder unchanged.
            if (string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return;
            }
            if (dialog.SelectedPath.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                return;
            }
            ShowInfo = false;
            // Syncing is paused while files move; the previous state is saved so it can be
            // restored afterwards rather than forced on.
            var enabled = SprayService.Enabled;
            SprayService.Enabled = false;
            SprayEnabled = false;
            await Task.Run(() =>
            {
                // With no old folder there is nothing to move, but the new path is still applied
                // below.
                if (!Directory.Exists(SprayService.BasePath))
                {
                    return;
                }
                // Only top-level .vmt and .vtf files are moved, matched case-insensitively; other
                // files and subfolders stay in the old folder.
                var files = Directory.GetFiles(Directory.CreateDirectory(SprayService.BasePath).FullName, "*", SearchOption.TopDirectoryOnly).Where(x => x.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase));
                foreach (var item in files)
                {
                    var newfile = Path.Combine(dialog.SelectedPath, Path.GetFileName(item));
                    try
                    {
                        // Choosing the current folder again makes source and target equal; the
                        // delete below would then remove the source file itself, so the file is
                        // skipped.
                        if (string.Equals(Path.GetFullPath(newfile), Path.GetFullPath(item), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (File.Exists(newfile))
                        {
                            // An existing file of the same name in the target folder is replaced.
                            File.Delete(newfile);
                        }
                        File.Move(item, newfile);
                    }
                    catch (Exception)
                    {
                        // A file that cannot be moved is left where it was, and the loop
                        // continues.
                        continue;
                    }
                }
            });
            SprayService.Enabled = enabled;
            SprayEnabled = true;
            ShowInfo = true;
            // Assigned last, so the move above still read the old BasePath.
            SprayPath = dialog.SelectedPath;
        }
        public AsyncRelayCommand SprayCleanCommand => new(SprayClean);
        private async Task SprayClean()
        {
            var count = 0;
            try
            {
                SprayEnabled = false;
                MainViewModel.Success("正在清理喷漆");
                if (!Directory.Exists(SprayService.BasePath))
                {
                    // A missing folder returns before any result message, but finally still
                    // re-enables the controls.
                    return;
                }
                // The cut-off is seven days before now, in UTC to match LastWriteTimeUtc.
                var last = DateTime.UtcNow.Subtract(new TimeSpan(7, 0, 0, 0));
                foreach (var item in Directory.EnumerateFiles(SprayService.BasePath, "*.vtf"))
                {
                    var info = new FileInfo(item);
                    // The limit is 24 MiB (25,165,824 bytes). For example, a 30 MB .vtf written
                    // yesterday is removed by size, and a 1 MB one last written eight days ago is
                    // removed by age.
                    if (info.Length > 24 * 1024 * 1024)
                    {
                        count++;
                        File.Delete(item);
                        // The matching .vmt is deleted along with its .vtf so that the pair goes
                        // together.
                        var vmt = Path.Combine(Path.GetDirectoryName(item), Path.GetFileNameWithoutExtension(item) + ".vmt");
                        if (File.Exists(vmt))
                        {
                            File.Delete(vmt);
                        }
                        continue;
                    }
                    if (info.LastWriteTimeUtc < last)
                    {
                        count++;
                        File.Delete(item);
                        var vmt = Path.Combine(Path.GetDirectoryName(item), Path.GetFileNameWithoutExtension(item) + ".vmt");
                        if (File.Exists(vmt))
                        {
                            File.Delete(vmt);
                        }
                        continue;
                    }
                }
                // Second pass: any .vmt whose .vtf is missing is deleted, including ones orphaned
                // before this run; these deletions are not added to count, which covers only the
                // .vtf files removed above.
                foreach (var item in Directory.EnumerateFiles(SprayService.BasePath, "*.vmt"))
                {
                    var vtf = Path.Combine(Path.GetDirectoryName(item), Path.GetFileNameWithoutExtension(item) + ".vtf");
                    if (!File.Exists(vtf))
                    {
                        File.Delete(item);
                    }
                }
                MainViewModel.Success($"清理喷漆完成, 已删除 {count} 个喷漆");
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"清理出现错误, {ex.Message}, 已删除 {count} 个喷漆");
            }
            finally
            {
                SprayEnabled = true;
            }
        }
        public Node Node
        {
            get => NodeService.Node;
            set => SetValue(ref NodeService.Node, value);
        }
        /// <summary>
        /// The node list comes from the fetched remote config.
        /// </summary>
        public List<Node> Nodes => NodeService.Config.Nodes;
        private bool _FocusOnPutInServer;
        public bool FocusOnPutInServer
        {
            get => _FocusOnPutInServer;
            set => SetValue(ref _FocusOnPutInServer, value);
        }
        private bool _FocusOnRoundStart;
        public bool FocusOnRoundStart
        {
            get => _FocusOnRoundStart;
            set => SetValue(ref _FocusOnRoundStart, value);
        }
        private bool _FocusOnRoundEnd;
        public bool FocusOnRoundEnd
        {
            get => _FocusOnRoundEnd;
            set => SetValue(ref _FocusOnRoundEnd, value);
        }
        private bool _FocusOnWinPanelMatch;
        public bool FocusOnWinPanelMatch
        {
            get => _FocusOnWinPanelMatch;
            set => SetValue(ref _FocusOnWinPanelMatch, value);
        }
        private bool _FocusOnServerManual;
        public bool FocusOnServerManual
        {
            get => _FocusOnServerManual;
            set => SetValue(ref _FocusOnServerManual, value);
        }
        public ConfigViewModel()
        {
            Init();
        }

        public override void Init()
        {
            // The key opened by the field initializer is null on first run, so the subkey is
            // created here.
            if (Key is null)
            {
                Key = Registry.CurrentUser.CreateSubKey("Software\\Selveza");
            }
            // A stored interval that the list does not offer falls back to one hour; for example,
            // a stored 7200 becomes 3600.
            var interval = GetValue("UpdaterInterval", 3600);
            if (!UpdaterIntervals.Any(x => x.Value == interval))
            {
                interval = 3600;
            }
            UpdaterInterval = UpdaterIntervals.FirstOrDefault(x => x.Value == interval);
            // Clamped to 1..100 to match Concurrencies and Timeouts, so a stored 250 becomes 100
            // and a stored 0 becomes 1.
            Concurrency = Math.Max(1, Math.Min(100, GetValue("Concurrency", AppService.Concurrency)));
            // The Timeout setter returns early on equal values, so loading rebuilds the client
            // only when the stored value differs from the default of 10.
            Timeout = Math.Max(1, Math.Min(100, GetValue("Timeout", _Timeout)));
            Proxy = GetValue("Proxy", _Proxy);
            Spray = GetValue("Spray", SprayService.Enabled);
            SprayPath = GetValue("SprayPath", SprayService.BasePath);
            // Clamped to 0..1000.
            SprayDelay = Math.Max(0, Math.Min(1000, GetValue("SprayDelay", SprayService.Delay)));
            FocusOnPutInServer = GetValue("FocusOnPutInServer", _FocusOnPutInServer);
            FocusOnRoundStart = GetValue("FocusOnRoundStart", _FocusOnRoundStart);
            FocusOnRoundEnd = GetValue("FocusOnRoundEnd", _FocusOnRoundEnd);
            FocusOnWinPanelMatch = GetValue("FocusOnWinPanelMatch", _FocusOnWinPanelMatch);
            FocusOnServerManual = GetValue("FocusOnServerManual", _FocusOnPutInServer);
        }
    }
}
