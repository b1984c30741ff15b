using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Selveza.Service;
using Selveza.ViewModel;
using Selveza.ViewModel.Core;
using Newtonsoft.Json;

namespace Selveza.Model.Csgo
{
    public class Server : BaseServer
    {
        #region 实体属性

        private string _Host;

        [JsonProperty("host")]
        public string Host
        {
            get => _Host;
            // Address is derived from Host and Port.
            set => SetProperty(ref _Host, value, nameof(Address));
        }

        private int _Port;

        [JsonProperty("port")]
        public int Port
        {
            get => _Port;
            set => SetProperty(ref _Port, value, nameof(Address));
        }

        public string Address => $"{Host}:{Port}";

        private int _CtScore;

        [JsonProperty("ct_score")]
        public int CtScore
        {
            get => _CtScore;
            set => SetProperty(ref _CtScore, value, nameof(ScoreInfo));
        }

        private int _TScore;

        [JsonProperty("t_score")]
        public int TScore
        {
            get => _TScore;
            set => SetProperty(ref _TScore, value, nameof(ScoreInfo));
        }

        /// <summary>
        /// For example CtScore 7 and TScore 5 give "7/5".
        /// </summary>
        public string ScoreInfo => $"{_CtScore}/{_TScore}";

        private Map _Map = new Map();

        [JsonProperty("map")]
        public Map Map
        {
            get => _Map;
            set => SetProperty(ref _Map, value);
        }

        private Map _NextMap = new Map();

        [JsonProperty("nextmap")]
        public Map NextMap
        {
            get => _NextMap;
            set => SetProperty(ref _NextMap, value);
        }

        private int _Timeleft;

        [JsonProperty("timeleft")]
        public int Timeleft
        {
            get => _Timeleft;
            set => SetProperty(ref _Timeleft, value);
        }

        private string _File;

        [JsonProperty("file")]
        public string File
        {
            get => _File;
            set => SetProperty(ref _File, value);
        }

        private HashSet<string> _Files;

        [JsonProperty("files")]
        public HashSet<string> Files
        {
            get => _Files;
            set => SetProperty(ref _Files, value);
        }

        #endregion

        public delegate void ClientAfk();

        /// <summary>
        /// Raised by "client/afk": a player was moved out for being idle, so a slot may be free.
        /// </summary>
        public event ClientAfk OnClientAfk;

        private ConfigViewModel CoreConfig = Ioc.Default.GetService<ConfigViewModel>();
        private Selveza.ViewModel.Csgo.ConfigViewModel GameConfig = Ioc.Default.GetService<Selveza.ViewModel.Csgo.ConfigViewModel>();

        #region 服务器事件

        /// <summary>
        /// Events is a queue of path segments, such as "client" then "connected"; each level
        /// dequeues one. An empty queue or an unknown segment is ignored.
        /// </summary>
        public override async Task Handle(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }
            switch (data.Events.Dequeue().ToLowerInvariant())
            {
                case "focus":
                    CheckFocus(CoreConfig.FocusOnServerManual);
                    break;
                case "map":
                    Map.Handle(data, this);
                    break;
                case "nextmap":
                    NextMap.Handle(data, this);
                    break;
                case "client":
                    OnClient(data);
                    break;
                case "timeleftchanged":
                    // The payload is read as a Server so its "timeleft" maps through the same name.
                    var server = data.Data?.ToObject<Server>();
                    if (server is not null)
                    {
                        Timeleft = server.Timeleft;
                    }
                    break;
                case "round_start":
                case "round_freeze_end":
                    CheckFocus(CoreConfig.FocusOnRoundStart);
                    break;
                case "round_end":
                    CheckFocus(CoreConfig.FocusOnRoundEnd);
                    // "ct_score" and "t_score" of the payload map onto a Server's scores.
                    var scores = data.Data?.ToObject<Server>();
                    if (scores is not null)
                    {
                        CtScore = scores.CtScore;
                        TScore = scores.TScore;
                    }
                    break;
                case "cs_win_panel_match":
                    CheckFocus(CoreConfig.FocusOnWinPanelMatch);
                    break;
            }
        }

