/*
 * Runs the plugin's lifecycle. Awake migrates and binds settings, detects the terrain, ascent and
 * wind add-ons, installs Harmony patches and registers room and scene callbacks. Each frame,
 * Update handles the panel key; every two seconds it drives the run session. That means publishing
 * the local player's declaration, letting the master offer the run's fix flags and bake choice as
 * room properties, and applying the host's bake value locally without saving it. Runtime overrides
 * are kept in a shared dictionary so EndSession can restore the player's own values when the run
 * token changes or the room is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// Soft dependencies only order loading after these plugins when they are present; the plugin
    /// still loads without them and each feature checks for its target at runtime.
    /// </summary>
    [BepInDependency("com.aiaemod.terrainrandomiser_zh", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TR_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TFA_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WIND_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.rteauthor.randomterrainenhance";
        public const string NAME = "随机地形增强";
        public const string VERSION = "1.0.21";
        public const string TAG = "[地形增强]";

        // 对外标识（公共 API）保持英文，不随显示名改动
        public const string NAME_EN = "RandomTerrainEnhance";
        public const string NAME_ZH = "随机地形增强";
        public const string LOG_DIR = "随机地形增强";

        // 外部模组 GUID / Photon 属性键（英文原名）
        public const string TR_GUID = "com.snosz.terrainrandomiser";
        public const string TFA_GUID = "com.tfaauthor.peak.truefinalascent";
        public const string WIND_GUID = "com.an0n.fairStorms";
        // 本模组声明属性
        public const string PROP_PLAYER = "RTE";
        /// <summary>
        /// Room custom property key through which the master publishes its lightmap-bake value for
        /// the run.
        /// </summary>
        public const string PROP_ROOM_BAKE = "RTE_bake";

        public static Plugin Instance;
        public static ManualLogSource Log;

        public static ConfigEntry<string> LanguageSetting;
        public static ConfigEntry<float> AlertThreshold;
        public static ConfigEntry<KeyCode> PanelKey;
        public static ConfigEntry<bool> EnableGenFixes;
        public static ConfigEntry<bool> EnableViewFix;
        public static ConfigEntry<bool> EnableSceneGuard;
        public static ConfigEntry<bool> EnableCampfireCleanupGuard;
        public static ConfigEntry<bool> BakeQuickToggle;

        // 本模组设置与对端不同，暂时采用主机决定，因此不改写本地设置文件
        public static bool BakeForced;
        /// <summary>
        /// BakePending marks a host/local bake mismatch that could not be applied yet because the
        /// client was not in the airport.
        /// </summary>
        public static bool BakePending;

        public static string TrVersion => Targets.TR.Version;
        public static string TfaVersion => Arbiter.TfaVersion;
        /// <summary>
        /// Stays null when the wind add-on is absent, which DetectWind and the load log rely on.
        /// </summary>
        public static string WindVersion { get; private set; }
        private static ConfigEntry<bool> _windRootsEntry;
        private static ConfigEntry<bool> _windAlpineEntry;
        /// <summary>
        /// Null when TerrainRandomiser is missing or its entry is not a bool entry, so every bake
        /// read and write must tolerate null.
        /// </summary>
        private static ConfigEntry<bool> BakeEntry => Targets.TR.BakeEntry as ConfigEntry<bool>;

        private float _nextTick;
        private LoadBalancingClient _eventsClient;
        private GuiHost _guiHost;
        private RoomWatch _roomWatch;
        /// <summary>
        /// Token of the run this instance is currently tracking; a change of TrSession.ActiveToken
        /// ends the old session.
        /// </summary>
        private string _sessionToken;
        /// <summary>
        /// Last declaration payload successfully sent, used to avoid re-sending identical player
        /// properties every tick.
        /// </summary>
        private string _sentDeclaration;
        /// <summary>
        /// Token and room the master last offered run properties for, so the offer is sent once per
        /// run and EndSession can recognise its own room before the server echoes the token.
        /// </summary>
        private string _offeredToken;
        private Room _offeredRoom;

        /// <summary>
        /// Maps each overridden entry to the player's own value (Local) and the value forced for
        /// this run (Runtime), so EndSession can put the player's value back.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<bool>, (bool Local, bool Runtime)> _overrides = new Dictionary<ConfigEntry<bool>, (bool, bool)>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                // Migration runs before any binding; if it throws, the component disables itself
                // and returns, so nothing below is bound or patched.
                PeakGameMeters.GameMeterMigration.Upgrade(Config, CharacterStats.unitsToMeters, (section, key) =>
                    (section == "Fixes" || section == "修复")
                    && (key == "Storm Shelter Ray Distance" || key == "风暴遮蔽射线距离"));
            }
            catch (Exception exception)
            {
                Log.LogError("Game-metre config migration failed; plugin disabled: " + exception.Message);
                enabled = false;
                return;
            }

            LanguageConfig.Capture(Config);
            // Language is bound and Loc initialised before the other settings because their
            // descriptions are built through Loc.T.
            LanguageSetting = Config.Bind("General 通用", "Language", "Auto", new ConfigDescription(
                "Language for TerrainRandomiser and RandomTerrainEnhance / 地形随机器与增强模组的显示语言。"
                + "Auto follows the game: Simplified/Traditional Chinese uses Chinese; otherwise English. "
                + "自动跟随游戏，简中/繁中使用中文，其余英文。Changes apply immediately / 修改即时生效。",
                new AcceptableValueList<string>("Auto", "English", "中文")));
            Loc.Init(LanguageSetting.Value);
            LanguageSetting.SettingChanged += OnLanguageSettingChanged;
            Loc.Changed += Gui.Invalidate;
            LocalizedText.OnLangugageChanged += Loc.OnGameLanguageChanged;

            const string GenSection = "Fixes";
            AlertThreshold = LanguageConfig.Bind(Config, "General", "通用", "Alert Threshold", "播报阈值", 0.5f,
                Loc.T("Desync rate threshold (%) for the host's on-screen alert, default 0.5. Below the threshold it is still logged.", "主机左上角播报的不同步率阈值(百分比)，默认 0.5。超过阈值才播报，低于阈值仍会写日志。"));
            PanelKey = LanguageConfig.Bind(Config, "General", "通用", "Panel Key", "面板按键", KeyCode.F8,
                Loc.T("Short press toggles the panel; hold 1 second to expand sync details.", "面板按键。短按开关面板，长按 1 秒展开同步详情。"));
            EnableGenFixes = LanguageConfig.Bind(Config, "Fixes", "修复", "Per-Spawner RNG Isolation (ALL players must install this mod!)", "逐Spawner随机流隔离(需所有人都安装增强模组！)", false,
                Loc.T("Isolates the random stream per spawner (seed + hierarchy path) during generation so a single physics hit/miss difference no longer cascades into every later spawner. Applies to TerrainRandomiser maps only (TerrainCustomiser custom maps are handled by the TerrainCustomiser fix build). Changes the generation-time random stream, so it only works when the HOST and EVERY client in the room have this mod installed; the host's setting is authoritative and it auto-disables room-wide if anyone lacks the mod.",
                        "生成期按 spawner（种子 ⊕ 层级路径）隔离随机流，单个 spawner 内的物理判定差异不再雪崩污染后续所有 spawner。会改变生成期随机流：**主机与每个客机都必须安装本模组**才生效；以主机设置为准，房内只要有一人没装就整房自动关闭。"));
            EnableViewFix = LanguageConfig.Bind(Config, "Fixes", "修复", "ViewID Alignment Fix (Winterberry & Statue)", "ViewID对齐修复(黄雪梅&远古雕像)", false,
                Loc.T("Aligns network ViewIDs after generation: spawned objects are mapped per spawner segment (a count divergence no longer shifts everything after it), fixed scene objects (statues, winterberries / nap berries) are matched by hierarchy path, and FakeItem indices are re-sorted deterministically. Does not change the random stream. The host must enable it, and every client must confirm support before the run starts.",
                        "生成结束后对齐网络 ViewID：生成物按 spawner 分段映射（数量分歧不再整体错位），场景固定物（雕像、黄雪梅/晚安莓）按层级路径匹配，FakeItem 索引确定性重排。主机决定是否开启，开局前必须收到所有客机的本局能力确认，对齐才生效。"));
            EnableSceneGuard = LanguageConfig.Bind(Config, "Fixes", "修复", "Client Scene Reload Guard", "客机开局场景重载守卫", true,
                Loc.T("Runs on clients during a host-confirmed TerrainRandomiser run. At run start a slow client can be pulled back to the Airport by a stale scene sync and then reload the island several times; the last reload wipes the host's character and host-spawned items on that client (host invisible, spawn items and coconuts missing). This blocks the stale pull-back until the host's scene update arrives and skips duplicate loads of a scene that is already loading.",
                    "仅在房主已启动的随机地形局作用于客机。慢客机开局会被过期的场景同步拉回机场、随后把岛重载多次，最后一次重载会冲掉本机上的主机角色和主机生成的物品（看不见主机、出生点物品与椰子消失）。开启后：主机的场景更新到达前拦住过期的拉回，同一场景已在加载时跳过重复加载。"));
            EnableCampfireCleanupGuard = LanguageConfig.Bind(Config, "Fixes", "修复", "Campfire Segment Cleanup Guard", "篝火切段清理保护", true,
                Loc.T("Preserve registered campfires accidentally included in segment cleanup during a TerrainRandomiser run. Uses components and campfire roots, not a fixed ViewID. Normal generation, biome rebuilding and scene unloading remain unchanged. Restart to change patch installation.",
                    "随机地形局切段时保护被误列入物品清理的真实篝火。按组件与篝火根识别，不依赖固定 ViewID；正常生成重建、换群系和场景卸载照常。修改挂载状态需重启。"));
            // Detection must precede the quick toggle binding, since its default and value are
            // read from TerrainRandomiser's bake entry.
            Targets.DetectAll();
            Arbiter.Detect();
            DetectWind();
            BakeQuickToggle = LanguageConfig.Bind(Config, "General", "通用", "Quick Toggle: Lightmap Baking (auto-synced)", "快捷开关：光照烘焙(自动同步)", GetLocalBake() == true,
                Loc.T("Quick toggle: reads/writes TerrainRandomiser's EnableLightMapBaking directly, no need to visit TR's config page. No effect without TR.", "快捷开关：直接读写随机地形(TerrainRandomiser)的 EnableLightMapBaking，无需去 TR 配置页。未装 TR 时无效。"));
            // A bound default only applies when the key is absent from the file, so the value is
            // reassigned to mirror TR's current bake setting on every start.
            BakeQuickToggle.Value = GetLocalBake() == true;
            BakeQuickToggle.SettingChanged += OnBakeQuickToggleChanged;
            WindShelter.Init(Config, GenSection);

            Names.LoadZhTemplate();
            var harmony = new Harmony(GUID);
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            TrCompatibility.Install(harmony);
            Targets.PatchAll(harmony);
            WindShelter.TryPatch(harmony);
            TrLocalization.Setup(harmony);
            // Patches are only installed if the guard is enabled at startup; the predicate below
            // re-checks the setting and the run state on each call, so turning it off later
            // disables the effect but not the patch.
            if (EnableCampfireCleanupGuard.Value)
            {
                PeakCompatibility.CampfireCleanupGuard.Install(harmony,
                    () => EnableCampfireCleanupGuard.Value
                        && PeakCompatibility.GeneratedMapScope.IsCurrent(Zorro.Core.Singleton<MapHandler>.Instance)
                        && TrSession.Active && !Targets.TR.State.InGeneration, message => Log.LogInfo(message));
            }
            _roomWatch = new RoomWatch();
            PhotonNetwork.AddCallbackTarget(_roomWatch);
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // The GUI component starts disabled; Update turns it on only while Gui.WantsDraw is
            // true.
            _guiHost = gameObject.AddComponent<GuiHost>();
            _guiHost.enabled = false;

            Log.LogInfo($"{TAG} {NAME} v{VERSION} 已加载。地形随机器={TrVersion ?? "未安装"} TrueFinalAscent={TfaVersion ?? "未安装"} 挡风={WindVersion ?? "未安装"}");
            if (TrVersion == null) Log.LogInfo($"{TAG} 未检测到地形随机器，本模组只保留面板。");
        }

        private void OnLanguageSettingChanged(object sender, EventArgs args) => Loc.SetLanguage(LanguageSetting.Value);

        /// <summary>
        /// A manual toggle drops any runtime override for TR's bake entry, so EndSession will not
        /// overwrite the player's explicit choice. The write here goes through normally and is
        /// saved.
        /// </summary>
        private static void OnBakeQuickToggleChanged(object sender, EventArgs args)
        {
            var entry = BakeEntry;
            if (entry == null) return;
            _overrides.Remove(entry);
            entry.Value = BakeQuickToggle.Value;
            entry.ConfigFile.Save();
        }

        private void OnDestroy()
        {
            if (LanguageSetting != null) LanguageSetting.SettingChanged -= OnLanguageSettingChanged;
            if (BakeQuickToggle != null) BakeQuickToggle.SettingChanged -= OnBakeQuickToggleChanged;
            LocalizedText.OnLangugageChanged -= Loc.OnGameLanguageChanged;
            Loc.Changed -= Gui.Invalidate;
            TrLocalization.Shutdown();
            if (_roomWatch != null) PhotonNetwork.RemoveCallbackTarget(_roomWatch);
            if (_eventsClient != null) _eventsClient.EventReceived -= SyncCheck.OnPhotonEvent;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            EndSession();
            TrCompatibility.Shutdown();
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            // Cleanup happens only during a tracked session and only for the scene whose handle
            // GenFixes recorded as generated; other unloads are ignored.
            if (Instance?._sessionToken == null || (SceneHandle?)GenFixes.GeneratedSceneHandle != scene.handle) return;
            PeakCompatibility.CampfireCleanupGuard.ResetScene();
            ViewFix.ClearTrPendingViews(scene.name);
            WindShelter.ResetCache();
        }

        /// <summary>
        /// Reads the wind add-on's static config entries by reflection; a missing field leaves the
        /// entry null, and SetRuntimeOverride then does nothing for it.
        /// </summary>
        private static void DetectWind()
        {
            if (!Chainloader.PluginInfos.TryGetValue(WIND_GUID, out var info)) return;
            WindVersion = info.Metadata.Version.ToString();
            var type = info.Instance.GetType();
            _windRootsEntry = AccessTools.Field(type, "manageRootWinds")?.GetValue(null) as ConfigEntry<bool>;
            _windAlpineEntry = AccessTools.Field(type, "manageAlpineWinds")?.GetValue(null) as ConfigEntry<bool>;
        }

        public static bool? GetLocalBake() => BakeEntry?.Value;

        /// <summary>
        /// If the entry was already overridden and still holds the last runtime value, the earlier
        /// Local is kept. Example: the player has true and it is forced to false, giving
        /// (true,false); forcing true next gives (true,true), and EndSession restores true. If the
        /// player changed the entry in between, that newer value becomes Local.
        /// </summary>
        private static void SetRuntimeOverride(ConfigEntry<bool> entry, bool value)
        {
            if (entry == null || entry.Value == value) return;
            bool local = _overrides.TryGetValue(entry, out var old) && entry.Value == old.Runtime
                ? old.Local : entry.Value;
            _overrides[entry] = (local, value);
            SetWithoutSaving(entry, value);
        }

        /// <summary>
        /// Suppresses the config file's automatic save for this one assignment and restores the
        /// previous flag even if the assignment throws, so the forced value is never written to
        /// disk by this call.
        /// </summary>
        private static void SetWithoutSaving(ConfigEntry<bool> entry, bool value)
        {
            var file = entry.ConfigFile;
            bool saved = file.SaveOnConfigSet;
            try
            {
                file.SaveOnConfigSet = false;
                entry.Value = value;
            }
            finally
            {
                file.SaveOnConfigSet = saved;
            }
        }

        public static bool? GetRoomBake() => Negotiate.GetRoomBool(PROP_ROOM_BAKE);
        /// <summary>
        /// Matches any active scene whose name contains "Airport", ignoring case.
        /// </summary>
        public static bool InAirport()
        {
            string active = SceneManager.GetActiveScene().name;
            return active != null && active.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// With force on a non-master, the bake stored in the frozen generation lock wins over the
        /// room value, but only when its seed equals TR's current seed. A null result clears
        /// BakePending and returns, so the wind entries stay untouched.
        /// </summary>
        public static void ApplyHostBake(bool force = false)
        {
            if (!TrSession.Active || !TrSession.InOnlineRoom) return;
            bool master = PhotonNetwork.IsMasterClient;
            var value = GetRoomBake();
            if (force && !master)
            {
                var frozen = Negotiate.GetGenLock(Targets.TR);
                if (frozen != null && frozen.Value.Bake != null && frozen.Value.Seed == Targets.TR.GetSeed())
                    value = frozen.Value.Bake;
            }
            if (value == null) { BakePending = false; return; }
            bool host = value.Value;
            // The master applies the host value to itself only when forced. Clients adopt a
            // differing value immediately when forced or in the airport; otherwise the mismatch is
            // left pending for a later tick.
            if (!master || force)
            {
                bool? local = GetLocalBake();
                if (local != null && local.Value != host)
                {
                    if (force || InAirport())
                    {
                        SetRuntimeOverride(BakeEntry, host);
                        BakeForced = !master;
                        BakePending = false;
                        Log.LogInfo($"{TAG} 已应用本局锁定的烘焙设置: {host}");
                    }
                    else BakePending = true;
                }
                else BakePending = false;
            }
            // Both wind options are forced to the opposite of the host bake on every machine. For
            // example, host bake true sets roots and alpine wind management to false.
            SetRuntimeOverride(_windRootsEntry, !host);
            SetRuntimeOverride(_windAlpineEntry, !host);
        }

        private void Update()
        {
            HandleKeys();
            // Key handling and panel visibility run every frame; everything after the token check
            // runs only during a run.
            bool want = Gui.WantsDraw;
            if (_guiHost.enabled != want) _guiHost.enabled = want;

            string token = ObserveRun();
            if (token == null) return;
            // Throttled to once per two seconds of unscaled time. ObserveRun resets _nextTick to 0
            // on a new token, so the first tick of a run happens at once.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 2f;
            SceneLoadGuard.Tick();
            SyncCheck.SegmentTick();
            // The scene guard and segment tick also run outside an online room; declaration,
            // offer, lock flushing and bake sync need Photon room properties.
            if (!TrSession.InOnlineRoom) return;
            PublishDeclaration(token);
            if (PhotonNetwork.IsMasterClient) PrepareRun(false);
            GenFixes.FlushPendingLock();
            ViewFix.FlushRoomData();
            ApplyHostBake();
            SyncCheck.MasterTick();
            ViewFix.TickApply();
        }

        /// <summary>
        /// Ends the previous session whenever the token changes, including to null. The Photon
        /// event handler is attached once per session, since EndSession clears _eventsClient.
        /// </summary>
        internal string ObserveRun()
        {
            string token = TrSession.ActiveToken;
            if (_sessionToken != token)
            {
                EndSession();
                _sessionToken = token;
                Gui.Invalidate();
                _nextTick = 0;
            }
            if (token != null && TrSession.InOnlineRoom && _eventsClient == null)
            {
                _eventsClient = PhotonNetwork.NetworkingClient;
                if (_eventsClient != null) _eventsClient.EventReceived += SyncCheck.OnPhotonEvent;
            }
            return token;
        }

        /// <summary>
        /// Same room steps as the throttled part of Update, run immediately and without the master
        /// sync check or ViewFix application.
        /// </summary>
        internal void MaintainRoomSession()
        {
            string token = ObserveRun();
            if (token == null || !TrSession.InOnlineRoom) return;
            PublishDeclaration(token);
            if (PhotonNetwork.IsMasterClient) PrepareRun(false);
            GenFixes.FlushPendingLock();
            ViewFix.FlushRoomData();
            ApplyHostBake();
        }

        private void PublishDeclaration(string token)
        {
            var player = PhotonNetwork.LocalPlayer;
            if (player == null) return;
            string payload = Negotiate.BuildPayload(token);
            if (_sentDeclaration == payload) return;
            _sentDeclaration = payload;
            // If Photon refuses the property change, the cache is cleared so the same payload is
            // retried on the next tick.
            if (!player.SetCustomProperties(new Hashtable { { PROP_PLAYER, payload } }))
                _sentDeclaration = null;
        }

        /// <summary>
        /// Returns true when there is nothing to wait for: not master, not online, no run, or room
        /// options already set. It returns false while waiting for clients or for an already sent
        /// offer to appear.
        /// </summary>
        public static bool PrepareRun(bool finalize)
        {
            if (Instance == null || !TrSession.InOnlineRoom || !PhotonNetwork.IsMasterClient) return true;
            string token = Instance.ObserveRun();
            if (token == null) return true;
            Instance.PublishDeclaration(token);

            // 以第一个锁定者为准；TR 的属性队列会保证所有人最终收到同一个值。
            if (TrSession.HasRoomOptions) return true;

            if (Instance._offeredToken == token) return false;
            var target = Targets.TR;
            // Once TR has locked its state for the run, the locked flags win over the current
            // config values.
            bool fixWanted = target.State.HasLocked ? target.State.FixActive : EnableGenFixes.Value;
            bool viewFixWanted = target.State.HasLocked ? target.State.ViewFixActive : EnableViewFix.Value;
            bool ready = Negotiate.EveryClientReady(token);
            // Without finalize, the master waits until every client is ready whenever a fix is
            // requested. With finalize, it sends the offer anyway and both fixes go out as false.
            if ((fixWanted || viewFixWanted) && !ready && !finalize)
                return false;
            Instance._offeredToken = token;
            Instance._offeredRoom = PhotonNetwork.CurrentRoom;
            // Null values delete the previous run's lock, scene views and spawn segments from the
            // room, so stale data cannot mix with the new run.
            var offer = new Hashtable
            {
                { TrSession.OptionsKey, token },
                { PROP_ROOM_BAKE, GetLocalBake() },
                { target.Keys.Fix, fixWanted && ready },
                { target.Keys.ViewFix, viewFixWanted && ready },
                { target.Keys.GenLock, null },
                { target.Keys.SceneViews, null },
                { target.Keys.SpawnSegs, null },
            };
            // 必须等到自己确实处于 Joined 房间后才能设置房间属性
            if (!Instance._offeredRoom.SetCustomProperties(offer))
            {
                // Clearing the offer on failure lets the next tick try again.
                Instance._offeredRoom = null;
                Instance._offeredToken = null;
            }
            if (!ready && (fixWanted || viewFixWanted))
                Negotiate.NotifyUnconfirmedClients(target, token);
            // Usually false right after sending, because the room options become visible only once
            // the property change is applied.
            return TrSession.HasRoomOptions;
        }

        internal void EndSession()
        {
            string token = _sessionToken;
            if (token == null) return;
            _sessionToken = null;
            if (_eventsClient != null) _eventsClient.EventReceived -= SyncCheck.OnPhotonEvent;
            _eventsClient = null;
            var room = PhotonNetwork.CurrentRoom;
            // The room belongs to this session if its run token matches, or if no token is visible
            // yet but this instance offered that very room with this token.
            string roomToken = room?.CustomProperties?[TrSession.OptionsKey] as string;
            bool activeRoom = room != null && (roomToken == token
                || (roomToken == null && ReferenceEquals(_offeredRoom, room) && _offeredToken == token));
            _offeredRoom = null;
            _offeredToken = null;

            if (_sentDeclaration != null)
            {
                _sentDeclaration = null;
                var player = PhotonNetwork.LocalPlayer;
                // If the removal cannot be sent while outside a room, the key is dropped from the
                // local property table so it is not carried into the next room.
                if (player != null && !player.SetCustomProperties(new Hashtable { { PROP_PLAYER, null } })
                    && !PhotonNetwork.InRoom)
                    player.CustomProperties?.Remove(PROP_PLAYER);
            }

            if (activeRoom && TrSession.InOnlineRoom && PhotonNetwork.IsMasterClient)
            {
                var clear = new Hashtable { { TrSession.OptionsKey, null }, { PROP_ROOM_BAKE, null } };
                foreach (string key in Targets.TR.Keys.All()) clear[key] = null;
                // The expected-value table makes the clear apply only while RTE_run still equals
                // this token, so a newer run's properties are not wiped.
                room.SetCustomProperties(clear, new Hashtable { { TrSession.OptionsKey, token } });
            }

            // An entry is restored only if it still holds the forced value; a value the player
            // changed during the run is kept.
            foreach (var pair in _overrides)
                if (pair.Key.Value == pair.Value.Runtime) SetWithoutSaving(pair.Key, pair.Value.Local);
            _overrides.Clear();
            BakeForced = BakePending = false;
            SceneLoadGuard.Reset();
            WindShelter.ResetCache();
            PeakCompatibility.CampfireCleanupGuard.ResetScene();
            Negotiate.ResetRun();
            GenFixes.ResetRun();
            SyncCheck.OnForeignMap();
            ViewFix.ResetRun();
        }

        internal void OnLeftRoom()
        {
            // A session is ended when events were attached, which happens only in an online room,
            // or when TR no longer reports an active session.
            if (_eventsClient != null || !TrSession.Active) EndSession();
        }


        private float _keyDownAt = -1f;
        private void HandleKeys()
        {
            var k = PanelKey.Value;
            if (Input.GetKeyDown(k)) { _keyDownAt = Time.unscaledTime; _longFired = false; }
            // The long press fires once per hold after one second of unscaled time; _longFired
            // then stops the key release from also toggling.
            if (Input.GetKey(k) && _keyDownAt >= 0f && !_longFired && Time.unscaledTime - _keyDownAt >= 1f)
            {
                // 长按 1 秒：展开同步详情
                _longFired = true;
                Gui.ShowPanel = true; Gui.ShowDetail = true;
                Gui.Invalidate();
            }
            if (Input.GetKeyUp(k))
            {
                if (!_longFired)
                {
                    // 短按松手：有详情就先收起详情，没详情才切换面板显示
                    if (Gui.ShowDetail) Gui.ShowDetail = false;
                    else Gui.ShowPanel = !Gui.ShowPanel;
                    Gui.Invalidate();
                }
                _keyDownAt = -1f;
            }
        }
        private bool _longFired;

        // ===== 房间内远端声明 =====

        public static PlayerInfo ParsePlayer(Player p)
        {
            return ParseDeclaration(p?.CustomProperties?[PROP_PLAYER] as string);
        }

        /// <summary>
        /// Fields are separated by '|' and "-" means absent. With fewer than five fields, HasPatch
        /// stays false. Example: "1.2|-|1|1.0.21|0" gives TrVer "1.2", WindVer null, Bake "1",
        /// RteVer "1.0.21", Forced false.
        /// </summary>
        internal static PlayerInfo ParseDeclaration(string s)
        {
            var info = new PlayerInfo();
            if (s == null) return info;
            var parts = s.Split('|');
            if (parts.Length < 5) return info;
            info.HasPatch = true;
            info.TrVer = parts[0] == "-" ? null : parts[0];
            info.WindVer = parts[1] == "-" ? null : parts[1];
            info.Bake = parts[2]; // "0"/"1"/"-"
            info.RteVer = parts[3];
            info.Forced = parts[4] == "1";
            // Later fields are read only when the string is long enough: index 5 is TfaVer,
            // indexes 8 and 9 need at least ten fields, and index 10 is the run token; indexes 6
            // and 7 are not read.
            if (parts.Length >= 6) info.TfaVer = parts[5] == "-" ? null : parts[5];
            if (parts.Length >= 10) { info.TfaLighting = parts[8] == "-" ? null : parts[8]; info.SceneGuard = parts[9]; }
            if (parts.Length >= 11) info.RunToken = parts[10];
            return info;
        }

        /// <summary>
        /// Parsed form of another player's declaration; string fields stay null when the sender's
        /// payload was too short to contain them.
        /// </summary>
        public struct PlayerInfo
        {
            public bool HasPatch;       // 装了本模组
            public string TrVer;        // 装了地形随机器及版本
            public string WindVer;
            public string RteVer;       // 本模组版本
            public string Bake;         // "0" / "1" / "-"
            public bool Forced;
            public string TfaVer;
            public string TfaLighting;
            public string SceneGuard;
            public string RunToken;

            /// <summary>
            /// Only the "TR" target counts as supported, and only for players who sent a
            /// declaration.
            /// </summary>
            public bool Supports(string id) => HasPatch && id == "TR";
        }
        /// <summary>
        /// Generation lock read back from the room; ApplyHostBake uses its Bake only when Seed
        /// equals TR's current seed.
        /// </summary>
        public struct GenLock { public int Seed; public bool? Bake; public bool Fix, Vf; }
    }
}
