/*
 * Starts the example game and the network server as child dotnet processes and lets tests drive
 * them one console line at a time. Proc gathers every stdout and stderr line into one shared list
 * from the asynchronous read callbacks. WaitFor scans that list from a cursor, so each match uses
 * up the lines before it; LinesUntil and Player.Do build on the cursor to cut out the output of a
 * single command. Server picks a free loopback port and returns only once the server prints
 * "listening". Player passes that port, waits for an echo round trip before it is used, and adds
 * boarding, quitting and config-file reading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RandomTerrainEnhance.Tests
{
    /// <summary>Starts the example game and the network server as the README does, and reads what they print.</summary>
    internal class Proc : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Holds the lines of both streams in arrival order, with stderr lines prefixed. The reader
        /// threads write to it, so every access locks the list itself.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index just after the line WaitFor last matched. Later searches start here, so a line
        /// that was already matched is never returned again.
        /// </summary>
        private int _cursor;

        protected Proc(string dll, string args)
        {
            // The dll path is quoted so a path with spaces stays one argument. Standard input is
            // redirected so that Send can type commands.
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, UseShellExecute = false
            };
            _process = Process.Start(start);
            // The callbacks get null Data when a stream closes, so only real lines are stored.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
            // Reading starts only after both handlers are attached, so no early line misses the
            // list.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Finds the test assembly's AssemblyMetadataAttribute with this key ("Server" or
        /// "Example") and returns its value, which is passed on as the dll path. First throws if
        /// the key is absent.
        /// </summary>
        protected static string Built(string name) => typeof(Proc).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;

        /// <summary>
        /// A snapshot of everything printed so far, joined with "\n"; the timeout messages include
        /// it.
        /// </summary>
        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        /// <summary>Waits for a line after the last one found that contains the text, and returns it.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            // Polls every 50 ms until the wall-clock deadline.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (_lines)
                {
                    for (int i = _cursor; i < _lines.Count; i++)
                        if (_lines[i].Contains(text)) { _cursor = i + 1; return _lines[i]; }
                }
                // An exited process prints nothing new, so the wait stops early and the
                // TimeoutException below carries the full output.
                if (_process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException("'" + text + "' not seen in:\n" + Output);
        }

        /// <summary>The lines printed after the last found one up to the next line that contains the text.</summary>
        public List<string> LinesUntil(string text, int seconds = 30)
        {
            int from;
            // Remembers the cursor from before the wait, which marks where the returned slice
            // begins.
            lock (_lines) from = _cursor;
            WaitFor(text, seconds);
            lock (_lines) return _lines.Skip(from).Take(_cursor - 1 - from).ToList();
        }

        /// <summary>
        /// WaitForExit takes milliseconds; the result is true if the process ended within the time.
        /// </summary>
        public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushing pushes the line to the process at once instead of leaving it in the
            // writer's buffer.
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes. The exception is ignored because the process
            // can exit between the HasExited check and Kill.
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    internal sealed class Server : Proc
    {
        public readonly int Port;
        private Server(int port) : base(Built("Server"), "--port " + port) { Port = port; }

        public static Server Start()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped straight away so the
            // server can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new Server(port);
            // Start returns only after the server reports that it is listening.
            server.WaitFor("listening");
            return server;
        }
    }

    /// <summary>One example game process; its game folder is new unless one is given.</summary>
    internal sealed class Player : Proc
    {
        /// <summary>
        /// Full path of this player's game folder; Config reads files under it.
        /// </summary>
        public readonly string Game;

        /// <summary>
        /// Each player gets a new temporary folder unless a game is given, which lets a restarted
        /// player reuse the files of the previous process.
        /// </summary>
        public Player(string name, Server server = null, string plugins = "rte,tr", string options = "", string game = null)
            : this(name, game ?? NewGame(), server, plugins, options) { }

        /// <summary>
        /// Without a server the player is pointed at localhost:1.
        /// </summary>
        private Player(string name, string game, Server server, string plugins, string options)
            : base(Built("Example"), $"--name {name} --game \"{game}\" --plugins {plugins} --speed 4 --server localhost:{server?.Port ?? 1} {options}")
        {
            Game = game;
            // Any further command is sent only after the example has echoed this one, which waits
            // up to 60 s for its start-up.
            Send("echo ready");
            WaitFor("> echo ready", 60);
        }

        /// <summary>This host selects the randomiser and boards; returns the run's seed once it and every given player
        /// have generated the island.</summary>
        public string Board(params Player[] clients)
        {
            Do("random on");
            Send("board");
            // The seed is the text between "seed " and the next ':'; for "...from seed 123: ..."
            // that gives "123".
            string seed = WaitFor("Generated the island from seed ").Split("seed ")[1].Split(':')[0];
            // The host waits first and then each client, up to 60 s each, for the line that marks
            // a finished generation.
            foreach (var p in clients.Prepend(this)) p.WaitFor("生成校验清单已采集", 60);
            return seed;
        }

        public void Quit()
        {
            Send("quit");
            if (!Exited(30)) throw new TimeoutException("the example did not quit:\n" + Output);
        }

        /// <summary>
        /// Creates a folder named "rte-" plus 32 hex digits of a new GUID under the temp path and
        /// returns its full path.
        /// </summary>
        public static string NewGame() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rte-" + Guid.NewGuid().ToString("N"))).FullName;

        public string Config(string file = "com.rteauthor.randomterrainenhance.cfg") => File.ReadAllText(Path.Combine(Game, "BepInEx", "config", file));

        /// <summary>Runs a command and returns what it printed.</summary>
        public List<string> Do(string command)
        {
            // A unique marker whose echo marks where this command's output ends.
            string mark = "#" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Send(command);
            Send("echo " + mark);
            // Waiting for the command's own "> " line first moves the cursor past it, so
            // LinesUntil returns only what the command printed before the marker echo.
            WaitFor("> " + command);
            return LinesUntil("> echo " + mark);
        }
    }
}
