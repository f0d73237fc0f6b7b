// Stand-in for the randomised-terrain add-on 1.2.0: map settings, its own room sync, view-ID hand-out and light-map baking setting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using Random = UnityEngine.Random;

namespace TerrainRandomiser
{
    public enum BiomeType { Shore, Tropics, Roots, Alpine, Mesa }

    public class SectionSettings
    {
        public BiomeType selectedBiomeType;
        public bool overrideEnabled;
        public string selectedVariant = "Default";
    }

    public class MapSettings
    {
        public bool enableRandomiser;
        public bool fullyRandom = true;
        public bool autoRandomSeed = true;
        public int seed = 1;
        /// <summary>One per randomisable map section, in map order.</summary>
        public SectionSettings[] sectionSettings =
        {
            new SectionSettings { selectedBiomeType = BiomeType.Shore },
            new SectionSettings { selectedBiomeType = BiomeType.Tropics },
            new SectionSettings { selectedBiomeType = BiomeType.Alpine },
        };
    }

    [BepInPlugin("com.snosz.terrainrandomiser", "TerrainRandomiser", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        public static ConfigEntry<bool> EnableLightMapBaking;
        /// <summary>Set while a quicksaved randomised run is being continued.</summary>
        public static bool hasQuickSave, loadingQuickSave;
        /// <summary>Host: the IDs it handed out to the generated views, in scan order.</summary>
        public static List<int> viewIDsToSend;
        /// <summary>Client: the generated views still waiting for the host's IDs, in scan order.</summary>
        public static List<PhotonView> viewsRequiringIDs;
        public static List<int> receivedViewIDs;
        public static bool awaitingViewIDs;

        /// <summary>The player's own settings, and the settings of the run being played (the host's).</summary>
        public MapSettings mapSettings;
        public MapSettings roomMapSettings;
        public PhotonPropertyManager photonManager;
        public RandomiserUIManager uiManager;

        private static string SettingsPath => Path.Combine(Paths.ConfigPath, "TerrainRandomiser", "mapSettings.json");

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            EnableLightMapBaking = Config.Bind("Generation", "EnableLightMapBaking", true,
                "Bake light maps after generating a randomised map (slower start; storms judge shelter from them).");
            mapSettings = File.Exists(SettingsPath) ? JsonConvert.DeserializeObject<MapSettings>(File.ReadAllText(SettingsPath)) : new MapSettings();
            photonManager = new PhotonPropertyManager("com.snosz.terrainrandomiser");
            photonManager.roomPropertyListeners["roomMapSettings"] = value =>
                roomMapSettings = value is string json ? JsonConvert.DeserializeObject<MapSettings>(json) : null;
            photonManager.roomPropertyListeners["propViews"] = value =>
            {
                receivedViewIDs = value is int[] ids ? ids.ToList() : null;
                if (awaitingViewIDs && receivedViewIDs != null) UpdateRequiredViewIDs();
            };
            photonManager.onJoinedRoomLocalPlayerCallbacks.Add(() =>
            {
                if (hasQuickSave && PhotonNetwork.IsMasterClient) SyncWithClients();
            });
            uiManager = gameObject.AddComponent<RandomiserUIManager>();
            new Harmony("com.snosz.terrainrandomiser").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("TerrainRandomiser 1.2.0 loaded.");
        }

        public static void RandomiseSeed(MapSettings settings)
        {
            settings.seed = Random.Range(1, int.MaxValue);
        }

        /// <summary>Every section gets a random biome and variant.</summary>
        public static void RandomiseAllSections(MapSettings settings)
        {
            foreach (var section in settings.sectionSettings)
            {
                section.overrideEnabled = true;
                section.selectedBiomeType = (BiomeType)Random.Range(0, Biomes.Variants.Count);
                RollVariant(section);
            }
        }

        /// <summary>The sections the player overrode keep their biome and get a random variant of it.</summary>
        public static void RandomiseOverrides(MapSettings settings)
        {
            foreach (var section in settings.sectionSettings.Where(s => s.overrideEnabled)) RollVariant(section);
        }

        private static void RollVariant(SectionSettings section)
        {
            var variants = Biomes.Variants[section.selectedBiomeType];
            section.selectedVariant = variants[Random.Range(0, variants.Length)];
        }

        public static void SaveMapSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(Instance.mapSettings, Formatting.Indented));
        }

        /// <summary>The host shares the run's settings with the room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncWithClients()
        {
            PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable
            {
                { "roomMapSettings", roomMapSettings == null ? null : JsonConvert.SerializeObject(roomMapSettings) }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendViewIDsToClients(List<int> ids)
        {
            PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable { { "propViews", ids.ToArray() } });
        }

        /// <summary>A client gives its waiting views the host's IDs, position by position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateRequiredViewIDs()
        {
            if (viewsRequiringIDs == null || receivedViewIDs == null) return;
            for (int i = 0; i < viewsRequiringIDs.Count && i < receivedViewIDs.Count; i++)
            {
                if (viewsRequiringIDs[i] != null) viewsRequiringIDs[i].ViewID = receivedViewIDs[i];
            }
            Log.LogInfo("Assigned " + Math.Min(viewsRequiringIDs.Count, receivedViewIDs.Count) + " view IDs from the host.");
            receivedViewIDs.Clear();
            viewsRequiringIDs = null;
            awaitingViewIDs = false;
        }
    }

    /// <summary>The add-on's room-property sync: listeners by property name, and callbacks once the local player has joined.</summary>
    public class PhotonPropertyManager : IInRoomCallbacks, IMatchmakingCallbacks
    {
        public readonly string modGUID;
        public readonly List<Action> onJoinedRoomLocalPlayerCallbacks = new List<Action>();
        public readonly Dictionary<string, Action<object>> roomPropertyListeners = new Dictionary<string, Action<object>>();

        public PhotonPropertyManager(string guid)
        {
            modGUID = guid;
            PhotonNetwork.AddCallbackTarget(this);
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            foreach (var listener in roomPropertyListeners.ToList())
                if (propertiesThatChanged.ContainsKey(listener.Key)) listener.Value(propertiesThatChanged[listener.Key]);
        }

        public void OnJoinedRoom()
        {
            OnRoomPropertiesUpdate(PhotonNetwork.CurrentRoom.CustomProperties);
            foreach (var callback in onJoinedRoomLocalPlayerCallbacks.ToList()) callback();
        }

        public void OnPlayerEnteredRoom(Player newPlayer) { }
        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnMasterClientSwitched(Player newMasterClient) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnLeftRoom() { }
    }
}
