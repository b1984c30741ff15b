/*
 * Runs a batch of downloads shown in a dialog. Start copies Items into a concurrent bag and
 * launches up to Concurrency worker loops. Each worker takes a download, runs it with an HTTP
 * client picked from its file path, and removes it from Items on the UI thread. Start returns when
 * Items becomes empty, whether through completed downloads or Close clearing the list. Close asks
 * the user to confirm, then cancels the shared token so workers stop taking new work.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using HandyControl.Controls;
using HandyControl.Data;
using Selveza.Model;
using Selveza.Model.Core;
using Selveza.Service;
using Selveza.ViewModel.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Selveza.ViewModel
{
    public class DownloadDialogViewModel : ObservableObject
    {

        private string _Title;
        public string Title
        {
            get => _Title;
            set => SetProperty(ref _Title, value);
        }



        private OptimizedObservableCollection<Model.Download> _Items;
        public OptimizedObservableCollection<Model.Download> Items
        {
            get => _Items;
            set => SetProperty(ref _Items, value);
        }

        private HttpClient Client;
        private ConfigViewModel Config;

        private SemaphoreSlim Semaphore;
        private CancellationTokenSource CTS;

        private ConcurrentBag<Selveza.Model.Download> Tasks;

        /// <summary>
        /// Each read of this property builds a new command object.
        /// </summary>
        public AsyncRelayCommand CloseCommand
        {
            get => new AsyncRelayCommand(Close);
        }
        private async Task Close()
        {
            // Answering No, which is also the default result, leaves the downloads running.
            if (HandyControl.Controls.MessageBox.Show("取消下载?", "取消下载", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }

            CTS?.Cancel();
            // Clearing Items raises Items_CollectionChanged with a count of zero, which releases
            // the semaphore so Start returns.
            Items?.Clear();
        }
        public async Task Start()
        {
            Config = Ioc.Default.GetService<ConfigViewModel>();
            Client = MakeClient(Node.Uri);
            // The semaphore starts at zero, so the WaitAsync below blocks until
            // Items_CollectionChanged sees an empty list.
            Semaphore = new SemaphoreSlim(0);
            CTS = new CancellationTokenSource();

            // Workers drain this bag, while Items stays bound to the view and shrinks as each
            // download finishes.
            Tasks = new ConcurrentBag<Model.Download>(Items);

            Items.CollectionChanged += Items_CollectionChanged;
            // Never starts more workers than there are tasks: 3 items with Concurrency 8 start 3
            // workers, and 20 items start 8.
            foreach (var i in Enumerable.Range(1, Math.Min(Tasks.Count, Concurrency)))
            {
                _ = Task.Run(Job);
            }
            await Semaphore.WaitAsync();
            return;
        }

        /// <summary>
        /// Fires for every add, remove or clear, but only a change that leaves the list empty
        /// releases the semaphore.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Items.Count == 0)
            {
                Semaphore.Release();
            }
        }




        public Node Node => NodeService.Node;
        private HttpClient MakeClient(Uri uri)
        {
            // A null URI returns the existing Client field instead of building a new client.
            if (uri == null)
            {
                return Client;
            }
            return HttpService.GetClient(uri, Config.Proxy, Config.Timeout);
        }

        public int Concurrency => AppService.Concurrency;

        /// <summary>
        /// Routes a download to the host configured for its game and content folder, accepting
        /// either slash style. For example, "csgo/maps/a.bsp" goes to CsgoService.Config.Maps.
        /// Paths that match no prefix use the node's URI.
        /// </summary>
        private HttpClient GetClient(string filePath)
        {
            if (filePath.StartsWith(@"csgo\maps") || filePath.StartsWith("csgo/maps"))
            {
                return MakeClient(CsgoService.Config.Maps);
            }
            if (filePath.StartsWith(@"csgo\materials") || filePath.StartsWith("csgo/materials"))
            {
                return MakeClient(CsgoService.Config.Materials);
            }
            if (filePath.StartsWith(@"csgo\models") || filePath.StartsWith("csgo/models"))
            {
                return MakeClient(CsgoService.Config.Models);
            }
            if (filePath.StartsWith(@"csgo\sound") || filePath.StartsWith("csgo/sound"))
            {
                return MakeClient(CsgoService.Config.Sound);
            }
            if (filePath.StartsWith(@"insurgency\maps") || filePath.StartsWith("insurgency/maps"))
            {
                return MakeClient(InsurgencyService.Config.Maps);
            }
            if (filePath.StartsWith(@"insurgency\materials") || filePath.StartsWith("insurgency/materials"))
            {
                return MakeClient(InsurgencyService.Config.Materials);
            }
            if (filePath.StartsWith(@"insurgency\models") || filePath.StartsWith("insurgency/models"))
            {
                return MakeClient(InsurgencyService.Config.Models);
            }
            if (filePath.StartsWith(@"insurgency\particles") || filePath.StartsWith("insurgency/particles"))
            {
                return MakeClient(InsurgencyService.Config.Particles);
            }
            if (filePath.StartsWith(@"insurgency\sound") || filePath.StartsWith("insurgency/sound"))
            {
                return MakeClient(InsurgencyService.Config.Sound);
            }
            return MakeClient(Node.Uri);
        }

        /// <summary>
        /// Each worker loops until the bag is empty or cancellation is requested. It checks the
        /// token before and after each download, so a cancelled run neither starts new work nor
        /// removes items after Close has cleared the list.
        /// </summary>
        private async Task Job()
        {
            do
            {
                if (Tasks.TryTake(out Selveza.Model.Download task) == false)
                {
                    break;
                }
                if (CTS.IsCancellationRequested)
                {
                    return;
                }
                // Passes the path-specific client, the shared Client, and the token that Close
                // cancels.
                await task.Start(GetClient(task.FilePath), Client, CTS.Token);
                if (CTS.IsCancellationRequested)
                {
                    return;
                }
                // Items is bound to the view, so removal goes through the dispatcher. Awaiting it
                // means this worker takes its next task only after the removal is done.
                await Application.Current.Dispatcher.InvokeAsync(() => Items.Remove(task));
            } while (!CTS.IsCancellationRequested);
        }

    }
}
