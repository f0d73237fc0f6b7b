// The example game: plays the host's part for the plug-ins (game folder, loader, frame loop) and takes a player's commands.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Example
{
    public static class Program
    {
        /// <summary>Short names of the plug-ins the example can install, and their DLLs.</summary>
        private static readonly Dictionary<string, string> PluginDlls = new Dictionary<string, string>
        {
            { "rte", "RandomTerrainEnhance.dll" }, { "tr", "TerrainRandomiser.dll" }, { "tfa", "TrueFinalAscent.dll" },
            { "wind", "FairStorms.dll" }, { "tc", "TerrainCustomiser.dll" }, { "trzh", "TerrainRandomiser_ZH.dll" }
        };
        private const string TrGuid = "com.snosz.terrainrandomiser";

        /// <summary>
        /// Filled by the reader thread and, for --continue, by Main before that thread starts; only
        /// the frame loop on the main thread takes lines out, which is why it is a concurrent
        /// queue.
        /// </summary>
        private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        /// <summary>
        /// Volatile so the main thread sees the reader thread's end-of-input; once this is set and
        /// the queue is empty, the frame loop stops.
        /// </summary>
        private static volatile bool _inputDone;
        /// <summary>
        /// Set by the quit command or at end of input, and checked by both the outer frame loop and
        /// the inner command loop.
        /// </summary>
        private static bool _quit;
        private static string _name;

        public static int Main(string[] args)
        {
            // A UTF8Encoding built with false writes no byte-order mark, so the first output line
            // starts with its own text.
            Console.OutputEncoding = new UTF8Encoding(false);
            // Defaults that a later "--option value" pair overwrites; options not listed here,
            // such as --game, --hole, --slow-load and --script, are simply stored and read by
            // TryGetValue further down.
            var opt = new Dictionary<string, string> { ["--name"] = "Player", ["--plugins"] = "rte,tr", ["--lang"] = "English", ["--speed"] = "1", ["--server"] = "localhost:5055" };
            // Every option except --continue takes the following argument as its value, so an
            // option left last with no value, or a bare word, ends the program with exit code 2.
            for (int i = 0; i < args.Length; i++)
            {
                // Queued before the reader thread starts, so a continue command runs ahead of any
                // script or console line.
                if (args[i] == "--continue") Lines.Enqueue("continue");
                else if (args[i].StartsWith("--") && i + 1 < args.Length) opt[args[i]] = args[++i];
                else { Console.Error.WriteLine("Unknown option " + args[i]); return 2; }
            }
            _name = opt["--name"];
            // Without --game each player name gets its own folder, for example --name Bob gives
            // game-Bob under the current directory.
            string game = Path.GetFullPath(opt.GetValueOrDefault("--game") ?? "game-" + _name);
            // Invariant-culture parsing means "1.5" is read as one and a half whatever the
            // machine's locale.
            float speed = F(opt["--speed"]);

            // The game folder as the game and BepInEx lay it out; a new start begins a new log.
            Paths.SetGameRoot(game);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            // File.Delete does nothing when the log does not exist, so a first start needs no
            // check.
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            // CreateDirectory returns the folder's DirectoryInfo, so one call both creates it and
            // gives the full path.
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(game, "PersistentData")).FullName;
            Application.dataPath = game;
            // Parsed ignoring case, so "english" works; an unknown language throws here and ends
            // the program before any frame runs.
            Application.systemLanguage = Enum.Parse<SystemLanguage>(opt["--lang"], true);
            if (opt.TryGetValue("--hole", out var hole))
            {
                // --hole takes three comma-separated numbers; "10,20,5" adds the point (10, 0, 20)
                // paired with 5.
                var h = hole.Split(',').Select(F).ToArray();
                Physics.Holes.Add((new Vector3(h[0], 0f, h[1]), h[2]));
            }
            // One value sets both the loading-screen time and the scene load time.
            if (opt.TryGetValue("--slow-load", out var slow)) LoadingScreenHandler.ScreenSeconds = SceneManager.LoadSeconds = F(slow);
            // Runs before Chainloader.LoadPlugins, so the loader sees exactly the DLLs chosen for
            // this start.
            InstallPlugins(opt["--plugins"]);

            // The address is "host:port"; the default "localhost:5055" gives the host localhost
            // and port 5055.
            var server = opt["--server"].Split(':');
            PhotonNetwork.NickName = _name;
            PhotonNetwork.Connect(server[0], int.Parse(server[1]));
            GameStandIn.Boot();
            Chainloader.LoadPlugins();
            SceneManager.LoadScene("Airport");

            // A --script file replaces the console, and its end of file ends the program once its
            // commands have run.
            var reader = opt.TryGetValue("--script", out var script) ? new StreamReader(script) : Console.In;
            // A background thread keeps a blocking ReadLine from holding up frames, and it does
            // not keep the process alive after the loop ends.
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null) Lines.Enqueue(line);
                _inputDone = true;
            }) { IsBackground = true }.Start();

            // Frame time is measured in real seconds and then multiplied by the speed option.
            var clock = Stopwatch.StartNew();
            double last = 0;
            // Holds the running command at the bottom and, above it, any nested enumerators it
            // yielded, such as a Wait.
            var running = new Stack<IEnumerator>();
            while (!_quit)
            {
                double now = clock.Elapsed.TotalSeconds;
                // At speed 2 a 33 ms real frame advances the game by 66 ms.
                Engine.Step((float)(now - last) * speed);
                last = now;
                // Commands run one at a time between frames; one that yields null goes on after the next frame.
                while (!_quit)
                {
                    // A new line is taken only when no command is running; with the queue empty
                    // the frame ends, and the program quits only if input has also ended.
                    if (running.Count == 0)
                    {
                        if (Lines.TryDequeue(out var line)) running.Push(Run(line));
                        else { _quit = _inputDone; break; }
                    }
                    var top = running.Peek();
                    try
                    {
                        // A finished enumerator is popped and its parent resumes in the same
                        // frame.
                        if (!top.MoveNext()) { running.Pop(); continue; }
                    }
                    catch (Exception e)
                    {
                        // The inner exception is shown when there is one, since calls through
                        // dynamic or reflection can wrap the real error.
                        Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                        // An error abandons the whole command, parents included, and the loop goes
                        // on with the next line.
                        running.Clear();
                        continue;
                    }
                    // A yielded enumerator starts in this same frame; null or any other value ends
                    // the frame for this command.
                    if (top.Current is IEnumerator nested) running.Push(nested);
                    else break;
                }
                // Sleeps out the rest of a 1/30-second frame; if stepping took 10 ms, about 23 ms
                // remain, and Math.Max gives 0 when the frame overran.
                Thread.Sleep(Math.Max(0, (int)((last + 1.0 / 30 - clock.Elapsed.TotalSeconds) * 1000)));
            }
            Engine.Quit();
            return 0;
        }

        /// <summary>Copies the chosen plug-in DLLs into BepInEx/plugins and removes the ones not chosen.</summary>
        private static void InstallPlugins(string list)
        {
            // Empty entries and spaces are dropped, so " rte, tr ," gives rte and tr.
            var chosen = list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var bad = chosen.FirstOrDefault(c => !PluginDlls.ContainsKey(c));
            // Every name is checked before any file is touched, so one unknown name leaves the
            // plug-in folder unchanged.
            if (bad != null) throw new ArgumentException("Unknown plug-in " + bad + "; known: " + string.Join(",", PluginDlls.Keys));
            foreach (var (key, dll) in PluginDlls)
            {
                string target = Path.Combine(Paths.PluginPath, dll);
                // Copies with overwrite; plug-ins not chosen are deleted, so a choice from an
                // earlier start does not linger.
                if (chosen.Contains(key)) File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", dll), target, true);
                else File.Delete(target);
            }
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Splits a command line on spaces; double quotes group words with spaces.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            // any records that a word has started, so a pair of quotes with nothing between them
            // still yields an empty word.
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            // Adds the last word, since no space follows it; for example click "Start game" gives
            // click and Start game, and runs of spaces add no empty words.
            if (any) words.Add(word.ToString());
            return words;
        }

        /// <summary>Lets game time pass (Time.unscaledTime advances with the speed option).</summary>
        private static IEnumerator Wait(float seconds)
        {
            // Measured in unscaledTime, which the speed option scales, so wait 2 at speed 2 takes
            // about one real second.
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until) yield return null;
        }

        /// <summary>Lets frames pass until the condition holds, at most about five wall seconds.</summary>
        private static IEnumerator Until(Func<bool> done)
        {
            // 150 frames at 30 per second is about five seconds; after that the caller continues
            // whether or not the condition held.
            for (int i = 0; i < 150 && !done(); i++) yield return null;
        }

        private static void Print(IEnumerable<string> lines)
        {
            foreach (var line in lines) Console.WriteLine(line);
        }

        /// <summary>Runs one command; it yields while frames must pass.</summary>
        private static IEnumerator Run(string line)
        {
            var a = Split(line);
            // Blank lines and lines starting with # are skipped without being echoed.
            if (a.Count == 0 || a[0].StartsWith("#")) yield break;
            Console.WriteLine("> " + line.Trim());
            // Null when the command has no argument; commands that need one then fail in parsing,
            // and the frame loop prints the error.
            string arg = a.Count > 1 ? a[1] : null;
            switch (a[0])
            {
                case "echo":
                    Console.WriteLine(string.Join(" ", a.Skip(1)));
                    break;
                case "wait":
                    // The nested enumerator is pushed by the frame loop and runs until the time
                    // has passed.
                    yield return Wait(F(arg));
                    break;
                case "key":
                case "hold":
                    var key = Enum.Parse<KeyCode>(arg, true);
                    // The key stays down for at least one frame so the game sees the press; hold
                    // then keeps it down for the seconds in the third word.
                    Input.Press(key);
                    yield return null;
                    if (a[0] == "hold") yield return Wait(F(a[2]));
                    Input.Release(key);
                    yield return null;
                    break;
                case "gui":
                    // One frame passes first, so LastFrame holds a GUI pass drawn after earlier
                    // commands.
                    yield return null;
                    Console.Write(GuiRecorder.LastFrame);
                    break;
                case "click":
                    // The button label is every word after click joined by spaces, so it may
                    // contain spaces without quotes.
                    if (!GuiRecorder.Click(string.Join(" ", a.Skip(1)))) { Console.WriteLine("no such button"); break; }
                    yield return null;
                    yield return null;
                    Console.WriteLine("clicked");
                    break;
                case "pause":
                    // Any argument other than on, including none, turns the pause menu off.
                    GUIManager.InPauseMenu = arg == "on";
                    break;
                case "language":
                    LocalizedText.SetLanguage(Enum.Parse<LocalizedText.Language>(arg, true));
                    break;
                case "config":
                    Config(a);
                    break;
                case "host":
                    PhotonNetwork.CreateRoom(arg, Peak.Network.NetworkingUtilities.HostRoomOptions());
                    yield return Joined();
                    break;
                case "join":
                    PhotonNetwork.JoinRoom(arg);
                    yield return Joined();
                    break;
                case "offline":
                    PhotonNetwork.OfflineMode = true;
                    yield return Joined();
                    break;
                case "leave":
                    PhotonNetwork.LeaveRoom();
                    // Until can time out, and the scene change below happens either way.
                    yield return Until(() => !PhotonNetwork.InRoom);
                    if (SceneManager.GetActiveScene().name != "Airport") SceneManager.LoadScene("Airport");
                    Console.WriteLine("left the room");
                    break;
                case "props":
                    Props();
                    break;
                case "scene":
                    if (arg != null)
                    {
                        // Inside a room the master client changes the scene through
                        // PhotonNetwork.LoadLevel; otherwise it loads only locally.
                        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.LoadLevel(arg);
                        else SceneManager.LoadScene(arg);
                        yield return Until(() => SceneManager.GetActiveScene().name == arg);
                    }
                    // Prints the scene actually active, which shows whether the load finished
                    // before Until gave up.
                    Console.WriteLine("scene " + SceneManager.GetActiveScene().name);
                    break;
                case "board":
                    Console.WriteLine(GameStandIn.Board(arg == null ? 0 : int.Parse(arg)));
                    break;
                case "random":
                    // Sets the UI toggle and then reads the randomiser's setting back, showing
                    // whether the toggle reached it.
                    TrUi().enableRandomiserToggle.value = arg == "on";
                    Console.WriteLine("randomiser " + (Tr().mapSettings.enableRandomiser ? "on" : "off") + ", seed " + Tr().mapSettings.seed);
                    break;
                case "seed":
                    TrUi().OnRandomSeedPressed();
                    Console.WriteLine("seed " + Tr().mapSettings.seed);
                    break;
                case "trui":
                    // For "trui biome N value", tabs are counted in tree order starting at 1, and
                    // the first dropdown inside tab N gets the value.
                    VisualElement root = TrUi().uiDocument.rootVisualElement;
                    if (arg == "biome")
                    {
                        var tabs = new List<Tab>();
                        Walk(root, 0, (e, _) => { if (e is Tab t) tabs.Add(t); });
                        tabs[int.Parse(a[2]) - 1].Q<DropdownField>().value = a[3];
                    }
                    // Elements with no displayed text print nothing, but their children are still
                    // walked, each level indented two more spaces.
                    Walk(root, 0, (e, depth) => { if (Shown(e) is string s) Console.WriteLine(new string(' ', 2 * depth) + s); });
                    break;
                case "spawners":
                    Print(GameStandIn.Spawners());
                    break;
                case "views":
                    Print(GameStandIn.Views());
                    break;
                case "fakeitems":
                    Print(GameStandIn.FakeItems());
                    break;
                case "segment":
                    Console.WriteLine(GameStandIn.NextSegment());
                    yield return Wait(1f);
                    break;
                case "storm":
                    Console.WriteLine(GameStandIn.StandInStorm(arg, F(a[2])));
                    break;
                case "save":
                    Console.WriteLine(GameStandIn.Save());
                    break;
                case "continue":
                    Console.WriteLine(GameStandIn.Continue());
                    // After restoring, continue hosts a room named by its argument or, without
                    // one, by the player's name.
                    PhotonNetwork.CreateRoom(arg ?? _name, Peak.Network.NetworkingUtilities.HostRoomOptions());
                    yield return Joined();
                    break;
                case "quit":
                    _quit = true;
                    break;
                default:
                    Console.WriteLine("unknown command: " + a[0]);
                    break;
            }
        }

        /// <summary>
        /// One frame passes first so the create or join request can be processed before InRoom is
        /// polled.
        /// </summary>
        private static IEnumerator Joined()
        {
            yield return null;
            yield return Until(() => PhotonNetwork.InRoom);
            var room = PhotonNetwork.CurrentRoom;
            // Until can time out, so CurrentRoom may still be null and is reported as not in a
            // room.
            Console.WriteLine(room == null ? "not in a room"
                : "in room " + room.Name + " as #" + PhotonNetwork.LocalPlayer.ActorNumber + (PhotonNetwork.IsMasterClient ? " (host)" : ""));
        }

        /// <summary>Prints or changes a plug-in's setting through its entry, as a configuration manager does.</summary>
        private static void Config(List<string> a)
        {
            // a[1] is a plug-in GUID; an unknown one throws, and the frame loop prints the error.
            var file = Chainloader.PluginInfos[a[1]].Instance.Config;
            int shown = 0;
            // Works on a copy of the entries, so values can be set while going through them.
            foreach (var (def, entry) in file.ToList())
            {
                // With only a GUID every setting prints; a section word narrows it to that
                // section, a key word to one setting, and a fifth word sets that setting's value.
                if (a.Count > 2 && (def.Section != a[2] || a.Count > 3 && def.Key != a[3])) continue;
                if (a.Count > 4) entry.SetSerializedValue(a[4]);
                Console.WriteLine("[" + def.Section + "] " + def.Key + " = " + entry.GetSerializedValue());
                shown++;
            }
            if (shown == 0) Console.WriteLine("no such setting");
        }

        private static void Props()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) { Console.WriteLine("not in a room"); return; }
            Console.WriteLine("room " + room.Name);
            PrintTable(room.CustomProperties);
            foreach (var p in PhotonNetwork.PlayerList)
            {
                Console.WriteLine("player #" + p.ActorNumber + " " + p.NickName + (p.IsMasterClient ? " (host)" : "") + (p.IsLocal ? " (me)" : ""));
                PrintTable(p.CustomProperties);
            }
        }

        private static void PrintTable(Hashtable table)
        {
            // Keys are sorted ordinally, so output order is the same on every machine.
            foreach (var key in table.Keys.Select(k => k.ToString()).OrderBy(k => k, StringComparer.Ordinal))
                Console.WriteLine("  " + key + " = " + Show(table[key]));
        }

        /// <summary>
        /// Strings are matched before IEnumerable because a string is itself enumerable; an int
        /// array {1, 2} prints as [1, 2], and nested collections recurse.
        /// </summary>
        private static string Show(object value) => value switch
        {
            null => "null",
            string s => s,
            bool b => b ? "True" : "False",
            IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        // The randomised-terrain add-on is not referenced at build time; its members are reached at run time.
        private static dynamic Tr() => Chainloader.PluginInfos.TryGetValue(TrGuid, out var info) ? info.Instance
            : throw new InvalidOperationException("the randomised-terrain add-on is not installed");
        /// <summary>
        /// dynamic binds the randomiser's members at run time, so a missing member fails only the
        /// command that uses it.
        /// </summary>
        private static dynamic TrUi() => Tr().uiManager;

        private static void Walk(VisualElement e, int depth, Action<VisualElement, int> visit)
        {
            // Visits each element before its children, depth-first, with the root at depth 0.
            visit(e, depth);
            foreach (var child in e.Children()) Walk(child, depth + 1, visit);
        }

        /// <summary>An element's displayed text: labels, buttons, toggles, tabs, and dropdowns through their format callbacks.</summary>
        private static string Shown(VisualElement e) => e switch
        {
            Button b => "<" + b.text + ">",
            TextElement t => t.text,
            Toggle t => (t.value ? "[x] " : "[ ] ") + t.label,
            Tab t => "tab " + t.label,
            DropdownField d => d.label + ": " + d.text + "  (" + string.Join(", ", d.choices.Select(c => d.formatListItemCallback?.Invoke(c) ?? c)) + ")",
            _ => null,
        };
    }
}
