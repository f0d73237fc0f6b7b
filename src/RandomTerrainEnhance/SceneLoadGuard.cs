/*
 * Holds a non-host client back from scene syncs that point at an outdated scene. When the
 * island-load RPC names a supported scene that differs from the room's cached curScn property, the
 * guard arms and records that stale value. While armed, every LoadLevelIfSynced call is refused
 * until curScn changes; the first call after the change goes through and disarms the guard. Tick
 * must be called repeatedly so that, after 120 unscaled seconds without a change, the guard
 * disarms and replays one sync itself. Separately, the LoadLevel patches record the last supported
 * level and skip a repeat request while Photon's async load is still running.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RandomTerrainEnhance
{
    // ==================== 场景加载守卫：防止客机被主机用过期场景拉回正常岛 ====================
    public static class SceneLoadGuard
    {
        const string CUR_SCN = "curScn";
        /// <summary>
        /// Measured against Time.unscaledTime, so pausing or slowing game time does not stretch the
        /// wait.
        /// </summary>
        const float ARM_TIMEOUT = 120f;

        static bool _armed;
        /// <summary>
        /// The curScn value seen when arming; any other value, including null, counts as the host
        /// having updated.
        /// </summary>
        static object _staleScene;
        static string _rpcScene;
        static float _armedAt;
        static int _blocked;
        /// <summary>
        /// Holds either a level name or a build index; object.Equals never matches a string against
        /// an int, so the two overloads never deduplicate each other.
        /// </summary>
        static object _lastLevel;
        static readonly FieldInfo _fAsyncOp = AccessTools.Field(typeof(PhotonNetwork), "_AsyncLevelLoadingOperation");
        static readonly MethodInfo _mLoadIfSynced = AccessTools.Method(typeof(PhotonNetwork), "LoadLevelIfSynced");

        /// <summary>仅客机在随机地形会话中需要护栏</summary>
        static bool Enabled => Plugin.EnableSceneGuard != null && Plugin.EnableSceneGuard.Value &&
                               TrSession.InOnlineRoom && !PhotonNetwork.IsMasterClient && TrSession.Active;

        /// <summary>
        /// _armedAt is left as is because it is only read while _armed is true.
        /// </summary>
        public static void Reset()
        {
            _armed = false;
            _staleScene = null;
            _rpcScene = null;
            _lastLevel = null;
            _blocked = 0;
        }

        /// <summary>读取当前房间缓存里主机同步的 curScn</summary>
        static object CachedCurScn()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room?.CustomProperties == null) return null;
            return room.CustomProperties.TryGetValue(CUR_SCN, out var scn) ? scn : null;
        }

        static void Disarm(string why)
        {
            // Returns early so the summary is logged once per arming.
            if (!_armed) return;
            _armed = false;
            Plugin.Log.LogInfo($"[地形增强] 场景守卫解除（{why}），期间拦下过期场景同步 {_blocked} 次");
        }

        /// <summary>
        /// 本地重复加载判定：本地已在加载同一场景时跳过本地重复调用；守卫补同步照常进行。
        /// </summary>
        static bool AllowLoad(object target)
        {
            try
            {
                if (!Enabled) return true;
                // Skips a load only when the target equals the last recorded level and Photon's
                // async operation exists and is unfinished. For example, a second LoadLevel("X")
                // while X is still loading is dropped, but once op.isDone is true it is allowed
                // again.
                if (_lastLevel == null || !object.Equals(_lastLevel, target)) return true;
                if (!(_fAsyncOp?.GetValue(null) is AsyncOperation op)) return true;
                if (op.isDone) return true;
                Plugin.Log.LogInfo($"[地形增强] 场景守卫：{target} 已在加载中，跳过重复的 LoadLevel");
                return false;
            }
            catch (Exception e)
            {
                // Any reflection or cast failure lets the load proceed.
                Plugin.Log.LogWarning($"[地形增强] 场景去重判定失败，放行: {e.Message}");
                return true;
            }
        }

        /// <summary>守卫超时（主机迟迟没更新场景属性），宽限后补一次同步以免永久卡住</summary>
        public static void Tick()
        {
            if (!_armed) return;
            // If the session no longer qualifies, for instance after becoming master, all state is
            // dropped instead of waiting.
            if (!Enabled) { Reset(); return; }
            // Armed at 10s: at 129.9s the difference is 119.9 and it keeps waiting; at 130s it
            // disarms.
            if (Time.unscaledTime - _armedAt < ARM_TIMEOUT) return;
            Disarm($"{ARM_TIMEOUT:0} 秒内未等到主机更新场景属性");
            // Disarm runs first so the replayed call passes the prefix, which allows everything
            // once _armed is false.
            try { _mLoadIfSynced?.Invoke(null, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"[地形增强] 场景守卫超时补同步失败: {e.Message}"); }
        }

        // ---------- 开局入队 RPC 布防 ----------

        /// <summary>若缓存场景与目标场景不同，开局会被拉偏 → 布防</summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
        private static class BeginIslandLoadPatch
        {
            [HarmonyPrefix]
            static void Pre(string sceneName)
            {
                try
                {
                    if (!Enabled) return;
                    if (!Targets.TR.SceneSupportsTr(sceneName)) return; // 非随机地形场景：不布防
                    var cached = CachedCurScn();
                    // 客机缓存与即将加载的场景一致：不会被拉偏
                    if (cached == null || string.IsNullOrEmpty(sceneName) || object.Equals(cached, sceneName)) return;
                    _armed = true;
                    _staleScene = cached;
                    _rpcScene = sceneName;
                    _armedAt = Time.unscaledTime;
                    // Each arming starts a fresh count so only its first three refusals are
                    // logged.
                    _blocked = 0;
                    Plugin.Log.LogInfo($"[地形增强] 场景守卫布防：开局 RPC 目标 {sceneName}，本地缓存 curScn={cached}，等待主机更新场景属性");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[地形增强] 场景守卫布防失败: {e.Message}");
                }
            }
        }

        /// <summary>游戏自动调用的 LoadLevelIfSynced 核查：布防期内拦下过期同步，防止客机被拉回正常岛</summary>
        [HarmonyPatch]
        private static class LoadLevelIfSyncedPatch
        {
            /// <summary>
            /// When Prepare returns false, Harmony skips this patch, so a missing method leaves
            /// syncing untouched.
            /// </summary>
            static bool Prepare() => _mLoadIfSynced != null;
            static MethodBase TargetMethod() => _mLoadIfSynced;

            [HarmonyPrefix]
            static bool Pre()
            {
                try
                {
                    if (!_armed) return true;
                    if (!Enabled) { Reset(); return true; }
                    var cur = CachedCurScn();
                    if (!object.Equals(cur, _staleScene))
                    {
                        // 主机已更新场景属性：守卫完成使命，本次同步放行（让客机跳到目标场景）
                        Disarm($"curScn 已更新为 {cur}");
                        return true;
                    }
                    // 缓存场景仍是旧的（会把客机拉回正常岛）→ 拦截本次中间过程同步
                    _blocked++;
                    if (_blocked <= 3)
                        Plugin.Log.LogInfo($"[地形增强] 场景守卫：拦下过期场景同步（curScn 仍是 {cur}，开局目标 {_rpcScene}），避免客机被拉回");
                    // Returning false from a Harmony prefix skips the original sync.
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[地形增强] 场景守卫判定失败，放行: {e.Message}");
                    return true;
                }
            }
        }

        // ---------- 本地重复加载去重 ----------

        [HarmonyPatch(typeof(PhotonNetwork), "LoadLevel", new Type[] { typeof(string) })]
        private static class LoadLevelByNamePatch
        {
            [HarmonyPrefix]
            static bool Pre(string levelName) => AllowLoad(levelName);

            [HarmonyPostfix]
            static void Post(string levelName)
            {
                // The postfix also runs when the prefix skipped the call, which simply stores the
                // same level again.
                if (Enabled && Targets.TR.SceneSupportsTr(levelName)) _lastLevel = levelName;
            }
        }

        [HarmonyPatch(typeof(PhotonNetwork), "LoadLevel", new Type[] { typeof(int) })]
        private static class LoadLevelByIndexPatch
        {
            [HarmonyPrefix]
            static bool Pre(int levelNumber) => AllowLoad(levelNumber);

            [HarmonyPostfix]
            static void Post(int levelNumber)
            {
                // The index is turned into a scene path only for the support check; the raw int is
                // what gets stored.
                if (Enabled && Targets.TR.SceneSupportsTr(SceneUtility.GetScenePathByBuildIndex(levelNumber)))
                    _lastLevel = levelNumber;
            }
        }
    }
}
