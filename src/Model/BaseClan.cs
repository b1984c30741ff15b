/*
 * Observable clan record that maps Id, Tag and Name to the JSON keys id, tag and name; each setter
 * raises a change notification only when the value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Selveza.Model
{
    public class BaseClan : ObservableObject
    {
        private string _Id;
        private string _Tag;
        private string _Name;

        [JsonProperty("id")]
        public string Id { get => _Id; set => SetProperty(ref _Id, value); }

        [JsonProperty("tag")]
        public string Tag { get => _Tag; set => SetProperty(ref _Tag, value); }

        [JsonProperty("name")]
        public string Name { get => _Name; set => SetProperty(ref _Name, value); }
    }
}
