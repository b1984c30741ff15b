using Selveza.Model.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Selveza.Service
{
    /// <summary>
    /// Details of workshop items from the published-file-details API named by the remote config.
    /// </summary>
    internal class WorkshopService
    {
        private static Uri Url;

        public static void SetConfig(AppConfig config)
        {
            Url = config.Workshop;
        }

        /// <summary>
        /// Posts itemcount=1 and publishedfileids[0]=id as a form; null on any failure.
        /// </summary>
        public static async Task<Model.Steam.Workshop> Get(string publishedFileId)
        {
            try
            {
                using (var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "itemcount", "1" },
                    { "publishedfileids[0]", publishedFileId },
                }))
                using (var response = await AppService.Client.PostAsync(Url, content))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    return JsonConvert.DeserializeObject<Model.Steam.Workshop>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
