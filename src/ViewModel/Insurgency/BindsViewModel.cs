/*
 * Loads the game's key bindings from its config files and a remote preset list, lets the user edit
 * them, and writes them back. Items is the editable list the view binds to. Binds holds the remote
 * presets, which feed ComboBox and Auto. Load runs at construction and on Reload: after the
 * install check it clears Items, then runs LoadLocal and LoadRemote in sequence. LoadLocal shows
 * only the bindings that differ from config_default.cfg. Save merges those defaults with Items and
 * rewrites the bind lines of three config paths, keeping every other line as it was.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Model;
using Selveza.Service;
using Newtonsoft.Json;
using HandyControl.Controls;
using HandyControl.Data;

namespace Selveza.ViewModel.Insurgency
{
    public class BindsViewModel : ObservableObject
    {
        /**
         * Properties
         */

        private bool _Loading;

        /// <summary>
        /// Built from the remote presets: a Separator for separator entries, otherwise a
        /// ComboBoxItem showing Name and carrying Cmd in Tag.
        /// </summary>
        public OptimizedObservableCollection<Control> ComboBox { get; private set; } = new();
        /// <summary>
        /// Editable bindings; Add puts new ones at the top and Save writes all of them after the
        /// defaults.
        /// </summary>
        public OptimizedObservableCollection<Bind> Items { get; private set; } = new();

        /// <summary>
        /// Remote presets; stays empty until LoadRemote succeeds, so Auto adds nothing before then.
        /// </summary>
        private List<Bind> Binds = new();

        public BindsViewModel()
        {
            // Not awaited, so the constructor returns while loading continues in the background.
            Load();
        }

        /**
         * Commands
         */

        public AsyncRelayCommand AddCommand => new(Add);

        private async Task Add()
        {
            // The new bind starts with a blank Key; Save drops blank-key binds, so it is written
            // only once a key is set.
            Items.Insert(0, new Bind());
        }

        public AsyncRelayCommand<Bind> DeleteCommand => new(async b => await Delete(b));

        private async Task Delete(Bind bind)
        {
            // A null argument or a bind not in the list is ignored.
            if (bind == null || Items.IndexOf(bind) == -1) return;

            Items.Remove(bind);
        }

        public bool Loading
        {
            get => _Loading;
            set => SetProperty(ref _Loading, value);
        }

        public AsyncRelayCommand ReloadCommand => new(Load);

        private async Task Load()
        {
            //验证安装
            if (!await InsurgencyService.CheckInstalled(false)) return;

            // Set only after the install check passes, so a failed check never shows the loading
            // state.
            Loading = true;
            // Cleared first so a reload replaces the list rather than appending duplicates.
            Items.Clear();

            // The local load finishes before the remote fetch starts.
            await LoadLocal();
            await LoadRemote();

            Loading = false;
        }

        private Task LoadLocal()
        {
            return Task.Run(async () =>
            {
                // Both the game path and the Steam ID are needed to build the paths below; without
                // either, nothing is loaded.
                if (string.IsNullOrWhiteSpace(InsurgencyService.GamePath) || string.IsNullOrWhiteSpace(SteamService.SteamID3)) return;

                //初始化
                var defaults = new List<Bind>();

                //加载配置文件
                var file = Path.Combine(InsurgencyService.GamePath, "cfg/config_default.cfg");
                // Only lines that Bind.TryParse accepts become defaults; each such line is parsed
                // twice, once to test and once to construct.
                if (File.Exists(file))
                    defaults = new List<Bind>(File.ReadAllLines(file).Where(x => Bind.TryParse(x, out _))
                        .Select(x => new Bind(x)));

                //加载配置文件
                foreach (var filePath in new[]
                {
                    Path.Combine(InsurgencyService.GamePath, "cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "222880/local/cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "222880/remote/cfg/config.cfg")
                })
                {
                    // Only the first existing file in the list above is read. The break sits after
                    // the try/catch, so a read failure also ends the search instead of falling
                    // through to the next path.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            var lines = new List<Bind>(File.ReadAllLines(filePath).Where(x => Bind.TryParse(x, out _))
                                .Select(x => new Bind(x)));
                            // Runs on the UI thread because Items is bound to the view. Binds
                            // equal to a default are skipped, so only changes from the defaults
                            // appear, raised as a single Reset notification.
                            await Application.Current.Dispatcher.InvokeAsync(() => Items.AddRange(lines.Where(x => !defaults.Contains(x)), NotifyCollectionChangedAction.Reset));
                        }
                        catch (Exception e)
                        {
                            MainViewModel.Warning($"配置文件 {filePath} 读取失败, {e.Message}");
                        }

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
                    //获取数据
                    using (var response = await AppService.Client.GetAsync(InsurgencyService.Config.Binds, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws into the catch below, leaving Binds and
                        // ComboBox as they were.
                        response.EnsureSuccessStatusCode();

                        var stream = await response.Content.ReadAsStreamAsync();
                        using (var sr = new StreamReader(stream))
                        using (var reader = new JsonTextReader(sr))
                        {
                            // The response stream is read on this worker thread, inside the
                            // using block; only the combo box is filled on the UI thread.
                            Binds = new JsonSerializer().Deserialize<List<Bind>>(reader);
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                ComboBox.Clear();
                                ComboBox.AddRange(Binds.Select<Bind, Control>(x =>
                                {
                                    // Separator entries become a divider in the combo box instead
                                    // of a selectable command.
                                    if (x.Separator) return new Separator();
                                    return new ComboBoxItem
                                    {
                                        Content = x.Name,
                                        Tag = x.Cmd
                                    };
                                }), NotifyCollectionChangedAction.Reset);
                            });
                        }
                    }

                    // Reached only after the combo box has been filled on the UI thread.
                    MainViewModel.Success("按键设置获取成功");
                }
                catch (Exception e)
                {
                    MainViewModel.Error($"按键设置获取失败, {e.Message}");
                }
            });
        }

        public AsyncRelayCommand AutoCommand => new(Auto);

        private async Task Auto()
        {
            // Picks presets with a non-blank Auto key that no item already uses, compared
            // case-insensitively. The query is lazy and re-checks Items for each preset. If two
            // presets share Auto "F", the first is added and the second then finds "F" in Items
            // and is skipped.
            var presets = Binds.Where(x => !string.IsNullOrWhiteSpace(x.Auto))
                .Where(x => Items.FirstOrDefault(y => x.Auto.Equals(y.Key, StringComparison.OrdinalIgnoreCase)) == null);

            //自动绑定按键
            foreach (var preset in presets) Items.Add(new Bind { Key = preset.Auto, Cmd = preset.Cmd });
        }

        public AsyncRelayCommand ResetCommand => new(Reset);

        private async Task Reset()
        {
            // Clears only the in-memory list. A later Save writes just the defaults.
            Items.Clear();
        }

        public AsyncRelayCommand SaveCommand => new(Save);

        public async Task Save()
        {
            //验证安装
            if (!await InsurgencyService.CheckInstalled(true)) return;

            // The same guard as LoadLocal, because the target paths need both values.
            if (string.IsNullOrWhiteSpace(InsurgencyService.GamePath) || string.IsNullOrWhiteSpace(SteamService.SteamID3)) return;

            try
            {
                //初始化
                var defaults = new List<Bind>();

                //加载配置文件
                var file = Path.Combine(InsurgencyService.GamePath, "cfg/config_default.cfg");
                if (File.Exists(file))
                    defaults = new List<Bind>(File.ReadAllLines(file).Where(x => Bind.TryParse(x, out _))
                        .Select(x => new Bind(x)));

                //加载配置文件
                foreach (var path in new[]
                {
                    Path.Combine(InsurgencyService.GamePath, "cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "222880/local/cfg/config.cfg"),
                    Path.Combine(SteamService.SteamPath, "userdata", SteamService.SteamID3, "222880/remote/cfg/config.cfg")
                })
                {
                    //备份绑定
                    var list = new List<Bind>(defaults);

                    //生成绑定
                    Items.RemoveRange(Items.Where(x => string.IsNullOrWhiteSpace(x.Key)).ToList(), NotifyCollectionChangedAction.Reset);
                    // Drops any default whose key an item rebinds, case-insensitively. With a
                    // default on "w" and an item on "W", only the item's line is written.
                    list.RemoveAll(x => Items.FirstOrDefault(y => x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase)) != null);
                    list.AddRange(Items);

                    //创建文件夹
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    //写配置文件
                    var lines = new List<string>();

                    try
                    {
                        // Existing content is read so that lines which are not binds survive the
                        // rewrite.
                        if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
                        // Writes the non-bind lines first, then the remaining defaults, then
                        // Items; every old bind line is replaced.
                        File.WriteAllLines(path, lines.Where(x => !Bind.TryParse(x, out _))
                            .Concat(list.Select(x => x.ToString())));
                    }
                    catch (Exception e)
                    {
                        // A failure on one path only warns and moves on to the next; the success
                        // message below still appears.
                        MainViewModel.Warning($"配置文件 {path} 写入失败, {e.Message}");
                    }
                }

                MainViewModel.Info("配置保存成功");
            }
            catch (Exception e)
            {
                MainViewModel.Error($"配置保存失败, {e.Message}");
            }
        }
    }
}
