// Stand-in for Photon PUN's client side, written from the plugin's calls: an offline room and a local loopback, no server.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player; // the game's global Player would win otherwise

    /// <summary>
    /// Simulates one room, local only, with the local player (actor 1) always joined as master.
    /// Entering or leaving a room runs callbacks on the registered targets, and
    /// MonoBehaviourPunCallbacks register themselves while enabled. RaiseEvent records every event
    /// and passes local deliveries to NetworkingClient.OnEvent, holding them while the message
    /// queue is paused and flushing them when it resumes. Spawning copies a pool prefab, sets owner
    /// and data, gives each view a fresh id from the shared views table, then activates the copy.
    /// RPCs call matching [PunRPC] methods locally, and only when the local client is among the
    /// receivers.
    /// </summary>
    public static class PhotonNetwork
    {
        static bool offline, queueRunning = true;
        static readonly List<object> targets = new();
        static readonly Queue<EventData> held = new();
        internal static readonly Dictionary<int, PhotonView> views = new();
        static int lastViewId;

        public static readonly LoadBalancingClient NetworkingClient = new();
        public static Player LocalPlayer { get; } = new(1, "Local");
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => Sorted();
        /// <summary>
        /// Taken from local Unity time in this stub, unlike PUN, which derives it from the server's
        /// clock.
        /// </summary>
        public static int ServerTimestamp => unchecked((int)(long)(Time.timeAsDouble * 1000));
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        public static IEnumerable<PhotonView> PhotonViewCollection => views.Values;

        public static bool OfflineMode
        {
            get => offline;
            // Turning offline mode on here enters a room at once and fires OnCreatedRoom and
            // OnJoinedRoom, unlike PUN, which only simulates reaching the master server and still
            // needs a room to be created.
            set { if (value == offline) return; LeaveRoom(); offline = value; if (value) Enter(new Room(null)); }
        }

        public static bool IsMessageQueueRunning
        {
            get => queueRunning;
            set { queueRunning = value; while (queueRunning && held.Count > 0) NetworkingClient.OnEvent(held.Dequeue()); }
        }

        static Player[] Sorted()
        {
            var list = new List<Player>();
            if (CurrentRoom != null) list.AddRange(CurrentRoom.Players.Values);
            list.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            return list.ToArray();
        }

        // Creates an online room with the local player as its master.
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null)
        {
            // Succeeds at once with no connection, and fires its callbacks before returning,
            // unlike PUN, which needs a server connection and reports the room on later callbacks.
            LeaveRoom();
            Enter(new Room(roomOptions));
            return true;
        }

        static void Enter(Room room)
        {
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            room.MasterClientId = LocalPlayer.ActorNumber;
            CurrentRoom = room;
            Each<MonoBehaviourPunCallbacks>(t => t.OnCreatedRoom());
            Each<MonoBehaviourPunCallbacks>(t => t.OnJoinedRoom());
        }

        public static bool LeaveRoom()
        {
            if (CurrentRoom == null) return false;
            CurrentRoom = null;
            held.Clear(); Raised.Clear();
            Each<MonoBehaviourPunCallbacks>(t => t.OnLeftRoom());
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            // Any client may switch the master here, and the switch takes effect at once, unlike
            // PUN, where only the current master may request it and the change arrives later from
            // the server.
            if (CurrentRoom?.GetPlayer(masterClientPlayer?.ActorNumber ?? 0) == null) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Each<IInRoomCallbacks>(t => t.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal static void Each<T>(Action<T> call)
        {
            foreach (var t in targets.ToArray()) if (t is T x && targets.Contains(t)) call(x);
        }

        // Every event raised in the room (cleared on leaving), so a test can read what went to remote players.
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Raised = new();
        // Delivers to the local client when it is among the receivers; remote receivers get nothing here.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var o = raiseEventOptions ?? new RaiseEventOptions();
            Raised.Add((eventCode, eventContent, o));
            int me = LocalPlayer.ActorNumber;
            if (o.TargetActors != null ? Array.IndexOf(o.TargetActors, me) >= 0
                : o.Receivers == ReceiverGroup.All || o.Receivers == ReceiverGroup.MasterClient && IsMasterClient)
            {
                var e = new EventData { Code = eventCode, CustomData = eventContent, Sender = me };
                if (queueRunning) NetworkingClient.OnEvent(e); else held.Enqueue(e);
            }
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => InRoom ? Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber, data) : null;

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => IsMasterClient ? Spawn(prefabName, position, rotation, 0, data) : null;

        // The pool hands back an inactive copy; its views get fresh ids before it wakes.
        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner, object[] data)
        {
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (!go) return null;
            var found = go.GetComponentsInChildren<PhotonView>(true);
            if (found.Length == 0) found = new[] { go.AddComponent<PhotonView>() };
            foreach (var v in found) { v.OwnerActorNr = owner; v.InstantiationData = data; v.ViewID = AllocateViewID(); }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (!targetGo) return;
            var v = targetGo.GetComponent<PhotonView>();
            if (v && !v.IsMine && !IsMasterClient) return;
            PrefabPool.Destroy(targetGo);
        }

        public static int AllocateViewID()
        {
            // Ids simply count up from the last one handed out and skip any id already in use,
            // unlike PUN, which gives each actor its own block of view ids.
            do lastViewId++; while (views.ContainsKey(lastViewId));
            return lastViewId;
        }

        public static PhotonView GetPhotonView(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;
    }

    public class PhotonView : MonoBehaviour
    {
        int viewId;
        public int OwnerActorNr;
        public object[] InstantiationData;

        public int ViewID
        {
            get => viewId;
            set
            {
                if (PhotonNetwork.views.TryGetValue(viewId, out var old) && old == this) PhotonNetwork.views.Remove(viewId);
                viewId = value;
                if (value != 0) PhotonNetwork.views[value] = this;
            }
        }

        // Scene views get their id on waking (a copy of a live view gets its own).
        void Awake()
        {
            if (viewId == 0 || PhotonNetwork.views.TryGetValue(viewId, out var other) && other != this && other) ViewID = PhotonNetwork.AllocateViewID();
            else PhotonNetwork.views[viewId] = this;
        }

        void OnDestroy()
        {
            if (PhotonNetwork.views.TryGetValue(viewId, out var v) && ReferenceEquals(v, this)) PhotonNetwork.views.Remove(viewId);
        }

        public bool IsRoomView => OwnerActorNr == 0;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public int ControllerActorNr
        {
            get
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room == null) return PhotonNetwork.LocalPlayer.ActorNumber;
                var owner = room.GetPlayer(OwnerActorNr);
                return owner != null && !owner.IsInactive ? OwnerActorNr : room.MasterClientId;
            }
        }
        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);
        public bool IsMine => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            Execute(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters);
        }

        // Runs every [PunRPC] method of that name on the object's components, as a remote client would.
        void Execute(string methodName, object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp);
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var seen = new HashSet<MethodInfo>();
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true) || !seen.Add(m.GetBaseDefinition())) continue;
                        var ps = m.GetParameters();
                        object[] args = ps.Length == parameters.Length ? parameters
                            : ps.Length == parameters.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo) ? [.. parameters, info] : null;
                        if (args != null) m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
                    }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pv;
        public PhotonView photonView { get { if (pv == null) pv = GetComponent<PhotonView>(); return pv; } }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnCreatedRoom() {}
        public virtual void OnJoinedRoom() {}
        public virtual void OnLeftRoom() {}
        public virtual void OnPlayerEnteredRoom(Player newPlayer) {}
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) {}
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) {}
        public virtual void OnMasterClientSwitched(Player newMasterClient) {}
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute {}

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly int SentServerTimestamp;
        public PhotonMessageInfo(Player player, int timestamp) { Sender = player; SentServerTimestamp = timestamp; }
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new();

        // Copies the prefab inactive, so the caller can set it up before it wakes.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || !prefab)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (!prefab) return null;
                ResourceCache[prefabId] = prefab;
            }
            bool active = prefab.activeSelf;
            if (active) prefab.SetActive(false);
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (active) prefab.SetActive(true);
            return go;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
}
