/*
 * Places amulets into tree slots through room custom properties, so that one offering per slot is
 * recorded. A local cast caught by Deposit becomes the single pending offer, which Tick resends to
 * the master until a record appears or 10 s pass. The master checks each request in Dispatch and
 * passes it to TreeReceipts.TryClaim. Every 0.2 s, Tick walks the four slots of each active tree:
 * the master seeds empty records, and each record goes to TreeReceipts.Advance with Insert and
 * Consume as callbacks. Offline, Deposit inserts and consumes directly.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakWinterEvent;
using Receipts = TreeReceipts;

// Host-authoritative offering flow: scout cast asks master; master claims one offer globally,
// consumes through WinterItemUse, then RPC_InsertAmulet publishes the durable receipt.
internal static class WinterTreeOffering
{
    private const byte EventCode = 181;
    /// <summary>
    /// Dispatch drops any payload whose first item differs from this tag.
    /// </summary>
    private const string Message = "hiccup.winter.tree.v1";
    private sealed class Offer
    {
        internal ScoutStatue Tree;
        internal Character Scout;
        internal Item Item;
        internal int Index, ItemView;
        internal Guid ItemGuid;
        internal string Key, Receipt;
        internal float Expires, NextRequest;
    }
    /// <summary>
    /// The local player's single outstanding offer; while it is set, CanOffer and Deposit refuse
    /// further casts.
    /// </summary>
    private static Offer pending;
    /// <summary>
    /// Maps each room-property key to when the master last asked to seed it; seeding that key is
    /// retried only after 4 s.
    /// </summary>
    private static readonly Dictionary<string, float> initializing = new Dictionary<string, float>();
    /// <summary>
    /// nextTick throttles Tick to once per 0.2 s; nextSeed spaces successful seeding writes at
    /// least 1 s apart.
    /// </summary>
    private static float nextTick, nextSeed;
    /// <summary>
    /// Set only for the duration of Insert's RPC, so AllowsInsert can recognise that call.
    /// </summary>
    private static ScoutStatue applyingTree;
    private static int applyingIndex;
    private static bool enabled;
    /// <summary>
    /// Passed to TreeReceipts.Advance on every tick and cleared when listening stops.
    /// </summary>
    private static readonly HashSet<string> consumed = new HashSet<string>();

    internal static void Listen(bool enable)
    {
        // Disabling also drops the pending offer and all seeding and consumed state.
        enabled = enable;
        if (enable)
        {
            PhotonNetwork.NetworkingClient.EventReceived += Received;
        }
        else
        {
            PhotonNetwork.NetworkingClient.EventReceived -= Received;
            pending = null;
            initializing.Clear();
            consumed.Clear();
            nextTick = nextSeed = 0f;
        }
    }

    /// <summary>
    /// A slot is needed while its index is absent from tree.hasAmulets.
    /// </summary>
    private static bool Needed(ScoutStatue tree, int index)
        => Array.IndexOf(tree.hasAmulets, index) < 0;

    private static string Key(ScoutStatue tree, int index) => WinterSummitTree.ReceiptKey(tree, index);

    /// <summary>
    /// Rechecks everything the cast relies on: the tree is active, the scout holds this very amulet
    /// in hand, it is not being consumed, and its index matches the slot.
    /// </summary>
    private static bool ValidCast(ScoutStatue tree, Character scout, Item item, int index)
    {
        if (!tree.isActiveAndEnabled || !scout || !item || scout.data.currentItem != item ||
            item.trueHolderCharacter != scout || item.itemState != ItemState.Held ||
            item.consuming || !item.TryGetComponent(out AmuletBase amulet) || amulet.amuletIndex != index)
        {
            return false;
        }
        var trigger = tree.transform.Find("Mesh")?.GetComponent<Collider>();
        // Reach is the interaction distance plus 1.5, or 3.5 without an Interaction instance;
        // squared distances are compared, so 3.5 gives 12.25. With no Mesh collider the cast is
        // never valid.
        float range = (Interaction.instance ? Interaction.instance.distance : 2f) + 1.5f;
        return trigger && trigger.bounds.SqrDistance(scout.Center) <= range * range;
    }

    /// <summary>
    /// Returns false at once for a filled slot; otherwise success is read from hasAmulets right
    /// after the RPC returns, so it counts only if the apply has taken effect by then.
    /// </summary>
    private static bool Insert(ScoutStatue tree, int index)
    {
        if (!Needed(tree, index))
        {
            return false;
        }
        applyingTree = tree;
        applyingIndex = index;
        try
        {
            // Master-local vanilla apply; AllowsInsert permits only this nested apply.
            tree.GetComponent<PhotonView>().RPC("RPC_InsertAmulet", RpcTarget.MasterClient,
                new object[] { index });
        }
        finally
        {
            // Cleared even if the RPC throws, so later inserts from elsewhere are not treated as
            // this one.
            applyingTree = null;
        }
        return !Needed(tree, index);
    }

    // On an online master, only the nested apply from Insert passes.
    internal static bool AllowsInsert(ScoutStatue tree, int index)
        => PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient ||
           (tree == applyingTree && index == applyingIndex);

    private static bool Send(object[] data, int recipient)
    {
        // When the local player is the recipient, the payload goes straight to Dispatch with the
        // local actor number instead of being raised as an event.
        if (PhotonNetwork.LocalPlayer.ActorNumber == recipient)
        {
            Dispatch(data, recipient);
            return true;
        }
        // Sent reliably to the one target actor; the result is Photon's send result.
        return PhotonNetwork.RaiseEvent(EventCode, data,
            new RaiseEventOptions { TargetActors = new[] { recipient } }, SendOptions.SendReliable);
    }

    private static void Received(EventData e)
    {
        if (e.Code == EventCode && e.CustomData is object[] data)
        {
            Dispatch(data, e.Sender);
        }
    }

    private static void Dispatch(object[] data, int sender)
    {
        // Payload layout: tag, tree view ID, slot index 0 to 3, scout view ID, item view ID, item
        // GUID as 32 hex digits without hyphens, receipt key. Any mismatch drops the message
        // silently.
        if (!PhotonNetwork.InRoom || data.Length != 7 || !Equals(data[0], Message) ||
            !(data[1] is int viewId) || !(data[2] is int index) || index < 0 || index > 3 ||
            !(data[3] is int scoutId) || !(data[4] is int itemId) || !(data[5] is string guidText) ||
            !Guid.TryParseExact(guidText, "N", out Guid guid) || !(data[6] is string key))
        {
            return;
        }
        // Only the master acts; other clients validate the shape and ignore the message.
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }
        var tree = PhotonView.Find(viewId)?.GetComponent<ScoutStatue>();
        var scoutView = PhotonView.Find(scoutId);
        var player = PhotonNetwork.CurrentRoom.GetPlayer(sender);
        // The key must equal the tree's current key, the scout's view must belong to the sender,
        // and the sender must be an active player in the room.
        if (!WinterSummitTree.IsTree(tree) || Key(tree, index) != key || !scoutView ||
            scoutView.OwnerActorNr != sender || player == null || player.IsInactive)
        {
            return;
        }
        var scout = scoutView.GetComponent<Character>();
        var item = PhotonView.Find(itemId)?.GetComponent<Item>();
        // The sender must still hold the same amulet within reach of the tree.
        if (!ValidCast(tree, scout, item, index) || item.data == null || item.data.guid != guid)
        {
            return;
        }
        // Whether the slot is still needed is passed along with the sender and GUID.
        Receipts.TryClaim(PhotonNetwork.CurrentRoom, key, sender, guid, Needed(tree, index));
    }

    internal static void Tick()
    {
        // Runs on every client, but only in an online room.
        if (!enabled || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode ||
            Time.unscaledTime < nextTick)
        {
            return;
        }
        nextTick = Time.unscaledTime + 0.2f;
        Room room = PhotonNetwork.CurrentRoom;
        bool master = PhotonNetwork.IsMasterClient;
        Hashtable required = null;
        foreach (ScoutStatue tree in WinterSummitTree.ActiveTrees)
        {
            if (!tree)
            {
                continue;
            }
            for (int index = 0; index < 4; index++)
            {
                string key = Key(tree, index);
                // Slots without a key are skipped.
                if (key == null)
                {
                    continue;
                }
                if (!room.CustomProperties.TryGetValue(key, out object value) || !(value is string receipt))
                {
                    // The master publishes an empty record for each slot that has none yet.
                    if (master && tree.isActiveAndEnabled && Time.unscaledTime >= nextSeed &&
                        (!initializing.TryGetValue(key, out float started) ||
                         Time.unscaledTime - started > 4f))
                    {
                        (required ?? (required = new Hashtable()))[key] = string.Empty;
                    }
                    continue;
                }
                // An empty record means nothing is claimed yet; a record starting with '!' is
                // handled only by the master, and only while the slot is still empty.
                if (receipt.Length == 0 || (receipt[0] == '!' && (!master || !Needed(tree, index))))
                {
                    continue;
                }
                // Only the master, with an active tree, may apply; the filled state is read from
                // hasAmulets.
                Receipts.Advance(room, key, master && tree.isActiveAndEnabled, !Needed(tree, index),
                    () => Insert(tree, index), guid => Consume(guid, index), consumed);
            }
        }
        // All missing keys go out in one write. Only if it succeeds are their times recorded and
        // seeding paused for 1 s; otherwise the next tick retries.
        if (required != null && room.SetCustomProperties(required) == true)
        {
            foreach (string key in required.Keys)
            {
                initializing[key] = Time.unscaledTime;
            }
            nextSeed = Time.unscaledTime + 1f;
        }
        Offer offer = pending;
        if (offer == null)
        {
            return;
        }
        // The offer is dropped if its tree or scout is gone, or if the tree's key for this slot
        // has changed.
        if (!offer.Tree || !offer.Scout || !WinterSummitTree.IsTree(offer.Tree) ||
            Key(offer.Tree, offer.Index) != offer.Key)
        {
            pending = null;
            return;
        }
        string authority = room.CustomProperties.TryGetValue(offer.Key, out object authorityValue)
            ? authorityValue as string : null;
        // Once a record exists, the offer waits while the record equals this client's claim and
        // has not expired; any other record, or expiry, drops it.
        if (!string.IsNullOrEmpty(authority))
        {
            if (authority != offer.Receipt || Time.unscaledTime >= offer.Expires)
            {
                pending = null;
            }
            return;
        }
        // While no claim is recorded, the offer is dropped on expiry or once the cast stops being
        // valid.
        if (Time.unscaledTime > offer.Expires || !ValidCast(offer.Tree, offer.Scout, offer.Item, offer.Index))
        {
            pending = null;
            return;
        }
        // Requests repeat every 0.8 s, so a 10 s offer sends about 13 at most; a known master is
        // required.
        if (Time.unscaledTime >= offer.NextRequest && PhotonNetwork.MasterClient != null)
        {
            offer.NextRequest = Time.unscaledTime + 0.8f;
            Send(new object[] { Message, offer.Tree.GetComponent<PhotonView>().ViewID, offer.Index,
                offer.Scout.photonView.ViewID, offer.ItemView, offer.ItemGuid.ToString("N"), offer.Key },
                PhotonNetwork.MasterClient.ActorNumber);
        }
    }

    /// <summary>
    /// Searches the local character for the item with this GUID in a fixed order: the held item,
    /// each inventory slot, the temporary full slot, then any active matching item in the world, on
    /// the ground or packed. Returns false when none is found.
    /// </summary>
    private static bool Consume(Guid guid, int index)
    {
        Character scout = Character.localCharacter;
        if (!scout)
        {
            return false;
        }
        Item active = scout.data.currentItem;
        if (Matches(active, guid, index) && active.gameObject.activeInHierarchy)
        {
            WinterItemUse.ConsumeNow(active);
            return true;
        }
        Player player = scout.player;
        if (player)
        {
            foreach (ItemSlot slot in player.itemSlots)
            {
                if (TakeFromSlot(player, slot, guid))
                {
                    return true;
                }
            }
            if (TakeFromSlot(player, player.tempFullSlot, guid))
            {
                return true;
            }
        }
        foreach (Item candidate in Item.ALL_ITEMS)
        {
            if (!Matches(candidate, guid, index) || !candidate.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (candidate.itemState == ItemState.Ground && WinterItemUse.CollectDrop(candidate))
            {
                return true;
            }
            if (WinterItemUse.CollectPacked(candidate))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Matches(Item item, Guid guid, int index)
        => item && item.data != null && item.data.guid == guid &&
           item.TryGetComponent(out AmuletBase amulet) && amulet.amuletIndex == index;

    private static bool TakeFromSlot(Player player, ItemSlot slot, Guid guid)
    {
        // Matches on GUID only, without checking the amulet index.
        if (slot == null || slot.IsEmpty() || slot.data == null || slot.data.guid != guid)
        {
            return false;
        }
        player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
        return true;
    }

    [HarmonyPatch(typeof(ScoutStatue), nameof(ScoutStatue.IsConstantlyInteractable))]
    private static class CanOffer
    {
        private static void Postfix(ScoutStatue __instance, Character interactor, ref bool __result)
        {
            // Only narrows the result. On a tree with an amulet of index 0 to 3 in hand,
            // interaction is allowed only while that slot is empty and no offer is pending.
            if (!__result || !WinterSummitTree.IsTree(__instance))
            {
                return;
            }
            Item held = interactor.data.currentItem;
            if (held && held.TryGetComponent(out AmuletBase amulet) &&
                amulet.amuletIndex is >= 0 and <= 3)
            {
                __result = Needed(__instance, amulet.amuletIndex) && pending == null;
            }
        }
    }

    [HarmonyPatch(typeof(ScoutStatue), "Interact_CastFinished")]
    private static class Deposit
    {
        private static bool Prefix(ScoutStatue __instance, Character interactor)
        {
            // Returning false skips the original cast handler, which still runs for other objects
            // or when no amulet 0 to 3 is held.
            if (!WinterSummitTree.IsTree(__instance))
            {
                return true;
            }
            Item held = interactor.data.currentItem;
            if (!held || !held.TryGetComponent(out AmuletBase amulet) ||
                amulet.amuletIndex is < 0 or > 3)
            {
                return true;
            }
            // Any failed precondition ends the cast without effect.
            if (!PhotonNetwork.InRoom || !interactor.IsLocal || pending != null ||
                !Needed(__instance, amulet.amuletIndex) ||
                !ValidCast(__instance, interactor, held, amulet.amuletIndex))
            {
                return false;
            }
            if (PhotonNetwork.OfflineMode)
            {
                // Offline, the insert happens at once, and the held item is consumed only if the
                // insert worked.
                if (Insert(__instance, amulet.amuletIndex))
                {
                    WinterItemUse.ConsumeNow(held);
                }
                return false;
            }
            string key = Key(__instance, amulet.amuletIndex);
            // A key and a non-empty item GUID are required, because both the claim and the
            // master's check depend on them.
            if (key == null || held.data == null || held.data.guid == Guid.Empty)
            {
                return false;
            }
            // NextRequest starts at 0, so the first request goes out in the Tick below; the offer
            // lives for 10 s.
            pending = new Offer
            {
                Tree = __instance,
                Scout = interactor,
                Item = held,
                Index = amulet.amuletIndex,
                ItemView = held.photonView.ViewID,
                ItemGuid = held.data.guid,
                Key = key,
                Receipt = Receipts.Claim(PhotonNetwork.LocalPlayer.ActorNumber, held.data.guid),
                Expires = Time.unscaledTime + 10f,
            };
            // Resetting the throttle makes this Tick run now instead of up to 0.2 s later.
            nextTick = 0f;
            Tick();
            return false;
        }
    }
}
