/*
 * Models one game server entry: its address, scores, current and next map, time left, the files
 * and workshop items it needs, and its live client list. Handle takes a JsonData whose Events
 * queue is consumed one token per level: the first token picks a category, a nested dispatcher
 * dequeues the next token to pick a handler, and that handler reads its payload from Data. Several
 * handlers can bring the game window to the front, gated by flags in the shared core config and by
 * whether the local Steam account is in Clients. Connect checks the install, links sprays and
 * downloads missing files and workshop items before joining, while Refresh queries the server for
 * latency, player limit and name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Threading;
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Selveza.Service;
using Selveza.ViewModel;
using Selveza.ViewModel.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Selveza.Model.Insurgency
{
    public class Server : BaseServer
    {
        #region 实体属性

        private string _Host;

        [JsonProperty("host")]
        public string Host
        {
            get => _Host;
            // SetProperty is given Address as the property name, because Address is built from
            // Host and Port and must be reported as changed when either one changes.
            set => SetProperty(ref _Host, value, nameof(Address));
        }

        private int _Port;

        [JsonProperty("port")]
        public int Port
        {
            get => _Port;
            set => SetProperty(ref _Port, value, nameof(Address));
        }

        /// <summary>
        /// Example: Host "game" and Port 27015 give "game:27015". ConnectOnly uses this text in
        /// both the launch parameter and the Steam connect command.
        /// </summary>
        public string Address => $"{Host}:{Port}";

        private int _CtScore;

        [JsonProperty("ct_score")]
        public int CtScore
        {
            get => _CtScore;
            // Reports ScoreInfo as changed, since that text is derived from both scores.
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
        /// Reads the backing fields directly. Example: CtScore 5 and TScore 3 give "5/3".
        /// </summary>
        public string ScoreInfo => $"{_CtScore}/{_TScore}";


        /// <summary>
        /// Starts as an empty instance so that OnNextMapChanged and DownloadBeforeStart can read
        /// members before any map event arrives. It is replaced only by a non-null map.
        /// </summary>
        private Map _Map = new Map();

        [JsonProperty("map")]
        public Map Map
        {
            get => _Map;
            set => SetProperty(ref _Map, value, nameof(Map));
        }

        /// <summary>
        /// OnNextMapChanged keeps this instance and only overwrites its Name, so any other fields
        /// keep their earlier values.
        /// </summary>
        private Map _NextMap = new Map();

        [JsonProperty("nextmap")]
        public Map NextMap
        {
            get => _NextMap;
            set => SetProperty(ref _NextMap, value, nameof(NextMap));
        }

        private int _Timeleft;

        [JsonProperty("timeleft")]
        public int Timeleft
        {
            get => _Timeleft;
            set => SetProperty(ref _Timeleft, value, nameof(Timeleft));
        }

        /// <summary>
        /// Relative paths under InsurgencyService.AppPath. DownloadBeforeStart fetches the ones
        /// that do not exist on disk yet.
        /// </summary>
        private HashSet<string> _Files;

        [JsonProperty("files")]
        public HashSet<string> Files
        {
            get => _Files;
            set => SetProperty(ref _Files, value, nameof(Files));
        }

        private string _Files2;

        /// <summary>
        /// Compressed form of Files: base64 text of gzip data that holds a JSON array of strings.
        /// </summary>
        [JsonProperty("files2")]
        public string Files2
        {
            get => _Files2;
            set
            {
                // The value is stored first. A blank or null value stops here, which also ends the
                // reset that ParseFiles2 makes in its finally block.
                SetProperty(ref _Files2, value, nameof(Files2));
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                ParseFiles2(value);
            }
        }

        /// <summary>
        /// Decodes base64, gunzips, reads the text and deserializes it into a new set that replaces
        /// Files. The setter does not wait for this. The Error handler marks each serializer error
        /// as handled, so bad elements are skipped rather than thrown. Any other failure, such as
        /// invalid base64 or data that is not gzip, is swallowed and leaves Files as it was. In
        /// every case Files2 is then set to null, so the compressed text is not kept.
        /// </summary>
        private async void ParseFiles2(string value)
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(value));
                using var gzipStream = new GZipStream(stream, CompressionMode.Decompress);
                using var reader = new StreamReader(gzipStream);
                var content = await reader.ReadToEndAsync();
                Files = JsonConvert.DeserializeObject<HashSet<string>>(content,
                    new JsonSerializerSettings
                    {
                        Error = (currentObject, errorContext) => { errorContext.ErrorContext.Handled = true; }
                    });
            }
            catch (Exception)
            {
            }
            finally
            {
                Files2 = null;
            }
        }

        /// <summary>
        /// Workshop item ids for this server. Before connecting they are merged with Map.Workshops.
        /// </summary>
        private HashSet<string> _Workshops;

        [JsonProperty("workshops")]
        public HashSet<string> Workshops
        {
            get => _Workshops;
            set => SetProperty(ref _Workshops, value, nameof(Workshops));
        }

        #endregion

        /// <summary>
        /// Both view models are taken from the shared container when the object is constructed.
        /// CoreConfig supplies the Focus* flags, and GameConfig supplies the launch parameters and
        /// SaveFile.
        /// </summary>
        private ConfigViewModel CoreConfig = Ioc.Default.GetService<ConfigViewModel>();
        private Selveza.ViewModel.Insurgency.ConfigViewModel GameConfig = Ioc.Default.GetService<Selveza.ViewModel.Insurgency.ConfigViewModel>();

        #region 服务器事件
        
        /// <summary>
        /// Each level removes one token from data.Events. Tokens are compared case-insensitively,
        /// and an empty queue or an unknown token does nothing. Example: Events ["client",
        /// "connected"] makes this method dequeue "client", and OnClient then dequeues "connected"
        /// and calls OnClientConnected. Because the queue is consumed, the same JsonData cannot be
        /// dispatched twice.
        /// </summary>
        public override async Task Handle(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }

            var @event = data.Events.Dequeue();
            if (@event.Equals("focus", StringComparison.CurrentCultureIgnoreCase))
            {
                // A "focus" event brings the window forward only when FocusOnServerManual is set
                // and the local account is a listed client.
                await CheckFocus(CoreConfig.FocusOnServerManual);
                return;
            }

            if (@event.Equals("map", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnMap(data);
                return;
            }

            if (@event.Equals("nextmap", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnNextMap(data);
                return;
            }

            if (@event.Equals("client", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClient(data);
                return;
            }

            if (@event.Equals("timeleftchanged", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnTimeleftChanged(data);
                return;
            }
            
            if (@event.Equals("round_start", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnRoundStart(data);
                return;
            }
            
            if (@event.Equals("round_freeze_end", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnRoundFreezeEnd(data);
                return;
            }
            
            if (@event.Equals("round_end", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnRoundEnd(data);
                return;
            }
            
            if (@event.Equals("cs_win_panel_match", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnWinPanelMatch(data);
                return;
            }
        }

        /// <summary>
        /// Second level for map events. The caller must already have removed the "map" token.
        /// </summary>
        public async Task OnMap(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }

            var @event = data.Events.Dequeue();
            if (@event.Equals("start", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnMapStart(data);
                return;
            }

            if (@event.Equals("loaded", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnMapLoaded(data);
                return;
            }

            if (@event.Equals("end", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnMapEnd(data);
                return;
            }
        }

        private async Task OnMapStart(JsonData data)
        {
            // Null data, a null payload or a payload that deserializes to null leaves the current
            // map unchanged.
            var map = data?.Data?.ToObject<Map>();
            if (map is null)
            {
                return;
            }

            // The whole instance is replaced, so Map.Files and Map.Workshops in
            // DownloadBeforeStart come from the most recent start event.
            Map = map;
        }

        private async Task OnMapLoaded(JsonData data)
        {
            var map = data?.Data?.ToObject<Map>();
        }

        private async Task OnMapEnd(JsonData data)
        {
        }

        /// <summary>
        /// Second level for next-map events. The "nextmap" token must already be removed.
        /// </summary>
        public async Task OnNextMap(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }

            var @event = data.Events.Dequeue();
            if (@event.Equals("changed", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnNextMapChanged(data);
                return;
            }

            if (@event.Equals("loaded", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnNextMapLoaded(data);
                return;
            }
        }

        private async Task OnNextMapChanged(JsonData data)
        {
            var nextMap = data?.Data?.ToObject<Map>();
            if (nextMap is null)
            {
                return;
            }

            // Only the name is copied onto the existing NextMap object.
            NextMap.Name = nextMap.Name;
        }

        private async Task OnNextMapLoaded(JsonData data)
        {
            var nextMap = data?.Data?.ToObject<Map>();
        }

        /// <summary>
        /// Second level for per-client events. Every handler except "connected" finds the client by
        /// data.Client.
        /// </summary>
        public async Task OnClient(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }

            var @event = data.Events.Dequeue();
            if (@event.Equals("connected", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientConnected(data);
                return;
            }

            if (@event.Equals("disconnect", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientDisconnect(data);
                return;
            }

            if (@event.Equals("loaded", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientLoaded(data);
                return;
            }

            if (@event.Equals("clantagchanged", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientClanTagChanged(data);
                return;
            }

            if (@event.Equals("team", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientTeam(data);
                return;
            }

            if (@event.Equals("spawn", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientSpawn(data);
                return;
            }

            if (@event.Equals("death", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientDeath(data);
                return;
            }

            if (@event.Equals("changename", StringComparison.CurrentCultureIgnoreCase))
            {
                await OnClientChangeName(data);
                return;
            }
        }

        private async Task OnClientConnected(JsonData data)
        {
            // The payload becomes a new entry in Clients, and later client events find that entry
            // by its Index.
            var client = data?.Data?.ToObject<BaseClient>();
            if (client is null)
            {
                return;
            }
            Clients.Add(client);
            // The entry has just been added, so CheckFocus finds the local account and only
            // FocusOnPutInServer decides whether the window is raised.
            if (client.Steam64.Equals(SteamService.SteamID64))
            {
                await CheckFocus(CoreConfig.FocusOnPutInServer);
            }
        }

        private async Task OnClientDisconnect(JsonData data)
        {
            // Uses the index in data.Client rather than the payload. An index that is not in the
            // list is ignored.
            var client = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (client is null)
            {
                return;
            }
            Clients.Remove(client);
        }

        private async Task OnClientLoaded(JsonData data)
        {
            // Clients is not changed here. CheckFocus still requires the local account to have
            // been added earlier by a "connected" event.
            var client = data?.Data?.ToObject<BaseClient>();
            if (client is null)
            {
                return;
            }
            if (client.Steam64.Equals(SteamService.SteamID64))
            {
                await CheckFocus(CoreConfig.FocusOnPutInServer);
            }
        }

        private async Task OnClientClanTagChanged(JsonData data)
        {
            // The remaining client events share one pattern. They find the existing entry by
            // index, deserialize the payload and copy one field onto that entry, so the object in
            // Clients stays the same. If either the entry or the payload is missing, nothing
            // changes.
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            var clan = data?.Data?.ToObject<BaseClan>();
            if (clan is null)
            {
                return;
            }
            oldClient.Clan = clan;
        }

        private async Task OnClientTeam(JsonData data)
        {
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            var newClient = data?.Data?.ToObject<BaseClient>();
            if (newClient is null)
            {
                return;
            }
            oldClient.Team = newClient.Team;
        }

        private async Task OnClientSpawn(JsonData data)
        {
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            var newClient = data?.Data?.ToObject<BaseClient>();
            if (newClient is null)
            {
                return;
            }
            // Spawn and death both copy Alive, so the payload decides the value in each case.
            oldClient.Alive = newClient.Alive;
        }

        private async Task OnClientDeath(JsonData data)
        {
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            var newClient = data?.Data?.ToObject<BaseClient>();
            if (newClient is null)
            {
                return;
            }
            oldClient.Alive = newClient.Alive;
        }

        private async Task OnClientChangeName(JsonData data)
        {
            var oldClient = Clients.FirstOrDefault(x => x.Index == data.Client);
            if (oldClient is null)
            {
                return;
            }
            var newClient = data?.Data?.ToObject<BaseClient>();
            if (newClient is null)
            {
                return;
            }
            oldClient.Name = newClient.Name;
        }

        /// <summary>
        /// With no usable process it looks up the one whose name starts with "insurgency"; returns
        /// false only when none is found. If the window is already in front, nothing is changed.
        /// </summary>
        public bool OnFocus(Process process = null)
        {
            // If no process is given, or the given one has exited, the first running process whose
            // name starts with "insurgency" (case ignored) is used.
            if (process is null || process.HasExited)
            {
                process = Process.GetProcesses().FirstOrDefault(x => x.ProcessName.StartsWith("insurgency", StringComparison.CurrentCultureIgnoreCase));
                if (process is null)
                {
                    return false;
                }
            }
            // When the game window is already in front, the method returns true without calling
            // the window functions.
            if (InteropService.GetForegroundWindow() == process.MainWindowHandle)
            {
                return true;
            }
            // Shows the window first and then asks for it to become the foreground window.
            InteropService.ShowWindow(process.MainWindowHandle, 5);
            InteropService.SetForegroundWindow(process.MainWindowHandle);
            return true;
        }

        public async Task OnTimeleftChanged(JsonData data)
        {
            // The payload is deserialized as a whole Server, and only Timeleft is taken from it.
            // Building that temporary object also runs its field initializers, including the
            // container lookups.
            var server = data?.Data?.ToObject<Server>();
            if (server is null)
            {
                return;
            }
            Timeleft = server.Timeleft;
        }

        /// <summary>
        /// There are two gates: the given config flag must be true, and Clients must contain an
        /// entry whose Steam64 equals the local SteamID64. The result of OnFocus is not used.
        /// </summary>
        private async Task CheckFocus(bool value)
        {
            if (!value)
            {
                return;
            }
            var client = Clients?.FirstOrDefault(x => x.Steam64 == SteamService.SteamID64);
            if (client is null)
            {
                return;
            }
            OnFocus();
        }

        public async Task OnRoundStart(JsonData data)
        {
            // Round start and freeze end both use the FocusOnRoundStart flag.
            await CheckFocus(CoreConfig.FocusOnRoundStart);
        }

        public async Task OnRoundFreezeEnd(JsonData data)
        {
            await CheckFocus(CoreConfig.FocusOnRoundStart);
        }

        public async Task OnRoundEnd(JsonData data)
        {
            // The focus check runs before the payload is read, so it happens even when the payload
            // is missing.
            await CheckFocus(CoreConfig.FocusOnRoundEnd);
            var roundEnd = data?.Data?.ToObject<RoundEndModel>();
            if (roundEnd is null)
            {
                return;
            }
            // Scores are replaced with the totals from the payload, not incremented. Example: a
            // payload with ct_score 7 and t_score 4 shows "7/4".
            CtScore = roundEnd.CtScore;
            TScore = roundEnd.TScore;
        }

        public async Task OnWinPanelMatch(JsonData data)
        {
            await CheckFocus(CoreConfig.FocusOnWinPanelMatch);
        }

        /// <summary>
        /// Payload of a round_end event. Only CtScore and TScore are copied onto the server.
        /// </summary>
        private class RoundEndModel
        {
            [JsonProperty("winner")]
            public int Winner;

            [JsonProperty("reason")]
            public int Reason;

            [JsonProperty("player_count")]
            public int PlayerCount;

            [JsonProperty("ct_score")]
            public int CtScore;

            [JsonProperty("t_score")]
            public int TScore;
        }

        #endregion

        #region 远程查询功能

        /// <summary>
        /// Set from every query result, whether the query succeeded or not.
        /// </summary>
        public IPEndPoint EndPoint { get; private set; }

        /// <summary>
        /// Marks a refresh in progress so that a second call made before the query returns exits at
        /// once. It is set before the await and cleared after the result is applied.
        /// </summary>
        private volatile bool Loading;

        /// <summary>
        /// The expression body creates a new command each time the property is read.
        /// </summary>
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
                // The player limit and name are filled only when still unset (zero or blank), so
                // values already loaded from JSON take precedence over the query.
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
                // Latency is a display string, so failure is shown as text instead of a number.
                Latency = "查询失败";
            }
            Loading = false;
        }

        #endregion

        #region 连接功能

        public override async Task Connect()
        {
            // AppId is set before anything else because ConnectOnly uses it to start the game
            // through Steam.
            AppId = InsurgencyService.AppId;
            // When CheckInstalled returns false, nothing is linked, downloaded or launched.
            if (!await InsurgencyService.CheckInstalled(true))
            {
                return;
            }
            // The order matters: both download dialogs are awaited, so the game is started or
            // contacted only after they close.
            SprayService.CreateSymbolicLink(InsurgencyService.SprayPath);
            await DownloadBeforeStart();
            await ConnectOnly();
        }

        public override async Task ConnectOnly(bool force = false, bool focus = true, bool showDialog = true)
        {
            // Joins directly only when forced or when at least two slots are free. Example: with
            // MaxPlayers 32, 30 players take the direct path, while 31 or 32 players go to the
            // dialog path.
            if (force || Players < MaxPlayers - 1)
            {
                #region 直接在线连接

                var process = Process.GetProcesses().Where(x => x.ProcessName.StartsWith("insurgency", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (process is null)
                {
                    // The game is not running, so the config is saved and the game is started with
                    // a connect parameter appended. The method returns without focusing.
                    GameConfig.SaveFile(true);
                    await SteamService.Start(AppId, string.Join(" ", GameConfig.Params($"+connect {Address}")));
                    return;
                }
                // The game is already running, so Steam is asked to connect to Address, and the
                // found process is focused if requested.
                await SteamService.Run($"connect/{Address}");
                if (focus)
                {
                    OnFocus(process);
                }

                #endregion
            }
            else
            {
                #region 使用启动项连接

                var process = Process.GetProcesses().Where(x => x.ProcessName.StartsWith("insurgency", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (process is null)
                {
                    // The game is started without a connect parameter. Joining is left to the
                    // dialog, and when showDialog is false nothing more happens.
                    await SteamService.Start(AppId, string.Join(" ", GameConfig.Params(null)));
                }

                if (showDialog)
                {
                    // The dialog's view model receives this server and sets Success. The dialog is
                    // closed on its own dispatcher once Start completes.
                    var dialog = HandyControl.Controls.Dialog.Show<View.ServerJoinDialog>("Dialog");
                    var view = dialog.Content as View.ServerJoinDialog;
                    var viewModel = view.DataContext as ServerJoinDialogViewModel;
                    await viewModel.Start(this);
                    await dialog.Dispatcher.InvokeAsync(dialog.Close);
                    if (!viewModel.Success)
                    {
                        return;
                    }
                    if (focus)
                    {
                        // The process may still be null here if the game was just launched, in
                        // which case OnFocus searches for it again.
                        OnFocus(process);
                    }
                }

                #endregion
            }
        }

        private async Task DownloadBeforeStart()
        {
            // Collects paths from both the server and the map, keeping only those that resolve
            // inside AppPath and have no file there yet. The set drops paths that both lists
            // share.
            var files = new HashSet<string>();
            if (Files is not null)
            {
                files.AddRange(Files.Where(x =>
                {
                    if (!IsInsideAppPath(x))
                    {
                        return false;
                    }
                    var abspath = Path.Combine(InsurgencyService.AppPath, x);
                    if (!File.Exists(abspath))
                    {
                        return true;
                    }
                    return false;
                }));
            }
            if (Map.Files is not null)
            {
                files.AddRange(Map.Files.Where(x =>
                {
                    if (!IsInsideAppPath(x))
                    {
                        return false;
                    }
                    var abspath = Path.Combine(InsurgencyService.AppPath, x);
                    if (!File.Exists(abspath))
                    {
                        return true;
                    }
                    return false;
                }));
            }
            // Each missing path becomes a Download with its absolute target and the relative path
            // it was listed under.
            await DownloadFiles(new(files.Select(x => new Download(Path.Combine(InsurgencyService.AppPath, x), x))));

            var workshopItems = new OptimizedObservableCollection<Workshop>();
            // Server and map workshop ids are merged, and a set removes duplicates.
            var workshops = new HashSet<string>();
            if (Workshops is not null)
            {
                workshops.AddRange(Workshops);
            }
            if (Map.Workshops is not null)
            {
                workshops.AddRange(Map.Workshops);
            }
            // The manifest sits two levels above AppPath. Every item this server or map asks for is
            // handed on: one listed under WorkshopItemsInstalled keeps its size and update time,
            // any other (or all, without that list) is fetched as new.
            VObject installed = null;
            var acf = Path.Combine(InsurgencyService.AppPath, "../../workshop/appworkshop_222880.acf");
            if (File.Exists(acf))
            {
                var vdf = VdfConvert.Deserialize(File.ReadAllText(acf)).Value as VObject;
                if (vdf is not null)
                {
                    if (vdf.TryGetValue("WorkshopItemsInstalled", out var installedToken))
                    {
                        installed = installedToken.Value<VObject>();
                    }
                }
            }
            foreach (var id in workshops)
            {
                workshopItems.Add(installed is null ? new Workshop(id) : new Workshop(installed, id));
            }
            await DownloadWorkshops(workshopItems);
        }

        /// <summary>
        /// Both paths are normalized first, and the base gets a trailing separator so that a
        /// sibling folder whose name only starts with the same text does not match. Example: with
        /// AppPath C:\g\game, "maps\a.bsp" passes, while "..\x.txt" resolves to C:\g\x.txt and
        /// fails. A null or empty AppPath resolves against the current directory. Case is ignored,
        /// and any exception from an invalid path returns false.
        /// </summary>
        private static bool IsInsideAppPath(string relative)
        {
            try
            {
                var appPath = InsurgencyService.AppPath ?? string.Empty;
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

        /// <summary>
        /// An empty list returns without showing a dialog. Otherwise the dialog is shown, its view
        /// model gets the title and items, and it closes after Start finishes.
        /// </summary>
        private async Task DownloadFiles(OptimizedObservableCollection<Download> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            var dialog = HandyControl.Controls.Dialog.Show<View.DownloadDialog>("Dialog");
            var viewmodel = (dialog.Content as View.DownloadDialog).DataContext as DownloadDialogViewModel;
            viewmodel.Title = "正在下载文件资源";
            viewmodel.Items = items;
            await viewmodel.Start();
            await dialog.Dispatcher.InvokeAsync(dialog.Close);
        }

        /// <summary>
        /// Works the same way as DownloadFiles, except that Start also receives the game's app id
        /// and Steam library.
        /// </summary>
        private async Task DownloadWorkshops(OptimizedObservableCollection<Workshop> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            var dialog = HandyControl.Controls.Dialog.Show<View.WorkshopDialog>("Dialog");
            var viewmodel = (dialog.Content as View.WorkshopDialog).DataContext as WorkshopDialogViewModel;
            viewmodel.Title = "正在下载创意工坊";
            viewmodel.Items = items;
            await viewmodel.Start(InsurgencyService.AppId, InsurgencyService.SteamLibrary, false);
            await dialog.Dispatcher.InvokeAsync(dialog.Close);
        }

        #endregion
    }
}
