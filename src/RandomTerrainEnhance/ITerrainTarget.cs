/*
 * Describes one terrain-generator integration: its identity, names, detected version, capability
 * flags, state and keys, plus queries for run and generation status, and its detection and
 * patching steps.
 */
using HarmonyLib;

namespace RandomTerrainEnhance;

// 地形生成模组的接入目标。
public interface ITerrainTarget
{
    string Id { get; }            // 内部标识
    string Guid { get; }          // 插件 GUID（用于探测相同模组）
    string NameEn { get; }
    string NameZh { get; }
    string Version { get; }       // 探到模组则非 null
    Cap Caps { get; }             // 能力位

    TargetState State { get; }    // 状态
    TargetKeys Keys { get; }      // 键名

    bool IsRunActive();           // 是否进行中
    bool IsGenerating();          // 是否正在生成
    int GetSeed();                // 当前种子
    void Detect();                // 探测模组与版本
    void TryPatch(HarmonyLib.Harmony harmony); // 挂接补丁
}
