/*
 * Collects extra pile positions for one route section as an incremental job. The constructor
 * gathers the collider groups to search, water and lava hazards and, for lower routes on a staged
 * terrain, that terrain's renderers. Advance is then called repeatedly under a small time budget.
 * It first turns renderers or colliders into accepted ground and seed boxes. It then samples
 * random points inside the seeds until the shared pile list reaches capacity, the seeds run out or
 * the attempt limit is hit. Each sample is a downward ray checked against material, slope,
 * hazards, spacing and, on upper routes, eight support probes around the hit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

/// Finds additional pile surfaces along one route section, a few steps per frame.
internal sealed class ExpandedPilePlacement
{
    /// <summary>
    /// Eight horizontal unit directions: four axial and four diagonal, where 0.7071 is about 1/√2.
    /// Sample scales them by radius to probe the ground ringing a candidate point.
    /// </summary>
    static readonly Vector3[] supportOffsets =
    {
        Vector3.left,
        Vector3.right,
        Vector3.forward,
        Vector3.back,
        new(0.7071f, 0, 0.7071f),
        new(-0.7071f, 0, 0.7071f),
        new(0.7071f, 0, -0.7071f),
        new(-0.7071f, 0, -0.7071f)
    };
    /// <summary>
    /// Child paths under the Void beach whose mesh colliders are indexed as candidate ground.
    /// </summary>
    static readonly string[] voidLedges = { "Ground", "Base Rocks", "Basalt", "Default/Start Rocks", "Default/Basalt (1)", "Default/Base Rocks", "Default/Rock Tower", "Default/Basalt final" };
    const float MoundClearance = 1f;
    const float HazardClearance = 1.6f;
    readonly PhysicsScene physics;
    readonly PileRoute route;
    readonly System.Random random;
    /// <summary>
    /// Shared with the caller and possibly already holding piles from other sections. Capacity and
    /// the 15-unit spacing check both count every entry in it.
    /// </summary>
    readonly List<WinterPileState.Entry> piles;
    /// <summary>
    /// One collider array per added root. These arrays are walked in order by the branch/index
    /// cursor in Advance.
    /// </summary>
    readonly List<MeshCollider[]> branches = new();
    /// <summary>
    /// Colliders that passed Index. RayDown only accepts hits on these for upper routes.
    /// </summary>
    readonly HashSet<Collider> ground = new();
    /// <summary>
    /// Colliders with mixed submeshes, mapped to cumulative triangle-end spans so that a ray's
    /// triangleIndex can be resolved to the material it struck.
    /// </summary>
    readonly Dictionary<Collider, (int end, bool matches)[]> mixedGround = new();
    /// <summary>
    /// Seed boxes that Sample draws random columns from. Summit seeds are kept apart so the Temple
    /// route can balance the two sets.
    /// </summary>
    readonly List<Bounds> seeds = new();
    readonly List<Bounds> summitSeeds = new();
    /// <summary>
    /// Renderer bounds of water meshes. Sample rejects any point whose clearance box reaches down
    /// to or below their top inside their footprint.
    /// </summary>
    readonly List<Bounds> water = new();
    readonly List<Bounds> waterZones = new();
    /// <summary>
    /// Reusable buffer filled by GetSharedMaterials, so indexing does not allocate a list per
    /// collider.
    /// </summary>
    readonly List<Material> materials = new();
    readonly Dictionary<Material, bool> materialMatches = new();
    readonly LavaFloodplain lava;
    readonly Transform summit;
    readonly MeshCollider approachStairs;
    readonly int capacity;
    readonly float radius;
    readonly bool tropical;
    readonly bool winterRock;
    readonly bool lower;
    readonly Transform stageTerrain;
    readonly MeshRenderer[] lowerMeshes;
    /// <summary>
    /// Buffer for all-hits raycasts on stacked stage terrain. It is only allocated for upper routes
    /// on a staged terrain.
    /// </summary>
    readonly RaycastHit[] stackedHits;
    /// <summary>
    /// branch and index form one cursor over lowerMeshes and then branches. attempts counts samples
    /// against the 6000 limit, and summitPiles counts piles placed from summit seeds.
    /// </summary>
    int branch, index, attempts, summitPiles;
    /// <summary>
    /// Highest top of any indexed seed. Upper-route samples start 200 units above it, so the ray
    /// begins above every indexed surface.
    /// </summary>
    float ceiling = float.MinValue;

    internal ExpandedPilePlacement(Scene scene, Transform map, PileRoute route, System.Random random, List<WinterPileState.Entry> piles,
        FinalAscentCompat.StageInfo stage = null, bool historical = true)
    {
        this.route = route;
        this.random = random;
        this.piles = piles;
        physics = scene.GetPhysicsScene();
        capacity = WinterPilePlacement.Capacity((int)route);
        // A wider footprint on the Void route raises both the minimum seed size and the distance
        // of the support probes.
        radius = route == PileRoute.Void ? 1.35f : 1;
        // Routes numbered 2 or below sample from staged-terrain renderers with a single ray.
        // Higher routes use indexed colliders and support probes.
        lower = (int)route <= 2;
        stageTerrain = stage?.Terrain ? stage.Terrain.transform : null;
        if (stageTerrain)
        {
            // Only upper routes on a staged terrain resolve overlapping surfaces through
            // stackedHits.
            if (!lower) stackedHits = new RaycastHit[32];
            tropical = historical && stage.Kind == "Tropics";
            winterRock = !historical && route == PileRoute.Second;
            IReadOnlyList<WaterZone> zones = CapybaraSpringSite.WaterZones;
            for (int i = 0; i < zones.Count; i++)
            {
                WaterZone zone = zones[i];
                // Only active water zones in this scene are used, so zones from other loaded
                // scenes do not block placement.
                if (zone && zone.isActiveAndEnabled && zone.gameObject.scene == scene)
                    waterZones.Add(zone.zoneBounds);
            }
        }
        switch (route)
        {
            case PileRoute.Shore:
            case PileRoute.Second:
            case PileRoute.Third:
                // Without a staged terrain these routes have no seeds, and Advance ends at once.
                if (stageTerrain) lowerMeshes = stageTerrain.GetComponentsInChildren<MeshRenderer>();
                break;
            case PileRoute.Caldera:
            case PileRoute.Kiln:
                // On a staged terrain the stage root stands in for the volcano. Otherwise two map
                // paths are tried in turn.
                Transform volcanoRoot = stageTerrain
                    ? stage.Root.transform
                    : map.Find("Biome_4/Caldera/Volcano") ?? map.Find("Biome_4/Volcano");
                if (volcanoRoot)
                {
                    lava = new LavaFloodplain(volcanoRoot);
                    if (route == PileRoute.Caldera)
                    {
                        Transform caldera = stageTerrain ?? volcanoRoot.Find("Caldera_Segment");
                        if (caldera)
                        {
                            Add(caldera.Find("Rocks"));
                            // Only the rock run-up is addressed; rune and ice edges stay original.
                            Add(caldera.Find("Entrance/LavaTemple"));
                        }
                    }
                    else
                    {
                        Transform volcano = stageTerrain ?? volcanoRoot.Find("Volcano_Segment");
                        if (volcano) Add(volcano.Find("Middle"));
                        // The summit is taken from the variant peak under the volcano segment when
                        // present, else from the volcano root's Peak. Its colliders then feed
                        // summitSeeds through Index.
                        summit = (volcano ? volcano.Find("Peak_Kiln Variant") : null) ?? volcanoRoot.Find("Peak");
                        Add(summit);
                    }
                }
                break;
            case PileRoute.Gloom:
            case PileRoute.Temple:
                Transform gloom = stageTerrain ? stage.Root.transform : map.Find("Biome_4/Gloom");
                if (gloom)
                {
                    // A staged terrain replaces the swamp segment only on the Gloom route, while
                    // Temple keeps looking up Swamp_Segment for its water.
                    Transform swamp = stageTerrain && route == PileRoute.Gloom ? stageTerrain : gloom.Find("Swamp_Segment");
                    if (swamp) AddWater(swamp.Find("Misc/WaterHazard_Swamp"));
                    if (route == PileRoute.Gloom && swamp)
                        foreach (Transform child in swamp)
                        {
                            // Fences remain where their wood and metal can span campsite seams.
                            switch (child.name)
                            {
                                case "Misc": case "BG Rocks": case "Side Fence": case "Side Fence (1)":
                                case "Side Rocks L": case "Side Rocks R": case "basalt fire decoys": continue;
                                case "Props":
                                    // The far temple ruin and stone won't cross an expedition seam.
                                    Add(child.Find("Temple Chunks"));
                                    continue;
                            }
                            Add(child);
                        }
                    if (route == PileRoute.Temple)
                    {
                        Transform temple = stageTerrain ?? gloom.Find("Temple_Segment");
                        summit = temple ? temple.Find("Peak") : null;
                        Add(summit);
                        if (temple)
                        {
                            Add(temple.Find("Temple Entrance"));
                            Add(temple.Find("Peak Gate"));
                        }
                        Add(gloom.Find("Gloom Temple/Temple_Model"));
                        Transform stairs = gloom.Find("Gloom Temple/Stairs");
                        // The stairs collider is remembered so Advance can pick its bounds as a
                        // seed and Sample can allow it a looser edge tolerance.
                        if (stairs) approachStairs = stairs.GetComponent<MeshCollider>();
                        Add(stairs);
                    }
                }
                break;
            case PileRoute.Void:
                Transform beach = stageTerrain ?? map.Find("VOID/Beach/Beach_Segment");
                if (beach)
                {
                    AddWater(beach.Find("Water (1)"));
                    foreach (string ledge in voidLedges) Add(beach.Find(ledge));
                }
                break;
        }
    }

    /// <summary>
    /// Skips missing or inactive roots. Collider arrays are captured once here, so colliders
    /// created later are never indexed.
    /// </summary>
    void Add(Transform root)
    {
        if (root && root.gameObject.activeInHierarchy) branches.Add(root.GetComponentsInChildren<MeshCollider>());
    }

    void AddWater(Transform root)
    {
        if (!root) return;
        // Includes inactive renderers (the true argument), so hidden water parts still block
        // placement.
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true)) water.Add(renderer.bounds);
    }

    /// <summary>
    /// Returns true once placement is finished and false while work remains. Each call stops after
    /// 192 steps or once 1.5 ms have passed, and the clock is read only every eighth step. Phases
    /// run in order: lower renderers become seeds, then branch colliders are indexed, then random
    /// samples are placed. No sample is taken before all indexing is done.
    /// </summary>
    internal bool Advance()
    {
        float deadline = Time.realtimeSinceStartup + 0.0015f;
        for (int step = 0; step < 192; step++)
        {
            if (step > 0 && (step & 7) == 0 && Time.realtimeSinceStartup >= deadline) break;
            if (lowerMeshes != null && index < lowerMeshes.Length)
            {
                MeshRenderer renderer = lowerMeshes[index++];
                // A renderer becomes a seed when its material matches the route and its bounds
                // have a diagonal longer than 1 unit, since size.sqrMagnitude must exceed 1.
                if (renderer && Matches(renderer.sharedMaterial) && renderer.bounds.size.sqrMagnitude > 1) seeds.Add(renderer.bounds);
                continue;
            }
            if (branch < branches.Count)
            {
                MeshCollider[] level = branches[branch];
                // An index equal to the length means this group is exhausted. The step advances to
                // the next group and resets the cursor.
                if (index == level.Length)
                {
                    branch++;
                    index = 0;
                }
                else Index(level[index++]);
                continue;
            }
            // Finish conditions: the shared list is full, nothing was seeded, or the 6001st sample
            // would be taken. Only this last check increments attempts.
            if (piles.Count >= capacity || seeds.Count + summitSeeds.Count == 0 || ++attempts > 6000)
                return true;
            // With both seed sets present, roughly one sample in three uses summit seeds. With
            // only summit seeds, every sample does.
            bool upper = summitSeeds.Count > 0 && (seeds.Count == 0 || random.Next(3) == 0);
            if (route == PileRoute.Temple && seeds.Count > 0 && summitSeeds.Count > 0 && attempts <= 3000)
                upper = summitPiles * 2 < piles.Count;
            List<Bounds> source = upper ? summitSeeds : seeds;
            // When the stairs were accepted as ground, about one lower sample in three uses their
            // bounds instead of a random seed.
            Bounds seed = !upper && approachStairs && ground.Contains(approachStairs) && random.Next(3) == 0
                ? approachStairs.bounds : source[random.Next(source.Count)];
            Sample(seed, upper);
        }
        return false;
    }

    void Index(MeshCollider collider)
    {
        // Accepts only enabled, non-trigger colliders on a layer in the terrain map mask.
        if (!collider || !collider.enabled || collider.isTrigger
            || ((1 << collider.gameObject.layer) & (int)HelperFunctions.terrainMapMask) == 0) return;
        MeshRenderer renderer = collider.GetComponent<MeshRenderer>();
        if (!renderer || !renderer.enabled) return;
        Bounds bounds = collider.bounds;
        // Colliders the lava floodplain covers are dropped before any material work.
        if (lava != null && lava.Covers(bounds)) return;
        if (!IndexSurface(collider, renderer)) return;
        ground.Add(collider);
        // Thin colliders stay valid ground for ray hits but are too narrow in x or z to be seeds.
        if (bounds.size.x < radius || bounds.size.z < radius) return;
        (summit && collider.transform.IsChildOf(summit) ? summitSeeds : seeds).Add(bounds);
        ceiling = Mathf.Max(ceiling, bounds.max.y);
    }

    /// <summary>
    /// Decides whether a collider counts as ground. A single submesh uses its material. With
    /// several, all matching accepts the whole collider, while a mix is accepted only when
    /// triangles can be traced back to submeshes: the collider is non-convex, the renderer's
    /// MeshFilter shares the mesh and every submesh is triangles. For example, index counts 300 and
    /// 60 give spans (100, m0) and (120, m1), so a hit on triangle 105 takes the second submesh's
    /// result.
    /// </summary>
    bool IndexSurface(MeshCollider collider, MeshRenderer renderer)
    {
        Mesh mesh = collider.sharedMesh;
        if (!mesh || mesh.subMeshCount == 0) return false;
        renderer.GetSharedMaterials(materials);
        if (materials.Count == 0) return false;
        if (mesh.subMeshCount == 1) return Matches(materials[0]);
        // Mixed colliders only count the submeshes the original renderer displays.
        int matched = 0;
        // Submeshes beyond the material count are not counted, so such meshes can never reach a
        // full match.
        for (int i = 0; i < mesh.subMeshCount && i < materials.Count; i++)
            if (Matches(materials[i])) matched++;
        if (matched == mesh.subMeshCount) return true;
        if (matched == 0 || collider.convex || !renderer.TryGetComponent(out MeshFilter filter)
            || filter.sharedMesh != mesh) return false;
        (int end, bool matches)[] spans = new (int, bool)[mesh.subMeshCount];
        int triangleEnd = 0;
        for (int i = 0; i < spans.Length; i++)
        {
            if (mesh.GetTopology(i) != MeshTopology.Triangles) return false;
            triangleEnd += (int)(mesh.GetIndexCount(i) / 3);
            spans[i] = (triangleEnd, i < materials.Count && Matches(materials[i]));
        }
        mixedGround.Add(collider, spans);
        return true;
    }

    bool Matches(Material material)
    {
        if (!material) return false;
        // Results are cached per material instance. The name lookup then runs once per distinct
        // material.
        if (!materialMatches.TryGetValue(material, out bool matches))
            materialMatches.Add(material, matches = Matches(material.name));
        return matches;
    }

    bool Matches(string name)
    {
        // Trims from the first " (" so a name like "M_Rock (Instance)" compares as "M_Rock".
        int suffix = name.IndexOf(" (", StringComparison.Ordinal);
        if (suffix >= 0) name = name.Substring(0, suffix);
        switch (route)
        {
            case PileRoute.Shore:
                // Original beaches remain rocky so this only adds foliage-free surfaces.
                return name is "M_Basalt-Snow" or "M_Basalt" or "M_Basalt_Red" or "M_Basalt_Blue"
                    or "Plane" or "Plane-snow" || WinterPilePlacement.AllowsMaterial(name, (int)route, tropical, winterRock);
            case PileRoute.Second:
            case PileRoute.Third:
                return WinterPilePlacement.AllowsMaterial(name, (int)route, tropical, winterRock);
            case PileRoute.Gloom:
            case PileRoute.Temple:
                return name is "M_SwampRock" or "M_Rock_peak" or "M_SwampRock_Swampy"
                    or "M_SwampRock_Swampy_1" or "M_SwampRock_Swampy_2" or "M_temple_stone_Dagger"
                    or "M_temple_stone_Citadel" or "M_Rock" or "M_Rock 1" or "M_Rock_Volcano";
            case PileRoute.Caldera:
            case PileRoute.Kiln:
                return name is "M_Rock_Volcano" or "M_Rock_Volcano-Snow" or "M_Rock_peak"
                    or "M_Rock-snow" or "M_Rock" or "M_Rock 1" or "M_Rock_peak Snow";
            case PileRoute.Void:
                return name is "M_Petrified_Stone" or "M_Petrified_Stone 1" or "Petrified Salt Rock";
            default:
                return false;
        }
    }

    void Sample(Bounds seed, bool upper)
    {
        // Picks a random column inside the seed's footprint. Lower routes start 2 units above the
        // seed, and upper routes start 200 above the ceiling.
        Vector3 origin = new(
            seed.min.x + seed.size.x * (float)random.NextDouble(), lower ? seed.max.y + 2 : ceiling + 200,
            seed.min.z + seed.size.z * (float)random.NextDouble());
        // The ray reaches 2 units below the seed's bottom. For example, a ceiling of 50 and a seed
        // bottom at 10 give an origin at 250 and a distance of 242.
        if (!RayDown(origin, origin.y - seed.min.y + 2, out RaycastHit hit)) return;
        // On Temple a sample must land on the summit exactly when it was drawn from summit seeds,
        // which keeps the balance in Advance meaningful.
        if (route == PileRoute.Temple && upper != (summit && hit.collider.transform.IsChildOf(summit))) return;
        if (route == PileRoute.Gloom && hit.normal.y < 0.92f) return;
        Vector3 point = hit.point;
        // A 3.2-unit cube centred on the hit, used for the hazard tests below.
        Bounds clearance = new(point, Vector3.one * 3.2f);
        if (lava != null && lava.Intersects(clearance)) return;
        foreach (Bounds zone in waterZones) if (zone.Intersects(clearance)) return;
        foreach (Bounds volume in water)
            if (clearance.min.y <= volume.max.y && clearance.min.x <= volume.max.x
                && clearance.max.x >= volume.min.x && clearance.min.z <= volume.max.z
                && clearance.max.z >= volume.min.z) return;
        // 225 is 15 squared, so a new pile must be at least 15 units from every pile already in
        // the list.
        foreach (var placed in piles) if ((point - placed.position).sqrMagnitude < 225) return;
        float minimumEdge = hit.collider == approachStairs ? 0.95f : 0.65f;
        if (!lower)
            foreach (Vector3 offset in supportOffsets)
            {
                // Each probe starts 1.5 above the point and casts 3 down, so support must lie
                // within 1.5 units vertically. It must then also be within minimumEdge of the
                // point's height.
                Vector3 probe = point + offset * radius + Vector3.up * 1.5f;
                if (!RayDown(probe, 3, out RaycastHit support)
                    || Mathf.Abs(support.point.y - point.y) > minimumEdge) return;
                // A single sloped plane can otherwise pass the vertical check while its side collapses.
                if (route == PileRoute.Gloom && Mathf.Abs(Vector3.Dot(support.point - point, hit.normal)) > 0.18f) return;
            }
        piles.Add(new WinterPileState.Entry
        {
            segment = (int)route,
            position = point,
            normal = hit.normal
        });
        if (upper) summitPiles++;
    }

    /// <summary>
    /// Casts down against the terrain mask and keeps a hit only if its surface is acceptable for
    /// the route. If the first hit is foreign stacked terrain, the nearest hit on indexed ground or
    /// the stage terrain is used instead. A full buffer is treated as a miss. Upper routes then
    /// need indexed ground and, on mixed colliders, a matching submesh. Lower routes need the stage
    /// terrain and a matching renderer material.
    /// </summary>
    bool RayDown(Vector3 origin, float distance, out RaycastHit hit)
    {
        if (!physics.Raycast(origin, Vector3.down, out hit, distance, (int)HelperFunctions.terrainMapMask,
            QueryTriggerInteraction.Ignore)) return false;
        // On TFA's stacked rings, take the nearest surface of our own expedition beneath the path.
        if (stackedHits != null && !ground.Contains(hit.collider) && !hit.transform.IsChildOf(stageTerrain))
        {
            int count = physics.Raycast(origin, Vector3.down, stackedHits, distance,
                (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            if (count == stackedHits.Length) return false;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = stackedHits[i];
                if (candidate.distance >= nearest || (!ground.Contains(candidate.collider)
                    && !candidate.transform.IsChildOf(stageTerrain))) continue;
                hit = candidate;
                nearest = candidate.distance;
            }
        }
        // Upper routes require a surface normal with an up component of at least 0.78. Lower
        // routes use the shared placement threshold.
        if (hit.normal.y < (lower ? WinterPilePlacement.MinUp : 0.78f)) return false;
        if (lower)
        {
            if (!hit.transform.IsChildOf(stageTerrain)) return false;
            MeshRenderer renderer = hit.collider.GetComponentInChildren<MeshRenderer>()
                ?? TrackSurface.FindRenderer(hit.collider, (hit.collider as MeshCollider)?.sharedMesh);
            return renderer && Matches(renderer.sharedMaterial);
        }
        if (!ground.Contains(hit.collider)) return false;
        if (!mixedGround.TryGetValue(hit.collider, out var spans)) return true;
        // A negative triangleIndex gives no triangle to resolve, so a mixed collider is rejected
        // then.
        if (hit.triangleIndex < 0) return false;
        foreach ((int end, bool matches) in spans)
            if (hit.triangleIndex < end) return matches;
        return false;
    }

}
