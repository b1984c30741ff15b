/*
 * Downloads a batch of Steam Workshop items through SteamCmd with a bounded number of workers and
 * records each success in the library's appworkshop_<appId>.acf manifest. Start makes sure
 * SteamCmd exists, loads or creates the manifest and updates its summary fields, checks the winpty
 * resource, then starts the workers and waits on a semaphore. Each Job takes items from a shared
 * bag, updates them, records successes in the manifest under a lock, and removes each finished
 * item from Items on the UI thread. When Items becomes empty, whether because the last item
 * finished or because Close cleared it, the CollectionChanged handler releases the semaphore and
 * Start returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using HandyControl.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model;
using Selveza.Service;
using Selveza.View;

namespace Selveza.ViewModel
{
    public class WorkshopDialogViewModel : ObservableObject
    {
        private string _Title;

        public string Title
        {
            get => _Title;
            set => SetProperty(ref _Title, value);
        }

        public int Concurrency => AppService.Concurrency;

        private OptimizedObservableCollection<Workshop> _Items;

        public OptimizedObservableCollection<Workshop> Items
        {
            get => _Items;
            set => SetProperty(ref _Items, value);
        }

        public AsyncRelayCommand CloseCommand => new(Close);

        /// <summary>
        /// If the user answers No, downloads continue unaffected.
        /// </summary>
        private async Task Close()
        {
            if (HandyControl.Controls.MessageBox.Show("取消下载?", "取消下载", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.No)
                return;
            // Null-conditional because Close can run before Start has created the token source.
            CTS?.Cancel();
            SteamCmdService.KillAll();
            // Emptying Items fires Items_CollectionChanged, which releases the semaphore Start is
            // waiting on.
            Items.Clear();
        }

        /// <summary>
        /// Pending items shared by all workers; TryTake hands each item to exactly one worker.
        /// </summary>
        private ConcurrentBag<Workshop> Tasks;

        private bool Validate;

        private string FilePath;
        private string SteamLibrary;

        /// <summary>
        /// Starts at zero, so Start's WaitAsync blocks until the handler releases it.
        /// </summary>
        private SemaphoreSlim Semaphore;
        private CancellationTokenSource CTS;

        /// <summary>
        /// Root of the manifest; its object value, AppWorkshopItems, is also the lock for every
        /// manifest edit and write.
        /// </summary>
        private VProperty AppWorkshop;
        private VObject AppWorkshopItems;
        private VObject WorkshopItemDetails;
        private VObject WorkshopItemsInstalled;

        public async Task Start(ulong appId, string steamLibrary, bool validate)
        {
            Validate = validate;
            SteamLibrary = steamLibrary;

            //退出可能残留 SteamCmd 进程
            SteamCmdService.KillAll();

            //检查 SteamCmd
            if (!File.Exists(SteamCmdService.FilePath))
            {
                //启动 SteamCmd 下载对话框
                var dialog = Dialog.Show<SteamCmdDialog>("Dialog");
                // Waits for the SteamCmd download to finish, then closes the dialog on its own
                // dispatcher.
                await ((dialog.Content as SteamCmdDialog).DataContext as SteamCmdDialogViewModel).Start();
                await dialog.Dispatcher.InvokeAsync(dialog.Close);

                //SteamCmd 下载失败退出
                if (!File.Exists(SteamCmdService.FilePath)) return;
            }

            //赋值
            AppWorkshop = new VProperty("AppWorkshop", new VObject());
            // For appId 222880 this is steamapps/workshop/appworkshop_222880.acf under the chosen
            // library.
            FilePath = Path.Combine(steamLibrary, $"steamapps/workshop/appworkshop_{appId}.acf");
            if (File.Exists(FilePath)) AppWorkshop = VdfConvert.Deserialize(File.ReadAllText(FilePath));
            AppWorkshopItems = AppWorkshop.Value as VObject;
            AppWorkshopItems["appid"] = new VValue(appId);
            // Adds the sizes of unchecked items to the stored total. A stored 1000 plus unchecked
            // sizes 200 and 300 gives 1500.
            if (!AppWorkshopItems.TryGetValue("SizeOnDisk", out var size)) size = new VValue(0);
            AppWorkshopItems["SizeOnDisk"] = new VValue(
                size.Value<long>() + Items.Where(x => !x.Checked).Sum(x => (long) x.Size));
            // NeedsUpdate and NeedsDownload both take the count of items flagged NeedUpdate.
            AppWorkshopItems["NeedsUpdate"] = new VValue(Items.Count(x => x.NeedUpdate));
            AppWorkshopItems["NeedsDownload"] = new VValue(Items.Count(x => x.NeedUpdate));
            AppWorkshopItems["TimeLastAppRan"] = new VValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            AppWorkshopItems["TimeLastUpdated"] = new VValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Missing sub-objects are created so that Job can index into them without checks.
            if (!AppWorkshopItems.TryGetValue("WorkshopItemDetails", out _))
                AppWorkshopItems["WorkshopItemDetails"] = new VObject();
            WorkshopItemDetails = AppWorkshopItems.Value<VObject>("WorkshopItemDetails");
            if (!AppWorkshopItems.TryGetValue("WorkshopItemsInstalled", out _))
                AppWorkshopItems["WorkshopItemsInstalled"] = new VObject();
            WorkshopItemsInstalled = AppWorkshopItems.Value<VObject>("WorkshopItemsInstalled");

            //检查 winpty
            if (!await ResourceService.Check("Selveza.winpty.winpty.zip", "")) return;

            //初始化
            Semaphore = new SemaphoreSlim(0);
            CTS = new CancellationTokenSource();
            Tasks = new ConcurrentBag<Workshop>(Items);
            Items.CollectionChanged += Items_CollectionChanged;
            // Starts min(item count, Concurrency) workers: 10 items with Concurrency 3 start 3
            // workers, and 2 items start 2. They are not awaited and report completion only by
            // emptying Items.
            foreach (var i in Enumerable.Range(1, Math.Min(Tasks.Count, Concurrency))) Task.Run(Job);
            await Semaphore.WaitAsync();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the change that leaves Items empty ends the batch.
            if (Items.Count > 0) return;

            Semaphore.Release();

            // Clears out any SteamCmd process still running once the batch ends.
            SteamCmdService.KillAll();
        }

        private async Task Job()
        {
            do
            {
                //下个任务
                if (!Tasks.TryTake(out var task)) break;

                //退出
                if (CTS.IsCancellationRequested) return;

                //下载
                await task.Update(SteamLibrary, Validate);

                //下载成功
                if (task.Success)
                {
                    //标记 manifest
                    lock (AppWorkshopItems)
                    {
                        AppWorkshopItems["TimeLastAppRan"] = new VValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        AppWorkshopItems["TimeLastUpdated"] = new VValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                        // Creates the per-item detail entry the first time this item succeeds.
                        if (!WorkshopItemDetails.TryGetValue(task.PublishedFileId, out _))
                            WorkshopItemDetails[task.PublishedFileId] = new VObject();

                        WorkshopItemDetails[task.PublishedFileId]["manifest"] = new VValue(task.Manifest);
                        WorkshopItemDetails[task.PublishedFileId]["timeupdated"] = new VValue(task.TimeUpdated);
                        WorkshopItemDetails[task.PublishedFileId]["timetouched"] =
                            new VValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }

                    //标记 已更新
                    if (!task.NeedUpdate)
                        lock (AppWorkshopItems)
                        {
                            if (!WorkshopItemsInstalled.TryGetValue(task.PublishedFileId, out _))
                                WorkshopItemsInstalled[task.PublishedFileId] = new VObject();

                            WorkshopItemsInstalled[task.PublishedFileId]["size"] = new VValue(task.Size);
                            WorkshopItemsInstalled[task.PublishedFileId]["manifest"] = new VValue(task.Manifest);
                            WorkshopItemsInstalled[task.PublishedFileId]["timeupdated"] = new VValue(task.TimeUpdated);
                        }

                    //写入到文件
                    lock (AppWorkshopItems)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                            File.WriteAllText(FilePath, VdfConvert.Serialize(AppWorkshop));
                        }
                        catch (IOException)
                        {
                        }
                    }
                }

                //退出
                if (CTS.IsCancellationRequested) return;

                //任务完成
                await Application.Current.Dispatcher.InvokeAsync(() => Items.Remove(task));
            } while (!CTS.IsCancellationRequested);
        }
    }
}
