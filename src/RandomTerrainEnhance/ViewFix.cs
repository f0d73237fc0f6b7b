/*
 * Keeps network view IDs identical between host and clients on generated maps by hooking the
 * terrain randomizer through Harmony. Before IDs are assigned, ScanPre walks the map's unassigned
 * views in hierarchy order. It groups views owned by a spawner into segments keyed by a path hash
 * and collects the rest as fixed objects. The host publishes the segment table and a
 * path-hash-to-ID table for fixed objects as room properties. Clients check the segment table
 * against their own scan, copy the host's IDs position by position, and then TickApply corrects
 * fixed objects by path. Static flags carry state between these hooks for one run, and Reset and
 * ResetRun clear them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PeakCompatibility;
using UnityEngine;
using Zorro.Core;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// ViewID 对齐。
    /// 1. 生成物：主机扫描未分配 view 时按 PropSpawner 路径哈希生成分段表并写入房间属性；
    ///    客户端在 UpdateRequiredViewIDs 前按分段表把主机的 ViewID 映射到本地对象，
    ///    分段数或哈希不一致、或出现异常即回退原逻辑。
    /// 2. 场景固定物：主机广播按层级路径哈希索引的权威 ViewID 表，客户端按路径强制纠正。
    /// </summary>
    public static class ViewFix
    {
        static bool _applied;             // 固定物 ViewID 对齐是否已完成（本局一次）
        static bool _trAssigned;          // 生成物 ViewID 是否已分配
        /// <summary>
        /// Fixed-object views from the latest scan, kept only on the host or outside a room.
        /// BroadcastFixed sets it to null once it has sent or thrown, so a non-null value means a
        /// fixed-object broadcast is still owed.
        /// </summary>
        static List<PhotonView> _captured;
        /// <summary>
        /// A value of -1 means no scan has finished since Reset, and SendPre then takes its total
        /// from the host's pending-ID list instead.
        /// </summary>
        static int _hostTotal = -1;       // 扫描到的未分配 view 总数
        static bool _sentSpawnSegs;       // 分段矩阵是否已广播
        const string PROP_VIEWS = "propViews";   // 主机→客户端生成物 ViewID 表（custom prop key，须与 TerrainRandomizer 一致）
        const string PROP_VIEWS_RUN = "TR_propViewsRun"; // 表所属 run 标记（token；同局重载识别用）

        /// <summary>
        /// Shortcut to the reflected randomizer target; its methods and fields are null-checked
        /// before use, so a member that was not found disables only the stage that needs it.
        /// </summary>
        static TrTarget Tr { get { return Targets.TR; } }

        // 分段: 连续同 PropSpawner 路径哈希的一段未分配 view
        struct Seg { public int Hash; public int Start; public int Count; }
        /// <summary>
        /// Segments from the most recent ScanPre, in scan order. Start and Count index the whole
        /// run of unassigned views, fixed objects included, so fixed objects fill the gaps. For
        /// example, three spawned views, two fixed and two spawned give {0,3} and {5,2}.
        /// </summary>
        static readonly List<Seg> _segs = new List<Seg>();

        /// <summary>
        /// Clears the per-session state so the next scan, broadcast and fixed-object correction all
        /// start over; _lastReceived survives so a same-run reload can still refill the client's
        /// list.
        /// </summary>
        public static void Reset()
        {
            _applied = false;
            _trAssigned = false;
            _captured = null;
            _hostTotal = -1;
            _sentSpawnSegs = false;
            _segs.Clear();
        }

        // 清理本局会话态，并清掉跨局缓存的生成物 ViewID 表，
        // 避免下一局 RefillReceivedOnReload 误用旧表。
        internal static void ResetRun()
        {
            Reset();
            _lastReceived = null;
        }

        /// <summary>
        /// 场景卸载（离开对局）时清理地形随机器遗留的待分配状态，阻断死表刷屏。
        /// 清 _viewsRequiringIDs(置 null) + _awaitingViewIDs(置 false)，并重置 _trAssigned。
        /// </summary>
        public static void ClearTrPendingViews(string sceneName)
        {
            TrTarget tr = Targets.TR;
            if (tr.Version == null) return; // 未识别版本：跳过
            try
            {
                // The pending list and flag are read only to decide whether anything needs
                // clearing and to report how much.
                IList<PhotonView> views = ClientList();
                bool awaiting =
                    tr.FAwaitingViewIDs != null &&
                    tr.FAwaitingViewIDs.GetValue(null) is bool ab && ab;
                int viewCount = views == null ? 0 : views.Count;

                if (viewCount == 0 && !awaiting) return; // 本就干净，跳日志

                // Nulling the pending queue and clearing the awaiting flag leaves the randomizer
                // nothing queued, and resetting _trAssigned makes TickApply wait again on the next
                // map.
                if (tr.FViewsRequiringIDs != null)
                    tr.FViewsRequiringIDs.SetValue(null, null);
                if (tr.FAwaitingViewIDs != null)
                    tr.FAwaitingViewIDs.SetValue(null, false);

                _trAssigned = false;

                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 场景卸载（{sceneName}）：已清理地形随机器残留待分配 ViewID 表（{viewCount} 项, awaiting={awaiting}），阻断死表刷屏");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[地形增强] 清理地形随机器残留 ViewID 表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Each hook is installed only if reflection found its target. An exception stops the
        /// remaining patches and is only logged.
        /// </summary>
        public static void TryPatchTr(Harmony harmony)
        {
            try
            {
                MethodInfo miAssign = Tr.MHandleUnassignedViews;
                MethodInfo miSend = Tr.MSendViewIDsToClients;
                MethodInfo miUpdate = Tr.MUpdateRequiredViewIDs;

                // ScanPre has to run before assignment so it still sees views at ID 0; AssignPost
                // runs after, when the host's fixed objects hold their final IDs.
                if (miAssign != null)
                    harmony.Patch(miAssign,
                        prefix: new HarmonyMethod(typeof(ViewFix), nameof(ScanPre)),
                        postfix: new HarmonyMethod(typeof(ViewFix), nameof(AssignPost)));
                if (miSend != null)
                    harmony.Patch(miSend,
                        prefix: new HarmonyMethod(typeof(ViewFix), nameof(SendPre)));
                // UpdatePre may replace the client's index-based mapping. UpdatePost runs either
                // way, because Harmony runs postfixes even when a prefix skips the original, and
                // serves as the fallback trigger for fixed-object correction.
                if (miUpdate != null)
                    harmony.Patch(miUpdate,
                        prefix: new HarmonyMethod(typeof(ViewFix), nameof(UpdatePre)),
                        postfix: new HarmonyMethod(typeof(ViewFix), nameof(UpdatePost)));

                // FakeItem 索引确定化：RefreshList 末尾按层级路径重排并重赋索引
                MethodInfo miRefresh = AccessTools.Method(typeof(FakeItemManager), "RefreshList");
                if (miRefresh != null)
                    harmony.Patch(miRefresh, postfix:
                        new HarmonyMethod(typeof(ViewFix), nameof(RefreshListPost)));

                // 主机进房后即广播分段表与固定物映射（priority 0）
                MethodInfo miJoined = AccessTools.Method(
                    typeof(NetworkConnector), "OnJoinedRoom");
                // Priority 0 is Harmony's lowest, so this postfix runs after other postfixes on
                // OnJoinedRoom.
                if (miJoined != null)
                    harmony.Patch(miJoined, postfix:
                        new HarmonyMethod(typeof(ViewFix), nameof(JoinedRoomPost)) { priority = 0 });

                if (miAssign != null && miUpdate != null && miSend != null)
                    Plugin.Log.LogInfo("[地形增强] 已挂接地形随机器 ViewID 对齐 (V4 路径)");
                else
                    Plugin.Log.LogWarning(
                        $"[地形增强] 地形随机器 ViewID 对齐部分目标缺失: HandleUnassignedViews={miAssign != null} UpdateRequiredViewIDs={miUpdate != null} SendViewIDsToClients={miSend != null}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[地形增强] ViewID 对齐补丁失败: {ex.Message}");
            }
        }

        // 主机权威生成物 ViewID 表（SendViewIDsToClients 待发表）
        static IList<int> HostList()
        {
            // Only SendPre uses this, as a fallback total when no scan recorded _hostTotal. It
            // yields null if the field is absent or holds another type.
            return Tr.FViewIDsToSend?.GetValue(null) as IList<int>;
        }

        // 接收端生成物清单（HandleUnassignedViews 分配终点）
        static IList<PhotonView> ClientList()
        {
            // UpdatePre indexes this queue with the same positions as the local scan segments.
            return Tr.FViewsRequiringIDs?.GetValue(null) as IList<PhotonView>;
        }

        // 客户端记录最近一次收到的生成物 ViewID 表（同局重载补表用）
        static int[] _lastReceived;

        /// <summary>
        /// Resolved lazily on the first RefreshListPost and reused afterwards.
        /// </summary>
        static FieldInfo _fAllFakeItems;

        // 客户端存活判断
        static bool AliveView(PhotonView v)
        {
            return v != null && v.gameObject != null;
        }

        // 客户端缓存 TR 当前持有的生成物 ViewID 接收表
        static void RememberReceived()
        {
            // The host owns the table and never needs to restore it.
            if (PhotonNetwork.IsMasterClient) return;
            IList<int> recv = Tr.FReceivedViewIDs?.GetValue(null) as IList<int>;
            // The list is copied into an array because UpdatePre later clears the randomizer's
            // list. An empty list never overwrites an earlier non-empty copy.
            if (recv != null && recv.Count > 0)
                _lastReceived = new List<int>(recv).ToArray();
        }

        // 把客户端清空的 TR 生成物 ViewID 接收表补回来。
        // 条件: 同局重载 + run 标记匹配当前 token + 房间属性中的表与本地缓存的表完全一致。
        static void RefillReceivedOnReload()
        {
            try
            {
                // Each guard exits quietly: host, not in a room, not a same-run reload, nothing
                // cached, or no field to write to.
                if (PhotonNetwork.IsMasterClient) return;
                if (!PhotonNetwork.InRoom) return;
                if (!GenFixes.SameRunReload) return;
                if (_lastReceived == null) return;
                if (Tr.FReceivedViewIDs == null) return;

                IList<int> recv = Tr.FReceivedViewIDs.GetValue(null) as IList<int>;
                // A non-empty list means the randomizer still holds its table, and overwriting it
                // would discard live data.
                if (recv != null && recv.Count > 0) return; // TR 还持有表,无需补

                Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
                object o;
                int[] arr;
                // The room table must carry the current session token and be non-empty, so a table
                // left from another run is never restored.
                if (props == null ||
                    props[PROP_VIEWS_RUN] as string != TrSession.ActiveToken ||
                    !props.TryGetValue(PROP_VIEWS, out o) ||
                    (arr = o as int[]) == null || arr.Length == 0)
                    return;

                // Restoring only when the room table equals the cached copy element by element
                // gives the client back exactly the list it had before the reload.
                if (!SameInts(arr, _lastReceived)) return;

                // A new List built from the array, so later clearing by UpdatePre does not touch
                // the room property's array.
                Tr.FReceivedViewIDs.SetValue(null, new List<int>(arr));
                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 同局重载：已从房间属性补回生成物 ViewID 表（{arr.Length} 项），" +
                    "避免生成物停在 ViewID 0");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[地形增强] 同局重载补表失败: " + ex.Message);
            }
        }

        static bool SameInts(int[] a, int[] b)
        {
            // Both arrays must be non-null; the only caller checks this beforehand.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // ---- 扫描期：采集未分配 view，按遍历顺序生成分段表 ----
        // 生成物按 PropSpawner 路径哈希分段，固定物单独收集
        static void ScanPre()
        {
            // On a non-generated map this returns before clearing, so the previous scan's results
            // stay as they were.
            if (!HasGeneratedMap()) return;

            // Old results are dropped first, so a skipped or failed scan never leaves a stale
            // table for SendPre or UpdatePre.
            _segs.Clear();
            _captured = null;
            _hostTotal = -1;

            // The refill runs before the feature check, so a reloading client regains its received
            // IDs even when alignment is off.
            RefillReceivedOnReload();
            if (!ViewFixActive()) return;

            try
            {
                MapHandler map = Singleton<MapHandler>.Instance;
                if (map == null) return;

                // Inactive children are included. Host and client both depend on this traversal
                // order to line up positions.
                PhotonView[] all = map.gameObject.GetComponentsInChildren<PhotonView>(true);
                List<PhotonView> captured = new List<PhotonView>();

                int total = 0, segCount = 0, segHash = 0;
                int segStart = -1;
                for (int i = 0; i < all.Length; i++)
                {
                    PhotonView v = all[i];
                    if (v.ViewID != 0) continue; // 只扫未分配的 view

                    PropSpawner sp = v.GetComponentInParent<PropSpawner>();
                    // A view with no spawner ancestor is a fixed object. It closes any open
                    // segment, so segments never span across fixed objects.
                    if (sp == null)
                    {
                        // 固定物: 结束当前段，单独收集
                        if (segStart >= 0)
                        {
                            _segs.Add(new Seg { Hash = segHash, Start = segStart, Count = total - segStart });
                            segStart = -1;
                        }
                        captured.Add(v);
                    }
                    else
                    {
                        // A new segment starts whenever the owning spawner's path hash changes.
                        // For example, views under spawners A, A, B give {A,0,2} and {B,2,1}.
                        int h = PathHash(sp.transform);
                        if (segStart < 0 || h != segHash)
                        {
                            if (segStart >= 0)
                                _segs.Add(new Seg { Hash = segHash, Start = segStart, Count = total - segStart });
                            segHash = h;
                            segStart = total;
                        }
                    }
                    // The total counts fixed objects too, which makes segment starts positions in
                    // the whole unassigned sequence.
                    total++;
                }
                if (segStart >= 0)
                    _segs.Add(new Seg { Hash = segHash, Start = segStart, Count = total - segStart });

                _hostTotal = total;
                // Clients never broadcast fixed objects, so only the host or an offline game keeps
                // the captured list.
                if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) _captured = captured;

                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 未分配 view 扫描: {total} 个, 生成物分段 {_segs.Count} 段, 固定物 {captured.Count} 个");
            }
            catch (Exception ex)
            {
                // An empty table makes SendPre skip broadcasting, and on a client it fails the
                // segment-count check against a non-empty host table.
                _segs.Clear();
                Plugin.Log.LogWarning("[地形增强] 扫描分段失败: " + ex.Message);
            }
        }

        // ---- 主机: 广播生成物分段表 ----
        static void SendPre()
        {
            // The flag is set only by a successful send, so the table goes out once per run while
            // failed attempts can be repeated.
            if (_sentSpawnSegs) return;
            if (!PhotonNetwork.IsMasterClient || !TrSession.HasRoomOptions) return;
            if (!ViewFixActive() || _segs.Count == 0) return;

            try
            {
                // Prefers the scan's own total; without a scan it uses the host's pending-ID
                // count, or 0.
                int total = _hostTotal >= 0
                    ? _hostTotal
                    : (HostList() != null ? HostList().Count : 0);

                // Layout is the total followed by one hash/start/count triple per segment.
                // Segments {A,0,3} and {B,5,2} over 8 views give [8, A,0,3, B,5,2], whose length
                // is 1 + 2*3 = 7.
                int[] arr = new int[1 + _segs.Count * 3];
                arr[0] = total;
                for (int i = 0; i < _segs.Count; i++)
                {
                    arr[1 + i * 3] = _segs[i].Hash;
                    arr[2 + i * 3] = _segs[i].Start;
                    arr[3 + i * 3] = _segs[i].Count;
                }

                Room room = PhotonNetwork.CurrentRoom;
                ExitGames.Client.Photon.Hashtable p = new ExitGames.Client.Photon.Hashtable();
                p.Add(Tr.Keys.SpawnSegs, arr);
                // A false return leaves the flag unset, so a later SendPre or FlushRoomData tries
                // again.
                _sentSpawnSegs = room.SetCustomProperties(p, null, null);
                if (!_sentSpawnSegs) return;

                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 已广播生成物分段表: {_segs.Count} 段, 未分配 view {total} 个");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[地形增强] 广播分段表失败: " + ex.Message);
            }
        }

        // ---- 客户端: 按主机分段表映射生成物 ViewID ----
        // true=走原逻辑; false=本补丁已按分段表完成映射, 跳过原循环
        static bool UpdatePre()
        {
            // Returning true lets the randomizer's own method run. Every unusable condition below
            // returns true, so the original mapping remains the fallback.
            if (!HasGeneratedMap()) return true;
            // Caches the received list before this method may clear it, so a later same-run reload
            // can restore it.
            RememberReceived();

            if (PhotonNetwork.IsMasterClient || !ViewFixActive()) return true;

            try
            {
                if (!TrSession.HasRoomOptions) return true;

                Hashtable p = PhotonNetwork.CurrentRoom.CustomProperties;
                if (p == null) return true;

                object o;
                int[] arr;
                if (!p.TryGetValue(Tr.Keys.SpawnSegs, out o)) return true;
                // Fewer than four entries means there is no complete segment triple to align by.
                if ((arr = o as int[]) == null || arr.Length < 4) return true;

                IList<PhotonView> views = ClientList();
                IList<int> ids = Tr.FReceivedViewIDs?.GetValue(null) as IList<int>;
                if (views == null || ids == null || ids.Count == 0) return true;

                int hostTotal = arr[0];
                // The example table gives (7 - 1) / 3 = 2. Only a host table with the same segment
                // count as the local scan is used.
                int segs = (arr.Length - 1) / 3;
                if (segs != _segs.Count)
                {
                    Plugin.Log.LogWarning(
                        $"[地形增强] 分段数不一致(主机{segs}/本机{_segs.Count})，回退原索引映射");
                    return true;
                }

                int mapped = 0, diverged = 0;
                int hi = 0, vi = 0; // 主机/本机生成物当前读到的下标

                // One extra pass, with s == segs, treats the end of both sequences as an empty
                // segment, so the trailing fixed-object gap is mapped too.
                for (int s = 0; s <= segs; s++)
                {
                    int hStart, hCount, vStart, vCount;
                    if (s < segs)
                    {
                        int hHash = arr[1 + s * 3];
                        hStart = arr[2 + s * 3];
                        hCount = arr[3 + s * 3];
                        // Every segment's spawner hash must match. One mismatch abandons the
                        // mapping, though views set in earlier passes keep their new IDs.
                        if (hHash != _segs[s].Hash)
                        {
                            Plugin.Log.LogWarning(
                                $"[地形增强] 第{s}段哈希不一致，回退原索引映射");
                            return true;
                        }
                        vStart = _segs[s].Start;
                        vCount = _segs[s].Count;
                    }
                    else
                    {
                        hStart = hostTotal;
                        hCount = 0;
                        vStart = views.Count;
                        vCount = 0;
                    }

                    // 段前间隙: 数量不等计为分歧，只映射较短部分
                    int hGap = hStart - hi;
                    int vGap = vStart - vi;
                    if (hGap != vGap) diverged++;
                    int n = Math.Min(hGap, vGap);
                    for (int k = 0; k < n; k++)
                        if (AssignSafe(views, vi + k, ids, hi + k)) mapped++;

                    // 段内: 同上
                    if (hCount != vCount) diverged++;
                    // Segment members are paired from each side's own start, so a shortfall in an
                    // earlier gap does not shift them.
                    n = Math.Min(hCount, vCount);
                    for (int k = 0; k < n; k++)
                        if (AssignSafe(views, vStart + k, ids, hStart + k)) mapped++;

                    // Both cursors jump to the end of the segment as each side measured it, so a
                    // divergence stays inside its gap or segment.
                    hi = hStart + hCount;
                    vi = vStart + vCount;
                }

                // 接收端已映射完毕，清掉表复位
                (ids as List<int>)?.Clear();
                // Together with clearing the received IDs, this leaves the randomizer nothing
                // pending. The Clear above applies only when the received list is a List<int>.
                Tr.FViewsRequiringIDs?.SetValue(null, null);
                Tr.FAwaitingViewIDs?.SetValue(null, false);

                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 分段 ViewID 映射完成: {mapped} 个, 分歧段 {diverged} 处");
                if (diverged > 0)
                    Gui.AddToast(Loc.T(
                        $"[{Plugin.NAME_EN}] ViewID alignment done, isolated {diverged} count divergence(s)",
                        $"{Plugin.TAG} ViewID 分段对齐完成，隔离 {diverged} 处数量分歧"));

                // Marking the spawned views assigned opens TickApply's timing gate, so fixed
                // objects are corrected right away and not only in UpdatePost.
                _trAssigned = true;
                TickApply();
                return false; // 截断原索引错位循环
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[地形增强] 分段映射异常，回退原索引映射: " + ex.Message);
                return true;
            }
        }

        static bool AssignSafe(IList<PhotonView> views, int ci, IList<int> ids, int hi)
        {
            // Out-of-range positions on either side, or a destroyed view, are skipped and not
            // counted, so unequal lengths never throw.
            if (ci >= views.Count || hi >= ids.Count) return false;
            PhotonView v = views[ci];
            if (v == null || v.gameObject == null) return false;
            v.ViewID = ids[hi];
            return true;
        }

        // ---- 主机: 分配落定后广播固定物映射 ----
        static void AssignPost()
        {
            // Runs only on the host after the randomizer's assignment, and only when a scan left
            // captured fixed objects to publish.
            if (!PhotonNetwork.IsMasterClient || _captured == null) return;
            if (!PhotonNetwork.InRoom) return;
            BroadcastFixed();
        }

        // ---- 主机: 房间建好即广播生成物分段表 + 固定物映射 ----
        static void JoinedRoomPost()
        {
            // Only the host of an online room with an active session publishes tables when the
            // room is joined.
            if (!PhotonNetwork.IsMasterClient || !TrSession.InOnlineRoom || !TrSession.Active) return;
            Plugin.PrepareRun(false);
            GenFixes.FlushPendingLock();
            FlushRoomData();
        }

        internal static void FlushRoomData()
        {
            // Both calls are guarded: SendPre stops after one successful send and BroadcastFixed
            // after it consumes _captured, so repeated calls publish nothing new.
            SendPre();
            BroadcastFixed();
        }

        static void BroadcastFixed()
        {
            if (!PhotonNetwork.IsMasterClient || _captured == null || !TrSession.HasRoomOptions) return;
            // With the feature off, the captured list is discarded so no later call broadcasts it.
            if (!ViewFixActive()) { _captured = null; return; }

            try
            {
                // Data is a flat list of pairs, path hash followed by view ID.
                List<int> data = new List<int>(_captured.Count * 2);
                HashSet<int> seen = new HashSet<int>();
                int skipped = 0, none = 0;
                foreach (PhotonView v in _captured)
                {
                    if (v == null) continue;
                    // Views still without an ID are counted but not published.
                    if (v.ViewID == 0) { none++; continue; }

                    int h = PathHash(v.transform);
                    // Only the first view with a given path hash is published. Later ones count as
                    // skipped because a client could not tell them apart.
                    if (!seen.Add(h)) { skipped++; continue; }

                    data.Add(h);
                    data.Add(v.ViewID);
                }

                // 有物体但全无 ID 时不广播，避免写入空表
                if (none > 0 && data.Count == 0) return;

                // The early return above leaves _captured set, so a later AssignPost retries once
                // IDs exist. A captured list that was simply empty still publishes an empty table,
                // which TickApply ignores because it needs at least one pair.
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable p = new Hashtable();
                p.Add(Tr.Keys.SceneViews, data.ToArray());
                if (!room.SetCustomProperties(p, null, null)) return; // 没广播成功则不清，下一 AssignPost 重试

                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 已广播固定物 ViewID 映射: {data.Count / 2} 项 (路径冲突跳过 {skipped}, 无ID {none}, 捕获 {_captured.Count})");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[地形增强] 广播固定物映射失败: " + ex.Message);
            }
            // Reached after a successful send or an exception, so a broadcast that threw is not
            // retried.
            _captured = null;
        }

        // ---- 客户端: UpdateRequiredViewIDs 之后保底纠正固定物 ----
        static void UpdatePost()
        {
            // Marks spawned views assigned even when the original index mapping ran, then tries
            // the fixed-object correction as a fallback.
            if (PhotonNetwork.IsMasterClient || !HasGeneratedMap()) return;
            _trAssigned = true;
            TickApply();
        }

        /// <summary>
        /// 纠正客户端 MapHandler 内场景对象的 ViewID（主机权威表 → 本地一致）。
        /// 可在 UpdateRequiredViewIDs 调用前（提前纠正）与调用后（保底）各触发一次。
        /// 主机永远不调用（权威表）；每局仅一次。
        /// </summary>
        public static void TickApply()
        {
            // Once _applied is set, by success or by exception, later calls do nothing until
            // Reset.
            if (_applied) return;
            if (PhotonNetwork.IsMasterClient || !TrSession.HasRoomOptions || !ViewFixActive()) return;
            // 时序门：生成物尚未分配且生成未完成时不处理
            if (!_trAssigned && !SyncCheck.GenerationDone) return;

            // Room properties are read directly; a missing or short fixed-object table leaves
            // _applied false, so a later call can try again.
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (props == null) return;

            object o;
            int[] arr;
            if (!props.TryGetValue(Tr.Keys.SceneViews, out o)) return;
            if ((arr = o as int[]) == null || arr.Length < 2) return;

            // The handler is found by a scene search here, not through the singleton used
            // elsewhere.
            MapHandler map = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (map == null) return;

            try
            {
                // KEY -> PhotonView 表。多个物体共享同一 KEY 则仲裁不可用
                Dictionary<int, PhotonView> local = new Dictionary<int, PhotonView>();
                HashSet<int> duplicateKeys = new HashSet<int>();
                // A key seen twice is marked ambiguous. The first view stays in the dictionary,
                // but the check below rejects that key.
                PhotonView[] all = map.GetComponentsInChildren<PhotonView>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    int h = PathHash(all[i].transform);
                    if (local.ContainsKey(h)) duplicateKeys.Add(h);
                    else local[h] = all[i];
                }

                int mapped = 0, corrected = 0, unmatched = 0;
                // Walks the host table as hash/ID pairs; a trailing odd entry is ignored.
                for (int i = 0; i + 1 < arr.Length; i += 2)
                {
                    int key = arr[i];
                    int hostId = arr[i + 1];

                    PhotonView v;
                    // 同 KEY 多物无法确定归属，记为未匹配
                    if (duplicateKeys.Contains(key) || !local.TryGetValue(key, out v) || v == null)
                    {
                        unmatched++;
                        continue;
                    }
                    mapped++;
                    if (v.ViewID != hostId)
                    {
                        // Any other view registered with the host's ID is reset to 0 first, so the
                        // ID is free before v takes it and two views never share it.
                        PhotonView occupant = PhotonNetwork.GetPhotonView(hostId);
                        if (occupant != null && occupant != v) occupant.ViewID = 0;
                        v.ViewID = 0; // 先归 0，切 ID 才会进注册表
                        v.ViewID = hostId;
                        corrected++;
                    }
                }

                // Set even when some keys went unmatched, so the correction runs only once per
                // run.
                _applied = true;
                Plugin.Log.LogInfo(
                    $"{Plugin.TAG} 固定物 ViewID 对齐完成: 匹配 {mapped}/{arr.Length / 2}, 校正 {corrected} 个, 未匹配 {unmatched}, 本机路径冲突 {duplicateKeys.Count}");
                if (corrected > 0)
                    Gui.AddToast(Loc.T(
                        $"[{Plugin.NAME_EN}] Corrected ViewID misalignment for {corrected} scene object(s) (statues/fixed items)",
                        $"{Plugin.TAG} 已校正 {corrected} 个固定物的 ViewID 错位（雕像/固定物品）"));
            }
            catch (Exception ex)
            {
                _applied = true;
                Plugin.Log.LogWarning("[地形增强] 固定物 ViewID 对齐失败: " + ex.Message);
            }
        }

        /// <summary>房间内协商的 ViewID 对齐开关（未设置时为 null）。</summary>
        public static bool? GetRoomViewFix()
        {
            return Negotiate.GetRoomBool(Targets.TR.Keys.ViewFix);
        }

        // 分段映射与固定物对齐共用的启用判断
        public static bool ViewFixActive()
        {
            // A locked state decides once it exists; until then the room negotiation for the
            // view-ID capability decides.
            if (!HasGeneratedMap()) return false;

            TargetState st = Targets.TR.State;
            if (st.HasLocked) return st.ViewFixActive;
            return Negotiate.Decide(Targets.TR, Cap.ViewId);
        }

        static bool HasGeneratedMap()
        {
            // True only while the current map handler is in the generated-map scope and the
            // session is active. Every hook checks this, so other maps keep the game's own
            // behaviour.
            return GeneratedMapScope.IsCurrent(
                Singleton<MapHandler>.Instance) &&
                   TrSession.Active;
        }

        static void RefreshListPost(FakeItemManager __instance)
        {
            try
            {
                // With the feature off, the list keeps the order the game produced.
                if (!ViewFixActive()) return;

                if (_fAllFakeItems == null)
                    _fAllFakeItems = AccessTools.Field(typeof(FakeItemManager), "allFakeItems");

                List<FakeItem> all = _fAllFakeItems?.GetValue(__instance) as List<FakeItem>;
                if (all == null || all.Count == 0) return;

                // Comparing full path keys ordinally gives the same order on every machine,
                // whatever the list's starting order. Nulls sort to the end and two nulls compare
                // equal.
                all.Sort((a, b) =>
                {
                    if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
                    return string.CompareOrdinal(PathKey(a.transform), PathKey(b.transform));
                });
                // Indexes are list positions, so null slots still use up index numbers and
                // non-null items keep their sorted positions.
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null) all[i].index = i;

                Plugin.Log.LogInfo($"{Plugin.TAG} FakeItem 索引已确定性重排: {all.Count} 项");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[地形增强] FakeItem 索引重排失败: " + ex.Message);
            }
        }

        // 含场景 root + 所有祖先名 + 兄弟重名下标, 分隔符 '/' 防拼接碰撞
        static string PathKey(Transform t)
        {
            // For example, the second child named Rock under a root named Map gives /Map#0/Rock#1.
            // A root always gets #0 because it has no parent.
            var sb = new System.Text.StringBuilder(128);
            BuildPathKey(t, sb);
            return sb.ToString();
        }

        static void BuildPathKey(Transform t, System.Text.StringBuilder sb)
        {
            if (t == null) return;
            // Recursing before appending writes ancestors first, giving a root-to-leaf key.
            BuildPathKey(t.parent, sb);

            int sameBefore = 0;
            Transform parent = t.parent;
            if (parent != null)
            {
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform c = parent.GetChild(i);
                    if (c == t) break;
                    // Only earlier siblings with the same name are counted, so identically named
                    // children are told apart by their order.
                    if (c.name == t.name) sameBefore++;
                }
            }

            sb.Append('/').Append(t.name).Append('#').Append(sameBefore);
        }

        /// <summary> 固定物的层级路径哈希 (FNV-1a): 父级+兄弟下标决定身份 </summary>
        public static int PathHash(Transform t)
        {
            // unchecked lets the multiplications wrap in 32 bits whatever the build's overflow
            // setting.
            unchecked
            {
                int h = (int)2166136261u;
                // Walks from t up to the root, so the leaf is hashed first, the reverse of
                // PathKey's order. At each level the name's characters and then the same-name
                // sibling index are folded in.
                while (t != null)
                {
                    string n = t.name;
                    for (int c = 0; c < n.Length; c++)
                        h = (h ^ n[c]) * 16777619;
                    int idx = 0;
                    Transform parent = t.parent;
                    if (parent != null)
                    {
                        for (int i = 0; i < parent.childCount; i++)
                        {
                            Transform c = parent.GetChild(i);
                            if (c == t) break;
                            if (c.name == t.name) idx++;
                        }
                    }
                    h = (h ^ idx) * 16777619;
                    t = parent;
                }
                return h;
            }
        }
    }
}
