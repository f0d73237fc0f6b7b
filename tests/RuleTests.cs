/*
 * In-process tests of the add-on's pure helpers. GameMeterMigration.UpgradeText rewrites config
 * text, Plugin.ParseDeclaration splits a '|'-separated declaration by field position, and
 * Loc.Resolve picks Chinese from a setting or from the game's language. The assembly attribute
 * runs every test in this assembly one at a time, which the other files need because they set
 * Plugin's static fields and use one shared network client.
 */
using System;
using PeakGameMeters;
using RandomTerrainEnhance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RandomTerrainEnhance.Tests
{
    public class GameMeterTextTests
    {
        /// <summary>
        /// Selects only the key Range in the section Fixes.
        /// </summary>
        private static bool Fixes(string section, string key) => section == "Fixes" && key == "Range";

        [Fact]
        public void ConvertsOnlyMatchedKeysAndKeepsLineEndings()
        {
            string text = "[Fixes]\r\nRange = 10\r\n# Range = 10\r\nOther = 10\r\n[General]\r\nRange = 10";
            // Only the matching Range line is scaled, 10 × 1.5 = 15. The commented line, Other and
            // Range under [General] stay as they are, and Marker is prepended using the text's own
            // \r\n endings.
            string result = GameMeterMigration.UpgradeText(text, 1.5f, Fixes);
            Assert.Equal(GameMeterMigration.Marker + "\r\n[Fixes]\r\nRange = 15\r\n# Range = 10\r\nOther = 10\r\n[General]\r\nRange = 10", result);
        }

        [Fact]
        public void MarkedTextIsLeftAlone()
        {
            string text = GameMeterMigration.Marker + "\n[Fixes]\nRange = 10\n";
            // Text that already starts with Marker comes back as the very same string instance,
            // and the scale of 2 is not applied.
            Assert.Same(text, GameMeterMigration.UpgradeText(text, 2f, Fixes));
        }

        [Fact]
        public void InvalidScaleThrows()
        {
            Assert.Throws<InvalidOperationException>(() => GameMeterMigration.UpgradeText("[Fixes]\nRange = 1\n", 0f, Fixes));
        }

        [Fact]
        public void NonNumericOrOverflowingValueAbortsTheWholeText()
        {
            Assert.Throws<FormatException>(() => GameMeterMigration.UpgradeText("[Fixes]\nRange = ten\n", 2f, Fixes));
            // 3e38 × 10 = 3e39 is larger than the float maximum of about 3.4e38, so this overflow
            // rejects the text just like a value that is not a number.
            Assert.Throws<FormatException>(() => GameMeterMigration.UpgradeText("[Fixes]\nRange = 3e38\n", 10f, Fixes));
        }
    }

    public class DeclarationTests
    {
        [Fact]
        public void ShortPayloadHasNoPatch()
        {
            // Four fields, or a null payload, are too few to count as a patch.
            Assert.False(Plugin.ParseDeclaration("1.2|-|1|1.0.21").HasPatch);
            Assert.False(Plugin.ParseDeclaration(null).HasPatch);
        }

        [Fact]
        public void FieldsAreReadByPosition()
        {
            // With five fields, field 0 is TrVer, a "-" in field 1 reads as a null WindVer, field
            // 2 is Bake, and "0" in field 4 means not forced; the missing run token is null.
            var five = Plugin.ParseDeclaration("1.2|-|1|1.0.21|0");
            Assert.True(five.HasPatch);
            Assert.Equal("1.2", five.TrVer);
            Assert.Null(five.WindVer);
            Assert.Equal("1", five.Bake);
            Assert.False(five.Forced);
            Assert.Null(five.RunToken);

            // The full eleven-field form: field 5 is TfaVer, field 8 TfaLighting, field 9
            // SceneGuard and field 10 RunToken.
            var full = Plugin.ParseDeclaration("1.2.0|0.3|0|1.0.21|1|2.0|-|-|warm|1|token");
            Assert.True(full.Forced);
            Assert.Equal("0.3", full.WindVer);
            Assert.Equal("2.0", full.TfaVer);
            Assert.Equal("warm", full.TfaLighting);
            Assert.Equal("1", full.SceneGuard);
            Assert.Equal("token", full.RunToken);
            Assert.True(full.Supports("TR"));
            Assert.False(full.Supports("TC"));
        }
    }

    public class LanguageTests
    {
        [Theory]
        [InlineData("中文", LocalizedText.Language.English, true)]
        [InlineData("English", LocalizedText.Language.SimplifiedChinese, false)]
        [InlineData("Auto", LocalizedText.Language.TraditionalChinese, true)]
        [InlineData("Auto", LocalizedText.Language.English, false)]
        public void ResolveFollowsSettingThenGame(string setting, LocalizedText.Language game, bool zh)
        {
            // An explicit setting wins over the game's language. "Auto" follows the game, giving
            // true for Traditional Chinese and false for English.
            Assert.Equal(zh, Loc.Resolve(setting, game));
        }
    }
}
