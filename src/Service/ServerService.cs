using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Selveza.Service
{
    /// <summary>
    /// Routes server/... events of the data node into the server lists of both games. A server
    /// goes to the list of its appid: 730 or 222880; others are ignored.
    /// </summary>
    internal class ServerService
    {
        private static OptimizedObservableCollection<Model.Csgo.Server> Csgo => Ioc.Default.GetService<ViewModel.Csgo.ServersViewModel>().Servers;
        private static OptimizedObservableCollection<Model.Insurgency.Server> Insurgency => Ioc.Default.GetService<ViewModel.Insurgency.ServersViewModel>().Servers;

        /// <summary>
        /// list (array: replaces both lists), add (one), remove (data.Server); any other event goes
        /// to the server whose Id is data.Server, which takes the event path from here on.
        /// </summary>
        public static async Task Handle(JsonData data)
        {
            if (data.Events.Count == 0)
            {
                return;
            }
            var @event = data.Events.Peek();
            if (@event.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                var servers = (data.Data as JArray)?.Select(ToServer).Where(x => x != null).ToList() ?? new List<BaseServer>();
                Csgo.Clear();
                Csgo.AddRange(servers.OfType<Model.Csgo.Server>(), NotifyCollectionChangedAction.Reset);
                Insurgency.Clear();
                Insurgency.AddRange(servers.OfType<Model.Insurgency.Server>(), NotifyCollectionChangedAction.Reset);
                // Queried at once so the latency shows without waiting for the periodic refresh.
                servers.ForEach(x => _ = x.Refresh());
            }
            else if (@event.Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                var server = ToServer(data.Data);
                if (server is null)
                {
                    return;
                }
                // A server added again replaces its old entry.
                Remove(server.Id);
                if (server is Model.Csgo.Server csgo)
                {
                    Csgo.Add(csgo);
                }
                else
                {
                    Insurgency.Add((Model.Insurgency.Server)server);
                }
                _ = server.Refresh();
            }
            else if (@event.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                Remove(data.Server);
            }
            else
            {
                var server = (BaseServer)Csgo.FirstOrDefault(x => x.Id == data.Server) ?? Insurgency.FirstOrDefault(x => x.Id == data.Server);
                if (server != null)
                {
                    await server.Handle(data);
                }
            }
        }

        private static BaseServer ToServer(JToken token)
        {
            switch ((token as JObject)?.Value<uint?>("appid"))
            {
                case CsgoService.AppId:
                    return token.ToObject<Model.Csgo.Server>();
                case InsurgencyService.AppId:
                    return token.ToObject<Model.Insurgency.Server>();
                default:
                    return null;
            }
        }

        private static void Remove(int id)
        {
            foreach (var server in Csgo.Where(x => x.Id == id).ToList())
            {
                Csgo.Remove(server);
            }
            foreach (var server in Insurgency.Where(x => x.Id == id).ToList())
            {
                Insurgency.Remove(server);
            }
        }
    }
}
