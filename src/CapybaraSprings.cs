/*
 * Keeps at most one hot spring per route in a multiplayer run and shares it through a Photon room
 * property. Tick is polled: it follows the route of the active segment, and on the host it runs a
 * CapybaraSpringSite search when the run's seed rolled a spring for that route, then records the
 * point and size and publishes an encoded snapshot. Every client reads that snapshot, places a
 * pool through CapybaraSpringArt and puts Winterberry pickups on its perches. Harvested berries
 * are kept as bits: a client asks the host by event, and the host gives the item, sets the bit and
 * republishes. Apply and Reset tie this state to the current level scene, and a Quicksave postfix
 * writes the host's snapshot next to the save so it can be restored.
 */
using System;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

static class CapybaraSprings
{
    /// <summary>
    /// Room property key; also sent with each pickup request, which the host rejects unless it
    /// matches its own.
    /// </summary>
    internal const string RoomKey = "hiccup.winter.onsen.v1";
    const int RouteCount = 8;
    static Scene scene;
    static Guid run;
    /// <summary>
    /// placed is written as a byte and harvested as a ushort, so eight routes fill both exactly;
    /// route 3's second berry is bit 1 &lt;&lt; 7.
    /// </summary>
    static int
        placed, // One bit per route
        harvested; // Two berry bits per route
    /// <summary>
    /// Per route: xyz is the point in the form chain.StorePoint returns, and w is the yaw, relative
    /// to chain.Terrain when there is one.
    /// </summary>
    static readonly Vector4[] pools = new Vector4[RouteCount];
    static readonly float[] sizes = new float[RouteCount];
    static CapybaraFruit[] fruit = Array.Empty<CapybaraFruit>();
    static CapybaraSpringSite search;
    /// <summary>
    /// -1 means no route is active, and nothing is placed or searched.
    /// </summary>
    static int route = -1;
    /// <summary>
    /// nextPoll limits the room check to once every 0.4 s; retryAt delays the next search or
    /// placement attempt.
    /// </summary>
    static float nextPoll, retryAt;
    static int attempts;
    static string lastWire; // Avoids reparsing unchanged data
    /// <summary>
    /// won is whether the seed rolled a spring on the current route; nativeOasis marks that route 2
    /// already has the game's own spring.
    /// </summary>
    static bool dirty, wasHost, nativeOasis, won;
    static readonly PlacementStage chain = new(RoomKey, null);

