/*
 * Provides the text side of the add-on. LanguageConfig binds settings under whichever English or
 * Chinese section and key already exist in the config file. Loc picks the display language from a
 * setting and the game language, and raises Changed when either switches. Names turns raw prefab,
 * biome, variant and segment names into Chinese labels from bundled tables, which an optional
 * template file can extend. LocalMods and TcSession probe companion add-ons by reflection and
 * cache the lookup after the first call. Capture must run before any Bind call, because Bind
 * searches the captured file text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// Binds config entries under the English or Chinese section/key names,
    /// reusing whichever names already exist in the config file.
    /// </summary>
    internal static class LanguageConfig
    {
        /// <summary>
        /// Raw config file text read once by Capture, which must run before Bind. It is empty when
        /// no file exists yet, and then Bind finds no candidate and falls back to the English
        /// names.
        /// </summary>
        private static string _existing;

        internal static void Capture(ConfigFile config)
        {
            _existing = File.Exists(config.ConfigFilePath) ? File.ReadAllText(config.ConfigFilePath) : "";
        }

        /// <summary>
        /// Overload that wraps a plain description string in a ConfigDescription.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(ConfigFile config, string enSection, string zhSection,
            string enKey, string zhKey, T value, string description)
        {
            return Bind(config, enSection, zhSection, enKey, zhKey, value, new ConfigDescription(description));
        }

        internal static ConfigEntry<T> Bind<T>(ConfigFile config, string enSection, string zhSection,
            string enKey, string zhKey, T value, ConfigDescription description)
        {
            // Uses the operating system language, not the in-game language that Loc uses; any
            // Chinese variant prefers the Chinese names.
            var zh = Application.systemLanguage == SystemLanguage.ChineseSimplified ||
                     Application.systemLanguage == SystemLanguage.ChineseTraditional ||
                     Application.systemLanguage == SystemLanguage.Chinese;
            string wantedSection = zh ? zhSection : enSection;
            string wantedKey = zh ? zhKey : enKey;

            // Tries the preferred names, then English, then Chinese. A file written under one
            // language keeps its existing entries when the system language changes, instead of
            // gaining a second, duplicate set.
            foreach (var candidate in new[]
            {
                new[] { wantedSection, wantedKey },
                new[] { enSection, enKey },
                new[] { zhSection, zhKey }
            })
            {
                // Captures a section body: everything from the line after its [header] up to the
                // next line starting with [ or the end of text. For "[General]\nSpeed =
                // 3\n[Other]" and section General this gives "Speed = 3\n". An absent section
                // yields an empty value, so the key test fails.
                var section = Regex.Match(_existing, "(?ms)^\\[" + Regex.Escape(candidate[0]) + "\\]\\s*\\r?\\n(.*?)(?=^\\[|\\z)").Groups[1].Value;
                // A key counts only as "key =" at the start of a line, with optional leading
                // spaces; a mention inside a comment line does not match.
                if (Regex.IsMatch(section, "(?m)^\\s*" + Regex.Escape(candidate[1]) + "\\s*="))
                    return config.Bind(candidate[0], candidate[1], value, description);
            }

            // Nothing found in the file: new entries are created under the English names whatever
            // the system language.
            return config.Bind(enSection, enKey, value, description);
        }
    }

    public static class Loc
    {
        /// <summary>
        /// Raised by SetLanguage and OnGameLanguageChanged so listeners can redraw their text. Init
        /// sets the value without raising it, which suits startup.
        /// </summary>
        public static event System.Action Changed;

        private static string _setting = "Auto";
        /// <summary>
        /// A null setting becomes "Auto".
        /// </summary>
        public static void Init(string setting) { _setting = setting ?? "Auto"; }
        public static void SetLanguage(string setting) { Init(setting); Changed?.Invoke(); }
        public static void OnGameLanguageChanged() { Changed?.Invoke(); }

        /// <summary>
        /// Recomputed on every read, so a game-language change shows at once, even before Changed
        /// is raised.
        /// </summary>
        public static bool Zh { get { return Resolve(_setting, LocalizedText.CURRENT_LANGUAGE); } }

        /// <summary>Resolves the display language from the setting and the game language.</summary>
        public static bool Resolve(string setting, LocalizedText.Language language)
        {
            // Any other setting, such as Auto, follows the game language. For example, Auto with
            // TraditionalChinese gives true.
            if (setting == "中文") return true;
            if (setting == "English") return false;
            return language == LocalizedText.Language.SimplifiedChinese ||
                   language == LocalizedText.Language.TraditionalChinese;
        }

        public static string T(string en, string zh) { return Zh ? zh : en; }

        // Biome keys are stored in Chinese; only the displayed text changes with language.
        private static readonly System.Collections.Generic.Dictionary<string, string> BiomeEn = new System.Collections.Generic.Dictionary<string, string>
        {
            { "海滩", "Shore" }, { "雨林", "Tropics" }, { "森蕈", "Roots" }, { "雪山", "Alpine" },
            { "方山", "Mesa" }, { "火山", "Caldera" }, { "沼泽", "Swamp" }, { "原版", "Vanilla" },
            { "熔炉", "The Kiln" }, { "顶峰", "The Peak" }
        };

        /// <summary>
        /// In English mode this maps a Chinese biome key to its English label, so 火山 shows as
        /// Caldera. In Chinese mode, and for unknown or empty keys, the key is returned unchanged.
        /// </summary>
        public static string Biome(string zhKey)
        {
            if (Zh || string.IsNullOrEmpty(zhKey)) return zhKey;
            string en;
            return BiomeEn.TryGetValue(zhKey, out en) ? en : zhKey;
        }
    }

    // Detects the lighting setting of a locally installed TFA mod by reflection.
    public static class LocalMods
    {
        /// <summary>
        /// _detected limits the reflection lookup to one attempt per session. _tfaLighting stays
        /// null when the type or field is absent, and then the token reads "-".
        /// </summary>
        private static ConfigEntryBase _tfaLighting; private static bool _detected;

        public static void EnsureDetected()
        {
            if (_detected) return; _detected = true;
            try
            {
                // Looked up by name, so no compile-time reference is needed. A missing type leaves
                // the lighting unknown.
                var tfa = AccessTools.TypeByName("TrueFinalAscent.Plugin");
                if (tfa != null)
                    _tfaLighting = AccessTools.Field(tfa, "Lighting")?.GetValue(null) as ConfigEntryBase;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[地形增强] 探测 TFA 配置失败: " + e.Message); }
        }

        /// <summary>Current TFA lighting value, or "-" when unavailable.</summary>
        public static string TfaLightingToken() { EnsureDetected(); return _tfaLighting?.BoxedValue as string ?? "-"; }

    }

    /// <summary>
    /// Tells whether TC is about to replace the current map, from its room properties
    /// or, failing that, from TC's own TcOwnsMap property.
    /// </summary>
    public static class TcSession
    {
        // Resolved reflectively so it works without TC installed.
        private static bool _resolved; private static System.Func<bool> _ownsMap;

        /// <summary>
        /// Room properties count only when all three are well formed: a non-empty round string, a
        /// start flag of exactly 0 or 1, and non-empty map bytes.
        /// </summary>
        public static bool OwnsMap()
        {
            try
            {
                if (PhotonNetwork.InRoom)
                {
                    var cp = PhotonNetwork.CurrentRoom.CustomProperties;
                    if (cp != null && cp["TC_round"] is string round && round.Length > 0 &&
                        cp["TC_start"] is int tcStart && (tcStart == 0 || tcStart == 1) &&
                        cp["TC_mapData_v2"] is byte[] mapData && mapData.Length > 0)
                        return true;
                }
                // _resolved is set before the attempt, so a failed lookup is never retried. A
                // getter that is found is bound once into a delegate.
                if (!_resolved)
                {
                    _resolved = true;
                    var tr = AccessTools.TypeByName("TerrainCustomiser.Managers.TrCompat");
                    var prop = tr != null ? AccessTools.PropertyGetter(tr, "TcOwnsMap") : null;
                    if (prop != null) _ownsMap = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), prop);
                }
                // Without the companion type, or on any exception, the answer is false.
                return _ownsMap?.Invoke() ?? false;
            }
            catch { return false; }
        }
    }

    // ==============================================================
    // Translation table
    // ==============================================================
    public static class Names
    {
        /// <summary>
        /// Keeps LoadZhTemplate to a single attempt, even when that first attempt failed.
        /// </summary>
        private static bool _templateLoaded;

        /// <summary>
        /// Translates a raw prefab name to Chinese: exact match first, then the first matching prefix.
        /// </summary>
        public static string Translate(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            string zh;
            if (Map.TryGetValue(raw, out zh)) return zh;
            // An exact match wins; otherwise the first key, in dictionary enumeration order, that
            // the name starts with is used. For example, "Scorpions (3)" has no exact entry,
            // starts with "Scorpion", and so gives 蝎子.
            foreach (var kv in Map) if (raw.StartsWith(kv.Key)) return kv.Value;
            return raw;
        }

        /// <summary>
        /// Merges an optional 汉化 template file over the bundled biome and variant tables.
        /// Best-effort, an unreadable file is ignored.
        /// </summary>
        public static void LoadZhTemplate()
        {
            if (_templateLoaded) return;
            _templateLoaded = true;
            try
            {
                // Searches the plugin folder recursively; only the first matching file is read.
                var files = Directory.GetFiles(BepInEx.Paths.PluginPath, "TerrainRandomiser_ZH*.txt", SearchOption.AllDirectories);
                if (files.Length == 0) return;
                string section = null;
                foreach (var raw in File.ReadAllLines(files[0]))
                {
                    var line = raw.Trim();
                    // Lines starting with == open a section; key=value lines before any header are
                    // skipped.
                    if (line.StartsWith("==")) { section = line; continue; }
                    int eq = line.IndexOf('=');
                    // eq <= 0 rejects lines without "=" and lines that begin with it.
                    if (eq <= 0 || section == null) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();
                    if (key.Length == 0 || val.Length == 0) continue;
                    // Sections are recognised by words in their header, in either language.
                    // Entries overwrite bundled biome and variant entries with the same key, lines
                    // in other sections are ignored, and Map is never touched.
                    if (section.Contains("生态") || section.Contains("Biomes"))
                        BiomeMap[key] = val;
                    else if (section.Contains("变体") || section.Contains("Variants"))
                        VariantMap[key] = val;
                }
                Plugin.Log.LogInfo("[地形增强] 已加载汉化模板: " + files[0]);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[地形增强] 汉化模板加载失败: " + e.Message); }
        }

        // Strips a trailing parenthesised part, leaving the Chinese label only.
        private static string StripParen(string s)
        {
            // For example, 蛇骨海滩(Snake Beach) becomes 蛇骨海滩. Only a trailing group in ASCII
            // parentheses is removed.
            return System.Text.RegularExpressions.Regex.Replace(s, @"\s*\([^)]*\)\s*$", "");
        }

        /// <summary>Biome as 中文(English).</summary>
        public static string Biome(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            string zh; if (!BiomeMap.TryGetValue(raw, out zh)) return raw;
            // Values that already contain a parenthesis, as the bundled variant values do, are
            // returned as they are; otherwise the raw name is appended. For example, Mesa gives
            // 方山(Mesa).
            return zh.Contains("(") ? zh : zh + "(" + raw + ")";
        }
        public static string Variant(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            string zh; if (!VariantMap.TryGetValue(raw, out zh)) return raw;
            return zh.Contains("(") ? zh : zh + "(" + raw + ")";
        }

        /// <summary>Chinese part only, for the join table's 生态 cell.</summary>
        public static string BiomeShort(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            // Bundled biome values have no parentheses, so only template entries with a
            // parenthesised part are shortened here.
            string s; return BiomeMap.TryGetValue(raw, out s) ? StripParen(s) : raw;
        }
        /// <summary>Chinese part only, for short join/chip text.</summary>
        public static string VariantShort(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            string s; return VariantMap.TryGetValue(raw, out s) ? StripParen(s) : raw;
        }

        // Substring aliases mapping a segment id to its Chinese biome name; the first match wins.
        private static readonly System.Collections.Generic.KeyValuePair<string, string>[] SegmentAlias =
        {
            new System.Collections.Generic.KeyValuePair<string, string>("shore", "海滩"),
            new System.Collections.Generic.KeyValuePair<string, string>("beach", "海滩"),
            new System.Collections.Generic.KeyValuePair<string, string>("tropic", "雨林"),
            new System.Collections.Generic.KeyValuePair<string, string>("jungle", "雨林"),
            new System.Collections.Generic.KeyValuePair<string, string>("roots", "森蕈"),
            new System.Collections.Generic.KeyValuePair<string, string>("alpine", "雪山"),
            new System.Collections.Generic.KeyValuePair<string, string>("snow", "雪山"),
            new System.Collections.Generic.KeyValuePair<string, string>("mesa", "方山"),
            new System.Collections.Generic.KeyValuePair<string, string>("desert", "方山"),
            new System.Collections.Generic.KeyValuePair<string, string>("caldera", "火山"),
            new System.Collections.Generic.KeyValuePair<string, string>("volcano", "火山"),
            new System.Collections.Generic.KeyValuePair<string, string>("swamp", "沼泽"),
            new System.Collections.Generic.KeyValuePair<string, string>("kiln", "熔炉"),
            new System.Collections.Generic.KeyValuePair<string, string>("peak", "顶峰")
        };

        /// <summary>
        /// Best-effort Chinese label for a TC segment id; returns the raw id when no alias matches.
        /// </summary>
        public static string SegmentZh(string raw)
        {
            // Returns an empty string for null or empty input, unlike the other lookups, which
            // return their input.
            if (string.IsNullOrEmpty(raw)) return "";
            // The search is case-insensitive and by substring, so alias order decides between
            // several matches. "SnowyPeak" contains snow, which is checked before peak, so it
            // gives 雪山.
            var lower = raw.ToLowerInvariant();
            foreach (var kv in SegmentAlias)
                if (lower.Contains(kv.Key)) return kv.Value;
            return raw;
        }

        public static string Truncate(string s, int max)
        {
            // The result is exactly max characters, the last being an ellipsis. A 15-character
            // name with max 12 keeps 11 characters plus "…".
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
            return s.Substring(0, max - 1) + "…";
        }

        // ── bundled: raw prefab name (or prefix) -> Chinese. ──

        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            { "Bounce Shrooms", "大型踏板菇" },
            { "Shroom Spawners", "蘑菇刷新点" },
            { "Glow Mushrooms", "发光蘑菇" },
            { "Exploding Shrooms", "爆炸蘑菇" },
            { "ExploShrooms", "爆炸蘑菇" },
            { "PoisonShrooms", "毒蘑菇" },
            { "Evil Shroom", "邪恶蘑菇" },
            { "Scorpion", "蝎子" },
            { "Scorpions", "蝎子" },
            { "Spiders", "蜘蛛" },
            { "Zombie Spawner", "僵尸刷新点" },
            { "Vines", "藤蔓" },
            { "Ivy", "常春藤" },
            { "Luggage", "行李箱" },
            { "LuggageSpawner", "行李箱" },
            { "Root Spawner", "根须" },
            { "Geysers", "间歇泉" },
            { "Weed", "杂草" },
            { "BeachGrass", "滩草" },
            { "Driftwood", "浮木" },
            { "Behive", "蜂巢" },
            { "ShittyPiton", "岩钉" },
            { "Monsteras", "龟背竹" },
            { "FlashPlant", "闪光植物" },
            { "Shrub", "灌木" },
            { "Bushes", "灌木丛" },
            { "Pine", "松树" },
            { "Trees", "树" },
            { "DeadTree", "枯树" },
            { "Ice_DeadTree", "冰封枯树" },
            { "Palms", "棕榈" },
            { "Cacti", "仙人掌" },
            { "Dynamite", "炸药" },
            { "Ferns", "蕨类" }
        };

        /// <summary>
        /// Keys are raw English biome names and values are Chinese without parentheses, so Biome
        /// appends the English part.
        /// </summary>
        private static readonly Dictionary<string, string> BiomeMap = new Dictionary<string, string>
        {
            { "Shore", "海滩" }, { "Tropics", "雨林" }, { "Roots", "森蕈" }, { "Alpine", "雪山" },
            { "Mesa", "方山" }, { "Volcano", "火山" }, { "Swamp", "沼泽" }, { "Vanilla", "原版" },
        };
        private static readonly Dictionary<string, string> VariantMap = new Dictionary<string, string>
        {
            { "Default", "默认变体(Default)" }, { "NoVariant", "无变体(No Variant)" },
            { "SnakeBeach", "蛇骨海滩(Snake Beach)" }, { "RedBeach", "红沙海岸(Red Beach)" }, { "BlueBeach", "深蓝海岸(Blue Beach)" },
            { "JellyHell", "水母地狱(Jelly Hell)" }, { "BlackSand", "黑沙洲(Black Sand)" }, { "Lava", "熔岩区(Lava)" },
            { "Pillars", "石柱群(Pillars)" }, { "Thorny", "荆棘(Thorny)" }, { "Bombs", "雷区(Bombs)" },
            { "Ivy", "藤蔓谷(Ivy)" }, { "SkyJungle", "天空丛林(Sky Jungle)" }, { "Cave Mania", "狂热洞穴(Cave Mania)" },
            { "Deep Water", "深水区(Deep Water)" }, { "Bomb Beetle", "伐木场(Bomb Beetle)" }, { "Deep Woods", "深林(Deep Woods)" },
            { "Clearcut", "伐木林地(Clearcut)" }, { "Spiky", "尖刺重重(Spiky)" },
            { "GeyserHell", "喷泉地狱(Geyser Hell)" }, { "ScorpionsHell", "毒蝎地狱(Scorpions Hell)" },
            { "CacusHell", "巨仙人掌地狱(Cacus Hell)" }, { "CactusForest", "仙人掌森林(Cactus Forest)" }, { "DynamiteHell", "炸药地狱(Dynamite Hell)" },
            { "TornadoHell", "龙卷风地狱(Tornado Hell)" }, { "TumblerHell", "风滚草地狱(Tumbler Hell)" }, { "Tomb", "古墓(Tomb)" },
        };
    }
}
