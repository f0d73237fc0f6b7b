/*
 * Bit flags for a terrain target's abilities, combined with bitwise OR.
 */
using System;

namespace RandomTerrainEnhance;

// 目标能力位。
[Flags]
public enum Cap
{
    None   = 0,
    Rng    = 1 << 0,  // 可写地图种子
    ViewId = 1 << 1,  // viewId
    Sync   = 1 << 2,  // 自动同步
    Bake   = 1 << 3,  // 烘焙
}
