/*
 * Builds and draws an IMGUI overlay with two windows and a stack of toasts. The main window holds
 * per-player version, bake and sync cells, a table of host values against local effective
 * settings, and notes. The detail window lists mismatched spawners for each player. Draw is the
 * entry point for each GUI event: on Layout events it rebuilds cached row data at most every half
 * second, or at once after Invalidate, and the window callbacks only render that cache. All state
 * is static and shared by the rebuild methods and the window callbacks. Toasts expire by unscaled
 * time and are drawn before either window, even when both are closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RandomTerrainEnhance
{
    // 主窗显示每人的版本分项（RTE / TR / TFA / Wind）并高亮落后版本，
    // 加「联机同步设置」区逐项：主机值 vs 本机生效值 vs 说明。
    public static class Gui
    {
        // 绿 = 与房内最新一致；红 = 落后于本房见过的最高版本；灰 = 没装/没握手
        private static readonly Color ColGreen = new(0.56f, 0.75f, 0.56f);
        private static readonly Color ColRed = new(0.79f, 0.51f, 0.51f);
        private static readonly Color ColGray = new(0.68f, 0.7f, 0.73f);
        private static readonly Color ColText = new(0.84f, 0.84f, 0.84f);
        private static readonly Color ColHead = new(0.88f, 0.84f, 0.72f);
        /// <summary>
        /// Gold marks known on/off values in bake and settings cells, kept apart from the green,
        /// red and grey version colours.
        /// </summary>
        private static readonly Color ColGold = new(0.95f, 0.87f, 0.55f);

        /// <summary>
        /// When both flags are set the detail window wins and the main window is not drawn; either
        /// flag alone keeps WantsDraw true.
        /// </summary>
        public static bool ShowPanel;
        public static bool ShowDetail;

        /// <summary>
        /// A height of zero lets GUILayout.Window size the window to its content; Draw stores the
        /// returned rect back so a dragged position persists.
        /// </summary>
        private static Rect _mainRect = new(20, 70, 760, 0);
        private static Rect _detailRect = new(20, 40, 660, 0);

        /// <summary>
        /// Scroll position of the detail window's mismatch list, kept across frames.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// Index into the list of players with mismatches; RebuildDetail resets it to 0 when it
        /// runs past the end.
        /// </summary>
        private static int _tabIndex;
        private const float RebuildInterval = 0.5f;
        /// <summary>
        /// Unscaled time at which the next periodic rebuild is due.
        /// </summary>
        private static float _nextRebuild;
        private static bool _forceRebuild;

        // 样式首次使用前用 _stylesReady 懒初始化；各样式设明确的背景贴图与文字色。
        private static GUIStyle _panel, _title, _cell, _head, _foot, _toastStyle, _tab, _tabActive, _wrapCell, _titleText;
        private static Texture2D _bg, _bgTitle, _bgToast, _bgTab, _bgTabActive;
        private static bool _stylesReady;

        /// <summary>
        /// Makes a 1x1 texture of one colour for use as a flat GUIStyle background; Apply uploads
        /// the pixel so the texture actually shows it.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Runs once; every style and texture is created only here, so it must run before any Label
        /// or window call, which Draw guarantees by calling it first.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_stylesReady) return;
            _bg = Tex(new(0.08f, 0.086f, 0.098f, 0.92f));          // 0x14161A
            _bgTitle = Tex(new(0.20f, 0.215f, 0.235f, 1f));        // 0x33373C
            _bgToast = Tex(new(0.12f, 0.09f, 0.09f, 0.92f));       // 0x1F1717
            _bgTab = Tex(new(0.15f, 0.16f, 0.176f, 1f));           // 0x262A2D
            _bgTabActive = Tex(new(0.23f, 0.20f, 0.145f, 1f));     // 0x3A3325
            _panel = new GUIStyle { normal = { background = _bg }, padding = new RectOffset(10, 10, 6, 8) };
            _title = new GUIStyle { normal = { background = _bgTitle, textColor = new(0.91f, 0.91f, 0.91f) }, fontSize = 14, padding = new RectOffset(10, 10, 6, 6) };
            _cell = new GUIStyle { normal = { textColor = ColText }, fontSize = 13, padding = new RectOffset(4, 4, 3, 3) };
            // Derived styles copy _cell and then override fields, so padding follows _cell unless
            // set again.
            _head = new GUIStyle(_cell) { normal = { textColor = ColGray }, fontSize = 12 };
            _foot = new GUIStyle(_cell) { normal = { textColor = ColGray }, fontSize = 11, wordWrap = true, richText = true };
            _toastStyle = new GUIStyle { normal = { background = _bgToast, textColor = new(0.89f, 0.78f, 0.78f) }, fontSize = 13, padding = new RectOffset(10, 10, 6, 6), wordWrap = true };
            _tab = new GUIStyle { normal = { background = _bgTab, textColor = ColGray }, fontSize = 12, padding = new RectOffset(12, 12, 3, 3), alignment = TextAnchor.MiddleCenter };
            // The active tab copies _tab, keeping its padding, font size and centred alignment,
            // and changes only background and text colour.
            _tabActive = new GUIStyle(_tab) { normal = { background = _bgTabActive, textColor = new(0.82f, 0.56f, 0.56f) } };
            _wrapCell = new GUIStyle(_cell) { wordWrap = true };
            _titleText = new GUIStyle { normal = { textColor = new(0.91f, 0.91f, 0.91f) }, fontSize = 14 }; // 标题栏文字（不走 _title，避免双背景）
            _stylesReady = true;
        }

        // Label 按行指定颜色：临时改当前样式文字色 → 出标签 → 还原，只换文字色。
        private static void Label(string text, Color c, GUIStyle style, params GUILayoutOption[] opts)
        {
            // The styles are shared statics, so skipping the restore would leak this colour into
            // every later label drawn with the same style, in other rows and the other window.
            var old = style.normal.textColor;
            style.normal.textColor = c;
            GUILayout.Label(text, style, opts);
            style.normal.textColor = old;
        }

        // 主窗数据（只在重建时生成，OnGUI 每帧渲染）。
        private static List<Cell[]>
            _mRows = new();

        private static string _mTitle = "";
        /// <summary>
        /// _mHeaders and _mRowWidths are rebuilt together in step; drawing stops at the shorter of
        /// the two arrays.
        /// </summary>
        private static string[] _mHeaders = Array.Empty<string>();
        private static GUILayoutOption[][] _mRowWidths = Array.Empty<GUILayoutOption[]>();

        // 「联机同步设置」区 — 每项主机值 vs 本机生效值、说明。
        private static List<Cell[]> _mSettings = new();
        /// <summary>
        /// Free-text lines drawn under the settings table, each with its own colour.
        /// </summary>
        private static List<Cell> _mNotes = new();

        // 列宽分档，让标题头跟行内容对齐。
        private static readonly GUILayoutOption[] W200 = { GUILayout.Width(200) };
        private static readonly GUILayoutOption[] W130 = { GUILayout.Width(130) };
        private static readonly GUILayoutOption[] W100 = { GUILayout.Width(100) };
        private static readonly GUILayoutOption[] W110 = { GUILayout.Width(110) };
        private static readonly GUILayoutOption[] W90 = { GUILayout.Width(90) };
        private static readonly GUILayoutOption[] W80 = { GUILayout.Width(80) };
        private static readonly GUILayoutOption[] W60 = { GUILayout.Width(60) };
        private static readonly GUILayoutOption[] W170 = { GUILayout.Width(170) };
        private static readonly GUILayoutOption[] W150 = { GUILayout.Width(150) };
        private static readonly GUILayoutOption[] W120 = { GUILayout.Width(120) };
        private static readonly GUILayoutOption[] W230 = { GUILayout.Width(230) };
        private static readonly GUILayoutOption[] H280 = { GUILayout.Height(280) };
        private static readonly GUILayoutOption[] NoOpts = Array.Empty<GUILayoutOption>();

        /// <summary>
        /// As a struct, a Cell returned by OnOff is a copy, so BuildSettings can recolour it
        /// without affecting any other cell.
        /// </summary>
        private struct Cell
        {
            public string Text;
            public Color Color;
            public Cell(string t, Color c) { Text = t; Color = c; }
        }

        // toast：左上角逐条排列，10 秒后自动消失
        private static readonly List<Toast> _toasts = new();
        /// <summary>
        /// Until is an absolute Time.unscaledTime deadline, so toasts keep expiring while game time
        /// is paused or scaled.
        /// </summary>
        private class Toast { public string Msg; public float Until; }

        /// <summary>
        /// Draw returns at once when this is false, so nothing is drawn or rebuilt with both
        /// windows closed and no toasts left.
        /// </summary>
        public static bool WantsDraw => ShowPanel || ShowDetail || _toasts.Count > 0;

        /// <summary>
        /// Each toast lives ten seconds and is also written to the plugin log as a warning, so the
        /// message outlasts the toast; identical messages are not merged.
        /// </summary>
        public static void AddToast(string msg)
        {
            _toasts.Add(new Toast { Msg = msg, Until = Time.unscaledTime + 10f });
            Plugin.Log.LogWarning(msg);
        }

        // 下一次 Layout 事件强制重建。
        public static void Invalidate() => _forceRebuild = true;

        // 只在 Layout 事件里重建数据，最多每 RebuildInterval 秒一次；Invalidate 可强制立即重建。
        public static void Draw()
        {
            // Toasts are drawn before the window checks so they still show with both windows
            // closed or the pause menu open.
            if (!WantsDraw) return;
            EnsureStyles();
            DrawToasts();
            if (!ShowPanel && !ShowDetail) return;
            // While the pause menu is open the windows are hidden, but their cached data and rects
            // are kept.
            if (InPauseMenu()) return;

            // Rebuilding only on Layout keeps the cached rows unchanged between the Layout and
            // Repaint passes of one event cycle; changing the row count between them would break
            // GUILayout's recorded layout.
            if (Event.current.type == EventType.Layout)
            {
                if (_forceRebuild || Time.unscaledTime >= _nextRebuild)
                {
                    _forceRebuild = false;
                    _nextRebuild = Time.unscaledTime + RebuildInterval;
                    // Only the visible window's cache is rebuilt, so after switching windows the
                    // newly shown one can display older data for up to half a second unless
                    // Invalidate is called.
                    if (ShowDetail) RebuildDetail();
                    else RebuildMain();
                }
            }

            if (ShowDetail)
            {
                // The two windows use distinct fixed IDs so IMGUI keeps their state apart; the
                // detail window replaces the main one instead of overlaying it.
                _detailRect = GUILayout.Window(93442, _detailRect, DrawDetailWindow, GUIContent.none, _panel, NoOpts);
                return;
            }
            _mainRect = GUILayout.Window(93441, _mainRect, DrawMainWindow, GUIContent.none, _panel, NoOpts);
        }

        private static bool InPauseMenu()
        {
            // Any exception from reading GUIManager.InPauseMenu is treated as not paused, so the
            // overlay keeps drawing.
            try { return GUIManager.InPauseMenu; }
            catch { return false; }
        }

        private static void DrawToasts()
        {
            // Expired toasts are pruned on every GUI event; the rest stack downward from y = 10 in
            // 50-pixel steps, so the third toast sits at y = 110.
            _toasts.RemoveAll(t => Time.unscaledTime > t.Until);
            float y = 10f;
            foreach (var t in _toasts)
            {
                GUI.Label(new Rect(10f, y, 470f, 44f), t.Msg, _toastStyle);
                y += 50f;
            }
        }

        /// <summary>
        /// Null, empty or unparsable input yields null instead of throwing: "1.0.21" parses, while
        /// "2" and "1.0-beta" both give null, since Version needs at least major and minor numeric
        /// parts.
        /// </summary>
        private static Version SafeVer(string s)
        {
            try { return string.IsNullOrEmpty(s) ? null : new Version(s); }
            catch { return null; }
        }

        /// <summary>
        /// Grey when the version can't be parsed, red only when strictly below latest, otherwise
        /// green; with latest null every parsable version is green. Against 1.0.21, "1.0.19" is red
        /// and "1.0.21" green.
        /// </summary>
        private static Color VerColor(string ver, Version latest)
        {
            var v = SafeVer(ver);
            if (v == null) return ColGray;
            if (latest != null && v < latest) return ColRed;
            return ColGreen;
        }

        /// <summary>
        /// Prefix and version are joined with an underscore, so prefix "TR" and "2.3.0" give
        /// "TR_2.3.0". A null version shows Unknown in grey, while an empty string keeps the prefix
        /// and goes grey through VerColor.
        /// </summary>
        private static Cell VerCell(string ver, string prefix, Version latest)
        {
            if (ver != null) return new(prefix + "_" + ver, VerColor(ver, latest));
            return new(Loc.T("Unknown", "未知"), ColGray);
        }

        /// <summary>
        /// The flag is a string code: "1" is on, "0" is off, anything else shows Unknown. Only "?"
        /// is grey; every other value, including an unrecognised one shown as Unknown, is gold.
        /// </summary>
        private static Cell BakeCell(string flag, bool forced)
        {
            string text = flag == "1" ? Loc.T("On", "启用") : flag == "0" ? Loc.T("Off", "关闭") : Loc.T("Unknown", "未知");
            if (forced) text += Loc.T(" (forced)", " (已强制跟随)");
            return new(text, flag == "?" ? ColGray : ColGold);
        }

        private static Cell UnknownCell() => new(Loc.T("Unknown", "未知"), ColGray);

        // 主窗数据：玩家版本行 + 设置区 + 底部说明。
        private static void RebuildMain()
        {
            // All three caches are cleared first so that each rebuild fully replaces the previous
            // content.
            _mRows.Clear();
            _mSettings.Clear();
            _mNotes.Clear();
            // Runs before any of the Plugin local version fields are read below.
            LocalMods.EnsureDetected();

            // Offline the array is empty, so the loop adds nothing and the single local row is
            // built on its own further down.
            var players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : Array.Empty<Player>();
            // Remote declarations are matched against this token; a null token makes every remote
            // player unconfirmed.
            string runToken = TrSession.ActiveToken;
            var infos = new Dictionary<int, Plugin.PlayerInfo>(players.Length);
            foreach (var p in players)
            {
                if (p.IsLocal)
                    // 本机直接解析自报载荷，自身行与设置区能即时显示自己的声明。
                    infos[p.ActorNumber] = Plugin.ParseDeclaration(Negotiate.BuildPayload(runToken));
                else
                {
                    // A remote player's declaration is kept only when the local token is non-null
                    // and equal to theirs; otherwise a default PlayerInfo is stored, whose
                    // HasPatch is false, so the row shows grey Unknown cells.
                    var info = Plugin.ParsePlayer(p);
                    // 对方自报的 runToken 不等于本机这局的就按未确认处理。
                    infos[p.ActorNumber] = runToken != null && info.RunToken == runToken ? info : default;
                }
            }

            // 版本对比按分量分别记基准：随机地形、挡风、本模组各取房内最高版本。
            Version latestTr = null, latestWind = null;
            // The RTE baseline starts at 1.0.21 rather than null, so a player reporting a lower
            // RTE version is marked behind even when nobody has a newer one; higher reported
            // versions raise it.
            var latestRte = SafeVer(Plugin.VERSION);
            // Each component keeps the highest parsed version over all infos, skipping missing or
            // unparsable ones; TR versions 2.1.0, 2.3.0 and null give latestTr 2.3.0.
            foreach (var i in infos.Values)
            {
                var tr = SafeVer(i.TrVer);
                if (tr != null && (latestTr == null || tr > latestTr)) latestTr = tr;
                var wind = SafeVer(i.WindVer);
                if (wind != null && (latestWind == null || wind > latestWind)) latestWind = wind;
                var rte = SafeVer(i.RteVer);
                if (rte != null && (latestRte == null || rte > latestRte)) latestRte = rte;
            }
            // 离线时没有玩家列表，直接拿本机装的分量作基准。
            if (!PhotonNetwork.InRoom)
            {
                // These overwrite rather than compare, which gives the same result as taking the
                // maximum because infos is empty offline.
                var tr = SafeVer(Plugin.TrVersion);
                if (tr != null) latestTr = tr;
                var wind = SafeVer(Plugin.WindVersion);
                if (wind != null) latestWind = wind;
            }

            // A TFA or Wind column appears when this machine or any player reports that mod, so
            // the column set can change between rebuilds as players join or leave.
            bool anyTfa = Plugin.TfaVersion != null || infos.Values.Any(i => i.TfaVer != null);
            bool anyWind = Plugin.WindVersion != null || infos.Values.Any(i => i.WindVer != null);

            // Headers and widths are appended in step; each row's cells must follow the same
            // order: name, randomiser, optional TFA, optional Wind, bake, sync.
            _mHeaders = new List<string> { Loc.T("Player (·mod ver)", "玩家 (·本模组版本)"), Loc.T("Randomiser", "随机地形") }.ToArray();
            _mRowWidths = new List<GUILayoutOption[]> { W200, W90 }.ToArray();
            if (anyTfa) { _mHeaders = _mHeaders.Concat(new[] { "TFA" }).ToArray(); _mRowWidths = _mRowWidths.Concat(new[] { W60 }).ToArray(); }
            if (anyWind) { _mHeaders = _mHeaders.Concat(new[] { Loc.T("Wind", "挡风") }).ToArray(); _mRowWidths = _mRowWidths.Concat(new[] { W80 }).ToArray(); }
            _mHeaders = _mHeaders.Concat(new[] { Loc.T("Baking", "光照烘焙"), Loc.T("Sync", "同步状态") }).ToArray();
            _mRowWidths = _mRowWidths.Concat(new[] { W110, W120 }).ToArray();
            _mTitle = Loc.T("RandomTerrainEnhance v1.0.21 — Room Sync Status", "随机地形增强 v1.0.21 — 房间同步状态");

            var cells = new List<Cell>(_mHeaders.Length);
            if (!PhotonNetwork.InRoom)
            {
                var localBake = Plugin.GetLocalBake();
                cells.Add(new(Loc.T("Local (offline) ·RTE1.0.21", "本机 (未联机) ·RTE1.0.21"), ColText));
                cells.Add(VerCell(Plugin.TrVersion, Loc.T("TR", "随机"), latestTr));
                if (anyTfa) cells.Add(new(Plugin.TfaVersion ?? "—", Plugin.TfaVersion == null ? ColGray : ColGreen));
                if (anyWind) cells.Add(VerCell(Plugin.WindVersion, Loc.T("Wind", "挡风"), latestWind));
                // The nullable local bake setting maps to the codes BakeCell reads: null to "?",
                // true to "1", false to "0".
                cells.Add(BakeCell(localBake == null ? "?" : localBake.Value ? "1" : "0", false));
                cells.Add(new(Loc.T("—", "—"), ColGray));
                _mRows.Add(cells.ToArray());
            }
            else
            {
                // Sorting descending on the bool puts the master client first; OrderByDescending
                // is stable, so the rest keep PlayerList order.
                foreach (var p in players.OrderByDescending(p => p.IsMasterClient))
                {
                    var info = infos[p.ActorNumber];
                    // The RTE marker, with "?" for a null version, is added only for players whose
                    // declaration was accepted.
                    string rteMark = info.HasPatch ? " ·RTE" + (info.RteVer ?? "?") : "";
                    string name = Names.Truncate(p.NickName, 10) + (p.IsMasterClient ? Loc.T(" (Host)", " (主机)") : "") + rteMark;
                    var rteV = SafeVer(info.RteVer);
                    // Grey without an accepted declaration, red when the parsed RTE version is
                    // below latestRte, otherwise normal text colour.
                    var nameCol = !info.HasPatch ? ColGray
                                : (rteV != null && latestRte != null && rteV < latestRte) ? ColRed : ColText;
                    cells.Clear();
                    cells.Add(new(name, nameCol));
                    if (!info.HasPatch)
                    {
                        // Starting at 1 skips the name column, so the row still has one cell per
                        // header and stays aligned.
                        for (int i = 1; i < _mHeaders.Length; i++) cells.Add(UnknownCell());
                        _mRows.Add(cells.ToArray());
                    }
                    else
                    {
                        cells.Add(VerCell(info.TrVer, Loc.T("TR", "随机"), latestTr));
                        if (anyTfa) cells.Add(new(info.TfaVer ?? "—", info.TfaVer == null ? ColGray : ColGreen));
                        if (anyWind) cells.Add(VerCell(info.WindVer, Loc.T("Wind", "挡风"), latestWind));
                        // The forced suffix is never shown on the host's row, only on other
                        // players who report Forced.
                        cells.Add(BakeCell(info.Bake, info.Forced && !p.IsMasterClient));
                        cells.Add(SyncCell(p));
                        _mRows.Add(cells.ToArray());
                    }
                }
            }

            // Settings and notes come last because they need anyTfa, anyWind and the latest
            // versions worked out above.
            BuildSettings(anyTfa, anyWind);
            BuildNotes(infos, players, latestTr, latestWind, latestRte);
        }

        // 同步状态列：有当前生态时只算当前生态，否则算全图；低于阈值显示绿。
        private static Cell SyncCell(Player p)
        {
            // The host is the reference the others are compared with, so its cell never shows a
            // rate.
            if (p.IsMasterClient) return new(Loc.T("Baseline", "基准"), ColGreen);
            // A player with no sync result yet gets an empty cell.
            if (!SyncCheck.Results.TryGetValue(p.ActorNumber, out var r)) return new("", ColText);
            var curB = SyncCheck.CurrentBiomeZh;
            float rate;
            string label;
            if (!string.IsNullOrEmpty(curB))
            {
                // The rate is this player's mismatches in the current biome over that biome's
                // spawner total: 3 mismatches of 40 give 7.5%. With no positive total, any
                // mismatch counts as 100% and none as 0%.
                int m = r.Mismatches.Count(x => x.Biome == curB);
                rate = SyncCheck.BiomeTotals.TryGetValue(curB, out int denom) && denom > 0
                    ? m / (float)denom * 100f : (m > 0 ? 100f : 0f);
                label = Loc.Biome(curB);
            }
            else
            {
                rate = r.Rate;
                label = Loc.T("Whole Map", "全图");
            }
            // Rates below the configured threshold show green and the rest red; the text reads
            // like [biome][7.5%].
            bool belowThreshold = rate < Plugin.AlertThreshold.Value;
            return new($"[{label}][{rate:F1}%]", belowThreshold ? ColGreen : ColRed);
        }

        /// <summary>
        /// A null switch gives a grey "?"; a known value gives gold On or Off.
        /// </summary>
        private static Cell OnOff(bool? v) => v == null ? new(Loc.T("?", "?"), ColGray) : new(v.Value ? Loc.T("On", "开") : Loc.T("Off", "关"), ColGold);

        private static void AddSetting(string name, Cell host, Cell eff, string note, Color noteCol)
        {
            // The setting name is always in normal text colour; only the three value cells carry
            // the caller's colours.
            _mSettings.Add(new[] { new Cell(name, ColText), host, eff, new Cell(note, noteCol) });
        }

        // 「联机同步设置」区 — 每项主机值 vs 本机生效值；不一致标红。
        private static void BuildSettings(bool anyTfa, bool anyWind)
        {
            // Offline this machine counts as host, so host values come from local switches instead
            // of room properties.
            bool host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            // The && short-circuits, so Arbiter.FaRun is only consulted when someone has TFA.
            bool faRun = anyTfa && Arbiter.FaRun();

            // 全局行：本局由谁造山 — 最先看的一行。
            if (!faRun && TcSession.OwnsMap())
            {
                // When TcSession owns the map this is the only row added; the target, bake,
                // shelter and scene guard rows are all skipped.
                AddSetting(Loc.T("Terrain source", "本局地形"), new(Loc.T("Custom", "定制器"), ColText), new(Loc.T("—", "—"), ColGray), Loc.T("TerrainCustomiser custom map; this mod stands aside this round. Sync info: TerrainCustomiser panel (F11)", "地形定制器自定义图，本模组本局不介入；同步信息见地形定制器面板（F11）"), ColGray);
                return;
            }
            // A seed of 0 shows as a dash.
            string seedTxt = SyncCheck.LocalSeed != 0 ? SyncCheck.LocalSeed.ToString() : Loc.T("—", "—");
            var rnd = SyncCheck.GenTarget; // 本局生成地形的目标（无则为原版）
            string src = faRun ? Loc.T("TFA", "TFA") : rnd == null ? Loc.T("vanilla", "原版") : Loc.T("Random", "随机");
            string detail = faRun ? Loc.T("TFA Final Ascent", "TFA 最终天阶")
                            : rnd == null ? Loc.T("vanilla", "原版")
                            : (Loc.Zh ? rnd.NameZh : rnd.NameEn);
            string srcNote = Loc.T("seed " + seedTxt + " · " + detail + " · ", "种子 " + seedTxt + " · " + detail + " · ")
                             + (faRun ? Loc.T("Final Ascent builds its own mountain; the settings below don't apply this round", "最终天阶自己拼山，下面的设置本局不生效")
                                      : Loc.T("everyone must generate the same map", "全员必须生成同一张图"));
            AddSetting(Loc.T("Terrain source", "本局地形"), new(src, ColText), new(Loc.T("—", "—"), ColGray), srcNote, ColGray);
            // 每个已安装的地形目标一对开关行。
            foreach (var def in Targets.All)
            {
                if (def.Version == null) continue;   // 没装的地形族不显示
                var s = def.State;
                // Once a target's state is locked for the round, its locked flags are shown;
                // before that, Negotiate.Decide's current answer is shown. Both read off whenever
                // TrSession is not active.
                bool rngOn = TrSession.Active && (s.HasLocked ? s.FixActive : Negotiate.Decide(def, Cap.Rng));
                bool viewOn = TrSession.Active && (s.HasLocked ? s.ViewFixActive : Negotiate.Decide(def, Cap.ViewId));
                // On the host or offline the host column comes from local switches, otherwise from
                // the room property under this target's key; a null result shows as a grey "?".
                bool? hostFix = host ? Negotiate.LocalSwitch(Cap.Rng) : Negotiate.GetRoomBool(def.Keys.Fix);
                bool? hostView = host ? Negotiate.LocalSwitch(Cap.ViewId) : Negotiate.GetRoomBool(def.Keys.ViewFix);
                string when = s.HasLocked ? Loc.T("this round", "本局") : Loc.T("next round", "下一局");
                var fo = Negotiate.ForcedOffReason(def);
                // The target's own OffReason takes precedence; Negotiate's forced-off reason is
                // used only when OffReason is null.
                string off = s.OffReason ?? (fo != null
                    ? Loc.T("disabled for this run: no confirmation from " + fo, "本局已关闭：未收到 " + fo + " 的能力确认")
                    : null);
                var rngEffCell = OnOff(rngOn);
                // Red only when the host wants the switch on and it is off here; host off with
                // local on stays gold.
                if (hostFix == true && !rngOn) rngEffCell.Color = ColRed;
                // The off reason replaces the default note only in that same red case, and the
                // note turns red with it.
                AddSetting(Loc.T("RNG isolation", "随机流隔离"), OnOff(hostFix), rngEffCell, off != null && hostFix == true && !rngOn
                               ? off : Loc.T("Host decides; everyone needs this mod (" + when + ")", "主机决定，需全员装本模组（" + when + "）"), off != null && hostFix == true && !rngOn ? ColRed : ColGray);
                var viewEffCell = OnOff(viewOn);
                if (hostView == true && !viewOn) viewEffCell.Color = ColRed;
                AddSetting(Loc.T("ViewID alignment", "ViewID 对齐"), OnOff(hostView), viewEffCell, Loc.T("Statues, berries, chests become interactable on clients", "决定客机的雕像/果子/箱子能否交互"), ColGray);
            }

            // The room value is preferred; with none set, the host falls back to its local setting
            // and a client gets null, which shows "?" and turns off the red comparison.
            bool? bakeExpect = Plugin.GetRoomBake() ?? (host ? Plugin.GetLocalBake() : null);
            var bakeEffCell = OnOff(Plugin.GetLocalBake());
            // Red only when both values are known and differ, for example room bake On with local
            // Off.
            if (bakeExpect != null && Plugin.GetLocalBake() != null && bakeExpect != Plugin.GetLocalBake()) bakeEffCell.Color = ColRed;
            string bakeNote = Loc.T("Clients follow the host", "客机跟随主机");
            // The wind note reads off when the expected bake is true and on otherwise, including
            // when it is unknown.
            if (anyWind) bakeNote += bakeExpect == true ? Loc.T("; wind mod off", "，挡风模组关") : Loc.T("; wind mod on", "，挡风模组开");
            if (Plugin.BakePending) bakeNote += Loc.T(" — applies next round", "（下一局生效）");

            AddSetting(Loc.T("Lightmap baking", "光照烘焙"), OnOff(bakeExpect), bakeEffCell, bakeNote, Plugin.BakePending ? ColRed : ColGray);

            // 风暴遮蔽：没装挡风时，烘焙关闭的随机地形局用上风射线避让
            if (WindShelter.Enable != null && WindShelter.Enable.Value && Plugin.WindVersion == null)
            {
                // 房间烘焙设置优先，没有才看本地
                var shelterBake = Plugin.GetRoomBake() ?? Plugin.GetLocalBake();
                // Active only during a TrSession with bake known to be false; an unknown bake
                // value leaves it inactive.
                bool active = TrSession.Active && shelterBake == false;
                AddSetting(Loc.T("Storm shelter", "风暴遮蔽"), new(Loc.T("—", "—"), ColGray),
                    new(active ? Loc.T("raycast", "射线") : Loc.T("—", "—"), active ? ColGold : ColGray), Loc.T("Uses an upwind raycast in random-terrain runs with baking off", "随机地形局且烘焙关闭时使用上风射线"), ColGray);
            }

            // The row appears only when the config entry exists, and reads On only during an
            // active TrSession.
            if (Plugin.EnableSceneGuard != null)
                AddSetting(Loc.T("Client scene guard", "客机场景守卫"), new(Loc.T("—", "—"), ColGray),
                    OnOff(TrSession.Active && Plugin.EnableSceneGuard.Value), Loc.T("Stops slow clients reloading the island (host invisible, items gone)", "防慢客机开局重载岛（看不见主机、物品消失）"), ColGray);
        }

        // 设置区底下的说明：未确认 + 版本落后 + 生态 + 版本基准。
        private static void BuildNotes(Dictionary<int, Plugin.PlayerInfo> infos, Player[] players,
            Version latestTr, Version latestWind, Version latestRte)
        {
            var unconfirmed = new List<string>();
            var behind = new List<string>();
            foreach (var p in players)
            {
                if (!infos.TryGetValue(p.ActorNumber, out var info)) continue;
                // Players without an accepted declaration count as unconfirmed; only confirmed
                // players are checked for being behind.
                if (!info.HasPatch) unconfirmed.Add(Names.Truncate(p.NickName, 10));
                else
                {
                    var v = SafeVer(info.RteVer);
                    if (v != null && latestRte != null && v < latestRte)
                        behind.Add(Names.Truncate(p.NickName, 10) + " " + info.RteVer);
                }
            }
            // The unconfirmed note shows only during an active TrSession; the behind note shows
            // whenever a confirmed player is below latestRte, reading like "name 1.0.19 (newest
            // 1.0.21)".
            if (TrSession.Active && unconfirmed.Count > 0)
                _mNotes.Add(new Cell(Loc.T("Unconfirmed this run: " + string.Join(", ", unconfirmed), "本局未确认：" + string.Join("、", unconfirmed)), ColGray));
            if (behind.Count > 0)
                _mNotes.Add(new Cell(Loc.T("Older version: " + string.Join(", ", behind) + " (newest " + latestRte + ")", "版本落后：" + string.Join("、", behind) + "（房内最新 " + latestRte + "）"), ColRed));
            string biomeRates = SyncCheck.BiomeSummaryShort;
            if (!string.IsNullOrEmpty(biomeRates)) _mNotes.Add(new Cell(Loc.T("Biomes: " + biomeRates, "生态：" + biomeRates), ColGray));
            // 压轴：版本基准各分量（全员都没装的分量不进表）。
            _mNotes.Add(new Cell(Loc.T(
                $"Version baseline: randomiser {(latestTr != null ? latestTr.ToString() : "?")}"
                + (latestWind != null ? $" / wind {latestWind}" : "") + " · Sync column = current biome only, hold F8 for detail",
                $"版本基准：随机地形 {(latestTr != null ? latestTr.ToString() : "?")}"
                + (latestWind != null ? $" / 挡风 {latestWind}" : "") + " · 同步状态列只算当前生态，长按 F8 看明细"), ColGray));
        }

        /// <summary>
        /// Draws only from the cached fields; each row is clipped to the number of widths, so a
        /// longer row drops extra cells instead of misaligning.
        /// </summary>
        private static void DrawMainWindow(int id)
        {
            GUILayout.BeginHorizontal(_title);
            GUILayout.Label(_mTitle, _titleText, NoOpts);
            GUILayout.FlexibleSpace();
            Label(Loc.T("F8 close · hold F8 details", "F8 关闭 · 长按F8 详情"), ColGray, _head, NoOpts);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            for (int i = 0; i < _mHeaders.Length && i < _mRowWidths.Length; i++)
                GUILayout.Label(_mHeaders[i], _head, _mRowWidths[i]);
            GUILayout.EndHorizontal();

            foreach (var cells in _mRows)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < cells.Length && c < _mRowWidths.Length; c++)
                    Label(cells[c].Text, cells[c].Color, _cell, _mRowWidths[c]);
                GUILayout.EndHorizontal();
            }

            // 两区之间靠留白与标题分隔。
            GUILayout.Space(8);
            // Column widths 170, 60 and 80 match the row widths below; the note column takes the
            // remaining width and wraps through _foot, which also allows rich text.
            Label(Loc.T("Multiplayer sync settings", "联机同步设置"), ColHead, _cell, NoOpts);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("Setting", "设置项"), _head, W170);
            GUILayout.Label(Loc.T("Host", "主机"), _head, W60);
            GUILayout.Label(Loc.T("This PC", "本机生效"), _head, W80);
            GUILayout.Label(Loc.T("Note", "说明"), _head, NoOpts);
            GUILayout.EndHorizontal();
            foreach (var cells in _mSettings)
            {
                GUILayout.BeginHorizontal();
                Label(cells[0].Text, cells[0].Color, _cell, W170);
                Label(cells[1].Text, cells[1].Color, _cell, W60);
                Label(cells[2].Text, cells[2].Color, _cell, W80);
                Label(cells[3].Text, cells[3].Color, _foot, NoOpts);
                GUILayout.EndHorizontal();
            }
            if (_mNotes.Count > 0)
            {
                GUILayout.Space(6);
                for (int i = 0; i < _mNotes.Count; i++)
                    Label(_mNotes[i].Text, _mNotes[i].Color, _foot, NoOpts);
            }

            // Only the top 30 pixels, the title bar, start a drag; the very large width covers any
            // window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        // === 联机校验详情浮窗（长按 F8）— OnGUI 渲染 _d* 字段 ===
        private static GUILayoutOption[][] _dRowWidths = { W230, W120, W60, W60, W60, W60 };
        /// <summary>
        /// Each detail row holds six cells, matching the six widths in _dRowWidths and the six
        /// headers in DrawDetailWindow.
        /// </summary>
        private static List<Cell[]> _dRows = new();
        private static string _dSummary = "";
        private static Cell[] _dSyncLine = Array.Empty<Cell>();
        private static string[] _dTabs = Array.Empty<string>();
        private static string _dFirstDiv = "无";

        /// <summary>
        /// Players are sorted by mismatch count and split into alert and in-sync groups; only
        /// players with at least one mismatch get a tab, and the selected tab's mismatches fill the
        /// rows.
        /// </summary>
        private static void RebuildDetail()
        {
            _dRows.Clear();
            // Both optional lines are reset so they vanish when their source data disappears.
            _dNoData = null;
            _dBiome = null;
            string seedStr = SyncCheck.LocalSeed != 0 ? SyncCheck.LocalSeed.ToString() : Loc.T("Unknown", "未知");
            // A default LastCheckTime means no check has run, and a dash is shown.
            string t = SyncCheck.LastCheckTime == default ? Loc.T("—", "—") : SyncCheck.LastCheckTime.ToString("HH:mm:ss");
            _dSummary = Loc.T($"Seed {seedStr} · {SyncCheck.LocalTotal} spawners · checked at {t}",
                              $"本图种子 {seedStr} · spawner 总数 {SyncCheck.LocalTotal} · 校验时间 {t}");

            // 当前生态行
            if (!string.IsNullOrEmpty(SyncCheck.BiomeSummary))
                _dBiome = Loc.T("Biomes: " + SyncCheck.BiomeSummary, "当前生态：" + SyncCheck.BiomeSummary);

            var sorted = SyncCheck.Results.Values.OrderByDescending(r => r.Mismatches.Count).ToList();
            float thr = Plugin.AlertThreshold.Value;
            var withMismatch = sorted.Where(r => r.Mismatches.Count > 0).ToList();
            // Alert needs at least one mismatch and a rate at or above the threshold, and synced
            // is exactly the rest. With threshold 5, 2 mismatches at 1.2% is synced yet still gets
            // a tab, while 8 at 12% is alert.
            var alertList = withMismatch.Where(r => r.Rate >= thr).ToList();
            var synced = sorted.Where(r => r.Mismatches.Count == 0 || r.Rate < thr).ToList();

            if (sorted.Count == 0)
            {
                _dNoData = Loc.T("No sync data yet (collected ~10s after generation; the other player needs this patch installed)",
                    "尚未收到校验数据（生成完成约 10 秒后自动统计；对方需安装本补丁）");
                _dSyncLine = Array.Empty<Cell>();
                _dTabs = Array.Empty<string>();
            }
            else
            {
                // Green only when every reported player is in sync, as in 3/3; 2/3 shows in normal
                // text.
                var line = new List<Cell> { new(Loc.T($"Sync: {synced.Count}/{sorted.Count}", $"同步情况：{synced.Count}/{sorted.Count}"), synced.Count == sorted.Count ? ColGreen : ColText) };
                if (alertList.Count > 0)
                {
                    line.Add(new(Loc.T(", desynced: ", "，不同步玩家："), ColText));
                    line.Add(new(string.Join(" | ", alertList.Select(r => Loc.T($"{Names.Truncate(r.Nick, 12)} {r.MatchCount}/{r.Total} match, {r.Desynced} desynced {r.Rate:F1}%", $"{Names.Truncate(r.Nick, 12)} {r.MatchCount}/{r.Total} 一致，{r.Desynced} 项不同步 {r.Rate:F1}%"))), ColRed));
                }
                if (synced.Count > 0)
                {
                    line.Add(new(Loc.T("  in sync: ", "  同步："), ColGray));
                    // In-sync players that still have some mismatches show their rate in brackets.
                    line.Add(new(string.Join(" | ", synced.Select(r => Names.Truncate(r.Nick, 12) + (r.Mismatches.Count > 0 ? $"({r.Rate:F1}%)" : ""))), ColGray));
                }
                _dSyncLine = line.ToArray();

                if (withMismatch.Count == 0)
                {
                    _dTabs = Array.Empty<string>();
                }
                else
                {
                    // Clamps the tab when the list shrank: a selected tab 3 with only two players
                    // left falls back to the first.
                    if (_tabIndex >= withMismatch.Count) _tabIndex = 0;
                    _dTabs = withMismatch.Select(r =>
                    {
                        // Up to three distinct localised biome names are taken from the
                        // mismatches, dropping empty names and "?", giving a label like "name
                        // [A·B][4][3.5%]".
                        var bio = r.Mismatches.Select(m => Loc.Biome(SyncCheck.BiomeOfSegmentName(m.Biome ?? ""))).Where(b => !string.IsNullOrEmpty(b) && b != "?").Distinct().Take(3).ToList();
                        string biomes = bio.Count > 0 ? $" [{string.Join("·", bio)}]" : "";
                        return Loc.T($"{Names.Truncate(r.Nick, 10)}{biomes}[{r.Desynced}][{r.Rate:F1}%]", $"{Names.Truncate(r.Nick, 10)}{biomes}[{r.Desynced}项][{r.Rate:F1}%]");
                    }).ToArray();

                    var cur = withMismatch[_tabIndex];
                    // At most DetailRowCap rows are built; the ID shows as unsigned modulo 10000,
                    // so Id 123456 gives #3456 and a negative Id wraps to unsigned first.
                    for (int i = 0; i < Math.Min(cur.Mismatches.Count, DetailRowCap); i++)
                    {
                        var m = cur.Mismatches[i];
                        _dRows.Add(new[] {
                            new Cell(Names.Truncate($"{m.Name} (#{(uint)m.Id % 10000})", 30), ColText),
                            new Cell(Names.Truncate(Loc.Zh ? Names.Translate(m.Name) : m.Name, 10), ColText),
                            new Cell(Names.Truncate(Loc.Biome(SyncCheck.BiomeOfSegmentName(m.Biome ?? "")), Loc.Zh ? 6 : 10), ColText),
                            new Cell(m.HostCount.ToString(), ColText),
                            new Cell(m.TheirCount.ToString(), m.TheirCount != m.HostCount ? ColRed : ColText),
                            new Cell(m.PosDiff ? Loc.T("Diff", "不一致") : Loc.T("Same", "一致"), m.PosDiff ? ColRed : ColGreen) });
                    }
                    // With 75 mismatches, 60 rows are built and this line reports 15 more omitted.
                    _dOverflow = cur.Mismatches.Count > DetailRowCap ? Loc.T($"… {cur.Mismatches.Count - DetailRowCap} more rows omitted (full list in sync_report_*.log)", $"… 另有 {cur.Mismatches.Count - DetailRowCap} 条已省略（完整清单见 sync_report_*.log）") : null;
                    _dFirstDiv = cur.FirstDivergence ?? Loc.T("None", "无");
                }
            }
        }

        /// <summary>
        /// Null means the line is hidden; DrawDetailWindow checks each one for null.
        /// </summary>
        private static string _dBiome;
        private static string _dNoData;

        // 页面只渲染前 60 行；完整清单见 sync_report_*.log。
        private const int DetailRowCap = 60;
        /// <summary>
        /// Set when the selected player's mismatches exceed DetailRowCap, otherwise null.
        /// </summary>
        private static string _dOverflow;

        /// <summary>
        /// Renders only the detail cache; the tab buttons are its only input, changing _tabIndex
        /// and forcing a rebuild.
        /// </summary>
        private static void DrawDetailWindow(int id)
        {
            GUILayout.BeginHorizontal(_title);
            GUILayout.Label(Loc.T("Sync Details (hold F8 to open)", "同步数据详情（长按 F8 展开）"), _titleText, NoOpts);
            GUILayout.FlexibleSpace();
            Label(Loc.T("short press F8 to return", "短按F8返回"), ColGray, _head, NoOpts);
            GUILayout.EndHorizontal();

            Label(Loc.T("Check Summary", "校验概况"), ColHead, _cell, NoOpts);
            Label(_dSummary, ColText, _cell, NoOpts);
            if (_dBiome != null)
            {
                Label(_dBiome, ColText, _wrapCell, NoOpts);
            }

            // The no-data message and the sync line are exclusive; with no data the tabs array is
            // empty too, so the table below is skipped.
            if (_dNoData != null)
            {
                Label(_dNoData, ColGray, _cell, NoOpts);
            }
            else if (_dSyncLine.Length > 0)
            {
                GUILayout.BeginHorizontal();
                foreach (var c in _dSyncLine) Label(c.Text, c.Color, _cell, NoOpts);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            if (_dTabs.Length > 0)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < _dTabs.Length; i++)
                    if (GUILayout.Button(_dTabs[i], i == _tabIndex ? _tabActive : _tab, NoOpts))
                    {
                        if (_tabIndex != i) { _tabIndex = i; Invalidate(); } // 切 Tab 立刻重建，点当前 Tab 不重建
                    }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Header widths match _dRowWidths column for column, so headers line up with the
                // rows.
                GUILayout.Label("Spawner (ID)", _head, W230);
                GUILayout.Label(Loc.T("Name", "译名"), _head, W120);
                GUILayout.Label(Loc.T("Biome", "生态"), _head, W60);
                GUILayout.Label(Loc.T("Host", "主机"), _head, W60);
                GUILayout.Label(Loc.T("Theirs", "对方"), _head, W60);
                GUILayout.Label(Loc.T("Pos", "位置"), _head, W60);
                GUILayout.EndHorizontal();

                // The rows scroll inside a fixed 280-pixel height, so up to DetailRowCap rows
                // don't stretch the window.
                _scroll = GUILayout.BeginScrollView(_scroll, H280);
                foreach (var cells in _dRows)
                {
                    GUILayout.BeginHorizontal();
                    // Cells index _dRowWidths directly, so a detail row must never have more than
                    // six cells.
                    for (int c = 0; c < cells.Length; c++)
                        Label(cells[c].Text, cells[c].Color, _cell, _dRowWidths[c]);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();

                if (_dOverflow != null) Label(_dOverflow, ColGray, _foot, NoOpts);
                Label(Loc.T("First Divergence", "首个分叉点"), ColHead, _cell, NoOpts);
                Label(_dFirstDiv, ColText, _cell, NoOpts);
                Label(Loc.T("Details broadcast to everyone's log: BepInEx\\config\\随机地形增强\\sync_report_*.log", "明细已广播至全员日志：BepInEx\\config\\随机地形增强\\sync_report_*.log"), ColGray, _foot, NoOpts);
            }

            // Same title-bar drag area as the main window.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }
    }
}
