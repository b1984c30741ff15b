/*
 * Keeps the current map's name, label, file set and workshop set as bindable properties, and
 * applies server events to them. Handle takes one event name off the front of the event queue and
 * routes it to a handler. The start and changed handlers deserialize the event's Data into a
 * temporary Map. They copy only Name and Workshops onto this instance, leaving Label and Files as
 * they were.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Selveza.Service;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Selveza.Model.Insurgency
{
    /// <summary>
    /// The server's current map, updated from queued server events. Name and Label raise their own
    /// change notification and Display's.
    /// </summary>
    public class Map : ObservableObject
    {
        private string _Name;
        [JsonProperty(@"name")]
        public string Name { get => _Name; set { if (SetProperty(ref _Name, value)) OnPropertyChanged(nameof(Display)); } }

        private string _Label;
        [JsonProperty(@"label")]
        public string Label { get => _Label; set { if (SetProperty(ref _Label, value)) OnPropertyChanged(nameof(Display)); } }

        /// <summary>
        /// Shows Label followed by Name in parentheses, or just Name when Label is null, empty or
        /// whitespace. For example, Label "Town" with Name "town_x" gives "Town(town_x)", while a
        /// blank Label gives "town_x".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Label) ? Name : Label + "(" + Name + ")";

        private HashSet<string> _Files;
        [JsonProperty(@"files")]
        public HashSet<string> Files { get => _Files; set => SetProperty(ref _Files, value); }

        private HashSet<string> _Workshops;
        [JsonProperty(@"workshops")]
        public HashSet<string> Workshops { get => _Workshops; set => SetProperty(ref _Workshops, value); }

        public void Handle(JsonData data, Server server)
        {
            if (data.Events.Count == 0)
            {
                return;
            }

            // One event is consumed per call, even when its name matches none of the branches
            // below; further queued events wait for later calls.
            var eventName = data.Events.Dequeue();

            if (eventName == @"start")
            {
                OnStart(data);
            }
            else if (eventName == @"end")
            {
                OnEnd(data);
            }
            else if (eventName == "loaded")
            {
                OnLoaded(data);
            }
            else if (eventName == "changed")
            {
                OnChanged(data);
            }

        }

        private void OnStart(JsonData data)
        {
            var map = data?.Data?.ToObject<Map>();
            // A missing Data payload, or one that deserializes to null, leaves the current values
            // unchanged.
            if (map is null)
            {
                return;
            }

            Name = map.Name;
            Workshops = map.Workshops;
        }

        private void OnEnd(JsonData data)
        {

        }

        private void OnLoaded(JsonData data)
        {
            var map = data?.Data?.ToObject<Map>();
        }

        private void OnChanged(JsonData data)
        {
            var map = data?.Data?.ToObject<Map>();
            if (map is null)
            {
                return;
            }

            Name = map.Name;
            Workshops = map.Workshops;
        }
    }
}
