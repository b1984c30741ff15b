/*
 * A named download node; ToString returns Name, so it shows by its name wherever it is turned into
 * text.
 */
using System;
using Newtonsoft.Json;

namespace Selveza.Model.Core
{
    public class Node
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("uri")]
        public Uri Uri { get; set; }

        public override string ToString() => Name;
    }
}
