/*
 * Keeps one WebSocket connection to the configured Url, reconnects after each close and routes
 * incoming JSON messages to other services. SetConfig must run before Start, because Start reads
 * Url. OnOpen arms a 15-second ping timer and raises OnConnected. OnClose stops the timer, reports
 * an error, raises OnDisconnect and reconnects after 5 seconds. Each message is parsed into
 * JsonData and dispatched on the UI thread by the first segment of its event path.
 */
#pragma warning disable CA1416
using Selveza.Model.Core;
using Selveza.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebSocketSharp;

namespace Selveza.Service
{
    internal class DataService
    {
        private static Uri Url;
        private static Timer Timer;
        private static WebSocket WebSocket;

        /// <summary>
        /// False before Start has run, because WebSocket is still null then.
        /// </summary>
        public static bool IsConnected => WebSocket?.ReadyState == WebSocketState.Open;

        public static event Connected OnConnected;
        public static event Disconnect OnDisconnect;

        public delegate void Connected();
        public delegate void Disconnect();

        public static void SetConfig(AppConfig config)
        {
            Url = config.Url;
        }

        public static async void Start()
        {
            // The timer starts disabled and is only armed from OnOpen. This is why the
            // socket it pings is always assigned by the time the timer fires.
            Timer = new Timer(o => WebSocket.Ping(), null, Timeout.Infinite, Timeout.Infinite);

            WebSocket = new WebSocket(Url.AbsoluteUri);
            WebSocket.Compression = CompressionMethod.Deflate;
            // Pings from the server are handled by the library and do not reach OnMessage.
            WebSocket.EmitOnPing = false;
            WebSocket.OnOpen += WebSocket_OnOpen;
            WebSocket.OnClose += WebSocket_OnClose;
            WebSocket.OnMessage += WebSocket_OnMessage;

            // Connects in the background and returns at once; the outcome arrives through OnOpen
            // or OnClose.
            WebSocket.ConnectAsync();
        }

        private static async void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            Handle(e.Data);
        }

        private static async void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            Timer.Change(Timeout.Infinite, Timeout.Infinite);

            MainViewModel.Error("数据节点连接错误, 正在重试.");

            OnDisconnect?.Invoke();

            await Task.Delay(5000);

            // The same socket object reconnects, so the handlers attached in Start stay in place.
            // If the attempt ends in another close, this handler runs the 5-second cycle again.
            WebSocket.ConnectAsync();
        }

        private static void WebSocket_OnOpen(object sender, EventArgs e)
        {
            MainViewModel.Success("数据节点连接成功");

            Timer.Change(15000, 15000);

            OnConnected?.Invoke();
        }

        /// <summary>
        /// While the socket is not open the message is dropped without notice; otherwise the object
        /// is serialised to JSON text.
        /// </summary>
        public static void Send(object data)
        {
            if (IsConnected)
            {
                WebSocket.SendAsync(JsonConvert.SerializeObject(data), null);
            }
        }

        private static async void Handle(string text)
        {
            // Parse errors are marked as handled, so malformed parts are skipped instead of
            // throwing. A null result, such as for the text "null", ends handling.
            var data = JsonConvert.DeserializeObject<JsonData>(text, new JsonSerializerSettings
            {
                Error = (currentObject, errorContext) => errorContext.ErrorContext.Handled = true
            });

            if (data == null)
                return;

            // Routing runs on the UI dispatcher so the handlers can touch view models.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Example: Event "server/update" gives the queue [server, update]. The first
                // segment is dequeued to pick the handler, and the handler receives "update" left
                // in data.Events.
                data.Events = new Queue<string>(data.Event.Split('/'));
                
                if (data.Events.Count == 0)
                    return;

                var next = data.Events.Dequeue();

                // Matching ignores case, and any other first segment is ignored.
                if (next.Equals("server", StringComparison.OrdinalIgnoreCase))
                {
                    await ServerService.Handle(data);
                }
                else if (next.Equals("spray", StringComparison.OrdinalIgnoreCase))
                {
                    await SprayService.Handle(data);
                }
            });
        }
    }

    /// <summary>
    /// Envelope for one incoming message; Events is rebuilt from Event by Handle, replacing
    /// anything that was parsed into it.
    /// </summary>
    public class JsonData
    {
        public Queue<string> Events;

        [JsonProperty("event")]
        public string Event;

        [JsonProperty("data")]
        public JToken Data;

        [JsonProperty("server")]
        public int Server;

        [JsonProperty("client")]
        public byte Client;
    }
}