        private void OnClient(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }
            var @event = data.Events.Dequeue().ToLowerInvariant();
            if (@event == "afk")
            {
                OnClientAfk?.Invoke();
                return;
            }
            if (@event == "connected" || @event == "loaded")
            {
                var client = data.Data?.ToObject<BaseClient>();
                if (client is null)
                {
                    return;
                }
                if (@event == "connected")
                {
                    Clients.Add(client);
                }
                // Focus only when the client is the local Steam user.
                if (client.Steam64 == SteamService.SteamID64)
                {
                    CheckFocus(CoreConfig.FocusOnPutInServer);
                }
                return;
            }
            // The other events name the client by data.Client; an unknown index is ignored.
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            if (@event == "disconnect")
            {
                Clients.Remove(oldClient);
                return;
            }
            if (@event == "clantagchanged")
            {
                var clan = data.Data?.ToObject<BaseClan>();
                if (clan is not null)
                {
                    oldClient.Clan = clan;
                }
                return;
            }
            var newClient = data.Data?.ToObject<BaseClient>();
            if (newClient is null)
            {
                return;
            }
            // Only the field named by the event is copied.
            switch (@event)
            {
                case "team":
                    oldClient.Team = newClient.Team;
                    break;
                case "spawn":
                case "death":
                    oldClient.Alive = newClient.Alive;
                    break;
                case "changename":
                    oldClient.Name = newClient.Name;
                    break;
            }
        }

        /// <summary>
        /// With no usable process it looks up "csgo" by name; returns false only when none is found.
        /// </summary>
        public bool OnFocus(Process process = null)
        {
            if (process is null || process.HasExited)
            {
                process = Process.GetProcessesByName("csgo").FirstOrDefault();
                if (process is null)
                {
                    return false;
                }
            }
            if (InteropService.GetForegroundWindow() == process.MainWindowHandle)
            {
                return true;
            }
            InteropService.ShowWindow(process.MainWindowHandle, 5);
            InteropService.SetForegroundWindow(process.MainWindowHandle);
            return true;
        }

        /// <summary>
        /// Brings the game forward only when the setting is on and the local user is among Clients.
        /// </summary>
        private void CheckFocus(bool value)
        {
            if (value && Clients?.Any(x => x.Steam64 == SteamService.SteamID64) == true)
            {
                OnFocus();
            }
        }

        #endregion

        #region 远程查询功能

        public IPEndPoint EndPoint { get; private set; }

        /// <summary>
        /// Prevents overlapping queries.
        /// </summary>
        private volatile bool Loading;

        public AsyncRelayCommand RefreshCommand => new(() => Refresh());

        public override async Task Refresh()
        {
            if (Loading)
            {
                return;
            }
            Loading = true;
            var queryData = await SourceQuery.Query(Host, Port);
            EndPoint = queryData.EndPoint;
            if (queryData.Success)
            {
                Latency = $"{queryData.Latency}";
                // Configured values win over queried ones.
                if (MaxPlayers == 0)
                {
                    MaxPlayers = queryData.MaxPlayers;
                }
                if (string.IsNullOrWhiteSpace(Name))
                {
                    Name = queryData.Name;
                }
            }
            else
            {
                Latency = "查询失败";
            }
            Loading = false;
        }

        #endregion

        #region 连接功能

        public override async Task Connect()
        {
            AppId = CsgoService.AppId;
            if (!await CsgoService.CheckInstalled(true))
            {
                return;
            }
            // The link must exist when the game starts.
            SprayService.CreateSymbolicLink(CsgoService.SprayPath);
            await DownloadBeforeStart();
            await ConnectOnly();
        }

        public override async Task ConnectOnly(bool force = false, bool focus = true, bool showDialog = true)
        {
            var process = Process.GetProcessesByName("csgo").FirstOrDefault();
            // Direct connect when forced or when at least two slots are free; otherwise the join
            // dialog waits for a slot.
            if (force || Players < MaxPlayers - 1)
            {
                if (process is null)
                {
                    GameConfig.SaveFile(true);
                    await SteamService.Start(AppId, string.Join(" ", GameConfig.Params($"+connect {Address}")));
                    return;
                }
                await SteamService.Run($"connect/{Address}");
                if (focus)
                {
                    OnFocus(process);
                }
                return;
            }
            if (process is null)
            {
                await SteamService.Start(AppId, string.Join(" ", GameConfig.Params(null)));
            }
            if (!showDialog)
            {
                return;
            }
            var dialog = HandyControl.Controls.Dialog.Show<View.ServerJoinDialog>("Dialog");
            var viewModel = (dialog.Content as View.ServerJoinDialog).DataContext as ServerJoinDialogViewModel;
            await viewModel.Start(this);
            await dialog.Dispatcher.InvokeAsync(dialog.Close);
            if (viewModel.Success && focus)
            {
                // process may be null when the game was just launched; OnFocus then finds it by name.
                OnFocus(process);
            }
        }

        /// <summary>
        /// Downloads the server's and its map's files that are missing, each once, and only those
        /// that lie inside AppPath.
        /// </summary>
        private async Task DownloadBeforeStart()
        {
            var files = new HashSet<string>(new[] { File, Map.File }
                .Concat(Files ?? Enumerable.Empty<string>())
                .Concat(Map.Files ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x) && IsInsideAppPath(x) && !System.IO.File.Exists(Path.Combine(CsgoService.AppPath, x))));
            if (files.Count == 0)
            {
                return;
            }
            var dialog = HandyControl.Controls.Dialog.Show<View.DownloadDialog>("Dialog");
            var viewmodel = (dialog.Content as View.DownloadDialog).DataContext as DownloadDialogViewModel;
            viewmodel.Title = "正在下载文件资源";
            viewmodel.Items = new(files.Select(x => new Download(Path.Combine(CsgoService.AppPath, x), x)));
            await viewmodel.Start();
            await dialog.Dispatcher.InvokeAsync(dialog.Close);
        }

        /// <summary>
        /// True only when the relative path, combined with AppPath and normalised, still lies under
        /// AppPath ("..\" or rooted paths are rejected); a path error counts as outside.
        /// </summary>
        private static bool IsInsideAppPath(string relative)
        {
            try
            {
                var appPath = CsgoService.AppPath ?? string.Empty;
                // The trailing separator keeps a sibling such as "csgo2" out.
                var basePath = Path.GetFullPath(string.IsNullOrEmpty(appPath) ? "." : appPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(Path.Combine(appPath, relative));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
