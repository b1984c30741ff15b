/*
 * Waits for the local Steam user to get into a server while showing the elapsed time. Start stores
 * the server, starts a one-second timer that updates Time, and subscribes to the server's client
 * list. If a slot is free or the user is already listed, it connects right away. It then blocks on
 * a semaphore released by CloseCommand or by the user appearing in the list, and a new connect
 * attempt follows each client removal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model;
using Selveza.Model.Csgo;
using Selveza.Service;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selveza.ViewModel
{
    public class ServerJoinDialogViewModel : ObservableObject
    {
        private string _Title;
        public string Title
        {
            get => _Title;
            set => SetProperty(ref _Title, value);
        }
        private string _Time;
        public string Time
        {
            get => _Time;
            set => SetProperty(ref _Time, value);
        }

        private System.Threading.Timer Timer;
        private SemaphoreSlim Semaphore;
        private DateTimeOffset StartTime;
        public AsyncRelayCommand<bool> CloseCommand
        {
            get => new AsyncRelayCommand<bool>(e => Close(e));
        }
        /// <summary>
        /// Releasing the semaphore ends Start's wait, after which Start unsubscribes and disposes
        /// the timer.
        /// </summary>
        private async Task Close(bool success)
        {
            Success = success;
            Semaphore.Release();
        }

        public bool Success { get; private set; }

        public Selveza.Model.BaseServer Server { get; private set; }

        public async Task Start(Selveza.Model.BaseServer server)
        {
            Success = false;
            Server = server;

            StartTime = DateTimeOffset.Now;
            // A due time of 0 and a period of 1000 ms make the timer fire immediately and then
            // every second on a thread-pool thread.
            Timer = new System.Threading.Timer(OnTimer, 0, 0, 1000);
            Semaphore = new SemaphoreSlim(0);
            Server.Clients.CollectionChanged += Clients_CollectionChanged;

            // For example, with 31 of 32 players it connects now; with 32 of 32 it waits for a
            // removal unless the user is already listed.
            if (server.Players < server.MaxPlayers || server.Clients.Any(x => x.Steam64 == SteamService.SteamID64))
            {
                Server_OnClientAfk();
            }

            await Semaphore.WaitAsync();

            Server.Clients.CollectionChanged -= Clients_CollectionChanged;
            Timer.Dispose();
        }




        /// <summary>
        /// Csgo servers also raise OnClientAfk, which triggers a connect attempt. The handler stays
        /// attached only while the wait lasts.
        /// </summary>
        public async Task Start(Selveza.Model.Csgo.Server server)
        {
            server.OnClientAfk += Server_OnClientAfk;
            await Start(server as BaseServer);
            server.OnClientAfk -= Server_OnClientAfk;
        }
        private void Server_OnClientAfk()
        {
            Server.ConnectOnly(true, true, false);
        }
        private void OnTimer(object state)
        {
            // Formats as hours, minutes and seconds, so after 75 seconds Time reads 00:01:15.
            Time = DateTimeOffset.Now.Subtract(StartTime).ToString(@"hh\:mm\:ss");
        }
        private void Clients_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Server.Clients.Any(x => x.Steam64 == SteamService.SteamID64))
            {
                // Success is set before the release, so it is already true when Start's caller
                // reads it.
                Success = true;
                Semaphore.Release();
            }
            // A removal frees a slot, so another connect attempt is made.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                Server_OnClientAfk();
            }
        }
    }
}
