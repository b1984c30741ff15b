/*
 * Describes the JSON shape of a Steam Workshop published-file details response for Newtonsoft.Json
 * to deserialize into. An outer response holds a result code, a result count and a list of
 * per-file details. The setters are private, but the JsonProperty attributes let Newtonsoft.Json
 * assign them, so other code can only read the values once they are filled.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Selveza.Model.Steam
{
    public class Workshop
    {
        [JsonProperty("response")]
        public WorkshopResponse response { get; private set; }

        public class WorkshopResponse
        {
            [JsonProperty("result")]
            public int result { get; private set; }

            [JsonProperty("resultcount")]
            public int resultcount { get; private set; }

            [JsonProperty("publishedfiledetails")]
            public List<WorkshopDetail> publishedfiledetails { get; private set; }

            public class WorkshopDetail
            {
                [JsonProperty("consumer_app_id")]
                public ulong consumer_app_id { get; private set; }

                [JsonProperty("creator_app_id")]
                public ulong creator_app_id { get; private set; }

                [JsonProperty("result")]
                public uint result { get; private set; }

                [JsonProperty("visibility")]
                public int visibility { get; private set; }

                [JsonProperty("file_size")]
                public ulong file_size { get; private set; }

                [JsonProperty("time_created")]
                public ulong time_created { get; private set; }

                [JsonProperty("time_updated")]
                public long time_updated { get; private set; }

                [JsonProperty("description")]
                public string description { get; private set; }

                [JsonProperty("filename")]
                public string filename { get; private set; }

                [JsonProperty("hcontent_file")]
                public string hcontent_file { get; private set; }

                [JsonProperty("hcontent_preview")]
                public string hcontent_preview { get; private set; }

                [JsonProperty("publishedfileid")]
                public string publishedfileid { get; private set; }

                [JsonProperty("title")]
                public string title { get; private set; }
            }
        }
    }
}
