/*
 * Holds one game map's settings and win/lose counts as an observable model that views can bind to,
 * and updates itself from queued server events. Each setter goes through SetProperty, so only a
 * real change raises a notice. Setters whose values feed the computed texts Display, TypeInfo and
 * FlagInfo raise those names too. Handle takes one event name off the front of the data's queue
 * per call and routes it. "start" and "changed" copy only Name from the payload, "loaded" copies
 * every field except Id, Name, YdClients, File and Files, and "end" does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Selveza.Service;
using Newtonsoft.Json;

namespace Selveza.Model.Csgo
{
    /**
     * 地图
     */
    public class Map : ObservableObject
    {
        // 地图类型
        public static readonly string[] Types =
        {
            "未定义",
            "简单", "普通", "困难", "高难", "极难"
        };

        // 地图标记
        public static readonly string[] Flags =
        {
            "普通", "跳刀", "闯关", "娱乐", "长征", "弹幕", "滑翔"
        };
        
        private int _Id;
        [JsonProperty("id")]
        public int Id
        {
            get => _Id;
            set => SetProperty(ref _Id, value);
        }
        
        private string _Name;
        [JsonProperty("name")]
        public string Name
        {
            get => _Name;
            set { if (SetProperty(ref _Name, value)) OnPropertyChanged("Display"); }
        }
        
        private string _Label;
        [JsonProperty("label")]
        public string Label
        {
            get => _Label;
            set { if (SetProperty(ref _Label, value)) OnPropertyChanged("Display"); }
        }

        /// <summary>
        /// A blank or whitespace Label shows the bare Name. Otherwise both are combined, e.g. Label
        /// "A" with Name "b" gives "A(b)". The Name and Label setters also raise "Display" so bound
        /// views refresh this computed value.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Label) ? Name : $"{Label}({Name})";

        private int _Win;
        [JsonProperty("win")]
        public int Win
        {
            get => _Win;
            set => SetProperty(ref _Win, value, "Win");
        }

        private int _Lose;
        [JsonProperty("lose")]
        public int Lose
        {
            get => _Lose;
            set => SetProperty(ref _Lose, value, "Lose");
        }

        private int _Type;
        [JsonProperty("type")]
        public int Type
        {
            get => _Type;
            set { if (SetProperty(ref _Type, value)) OnPropertyChanged("TypeInfo"); }
        }
        /// <summary>
        /// Any Type outside 0 to Types.Length - 1 falls back to Types[0]. For example, Type 3 gives
        /// Types[3], while -1 or 6 give Types[0].
        /// </summary>
        public string TypeInfo => Enumerable.Range(0, Types.Length).Contains(_Type) ? Types[_Type] : Types[0];
        
        private int _Flag;
        [JsonProperty("flag")]
        public int Flag
        {
            get => _Flag;
            // FlagInfo is computed, so the setter also raises its change notice for the display
            // to update.
            set { if (SetProperty(ref _Flag, value)) OnPropertyChanged("FlagInfo"); }
        }

        public string FlagInfo
        {
            get
            {
                // A zero mask shows the same placeholder text as an undefined type, Types[0].
                if (_Flag == 0) return Types[0];
            
                var flags = new List<string>();
                // Flag is a bit mask in which bit i selects Flags[i], for i from 0 to 6. For
                // example, Flag 5 (binary 101) sets bits 0 and 2 and yields "Flags[0] | Flags[2]".
                for (var i = 0; i < Flags.Length; i++)
                {
                    if ((_Flag & (1 << i)) > 0)
                        flags.Add(Flags[i]);
                }
                // If only bits at or above Flags.Length are set, for example Flag 128, no name
                // matches and the placeholder Types[0] is returned instead of an empty string.
                return flags.Count > 0 ? string.Join(" | ", flags) : Types[0];
            }
        }

        private int _YdTime;
        [JsonProperty("yd_time")]
        public int YdTime
        {
            get => _YdTime;
            set => SetProperty(ref _YdTime, value);
        }

        private int _YdCool;
        [JsonProperty("yd_cool")]
        public int YdCool
        {
            get => _YdCool;
            set => SetProperty(ref _YdCool, value);
        }

        private int _YdPrice;
        [JsonProperty("yd_price")]
        public int YdPrice
        {
            get => _YdPrice;
            set => SetProperty(ref _YdPrice, value);
        }

        private int _YdLevel;
        [JsonProperty("yd_level")]
        public int YdLevel
        {
            get => _YdLevel;
            set => SetProperty(ref _YdLevel, value);
        }

        private int _YdLevels;
        [JsonProperty("yd_levels")]
        public int YdLevels
        {
            get => _YdLevels;
            set => SetProperty(ref _YdLevels, value);
        }

        private int _YdClients;
        [JsonProperty("yd_clients")]
        public int YdClients
        {
            get => _YdClients;
            set => SetProperty(ref _YdClients, value);
        }
        
        private bool _FlashLight;
        [JsonProperty("flashlight")]
        public bool FlashLight
        {
            get => _FlashLight;
            set => SetProperty(ref _FlashLight, value);
        }

        private float _TimeLimit;
        [JsonProperty("timelimit")]
        public float TimeLimit
        {
            get => _TimeLimit;
            set => SetProperty(ref _TimeLimit, value);
        }

        private float _RoundTime;
        [JsonProperty("roundtime")]
        public float RoundTime
        {
            get => _RoundTime;
            set => SetProperty(ref _RoundTime, value);
        }

        private float _FreezeTime;
        [JsonProperty("freezetime")]
        public float FreezeTime
        {
            get => _FreezeTime;
            set => SetProperty(ref _FreezeTime, value);
        }

        private int _WarmupTime;
        [JsonProperty("warmuptime")]
        public int WarmupTime
        {
            get => _WarmupTime;
            set => SetProperty(ref _WarmupTime, value);
        }

        private int _AirAccelerate;
        [JsonProperty("airaccelerate")]
        public int AirAccelerate
        {
            get => _AirAccelerate;
            set => SetProperty(ref _AirAccelerate, value);
        }

        private bool _FallDamage;
        [JsonProperty("falldamage")]
        public bool FallDamage
        {
            get => _FallDamage;
            set => SetProperty(ref _FallDamage, value);
        }

        private DateTime _LastDate;
        [JsonProperty("last_date")]
        public DateTime LastDate
        {
            get => _LastDate;
            set => SetProperty(ref _LastDate, value);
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
        
        /**
         * 处理事件
         */
        public void Handle(JsonData data, Server server)
        {
            // At most one event is consumed per call, so a queue holding several events needs
            // several calls. An empty queue leaves the map untouched. The name is dequeued before
            // dispatch, so an unrecognized name, or a handler that returns early, still removes it
            // from the queue.
            if (data.Events.Count == 0) return;
            var ev = data.Events.Dequeue();
            if (ev == "start")
                OnStart(data);
            else if (ev == "end")
                OnEnd(data);
            else if (ev == "loaded")
                OnLoaded(data);
            else if (ev == "changed")
                OnChanged(data);
        }
        
        /**
         * 开始事件
         */
        private void OnStart(JsonData data)
        {
            // The payload is read into a temporary Map through the JSON names declared on the
            // properties. A null data object, a null payload or a null result leaves this map
            // unchanged. Setting Name also raises Display when the name differs.
            var o = data?.Data?.ToObject<Map>();
            if (o == null) return;
            Name = o.Name;
        }

        /**
         * 结束事件
         */
        private void OnEnd(JsonData data)
        {
        }

        /**
         * 加载事件
         */
        private void OnLoaded(JsonData data)
        {
            var o = data?.Data?.ToObject<Map>();
            if (o == null) return;
            // Each value passes through its setter, so bound views are notified only for values
            // that changed. Type and Flag also refresh TypeInfo and FlagInfo. Fields missing from
            // the payload keep the temporary Map's defaults, such as 0, false or null. Those
            // defaults then overwrite the current values here.
            Label = o.Label;
            Win = o.Win;
            Lose = o.Lose;
            Type = o.Type;
            Flag = o.Flag;
            YdTime = o.YdTime;
            YdCool = o.YdCool;
            YdPrice = o.YdPrice;
            YdLevel = o.YdLevel;
            YdLevels = o.YdLevels;
            TimeLimit = o.TimeLimit;
            RoundTime = o.RoundTime;
            FreezeTime = o.FreezeTime;
            WarmupTime = o.WarmupTime;
            AirAccelerate = o.AirAccelerate;
            FallDamage = o.FallDamage;
            FlashLight = o.FlashLight;
            LastDate = o.LastDate;
        }

        /**
         * 变化事件
         */
        private void OnChanged(JsonData data)
        {
            // Behaves like the start event: only the map name is replaced, and a null payload or a
            // null result is ignored.
            var o = data?.Data?.ToObject<Map>();
            if (o == null) return;
            Name = o.Name;
        }
    }
}
