// Stand-in for the network client's data types the plug-in and the game call: Hashtable, EventData, SendOptions, Room, Player, RoomOptions, RaiseEventOptions and the callback interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    /// <summary>A dictionary whose indexer gives null for a missing key; foreach yields DictionaryEntry.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        public new IDictionaryEnumerator GetEnumerator() => ((IDictionary)this).GetEnumerator();
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        /// <summary>Actor number of the player that raised the event.</summary>
        public int Sender;
    }

    /// <summary>Delivery is always reliable and in order here (one TCP stream).</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class RoomOptions
    {
        /// <summary>The new room's first properties.</summary>
        public Hashtable CustomRoomProperties;
    }

    /// <summary>Only named by the matchmaking callback; there are no friend lists here.</summary>
    public class FriendInfo { }

    public class Player
    {
        internal Room RoomReference;

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => RoomReference != null && RoomReference == PhotonNetwork.CurrentRoom && RoomReference.MasterClientId == ActorNumber;

        /// <summary>False when nothing was sent (not in a room); the local copy changes when the server confirms.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetProperties(RoomReference, ActorNumber, propertiesToSet, null);
    }

    public class Room
    {
        internal Room(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;

        /// <summary>
        /// False when nothing was sent (not the current room). The change applies on the server only while the
        /// expected values still hold (a null value removes the key); the local copy changes when the server confirms.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
            => PhotonNetwork.SetProperties(this, 0, propertiesToSet, expectedProperties);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Deliver(EventData data)
        {
            foreach (Action<EventData> handler in EventReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { handler(data); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }
}
