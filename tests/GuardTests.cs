/*
 * End-to-end tests start Player processes, optionally joined through a Server, and drive them with
 * text commands, asserting on each reply and on everything a player printed. The in-process
 * classes reach the guards' private patch methods, fields and properties by reflection.
 * GuardRuleTests runs inside a RoomSession room: it changes the room's custom properties and the
 * local master-client flag between calls, then restores every static it touched in Dispose.
 * CampfireGuardRuleTests swaps the guard's destroy, enabled and log delegates for ones that record
 * into lists, so keep-or-destroy decisions can be read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using PeakCompatibility;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Jobs 13, 14, 15 and 17: scene reload guard, campfire cleanup guard, storm shelter and quicksave resume.</summary>
    public class GuardTests
    {
        /// <summary>
        /// The plugin GUID, used both as the config file name and as the first argument of the
        /// "config" command.
        /// </summary>
        private const string Cfg = "com.rteauthor.randomterrainenhance";
        /// <summary>
        /// Appending "true" or "false" to this prefix makes a complete command that sets the
        /// lightmap baking entry in the General section.
        /// </summary>
        private const string Bake = "config " + Cfg + " General \"Quick Toggle: Lightmap Baking (auto-synced)\" ";

        /// <summary>
        /// Joins reply lines so one substring check can cover a whole multi-line reply.
        /// </summary>
        private static string Text(List<string> lines) => string.Join("\n", lines);

        /// <summary>Waits until the text shows anywhere in what the player printed.</summary>
        private static void Printed(Player p, string text) => Assert.True(SpinWait.SpinUntil(() => p.Output.Contains(text), 60000), text + " not seen in:\n" + p.Output);

        [Fact]
        public void SceneGuardHoldsAStaleSyncUntilTheSlowHostUpdates()
        {
            // Alice hosts with --slow-load 12, so the room still carries the old scene while the
            // start RPC already names the island. Bob keeps the guard on, and Carol turns it off
            // as the comparison.
            using var server = Server.Start();
            using var alice = new Player("Alice", server, options: "--slow-load 12");
            using var bob = new Player("Bob", server);
            using var carol = new Player("Carol", server);
            alice.Do("host Guard");
            bob.Do("join Guard");
            carol.Do("join Guard");
            carol.Do($"config {Cfg} Fixes \"Client Scene Reload Guard\" false");
            alice.Do("random on");
            alice.Do("board");

            // The guard arms on Bob with WilIsland as the RPC target and Airport as the cached
            // curScn; the mismatch between them is what arms it.
            bob.WaitFor("场景守卫布防：开局 RPC 目标 WilIsland，本地缓存 curScn=Airport");
            bob.WaitFor("拦下过期场景同步");
            // A 60 second timeout, because the release waits for the slow host to update curScn.
            bob.WaitFor("场景守卫解除（curScn 已更新为 WilIsland）", 60);
            // Without the guard, Carol first follows the stale Airport sync and only later reaches
            // WilIsland.
            carol.WaitFor("Following the room's scene to Airport");
            carol.WaitFor("Following the room's scene to WilIsland", 60);
            alice.WaitFor("生成校验清单", 60);
            bob.WaitFor("view IDs from the host", 60);

            // Bob ends on WilIsland and never printed a move to Airport, so the stale sync was
            // held rather than followed.
            Assert.Equal("scene WilIsland", bob.Do("scene").Last());
            Assert.DoesNotContain("to Airport", bob.Output);
            // Equal view lists show that Bob received the host's view IDs for the same scene
            // contents.
            Assert.Equal(alice.Do("views"), bob.Do("views"));
            // Carol's detour through Airport leaves her spawner list different from the host's.
            Assert.NotEqual(alice.Do("spawners"), carol.Do("spawners"));
            // The host prints no guard line, because the guard only arms on a client that is not
            // the master (see the Master(true) case in GuardRuleTests).
            Assert.DoesNotContain("场景守卫", alice.Output);
        }

        [Fact]
        public void CampfireGuardKeepsTheRegisteredKilnOnlyDuringARun()
        {
            string game = Player.NewGame(), dir = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            // Written before Carol starts, so her guard is off from the first load.
            File.WriteAllText(Path.Combine(dir, Cfg + ".cfg"), "[Fixes]\nCampfire Segment Cleanup Guard = false\n");
            using var alice = new Player("Alice");
            using var carol = new Player("Carol", game: game);
            alice.Do("offline");
            alice.Do("scene WilIsland");
            alice.Do("segment");
            // Outside a boarded run the segment switch still removes the kiln campfire.
            Assert.DoesNotContain(alice.Do("views"), v => v.Contains("Kiln Campfire"));

            alice.Do("scene Airport");
            carol.Do("offline");
            alice.Board();
            carol.Board();
            // Inside a run the registered kiln survives the switch, but its rope and flare
            // children are still cleaned, as the next two checks show.
            Assert.Contains("Preserved registered Kiln campfire", Text(alice.Do("segment")));
            var views = alice.Do("views");
            Assert.Contains(views, v => v.StartsWith("Map/Caldera/Kiln Campfire"));
            Assert.DoesNotContain(views, v => v.Contains("/Rope") || v.Contains("/Flare"));
            Assert.DoesNotContain("场景守卫", alice.Output);

            // With the guard off, Carol loses the kiln and the guard writes nothing to her log.
            carol.Do("segment");
            Assert.DoesNotContain(carol.Do("views"), v => v.Contains("Kiln Campfire"));
            Assert.DoesNotContain("CampfireCleanup", carol.Output);
        }

        [Fact]
        public void StormShelterSkipsColdAndPushOnlyWhereItApplies()
        {
            // The reply text when neither cold nor push was applied to the player.
            const string Calm = "cold 0.00, push 0.00";
            using var alice = new Player("Alice");
            // This player also loads the "wind" plugin, which makes the built-in shelter stand
            // aside, as the WindVersion case in GuardRuleTests shows.
            using var wind = new Player("Wendy", plugins: "rte,tr,wind");
            foreach (var p in new[] { alice, wind })
            {
                p.Do("offline");
                // Baking is turned off first; the final assertion shows the shelter does nothing
                // while baking is on.
                p.Do(Bake + "false");
                p.Board();
            }
            // Only the SnowStorm command with argument 5 is calm. Argument 40, a Tornado, or the
            // player with the wind plugin all get cold or push.
            Assert.Contains(Calm, Text(alice.Do("storm SnowStorm 5")));
            Assert.DoesNotContain(Calm, Text(alice.Do("storm SnowStorm 40")));
            Assert.DoesNotContain(Calm, Text(alice.Do("storm Tornado 5")));
            Assert.DoesNotContain(Calm, Text(wind.Do("storm SnowStorm 5")));
            // With the shelter's Fixes entry off, the same case that was calm at the start is no
            // longer calm.
            alice.Do($"config {Cfg} Fixes \"Built-in Storm Shelter (raycast, when baking off)\" false");
            Assert.DoesNotContain(Calm, Text(alice.Do("storm SnowStorm 5")));
            alice.Do($"config {Cfg} Fixes \"Built-in Storm Shelter (raycast, when baking off)\" true");
            // The entry is back on, but baking is now on as well, so the shelter still stands
            // down.
            alice.Do(Bake + "true");
            Assert.DoesNotContain(Calm, Text(alice.Do("storm SnowStorm 5")));
        }

        [Fact]
        public void QuicksaveResumesTheSavedRoundInANewRoom()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server);
            using var bob = new Player("Bob", server);
            alice.Do("host Save");
            bob.Do("join Save");
            alice.Board(bob);
            string Data(Player p, string file) => Path.Combine(p.Game, "PersistentData", file);

            // A non-host save writes only the game's quicksave and no trquicksave sidecar.
            bob.Do("save");
            Assert.True(File.Exists(Data(bob, "quicksave.peak")));
            Assert.False(File.Exists(Data(bob, "trquicksave.peak")));

            var spawners = alice.Do("spawners");
            // Props lines carry two leading spaces. Exactly one TR_activeRun line and one
            // roomMapSettings line make up the round state that must survive the restart.
            var round = alice.Do("props").Where(l => l.StartsWith("  TR_activeRun") || l.StartsWith("  roomMapSettings")).ToList();
            Assert.Equal(2, round.Count);
            alice.Do("save");
            alice.Quit();
            Assert.True(File.Exists(Data(alice, "quicksave.peak")));
            Assert.True(File.Exists(Data(alice, "trquicksave.peak")));

            // The same game directory is reused, so --continue finds both save files and hosts a
            // new room named Alice.
            using var again = new Player("Alice", server, options: "--continue", game: alice.Game);
            Printed(again, "in room Alice as #1 (host)");
            Printed(again, "生成校验清单");
            var props = again.Do("props");
            // Each saved round line must reappear in the new room's properties, and the spawners
            // must match the original round's.
            Assert.All(round, line => Assert.Contains(line, props));
            Assert.Equal(spawners, again.Do("spawners"));
        }

        [Fact]
        public void SavedRoundIsRestoredOnlyForTheSameRun()
        {
            string game = Player.NewGame(), data = Directory.CreateDirectory(Path.Combine(game, "PersistentData")).FullName;
            string run = Guid.NewGuid().ToString();
            // The base quicksave carries the run id that the sidecar's runId must match.
            File.WriteAllText(Path.Combine(data, "quicksave.peak"), "{\"levelName\":\"WilIsland\",\"runId\":\"" + run + "\"}");
            // Writes a sidecar with a fixed token, seed 4242 and one section override; only runId
            // varies between the two halves of the test.
            void Sidecar(string runId) => File.WriteAllText(Path.Combine(data, "trquicksave.peak"), "{\"runId\":\"" + runId +
                "\",\"randomRunToken\":\"saved-token\",\"mapSettings\":{\"enableRandomiser\":true,\"fullyRandom\":true,\"autoRandomSeed\":true,\"seed\":4242," +
                "\"sectionSettings\":[{\"selectedBiomeType\":1,\"overrideEnabled\":true,\"selectedVariant\":\"Default\"}]}}");
            // A fresh Guid never matches the quicksave's runId, so neither the token nor the seed
            // may be applied.
            Sidecar(Guid.NewGuid().ToString());
            using var server = Server.Start();
            using var alice = new Player("Alice", server, options: "--continue", game: game);
            Printed(alice, "in room Alice as #1 (host)");
            Assert.DoesNotContain(alice.Do("props"), l => l.Contains("saved-token"));
            Assert.DoesNotContain("seed=4242", alice.Output);

            alice.Do("leave");
            // Now the sidecar names the same run, and continuing again reads it anew, so seed 4242
            // and the saved token come back.
            Sidecar(run);
            alice.Do("continue Again");
            Printed(alice, "seed=4242");
            Assert.Contains("  TR_activeRun = saved-token", alice.Do("props"));
        }
    }

    /// <summary>The rules of the scene guard and the storm shelter, run in this process during a round of a room.</summary>
    public class GuardRuleTests : IClassFixture<RoomSession>, IDisposable
    {
        /// <summary>
        /// Private static members reached by reflection in these tests.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// A config file in a fresh game directory. Its bound entries belong to this test instance
        /// and are assigned onto Plugin and WindShelter statics.
        /// </summary>
        private readonly ConfigFile _file = new ConfigFile(Path.Combine(Player.NewGame(), "g.cfg"), false);
        /// <summary>
        /// The live room property table. Tests write curScn and RTE_bake into it, and Dispose
        /// removes both keys.
        /// </summary>
        private readonly Hashtable _room = PhotonNetwork.CurrentRoom.CustomProperties;
        private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();

        /// <summary>
        /// Each test starts with the guard on, scene auto-sync off and the local client not master,
        /// the state in which the guard can arm.
        /// </summary>
        public GuardRuleTests()
        {
            Plugin.EnableSceneGuard = _file.Bind("Fixes", "Guard", true, "g");
            PhotonNetwork.AutomaticallySyncScene = false;
            RoomSession.Master(false);
        }

        /// <summary>
        /// Resets every static a test may have changed, clears Photon's private load operation and
        /// the WindVersion property, destroys created objects, and gives mastership back so the
        /// next test starts from a clean room.
        /// </summary>
        public void Dispose()
        {
            SceneLoadGuard.Reset();
            WindShelter.ResetCache();
            Plugin.EnableSceneGuard = null;
            WindShelter.Enable = null;
            GeneratedMapScope.Clear();
            typeof(PhotonNetwork).GetField("_AsyncLevelLoadingOperation", Hidden).SetValue(null, null);
            typeof(Plugin).GetProperty("WindVersion").SetValue(null, null);
            foreach (var o in _made) UnityEngine.Object.DestroyImmediate(o);
            foreach (var key in new[] { "curScn", "RTE_bake" }) _room.Remove(key);
            RoomSession.Master(true);
        }

        /// <summary>
        /// Invokes a private static method of a private nested patch type inside SceneLoadGuard,
        /// looked up by name.
        /// </summary>
        private static object Patch(string type, string method, params object[] args) =>
            typeof(SceneLoadGuard).GetNestedType(type, BindingFlags.NonPublic).GetMethod(method, Hidden).Invoke(null, args);

        private static void Board(string scene) => Patch("BeginIslandLoadPatch", "Pre", scene);
        /// <summary>
        /// A Harmony prefix that returns false skips the original, so a false result from
        /// LoadLevelIfSynced's prefix means the synced load is being held.
        /// </summary>
        private static bool Holds() => !(bool)Patch("LoadLevelIfSyncedPatch", "Pre");
        /// <summary>
        /// True lets LoadLevel by name run; false skips it.
        /// </summary>
        private static bool Loads(string scene) => (bool)Patch("LoadLevelByNamePatch", "Pre", scene);

        /// <summary>
        /// Creates a GameObject at the given position, records it for Dispose, and returns the
        /// added component.
        /// </summary>
        private T Make<T>(string name, Vector3 at = default) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            _made.Add(go);
            return go.AddComponent<T>();
        }

        [Fact]
        public void SceneGuardArmsHoldsReleasesTimesOutAndStandsDown()
        {
            // curScn already equals the target, so boarding does not arm the guard.
            _room["curScn"] = "WilIsland";
            Board("WilIsland");
            Assert.False(Holds());
            _room["curScn"] = "Airport";
            // With curScn at Airport, a Caldera target does not arm the guard either.
            Board("Caldera");
            Assert.False(Holds());
            // Boarding as master does not arm, and losing mastership afterwards does not arm it
            // retroactively.
            RoomSession.Master(true);
            Board("WilIsland");
            RoomSession.Master(false);
            Assert.False(Holds());

            // Armed: the synced load is held until curScn equals the target.
            Board("WilIsland");
            Assert.True(Holds());
            _room["curScn"] = "WilIsland";
            Assert.False(Holds());
            // Once released, the guard stays released even if curScn reverts.
            _room["curScn"] = "Airport";
            Assert.False(Holds());

            // Timeout: still holding after 119 s and released after 121 s, so the limit lies
            // between those two values and is only checked in Tick.
            Board("WilIsland");
            Engine.Step(119f);
            SceneLoadGuard.Tick();
            Assert.True(Holds());
            Engine.Step(2f);
            SceneLoadGuard.Tick();
            Assert.False(Holds());

            // Turning the entry off releases the hold, and turning it back on does not re-arm it;
            // only a new Board arms again.
            Board("WilIsland");
            Plugin.EnableSceneGuard.Value = false;
            Assert.False(Holds());
            Plugin.EnableSceneGuard.Value = true;
            Assert.False(Holds());
        }

        [Fact]
        public void SceneGuardSkipsOnlyARepeatOfTheRunningLoad()
        {
            // This AsyncOperation is placed in Photon's private field so the guard sees a level
            // load in progress.
            var op = new AsyncOperation();
            typeof(PhotonNetwork).GetField("_AsyncLevelLoadingOperation", Hidden).SetValue(null, op);
            Assert.True(Loads("WilIsland"));
            // The postfix records WilIsland as the running load. A repeat of that name is skipped,
            // while a different scene still loads.
            Patch("LoadLevelByNamePatch", "Post", "WilIsland");
            Assert.False(Loads("WilIsland"));
            Assert.True(Loads("Airport"));
            Plugin.EnableSceneGuard.Value = false;
            Assert.True(Loads("WilIsland"));
            Plugin.EnableSceneGuard.Value = true;
            // Once the operation reports done, a repeat is allowed again, and Reset clears the
            // recorded name even while a load is still running.
            typeof(AsyncOperation).GetProperty("isDone").SetValue(op, true);
            Assert.True(Loads("WilIsland"));
            typeof(AsyncOperation).GetProperty("isDone").SetValue(op, false);
            SceneLoadGuard.Reset();
            Assert.True(Loads("WilIsland"));
        }

        [Fact]
        public void StormShelterFollowsTheRoomsBakeAndCachesEachZoneBriefly()
        {
            // Runs Probe only when _ready is false, so ShouldManage is exercised on a probed
            // WindShelter.
            if (!(bool)typeof(WindShelter).GetField("_ready", Hidden).GetValue(null)) typeof(WindShelter).GetMethod("Probe", Hidden).Invoke(null, null);
            // TrTarget's private bake entry on Targets.TR; null stands for no bake entry being
            // available.
            var bakeField = typeof(TrTarget).GetField("_bakeEntry", BindingFlags.NonPublic | BindingFlags.Instance);
            WindShelter.Enable = _file.Bind("Fixes", "Shelter", true, "g");
            GeneratedMapScope.Mark(Make<MapHandler>("Map"));
            var snow = Make<WindChillZone>("SnowStorm");
            var storm = Make<WindChillZone>("WindStorm");
            var tornado = Make<WindChillZone>("Tornado");
            bool Manage(Component zone) => WindShelter.ShouldManage(zone);
            try
            {
                // Traced: with the local bake entry false and the room's RTE_bake false, SnowStorm
                // and WindStorm are managed but Tornado is not. Room true stops it. With the room
                // key removed, the local entry's false applies again. With no bake entry at all,
                // nothing is managed. Once WindVersion is set, it stands down even with the room's
                // bake off.
                bakeField.SetValue(Targets.TR, _file.Bind("Generation", "Bake", false, "g"));
                _room["RTE_bake"] = false;
                Assert.True(Manage(snow) && Manage(storm));
                Assert.False(Manage(tornado));
                _room["RTE_bake"] = true;
                Assert.False(Manage(snow));
                _room.Remove("RTE_bake");
                Assert.True(Manage(snow));
                bakeField.SetValue(Targets.TR, null);
                Assert.False(Manage(snow));
                typeof(Plugin).GetProperty("WindVersion").SetValue(null, "1.1.0");
                _room["RTE_bake"] = false;
                Assert.False(Manage(snow));
            }
            finally
            {
                // Clears the field so Targets.TR is not left holding this test's entry.
                bakeField.SetValue(Targets.TR, null);
            }

            // Creating a Character supplies Character.localCharacter, whose Center the raycast
            // starts from.
            Make<Character>("Player");
            // A 6-unit cube on the Terrain layer, centred 8 units upwind of the player, so a ray
            // toward the wind hits it.
            var rock = Make<BoxCollider>("Rock", Character.localCharacter.Center - snow.currentWindDirection * 8f);
            rock.gameObject.layer = LayerMask.NameToLayer("Terrain");
            rock.size = new Vector3(6f, 6f, 6f);
            bool Sheltered(Component zone) => (bool)typeof(WindShelter).GetMethod("Sheltered", Hidden).Invoke(null, new object[] { zone });
            Assert.True(Sheltered(snow));
            // The rock is moved far away, yet the result for this zone is still the cached true.
            // The storm zone has no cached entry yet, so it is computed fresh as false.
            rock.transform.position = new Vector3(0f, 100f, 0f);
            Assert.True(Sheltered(snow));
            Assert.False(Sheltered(storm));
            // After 0.2 s the snow result is recomputed as false, so a cached entry lasts less
            // than 0.2 s.
            Engine.Step(0.2f);
            Assert.False(Sheltered(snow));
            // The rock is back in place, but the cached false holds until ResetCache forces a
            // fresh raycast.
            rock.transform.position = Character.localCharacter.Center - snow.currentWindDirection * 8f;
            Assert.False(Sheltered(snow));
            WindShelter.ResetCache();
            Assert.True(Sheltered(snow));
        }
    }

    /// <summary>The campfire cleanup guard's target search, IL check and protection test.</summary>
    public class CampfireGuardRuleTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly Type Guard = typeof(CampfireCleanupGuard);
        /// <summary>
        /// The PhotonNetwork.Destroy(PhotonView) overload whose call the transpiler replaces.
        /// </summary>
        private static readonly MethodInfo Destroy = AccessTools.DeclaredMethod(typeof(PhotonNetwork), "Destroy", new[] { typeof(PhotonView) });
        private static readonly MethodInfo Protected = Guard.GetMethod("DestroyUnlessProtected", Hidden);
        private readonly List<GameObject> _made = new List<GameObject>();

        /// <summary>
        /// Two iterator methods with the same name, one in a further nested class, show that the
        /// search walks nested types: it must find 2.
        /// </summary>
        private static class Segments
        {
            public static IEnumerator ShowNextSegmentCoroutine() { yield break; }

            public static class Inner
            {
                public static IEnumerator ShowNextSegmentCoroutine() { yield break; }
            }
        }

        /// <summary>
        /// Puts the guard's statics back to the values the other tests expect: not installed, real
        /// Destroy as the next step, no enabled or log delegate, and a cleared scene.
        /// </summary>
        public void Dispose()
        {
            Guard.GetProperty("State", Hidden).SetValue(null, "Not installed");
            Guard.GetField("_nextDestroy", Hidden).SetValue(null, (Action<PhotonView>)PhotonNetwork.Destroy);
            Guard.GetField("_enabled", Hidden).SetValue(null, null);
            Guard.GetField("_log", Hidden).SetValue(null, null);
            CampfireCleanupGuard.ResetScene();
            foreach (var go in _made) UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>
        /// FindIteratorMoveNext appends the MoveNext methods it finds to the list passed in,
        /// instead of returning them.
        /// </summary>
        private static List<MethodInfo> Search(Type type)
        {
            var found = new List<MethodInfo>();
            Guard.GetMethod("FindIteratorMoveNext", Hidden).Invoke(null, new object[] { type, found });
            return found;
        }

        private static List<CodeInstruction> Transpile(IEnumerable<CodeInstruction> il) =>
            ((IEnumerable<CodeInstruction>)Guard.GetMethod("Transpile", Hidden).Invoke(null, new object[] { il })).ToList();

        private static string State => (string)Guard.GetProperty("State", Hidden).GetValue(null);

        [Fact]
        public void TargetSearchAndILCheckReplaceExactlyOneCleanupDestroy()
        {
            Assert.Equal(2, Search(typeof(Segments)).Count);
            // MapHandler must yield exactly one MoveNext, and the transpiler runs on its original
            // IL.
            var moveNext = Assert.Single(Search(typeof(MapHandler)));
            List<CodeInstruction> Original() => PatchProcessor.GetOriginalInstructions(moveNext).ToList();

            // A successful install swaps the single Destroy call for DestroyUnlessProtected and
            // keeps Destroy as the delegate it forwards to.
            var patched = Transpile(Original());
            Assert.Equal("Installed", State);
            Assert.Single(patched, i => i.Calls(Protected));
            Assert.DoesNotContain(patched, i => i.Calls(Destroy));
            Assert.Equal(Destroy, ((Delegate)Guard.GetField("_nextDestroy", Hidden).GetValue(null)).Method);

            // Patched IL no longer contains Destroy, so a second pass skips and leaves the single
            // protected call in place.
            Transpile(patched);
            Assert.Equal("Skipped: unexpected segment-cleanup IL", State);
            Assert.Single(patched, i => i.Calls(Protected));

            // Two Destroy calls are rejected, and both are left as they were. State is reset first
            // so that this result reflects only this attempt.
            var twice = Original();
            twice.Insert(twice.FindIndex(i => i.Calls(Destroy)), new CodeInstruction(OpCodes.Call, Destroy));
            Guard.GetProperty("State", Hidden).SetValue(null, "Not installed");
            Assert.Equal(2, Transpile(twice).Count(i => i.Calls(Destroy)));
            Assert.Equal("Skipped: unexpected segment-cleanup IL", State);

            // Repointing every load of the cleanup-list field to currentSegment also makes the
            // check skip, so the transpiler requires both that field and one Destroy call.
            var noList = Original();
            foreach (var i in noList.Where(i => i.operand is FieldInfo f && f.Name == "viewsToDestoryIfNotAlreadyWhenSwitchingSegments"))
                i.operand = AccessTools.Field(typeof(MapHandler), "currentSegment");
            Guard.GetProperty("State", Hidden).SetValue(null, "Not installed");
            Assert.Single(Transpile(noList), i => i.Calls(Destroy));
            Assert.Equal("Skipped: unexpected segment-cleanup IL", State);
        }

        [Fact]
        public void OnlyAKilnCampfireUnderARegisteredRootIsKept()
        {
            var destroyed = new List<PhotonView>();
            var logged = new List<string>();
            bool enabled = true;
            Guard.GetField("_nextDestroy", Hidden).SetValue(null, (Action<PhotonView>)destroyed.Add);
            Guard.GetField("_enabled", Hidden).SetValue(null, (Func<bool>)(() => enabled));
            Guard.GetField("_log", Hidden).SetValue(null, (Action<string>)logged.Add);
            // Every object gets a PhotonView; only those with fire set get a Campfire.
            GameObject Make(string name, Transform parent = null, bool fire = true)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent);
                if (fire) go.AddComponent<Campfire>();
                go.AddComponent<PhotonView>();
                _made.Add(go);
                return go;
            }
            var map = Make("Map", fire: false).AddComponent<MapHandler>();
            var kiln = Make("Kiln Campfire");
            var pit = Make("Fire Pit", fire: false);
            var inner = Make("kiln", pit.transform);
            var plain = Make("Campfire");
            var loose = Make("Kiln Campfire");
            var rope = Make("Rope", kiln.transform, fire: false);
            // The null entry and the segment with no campfire cover empty cases. Kiln, the pit and
            // the plain campfire are registered roots; loose is not registered.
            map.segments = new[] { null, new MapHandler.MapSegment(), new MapHandler.MapSegment { segmentCampfire = kiln },
                new MapHandler.MapSegment { segmentCampfire = pit }, new MapHandler.MapSegment { segmentCampfire = plain } };
            void Clean(GameObject go) => Protected.Invoke(null, new object[] { go.GetComponent<PhotonView>() });

            // Traced: kiln (registered, kiln name) is kept; inner, named kiln under the registered
            // pit, is kept; plain (registered but not a kiln) is destroyed; loose (unregistered)
            // is destroyed; rope under kiln has no Campfire and is destroyed; kiln again is kept.
            // The three keeps give two log lines.
            foreach (var go in new[] { kiln, inner, plain, loose, rope, kiln }) Clean(go);
            Assert.Equal(new[] { plain, loose, rope }, destroyed.Select(v => v.gameObject));
            Assert.Equal(2, logged.Count);
            // When the enabled delegate returns false, even the registered kiln is forwarded to
            // destroy.
            enabled = false;
            Clean(kiln);
            Assert.Same(kiln, destroyed.Last().gameObject);
        }
    }
}
