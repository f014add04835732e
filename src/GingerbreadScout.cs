/*
 * Turns the cookie item into a gingerbread figure whose look comes from a player in the room.
 * Configure rebuilds the cookie prefab once and keeps that component as the shared template. Each
 * spawned copy reads a packed look from its mod item data in Start; if none is stored, the owner
 * of its photon view picks one from the item's guid, stores it and syncs it. Dress hands the look
 * to GingerbreadStamp for mesh, material and icon, and two Harmony postfixes reuse the template to
 * read a stack's stored look when drawing inventory and backpack-wheel icons.
 */
namespace PeakWinterEvent;

using HarmonyLib;
using Photon.Pun;
using PEAKLib.Items;
using UnityEngine;

sealed class GingerbreadScout : ModItemComponent {
    /// <summary>
    /// Set only by Configure and cleared by Reset; while it is null, IsCookie is false and SlotLook
    /// returns false, so the icon patches do nothing.
    /// </summary>
    static GingerbreadScout template;
    [SerializeField] MeshRenderer biscuit;
    [SerializeField] MeshFilter cutter;

    // Dress up the Cookie Scout prefab once, before anything can copy it.
    internal static void Configure(Item cookie) {
        // The child named TrailMix becomes the visible body; its MeshFilter, MeshCollider and
        // MeshRenderer are all taken from that one transform.
        var crumb = cookie.transform.Find("TrailMix");
        var cutout = crumb.GetComponent<MeshFilter>();
        var snap = crumb.GetComponent<MeshCollider>();
        var scout = cookie.gameObject.AddComponent<GingerbreadScout>();
        scout.biscuit = crumb.GetComponent<MeshRenderer>();
        scout.cutter = cutout;

        crumb.localPosition = new Vector3(0f, 0.18f, 0.12f);
        crumb.localRotation = Quaternion.identity;
        crumb.localScale = Vector3.one;
        cutout.sharedMesh = GingerbreadStamp.ShapeFor(GingerbreadLook.Default);
        // The collider gets the shared baked outline, while the visible mesh above gets the
        // default look's hat variant.
        snap.sharedMesh = GingerbreadStamp.Shape;
        // BiscuitMaterial caches its result, so only the first prefab's shader is used for the
        // base material that every later look clones.
        scout.biscuit.sharedMaterials = new[] {
            GingerbreadStamp.BiscuitMaterial(scout.biscuit.sharedMaterial.shader),
        };
        cookie.UIData.icon = GingerbreadStamp.IconFor(GingerbreadLook.Default);
        cookie.UIData.hasAltIcon = cookie.UIData.hasColorBlindIcon = false;

        cookie.GetComponent<Action_RestoreHunger>().restorationAmount = 0.15f;
        Object.DestroyImmediate(cookie.GetComponent<Action_GiveExtraStamina>());
        // item is assigned before template so that IsCookie, which reads template.item.itemID,
        // never sees a template without an item.
        scout.item = cookie;
        template = scout;
    }

    internal static bool IsCookie(Item item)
        => template && item && item.itemID == template.item.itemID;

    static GingerbreadLook Pick(System.Guid id) {
        var catalog = Customization.Instance;
        // Without the catalog, game handler or a room there is no player to copy, so the default
        // look is returned.
        if (!catalog || !GameHandler.Initialized || !PhotonNetwork.InRoom)
            return GingerbreadLook.Default;
        var everyone = new System.Collections.Generic.List<Photon.Realtime.Player>();
        foreach (var player in PhotonNetwork.PlayerList)
            if (player != null && !player.IsInactive) everyone.Add(player);
        if (everyone.Count == 0) return GingerbreadLook.Default;
        // Everyone in the room reads the same unique ID and gets the same answer.
        var chosen = everyone[new System.Random(id.GetHashCode()).Next(everyone.Count)];
        var clothes = GameHandler.GetService<PersistentPlayerDataService>()
            ?.GetPlayerData(chosen)?.customizationData;
        return GingerbreadLook.From(clothes, catalog);
    }

