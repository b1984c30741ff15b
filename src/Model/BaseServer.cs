/*
 * Observable server entry filled from JSON that shows its player counts as combined "players/max"
 * text and keeps the player count in step with the size of its client collection. Its virtual
 * Connect, ConnectOnly, Refresh and Handle methods have empty bodies here, so a derived server
 * type must supply the real behaviour.
 */
using HandyControl.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Selveza.Service;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Selveza.Model
{
    public class BaseServer : ObservableObject
    {
        private int _Id;
        private uint _AppId;
        private string _Name;
        private int _Players;
        private int _MaxPlayers;
        private OptimizedObservableCollection<BaseClient> _Clients;
        private string _Latency;

        [JsonProperty("id")]
        public int Id { get => _Id; set => SetProperty(ref _Id, value); }

        [JsonProperty("appid")]
        public uint AppId { get => _AppId; set => SetProperty(ref _AppId, value); }

        [JsonProperty("name")]
        public string Name { get => _Name; set => SetProperty(ref _Name, value); }

        /// <summary>
        /// Passing "PlayerInfo" as the property name makes this setter raise its change
        /// notification under that name only, so bindings to PlayerInfo refresh; no notification
        /// named Players is raised.
        /// </summary>
        [JsonProperty("players")]
        public int Players { get => _Players; set => SetProperty(ref _Players, value, "PlayerInfo"); }

        [JsonProperty("maxplayers")]
        public int MaxPlayers { get => _MaxPlayers; set => SetProperty(ref _MaxPlayers, value, "PlayerInfo"); }

        /// <summary>
        /// Rebuilt on every read, for example Players 12 and MaxPlayers 32 give "12/32".
        /// </summary>
        public string PlayerInfo => $"{Players}/{MaxPlayers}";

        [JsonProperty("clients")]
        public OptimizedObservableCollection<BaseClient> Clients
        {
            get => _Clients;
            set
            {
                SetProperty(ref _Clients, value);
                if (value is null)
                {
                    return;
                }

                // Each change to the collection resets Players to the new count, so adding a
                // client to a list of 3 makes Players 4; a null collection leaves Players at its
                // previous value.
                value.CollectionChanged += (s, e) => Players = value.Count;
                Players = value.Count;

            }
        }
        public string Latency { get => _Latency; set => SetProperty(ref _Latency, value); }

        /// <summary>
        /// 重写此方法，实现连接操作
        /// </summary>
        /// <returns></returns>
        public virtual async Task Connect()
        {
        }

        /// <summary>
        /// 重写此方法，实现连接操作
        /// </summary>
        /// <returns></returns>
        public virtual async Task ConnectOnly(bool force = false, bool focus = true, bool showDialog = true)
        {
        }

        /// <summary>
        /// 重写此方法，实现刷新操作
        /// </summary>
        /// <returns></returns>
        public virtual async Task Refresh()
        {
        }

        /// <summary>
        /// 重写此方法，处理日志事件
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual async Task Handle(JsonData data)
        {
        }
    }
}