    [HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow))]
    static class Checkpoint
    {
        static void Postfix()
        {
            // Only the host saves, only for the tracked run, only once something is placed, and
            // not while the chain is scoped or waiting.
            if (chain.Scoped || chain.Waiting || placed == 0 || !RunManager.Instance ||
                RunManager.Instance.RunId != run || !PhotonNetwork.IsMasterClient) return;
            try
            {
                WinterPileCheckpoint.WritePayload(
                    SavePath, Quicksave.SaveFile.FullName, Encode());
            }
            catch (System.Exception e)
            {
                WinterPlugin.Log.LogWarning($"Could not save hot springs: {e.Message}");
            }
        }
    }
    static string SavePath => Path.Combine(Application.persistentDataPath,
        "winter-onsen-v1.dat");

    /// <summary>
    /// Photon event code of the pickup request that clients send to the host.
    /// </summary>
    const byte FruitPickup = 182;
    static bool watchingPickups;

    static void PlaceFruit()
    {
        // If the item or its "Yuzu Berry" model is missing, no berries are made and fruit stays
        // empty.
        if (!ItemDatabase.TryGetItem("Winterberry Yellow", out var winterberry)) return;
        var model = winterberry.transform.Find("Yuzu Berry");
        if (!model) return;
        // Two slots, filled in ordinal name order of the capybaras, so every client numbers the
        // same perches alike; the harvested bits rely on this.
        fruit = new CapybaraFruit[2];
        var perches = Pool.GetComponentsInChildren<Capybara>();
        Array.Sort(perches, (a, b) => string.CompareOrdinal(a.name, b.name));
        int slot = 0;
        foreach (var capybara in perches)
        {
            var perch = capybara.transform.Find("Winterberry perch");
            if (!perch || slot == fruit.Length) continue;
            var marker = new GameObject(winterberry.UIData.itemName);
            marker.transform.SetPositionAndRotation(perch.position +
                Vector3.up * 0.1f, perch.rotation);
            marker.transform.SetParent(Pool.transform, true);
            var visual = UnityEngine.Object.Instantiate(model.gameObject,
                marker.transform, false);
            var berry = marker.AddComponent<CapybaraFruit>();
            berry.Setup(slot, winterberry, visual);
            fruit[slot++] = berry;
        }
        // Berries already harvested on this route are hidden at once.
        UpdateFruit();
    }

    static void UpdateFruit()
    {
        for (int i = 0; i < fruit.Length; i++)
            if (fruit[i]) fruit[i].gameObject.SetActive(
                (harvested & 1 << route * 2 + i) == 0);
    }

    internal static void PickFruit(int slot, Character scout)
    {
        // Only the local player's own character may ask, and only in a room with a current chain.
        if (!scout || !scout.photonView.IsMine || !PhotonNetwork.InRoom ||
            !chain.Current) return;
        // The host grants at once; others send key, run, route, slot and view id to the host.
        if (PhotonNetwork.IsMasterClient) { GiveFruit(slot, scout); return; }
        PhotonNetwork.RaiseEvent(FruitPickup, new object[]
        {
            chain.Key, run.ToString("N"), route, slot, scout.photonView.ViewID
        }, new RaiseEventOptions
        {
            Receivers = ReceiverGroup.MasterClient
        }, SendOptions.SendReliable);
    }

    static void ReceivePickup(EventData e)
    {
        // The host drops requests whose key, run or route differ from its own, or whose fields
        // have the wrong type or count.
        if (e.Code != FruitPickup || !PhotonNetwork.IsMasterClient ||
            e.CustomData is not object[] wire || wire.Length != 5 ||
            !chain.Current || !Equals(wire[0], chain.Key) ||
            !Equals(wire[1], run.ToString("N")) || !Equals(wire[2], route) ||
            wire[3] is not int slot || wire[4] is not int view) return;
        var source = PhotonView.Find(view);
        // The sender must own the view, so a client can only claim berries for its own character.
        if (source && source.OwnerActorNr == e.Sender &&
            source.TryGetComponent(out Character scout)) GiveFruit(slot, scout);
    }

    static void GiveFruit(int slot, Character scout)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || !PhotonNetwork.IsMessageQueueRunning ||
            !scout.player || scout.data.dead || !RunManager.Instance ||
            RunManager.Instance.RunId != run) return;
        // The room property is read again first, so a bit set by an earlier grant is seen.
        ReadRoom(room);
        if (route < 0 || (uint)slot >= fruit.Length ||
            !fruit[slot] || !fruit[slot].isActiveAndEnabled) return;
        var segment = PileRoutes.ActiveSegment(scene, out var kind);
        var active = route;
        // The pickup must happen while the active segment still resolves to this route.
        if (segment == null || PileRoutes.Resolve(kind, segment.biome, true) != active) return;
        var berry = fruit[slot];
        int bit = 1 << active * 2 + slot;
        // The scout must be within 4 m (16 is 4 squared), the berry interactible, and the
        // inventory must accept the item; the bit is set only after AddItem succeeds.
        if ((harvested & bit) != 0 || (scout.Center - berry.Center()).sqrMagnitude >
            16f ||
            !berry.IsInteractible(scout) ||
            !scout.player.AddItem(berry.ItemID, null, out var stored)) return;
        harvested |= bit;
        berry.gameObject.SetActive(false);
        dirty = true;
        // Everyone sees the berry gone before the picker gets the confirmation RPC.
        Publish();
        scout.refs.view.RPC("OnPickupAccepted", scout.player.photonView.Owner,
            stored.itemSlotID);
    }

    internal static GameObject Pool { get; private set; }

    internal static int Seed(Guid id, int region)
    {
        // Further mixes the SnowmanLoot seed with xor-shift and multiply steps; the uint casts
        // make the shifts unsigned.
        int h = SnowmanLoot.Seed(id, region) ^ -1813554623;
        int a = (h ^ (int)((uint)h >> 16)) * -2048144789;
        int b = (a ^ (int)((uint)a >> 13)) * -1028477387;
        return b ^ (int)((uint)b >> 16);
    }

    internal static bool RolledSpring(Guid id, int region)
    {
        // Regions outside 0–7 never roll; otherwise three of the four values of the low two bits
        // give a spring.
        int v = region >= 0 && region < RouteCount ? Seed(id, region) : 0;
        return region >= 0 && region < RouteCount && (v & 3) != 0;
    }

    internal static void Apply(Scene current, bool enabled)
    {
        if (enabled && current.name == "Airport")
            CapybaraSpringArt.Preload();
        // Only "WilIsland" and "Level_" scenes keep state; anything else, or disabling, resets.
        if (!enabled || current.name != "WilIsland" && !current.name.StartsWith(
            "Level_", StringComparison.Ordinal))
        { Reset(); return; }
        // The same scene keeps its state; a new one resets first, which unsubscribes the handler,
        // so it is never added twice.
        if (scene == current) return;
        Reset();
        scene = current;
        PhotonNetwork.NetworkingClient.EventReceived += ReceivePickup;
        watchingPickups = true;
        CapybaraSpringArt.Preload();
    }

    internal static void Reset()
    {
        if (watchingPickups)
            PhotonNetwork.NetworkingClient.EventReceived -= ReceivePickup;
        watchingPickups = false;
        ChangeRoute(-1);
        scene = new Scene();
        run = Guid.Empty;
        placed = 0;
        lastWire = null;
        harvested = 0;
        dirty = wasHost = false;
        nextPoll = 0;
    }

    static void ChangeRoute(int next)
    {
        // The pool is hidden now, because Destroy only takes effect later in the frame.
        if (Pool) { Pool.SetActive(false); UnityEngine.Object.Destroy(Pool); }
        Pool = null;
        fruit = Array.Empty<CapybaraFruit>();
        search = null;
        attempts = 0;
        nativeOasis = false;
        // Uses the current run, so callers set run before moving to a real route.
        won = next >= 0 && RolledSpring(chain.Seed(run), next);
        retryAt = 0;
        route = next;
    }

    internal static void Tick()
    {
        if (!scene.isLoaded) return;
        // A refreshed chain drops run, placements and harvests as Reset does, but keeps the scene
        // and the event handler.
        if (chain.Refresh())
        {
            ChangeRoute(-1);
            run = Guid.Empty;
            placed = harvested = 0;
            lastWire = null;
            dirty = wasHost = false;
            nextPoll = 0;
        }
        if (chain.Waiting) return;
        bool host = PhotonNetwork.IsMasterClient;
        if (!CapybaraSpringArt.Ready) CapybaraSpringArt.Capture(scene);
        // The host waits for warm landmarks before searching or publishing; clients skip this.
        if (host && !CapybaraSpringSite.WarmLandmarks(scene)) return;

        if (search != null)
        {
            var live = PileRoutes.ActiveSegment(scene, out var liveKind);
            // A search is dropped if this client stopped being host, left the room, or the run or
            // route changed.
            if (!host || !PhotonNetwork.InRoom || live == null ||
                !RunManager.Instance || RunManager.Instance.RunId != run ||
                PileRoutes.Resolve(liveKind, live.biome, true) != route) search = null;
            else if (search.Advance(out var point))
            {
                if (search.Found)
                {
                    point = chain.StorePoint(point);
                    // Yaw is stored relative to the terrain and turned back to world yaw when
                    // placing below.
                    float yaw = chain.Terrain ? search.Yaw -
                        chain.Terrain.eulerAngles.y : search.Yaw;
                    pools[route] = new Vector4(point.x, point.y, point.z, yaw);
                    sizes[route] = search.Size;
                    placed |= 1 << route;
                    dirty = true;
                }
                else retryAt = Time.unscaledTime + Mathf.Min(120, 12f * attempts);
                search = null;
                // Resetting nextPoll lets the result be published in this same pass.
                nextPoll = 0;
            }
        }

        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 0.4f;
        var room = PhotonNetwork.CurrentRoom;
        var runNow = RunManager.Instance;
        if (room == null || !runNow || runNow.gameObject.scene != scene ||
            runNow.RunId == Guid.Empty) return;
        // A new run id clears every placement and harvest from the previous run.
        if (runNow.RunId != run)
        {
            ChangeRoute(-1);
            run = runNow.RunId;
            placed = 0;
            lastWire = null;
            harvested = 0;
            dirty = wasHost = false;
        }
        // A host that just took over with nothing placed restores the save file; Read rejects it
        // unless the run and scene match, and success marks it for publishing.
        if (!chain.Scoped && host && !wasHost && placed == 0 && Quicksave.Exists)
        {
            try { if (Read(WinterPileCheckpoint.ReadPayload(SavePath,
                    Quicksave.SaveFile.FullName, 512))) dirty = true; }
            catch (Exception e) when (e is IOException or
                UnauthorizedAccessException)
            { WinterPlugin.Log.LogWarning("Could not read hot springs: " +
                e.Message); }
        }
        // Only the host publishes, so pending changes are dropped on clients.
        if (!host) dirty = false;
        wasHost = host;
        ReadRoom(room);
        if (host && dirty) Publish();

        var segment = PileRoutes.ActiveSegment(scene, out var kind);
        int current = segment == null ? -1 : PileRoutes.Resolve(kind, segment.biome, true);
        if (current != route) ChangeRoute(current);
        // No route is active, or the message queue is paused: nothing to place or search.
        if (route < 0 || !PhotonNetwork.IsMessageQueueRunning) return;

        if ((placed & 1 << route) != 0)
        {
            if (!Pool && Time.unscaledTime >= retryAt)
            {
                var spring = pools[route];
                if (CapybaraSpringArt.Ready)
                {
                    float yaw = chain.Terrain ? spring.w + chain.Terrain.eulerAngles.y : spring.w;
                    Pool = CapybaraSpringArt.Place(segment.segmentParent.transform,
                        chain.WorldPoint(spring), yaw, sizes[route]);
                    if (Pool) PlaceFruit();
                }
                // A failed placement is retried 5 s later.
                if (!Pool) { retryAt = Time.unscaledTime + 5; return; }
            }
        }
        else if (host && won && !nativeOasis && search == null &&
            Time.unscaledTime >= retryAt)
        {
            // Route 2 is checked once for an existing game hot spring; if found, no spring is
            // added there.
            if (route == 2 && HasNativeOasis(segment.segmentParent))
            {
                // One attempt only: nobody destroys an existing hot spring.
                nativeOasis = true;
                return;
            }
            search = new CapybaraSpringSite(scene, segment, route,
                Seed(chain.Seed(run), route) + attempts++ * 7919);
        }
    }

    static bool HasNativeOasis(GameObject mesa)
    {
        foreach (var capybara in mesa.GetComponentsInChildren<Capybara>())
            for (var at = capybara.transform.parent;
                at && at.gameObject != mesa; at = at.parent)
                if (at.name == "Onsen") return true;
        return false;
    }

    static void Publish()
    {
        var properties = new Hashtable { [chain.Key] = Encode() };
        // dirty stays set if publishing fails, so the next poll tries again.
        if (chain.Publish(PhotonNetwork.CurrentRoom, properties)) dirty = false;
    }

    static void ReadRoom(Room room)
    {
        string value = chain.Read(room, chain.Key);
        // Unchanged values, including a still-missing property, are not parsed again.
        if (value == lastWire) return;
        lastWire = value;
        Read(value);
    }

    /// <summary>
    /// Layout: 16-byte run id, scene name, placed byte, five floats per placed route in route
    /// order, harvested ushort, Base64. One placed route with a 9-char name is 16+10+1+20+2 = 49
    /// bytes.
    /// </summary>
    static string Encode()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(run.ToByteArray());
        w.Write(scene.name);
        w.Write((byte)placed);
        for (int i = 0; i < RouteCount; i++)
            if ((placed & 1 << i) != 0)
            {
                var p = pools[i];
                w.Write(p.x);
                w.Write(p.y);
                w.Write(p.z);
                w.Write(p.w);
                w.Write(sizes[i]);
            }
        w.Write((ushort)harvested);
        return Convert.ToBase64String(ms.ToArray());
    }

    static bool Read(string wire)
    {
        // The 512-character cap matches the limit used when reading the checkpoint.
        if (string.IsNullOrEmpty(wire) || wire.Length > 512) return false;
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(wire));
            using var r = new BinaryReader(ms);
            // Snapshots from another run or scene are ignored.
            if (new Guid(r.ReadBytes(16)) != run || r.ReadString() != scene.name) return false;
            int bits = r.ReadByte();
            var values = new Vector4[8];
            var scales = new float[8];
            for (int i = 0; i < 8; i++)
                if ((bits & 1 << i) != 0)
                {
                    values[i] = new Vector4(r.ReadSingle(), r.ReadSingle(),
                        r.ReadSingle(), r.ReadSingle());
                    // NaN fails the < test and is rejected; each route must also be one the seed
                    // rolled.
                    if (!(values[i].sqrMagnitude < 1e10f) || !RolledSpring(chain.Seed(run), i))
                        return false;
                    scales[i] = r.ReadSingle();
                    // The size range matches the clamp that Place applies.
                    if (!(scales[i] >= .65f && scales[i] <= 1)) return false;
                }
            int caught = r.ReadUInt16();
            // Trailing bytes make the whole snapshot invalid.
            if (ms.Position != ms.Length) return false;
            for (int i = 0; i < RouteCount; i++)
                if ((bits & 1 << i) == 0 && (caught >> i * 2 & 3) != 0)
                    return false;
            // Nothing is applied until the whole snapshot has passed validation, so a bad one
            // changes no state.
            for (int i = 0; i < RouteCount; i++)
                if ((bits & 1 << i) != 0)
                {
                    // A received placement overrides any search in progress on the active route.
                    if (i == route) search = null;
                    // Drop the active replica only when its placement changed.
                    if (i == route && Pool && (pools[i] != values[i] ||
                        sizes[i] != scales[i])) ChangeRoute(-1);
                    pools[i] = values[i];
                    sizes[i] = scales[i];
                }
            // Placements and harvests are only ever added; reading never clears a bit.
            placed |= bits;
            // Berries are refreshed only when new harvest bits arrive.
            if ((harvested | caught) != harvested)
            {
                harvested |= caught;
                UpdateFruit();
            }
            return true;
        }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException)
        { return false; }
    }
}

