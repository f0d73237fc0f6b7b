// Stand-in for the randomised-terrain add-on's generation: its launch patch, the island build from the run's settings and seed, and the view-ID hand-out.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TerrainRandomiser
{
    /// <summary>Each biome's variants (the first is the default) and content, in the game's content notation.</summary>
    public static class Biomes
    {
        public static readonly Dictionary<BiomeType, string[]> Variants = new Dictionary<BiomeType, string[]>
        {
            { BiomeType.Shore, new[] { "Default", "SnakeBeach", "RedBeach" } },
            { BiomeType.Tropics, new[] { "Default", "JellyHell", "SkyJungle" } },
            { BiomeType.Roots, new[] { "Default", "Deep Woods", "Clearcut" } },
            { BiomeType.Alpine, new[] { "Default", "GeyserHell" } },
            { BiomeType.Mesa, new[] { "Default", "CactusForest", "DynamiteHell" } },
        };

        private static readonly Dictionary<BiomeType, string[]> Content = new Dictionary<BiomeType, string[]>
        {
            { BiomeType.Shore, new[] { "Palms", "Driftwood", "Luggage*", "Coconuts+", "!Statue" } },
            { BiomeType.Tropics, new[] { "Bushes", "Monsteras", "Luggage*", "Berries+", "!Statue" } },
            { BiomeType.Roots, new[] { "Shroom Spawners", "Root Spawner", "Luggage*", "!Statue", "!+Napberry" } },
            { BiomeType.Alpine, new[] { "Pine", "Ice_DeadTree", "Luggage*", "!Statue", "!+Winterberry", "!+Winterberry" } },
            { BiomeType.Mesa, new[] { "Cacti", "Dynamite*", "Luggage*", "!Statue" } },
        };

        /// <summary>
        /// Replaces the content of every overridden section with its biome's, then runs the new spawners from the
        /// run's seed; each later variant adds a prop per spawner. False when no section was overridden.
        /// </summary>
        public static bool Generate(MapHandler map, MapSettings settings)
        {
            Random.InitState(settings.seed);
            bool any = false;
            for (int i = 0; i < settings.sectionSettings.Length && i < map.segments.Length; i++)
            {
                var section = settings.sectionSettings[i];
                if (!section.overrideEnabled) continue;
                var parent = map.segments[i].segmentParent;
                var old = parent.Find("Content");
                if (old != null) Object.DestroyImmediate(old.gameObject);
                int variant = System.Array.IndexOf(Variants[section.selectedBiomeType], section.selectedVariant);
                var content = GameScenes.SpawnContent(parent, Content[section.selectedBiomeType], 3 + System.Math.Max(0, variant));
                foreach (var spawner in content.GetComponentsInChildren<PropSpawner>(true)) spawner.ExecuteImmediately();
                any = true;
            }
            Plugin.Log.LogInfo("Generated the island from seed " + settings.seed + ": " +
                string.Join(", ", settings.sectionSettings.Select(s => s.overrideEnabled ? s.selectedBiomeType + "/" + s.selectedVariant : "vanilla")));
            return any;
        }
    }

    /// <summary>The host rolls the run's settings from its own when it starts a randomised run, and shares them.</summary>
    [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.StartGame))]
    internal static class BoardingPassStartGamePatch
    {
        private static bool Prefix()
        {
            var plugin = Plugin.Instance;
            if (!PhotonNetwork.IsMasterClient) return true;
            var settings = JsonConvert.DeserializeObject<MapSettings>(JsonConvert.SerializeObject(plugin.mapSettings));
            if (settings.enableRandomiser)
            {
                if (settings.fullyRandom || settings.autoRandomSeed) Plugin.RandomiseSeed(settings);
                if (settings.fullyRandom) Plugin.RandomiseAllSections(settings);
                else Plugin.RandomiseOverrides(settings);
            }
            plugin.roomMapSettings = settings.enableRandomiser ? settings : null;
            plugin.SyncWithClients();
            return true;
        }
    }

    /// <summary>A host that continued a quicksaved run sends the island's view IDs again into its new room.</summary>
    [HarmonyPatch(typeof(NetworkConnector), nameof(NetworkConnector.OnJoinedRoom))]
    internal static class OnJoinedRoomPatch
    {
        private static void Postfix()
        {
            if (Plugin.loadingQuickSave && PhotonNetwork.IsMasterClient && Plugin.viewIDsToSend != null)
                Plugin.Instance.SendViewIDsToClients(Plugin.viewIDsToSend);
        }
    }
}

namespace TerrainRandomiser.TerrainGeneration
{
    /// <summary>Builds the island from the run's settings before the map initialises, and hands out view IDs after.</summary>
    [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
    internal static class MapHandlerInitializeMapPatch
    {
        private static bool _generated;

        private static bool Prefix(MapHandler __instance)
        {
            var settings = Plugin.Instance.roomMapSettings;
            _generated = settings != null && settings.enableRandomiser && Biomes.Generate(__instance, settings);
            return true;
        }

        private static void Postfix()
        {
            if (!_generated) return;
            _generated = false;
            MapHandlerPatches.HandleUnassignedViews();
            if (Plugin.EnableLightMapBaking.Value) Plugin.Log.LogInfo("Baking light maps for the generated island.");
        }
    }

    public static class MapHandlerPatches
    {
        /// <summary>
        /// Collects the map's views without an ID in hierarchy order. The host (or offline player) allocates an ID for
        /// each and sends the list; a client maps the host's list by position, now or once it arrives.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleUnassignedViews()
        {
            var map = Singleton<MapHandler>.Instance;
            if (map == null) return;
            var views = map.GetComponentsInChildren<PhotonView>(true).Where(v => v.ViewID == 0).ToList();
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Plugin.viewIDsToSend = new List<int>();
                foreach (var view in views)
                {
                    view.ViewID = PhotonNetwork.AllocateViewID(true);
                    Plugin.viewIDsToSend.Add(view.ViewID);
                }
                Plugin.Log.LogInfo("Allocated " + views.Count + " view IDs for the generated island.");
                Plugin.Instance.SendViewIDsToClients(Plugin.viewIDsToSend);
                return;
            }
            Plugin.viewsRequiringIDs = views;
            if (Plugin.receivedViewIDs != null && Plugin.receivedViewIDs.Count > 0) Plugin.Instance.UpdateRequiredViewIDs();
            else Plugin.awaitingViewIDs = true;
        }
    }
}
