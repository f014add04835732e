/*
 * Replaces amulet models, names and icons with winter ornaments while the option is selected,
 * using Harmony postfixes. Apply(true) dresses every amulet and pedestal item already present,
 * inactive ones included, and the Start and Awake postfixes dress those created later. Each
 * dressed mesh gets a WinterOrnamentSkin that remembers the originals. Reset restores every skin
 * first and then destroys the generated assets.
 */
using System;
using Peak;
using HarmonyLib;
using UnityEngine;

namespace PeakWinterEvent;

[HarmonyPatch]
internal static class WinterOrnaments
{
    /// <summary>
    /// Names of the model child under each owner, in the same index order as
    /// WinterOrnamentArt.Titles.
    /// </summary>
    private static readonly string[] meshNames =
    {
        "Medallion_Bird",
        "Medallion_Goat",
        "Medallion_Turtle",
        "Medallion_BingBong",
    };

    /// <summary>
    /// Guards every patch. Apply and Reset only act when the state actually changes, so repeated
    /// calls do nothing.
    /// </summary>
    private static bool enabled;

    internal static void Apply(bool selected)
    {
        if (!selected)
        {
            Reset();
            return;
        }
        if (enabled) return;
        enabled = true;

        foreach (var amulet in UnityEngine.Object.FindObjectsByType<AmuletBase>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            Dress(amulet, amulet.amuletIndex);

        foreach (var pedestal in UnityEngine.Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            Dress(pedestal, Index(pedestal.itemName));
    }

    /// <summary>
    /// Accepts keys with or without the NAME_ prefix. Unknown keys give -1, which every caller
    /// treats as "not an ornament".
    /// </summary>
    private static int Index(string key) => key switch
    {
        "AMULET_DOUBLEJUMP" or "NAME_AMULET_DOUBLEJUMP" => 0,
        "AMULET_INFINITESTAM" or "NAME_AMULET_INFINITESTAM" => 1,
        "NAME_AMULET_HEALING" or "AMULET_HEALING" => 2,
        "NAME_AMULET_CLONE" or "AMULET_CLONE" => 3,
        _ => -1,
    };

    /// <summary>
    /// Returns without changes when the owner lacks the named child, a mesh or a renderer. An
    /// existing skin is reused, and its Apply ignores repeat calls.
    /// </summary>
    private static void Dress(Component owner, int index)
    {
        if (!enabled || index < 0 || index >= meshNames.Length) return;
        var filter = owner.transform.Find(meshNames[index])?.GetComponent<MeshFilter>();
        if (!filter || !filter.sharedMesh || !filter.TryGetComponent(out MeshRenderer body)) return;

        if (!filter.TryGetComponent(out WinterOrnamentSkin skin))
            skin = filter.gameObject.AddComponent<WinterOrnamentSkin>();
        skin.Apply(filter, body, index);
    }

    internal static void Reset()
    {
        if (!enabled) return;
        enabled = false;

        // Restores the original meshes before WinterOrnamentArt.Release destroys the ornament
        // meshes those objects still reference.
        foreach (var skin in UnityEngine.Object.FindObjectsByType<WinterOrnamentSkin>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            skin.Release();
        WinterOrnamentArt.Release();
    }

    [HarmonyPatch(typeof(AmuletBase), "Start")]
    [HarmonyPostfix]
    private static void Spawned(AmuletBase __instance) => Dress(__instance, __instance.amuletIndex);

    [HarmonyPatch(typeof(FakeItem), "Awake")]
    [HarmonyPostfix]
    private static void PedestalSpawned(FakeItem __instance)
    {
        if (enabled) Dress(__instance, Index(__instance.itemName));
    }

    [HarmonyPatch(typeof(LocalizedText), "GetText", typeof(string), typeof(bool))]
    [HarmonyPostfix]
    private static void ItemTitle(string id, ref string __result)
    {
        if (!enabled || id == null || !id.StartsWith("NAME_AMULET_", StringComparison.Ordinal)) return;
        var index = Index(id);
        if (index >= 0) __result = WinterOrnamentArt.Titles[index];
    }

    [HarmonyPatch(typeof(Item.ItemUIData), "GetIcon")]
    [HarmonyPostfix]
    private static void ItemIcon(Item.ItemUIData __instance, ref Texture2D __result)
    {
        if (!enabled) return;
        var index = Index(__instance.itemName);
        if (index >= 0) __result = WinterOrnamentArt.Icon(index);
    }

    [HarmonyPatch(typeof(InventoryItemUI), "SetItem")]
    [HarmonyPostfix]
    private static void RefreshCachedIcon(InventoryItemUI __instance, ItemSlot slot)
    {
        // Re-reads the icon through GetIcon, which the ItemIcon postfix patches, so a cached slot
        // texture follows the current state. When disabled, the unpatched icon comes back and the
        // slot reverts.
        if (__instance.isBackpack || slot == null || !slot.prefab || Index(slot.prefab.UIData.itemName) < 0) return;
        var icon = slot.prefab.UIData.GetIcon();
        if (__instance.icon.texture != icon) __instance.icon.texture = icon;
    }
}

/// <summary>
/// A live filter reference marks a skin as applied. Release clears every field, so the skin can be
/// applied again later.
/// </summary>
internal sealed class WinterOrnamentSkin : MonoBehaviour
{
    private MeshFilter filter;
    private MeshRenderer body;
    private Mesh oldMesh;
    private Mesh ornamentMesh;
    private Material[] oldMaterials;
    private Material enamel;

    internal void Apply(MeshFilter target, MeshRenderer renderer, int index)
    {
        if (filter) return;
        var original = target.sharedMesh;
        var ornament = WinterOrnamentArt.Fit(index, original);
        var sharedEnamel = WinterOrnamentArt.Material;
        filter = target;
        body = renderer;
        oldMesh = original;
        oldMaterials = body.sharedMaterials;
        ornamentMesh = ornament;
        enamel = sharedEnamel;
        filter.sharedMesh = ornament;
        body.sharedMaterials = new[] { sharedEnamel };
    }

    internal void Release()
    {
        // Restores only what still shows the ornament, so a mesh or materials changed by other
        // code since Apply are not overwritten.
        if (filter && filter.sharedMesh == ornamentMesh)
            filter.sharedMesh = oldMesh;
        if (body && body.sharedMaterial == enamel)
            body.sharedMaterials = oldMaterials;
        filter = null;
        body = null;
        oldMesh = ornamentMesh = null;
        oldMaterials = null;
        enamel = null;
    }
}
