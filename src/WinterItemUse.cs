/*
 * Helpers that remove collected items. ConsumeNow runs an item's delayed consumption,
 * CollectPacked clears a backpack slot after checking it, and CollectDrop consumes and
 * network-destroys an item the caller owns.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakWinterEvent
{
    internal static class WinterItemUse
    {
        internal static void ConsumeNow(Item item)
        {
            // MoveNext runs the first step at once; only if it yields does a coroutine carry on
            // from that point.
            IEnumerator consumed = item.ConsumeDelayed(item.consuming);
            if (consumed.MoveNext())
                item.StartCoroutine(consumed);
        }

        // Only corroborated data is removed.
        internal static bool CollectPacked(Item item)
        {
            // Only the master client clears backpack data, and only for items packed in a
            // backpack.
            if (!PhotonNetwork.IsMasterClient
                || item.itemState != ItemState.InBackpack
                || item.data == null
                || !item.backpackReference.IsSome)
                return false;
            (byte slot, BackpackReference pack) = item.backpackReference.Value;
            if (pack.view == null)
                return false;
            // A character's backpack is reached through its player's slot; other backpacks hold
            // the data directly.
            ItemInstanceData container = pack.type == BackpackReference.BackpackType.Character
                ? pack.view.GetComponent<Character>()?.player?.backpackSlot?.data
                : pack.view.GetComponent<Backpack>()?.data;
            if (container == null
                || !container.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData backpack)
                || backpack?.itemSlots == null
                || slot >= backpack.itemSlots.Length)
                return false;
            // The slot must hold the same item ID and guid as this item before anything is
            // cleared.
            ItemSlot authored = backpack.itemSlots[slot];
            if (authored?.prefab == null
                || authored.prefab.itemID != item.itemID
                || authored.data?.guid != item.data.guid
                || pack.GetVisuals() == null)
                return false;
            item.ClearDataFromBackpack();
            return true;
        }

        internal static bool CollectDrop(Item item)
        {
            if (!item.photonView.IsMine)
                return false;
            ConsumeNow(item);
            // The check runs again because consumption may already have destroyed the item.
            if (item != null)
                PhotonNetwork.Destroy(item.gameObject);
            return true;
        }
    }
}
