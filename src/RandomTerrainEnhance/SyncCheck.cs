/*
 * Checks that every player in a co-op room generated the same map by comparing spawn-point lists.
 * Generation hooks reset state and start a delayed coroutine. The coroutine collects a Record per
 * PropSpawner and sends it to the master if this client is not the master. The master diffs each
 * received list against its own, then stores, broadcasts and logs a Result. Every client accepts
 * results tagged with the session token and a matching seed. _genToken, _local and Results are
 * shared by all these paths, so each reset must bump the token to cancel collections still pending
 * from the old map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// 生成后同步校验：
    /// · 每个客户端生成地图完成后，采集所有场景物体 Spawner(Clone) 的 ID 清单；
    /// · 非主机把清单上报给主机，主机与本机比对，找出缺失/多出/数量或位置不同的生成点；
    /// · 主机比对后向其他玩家广播校验结果（事件码 162），各客户端写本地日志，不同步率超阈值时主机弹出提示；
    /// · 主机每 60 秒重播有差异的结果。
    /// 上报事件 161：{int[] ids, string[] names, int[] counts, int[] poses, int seed, [5] token}
    /// 结果事件 162：{int actor, string nick, int total, int matches, int[] badIds, string[] badNames,
    ///               int[] badStats(hostCount,theirCount,posDiff), int seed, string firstDiv, string[] badBiomes, [10] token}
    /// </summary>
    public static class SyncCheck
    {
        /// <summary>
        /// Event code for a player's spawner list sent to the master; the token sits at index 5 of
        /// the payload.
        /// </summary>
        public const byte EV_CHECK  = 161;
        /// <summary>
        /// Event code for a diff result sent to the other players; the token sits at index 10 of the
        /// payload.
        /// </summary>
        public const byte EV_RESULT = 162;

        /// <summary>主机校验结果（主机上为各玩家的，非主机仅保留本机自己的）。</summary>
        public static readonly Dictionary<int, Result> Results = new();

        // ---------- 本机状态（供 GUI 显示） ----------
        public static int    LocalSeed;
        /// <summary>
        /// Both summary strings stay null when the target is not a TrTarget or its room settings
        /// yield no sections.
        /// </summary>
        public static string BiomeSummary;          // 解释后的地图结构摘要（仅本模组地图有）
        public static string BiomeSummaryShort;     // 主界面显示用，自动截断到 ≤40 字
        /// <summary>
        /// Indexed by segment number, so entry 0 is segment 0; SegmentTick, BiomeBySegIndex and
        /// BiomeOfSegmentName all rely on that order.
        /// </summary>
        public static readonly List<string> BiomeOrder = new();      // 实际多生态顺序的中文名
        public static readonly Dictionary<string, int> BiomeTotals = new();  // 本机清单中各生态 spawner 数
        /// <summary>
        /// Number of records in _local, refreshed together with it.
        /// </summary>
        public static int    LocalTotal;
        public static DateTime LastCheckTime = DateTime.MinValue;
        /// <summary>地图生成结束且校验清单已采集（之前为 false）。</summary>
        public static bool GenerationDone;
        /// <summary>当前生态段的中文名（MapHandler.currentSegment）。</summary>
        public static string CurrentBiomeZh;

        /// <summary>
        /// Set by both generation hooks and cleared by OnForeignMap; OnPhotonEvent drops every
        /// event while it is null.
        /// </summary>
        public static ITerrainTarget GenTarget { get; private set; }

        /// <summary>生成刚开始：把上一局的校验状态清空，避免新地图阶段显示旧结果。</summary>
        public static void OnGenerationBegin(ITerrainTarget t)
        {
            GenTarget = t;
            // Bumping the token makes any AfterGeneration coroutine still waiting from the
            // previous map exit without collecting.
            _genToken++;
            Results.Clear();
            _loggedResults.Clear();
            GenerationDone = false;
            _lastSegment = -1;
            _local = null;
            LocalTotal  = 0;
            BiomeTotals.Clear();
            // A null target gives seed 0, which later disables the seed filter on incoming
            // results.
            LocalSeed   = t?.GetSeed() ?? 0;
            CaptureBiomeSummaries(t);
            Gui.Invalidate();
        }

        /// <summary>离开并进入他人房间或回到单机：清空校验结果、引用与调度状态</summary>
        public static void OnForeignMap()
        {
            GenTarget = null;
            _genToken++;
            Results.Clear();
            _loggedResults.Clear();
            GenerationDone = false;
            _lastSegment = -1;
            _local = null;
            LocalTotal = 0;
            LocalSeed = 0;
            BiomeTotals.Clear();
            BiomeOrder.Clear();
            BiomeSummary = null;
            BiomeSummaryShort = null;
            CurrentBiomeZh = null;
            LastCheckTime = default;
            _nextMasterRebroadcast = 0f;
            _badShapeLogged.Clear();
            _segParents = null;
            Gui.Invalidate();
        }

        /// <summary>地图生成结束（MapHandler.Generate 完成）：延后采集 + 主机间隔重播。</summary>
        public static void OnGenerationEnd(ITerrainTarget t)
        {
            GenTarget = t;
            // Fills the seed only when OnGenerationBegin did not set it or got zero.
            if (LocalSeed == 0)
                LocalSeed = t?.GetSeed() ?? 0;

            if (BiomeOrder.Count == 0)
                CaptureBiomeSummaries(t);

            // Collection is deferred to a coroutine, so without a Plugin instance nothing is
            // collected and GenerationDone stays false.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(AfterGeneration(_genToken));
        }

        /// <summary>定期调用：当前场景所在生态段（判断玩家是否真的走到了选定生态）。
        /// 段切换才失效界面（刷新进程显示）。</summary>
        public static void SegmentTick()
        {
            if (!GenerationDone) return;
            var mh = Singleton<MapHandler>.Instance;
            if (mh == null) return;
            // currentSegment is read by reflection as either a field or a property, whichever
            // MapHandler exposes.
            object obj = _curSegField != null ? _curSegField.GetValue(mh)
                                              : _curSegProp?.GetValue(mh);
            if (obj == null) return;
            int val = Convert.ToInt32(obj);
            // Segments covered by BiomeOrder use its name; values 3, 4 and 5 beyond it get fixed
            // late-stage names; anything else goes through Names.SegmentZh on the value's string
            // form.
            CurrentBiomeZh = (val >= 0 && val < BiomeOrder.Count) ? BiomeOrder[val]
                      : val == 3 ? "火山" : val == 4 ? "熔炉" : val == 5 ? "顶峰"
                      : Names.SegmentZh(obj.ToString());
            // CurrentBiomeZh is updated on every tick, but the GUI is only invalidated when the
            // segment number changes.
            if (val == _lastSegment) return;
            _lastSegment = val;
            Gui.Invalidate();
        }


        /// <summary>按段序号取生态名：先查多生态顺序，超出则为固定的后段。</summary>
        private static string BiomeBySegIndex(int seg)
        {
            // Example: with three entries in BiomeOrder, seg 1 returns BiomeOrder[1] and seg 4
            // returns the fixed name for 4; seg 7 returns an empty string.
            if (seg >= 0 && seg < BiomeOrder.Count) return BiomeOrder[seg];
            return seg switch { 5 => "顶峰", 4 => "熔炉", 3 => "火山", _ => "" };
        }

        /// <summary>中间生态段的对象一般直接名为中文段名（如「营火」），统一翻译成生态名并计归该生态。</summary>
        public static string BiomeOfSegmentName(string name)
        {
            var zh = Names.SegmentZh(name);
            // Names.SegmentZh returns its input unchanged when it knows no translation, so a
            // changed string means the name was recognised.
            if (zh != name) return zh;                       // 识别到中文段名，记账为生态名
            // Example: "Section 2" with at least two entries in BiomeOrder maps to BiomeOrder[1];
            // a trailing 0 maps to BiomeOrder[0] and numbers past the list fall through.
            var m = Regex.Match(name, @"(\d+)\s*$");         // 名称末尾为序号
            if (m.Success && BiomeOrder.Count > 0 && int.TryParse(m.Groups[1].Value, out int k))
            {
                if (k >= 1 && k <= BiomeOrder.Count) return BiomeOrder[k - 1];
                if (k == 0) return BiomeOrder[0];
            }
            return name;                                     // 无明确线索，原样记
        }

        /// <summary>沿父链找所属生态段；找不到则按根下一级物体名推断。</summary>
        private static string SegmentOf(Transform t, Transform root)
        {
            // First pass: walk up from the spawner and check each ancestor against the cached
            // segment parents; the index of the match is the segment number.
            if (_segParents != null)
                for (var s = t; s != null && s != root; s = s.parent)
                    for (int i = 0; i < _segParents.Length; i++)
                        if (_segParents[i] != null && _segParents[i] == s)
                        {
                            var b = BiomeBySegIndex(i);
                            if (!string.IsNullOrEmpty(b)) return b;        // 按段归属
                        }
            // Fallback: climb to the ancestor directly under the MapHandler root and infer the
            // biome from its name; a spawner outside the root gives an empty biome.
            var seg = t;
            while (seg.parent != null && seg.parent != root) seg = seg.parent;
            return seg.parent == root ? BiomeOfSegmentName(seg.name) : "";
        }

        /// <summary>缓存 MapHandler.segments 各段的 segmentParent，任何中间生态段都按段归属。</summary>
        private static void CacheSegmentParents(MapHandler mh)
        {
            try
            {
                // segments is read by reflection; each element's segmentParent may be a Transform
                // or some other Component, and both are reduced to a Transform.
                var list = AccessTools.Field(typeof(MapHandler), "segments")
                                      ?.GetValue(mh) as IEnumerable;
                // Any failure leaves _segParents null, which makes SegmentOf use only the
                // name-based fallback.
                if (list == null) { _segParents = null; return; }
                var arr = new List<Transform>();
                foreach (var e in list)
                    arr.Add(e?.GetType().GetField("segmentParent")?.GetValue(e)
                            is Transform tr ? tr
                            : (e?.GetType().GetField("segmentParent")?.GetValue(e) as Component)?.transform);
                _segParents = arr.ToArray();
            }
            catch { _segParents = null; }
        }

        /// <summary>汇总本机清单中各生态的 spawner 数（只计已归属生态的）。</summary>
        private static void RebuildBiomeTotals()
        {
            BiomeTotals.Clear();
            if (_local == null) return;
            foreach (var r in _local)
            {
                // Records with an empty biome are not counted, so the totals can add up to less
                // than LocalTotal.
                if (string.IsNullOrEmpty(r.Biome)) continue;
                BiomeTotals.TryGetValue(r.Biome, out int c);
                BiomeTotals[r.Biome] = c + 1;
            }
        }

        /// <summary>Unity 层级路径，唯一标识一个 PropSpawner，用来跨客户端对齐。</summary>
        private static string PathOf(Transform t)
        {
            // Builds the full path from the scene root by prepending each parent's name, e.g.
            // "Map/Segment/Spawner(Clone)".
            var sb = new StringBuilder(t.name);
            var p = t.parent;
            while (p != null) { sb.Insert(0, p.name + "/"); p = p.parent; }
            return sb.ToString();
        }

        /// <summary>生物 spawner 本机已敲掉的个体在主机上仍在 → 必然误报。按名称关键词跳过。</summary>
        private static readonly string[] CreatureKeys =
            { "zombie", "scorpion", "spider", "snake", "beetle", "enemy" };

        /// <summary>
        /// Matching is case-insensitive substring search, so any name containing one of the keys
        /// counts as a creature spawner.
        /// </summary>
        private static bool IsCreatureSpawner(string name)
        {
            var n = name.ToLowerInvariant();
            foreach (var k in CreatureKeys)
                if (n.Contains(k)) return true;
            return false;
        }

        /// <summary>采集本机地形里的随机生成点清单。</summary>
        public static List<Record> Collect()
        {
            var list = new List<Record>();
            // Without a MapHandler in the scene an empty list is returned, and every remote
            // spawner then shows up as a mismatch on the master.
            var mh = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mh == null) return list;
            if (BiomeOrder.Count == 0) CaptureBiomeSummaries(GenTarget);
            CacheSegmentParents(mh);

            // Inactive spawners are included, so disabled objects still take part in the
            // comparison.
            var spawners = mh.GetComponentsInChildren<PropSpawner>(true);
            var seen = new Dictionary<int, int>();          // 同名路径去重，按出现序号消歧
            foreach (var sp in spawners)
            {
                var tr = sp.transform;
                // Every client hashes the same path with the same starting value, so identical
                // hierarchies give identical ids on every machine.
                int id = FnvStr(-2128831035, PathOf(tr));
                // Identical paths are told apart by order: the first keeps the path hash, the
                // second becomes Fnv(id, 1), the third Fnv(id, 2). This relies on
                // GetComponentsInChildren returning the same order on every client.
                if (seen.TryGetValue(id, out int k)) { seen[id] = k + 1; id = Fnv(id, k + 1); }
                else seen[id] = 0;

                // PosHash：父物体下每个子物体的世界坐标摘要（跳过带刚体的物体）。
                int h = -2128831035;
                // Count is the raw child count, including children that the position hash skips.
                int n = tr.childCount;
                // For creature spawners the loop never runs, so PosHash stays at the starting
                // value and only Count is compared.
                bool creature = IsCreatureSpawner(sp.name);
                for (int i = 0; i < n && !creature; i++)
                {
                    var c = tr.GetChild(i);
                    // Children that have a Rigidbody anywhere below them are left out of the
                    // position hash.
                    if (c.GetComponentInChildren<Rigidbody>(true) != null) continue;
                    var p = c.position;
                    // Coordinates are scaled by 10 and rounded, giving 0.1-unit resolution: x =
                    // 12.34 hashes as 123, so smaller float drift between clients does not
                    // register.
                    h = Fnv(h, Mathf.RoundToInt(p.x * 10f));
                    h = Fnv(h, Mathf.RoundToInt(p.y * 10f));
                    h = Fnv(h, Mathf.RoundToInt(p.z * 10f));
                }

                list.Add(new Record
                {
                    Id = id,
                    Name = sp.name,
                    Count = n,
                    PosHash = h,
                    Biome = SegmentOf(tr, mh.transform),
                });
            }
            return list;
        }

        // ---------- 上报主机 + 主机广播结果 ----------

        private static void SendChecksumToMaster()
        {
            string tok = TrSession.ActiveToken;       // 同房间所有玩家事件共用此 token
            // Nothing is sent before a list exists or outside a session with room options.
            if (_local == null || tok == null || !TrSession.HasRoomOptions) return;
            int[]    ids    = _local.Select(r => r.Id).ToArray();
            string[] names  = _local.Select(r => r.Name).ToArray();
            int[]    counts = _local.Select(r => r.Count).ToArray();
            int[]    poses  = _local.Select(r => r.PosHash).ToArray();
            // Field order must match the shape check and the casts in OnPhotonEvent.
            object[] data   = { ids, names, counts, poses, LocalSeed, tok };
            // 只发给主机
            PhotonNetwork.RaiseEvent(SyncCheck.EV_CHECK, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Keys are "code:payload type", so each kind of malformed payload is warned about only
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> _badShapeLogged = new();

        /// <summary>主机上周期性重播结果：弥补换主/漏包。</summary>
        public static void MasterTick()
        {
            if (!PhotonNetwork.IsMasterClient || !GenerationDone) return;
            // Uses unscaled time so pausing or time scaling does not delay the next rebroadcast.
            if (Time.unscaledTime < _nextMasterRebroadcast) return;
            _nextMasterRebroadcast = Time.unscaledTime + 60f;
            // Only results with mismatches are re-sent; clean results are broadcast once, from
            // HandleChecksum.
            foreach (var r in Results.Values.Where(r => r.Mismatches.Count > 0))
                BroadcastResult(r);
        }

        public static void OnPhotonEvent(EventData ev)
        {
            try
            {
                // Other event codes are returned on at once, so they never reach the token and
                // shape checks or the catch block.
                if (ev.Code != EV_CHECK && ev.Code != EV_RESULT) return;
                string tok = TrSession.ActiveToken;
                if (tok == null || !TrSession.HasRoomOptions || GenTarget == null) return;

                var data = ev.CustomData as object[];
                int tokenIdx = ev.Code == EV_CHECK ? 5 : 10;
                // The token check runs before the shape check, so events from other sessions are
                // dropped silently and only matching-token payloads can log a shape warning.
                if (data == null || data.Length <= tokenIdx || data[tokenIdx] as string != tok) return;

                bool ok = data == null ? false
                    : ev.Code == EV_CHECK
                        ? data.Length >= 5 && data[0] is int[] && data[1] is string[] && data[2] is int[]
                            && data[3] is int[] && data[4] is int
                        : data.Length >= 9 && data[0] is int && (data[1] is null or string)
                            && data[2] is int && data[3] is int
                            && data[4] is int[] && data[5] is string[] && data[6] is int[]
                            && data[7] is int && data[8] is null or string;
                if (!ok)
                {
                    var key = $"{ev.Code}:{ev.CustomData?.GetType().Name ?? "null"}";
                    if (_badShapeLogged.Add(key))
                        Plugin.Log.LogWarning($"[地形增强] 收到事件码 {ev.Code} 但载荷形状不符（{key}，来自 Actor {ev.Sender}），疑似其他模组占用同一事件码，已忽略");
                    return;
                }

                // Check events received by a non-master are ignored.
                if (ev.Code == EV_CHECK && PhotonNetwork.IsMasterClient)
                {
                    HandleChecksum(ev.Sender,
                        (int[])data[0], (string[])data[1], (int[])data[2], (int[])data[3], (int)data[4]);
                }
                else if (ev.Code == EV_RESULT)
                {
                    int resSeed = (int)data[7];
                    // A zero seed on either side disables this filter.
                    if (LocalSeed != 0 && resSeed != 0 && resSeed != LocalSeed) return; // 另一局的旧结果

                    var res = new Result
                    {
                        Actor = (int)data[0], Nick = (string)data[1],
                        Total = (int)data[2], MatchCount = (int)data[3],
                        Seed = resSeed, FirstDivergence = (string)data[8], When = DateTime.Now,
                    };
                    var badIds = (int[])data[4];
                    var badNms = (string[])data[5];
                    var badSt  = (int[])data[6];
                    // Optional biome names; missing entries fall back to an empty string in the
                    // loop.
                    var badBio = data.Length > 9 ? (string[])data[9] : null;      // 与 badIds 等长的生态名
                    // badStats holds three ints per mismatch: host count, their count and a
                    // position flag; entry i uses slots i*3 to i*3+2.
                    for (int i = 0; i < badIds.Length; i++)
                        res.Mismatches.Add(new Mismatch
                        {
                            Id = badIds[i], Name = badNms[i],
                            HostCount = badSt[i * 3], TheirCount = badSt[i * 3 + 1],
                            PosDiff = badSt[i * 3 + 2] != 0,
                            Biome = badBio != null && i < badBio.Length ? badBio[i] : "",
                        });
                    // The master sends results to the others only, so it keeps its own uncut copy.
                    StoreResult(res);
                    MaybeLogAndToast(res);
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[地形增强] 事件处理异常: {e}"); }
        }

        private static void HandleChecksum(int senderActor, int[] ids, string[] names, int[] counts, int[] poses, int seed)
        {
            // A check can arrive during the master's own 10-second wait; the master then collects
            // at once, and AfterGeneration later replaces _local with a fresh collection.
            if (_local == null)
            {
                _local = Collect(); LocalTotal = _local.Count; RebuildBiomeTotals();
            }
            // ToDictionary throws on duplicate ids, and the exception is caught by OnPhotonEvent,
            // so that player gets no result.
            var localMap = _local.ToDictionary(r => r.Id);
            var diffs = new List<Mismatch>();
            string firstDiv = null;
            var theirIds = new HashSet<int>(ids);

            for (int i = 0; i < ids.Length; i++)
            {
                if (!localMap.TryGetValue(ids[i], out var l))
                {
                    // Spawners the master lacks are recorded with host count 0 and biome "?".
                    diffs.Add(new Mismatch { Id = ids[i], Name = names[i], HostCount = 0, TheirCount = counts[i], PosDiff = true, Biome = "?" });
                    continue;
                }
                if (l.Count != counts[i] || l.PosHash != poses[i])
                    diffs.Add(new Mismatch
                    {
                        Id = ids[i], Name = names[i],
                        HostCount = l.Count, TheirCount = counts[i],
                        PosDiff = !(l.PosHash == poses[i]),
                        Biome = l.Biome,
                    });
            }
            // Spawners the other player lacks are recorded with their count 0 and the master's
            // biome.
            foreach (var r in _local.Where(r => !theirIds.Contains(r.Id)))
                diffs.Add(new Mismatch { Id = r.Id, Name = r.Name, HostCount = r.Count, TheirCount = 0, PosDiff = true, Biome = r.Biome });

            // 首个分叉点：本机清单顺序中第一个不一致的生成点
            var badIds = new HashSet<int>(diffs.Select(x => x.Id));
            // Filtering _local keeps the master's list order, so the first divergence is the
            // earliest differing spawner in that order; ids present only on the other side are
            // never chosen.
            var badLocals = _local.Where(r => badIds.Contains(r.Id)).ToList();
            if (badLocals.Count > 0)
            {
                var picked = badLocals[0];
                // The short id is the hash as unsigned modulo 10000: id -5 becomes 4294967291 and
                // shows as #7291.
                firstDiv = string.IsNullOrEmpty(picked.Biome)
                    ? $"{picked.Name} (#{(uint)picked.Id % 10000})"
                    : $"{picked.Name} (#{(uint)picked.Id % 10000}) · {picked.Biome}";
            }

            // Example: the master has 100 spawners, the player sends 98 and 2 are absent on their
            // side: total 100, 2 mismatches, MatchCount 98. A spawner only one side has counts once.
            int total = _local.Select(r => r.Id).Union(ids).Count();
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(senderActor);
            var res = new Result
            {
                Actor = senderActor,
                Nick = player?.NickName ?? $"Actor{senderActor}",
                Total = total, MatchCount = total - diffs.Count,
                Mismatches = diffs.OrderByDescending(m => m.Weight).ToList(),
                Seed = seed, FirstDivergence = firstDiv,
                When = DateTime.Now,
            };
            StoreResult(res);
            BroadcastResult(res);
            MaybeLogAndToast(res);
        }

        /// <summary>存结果：移除同名的旧 Actor（重连）与已离开房间的玩家。</summary>
        private static void StoreResult(Result r)
        {
            // An entry with the same nickname under another actor number is treated as a stale
            // copy of a rejoined player and removed.
            foreach (var dead in Results.Where(kv => kv.Key != r.Actor && kv.Value.Nick == r.Nick).Select(kv => kv.Key).ToList())
                Results.Remove(dead);
            // Entries for actors no longer in the room are removed too, but only while connected
            // to a room.
            if (PhotonNetwork.InRoom)
                foreach (var gone in Results.Keys.Where(a => PhotonNetwork.CurrentRoom.GetPlayer(a) == null).ToList())
                    Results.Remove(gone);
            // The newest result always replaces the previous one for that actor.
            Results[r.Actor] = r;
            LastCheckTime = DateTime.Now;
        }

        private static void BroadcastResult(Result r)
        {
            string tok = TrSession.ActiveToken;
            if (tok == null || !TrSession.HasRoomOptions) return;
            // At most 100 mismatches are sent and names are cut to 48 characters, which keeps the
            // event size bounded; Total and MatchCount still describe the full comparison.
            var top = r.Mismatches.Take(100).ToList();
            var ids = top.Select(m => m.Id).ToArray();
            var nms = top.Select(m => Names.Truncate(m.Name, 48)).ToArray();
            var stats = new int[top.Count * 3];
            for (int i = 0; i < top.Count; i++) { stats[i * 3] = top[i].HostCount; stats[i * 3 + 1] = top[i].TheirCount; stats[i * 3 + 2] = top[i].PosDiff ? 1 : 0; }
            var biomes = top.Select(m => m.Biome ?? "").ToArray();
            // Order must match the indices read in OnPhotonEvent, with the token last at index 10.
            object[] data = { r.Actor, r.Nick, r.Total, r.MatchCount, ids, nms, stats, r.Seed, r.FirstDivergence, biomes, tok };
            // 廣播給其他玩家：主機換主後接手重播也靠這個。主機自己已有未截斷的結果，不再收回截斷的副本。
            PhotonNetwork.RaiseEvent(SyncCheck.EV_RESULT, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        private static readonly Dictionary<int, string> _loggedResults = new();

        private static void MaybeLogAndToast(Result r)
        {
            if (r.Mismatches.Count == 0) return;

            // The key combines actor, total, mismatch count and seed, so rebroadcasts are not
            // logged again, while a changed result is.
            string key = $"{r.Actor}:{r.Total}:{r.Mismatches.Count}:{r.Seed}";
            if (_loggedResults.TryGetValue(r.Actor, out var last) && last == key) return;
            _loggedResults[r.Actor] = key;

            WriteLog(r);
            // Only the master shows the toast, and only when the rate is strictly above the
            // configured threshold.
            if (PhotonNetwork.IsMasterClient && r.Rate > Plugin.AlertThreshold.Value)
            {
                Gui.AddToast(
                    Loc.T($"⚠ [RandomTerrainEnhance] Player {r.Nick} terrain desync rate {r.Rate:F1}%, details saved to everyone's log",
                          $"⚠ [地形增强] 玩家 {r.Nick} 地形不同步率 {r.Rate:F1}%，全员日志已留存"));
            }
        }

        private static void WriteLog(Result r)
        {
            try
            {
                var dir = Path.Combine(Paths.ConfigPath, Plugin.LOG_DIR);
                Directory.CreateDirectory(dir);
                // The file name has minute resolution and text is appended, so reports within the
                // same minute share one file.
                var file = Path.Combine(dir,
                    $"sync_report_{DateTime.Now:yyyyMMdd_HHmm}.log");

                var sb = new StringBuilder();
                sb.AppendLine($"===== 随机地形增强 同步校验报告 {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
                sb.AppendLine($"本机: {PhotonNetwork.LocalPlayer?.NickName} (主机={PhotonNetwork.IsMasterClient})");
                sb.AppendLine($"被检玩家: {r.Nick} (Actor {r.Actor})  种子: {r.Seed}");
                sb.AppendLine($"spawner 总数 {r.Total}, {r.MatchCount} 一致, {r.Desynced} 项不同步 {r.Rate:F1}%");
                sb.AppendLine($"首个分叉点: {r.FirstDivergence ?? "无"}");
                sb.AppendLine($"---- 不同步明细 (按差异倒序) ----");
                sb.AppendLine("Spawner (ID) | 译名 | 生态 | 主机成功数 | 对方成功数 | 位置");
                foreach (var m in r.Mismatches)
                {
                    // Each mismatch line shows the name, the short id, the translated name, the
                    // biome, both counts and whether positions differ.
                    sb.AppendLine($"{m.Name} (#{(uint)m.Id % 10000}) | {Names.Translate(m.Name)} | {m.Biome ?? ""} | {m.HostCount} | {m.TheirCount} | {(m.PosDiff ? "不一致" : "一致")}");
                }
                File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
                Plugin.Log.LogWarning($"[地形增强] 同步异常明细已写入 {file}");
            }
            catch (Exception e) { Plugin.Log.LogError($"[地形增强] 写日志失败: {e}"); }
        }

        // ---------- 内部 ----------

        private static List<Record> _local;
        private static int    _genToken;
        private static int    _lastSegment = -1;
        private static float  _nextMasterRebroadcast;
        private static Transform[] _segParents;    // MapHandler 各段的 segmentParent 缓存
        private static readonly FieldInfo    _curSegField = AccessTools.Field(typeof(MapHandler), "currentSegment");
        private static readonly PropertyInfo _curSegProp  = AccessTools.Property(typeof(MapHandler), "currentSegment");

        /// <summary>解释 RoomSettings 拿到各生态段的实际生成顺序，未覆盖的段记为 Vanilla。</summary>
        private static void CaptureBiomeSummaries(ITerrainTarget target)
        {
            // The summaries are reset before the type check, so a non-TrTarget leaves them null
            // and empties BiomeOrder.
            BiomeSummary = null;
            BiomeSummaryShort = null;
            if (target is not TrTarget t) { BiomeOrder.Clear(); return; }
            try
            {
                var rs = t.RoomSettingsForRead();
                // Sections are read by reflection from sectionSettings, or from biomes when that
                // field is missing or null.
                var sections = rs?.GetType().GetField("sectionSettings")?.GetValue(rs)
                            ?? rs?.GetType().GetField("biomes")?.GetValue(rs);
                if (sections is not IEnumerable list) return;
                var parts = new List<string>();
                var shortParts = new List<string>();
                BiomeOrder.Clear();
                foreach (var s in list)
                {
                    var ti = s.GetType();
                    string type = null;
                    var ft = ti.GetField("selectedBiomeType");
                    // With selectedBiomeType present, a false overrideEnabled forces "Vanilla";
                    // otherwise the name comes from selectedBiome.biomeName.
                    if (ft != null) { type = ft.GetValue(s)?.ToString(); if (ti.GetField("overrideEnabled") is FieldInfo of && !(bool)of.GetValue(s)) type = "Vanilla"; }
                    else { var bio = ti.GetField("selectedBiome")?.GetValue(s); type = bio?.GetType().GetField("biomeName")?.GetValue(bio) as string; }
                    // Vanilla sections never carry a variant.
                    string variant = type == "Vanilla" ? null : ti.GetField("selectedVariant")?.GetValue(s) as string;
                    // Sections without a type are skipped, which shifts the segment indices of
                    // every later entry in BiomeOrder.
                    if (!string.IsNullOrEmpty(type))
                    {
                        BiomeOrder.Add(Names.BiomeShort(type));
                        parts.Add(string.IsNullOrEmpty(variant) ? (Loc.Zh ? Names.Biome(type) : type)
                            : (Loc.Zh ? Names.Biome(type) + "·" + Names.Variant(variant) : type + "·" + variant));
                        shortParts.Add(string.IsNullOrEmpty(variant) ? (Loc.Zh ? Names.BiomeShort(type) : type)
                            : (Loc.Zh ? Names.BiomeShort(type) + "·" + Names.VariantShort(variant) : type + "·" + variant));
                    }
                }
                if (parts.Count > 0)
                {
                    BiomeSummary = string.Join(" → ", parts);
                    BiomeSummaryShort = Names.Truncate(string.Join(" → ", shortParts), 40);
                }
            }
            catch { }
        }

        private static IEnumerator AfterGeneration(int token)
        {
            // Ten seconds is a fixed wait, and the master may have collected earlier through
            // HandleChecksum if a check arrived first.
            yield return new WaitForSeconds(10f);  // 等生成完全落定后再取清单
            // A new generation or leaving the room changes _genToken, and an inactive session also
            // ends the coroutine, so an old map's list is never collected or sent.
            if (token != _genToken || !TrSession.Active) yield break;  // 本局已变
            _local = Collect();
            LocalTotal = _local.Count;
            RebuildBiomeTotals();
            // GenerationDone only becomes true here, which enables SegmentTick and MasterTick.
            GenerationDone = true;
            LastCheckTime = DateTime.Now;
            Plugin.Log.LogInfo($"[地形增强] 生成校验清单已采集: {LocalTotal} 个 spawner, " +
                               $"种子={LocalSeed}, 来源={GenTarget?.NameZh ?? "原版"}");
            if (!PhotonNetwork.IsMasterClient)
                SendChecksumToMaster();
            Gui.Invalidate();
        }

        private static int Fnv(int h, int v)
        {
            // Xor then multiply, with unchecked so overflow wraps instead of throwing.
            unchecked { return (h ^ v) * 16777619; }
        }

        private static int FnvStr(int h, string s)
        {
            foreach (char c in s) unchecked { h = (h ^ c) * 16777619; }
            return h;
        }

        // ---------- 数据结构 ----------
        public class Record { public int Id; public string Name; public int Count; public int PosHash; public string Biome; }
        public class Mismatch
        {
            public int Id;
            public string Name;
            public int HostCount;
            public int TheirCount;
            public bool PosDiff;
            public string Biome;
            /// <summary>
            /// Count differences dominate the position flag: host 3, their 1, positions differ
            /// gives 2 * 10 + 1 = 21.
            /// </summary>
            public int Weight => Math.Abs(HostCount - TheirCount) * 10 + (PosDiff ? 1 : 0);
        }

        public class Result
        {
            public int Actor;
            public string Nick;
            public int Total;
            public int MatchCount;
            public List<Mismatch> Mismatches = new();
            public int Seed;
            public string FirstDivergence;
            public DateTime When;
            /// <summary>
            /// Spawners that do not match. A broadcast copy holds at most 100 mismatches, so this is
            /// taken from MatchCount, not from Mismatches.
            /// </summary>
            public int Desynced => Total - MatchCount;
            /// <summary>
            /// Percentage of Desynced over Total: 5 out of 200 gives 2.5; a Total of zero gives 0.
            /// </summary>
            public float Rate => Total > 0 ? Desynced / (float)Total * 100f : 0f;
        }
    }
}
