/*
 * Tests LanguageConfig's choice between English and Chinese config names, and
 * GameMeterMigration.Upgrade, which rescales selected values and leaves a marker file beside the
 * config. Each test writes a fresh test.cfg in a new game folder, and Range limits the upgrade to
 * the Fixes/Range entry. The upgrade tests check that a failure leaves the file, the marker and
 * SaveOnConfigSet as they were, and that success reaches entries already bound.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using PeakGameMeters;
using UnityEngine;
using Xunit;

namespace RandomTerrainEnhance.Tests
{
    public class ConfigRuleTests
    {
        private static string NewFile(string text)
        {
            // A new game folder per call keeps tests from sharing files; null writes nothing, so
            // the path may not exist.
            string path = Path.Combine(Player.NewGame(), "test.cfg");
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        private static ConfigEntry<int> Bind(string text, SystemLanguage system)
        {
            var config = new ConfigFile(NewFile(text), false);
            // Capture runs under the chosen system language, which is set back to English even
            // when Bind throws.
            Application.systemLanguage = system;
            LanguageConfig.Capture(config);
            try { return LanguageConfig.Bind(config, "General", "通用", "Panel", "面板", 1, "d"); }
            finally { Application.systemLanguage = SystemLanguage.English; }
        }

        [Fact]
        public void BindPrefersSystemNamesThenEnglishThenChinese()
        {
            // With both pairs stored and a Chinese system, the Chinese names win with 3; with only
            // Chinese names stored, the English key being commented out, an English system still
            // binds them with 4; with nothing stored, ChineseTraditional gets the English names
            // and default 1.
            var both = Bind("[General]\nPanel = 2\n[通用]\n面板 = 3\n", SystemLanguage.ChineseSimplified);
            Assert.Equal(("通用", "面板", 3), (both.Definition.Section, both.Definition.Key, both.Value));
            var chineseOnly = Bind("[通用]\n# Panel = 5\n面板 = 4\n", SystemLanguage.English);
            Assert.Equal(("通用", "面板", 4), (chineseOnly.Definition.Section, chineseOnly.Definition.Key, chineseOnly.Value));
            var none = Bind("", SystemLanguage.ChineseTraditional);
            Assert.Equal(("General", "Panel", 1), (none.Definition.Section, none.Definition.Key, none.Value));
        }

        private static bool Range(string section, string key) => section == "Fixes" && key == "Range";

        [Fact]
        public void UpgradeRefusesAForeignRecord()
        {
            string path = NewFile("[Fixes]\nRange = 10\n");
            // A marker file holding other text than the marker makes Upgrade throw IOException
            // without touching the config.
            File.WriteAllText(path + ".game-meters-v1", "something else");
            Assert.Throws<IOException>(() => GameMeterMigration.Upgrade(new ConfigFile(path, false), 2f, Range));
            Assert.Equal("[Fixes]\nRange = 10\n", File.ReadAllText(path));
        }

        [Fact]
        public void UpgradeRecordsAMissingFileWithoutCreatingIt()
        {
            // With no config file, the marker is still written and the config is not created.
            string path = NewFile(null);
            GameMeterMigration.Upgrade(new ConfigFile(path, false), 2f, Range);
            Assert.False(File.Exists(path));
            Assert.Equal(GameMeterMigration.Marker, File.ReadAllText(path + ".game-meters-v1"));
        }

        [Fact]
        public void FailedUpgradeLeavesFileAndSavingAsTheyWere()
        {
            // far is no number, so Upgrade throws FormatException and leaves no marker.
            string path = NewFile("[Fixes]\nRange = far\n");
            var config = new ConfigFile(path, false) { SaveOnConfigSet = true };
            Assert.Throws<FormatException>(() => GameMeterMigration.Upgrade(config, 2f, Range));
            Assert.True(config.SaveOnConfigSet);
            Assert.Equal("[Fixes]\nRange = far\n", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".game-meters-v1"));
        }

        [Fact]
        public void UpgradeReloadsTheConvertedValue()
        {
            string path = NewFile("[Fixes]\nRange = 10\n");
            var config = new ConfigFile(path, false);
            var range = config.Bind("Fixes", "Range", 1f, "d");
            // 10 times 1.5 gives 15, and the entry bound before the upgrade already reads it.
            GameMeterMigration.Upgrade(config, 1.5f, Range);
            Assert.Equal(15f, range.Value);
        }
    }
}
