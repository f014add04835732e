/*
 * Adds cosmetic Christmas decorations to the void biome while it is active in a recorded island or
 * level scene. Apply records the scene. Tick polls it, finds the active void segment and creates a
 * hidden root object under it. Tick then advances the Build enumerator in slices of about two
 * milliseconds per call and shows the root once Build finishes. Build and its helpers place firs,
 * garlands, bells, lanterns, a chalet and a sled through a VoidHolidayArt instance. Placement uses
 * raycasts against the scene's physics, filtered to walkable ground above the waterline. Remove
 * tears all of it down, Reset also forgets the scene, and a Harmony postfix re-dresses chains that
 * the game rebuilds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

/// <summary>
/// The void biome's client-side Christmas dressing; all winter pieces are cosmetic.
/// </summary>
internal static class HolidayVoid
{
    /// <summary>
    /// Shared hit buffer for OnGround and Rime: a single cast reports at most 40 hits, and each
    /// call overwrites the previous results.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[40];
    /// <summary>
    /// Maps each dressed vine to its strand's MeshFilter, so a rebuilt vine gets its mesh swapped
    /// rather than a second strand; Remove destroys these separately because they hang under the
    /// vines, not under the garden.
    /// </summary>
    static readonly Dictionary<JungleVine, MeshFilter> chainLights = new();
    /// <summary>
    /// Stays default until Apply accepts a scene; Tick does nothing while it is default or
    /// unloaded.
    /// </summary>
    static Scene scene;
    static GameObject garden;
    static VoidHolidayArt art;
    static VoidKnitwear knitwear;
    /// <summary>
    /// Unscaled time before which an idle Tick skips its checks.
    /// </summary>
    static float nextCheck;
    /// <summary>
    /// The Build enumerator while it is still running; null when nothing is being built.
    /// </summary>
    static IEnumerator dressing;
    /// <summary>
    /// Parent of the native chains; DressChain only dresses its direct children, so it does nothing
    /// once Remove has cleared this.
    /// </summary>
    static Transform nativeChains;

    /// <summary>
    /// Call on scene changes or toggles; calling again with the same scene and enabled keeps
    /// existing decorations.
    /// </summary>
    internal static void Apply(Scene current, bool enabled)
    {
        // A different scene or disabling tears everything down first.
        if (scene != current || !enabled) Reset();
        // Only a valid, loaded scene named WilIsland or starting with Level_ is recorded;
        // otherwise scene stays as it was.
        if (enabled && current.IsValid() && current.isLoaded && (current.name == "WilIsland" || current.name.StartsWith("Level_", StringComparison.Ordinal))) scene = current;
    }

    internal static void Tick()
    {
        // While a build is pending this runs on every call; when idle, at most once per quarter
        // second of unscaled time.
        if (!scene.IsValid() || !scene.isLoaded || (dressing == null && Time.unscaledTime < nextCheck)) return;
        nextCheck = Time.unscaledTime + .25f;
        var biome = VoidBiome.instance;
        // The segment counts only while the biome instance exists and is active.
        GameObject segment = biome && biome.isActive ? biome.segment?.segmentParent : null;
        // With no usable segment in the recorded scene, any existing decoration is removed before
        // returning.
        if (!segment || !segment.activeInHierarchy || segment.scene != scene) { if (garden || art != null) Remove(); return; }
        // Rebuild when the root is gone (for example destroyed with its parent) or has ended up
        // under a different segment.
        if (!garden || garden.transform.parent != segment.transform)
        {
            Remove();
            garden = new GameObject("Christmas in the Void");
            // The root stays inactive during the build so a half-finished dressing is never shown.
            garden.SetActive(false);
            garden.transform.SetParent(segment.transform, false);
            // Creating the enumerator runs none of Build; the loop below drives it.
            dressing = Build(biome, segment.transform);
        }
        if (dressing == null) return;
        try
        {
            // Two-millisecond budget per call: if each step takes about one millisecond, two or
            // three steps run per frame.
            double deadline = Time.realtimeSinceStartupAsDouble + .002;
            while (dressing.MoveNext())
            {
                // The deadline is checked only after a step completes, so one long step can
                // overrun it; the rest resumes next Tick.
                if (Time.realtimeSinceStartupAsDouble >= deadline) return;
            }
            dressing = null;
            garden.SetActive(true);
        }
        catch
        {
            // A failing step tears down the partial dressing, then the exception propagates.
            Remove();
            throw;
        }
    }

    /// <summary>
    /// Each yield marks a step boundary for Tick's time budget. Art is created first because every
    /// helper places through it, and firs must exist before Trailhead scores clearance against
    /// them.
    /// </summary>
    static IEnumerator Build(VoidBiome biome, Transform segment)
    {
        art = new VoidHolidayArt();
        yield return null;
        var shrine = segment.Find("Soul Statue");
        var gate = segment.Find("Nadir Peak/Peak Gate Moon");
        MoonGateVista.Apply(gate);
        yield return null;
        var shore = segment.Find("Ground");
        var peak = segment.Find("Nadir Peak");
        var palms = segment.Find("Default/Trees/Palms");
        var water = segment.Find("Water (1)");
        // Without water the waterline is negative infinity, so every sea check passes.
        var sea = water ? water.position.y : float.NegativeInfinity;
        // No spawn point is taken when spawnPoints is null, which skips the shore walk.
        var spawn = biome.spawnPoints != null ? biome.GetSpawnPoint(0) : null;
        // Each item the aurora enumeration yields counts as one step.
        foreach (var applied in VoidAurora.Create(garden.transform, spawn, gate)) yield return null;

        // Dress the shore walk from the arrival point towards the shrine.
        if (spawn && shrine && shore)
        {
            // Horizontal direction from arrival to shrine; side is its right-hand perpendicular,
            // since Cross(up, forward) of (0,0,1) gives (1,0,0).
            var axis = Vector3.ProjectOnPlane(shrine.position - spawn.position, Vector3.up);
            var forward = axis.normalized;
            var side = Vector3.Cross(Vector3.up, forward);
            var arrival = spawn.position;
            // Keep the route clear; the walk gets garlanded arches, then the shrine.
            Bower(segment, shore, arrival + 15f * forward, side, 7.4f, 7.7f, sea);
            // Arches at 15 and 30 metres up the walk, with posts 7.4 and 9 metres either side of
            // it.
            Bower(segment, shore, arrival + 30f * forward, side, 9f, 8.5f, sea);
            // out _ drops the fir positions; these four firs get no garland.
            Plant(segment, shore, shrine.position + 3f * forward - side * 13f, 10f, 20f, sea, out _);
            Plant(segment, shore, shrine.position + 3f * forward + side * 13f, 9.4f, 61f, sea, out _);
            Plant(segment, shore, arrival + 21f * forward - 15f * side, 5.4f, 26f, sea, out _);
            Plant(segment, shore, arrival + 36f * forward + 18f * side, 6.1f, 75f, sea, out _);
            yield return null;
            Trailhead(segment, shore, arrival, forward, side, sea);
            DressShrine(segment, shrine, forward, side, sea);
        }
        yield return null;

        // Each item DressClimb yields is one step.
        foreach (var pass in DressClimb(segment, sea)) yield return null;

        if (palms)
        {
            // Ornamented firs beside palms: at most 18, and none within 13 metres of another (169
            // is 13 squared).
            var trees = new List<Vector3>();
            // Collar points per trunk mesh in local space, shared by palms that reuse a mesh.
            var collars = new Dictionary<Mesh, Vector3>();
            foreach (Transform palm in palms)
            {
                // Yielding before each palm makes each palm one step, including inactive ones.
                yield return null;
                if (!palm.gameObject.activeInHierarchy) continue;
                var trunk = palm.Find("palm tree/Collider");
                if (trunk && trunk.TryGetComponent<MeshCollider>(out var solid) && Collar(solid, collars, out var trunkPoint))
                    art.Place(garden.transform, "Canopy star lanterns", art.Pendants, trunkPoint, 1, palm.eulerAngles.y);
                if (trees.Count >= 18 || trees.Exists(p => (p - palm.position).sqrMagnitude < 169f)) continue;
                var direction = Vector3.ProjectOnPlane(palm.position - palms.position, Vector3.up);
                var outward = direction.normalized;
                // The fir goes 4.3 metres out from the palm group's origin; heights cycle 5.8,
                // 6.7, 7.6 as trees fill.
                var near = palm.position + outward * 4.3f;
                if (Plant(segment, null, near, 5.8f + trees.Count % 3 * .9f, palm.eulerAngles.y, sea, out var ornamentedTree))
                    trees.Add(ornamentedTree);
            }
        }

        // Summit gate: a garlanded fir pair in front of each pylon and a bell beside it.
        if (peak && gate)
        {
            // Without a spawn point the gate axis falls back to the segment's forward.
            var gateForward = spawn ? Vector3.ProjectOnPlane(gate.position - spawn.position, Vector3.up).normalized : segment.forward;
            var gateSide = Vector3.Cross(Vector3.up, gateForward);
            // i is -1 then 1: one pylon 5.8 metres to each side of the gate.
            for (var i = -1; i <= 1; i += 2)
            {
                var pylon = gate.position + gateSide * (5.8f * i);
                var outerPlanted = Plant(segment, peak, pylon - gateForward * 5f, 4.5f, 30f * i, sea, out var outerFir);
                var innerPlanted = Plant(segment, peak, pylon - gateForward * .65f, 2.8f, 64f, sea, out var innerFir);
                if (outerPlanted && innerPlanted)
                    Hang(outerFir + Vector3.up * 3.8f, innerFir + Vector3.up * 2.35f);
                // Each bell sits 4.4 metres out and 1.9 metres in front of the gate; the right
                // bell faces along the gate axis, the left one turned 180 degrees.
                var bell = gate.position + gateSide * (4.4f * i) - gateForward * 1.9f;
                if (OnGround(segment, peak, bell, sea, out var marker))
                    art.Place(garden.transform, "Moon Gate bell", art.Bells, marker, .89f,
                        Quaternion.LookRotation(gateForward).eulerAngles.y + (i > 0 ? 0 : 180));
            }
        }
    }

    // Finds the widest point across the trunk near its top and caches it per mesh.
    static bool Collar(MeshCollider trunk, Dictionary<Mesh, Vector3> collars, out Vector3 point)
    {
        // A cached local point is mapped through this trunk's own transform, so palms sharing a
        // mesh skip the sampling.
        var mesh = trunk.sharedMesh;
        if (mesh && collars.TryGetValue(mesh, out var local)) { point = trunk.transform.TransformPoint(local); return true; }

        var b = trunk.bounds;
        // Samples at 83 percent of the world bounds' height.
        var y = Mathf.Lerp(b.min.y, b.max.y, .83f);

        // Rays span the bounds' x size plus 0.1 metre beyond each side.
        var width = b.size.x + .2f;
        var widest = 0f;
        point = default;
        // Fifteen slices along world z, from 1/16 to 15/16 of the depth.
        for (var sample = 1; sample < 16; sample++)
        {
            var z = Mathf.Lerp(b.min.z, b.max.z, sample / 16f);
            var start = new Vector3(b.min.x - .1f, y, z);
            // One ray enters from the min-x side and one from the max-x side; the chord between
            // their hits is the trunk width there, and the widest chord's midpoint is kept.
            if (trunk.Raycast(new Ray(start, Vector3.right), out var west, width) &&
                trunk.Raycast(new Ray(start + width * Vector3.right, Vector3.left), out var east, width) &&
                east.point.x - west.point.x > widest) { widest = east.point.x - west.point.x; point = (west.point + east.point) * .5f; }
        }
        // No chord found, or no mesh to key the cache, yields false and caches nothing.
        if (widest <= 0 || !mesh) return false;
        collars.Add(mesh, trunk.transform.InverseTransformPoint(point));
        return true;
    }

    /// <summary>
    /// Two firs either side of center and a garland between their upper parts; nothing is hung
    /// unless both stand.
    /// </summary>
    static void Bower(Transform segment, Transform surface, Vector3 center, Vector3 side,
        float width, float height, float sea)
    {
        var westPlanted = Plant(segment, surface, center - side * width, height, 20, sea, out var west);
        var eastPlanted = Plant(segment, surface, center + side * width, height * .94f, 61, sea, out var east);
        if (!westPlanted || !eastPlanted) return;
        // Garland ends sit at 84 percent of each fir height: with height 7.7 the west end is about
        // 6.47 metres up and the east about 6.08 metres.
        west += Vector3.up * (height * .84f);
        east += Vector3.up * (height * .94f * .84f);
        Hang(west, east);
    }

    /// <summary>
    /// The swag mesh is built from the span b - a and placed at a with unit scale and no yaw.
    /// </summary>
    static void Hang(Vector3 a, Vector3 b) =>
        art.Place(garden.transform, "Starlight garland", art.Swag(b - a), a, 1, 0);

    static bool Plant(Transform segment, Transform preferred, Vector3 near, float height, float yaw,
        float sea, out Vector3 at)
    {
        if (!OnGround(segment, preferred, near, sea, out at)) return false;
        // Sunk 7 centimetres so the base meets the ground; height goes in as the placement scale.
        art.Place(garden.transform, "Frosted fir", art.Fir, at - Vector3.up * .07f, height, yaw);
        return true;
    }

    static bool OnGround(Transform segment, Transform preferred, Vector3 near, float sea, out Vector3 at)
    {
        at = default;
        // One pass: walkable normals above the waterline, on the preferred surface or native rock.
        var physics = scene.GetPhysicsScene();
        // Casts from 6 metres above near, 20 metres down, so ground up to 14 metres below near is
        // found.
        var count = physics.Raycast(near + Vector3.up * 6, Vector3.down, hits, 20, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        var best = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            // Skips slopes with normal y below 0.65, hits more than 15 centimetres below the
            // waterline, and any hit no nearer than the current best.
            if (hit.normal.y < .65f || hit.point.y < sea - .15f || hit.distance >= best) continue;
            // A hit qualifies on the preferred surface's hierarchy or on native rock; the nearest
            // qualifying hit, the highest one, wins.
            if (((preferred && hit.transform.IsChildOf(preferred)) || IsRock(segment, hit.transform)))
            { at = hit.point; best = hit.distance; }
        }
        return !float.IsPositiveInfinity(best);
    }

    /// <summary>
    /// True when surface, or any ancestor below segment, carries one of the listed rock names;
    /// segment itself is not checked.
    /// </summary>
    static bool IsRock(Transform segment, Transform surface)
    {
        if (!surface.IsChildOf(segment))
            return false;

        for (var step = surface; step && step != segment; step = step.parent)
            switch (step.name)
            {
                case "Ground":
                case "Basalt":
                case "Base Rocks":
                case "Rock Tower":
                case "Basalt (1)":
                case "Start Rocks":
                case "Basalt final":
                    return true;
            }

        return false;
    }

    static void Remove()
    {
        (dressing as IDisposable)?.Dispose();
        dressing = null;
        MoonGateVista.Reset();
        nativeChains = null;
        // Strands hang under the vines, so destroying the garden does not remove them.
        foreach (var chain in chainLights.Values) if (chain) UnityEngine.Object.Destroy(chain.gameObject);
        chainLights.Clear();
        knitwear?.Release();
        knitwear = null;
        // Deactivated first so it vanishes at once, since Destroy only takes effect at the end of
        // the frame.
        if (garden) { garden.SetActive(false); UnityEngine.Object.Destroy(garden); }
        garden = null;
        art?.Release();
        art = null;
    }

    internal static void Reset()
    {
        Remove();
        scene = default;
        // Zero lets the next Tick check immediately.
        nextCheck = 0;
    }

    // Searches a grid beside the arrival walk for a level, uncluttered beach spot for the
    // chalet, with a sled parked on either side of it.
    static void Trailhead(Transform segment, Transform shore, Vector3 arrival, Vector3 forward,
        Vector3 side, float sea)
    {
        var parent = garden.transform;

        var best = float.PositiveInfinity;
        var chaletFloor = Vector3.zero;
        var chaletFacing = Quaternion.identity;
        var sledSeat = Vector3.zero;
        var sledRotation = Quaternion.identity;

        // Works only when the shore has a MeshCollider; footings are cast against that collider
        // alone.
        if (!shore.TryGetComponent<MeshCollider>(out var beach)) return;

        // The boat's renderers, active or not, form a keep-out mask.
        var colliders = new Collider[24];
        var keepOut = new List<Bounds>();
        var boat = segment.Find("Boat");
        // Inactive renderers are included, so a hidden boat still keeps the chalet and sled away.
        if (boat) foreach (var hull in boat.GetComponentsInChildren<MeshRenderer>(true)) keepOut.Add(hull.bounds);

        // Grid of 17 forward rows (4 to 36 metres) by 23 side columns (-22 to 22); the 7 columns
        // within 6 metres of the walk are skipped, leaving 272 candidates.
        for (var forwardLocal = 4; forwardLocal <= 36; forwardLocal += 2)
        for (var sideLocal = -22; sideLocal <= 22; sideLocal += 2)
        {
            if (Mathf.Abs(sideLocal) < 7) continue;
            var near = arrival + side * sideLocal + forward * forwardLocal;
            if (!BeachFooting(beach, near, sea, out var raw)) continue;

            // All four chalet corners must find beach within a small height range.
            var downward = Vector3.ProjectOnPlane(arrival + forward * 12 - raw, Vector3.up);
            var facing = Quaternion.LookRotation(-downward.normalized);
            var footingsFound = true;
            var lowest = raw.y;
            var highest = raw.y;
            for (var longwayEdge = -1; longwayEdge <= 1; longwayEdge += 2)
            for (var sidewaysEdge = -1; sidewaysEdge <= 1; sidewaysEdge += 2)
            {
                // Corners at 2 metres along local x and 1.72 metres along local z either way.
                var edgeNear = raw + facing * new Vector3(longwayEdge * 2, 0, sidewaysEdge * 1.72f);
                if (!BeachFooting(beach, edgeNear, sea, out var edge))
                {
                    footingsFound = false;
                    continue;
                }
                lowest = Mathf.Min(lowest, edge.y);
                highest = Mathf.Max(highest, edge.y);
            }
            // A missing corner, more than 1.5 metres of height spread, or a footprint near the
            // boat rejects the spot.
            if (!footingsFound || highest - lowest > 1.5f || OverlapsBoat(art.Chalet, raw, facing, keepOut)) continue;

            var space = scene.GetPhysicsScene();
            // The floor sits 8 centimetres below the highest footing.
            var floor = new Vector3(raw.x, highest - .08f, raw.z);
            // Probes 0.65 metres backwards from a point near one eave; any terrain hit rejects the
            // spot.
            var eave = floor + facing * new Vector3(1.09f, 1.5f, -2.11f);
            if (space.Raycast(eave, facing * Vector3.back, out var blocked, .65f, HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore) && blocked.distance < .65f)
                continue;

            // Penalise scenery inside the chalet's volume and firs close to it.
            var body = new Vector3(raw.x, highest + 2.16f, raw.z);
            var found = space.OverlapBox(body, new Vector3(2.51f, 1.93f, 2.38f), colliders, facing,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            var overlaps = 0;
            for (var i = 0; i < found; i++)
            {
                var other = colliders[i];
                // Counts segment colliders other than the beach that have a renderer or an LOD
                // group above them.
                if (other != beach && other.transform.IsChildOf(segment) &&
                    (other.GetComponent<MeshRenderer>() || other.GetComponentInParent<LODGroup>()))
                    overlaps++;
            }
            // Each fir already placed within about 5.2 metres horizontally (27 is that distance
            // squared) counts as one overlap.
            foreach (Transform tree in parent)
                if (tree.name == "Frosted fir")
                {
                    var atRoot = Vector3.ProjectOnPlane(tree.position - raw, Vector3.up);
                    if (atRoot.sqrMagnitude < 27f) overlaps++;
                }

            // Prefers flat ground about 14 metres up the walk and 11 metres to the side; each
            // overlap costs 12. Example: spread 0.4, forward 20, side -13 scores 0.4 + 0.3 + 0.12
            // = 0.82.
            var score = highest - lowest + Mathf.Abs(forwardLocal - 14) * .05f +
                        Mathf.Abs(Mathf.Abs(sideLocal) - 11) * .06f + overlaps * 12f;
            // The sled only adds to the score, so a chalet that cannot beat best is dropped before
            // trying sleds.
            if (score >= best) continue;

            // Tries a sled 3.63 metres to each side and 1.66 metres back, yawed 18 degrees
            // outward.
            for (var sweep = -1; sweep <= 1; sweep += 2)
            {
                // The sled rests on four beach footings; its pose follows them.
                var sledNear = raw + facing * new Vector3(3.63f * sweep, 0, -1.66f);
                var yaw = facing * Quaternion.Euler(0, sweep * 18f, 0);
                if (!BeachFooting(beach, sledNear, sea, out var anchor) ||
                    !BeachFooting(beach, anchor + yaw * new Vector3(-.58f, 0, -1.22f), sea, out var backLeft) ||
                    !BeachFooting(beach, anchor + yaw * new Vector3(.58f, 0, -1.22f), sea, out var backRight) ||
                    !BeachFooting(beach, anchor + yaw * new Vector3(-.58f, 0, 1.22f), sea, out var frontLeft) ||
                    !BeachFooting(beach, anchor + yaw * new Vector3(.58f, 0, 1.22f), sea, out var frontRight))
                    continue;

                // runner points from the back pair to the front pair; crossing it with the back
                // axle gives the sled's up.
                var runner = (frontLeft + frontRight - (backLeft + backRight)).normalized;
                var up = Vector3.Cross(runner, (backRight - backLeft).normalized).normalized;
                // Rejects tilt with up.y below 0.93, and footings whose diagonal height sums
                // differ by more than 0.31 metres, meaning they are far from one plane.
                if (up.y < .93f || Mathf.Abs(backLeft.y + frontRight.y - backRight.y - frontLeft.y) > .31f) continue;

                var rotation = Quaternion.LookRotation(runner, up);
                var seat = (backLeft + backRight + frontLeft + frontRight) * .25f;
                if (OverlapsBoat(art.Sled, seat, rotation, keepOut)) continue;

                var crowded = space.OverlapBox(seat + rotation * new Vector3(0, 1.13f, 0), new Vector3(.85f, .86f, 1.5f),
                    colliders, rotation, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
                // Tilt adds up to a few points and each crowding collider adds 12, as for the
                // chalet.
                var sledScore = score + (1 - up.y) * 6;
                for (var i = 0; i < crowded; i++)
                {
                    var other = colliders[i];
                    if (other != beach && other.transform.IsChildOf(segment) &&
                        (other.GetComponent<MeshRenderer>() || other.GetComponentInParent<LODGroup>()))
                        sledScore += 12;
                }

                // Chalet and sled are kept as a pair; a spot with no valid sled is never chosen.
                if (sledScore >= best) continue;
                best = sledScore;
                chaletFloor = floor;
                chaletFacing = facing;
                sledSeat = seat;
                sledRotation = rotation;
            }
        }

        // No candidate passed, so neither piece is placed.
        if (float.IsPositiveInfinity(best)) return;

        art.Place(parent, "Trailhead chalet", art.Chalet, chaletFloor, 1, chaletFacing.eulerAngles.y);
        // Placed with zero yaw, then given the sled's full tilted rotation.
        art.Place(parent, "Chalet parcel sled", art.Sled, sledSeat, 1, 0).rotation = sledRotation;
    }

    static bool OverlapsBoat(Mesh decoration, Vector3 baseCenter, Quaternion rotation, List<Bounds> protectedAreas)
    {
        // X/Z only, with a metre of margin.
        var meshBounds = decoration.bounds;
        // The horizontal extents of the rotated mesh box are the summed absolute x and z
        // components of its rotated half-axes, plus a one-metre margin.
        var center = baseCenter + rotation * meshBounds.center;
        var right = rotation * Vector3.right * meshBounds.extents.x;
        var up = rotation * Vector3.up * meshBounds.extents.y;
        var forward = rotation * Vector3.forward * meshBounds.extents.z;
        float x = Mathf.Abs(right.x) + Mathf.Abs(up.x) + Mathf.Abs(forward.x) + 1;
        float z = Mathf.Abs(right.z) + Mathf.Abs(up.z) + Mathf.Abs(forward.z) + 1;
        // Overlap is tested against each renderer's bounds on x and z only; height is ignored.
        foreach (var keepOut in protectedAreas)
            if (Mathf.Abs(center.x - keepOut.center.x) < x + keepOut.extents.x
                && Mathf.Abs(center.z - keepOut.center.z) < z + keepOut.extents.z)
                return true;
        return false;
    }

    static bool BeachFooting(MeshCollider beach, Vector3 near, float sea, out Vector3 point)
    {
        point = default;
        // Casts from 14 metres above, 32 metres down, against the beach alone; rejects points
        // below the waterline margin or slopes with normal y under 0.6.
        if (!beach.Raycast(new Ray(near + Vector3.up * 14f, Vector3.down), out var hit, 32f) ||
            hit.point.y < sea - .15f || hit.normal.y < .6f) return false;
        point = hit.point;
        return true;
    }

    // Solstice bells flank the shrine on the platform, one either side behind it.
    static void DressShrine(Transform segment, Transform shrine, Vector3 forward, Vector3 side, float sea)
    {
        var platform = segment.Find("Platform");
        if (!platform || !platform.TryGetComponent<MeshCollider>(out var deck)) return;
        for (var i = -1; i <= 1; i += 2)
        {
            // Each bell is 5.5 metres to the side and 4.2 metres back toward the arrival point, on
            // the Platform collider only; the right bell faces along forward, the left one
            // reversed.
            var near = shrine.position + side * (5.5f * i) - forward * 4.2f;
            if (deck.Raycast(new Ray(near + Vector3.up * 3.5f, Vector3.down), out var landing, 7f) && landing.normal.y > .65f)
                art.Place(garden.transform, "Solstice bell", art.Bells, landing.point, 1,
                    Quaternion.LookRotation(forward).eulerAngles.y + (i > 0 ? 0 : 180));
        }
    }

    /// <summary>
    /// The yielded values carry nothing; each item marks one step for Build.
    /// </summary>
    static IEnumerable<bool> DressClimb(Transform segment, float sea)
    {
        // Set before DressChain runs, which rejects vines outside this parent.
        nativeChains = segment.Find("Default/Props/Chains");
        if (nativeChains)
            foreach (Transform chain in nativeChains)
            {
                if (chain.TryGetComponent<JungleVine>(out var vine)) DressChain(vine);
                // Yields once per chain, dressed or not.
                yield return true;
            }

        foreach (var pass in DressRoute(segment)) yield return pass;

        DressSummitWall(segment);
        yield return true;

        DressStairs(segment.Find("Default/Props/Stairs"));
        yield return true;

        // Remove releases this knitwear.
        knitwear = new VoidKnitwear();
        knitwear.Dress(segment.Find("Default/Props/Hands"));

        // Icicles and a storm lantern per high island rock.
        var bottom = segment.Find("Default/Base Rocks/Islands Bottom");
        if (!bottom) yield break;
        var lanterns = new List<Vector3>();
        var island = 0;
        foreach (Transform block in bottom)
        {
            yield return true;
            var rock = block.GetComponent<MeshCollider>() ?? block.GetComponentInChildren<MeshCollider>();
            if (!rock || !rock.enabled || !rock.gameObject.activeInHierarchy) continue;
            var bounds = rock.bounds;
            // Only rocks at least 4 metres tall whose centre is 10 or more metres above the
            // waterline are dressed.
            if (bounds.size.y < 4 || bounds.center.y < sea + 10) continue;

            // phase counts dressed rocks, turning the back fringe by -21, 0 or 21 degrees in
            // rotation and alternating the side fringe and lantern side.
            var phase = island++;
            var outward = Quaternion.AngleAxis((phase % 3 - 1) * 21, Vector3.up);
            Rime(rock, outward * Vector3.back, phase);
            Rime(rock, outward * (phase % 2 == 0 ? Vector3.right : Vector3.left), phase + 5);

            var side = phase % 2 == 0 ? .46f : -.46f;
            var above = bounds.center + new Vector3(side * bounds.extents.x, bounds.extents.y + 2, -bounds.extents.z * .38f);
            // The lantern needs a walkable top and at least 10 metres from other lanterns (100
            // squared).
            if (!rock.Raycast(new Ray(above, Vector3.down), out var top, bounds.size.y + 3) ||
                top.normal.y < .66f ||
                lanterns.Exists(p => (top.point - p).sqrMagnitude < 100)) continue;

            // Only where there is open sky above the lantern.
            var physics = scene.GetPhysicsScene();
            // Any terrain within 3.5 metres above the lantern rejects it.
            if (physics.Raycast(top.point + Vector3.up * .22f, Vector3.up, out _, 3.5f,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
            // Yaw advances 137.5 degrees per rock.
            art.Place(garden.transform, "Island storm lantern", art.Beacon, top.point, 1.18f, phase * 137.5f);
            lanterns.Add(top.point);
        }
    }

    // Icicles along the rock's steep outer face, where nothing lies just below the fringe.
    static void Rime(MeshCollider rock, Vector3 outward, int phase)
    {
        var bounds = rock.bounds;
        var reach = bounds.extents.magnitude;
        var sideways = Vector3.Cross(Vector3.up, outward);
        // The probe band sits between about 3 and 23 percent of the half-height above the centre,
        // varying with phase.
        var channel = bounds.center + Vector3.up * (bounds.extents.y * (.1f + .13f * Mathf.Sin(phase * .83f)));
        var points = new List<Vector3>(9);
        // Nine probes spaced 0.67 metres apart, spanning about 5.4 metres.
        for (var offset = -4; offset <= 4; offset++)
        {
            var start = channel + sideways * (offset * .67f) + outward * (reach + 2);
            // Casts inward from outside the bounds; only near-vertical or overhanging faces
            // (normal y at most 0.21) count.
            if (!rock.Raycast(new Ray(start, -outward), out var hit, reach * 2 + 4) || hit.normal.y > .21f)
                continue;
            var point = hit.point + hit.normal * .095f;
            // Anything within 1.1 metres below a point 14 centimetres out rejects the icicle
            // there.
            if (PhysicsSceneExtensions.GetPhysicsScene(scene).Raycast(point + outward * .14f,
                Vector3.down, hits, 1.1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) > 0) continue;
            points.Add(point);
        }
        // Fewer than three points makes no fringe; the mesh is built relative to the first point.
        if (points.Count < 3) return;

        var anchor = points[0];
        art.Place(garden.transform, "Island icicle fringe", art.RimeFringe(points, anchor, phase), anchor);
    }

    // Trail markers, spruces and cliff lanterns on a jittered grid along the climb from the
    // shrine to the gate.
    static IEnumerable<bool> DressRoute(Transform segment)
    {
        var shrine = segment.Find("Soul Statue");
        var gate = segment.Find("Nadir Peak/Peak Gate Moon");
        if (!shrine || !gate) yield break;
        var forward = Vector3.ProjectOnPlane(gate.position - shrine.position, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, forward);
        var rise = gate.position.y - shrine.position.y;
        // Climbs rising less than 35 metres get nothing.
        if (rise < 35) yield break;

        var markers = new List<Vector3>();
        var walls = new List<Vector3>();
        var physics = PhysicsSceneExtensions.GetPhysicsScene(scene);
        // Rows follow every 11 metres of rise from 15 metres up. With a 60-metre rise, rows 0 to 3
        // run at 15, 26, 37 and 48 metres.
        for (var row = 0; row * 11f < rise - 18; row++)
        {
            yield return true;
            var center = Vector3.Lerp(shrine.position, gate.position, (15 + row * 11) / rise);
            // 9 columns 12 metres apart by 5 echoes 15 metres apart, jittered by sines of the
            // deterministic seed.
            for (var column = -4; column <= 4; column++)
            for (var echo = -2; echo <= 2; echo++)
            {
                var seed = row * 71 + (column + 4) * 19 + (echo + 2) * 13;
                var dx = column * 12 + Mathf.Sin(seed * 1.73f) * 3.5f;
                var dz = echo * 15 + Mathf.Sin(seed * .91f) * 4;
                var sample = center + side * dx + forward * dz;

                // Walkable native rock with headroom above it.
                if (physics.Raycast(sample + Vector3.up * 6, Vector3.down, out var ground, 15, HelperFunctions.terrainMapMask,
                        QueryTriggerInteraction.Ignore) &&
                    ground.normal.y >= .65f && IsRock(segment, ground.transform))
                {
                    var point = ground.point;
                    // Height ranges from 4.5 to 6.4.
                    var height = 4.5f + 1.9f * (.5f + .5f * Mathf.Sin(seed * .54f));
                    // Markers stay about 10.5 metres apart and need clear headroom of their own
                    // height.
                    if (!markers.Exists(p => (p - point).sqrMagnitude < 110) &&
                        !physics.Raycast(point + Vector3.up * .18f, Vector3.up, out _, height,
                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    {
                        // A third of the seeds place a marker at scale 1.13; the rest place a
                        // spruce scaled by height.
                        art.Place(garden.transform, seed % 3 == 0 ? "Peppermint trail marker" : "Alpine spruce",
                            seed % 3 == 0 ? art.Pole : art.AlpineFir, point - Vector3.up * .08f,
                            seed % 3 == 0 ? 1.13f : height, seed * 37f);
                        markers.Add(point);
                    }
                }

                // Every other sample casts sideways for a steep rock face to hang a lantern on.
                if ((row + column + echo) % 2 == 0)
                {
                    // Middle echoes cast inward across the grid, outer echoes along the climb
                    // axis, and each direction is turned by up to 35 degrees.
                    var direction = Quaternion.AngleAxis(seed % 70 - 35, Vector3.up)
                        * (echo < 0 ? forward : echo > 0 ? -forward : column < 0 ? side : -side);
                    if (!physics.Raycast(sample, direction, out var face, 14,
                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) || face.normal.y > .55f || face.normal.y < -.86f ||
                        !IsRock(segment, face.transform))
                        continue;
                    var heading = Vector3.ProjectOnPlane(face.normal, Vector3.up).normalized;
                    var hook = face.point + heading * .1f;
                    // Lanterns stay 10 metres apart, and anything within 3.1 metres below a point
                    // 1.12 metres out from the hook rejects the spot.
                    if (walls.Exists(p => (p - hook).sqrMagnitude < 100) || physics.Raycast(
                        hook + heading * 1.12f, Vector3.down, out _, 3.1f, HelperFunctions.terrainMapMask,
                        QueryTriggerInteraction.Ignore)) continue;
                    art.Place(garden.transform, "Cliff star lantern", art.StarLantern, hook, 1.28f,
                        Quaternion.LookRotation(-heading).eulerAngles.y);
                    walls.Add(hook);
                }
            }
        }
    }

    // Banners on both outer faces of the summit bridge, in two bands below its top.
    static void DressSummitWall(Transform segment)
    {
        var wall = segment.Find("Nadir Peak/Peak Bridge.001");
        if (!wall || !wall.TryGetComponent<MeshCollider>(out var span)) return;
        var bounds = span.bounds;
        // forward runs along the bridge's shorter horizontal bounds axis, and side along the
        // longer one.
        var forward = bounds.size.x < bounds.size.z ? Vector3.right : Vector3.forward;
        var side = Vector3.Cross(forward, Vector3.up);
        var offset = Mathf.Abs(Vector3.Dot(bounds.extents, side));
        for (var direction = -1; direction <= 1; direction += 2)
        {
            var outward = forward * direction;
            for (var echo = -2; echo <= 2; echo++)
            {
                // Five positions along the long side, at up to 64 percent of its half-length
                // either way.
                var sign = bounds.center + side * (echo * offset * .32f);
                for (var depth = 0; depth < 2; depth++)
                {
                    var start = sign + outward * (bounds.extents.magnitude + 1);
                    // Two bands, at 4.4 and 16.4 metres below the top.
                    start.y = bounds.max.y - (4.4f + depth * 12);
                    // Only hits whose normal is within about 34 degrees of outward take a banner.
                    if (!span.Raycast(new Ray(start, -outward), out var hit, 2 * bounds.extents.magnitude) ||
                        Vector3.Dot(hit.normal, outward) < .83f) continue;
                    art.Place(garden.transform,
                        "Solstice bridge standard", art.Banner, hit.point + outward * .07f, depth == 0 ? 1.25f : 1.48f,
                        Quaternion.LookRotation(-outward).eulerAngles.y);
                }
            }
        }
    }

    // A garland per stair, built once per stair mesh.
    static void DressStairs(Transform group)
    {
        if (!group) return;
        // Garlands are built once per stair mesh; a failed build is cached too and not retried.
        var garlands = new Dictionary<Mesh, Mesh>();
        foreach (Transform stair in group)
        {
            if (!stair.gameObject.activeInHierarchy || !stair.TryGetComponent<MeshCollider>(out var solid) ||
                !solid.sharedMesh) continue;
            if (!garlands.TryGetValue(solid.sharedMesh, out var garland))
            {
                garland = art.StairGarlands(solid);
                garlands.Add(solid.sharedMesh, garland);
            }
            if (!garland) continue;
            var placed = art.Place(garden.transform, "Stair garland", garland, stair.position);
            // Copies the stair's rotation and world scale so the garland matches the stair.
            placed.rotation = stair.rotation;
            placed.localScale = stair.lossyScale;
        }
    }

    // One light strand per native chain, built in the chain's local frame. A rebuilt chain
    // gets its existing strand's mesh replaced.
    static void DressChain(JungleVine vine)
    {
        // Skips vines outside the native chain parent, inactive vines, and vines with fewer than
        // two collider segments.
        if (!nativeChains || vine.transform.parent != nativeChains || !vine.gameObject.activeInHierarchy ||
            !vine.colliderRoot || vine.colliderRoot.childCount < 2) return;
        var mesh = vine.transform.Find("Mesh/Jungle_HangingVine");
        if (!mesh || !mesh.TryGetComponent<MeshFilter>(out var carrier) || !carrier.sharedMesh) return;

        // Strand radius comes from the vine mesh's x extent times its world x scale.
        var radius = carrier.sharedMesh.bounds.extents.x * Mathf.Abs(mesh.lossyScale.x);
        var strand = art.ChainStrand(vine, radius);

        // A live strand from an earlier build has its old mesh released and replaced.
        if (chainLights.TryGetValue(vine, out var covering) && covering)
        {
            art.ReleaseMesh(covering.sharedMesh);
            covering.sharedMesh = strand;
            return;
        }
        // Parented to the vine with identity local rotation, so the strand follows the vine's
        // frame.
        var garland = art.Place(vine.transform, "Light-wrapped chain", strand, vine.transform.position);
        garland.localRotation = Quaternion.identity;
        chainLights[vine] = garland.GetComponent<MeshFilter>();
    }

    /// <summary>
    /// Runs after each ForceBuildVine so a rebuilt chain is wrapped again.
    /// </summary>
    [HarmonyPatch(typeof(JungleVine), "ForceBuildVine")]
    static class RebuiltChain
    {
        static void Postfix(JungleVine __instance) => DressChain(__instance);
    }
}
