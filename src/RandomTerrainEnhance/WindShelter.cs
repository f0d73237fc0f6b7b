/*
 * Decides whether the local player in a snow or wind storm is sheltered by casting rays upwind
 * against terrain, and skips the storm's cold status and push when they are. Probe looks up the
 * storm zone and character members by reflection once. TryPatch then attaches two prefixes, and
 * each prefix asks ShouldManage whether the zone is in scope before Sheltered casts rays. Ray
 * results are kept per zone instance and refreshed at most every 0.15 s of unscaled time;
 * ResetCache empties that shared state. Init must run first, otherwise ShouldManage always returns
 * false.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RandomTerrainEnhance;

// 风暴"遮蔽"射线兜底（参考 Fair Storms 的做法，作为内置项）。
// 原版判定"地形算不算挡住了风"依赖烘焙光照图；关烘焙时遮蔽判定失真：躲在地形后风照样降温推人。
// 本兜底在烘焙被关时改用"上风射线碰地形"判定，遮蔽不再依赖光照图。只在以下情况接管：
//   生成地图进行中 + 烘焙被关（房间权威；单机读本地）+ 风区为 SnowStorm / WindStorm。
// 装有同类模组（Plugin.WindVersion 非 null）时让位，避免逻辑叠加。

public static class WindShelter
{
    /// <summary>
    /// Null until Init runs; a null or false entry means the feature is off.
    /// </summary>
    public static ConfigEntry<bool> Enable;
    /// <summary>
    /// Held in game metres; Sheltered divides by CharacterStats.unitsToMeters, so the default of 10
    /// units becomes a 10-unit ray again.
    /// </summary>
    public static ConfigEntry<float> Distance;

    private static Type _tWind;
    private static Type _tCharacter;
    private static FieldInfo _fWindDir, _fInsideBounds, _fLocalCharacter; // 风向 / 本地角色在区内 / 本地角色
    private static PropertyInfo _pLocalCharacter, _pCenter;              // 本地角色属性 / 角色中心
    /// <summary>
    /// _probed is set before any lookup, so Probe runs at most once even if it throws. _ready means
    /// every member the ray test needs was found.
    /// </summary>
    private static bool _probed, _ready;
    /// <summary>
    /// Terrain and Map layers, or the default raycast layers when neither name exists and GetMask
    /// gives 0.
    /// </summary>
    private static int _mask;
    private static FieldInfo _fPlayerFactor;                              // 受风系数
    /// <summary>
    /// Resolved as a chain (refs, then climbing, then the multiplier); each link is looked up only
    /// if its parent was found.
    /// </summary>
    private static FieldInfo _fRefs, _fClimbing, _fStamMult;              // 角色攀爬数据与耐力倍率

    /// <summary>
    /// Keyed by the zone's Unity instance ID.
    /// </summary>
    private static readonly Dictionary<int, float> _nextProbe = new Dictionary<int, float>();     // 每个风区下次射线时间
    /// <summary>
    /// Last ray result per zone, returned until that zone's next probe time.
    /// </summary>
    private static readonly Dictionary<int, bool> _shelteredCache = new Dictionary<int, bool>();  // 每个风区的遮蔽缓存

    /// <summary>
    /// Distance is limited to 3 to 30 units, expressed in metres.
    /// </summary>
    public static void Init(ConfigFile cfg, string section)
    {
        Enable = LanguageConfig.Bind(cfg, "Fixes", "修复", "Built-in Storm Shelter (raycast, when baking off)", "内置风暴遮蔽射线兜底(无烘焙时)", true, // 配置 风暴内置射线遮蔽
            new ConfigDescription("When lightmap baking is OFF room-wide (host-authoritative), judge Alpine/Roots storm shelter with an upwind raycast instead of the (stale) lightmap, so hiding behind terrain blocks the cold/push even without baking. Ported from Zeph Fair Storms; auto-disabled if that mod is installed, or during a TrueFinalAscent run. Per-machine local, does not affect sync."));
        Distance = LanguageConfig.Bind(cfg, "Fixes", "修复", "Storm Shelter Ray Distance", "风暴遮蔽射线距离", 10f * CharacterStats.unitsToMeters, new ConfigDescription(Loc.T("How close terrain upwind must be to count as sheltered (game metres, matching campfires). Legacy values are converted once; the physical shelter range is unchanged.", "上风多近有地形算被挡（游戏米，与原版营火一致）。旧配置首次升级自动换算，实际挡风范围不变。"), new AcceptableValueRange<float>(3f * CharacterStats.unitsToMeters, 30f * CharacterStats.unitsToMeters))); // 配置 遮蔽射线距离（原项）
    }

    private static void Probe()
    {
        _probed = true;
        try
        {
            _tWind = AccessTools.TypeByName("WindChillZone");
            _tCharacter = AccessTools.TypeByName("Character");
            if (_tWind != null)
            {
                _fWindDir = AccessTools.Field(_tWind, "currentWindDirection");
                _fInsideBounds = AccessTools.Field(_tWind, "localCharacterInsideBounds");
                _fPlayerFactor = AccessTools.Field(_tWind, "windPlayerFactor"); // 被遮蔽时清零
            }
            if (_tCharacter != null)
            {
                _fLocalCharacter = AccessTools.Field(_tCharacter, "localCharacter"); _pLocalCharacter = AccessTools.Property(_tCharacter, "localCharacter"); _pCenter = AccessTools.Property(_tCharacter, "Center"); // 本地角色：字段优先，否则用属性
                _fRefs = AccessTools.Field(_tCharacter, "refs");                                                                   // 被遮蔽时复原攀爬耐力倍率
                _fClimbing = _fRefs == null ? null : AccessTools.Field(_fRefs.FieldType, "climbing");
                _fStamMult = _fClimbing == null ? null : AccessTools.Field(_fClimbing.FieldType, "climbingStamMinimumMultiplier");
            }
            _mask = LayerMask.GetMask("Terrain", "Map"); if (_mask == 0) _mask = Physics.DefaultRaycastLayers;
            // Bounds, player factor and stamina members are optional; when they are missing, only
            // those writes are skipped.
            _ready = _tWind != null && _fWindDir != null && _pCenter != null && (_fLocalCharacter != null || _pLocalCharacter != null);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[地形增强] 探测风暴遮蔽兜底失败: " + e.Message); _ready = false; }
    }

    public static void TryPatch(HarmonyLib.Harmony harmony)
    {
        if (!_probed) Probe();
        if (!_ready) { Plugin.Log.LogWarning("[地形增强] 风暴遮蔽兜底未挂接（WindChillZone 面缺失），本项让位。"); return; }
        try
        {   // ApplyStatus 前缀：被遮蔽时跳过冷/风状态；AddWindForceToCharacter 前缀：被遮蔽时跳过推力。
            MethodInfo mStatus = AccessTools.Method(_tWind, "ApplyStatus");
            // Prefers the (Character, float) overload, otherwise looks the method up by name
            // alone.
            MethodInfo mAdd = AccessTools.Method(_tWind, "AddWindForceToCharacter", new[] { _tCharacter, typeof(float) }) ?? AccessTools.Method(_tWind, "AddWindForceToCharacter");
            if (mStatus != null) harmony.Patch(mStatus, prefix: new HarmonyMethod(typeof(WindShelter), nameof(ApplyStatusPrefix)) { priority = Priority.Low });       // 优先于其它前缀
            if (mAdd != null) harmony.Patch(mAdd, prefix: new HarmonyMethod(typeof(WindShelter), nameof(AddForcePrefix)) { priority = Priority.Low });              // 同上
            Plugin.Log.LogInfo($"[地形增强] 已挂接内置风暴遮蔽射线兜底（ApplyStatus={mStatus != null} AddForce={mAdd != null}）。");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[地形增强] 挂接风暴遮蔽兜底失败: " + e.Message); }
    }

    public static bool ShouldManage(Component windZone)   // 本项实际管 windZone 吗
    {                                                     //  未 Init 时等同关闭
        // The pattern also rejects a null entry before Init.
        if (Enable is not { Value: true } || !_ready) return false;
        if (Plugin.WindVersion != null) return false; // 装有同类模组则让位
        if (!PeakCompatibility.GeneratedMapScope.IsCurrent(Zorro.Core.Singleton<MapHandler>.Instance) || !TrSession.Active) return false;
        // The room value wins, and the local value is read only when the room gives null. Example:
        // room null and local false gives noBake true. If both are null, the zone is not managed.
        bool noBake = (Plugin.GetRoomBake() ?? Plugin.GetLocalBake()) == false;    // 不确定不接管：只在确认关烘焙时接管（单机用本地）
        if (!noBake) return false;
        if (windZone == null) return false;
        string zoneName = windZone.name;
        // Exact name match on the zone's GameObject.
        return zoneName == "SnowStorm" || zoneName == "WindStorm";   // Roots 的 WindStorm 也用此 prefab
    }

    private static bool Sheltered(Component windZone)   // 上风射线判定本地角色是否被地形遮蔽（按风区节流缓存）
    {
        int id = windZone.GetInstanceID();
        // Inside the throttle window the cached result is returned, and a missing cache entry
        // counts as not sheltered.
        if (_nextProbe.TryGetValue(id, out float next) && Time.unscaledTime < next)
            return _shelteredCache.TryGetValue(id, out bool cached) && cached;
        // The next probe time is set before casting, so a throwing probe is also throttled for
        // 0.15 s.
        _nextProbe[id] = Time.unscaledTime + 0.15f;
        bool hit = false;
        try
        {
            object character = _fLocalCharacter != null ? _fLocalCharacter.GetValue(null) : _pLocalCharacter?.GetValue(null);
            if (character != null)
            {
                Vector3 center = (Vector3)_pCenter.GetValue(character);
                Vector3 wind = (Vector3)_fWindDir.GetValue(windZone);
                // Near-zero wind has no upwind direction, so the player counts as unsheltered.
                if (wind.sqrMagnitude >= 1e-6f)
                {
                    // Ray length in world units with a floor of 3, or 10 if Distance was never
                    // bound.
                    float dist = Mathf.Max(3f, Distance != null ? Distance.Value / CharacterStats.unitsToMeters : 10f);
                    Vector3 upwind = -wind.normalized;
                    Vector3 upwindRaised = (upwind + Vector3.up * 0.35f).normalized;
                    // Three rays cast upwind: one from the centre, one from 0.6 units higher, and
                    // one tilted upward. Any terrain hit counts as shelter, and triggers are
                    // ignored.
                    hit = Physics.Raycast(center, upwind, dist, _mask, QueryTriggerInteraction.Ignore)
                        || Physics.Raycast(center + Vector3.up * 0.6f, upwind, dist, _mask, QueryTriggerInteraction.Ignore)
                        || Physics.Raycast(center, upwindRaised, dist, _mask, QueryTriggerInteraction.Ignore);
                }
            }
        }
        catch { hit = false; }
        _shelteredCache[id] = hit;
        return hit;
    }

    /// <summary>
    /// Clears both dictionaries, so the next call for every zone casts fresh rays.
    /// </summary>
    public static void ResetCache()
    {
        _nextProbe.Clear(); _shelteredCache.Clear();                 // 遮蔽判定的逐 windZone 射线缓存
    }

    /// <summary>
    /// Returning false skips the original ApplyStatus. First it clears the inside-bounds flag,
    /// zeroes the player factor and resets the passed character's climbing stamina minimum
    /// multiplier to 1. A failure in these writes is swallowed and the original is still skipped.
    /// </summary>
    private static bool ApplyStatusPrefix(object __instance, object character)
    {
        Component windZone = __instance as Component;
        if (!ShouldManage(windZone)) return true;
        if (!Sheltered(windZone)) return true;
        try
        {
            _fInsideBounds?.SetValue(windZone, false);
            _fPlayerFactor?.SetValue(windZone, 0f);
            if (character != null && _fStamMult != null)
            {
                object climbing = _fClimbing.GetValue(_fRefs.GetValue(character));
                if (climbing != null) _fStamMult.SetValue(climbing, 1f);
            }
        }
        catch { }
        return false;                                  // 被遮蔽：跳过原版冷/风状态
    }

    /// <summary>
    /// Uses the same cache as ApplyStatusPrefix, so both prefixes agree within one 0.15 s window.
    /// </summary>
    private static bool AddForcePrefix(object __instance)
    {
        Component windZone = __instance as Component;
        if (!ShouldManage(windZone)) return true;
        return !Sheltered(windZone);     // 被遮蔽：跳过推力
    }
}
