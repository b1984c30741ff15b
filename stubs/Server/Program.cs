// Stand-in for the product's config server, data node and download mirror, and for a game server's A2S_INFO answer, on 127.0.0.1 only.
using ICSharpCode.SharpZipLib.BZip2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Selveza.Server
{
    internal class Program
    {
        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        private static readonly ConcurrentDictionary<string, JObject> Sprays = new ConcurrentDictionary<string, JObject>();
        private static readonly ConcurrentDictionary<string, byte[]> Images = new ConcurrentDictionary<string, byte[]>();
        private static readonly ConcurrentDictionary<string, Tuple<DateTime, byte[]>> Bz2Cache = new ConcurrentDictionary<string, Tuple<DateTime, byte[]>>();
        private static int WsPort;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            WsPort = port + 1;

            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var context = await http.GetContextAsync();
                    _ = Task.Run(() => HandleHttp(context));
                }
            });

            var ws = new WebSocketServer(IPAddress.Loopback, WsPort);
            ws.AddWebSocketService<NodeSession>("/");
            ws.Start();

            var udps = Servers().Select(x => (int)x["port"]).Distinct().Select(x => new UdpClient(new IPEndPoint(IPAddress.Loopback, x))).ToList();
            foreach (var udp in udps)
            {
                _ = Task.Run(() => ServeA2S(udp));
            }

            Console.WriteLine($"Config server / download mirror: http://127.0.0.1:{port}/client/app.json");
            Console.WriteLine($"Data node: ws://127.0.0.1:{WsPort}/");
            Console.WriteLine("A2S_INFO (udp): " + string.Join(", ", udps.Select(x => x.Client.LocalEndPoint)));
            Console.WriteLine("A line of JSON is sent as it is to every client of the data node; an empty line or Ctrl+C stops.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() =>
            {
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    try
                    {
                        JToken.Parse(line);
                        ws.WebSocketServices["/"].Sessions.Broadcast(line);
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine($"not sent, {ex.Message}");
                    }
                }
                if (line != null) stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();

            http.Stop();
            ws.Stop();
            udps.ForEach(x => x.Close());
        }

        private static JArray Servers() => JArray.Parse(File.ReadAllText(Path.Combine(DataPath, "servers.json")));

        private static string Sha1(byte[] data) => string.Join("", SHA1.Create().ComputeHash(data).Select(x => x.ToString("x2")));

        #region HTTP

        private static void HandleHttp(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Replace('\\', '/');
            var baseUri = $"http://{request.Url.Authority}/";
            try
            {
                if (path == "/client/app.json")
                {
                    var files = baseUri + "files/";
                    Reply(response, "application/json", JsonConvert.SerializeObject(new
                    {
                        url = $"ws://{request.Url.Host}:{WsPort}/",
                        nodes = new[] { new { name = "本机", uri = baseUri } },
                        workshop = baseUri + "workshop/details",
                        csgo = new { binds = baseUri + "binds/csgo.json", maps = files, materials = files, models = files, sound = files },
                        insurgency = new { binds = baseUri + "binds/insurgency.json", maps = files, materials = files, models = files, particles = files, sound = files },
                    }));
                }
                else if (path == "/client/app.xml")
                {
                    Reply(response, "application/xml", File.ReadAllText(Path.Combine(DataPath, "app.xml")));
                }
                else if (path == "/binds/csgo.json" || path == "/binds/insurgency.json")
                {
                    Reply(response, "application/json", File.ReadAllText(Path.Combine(DataPath, "binds", Path.GetFileName(path))));
                }
                else if (path.StartsWith("/speedtest/") && int.TryParse(path.Substring(11), out var megabytes) && megabytes > 0)
                {
                    SpeedTest(response, megabytes);
                }
                else if (path.StartsWith("/files/"))
                {
                    ServeFile(request, response, path.Substring(7));
                }
                else if (path.StartsWith("/csgo/sprays/") && Images.TryGetValue(path.Substring(13), out var image))
                {
                    Reply(response, ImageType(image), image, 200);
                }
                else if (path == "/workshop/details" && request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    Reply(response, "application/json", WorkshopDetails(body));
                }
                else
                {
                    Reply(response, "text/plain", Encoding.UTF8.GetBytes("not found"), 404);
                }
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} failed: {ex.Message}");
            }
            finally
            {
                response.Close();
            }
        }

        private static void Reply(HttpListenerResponse response, string type, string text)
        {
            Reply(response, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text), 200);
        }

        private static void Reply(HttpListenerResponse response, string type, byte[] data, int status)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static void SpeedTest(HttpListenerResponse response, int megabytes)
        {
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = megabytes * 1048576L;
            var block = new byte[65536];
            new Random().NextBytes(block);
            for (var i = 0; i < megabytes * 16; i++)
            {
                response.OutputStream.Write(block, 0, block.Length);
            }
        }

        /// <summary>
        /// "x.bz2" is data/files/x compressed, "x.bz2.sha1" the SHA-1 of that, "x.sha1" the SHA-1 of x itself.
        /// </summary>
        private static void ServeFile(HttpListenerRequest request, HttpListenerResponse response, string rel)
        {
            var sha1 = rel.EndsWith(".sha1");
            if (sha1)
            {
                rel = rel.Substring(0, rel.Length - 5);
            }
            var bz2 = rel.EndsWith(".bz2");
            if (bz2)
            {
                rel = rel.Substring(0, rel.Length - 4);
            }
            var root = Path.GetFullPath(Path.Combine(DataPath, "files")) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(root, rel));
            if (!file.StartsWith(root) || !File.Exists(file) || !(bz2 || sha1))
            {
                Reply(response, "text/plain", Encoding.UTF8.GetBytes("not found"), 404);
                return;
            }
            var data = bz2 ? Compress(file) : File.ReadAllBytes(file);
            if (sha1)
            {
                Reply(response, "text/plain", Sha1(data));
                return;
            }
            // Only a single "bytes=from-" or "bytes=from-to" range is honoured; a suffix range
            // such as "bytes=-500" or a list of ranges gets the whole body with 200.
            var range = System.Text.RegularExpressions.Regex.Match(request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
            if (!range.Success)
            {
                Reply(response, "application/x-bzip2", data, 200);
                return;
            }
            var from = long.Parse(range.Groups[1].Value);
            var to = range.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), data.Length - 1) : data.Length - 1;
            if (from > to)
            {
                response.AddHeader("Content-Range", $"bytes */{data.Length}");
                Reply(response, "text/plain", new byte[0], 416);
                return;
            }
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
            Reply(response, "application/x-bzip2", data.Skip((int)from).Take((int)(to - from + 1)).ToArray(), 206);
        }

        private static byte[] Compress(string file)
        {
            var time = File.GetLastWriteTimeUtc(file);
            if (Bz2Cache.TryGetValue(file, out var cached) && cached.Item1 == time)
            {
                return cached.Item2;
            }
            using (var input = File.OpenRead(file))
            using (var output = new MemoryStream())
            {
                BZip2.Compress(input, output, false, 9);
                var data = output.ToArray();
                Bz2Cache[file] = Tuple.Create(time, data);
                return data;
            }
        }

        private static string ImageType(byte[] image)
        {
            if (image.Length > 3 && image[0] == 'G' && image[1] == 'I' && image[2] == 'F') return "image/gif";
            if (image.Length > 3 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N') return "image/png";
            if (image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8) return "image/jpeg";
            return image.Length > 2 && image[0] == 'B' && image[1] == 'M' ? "image/bmp" : "application/octet-stream";
        }

        /// <summary>
        /// Answers the form post itemcount=1 &amp; publishedfileids[0]=id: the entry of data/workshop.json when its id matches, else result 9.
        /// </summary>
        private static string WorkshopDetails(string form)
        {
            // Only publishedfileids[0] is read, and one detail entry is returned whatever
            // itemcount says, whereas the Steam Web API's GetPublishedFileDetails returns one
            // entry for each id listed.
            var id = form.Split('&').Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2 && Uri.UnescapeDataString(x[0].Replace('+', ' ')) == "publishedfileids[0]")
                .Select(x => Uri.UnescapeDataString(x[1].Replace('+', ' '))).FirstOrDefault();
            var entry = JObject.Parse(File.ReadAllText(Path.Combine(DataPath, "workshop.json")));
            var details = (string)entry["publishedfileid"] == id ? entry : new JObject { ["publishedfileid"] = id, ["result"] = 9 };
            return new JObject
            {
                ["response"] = new JObject { ["result"] = 1, ["resultcount"] = 1, ["publishedfiledetails"] = new JArray(details) },
            }.ToString(Formatting.None);
        }

        #endregion

        #region Data node

        private class NodeSession : WebSocketBehavior
        {
            private string Steam64;

            protected override void OnOpen()
            {
                Send(Event("server/list", Servers()));
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    var message = JObject.Parse(e.Data);
                    var type = (string)message["type"];
                    Console.WriteLine($"ws {ID}: {type}");
                    if (type == "steam/grant")
                    {
                        Steam64 = (string)message["data"];
                    }
                    else if (type == "spray/upload" && !string.IsNullOrWhiteSpace(Steam64))
                    {
                        var img = (string)message["data"]["img"];
                        var vtf = (string)message["data"]["vtf"];
                        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(vtf)), CompressionMode.Decompress))
                        using (var plain = new MemoryStream())
                        {
                            gzip.CopyTo(plain);
                            var spray = new JObject
                            {
                                ["steam64"] = Steam64,
                                ["sha1"] = Sha1(plain.ToArray()),
                                ["data"] = vtf,
                                ["ctimeMs"] = now,
                                ["mtimeMs"] = now,
                            };
                            Images[Steam64] = Convert.FromBase64String(img.Substring(img.IndexOf("base64,") < 0 ? 0 : img.IndexOf("base64,") + 7));
                            Sprays[Steam64] = spray;
                            Sessions.Broadcast(Event("spray/update", spray));
                        }
                    }
                    else if (type == "spray/sync")
                    {
                        Send(Event("spray/list", new JArray(Sprays.Values)));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ws {ID}: bad message, {ex.Message}");
                }
            }

            private static string Event(string name, JToken data) => new JObject { ["event"] = name, ["data"] = data }.ToString(Formatting.None);
        }

        #endregion

        #region A2S

        /// <summary>
        /// A2S_INFO with the challenge step: a request without the current challenge gets 0x41 + 4 random bytes,
        /// a request ending with them gets the 0x49 info reply of the server listed on this port.
        /// </summary>
        private static async Task ServeA2S(UdpClient udp)
        {
            var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var challenges = new ConcurrentDictionary<string, byte[]>();
            var random = new Random();
            var query = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes("TSource Engine Query\0")).ToArray();
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                var buffer = received.Buffer;
                // Only A2S_INFO queries are answered; A2S_PLAYER and A2S_RULES, which a real
                // Source server also answers, are dropped here without a reply.
                if (buffer.Length < 25 || !buffer.Take(25).SequenceEqual(query))
                {
                    continue;
                }
                var key = received.RemoteEndPoint.ToString();
                byte[] reply;
                if (buffer.Length == 29 && challenges.TryRemove(key, out var challenge) && buffer.Skip(25).SequenceEqual(challenge))
                {
                    reply = Info(Servers().First(x => (int)x["port"] == port), port);
                }
                else
                {
                    challenge = new byte[4];
                    random.NextBytes(challenge);
                    challenges[key] = challenge;
                    reply = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }.Concat(challenge).ToArray();
                }
                await udp.SendAsync(reply, reply.Length, received.RemoteEndPoint);
            }
        }

        private static byte[] Info(JToken server, int port)
        {
            var appid = (uint)server["appid"];
            var folder = appid == 730 ? "csgo" : "insurgency";
            var game = appid == 730 ? "Counter-Strike: Global Offensive" : "Insurgency";
            var data = new MemoryStream();
            void Text(string value)
            {
                var bytes = Encoding.UTF8.GetBytes(value ?? "");
                data.Write(bytes, 0, bytes.Length);
                data.WriteByte(0);
            }
            data.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 }, 0, 6);
            Text((string)server["name"]);
            Text((string)server["map"]?["name"]);
            Text(folder);
            Text(game);
            data.WriteByte((byte)appid);
            data.WriteByte((byte)(appid >> 8));
            data.WriteByte((byte)((server["clients"] as JArray)?.Count ?? 0));
            data.WriteByte((byte)(int)server["maxplayers"]);
            data.WriteByte(0);
            data.Write(new[] { (byte)'d', (byte)'l', (byte)0, (byte)0 }, 0, 4);
            Text("1.0.0.0");
            // The extra data flag names only the port and the game ID, so no SteamID or tags
            // follow, as a real Source server may send.
            data.WriteByte(0x80 | 0x01);
            data.WriteByte((byte)port);
            data.WriteByte((byte)(port >> 8));
            data.Write(BitConverter.GetBytes((ulong)appid), 0, 8);
            return data.ToArray();
        }

        #endregion
    }
}
