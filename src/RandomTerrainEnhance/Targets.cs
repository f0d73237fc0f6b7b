/*
 * Keeps a fixed list of terrain targets, detects which of them BepInEx has loaded, and routes
 * generation bookkeeping through per-target state so that only one target is marked as generating
 * at a time. Detection must run first, because Loaded, RunActive and PatchAll all skip any target
 * whose Version is still null. The single target here finds the add-on's plugin type by reflection
 * during Detect and caches field and method handles. It later reads or writes the room map
 * settings, seed and enable switch through those handles, and falls back to null, 0 or false when
 * a handle or the instance is missing. Scene support is judged from the active scene name and,
 * when the LevelGeneration type exists, from an object of that type in the scene.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace RandomTerrainEnhance
{
    /// <summary>该目标在各共享流程里认领状态用的键名(不会互相冲突)。</summary>
    public sealed class TargetKeys
    {
        /// <summary>
        /// The five keys are stored exactly as given, and nothing here checks that they differ from
        /// another target's keys.
        /// </summary>
        public readonly string Fix;
        public readonly string ViewFix;
        public readonly string GenLock;
        public readonly string SceneViews;
        public readonly string SpawnSegs;
        public TargetKeys(string fix, string viewFix, string genLock, string sceneViews, string spawnSegs)
        {
            Fix = fix; ViewFix = viewFix; GenLock = genLock; SceneViews = sceneViews; SpawnSegs = spawnSegs;
        }
        /// <summary>
        /// Yields the keys in a fixed order, from Fix to SpawnSegs, so callers that loop over all
        /// of them always see the same sequence.
        /// </summary>
        public IEnumerable<string> All()
        {
            yield return Fix; yield return ViewFix; yield return GenLock; yield return SceneViews; yield return SpawnSegs;
        }
    }

    /// <summary>一个目标独立的状态。插件里各自一份,状态数据不混在一起。</summary>
    public sealed class TargetState
    {
        public bool FixActive;        // 设种子修补是否生效
        public bool ViewFixActive;    // 联机视野ID修补是否生效
        public bool HasLocked;        // 本次生成是否已锁(防止同一次生成反复锁)
        public bool InGeneration;     // 该目标是否正处于一次生成中
        public int Seed;              // 锁上的种子
        /// <summary>
        /// This list is emptied by BeginRun, so after a run starts its contents describe only that
        /// run.
        /// </summary>
        public readonly List<string> Missing = new List<string>();
        public string OffReason;      // 这次不管的原因(诊断用)

        /// <summary>
        /// Resets the per-run diagnostics and marks the target as generating, but leaves HasLocked,
        /// Seed and the fix flags untouched.
        /// </summary>
        public void BeginRun()
        {
            OffReason = null;
            Missing.Clear();
            InGeneration = true;
        }
    }

    /// <summary>
    /// 目标登记表。要支持新的 mod,就在这里加一项 ITerrainTarget 并登记进 All。
    /// 其余代码一律只通过这张表拿状态、按能力分发,不出现任何具体 mod 的 ID。
    /// </summary>
    public static class Targets
    {
        /// <summary>把支持的目标登记在这里,所有流程都会依次取用。</summary>
        public static readonly TrTarget TR = new TrTarget();
        /// <summary>支持的目标清单。以后加目标只改这一行。</summary>
        public static readonly ITerrainTarget[] All = new ITerrainTarget[] { TR };

        /// <summary>
        /// A target counts as loaded once Detect has set Version, so this list is empty until
        /// DetectAll has run.
        /// </summary>
        public static IEnumerable<ITerrainTarget> Loaded => All.Where(t => t.Version != null);

        /// <summary>当前正在生成的(只会有一个)。</summary>
        public static ITerrainTarget Generating =>
            All.FirstOrDefault(t => t.Version != null && t.State.InGeneration);

        /// <summary>现在正在进行的生成(真相来源是目标自己的会话标记,不依赖状态标志)。</summary>
        public static ITerrainTarget RunActive()
        {
            // Asks each loaded target for its own session flag and returns the first that reports
            // active. An exception from one target is swallowed, so that target reads as inactive
            // and the loop moves on.
            foreach (var t in All) { if (t.Version != null) { try { if (t.IsRunActive()) return t; } catch { } } }
            return null;
        }

        public static void BeginRunFor(ITerrainTarget t)
        {
            foreach (var o in All)                     // 同一时刻只管一个:清掉其余目标
                if (o != t) { o.State.InGeneration = false; o.State.HasLocked = false; o.State.OffReason = null; }
            // Only the other targets have HasLocked cleared; t keeps its lock flag from any
            // earlier run.
            t.State.BeginRun();
        }

        public static ITerrainTarget ById(string id)
        {
            // Uses a linear search with an exact, case-sensitive compare and returns null for an
            // unknown id, so callers must check the result.
            foreach (var t in All) if (t.Id == id) return t;
            return null;
        }

        /// <summary>依次探测每个目标是否已装载。</summary>
        public static void DetectAll()
        {
            // Each target's failure is logged and does not stop the others. A target that throws
            // keeps whatever Version it had set before the throw.
            foreach (var t in All) { try { t.Detect(); } catch (System.Exception e) { Plugin.Log.LogWarning("[地形增强] 探测 " + t.Id + " 失败: " + e.Message); } }
        }

        /// <summary>对每个已装载目标做它自己那份目标相关的补丁(可重入)。</summary>
        public static void PatchAll(Harmony harmony)
        {
            // Only loaded targets are patched, and a failing patch is logged and skipped.
            foreach (var t in All) if (t.Version != null) { try { t.TryPatch(harmony); } catch (System.Exception e) { Plugin.Log.LogWarning("[地形增强] 挂接 " + t.Id + " 补丁失败: " + e.Message); } }
        }

        /// <summary>所有支持目标的 Id,用 + 连接。</summary>
        public static string SupportString => string.Join("+", All.Select(t => t.Id).ToArray());
    }

    /// <summary>TerrainRandomiser 对应的目标。</summary>
    public sealed class TrTarget : ITerrainTarget
    {
        public string Id => "TR";
        public string Guid => Plugin.TR_GUID;
        public string NameEn => "TerrainRandomiser";
        public string NameZh => "地形随机器";
        /// <summary>
        /// Set by Detect, and null whenever the add-on is not in the BepInEx plugin table.
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// All four capability flags are reported whether or not Detect found the matching
        /// reflected members.
        /// </summary>
        public Cap Caps => Cap.Rng | Cap.ViewId | Cap.Sync | Cap.Bake;
        /// <summary>
        /// These handles stay null until Detect runs, and also when a member is not found, so users
        /// must null-check them before use.
        /// </summary>
        public System.Reflection.FieldInfo FViewIDsToSend { get; private set; }
        public System.Reflection.FieldInfo FViewsRequiringIDs { get; private set; }
        public System.Reflection.FieldInfo FReceivedViewIDs { get; private set; }
        public System.Reflection.FieldInfo FAwaitingViewIDs { get; private set; }
        public System.Reflection.MethodInfo MHandleUnassignedViews { get; private set; }
        public System.Reflection.MethodInfo MSendViewIDsToClients { get; private set; }
        public System.Reflection.MethodInfo MUpdateRequiredViewIDs { get; private set; }

        private System.Type _plugin;
        private System.Reflection.FieldInfo _fInstance;
        private System.Reflection.FieldInfo _fRoomMapSettings;
        private System.Reflection.FieldInfo _fMapSettings;
        /// <summary>
        /// Read once from a static field during Detect and cached, so later changes to that field
        /// are not seen.
        /// </summary>
        private object _bakeEntry;

        public void Detect()
        {
            // When the add-on is missing, only Version is reset; handles cached by an earlier
            // Detect are left as they were.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var pi)) { Version = null; return; }
            Version = pi.Metadata.Version.ToString();
            // Looks the type up by full name first and falls back to the runtime type of the
            // loaded plugin instance.
            _plugin = AccessTools.TypeByName("TerrainRandomiser.Plugin") ?? pi.Instance?.GetType();
            if (_plugin != null)
            {
                _fInstance = AccessTools.Field(_plugin, "Instance");
                _fRoomMapSettings = AccessTools.Field(_plugin, "roomMapSettings");
                _fMapSettings = AccessTools.Field(_plugin, "mapSettings");
                // GetValue(null) only works on a static field; an instance field would throw here,
                // and DetectAll logs that exception.
                _bakeEntry = AccessTools.Field(_plugin, "EnableLightMapBaking")?.GetValue(null);
                FViewIDsToSend      = AccessTools.Field(_plugin, "viewIDsToSend");
                FViewsRequiringIDs  = AccessTools.Field(_plugin, "viewsRequiringIDs");
                FReceivedViewIDs    = AccessTools.Field(_plugin, "receivedViewIDs");
                FAwaitingViewIDs    = AccessTools.Field(_plugin, "awaitingViewIDs");
                MSendViewIDsToClients = AccessTools.Method(_plugin, "SendViewIDsToClients");
                MUpdateRequiredViewIDs = AccessTools.Method(_plugin, "UpdateRequiredViewIDs");
            }
            // This class is looked up independently, so it can resolve even when the plugin type
            // was not found.
            var t = AccessTools.TypeByName("TerrainRandomiser.TerrainGeneration.MapHandlerPatches");
            MHandleUnassignedViews = t == null ? null : AccessTools.Method(t, "HandleUnassignedViews");
        }

        public object BakeEntry => _bakeEntry;

        private object RoomMapSettings()
        {
            // Needs the static Instance first, so this returns null even when the settings field
            // itself is static.
            var ins = _fInstance?.GetValue(null); if (ins == null) return null;
            return (_fRoomMapSettings != null && !_fRoomMapSettings.IsStatic)
                ? _fRoomMapSettings.GetValue(ins) : _fRoomMapSettings?.GetValue(null);
        }

        /// <summary>取本地地图设置(mapSettings)。</summary>
        public object LocalMapSettings()
        {
            // Uses the same lookup rules as RoomMapSettings, applied to the local settings field.
            var ins = _fInstance?.GetValue(null); if (ins == null) return null;
            return (_fMapSettings != null && !_fMapSettings.IsStatic)
                ? _fMapSettings.GetValue(ins) : _fMapSettings?.GetValue(null);
        }

        /// <summary>
        /// Run activity comes from TrSession rather than State, so it can differ from IsGenerating.
        /// </summary>
        public bool IsRunActive() { return TrSession.Active; }
        public bool IsGenerating() { return State.InGeneration; }

        public int GetSeed()
        {
            try
            {
                // Reads a public field named seed on the room settings object. A missing object, a
                // missing field or a failed conversion all give 0, which cannot be told apart from
                // a real zero seed.
                var rms = RoomMapSettings();
                var fs = rms?.GetType().GetField("seed");
                return fs == null ? 0 : System.Convert.ToInt32(fs.GetValue(rms));
            }
            catch { return 0; }
        }

        public object RoomSettingsForRead() { return RoomMapSettings(); }

        public object GetRoomMapSettingsRaw() { return RoomMapSettings(); }

        public void SetRoomMapSettingsRaw(object v)
        {
            // Without a located field the write is silently dropped; for an instance field it is
            // also dropped when Instance is null.
            if (_fRoomMapSettings == null) return;
            if (_fRoomMapSettings.IsStatic) { _fRoomMapSettings.SetValue(null, v); return; }
            var ins = _fInstance?.GetValue(null);
            if (ins != null) _fRoomMapSettings.SetValue(ins, v);
        }

        public int SeedOf(object settings)
        {
            // Follows the same rules as GetSeed, but for a caller-supplied object, so null
            // settings or no seed field give 0.
            try { var f = settings?.GetType().GetField("seed"); return f == null ? 0 : System.Convert.ToInt32(f.GetValue(settings)); }
            catch { return 0; }
        }

        public string RoomMapSettingsJson()
        {
            // Returns null outside a Photon room. Inside one, it accepts only a string stored
            // under that custom-property key, so a value of any other type also gives null.
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.CurrentRoom == null) return null;
            var h = Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties;
            if (h != null && h.TryGetValue("roomMapSettings", out var o) && o is string s) return s;
            return null;
        }

        /// <summary>清掉房间地图设置。</summary>
        public void ClearRoomMapSettings()
        {
            // Clearing goes through SetRoomMapSettingsRaw, so it has no effect when the field or
            // Instance is missing.
            SetRoomMapSettingsRaw(null);
        }

        /// <summary>设置对象上的"启用地图随机器"开关(反射读 enableRandomiser 字段)。</summary>
        public bool EnableRandomiserOf(object settings)
        {
            // Null settings or a missing field give false. A field of another type makes the bool
            // cast throw, and the catch turns that into false too.
            try { var f = settings?.GetType().GetField("enableRandomiser"); return f != null && (bool)f.GetValue(settings); }
            catch { return false; }
        }

        /// <summary>是否选了随机地图 = 房间地图设置里的启用开关。</summary>
        public bool LocalWantsRandom() { return EnableRandomiserOf(RoomMapSettings()); }

        /// <summary>场景能不能生成地形。判断只依据场景名里有没有"WilIsland",不查运行时容器。</summary>
        internal bool SceneSupportsTr(string scene)
        {
            // Uses a case-insensitive substring check, so a scene named wilisland_2 passes, while
            // a null or empty name fails.
            return !string.IsNullOrEmpty(scene) && scene.IndexOf("WilIsland", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// These are shared by all instances, and _lgProbed ensures the type lookup happens only
        /// once, even when it finds nothing.
        /// </summary>
        private static System.Type _tLevelGeneration; private static bool _lgProbed;

        /// <summary>当前场景能不能吃地图种子:场景名带 WilIsland,且场景里有 LevelGeneration 容器。</summary>
        public bool CurrentSceneSupportsTr()
        {
            // Any exception, including one from the scene lookup, is treated as the scene being
            // supported.
            try
            {
                string s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                if (!SceneSupportsTr(s)) return false;      // 名字上不带 WilIsland = 场景动不了 = 这种地图无需理会
                if (!_lgProbed) { _lgProbed = true; _tLevelGeneration = AccessTools.TypeByName("LevelGeneration"); }
                if (_tLevelGeneration == null) return true; // 情况极少,保守按带生成器放行
                // Finding no LevelGeneration object rejects a scene even when its name matches.
                return UnityEngine.Object.FindFirstObjectByType(_tLevelGeneration) != null;
            }
            catch { return true; }
        }

        /// <summary>
        /// Patching is handed to ViewFix along with the shared Harmony instance.
        /// </summary>
        public void TryPatch(Harmony harmony) { ViewFix.TryPatchTr(harmony); }

        public TargetState State { get; } = new TargetState();
        /// <summary>
        /// Each target has its own fixed key strings for the shared flows, all sharing the RTE_
        /// prefix.
        /// </summary>
        public TargetKeys Keys { get; } = new TargetKeys("RTE_fix", "RTE_vf", "RTE_gen", "RTE_sv", "RTE_sb");
    }
}
