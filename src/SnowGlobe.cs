/*
 * Turns an item into a two-charge snow globe whose spent charges are recorded by the master client
 * as Photon room properties and shown on every client as temporary shelter domes. A finished shake
 * reaches Authorize on the host. Authorize checks the holder and the item state, then stores a key
 * naming the item's GUID and the count left. Tick polls the room, parses those receipts in
 * ReadReceipts, spawns and expires domes, and clamps or empties pockets to match the recorded
 * counts. Harmony patches skip wind chill and gust force inside a dome, and Tick warms the local
 * character there. Clear drops all state whenever the room, scene or run changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Random = UnityEngine.Random;

namespace PeakWinterEvent;

/// <summary>Charged winter supply with a host-enforced use count.</summary>
static class SnowGlobe
{
    const string Prefix = "frostkit.winter.snowglobe/";
    /// <summary>
    /// Live domes keyed by their room property key; the timestamp is the Photon server time of the
    /// store, in milliseconds, and is compared against Lifetime.
    /// </summary>
    static readonly Dictionary<string, (GameObject Dome, Vector3 Center, int Timestamp)> domes =
        new Dictionary<string, (GameObject, Vector3, int)>();
    /// <summary>
    /// Keys already parsed, so each receipt is applied once even though ReadReceipts rescans every
    /// room property.
    /// </summary>
    static readonly HashSet<string> seen = new HashSet<string>();
    static readonly List<string> expired = new List<string>();
    /// <summary>
    /// Lowest recorded remaining charge count per item GUID; a GUID absent here still counts as
    /// having both charges.
    /// </summary>
    static readonly Dictionary<Guid, int> charged = new Dictionary<Guid, int>();
    /// <summary>
    /// Keys this client stored that have not yet come back in the room properties, with the
    /// unscaled time after which a new store is allowed.
    /// </summary>
    static readonly Dictionary<string, float> pending = new Dictionary<string, float>();
    static readonly ReceiptChanges receipts = new ReceiptChanges(Prefix);
    /// <summary>
    /// Set once any receipt records a zero count; only then does the host sweep remote players'
    /// pockets.
    /// </summary>
    static bool hasSpentGlobe;
    static bool inventoryDirty, wasHost;
    static Item lastHeld;
    static float nextInventoryCheck;
    static Guid runId;
    static int sceneHandle;

    internal const float Radius = 3.4f;
    /// <summary>
    /// Milliseconds of server time a dome lasts, i.e. 45 seconds.
    /// </summary>
    const int Lifetime = 45000;

    static bool enabled;
    static Room room;
    static string runPrefix, scope;
    static float next, lastWarm;

    internal static void Configure(Item item, Transform templates)
    {
        WinterLuggageItems.AddText("FROSTKIT_WINTER_SHAKE_GLOBE", "Shake snow globe");
        // Two charges; OnInstanceDataSet and Update map them to the fuel bar at 0.5 per charge.
        item.totalUses = 2;
        item.UIData.hasMainInteract = true;
        item.UIData.mainInteractPrompt = "FROSTKIT_WINTER_SHAKE_GLOBE";
        item.UIData.hasSecondInteract = item.UIData.hasScrollingInteract = false;
        item.canUseOnFriend = item.mustUseOnFriend = false;
        item.UIData.hideFuel = false;
        item.usingTimePrimary = 0.7f;
        item.showUseProgress = true;
        SnowGlobeGlass.Configure(item);
        item.gameObject.AddComponent<SnowGlobeShake>();
    }

    internal static void Apply(bool on)
    {
        receipts.Watch(on);
        enabled = on;
        if (!on) Clear();
    }

    internal static bool Shelters(Vector3 point)
    {
        foreach (var dome in domes.Values)
        {
            Vector3 delta = point - dome.Center;
            // Sheltered means within Radius of the center and no more than 0.25 below it, so the
            // dome covers a hemisphere; a destroyed dome object stops sheltering even before Tick
            // removes its entry.
            if (delta.y >= -0.25f && delta.sqrMagnitude <= Radius * Radius && dome.Dome) return true;
        }
        return false;
    }

    [HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.SetItem))]
    static class PocketChanged
    {
        /// <summary>
        /// Flags a reconcile when an item with a recorded count lands in a slot, so Tick rechecks
        /// pockets without waiting for its two-second period.
        /// </summary>
        static void Postfix(ItemSlot __instance)
        {
            if (enabled && charged.Count > 0 && __instance.data != null && charged.ContainsKey(__instance.data.guid))
                inventoryDirty = true;
        }
    }

    [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.ApplyStatus))]
    static class ShelterCold
    {
        /// <summary>
        /// Returning false skips the game's cold status for a sheltered character; zeroing the wind
        /// factor and resetting the climbing stamina multiplier to 1 keeps this zone's chill from
        /// lingering.
        /// </summary>
        static bool Prefix(WindChillZone __instance, Character character)
        {
            if (domes.Count == 0 || !Shelters(character.Center)) return true;
            __instance.windPlayerFactor = 0f;
            character.refs.climbing.climbingStamMinimumMultiplier = 1f;
            return false;
        }
    }
    [HarmonyPatch(typeof(WindChillZone), nameof(WindChillZone.AddWindForceToCharacter))]
    static class ShelterGust { static bool Prefix(Character character) => domes.Count == 0 || !Shelters(character.Center); }

    internal static bool Ready => enabled && room != null && room == PhotonNetwork.CurrentRoom && scope != null;
    /// <summary>
    /// The default of 2 means no receipt has been read for that GUID.
    /// </summary>
    internal static int Remaining(Guid id) => charged.TryGetValue(id, out int n) ? n : 2;

    internal static void Authorize(Item item, int remaining)
    {
        // Host only: the claimed count must be 1 or 2 and no higher than what receipts already
        // record, so a stale client count cannot restore a charge.
        if (!Ready || !PhotonNetwork.IsMasterClient || !item.holderCharacter || item.data == null ||
            item.data.guid == Guid.Empty || remaining < 1 || remaining > 2 ||
            Remaining(item.data.guid) < remaining) return;
        Scene scene = SceneManager.GetActiveScene();
        // A shake from another scene or run is ignored, since its key would fall under a different
        // scope.
        if (scene.handle != (SceneHandle)sceneHandle ||
            runId != (RunManager.Instance ? RunManager.Instance.RunId : Guid.Empty)) return;
        var currentUse = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // The item's own stored uses must equal the claimed count, tying the request to the item's
        // current state.
        if (!currentUse.HasData || currentUse.Value != remaining) return;
        Character c = item.holderCharacter;
        if (c.data.dead || c.data.currentItem != item || item.itemState != ItemState.Held) return;
        // The dome base defaults to 0.85 below the character center and snaps to terrain if any
        // lies within 1.9 below the center.
        Vector3 center = c.Center - Vector3.up * 0.85f;
        if (Physics.Raycast(c.Center, Vector3.down, out RaycastHit ground, 1.9f,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) center = ground.point;

        // The key ends in the count left after this shake: remaining 2 stores ".../<guid>/1" and
        // remaining 1 stores ".../<guid>/0", so each charge has exactly one key and a repeated
        // request maps to an existing one.
        string key = scope + item.data.guid.ToString("N") + "/" + (remaining - 1);
        if (room.CustomProperties.ContainsKey(key) ||
            pending.TryGetValue(key, out float deadline) && Time.unscaledTime < deadline) return;
        Room target = room;
        var add = new Hashtable { { key, new object[] { center, PhotonNetwork.ServerTimestamp } } };
        // The room property update arrives asynchronously; pending blocks a
        // duplicate store of the same charge until it lands or times out.
        if (WinterRoom.Store(target, add)) { pending[key] = Time.unscaledTime + 2f; receipts.Dirty = true; }
    }

    internal static void Tick()
    {
        // Runs at most every 0.2 unscaled seconds.
        if (!enabled || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.2f;
        Room current = PhotonNetwork.CurrentRoom;
        Scene scene = SceneManager.GetActiveScene();
        // With no room, or a scene where placement is not ready, state is dropped so nothing
        // carries over.
        if (current == null || !MistletoeItem.PlacementReady(scene)) { if (room != null) Clear(); return; }
        Guid currentRun = RunManager.Instance ? RunManager.Instance.RunId : Guid.Empty;
        // A change of room, scene handle or run rebuilds the key prefixes: runPrefix covers the
        // whole run and scope only this scene. Forcing a read then restores charges already
        // recorded.
        if (room != current || scene.handle != (SceneHandle)sceneHandle || runId != currentRun)
        {
            Clear();
            room = current;
            runId = currentRun;
            sceneHandle = (int)scene.handle;
            runPrefix = Prefix + currentRun.ToString("N") + "/";
            scope = runPrefix + scene.name + "/";
            lastWarm = Time.time;
            receipts.Dirty = true;
        }
        // Properties are rescanned only when flagged dirty, as after a store or a scope change.
        if (receipts.Dirty) { ReadReceipts(); receipts.Dirty = false; }
        expired.Clear();
        foreach (var dome in domes)
            if (PhotonNetwork.ServerTimestamp - dome.Value.Timestamp >= Lifetime) expired.Add(dome.Key);
        foreach (string key in expired) { UnityEngine.Object.Destroy(domes[key].Dome); domes.Remove(key); }
        Character local = Character.localCharacter;
        bool host = PhotonNetwork.IsMasterClient;
        Item held = local && local.data ? local.data.currentItem : null;
        // Pockets are checked only once a charge is recorded, and then on a pocket change, a host
        // switch, a new held item, or every 2 seconds.
        if (charged.Count > 0 &&
            (inventoryDirty || wasHost != host || !ReferenceEquals(lastHeld, held) ||
             Time.unscaledTime >= nextInventoryCheck))
        {
            inventoryDirty = false; wasHost = host; lastHeld = held;
            nextInventoryCheck = Time.unscaledTime + 2f;
            Player owner = Player.localPlayer;
            // The local player's pockets are checked without the held item; a non-host can only
            // lower counts, while the host can also empty slots.
            if (local && owner && owner.character == local) ReconcileInventory(owner, held, host);
            // The host passes no held item for remote players, so even a spent globe they are
            // holding is emptied.
            if (host && hasSpentGlobe)
                foreach (Photon.Realtime.Player remote in current.Players.Values)
                    if (!remote.IsLocal && !remote.IsInactive &&
                        PlayerHandler.TryGetPlayer(remote.ActorNumber, out Player player))
                        ReconcileInventory(player, null, true);
        }
        float now = Time.time;
        // Cold relief scales with elapsed game time clamped to 0.5 s: a normal 0.2 s tick removes
        // 0.0125 × 0.2 = 0.0025 cold, and a longer gap removes at most 0.00625.
        if (local && local.IsLocal && !local.data.dead && Shelters(local.Center))
            local.refs.afflictions.SubtractStatus(
                CharacterAfflictions.STATUSTYPE.Cold,
                0.0125f * Mathf.Clamp(now - lastWarm, 0f, 0.5f));
        // lastWarm advances even outside a dome, so entering one does not credit time spent
        // outside.
        lastWarm = now;
    }

    static void ReadReceipts()
    {
        foreach (DictionaryEntry entry in room.CustomProperties)
        {
            // Keys from any scene of this run are accepted so charges spent elsewhere still count;
            // the value must hold a Vector3 center and an int timestamp.
            if (!(entry.Key is string key) || seen.Contains(key) || !key.StartsWith(runPrefix, StringComparison.Ordinal) ||
                !(entry.Value is object[] value) || value.Length != 2 || !(value[0] is Vector3 center) ||
                !(value[1] is int timestamp)) continue;
            int slash = key.LastIndexOf('/');
            // The key must end in "/" plus one character, with a 32-digit GUID right before the
            // slash.
            if (slash < runPrefix.Length + 32 || key.Length != slash + 2 ||
                !Guid.TryParseExact(key.Substring(slash - 32, 32), "N", out Guid id)) continue;
            int remaining = key[slash + 1] - '0';
            // The unsigned cast also rejects negative digits, so only 0 or 1 pass; centers 100000
            // units or more from the origin are rejected.
            if ((uint)remaining > 1u || center.sqrMagnitude >= 10_000_000_000f) continue;
            seen.Add(key); pending.Remove(key);
            // Taking the minimum means receipts read in any order leave the lowest count: reading
            // "/1" after "/0" keeps 0.
            charged[id] = Math.Min(Remaining(id), remaining);
            inventoryDirty = true;
            if (remaining == 0) hasSpentGlobe = true;
            // Only receipts for the current scene produce domes.
            if (!key.StartsWith(scope, StringComparison.Ordinal)) continue;
            // Age is in milliseconds of server time.
            int age = PhotonNetwork.ServerTimestamp - timestamp;
            if (age >= Lifetime || age < -1000) continue; // lost clock sync: claim, but show nothing.
            domes.Add(key, (SnowGlobeGlass.Dome(center), center, timestamp));
        }
    }

    // While a globe has been used, this low-rate path reconciles the owner's
    // actual pockets. A zero-charge state lets the host delete a leftover.
    static void ReconcileInventory(Player owner, Item held, bool host)
    {
        if (owner.itemSlots == null) return;
        foreach (ItemSlot slot in owner.itemSlots)
            ReconcilePocket(owner, slot, held, host);
        ReconcilePocket(owner, owner.tempFullSlot, held, host);
    }

    static void ReconcilePocket(Player owner, ItemSlot slot, Item held, bool host)
    {
        // The held item is left to SnowGlobeShake.Update, and slots with no recorded count are
        // untouched.
        if (slot?.data == null || slot.IsEmpty() ||
            (held && slot.data.guid == held.data?.guid) ||
            !charged.TryGetValue(slot.data.guid, out int remaining)) return;
        if (remaining == 0)
        {
            // Only the host empties a spent globe's slot; other counts are lowered to the record,
            // never raised.
            if (host) owner.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
        }
        else if (slot.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData limit) &&
                 limit.Value > remaining) limit.Value = remaining;
    }

    /// <summary>
    /// Resets every receipt-derived value, so the next read rebuilds it from the room properties.
    /// </summary>
    static void Clear()
    {
        foreach (var dome in domes.Values) if (dome.Dome) UnityEngine.Object.Destroy(dome.Dome);
        domes.Clear();
        charged.Clear(); hasSpentGlobe = inventoryDirty = false;
        lastHeld = null; nextInventoryCheck = 0f; seen.Clear(); pending.Clear();
        room = null; scope = null;
    }
    internal static void Unload()
    {
        // Turning the feature off first destroys the domes and state before the art is released.
        Apply(false);
        if (!WinterLuggageItems.KeepGlobeArt) SnowGlobeGlass.Unload();
    }
}
