// Stand-in for the randomised-terrain add-on's settings screen (UI Toolkit): switches, seed, and a tab per section with biome and variant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace TerrainRandomiser
{
    public class RandomiserUIManager : MonoBehaviour
    {
        private static readonly Dictionary<BiomeType, string> About = new Dictionary<BiomeType, string>
        {
            { BiomeType.Shore, "Sandy shore with palms and driftwood" },
            { BiomeType.Tropics, "Dense jungle with bushes and berries" },
            { BiomeType.Roots, "Giant roots and mushrooms" },
            { BiomeType.Alpine, "Snowy slopes with pines and winterberries" },
            { BiomeType.Mesa, "Dry mesa with cacti and dynamite" },
        };

        public UIDocument uiDocument;
        public Toggle enableRandomiserToggle;
        private Label _seed;

        private void Start()
        {
            SetupBindings();
        }

        /// <summary>Builds the screen from the player's settings and binds each control to them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupBindings()
        {
            var settings = Plugin.Instance.mapSettings;
            uiDocument = gameObject.AddComponent<UIDocument>();
            var root = uiDocument.rootVisualElement;
            root.Add(new Label("Terrain Randomiser"));
            enableRandomiserToggle = AddToggle(root, "Enable Randomiser", settings.enableRandomiser, v => settings.enableRandomiser = v);
            AddToggle(root, "Fully Random", settings.fullyRandom, v => settings.fullyRandom = v);
            AddToggle(root, "Auto Random Seed", settings.autoRandomSeed, v => settings.autoRandomSeed = v);
            root.Add(new Label("Seed"));
            root.Add(_seed = new Label(settings.seed.ToString()) { name = "seed" });
            root.Add(new Button(OnRandomSeedPressed) { text = "Random Seed" });
            for (int i = 0; i < settings.sectionSettings.Length; i++)
            {
                int index = i;
                var section = settings.sectionSettings[i];
                var tab = new Tab("Section " + (i + 1)) { name = "section" + i };
                root.Add(tab);
                AddToggle(tab, "Override Biome", section.overrideEnabled, v => section.overrideEnabled = v);
                var biome = new DropdownField("Biome", Enum.GetNames(typeof(BiomeType)).ToList(), (int)section.selectedBiomeType) { name = "biome" + i };
                biome.RegisterValueChangedCallback(e => OnBiomeChanged(index, e.newValue));
                tab.Add(biome);
                var variants = Biomes.Variants[section.selectedBiomeType].ToList();
                var variant = new DropdownField("Variant", variants, Math.Max(0, variants.IndexOf(section.selectedVariant))) { name = "variant" + i };
                variant.RegisterValueChangedCallback(e => OnBiomeVariantChanged(index, e.newValue));
                tab.Add(variant);
                tab.Add(new Label(About[section.selectedBiomeType]) { name = "about" + i });
                tab.Add(new Label(VariantText(section.selectedVariant)) { name = "layout" + i });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRandomSeedPressed()
        {
            Plugin.RandomiseSeed(Plugin.Instance.mapSettings);
            _seed.text = Plugin.Instance.mapSettings.seed.ToString();
            Plugin.SaveMapSettings();
        }

        /// <summary>A new biome for a section: its variants replace the old ones, starting at the default.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBiomeChanged(int section, string biome)
        {
            var settings = Plugin.Instance.mapSettings.sectionSettings[section];
            settings.selectedBiomeType = (BiomeType)Enum.Parse(typeof(BiomeType), biome);
            var variants = Biomes.Variants[settings.selectedBiomeType];
            settings.selectedVariant = variants[0];
            var root = uiDocument.rootVisualElement;
            var variant = root.Q<DropdownField>("variant" + section);
            variant.choices = variants.ToList();
            variant.SetValueWithoutNotify(variants[0]);
            root.Q<Label>("about" + section).text = About[settings.selectedBiomeType];
            root.Q<Label>("layout" + section).text = VariantText(variants[0]);
            Plugin.SaveMapSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBiomeVariantChanged(int section, string variant)
        {
            Plugin.Instance.mapSettings.sectionSettings[section].selectedVariant = variant;
            uiDocument.rootVisualElement.Q<Label>("layout" + section).text = VariantText(variant);
            Plugin.SaveMapSettings();
        }

        private static string VariantText(string variant) => variant == "Default" ? "Standard layout" : "More props per spawner";

        private static Toggle AddToggle(VisualElement parent, string label, bool value, Action<bool> set)
        {
            var toggle = new Toggle(label);
            toggle.SetValueWithoutNotify(value);
            toggle.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                Plugin.SaveMapSettings();
            });
            parent.Add(toggle);
            return toggle;
        }
    }
}
