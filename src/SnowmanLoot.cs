/*
 * Decides and hands out the optional reward of a broken snowman using the game's small-luggage
 * loot tables. Seed turns a run and route into a stable integer, HasReward flips a seeded coin on
 * it so every peer gets the same answer, and Roll draws one item id from the pool that PoolAt
 * picks for the snowman's position. Deliver later spawns that recorded item as a room object. The
 * object is tagged with the chain key, run and route, so a route's reward is spawned only once.
 */
using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

#nullable enable
namespace PeakWinterEvent;

/// <summary>Uses PEAK's own luggage loot pool for fair replacement rewards.</summary>
internal static class SnowmanLoot
{
    /// <summary>
    /// Small luggage prefab, loaded on first use and kept as the fallback pool and as the source of
    /// the repeat and fallback spawn settings.
    /// </summary>
    private static Luggage? standard;

    /// <summary>Deterministic seed for one route of one run.</summary>
    internal static int Seed(Guid run, int route)
    {
        // Folds each of the run's 16 bytes into the hash by multiplying by 33 and xoring in the
        // byte, then mixes in the route; overflow wraps inside the unchecked block.
        int hash = 5381;
        unchecked
        {
            foreach (byte key in run.ToByteArray())
                hash = hash * 33 ^ key;
            return hash * 397 ^ route;
        }
    }

    /// <summary>Decides by a seeded coin so every peer agrees whether a reward exists.</summary>
    internal static bool HasReward(Guid run, int route)
        => new System.Random(Seed(run, route)).Next(2) == 0;

    /// <summary>
    /// Resolves the luggage spawn pool that applies at a point, preferring the
    /// nearest small luggage on the finale stage when one is present.
    /// </summary>
    internal static SpawnPool PoolAt(Vector3 point)
    {
        if (!standard)
        {
            var prefab = Resources.Load<GameObject>("0_Items/LuggageSmall");
            if (prefab) standard = prefab.GetComponent<Luggage>();
        }
        if (!standard) return default;

        var luggage = standard!;
        var stage = FinalAscentCompat.Stage;
        if (stage is not null && stage.Terrain)
        {
            float nearest = float.PositiveInfinity;
            foreach (var candidate in Luggage.ALL_LUGGAGE)
            {
                // Only active small luggage placed under the finale stage terrain competes; the
                // nearest by squared distance wins.
                if (!candidate || !candidate.isActiveAndEnabled ||
                    !candidate.name.StartsWith("LuggageSmall", StringComparison.Ordinal) ||
                    !candidate.transform.IsChildOf(stage.Terrain.transform))
                    continue;

                float distance = (candidate.transform.position - point).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                luggage = candidate;
            }

            // When no luggage on the stage was chosen, the point is shifted back by the stage
            // offset so the standard pool's height tiers are compared in their usual coordinates.
            if (luggage == standard) point.z -= stage.Offset.z;
        }

        if (luggage.spawnMode == Spawner.SpawnMode.HeightBased)
            for (int index = luggage.heightBasedSpawnPools.Count - 1; index >= 0; index--)
            {
                var tier = luggage.heightBasedSpawnPools[index];
                if (index == 0 || (point.z > tier.minimumZ &&
                    (!tier.hasBiomeRequirement ||
                     Singleton<MapHandler>.Instance.BiomeIsPresent(tier.biomeRequirement))))
                    return tier.spawnPool;
            }
        return luggage.spawnPool;
    }

    /// <summary>Host chooses and records a loot item whenever the seeded coin permits.</summary>
    internal static ushort? Roll(Guid run, int route, Vector3 point)
    {
        if (!HasReward(run, route)) return null;
        var table = PoolAt(point);
        // A default pool means no luggage prefab could be loaded.
        if (!standard || table == default)
        {
            WinterPlugin.Log.LogWarning("No standard luggage table is available at the snowman.");
            return null;
        }

        var rolled = LootData.GetRandomItems(table, 1, standard!.canRepeatSpawns, standard.fallbackSpawn);
        return rolled is { Count: > 0 } && rolled[0] && rolled[0].TryGetComponent(out Item item) ? item.itemID : null;
    }

    /// <summary>Spawns the recorded reward once as a room object, tagged so a repeat call finds it.</summary>
    internal static bool Deliver(SnowmanState state, int route)
    {
        string run = state.Run.ToString("N");
        foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
        {
            // A room view whose instantiation data matches chain key, run and route means the
            // reward already exists, so a repeat call reports success without spawning.
            if (view && view.IsRoomView && 
                view.InstantiationData is { Length: 3 } data &&
                Equals(data[0], WinterSnowmen.Chain.Key) && 
                Equals(data[1], run) && Equals(data[2], route))
                return true;
        }
        if (!ItemDatabase.TryGetItem(state.Rewards[route], out var item) || !item) return false;
        var center = WinterSnowmen.Chain.WorldPoint(state.Positions[route]);
        var spawn = center + Vector3.up * 0.35f;
        var reward = PhotonNetwork.InstantiateRoomObject(
            "0_Items/" + item.name, spawn, Quaternion.identity, 0,
            [WinterSnowmen.Chain.Key, run, route]);
        if (!reward) return false;
        if (reward.TryGetComponent(out Item placed) && placed.rig && placed.colliders is not null)
        {
            float bottom = float.PositiveInfinity;
            foreach (Collider collider in placed.colliders)
                if (collider && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy)
                    bottom = Mathf.Min(bottom, collider.bounds.min.y);
            if (!float.IsPositiveInfinity(bottom))
            {
                // Moves the item so its lowest solid collider sits 0.035 above the snowman centre:
                // with a centre at 10 and a collider bottom of 10.2 at a spawn height of 10.35,
                // the spawn moves to 10.185.
                spawn.y += center.y + 0.035f - bottom;
                placed.SetKinematicNetworked(placed.CarryWeight < 0, spawn, reward.transform.rotation);
            }
        }
        if (reward.TryGetComponent(out ItemPhysicsSyncer syncer)) syncer.ForceSyncForFrames(10);
        return true;
    }
}
