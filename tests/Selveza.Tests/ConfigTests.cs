/*
 * Checks the Bind config-line parser and the registry-backed config view models under
 * Software\Selveza, plus the spray clean command. Each registry or service test calls
 * TestSetup.Init first, then writes or deletes registry values before it builds a view model,
 * because a fresh view model reads its values back from the registry. The asserts then compare
 * what the model shows with what ends up stored in the registry.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Selveza.Model;
using Selveza.Service;
using Xunit;

namespace Selveza.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void Bind_ParsesConfigLineAndMatchesDefaults()
        {
            // The key and the command come from the two quoted parts, and ToString rebuilds
            // exactly the original line.
            var bind = new Bind("bind \"MOUSE1\" \"+attack; say hi\"");
            Assert.Equal("MOUSE1", bind.Key);
            Assert.Equal("+attack; say hi", bind.Cmd);
            Assert.Equal("bind \"MOUSE1\" \"+attack; say hi\"", bind.ToString());
            // A default with a blank command matches any command of the same key, ignoring case.
            Assert.True(bind.Equals(new Bind { Key = "mouse1" }));
            Assert.False(bind.Equals(new Bind { Key = "mouse1", Cmd = "+jump" }));
            // A line that is not a bind line is rejected by TryParse.
            Assert.False(Bind.TryParse("unbind \"w\"", out _));
        }

        [Fact]
        public void CoreConfig_StoredValuesOutsideTheChoicesFallBack()
        {
            TestSetup.Init();
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Selveza"))
            {
                // The stored 5 and 500 are not among the allowed choices, so the view model shows
                // 3600 and 100 instead. For updaterinterval, the assert below also shows that 3600
                // is written back to the registry.
                key.SetValue("updaterinterval", 5);
                key.SetValue("concurrency", 500);
            }
            var config = new ViewModel.Core.ConfigViewModel();
            Assert.Equal(3600, config.UpdaterInterval.Value);
            Assert.Equal(100, config.Concurrency);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Selveza"))
            {
                Assert.Equal(3600, Convert.ToInt32(key.GetValue("updaterinterval")));
            }
        }

        [Fact]
        public void GameConfig_ChoiceEqualToTheTypeDefaultIsStored()
        {
            TestSetup.Init();
            // Not disposed: under Mono that can break the key the Ioc Csgo config holds on this path.
            Registry.CurrentUser.CreateSubKey(@"Software\Selveza\730").DeleteValue("high", false);
            // The second instance reads High from the registry, so it only gets false if the first
            // assignment stored false, even though false equals default(bool).
            new ViewModel.Csgo.ConfigViewModel { High = false };
            Assert.False(new ViewModel.Csgo.ConfigViewModel().High);
        }

        [Fact]
        public async Task CoreConfig_SprayCleanRemovesOldSpraysAndOrphans()
        {
            TestSetup.Init();
            var config = Ioc.Default.GetService<ViewModel.Core.ConfigViewModel>();
            // BasePath is static and is set before the files are made, so the clean command works
            // in this temp folder. The folder is wiped first so that files from earlier runs do
            // not change the result.
            var path = SprayService.BasePath = Path.Combine(Path.GetTempPath(), "SelvezaTests", "Clean");
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            foreach (var name in new[] { "old.vtf", "old.vmt", "new.vtf", "new.vmt", "orphan.vmt" })
            {
                File.WriteAllText(Path.Combine(path, name), "x");
            }
            // Only old.vtf is backdated 8 days. The expected result is that old.vtf goes as too
            // old, old.vmt goes with it, orphan.vmt goes because it has no .vtf, and only the new
            // pair is left.
            File.SetLastWriteTimeUtc(Path.Combine(path, "old.vtf"), DateTime.UtcNow.AddDays(-8));
            await config.SprayCleanCommand.ExecuteAsync(null);
            // The names are sorted because Directory.GetFiles gives no order.
            Assert.Equal(new[] { "new.vmt", "new.vtf" }, Array.ConvertAll(Directory.GetFiles(path), Path.GetFileName).OrderBy(x => x));
            Assert.True(config.SprayEnabled);
        }
    }
}
