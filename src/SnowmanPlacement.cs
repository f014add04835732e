/*
 * Finds where the snowman for one route stands, drawing candidate spots from WinterPilePlacement
 * under a seed derived from the run and route. Advance is called repeatedly. It lets the candidate
 * source sample once, then checks up to eight candidates per call for a nearly level spot with
 * clear space around it, and Found stays true once a spot is chosen. ShouldSpawn and CurrentRoute
 * are static helpers that decide whether a route gets a snowman and which route the active segment
 * maps to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

#nullable enable
namespace PeakWinterEvent;

/// <summary>
/// Selects one level grounded site per eligible vanilla route, or the
/// Alpine summit as its own route.
/// </summary>
internal sealed class SnowmanPlacement
{
    private readonly WinterPilePlacement candidates;
    private readonly PhysicsScene physics;
    private readonly Scene scene;
    private readonly Transform? segmentRoot;
    private readonly IReadOnlyList<WaterZone> waterZones;
    private int cursor;
    private bool sampled;
    private Vector3 selected;
    private readonly Collider[] obstruction = new Collider[1];
    /// <summary>
    /// Highest route index; its candidates are sampled as route 2.
    /// </summary>
    internal const int Alpine = 8;

    internal SnowmanPlacement(Scene scene, Transform map, int route, Guid run)
    {
        this.scene = scene;
        physics = scene.GetPhysicsScene();
        var seed = new byte[16];
        // Bytes 4 to 19 of the hash form the candidate seed, apart from the first four bytes that
        // ShouldSpawn reads.
        Array.Copy(Seed(run, route), 4, seed, 0, seed.Length);
        int placementRoute = route == Alpine ? 2 : route;
        candidates = new WinterPilePlacement(scene, map, placementRoute, new Guid(seed), false);
        if (placementRoute <= 2)
        {
            segmentRoot = PileRoutes.ActiveSegment(scene, out _)?.segmentParent?.transform;
        }
        waterZones = CapybaraSpringSite.WaterZones;
    }

    internal bool Advance(out Vector3 position)
    {
        position = selected;
        if (Found) return true;
        if (!sampled) sampled = candidates.Advance();
        // At most eight candidates are tested per call, spreading the physics queries over several
        // frames.
        int end = Math.Min(cursor + 8, candidates.Piles.Count);
        while (cursor < end)
        {
            var pile = candidates.Piles[cursor++];
            // A normal.y of 0.93 allows slopes up to about 22 degrees.
            if (pile.normal.y >= 0.93f && HasRoom(pile.position))
            {
                selected = position = pile.position;
                return Found = true;
            }
        }

        // Also returns true once every candidate has been rejected, with position left at its
        // default, so callers must check Found.
        return sampled && cursor == candidates.Piles.Count;
    }

    /// <summary>Maps the active segment to a route index, the Alpine summit counting as its own route.</summary>
    internal static int CurrentRoute(Scene scene, bool expanded, out Transform? parent)
    {
        var segment = PileRoutes.ActiveSegment(scene, out Segment id);
        parent = segment?.segmentParent?.transform;
        if (segment is null) return -1;
        return id == Segment.Alpine && segment.biome == Biome.BiomeType.Alpine ? Alpine : PileRoutes.Resolve(id, segment.biome, expanded);
    }

    private static byte[] Seed(Guid run, int route)
    {
        byte[] seed = new byte[18];
        run.ToByteArray().CopyTo(seed, index: 0);
        seed[16] = (byte)route;
        seed[17] = (byte)'S';
        using var sha = System.Security.Cryptography.SHA256.Create();
        return sha.ComputeHash(seed);
    }

    internal static bool ShouldSpawn(Guid run, int route)
        => route is >= 0 and <= Alpine && BitConverter.ToUInt32(Seed(run, route), 0) < 0x5555_5555u;

    internal bool Found { get; private set; }

    private bool HasRoom(Vector3 point)
    {
        var bounds = new Bounds(point, new Vector3(1.2f, 0.3f, 1.2f));
        for (int i = 0; i < waterZones.Count; i++)
        {
            var zone = waterZones[i];
            if (zone && zone!.isActiveAndEnabled && zone!.gameObject.scene == scene && zone.zoneBounds.Intersects(bounds))
                return false;
        }

        // A capsule from 0.85 to 1.8 above the point, with radius 0.55, must be free of physical
        // colliders.
        if (physics.OverlapCapsule(point + Vector3.up * 0.85f,
            point + Vector3.up * 1.8f, 0.55f, obstruction,
            HelperFunctions.AllPhysical, QueryTriggerInteraction.Ignore) > 0)
            return false;
        Vector3[] footprint =
        [
            Vector3.left, Vector3.right,
            Vector3.forward, Vector3.back
        ];
        foreach (var offset in footprint)
        {
            // Four rays start 0.6 out on each side and 0.55 up, and reach 0.55 below the point.
            // Each must hit terrain with normal.y of at least 0.82, land within 0.28 of the
            // point's height, and lie inside the active segment when one is known.
            if (!physics.Raycast(point + offset * 0.6f + Vector3.up * 0.55f, Vector3.down, out var hit,
                    1.1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.82f || Mathf.Abs(hit.point.y - point.y) > 0.28f ||
                segmentRoot && !hit.transform.IsChildOf(segmentRoot))
                return false;
        }

        return true;
    }
}
