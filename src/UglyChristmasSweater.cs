/*
 * Turns a backpack item into a wearable sweater through Harmony patches. While worn, it cuts
 * incoming cold to a quarter, and its two pockets take one item each. The backpack wheel and name
 * texts show it as a sweater, and each character's LateUpdate dresses or undresses them. Pocket
 * checks run as prefixes on both the ground and the worn add paths, so a refused stash never
 * reaches the original method. The outfits dictionary links each backpack handler to its live
 * UglySweaterOutfit: Dress fills and prunes it, Forget drops entries as outfits are destroyed, and
 * Reset removes every outfit before resetting the shared art.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PeakWinterEvent;

internal static class UglyChristmasSweater
{
    /// <summary>
    /// Holds one outfit per backpack handler. An entry can outlive its component, because Unity
    /// destroys objects on its own schedule, so readers test the value before using it.
    /// </summary>
    static readonly Dictionary<CharacterBackpackHandler, UglySweaterOutfit> outfits = [];

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    static class BundleUp
    {
        static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Only positive Cold gains are scaled, so negative amounts pass through untouched; for
            // example, a gain of 0.08 becomes 0.02.
            if (statusType == CharacterAfflictions.STATUSTYPE.Cold && amount > 0f && WinterLuggageItems.SweaterEnabled && Wearing(__instance.character))
                amount *= .25f;
        }
    }

    [HarmonyPatch(typeof(BackpackSlot), nameof(BackpackSlot.GetPrefabName))]
    static class EquippedItem
    {
        /// <summary>
        /// Returning false skips the stock method, so for a sweater prefab the result is just the
        /// prefab's own name.
        /// </summary>
        static bool Prefix(BackpackSlot __instance, ref string __result)
        {
            if (!WinterLuggageItems.IsSweater(__instance.prefab))
                return true;
            __result = __instance.prefab.name;
            return false;
        }
    }

    [HarmonyPatch]
    static class LoosePockets
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Backpack), nameof(Backpack.Stash));
            yield return AccessTools.Method(typeof(Backpack), nameof(Backpack.RPCAddItemToBackpack));
        }

        /// <summary>
        /// Returning false cancels the original call, so a ground sweater accepts an item only into
        /// slot 0 or 1, and only while that slot is empty.
        /// </summary>
        static bool Prefix(Backpack __instance, byte backpackSlotID) =>
            !WinterLuggageItems.IsSweater(__instance) || PocketOpen(__instance.data, backpackSlotID);
    }

    [HarmonyPatch]
    static class WornPockets
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.StashInBackpack));
            yield return AccessTools.Method(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.RPCAddItemToCharacterBackpack));
        }

        /// <summary>
        /// Applies the same pocket rule to a worn sweater, reading the prefab and data from the
        /// character's player backpack slot instead of a ground Backpack.
        /// </summary>
        static bool Prefix(CharacterBackpackHandler __instance, byte backpackSlotID)
        {
            var slot = __instance.character.player.backpackSlot;
            return !WinterLuggageItems.IsSweater(slot.prefab) || PocketOpen(slot.data, backpackSlotID);
        }
    }

    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.InitWheel))]
    static class PocketWheel
    {
        static void Prefix(BackpackReference bp, ref int slotCount)
        {
            Item item = bp.type == BackpackReference.BackpackType.Backpack
                ? bp.view.GetComponent<Backpack>()
                : bp.view.GetComponent<Character>().player.backpackSlot.prefab;
            if (WinterLuggageItems.IsSweater(item))
                slotCount = Pockets;
        }
    }

    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.InitPickupBackpack))]
    static class RadialIcon
    {
        static void Postfix(BackpackWheelSlice __instance, BackpackReference backpack)
        {
            if (backpack.TryGetBackpackItem(out Backpack item) && WinterLuggageItems.IsSweater(item))
                __instance.image.texture = item.UIData.GetIcon();
        }
    }

    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Hover))]
    static class WearLabel
    {
        static void Postfix(BackpackWheel __instance, BackpackWheelSlice.SliceData sliceData)
        {
            if (sliceData.isBackpackWear && sliceData.backpackReference.TryGetBackpackItem(out Backpack item) && WinterLuggageItems.IsSweater(item))
                __instance.chosenItemText.text = LocalizedText.GetText("WEAR").Replace("#", item.GetName());
        }
    }

    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.GetName))]
    static class WornName
    {
        static void Postfix(BackpackOnBackVisuals __instance, ref string __result)
        {
            var item = __instance.character.player.backpackSlot.prefab;
            if (WinterLuggageItems.IsSweater(item))
                __result = LocalizedText.GetText("SOMEONESPACK").Replace("@", item.GetName()).Replace("#", __instance.character.characterName);
        }
    }

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.LateUpdate))]
    static class Dress
    {
        /// <summary>
        /// Runs after every LateUpdate of each handler. When the sweater is off, any stored outfit
        /// is forgotten and removed. When it is on, an outfit is created lazily and Show refreshes
        /// it every frame.
        /// </summary>
        static void Postfix(CharacterBackpackHandler __instance)
        {
            Character scout = __instance.character;
            if (!Wearing(scout))
            {
                // The entry is removed before old is tested, because a destroyed component can
                // still sit in the dictionary while comparing as null.
                if (outfits.TryGetValue(__instance, out UglySweaterOutfit old))
                {
                    outfits.Remove(__instance);
                    if (old)
                        old.Remove();
                }
                return;
            }
            if (!outfits.TryGetValue(__instance, out UglySweaterOutfit outfit))
            {
                var stock = scout.refs.mainRenderer;
                // Nothing is stored yet in this case, so the next frame tries again once the body
                // renderer has a mesh.
                if (!stock || !stock.sharedMesh)
                    return;
                outfit = __instance.gameObject.AddComponent<UglySweaterOutfit>();
                outfits.Add(__instance, outfit);
                outfit.Fit(stock, __instance.fannypackVisuals);
            }
            outfit.Show(scout);
        }
    }

    private const int Pockets = 2;

    internal static void Configure(Item item)
    {
        var backpack = (Backpack)item;
        backpack.slotCount = Pockets;
        backpack.backpackType = BackpackSlot.BackpackType.Grave;
        item.carryWeight = 2;
        UglySweaterArt.Configure(backpack);
    }

    static bool Wearing(Character character)
    {
        // The sweater counts as worn only if the character is player controlled and its view's
        // owner resolves to a player whose backpack slot holds a sweater. The null-conditional
        // covers a player with no backpack slot.
        if (!character || !character.IsPlayerControlled || !character.refs.view
            || !PlayerHandler.TryGetPlayer(character.refs.view.OwnerActorNr, out Player player)
            || !WinterLuggageItems.IsSweater(player.backpackSlot?.prefab))
            return false;
        var slot = character.refs.items.currentSelectedSlot;
        // While slot 3 is selected the sweater counts as not worn, which also lifts the cold
        // reduction and removes the outfit.
        return !slot.IsSome || slot.Value != 3;
    }

    static bool PocketOpen(ItemInstanceData data, byte slot)
    {
        // The range test comes first, so itemSlots is only ever indexed at 0 or 1. Missing data,
        // or no BackpackData entry, counts as an open pocket. For example, slot 1 with
        // itemSlots[1] empty gives true, and slot 2 always gives false.
        return slot < Pockets
            && (data == null
                || !data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData contents)
                || contents.itemSlots[slot].IsEmpty());
    }

    internal static void Forget(CharacterBackpackHandler owner, UglySweaterOutfit outfit)
    {
        // Removes the entry only if it still points at this outfit, so destroying a stale outfit
        // cannot drop a newer one stored for the same handler.
        if (owner != null && outfits.TryGetValue(owner, out UglySweaterOutfit current) && current == outfit)
            outfits.Remove(owner);
    }

    internal static void Reset()
    {
        // Iterates a copy so the dictionary is not changed during enumeration. After Clear, any
        // Forget calls coming from OnDestroy find no entry.
        foreach (UglySweaterOutfit outfit in new List<UglySweaterOutfit>(outfits.Values))
        {
            if (outfit)
                outfit.Remove();
        }
        outfits.Clear();
        // The art is reset last, after the outfits that use it have been removed.
        UglySweaterArt.Reset();
    }
}
