/*
 * Builds a mistletoe sprig model from meshes and materials borrowed from other item prefabs and
 * lets the local player hang a held sprig on a steep wall above head height. A placement is stored
 * as a Photon room property, keyed by run, scene and the item's guid, holding the hit point and
 * surface normal. MistletoeItem.Tick polls every quarter second. It reads those properties back to
 * spawn hung sprigs in the active scene, and it consumes any sprig item whose guid was recorded.
 * Configure must run first, since placement and Tick both need MountTemplate. On the master
 * client, Notify batches pulses from hung sprigs into event 181 packets, and other clients replay
 * them through ReadPulses.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using System.Linq;
using Zorro.Core;

namespace PeakWinterEvent;

/// <summary>
/// Assembles the sprig visuals. The materials and icon it creates are kept in static fields so
/// Reset can destroy them.
/// </summary>
internal static class MistletoeAppearance {
    private static Material ribbon, pearl;
    private static Texture2D icon;

    /// <summary>
    /// A three-branch sprig with leaves, berries and a red bow under the mount, plus a copy of it
    /// carried on the item itself.
    /// </summary>
    internal static void Build(Transform mount, Item item) {
        // The Find paths must match the prefab hierarchies; if a child is missing, the chained
        // GetComponent throws here.
        MeshFilter leavesSource = Resources.Load<GameObject>("0_Items/Winterberry Orange").transform.Find("Yuzu Berry/Leaves.001").GetComponent<MeshFilter>();
        Material pine = leavesSource.GetComponent<MeshRenderer>().sharedMaterial;
        MeshFilter berrySource = Resources.Load<GameObject>("0_Items/Snowball").transform.Find("View").GetComponentInChildren<MeshFilter>(true);
        Material plastic = berrySource.GetComponent<MeshRenderer>().sharedMaterial;
        // Both the berry and ribbon materials are tinted copies of the snowball material, so the
        // prefab's shared material is left untouched.
        pearl = Tint(plastic, "Ivory mistletoe berry", new Color(0.98f, 0.96f, 0.78f));
        ribbon = Tint(plastic, "Mistletoe ribbon", new Color(0.85f, 0.065f, 0.075f));
        Mesh bow = WinterAssets.Load<Mesh>("items.small-bow");
        Mesh cylinder = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
        Transform sprig = new GameObject("Mistletoe sprig").transform;
        sprig.SetParent(mount, false);
        Vector3 root = new(0, -0.025f, 0.035f);
        // Three branches for offset -1, 0 and 1. The middle one hangs lower (y -0.38 against
        // -0.265) and further forward (z 0.12 against 0.08). Example: offset 1 gives tip (0.15,
        // -0.265, 0.08) and delta (0.15, -0.24, 0.045) from the root.
        for (int offset = -1; offset <= 1; ++offset) {
            float spread = offset * 0.15f;
            Vector3 tip = new(spread, offset == 0 ? -0.38f : -0.265f, 0.08f + (offset == 0 ? 0.04f : 0));
            Vector3 delta = tip - root;
            // The cylinder sits at the branch midpoint with its up axis turned onto delta and its
            // height set to delta's length, so it spans root to tip exactly.
            Piece(sprig, "Stem", cylinder, pine, (root + tip) * 0.5f, Quaternion.FromToRotation(Vector3.up, delta), new(0.016f, delta.magnitude, 0.016f));
            Quaternion tilt = Quaternion.Euler(10, offset * -15, offset * 34);
            // Large leaf clusters sit 84% of the way to the tip and the smaller upper leaves at
            // 45%.
            Vector3 leafCenter = Vector3.Lerp(root, tip, 0.84f);
            Piece(sprig, "Berry leaves", leavesSource.sharedMesh, pine, leafCenter, tilt, new(0.22f, 0.33f, 0.085f));
            Vector3 upper = Vector3.Lerp(root, tip, 0.45f);
            Piece(sprig, "Upper leaves", leavesSource.sharedMesh, pine, upper, Quaternion.Euler(12, offset * 18, -32 + offset * 28), new(0.14f, 0.22f, 0.065f));
            for (int berry = 0; berry < 3; ++berry) {
                // Berry 0 sits at (-0.011, 0.01), berry 1 at (0.027, 0.01) and berry 2 at (-0.011,
                // -0.026) from the leaf centre. Each is pushed 0.052 plus 0.005 per index toward z
                // so it shows in front of the leaves.
                Vector3 position = leafCenter + new Vector3(berry == 1 ? 0.027f : -0.011f, berry == 2 ? -0.026f : 0.01f, 0.052f + berry * 0.005f);
                Piece(sprig, "Pearl berry", berrySource.sharedMesh, pearl, position, Quaternion.identity, Vector3.one * 0.054f);
            }
        }
        Piece(sprig, "Holiday bow", bow, ribbon, root + Vector3.forward * 0.055f, Quaternion.Euler(0, 0, -12), new(0.23f, 0.17f, 0.09f));
        // Hides the item's Compass child, when present, so only the sprig shows on the carried
        // item.
        Transform compass = item.transform.Find("Compass");
        if (compass) {
            compass.gameObject.SetActive(false);
        }
        // The finished sprig is cloned onto the item, while the original stays under mount as the
        // hung version.
        Transform carried = UnityEngine.Object.Instantiate(sprig, item.transform, false);
        carried.localPosition = new(0, 0.17f, 0);
        carried.localRotation = Quaternion.Euler(16, 0, -17);
        carried.SetAsFirstSibling();
        // The box encloses the hanging branches, centred below and in front of the copy's origin.
        BoxCollider sensor = carried.gameObject.AddComponent<BoxCollider>();
        sensor.center = new(0, -0.19f, 0.075f);
        sensor.size = new(0.39f, 0.51f, 0.14f);
        // The item's renderers become exactly the sprig parts; the first renderer in hierarchy
        // order is the first stem built.
        Renderer[] mounted = carried.GetComponentsInChildren<Renderer>(true);
        item.mainRenderer = mounted[0];
        item.addtlRenderers = mounted;
        using Stream picture = typeof(MistletoeAppearance).Assembly.GetManifestResourceStream("PeakWinterEvent.MistletoeIcon");
        if (picture != null) {
            using MemoryStream png = new();
            picture.CopyTo(png);
            icon = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Mistletoe icon", hideFlags = HideFlags.DontSave };
            icon.LoadImage(png.ToArray(), true);
            icon.wrapMode = TextureWrapMode.Clamp;
            item.UIData.icon = icon;
        }
    }

    /// <summary>
    /// Copies source so the tint affects only this new material; DontSave keeps it out of scene
    /// saving.
    /// </summary>
    private static Material Tint(Material source, string name, Color color) {
        Material material = new(source) { name = name, hideFlags = HideFlags.DontSave };
        material.SetColor("_Tint", color);
        return material;
    }

    /// <summary>
    /// Scales the mesh so its bounds match size on each axis. The position is then offset by the
    /// rotated, scaled bounds centre, so the mesh's visual centre lands on center whatever its
    /// pivot. Example: bounds height 2 and size.y 0.5 give y scale 0.25.
    /// </summary>
    private static void Piece(Transform parent, string name, Mesh mesh, Material material, Vector3 center, Quaternion rotation, Vector3 size) {
        GameObject part = new(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(parent, false);
        Bounds bounds = mesh.bounds;
        Vector3 scale = new(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
        part.transform.localScale = scale;
        part.transform.localRotation = rotation;
        part.transform.localPosition = center - rotation * Vector3.Scale(bounds.center, scale);
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Destroys only the materials and icon created in Build; objects still using them keep
    /// references to destroyed assets.
    /// </summary>
    internal static void Reset() {
        if (pearl) { UnityEngine.Object.Destroy(pearl); }
        if (ribbon) { UnityEngine.Object.Destroy(ribbon); }
        if (icon) { UnityEngine.Object.Destroy(icon); }
        ribbon = null;
        pearl = null;
        icon = null;
    }
}

/// <summary>
/// Shared static state: mounts of the active scene, guids of placed items, and pending placement
/// writes.
/// </summary>
internal static class MistletoeItem {
    internal const string Prompt = "HICCUP_WINTER_HANG_MISTLETOE";
    /// <summary>
    /// Keys are this prefix + run id in "N" form + "/" + scene name + "/" + 32-digit placement
    /// guid.
    /// </summary>
    private const string Property = "hiccup.winter.mistletoe.v1/";
    private const byte HealEvent = 181;
    private static readonly Dictionary<Guid, MistletoeSprig> mounts = [];
    /// <summary>
    /// Guids of every placement read back for the current run in any scene; items with these guids
    /// are consumed wherever they are found.
    /// </summary>
    private static readonly HashSet<Guid> paidItems = [];
    /// <summary>
    /// Poses already sent but not yet seen in the room properties, by full key, so a retry resends
    /// identical data. Valid only for placementRoom.
    /// </summary>
    private static readonly Dictionary<string, float[]> outstanding = [];
    private static Room placementRoom, activeRoom;
    /// <summary>
    /// Setting Dirty makes the next Tick re-read all placements.
    /// </summary>
    private static readonly ReceiptChanges receipts = new(Property);
    private static string activeScope, runPrefix;
    private static Guid? activeRun;
    private static int activeScene = -1;
    private static float nextScan;
    private static bool listening;
    internal static GameObject MountTemplate { get; private set; }

    /// <summary>
    /// Registers the prompt text and turns primary use into a 0.55 s action with a progress
    /// display. It then builds the hung template and the carried sprig, and attaches the placement
    /// behaviour to the item.
    /// </summary>
    internal static void Configure(Item sprig, Transform templateRoot) {
        WinterLuggageItems.AddText(Prompt, "Hang mistletoe");
        sprig.UIData.hasMainInteract = true;
        sprig.UIData.mainInteractPrompt = Prompt;
        sprig.UIData.hasSecondInteract = sprig.UIData.hasScrollingInteract = false;
        sprig.canUseOnFriend = sprig.mustUseOnFriend = false;
        sprig.usingTimePrimary = 0.55f;
        sprig.showUseProgress = true;
        MountTemplate = new("HiccupWinterHungMistletoe");
        MountTemplate.transform.SetParent(templateRoot, false);
        MistletoeAppearance.Build(MountTemplate.transform, sprig);
        sprig.gameObject.AddComponent<MistletoePlacement>();
    }

    /// <summary>
    /// Idempotent: the listening flag stops a second subscription to Photon events.
    /// </summary>
    internal static void Listen() {
        if (listening) { return; }
        PhotonNetwork.NetworkingClient.EventReceived += Receive;
        receipts.Watch(true);
        listening = true;
    }

    /// <summary>
    /// Ready only in a loaded scene that either holds the RunManager with a nonempty run id or is
    /// named Airport.
    /// </summary>
    internal static bool PlacementReady(Scene scene) {
        if (!scene.isLoaded) {
            return false;
        }
        RunManager manager = RunManager.Instance;
        return (manager && manager.gameObject.scene == scene && manager.RunId != Guid.Empty) || scene.name == "Airport";
    }

    /// <summary>
    /// Without a RunManager the run part is empty, leaving the prefix followed by "/".
    /// </summary>
    private static string RunScope() => Property + (RunManager.Instance ? RunManager.Instance.RunId.ToString("N") : "") + "/";
    private static string Scope(Scene scene) => RunScope() + scene.name + "/";

    /// <summary>
    /// The placement id keys the room property, so a retry reuses the pending pose instead of
    /// recording a second placement.
    /// </summary>
    internal static bool Record(Vector3 point, Vector3 normal, string placementId) {
        Room room = PhotonNetwork.CurrentRoom;
        // Rejects the call without a room, with the feature off, with an id that is not 32 hex
        // digits, or with an invalid pose.
        if (room == null || !WinterLuggageItems.MistletoeEnabled || !Guid.TryParseExact(placementId, "N", out _) ||
            !ValidPose(point, normal)) {
            return false;
        }
        Scene scene = SceneManager.GetActiveScene();
        if (!PlacementReady(scene)) {
            return false;
        }
        string key = Scope(scene) + placementId;
        // The outstanding cache belongs to one room, so joining another drops it.
        if (placementRoom != room) {
            outstanding.Clear();
            placementRoom = room;
        }
        if (!room.CustomProperties.ContainsKey(key)) {
            // A retry with the same id reuses the first pose even if the aim has moved. Once the
            // key is present in the room, nothing is sent and true is still returned.
            if (!outstanding.TryGetValue(key, out float[] pose)) {
                pose = [point.x, point.y, point.z, normal.x, normal.y, normal.z];
            }
            if (!room.SetCustomProperties(new Hashtable { [key] = pose })) {
                return false;
            }
            outstanding[key] = pose;
        }
        // Zeroing nextScan makes the next Tick read placements at once instead of waiting out its
        // quarter second.
        nextScan = 0;
        return true;
    }

    /// <summary>
    /// The point must lie within 1e5 units and the normal must be about unit length (squared within
    /// 0.02 of 1). |normal.y| &lt; 0.52 limits surfaces to those tilted at most about 31 degrees
    /// from vertical, so floors and ceilings fail.
    /// </summary>
    private static bool ValidPose(Vector3 point, Vector3 normal) => point.sqrMagnitude < 1e10f &&
        Mathf.Abs(normal.sqrMagnitude - 1) < 0.02f && Mathf.Abs(normal.y) < 0.52f;
    internal static bool Paid(Item item) => item && item.data != null && paidItems.Contains(item.data.guid);

    /// <summary>
    /// Consumes a placed sprig only while the local player holds it in the selected slot.
    /// </summary>
    internal static bool CollectHeld(Item item) {
        if (!Paid(item) || !item.gameObject.activeInHierarchy || !item.photonView.IsMine) {
            return false;
        }
        Character holder = item.holderCharacter;
        if (!holder || !holder.IsLocal || item.itemState != ItemState.Held || holder.data.currentItem != item) {
            return false;
        }
        // The selected slot must hold this very item by guid and carry a mistletoe prefab before
        // Consume is sent to everyone with the holder's view id.
        Optionable<byte> selection = holder.refs.items.currentSelectedSlot;
        ItemSlot slot = selection.IsSome ? holder.player?.GetItemSlot(selection.Value) : null;
        if (slot?.data?.guid is not { } guid || guid != item.data.guid || !WinterLuggageItems.IsMistletoe(slot.prefab)) {
            return false;
        }
        item.photonView.RPC(nameof(Item.Consume), RpcTarget.All, holder.photonView.ViewID);
        return true;
    }

    /// <summary>
    /// Empties a slot only if it holds mistletoe whose guid was recorded as placed.
    /// </summary>
    private static void CollectPocket(ItemSlot slot, Player owner) {
        if (slot == null || !WinterLuggageItems.IsMistletoe(slot.prefab) || slot.data?.guid is not { } guid || !paidItems.Contains(guid)) {
            return;
        }
        owner.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
    }

    /// <summary>
    /// Runs at most every 0.25 s of unscaled time. Losing the room, the feature, the template or a
    /// ready scene clears any hung sprigs.
    /// </summary>
    internal static void Tick() {
        if (Time.unscaledTime < nextScan) {
            return;
        }
        nextScan = Time.unscaledTime + 0.25f;
        Room room = PhotonNetwork.CurrentRoom;
        if (!WinterLuggageItems.MistletoeEnabled || room == null || !MountTemplate) {
            if (activeRoom != null) {
                ClearScene();
            }
            return;
        }
        Scene scene = SceneManager.GetActiveScene();
        if (!PlacementReady(scene)) {
            if (activeRoom != null) {
                ClearScene();
            }
            return;
        }
        RunManager manager = RunManager.Instance;
        Guid? run = manager ? manager.RunId : null;
        // The scene handle is compared, not the name, so reloading the same scene counts as a
        // change. A change drops old mounts and forces a fresh read.
        if (activeRoom != room || activeRun != run || activeScene != (int)scene.handle) {
            ClearScene();
            activeRoom = room;
            activeRun = run;
            runPrefix = RunScope();
            activeScope = runPrefix + scene.name + "/";
            activeScene = (int)scene.handle;
            receipts.Dirty = true;
        }
        if (receipts.Dirty) {
            receipts.Dirty = false;
            ReadPlacements(room, scene);
        }
        Player player = Player.localPlayer;
        Character character = Character.localCharacter;
        // Collection needs at least one placed guid and a local player whose character is the
        // local character.
        if (paidItems.Count == 0 || !character || !player || player.character != character) {
            return;
        }
        Item held = character.data.currentItem;
        if (WinterLuggageItems.IsMistletoe(held)) {
            CollectHeld(held);
        }
        // Inventory slots and the temporary full slot are swept too, so a placed sprig is removed
        // wherever it was stowed.
        foreach (ItemSlot slot in player.itemSlots) {
            CollectPocket(slot, player);
        }
        CollectPocket(player.tempFullSlot, player);
    }

    /// <summary>
    /// Takes every entry under the current run prefix with a six-float pose. The text after the
    /// last slash must be exactly 32 hex digits.
    /// </summary>
    private static void ReadPlacements(Room room, Scene scene) {
        foreach (System.Collections.DictionaryEntry entry in room.CustomProperties) {
            if (entry.Key is not string key || !key.StartsWith(runPrefix, StringComparison.Ordinal) ||
                entry.Value is not float[] pose || pose.Length != 6) {
                continue;
            }
            int separator = key.LastIndexOf('/') + 1;
            if (key.Length != separator + 32 || !Guid.TryParseExact(key[separator..], "N", out Guid guid)) {
                continue;
            }
            Vector3 point = new(pose[0], pose[1], pose[2]);
            Vector3 normal = new(pose[3], pose[4], pose[5]);
            if (!ValidPose(point, normal)) {
                continue;
            }
            // Guids from all scenes of the run are marked placed and leave the outstanding cache,
            // but only keys under activeScope spawn mounts.
            paidItems.Add(guid);
            outstanding.Remove(key);
            if (!key.StartsWith(activeScope, StringComparison.Ordinal)) {
                continue;
            }
            // Missing or destroyed mounts are recreated, so a lost sprig respawns on the next
            // read.
            if (!mounts.TryGetValue(guid, out MistletoeSprig mount) || !mount) {
                // Spawned 0.08 out from the wall along its normal and turned by FaceWall.
                GameObject instance = UnityEngine.Object.Instantiate(MountTemplate, point + normal * 0.08f, MistletoePlacement.FaceWall(normal));
                SceneManager.MoveGameObjectToScene(instance, scene);
                MistletoeSprig branch = instance.AddComponent<MistletoeSprig>();
                branch.Id = guid;
                mounts[guid] = branch;
                instance.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Only the branch currently registered for its id triggers a re-read, so stale copies are
    /// ignored.
    /// </summary>
    internal static void MountLost(MistletoeSprig branch) {
        if (mounts.TryGetValue(branch.Id, out MistletoeSprig current) && current == branch) {
            receipts.Dirty = true;
        }
    }

    /// <summary>
    /// Pulses waiting to be sent; all entries belong to pulseTick.
    /// </summary>
    private static readonly List<(MistletoeSprig Branch, int First, int Second)> queued = [];
    private static readonly RaiseEventOptions others = new() { Receivers = ReceiverGroup.Others };
    private static int pulseTick;

    /// <summary>
    /// Pulses of one tick are batched into host events, so the other clients receive a few
    /// packets however many pairs stand under sprigs.
    /// </summary>
    internal static void Notify(MistletoeSprig branch, int tick, Character first, Character second) {
        int firstView = first.photonView.ViewID;
        // A missing second character is sent as view id 0.
        int secondView = second ? second.photonView.ViewID : 0;
        branch.Receive(tick, firstView, secondView);
        // The pulse is applied locally first, and nothing goes on the network offline or with
        // fewer than two players.
        if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom.PlayerCount < 2) {
            return;
        }
        // A pulse from a new tick flushes the previous batch, so each batch carries a single tick.
        if (queued.Count != 0 && pulseTick != tick) {
            FlushPulses();
        }
        pulseTick = tick;
        queued.Add((branch, firstView, secondView));
    }

    private static void Receive(EventData value) {
        // Accepts only event 181 sent by the current master client, with a four-item array
        // starting with an int tick.
        if (value.Code != HealEvent || !WinterLuggageItems.MistletoeEnabled || PhotonNetwork.MasterClient?.ActorNumber != value.Sender ||
            value.CustomData is not object[] { Length: 4 } data || data[0] is not int tick) {
            return;
        }
        ReadPulses(tick, data);
    }

    /// <summary>
    /// Mounts are deactivated before Destroy so they vanish immediately. Outstanding poses survive
    /// only while the room is unchanged.
    /// </summary>
    internal static void ClearScene() {
        foreach (MistletoeSprig branch in mounts.Values) {
            if (branch) {
                branch.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(branch.gameObject);
            }
        }
        mounts.Clear();
        queued.Clear();
        paidItems.Clear();
        if (placementRoom != PhotonNetwork.CurrentRoom) {
            outstanding.Clear();
            placementRoom = null;
        }
        activeRoom = null;
        activeScope = null;
        activeScene = -1;
        nextScan = 0;
    }

    /// <summary>
    /// With keepTemplate the template, prompt text and materials stay for later use; otherwise
    /// everything built in Configure is released.
    /// </summary>
    internal static void Reset(bool keepTemplate = false) {
        ClearScene();
        if (listening) {
            PhotonNetwork.NetworkingClient.EventReceived -= Receive;
        }
        receipts.Watch(false);
        listening = false;
        outstanding.Clear();
        placementRoom = null;
        if (keepTemplate) { return; }
        LocalizedText.mainTable.Remove(Prompt);
        MountTemplate = null;
        MistletoeAppearance.Reset();
    }

    /// <summary>
    /// Only the master client in the active room sends. The queue is emptied either way, even if
    /// sending throws.
    /// </summary>
    internal static void FlushPulses() {
        if (queued.Count == 0) {
            return;
        }
        try {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room != activeRoom || !PhotonNetwork.IsMasterClient) {
                return;
            }
            SendBatches();
        } finally {
            queued.Clear();
        }
    }

    private static void SendBatches() {
        // Up to 32 pairs per packet. Example: 70 queued pulses go out as packets of 32, 32 and 6.
        // A full packet carries 512 id bytes, the limit ReadPulses accepts.
        const int PerPacket = 32;
        for (int offset = 0; offset < queued.Count; offset += PerPacket) {
            int count = Math.Min(PerPacket, queued.Count - offset);
            byte[] ids = new byte[count * 16];
            int[] people = new int[count * 2];
            for (int index = 0; index < count; ++index) {
                (MistletoeSprig branch, int first, int second) = queued[offset + index];
                // Each sprig guid fills its own 16-byte window of ids; pair index i uses
                // people[2i] and people[2i+1].
                _ = branch.Id.TryWriteBytes(new Span<byte>(ids, index * 16, 16));
                people[index * 2] = first;
                people[index * 2 + 1] = second;
            }
            PhotonNetwork.RaiseEvent(HealEvent, new object[] { pulseTick, activeScope, ids, people },
                others, SendOptions.SendReliable);
        }
    }

    private static void ReadPulses(int tick, object[] data) {
        // Requires a matching scene scope and 1 to 32 guids (16 bytes each), with two view ids per
        // guid. Example: 3 guids are 48 bytes and need 6 ints, which is 48 / 8.
        if (data[1] is not string scope || scope != activeScope || data[2] is not byte[] ids ||
            data[3] is not int[] people || ids.Length == 0 || ids.Length > 512 || ids.Length % 16 != 0 ||
            people.Length != ids.Length / 8) {
            return;
        }
        for (int index = 0; index < people.Length / 2; ++index) {
            // Pulses for sprigs this client has not spawned are skipped.
            if (mounts.TryGetValue(new Guid(new ReadOnlySpan<byte>(ids, index * 16, 16)), out MistletoeSprig branch) && branch) {
                branch.Receive(tick, people[index * 2], people[index * 2 + 1]);
            }
        }
    }
}

/// <summary>
/// Runs on every mistletoe item. It previews the hanging spot while the item is held and records
/// the placement when the primary use finishes.
/// </summary>
internal sealed class MistletoePlacement : MonoBehaviour {
    internal const float Reach = 3.5f;

    /// <summary>
    /// Reused hit buffer for the item-ignoring line check, holding up to 32 hits.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[32];
    private Item item;
    private GameObject preview;
    private Renderer[] previewRenderers;
    /// <summary>
    /// Null forces the first preview to be tinted whichever way the aim is.
    /// </summary>
    private bool? previewValid;
    /// <summary>
    /// After a recorded placement, Held stays false until this time, so the same item is not placed
    /// again.
    /// </summary>
    private float retryAt;

    private void OnEnable() {
        item = GetComponent<Item>();
        item.OnPrimaryFinishedCast += FinishCast;
    }

    private void OnDisable() {
        if (item) {
            item.OnPrimaryFinishedCast -= FinishCast;
        }
        if (preview) {
            preview.SetActive(false);
            UnityEngine.Object.Destroy(preview);
        }
        preview = null;
        previewValid = null;
    }

    /// <summary>
    /// True only for an unplaced item held by its local owner as the current item, not being
    /// consumed, with the feature on, the scene ready and no retry wait.
    /// </summary>
    private bool Held() => item && Time.unscaledTime >= retryAt && !MistletoeItem.Paid(item) && WinterLuggageItems.MistletoeEnabled &&
        item.itemState == ItemState.Held && !item.consuming && item.holderCharacter && item.holderCharacter.IsLocal &&
        item.holderCharacter.data.currentItem == item && item.photonView.IsMine && MistletoeItem.PlacementReady(SceneManager.GetActiveScene());

    private bool Aim(out RaycastHit hit) {
        // Fails when nothing is held or there is no camera, with hit left empty so Update hides
        // the preview.
        hit = default;
        MainCamera camera = MainCamera.instance;
        if (!camera || !Held()) {
            return false;
        }
        Transform lens = camera.transform;
        hit = HelperFunctions.LineCheckIgnoreItem(lens.position, lens.position + lens.forward * Reach,
            HelperFunctions.LayerType.TerrainMap, hits, item);
        // When the line check lands on a trigger, the ray is cast again ignoring triggers.
        if (hit.collider && hit.collider.isTrigger) {
            Physics.Raycast(lens.position, lens.forward, out hit, Reach,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore);
        }
        CharacterRagdoll ragdoll = item.holderCharacter.refs?.ragdoll;
        // The hit can come back with false: the preview then turns red. Valid spots have no
        // rigidbody, are steep, and lie at least 0.12 above the holder's head.
        return hit.collider && !hit.collider.attachedRigidbody && Mathf.Abs(hit.normal.y) < 0.52f &&
            ragdoll && ragdoll.partDict.TryGetValue(BodypartType.Head, out Bodypart head) && head &&
            hit.point.y >= head.transform.position.y + 0.12f;
    }

    /// <summary>
    /// Flattens the normal onto the horizontal, so a near-vertical normal gives no usable
    /// direction; Update uses identity beyond |y| 0.99.
    /// </summary>
    internal static Quaternion FaceWall(Vector3 normal) {
        return Quaternion.LookRotation(Vector3.ProjectOnPlane(normal, Vector3.up).normalized, Vector3.up);
    }

    private void Update() {
        // A placed sprig still in the hand is consumed first.
        if (MistletoeItem.CollectHeld(item)) {
            return;
        }
        if (MistletoeItem.Paid(item)) {
            // A placed sprig lying on the ground is destroyed by its owner; otherwise
            // WinterItemUse.CollectPacked handles it.
            if (item.itemState == ItemState.Ground && item.photonView.IsMine) {
                PhotonNetwork.Destroy(gameObject);
            } else {
                WinterItemUse.CollectPacked(item);
            }
            return;
        }
        bool aiming = Aim(out RaycastHit hit);
        // Primary use is allowed only while the aim is valid.
        item.overrideUsability = Optionable<bool>.Some(aiming);
        if (!hit.collider || !MistletoeItem.MountTemplate) {
            if (preview) {
                preview.SetActive(false);
            }
            return;
        }
        if (!preview) {
            preview = UnityEngine.Object.Instantiate(MistletoeItem.MountTemplate);
            preview.name = "Mistletoe placement preview";
            previewRenderers = preview.GetComponentsInChildren<Renderer>(true);
        }
        preview.transform.SetPositionAndRotation(hit.point + hit.normal * 0.08f,
            Mathf.Abs(hit.normal.y) < 0.99f ? FaceWall(hit.normal) : Quaternion.identity);
        // The property block is rebuilt only when validity flips, setting green or red on both
        // _Tint and _BaseColor.
        if (aiming != previewValid) {
            Color tint = aiming ? new(0.24f, 1, 0.46f) : new(1, 0.16f, 0.12f);
            MaterialPropertyBlock block = new();
            block.SetColor("_Tint", tint);
            block.SetColor("_BaseColor", tint);
            foreach (Renderer renderer in previewRenderers) {
                renderer.SetPropertyBlock(block);
            }
            previewValid = aiming;
        }
        preview.SetActive(true);
    }

    private void FinishCast() => TryPlace();

    internal bool TryPlace() {
        // The aim is checked again at the end of the cast, since the player may have turned during
        // the 0.55 s use.
        if (!Aim(out RaycastHit hit)) {
            return false;
        }
        item.GetData<OptionableIntItemData>(DataEntryKey.InstanceData);
        // Instance data is requested before the guid is read; an empty guid aborts placement.
        if (item.data.guid == Guid.Empty ||
            !MistletoeItem.Record(hit.point, hit.normal, item.data.guid.ToString("N"))) {
            return false;
        }
        // After a successful record, retries wait 4 s. Tick then reads placements at once, since
        // Record zeroed nextScan. If the property has arrived, the item is marked placed and
        // consumed from the hand.
        retryAt = Time.unscaledTime + 4f;
        MistletoeItem.Tick();
        MistletoeItem.CollectHeld(item);
        return true;
    }
}
