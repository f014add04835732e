// Stand-in for Photon Realtime's room, players and events and for the ExitGames table types, written from the plugin's calls.
using System;
using DictionaryEntry = System.Collections.DictionaryEntry;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        public int MasterClientId;
        public readonly Hashtable CustomProperties = new();
        public readonly Dictionary<int, Player> Players = new();
        public int PlayerCount => Players.Count;

        public Room(RoomOptions options)
        {
            if (options?.CustomRoomProperties != null) foreach (DictionaryEntry e in options.CustomRoomProperties) CustomProperties[e.Key] = e.Value;
        }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        /// <summary>
        /// Unlike Photon, which sends the change to the server and raises OnRoomPropertiesUpdate
        /// when the server reports it back, this stub stores it at once and calls the callbacks
        /// during the call; expected values are compared locally here.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (!Player.Store(CustomProperties, propertiesToSet, expectedProperties)) return false;
            if (this == PhotonNetwork.CurrentRoom) PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }

        // Stand-in hook: a remote player joins.
        public void AddPlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            if (this == PhotonNetwork.CurrentRoom) PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
        }
    }

    public class Player
    {
        public readonly int ActorNumber;
        public string NickName;
        public bool IsInactive;
        public readonly Hashtable CustomProperties = new();

        public Player(int actorNumber, string nickName = null) { ActorNumber = actorNumber; NickName = nickName; }

        public bool IsLocal => this == PhotonNetwork.LocalPlayer;

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (!Store(CustomProperties, propertiesToSet, expectedProperties)) return false;
            // As with the room, the change is applied and reported during the call here, not when
            // the server echoes it as in Photon.
            if (PhotonNetwork.CurrentRoom?.GetPlayer(ActorNumber) == this) PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        // Compare-and-set: every expected value must match (a missing key reads null); a null value removes its key.
        internal static bool Store(Hashtable have, Hashtable set, Hashtable expected)
        {
            if (set == null || set.Count == 0) return false;
            if (expected != null) foreach (DictionaryEntry e in expected) if (!Equals(have[e.Key], e.Value)) return false;
            foreach (DictionaryEntry e in set) if (e.Value == null) have.Remove(e.Key); else have[e.Key] = e.Value;
            return true;
        }

        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    public class RoomOptions
    {
        public Hashtable CustomRoomProperties;
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        // An event reaching this client; a test may hand in one from a remote sender.
        public virtual void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    // Enumerates as DictionaryEntry; a missing key reads null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }

        public new IEnumerator<DictionaryEntry> GetEnumerator()
        {
            foreach (var kv in (Dictionary<object, object>)this) yield return new DictionaryEntry(kv.Key, kv.Value);
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        /// <summary>
        /// An empty struct in this stub, while Photon's SendOptions carries delivery settings such
        /// as reliability.
        /// </summary>
        public static readonly SendOptions SendReliable = new();
    }
}
