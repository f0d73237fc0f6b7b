/*
 * Translates the randomiser's UI Toolkit settings screen. It patches the binding and biome-change
 * methods so each run walks the UI tree and rewrites labels from a term table. Roots seen by those
 * hooks are held weakly so a Loc.Changed event can walk them again. Per-element state remembers
 * the untranslated text, so switching back restores it. Setup must run first, and Shutdown
 * detaches the language listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace RandomTerrainEnhance
{
    using UnityEngine.UIElements;

    internal static class TrLocalization
    {
        /// <summary>
        /// Keys compare ignoring case. Later loads overwrite earlier entries, so the external file
        /// overrides the embedded table.
        /// </summary>
        private static readonly Dictionary<string, string> Terms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Weak tables let discarded UI elements be collected along with their remembered text and
        /// subscription marker.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, TextState> Texts = new ConditionalWeakTable<VisualElement, TextState>();
        private static readonly ConditionalWeakTable<DropdownField, object> Dropdowns = new ConditionalWeakTable<DropdownField, object>();
        private static readonly List<WeakReference> Roots = new List<WeakReference>();
        /// <summary>
        /// _refreshing is true while a walk is running. It tells dropdown change handlers to
        /// swallow the events that walk causes.
        /// </summary>
        private static bool _refreshing; private static FieldInfo _document;

        private sealed class TextState { internal string Original, Applied; }

        internal static void Setup(Harmony harmony)
        {
            // Nothing is patched unless Targets.TR.Version is set and the manager type exposes
            // both uiDocument and SetupBindings.
            if (Targets.TR.Version == null)
            {
                return;
            }
            Type manager = AccessTools.TypeByName("TerrainRandomiser.RandomiserUIManager");
            _document = manager == null ? null : AccessTools.Field(manager, "uiDocument");
            MethodInfo setup = manager == null ? null : AccessTools.Method(manager, "SetupBindings");
            if (_document == null || setup == null)
            {
                Plugin.Log.LogWarning("[RTE language] TR UI not recognised; localisation skipped.");
                return;
            }

            LoadTerms();
            PluginInfo legacy;
            if (Chainloader.PluginInfos.TryGetValue("com.aiaemod.terrainrandomiser_zh", out legacy))
            {
                Assembly legacyAssembly = legacy.Instance.GetType().Assembly;
                // Patch lists are copied with ToArray because unpatching changes them mid-loop.
                // Every patch declared in the legacy add-on's assembly is removed, whichever
                // Harmony instance added it.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToArray())
                {
                    Patches patches = Harmony.GetPatchInfo(method);
                    foreach (Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).ToArray())
                    {
                        if (patch.PatchMethod.DeclaringType?.Assembly == legacyAssembly)
                        {
                            harmony.Unpatch(method, patch.PatchMethod);
                        }
                    }
                }
                Plugin.Log.LogInfo("[RTE language] Legacy TerrainRandomiser_ZH patches handed over to integrated localisation.");
            }

            harmony.Patch(setup, postfix: new HarmonyMethod(typeof(TrLocalization), "OnSetup"));
            // These handlers are optional. When present they reuse OnSetup as a postfix, so text
            // is translated again after each of them runs.
            foreach (string name in new[] { "OnBiomeChanged", "OnBiomeVariantChanged" })
            {
                MethodInfo handler = AccessTools.Method(manager, name);
                if (handler != null)
                {
                    harmony.Patch(handler, postfix: new HarmonyMethod(typeof(TrLocalization), "OnSetup"));
                }
            }
            Loc.Changed += RefreshAll;
            Plugin.Log.LogInfo("[RTE language] Integrated TerrainRandomiser bilingual UI ready.");
        }

        private static void LoadTerms()
        {
            using (Stream stream = typeof(TrLocalization).Assembly.GetManifestResourceStream("RandomTerrainEnhance.TrChinese.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                LoadText(reader.ReadToEnd());
            }
            string external = Path.Combine(Paths.ConfigPath, "com.obvevia.randomterrainenhance.translations.txt");
            if (File.Exists(external))
            {
                LoadText(File.ReadAllText(external));
            }
        }

        private static void LoadText(string text)
        {
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                // Comment lines and lines starting with '=' are skipped. A line splits at its
                // first '=', so "A=B=C" maps key A to "B=C", and a line with no '=' is ignored.
                if (line.StartsWith("#") || line.StartsWith("="))
                {
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    Terms[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        internal static string Translate(string value)
        {
            string translation;
            // The lookup trims the value. The untrimmed input comes back unchanged when the
            // language is not Chinese, the value is null or empty, or no term matches.
            return !Loc.Zh || string.IsNullOrEmpty(value) || !Terms.TryGetValue(value.Trim(), out translation) ? value : translation;
        }

        private static void OnSetup(object __instance)
        {
            try
            {
                VisualElement root = (_document.GetValue(__instance) as UIDocument)?.rootVisualElement;
                if (root == null)
                {
                    return;
                }
                // Dead roots are pruned and each live root is recorded once, so RefreshAll can
                // revisit it when the language changes.
                Roots.RemoveAll(w => !w.IsAlive);
                if (!Roots.Any(w => w.Target == root))
                {
                    Roots.Add(new WeakReference(root));
                }
                Refresh(root);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[RTE language] TR UI refresh failed: " + exception.Message);
            }
        }

        private static void RefreshAll()
        {
            Roots.RemoveAll(w => !w.IsAlive);
            foreach (WeakReference root in Roots.ToArray())
            {
                VisualElement element = root.Target as VisualElement;
                if (element != null)
                {
                    Refresh(element);
                }
            }
        }

        private static string Display(VisualElement element, string current)
        {
            // If the shown text differs from what was last applied, the game wrote new text, which
            // becomes the new original. For example, Seed is shown as its Chinese term. After
            // switching to English, Translate gives Seed, which matches Applied on the next pass,
            // so Seed remains the original.
            TextState state = Texts.GetOrCreateValue(element);
            if (state.Original == null || current != state.Applied)
            {
                state.Original = current;
            }
            state.Applied = Translate(state.Original);
            return state.Applied;
        }

        private static void Refresh(VisualElement root)
        {
            // The previous value is restored rather than cleared, so a nested refresh does not end
            // the outer refresh's event suppression.
            bool previous = _refreshing;
            _refreshing = true;
            try
            {
                Walk(root);
            }
            finally
            {
                _refreshing = previous;
            }
        }

        private static void Walk(VisualElement element)
        {
            DropdownField dropdown = element as DropdownField;
            if (dropdown != null)
            {
                dropdown.label = Display(dropdown, dropdown.label);
                object subscribed;
                // Each dropdown is set up once. A trickle-down handler stops change events fired
                // during a refresh, and the format callbacks translate only the displayed text,
                // leaving the stored choice values untranslated.
                if (!Dropdowns.TryGetValue(dropdown, out subscribed))
                {
                    Dropdowns.Add(dropdown, new object());
                    dropdown.RegisterCallback<ChangeEvent<string>>(e =>
                    {
                        if (_refreshing)
                        {
                            e.StopImmediatePropagation();
                        }
                    }, TrickleDown.TrickleDown);
                    string value = dropdown.value;
                    dropdown.formatListItemCallback = Translate;
                    dropdown.formatSelectedValueCallback = Translate;
                    dropdown.SetValueWithoutNotify(value);
                }
                // Re-setting the current value without notification makes the shown selection
                // follow the current language on every refresh. The dropdown's children are not
                // walked, so its inner text is left to the formatters.
                dropdown.SetValueWithoutNotify(dropdown.value);
                return;
            }
            // Tabs and toggles carry their text in label. Any other TextElement has its text
            // property rewritten.
            Tab tab = element as Tab;
            if (tab != null)
            {
                tab.label = Display(tab, tab.label);
            }
            else if (element is Toggle)
            {
                Toggle toggle = (Toggle)element;
                toggle.label = Display(toggle, toggle.label);
            }
            else if (element is TextElement)
            {
                TextElement text = (TextElement)element;
                text.text = Display(text, text.text);
            }
            // Children are copied before recursing.
            foreach (VisualElement child in element.Children().ToArray())
            {
                Walk(child);
            }
        }

        internal static void Shutdown()
        {
            // Shutdown stops listening for language changes and forgets tracked roots. The weak
            // tables keep their entries until those elements are collected.
            Loc.Changed -= RefreshAll;
            Roots.Clear();
        }
    }
}
