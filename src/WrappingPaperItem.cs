/*
 * Turns a clone of the game's rope spool into a wrapping paper item, and settles paid wraps that
 * are recorded as room properties. Register clones the spool and its rope under an inactive
 * holder, copies the trail mix feeding time and publishes both; the Harmony patches then give
 * rolls that time as their secondary timer. SettleReceipts is polled repeatedly: it caches
 * properties keyed prefix plus roll guid with a guid token, removes a matching roll the local
 * scout can reach, and marks the receipt paid with a compare-and-set write. Apply and Unload
 * switch the loot entry and receipt watching.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PEAKLib.Core;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent;

internal static class WrappingPaperItem
{
    internal const string RollName = "HiccupWinterWrappingPaper", RopeName = "HiccupWinterPaperRope";
    private const string NameKey = "HICCUP_WINTER_WRAPPING_PAPER", PromptKey = "HICCUP_WINTER_WRAP";
    /// <summary>
    /// Room property prefix for receipts; the rest of the key is a roll guid in "N" form, 32 hex
    /// digits without hyphens.
    /// </summary>
    private const string PaidRoll = "hiccup.winter.paper.used/";
    private static GameObject? templates;
    private static bool itemPublished, ropePublished;
    private static float feedingDuration;
    private static readonly ReceiptChanges receipts = new(PaidRoll);
    /// <summary>
    /// Cached parse of the room's receipt properties, mapping a roll guid to its full property key
    /// and token; rebuilt in SettleReceipts.
    /// </summary>
    private static readonly Dictionary<Guid, (string Key, string Token)> claims = new();
    private static Room? receiptRoom;
    /// <summary>
    /// Receipt whose roll was already removed locally and whose paid mark has not yet been seen in
    /// the room.
    /// </summary>
    private static string? paidKey, paidToken;
    private static float retryPaymentAt;

    /// <summary>
    /// Once either prefab is published, the templates and text stay alive, because published
    /// prefabs still reference them.
    /// </summary>
    internal static bool KeepArt => itemPublished || ropePublished;
    internal static Item? Roll { get; private set; }
    internal static bool Enabled { get; private set; }
    /// <summary>
    /// Compares item IDs rather than references, so every spawned copy of the roll counts, not just
    /// the template.
    /// </summary>
    internal static bool IsRoll(Item? item) =>
        Roll && item && item!.itemID == Roll!.itemID;
    internal static string ReceiptKey(Guid id) => PaidRoll + id.ToString("N");

    internal static void SettleReceipts(Room? room)
    {
        if (room is null)
            return;
        // A payment is pending: while the room still shows the unpaid token, the write is resent
        // at most once a second and nothing else is settled.
        if (paidKey is not null)
        {
            if (Equals(room.CustomProperties[paidKey], paidToken))
            {
                if (Time.unscaledTime >= retryPaymentAt)
                    ConfirmPayment(room);
                return;
            }
            // The property changed, either to the paid "!" form or by someone else, so the pending
            // payment is dropped.
            paidToken = paidKey = null;
        }
        var scout = Character.localCharacter;
        if (!scout || !scout.data)
            return;
        // The claim cache is rebuilt only when the room object changes or the watcher flags the
        // properties dirty, not on every poll.
        if (!ReferenceEquals(receiptRoom, room) || receipts.Dirty)
        {
            receiptRoom = room;
            receipts.Dirty = false;
            claims.Clear();
            // Keeps only entries whose value and key suffix both parse as "N" guids; a paid value
            // such as "!" plus token fails the parse and drops out.
            foreach (System.Collections.DictionaryEntry entry in room.CustomProperties)
                if (entry.Key is string key &&
                    key.StartsWith(PaidRoll, StringComparison.Ordinal) &&
                    entry.Value is string value && Guid.TryParseExact(value, "N", out var token) &&
                    Guid.TryParseExact(key.AsSpan(PaidRoll.Length), "N", out var rollId))
                    claims[rollId] = (key, value);
        }
        if (claims.Count > 0 && CollectClaimedRoll(scout, out var payment))
        {
            (paidKey, paidToken) = payment;
            ConfirmPayment(room);
        }
    }

    /// <summary>
    /// Writes "!" plus the token only if the server still holds the plain token (Photon's
    /// expected-properties check), so one receipt is paid once even if several clients try.
    /// </summary>
    private static void ConfirmPayment(Room room)
    {
        retryPaymentAt = Time.unscaledTime + 1;
        room.SetCustomProperties(
            new Hashtable { [paidKey] = "!" + paidToken },
            new Hashtable { [paidKey] = paidToken });
    }

    /// <summary>
    /// Looks for the claimed roll in this order: the held item, which is consumed; inventory slots
    /// and the temporary slot, which are emptied; then any active roll in the world, dropped or
    /// packed.
    /// </summary>
    private static bool CollectClaimedRoll(Character scout, out (string Key, string Token) claim)
    {
        var used = scout.data.currentItem;
        if (IsRoll(used) && used!.data is not null &&
            claims.TryGetValue(used.data.guid, out claim) &&
            used.photonView.IsMine && SpendWrap(used))
            return true;

        var player = Player.localPlayer;
        if (player && ReferenceEquals(player.character, scout) && player.itemSlots is not null)
        {
            foreach (var slot in player.itemSlots)
                if (EmptyClaimedSlot(player, slot, out claim))
                    return true;
            if (EmptyClaimedSlot(player, player.tempFullSlot, out claim))
                return true;
        }
        // Walks the list backwards, so it keeps working if collecting an item removes it from
        // ALL_ITEMS.
        for (var i = Item.ALL_ITEMS.Count - 1; i >= 0; i--)
        {
            var item = Item.ALL_ITEMS[i];
            if (!IsRoll(item) || !item.gameObject.activeInHierarchy ||
                item.data is null || !claims.TryGetValue(item.data.guid, out claim))
                continue;
            if (item.itemState == ItemState.Ground && WinterItemUse.CollectDrop(item))
                return true;
            if (WinterItemUse.CollectPacked(item))
                return true;
        }

        claim = default;
        return false;
    }

    /// <summary>
    /// Returns true only when the slot holds a roll whose guid has a claim, after emptying that
    /// slot.
    /// </summary>
    private static bool EmptyClaimedSlot(Player player, ItemSlot? slot, out (string Key, string Token) claim)
    {
        claim = default;
        if (slot?.data is null || !claims.TryGetValue(slot.data.guid, out claim) ||
            !IsRoll(slot.prefab))
            return false;
        player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
        return true;
    }

    /// <summary>
    /// Makes a roll report the trail mix feeding duration as its total secondary use time.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.totalSecondaryUsingTime), MethodType.Getter)]
    private static class PaperFeedTime
    {
        private static void Postfix(Item __instance, ref float __result)
        {
            if (IsRoll(__instance))
                __result = feedingDuration;
        }
    }

    /// <summary>
    /// Swaps every read of usingTimePrimary in ContinueUseSecondary for a call to TimeGate, so a
    /// roll's secondary use finishes after the feeding duration.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.ContinueUseSecondary))]
    private static class PaperSecondaryCast
    {
        /// <summary>
        /// Takes the same Item reference that the replaced field load would pop, so the stack shape
        /// is unchanged; non-rolls still get usingTimePrimary.
        /// </summary>
        private static float TimeGate(Item item) =>
            IsRoll(item) ? feedingDuration : item.usingTimePrimary;
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var time = AccessTools.Field(typeof(Item), nameof(Item.usingTimePrimary));
            var gate = ((Func<Item, float>)TimeGate).Method;
            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(time))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = gate;
                }
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// Does nothing once templates exist or when the item database, RopeSpool, TrailMix or the
    /// spool's rope prefab is missing, so it can be retried later.
    /// </summary>
    internal static void Register()
    {
        if (templates)
            return;
        var items = SingletonAsset<ItemDatabase>.Instance;
        if (!items || items.itemLookup is null ||
            !ItemDatabase.TryGetItem("RopeSpool", out var spool) ||
            !ItemDatabase.TryGetItem("TrailMix", out var snack))
            return;
        var reel = spool.GetComponent<RopeSpool>();
        if (!reel || !reel.ropePrefab)
            return;

        templates = new GameObject("Winter paper prefabs");
        // Keeping the holder inactive keeps the cloned templates from running in the scene.
        templates.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(templates);
        try
        {
            var rope = UnityEngine.Object.Instantiate(reel.ropePrefab!, templates.transform, false);
            rope.name = RopeName;
            WrappingPaperAppearance.Rope(rope.GetComponent<Rope>()!);

            var roll = UnityEngine.Object.Instantiate(spool, templates.transform, false);
            roll.name = RollName;
            roll.UIData.itemName = NameKey;
            roll.UIData.hasSecondInteract = true;
            roll.UIData.secondaryInteractPrompt = PromptKey;
            roll.UIData.hideSecondInteract = true;
            roll.canUseOnFriend = roll.mustUseOnFriend = true;
            roll.overrideFeedAngle = true;
            roll.overrideFeedAngleMinMax = new(0, 180);
            // Read from TrailMix, which IsRoll never matches, so the patched getter does not alter
            // this value.
            feedingDuration = snack.totalSecondaryUsingTime;
            roll.showUseProgress = true;
            // The roll's spool now spawns the renamed paper rope instead of the stock rope.
            roll.GetComponent<RopeSpool>()!.ropePrefab = rope;
            var loot = roll.GetComponent<LootData>() ?? roll.gameObject.AddComponent<LootData>();
            loot.Rarity = Rarity.Rare;
            loot.spawnLocations = SpawnPool.None;
            loot.excludeFromCustomRunSelection = true;
            loot.useOtherItemForSpawningValidity = spool.gameObject;
            WrappingPaperAppearance.Roll(roll);
            AddText();
            NetworkPrefabManager.RegisterNetworkPrefab(
                WinterPlugin.ContentOwner,
                rope);
            ropePublished = true;
            WinterLuggageItems.RegisterItem(roll, out itemPublished);

            Roll = roll;
            UpdateLoot();
        }
        catch
        {
            // A failed registration cleans up only when nothing was published; the exception is
            // rethrown either way.
            if (!KeepArt)
            {
                UnityEngine.Object.Destroy(templates);
                templates = null;
            }
            throw;
        }
    }

    /// <summary>
    /// Loot is updated only when the enabled state really changes and the roll exists; disabling
    /// also clears the claim cache.
    /// </summary>
    internal static void Apply(bool enable)
    {
        var changed = Enabled != enable;
        Enabled = enable;
        receipts.Watch(enable);
        if (!enable)
        {
            claims.Clear();
            receiptRoom = null;
        }
        if (changed && Roll)
            UpdateLoot();
    }

    private static void UpdateLoot() =>
        WinterLuggageItems.SetLuggage(Roll!, Enabled);

    private static void AddText()
    {
        WinterLuggageItems.AddText(
            "NAME_HICCUP_WINTER_WRAPPING_PAPER",
            "Wrapping Paper");
        WinterLuggageItems.AddText(
            "DESC_HICCUP_WINTER_WRAPPING_PAPER",
            "Anchor it like a rope, or wrap another scout.");
        WinterLuggageItems.AddText(PromptKey, "Wrap");
    }

    /// <summary>
    /// Always disables the item and drops receipt state, but removes text and destroys templates
    /// only when no prefab was published.
    /// </summary>
    internal static void Unload()
    {
        Enabled = false;
        receipts.Watch(false);
        receiptRoom = null;
        claims.Clear();
        paidToken = paidKey = null;
        if (Roll)
            UpdateLoot();
        if (KeepArt)
            return;
        LocalizedText.mainTable.Remove("NAME_HICCUP_WINTER_WRAPPING_PAPER");
        LocalizedText.mainTable.Remove("DESC_HICCUP_WINTER_WRAPPING_PAPER");
        LocalizedText.mainTable.Remove(PromptKey);
        if (templates)
            UnityEngine.Object.Destroy(templates);
        templates = null;
        Roll = null;
    }

    /// <summary>
    /// True for an enabled roll that is the holder's current, active, non-consuming item with rope
    /// left.
    /// </summary>
    internal static bool CanWrap(Item? item) =>
        Enabled && IsRoll(item) && item!.itemState == ItemState.Held &&
        !item.consuming && item.gameObject.activeInHierarchy &&
        item.holderCharacter && ReferenceEquals(item.holderCharacter.data.currentItem, item) &&
        !item.GetComponent<RopeSpool>().IsOutOfRope;

    /// <summary>
    /// Spends a held roll only for a local holder whose photon view is owned here; the rope is
    /// cleared before Consume is sent to all clients with the holder's view ID.
    /// </summary>
    private static bool SpendWrap(Item item)
    {
        if (!IsRoll(item) || item.itemState != ItemState.Held ||
            !item.holderCharacter ||
            !item.holderCharacter.IsLocal ||
            !ReferenceEquals(item.holderCharacter.data.currentItem, item) ||
            !item.photonView.IsMine)
            return false;
        item.GetComponent<RopeSpool>().ClearRope();
        item.photonView.RPC(
            nameof(Item.Consume),
            RpcTarget.All,
            item.holderCharacter.photonView.ViewID);
        return true;
    }
}
