/*
 * Holds the remote app config, deserialized by Newtonsoft.Json through the attribute names: a URL,
 * the download nodes, a workshop URI, and resource URIs for each game.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selveza.Model.Core
{
    /// <summary>
    /// The remote config read from /client/app.json.
    /// </summary>
    public class AppConfig
    {
        [JsonProperty("url")]
        public Uri Url { get; set; }

        /// <summary>
        /// NodeService.Ready picks a node from this list by the stored name and falls back to the
        /// first; if the list is null or empty, no node is chosen.
        /// </summary>
        [JsonProperty("nodes")]
        public List<Node> Nodes { get; set; }

        [JsonProperty("workshop")]
        public Uri Workshop { get; set; }

        [JsonProperty("csgo")]
        public CsgoConfig Csgo { get; set; }

        [JsonProperty("insurgency")]
        public InsurgencyConfig Insurgency { get; set; }

        public class CsgoConfig
        {
            [JsonProperty("binds")]
            public Uri Binds { get; set; }

            [JsonProperty("maps")]
            public Uri Maps { get; set; }

            [JsonProperty("materials")]
            public Uri Materials { get; set; }

            [JsonProperty("models")]
            public Uri Models { get; set; }

            [JsonProperty("sound")]
            public Uri Sound { get; set; }
        }

        /// <summary>
        /// The Insurgency config inherits every Csgo URI and adds particles.
        /// </summary>
        public class InsurgencyConfig : CsgoConfig
        {
            [JsonProperty("particles")]
            public Uri Particles { get; set; }
        }
    }
}
