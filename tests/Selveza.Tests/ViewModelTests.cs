/*
 * Tests the Insurgency servers view model and the speed test against local sockets only. Refresh
 * is checked with one UDP socket that answers a single query and one port with nothing bound. The
 * speed test uses an HttpListener on a free port as the node. Because the view models are shared
 * singletons, the tests restore or clear what they change. SetClient gives AppService an
 * HttpClient, and FreePort picks a port before the listener binds it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Core;
using Selveza.Model.Insurgency;
using Selveza.Service;
using Selveza.ViewModel.Core;
using Xunit;
using ServersViewModel = Selveza.ViewModel.Insurgency.ServersViewModel;
using GameConfig = Selveza.ViewModel.Insurgency.ConfigViewModel;

namespace Selveza.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public async Task ServersRefreshQueriesEveryServer()
        {
            TestSetup.Init();
            // Port 0 lets the OS pick a free loopback port.
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Answers only the first request, sending a fixed reply back to the address the
            // request came from.
            var answer = Task.Run(async () =>
            {
                var request = await game.ReceiveAsync();
                var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
                reply.AddRange(Encoding.UTF8.GetBytes("Test\0map\0insurgency\0Insurgency\0"));
                reply.AddRange(new byte[] { 0, 0, 1, 32, 0, 100, 119, 0, 0, 0, 0 });
                await game.SendAsync(reply.ToArray(), reply.Count, request.RemoteEndPoint);
            });
            // Bound and then closed at once, so the port has no listener and a query to it gets no
            // reply.
            var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var closedPort = ((IPEndPoint)closed.Client.LocalEndPoint).Port;
            closed.Close();
            var viewModel = Ioc.Default.GetService<ServersViewModel>();
            var up = new Server { Host = "127.0.0.1", Port = ((IPEndPoint)game.Client.LocalEndPoint).Port };
            var down = new Server { Host = "127.0.0.1", Port = closedPort };
            viewModel.Servers.Add(up);
            viewModel.Servers.Add(down);
            try
            {
                // Refresh queries both servers: up takes its name and player limit from the reply,
                // and down gets the failure message in Latency instead of a number.
                await viewModel.Refresh(null);
                Assert.Equal("Test", up.Name);
                Assert.Equal(32, up.MaxPlayers);
                Assert.True(ulong.TryParse(up.Latency, out _));
                Assert.Equal("查询失败", down.Latency);
            }
            finally
            {
                // Clears the shared list so later tests do not query these servers.
                viewModel.Servers.Clear();
            }
        }

        [Fact]
        public void ServersRefreshPeriodFollowsGameSetting()
        {
            TestSetup.Init();
            var config = Ioc.Default.GetService<GameConfig>();
            var viewModel = Ioc.Default.GetService<ServersViewModel>();
            var old = config.Refresh;
            try
            {
                config.Refresh = 3;
                // Refresh is in seconds and Due in milliseconds: 3 gives 3000, and 0 turns the
                // timer off with Timeout.Infinite.
                Assert.Equal(3000, viewModel.Due);
                config.Refresh = 0;
                Assert.Equal(Timeout.Infinite, viewModel.Due);
            }
            finally
            {
                // Restores the shared config singleton for later tests.
                config.Refresh = old;
            }
        }

        [Fact]
        public async Task SpeedTestMeasuresNode()
        {
            SetClient();
            var port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // 1 MB in 16 parts over 1.6 s, so the per-second rate is shown at least once.
                Assert.Equal("/speedtest/1", context.Request.Url.AbsolutePath);
                var part = new byte[65536];
                // Worked: 65536 * 16 = 1048576 bytes, which is 1 MB and matches Size 1 in the path
                // /speedtest/1.
                context.Response.ContentLength64 = part.Length * 16;
                for (var i = 0; i < 16; i++)
                {
                    await context.Response.OutputStream.WriteAsync(part, 0, part.Length);
                    await Task.Delay(100);
                }
                context.Response.Close();
            });
            // The only node is the local listener.
            NodeService.SetConfig(new AppConfig { Nodes = new List<Node> { new Node { Name = "A", Uri = new Uri($"http://127.0.0.1:{port}/") } } });
            // A new instance rather than the container's singleton; Size 1 selects the
            // /speedtest/1 path checked by the listener.
            var viewModel = new SpeedTestDialogViewModel { Size = 1, Time = 5 };

            await viewModel.Start();
            // Awaiting serve surfaces assertion failures raised inside the server task.
            await serve;

            var item = Assert.Single(viewModel.Items);
            Assert.Equal("测速完成", item.Message);
            Assert.NotNull(item.Latency);
            Assert.NotNull(item.Rate);
            Assert.True(item.Average > 0);
            Assert.False(viewModel.Enabled);
        }

        [Fact]
        public async Task SpeedTestOfNodeWithoutAddressEndsInMessage()
        {
            SetClient();
            // A node with a name but no Uri.
            var item = new SpeedTestTask(new Node { Name = "B" });

            await item.Start(5, 1, CancellationToken.None);

            Assert.Equal("请求地址错误", item.Message);
        }

        // AppService.Client is only made by AppService.Fetch (a remote request), so a test sets it directly.
        private static void SetClient()
        {
            if (AppService.Client is null)
            {
                // The static property is set through reflection with a null target.
                typeof(AppService).GetProperty(nameof(AppService.Client)).SetValue(null, new HttpClient());
            }
        }

        private static int FreePort()
        {
            // Port 0 again picks a free port; the listener is stopped so HttpListener can bind the
            // same number.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }
    }
}
