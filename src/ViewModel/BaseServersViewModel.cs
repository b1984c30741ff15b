using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selveza.ViewModel
{
    /// <summary>
    /// A game's server list, filled by ServerService; its contents are refreshed by A2S query on
    /// F5, from the context menu and every Refresh seconds of the game's settings.
    /// </summary>
    public abstract class BaseServersViewModel<T> : ObservableObject where T : BaseServer
    {
        public OptimizedObservableCollection<T> Servers { get; } = new();

        private T _Server;
        public T Server
        {
            get => _Server;
            set => SetProperty(ref _Server, value);
        }

        private bool _HasRow;
        /// <summary>
        /// Set by the view before the context menu opens; the row commands are enabled by it.
        /// </summary>
        public bool HasRow
        {
            get => _HasRow;
            set
            {
                SetProperty(ref _HasRow, value);
                ConnectCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }

        public AsyncRelayCommand ConnectCommand { get; }
        public AsyncRelayCommand RefreshCommand { get; }
        public AsyncRelayCommand RefreshAllCommand { get; }

        private readonly Timer Timer;

        /// <summary>
        /// The game's settings, whose Refresh gives the period in seconds.
        /// </summary>
        protected abstract int Period { get; }

        protected BaseServersViewModel(INotifyPropertyChanged config)
        {
            ConnectCommand = new(() => Server.Connect(), () => HasRow);
            RefreshCommand = new(() => Server.Refresh(), () => HasRow);
            RefreshAllCommand = new(() => Refresh(null));
            Timer = new Timer(Tick, null, Due, Timeout.Infinite);
            // A changed setting applies at once, also when the periodic refresh was off.
            config.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Refresh")
                {
                    Timer.Change(Due, Timeout.Infinite);
                }
            };
        }

        /// <summary>
        /// Milliseconds to the next periodic refresh, read from the setting each time; a period of
        /// 0 or less turns it off.
        /// </summary>
        internal int Due => Period > 0 ? Period * 1000 : Timeout.Infinite;

        private async void Tick(object state)
        {
            try
            {
                await Refresh(state);
            }
            catch (Exception)
            {
            }
            Timer.Change(Due, Timeout.Infinite);
        }

        /// <summary>
        /// Queries every server of the list at once.
        /// </summary>
        public Task Refresh(object state)
        {
            return Task.WhenAll(Servers.ToList().Select(x => x.Refresh()));
        }
    }
}
