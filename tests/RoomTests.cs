using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Players in one room across example processes: the overlay's rows, Negotiate's rules and RoomWatch's refreshes.</summary>
    public class RoomTests
    {
        private const string Cfg = "com.rteauthor.randomterrainenhance";
        private const string Generated = "地形随机器生成开始";

        /// <summary>
        /// A raw room member in this process, through the network stand-in only (no plug-in loaded): it writes room
        /// and player properties that no example command can, and reads the room's.
        /// </summary>
        private sealed class Dave : IDisposable
        {
            private readonly bool _sync = PhotonNetwork.AutomaticallySyncScene;

            public Dave(Server server, string room)
            {
                // A disconnect from an earlier test's server is handled before connecting again.
                for (int i = 0; i < 10; i++) Pump();
                PhotonNetwork.AutomaticallySyncScene = false;
                PhotonNetwork.NickName = "Dave";
                Assert.True(PhotonNetwork.Connect("localhost", server.Port));
                Assert.True(PhotonNetwork.JoinRoom(room));
                Until(() => PhotonNetwork.InRoom);
            }

            public Hashtable Room => PhotonNetwork.CurrentRoom.CustomProperties;

            private static void Pump()
            {
                Engine.Step(0f);
                Thread.Sleep(20);
            }

            public void Until(Func<bool> done)
            {
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!done())
                {
                    if (DateTime.UtcNow > until) throw new TimeoutException("Dave waited in vain");
                    Pump();
                }
            }

            /// <summary>Sets room properties (null removes) and waits until the server confirms them.</summary>
            public void SetRoom(Hashtable props)
            {
                Assert.True(PhotonNetwork.CurrentRoom.SetCustomProperties(props));
                Until(() => props.Keys.All(k => Equals(Room[k], props[k])));
            }

            public void Declare(string token)
            {
                string payload = "1.2.0|-|1|1.0.21|0|-|-|-|-|1|" + token;
                Assert.True(PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "RTE", payload } }));
                Until(() => Equals(PhotonNetwork.LocalPlayer.CustomProperties["RTE"], payload));
            }

            public void Dispose()
            {
                PhotonNetwork.LeaveRoom();
                for (int i = 0; i < 10; i++) Pump();
                PhotonNetwork.LocalPlayer.CustomProperties.Clear();
                PhotonNetwork.AutomaticallySyncScene = _sync;
            }
        }

        /// <summary>The overlay's player rows, asked again until there are as many as expected.</summary>
        private static List<string> Rows(Player p, int count)
        {
            List<string> rows = null;
            for (int i = 0; i < 40 && rows?.Count != count; i++)
                rows = p.Do("gui").SkipWhile(l => !l.StartsWith("[gray]Player")).Skip(1).TakeWhile(l => !l.Contains("Multiplayer sync settings")).ToList();
            Assert.Equal(count, rows.Count);
            return rows;
        }

        private static Player Host(Server server, string room)
        {
            var alice = new Player("Alice", server);
            alice.Do($"config {Cfg} Fixes \"Per-Spawner RNG Isolation (ALL players must install this mod!)\" true");
            alice.Do($"config {Cfg} Fixes \"ViewID Alignment Fix (Winterberry & Statue)\" true");
            Assert.Contains("in room " + room + " as #1 (host)", alice.Do("host " + room));
            return alice;
        }

        private static Player Join(Server server, string name, string room, string plugins = "rte,tr")
        {
            var player = new Player(name, server, plugins);
            Assert.Contains(player.Do("join " + room), l => l.StartsWith("in room " + room));
            return player;
        }

        /// <summary>Whether the example's props listing shows these room values (null: the key is absent).</summary>
        private static bool Shows(List<string> props, Hashtable change) => change.Keys.Cast<string>().All(k => change[k] == null
            ? !props.Any(l => l.StartsWith("  " + k + " = "))
            : props.Contains("  " + k + " = " + (change[k] is bool b ? (b ? "True" : "False") : change[k])));

        [Fact]
        public void PlayersMeetInOneRoomAndTheNextPlayerTakesOverAsHost()
        {
            using var server = Server.Start();
            using var alice = new Player("Alice", server);
            alice.Do("host R");
            using var bob = Join(server, "Bob", "R");
            using var carol = Join(server, "Carol", "R", "tr");
            alice.Do("key F8");
            bob.Do("key F8");

            var seen = Rows(alice, 3);
            Assert.StartsWith("Alice (Host) ·RTE1.0.21 | [green]TR_1.2.0", seen[0]);
            // Outside a run nobody's declaration counts, whether the player has the plug-in or not.
            Assert.Equal("[gray]Bob | [gray]Unknown | [gray]Unknown | [gray]Unknown", seen[1]);
            Assert.Equal("[gray]Carol | [gray]Unknown | [gray]Unknown | [gray]Unknown", seen[2]);
            seen = Rows(bob, 3);
            Assert.StartsWith("[gray]Alice (Host) | [gray]Unknown", seen[0]);
            Assert.StartsWith("Bob ·RTE1.0.21", seen[1]);
            Assert.StartsWith("[gray]Carol |", seen[2]);

            Assert.Contains("left the room", carol.Do("leave"));
            Assert.DoesNotContain(Rows(alice, 2), r => r.Contains("Carol"));
            Assert.DoesNotContain(Rows(bob, 2), r => r.Contains("Carol"));

            alice.Do("leave");
            Assert.StartsWith("Bob (Host) ·RTE1.0.21 | [green]TR_1.2.0", Rows(bob, 1)[0]);
            Assert.Contains("player #2 Bob (host) (me)", bob.Do("props"));
        }

        [Fact]
        public void HostWaitsForEveryPlayersDeclarationOfThisRun()
        {
            using var server = Server.Start();
            using var alice = Host(server, "R");
            using var bob = Join(server, "Bob", "R");
            using var dave = new Dave(server, "R");

            // Dave declares for another run: only he is named, and the run goes ahead with both fixes off.
            dave.Declare("an-earlier-run");
            alice.Do("random on");
            alice.Send("board");
            Assert.Contains("随机流隔离=关闭 ViewID对齐=关闭", bob.WaitFor(Generated));
            alice.WaitFor("Awaiting confirmation from Dave.");
            dave.Until(() => Equals(dave.Room["RTE_fix"], false) && Equals(dave.Room["RTE_vf"], false));
            alice.Do("key F8");
            var notes = string.Join("\n", alice.Do("gui"));
            Assert.Contains("Unconfirmed this run: Dave\n", notes);
            Assert.Contains("no confirmation from Dave", notes);
            Assert.Contains("\nBob ·RTE1.0.21", notes);

            // Back at the airport the round is retired; the next one gets Dave's declaration with its token in time.
            alice.Do("scene Airport");
            dave.Until(() => dave.Room["TR_activeRun"] == null);
            alice.Do("random on");
            alice.Send("board");
            dave.Until(() => dave.Room["TR_activeRun"] is string);
            dave.Declare((string)dave.Room["TR_activeRun"]);
            Assert.Contains("随机流隔离=启用 ViewID对齐=启用", bob.WaitFor(Generated));
            dave.Until(() => Equals(dave.Room["RTE_fix"], true) && Equals(dave.Room["RTE_vf"], true));
            Assert.Single(alice.Output.Split('\n'), l => l.StartsWith("[Warning") && l.Contains("Awaiting confirmation"));
        }

        [Fact]
        public void ClientDecidesFromTheLockForItsSeedThenFromTheRoomFlags()
        {
            using var server = Server.Start();
            using var alice = Host(server, "R");
            using var bob = Join(server, "Bob", "R");
            alice.Do("random on");
            alice.Send("board");
            string first = bob.WaitFor(Generated);
            Assert.Contains("随机流隔离=启用 ViewID对齐=启用", first);
            int seed = int.Parse(Regex.Match(first, @"seed=(-?\d+)").Groups[1].Value);
            using var dave = new Dave(server, "R");
            dave.Until(() => dave.Room["RTE_gen"] is string);
            bob.Do("key F8");

            // Each case: what Dave writes into the room, then what Bob's reload of the island decides.
            void Reload(string gen, object fix, object vf, string decided, string bake = null)
            {
                var change = new Hashtable { { "RTE_gen", gen }, { "RTE_fix", fix }, { "RTE_vf", vf } };
                dave.SetRoom(change);
                Assert.True(Enumerable.Range(0, 20).Any(_ => Shows(bob.Do("props"), change)));
                bob.Do("scene WilIsland");
                var before = bob.LinesUntil(Generated);
                Assert.Contains(decided, bob.Output.Split('\n').Last(l => l.Contains(Generated)));
                if (bake != null) Assert.Contains(before, l => l.Contains("已应用本局锁定的烘焙设置: " + bake));
                else Assert.DoesNotContain(before, l => l.Contains("已应用本局锁定的烘焙设置"));
            }

            // The lock for this seed wins over the flags, field by field, and its bake is forced on the client.
            Reload($"{seed}|0|0|1", true, false, "随机流隔离=关闭 ViewID对齐=启用", "False");
            // An unknown bake in the lock leaves the room's bake (on).
            Reload($"{seed}|?|1|0", false, true, "随机流隔离=启用 ViewID对齐=关闭", "True");
            // A lock for another seed, with three fields or with a non-integer seed is no lock: the flags decide.
            Reload($"{seed ^ 1}|0|1|0", false, true, "随机流隔离=关闭 ViewID对齐=启用");
            Reload($"{seed}|1|1", false, true, "随机流隔离=关闭 ViewID对齐=启用");
            Reload($"s{seed}|1|1|0", false, true, "随机流隔离=关闭 ViewID对齐=启用");
            // A flag that is not a bool, or missing, counts as off; the overlay's host column shows it as unknown.
            Reload(null, "1", null, "随机流隔离=关闭 ViewID对齐=关闭");
            var gui = bob.Do("gui");
            Assert.Contains(gui, l => l.StartsWith("RNG isolation | [gray]? |"));
            Assert.Contains(gui, l => l.StartsWith("ViewID alignment | [gray]? |"));
            // Flags and lock of another run's offer count for nothing.
            dave.SetRoom(new Hashtable { { "RTE_run", "another-run" } });
            Reload($"{seed}|1|1|1", true, true, "随机流隔离=关闭 ViewID对齐=关闭");
        }
    }
}
