/*
 * Exercises the static services against real files, the current user's registry and the shared Ioc
 * container. Steam builds a fake Steam install with two libraries, app manifests and registry
 * keys, then calls SteamService.Ready, so the Steam, CS:GO and Insurgency tests all see the same
 * paths. Event turns a slash-separated event name and JSON text into the JsonData that the Handle
 * methods take. Gzip and Gunzip convert between raw bytes and the base64 gzip form that spray
 * messages and VTF results use. Tests that write files get their own GUID folder under the temp
 * path, so one run does not see another run's output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Selveza.Service;
using Xunit;

namespace Selveza.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Second Steam library, listed in libraryfolders.vdf and holding the 730 manifest; the
        /// path is fixed, so repeated runs reuse it.
        /// </summary>
        private static readonly string Library = Path.Combine(Path.GetTempPath(), "SelvezaTests", "Library");

        private static string NewFolder()
        {
            // The "N" form is 32 hex digits with no dashes, and a new GUID gives each call a fresh
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SelvezaTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        private static JsonData Event(string name, string data, int server = 0)
        {
            // Example: "server/client/connected" leaves the queue as client, connected once the
            // first part is dequeued; Event keeps the full name while Events holds the remaining
            // parts in order.
            var events = new Queue<string>(name.Split('/'));
            events.Dequeue();
            // Server defaults to 0; the spray events leave it there, and the server events pass
            // the id of the server they target.
            return new JsonData { Event = name, Events = events, Data = JToken.Parse(data), Server = server };
        }

        /// <summary>
        /// The fake Steam folder: 730 in a second library named by libraryfolders.vdf, 222880 in
        /// the Steam folder itself, account 123 logged in, then Ready.
        /// </summary>
        private static void Steam()
        {
            TestSetup.Init();
            var steam = TestSetup.SteamPath;
            // The Insurgency folder sits in the Steam folder itself, so Get has to resolve 222880
            // there rather than in Library.
            Directory.CreateDirectory(Path.Combine(steam, "steamapps/common/insurgency2/insurgency"));
            Directory.CreateDirectory(Path.Combine(Library, "steamapps/common/Counter-Strike Global Offensive/csgo"));
            File.WriteAllText(Path.Combine(steam, "steam.exe"), "");
            // Lists both libraries, so SteamService has to read the second entry to find 730.
            File.WriteAllText(Path.Combine(steam, "steamapps/libraryfolders.vdf"), VdfConvert.Serialize(new VProperty("libraryfolders", new VObject
            {
                { "0", new VObject { { "path", new VValue(steam) } } },
                { "1", new VObject { { "path", new VValue(Library) } } },
            })));
            Manifest(Library, 730, "Counter-Strike Global Offensive");
            Manifest(steam, 222880, "insurgency2");
            // Marks both apps as installed and not running under HKCU.
            foreach (var app in new[] { "730", "222880" })
            {
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Valve\Steam\Apps\{app}"))
                {
                    key.SetValue("Installed", 1);
                    key.SetValue("Running", 0);
                }
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam\ActiveProcess"))
            {
                // ActiveUser 123 is the account id from which SteamID3 and SteamID64 are derived
                // in the Ready test.
                key.SetValue("ActiveUser", 123);
            }
            // Another test may have left the games installed elsewhere: the paths are set on change.
            CsgoService.Set(false, false);
            InsurgencyService.Set(false, false);
            // Ready runs last, after every file and registry value it reads exists.
            SteamService.Ready();
        }

        private static void Manifest(string library, uint appId, string installdir)
        {
            // Writes appmanifest_<appid>.acf in the library's steamapps folder with only appid and
            // installdir, the two fields the tests rely on.
            File.WriteAllText(Path.Combine(library, $"steamapps/appmanifest_{appId}.acf"), VdfConvert.Serialize(new VProperty("AppState", new VObject
            {
                { "appid", new VValue(appId.ToString()) },
                { "installdir", new VValue(installdir) },
            })));
        }

        [Fact]
        public async Task ServerService_RoutesEventsIntoEachGamesList()
        {
            TestSetup.Init();
            // Both lists are singletons in the shared container, so servers left by earlier tests
            // may still be there; server/list replaces them.
            var csgo = Ioc.Default.GetService<ViewModel.Csgo.ServersViewModel>().Servers;
            var insurgency = Ioc.Default.GetService<ViewModel.Insurgency.ServersViewModel>().Servers;
            // A stale entry that server/list must clear: afterwards only id 1 remains in the CS:GO
            // list.
            csgo.Add(new Model.Csgo.Server { Id = 99, AppId = 730 });

            // Three servers: 730 goes to the CS:GO list, 222880 to the Insurgency list, and 440 to
            // neither.
            await ServerService.Handle(Event("server/list", "[{\"id\":1,\"appid\":730,\"host\":\"127.0.0.1\",\"port\":1,\"clients\":[]},{\"id\":2,\"appid\":222880,\"host\":\"127.0.0.1\",\"port\":1,\"clients\":[]},{\"id\":3,\"appid\":440}]"));
            Assert.Equal(new[] { 1 }, csgo.Select(x => x.Id));
            Assert.Equal(new[] { 2 }, insurgency.Select(x => x.Id));

            // The trailing 5 is the event's Server; add appends server 5 after 2.
            await ServerService.Handle(Event("server/add", "{\"id\":5,\"appid\":222880,\"host\":\"127.0.0.1\",\"port\":1,\"clients\":[]}", 5));
            Assert.Equal(new[] { 2, 5 }, insurgency.Select(x => x.Id));

            // The client goes only to server 5, which is chosen by the event's Server value, since
            // the data carries no server id.
            await ServerService.Handle(Event("server/client/connected", "{\"index\":1,\"steam64\":\"76561197960265999\",\"name\":\"a\"}", 5));
            Assert.Equal("a", insurgency.Single(x => x.Id == 5).Clients.Single().Name);
            Assert.Empty(insurgency.Single(x => x.Id == 2).Clients);

            // The data is null, so the Server value 5 alone selects the entry to remove, and the
            // CS:GO list stays unchanged.
            await ServerService.Handle(Event("server/remove", "null", 5));
            Assert.Equal(new[] { 2 }, insurgency.Select(x => x.Id));
            Assert.Equal(new[] { 1 }, csgo.Select(x => x.Id));
        }

        [Fact]
        public async Task SprayService_Handle_WritesNewSprayAndLeavesMatchingOne()
        {
            TestSetup.Init();
            // A fresh folder per run, so no older .vtf can already match.
            SprayService.BasePath = NewFolder();
            SprayService.Enabled = true;
            var bytes = Encoding.ASCII.GetBytes("VTF texture bytes");
            // Lowercase hex SHA-1 of the original bytes, 40 characters, the form the service
            // compares with the file on disk.
            var sha1 = string.Concat(SHA1.Create().ComputeHash(bytes).Select(x => x.ToString("x2")));
            // Builds a spray message with the fixed hash, gzip base64 data and millisecond
            // timestamps; it is reused with other data for the second call.
            string Json(byte[] data) => new JObject
            {
                ["steam64"] = "76561197960265999",
                ["sha1"] = sha1,
                ["data"] = Gzip(data),
                ["ctimeMs"] = 1600000000000,
                ["mtimeMs"] = 1600000000000,
            }.ToString();
            // The texture is named by steam64 inside BasePath.
            var vtf = Path.Combine(SprayService.BasePath, "76561197960265999.vtf");

            await SprayService.Handle(Event("spray/update", Json(bytes)));
            Assert.Equal(bytes, File.ReadAllBytes(vtf));
            // The .vmt written next to the .vtf refers to selveza/sprays/<steam64>.
            Assert.Contains("selveza/sprays/76561197960265999", File.ReadAllText(Path.ChangeExtension(vtf, ".vmt")));

            // Same hash, other data: the file on disk matches, so it is not written again.
            await SprayService.Handle(Event("spray/list", $"[{Json(Encoding.ASCII.GetBytes("other"))}]"));
            Assert.Equal(bytes, File.ReadAllBytes(vtf));
        }

        private static string Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because disposal writes the
                // final block and trailer; disposal also closes output, but MemoryStream.ToArray
                // still works on a closed stream.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private static byte[] Gunzip(string base64)
        {
            // Inverse of Gzip; used to read the VtfBase64 that Create returns.
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        [Fact]
        public async Task SprayService_Create_ScalesImageToPowerOfTwoVtf()
        {
            TestSetup.Init();
            var path = Path.Combine(NewFolder(), "spray.png");
            // At 300x200, neither side is a power of two, so the service has to scale; the checks
            // below expect 256x128.
            using (var bitmap = new Bitmap(300, 200))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Red);
                }
                bitmap.Save(path, ImageFormat.Png);
            }

            var spray = await SprayService.Create(path);

            // ImgBase64 is the source file unchanged, not the scaled image.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), spray.ImgBase64);
            var vtf = Gunzip(spray.VtfBase64);
            Assert.Equal("VTF\0", Encoding.ASCII.GetString(vtf, 0, 4));
            Assert.Equal(256, BitConverter.ToUInt16(vtf, 16));
            Assert.Equal(128, BitConverter.ToUInt16(vtf, 18));
            Assert.Equal(12, BitConverter.ToInt32(vtf, 52));
            // Worked: 256 * 128 * 4 = 131072 pixel bytes after an 80-byte header gives 131152 in
            // all, so there is one frame at 4 bytes per pixel and no extra data.
            Assert.Equal(80 + 256 * 128 * 4, vtf.Length);
            // BGRA: red is 0, 0, 255, 255.
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, vtf.Skip(80).Take(4));
        }

        [Fact]
        public async Task SprayService_Create_WritesOneFramePerGifFrame()
        {
            TestSetup.Init();
            var path = Path.Combine(NewFolder(), "spray.gif");
            // A 1x1 GIF of two frames: palette index 0 (red), then 1 (blue).
            var frame = new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2 };
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("GIF89a").Concat(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 255, 0, 0, 0, 0, 255 })
                .Concat(frame).Concat(new byte[] { 0x44, 1, 0 }).Concat(frame).Concat(new byte[] { 0x4C, 1, 0, 0x3B }).ToArray());

            var vtf = Gunzip((await SprayService.Create(path)).VtfBase64);

            // Two GIF frames in, two frames out.
            Assert.Equal(2, BitConverter.ToUInt16(vtf, 24));
            // Exactly 8 bytes follow the header: one 1x1 BGRA pixel per frame, red then blue, in
            // frame order.
            Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, vtf.Skip(80));
        }

        [Fact]
        public void SprayService_CheckImage_RejectsOversizedOrOtherFiles()
        {
            var folder = NewFolder();
            var large = Path.Combine(folder, "large.png");
            // The file is a valid PNG 3000 pixels wide, so the rejection comes from its size, not
            // its format.
            using (var bitmap = new Bitmap(3000, 10))
            {
                bitmap.Save(large, ImageFormat.Png);
            }
            var text = Path.Combine(folder, "image.txt");
            File.WriteAllText(text, "x");

            // When the check fails, the out image is left null.
            Assert.False(SprayService.CheckImage(large, out var image, false));
            Assert.Null(image);
            // A non-image .txt file is rejected as well.
            Assert.False(SprayService.CheckImage(text, out _, false));
        }

        [Fact]
        public void SteamService_Ready_ReadsAccountAndFindsLibraries()
        {
            Steam();

            Assert.True(SteamService.Installed);
            Assert.Equal("123", SteamService.SteamID3);
            // Worked: 76561197960265728 + 123 = 76561197960265851.
            Assert.Equal("76561197960265851", SteamService.SteamID64);
            Assert.True(CsgoService.Installed);
            // The expected path is built from the second library, so the lookup went through
            // libraryfolders.vdf; GetFullPath normalizes separators before the comparison.
            Assert.Equal(Path.GetFullPath(Path.Combine(Library, "steamapps/common/Counter-Strike Global Offensive/csgo")), CsgoService.GamePath);
            // Get returns the manifest and the Steam folder; 222880 was placed in the Steam folder
            // itself.
            Assert.True(SteamService.Get(222880, out var app, out var steamPath, out var path));
            Assert.Equal("insurgency2", app.Value<string>("installdir"));
            Assert.Equal(Path.GetFullPath(TestSetup.SteamPath), steamPath);
            // 440 has no manifest in either library.
            Assert.False(SteamService.Get(440, out _, out _, out _));
        }

        [Fact]
        public void SteamService_AddServersToHist_AddsOnlyMissingEntriesOfTheApp()
        {
            Steam();
            var file = Path.Combine(TestSetup.SteamPath, "config/serverbrowser_hist.vdf");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Two existing entries: 730 at port 27015 and 222880 at 27016.
            File.WriteAllText(file, "\"Filters\"\n{\n\"history\"\n{\n\"0\" { \"appid\" \"730\" \"address\" \"127.0.0.1:27015\" \"LastPlayed\" \"1\" }\n\"1\" { \"appid\" \"222880\" \"address\" \"127.0.0.1:27016\" \"LastPlayed\" \"1\" }\n}\n}\n");

            // Worked: for app 730, 27015 is already present and skipped; 27016 exists only under
            // 222880, so it is appended as a third entry for 730, and the earlier entries keep
            // their order.
            SteamService.AddServersToHist(new[] { new IPEndPoint(IPAddress.Loopback, 27015), new IPEndPoint(IPAddress.Loopback, 27016) }, 730);

            // Reads back the appid and address of each history entry in file order.
            var history = ((VObject)VdfConvert.Deserialize(File.ReadAllText(file)).Value).Value<VObject>("history").Properties()
                .Select(x => (VObject)x.Value).Select(x => x.Value<string>("appid") + " " + x.Value<string>("address")).ToList();
            Assert.Equal(new[] { "730 127.0.0.1:27015", "222880 127.0.0.1:27016", "730 127.0.0.1:27016" }, history);
        }

        [Fact]
        public void CsgoConfig_SavesVideoModeAboveFullHd()
        {
            Steam();
            var config = Ioc.Default.GetService<ViewModel.Csgo.ConfigViewModel>();
            var file = Path.Combine(CsgoService.GamePath, "cfg/autoexec.cfg");
            // Deleted first, so the check reads only this save's output.
            File.Delete(file);
            config.FullScreen = true;
            config.Windowed = false;
            config.NoBorder = false;
            // 2560x1440 is above 1920x1080.
            config.Width = 2560;
            config.Height = 1440;

            config.SaveFile(false);

            // The real mode goes into autoexec, while the launch arguments carry 1920x1080 without
            // -fullscreen.
            Assert.Contains("mat_setvideomode 2560 1440 0 0", File.ReadAllLines(file));
            var args = config.Params().ToList();
            Assert.Contains("-w 1920", args);
            Assert.Contains("-h 1080", args);
            Assert.DoesNotContain("-fullscreen", args);

            // A resolution at or below 1920x1080 is passed as it is, with the display mode.
            config.Width = 1600;
            config.Height = 900;
            // Params is read again without saving, so it reflects the current properties.
            args = config.Params().ToList();
            Assert.Contains("-w 1600", args);
            Assert.Contains("-h 900", args);
            Assert.Contains("-fullscreen", args);
        }

        [Fact]
        public void InsurgencyConfig_ReplacesPreloadLineAndTakesOneDisplayMode()
        {
            Steam();
            var config = Ioc.Default.GetService<ViewModel.Insurgency.ConfigViewModel>();
            var file = Path.Combine(InsurgencyService.GamePath, "cfg/autoexec.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Starts with a preload line set to 1, followed by the player's own lines.
            File.WriteAllLines(file, new[] { "cl_forcepreload 1", "unbindall", "bind x y" });
            config.NoPreload = true;
            config.FullScreen = true;
            // Both display modes are set, and only -fullscreen comes through.
            config.Windowed = true;
            config.FpsMax = 60;
            // The first save has a frame cap of 60 and the second has 0, so the second save has a
            // cap to clear.
            config.SaveFile(false);
            config.FpsMax = 0;

            config.SaveFile(false);

            var lines = File.ReadAllLines(file);
            Assert.Contains("cl_forcepreload 0", lines);
            Assert.DoesNotContain("cl_forcepreload 1", lines);
            // The player's own lines keep their order, and a cleared frame cap leaves no fps_max.
            Assert.Equal(new[] { "unbindall", "bind x y" }, lines.Take(2));
            Assert.DoesNotContain(lines, x => x.StartsWith("fps_max "));
            // The extra argument is placed after all the others.
            var args = config.Params("+connect 127.0.0.1:27015").ToList();
            Assert.Contains("-fullscreen", args);
            Assert.DoesNotContain("-windowed", args);
            Assert.Equal("+connect 127.0.0.1:27015", args.Last());
        }

        [Fact]
        public async Task ResourceService_Check_ExtractsMissingOrChangedFiles()
        {
            var dir = NewFolder();
            // a.txt exists with other content and sub/b.txt is missing, so both extraction cases
            // are covered.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream open after the archive is written, so its
            // Position can be reset and Check can read it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var name in new[] { "a.txt", "sub/b.txt" })
                {
                    // Each entry's content is its own name, which the reads below compare against.
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(name);
                    }
                }
            }
            zip.Position = 0;

            // Returns true after extracting, and the stream is closed afterwards (CanRead false),
            // so Check disposes the stream it is given.
            Assert.True(await ResourceService.Check(zip, dir));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(dir, "sub/b.txt")));
            Assert.False(zip.CanRead);
            // With this name and an empty folder, the string overload returns false.
            Assert.False(await ResourceService.Check("Selveza.missing.zip", ""));
        }

        [Fact]
        public void NodeService_Ready_TakesStoredNodeElseFirst()
        {
            var nodes = new List<Model.Core.Node> { new() { Name = "a" }, new() { Name = "b" } };
            // Nodes are matched by Name against the registry value.
            NodeService.SetConfig(new Model.Core.AppConfig { Nodes = nodes });
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Selveza"))
            {
                // The stored name "b" selects the second node object itself.
                key.SetValue("node", "b");
                NodeService.Ready();
                Assert.Same(nodes[1], NodeService.Node);
                // A name with no matching node falls back to the first one.
                key.SetValue("node", "gone");
                NodeService.Ready();
                Assert.Same(nodes[0], NodeService.Node);
                // Removed so the stored value does not affect later runs.
                key.DeleteValue("node");
            }
        }
    }
}
