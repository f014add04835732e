/*
 * Tick is the driver. It follows the chain and master changes, advances any placement, and every
 * 0.3 s reads the room's layout and taken strings. It adopts newer layouts, merges taken bits and
 * creates state on the master, from the checkpoint or empty. It then starts placement for an
 * unplaced current route, shows views for that route's piles and publishes changes. A pickup flows
 * from Request, or Receive on the master, into Collect. Collect marks the pile taken through
 * TryTake, publishes and confirms by RPC. All fields are static and cleared by Reset, ResetRun and
 * ChangeRoute.
 */
using System;

using System.Collections.Generic;

using System.Runtime.InteropServices;

using ExitGames.Client.Photon;

using Photon.Pun;

using Photon.Realtime;

using PEAKLib.Core.Extensions;

using UnityEngine;

using UnityEngine.SceneManagement;

using Zorro.Core;



namespace PeakWinterEvent;



// The master places snow piles per route and shares the layout and taken flags as room properties;
// clients ask the master to collect a pile.
internal static class WinterPiles
{
    /// <summary>
    /// Room properties are read and written through this stage object.
    /// </summary>
    internal static readonly PlacementStage Chain = new("hiccup.winter.piles.v1", "hiccup.winter.piles.taken");
    const string SnapshotKey = "hiccup.winter.piles.v1";
    const string TakenKey = "hiccup.winter.piles.taken";
    /// <summary>
    /// Event code for pickup requests; Receive ignores every other code.
    /// </summary>
    const byte PickupEvent = 178;

    static Scene scene;
    static Item snowball;
    static Material moundMaterial;
    /// <summary>
    /// nextTick throttles the room check to every 0.3 s; retryPlacementAt delays a new placement
    /// after an empty result.
    /// </summary>
    static float nextTick, retryPlacementAt;
    static WinterPilePlacement placement;
    /// <summary>
    /// Last room strings seen, so unchanged values are not decoded again.
    /// </summary>
    static string lastWire, lastTaken;
    static Guid runId;
    static string runName;
    /// <summary>
    /// dirty marks changed taken flags, layoutDirty a changed layout; master records whether this
    /// client was master on the previous tick.
    /// </summary>
    static bool dirty, layoutDirty, subscribed, master, expanded;
    /// <summary>
    /// Views keyed by pile index, kept only for the current route.
    /// </summary>
    static readonly Dictionary<int, WinterPileInteraction> views = [];
    /// <summary>
    /// -1 means no route is active.
    /// </summary>
    static int lastRoute = -1;
    internal static WinterPileState State { get; private set; }

    internal static void Apply(Scene current, WinterFeatures flags)
    {
        if ((flags & WinterFeatures.HolidayPiles) == 0 || !current.IsValid()) { Reset(); return; }
        // A different scene handle drops all state before the new scene is kept.
        if (current.handle != scene.handle) Reset();
        scene = current;
        bool routes = (flags & WinterFeatures.ExpandedBiomes) != 0;
        if (expanded != routes)
        {
            expanded = routes;
            // Turning expanded routes off while on route 3 or above drops that route's views and
            // placement.
            if (!routes && lastRoute >= 3) ChangeRoute(-1);
            nextTick = 0;   // re-evaluate on the next tick
        }
        if (!subscribed)
        {
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
            subscribed = true;
        }
    }

    internal static void Reset()
    {
        if (subscribed) PhotonNetwork.NetworkingClient.EventReceived -= Receive;
        subscribed = false; master = false; ResetRun();
        // The material is this module's own copy, so it is destroyed here.
        snowball = null; if (moundMaterial) UnityEngine.Object.Destroy(moundMaterial); moundMaterial = null;
        expanded = false; scene = default;
    }
    static void ResetRun()
    {
        // Clearing lastWire and lastTaken makes the next tick decode the room values again.
        ChangeRoute(-1); State = null; lastWire = lastTaken = null;
        dirty = layoutDirty = false; nextTick = 0;
    }
    static void ClearViews()
    {
        // Deactivating first hides the pile at once, since Destroy takes effect later in the
        // frame.
        foreach (var view in views.Values) if (view) { view.gameObject.SetActive(false); UnityEngine.Object.Destroy(view.gameObject); }
        views.Clear();
    }

    static void ChangeRoute(int route)
    {
        ClearViews();
        // A new route also drops any placement in progress and clears the retry delay.
        placement = null; lastRoute = route; retryPlacementAt = 0;
    }

    static int CurrentRoute(out Transform parent)
    {
        parent = null;
        var active = PileRoutes.ActiveSegment(scene, out var segment);
        if (active == null) return -1;
        parent = active.segmentParent.transform;
        return PileRoutes.Resolve(segment, active.biome, expanded);
    }

