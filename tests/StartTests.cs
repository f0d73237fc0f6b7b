/*
 * Each test drives the plug-in through Player, which starts the example game with the listed
 * plug-ins and exposes the start-up log as Output, the written config text through Config() and
 * scripted input through Do. Tests that seed files create a fresh game folder with Player.NewGame
 * and write under BepInEx/config before starting a Player, so the plug-in reads them at start.
 * Together they check key naming on a fresh install, the one-time game-metre migration and its
 * failure path, language choice and panel keys.
 */
using System.IO;
using System.Linq;
using PeakGameMeters;
using Xunit;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Jobs 1 to 4: the plug-in as the loader starts it in the example game.</summary>
    public class StartTests
    {
        /// <summary>
        /// Base of the config file name; the .cfg file and its .cfg.game-meters-v1 marker both
        /// derive from it.
        /// </summary>
        private const string Cfg = "com.rteauthor.randomterrainenhance";

        [Fact]
        public void LoadsWithOrWithoutTheAddOnAndBindsEnglishNames()
        {
            // With only "rte" loaded, the log must report the add-on as absent and the plug-in
            // keeping just its panel.
            using (var alone = new Player("Alice", plugins: "rte"))
            {
                Assert.Contains("地形随机器=未安装", alone.Output);
                Assert.Contains("本模组只保留面板", alone.Output);
                string cfg = alone.Config();
                foreach (var key in new[] { "Language", "Alert Threshold", "Panel Key", "Per-Spawner RNG Isolation", "ViewID Alignment Fix",
                    "Client Scene Reload Guard", "Campfire Segment Cleanup Guard", "Quick Toggle: Lightmap Baking", "Built-in Storm Shelter", "Storm Shelter Ray Distance" })
                    Assert.Contains(key, cfg);
                // A fresh file must use the English key names, so the Chinese panel-key name must
                // not appear.
                Assert.DoesNotContain("面板按键", cfg);
            }
            // Adding "tr" replaces the absent mark with the add-on's reported version.
            using var withAddOn = new Player("Bob", plugins: "rte,tr");
            Assert.Contains("地形随机器=1.2.0", withAddOn.Output);
        }

        [Fact]
        public void FileWrittenUnderChineseNamesKeepsThem()
        {
            string game = Player.NewGame();
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", Cfg + ".cfg"), "[通用]\n面板按键 = F9\n\n[修复]\n风暴遮蔽射线距离 = 6\n");
            // A marker holding GameMeterMigration.Marker makes the file count as already migrated,
            // so its Chinese names and the value 6 must stay untouched.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", Cfg + ".cfg.game-meters-v1"), GameMeterMigration.Marker);
            using var alice = new Player("Alice", plugins: "rte", game: game);
            string cfg = alice.Config();
            Assert.Contains("面板按键 = F9", cfg);
            Assert.Contains("风暴遮蔽射线距离 = 6", cfg);
            Assert.DoesNotContain("Panel Key", cfg);
            Assert.DoesNotContain("Storm Shelter Ray Distance", cfg);
            // F9 opens the panel, proving the key was read from the Chinese-named entry.
            alice.Do("key F9");
            Assert.Contains("Room Sync Status", string.Join("\n", alice.Do("gui")));
        }

        [Fact]
        public void LegacyDistanceIsConvertedOnce()
        {
            string game = Player.NewGame(), dir = Path.Combine(game, "BepInEx", "config"), path = Path.Combine(dir, Cfg + ".cfg");
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, "[Fixes]\nStorm Shelter Ray Distance = 10\n");
            // Quit ends the run so the rewritten file can be read.
            new Player("Alice", plugins: "rte", game: game).Quit();
            string first = File.ReadAllText(path);
            Assert.StartsWith(GameMeterMigration.Marker, first);
            // The legacy value 10 is rewritten as 15, a factor of 1.5.
            Assert.Contains("Storm Shelter Ray Distance = 15", first);
            Assert.Single(Directory.GetFiles(dir, "*.bak"));
            Assert.Equal(GameMeterMigration.Marker, File.ReadAllText(path + ".game-meters-v1"));

            // The second start finds the marker, so the file stays byte-identical and no second
            // backup appears.
            new Player("Alice", plugins: "rte", game: game).Quit();
            Assert.Equal(first, File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(dir, "*.bak"));
        }

        [Fact]
        public void NonNumericLegacyDistanceDisablesThePlugin()
        {
            string game = Player.NewGame(), dir = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            // "ten" cannot be parsed as a number.
            File.WriteAllText(Path.Combine(dir, Cfg + ".cfg"), "[Fixes]\nStorm Shelter Ray Distance = ten\n");
            using var alice = new Player("Alice", plugins: "rte", game: game);
            Assert.Contains("Game-metre config migration failed; plugin disabled", alice.Output);
            alice.Do("key F8");
            Assert.DoesNotContain(alice.Do("gui"), line => line.Contains("Room Sync Status"));
            // No marker is written on failure, so the next start will try the migration again.
            Assert.False(File.Exists(Path.Combine(dir, Cfg + ".cfg.game-meters-v1")));
        }

        [Fact]
        public void DisplayLanguageFollowsSettingAndGame()
        {
            using var alice = new Player("Alice", plugins: "rte");
            alice.Do("key F8");
            Assert.Contains("Room Sync Status", string.Join("\n", alice.Do("gui")));
            alice.Do($"config {Cfg} \"General 通用\" Language 中文");
            Assert.Contains("房间同步状态", string.Join("\n", alice.Do("gui")));
            alice.Do($"config {Cfg} \"General 通用\" Language English");
            // An explicit English setting wins over the game's Chinese language.
            alice.Do("language SimplifiedChinese");
            Assert.Contains("Room Sync Status", string.Join("\n", alice.Do("gui")));
            // Auto follows the game's language, so the text switches back to Chinese.
            alice.Do($"config {Cfg} \"General 通用\" Language Auto");
            Assert.Contains("房间同步状态", string.Join("\n", alice.Do("gui")));
        }

        [Fact]
        public void PanelKeyTogglesWindowsAndPauseHidesThem()
        {
            using var alice = new Player("Alice", plugins: "rte");
            alice.Do("key F8");
            Assert.Contains("Room Sync Status", string.Join("\n", alice.Do("gui")));
            // Holding F8 for 1.5 seconds switches to the detail window, which reports no sync data
            // before any sync.
            alice.Do("hold F8 1.5");
            string detail = string.Join("\n", alice.Do("gui"));
            Assert.Contains("Sync Details", detail);
            Assert.Contains("No sync data yet", detail);
            alice.Do("key F8");
            Assert.Contains("Room Sync Status", string.Join("\n", alice.Do("gui")));
            alice.Do("pause on");
            // Window lines contain "=="; none may be drawn while the game is paused.
            Assert.DoesNotContain(alice.Do("gui"), line => line.Contains("=="));
            alice.Do("pause off");
            alice.Do("key F8");
            Assert.DoesNotContain(alice.Do("gui"), line => line.Contains("=="));
        }
    }
}
