// Stand-in for the game's network service: rooms of players on loopback, their properties, and events and RPCs relayed between them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PhotonWire;

namespace PhotonServer
{
    internal sealed class Peer
    {
        public TextWriter Writer;
        public Room Room;
        public int Actor;
        public string Nick;
        /// <summary>Encoded key -> [key, value] pair as it came over the wire.</summary>
        public readonly Dictionary<string, JToken> Props = new Dictionary<string, JToken>();
    }

    internal sealed class Room
    {
        public string Name;
        public int NextActor = 1;
        public int Master;
        /// <summary>In join order, so the first one is the next master.</summary>
        public readonly List<Peer> Players = new List<Peer>();
        public readonly Dictionary<string, JToken> Props = new Dictionary<string, JToken>();
    }

    internal static class Program
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

        private static int Main(string[] args)
        {
            string host = "127.0.0.1";
            int port = 5055;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--host" && i + 1 < args.Length) host = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: PhotonServer [--host ADDRESS] [--port N]");
                    return 2;
                }
            }
            var address = IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host)[0];
            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine($"PhotonServer listening on {address}:{port}");
            while (true)
            {
                var tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Each connection gets its own thread and exchanges line-delimited JSON over TCP, where a
        /// Photon server uses its binary protocol; there is no name-server or master-server step,
        /// so clients reach rooms directly.
        /// </summary>
        private static void Serve(TcpClient tcp)
        {
            var stream = tcp.GetStream();
            var utf8 = new UTF8Encoding(false);
            var reader = new StreamReader(stream, utf8);
            var peer = new Peer { Writer = new StreamWriter(stream, utf8) };
            try
            {
                for (JObject message; (message = Wire.Read(reader)) != null;)
                    lock (Gate) Handle(peer, message);
            }
            catch (Exception e) when (!(e is IOException))
            {
                Console.WriteLine("Dropping a client after a bad message: " + e.Message);
            }
            catch (IOException) { }
            finally
            {
                lock (Gate) Leave(peer);
                tcp.Close();
            }
        }

        private static void Handle(Peer peer, JObject m)
        {
            switch ((string)m["t"])
            {
                case "join": Join(peer, m); break;
                case "leave":
                    Leave(peer);
                    Send(peer, new JObject { ["t"] = "leftRoom" });
                    break;
                case "setProps": SetProps(peer, m); break;
                // Unlike Photon, events here are never cached for players who join later, and they
                // cannot be sent to an explicit list of actors or to an interest group.
                case "event":
                    Relay(peer, m["to"], new JObject { ["t"] = "event", ["code"] = m["code"], ["data"] = m["data"], ["sender"] = peer.Actor });
                    break;
                // PUN sends RPCs as ordinary events, and its buffered targets keep them in the
                // room cache for later joiners; here they are a separate message relayed only to
                // the players present, and nothing is kept.
                case "rpc":
                    Relay(peer, m["to"], new JObject { ["t"] = "rpc", ["view"] = m["view"], ["method"] = m["method"], ["args"] = m["args"], ["sender"] = peer.Actor });
                    break;
                case "destroy":
                    Relay(peer, "others", new JObject { ["t"] = "destroy", ["view"] = m["view"], ["sender"] = peer.Actor });
                    break;
                default: throw new InvalidDataException("unknown message " + m["t"]);
            }
        }

        private static void Join(Peer peer, JObject m)
        {
            string name = (string)m["room"], mode = (string)m["mode"];
            Rooms.TryGetValue(name, out var room);
            // Only a name clash on create and a missing room on join are refused, with Photon's
            // own codes for those cases; unlike Photon, no player limit, closed room or
            // expected-user list can make a join fail.
            var (code, error) = peer.Room != null ? (-1, "Already in room " + peer.Room.Name)
                : mode == "create" && room != null ? (32766, "A room named " + name + " already exists")
                : mode == "join" && room == null ? (32758, "No room named " + name)
                : (0, null);
            if (error != null)
            {
                Send(peer, new JObject { ["t"] = "joinFailed", ["mode"] = mode, ["code"] = code, ["msg"] = error });
                return;
            }
            bool created = room == null;
            if (created)
            {
                room = new Room { Name = name };
                Rooms[name] = room;
                Apply(room.Props, m["roomProps"]);
            }
            peer.Room = room;
            peer.Actor = room.NextActor++;
            peer.Nick = (string)m["nick"];
            peer.Props.Clear();
            Apply(peer.Props, m["props"]);
            if (room.Players.Count == 0) room.Master = peer.Actor;
            foreach (var other in room.Players) Send(other, Describe(peer, "enter"));
            room.Players.Add(peer);
            Send(peer, new JObject
            {
                ["t"] = "joined", ["room"] = name, ["actor"] = peer.Actor, ["master"] = room.Master, ["created"] = created,
                ["roomProps"] = Table(room.Props),
                ["players"] = new JArray(room.Players.Select(p => Describe(p, null))),
            });
            Console.WriteLine($"{peer.Nick} joined room {name} as actor {peer.Actor}{(created ? " (created it)" : "")}");
        }

        private static void Leave(Peer peer)
        {
            var room = peer.Room;
            if (room == null) return;
            room.Players.Remove(peer);
            peer.Room = null;
            Console.WriteLine($"{peer.Nick} (actor {peer.Actor}) left room {room.Name}");
            // An empty room is removed at once, as Photon does when EmptyRoomTtl is zero; no room
            // or player time-to-live is honoured here.
            if (room.Players.Count == 0)
            {
                Rooms.Remove(room.Name);
                return;
            }
            Broadcast(room, new JObject { ["t"] = "left", ["actor"] = peer.Actor });
            if (room.Master != peer.Actor) return;
            room.Master = room.Players[0].Actor;
            Broadcast(room, new JObject { ["t"] = "master", ["actor"] = room.Master });
        }

        /// <summary>
        /// Applies the change only while every expected value still holds (an expected null means the key is
        /// absent); the sender alone hears of a refusal, everyone (the sender too) hears of an applied change.
        /// </summary>
        private static void SetProps(Peer peer, JObject m)
        {
            var room = peer.Room;
            if (room == null) return;
            int actor = (int)m["actor"];
            var target = actor == 0 ? room.Props : room.Players.FirstOrDefault(p => p.Actor == actor)?.Props;
            bool holds = target != null && Wire.Pairs(m["expected"]).All(e =>
                target.TryGetValue(Wire.Key(e[0]), out var current) ? JToken.DeepEquals(current[1], e[1]) : e[1].Type == JTokenType.Null);
            if (!holds)
            {
                Send(peer, new JObject { ["t"] = "rejected", ["actor"] = actor });
                return;
            }
            Apply(target, m["props"]);
            Broadcast(room, new JObject { ["t"] = "props", ["actor"] = actor, ["props"] = m["props"] });
        }

        /// <summary>A null value removes the key.</summary>
        private static void Apply(Dictionary<string, JToken> props, JToken table)
        {
            foreach (var pair in Wire.Pairs(table))
            {
                if (pair[1].Type == JTokenType.Null) props.Remove(Wire.Key(pair[0]));
                else props[Wire.Key(pair[0])] = pair;
            }
        }

        private static JObject Table(Dictionary<string, JToken> props) => Wire.Table(new JArray(props.Values.Select(p => p.DeepClone())));

        private static JObject Describe(Peer p, string type)
        {
            var o = new JObject { ["actor"] = p.Actor, ["nick"] = p.Nick, ["props"] = Table(p.Props) };
            if (type != null) o.AddFirst(new JProperty("t", type));
            return o;
        }

        /// <summary>Receivers: "all", "others" or "master".</summary>
        private static void Relay(Peer peer, JToken to, JObject message)
        {
            var room = peer.Room;
            if (room == null) return;
            IEnumerable<Peer> receivers = (string)to == "all" ? room.Players
                : (string)to == "master" ? room.Players.Where(p => p.Actor == room.Master)
                : room.Players.Where(p => p != peer);
            foreach (var p in receivers) Send(p, message);
        }

        private static void Broadcast(Room room, JObject message)
        {
            foreach (var p in room.Players) Send(p, message);
        }

        private static void Send(Peer peer, JObject message)
        {
            try { Wire.Send(peer.Writer, message); }
            catch (IOException) { } // the reader thread of that peer notices the closed connection
            catch (ObjectDisposedException) { }
        }
    }
}
