// Stand-in for the network client's PhotonNetwork facade: connection to the loopback server, rooms, properties, events, RPCs, view IDs and synced scene loads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using Photon.Realtime;
using PhotonWire;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    /// <summary>
    /// Messages from the server are read on a background thread and handled in the frame loop
    /// (Engine.BeforeUpdate). Properties change locally only when the server confirms them. In OfflineMode
    /// the client is alone in a local room: properties apply at once, callbacks and events to itself follow
    /// in the next frame.
    /// </summary>
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        private const string CurrentSceneProperty = "curScn";

        private static TextWriter _writer;
        private static readonly ConcurrentQueue<JObject> _incoming = new ConcurrentQueue<JObject>();
        private static readonly Queue<Action> _deferred = new Queue<Action>();
        private static readonly List<object> _targets = new List<object>();
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> _lastViewId = new Dictionary<int, int>();
        private static bool _joining, _leaving, _offline;

        /// <summary>The running synced scene load, null when none runs.</summary>
        internal static AsyncOperation _AsyncLevelLoadingOperation;

        static PhotonNetwork()
        {
            Engine.BeforeUpdate += DispatchIncoming;
        }

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; } = new Player(-1, "");
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        /// <summary>Sorted by actor number; empty outside a room.</summary>
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? new Player[0];
        public static bool AutomaticallySyncScene { get; set; }

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        /// <summary>Setting it puts the client alone in a local room (actor 1, master); clearing it leaves that room.</summary>
        public static bool OfflineMode
        {
            get => _offline;
            set
            {
                if (value == _offline) return;
                // PUN refuses to turn offline mode on whenever the client is connected at all, in
                // a room or not, and logs an error; this stub refuses only while the client is in
                // or joining an online room, so a client that is connected but outside a room can
                // still switch.
                if (value && (CurrentRoom != null || _joining))
                {
                    Debug.LogError("[Photon] OfflineMode can't be turned on while in or joining an online room");
                    return;
                }
                if (value)
                {
                    _offline = true;
                    // Turning offline mode on in PUN enters no room: it only reports a connection
                    // to the master server, and a room exists once CreateRoom or JoinRoom is
                    // called. This stub puts the client in the local room at once.
                    EnterLocalRoom("offline room", null);
                }
                else LeaveRoom();
            }
        }

        /// <summary>Stand-in only: connects to the loopback server (the example's address option).</summary>
        public static bool Connect(string host, int port)
        {
            if (_writer != null) return true;
            try
            {
                var tcp = new TcpClient();
                tcp.Connect(host, port);
                var utf8 = new UTF8Encoding(false);
                _writer = new StreamWriter(tcp.GetStream(), utf8);
                var reader = new StreamReader(tcp.GetStream(), utf8);
                new Thread(() => Receive(reader)) { IsBackground = true, Name = "Photon receive" }.Start();
                Debug.Log($"[Photon] Connected to {host}:{port}");
                return true;
            }
            catch (SocketException e)
            {
                Debug.LogError($"[Photon] Can't connect to {host}:{port}: {e.Message}");
                return false;
            }
        }

        private static void Receive(TextReader reader)
        {
            try
            {
                for (JObject message; (message = Wire.Read(reader)) != null;) _incoming.Enqueue(message);
            }
            catch (IOException) { }
            _incoming.Enqueue(new JObject { ["t"] = "disconnected" });
        }

        private static bool Send(JObject message)
        {
            if (_writer == null) return false;
            try
            {
                Wire.Send(_writer, message);
                return true;
            }
            catch (IOException) { return false; }
        }

        public static void AddCallbackTarget(object target)
        {
            if (!_targets.Contains(target)) _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => _targets.Remove(target);

        private static void Call<T>(Action<T> callback)
        {
            foreach (var target in _targets.ToArray())
            {
                if (!(target is T t)) continue;
                try { callback(t); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---------- rooms ----------

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) => Join(roomName, "create", roomOptions);
        public static bool JoinRoom(string roomName) => Join(roomName, "join", null);

        private static bool Join(string roomName, string mode, RoomOptions options)
        {
            // In offline mode PUN logs an error and returns false from CreateRoom or JoinRoom
            // while a room is already entered. This stub replaces the local room instead and
            // returns true.
            if (_offline)
            {
                // The local room is made again with these options.
                EnterLocalRoom(roomName, options);
                return true;
            }
            if (CurrentRoom != null || _joining || _writer == null)
            {
                Debug.LogError("[Photon] Can't " + mode + " room '" + roomName + "': " + (_writer == null ? "not connected" : "already in or joining a room"));
                return false;
            }
            _joining = Send(new JObject
            {
                ["t"] = "join", ["room"] = roomName, ["mode"] = mode, ["nick"] = LocalPlayer.NickName,
                ["props"] = Wire.Encode(LocalPlayer.CustomProperties),
                ["roomProps"] = Wire.Encode(options?.CustomRoomProperties),
            });
            return _joining;
        }

        public static bool LeaveRoom()
        {
            var room = CurrentRoom;
            if (room == null) return false;
            CurrentRoom = null;
            LocalPlayer.RoomReference = null;
            if (_offline)
            {
                _offline = false;
                Defer(() => Call<IMatchmakingCallbacks>(c => c.OnLeftRoom()));
                return true;
            }
            // Messages of the old room are dropped until the server confirms the leave.
            _leaving = Send(new JObject { ["t"] = "leave" });
            if (!_leaving) Call<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }

        private static void EnterLocalRoom(string roomName, RoomOptions options)
        {
            var room = new Room(roomName) { MasterClientId = 1 };
            Merge(room.CustomProperties, options?.CustomRoomProperties);
            AddPlayer(room, LocalPlayer, 1);
            CurrentRoom = room;
            Defer(() =>
            {
                Call<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
                Call<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            });
        }

        private static void AddPlayer(Room room, Player player, int actorNumber)
        {
            player.ActorNumber = actorNumber;
            player.RoomReference = room;
            room.Players[actorNumber] = player;
        }

        /// <summary>Sets null-valued keys as removals.</summary>
        private static void Merge(Hashtable target, Hashtable changes)
        {
            if (changes == null) return;
            foreach (System.Collections.DictionaryEntry pair in changes)
            {
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
            }
        }

        /// <summary>actor 0 means the room's properties. False when nothing was sent.</summary>
        internal static bool SetProperties(Room room, int actor, Hashtable props, Hashtable expected)
        {
            if (room == null || room != CurrentRoom || props == null || props.Count == 0) return false;
            if (!_offline)
                return Send(new JObject
                {
                    ["t"] = "setProps", ["actor"] = actor, ["props"] = Wire.Encode(props), ["expected"] = Wire.Encode(expected),
                });
            var target = actor == 0 ? room.CustomProperties : room.GetPlayer(actor)?.CustomProperties;
            if (target == null) return false;
            if (expected != null && expected.Keys.Any(k => !Equals(target[k], expected[k])))
            {
                Debug.Log("[Photon] Property change refused: the expected values no longer hold");
                return true;
            }
            var changes = new Hashtable();
            foreach (var key in props.Keys) changes[key] = props[key];
            Merge(target, changes);
            Defer(() => PropertiesChanged(room, actor, changes));
            return true;
        }

        private static void PropertiesChanged(Room room, int actor, Hashtable changes)
        {
            if (room != CurrentRoom) return;
            if (actor == 0)
            {
                Call<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changes));
                LoadLevelIfSynced();
                return;
            }
            var player = room.GetPlayer(actor);
            if (player != null) Call<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(player, changes));
        }

        // ---------- events and RPCs ----------

        /// <summary>False when nothing was sent (not in a room).</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            if (_offline)
            {
                bool toSelf = options.Receivers != ReceiverGroup.Others;
                if (toSelf) Defer(() => NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = 1 }));
                return true;
            }
            string to = options.Receivers == ReceiverGroup.All ? "all" : options.Receivers == ReceiverGroup.MasterClient ? "master" : "others";
            return Send(new JObject { ["t"] = "event", ["code"] = eventCode, ["data"] = Wire.Encode(eventContent), ["to"] = to });
        }

        /// <summary>Runs here at once and is relayed to the others.</summary>
        internal static void Rpc(PhotonView view, string methodName, object[] parameters)
        {
            if (CurrentRoom != null && !_offline)
                Send(new JObject
                {
                    ["t"] = "rpc", ["view"] = view.ViewID, ["method"] = methodName, ["args"] = Wire.Encode(parameters),
                    ["to"] = "others",
                });
            view.Execute(methodName, parameters);
        }

        // ---------- view IDs ----------

        internal static void RegisterView(PhotonView view, int oldId, int newId)
        {
            if (oldId != 0 && _views.TryGetValue(oldId, out var current) && ReferenceEquals(current, view)) _views.Remove(oldId);
            if (newId != 0) _views[newId] = view;
        }

        public static PhotonView GetPhotonView(int viewID) => _views.TryGetValue(viewID, out var view) && view ? view : null;

        /// <summary>A free view ID: a room object's (1..999) or one owned by the local player (actor * 1000 + n).</summary>
        public static int AllocateViewID(bool roomObject)
        {
            int owner = roomObject || LocalPlayer.ActorNumber < 1 ? 0 : LocalPlayer.ActorNumber;
            _lastViewId.TryGetValue(owner, out int last);
            for (int step = 1; step < MAX_VIEW_IDS; step++)
            {
                int n = (last + step) % MAX_VIEW_IDS, id = owner * MAX_VIEW_IDS + n;
                if (n == 0 || GetPhotonView(id) != null) continue;
                _lastViewId[owner] = n;
                return id;
            }
            throw new InvalidOperationException("No free view ID left for owner " + owner);
        }

        /// <summary>Destroys the view's object here; the owner (the master for room objects) also tells the others.</summary>
        public static void Destroy(PhotonView targetView)
        {
            if (!targetView) return;
            // PUN logs an error and destroys nothing when the client does not own the view (IsMine
            // false). This stub destroys the object locally anyway and only skips telling the
            // others.
            if (targetView.ViewID != 0 && targetView.IsMine && CurrentRoom != null && !_offline)
                Send(new JObject { ["t"] = "destroy", ["view"] = targetView.ViewID });
            UnityEngine.Object.Destroy(targetView.gameObject);
        }

        // ---------- scenes ----------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string levelName) => StartLoad(levelName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(int levelNumber) => StartLoad(SceneManager.BuildScenes[levelNumber]);

        /// <summary>The master's load names the scene in the room's curScn, which the other players follow.</summary>
        private static void StartLoad(string sceneName)
        {
            if (AutomaticallySyncScene && IsMasterClient)
                CurrentRoom.SetCustomProperties(new Hashtable { { CurrentSceneProperty, sceneName } });
            // PUN also pauses its message queue (IsMessageQueueRunning set to false) while the
            // level loads. This stub keeps dispatching incoming messages, deferred callbacks and
            // RPCs in every frame during the load.
            _AsyncLevelLoadingOperation = SceneManager.LoadSceneAsync(sceneName);
        }

        /// <summary>A non-master loads the room's curScn when it differs from its active scene (after every room property update).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadLevelIfSynced()
        {
            if (!AutomaticallySyncScene || IsMasterClient || CurrentRoom == null) return;
            if (CurrentRoom.CustomProperties[CurrentSceneProperty] is string scene && scene != SceneManager.GetActiveScene().name)
            {
                Debug.Log("[Photon] Following the room's scene to " + scene);
                LoadLevel(scene);
            }
        }

        // ---------- dispatch in the frame loop ----------

        private static void Defer(Action action) => _deferred.Enqueue(action);

        private static void DispatchIncoming()
        {
            if (_AsyncLevelLoadingOperation != null && _AsyncLevelLoadingOperation.isDone) _AsyncLevelLoadingOperation = null;
            for (int n = _deferred.Count; n > 0; n--)
            {
                try { _deferred.Dequeue()(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            while (_incoming.TryDequeue(out var message))
            {
                try { Handle(message); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static object Decode(JToken token) => Wire.Decode<Hashtable>(token);

        private static void Handle(JObject m)
        {
            string type = (string)m["t"];
            if (type == "disconnected")
            {
                Debug.LogWarning("[Photon] Disconnected from the server");
                _writer = null;
                _joining = false;
                bool wasIn = _leaving || (CurrentRoom != null && !_offline);
                _leaving = false;
                if (_offline || !wasIn) return;
                CurrentRoom = null;
                LocalPlayer.RoomReference = null;
                Call<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                return;
            }
            if (_leaving)
            {
                if (type != "leftRoom") return;
                _leaving = false;
                Call<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                return;
            }
            if (type == "joined")
            {
                Joined(m);
                return;
            }
            if (type == "joinFailed")
            {
                _joining = false;
                short code = (short)(int)m["code"];
                string reason = (string)m["msg"];
                Debug.LogWarning("[Photon] " + reason);
                if ((string)m["mode"] == "create") Call<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(code, reason));
                else Call<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, reason));
                return;
            }
            var room = CurrentRoom;
            if (room == null || _offline) return;
            int actor = (int?)m["actor"] ?? 0;
            switch (type)
            {
                case "enter":
                    var entered = new Player(0, (string)m["nick"]);
                    Merge(entered.CustomProperties, (Hashtable)Decode(m["props"]));
                    AddPlayer(room, entered, actor);
                    Call<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(entered));
                    break;
                case "left":
                    var gone = room.GetPlayer(actor);
                    room.Players.Remove(actor);
                    if (gone != null) Call<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(gone));
                    break;
                case "master":
                    room.MasterClientId = actor;
                    Call<IInRoomCallbacks>(c => c.OnMasterClientSwitched(room.GetPlayer(actor)));
                    break;
                case "props":
                    var changes = (Hashtable)Decode(m["props"]);
                    Merge(actor == 0 ? room.CustomProperties : room.GetPlayer(actor)?.CustomProperties ?? new Hashtable(), changes);
                    PropertiesChanged(room, actor, changes);
                    break;
                case "rejected":
                    Debug.Log("[Photon] Property change refused: the expected values no longer hold");
                    break;
                case "event":
                    NetworkingClient.Deliver(new EventData { Code = (byte)(int)m["code"], CustomData = Decode(m["data"]), Sender = (int)m["sender"] });
                    break;
                case "rpc":
                    var view = GetPhotonView((int)m["view"]);
                    if (view) view.Execute((string)m["method"], (object[])Decode(m["args"]));
                    else Debug.LogWarning($"[Photon] RPC {m["method"]} for unknown view {m["view"]} ignored");
                    break;
                case "destroy":
                    var doomed = GetPhotonView((int)m["view"]);
                    if (doomed) UnityEngine.Object.Destroy(doomed.gameObject);
                    break;
            }
        }

        private static void Joined(JObject m)
        {
            _joining = false;
            int me = (int)m["actor"];
            var room = new Room((string)m["room"]) { MasterClientId = (int)m["master"] };
            Merge(room.CustomProperties, (Hashtable)Decode(m["roomProps"]));
            foreach (var d in m["players"])
            {
                int actor = (int)d["actor"];
                var player = actor == me ? LocalPlayer : new Player(actor, (string)d["nick"]);
                player.CustomProperties.Clear();
                Merge(player.CustomProperties, (Hashtable)Decode(d["props"]));
                AddPlayer(room, player, actor);
            }
            CurrentRoom = room;
            Debug.Log($"[Photon] Joined room '{room.Name}' as actor {me}" + (IsMasterClient ? " (master)" : ""));
            // The creator names its scene at once, so players who join later follow it.
            if ((bool)m["created"] && AutomaticallySyncScene)
                room.SetCustomProperties(new Hashtable { { CurrentSceneProperty, SceneManager.GetActiveScene().name } });
            if ((bool)m["created"]) Call<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Call<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            LoadLevelIfSynced();
        }
    }
}
