#pragma warning disable CA1416
using CommunityToolkit.Mvvm.DependencyInjection;
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using Microsoft.Win32;
using Selveza.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Selveza.Service
{
    /// <summary>
    /// The Steam client's state as its registry key (HKCU\Software\Valve\Steam) and files give it:
    /// install folder, logged-in account and the install / running flags of both games.
    /// </summary>
    internal class SteamService
    {
        private const string KeyPath = @"Software\Valve\Steam";

        public static string SteamPath { get; private set; }

        public static string SteamExe { get; private set; }

        public static bool Installed { get; private set; }

        public static bool IsSteamChina { get; private set; }

        /// <summary>
        /// The account id of the logged-in user, null when nobody is logged in.
        /// </summary>
        public static string SteamID3 { get; private set; }

        /// <summary>
        /// 76561197960265728 + account id; e.g. account 123 gives 76561197960265851.
        /// </summary>
        public static string SteamID64 { get; private set; }

        public static event Grant OnGrant;
        public static event Close OnClose;
        public delegate void Grant();
        public delegate void Close();

        /// <summary>
        /// 读取平台状态
        /// </summary>
        public static void Ready()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                var steamPath = key?.GetValue("SteamPath") as string;
                SteamPath = string.IsNullOrWhiteSpace(steamPath) ? null : Path.GetFullPath(steamPath);
                SteamExe = key?.GetValue("SteamExe") as string;
                Installed = !string.IsNullOrWhiteSpace(SteamExe) && File.Exists(SteamExe);
                // The China edition installs its client as steamchina.exe.
                IsSteamChina = Path.GetFileName(SteamExe ?? "").Equals("steamchina.exe", StringComparison.OrdinalIgnoreCase);
            }
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath + @"\ActiveProcess"))
            {
                // A DWORD comes back as int; 0 means nobody is logged in.
                var id = unchecked((uint)Convert.ToInt32(key?.GetValue("ActiveUser") ?? 0));
                SteamID3 = id == 0 ? null : id.ToString();
                SteamID64 = id == 0 ? null : (76561197960265728 + id).ToString();
            }
            CsgoService.Set(GetApp(CsgoService.AppId, "Installed"), GetApp(CsgoService.AppId, "Running"));
            InsurgencyService.Set(GetApp(InsurgencyService.AppId, "Installed"), GetApp(InsurgencyService.AppId, "Running"));
        }

        private static bool GetApp(uint appId, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey($@"{KeyPath}\Apps\{appId}"))
            {
                return Convert.ToInt32(key?.GetValue(name) ?? 0) != 0;
            }
        }

        /// <summary>
        /// Watches the key on a background thread and chooses the first page once, as the state has
        /// been read by AppService.Init.
        /// </summary>
        public static void Start()
        {
            Invoke(() =>
            {
                try
                {
                    Ioc.Default.GetService<MainViewModel>().Ready();
                }
                catch (Exception)
                {
                }
            });
            new Thread(Watch) { IsBackground = true }.Start();
        }

        /// <summary>
        /// RegNotifyChangeKeyValue, synchronous, blocks until a value or subkey below the key
        /// changes; each change re-reads the whole state.
        /// </summary>
        private static void Watch()
        {
            // The key is created when missing, so a client installed later is still watched.
            Registry.CurrentUser.CreateSubKey(KeyPath)?.Dispose();
            if (InteropService.RegOpenKeyEx(InteropService.HKEY_CURRENT_USER, KeyPath, 0, InteropService.KEY_NOTIFY | InteropService.KEY_QUERY_VALUE | InteropService.STANDARD_RIGHTS_READ, out IntPtr key) != 0)
            {
                MainViewModel.Error("无法监听平台状态");
                return;
            }
            try
            {
                while (InteropService.RegNotifyChangeKeyValue(key, true, InteropService.RegChangeNotifyFilter.Value | InteropService.RegChangeNotifyFilter.Key, IntPtr.Zero, false) == 0)
                {
                    Invoke(Refresh);
                }
            }
            finally
            {
                InteropService.RegCloseKey(key);
            }
        }

        /// <summary>
        /// Re-reads the state: a new or other account raises OnGrant, an account going away
        /// (logout or client closed) raises OnClose.
        /// </summary>
        private static void Refresh()
        {
            try
            {
                var steamID64 = SteamID64;
                Ready();
                if (string.IsNullOrEmpty(SteamID64))
                {
                    if (!string.IsNullOrEmpty(steamID64))
                    {
                        OnClose?.Invoke();
                    }
                }
                else if (SteamID64 != steamID64)
                {
                    OnGrant?.Invoke();
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"读取平台状态失败, {ex.Message}");
            }
        }

        private static void Invoke(Action action)
        {
            if (Application.Current is null)
            {
                action();
                return;
            }
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// 通过平台启动游戏
        /// </summary>
        public static async Task Start(uint appId, string args)
        {
            try
            {
                Process.Start(SteamExe, $"-applaunch {appId} {args}");
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"启动游戏失败, {ex.Message}");
            }
        }

        /// <summary>
        /// Opens steam://{cmd}, e.g. "install/730" or "connect/1.2.3.4:27015".
        /// </summary>
        public static async Task Run(string cmd)
        {
            try
            {
                Process.Start($"steam://{cmd}");
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"打开平台失败, {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the library holding steamapps/appmanifest_{appId}.acf among the Steam folder and
        /// the folders of steamapps/libraryfolders.vdf. Newer files list objects with a "path",
        /// older ones the path itself under keys "1", "2", ...
        /// </summary>
        public static bool Get(uint appId, out VObject app, out string steamPath, out string path)
        {
            app = null;
            steamPath = null;
            path = null;
            if (string.IsNullOrWhiteSpace(SteamPath))
            {
                return false;
            }
            try
            {
                var libraries = new List<string> { SteamPath };
                var file = Path.Combine(SteamPath, "steamapps/libraryfolders.vdf");
                if (File.Exists(file) && VdfConvert.Deserialize(File.ReadAllText(file)).Value is VObject folders)
                {
                    foreach (var folder in folders.Properties().Where(x => int.TryParse(x.Key, out _)))
                    {
                        var library = folder.Value is VObject item ? (item.TryGetValue("path", out var value) ? value.Value<string>() : null) : folder.Value.Value<string>();
                        if (!string.IsNullOrWhiteSpace(library))
                        {
                            libraries.Add(Path.GetFullPath(library));
                        }
                    }
                }
                foreach (var library in libraries)
                {
                    var manifest = Path.Combine(library, $"steamapps/appmanifest_{appId}.acf");
                    if (!File.Exists(manifest) || !(VdfConvert.Deserialize(File.ReadAllText(manifest)).Value is VObject state) || !state.TryGetValue("installdir", out var installdir))
                    {
                        continue;
                    }
                    app = state;
                    steamPath = library;
                    path = Path.Combine(library, "steamapps/common", installdir.Value<string>());
                    return true;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Warning($"读取游戏库失败, {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Adds the endpoints not yet in the history of config/serverbrowser_hist.vdf for this app,
        /// so the game's server browser lists them; the file is created when missing.
        /// </summary>
        public static void AddServersToHist(IEnumerable<IPEndPoint> endpoints, uint appId)
        {
            if (string.IsNullOrWhiteSpace(SteamPath))
            {
                return;
            }
            try
            {
                var file = Path.Combine(SteamPath, "config/serverbrowser_hist.vdf");
                var root = File.Exists(file) ? VdfConvert.Deserialize(File.ReadAllText(file)) : new VProperty("Filters", new VObject());
                var filters = (VObject)root.Value;
                var history = filters.TryGetValue("history", out var token) ? token as VObject : null;
                if (history is null)
                {
                    history = new VObject();
                    filters["history"] = history;
                }
                var listed = history.Properties().Select(x => x.Value as VObject).Where(x => x != null)
                    .Where(x => x.TryGetValue("appid", out var id) && id.Value<string>() == appId.ToString())
                    .Select(x => x.TryGetValue("address", out var address) ? address.Value<string>() : null)
                    .ToList();
                var index = history.Properties().Select(x => int.TryParse(x.Key, out var i) ? i + 1 : 0).DefaultIfEmpty(0).Max();
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                foreach (var address in endpoints.Select(x => $"{x.Address}:{x.Port}").Except(listed).ToList())
                {
                    history[(index++).ToString()] = new VObject
                    {
                        { "appid", new VValue(appId.ToString()) },
                        { "address", new VValue(address) },
                        { "LastPlayed", new VValue(now) },
                    };
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, VdfConvert.Serialize(root));
            }
            catch (Exception ex)
            {
                MainViewModel.Warning($"写入服务器历史失败, {ex.Message}");
            }
        }
    }
}