    internal static void Tick()
    {
        if (!subscribed) return;
        if (Chain.Refresh()) ResetRun();
        if (Chain.Waiting) return;
        bool currentMaster = PhotonNetwork.IsMasterClient;
        // A client that stops being master drops its state and rebuilds it from the room.
        if (master && !currentMaster) ResetRun();
        master = currentMaster;
        if (placement != null)
        {
            // Placement stops when this client is no longer master, leaves the room or changes
            // route.
            if (!currentMaster || !PhotonNetwork.InRoom || CurrentRoute(out _) != lastRoute) placement = null;
            else if (placement.Advance())
            {
                // A scoped chain or expanded route that found no surface retries later instead of
                // publishing an empty layout.
                if ((Chain.Scoped || lastRoute >= 3) && placement.Piles.Count == 0)
                    retryPlacementAt = Time.unscaledTime + 15;
                else
                {
                    // Positions and normals are stored relative to the terrain frame, when there is one.
                    var frame = Chain.Terrain;
                    if (frame) foreach (var entry in placement.Piles)
                    {
                        entry.position = frame.InverseTransformPoint(entry.position);
                        entry.normal = frame.InverseTransformDirection(entry.normal);
                    }
                    State.piles.AddRange(placement.Piles);
                    // Setting the route's bit keeps placement from starting again for it.
                    State.segments |= 1 << lastRoute;
                    layoutDirty = true;
                }
                placement = null;
            }
        }
        // Everything below runs at most every 0.3 s.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + .3f;
        if (!scene.isLoaded || !MapHandler.ExistsAndInitialized || RunManager.Instance == null
            || RunManager.Instance.gameObject.scene != scene || !PhotonNetwork.InRoom) return;
        var run = RunManager.Instance.RunId;
        if (run == Guid.Empty) return;
        if (run != runId) { runId = run; runName = run.ToString("N"); }
        string run32 = runName;
        if (State != null && State.run != run32) ResetRun();
        var room = PhotonNetwork.CurrentRoom;
        string wire = Chain.Read(room, Chain.Key), wireTaken = Chain.Read(room, Chain.Extra);
        if (wire != lastWire || wireTaken != lastTaken)
        {
            // The layout is decoded only when its string changed, and adopted only at a strictly
            // higher revision; views and local placement from the old layout are dropped.
            var shared = wire == lastWire ? null : WinterPileState.Read(wire, run32, scene.name);
            if (shared != null && (State == null || shared.revision > State.revision))
            { ClearViews(); State = shared; placement = null; layoutDirty = dirty = false; }
            // Taken bits are merged even when the layout string is unchanged.
            State?.ApplyTaken(wireTaken);
            lastWire = wire; lastTaken = wireTaken;
        }
        if (State == null)
        {
            // Clients wait for the master's layout in the room.
            if (!PhotonNetwork.IsMasterClient) return;
            // A scoped chain never restores from the local checkpoint.
            var stored = Chain.Scoped ? null : WinterPileCheckpoint.Load(run32, scene.name);
            // A fresh state starts at revision 0; Publish raises it to 1, which Read requires to
            // be positive.
            State = stored ?? new WinterPileState { run = run32, scene = scene.name };
            // Forces the first publish to include the full layout.
            layoutDirty = true;
        }
        // Without the snowball item no view can be made, so the rest waits.
        if (!snowball && !ItemDatabase.TryGetItem("Snowball", out snowball)) return;
        int route = CurrentRoute(out var parent);
        if (lastRoute != route) ChangeRoute(route);
        if (route >= 0)
        {
            int bit = 1 << route;
            // Placement starts only on the master, for a route not yet in the mask, with none
            // running and the retry delay past.
            if (PhotonNetwork.IsMasterClient && (State.segments & bit) == 0 && placement == null && Time.unscaledTime >= retryPlacementAt)
                placement = new WinterPilePlacement(scene,
                    Singleton<MapHandler>.Instance.transform, route, Chain.Seed(run));
            for (int i = 0; i < State.piles.Count; i++)
            {
                var entry = State.piles[i];
                if (entry.segment != route) continue;
                // Existing views are shown or hidden by the taken flag; views are created only for
                // untaken piles.
                if (views.TryGetValue(i, out var view) && view) view.gameObject.SetActive(!entry.taken);
                else if (!entry.taken) views[i] = CreateView(i, entry, parent);
            }
        }
        Publish();
    }

