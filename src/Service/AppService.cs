/*
 * Loads the remote app configuration at startup and wires the app's services to it. Init prepares
 * Steam and starts Fetch, which tries the primary config address and then the backup, replacing
 * the shared static Client for each attempt. The first address whose /client/app.json deserializes
 * is passed to ConfigAll, which pushes the config into each service, readies and starts them, and
 * enables the main view model. The same base address then drives a Timer that runs the
 * auto-updater against /client/app.xml. SetClient and SetUpdaterInterval let the settings view
 * rebuild the client or reschedule that timer later.
 */
using AutoUpdaterDotNET;
using CommunityToolkit.Mvvm.DependencyInjection;
using Selveza.Model.Core;
using Selveza.View.Core;
using Selveza.ViewModel;
using Selveza.ViewModel.Core;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Selveza.Service
{
    class AppService
    {
        /// <summary>
        /// Four workers per logical processor, capped at 100: 8 processors give 32, while 32
        /// processors give 128, which is capped to 100. The settings view writes this field
        /// directly.
        /// </summary>
        public static int Concurrency = Math.Min(Environment.ProcessorCount * 4, 100);
        private static Timer Timer;
        public static HttpClient Client { get; private set; }
        /// <summary>
        /// 初始化数据
        /// </summary>
        public static void Init()
        {
            SteamService.Ready();
            // Fetch is started without being awaited, so Init returns before the config is loaded;
            // the outcome is reported only through MainViewModel messages.
            Fetch();
        }
        public static void SetClient(bool proxy, int timeout)
        {
            // Reuses the current client's base address, so this relies on Fetch having already
            // assigned Client.
            Client = HttpService.SetClient(Client.BaseAddress, proxy, timeout);
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        private static async Task Fetch()
        {
            MainViewModel.Info("正在获取配置文件");
            try
            {
                var uri = new Uri(Properties.Settings.Default.AppUrl);
                Client = HttpService.GetClient(uri, false, 10);
                // A false result (a non-success status or a null config) falls through to the
                // backup address, just as an exception does.
                if (await FetchOne(uri))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"配置文件获取失败, {ex.Message}");
            }
            MainViewModel.Info("正在获取备用文件");
            try
            {
                var uri = new Uri(Properties.Settings.Default.AppUrl2);
                Client = HttpService.GetClient(uri, false, 10);
                if (await FetchOne(uri))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"备用文件获取失败, {ex.Message}");
            }
            // Reached only when neither address produced a config.
            MainViewModel.Fatal("配置文件获取失败");
        }
        /// <summary>
        /// 获取配置文件
        /// </summary>
        /// <param name="uri">请求地址</param>
        /// <returns>请求是否成功</returns>
        private static async Task<bool> FetchOne(Uri uri)
        {
            // The relative path resolves against the client's base address; ResponseHeadersRead
            // lets the body be streamed into the JSON reader instead of being buffered first.
            using (var response = await Client.GetAsync("/client/app.json", HttpCompletionOption.ResponseHeadersRead))
            {
                if (response.IsSuccessStatusCode)
                {
                    using (var reader = new System.IO.StreamReader(await response.Content.ReadAsStreamAsync()))
                    {
                        using (var json = new JsonTextReader(reader))
                        {
                            AppConfig config = new JsonSerializer().Deserialize<AppConfig>(json);
                            if (config is not null)
                            {
                                ConfigAll(config);
                                // The leading slash replaces the base path, so a base whose path
                                // is /a/b still yields /client/app.xml on the same host.
                                if (Uri.TryCreate(uri, "/client/app.xml", out uri))
                                {
                                    Updater(uri);
                                }
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 更新服务
        /// </summary>
        private static void Updater(Uri uri)
        {
            // Reads the stored choice through the IoC container, so ConfigViewModel must already
            // be registered; -1 means updates are off.
            var updaterinterval = Ioc.Default.GetService<ConfigViewModel>().UpdaterInterval.Value;
            if (updaterinterval == -1)
            {
                // With an infinite due time and period the timer exists but never fires until
                // SetUpdaterInterval gives it a schedule.
                Timer = new Timer(_ => AutoUpdater.Start(uri.AbsoluteUri), null, Timeout.Infinite, Timeout.Infinite);
                return;
            }
            // Checks immediately and then every interval seconds; for example, 3600 checks once
            // now and then once per hour.
            Timer = new Timer(_ => AutoUpdater.Start(uri.AbsoluteUri), null, TimeSpan.Zero, TimeSpan.FromSeconds(updaterinterval));
        }
        public static void SetUpdaterInterval(int interval)
        {
            if (interval == -1)
            {
                // Timer is null until a config has been fetched, so calls made before that do
                // nothing.
                Timer?.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            // A zero due time makes the new schedule run an update check right away.
            Timer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(interval));
        }
        /// <summary>
        /// 设置全部配置
        /// </summary>
        private static void ConfigAll(AppConfig config)
        {
            MainViewModel.Success("配置文件获取成功");
            // Every service receives the config before any is readied or started, and the main
            // view is enabled last, so the UI unlocks only once the services are running.
            DataService.SetConfig(config);
            NodeService.SetConfig(config);
            WorkshopService.SetConfig(config);
            CsgoService.SetConfig(config);
            InsurgencyService.SetConfig(config);
            ReadyAll();
            StartAll();
            Ioc.Default.GetService<MainViewModel>().Enabled = true;
        }
        /// <summary>
        /// 初始化全部服务
        /// </summary>
        private static void ReadyAll()
        {
            NodeService.Ready();
        }
        /// <summary>
        /// 启动全部服务
        /// </summary>
        private static void StartAll()
        {
            DataService.Start();
            SprayService.Start();
            SteamService.Start();
        }
    }
}
