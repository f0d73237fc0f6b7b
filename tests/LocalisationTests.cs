/*
 * End-to-end tests start Player processes to read the settings screen through "trui" in English
 * and Chinese, covering a user override file, the legacy add-on's hand-over, and a template that
 * renames biomes in the run summary. LocalisationRuleTests calls TrLocalization and Names in
 * process. It loads terms or a template file into their private static tables, runs lookups, and
 * restores the tables, flags, game root and log in finally blocks so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;
using Xunit;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Jobs 16 and 19: the add-on's settings screen in Chinese, the legacy add-on's hand-over, the name template.</summary>
    public class LocalisationTests
    {
        private const string Cfg = "com.rteauthor.randomterrainenhance";
        /// <summary>
        /// The Language entry sits in a section whose name is itself bilingual, so the whole
        /// section name is quoted.
        /// </summary>
        private const string Lang = "config " + Cfg + " \"General 通用\" Language ";

        /// <summary>
        /// Checks only the CJK Unified Ideographs block, U+4E00 to U+9FFF; full-width punctuation
        /// falls outside it.
        /// </summary>
        private static bool HasCjk(string line) => line.Any(c => c >= 0x4E00 && c <= 0x9FFF);

        /// <summary>A Chinese screen shows no English word, apart from the example's "tab" and "[x]" marks.</summary>
        private static void AllChinese(List<string> screen) =>
            Assert.DoesNotContain(screen, line => Regex.IsMatch(line.Replace("tab ", "").Replace("[x]", ""), "[A-Za-z]"));

        private static string ConfigDir(string game) => Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;

        [Fact]
        public void ScreenShowsTermsAndOverridesAndSwitchesBack()
        {
            string game = Player.NewGame();
            // An override file in the config directory: the comment line is skipped, and Seed gets
            // a custom Chinese term that must replace the built-in one.
            File.WriteAllText(Path.Combine(ConfigDir(game), "com.obvevia.randomterrainenhance.translations.txt"), "# mine\nSeed = 种子编号\n");
            using var alice = new Player("Alice", game: game);
            var english = alice.Do("trui");
            Assert.Contains("  Seed", english);
            Assert.DoesNotContain(english, HasCjk);

            alice.Do(Lang + "中文");
            var chinese = alice.Do("trui");
            Assert.Contains("  地形随机器", chinese);
            Assert.Contains("  种子编号", chinese);
            Assert.Contains("    生态: 海滩  (海滩, 雨林, 森蕈, 雪山, 方山)", chinese);
            AllChinese(chinese);

            // The command's 2 is the second section, stored at index 1 of sectionSettings. Mesa is
            // fifth in the biome list, so it is saved as type 4, and the variant resets to
            // Default.
            var changed = alice.Do("trui biome 2 Mesa");
            Assert.Contains("    生态: 方山  (海滩, 雨林, 森蕈, 雪山, 方山)", changed);
            Assert.Contains("    变体: 默认  (默认, 仙人掌林, 炸药地狱)", changed);
            Assert.Contains("    仙人掌与炸药的干旱方山", changed);
            AllChinese(changed);
            var section = JObject.Parse(File.ReadAllText(Path.Combine(game, "BepInEx", "config", "TerrainRandomiser", "mapSettings.json")))["sectionSettings"][1];
            Assert.Equal((4, "Default"), ((int)section["selectedBiomeType"], (string)section["selectedVariant"]));

            alice.Do(Lang + "English");
            var back = alice.Do("trui");
            Assert.Contains("    Biome: Mesa  (Shore, Tropics, Roots, Alpine, Mesa)", back);
            Assert.Contains("    Dry mesa with cacti and dynamite", back);
            Assert.DoesNotContain(back, HasCjk);
            // Switching back to Chinese reproduces the earlier screen exactly, so the change
            // survived both language switches.
            alice.Do(Lang + "中文");
            Assert.Equal(changed, alice.Do("trui"));
        }

        [Fact]
        public void LegacyAddOnIsHandedOver()
        {
            // With the legacy "trzh" plugin loaded, its patches are handed over: the screen stays
            // English until Chinese is chosen, and then shows none of the legacy add-on's own
            // wording.
            using var bob = new Player("Bob", plugins: "rte,tr,trzh");
            Assert.Contains("Legacy TerrainRandomiser_ZH patches handed over", bob.Output);
            Assert.DoesNotContain(bob.Do("trui"), HasCjk);
            bob.Do(Lang + "中文");
            var chinese = bob.Do("trui");
            Assert.Contains("  地形随机器", chinese);
            Assert.Contains("  tab 第 1 段", chinese);
            Assert.DoesNotContain(chinese, line => line.Contains("汉化版") || line.Contains("种子号") || line.Contains("第一段"));
        }

        private static readonly string[] BiomeNames = { "Shore", "Tropics", "Roots", "Alpine", "Mesa" };
        private static readonly string[] VariantNames = { "Default", "SnakeBeach", "RedBeach", "JellyHell", "SkyJungle", "Deep Woods", "Clearcut", "GeyserHell", "CactusForest", "DynamiteHell" };

        [Fact]
        public void TemplateRenamesBiomesInTheRunSummary()
        {
            string game = Player.NewGame(), dir = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "zh")).FullName;
            // Biome lines use "=" with no spaces, variant lines use " = ", and the section headers
            // mix English and Chinese, so the parser has to accept both forms.
            File.WriteAllLines(Path.Combine(dir, "TerrainRandomiser_ZH.txt"), new[] { "== Biomes ==" }.Concat(BiomeNames.Select(b => b + "=模板" + b))
                .Concat(new[] { "== 变体 ==" }).Concat(VariantNames.Select(v => v + " = 模板" + v)));
            File.WriteAllText(Path.Combine(ConfigDir(game), Cfg + ".cfg"), "[General 通用]\nLanguage = 中文\n");
            using var dave = new Player("Dave", game: game);
            Assert.Contains("已加载汉化模板", dave.Output);
            dave.Do("random on");
            dave.Do("offline");
            dave.Do("board");
            dave.WaitFor("生成开始");
            dave.Do("hold F8 1.5");
            // Substring(5) drops the four-character label and its full-width colon. Splitting at "
            // → " and "·" yields 6 names.
            string summary = dave.Do("gui").Single(line => line.StartsWith("当前生态：")).Substring(5);
            var names = summary.Split(" → ").SelectMany(part => part.Split('·')).ToList();
            Assert.Equal(6, names.Count);
            // The backreference requires each name to be the template prefix followed by the same
            // raw name in brackets, so every name came from the template.
            Assert.All(names, name => Assert.Matches(@"^模板(\w[\w ]*)\(\1\)$", name));
        }
    }

    /// <summary>The rules the screen's translation and the name tables rest on, called in-process.</summary>
    public class LocalisationRuleTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        private static object Call(Type type, string method, params object[] args) => type.GetMethod(method, Private).Invoke(null, args);

        /// <summary>
        /// Loads the text into the private Terms table and switches to Chinese. The finally block
        /// empties the table and returns to Auto even if the test fails.
        /// </summary>
        private static void WithTerms(string text, Action test)
        {
            var terms = (Dictionary<string, string>)typeof(TrLocalization).GetField("Terms", Private).GetValue(null);
            try
            {
                Call(typeof(TrLocalization), "LoadText", text);
                Loc.Init("中文");
                test();
            }
            finally
            {
                terms.Clear();
                Loc.Init("Auto");
            }
        }

        [Fact]
        public void LoadTextLineRules()
        {
            // Traced: comment, empty-key and no-"=" lines are skipped; keys and values are
            // trimmed; only the first "=" splits, so A maps to "B=C"; keys ignore case, and the
            // later biome line wins over BIOME.
            WithTerms("# Seed=注释\r\n=Seed=无键\r\nSeed\r\n  Seed = 种子 \r\nA=B=C\r\nBIOME=生态\r\nbiome=群系\r\n", () =>
            {
                Assert.Equal("种子", TrLocalization.Translate("Seed"));
                // Input is trimmed and case-folded for the lookup. An unknown string is returned
                // untouched with its spaces, null stays null, and "" stays "".
                Assert.Equal("种子", TrLocalization.Translate(" seed "));
                Assert.Equal("B=C", TrLocalization.Translate("A"));
                Assert.Equal("群系", TrLocalization.Translate("Biome"));
                Assert.Equal(" Other ", TrLocalization.Translate(" Other "));
                Assert.Null(TrLocalization.Translate(null));
                Assert.Equal("", TrLocalization.Translate(""));
                Assert.Equal("# Seed", TrLocalization.Translate("# Seed"));
                // Under English, Translate returns its input even for a known term.
                Loc.Init("English");
                Assert.Equal("Seed", TrLocalization.Translate("Seed"));
            });
        }

        [Fact]
        public void DisplayKeepsTheOriginalUntilTheGameWritesNewText()
        {
            WithTerms("Seed=种子\nVariant=变体\n", () =>
            {
                var label = new Label();
                // Display remembers the label's original text, so a label already showing the
                // translation still maps back.
                string Show(string current) => (string)Call(typeof(TrLocalization), "Display", label, current);
                Assert.Equal("种子", Show("Seed"));
                Assert.Equal("种子", Show("种子"));
                Assert.Equal("变体", Show("Variant"));
                Loc.Init("English");
                // The label last held Variant, so English gives back Variant even though the
                // current text is the translation.
                Assert.Equal("Variant", Show("变体"));
                Assert.Equal("Variant", Show("Variant"));
                Assert.Equal("Unknown", Show("Unknown"));
                Loc.Init("中文");
                Assert.Equal("Unknown", Show("Unknown"));
                Assert.Equal("种子", Show("Seed"));
                // A new label has nothing remembered and translates from the given text.
                Assert.Equal("种子", (string)Call(typeof(TrLocalization), "Display", new Label(), "Seed"));
            });
        }

        [Fact]
        public void TemplateSectionsExtendBiomesAndVariantsOnce()
        {
            var biomes = (Dictionary<string, string>)typeof(Names).GetField("BiomeMap", Private).GetValue(null);
            var variants = (Dictionary<string, string>)typeof(Names).GetField("VariantMap", Private).GetValue(null);
            var loaded = typeof(Names).GetField("_templateLoaded", Private);
            // Snapshots both name tables, the loaded flag, the game root and the log, so the
            // finally block can undo everything the template load changes.
            var saved = (new Dictionary<string, string>(biomes), new Dictionary<string, string>(variants), loaded.GetValue(null), Paths.GameRootPath, Plugin.Log);
            // The file is two folders deep under plugins and has a suffix on its name; it is still
            // found.
            string game = Player.NewGame(), dir = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "a", "b")).FullName;
            string file = Path.Combine(dir, "TerrainRandomiser_ZH_v2.txt");
            // Traced: the line before any header is ignored; Mesa is renamed; the empty key, the
            // empty value for Tropics and the Roots line without "=" are ignored, leaving
            // defaults; a value that already has brackets is used as given. Lines under the
            // unknown header change nothing.
            File.WriteAllText(file, "Mesa=前置\n== 生态 ==\nMesa = 平顶山\n=Shore=无键\nTropics=\nRoots\nAlpine=冰峰(Ice)\n"
                + "== Variants ==\nDeep Woods = 密林\n== 其他 Other ==\nSnakeBeach=不用\nSwamp=不用\n");
            try
            {
                Paths.SetGameRoot(game);
                Plugin.Log = new ManualLogSource("test");
                loaded.SetValue(null, false);
                Names.LoadZhTemplate();
                Assert.Equal("平顶山(Mesa)", Names.Biome("Mesa"));
                Assert.Equal("海滩(Shore)", Names.Biome("Shore"));
                Assert.Equal("雨林(Tropics)", Names.Biome("Tropics"));
                Assert.Equal("冰峰(Ice)", Names.Biome("Alpine"));
                Assert.Equal("冰峰", Names.BiomeShort("Alpine"));
                Assert.Equal("密林(Deep Woods)", Names.Variant("Deep Woods"));
                Assert.Equal("蛇骨海滩(Snake Beach)", Names.Variant("SnakeBeach"));
                Assert.Equal("沼泽(Swamp)", Names.Biome("Swamp"));
                Assert.Equal("Swamp", Names.Variant("Swamp"));

                // With _templateLoaded already true, a second load keeps the first names. The log
                // file records the path that was loaded.
                File.WriteAllText(file, "== Biomes ==\nMesa=再次\n");
                Names.LoadZhTemplate();
                Assert.Equal("平顶山(Mesa)", Names.Biome("Mesa"));
                Assert.Contains("已加载汉化模板: " + file, File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log")));
            }
            finally
            {
                Reset(biomes, saved.Item1);
                Reset(variants, saved.Item2);
                loaded.SetValue(null, saved.Item3);
                Paths.SetGameRoot(saved.Item4);
                Plugin.Log = saved.Item5;
            }
        }

        /// <summary>
        /// Refills the same dictionary instance, because Names holds that reference in a static
        /// field.
        /// </summary>
        private static void Reset(Dictionary<string, string> map, Dictionary<string, string> from)
        {
            map.Clear();
            foreach (var pair in from) map[pair.Key] = pair.Value;
        }

        [Fact]
        public void NameLookups()
        {
            Assert.Equal("蝎子", Names.Translate("Scorpions"));
            // A trailing " (n)" counter is dropped before lookup; unknown names come back
            // unchanged and null stays null.
            Assert.Equal("蝎子", Names.Translate("Scorpions (3)"));
            Assert.Equal("冰封枯树", Names.Translate("Ice_DeadTree (2)"));
            Assert.Equal("Boulder", Names.Translate("Boulder"));
            Assert.Null(Names.Translate(null));

            Assert.Equal("方山(Mesa)", Names.Biome("Mesa"));
            // An unknown biome is returned as given, and a biome name is not found among variants.
            Assert.Equal("Kiln", Names.Biome("Kiln"));
            Assert.Equal("", Names.Biome(""));
            Assert.Equal("蛇骨海滩(Snake Beach)", Names.Variant("SnakeBeach"));
            Assert.Equal("Mesa", Names.Variant("Mesa"));
            Assert.Equal("蛇骨海滩", Names.VariantShort("SnakeBeach"));

            Assert.Equal("雪山", Names.SegmentZh("SnowyPeak"));
            // Segment names match ignoring case and a numeric suffix; unknown names are returned
            // as given and null gives "".
            Assert.Equal("海滩", Names.SegmentZh("BEACH_2"));
            Assert.Equal("熔炉", Names.SegmentZh("TheKiln"));
            Assert.Equal("Lobby", Names.SegmentZh("Lobby"));
            Assert.Equal("", Names.SegmentZh(null));

            // "Fifteen characters" has 18 characters, so it is cut to 14 plus the ellipsis for 15
            // in total. A 12-character string at limit 12 is left whole.
            Assert.Equal("Fifteen charac…", Names.Truncate("Fifteen characters", 15));
            Assert.Equal("Twelve chars", Names.Truncate("Twelve chars", 12));
            Assert.Null(Names.Truncate(null, 4));
        }
    }
}