    static void Publish()
    {
        if ((!dirty && !layoutDirty) || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        // Each publish raises the revision so clients accept it as strictly later.
        State.revision++;
        var values = new Hashtable { [Chain.Extra] = State.EncodeTaken() };
        // The full layout is sent only when it changed; taken bits go every time.
        if (layoutDirty) values[Chain.Key] = State.Encode();
        // Flags clear only on success, so a failed publish is retried on the next call with
        // another revision step.
        if (Chain.Publish(PhotonNetwork.CurrentRoom, values)) layoutDirty = dirty = false;
    }

    static WinterPileInteraction CreateView(int index, WinterPileState.Entry entry, Transform parent)
    {
        var mound = WinterAssets.Load<Mesh>("piles.mound");
        if (!moundMaterial)
        {
            // A private copy of the pile material; it takes the held snowball's shader when the shader names match.
            var borrowed = WinterAssets.Load<Material>("snow.pile-material");
            // Copying lets the shader swap below leave the loaded asset untouched.
            moundMaterial = new Material(borrowed) { name = borrowed.name };
            var heldSnow = snowball.transform.Find("View")?.GetComponentInChildren<MeshRenderer>(true);
            if (heldSnow && heldSnow.sharedMaterial && heldSnow.sharedMaterial.shader.name == borrowed.shader.name)
            { moundMaterial.shader = heldSnow.sharedMaterial.shader; moundMaterial.shaderKeywords = borrowed.shaderKeywords; }
        }
        var pile = new GameObject("Winter Snow Pile");
        pile.transform.SetParent(parent, false);
        // Yaw from the index spreads orientations: index 1 gives 137.508°, index 3 gives 52.524°
        // after wrapping.
        float angle = Mathf.Repeat(index * 137.508f, 360);
        // Turns the stored terrain-relative normal back into world space, matching the conversion
        // made after placement.
        var normal = Chain.Terrain ? Chain.Terrain.TransformDirection(entry.normal) : entry.normal;
        // The mound sinks 0.2 along the normal and is tilted so its up follows the surface.
        pile.transform.SetPositionAndRotation(Chain.WorldPoint(entry.position) - normal * .2f,
            Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.AngleAxis(angle, Vector3.up));
        var view = new GameObject("Snow");
        view.transform.SetParent(pile.transform, false);
        view.transform.localRotation = Quaternion.Euler(90, 0, 0);
        view.transform.localScale = Vector3.one * .822473f;
        view.AddComponent<MeshFilter>().sharedMesh = mound;
        var renderer = view.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = moundMaterial;
        // The collider uses the same mesh so the mound can be hit for interaction.
        view.AddComponent<MeshCollider>().sharedMesh = mound;
        var interaction = pile.AddComponent<WinterPileInteraction>();
        interaction.Initialize(index, snowball, renderer);
        return interaction;
    }

    // The master collects directly; other clients send a pickup request to the master.
    internal static void Request(int index, Character character)
    {
        // Only the local owner of the character can request, and only while the chain is current.
        if (!character || State == null || !PhotonNetwork.InRoom || !character.photonView.IsMine || !Chain.Current) return;
        if (PhotonNetwork.IsMasterClient) Collect(index, character, PhotonNetwork.LocalPlayer.ActorNumber);
        else PhotonNetwork.RaiseEvent(PickupEvent, new object[] { Chain.Key, State.run, index, character.photonView.ViewID },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    static void Receive(EventData data)
    {
        if (data.Code != PickupEvent || !PhotonNetwork.IsMasterClient || State == null
            || data.CustomData is not object[] body || body.Length != 4 || !Chain.Current
            || !Equals(body[0], Chain.Key) || !Equals(body[1], State.run) || body[2] is not int index
            || body[3] is not int viewId) return;
        var view = PhotonView.Find(viewId);
        // The view's owner must be the sender, so a client can only collect for its own character.
        if (view && view.OwnerActorNr == data.Sender && view.TryGetComponent(out Character character)) Collect(index, character, data.Sender);
    }

    static void Collect(int index, Character character, int actor)
    {
        // The master must itself have an active view for the pile, so pickups succeed only on the
        // master's current route.
        if (!snowball || character.photonView.OwnerActorNr != actor
            || !views.TryGetValue(index, out var view) || !view || !view.isActiveAndEnabled
            || index >= State.piles.Count || character.data.dead) return;
        var entry = State.piles[index];
        // The character must be within 4 units of the pile (16 squared) and have a free slot.
        if (entry.taken || entry.segment != CurrentRoute(out _)
            || (Chain.WorldPoint(entry.position) - character.Center).sqrMagnitude > 16 || !character.player.HasEmptySlot(snowball.itemID)) return;
        ItemSlot slot = null;
        // TryTake marks the pile first and restores it if AddItem fails; slot is filled by
        // AddItem's out value.
        if (!State.TryTake(index, () => character.player.AddItem(snowball.itemID, null, out slot))) return;
        view.gameObject.SetActive(false);
        // Publishing now sends the taken bit without waiting for the next tick.
        dirty = true; Publish();
        // Confirms to the picking player, passing the slot the snowball went into.
        character.refs.view.RPC("OnPickupAccepted", character.player.photonView.Owner, slot.itemSlotID);
    }
}
