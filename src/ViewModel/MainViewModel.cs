/*
 * Main window view model that shows one page at a time through SubContent. Ready picks a starting
 * page once, preferring a running game over an installed one and Csgo over Insurgency.
 * SwitchCommand then swaps pages and re-checks the install state of the game the page belongs to.
 * Static helpers show toast notifications on the "Growl" token and swallow any exception thrown
 * while showing them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HandyControl.Controls;
using HandyControl.Data;
using Selveza.Model.Core;
using Selveza.Service;
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;

namespace Selveza.ViewModel

{
    public class MainViewModel : ObservableObject
    {

        private bool _Enabled;
        public bool Enabled
        {
            get => _Enabled;
            set => SetProperty(ref _Enabled, value);
        }
        private object _SubContent;
        public object SubContent
        {
            get => _SubContent;
            set => SetProperty(ref _SubContent, value);
        }

        /// <summary>
        /// Being static, the cached page instances are shared by every MainViewModel and live for
        /// the rest of the process.
        /// </summary>
        private static ConcurrentDictionary<string, object> Pages = new ConcurrentDictionary<string, object>();
        private string Current;

        /// <summary>
        /// Returns at once if a page is already shown, so only the first call sets a page. As async
        /// void it cannot be awaited by callers.
        /// </summary>
        public async void Ready()
        {
            if (string.IsNullOrWhiteSpace(Current) == false)
            {
                return;
            }
            // Checks run in order: running Csgo, running Insurgency, installed Csgo, installed
            // Insurgency. If none applies, no page is shown.
            if (CsgoService.Running)
            {
                await SwitchCommand.ExecuteAsync(@"Csgo.Servers");
            }
            else if (InsurgencyService.Running)
            {
                await SwitchCommand.ExecuteAsync(@"Insurgency.Servers");
            }
            else if (CsgoService.Installed)
            {
                await SwitchCommand.ExecuteAsync(@"Csgo.Servers");
            }
            else if (InsurgencyService.Installed)
            {
                await SwitchCommand.ExecuteAsync(@"Insurgency.Servers");
            }
        }

        public AsyncRelayCommand<string> SwitchCommand
        {
            // CanSwitch disables switching to the page that is already shown.
            get => new AsyncRelayCommand<string>(Switch, CanSwitch);
        }
        private bool CanSwitch(string name)
        {
            return Current != name;
        }
        /// <summary>
        /// Pages are cached by name and created through reflection from Selveza.View.{name}, so
        /// each view is built once and reused.
        /// </summary>
        private async Task Switch(string name)
        {
            Current = name;
            // For example, "Csgo.Servers" creates Selveza.View.Csgo.Servers through its
            // parameterless constructor.
            SubContent = Pages.GetOrAdd(name, x => Activator.CreateInstance(Type.GetType($"Selveza.View.{name}")));


            // The prefix match ignores case, so every switch into a "Csgo." or "Insurgency." page
            // re-runs that game's install check.
            if (name.StartsWith(@"csgo", StringComparison.OrdinalIgnoreCase))
            {
                CsgoService.CheckInstalled(true);
            }
            else if (name.StartsWith(@"insurgency", StringComparison.OrdinalIgnoreCase))
            {
                InsurgencyService.CheckInstalled(true);
            }
        }



        /// <summary>
        /// Each toast helper below ignores any exception, so a failed notification never interrupts
        /// its caller.
        /// </summary>
        public static void Success(string text)
        {
            try
            {
                HandyControl.Controls.Growl.Success(text, "Growl");
            }
            catch (Exception)
            {
            }
        }
        public static void Info(string text)
        {
            try
            {
                HandyControl.Controls.Growl.Info(text, "Growl");
            }
            catch (Exception)
            {
            }
        }
        public static void Warning(string text)
        {
            try
            {
                HandyControl.Controls.Growl.Warning(text, "Growl");
            }
            catch (Exception)
            {
            }
        }
        public static void Error(string text)
        {
            try
            {
                // Unlike the other helpers, Error passes a GrowlInfo with IsCustom set instead of
                // calling the text-and-token overload.
                HandyControl.Controls.Growl.Error(new GrowlInfo { Token = "Growl", Message = text, IsCustom = true });
            }
            catch (Exception)
            {
            }
        }

        public static void Fatal(string text)
        {
            try
            {
                HandyControl.Controls.Growl.Fatal(text, "Growl");
            }
            catch (Exception)
            {
            }
        }




    }
}