    /// <summary>
    /// Polls every 0.2 s of real time for up to 3 s, then calls InitializeLook even if the catalog
    /// is still missing. The second loop waits on until the catalog exists, because looks decorated
    /// without it are the default preview, and then re-dresses from whatever look is now stored.
    /// </summary>
    System.Collections.IEnumerator WaitForWardrobe() {
        var delay = new WaitForSecondsRealtime(0.2f);
        var timeout = Time.realtimeSinceStartup + 3f;
        while ((!Customization.Instance || !GameHandler.Initialized) && Time.realtimeSinceStartup < timeout)
            yield return delay;
        InitializeLook();
        while (!Customization.Instance && PhotonNetwork.InRoom) yield return delay;
        if (ReadLook(out var look)) Dress(look);
    }

    void Start() {
        if (!item) item = GetComponent<Item>();
        // Dressing from stored data first lets copies that arrive with a synced look show it at
        // once; outside a room nothing further happens.
        if (ReadLook(out var look)) Dress(look);
        if (!PhotonNetwork.InRoom) return;
        if (Customization.Instance && GameHandler.Initialized) {
            InitializeLook();
        } else {
            StartCoroutine(WaitForWardrobe());
        }
    }

    void InitializeLook() {
        if (ReadLook(out var stored)) {
            Dress(stored);
            return;
        }
        // Only the owner chooses and writes a look; other clients are dressed when the data
        // reaches them through OnInstanceDataSet.
        if (!photonView.IsMine || !PhotonNetwork.InRoom) return;
        item.GetData<IntItemData>(DataEntryKey.ItemUses);
        var look = Pick(item.data.guid);
        SetRawModItemData(look.Pack());
        Dress(look);
        // Syncs after the look is written so the other clients receive the stored value rather
        // than choosing their own.
        ForceSync();
    }

    /// <summary>
    /// Runs when instance data is set, which is how non-owners pick up the owner's choice.
    /// </summary>
    public override void OnInstanceDataSet() {
        if (!item) item = GetComponent<Item>();
        if (ReadLook(out var look)) Dress(look);
    }

    bool ReadLook(out GingerbreadLook look) {
        look = GingerbreadLook.Default;
        // False when there is no item data, no raw mod data, or the raw data does not unpack; look
        // then stays Default.
        return item.data != null && TryGetRawModItemData(out var raw)
            && GingerbreadLook.Unpack(raw, out look);
    }

    // Inventory and backpack art read each stack's own data through the template.
    static bool SlotLook(ItemInstanceData data, out GingerbreadLook look, bool assign = false) {
        look = GingerbreadLook.Default;
        if (!template || data == null) return false;
        var item = template.item;
        var previous = item.data;
        item.data = data;
        try {
            if (template.ReadLook(out look)) return true;
            if (!assign) return false;
            look = Pick(data.guid);
            template.SetRawModItemData(look.Pack());
            return true;
        } finally {
            item.data = previous;
        }
    }

    void Dress(GingerbreadLook look)
        => GingerbreadStamp.Dress(look, item, cutter, biscuit);

    /// <summary>
    /// Reset drops the template and every cached texture, mesh and material; ClearSession keeps the
    /// template and only frees per-session looks and samples.
    /// </summary>
    internal static void Reset() {
        template = null;
        GingerbreadStamp.Reset();
    }
    internal static void ClearSession() => GingerbreadStamp.ClearSession();

    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem))]
    static class SlotIcon {
        static void Postfix(InventoryItemUI __instance, ItemSlot slot) {
            // Backpack slots are skipped; a stack with no stored look keeps the icon SetItem
            // already assigned.
            if (__instance.isBackpack || !IsCookie(slot?.prefab)) return;
            if (SlotLook(slot.data, out var look))
                __instance.icon.texture = GingerbreadStamp.IconFor(look);
        }
    }

    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.SetItemIcon))]
    static class BackpackIcon {
        static void Postfix(BackpackWheelSlice __instance, Item iconHolder, ItemInstanceData itemInstanceData) {
            if (IsCookie(iconHolder) && SlotLook(itemInstanceData, out var look))
                __instance.image.texture = GingerbreadStamp.IconFor(look);
        }
    }
}
