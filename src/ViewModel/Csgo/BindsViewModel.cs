/*
 * Edits key bindings in the config.cfg files under paths for app 730: Items holds the editable
 * binds, while Binds and ComboBox hold a preset list downloaded as JSON. Load clears Items, fills
 * it on a pool thread from the first config.cfg found (skipping lines that match
 * config_default.cfg), and then fetches the presets. Changes to UI-facing collections from pool
 * threads go through the application dispatcher. Auto copies presets that have an Auto key into
 * Items. Save merges Items over the defaults, writes the bind lines into all three config.cfg
 * locations, and adds the +cjump aliases to autoexec.cfg when a bind uses that command.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model;
using Selveza.Service;
using Newtonsoft.Json;


namespace Selveza.ViewModel.Csgo
{
    public class BindsViewModel : ObservableObject
    {
        public OptimizedObservableCollection<Control> ComboBox { get; private set; } = new OptimizedObservableCollection<Control>();
        /// <summary>
        /// Binds shown for editing; the files change only when Save writes these, minus blank-key
        /// rows, over the defaults.
        /// </summary>
        public OptimizedObservableCollection<Bind> Items { get; private set; } = new OptimizedObservableCollection<Bind>();
        private bool _Loading;

        public BindsViewModel()
        {
            // Load is started but not awaited, so the constructor returns while the install check
            // and the file and network reads are still running.
            Load();
        }

        /// <summary>
        /// True from just after the install check until both LoadLocal and LoadRemote have
        /// finished.
        /// </summary>
        public bool Loading
        {
            get => _Loading;
            set => SetProperty(ref _Loading, value);
        }

        #region 增加

        public AsyncRelayCommand AddCommand => new AsyncRelayCommand(Add);

        private async Task Add()
        {
            // A blank Bind goes to the top; if its Key is still blank at save time, Save drops it.
            Items.Insert(0, new Bind());
        }

        #endregion

        #region 删除

        public AsyncRelayCommand<Bind> DeleteCommand => new AsyncRelayCommand<Bind>(async (Bind b) => await Delete(b));

        private async Task Delete(Bind bind)
        {
            // A null argument or a bind no longer in Items is ignored.
            if (bind == null || Items.IndexOf(bind) == -1)
            {
                return;
            }

            Items.Remove(bind);
        }

        #endregion

        #region 重置

        public AsyncRelayCommand ResetCommand => new AsyncRelayCommand(Reset);

        /// <summary>
        /// Presets from the last successful LoadRemote; empty until one succeeds, so Auto adds
        /// nothing before then.
        /// </summary>
        private List<Bind> Binds = new List<Bind>();

        private async Task Reset()
        {
            // Only the in-memory list is cleared; a following Save writes back just the
            // config_default.cfg binds.
            Items.Clear();
        }

        #endregion
        public AsyncRelayCommand AutoCommand => new AsyncRelayCommand(Auto);

        private async Task Auto()
        {
            // The filters are lazy and the Items lookup runs per preset, so a preset added earlier
            // in this loop blocks a later one with the same Auto key; two presets with Auto "f"
            // and "F" add only the first, and none is added if an item already has Key "f".
            foreach (var it in Binds.Where(x => !string.IsNullOrWhiteSpace(x.Auto)).Where(x => Items.FirstOrDefault(y => x.Auto.Equals(y.Key, StringComparison.OrdinalIgnoreCase)) == null))
            {
                Items.Add(new Bind

                {
                    Key = it.Auto,
                    Cmd = it.Cmd,
                });
            }
        }
        #region 读取

        public AsyncRelayCommand ReloadCommand => new AsyncRelayCommand(async () =>
        {
            await Load();
        });

        private async Task Load()
        {
            if (!await CsgoService.CheckInstalled())
            {
                return;
            }
            Loading = true;
            // Cleared before the reads so a reload does not append to the previous rows.
            Items.Clear();
            await LoadLocal();
            await LoadRemote();
            Loading = false;
        }

        public Task LoadLocal()
        {
            return Task.Run(async () =>
           {
               // Without the game path or the Steam user id the candidate paths cannot be built,
               // so Items stays empty.
               if (string.IsNullOrWhiteSpace(CsgoService.GamePath) || string.IsNullOrWhiteSpace(SteamService.SteamID3))
               {
                   return;
               }
               var defaults = new List<Bind>();
               var defaultPath = Path.Combine(CsgoService.GamePath, "cfg/config_default.cfg");
               if (File.Exists(defaultPath))
               {
                   // Lines from config.cfg that equal one of these default binds, by Bind's own
                   // equality, are left out of Items, so only changed or extra binds are listed.
                   defaults = new List<Bind>(File.ReadAllLines(defaultPath).Where(x => Bind.TryParse(x, out Match _)).Select(x => new Bind(x)));
               }
               // Candidate files in priority order: the game's cfg folder, then the user's local
               // and remote userdata copies.
               var filePaths = new[] {
                    Path.Combine(CsgoService.GamePath, "cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "730/local/cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "730/remote/cfg/config.cfg"),
                };
               foreach (var filePath in filePaths)
               {
                   if (File.Exists(filePath))
                   {
                       try
                       {
                           var lines = new List<Bind>(File.ReadAllLines(filePath).Where(x => Bind.TryParse(x, out Match _)).Select(x => new Bind(x)));
                           // The collection is changed on the dispatcher thread rather than this
                           // pool thread, as one Reset notification.
                           await Application.Current.Dispatcher.InvokeAsync(() => Items.AddRange(lines.Where(x => !defaults.Contains(x)), NotifyCollectionChangedAction.Reset));
                       }
                       catch (Exception e)
                       {
                           MainViewModel.Warning($"配置文件 {filePath} 读取失败, {e.Message}");
                       }
                       // Only the first existing file is read; this break runs even when that read
                       // failed, so later paths are not tried.
                       break;
                   }
               }
           });
        }

        public Task LoadRemote()
        {
            return Task.Run(async () =>
           {
               try
               {
                   // ResponseHeadersRead lets the body be streamed into the JSON reader instead of
                   // being buffered first.
                   using (var response = await AppService.Client.GetAsync(CsgoService.Config.Binds, HttpCompletionOption.ResponseHeadersRead))
                   {
                       // A non-success status throws into the catch below before Binds is
                       // assigned, leaving Binds and ComboBox as they were.
                       response.EnsureSuccessStatusCode();
                       var stream = await response.Content.ReadAsStreamAsync();
                       using (var sr = new StreamReader(stream))
                       {
                           using (var reader = new JsonTextReader(sr))
                           {
                               // The body is read on this worker thread; only the combo box is
                               // filled on the dispatcher thread.
                               Binds = new JsonSerializer().Deserialize<List<Bind>>(reader);
                               await Application.Current.Dispatcher.InvokeAsync(() =>
                               {
                                   ComboBox.Clear();
                                   ComboBox.AddRange(Binds.Select(x =>
                                   {
                                       if (x.Separator)
                                       {
                                           return new Separator();
                                       }
                                       var item = new ComboBoxItem();
                                       item.Content = x.Name;
                                       item.Tag = x.Cmd;
                                       return (Control)item;
                                   }), NotifyCollectionChangedAction.Reset);
                               });
                           }
                       }
                   }
                   MainViewModel.Success("按键设置获取成功");
               }
               catch (Exception e)
               {
                   // Any failure in the request, the JSON or the dispatcher call is reported once,
                   // with no retry.
                   MainViewModel.Error($"按键设置获取失败, {e.Message}");
               }
           });
        }
        #endregion

        #region 保存

        public AsyncRelayCommand SaveCommand => new AsyncRelayCommand(Save);

        public async Task Save()
        {
            if (!await CsgoService.CheckInstalled(true))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(CsgoService.GamePath) || string.IsNullOrWhiteSpace(SteamService.SteamID3))
            {
                return;
            }
            try
            {
                // Defaults are read again on each save, so edits to config_default.cfg since
                // loading are honoured.
                var defaults = new List<Bind>();
                var defaultPath = Path.Combine(CsgoService.GamePath, "cfg/config_default.cfg");
                if (File.Exists(defaultPath))
                {
                    defaults = new List<Bind>(File.ReadAllLines(defaultPath).Where(x => Bind.TryParse(x, out Match _)).Select(x => new Bind(x)));
                }
                // Unlike LoadLocal, every path is written, creating missing files, so all three
                // copies get the same binds.
                var filePaths = new[] {
                    Path.Combine(CsgoService.GamePath, "cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "730/local/cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "730/remote/cfg/config.cfg"),
                };
                var jump = false;
                foreach (var filePath in filePaths)
                {
                    var lines = new List<Bind>(defaults);
                    // Blank-key rows are removed from Items itself, so they also vanish from the
                    // view; after the first pass none are left.
                    Items.RemoveRange(Items.Where(x => string.IsNullOrWhiteSpace(x.Key)), NotifyCollectionChangedAction.Reset);
                    // A default whose key an item also uses, ignoring case, is dropped so the item
                    // replaces it; default "SPACE" +jump and item "space" +cjump leave only the
                    // item.
                    lines.RemoveAll(x => Items.FirstOrDefault(y => x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase)) != null);
                    lines.AddRange(Items);
                    // Every file gets the same list, so the value from the last pass decides
                    // whether the aliases are written.
                    jump = lines.FirstOrDefault(x => x.Cmd.Equals("+cjump", StringComparison.OrdinalIgnoreCase)) != null;
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                    var contents = new List<string>();
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            contents.AddRange(File.ReadAllLines(filePath));
                        }
                        // Non-bind lines of the existing file keep their order and come first; all
                        // bind lines are replaced by the merged list, defaults first, then Items
                        // in list order.
                        File.WriteAllLines(filePath, contents.Where(x => !Bind.TryParse(x, out Match _)).Concat(lines.Select(x => x.ToString())));
                    }
                    catch (Exception e)
                    {
                        // A failed file is reported and the loop continues with the next path.
                        MainViewModel.Warning($"配置文件 {filePath} 写入失败, {e.Message}");
                    }
                }
                if (jump)
                {
                    // The +cjump command used by a bind is defined by the two aliases SaveJump
                    // adds to autoexec.cfg.
                    SaveJump(Path.Combine(CsgoService.GamePath, "cfg/autoexec.cfg"));
                }
                MainViewModel.Info("配置保存成功");
            }
            catch (Exception e)
            {
                MainViewModel.Error($"配置保存失败, {e.Message}");
            }
        }

        private void SaveJump(string filePath)
        {
            try
            {
                var contents = new List<string>();
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                if (File.Exists(filePath))
                {
                    contents.AddRange(File.ReadAllLines(filePath));
                }
                // Existing lines are kept and each alias is appended only if an identical line,
                // ignoring case, is missing, so repeated saves add no duplicates.
                if (contents.FirstOrDefault(x => x.Equals("alias \"+cjump\" \"+jump; +duck\"", StringComparison.OrdinalIgnoreCase)) == null)
                {
                    contents.Add("alias \"+cjump\" \"+jump; +duck\"");
                }
                if (contents.FirstOrDefault(x => x.Equals("alias \"-cjump\" \"-jump; -duck\"", StringComparison.OrdinalIgnoreCase)) == null)
                {
                    contents.Add("alias \"-cjump\" \"-jump; -duck\"");
                }
                File.WriteAllLines(filePath, contents);
            }
            catch (Exception e)
            {
                // A failure here is only a warning; Save still reports success afterwards.
                MainViewModel.Warning($"配置文件 {filePath} 写入失败, {e.Message}");
            }
        }
        #endregion
    }
}
