/*
 * Checks the server models' handling of JSON events, the source query parser against a loopback
 * UDP socket, and the Download class against a loopback HTTP mirror that serves .bz2 and .sha1
 * files and resumes from a byte offset. It also checks one notification from
 * OptimizedObservableCollection.RemoveRange. Each event reaches Handle as a JsonData: a queue of
 * slash-separated event parts, a JSON payload and the index of the client the event is about. The
 * download tests share the Fetch helper, which builds the content, starts a Mirror, runs the
 * download and hands the mirror back for the test to dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.BZip2;
using Newtonsoft.Json.Linq;
using Selveza.Helper;
using Selveza.Model;
using Selveza.Service;
using Xunit;

namespace Selveza.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// For example, "client/connected" becomes a queue of "client" then "connected", which
        /// Handle takes in order. The client index defaults to 0 where the event names no client.
        /// </summary>
        private static JsonData Json(string events, string data, byte client = 0)
        {
            return new JsonData { Events = new Queue<string>(events.Split('/')), Data = JToken.Parse(data), Client = client };
        }

        /// <summary>
        /// Shared by both game servers, so one event sequence must leave both in the same state.
        /// Two clients connect, then only index 3 changes team, spawns and renames, and index 4
        /// must keep its own values.
        /// </summary>
        private static async Task ClientEvents(BaseServer server)
        {
            // A fresh collection makes the test start with no clients.
            server.Clients = new OptimizedObservableCollection<BaseClient>();
            await server.Handle(Json("client/connected", "{'index':3,'steam64':'1','name':'a','team':1}"));
            await server.Handle(Json("client/connected", "{'index':4,'steam64':'2','name':'b','team':1}"));
            await server.Handle(Json("client/team", "{'team':2}", 3));
            await server.Handle(Json("client/spawn", "{'alive':true}", 3));
            await server.Handle(Json("client/changename", "{'name':'c'}", 3));
            // Players counts the connected clients, here 2.
            Assert.Equal(2, server.Players);
            var client = server.Clients.Single(x => x.Index == 3);
            Assert.Equal(2, client.Team);
            Assert.True(client.Alive);
            Assert.Equal("c", client.Name);
            var other = server.Clients.Single(x => x.Index == 4);
            Assert.Equal(1, other.Team);
            Assert.Equal("b", other.Name);

            // The disconnect event has a null payload; the client is found only by its index,
            // leaving index 4 alone.
            await server.Handle(Json("client/disconnect", "null", 3));
            Assert.Equal(new byte[] { 4 }, server.Clients.Select(x => x.Index));
        }

        [Fact]
        public async Task CsgoServer_ClientEvents()
        {
            TestSetup.Init();
            await ClientEvents(new Model.Csgo.Server());
        }

        [Fact]
        public async Task InsurgencyServer_ClientEvents()
        {
            TestSetup.Init();
            await ClientEvents(new Model.Insurgency.Server());
        }

        [Fact]
        public async Task CsgoServer_ClientAfk_RaisesOnClientAfk()
        {
            TestSetup.Init();
            var server = new Model.Csgo.Server();
            var count = 0;
            server.OnClientAfk += () => count++;
            // Each afk event raises OnClientAfk once, so the count is 1.
            await server.Handle(Json("client/afk", "null", 3));
            Assert.Equal(1, count);
        }

        [Fact]
        public async Task Servers_RoundEnd_SetScores()
        {
            TestSetup.Init();
            // The same payload goes to both servers, and each one formats ct_score/t_score as
            // "7/5".
            var data = "{'winner':2,'reason':1,'player_count':10,'ct_score':7,'t_score':5}";
            var csgo = new Model.Csgo.Server();
            await csgo.Handle(Json("round_end", data));
            Assert.Equal("7/5", csgo.ScoreInfo);
            var insurgency = new Model.Insurgency.Server();
            await insurgency.Handle(Json("round_end", data));
            Assert.Equal("7/5", insurgency.ScoreInfo);
        }

        [Fact]
        public void CsgoMap_FlagInfo_NamesSetBits()
        {
            // Flag 5 is 1 + 4, so bits 0 and 2 are set, and their names are joined with " | ".
            Assert.Equal("普通 | 闯关", new Model.Csgo.Map { Flag = 5 }.FlagInfo);
            // Only bits without a name fall back to the undefined label.
            Assert.Equal("未定义", new Model.Csgo.Map { Flag = 1 << 10 }.FlagInfo);
        }

        [Fact]
        public async Task Maps_Events_RaiseThePropertyAndWhatShowsIt()
        {
            TestSetup.Init();
            var csgo = new Model.Csgo.Server();
            var names = new List<string>();
            csgo.Map.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            // Type is raised before TypeInfo, because TypeInfo is derived from Type and the list
            // asserts this order.
            await csgo.Handle(Json("map/loaded", "{'type':2}"));
            Assert.Equal(new[] { "Type", "TypeInfo" }, names);
            Assert.Equal("普通", csgo.Map.TypeInfo);
            // Setting Type directly also updates TypeInfo, and an unknown type such as 99 gets the
            // undefined label.
            csgo.Map.Type = 99;
            Assert.Equal("未定义", csgo.Map.TypeInfo);

            var insurgency = new Model.Insurgency.Server();
            names.Clear();
            insurgency.NextMap.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            // A Name change on NextMap is followed by a Display notification.
            await insurgency.Handle(Json("nextmap/changed", "{'name':'market'}"));
            Assert.Equal(new[] { "Name", "Display" }, names);
        }

        private static async Task<SourceQueryResult> Query(byte[] reply)
        {
            // Port 0 lets the OS pick a free port. The query is started before the receive, so its
            // request is already on its way when the fake server waits for it.
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var query = SourceQuery.Query("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port);
            var request = await server.ReceiveAsync();
            // The byte after the four 0xFF header bytes must be 0x54, the A2S_INFO request type.
            Assert.Equal(0x54, request.Buffer[4]);
            await server.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            return await query;
        }

        [Fact]
        public async Task SourceQuery_ParsesInfoReply()
        {
            // This is an A2S_INFO reply: the 0xFFFFFFFF header, type 0x49 and protocol 17, then
            // the null-terminated name, map, folder and game strings.
            var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
            reply.AddRange(Encoding.UTF8.GetBytes("测试服\0de_dust2\0csgo\0Counter-Strike\0"));
            // The bytes are the app id little-endian (0x02DA = 730), players 12, max players 32,
            // bots 0, server type 'd', environment 'w', visibility 0 and VAC 1. The version string
            // and a zero extra-data flag follow.
            reply.AddRange(new byte[] { 0xDA, 0x02, 12, 32, 0, (byte)'d', (byte)'w', 0, 1 });
            reply.AddRange(Encoding.UTF8.GetBytes("1.0\0"));
            reply.Add(0);
            var result = await Query(reply.ToArray());
            Assert.True(result.Success);
            Assert.Equal("测试服", result.Name);
            Assert.Equal("de_dust2", result.Map);
            Assert.Equal(12, result.Players);
            Assert.Equal(32, result.MaxPlayers);
        }

        [Fact]
        public async Task SourceQuery_ShortReply_SuccessWithoutFields()
        {
            // The name is cut off after one byte with no terminator. The result still reports
            // Success but leaves Name null and MaxPlayers 0.
            var result = await Query(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, (byte)'a' });
            Assert.True(result.Success);
            Assert.Null(result.Name);
            Assert.Equal(0, result.MaxPlayers);
        }

        /// <summary>
        /// Serves "maps/&lt;name&gt;.bsp.bz2" and its ".sha1" on loopback, honouring "Range: bytes=n-".
        /// </summary>
        private sealed class Mirror : IDisposable
        {
            private readonly HttpListener Listener = new HttpListener();
            /// <summary>
            /// Holds every Range header received, so a test can check whether and where a download
            /// resumed.
            /// </summary>
            public readonly List<string> Ranges = new List<string>();
            public readonly HttpClient Client;

            public Mirror(Dictionary<string, byte[]> files)
            {
                // The TcpListener is bound to port 0 only to learn a free port number, then
                // stopped so HttpListener can take that port, since its prefix needs an explicit
                // port.
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                tcp.Stop();
                Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                Listener.Start();
                Client = new HttpClient(new TimeoutHandler()) { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
                // Serves requests on a background task until the listener closes. An unknown path
                // throws a KeyNotFoundException from the dictionary, and that response is aborted.
                Task.Run(async () =>
                {
                    while (Listener.IsListening)
                    {
                        var context = await Listener.GetContextAsync();
                        try
                        {
                            var body = files[context.Request.Url.AbsolutePath.TrimStart('/')];
                            var range = context.Request.Headers["Range"];
                            var start = 0;
                            if (range is not null)
                            {
                                Ranges.Add(range);
                                // For example, "bytes=100-" becomes "100-" after Substring(6), and
                                // the split gives 100. The reply is then 206 with the body from
                                // offset 100.
                                start = int.Parse(range.Substring(6).Split('-')[0]);
                                context.Response.StatusCode = 206;
                            }
                            context.Response.ContentLength64 = body.Length - start;
                            context.Response.OutputStream.Write(body, start, body.Length - start);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            context.Response.Abort();
                        }
                    }
                });
            }

            public void Dispose()
            {
                Client.Dispose();
                // Closing the listener ends the serve loop, so each test must dispose its mirror.
                Listener.Close();
            }
        }

        /// <summary>
        /// Mono's response streams refuse ReadTimeout, which Download sets and .NET Framework's
        /// accept: hand Download the body in a stream that takes it.
        /// </summary>
        private sealed class TimeoutHandler : DelegatingHandler
        {
            public TimeoutHandler() : base(new HttpClientHandler())
            {
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // The whole body is buffered into a TimeoutStream. The content headers, such as
                // Content-Length, are copied so that Download still sees them; the status code and
                // the response headers stay on the original response.
                var response = await base.SendAsync(request, token);
                var content = new StreamContent(new TimeoutStream(await response.Content.ReadAsByteArrayAsync()));
                foreach (var header in response.Content.Headers)
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                response.Content = content;
                return response;
            }
        }

        private sealed class TimeoutStream : MemoryStream
        {
            public TimeoutStream(byte[] data) : base(data)
            {
            }

            public override bool CanTimeout => true;

            /// <summary>
            /// The base Stream's ReadTimeout throws InvalidOperationException. This auto-property
            /// just stores the value, so Download can set it.
            /// </summary>
            public override int ReadTimeout { get; set; }
        }

        private static byte[] Bzip2(byte[] content)
        {
            using var memory = new MemoryStream();
            // IsStreamOwner = false lets disposing the BZip2 stream write its end marker without
            // closing memory. That disposal must happen before ToArray, or the data would be
            // incomplete.
            using (var bzip2 = new BZip2OutputStream(memory) { IsStreamOwner = false })
            {
                bzip2.Write(content, 0, content.Length);
            }
            return memory.ToArray();
        }

        private static string Sha1(byte[] data)
        {
            using var sha1 = SHA1.Create();
            // Gives 40 lowercase hex characters.
            return string.Join("", sha1.ComputeHash(data).Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// Downloads maps/&lt;random&gt;.bsp into a temp folder; partial = bytes of the .bz2 already in
        /// the temp file.
        /// </summary>
        private static async Task<(string path, byte[] content, Mirror mirror)> Fetch(bool rightSha1, int partial)
        {
            // The content is the numbers 0 to 96 repeated as text (20000 numbers), which
            // compresses well and is large enough for a 100-byte resume.
            var content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 20000).Select(x => x % 97)));
            var bz2 = Bzip2(content);
            // A random name keeps tests from sharing or reusing files.
            var filePath = $"maps/{Guid.NewGuid():N}.bsp";
            var fullPath = Path.Combine(Path.GetTempPath(), "SelvezaTests", filePath);
            if (partial > 0)
            {
                var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Selveza")).FullName;
                // The partial file goes in %TEMP%\Selveza, named from the remote path with
                // characters that are invalid in file names replaced by "_", for example
                // maps_<guid>.bsp.bz2. The resume test shows this is where Download picks it up.
                File.WriteAllBytes(Path.Combine(temp, string.Join("_", (filePath + ".bz2").Split(Path.GetInvalidFileNameChars()))), bz2.Take(partial).ToArray());
            }
            var mirror = new Mirror(new Dictionary<string, byte[]>
            {
                [filePath + ".bz2"] = bz2,
                [filePath + ".bz2.sha1"] = Encoding.ASCII.GetBytes(rightSha1 ? Sha1(bz2) : new string('0', 40)),
            });
            // fullPath is where the file is written and filePath is the path on the mirror. The
            // mirror is returned still running, so the caller disposes it.
            await new Download(fullPath, filePath).Start(mirror.Client, mirror.Client, CancellationToken.None);
            return (fullPath, content, mirror);
        }

        [Fact]
        public async Task Download_Bz2_WritesDecompressedFile()
        {
            var (path, content, mirror) = await Fetch(true, 0);
            using (mirror)
            {
                Assert.Equal(content, File.ReadAllBytes(path));
                // With no partial file, no request carries a Range header.
                Assert.Empty(mirror.Ranges);
            }
        }

        [Fact]
        public async Task Download_WrongSha1_WritesNothing()
        {
            var (path, _, mirror) = await Fetch(false, 0);
            using (mirror)
            {
                // When the hash does not match, nothing is left at the target path.
                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public async Task Download_PartialTempFile_ResumesWithRange()
        {
            var (path, content, mirror) = await Fetch(true, 100);
            using (mirror)
            {
                Assert.Equal(content, File.ReadAllBytes(path));
                // Exactly one ranged request starts at the 100 bytes already on disk, and the
                // decompressed result still equals the full content.
                Assert.StartsWith("bytes=100-", Assert.Single(mirror.Ranges));
            }
        }

        [Fact]
        public void RemoveRange_LazyQueryOfItself_OneNotification()
        {
            var items = new OptimizedObservableCollection<int>(Enumerable.Range(0, 10));
            var events = new List<NotifyCollectionChangedAction>();
            items.CollectionChanged += (s, e) => events.Add(e.Action);
            // The query is lazy over the collection itself. The test expects the 5 odd numbers to
            // remain and a single Reset notification instead of one per removed item.
            items.RemoveRange(items.Where(x => x % 2 == 0), NotifyCollectionChangedAction.Reset);
            Assert.Equal(new[] { 1, 3, 5, 7, 9 }, items);
            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(events));
        }
    }
}
