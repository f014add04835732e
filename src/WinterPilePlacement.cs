/*
 * Finds pile spots for one route by casting random rays at terrain. Routes 0 to 2 use a tilted
 * rectangle in map space, unless a FinalAscent stage exists; other routes, and any case with a
 * stage, hand off to ExpandedPilePlacement with the same random generator and Piles list.
 * WinterPiles calls Advance on each tick until it returns true, then takes Piles. Capacity and
 * MinUp also bound what WinterPileState.Read accepts.
 */
using System;

using System.Collections.Generic;

using UnityEngine;

using UnityEngine.SceneManagement;



namespace PeakWinterEvent;



internal sealed class WinterPilePlacement

{

    /// <summary>
    /// Pile cap for each of the first three routes; Capacity returns it for them.
    /// </summary>
    internal const int PerRegion = 120;

    /// <summary>
    /// Minimum y of a hit normal; flatter ground is skipped, and decoded entries are held to the
    /// same limit.
    /// </summary>
    internal const float MinUp = .6427f;

    /// <summary>
    /// Minimum distance between piles, compared squared against 225.
    /// </summary>
    const float Spacing = 15;

    /// <summary>
    /// Tilts the sampling rectangle's length axis and the ray direction together by 65° about x.
    /// </summary>
    static readonly Quaternion Incline = Quaternion.Euler(65, 0, 0);

    static readonly Vector3[] Centers = { new(2.9f, 841, -435), new(2.9f, 720, 166), new(2.9f, 1092, 725) };

    static readonly float[] Lengths = { 600, 400, 750 };



    readonly System.Random random;

    readonly Vector3 center, right, lengthAxis, ray;

    readonly Scene scene;

    readonly int segment;

    readonly Transform tropicalRock;

    readonly bool includeWinterTropicsRock;

    readonly ExpandedPilePlacement expanded;

    /// <summary>
    /// attempts counts every ray up to 25000; misses counts rays since the last placed pile, up to
    /// 5000.
    /// </summary>
    int attempts, misses;

    internal readonly List<WinterPileState.Entry> Piles = new(PerRegion);



    internal WinterPilePlacement(Scene scene, Transform map, int segment, Guid run) : this(scene, map, segment, run, true) { }



    internal WinterPilePlacement(Scene scene, Transform map, int segment, Guid run, bool useHistoricalSurfaces)

    {

        this.scene = scene; this.segment = segment;

        // Seeded from the run Guid's first four bytes XOR the route, so each route draws its own
        // sequence.
        random = new System.Random(BitConverter.ToInt32(run.ToByteArray(), 0) ^ segment);

        var stage = FinalAscentCompat.Stage;

        // In this case center, right, lengthAxis and ray stay unset; only the expanded placer is
        // used.
        if (segment >= Centers.Length || stage != null)

        {

            expanded = new ExpandedPilePlacement(scene, map, (PileRoute) segment, random, Piles, stage, useHistoricalSurfaces);

            return;

        }

        // On route 1, historical mode finds a rock group whose plain M_Rock is then refused;
        // non-historical mode instead allows M_Rock-snow.
        if (segment == 1 && useHistoricalSurfaces) tropicalRock = map.Find("Biome_2/Tropics");

        includeWinterTropicsRock = segment == 1 && !useHistoricalSurfaces;

        center = map.TransformPoint(Centers[segment]);

        // Origins spread half this vector to either side of center, with the same for lengthAxis.
        right = map.TransformVector(Vector3.right * 200);

        lengthAxis = map.TransformVector(Incline * Vector3.up * Lengths[segment]);

        ray = map.TransformDirection(Incline * Vector3.forward);

    }



    // Casts a bounded batch of rays per call; true once the region is full or the search is exhausted.

    internal bool Advance()

    {

        if (expanded != null) return expanded.Advance();

        // A 1.5 ms budget, checked every 16 rays after the first, so each call casts at least 16
        // and at most 192 rays.
        float deadline = Time.realtimeSinceStartup + .0015f;

        for (int i = 0; i < 192; i++)

        {

            if (Piles.Count == PerRegion || attempts >= 25000 || misses >= 5000) return true;

            if ((i & 15) == 0 && i > 0 && Time.realtimeSinceStartup >= deadline) break;

            attempts++; misses++;

            var origin = center + right * ((float) random.NextDouble() - .5f) + lengthAxis * ((float) random.NextDouble() - .5f);

            // Hits must be terrain-mask colliders in this scene, ignoring triggers, within 5000
            // units.
            if (!Physics.Raycast(origin, ray, out var hit, 5000, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)

                || hit.normal.y < MinUp || hit.collider.gameObject.scene != scene) continue;

            var surface = hit.collider.GetComponentInChildren<MeshRenderer>();

            if (!surface || !surface.sharedMaterial || !CanPlaceOn(surface)) continue;

            var point = hit.point;

            // Perlin noise keeps only points where the value is under 0.5, which groups piles into
            // patches.
            if (Mathf.PerlinNoise((point.x + 500) * .2f, (point.z + 500) * .2f) >= .5f) continue;

            bool clear = true;

            // Linear scan over at most 120 piles for the spacing rule.
            foreach (var pile in Piles)

                if ((point - pile.position).sqrMagnitude < Spacing * Spacing) { clear = false; break; }

            if (!clear) continue;

            Piles.Add(new WinterPileState.Entry { segment = segment, position = point, normal = hit.normal });

            misses = 0;

        }

        // Budget or batch used up without finishing; the caller calls again on a later tick.
        return false;

    }



    /// <summary>
    /// Unknown routes get 0, so Read rejects any entry for them.
    /// </summary>
    internal static int Capacity(int route) => (PileRoute) route switch

    {

        PileRoute.Shore or PileRoute.Second or PileRoute.Third => PerRegion,

        PileRoute.Caldera => 12,

        PileRoute.Kiln => 6,

        PileRoute.Gloom => 28,

        PileRoute.Temple => 10,

        PileRoute.Void => 8,

        _ => 0

    };



    bool CanPlaceOn(MeshRenderer surface) => AllowsMaterial(surface.sharedMaterial.name, segment,

        tropicalRock && surface.transform.IsChildOf(tropicalRock), includeWinterTropicsRock);



    internal static bool AllowsMaterial(string name, int segment, bool tropical, bool winterRock)

    {

        // Drops a suffix such as " (Instance)" before the family lookup, so "M_Rock (Instance)" is
        // treated as "M_Rock".
        int suffix = name.IndexOf(" (", StringComparison.Ordinal);

        if (suffix >= 0) name = name.Substring(0, suffix);

        return SnowSurfaces.TerrainFamily(name) switch

        {

            "M_Rock-snow" => winterRock,

            "M_Rock" => !tropical,

            "M_SaltRock" or "M_Rock_ice" or "M_SaltRock-snow" or "M_Rock 1" or "M_Rock_peak Snow" or "M_Rock_Volcano-Snow" => true,

            "M_Forest_rock" or "M_Forest_rock-snow" or "M_DesertSand" or "M_DesertSand-snow" => segment > 0,

            _ => false

        };

    }

}
