/*
 * Tracks each tree slot in one room property, changed through Photon's check-and-set
 * (SetCustomProperties with expected values applies only if the stored value still matches). A
 * slot moves from empty to "actor/item", then to "+" when the tree owner holds the item, then to
 * "!" once spent.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace PeakWinterEvent;

// Each tree slot is tracked by one room custom property, written only on an expected previous value.
internal static class TreeReceipts
{
    internal static string Key(Guid run, int view, int index)
        => "hiccup.winter.tree.v1/" + run.ToString("N") + "/" + view + "/" + index;

    internal static string Claim(int actor, Guid item) => actor + "/" + item.ToString("N");

    internal static void TryClaim(Room room, string key, int actor, Guid item, bool needed)
    {
        // Only a slot holding the empty string can be claimed.
        if (!needed || actor <= 0 || item == Guid.Empty || !Equals(room.CustomProperties[key], string.Empty)) { return; }
        SetIfUnchanged(room, key, string.Empty, Claim(actor, item));
    }

    static void SetIfUnchanged(Room room, string key, string expected, string next)
        => room.SetCustomProperties(new Hashtable { [key] = next },
            new Hashtable { [key] = expected });

    internal static void Advance(Room room, string key, bool ownsTree,
        bool filled, Func<bool> insert, Func<Guid, bool> spend, HashSet<string> consumed)
    {
        if (room.CustomProperties[key] is not string stored || stored.Length == 0) { return; }
        bool spent = stored[0] == '!';
        bool complete = spent || stored[0] == '+';
        if (spent && (!ownsTree || filled)) { return; }
        int separator = stored.IndexOf('/');
        int itemStart = complete ? 1 : 0;
        // Malformed values are left untouched.
        if (separator <= itemStart || !int.TryParse(stored.Substring(itemStart, separator - itemStart), out int actor)
            || actor <= 0 || !Guid.TryParseExact(stored.Substring(separator + 1), "N", out Guid item) || item == Guid.Empty) { return; }
        if (ownsTree)
        {
            if ((filled || insert()) && !complete) { SetIfUnchanged(room, key, stored, "+" + stored); }
        }
        // The consumed set keeps this client from spending the same key twice while the "!" write
        // is pending.
        if (complete && !spent && (consumed.Contains(key) || spend(item)))
        { consumed.Add(key); SetIfUnchanged(room, key, stored, "!" + stored.Substring(1)); }
    }
}
