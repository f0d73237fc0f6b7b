// Stand-in for the legacy Chinese-UI add-on of the randomised-terrain add-on: it patches the settings screen with its own texts.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TerrainRandomiser;
using UnityEngine.UIElements;

namespace TerrainRandomiser_ZH
{
    [BepInPlugin("com.aiaemod.terrainrandomiser_zh", "TerrainRandomiser_ZH", "0.9.0")]
    [BepInDependency("com.snosz.terrainrandomiser")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.aiaemod.terrainrandomiser_zh").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Chinese texts for the TerrainRandomiser screen ready.");
        }
    }

    [HarmonyPatch(typeof(RandomiserUIManager), nameof(RandomiserUIManager.SetupBindings))]
    internal static class SetupBindingsPatch
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Terrain Randomiser", "地形随机器（汉化版）" }, { "Enable Randomiser", "开启随机地形" }, { "Fully Random", "全部随机" },
            { "Auto Random Seed", "自动随机种子" }, { "Seed", "种子号" }, { "Random Seed", "换个种子" }, { "Override Biome", "覆盖生态" },
            { "Biome", "生态" }, { "Variant", "变种" }, { "Section 1", "第一段" }, { "Section 2", "第二段" }, { "Section 3", "第三段" },
        };

        private static void Postfix(RandomiserUIManager __instance) => Translate(__instance.uiDocument.rootVisualElement);

        private static void Translate(VisualElement element)
        {
            switch (element)
            {
                case Toggle toggle: toggle.label = Zh(toggle.label); break;
                case DropdownField dropdown: dropdown.label = Zh(dropdown.label); break;
                case Tab tab: tab.label = Zh(tab.label); break;
                case TextElement text: text.text = Zh(text.text); break;
            }
            foreach (var child in element.Children().ToList()) Translate(child);
        }

        private static string Zh(string text) => text != null && Texts.TryGetValue(text, out var zh) ? zh : text;
    }
}
