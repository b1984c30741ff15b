/*
 * A player on a game server as the data node sends it, read from JSON through the attribute names.
 * Each setter raises PropertyChanged only when the value differs, so bound views update as single
 * events change single fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Selveza.Model
{
    public class BaseClient : ObservableObject
    {
        private byte _Index;
        private string _Steam64;
        private string _Name;
        private int _Team;
        private bool _Alive;
        private BaseClan _Clan;

        /// <summary>
        /// Server matches its per-client events against Index to find this player.
        /// </summary>
        [JsonProperty("index")]
        public byte Index { get => _Index; set => SetProperty(ref _Index, value); }

        [JsonProperty("steam64")]
        public string Steam64 { get => _Steam64; set => SetProperty(ref _Steam64, value); }

        [JsonProperty("name")]
        public string Name { get => _Name; set => SetProperty(ref _Name, value); }

        [JsonProperty("team")]
        public int Team { get => _Team; set => SetProperty(ref _Team, value); }

        [JsonProperty("alive")]
        public bool Alive { get => _Alive; set => SetProperty(ref _Alive, value); }

        /// <summary>
        /// Clan is replaced as a whole object, so listeners see a change of Clan rather than of its
        /// fields.
        /// </summary>
        [JsonProperty("clan")]
        public BaseClan Clan { get => _Clan; set => SetProperty(ref _Clan, value); }
    }
}
