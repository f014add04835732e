/*
 * Keeps one breakable snowman per route within a run and shares its state through a room property
 * that the master client publishes. Tick runs on a timer. It reads the room copy, lets the master
 * create or load state, runs placement, decides spawning and delivers loot. It also spawns the
 * local snowman or crumbles it. WinterSnowmanContact sees hits in two ways: from trigger contact,
 * and from thrown items whose path crosses its colliders. Hit breaks the snowman at once on the
 * master. Other clients send an event, and the master checks the sender's ownership and distance
 * before breaking. Apply turns the feature on for a scene, and Reset undoes it.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakWinterEvent;

/// <summary>
/// Component on the spawned snowman root. It reports objects that touch its trigger spheres. It
/// also reports thrown items whose movement between physics steps crosses any of its colliders.
/// </summary>
internal sealed class WinterSnowmanContact : MonoBehaviour
{
    /// <summary>
    /// A tracked thrown item and its centre of mass at the previous FixedUpdate, so the segment
    /// between two steps can be ray-tested.
    /// </summary>
    private struct Flight
    {
        internal Item Item;
        internal Vector3 Previous;
    }

    private readonly List<Flight> flights = new List<Flight>();
    private Collider[] shape;
    /// <summary>
    /// Earliest unscaled time at which a non-master client may report again.
    /// </summary>
    private float nextReport;

    private void OnEnable()
    {
        shape = GetComponentsInChildren<Collider>();
        GlobalEvents.OnItemThrown += OnThrow;
    }

    private void OnDisable()
    {
        GlobalEvents.OnItemThrown -= OnThrow;
        flights.Clear();
    }

    private void OnTriggerEnter(Collider other)
    {
        // Trigger colliders are skipped, so other trigger volumes touching the snowman do not
        // count as hits.
        if (!isActiveAndEnabled || other == null || other.isTrigger)
        {
            return;
        }
        Item item = other.GetComponentInParent<Item>();
        if (item != null)
        {
            // Items count only while in the Ground state with an attached rigidbody.
            if (item.itemState == ItemState.Ground && other.attachedRigidbody != null)
            {
                Report(item.photonView);
            }
            return;
        }
        Character character = other.GetComponentInParent<Character>();
        if (character != null)
        {
            if (!character.data.dead)
            {
                Report(character.photonView);
            }
            return;
        }
        // Any other awake, non-kinematic rigidbody reports its nearest parent PhotonView. That
        // view may be null, and then only the master lets the report through.
        Rigidbody body = other.attachedRigidbody;
        if (body != null && !body.isKinematic && !body.IsSleeping())
        {
            Report(other.GetComponentInParent<PhotonView>());
        }
    }

    private void Report(PhotonView source)
    {
        // The master always forwards a hit. Other clients forward only hits from objects they own,
        // at most once every 0.12 s.
        if (!PhotonNetwork.IsMasterClient
            && (source == null || !source.IsMine || Time.unscaledTime < nextReport))
        {
            return;
        }
        nextReport = Time.unscaledTime + 0.12f;
        WinterSnowmen.Hit(this, source);
    }

    private void OnThrow(Item item)
    {
        if (item == null || item.rig == null
            || (!PhotonNetwork.IsMasterClient && !item.photonView.IsMine))
        {
            return;
        }
        // An item thrown again replaces its old entry, so each item has one flight starting from
        // its current position.
        for (int i = 0; i < flights.Count; i++)
        {
            if (flights[i].Item == item)
            {
                flights.RemoveAt(i);
                break;
            }
        }
        flights.Add(new Flight { Item = item, Previous = item.rig.worldCenterOfMass });
    }

    private void FixedUpdate()
    {
        // Iterating backwards keeps RemoveAt from skipping entries.
        for (int i = flights.Count - 1; i >= 0; i--)
        {
            Flight flight = flights[i];
            Item item = flight.Item;
            // A flight ends when its item is destroyed, leaves the Ground state or its rigidbody
            // sleeps.
            if (item == null || item.rig == null
                || item.itemState != ItemState.Ground || item.rig.IsSleeping())
            {
                flights.RemoveAt(i);
                continue;
            }
            Vector3 current = item.rig.worldCenterOfMass;
            Vector3 step = current - flight.Previous;
            float distance = step.magnitude;
            // Only steps between 0.12 and 30 units are tested. For example, a 0.5 step casts a
            // 0.5-long ray along the normalised step.
            if (distance > 0.12f && distance < 30f)
            {
                Ray ray = new Ray(flight.Previous, step / distance);
                foreach (Collider collider in shape)
                {
                    if (collider != null && collider.enabled && collider.Raycast(ray, out RaycastHit _, distance))
                    {
                        // The crossing is reported once: this flight goes on from here.
                        flight.Previous = current;
                        flights[i] = flight;
                        Report(item.photonView);
                        // Returning here skips the remaining lower-index flights this step. Their
                        // Previous stays old, so their next segment spans two steps.
                        return;
                    }
                }
            }
            flight.Previous = current;
            flights[i] = flight;
        }
    }
}

internal static class WinterSnowmen
{
    internal const string RoomKey = "hiccup.winter.snowmen.v1";
    private const byte HitEvent = 179;

    /// <summary>
    /// Placement stage keyed by RoomKey. It supplies the run seed, the room read and publish calls,
    /// and the point encoding used below.
    /// </summary>
    internal static readonly PlacementStage Chain = new PlacementStage(RoomKey, null);

    private static Scene scene;
    private static bool enabled;
    private static bool expanded;
    /// <summary>
    /// Local State has changes that are not published yet.
    /// </summary>
    private static bool dirty;
    private static bool master;
    private static float nextTick;
    /// <summary>
    /// Gates both placement retries (15 s after a failed search) and loot delivery attempts (1 s
    /// apart).
    /// </summary>
    private static float retryAt;
    /// <summary>
    /// The last room string parsed, so an unchanged value is not parsed again.
    /// </summary>
    private static string lastWire;
    /// <summary>
    /// Revision and pending bits from the latest accepted room copy.
    /// </summary>
    private static int confirmedRevision;
    private static int confirmedPending;
    /// <summary>
    /// -1 means no current route.
    /// </summary>
    private static int route = -1;
    private static SnowmanPlacement placement;
    private static WinterSnowmanContact snowGuy;

    internal static SnowmanState State { get; private set; }

    /// <summary>
    /// The feature is active only with the Snowmen flag and a scene named WilIsland or starting
    /// with Level_. A new scene resets first. The event handler is added only on the change from
    /// disabled, so repeated calls add no duplicate handler.
    /// </summary>
    internal static void Apply(Scene current, WinterFeatures flags)
    {
        if ((flags & WinterFeatures.Snowmen) == 0
            || !current.IsValid()
            || (current.name != "WilIsland"
                && !current.name.StartsWith("Level_", StringComparison.Ordinal)))
        {
            Reset();
            return;
        }
        if (scene != current)
        {
            Reset();
        }
        if (!enabled)
        {
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
        }
        enabled = true;
        scene = current;
        expanded = (flags & WinterFeatures.ExpandedBiomes) != 0;
        nextTick = 0f;
    }

    internal static void Reset()
    {
        if (enabled)
        {
            PhotonNetwork.NetworkingClient.EventReceived -= Receive;
        }
        enabled = false;
        ResetRun();
        SnowmanAppearance.Reset();
        scene = default(Scene);
    }

    private static void ResetRun()
    {
        ChangeRoute(-1);
        State = null;
        confirmedRevision = confirmedPending = 0;
        lastWire = null;
        dirty = master = false;
        nextTick = 0f;
    }

    private static void ChangeRoute(int value)
    {
        // The old route's snowman is removed without a crumble effect.
        Despawn(false);
        placement = null;
        route = value;
        retryAt = 0f;
    }

    /// <summary>
    /// The field is cleared first. The finally block destroys the object even if Crumble throws.
    /// SetActive(false) hides it at once, because Destroy only takes effect at the end of the
    /// frame.
    /// </summary>
    private static void Despawn(bool crumble)
    {
        if (snowGuy == null)
        {
            return;
        }
        GameObject body = snowGuy.gameObject;
        snowGuy = null;
        try
        {
            if (crumble && body.activeInHierarchy)
            {
                SnowmanAppearance.Crumble(body.transform, SnowmanLoot.Seed(Chain.Seed(State.Run), route));
            }
        }
        finally
        {
            body.SetActive(false);
            UnityEngine.Object.Destroy(body);
        }
    }

    /// <summary>
    /// Must be called repeatedly. It works only while the enabled scene is loaded, the client is in
    /// a room and the map and RunManager belong to that scene.
    /// </summary>
    internal static void Tick()
    {
        if (!enabled
            || !scene.isLoaded
            || !PhotonNetwork.InRoom
            || !MapHandler.ExistsAndInitialized
            || RunManager.Instance == null
            || RunManager.Instance.gameObject.scene != scene)
        {
            return;
        }
        if (Chain.Refresh())
        {
            ResetRun();
        }
        if (Chain.Waiting)
        {
            return;
        }
        Guid runId = RunManager.Instance.RunId;
        if (runId == Guid.Empty)
        {
            return;
        }
        // A different run id discards all run state.
        if (State != null && State.Run != runId)
        {
            ResetRun();
        }
        bool isMaster = PhotonNetwork.IsMasterClient;
        // On a master change the placement search is dropped. A client that stops being master
        // discards its state and rereads it from the room, while a new master keeps its own state.
        if (master != isMaster)
        {
            placement = null;
            if (!isMaster)
            {
                ResetRun();
            }
            master = isMaster;
            nextTick = 0f;
        }

        // Placement advances a step per Tick and is abandoned if the route changed. When it
        // finishes, a found point is stored, or the search is retried after 15 s.
        if (placement != null)
        {
            if (SnowmanPlacement.CurrentRoute(scene, expanded, out Transform _) != route)
            {
                placement = null;
            }
            else if (placement.Advance(out Vector3 point))
            {
                if (placement.Found)
                {
                    State.Place(route, true, Chain.StorePoint(point));
                    dirty = true;
                }
                else
                {
                    retryAt = Time.unscaledTime + 15f;
                }
                placement = null;
                nextTick = 0f;
            }
        }

        if (Time.unscaledTime < nextTick)
        {
            return;
        }
        nextTick = Time.unscaledTime + 0.15f;

        Room room = PhotonNetwork.CurrentRoom;
        string wire = Chain.Read(room, Chain.Key);
        if (wire != lastWire)
        {
            lastWire = wire;
            SnowmanState received = SnowmanState.Read(wire, runId, scene.name);
            // A room copy is accepted if it is not older than the last confirmed one. It replaces
            // local State only if strictly newer. For example, with local revision 5 unpublished
            // and room revision 4, only the confirmed values update.
            if (received != null && received.Revision >= confirmedRevision)
            {
                confirmedRevision = received.Revision;
                confirmedPending = received.Pending;
                if (State == null || received.Revision > State.Revision)
                {
                    State = received;
                    dirty = false;
                    placement = null;
                }
            }
        }

        if (State == null)
        {
            if (!master)
            {
                return;
            }
            // Only the master creates state. It loads a checkpoint unless the chain is scoped, and
            // otherwise starts fresh.
            SnowmanState saved = Chain.Scoped ? null : SnowmanCheckpoint.Load(runId, scene.name);
            if (saved == null)
            {
                saved = new SnowmanState(runId, scene.name);
            }
            State = saved;
            dirty = true;
        }

        int current = SnowmanPlacement.CurrentRoute(scene, expanded, out Transform parent);
        if (route != current)
        {
            ChangeRoute(current);
        }
        if (route >= 0)
        {
            // Route 2 gives bit 4. Generated, Placed, Broken and Pending are bitmasks over routes.
            int bit = 1 << route;
            // Each route is decided once per run. When ShouldSpawn is false, the route is marked
            // generated without a position.
            if (master && (State.Generated & bit) == 0 && placement == null && Time.unscaledTime >= retryAt)
            {
                Guid seed = Chain.Seed(runId);
                if (SnowmanPlacement.ShouldSpawn(seed, route))
                {
                    placement = new SnowmanPlacement(scene, Singleton<MapHandler>.Instance.transform, route, seed);
                }
                else
                {
                    State.Place(route, false, default(Vector3));
                    dirty = true;
                }
            }
            if ((State.Broken & bit) != 0)
            {
                Despawn(true);
            }
            else if ((State.Placed & bit) != 0 && snowGuy == null)
            {
                Spawn(parent);
            }
            // Loot is delivered only for bits pending both locally and in the confirmed room copy,
            // so the break must have been published and read back first. Success clears the bit
            // and bumps the revision.
            if (master && (State.Pending & confirmedPending & bit) != 0 && Time.unscaledTime >= retryAt)
            {
                retryAt = Time.unscaledTime + 1f;
                if (SnowmanLoot.Deliver(State, route))
                {
                    State.Pending &= ~bit;
                    State.Revision++;
                    dirty = true;
                }
            }
        }
        Publish();
    }

    private static void Publish()
    {
        if (dirty && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
        {
            // If publishing fails, dirty stays set and the next Tick retries.
            if (Chain.Publish(PhotonNetwork.CurrentRoom, new Hashtable { [Chain.Key] = State.Encode() }))
            {
                dirty = false;
            }
        }
    }

    /// <summary>
    /// Builds the snowman while it is inactive, so the contact component's OnEnable runs only once
    /// all colliders and appearance exist. The yaw is the seed taken as unsigned, mod 360: seed -1
    /// gives 4294967295 % 360 = 255 degrees.
    /// </summary>
    private static void Spawn(Transform parent)
    {
        GameObject root = new GameObject("Winter Snowman") { layer = LayerMask.NameToLayer("Ignore Raycast") };

        void AddSphere(float y, float radius)
        {
            SphereCollider sphere = root.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.center = Vector3.up * y;
            sphere.radius = radius;
        }

        root.SetActive(false);
        try
        {
            int seed = SnowmanLoot.Seed(Chain.Seed(State.Run), route);
            root.transform.SetPositionAndRotation(
                Chain.WorldPoint(State.Positions[route]),
                Quaternion.Euler(0f, (uint)seed % 360u, 0f));
            root.transform.SetParent(parent, true);
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // Three stacked trigger spheres form the body, middle and head hit volumes.
            AddSphere(0.25f, 0.5f);
            AddSphere(0.88f, 0.345f);
            AddSphere(1.3f, 0.255f);
            SnowmanAppearance.Build(root.transform, seed);
            snowGuy = root.AddComponent<WinterSnowmanContact>();
            root.SetActive(true);
        }
        catch
        {
            // A partly built object is destroyed before the exception goes on.
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    internal static void Hit(WinterSnowmanContact target, PhotonView source)
    {
        // Contacts from a snowman that has already been replaced or destroyed are ignored.
        if (target != snowGuy || State == null || !PhotonNetwork.InRoom || !Chain.Current)
        {
            return;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            Break();
            return;
        }
        if (source != null && source.IsMine)
        {
            // The payload is the key, the run id in N format, the route and the view id. The
            // master compares each value with its own.
            PhotonNetwork.RaiseEvent(HitEvent,
                new object[] { Chain.Key, State.Run.ToString("N"), route, source.ViewID },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }
    }

    private static void Receive(EventData e)
    {
        if (e.Code != HitEvent || !PhotonNetwork.IsMasterClient || snowGuy == null || State == null)
        {
            return;
        }
        object[] data = e.CustomData as object[];
        if (data == null || data.Length != 4 || !Chain.Current
            || !object.Equals(data[0], Chain.Key)
            || !object.Equals(data[1], State.Run.ToString("N"))
            || !object.Equals(data[2], route)
            || !(data[3] is int viewId))
        {
            return;
        }
        PhotonView view = PhotonView.Find(viewId);
        // The sender must control the reported view, so a client can only report objects it owns.
        if (view == null || view.ControllerActorNr != e.Sender)
        {
            return;
        }
        Vector3 center = snowGuy.transform.position + Vector3.up * 0.8f;
        if (view.TryGetComponent(out Character character))
        {
            // A living character must be within 3.5 units (12.25 = 3.5²) of a point 0.8 above the
            // base.
            if (!character.data.dead && (character.Center - center).sqrMagnitude <= 12.25f)
            {
                Break();
            }
        }
        else if (view.TryGetComponent(out Item item) && item.itemState == ItemState.Ground && item.rig != null)
        {
            Vector3 offset = center - item.rig.worldCenterOfMass;
            Vector3 velocity = item.rig.linearVelocity;
            // Finds when the item passes closest to the centre, clamped to ±0.4 s. The Max avoids
            // dividing by zero for a resting item. For example, offset (5,0,0) and velocity
            // (10,0,0) give t = 0.5, clamped to 0.4. The miss is then (1,0,0), under 3, and the
            // distance is under 15, so it breaks.
            float time = Mathf.Clamp(Vector3.Dot(offset, velocity) / Mathf.Max(0.01f, velocity.sqrMagnitude), -0.4f, 0.4f);
            if ((offset - velocity * time).sqrMagnitude < 9f && offset.sqrMagnitude < 225f)
            {
                Break();
            }
        }
    }

    /// <summary>
    /// Runs only on the master. It refuses when there is no live snowman, the route changed or the
    /// route is already broken. The loot roll depends on the seed, the route and the stored
    /// position, and State.Break may reject it.
    /// </summary>
    private static void Break()
    {
        if (route < 0
            || snowGuy == null
            || SnowmanPlacement.CurrentRoute(scene, expanded, out Transform _) != route
            || (State.Broken & (1 << route)) != 0)
        {
            return;
        }
        ushort? loot = SnowmanLoot.Roll(Chain.Seed(State.Run), route, Chain.WorldPoint(State.Positions[route]));
        if (!State.Break(route, loot))
        {
            return;
        }
        dirty = true;
        retryAt = nextTick = 0f;
        // Publishing immediately and zeroing the timers lets the next Tick act on the break at
        // once.
        Publish();
        Despawn(true);
    }
}
