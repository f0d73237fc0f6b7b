/*
 * End-to-end and in-process tests of what follows once a run's island exists: aligning PhotonView
 * IDs between host and joiner, and the sync check that compares per-object records.
 * AfterGenerationTests mostly drives separate Alice and Bob players through text commands against
 * a loopback Server, then reads their logs, overlay lines and report files.
 * AfterGenerationRuleTests calls ViewFix and SyncCheck directly in this process, inside the one
 * room that the shared RoomSession fixture opens and marks as a randomised round. Those classes
 * keep static state, so each rule test resets it and the room's RTE_sb and RTE_sv properties in
 * Dispose, and tests that fill static lists clear them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using PeakCompatibility;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Jobs 11 and 12: view-ID alignment and the sync check after a run's island is generated.</summary>
    public class AfterGenerationTests
    {
        /// <summary>
        /// Plug-in GUID handed to each player's config command, so both Fixes switches set in Board
        /// land in this mod's file.
        /// </summary>
        private const string Cfg = "com.rteauthor.randomterrainenhance";
        /// <summary>Shore, Tropics and Alpine from seed 1: with the hole, Bob's beach luggage spawner misses some props.</summary>
        private const string RunSettings = "{\"enableRandomiser\":true,\"fullyRandom\":false,\"autoRandomSeed\":false,\"seed\":1,\"sectionSettings\":["
            + "{\"selectedBiomeType\":0,\"overrideEnabled\":true},{\"selectedBiomeType\":1,\"overrideEnabled\":true},{\"selectedBiomeType\":3,\"overrideEnabled\":true}]}";

        /// <summary>Alice hosts and boards; Bob joins with a hole in the terrain under the beach's luggage spawner.</summary>
        private static (Server, Player, Player) Board(string room, bool viewFix, bool isolation)
        {
            var server = Server.Start();
            // Only Alice's new game gets the TerrainRandomiser settings file with RunSettings; Bob
            // starts from his own game with a terrain hole given through his options.
            string game = Player.NewGame(), dir = Path.Combine(game, "BepInEx", "config", "TerrainRandomiser");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mapSettings.json"), RunSettings);
            var alice = new Player("Alice", server, game: game);
            var bob = new Player("Bob", server, options: "--hole 0,-15,3");
            // Both switches are set on both players before anyone hosts, so the two sides run with
            // the same fixes.
            foreach (var p in new[] { alice, bob })
            {
                p.Do($"config {Cfg} Fixes \"ViewID Alignment Fix (Winterberry & Statue)\" {(viewFix ? "true" : "false")}");
                p.Do($"config {Cfg} Fixes \"Per-Spawner RNG Isolation (ALL players must install this mod!)\" {(isolation ? "true" : "false")}");
            }
            // Randomising is switched on before Bob joins, and Alice boards only after the join;
            // the caller owns the returned server and players and must dispose all three.
            alice.Do("host " + room);
            alice.Do("random on");
            bob.Do("join " + room);
            alice.Do("board");
            return (server, alice, bob);
        }

        /// <summary>
        /// Each views line splits at its last double space into a path and an ID, so earlier double
        /// spaces stay in the path; a path listed twice makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Views(Player p) =>
            p.Do("views").ToDictionary(l => l.Substring(0, l.LastIndexOf("  ")), l => l.Substring(l.LastIndexOf("  ") + 2));

        [Fact]
        public void AlignedIdsDifferOnlyInsideTheDivergedSpawner()
        {
            // Alignment on and isolation off: Bob's luggage spawner diverges, and the alignment
            // must keep that from shifting any other ID.
            var (server, alice, bob) = Board("Aligned", true, false);
            using (server) using (alice) using (bob)
            {
                // Bob's log has to show the segment mapping, then all five fixed objects matched,
                // then exactly one count divergence isolated.
                bob.WaitFor("分段 ViewID 映射完成", 60);
                bob.WaitFor("固定物 ViewID 对齐完成: 匹配 5/5");
                Assert.Contains("ViewID alignment done, isolated 1 count divergence(s)", bob.Output);
                var a = Views(alice);
                var b = Views(bob);
                // Each view Bob has carries Alice's ID for the same path; the paths only Alice has
                // must exist and all lie under the beach luggage spawner.
                Assert.All(b, view => Assert.Equal(a[view.Key], view.Value));
                var missing = a.Keys.Except(b.Keys).ToList();
                Assert.NotEmpty(missing);
                Assert.All(missing, path => Assert.StartsWith("Map/Beach/Content/Luggage/", path));
                // The fakeitems output has to match on both sides.
                Assert.Equal(alice.Do("fakeitems"), bob.Do("fakeitems"));
            }
        }

        [Fact]
        public void SyncCheckReportsTheDivergedSpawnerAndFollowsTheSegment()
        {
            // Alignment off and isolation on: the sync check must find the diverged spawner, and
            // the overlay must follow Alice's segment.
            var (server, alice, bob) = Board("Checked", false, true);
            using (server) using (alice) using (bob)
            {
                // Alice, as host, logs Bob's overall rate; Bob logs that the details were written,
                // and each player then has exactly one report (Single throws otherwise) that names
                // the luggage spawner.
                alice.WaitFor("Player Bob terrain desync rate 7.7%", 60);
                bob.WaitFor("同步异常明细已写入");
                foreach (var p in new[] { alice, bob })
                {
                    var report = Directory.GetFiles(Path.Combine(p.Game, "BepInEx", "config", "随机地形增强"), "sync_report_*.log").Single();
                    Assert.Contains("Luggage (#", File.ReadAllText(report));
                }
                // Bob's list can arrive before Alice's own; the overlay's biome follows her segment a tick after her collection.
                for (int i = 0; i < 300 && !alice.Output.Contains("生成校验清单已采集"); i++) Thread.Sleep(100);
                // After three seconds a press of F8 shows the rows, where Bob's row ends in the
                // biome of Alice's segment and the rate there: 25.0% on the Shore, then 0.0% in
                // the Tropics once segment moves her on, against 7.7% over the whole island.
                alice.Do("wait 3");
                alice.Do("key F8");
                Assert.Contains(alice.Do("gui"), l => l.StartsWith("Bob ") && l.EndsWith("[Shore][25.0%]"));
                alice.Do("segment");
                alice.Do("wait 3");
                Assert.Contains(alice.Do("gui"), l => l.StartsWith("Bob ") && l.EndsWith("[Tropics][0.0%]"));

                // Holding F8 for 1.5 s makes Bob's row clickable; the detail heads with Shore, 1
                // and 7.7%, holds exactly one Diff line, and the line after the First Divergence
                // heading names a luggage prop.
                alice.Do("hold F8 1.5");
                Assert.Equal("clicked", alice.Do("click Bob").Last());
                var detail = alice.Do("gui");
                Assert.Contains(detail, l => l.Contains("<Bob [Shore][1][7.7%]>"));
                Assert.Single(detail, l => l.EndsWith("Diff"));
                Assert.StartsWith("Luggage (#", detail[detail.FindIndex(l => l.EndsWith("First Divergence")) + 1]);

                // Alignment off: the index mapping shifts every view after the divergence.
                Assert.NotEqual(Views(alice)["Map/Tropics/Content/Statue"], Views(bob)["Map/Tropics/Content/Statue"]);

                // F8 again, then a change to the Airport scene, which Bob has up to about five
                // seconds to follow; afterwards neither side has sync data to show.
                alice.Do("key F8");
                alice.Do("scene Airport");
                for (int i = 0; i < 50 && !bob.Do("scene").Contains("scene Airport"); i++) Thread.Sleep(100);
                foreach (var p in new[] { alice, bob })
                {
                    p.Do("hold F8 1.5");
                    Assert.Contains(p.Do("gui"), l => l.Contains("No sync data yet"));
                }
            }
        }

        [Fact]
        public void PathHashAndKeyTellSameNamedSiblingsApart()
        {
            // Two roots both named Map; Child parents a new object under the given transform and
            // returns it.
            var roots = new[] { new GameObject("Map").transform, new GameObject("Map").transform };
            Transform Child(Transform parent, string name)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent);
                return t;
            }
            try
            {
                // first and second are same-named Rock/Berry siblings, while named's Rock is
                // literally called Rock#1.
                var first = Child(Child(roots[0], "Rock"), "Berry");
                var second = Child(Child(roots[0], "Rock"), "Berry");
                var named = Child(Child(roots[0], "Rock#1"), "Berry");
                var key = typeof(ViewFix).GetMethod("PathKey", BindingFlags.NonPublic | BindingFlags.Static);
                // PathKey adds each object's index among same-named siblings, so the second Rock
                // becomes Rock#1 while the Berry under each stays #0.
                Assert.Equal("/Map#0/Rock#0/Berry#0", key.Invoke(null, new object[] { first }));
                Assert.Equal("/Map#0/Rock#1/Berry#0", key.Invoke(null, new object[] { second }));
                // The hash separates all three, the literal Rock#1 included.
                Assert.Equal(3, new[] { first, second, named }.Select(ViewFix.PathHash).Distinct().Count());
                // Building two Rock/Berry chains under the second Map makes the latter that root's
                // Rock#1; its hash equals second's, so the two same-named roots are not told
                // apart.
                Child(Child(roots[1], "Rock"), "Berry");
                Assert.Equal(ViewFix.PathHash(second), ViewFix.PathHash(Child(Child(roots[1], "Rock"), "Berry")));
            }
            finally
            {
                // Destroying each root takes its children with it.
                foreach (var root in roots) UnityEngine.Object.DestroyImmediate(root.gameObject);
            }
        }

        [Fact]
        public void SegmentNamesMapToBiomes()
        {
            // Named segments map to fixed biome names, and a Section name comes back unchanged
            // while BiomeOrder is empty.
            Assert.Equal("海滩", SyncCheck.BiomeOfSegmentName("Beach"));
            Assert.Equal("熔炉", SyncCheck.BiomeOfSegmentName("Kiln Campfire"));
            Assert.Equal("Section 2", SyncCheck.BiomeOfSegmentName("Section 2"));
            // BiomeOrder is static, so it is filled here and cleared in finally for the other
            // tests.
            SyncCheck.BiomeOrder.AddRange(new[] { "海滩", "雨林", "雪山" });
            try
            {
                // With three entries, Section 2 gives the second and Seg0 the first, so Section
                // numbers count from 1 and Seg from 0; Section 4 lies past the list and Campfire
                // matches nothing, and both come back unchanged.
                Assert.Equal("雨林", SyncCheck.BiomeOfSegmentName("Section 2"));
                Assert.Equal("海滩", SyncCheck.BiomeOfSegmentName("Seg0"));
                Assert.Equal("Section 4", SyncCheck.BiomeOfSegmentName("Section 4"));
                Assert.Equal("Campfire", SyncCheck.BiomeOfSegmentName("Campfire"));
            }
            finally
            {
                SyncCheck.BiomeOrder.Clear();
            }
        }
    }

    /// <summary>
    /// This process as a player in a room of the loopback server, during a randomised round of that room (the add-on's
    /// round set as the plug-in's compatibility layer would), with the add-on's view lists pointed at this class's.
    /// </summary>
    public sealed class RoomSession : IDisposable
    {
        /// <summary>
        /// Run token written into the room's RTE_run and passed to the round; rule tests send it
        /// with their events, and round-0 serves as another round's token.
        /// </summary>
        public const string Token = "round-1";
        /// <summary>
        /// Static so that Lists can hand their FieldInfos to the add-on; a rule test fills both
        /// before calling ViewFix and reads them back.
        /// </summary>
        public static List<PhotonView> Pending;
        public static List<int> Received;
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        private readonly Server _server = Server.Start();

        public RoomSession()
        {
            // A new game folder as root keeps config files apart; Log and AlertThreshold are
            // static and only set while still null.
            Paths.SetGameRoot(Player.NewGame());
            Plugin.Log ??= new ManualLogSource("rules");
            Plugin.AlertThreshold ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "rules.cfg"), false).Bind("General", "Alert Threshold", 0.5f, "");
            // Ten frames before connecting, then up to 500 frames until the room is joined.
            Pump(() => false, 10);
            PhotonNetwork.NickName = "Tester";
            Assert.True(PhotonNetwork.Connect("localhost", _server.Port));
            PhotonNetwork.CreateRoom("rules");
            Pump(() => PhotonNetwork.InRoom);
            // RTE_run goes straight into the local property table, so it is there at once when the
            // round is built.
            PhotonNetwork.CurrentRoom.CustomProperties["RTE_run"] = Token;
            // The nested Round type is private, so it is created by reflection from the token,
            // null and the current room, then installed by SetRound.
            SetRound(Activator.CreateInstance(typeof(TrCompatibility).GetNestedType("Round", BindingFlags.NonPublic),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Token, null, PhotonNetwork.CurrentRoom }, null));
            Lists(typeof(RoomSession).GetField(nameof(Pending)), typeof(RoomSession).GetField(nameof(Received)));
            // The installed round must give TrSession its room options.
            Assert.True(TrSession.HasRoomOptions);
        }

        private static void SetRound(object round)
        {
            // Installed follows whether a round is given, so SetRound(null) in Dispose uninstalls
            // it.
            typeof(TrCompatibility).GetProperty("Installed", Hidden).SetValue(null, round != null);
            typeof(TrCompatibility).GetField("_round", Hidden).SetValue(null, round);
        }

        private static void Lists(FieldInfo pending, FieldInfo received)
        {
            // Points the add-on's view lists at the given fields; Dispose passes null for both.
            typeof(TrTarget).GetProperty("FViewsRequiringIDs").SetValue(Targets.TR, pending);
            typeof(TrTarget).GetProperty("FReceivedViewIDs").SetValue(Targets.TR, received);
        }

        /// <summary>Runs frames (the network dispatches in them) until done holds.</summary>
        public static void Pump(Func<bool> done, int frames = 500)
        {
            // done is checked before each frame, so an already true condition runs none; with ()
            // => false the full count runs, each frame 0.02 of engine time and a 5 ms sleep.
            for (int i = 0; i < frames && !done(); i++)
            {
                Engine.Step(0.02f);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Makes the local player master, or sets MasterClientId to 99 so it is no longer master,
        /// through the room's property by reflection.
        /// </summary>
        public static void Master(bool master) =>
            typeof(Room).GetProperty("MasterClientId").SetValue(PhotonNetwork.CurrentRoom, master ? PhotonNetwork.LocalPlayer.ActorNumber : 99);

        /// <summary>A generated map under a new MapHandler, with the run's view alignment locked on.</summary>
        public static MapHandler Map()
        {
            // Views created later under this map lie inside the marked map, with alignment flagged
            // as locked and active on Targets.TR.
            var map = new GameObject("Map").AddComponent<MapHandler>();
            GeneratedMapScope.Mark(map);
            Targets.TR.State.HasLocked = Targets.TR.State.ViewFixActive = true;
            return map;
        }

        public void Dispose()
        {
            // Undoes the constructor in reverse: view lists and round first, then the room and the
            // server, and 50 frames let the leave be processed.
            Lists(null, null);
            SetRound(null);
            PhotonNetwork.LeaveRoom();
            _server.Dispose();
            Pump(() => false, 50);
        }
    }

    /// <summary>The rules of view-ID alignment and of the sync check, run in this process against a room.</summary>
    public class AfterGenerationRuleTests : IClassFixture<RoomSession>, IDisposable
    {
        /// <summary>
        /// Runs one of ViewFix's private static, parameterless steps and returns its result boxed,
        /// so bool results are cast by the caller.
        /// </summary>
        private static object Call(string method) => typeof(ViewFix).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        /// <summary>
        /// Replaces SyncCheck's private list of this side's records with the given ones.
        /// </summary>
        private static void Local(params SyncCheck.Record[] list) =>
            typeof(SyncCheck).GetField("_local", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, list.ToList());

        /// <summary>
        /// An id of 0 leaves the view without an assigned ID.
        /// </summary>
        private static PhotonView View(Transform parent, string name, int id = 0)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            var view = go.AddComponent<PhotonView>();
            view.ViewID = id;
            return view;
        }

        /// <summary>
        /// The spawner holds a PropSpawner and no PhotonView; only its Prop children carry views.
        /// </summary>
        private static Transform Spawner(Transform parent, string name, int props)
        {
            var spawner = new GameObject(name).AddComponent<PropSpawner>().transform;
            spawner.SetParent(parent);
            for (int i = 0; i < props; i++) View(spawner, "Prop");
            return spawner;
        }

        public void Dispose()
        {
            // Resets what a test may leave: the map, the run state of ViewFix, GenFixes and
            // SyncCheck, master status and the two alignment properties, since the fixture's room
            // lasts the whole class.
            if (MapHandler.Instance != null) UnityEngine.Object.DestroyImmediate(MapHandler.Instance.gameObject);
            ViewFix.ResetRun();
            GenFixes.ResetRun();
            SyncCheck.OnForeignMap();
            RoomSession.Master(true);
            foreach (var key in new[] { "RTE_sb", "RTE_sv" }) PhotonNetwork.CurrentRoom.CustomProperties.Remove(key);
        }

        [Fact]
        public void SegmentMappingKeepsEachDivergenceInItsGapOrSegment()
        {
            // Local order of the eight views is Gate, two crates, Statue, Sign, two barrels,
            // Berry; Received holds 10 to 17 in host order.
            RoomSession.Master(false);
            var map = RoomSession.Map().transform;
            var gate = View(map, "Gate");
            var crates = Spawner(map, "Crates", 2);
            var statue = View(map, "Statue");
            var sign = View(map, "Sign");
            var barrels = Spawner(map, "Barrels", 2);
            var berry = View(map, "Berry");
            Call("ScanPre");
            RoomSession.Pending = map.GetComponentsInChildren<PhotonView>(true).ToList();
            RoomSession.Received = Enumerable.Range(10, 8).ToList();
            int c = ViewFix.PathHash(crates), b = ViewFix.PathHash(barrels);
            var room = PhotonNetwork.CurrentRoom.CustomProperties;
            // The host had Gate, three crates, Statue, two barrels and Berry: one more crate, one fixed object fewer.
            foreach (var fallback in new[] { new[] { 8, c, 1, 3, b, 5, 2, b, 7, 0 }, new[] { 8, c, 1, 3, c, 5, 2 } })
            {
                // Each array differs from the accepted one below, the first by an extra barrels
                // triple with count 0, the second by the crates hash where the barrels one
                // belongs; UpdatePre returns true and changes nothing, leaving all eight IDs
                // received and Sign at 0.
                room["RTE_sb"] = fallback;
                Assert.True((bool)Call("UpdatePre"));
                Assert.Equal((8, 0), (RoomSession.Received.Count, sign.ViewID));
            }
            // The expected IDs fit reading the array as a total of 8, then hash, first index and
            // count per spawner: crates take host indices 1 to 3, barrels 5 and 6. Local crates
            // get 11 and 12, skipping the host's third crate at 13; the gap before the barrels
            // holds only host index 4, so Statue gets 14 and the extra Sign 0; barrels get 15 and
            // 16, Berry 17.
            room["RTE_sb"] = new[] { 8, c, 1, 3, b, 5, 2 };
            Assert.False((bool)Call("UpdatePre"));
            Assert.Equal(new[] { 10, 11, 12, 14, 0, 15, 16, 17 },
                new[] { gate, crates.GetChild(0).GetComponent<PhotonView>(), crates.GetChild(1).GetComponent<PhotonView>(), statue, sign,
                    barrels.GetChild(0).GetComponent<PhotonView>(), barrels.GetChild(1).GetComponent<PhotonView>(), berry }.Select(v => v.ViewID));
            // Once mapped, the pending list is dropped and the received IDs are used up.
            Assert.Null(RoomSession.Pending);
            Assert.Empty(RoomSession.Received);
        }

        [Fact]
        public void BroadcastFixedPublishesEachPathOnceAndWaitsForIds()
        {
            // Statue gets a second view on the same object and two Berry siblings share a name;
            // the first BroadcastFixed runs while every ID is still 0.
            var map = RoomSession.Map().transform;
            var statue = View(map, "Statue");
            var views = new[] { statue, statue.gameObject.AddComponent<PhotonView>(), View(map, "Berry"), View(map, "Berry") };
            Call("ScanPre");
            Call("BroadcastFixed");
            for (int i = 0; i < views.Length; i++) views[i].ViewID = 21 + i;
            Call("BroadcastFixed");
            var room = PhotonNetwork.CurrentRoom.CustomProperties;
            // Frames run until RTE_sv appears, which must list each path once with its first
            // view's ID: Statue with 21, not its second view's 22, and each Berry with its own 23
            // or 24.
            RoomSession.Pump(() => room["RTE_sv"] != null);
            Assert.Equal(new[] { ViewFix.PathHash(statue.transform), 21, ViewFix.PathHash(views[2].transform), 23, ViewFix.PathHash(views[3].transform), 24 },
                (int[])room["RTE_sv"]);
        }

        [Fact]
        public void TickApplyTakesOverTheHostsIdsOnceGenerationIsDone()
        {
            // As joiner: Statue and Berry hold each other's IDs, Rock has none, Moss holds 32,
            // Twin carries two views, and Ghost is listed but destroyed before applying.
            RoomSession.Master(false);
            var map = RoomSession.Map().transform;
            var statue = View(map, "Statue", 31);
            var berry = View(map, "Berry", 30);
            var rock = View(map, "Rock");
            var moss = View(map, "Moss", 32);
            var twin = View(map, "Twin", 34);
            twin.gameObject.AddComponent<PhotonView>().ViewID = 35;
            var ghost = new GameObject("Ghost").transform;
            int H(Transform t) => ViewFix.PathHash(t);
            PhotonNetwork.CurrentRoom.CustomProperties["RTE_sv"] = new[]
                { H(statue.transform), 30, H(berry.transform), 31, H(rock.transform), 32, H(twin.transform), 33, H(ghost), 36 };
            UnityEngine.Object.DestroyImmediate(ghost.gameObject);
            // Before GenerationDone nothing is taken over.
            ViewFix.TickApply();
            Assert.Equal(31, statue.ViewID);
            SyncCheck.GenerationDone = true;
            // Then Statue and Berry swap to the host's IDs, Rock takes 32 and Moss drops to 0, and
            // Twin, with two views on one object, keeps 34 instead of 33; GetPhotonView finds the
            // views under their new IDs.
            ViewFix.TickApply();
            Assert.Equal(new[] { 30, 31, 32, 0, 34 }, new[] { statue, berry, rock, moss, twin }.Select(v => v.ViewID));
            Assert.Same(rock, PhotonNetwork.GetPhotonView(32));
            Assert.Same(statue, PhotonNetwork.GetPhotonView(30));
            // A later table naming Moss with 37 leaves it at 0.
            PhotonNetwork.CurrentRoom.CustomProperties["RTE_sv"] = new[] { H(moss.transform), 37 };
            ViewFix.TickApply();
            Assert.Equal(0, moss.ViewID);
        }

        private static SyncCheck.Record Rec(int id, string name, int count, int pos, string biome) =>
            new SyncCheck.Record { Id = id, Name = name, Count = count, PosHash = pos, Biome = biome };

        /// <summary>
        /// A check event as a peer sends it: parallel arrays of ids, names, counts and position
        /// hashes, then seed 77 and a token; biomes are not sent.
        /// </summary>
        private static void Check(int sender, string token, params SyncCheck.Record[] list) =>
            SyncCheck.OnPhotonEvent(new EventData { Code = SyncCheck.EV_CHECK, Sender = sender, CustomData = new object[]
                { list.Select(r => r.Id).ToArray(), list.Select(r => r.Name).ToArray(), list.Select(r => r.Count).ToArray(), list.Select(r => r.PosHash).ToArray(), 77, token } });

        /// <summary>
        /// A result event from the host as sender 1 about an actor: nick, 10 and 5, arrays for one
        /// Crates row with counts 3 and 1 and a position flag of 1, the seed, the first divergence,
        /// the biome and a token.
        /// </summary>
        private static void Result(int actor, string nick, int seed, string token = RoomSession.Token, object ids = null) =>
            SyncCheck.OnPhotonEvent(new EventData { Code = SyncCheck.EV_RESULT, Sender = 1, CustomData = new object[]
                { actor, nick, 10, 5, ids ?? new[] { 7 }, new[] { "Crates" }, new[] { 3, 1, 1 }, seed, "Crates (#7)", new[] { "雪山" }, token } });

        private static string Row(SyncCheck.Mismatch m) => $"{m.Name} {m.HostCount}/{m.TheirCount} {m.PosDiff} {m.Biome}";

        private static void Begin()
        {
            // Starts a generation on Targets.TR and sets the local seed to 77, the one Check
            // sends.
            SyncCheck.OnGenerationBegin(Targets.TR);
            SyncCheck.LocalSeed = 77;
        }

        [Fact]
        public void ChecksumDiffListsBothSidesByWeightWithTheHostsFirstDivergence()
        {
            Begin();
            Local(Rec(1, "A", 3, 10, "海滩"), Rec(2, "B", 3, 20, "海滩"), Rec(3, "C", 2, 30, "雨林"), Rec(4, "D", 1, 40, "雨林"), Rec(5, "E", 2, 50, "雪山"));
            // Against the local five, the peer matches A and E, moves B, reports C with count 0,
            // lacks D and adds X.
            Check(2, RoomSession.Token, Rec(1, "A", 3, 10, null), Rec(2, "B", 3, 21, null), Rec(3, "C", 0, 30, null), Rec(9, "X", 1, 90, null), Rec(5, "E", 2, 50, null));
            // Total 6 counts the distinct ids, the matches are A and E, the first divergence is B
            // in local order with its biome, and sender 2's nick falls back to Actor2.
            var r = SyncCheck.Results[2];
            Assert.Equal(("Actor2", 6, 2, "B (#2) · 海滩"), (r.Nick, r.Total, r.MatchCount, r.FirstDivergence));
            // Rows go by count difference: C by 2, then X and D by 1, then B by 0 with only its
            // position moved; biomes come from local records, so X, unknown here, shows ?.
            Assert.Equal(new[] { "C 2/0 False 雨林", "X 0/1 True ?", "D 1/0 True 雨林", "B 3/3 True 海滩" }, r.Mismatches.Select(Row));
        }

        [Fact]
        public void EventsNeedTheRoundsTokenTheirShapeAndTheMapsSeed()
        {
            Begin();
            // A result carrying the map's seed is stored, and 50 is 5 out of 10.
            Result(1, "same seed", 77);
            Assert.Equal("Crates 3/1 True 雪山", Row(SyncCheck.Results[1].Mismatches.Single()));
            // The broadcast carries only the first mismatches; the rate follows the full count.
            Assert.Equal(50f, SyncCheck.Results[1].Rate);
            // A different seed, another round's token or string ids are refused and keep the
            // stored entry, while seed 0 is accepted.
            Result(1, "other seed", 78);
            Result(1, "other round", 77, "round-0");
            Result(1, "bad shape", 77, ids: new[] { "7" });
            Assert.Equal("same seed", SyncCheck.Results[1].Nick);
            Result(1, "no seed", 0);
            Assert.Equal("no seed", SyncCheck.Results[1].Nick);

            SyncCheck.Results.Clear();
            var a = Rec(1, "A", 3, 10, "海滩");
            Local(a);
            // A check whose id and name arrays differ in length, one with another round's token,
            // and any check while not master store nothing.
            SyncCheck.OnPhotonEvent(new EventData { Code = SyncCheck.EV_CHECK, Sender = 2, CustomData = new object[] { new[] { 1, 2 }, new[] { "A" }, new[] { 3 }, new[] { 10 }, 77, RoomSession.Token } });
            Check(3, "round-0", a);
            RoomSession.Master(false);
            Check(4, RoomSession.Token, a);
            Assert.Empty(SyncCheck.Results);

            // After OnForeignMap, results are not stored even with the right seed and token.
            SyncCheck.OnForeignMap();
            Result(1, "no map", 77);
            Assert.Empty(SyncCheck.Results);
        }

        [Fact]
        public void StoredResultReplacesARejoinedPlayerAndDropsThoseGone()
        {
            Begin();
            foreach (var (actor, nick) in new[] { (1, "Tester"), (2, "Bob"), (3, "Carol") })
                SyncCheck.Results[actor] = new SyncCheck.Result { Actor = actor, Nick = nick };
            // Actor 4 reporting as Bob leaves only 1 and 4: Bob's old entry under 2 goes, and so
            // does Carol's under 3, as only actor 1, this process's player, is in the fixture's
            // room.
            Result(4, "Bob", 77);
            Assert.Equal(new[] { 1, 4 }, SyncCheck.Results.Keys.OrderBy(k => k));
        }
    }
}
