/*
 * Drives the speed test dialog, which holds one selectable task per configured node plus the
 * chosen download size and time limit. Start runs the checked tasks one after another under a
 * shared cancellation token. Close cancels that token and releases Semaphore, which the settings
 * view awaits before closing the dialog.
 */
using HandyControl.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model.Core;
using Selveza.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selveza.ViewModel.Core
{
    public class SpeedTestDialogViewModel : ObservableObject
    {
        private OptimizedObservableCollection<SpeedTestTask> _Items;
        public OptimizedObservableCollection<SpeedTestTask> Items
        {
            get => _Items;
            set => SetProperty(ref _Items, value);
        }
        private int _Size;
        public int Size
        {
            get => _Size;
            set => SetProperty(ref _Size, value);
        }
        public List<int> Sizes { get; private set; }
        private int _Time;
        public int Time
        {
            get => _Time;
            set => SetProperty(ref _Time, value);
        }
        public List<int> Times { get; private set; }
        private bool _Enabled;
        public bool Enabled
        {
            get => _Enabled;
            set => SetProperty(ref _Enabled, value);
        }
        /// <summary>
        /// Starts at zero, so a waiter blocks until Close releases it.
        /// </summary>
        public SemaphoreSlim Semaphore { get; private set; }
        private CancellationTokenSource CTS;
        /// <summary>
        /// One task per node of the remote config; Sizes are the MB sizes a node serves at
        /// /speedtest/&lt;n&gt;, Times the seconds one test may run.
        /// </summary>
        public SpeedTestDialogViewModel()
        {
            Items = new(NodeService.Config.Nodes.Select(x => new SpeedTestTask(x)));
            Sizes = new() { 10, 50, 100 };
            Size = Sizes[0];
            Times = new() { 5, 10, 30 };
            Time = Times[1];
            Semaphore = new SemaphoreSlim(0);
        }
        public AsyncRelayCommand StartCommand => new(Start);
        public async Task Start()
        {
            Enabled = true;
            // A fresh source is created for each run, so a cancelled run does not stop the next
            // one.
            CTS = new();
            // Tasks run sequentially, each awaited before the next starts, so only one test runs
            // at a time.
            foreach (var item in Items.Where(x => x.Checked))
            {
                if (CTS.IsCancellationRequested)
                {
                    break;
                }
                await item.Start(Time, Size, CTS.Token);
                // Checked again after each task, so a cancel during a test stops the rest of the
                // queue.
                if (CTS.IsCancellationRequested)
                {
                    break;
                }
            }
            Enabled = false;
        }
        public AsyncRelayCommand CancelCommand => new(Cancel);
        private async Task Cancel()
        {
            // CTS is null until Start has run, so cancelling before any test does nothing.
            CTS?.Cancel();
        }
        public AsyncRelayCommand CloseCommand => new(Close);
        public async Task Close()
        {
            Cancel();
            // Releases the settings view's wait in SpeedTest, which then closes the dialog.
            Semaphore.Release();
        }
    }
}
