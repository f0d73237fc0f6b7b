/*
 * End-to-end and reflection tests of a randomised run with the add-on. The first group starts a
 * server and example players, drives a run through console commands, and checks the room
 * properties, config values, overlay text and spawner listings that result. The later tests reach
 * into Plugin, TrTarget and TrCompatibility in this process to check payload building, forced
 * config values and launch holding. Room turns the props listing into a dictionary, Last and Winds
 * read single values, and Eventually polls for changes that arrive asynchronously. Each test
 * starts its own server and new game folders and disposes them with using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Configuration;
using Xunit;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Jobs 5 to 10 and 18: a randomised run with the add-on, as players start it in the example game.</summary>
    public class RunTests
    {
        private const string Rte = "com.rteauthor.randomterrainenhance";
        /// <summary>
        /// The trailing space lets a test append "true" or "false" to these config commands
        /// directly.
        /// </summary>
        private const string Isolation = "config " + Rte + " Fixes \"Per-Spawner RNG Isolation (ALL players must install this mod!)\" ";
        private const string ViewAlign = "config " + Rte + " Fixes \"ViewID Alignment Fix (Winterberry & Statue)\" ";
        private const string QuickToggle = "config " + Rte + " General \"Quick Toggle: Lightmap Baking (auto-synced)\" ";
        /// <summary>
        /// These prefixes have no trailing space: used alone they print the current value or
        /// values, and tests add " false" themselves.
        /// </summary>
        private const string TrBake = "config com.snosz.terrainrandomiser Generation EnableLightMapBaking";
        private const string Wind = "config com.an0n.fairStorms Storms";
        /// <summary>
        /// Log markers that are matched as substrings of the example's output.
        /// </summary>
        private const string Generated = "生成校验清单已采集";
        private const string BakeApplied = "已应用本局锁定的烘焙设置: True";

        /// <summary>The room's properties as the props command prints them.</summary>
        private static Dictionary<string, string> Room(Player p)
        {
            var room = new Dictionary<string, string>();
            // Only the lines before the first "player " line describe the room, and each room
            // property is indented two spaces.
            foreach (var line in p.Do("props").TakeWhile(l => !l.StartsWith("player ")).Where(l => l.StartsWith("  ")))
            {
                int i = line.IndexOf(" = ");
                // "  RTE_fix = True" becomes the key RTE_fix with the value True. If a key is
                // repeated, its later line wins.
                room[line.Substring(2, i - 2)] = line.Substring(i + 3);
            }
            return room;
        }

        /// <summary>
        /// For a config command, the last line is the "... = value" line that shows the current
        /// value.
        /// </summary>
        private static string Last(Player p, string command) => p.Do(command).Last();

        /// <summary>The wind mod's two options, e.g. "false,false".</summary>
        private static string Winds(Player p) => string.Join(",", p.Do(Wind).Select(l => l.Split(" = ")[1]));

        private static string Gui(Player p) => string.Join("\n", p.Do("gui"));

        /// <summary>
        /// Polls every 200 ms and fails the test once the time is up.
        /// </summary>
        private static void Eventually(Func<bool> done, string what, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) Assert.Fail("timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }


        [Fact]
        public void HostRunSharesSettingsAndBakeThenGivesBakeBack()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server);
            using var bob = new Player("Bob", server, "rte,tr,wind");
            alice.Do(Isolation + "true");
            alice.Do(ViewAlign + "true");
            // Bob turns his own bake off, so a true value later can only be the host's forced one.
            bob.Do(TrBake + " false");
            alice.Do("host R");
            bob.Do("join R");
            string seed = alice.Board(bob);
            Assert.Contains("Generated the island from seed " + seed + ":", bob.Output);

            var room = Room(bob);
            // The add-on's run property carries the same token as TR's active run.
            Assert.Equal(room["TR_activeRun"], room["RTE_run"]);
            Assert.Contains("\"seed\":" + seed, room["roomMapSettings"]);
            Assert.Equal(("True", "True", "True"), (room["RTE_bake"], room["RTE_fix"], room["RTE_vf"]));
            // The seed followed by three fields that are all on.
            Assert.Equal(seed + "|1|1|1", room["RTE_gen"]);
            // The client took the host's bake in the airport, before the island load.
            Assert.Contains(BakeApplied, bob.Output);
            // The bake was applied before boarding, as the comparison of positions in Bob's output
            // shows.
            Assert.True(bob.Output.IndexOf(BakeApplied) < bob.Output.IndexOf("Boarding for"));
            Assert.EndsWith("= true", Last(bob, TrBake));
            // In memory Bob's bake is true while his file still says false, so the forced value
            // was not saved.
            Assert.Contains("EnableLightMapBaking = false", bob.Config("com.snosz.terrainrandomiser.cfg"));
            Assert.Equal("false,false", Winds(bob));

            alice.Do("scene Airport");
            // Back in the airport, every run property leaves the room, and Bob's own bake and wind
            // options come back.
            Eventually(() => !Room(bob).Keys.Any(k => k.StartsWith("RTE") || k.StartsWith("TR_") || k == "roomMapSettings"), "the run's properties to go");
            Assert.EndsWith("= false", Last(bob, TrBake));
            Assert.Equal("true,true", Winds(bob));
        }

        [Fact]
        public void ClientWithoutThePlugInHoldsTheLaunchOnlyWhenAFixIsWanted()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server);
            using var carol = new Player("Carol", server, "tr");
            alice.Do("host R");
            carol.Do("join R");

            // No fix wanted: the offer goes out at once, nobody is waited for.
            alice.Do("random on");
            var clock = Stopwatch.StartNew();
            alice.Send("board");
            alice.WaitFor("Boarding for");
            // Without fixes, boarding follows within 1.5 s.
            Assert.True(clock.Elapsed.TotalSeconds < 1.5, "launch took " + clock.Elapsed);
            alice.WaitFor(Generated, 60);
            Assert.DoesNotContain("Awaiting confirmation", alice.Output);
            alice.Do("scene Airport");

            // Fixes wanted: the launch waits for Carol, then goes with both fixes off and names her.
            alice.Do(Isolation + "true");
            alice.Do(ViewAlign + "true");
            alice.Do("random on");
            clock.Restart();
            alice.Send("board");
            alice.WaitFor("Awaiting confirmation from Carol.");
            alice.WaitFor("Boarding for");
            // Carol runs only TR, so with both fixes wanted the host waits longer than 1.8 s for
            // her declaration and then publishes both fixes as False.
            Assert.True(clock.Elapsed.TotalSeconds > 1.8, "launch took " + clock.Elapsed);
            alice.WaitFor(Generated, 60);
            var room = Room(alice);
            Assert.Equal(("False", "False"), (room["RTE_fix"], room["RTE_vf"]));
            alice.Do("key F8");
            Assert.Contains("no confirmation from Carol", Gui(alice));
        }

        [Fact]
        public void IsolationKeepsAPhysicsMissInsideItsSpawner()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server);
            // A hole covering every spot of the first section's first spawner (it stands at -20,-15 with radius 4).
            using var bob = new Player("Bob", server, options: "--hole -20,-15,5.7");
            alice.Do(Isolation + "true");
            alice.Do("host R");
            bob.Do("join R");
            alice.Board(bob);
            var host = alice.Do("spawners");
            var client = bob.Do("spawners");
            // Both players list the same number of spawners, and only the first line differs. That
            // line is a Beach spawner, where Bob got count=0.
            Assert.Equal(host.Count, client.Count);
            var differ = host.Where((line, i) => line != client[i]).ToList();
            Assert.Equal(new[] { host[0] }, differ);
            Assert.StartsWith("Map/Beach/Content/", host[0]);
            Assert.Contains("count=0", client[0]);

            alice.Do("scene Airport");
            alice.Do(Isolation + "false");
            alice.Board(bob);
            host = alice.Do("spawners");
            client = bob.Do("spawners");
            differ = host.Where((line, i) => line != client[i]).ToList();
            Assert.Equal(host[0], differ[0]);
            // With isolation off, the first spawner still differs first, and more than half of the
            // lines outside Caldera differ, while no Caldera line differs.
            Assert.True(differ.Count > host.Count(l => !l.StartsWith("Map/Caldera/")) / 2, string.Join("\n", differ));
            Assert.DoesNotContain(differ, l => l.StartsWith("Map/Caldera/"));
        }

        [Fact]
        public void OfflineRunGeneratesFromTheRolledSeedAndSeedButtonLeavesRandomAlone()
        {
            using var dave = new Player("Dave");
            // The seed button's draw is undone, so a second press draws the same seed again.
            string first = Last(dave, "seed");
            // Two presses of the seed button print the same seed, and it is not "seed 1".
            Assert.NotEqual("seed 1", first);
            Assert.Equal(first, Last(dave, "seed"));

            dave.Do("offline");
            // With no clients given, Board waits only for Dave's own generation.
            string seed = dave.Board();
            var room = Room(dave);
            Assert.Contains("\"seed\":" + seed, room["roomMapSettings"]);
            Assert.StartsWith(seed + "|", room["RTE_gen"]);
            dave.Do("key F8");
            Assert.Contains("seed " + seed + " · TerrainRandomiser", Gui(dave));
        }

        [Fact]
        public void FinalAscentOrCustomMapStartsNoSession()
        {
            // Both players run offline without a server; Eve switches on Final Ascent and Frank
            // the custom map.
            using var eve = new Player("Eve", plugins: "rte,tr,tfa");
            using var frank = new Player("Frank", plugins: "rte,tr,tc");
            eve.Do("config com.tfaauthor.peak.truefinalascent General \"Final Ascent Run\" true");
            frank.Do("config com.tcauthor.terraincustomiser General \"Use Custom Map\" true");
            foreach (var p in new[] { eve, frank })
            {
                p.Do("offline");
                p.Do("random on");
                p.Do("board");
                p.Do("key F8");
            }
            Eventually(() => Last(eve, "scene") == "scene WilIsland", "Eve on the island");
            eve.Do("wait 4");
            // Eve reaches the island, but no generation runs and no RTE_gen is published; her
            // overlay names TFA as the terrain source.
            Assert.DoesNotContain("生成开始", eve.Output);
            Assert.DoesNotContain("Generated the island", eve.Output);
            Assert.DoesNotContain("RTE_gen", Room(eve).Keys);
            Assert.Contains("Terrain source | TFA", Gui(eve));

            // Frank stays in the airport, and no TR run is started.
            Assert.Equal("scene Airport", Last(frank, "scene"));
            Assert.Contains("this mod stands aside", Gui(frank));
            Assert.DoesNotContain("TR_activeRun", Room(frank).Keys);
        }

        [Fact]
        public void QuickToggleWritesTheAddOnsOwnFileAndMirrorsItOnStart()
        {
            string game;
            // The first process quits and is disposed before its folder is reused.
            using (var gina = new Player("Gina"))
            {
                game = gina.Game;
                Assert.EndsWith("= true", Last(gina, QuickToggle.TrimEnd()));
                gina.Do(QuickToggle + "false");
                // Switching the quick toggle off also writes false into TR's config file.
                Assert.Contains("EnableLightMapBaking = false", gina.Config("com.snosz.terrainrandomiser.cfg"));
                gina.Quit();
            }
            string tr = Path.Combine(game, "BepInEx", "config", "com.snosz.terrainrandomiser.cfg");
            // TR's file is edited while no process runs. The new process then shows the quick
            // toggle as true, read back from that file.
            File.WriteAllText(tr, File.ReadAllText(tr).Replace("EnableLightMapBaking = false", "EnableLightMapBaking = true"));
            using var again = new Player("Gina", game: game);
            Assert.EndsWith("= true", Last(again, QuickToggle.TrimEnd()));
        }

        /// <summary>ApplyHostBake: the master keeps its own bake but not its wind options; a client's own change on the
        /// island waits; a reload forces the run's value again; a quick toggle during the run and the players' own
        /// values outlast the run.</summary>
        [Fact]
        public void HostBakeIsForcedOnlyForTheLoadAndOwnChoicesComeBack()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server, "rte,tr,wind");
            using var bob = new Player("Bob", server);
            // Bob turns his own bake off before the run.
            bob.Do(QuickToggle + "false");
            alice.Do("host R");
            bob.Do("join R");
            alice.Board(bob);
            // The host's wind options are forced off and no bake is applied to it, while Bob's
            // bake is forced to true.
            Assert.Equal("false,false", Winds(alice));
            Assert.DoesNotContain(BakeApplied, alice.Output);
            Assert.EndsWith("= true", Last(bob, TrBake));

            bob.Do(TrBake + " false");
            alice.Do(QuickToggle + "false");
            bob.Do("wait 4");
            Assert.EndsWith("= false", Last(bob, TrBake));
            // Each player's change made on the island shows at once: Bob's direct one and Alice's
            // made through the quick toggle.
            Assert.EndsWith("= false", Last(alice, TrBake));

            // Each reloads the island within the run (a client does not follow the host's reload of the same scene),
            // which generates the same map again.
            var map = alice.Do("spawners");
            foreach (var p in new[] { alice, bob })
            {
                p.Do("scene WilIsland");
                p.WaitFor(BakeApplied, 60);
                p.WaitFor(Generated, 60);
            }
            Assert.Equal(map, alice.Do("spawners"));
            Assert.EndsWith("= true", Last(alice, TrBake));
            // After the reloads both bakes are forced to true again.
            Assert.EndsWith("= true", Last(bob, TrBake));
            bob.Do(QuickToggle + "true");

            alice.Do("scene Airport");
            Eventually(() => Last(bob, "scene") == "scene Airport", "Bob in the airport");
            // After the run, Alice's bake and file are back to false and her wind options to true.
            // Bob's quick toggle from during the run survives, both in memory and in his file.
            Assert.EndsWith("= false", Last(alice, TrBake));
            Assert.Equal("true,true", Winds(alice));
            Assert.Contains("EnableLightMapBaking = false", alice.Config("com.snosz.terrainrandomiser.cfg"));
            bob.Do("wait 4");
            Assert.EndsWith("= true", Last(bob, TrBake));
            Assert.Contains("EnableLightMapBaking = true", bob.Config("com.snosz.terrainrandomiser.cfg"));
        }

        [Fact]
        public void DeclarationCarriesTheRunTokenWhereReadinessReadsIt()
        {
            // The private field through which the test gives TR's target a bake entry.
            var bakeField = typeof(TrTarget).GetField("_bakeEntry", BindingFlags.NonPublic | BindingFlags.Instance);
            // A config file in a new temporary folder, used only to create entries to bind.
            var file = new ConfigFile(Path.Combine(Player.NewGame(), "d.cfg"), false);
            try
            {
                Plugin.EnableSceneGuard = file.Bind("Fixes", "Guard", true, "d");
                Plugin.BakeForced = true;
                var info = Plugin.ParseDeclaration(Negotiate.BuildPayload("tok"));
                Assert.True(info.HasPatch);
                // With the guard bound true and the bake forced, the payload has "?" for the bake,
                // "1" for the guard and Forced set.
                Assert.Equal(("tok", "?", "1", "1.0.21", true), (info.RunToken, info.Bake, info.SceneGuard, info.RteVer, info.Forced));

                Plugin.EnableSceneGuard = null;
                Plugin.BakeForced = false;
                bakeField.SetValue(Targets.TR, file.Bind("Generation", "Bake", false, "d"));
                info = Plugin.ParseDeclaration(Negotiate.BuildPayload("next"));
                // With no guard entry and TR's bake entry false, both fields are "0" and the
                // payload is not forced.
                Assert.Equal(("next", "0", "0", false), (info.RunToken, info.Bake, info.SceneGuard, info.Forced));
            }
            finally
            {
                // Resets the statics so later tests in this process see them unset.
                Plugin.EnableSceneGuard = null;
                Plugin.BakeForced = false;
                bakeField.SetValue(Targets.TR, null);
            }
        }

        [Fact]
        public void ForcedValuesAreNotSavedAndEndSessionRestoresThePlayersOwn()
        {
            string path = Path.Combine(Player.NewGame(), "mod.cfg");
            var file = new ConfigFile(path, false);
            var bake = file.Bind("G", "Bake", false, "d");
            var wind = file.Bind("G", "Wind", true, "d");
            // The file on disk starts with Bake = false and Wind = true.
            file.Save();
            // The private static method that gives an entry a forced value.
            var force = typeof(Plugin).GetMethod("SetRuntimeOverride", BindingFlags.NonPublic | BindingFlags.Static);
            void Force(ConfigEntry<bool> entry, bool value) => force.Invoke(null, new object[] { entry, value });

            Force(bake, true);
            Assert.True(bake.Value);
            // Forcing changes the value in memory but not the saved file.
            Assert.Contains("Bake = false", File.ReadAllText(path));
            Force(bake, false);   // forced again: the player's own value stays the first one
            Force(wind, false);
            Force(wind, true);
            wind.Value = false;   // the player's own change during the run, saved
            Force(wind, true);    // forced again: the newer own value is what comes back
            Assert.Contains("Wind = false", File.ReadAllText(path));

            // Creates a Plugin without running its constructor and sets only _sessionToken, so
            // EndSession runs on an otherwise bare instance.
            var plugin = (Plugin)RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            typeof(Plugin).GetField("_sessionToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, "tok");
            Plugin.BakeForced = Plugin.BakePending = true;
            plugin.EndSession();
            // EndSession puts back each player's own value: the first one for bake and the newer
            // saved one for wind. It clears both flags and leaves the file at Bake = false.
            Assert.Equal((false, false), (bake.Value, wind.Value));
            Assert.False(Plugin.BakeForced || Plugin.BakePending);
            Assert.Contains("Bake = false", File.ReadAllText(path));
        }

        [Fact]
        public void NativeLaunchIsHeldWhileARoundIsPending()
        {
            var type = typeof(TrCompatibility);
            var pending = type.GetField("_pending", BindingFlags.NonPublic | BindingFlags.Static);
            var allow = type.GetMethod("AllowNativeLaunch", BindingFlags.NonPublic | BindingFlags.Static);
            // Creates the private nested Round with the arguments ("tok", null, null).
            var round = Activator.CreateInstance(type.GetNestedType("Round", BindingFlags.NonPublic),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "tok", null, null }, null);
            // With no pending round, the native launch goes ahead; setting _pending then holds it.
            Assert.True((bool)allow.Invoke(null, null));
            pending.SetValue(null, round);
            try
            {
                Assert.False((bool)allow.Invoke(null, null));
            }
            finally
            {
                // Clearing _pending stops later tests from being held.
                pending.SetValue(null, null);
            }
        }
    }
}
