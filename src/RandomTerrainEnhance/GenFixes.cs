/*
 * Makes terrain generation repeatable across players. The map initialisation prefix restores or
 * caches the room's randomiser settings, decides whether random-stream isolation and view-ID
 * alignment are on, and marks the generated map. On the master or offline, it also queues a
 * generation lock string for the room properties. The postfix closes generation once the handler
 * reports its start routine finished, and while generation is open each prop spawner draws from
 * its own stream derived from the run seed and its hierarchy path. ResetRun clears all of this
 * shared state between runs.
 */
using System.Collections.Concurrent;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace RandomTerrainEnhance
{
    public static class GenFixes
    {
        [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
        internal static class MapInitPatch
        {
            private static object _cachedSettings;
            private static string _cachedToken;

            /// <summary>
            /// Clears the cache so a new run never inherits settings from an earlier one.
            /// </summary>
            internal static void ResetRun()
            {
                _cachedSettings = null;
                _cachedToken = null;
                SameRunReload = false;
            }

            /// <summary>
            /// Settings with the randomiser enabled are cached with the run token; if the room
            /// later has no settings in the same run, the cached ones are written back and
            /// SameRunReload is set. A different token, or settings that are present but disabled,
            /// leave the room unchanged.
            /// </summary>
            private static void EnsureRoomSettings(TrTarget tr, string token)
            {
                SameRunReload = false;
                object raw = tr.GetRoomMapSettingsRaw();
                if (tr.EnableRandomiserOf(raw))
                {
                    _cachedSettings = raw;
                    _cachedToken = token;
                    return;
                }
                if (raw == null && _cachedSettings != null && token == _cachedToken)
                {
                    tr.SetRoomMapSettingsRaw(_cachedSettings);
                    SameRunReload = true;
                    Plugin.Log.LogInfo("[地形增强] 已回补本局重载的随机配置（seed=" +
                        tr.SeedOf(_cachedSettings) + "）");
                }
            }

            [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
            private static void Pre(out bool __state)
            {
                __state = false;
                try
                {
                    TrCompatibility.PrepareMap();
                    string token = Plugin.Instance?.ObserveRun();
                    if (token == null || InitDone()) return;          // reentry (online init RPC) stays isolated
                    var tr = Targets.TR;  // PEAK is the only terrain target.
                    if (!tr.CurrentSceneSupportsTr()) return;
                    EnsureRoomSettings(tr, token);
                    // Room settings are read again after the possible restore, and generation goes
                    // ahead only when the randomiser is enabled.
                    if (!tr.EnableRandomiserOf(tr.GetRoomMapSettingsRaw())) return;
                    Plugin.ApplyHostBake(true);
                    SyncCheck.OnGenerationBegin(tr);
                    ViewFix.Reset();
                    Targets.BeginRunFor(tr);
                    tr.State.Seed = tr.GetSeed();
                    // Each capability is decided on its own, so stream isolation and view-ID
                    // alignment can be on or off independently.
                    bool active = Negotiate.Decide(tr, Cap.Rng);
                    bool view = Negotiate.Decide(tr, Cap.ViewId);
                    tr.State.FixActive = active;
                    tr.State.ViewFixActive = view;
                    tr.State.HasLocked = true;
                    PeakCompatibility.GeneratedMapScope.Mark(Singleton<MapHandler>.Instance);
                    GeneratedSceneHandle = SceneManager.GetActiveScene().handle;
                    // Tells the postfix that this frame opened the generation block.
                    __state = true;
                    // Offline or as master, the lock is queued and sent; other clients never send
                    // it.
                    if (!TrSession.InOnlineRoom || PhotonNetwork.IsMasterClient) BroadcastGenLock(tr, token);
                    Plugin.Log.LogInfo("[地形增强] " +
                        "地形随机器生成开始: 随机流隔离=" + (active ? "启用" : "关闭") + " " +
                        $"ViewID对齐={(view ? "启用" : "关闭")} seed={tr.State.Seed}" +
                        (tr.State.OffReason != null ? "（" + tr.State.OffReason + "）" : ""));
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[地形增强] 生成开始处理异常: " + e.Message); }
            }
            // Runs last so the settings are restored only after other patches have read them.
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Post(bool __state)
            {
                var tr = Targets.TR;
                if (!__state || !TrSession.Active) return;          // reentrant/other frames never close the block
                if (!InitDone()) return;                            // global init still running; wait for that frame
                // Settings are restored only once global init has finished, and generation is then
                // marked closed so prop spawners stop isolating.
                TrCompatibility.RestoreMapSettings();
                tr.State.InGeneration = false;
                SyncCheck.OnGenerationEnd(tr);
            }
        }

        // ---- Photon generation lock ----

        private static string _pendingLock;               // seed|bake|fix|vf
        private static string _pendingLockToken;

        internal static int? GeneratedSceneHandle { get; private set; }

        public static bool? GetRoomFix() => Negotiate.GetRoomBool(Targets.TR.Keys.Fix);
        public static bool FixActive => Targets.TR.State.FixActive;
        public static bool HasLocked => Targets.TR.State.HasLocked;
        public static bool SameRunReload { get; private set; }
        public static int TryGetSeed() => Targets.TR.GetSeed();

        /// <summary>
        /// Reads the handler's private start-routine flag; a missing handler or any exception
        /// counts as not done.
        /// </summary>
        private static bool InitDone()
        {
            try
            {
                var handler = Singleton<MapHandler>.Instance;
                return handler != null && _initDone(handler);
            }
            catch { return false; }
        }

        private static void BroadcastGenLock(ITerrainTarget t, string token)
        {
            bool? local = Plugin.GetLocalBake();
            // Example: seed 42, local bake true, isolation on and view alignment off give
            // 42|1|1|0, and an unknown bake is written as ?.
            _pendingLock = $"{t.State.Seed}|{(local == null ? "?" : (local.Value ? "1" : "0"))}|" +
                           (t.State.FixActive ? "1" : "0") + "|" +
                           (t.State.ViewFixActive ? "1" : "0");
            _pendingLockToken = token;
            // Sends at once when possible; otherwise the pending value stays for later flush
            // calls.
            FlushPendingLock();
        }

        /// <summary>Master-only sender: publish the pending lock for the active
        /// token. Safe to call every tick; idempotent.</summary>
        public static void FlushPendingLock()
        {
            if (_pendingLock == null || !PhotonNetwork.IsMasterClient || (TrSession.InOnlineRoom ? !TrSession.HasRoomOptions : !PhotonNetwork.InRoom)) return;
            // A lock queued under a different run token is held back and not sent into the current
            // run.
            if (_pendingLockToken != TrSession.ActiveToken) return;
            Room room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable { { Targets.TR.Keys.GenLock, _pendingLock } };
            // Pending fields are cleared only after the room accepts the change, so a refused call
            // retries on the next flush.
            if (!room.SetCustomProperties(props)) return;
            _pendingLockToken = null;
            _pendingLock = null;
        }
        private static readonly AccessTools.FieldRef<MapHandler, bool> _initDone =
            AccessTools.FieldRefAccess<MapHandler, bool>("hasFinishedStartRoutine");

        // During an isolating generation, each PropSpawner runs on its own random
        // stream seeded from the run seed and its hierarchy path; the previous
        // random state is restored afterwards.
        [HarmonyPatch(typeof(PropSpawner), nameof(PropSpawner.ExecuteImmediately))]
        private static class PropSpawnerIsolate
        {
            [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
            private static void Pre(PropSpawner __instance, out System.Nullable<Random.State> __state)
            {
                __state = null;
                var t = IsolatingTarget();
                if (t == null || __instance == null) return;
                // The global random state is saved before reseeding, so the postfix can put it
                // back and random use after the spawner is not shifted by it.
                __state = Random.state;
                Random.InitState(PathSeed(__instance.transform, t.State.Seed));
            }
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Post(System.Nullable<Random.State> __state)
            {
                // Only frames that reseeded restore the state; a null state means isolation was
                // off.
                if (__state.HasValue) Random.state = __state.Value;
            }
        }

        private static ITerrainTarget IsolatingTarget()
        {
            foreach (var t in Targets.All)
            {
                if (t.Version == null) continue;
                var s = t.State;
                // The first versioned target with isolation on, generation open and an active
                // session is used.
                if (s.FixActive && s.InGeneration && TrSession.Active) return t;
            }
            return null;
        }

        internal static void ResetRun()
        {
            MapInitPatch.ResetRun();
            _pendingLockToken = null;
            _pendingLock = null;
            var s = Targets.TR.State;
            // All flags are reset together so that no capability stays on after the run.
            s.InGeneration = s.HasLocked = s.FixActive = s.ViewFixActive = false;
            s.Seed = 0;
            s.OffReason = null;
            s.Missing.Clear();
            PeakCompatibility.GeneratedMapScope.Clear();
            GeneratedSceneHandle = null;
        }

        private static int PathSeed(Transform t, int runSeed)
        {
            unchecked
            {
                // Walks from the spawner up to the root, mixing in each name's characters and its
                // sibling index, so two identically named spawners under one parent get different
                // seeds.
                int h = (int)2166136261;
                for (; t != null; t = t.parent)
                {
                    foreach (char c in t.name)
                    {
                        h = (h ^ c) * 16777619;
                    }
                    h = (h ^ t.GetSiblingIndex()) * 16777619;
                }
                // Multiplication binds before xor, so the run seed is scaled and then mixed into
                // the path hash; a new run seed gives the same spawner a different stream.
                return h ^ runSeed * 486187739;
            }
        }
    }
}
