/*
 * Confines the randomising terrain add-on to island runs. Install checks the add-on by reflection
 * and takes its Harmony patches off. It re-adds some of them behind this class's handlers or
 * TrGameplayGate, so they act only while TrSession.Active holds in the island scene. When the host
 * uses the boarding pass with the randomiser selected, StartPrefix rolls a copy of the settings
 * into a Round, and Launch publishes its token and settings as room properties before sending the
 * island-load RPC. RefreshRoom turns those properties into the current round on every client, and
 * scene changes or leaving retire it. Quicksave hooks write the round to a sidecar JSON file and
 * read it back into _restore for a short window, so a resumed run gets it again, even in a new
 * room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peak.Network;
using Peak.Network.NetCode;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// All state is static, and every entry point that checks Installed does nothing until Install
    /// has finished without an exception.
    /// </summary>
    internal static class TrCompatibility
    {
        /// <summary>
        /// Set to true only as the last step of a successful Install, and cleared again by
        /// Shutdown.
        /// </summary>
        internal static bool Installed { get; private set; }
        /// <summary>
        /// Null whenever ActiveRound resolves no round, so callers can use a null token to mean no
        /// randomised run is active here.
        /// </summary>
        internal static string Token => ActiveRound?.Token;

        /// <summary>
        /// One randomised run: Token tags its room properties and view IDs, Settings is a
        /// deserialised add-on settings object, and Room ties the round to the room it was
        /// published in.
        /// </summary>
        private sealed class Round
        {
            internal readonly string Token;
            internal readonly object Settings;
            /// <summary>
            /// Mutable because a round read from a quicksave starts with a null room and
            /// RefreshRoom attaches it once a room carries its token.
            /// </summary>
            internal Room Room;

            internal Round(string token, object settings, Room room)
            {
                Token = token;
                Settings = settings;
                Room = room;
            }
        }

        private const string Airport = "Airport";
        private const string Island = "WilIsland";
        /// <summary>
        /// Room property key for the settings JSON; Install removes the add-on's listener for it so
        /// that only RefreshRoom reads it.
        /// </summary>
        private const string SettingsKey = "roomMapSettings";
        private const string ViewsKey = "propViews";
        /// <summary>
        /// Stored next to ViewsKey so that FillViews accepts a view-ID list only when it was
        /// published for the current round's token.
        /// </summary>
        internal const string ViewsRunKey = "TR_propViewsRun";

        /// <summary>
        /// Reflection handles resolved by Install; the methods are invoked with a null target, so
        /// they are used as static methods.
        /// </summary>
        private static FieldInfo _localSettings;
        private static FieldInfo _enableRandom;
        private static FieldInfo _uiManager;
        private static FieldInfo _uiToggle;
        private static MethodInfo _randomSeed;
        private static MethodInfo _randomSections;
        private static MethodInfo _randomOverrides;
        private static MethodInfo _saveSettings;
        private static Type _settingsType;
        /// <summary>
        /// The add-on's plugin instance, the target for reading its instance fields such as
        /// mapSettings and uiManager.
        /// </summary>
        private static object _vendor;
        /// <summary>
        /// _round is the round in effect, _pending is a launch started but not yet departed, and
        /// _restore is a round read from the quicksave sidecar.
        /// </summary>
        private static Round _round, _pending, _restore;
        /// <summary>
        /// The last round retired in the current room; RefreshRoom ignores room properties that
        /// still show it, for example on a client that cannot clear them.
        /// </summary>
        private static Room _retiredRoom;
        private static string _retiredToken;
        /// <summary>
        /// Realtime deadline, set to 60 seconds after LoadSavedRun, beyond which _restore is no
        /// longer offered.
        /// </summary>
        private static float _restoreUntil;

        /// <summary>
        /// Returns _round only while it belongs to the current room. With no room at all, as
        /// between leaving and hosting during a resume, it falls back to _restore in the island
        /// scene while the restore window is open.
        /// </summary>
        private static Round ActiveRound
        {
            get
            {
                if (!Installed)
                    return null;
                var room = PhotonNetwork.CurrentRoom;
                if (_round != null && room != null && _round.Room == room)
                    return _round;
                if (room == null && RestorePending && SceneManager.GetActiveScene().name == Island)
                    return _restore;
                return null;
            }
        }

        private static bool GameplayActive
        {
            // True only in the island scene while TrSession.Active holds; this is the test that
            // the gated add-on patches run behind.
            get => TrSession.Active && SceneManager.GetActiveScene().name == Island;
        }

        private static bool RestorePending
        {
            // Needs a restored round, a quicksave load that the game says to use, and the
            // 60-second window from LoadSavedRun still open.
            get => _restore != null && Peak.Quicksave.ShouldUseSaveData && Time.realtimeSinceStartup < _restoreUntil;
        }

        /// <summary>
        /// Reads the add-on's local settings; before Install resolves _localSettings the value is
        /// null, and IsRandom(null) gives false.
        /// </summary>
        private static bool Selected => IsRandom(_localSettings?.GetValue(_vendor));

        /// <summary>
        /// Returns without changing anything unless the add-on is loaded, has an instance and has
        /// the exact version string checked below; Installed then stays false.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Plugin.TR_GUID, out var info)
                || info.Metadata.Version.ToString() != "1.2.0"
                || info.Instance == null)
            {
                return;
            }

            // Hands TrGameplayGate the island-and-session test it uses to decide whether the
            // forwarded add-on patches run.
            TrGameplayGate.Active = () => GameplayActive;
            var vendor = info.Instance;
            var vendorType = vendor.GetType();
            // A Harmony instance under the add-on's own ID, so patches put back by the rollback in
            // the catch are owned by that ID again.
            var local = new Harmony(Plugin.TR_GUID);
            // Undo records: detached holds removed add-on patches, and added holds patches this
            // class registered.
            var detached = new List<(MethodBase target, HarmonyPatchType kind, Patch patch)>();
            var added = new List<(MethodBase target, MethodInfo method)>();

            try
            {
                // Every member is resolved before anything is changed, so a missing one throws
                // into the catch with nothing to undo.
                _localSettings = RequiredField(vendorType, "mapSettings");
                _settingsType = _localSettings.FieldType;
                _enableRandom = RequiredField(_settingsType, "enableRandomiser");
                _uiManager = RequiredField(vendorType, "uiManager");
                _uiToggle = RequiredField(_uiManager.FieldType, "enableRandomiserToggle");
                _randomSeed = RequiredMethod(vendorType, "RandomiseSeed");
                _randomSections = RequiredMethod(vendorType, "RandomiseAllSections");
                _randomOverrides = RequiredMethod(vendorType, "RandomiseOverrides");
                _saveSettings = RequiredMethod(vendorType, "SaveMapSettings");

                var propertyField = RequiredField(vendorType, "photonManager");
                var propertyManager = propertyField.GetValue(vendor);
                // The add-on's property manager must exist and report the add-on's ID; otherwise
                // its listener collections below cannot be trusted.
                if (propertyManager == null
                    || (string)RequiredField(propertyManager.GetType(), "modGUID")
                        .GetValue(propertyManager) != Plugin.TR_GUID)
                {
                    throw new InvalidOperationException("TerrainRandomiser's property manager was not initialized.");
                }

                var listenersField = RequiredField(propertyManager.GetType(), "onJoinedRoomLocalPlayerCallbacks");
                var roomListenersField = RequiredField(propertyManager.GetType(), "roomPropertyListeners");
                var listeners = (IList)listenersField.GetValue(propertyManager);
                var roomListeners = (IDictionary)roomListenersField.GetValue(propertyManager);
                if (listeners == null || roomListeners == null)
                    throw new InvalidOperationException("TerrainRandomiser listeners unavailable.");

                // Turns the local randomiser flag off so the add-on's own flow stays idle;
                // StartPrefix works on a copy of the settings instead.
                _vendor = vendor;
                Disarm();

                // ToArray gathers all patches first, because the loop below unpatches targets,
                // which changes the patch info that Owned reads.
                var patches = Harmony.GetAllPatchedMethods()
                    .SelectMany(target => Owned(target))
                    .ToArray();
                // Both the boarding-start patch and the map-init patch must be present before any
                // patch is detached, as a check that the expected set was installed.
                if (!patches.Any(entry => entry.patch.PatchMethod.DeclaringType?.Name
                        == "BoardingPassStartGamePatch")
                    || !patches.Any(entry => entry.patch.PatchMethod.DeclaringType?.Name
                        == "MapHandlerInitializeMapPatch"))
                {
                    throw new InvalidOperationException("Expected TerrainRandomiser 1.2.0 patches were not installed.");
                }

                // Each add-on patch is handled by its class. Foreign-assembly patches and the
                // boarding-pass init patch stay in place. The boarding start is replaced by
                // StartPrefix, navigation and room-join patches are forwarded conditionally, and
                // terrain-generation patches go through TrGameplayGate. A small allowed set is
                // removed outright, and any other patch aborts the install.
                foreach (var owned in patches)
                {
                    var patch = owned.patch;
                    if (patch.PatchMethod.DeclaringType?.Assembly != vendorType.Assembly
                        || patch.PatchMethod.DeclaringType?.Name == "BoardingPassInitializePatch")
                    {
                        continue;
                    }

                    MethodInfo replacement = null;
                    if (patch.PatchMethod.DeclaringType?.Name == "BoardingPassStartGamePatch")
                        replacement = Handler(nameof(StartPrefix));
                    else if (patch.PatchMethod.DeclaringType?.Name == "NavHandler_LateUpdate_Patch")
                    {
                        // Keyed by the patched method, so NavigationPrefix can look up and call
                        // the add-on's own prefix through __originalMethod.
                        TrGameplayGate.Prefixes.Add(owned.target, patch.PatchMethod);
                        replacement = Handler(nameof(NavigationPrefix));
                    }
                    else if (patch.PatchMethod.DeclaringType?.Name == "OnJoinedRoomPatch")
                    {
                        TrGameplayGate.Postfixes.Add(owned.target, patch.PatchMethod);
                        replacement = Handler(nameof(RestoreViewsPostfix));
                    }
                    else if (patch.PatchMethod.DeclaringType?.Namespace == "TerrainRandomiser.TerrainGeneration"
                        && owned.kind != HarmonyPatchType.Transpiler)
                    {
                        // The gate calls a stored patch with at most the instance, so the only
                        // accepted parameter is __instance. A prefix must return bool, because its
                        // skip decision is passed on, and a postfix must return void.
                        var parameters = patch.PatchMethod.GetParameters();
                        if (parameters.Length > 1
                            || (parameters.Length == 1 && parameters[0].Name != "__instance")
                            || (owned.kind == HarmonyPatchType.Prefix && patch.PatchMethod.ReturnType != typeof(bool))
                            || (owned.kind == HarmonyPatchType.Postfix && patch.PatchMethod.ReturnType != typeof(void)))
                        {
                            throw new InvalidOperationException(
                                "Unexpected terrain patch signature: " + patch.PatchMethod);
                        }

                        if (owned.kind == HarmonyPatchType.Prefix)
                        {
                            TrGameplayGate.Prefixes.Add(owned.target, patch.PatchMethod);
                            replacement = AccessTools.Method(typeof(TrGameplayGate), nameof(TrGameplayGate.Prefix));
                        }
                        else if (owned.kind == HarmonyPatchType.Postfix)
                        {
                            TrGameplayGate.Postfixes.Add(owned.target, patch.PatchMethod);
                            replacement = AccessTools.Method(typeof(TrGameplayGate), nameof(TrGameplayGate.Postfix));
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Unexpected terrain patch kind: " + owned.kind);
                        }
                    }
                    else if (patch.PatchMethod.DeclaringType?.Name != "OnLobbyEnter"
                        && patch.PatchMethod.DeclaringType?.DeclaringType?.Name != "QuickSavePatches"
                        && patch.PatchMethod.DeclaringType?.Name != "RemoveDebugLogsPatch")
                    {
                        throw new InvalidOperationException("Unexpected TerrainRandomiser patch: " + patch.PatchMethod);
                    }

                    // The removal is recorded straight away, so the catch puts this patch back
                    // even if registering its replacement throws.
                    local.Unpatch(owned.target, patch.PatchMethod);
                    detached.Add(owned);
                    if (replacement != null)
                    {
                        // The replacement takes over the removed patch's priority and before/after
                        // lists, so it runs at the same point relative to other mods.
                        AddPatch(owned.target, owned.kind, replacement, patch.priority, patch.before, patch.after);
                    }
                }

                var sync = RequiredMethod(vendorType, "SyncWithClients");
                // KeepSessionSync always returns false, so the add-on's own client sync never
                // runs; room properties carry the settings instead.
                AddPatch(sync, HarmonyPatchType.Prefix, Handler(nameof(KeepSessionSync)), Priority.Normal, null, null);

                var views = RequiredMethod(vendorType, "SendViewIDsToClients");
                // Replaces the add-on's view-ID send with PublishViews, which writes the IDs to
                // room properties tagged with the round token.
                AddPatch(views, HarmonyPatchType.Prefix, Handler(nameof(PublishViews)), Priority.Last, null, null);

                var load = RequiredMethod(typeof(Peak.Quicksave), "LoadSavedGameScene");
                // Runs before the game loads a quicksaved scene, so _restore is ready before the
                // island and any new room exist.
                AddPatch(load, HarmonyPatchType.Prefix, Handler(nameof(LoadSavedRun)), Priority.Normal, null, null);

                var save = RequiredMethod(typeof(Peak.Quicksave), "SaveNow");
                AddPatch(save, HarmonyPatchType.Postfix, Handler(nameof(SaveRun)), Priority.Normal, null, null);

                var host = RequiredMethod(typeof(Peak.Network.NetworkingUtilities), "HostRoomOptions");
                // Lets a room hosted during a resume start out with the restored round's
                // properties.
                AddPatch(host, HarmonyPatchType.Postfix, Handler(nameof(IncludeRestoreInNewRoom)), Priority.Normal, null, null);

                var seedUi = RequiredMethod(_uiManager.FieldType, "OnRandomSeedPressed");
                // The prefix saves UnityEngine.Random's state and the finalizer restores it, even
                // if the handler throws, so pressing the seed button leaves the global random
                // sequence unchanged.
                AddPatch(seedUi, HarmonyPatchType.Prefix, Handler(nameof(SeedUiPrefix)), Priority.Normal, null, null);
                AddPatch(seedUi, HarmonyPatchType.Finalizer, Handler(nameof(SeedUiFinalizer)), Priority.Normal, null, null);

                var nativeStart = RequiredMethod(typeof(AirportCheckInKiosk), "LoadIslandMaster");
                // Blocks the game's own island load while a launch is pending, so only Launch's
                // RPC starts the island.
                AddPatch(nativeStart, HarmonyPatchType.Prefix, Handler(nameof(AllowNativeLaunch)), Priority.Normal, null, null);

                // Walks backwards because RemoveAt shifts later entries; only delegates whose
                // method comes from the add-on's assembly are removed.
                for (var i = listeners.Count - 1; i >= 0; i--)
                {
                    if (listeners[i] is Delegate listener
                        && listener.Method.DeclaringType?.Assembly == vendorType.Assembly)
                    {
                        listeners.RemoveAt(i);
                    }
                }
                // With these entries removed, room property changes under the settings and view
                // keys no longer reach the add-on.
                roomListeners.Remove(SettingsKey);
                roomListeners.Remove(ViewsKey);

                Installed = true;
                // Subscribed only after success, so scene changes retire rounds only when the
                // install is complete.
                SceneManager.activeSceneChanged += OnActiveSceneChanged;
                Plugin.Log.LogInfo("TerrainRandomiser 1.2.0 gameplay scoped by RandomTerrainEnhance.");
            }
            catch (Exception error)
            {
                // Rollback: removes this class's patches, puts each detached add-on patch back
                // under the add-on's ID with its original ordering, and empties the gate tables.
                foreach (var item in added)
                    harmony.Unpatch(item.target, item.method);
                foreach (var item in detached)
                    Register(local, item.target, item.kind, item.patch.PatchMethod,
                        item.patch.priority, item.patch.before, item.patch.after);
                TrGameplayGate.Prefixes.Clear();
                TrGameplayGate.Postfixes.Clear();
                Plugin.Log.LogWarning("TerrainRandomiser isolation could not be installed: " + error);
            }

            // Records target and method only after Register returns, so the catch unpatches only
            // what was actually registered.
            void AddPatch(MethodBase target, HarmonyPatchType kind, MethodInfo method, int priority = Priority.Normal,
                string[] before = null, string[] after = null)
            {
                Register(harmony, target, kind, method, priority, before, after);
                added.Add((target, method));
            }
        }

        /// <summary>
        /// Lazily yields every prefix, postfix, transpiler and finalizer on the target owned by the
        /// add-on's ID, tagged with its kind; a method with no patch info yields nothing.
        /// </summary>
        private static IEnumerable<(MethodBase target, HarmonyPatchType kind, Patch patch)> Owned(MethodBase target)
        {
            var info = Harmony.GetPatchInfo(target);
            if (info == null)
                yield break;
            foreach (var patch in info.Prefixes
                .Where(p => p.owner == Plugin.TR_GUID))
                yield return (target, HarmonyPatchType.Prefix, patch);
            foreach (var patch in info.Postfixes
                .Where(p => p.owner == Plugin.TR_GUID))
                yield return (target, HarmonyPatchType.Postfix, patch);
            foreach (var patch in info.Transpilers
                .Where(p => p.owner == Plugin.TR_GUID))
                yield return (target, HarmonyPatchType.Transpiler, patch);
            foreach (var patch in info.Finalizers
                .Where(p => p.owner == Plugin.TR_GUID))
                yield return (target, HarmonyPatchType.Finalizer, patch);
        }

        /// <summary>
        /// Turns a failed lookup into an exception, so any missing member ends up in Install's
        /// single catch.
        /// </summary>
        private static FieldInfo RequiredField(Type type, string name)
        {
            return AccessTools.Field(type, name)
                ?? throw new MissingFieldException(type.FullName, name);
        }

        private static MethodInfo RequiredMethod(Type type, string name)
        {
            return AccessTools.Method(type, name)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Resolves one of this class's private handlers by name; the callers pass nameof, so
        /// renaming a handler cannot leave a stale string.
        /// </summary>
        private static MethodInfo Handler(string name)
        {
            return RequiredMethod(typeof(TrCompatibility), name);
        }

        /// <summary>
        /// Wraps the method with the given priority and ordering lists; a kind outside the four
        /// handled cases registers nothing.
        /// </summary>
        private static void Register(Harmony harmony, MethodBase target, HarmonyPatchType kind, MethodInfo method,
            int priority, string[] before, string[] after)
        {
            var patch = new HarmonyMethod(method)
            {
                priority = priority,
                before = before,
                after = after
            };
            switch (kind)
            {
                case HarmonyPatchType.Prefix: harmony.Patch(target, prefix: patch); break;
                case HarmonyPatchType.Postfix: harmony.Patch(target, postfix: patch); break;
                case HarmonyPatchType.Transpiler: harmony.Patch(target, transpiler: patch); break;
                case HarmonyPatchType.Finalizer: harmony.Patch(target, finalizer: patch); break;
            }
        }

        /// <summary>
        /// The original always runs except for the host in the airport with the randomiser
        /// selected; there the add-on's navigation prefix is called and its bool decides. A
        /// non-host client, for example, returns true without calling the add-on.
        /// </summary>
        private static bool NavigationPrefix(MethodBase __originalMethod)
        {
            return !Selected
                || !PhotonNetwork.IsMasterClient
                || SceneManager.GetActiveScene().name != Airport
                || (bool)TrGameplayGate.Invoke(TrGameplayGate.Prefixes[__originalMethod], null);
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the finalizer below, which restores the
        /// captured random state.
        /// </summary>
        private static void SeedUiPrefix(out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
        }

        private static void SeedUiFinalizer(UnityEngine.Random.State __state)
        {
            UnityEngine.Random.state = __state;
        }

        private static bool AllowNativeLaunch()
        {
            // Returning false skips LoadIslandMaster, so a pending randomised launch cannot race
            // the game's own island load.
            return _pending == null;
        }

        /// <summary>
        /// Returns true to let the normal start run, or false to swallow it. A host with the
        /// randomiser selected gets false while a launch is pending, a load is running, the kiosk
        /// or room is missing, the scene is not the airport, or a custom map is offered.
        /// </summary>
        private static bool StartPrefix(BoardingPass __instance)
        {
            if (!Installed || !PhotonNetwork.IsMasterClient || !Selected)
                return true;
            if (_pending != null
                || LoadingScreenHandler.loading
                || __instance.kiosk == null
                || SceneManager.GetActiveScene().name != Airport
                || PhotonNetwork.CurrentRoom == null
                || CustomMapOffered())
            {
                return false;
            }

            // Serialising and deserialising yields a separate settings object, so the
            // randomisation below does not change the add-on's local settings.
            var settings = Deserialize(JsonConvert.SerializeObject(_localSettings.GetValue(_vendor)));
            if (!IsRandom(settings))
                return true;

            _saveSettings.Invoke(null, null);
            // The add-on's randomisers consume UnityEngine.Random; restoring the prior state in
            // finally keeps the game's sequence as it was, even if an invoke throws.
            var previous = UnityEngine.Random.state;
            try
            {
                // With fullyRandom set, the copy is reseeded and every section is randomised.
                // Otherwise it is reseeded only when autoRandomSeed is set, and then only the
                // overrides are randomised. For example, fullyRandom false with autoRandomSeed
                // true calls RandomiseSeed, then RandomiseOverrides.
                var fully = ReadFlag(settings, "fullyRandom");
                if (fully || ReadFlag(settings, "autoRandomSeed"))
                    _randomSeed.Invoke(null, new[] { settings });
                (fully ? _randomSections : _randomOverrides).Invoke(null, new[] { settings });
            }
            finally
            {
                UnityEngine.Random.state = previous;
            }

            // The token is a new GUID in "N" format, 32 hex digits, and is unique to this launch.
            _pending = new Round(Guid.NewGuid().ToString("N"), settings, PhotonNetwork.CurrentRoom);
            // The local flag is turned off again after the copy is taken, so the add-on's own code
            // never sees randomisation enabled outside a round.
            Disarm();
            Plugin.Instance.StartCoroutine(Launch(_pending, __instance));
            return false;
        }

        /// <summary>
        /// True when TcSession owns the map, or when the room holds a non-empty TC_round string
        /// together with a non-empty TC_mapData_v2 byte array; with no room, both property tests
        /// are false.
        /// </summary>
        private static bool CustomMapOffered()
        {
            var properties = PhotonNetwork.CurrentRoom?.CustomProperties;
            return TcSession.OwnsMap()
                || properties?["TC_round"] is string custom
                && custom.Length > 0
                && properties["TC_mapData_v2"] is byte[] bytes
                && bytes.Length > 0;
        }

        private static bool ReadFlag(object settings, string name)
        {
            // The field is looked up on every call and throws if it is missing; a non-bool or
            // false value reads as false.
            return RequiredField(_settingsType, name).GetValue(settings) is bool enabled && enabled;
        }

        private static bool IsRandom(object settings)
        {
            // Null settings, or a non-bool flag value, count as not random.
            return settings != null && _enableRandom.GetValue(settings) is bool value && value;
        }

        private static object Deserialize(string json)
        {
            // Throws JsonException on malformed JSON, which RefreshRoom catches for room data.
            return JsonConvert.DeserializeObject(json, _settingsType);
        }

        private static Hashtable Options(Round run)
        {
            // The two properties that announce a round; Launch and IncludeRestoreInNewRoom both
            // use this same set.
            var values = new Hashtable();
            values.Add(TrSession.RoomKey, run.Token);
            values.Add(SettingsKey, JsonConvert.SerializeObject(run.Settings));
            return values;
        }

        private static string RoomToken()
        {
            // Null when there is no room or when the property is missing or not a string.
            return PhotonNetwork.CurrentRoom?.CustomProperties?[TrSession.RoomKey] as string;
        }

        /// <summary>
        /// Writes only when a value is currently on, so calling this repeatedly changes nothing
        /// further.
        /// </summary>
        private static void Disarm()
        {
            var value = _localSettings.GetValue(_vendor);
            if (IsRandom(value))
                _enableRandom.SetValue(value, false);
            var ui = _uiManager.GetValue(_vendor);
            if (ui != null && _uiToggle.GetValue(ui) is Toggle toggle && toggle.value)
                toggle.value = false;
        }

        /// <summary>
        /// Brings _round in line with the current room's properties. It ignores the round it just
        /// retired, retires on a room scene other than the airport or island, and clears when the
        /// token or settings are absent. It adopts a new round when the token changes. When
        /// refreshViews is set, it can also hand view IDs to the add-on.
        /// </summary>
        internal static void RefreshRoom(bool refreshViews = false)
        {
            if (!Installed)
                return;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return;
            var token = RoomToken();
            // A retired round stays ignored for as long as the room shows the same token, for
            // example when this client is not the host and cannot clear the properties.
            if (_retiredRoom == room && token == _retiredToken)
                return;
            // A missing or empty scene name counts as compatible and falls through to the checks
            // below.
            var scene = room.CustomProperties["curScn"] as string;
            if (!string.IsNullOrEmpty(scene) && scene != Airport && scene != Island)
            {
                if (_round != null)
                    Retire(_round);
                return;
            }

            if (string.IsNullOrEmpty(token)
                || !(room.CustomProperties[SettingsKey] is string json))
            {
                // A pending launch in this room keeps its round, because Launch sets it before its
                // own properties have arrived.
                if (_pending == null || _pending.Room != room)
                    SetRound(null);
                return;
            }

            if (_round == null || _round.Room != room || _round.Token != token)
            {
                try
                {
                    var settings = Deserialize(json);
                    if (!IsRandom(settings))
                    {
                        SetRound(null);
                        return;
                    }
                    // A token matching the quicksaved round reuses that object, and keepViews then
                    // spares its view state from being reset.
                    var round = _restore?.Token == token ? _restore : new Round(token, settings, room);
                    round.Room = room;
                    SetRound(round, round == _restore);
                }
                catch (JsonException error)
                {
                    // Malformed settings JSON is logged and the current round is left as it was.
                    Plugin.Log.LogWarning("Invalid random terrain settings for active room: " + error.Message);
                    return;
                }
            }

            // Only when the add-on's awaiting flag, read through Targets.TR, is true and FillViews
            // has copied a matching list is the add-on told to apply the view IDs.
            if (refreshViews && Targets.TR.FAwaitingViewIDs?.GetValue(null) is bool awaiting && awaiting && FillViews())
                Targets.TR.MUpdateRequiredViewIDs?.Invoke(_vendor, null);
        }

        /// <summary>
        /// Refreshes the round first, then, only in island gameplay, pushes the round's settings
        /// and the published view IDs to the add-on.
        /// </summary>
        internal static void PrepareMap()
        {
            if (!Installed)
                return;
            RefreshRoom();
            if (!GameplayActive)
                return;
            RestoreMapSettings();
            FillViews();
        }

        internal static void RestoreMapSettings()
        {
            if (GameplayActive)
                Targets.TR.SetRoomMapSettingsRaw(ActiveRound.Settings);
        }

        /// <summary>
        /// Only non-host clients in gameplay take view IDs, and only when the stored run key equals
        /// the current token; a new list is handed over, not the property array.
        /// </summary>
        private static bool FillViews()
        {
            if (PhotonNetwork.IsMasterClient || !GameplayActive)
                return false;
            var properties = PhotonNetwork.CurrentRoom?.CustomProperties;
            if (!Equals(properties?[ViewsRunKey], Token)
                || !(properties?[ViewsKey] is int[] views))
            {
                return false;
            }
            Targets.TR.FReceivedViewIDs?.SetValue(null, new List<int>(views));
            return true;
        }

        /// <summary>
        /// Setting the same round again does nothing, so repeated refreshes do not wipe view state.
        /// A null run clears the add-on's room settings, and unless keepViews is set, all four view
        /// fields are reset.
        /// </summary>
        private static void SetRound(Round run, bool keepViews = false)
        {
            if (_round == run)
                return;
            _round = run;
            Targets.TR.SetRoomMapSettingsRaw(run?.Settings);
            if (keepViews)
                return;
            Targets.TR.FViewIDsToSend?.SetValue(null, null);
            Targets.TR.FViewsRequiringIDs?.SetValue(null, null);
            Targets.TR.FReceivedViewIDs?.SetValue(null, null);
            Targets.TR.FAwaitingViewIDs?.SetValue(null, false);
        }

        /// <summary>
        /// Only a round belonging to the current room is remembered as retired and cleared from
        /// properties, and only the host writes. Online, the expected TR_activeRun value makes the
        /// clear apply only while the room still holds this token, so a newer round is not erased;
        /// offline, no check is passed.
        /// </summary>
        private static void Retire(Round run)
        {
            if (_round == run)
                SetRound(null);
            if (run.Room != PhotonNetwork.CurrentRoom)
                return;
            _retiredRoom = run.Room;
            _retiredToken = run.Token;
            if (!PhotonNetwork.IsMasterClient)
                return;
            run.Room.SetCustomProperties(new Hashtable
            {
                { TrSession.RoomKey, null },
                { SettingsKey, null },
                { ViewsRunKey, null },
                { ViewsKey, null }
            }, PhotonNetwork.OfflineMode ? null : new Hashtable { { TrSession.RoomKey, run.Token } });
        }

        /// <summary>
        /// Entering the island keeps the round. Moving to any other scene retires it, turns the
        /// local randomiser off and drops any restore.
        /// </summary>
        private static void OnActiveSceneChanged(Scene previous, Scene next)
        {
            if (next.name == Island)
                return;
            if (_round != null)
                Retire(_round);
            Disarm();
            ForgetRestore();
        }

        /// <summary>
        /// Unlike Retire, this also forgets the retired room and token, so a later room starts with
        /// no memory of them.
        /// </summary>
        internal static void LeaveRoom()
        {
            if (!Installed)
                return;
            _pending = null;
            ForgetRestore();
            _retiredRoom = null;
            _retiredToken = null;
            SetRound(null);
            Disarm();
        }

        internal static void Shutdown()
        {
            if (!Installed)
                return;
            // Unsubscribed before resetting, so no scene change can act on state that is being
            // torn down.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            LeaveRoom();
            Installed = false;
        }

        private static void ForgetRestore()
        {
            // Returns early when there is nothing to restore. Otherwise it also clears the two
            // static quicksave flags on the add-on that LoadSavedRun set.
            if (_restore == null)
                return;
            _restore = null;
            var vendorType = _vendor.GetType();
            RequiredField(vendorType, "hasQuickSave").SetValue(null, false);
            RequiredField(vendorType, "loadingQuickSave").SetValue(null, false);
        }

        /// <summary>
        /// Always skips the add-on's SyncWithClients, because clients read the settings from room
        /// properties.
        /// </summary>
        private static bool KeepSessionSync()
        {
            return false;
        }

        /// <summary>
        /// __0 is the list passed to SendViewIDsToClients. The host in gameplay publishes it with
        /// the round token, using the same token check as Retire. The add-on's own send is always
        /// skipped.
        /// </summary>
        private static bool PublishViews(List<int> __0)
        {
            var token = Token;
            var room = PhotonNetwork.CurrentRoom;
            if (token != null && GameplayActive && room != null && PhotonNetwork.IsMasterClient && __0 != null)
            {
                room.SetCustomProperties(new Hashtable
                {
                    { ViewsRunKey, token },
                    { ViewsKey, __0.ToArray() }
                }, PhotonNetwork.OfflineMode ? null : new Hashtable { { TrSession.RoomKey, token } });
            }
            return false;
        }

        /// <summary>
        /// Runs after the room-join method and first refreshes the round. The add-on's own join
        /// postfix runs only for the host in gameplay while the quicksaved round is active, and
        /// only once, because ForgetRestore then drops it.
        /// </summary>
        private static void RestoreViewsPostfix(MethodBase __originalMethod, object __instance)
        {
            RefreshRoom();
            if (!GameplayActive || _restore == null || _round != _restore || !PhotonNetwork.IsMasterClient)
                return;
            TrGameplayGate.Invoke(TrGameplayGate.Postfixes[__originalMethod], __instance);
            ForgetRestore();
        }

        /// <summary>
        /// Applies only during a resume in the island scene. The new room starts out carrying the
        /// restored token and settings, so RefreshRoom matches them to _restore by token.
        /// </summary>
        private static void IncludeRestoreInNewRoom(RoomOptions __result)
        {
            if (!RestorePending || SceneManager.GetActiveScene().name != Island)
                return;
            if (__result.CustomRoomProperties == null)
                __result.CustomRoomProperties = new Hashtable();
            foreach (DictionaryEntry entry in Options(_restore))
                __result.CustomRoomProperties[entry.Key] = entry.Value;
        }

        /// <summary>
        /// The sidecar file in Unity's persistent data path, written next to the game's quicksave.
        /// </summary>
        private static string SavePath
        {
            get => System.IO.Path.Combine(Application.persistentDataPath, "trquicksave.peak");
        }

        /// <summary>
        /// A previous restore is dropped first. A new one is set only when save data is in use, the
        /// sidecar exists, the saved level is the island, and the sidecar's runId parses to the
        /// same GUID as the game's saved run ID.
        /// </summary>
        private static void LoadSavedRun()
        {
            ForgetRestore();
            if (!Peak.Quicksave.ShouldUseSaveData || !System.IO.File.Exists(SavePath))
                return;
            try
            {
                if (Peak.Quicksave.SavedRun.levelName != Island
                    || !Guid.TryParse(Peak.Quicksave.SavedRunId, out var saved))
                {
                    return;
                }
                var document = JsonConvert.DeserializeObject<JObject>(System.IO.File.ReadAllText(SavePath));
                if (!Guid.TryParse((string)document?["runId"], out var runId) || runId != saved)
                    return;
                var settings = document["mapSettings"]?.ToObject(_settingsType);
                if (!IsRandom(settings))
                    return;
                // A sidecar without a token falls back to the saved run GUID in "N" format, so the
                // token stays stable across loads.
                var token = (string)document["randomRunToken"];
                _restore = new Round(string.IsNullOrEmpty(token) ? saved.ToString("N") : token, settings, null);
                _restoreUntil = Time.realtimeSinceStartup + 60f;
                var vendorType = _vendor.GetType();
                RequiredField(vendorType, "loadingQuickSave").SetValue(null, true);
                RequiredField(vendorType, "hasQuickSave").SetValue(null, true);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Random terrain quicksave sidecar could not be read: " + error.Message);
            }
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped SaveNow; then, or for a non-host or a
        /// missing or empty run ID, nothing is written.
        /// </summary>
        private static void SaveRun(bool __runOriginal)
        {
            var run = ActiveRound;
            if (!__runOriginal || run == null || !GameplayActive
                || !Peak.Network.NetCode.Session.IsHost || RunManager.Instance == null
                || RunManager.Instance.RunId == Guid.Empty)
            {
                return;
            }
            try
            {
                // The JSON goes to a temporary file first and only then replaces or takes the
                // place of the sidecar, so a failed write does not overwrite the existing one.
                var path = SavePath + ".tmp";
                System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(new
                {
                    runId = RunManager.Instance.RunId.ToString(),
                    randomRunToken = run.Token,
                    mapSettings = run.Settings
                }));
                if (System.IO.File.Exists(SavePath))
                    System.IO.File.Replace(path, SavePath, null);
                else
                    System.IO.File.Move(path, SavePath);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Random terrain quicksave sidecar could not be saved: " + error.Message);
            }
        }

        /// <summary>
        /// Launch sequence: set the round locally, publish its properties, then wait up to 2
        /// seconds for the token to show in the room and Plugin.PrepareRun(false) to succeed. If
        /// that fails, it calls PrepareRun(true) once and waits up to 1 more second, then sends the
        /// island-load RPC. Each wait aborts as soon as StillLaunching fails.
        /// </summary>
        private static IEnumerator Launch(Round run, BoardingPass boardingPass)
        {
            // The airport scene's handle is captured so that any reload, even of the same scene,
            // stops the launch.
            var airportHandle = SceneManager.GetActiveScene().handle;
            var departed = false;
            var published = false;

            bool StillLaunching()
            {
                return _pending == run
                    && run.Room == PhotonNetwork.CurrentRoom
                    && PhotonNetwork.IsMasterClient
                    && SceneManager.GetActiveScene().handle == airportHandle
                    && boardingPass != null
                    && boardingPass.isOpen
                    && boardingPass.kiosk != null
                    && !LoadingScreenHandler.loading
                    && !CustomMapOffered();
            }

            bool RoomPrepared()
            {
                return RoomToken() == run.Token
                    && Plugin.PrepareRun(false);
            }

            try
            {
                SetRound(run);
                // SetCustomProperties reports false when the properties were not sent; nothing was
                // published then, and finally only drops the local round.
                published = run.Room.SetCustomProperties(Options(run), null);
                if (!published)
                    yield break;
                var prepareDeadline = Time.realtimeSinceStartup + 2f;
                while (StillLaunching() && !RoomPrepared() && Time.realtimeSinceStartup < prepareDeadline)
                    yield return null;
                if (!StillLaunching())
                    yield break;
                if (!RoomPrepared())
                {
                    // The forced preparation is tried only once the room shows this token.
                    if (RoomToken() == run.Token)
                        Plugin.PrepareRun(true);
                    var settleDeadline = Time.realtimeSinceStartup + 1f;
                    while (StillLaunching() && !RoomPrepared() && Time.realtimeSinceStartup < settleDeadline)
                        yield return null;
                }
                if (!StillLaunching() || !RoomPrepared())
                    yield break;

                // Custom runs always use ascent 0; other runs take the boarding pass's selected
                // ascent.
                var ascent = RunSettings.IsCustomRun ? 0 : boardingPass.ascentIndex;
                boardingPass.kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All,
                    Island, ascent, RunSettings.GetSerializedRunSettings());
                // departed records whether loading had started by the time the RPC call returned;
                // that decides the cleanup below.
                departed = LoadingScreenHandler.loading;
            }
            finally
            {
                // Runs after every early exit as well as after the RPC. It clears _pending only if
                // it still refers to this run, and retires a run that never departed, clearing its
                // room properties if it had published them.
                if (_pending == run)
                    _pending = null;
                if (!departed)
                {
                    if (published)
                        Retire(run);
                    else if (_round == run)
                        SetRound(null);
                    Plugin.Log.LogWarning("Random terrain launch canceled before departure.");
                }
            }
        }
    }
}