/// <summary>
/// Interactable berry that forwards a pickup to CapybaraSprings.PickFruit with its slot; the host
/// decides there whether it is granted.
/// </summary>
sealed class CapybaraFruit : MonoBehaviour, IInteractible
{
    int slot;
    Item item;
    Renderer[] parts;
    MaterialPropertyBlock highlight;
    internal ushort ItemID => item.itemID;

    internal void Setup(int index, Item prefab, GameObject model)
    {
        slot = index;
        item = prefab;
        parts = model.GetComponentsInChildren<Renderer>();
    }

    /// <summary>
    /// Also needs a free inventory slot for this item.
    /// </summary>
    public bool IsInteractible(Character scout) => isActiveAndEnabled &&
        scout && scout.player && scout.player.HasEmptySlot(ItemID);
    public void Interact(Character scout)
    {
        if (isActiveAndEnabled) CapybaraSprings.PickFruit(slot, scout);
    }
    public string GetName() => item.GetName();
    public string GetInteractionText() => item.GetInteractionText();
    public Transform GetTransform() => transform;
    /// <summary>
    /// Uses the first renderer's bounds; GiveFruit measures the scout's distance to this point.
    /// </summary>
    public Vector3 Center() => parts[0].bounds.center;

    public void HoverEnter() => Highlight(1);
    public void HoverExit() => Highlight(0);

    void Highlight(float value)
    {
        // One block is created lazily and reused; reading each renderer's block first keeps its
        // other properties.
        highlight ??= new MaterialPropertyBlock();
        foreach (var part in parts)
        {
            part.GetPropertyBlock(highlight);
            highlight.SetFloat(Item.PROPERTY_INTERACTABLE, value);
            part.SetPropertyBlock(highlight);
        }
    }
}
