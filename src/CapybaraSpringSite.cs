/*
 * Searches one map segment for a flat, dry, unobstructed patch of ground and returns a point and a
 * yaw, spreading the work over many frames. Static Harmony postfixes keep scene-wide registries of
 * water zones, luggage, campfires, respawn chests and capybaras, and WarmLandmarks fills the
 * landmark caches one type per call. The constructor gathers terrain roots and water or lava
 * bounds for the route, then the Survey coroutine collects anchor points, keep-clear points and
 * terrace bounds. Advance first steps that survey under a time budget, then samples seeded
 * candidates near anchors or over terraces, and finally falls back to WinterPilePlacement ledges;
 * Fits validates each candidate. Callers keep calling Advance and read Found, because Advance also
 * returns true once the ledge fallback is exhausted without a site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
namespace PeakWinterEvent;

/// <summary>One disjoint ground search for the hot spring and its roll.</summary>
internal sealed class CapybaraSpringSite
{
    /// <summary>
    /// Base radius of the ring probed around a candidate, scaled by Size; TooClose adds 1.6 to it
    /// for spacing.
    /// </summary>
    private const float Rim = 9.7f;
    /// <summary>
    /// Sixteen horizontal unit vectors shared by every instance for the Fits support ring.
    /// </summary>
    private static readonly Vector3[] directions = MakeDirections();
    /// <summary>Keep water known from the earlier scenes in a save; newly built pools register themselves.</summary>
    private static readonly List<WaterZone> waters = new List<WaterZone>();
    /// <summary>
    /// Set after the first WaterZones access scans every zone, including inactive ones; after that
    /// only the Awake postfix adds zones.
    /// </summary>
    private static bool waterPrimed;
    /// <summary>
    /// Every Awake-ed Luggage, from any scene; entries are removed on scene unload.
    /// </summary>
    private static readonly List<Luggage> luggage = new List<Luggage>();
    /// <summary>
    /// A null cache means stale: WarmLandmarks rescans it before Survey reads it.
    /// </summary>
    private static List<Capybara> animals;
    private static Campfire[] fires;
    private static RespawnChest[] statues;
    private static Scene landmarkScene;
    internal static IReadOnlyList<WaterZone> WaterZones
    {
        get
        {
            if (!waterPrimed)
            {
                foreach (var water in UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    TrackWater(water);
                waterPrimed = true;
            }
            // Drops destroyed zones through Unity's overloaded null check before handing the list
            // out.
            waters.RemoveAll(water => !water);
            return waters;
        }
    }

    [HarmonyPatch]
    private static class Landmarks
    {
        [HarmonyPatch(typeof(WaterZone), "Awake")]
        [HarmonyPostfix]
        private static void AddWater(WaterZone __instance) => TrackWater(__instance);

        [HarmonyPatch(typeof(Campfire), "Awake")]
        [HarmonyPostfix]
        private static void AddFire(Campfire __instance)
        {
            // A campfire that wakes in the landmark scene but is missing from the cached array
            // invalidates the cache so the next WarmLandmarks rescans.
            if (fires != null && __instance.gameObject.scene == landmarkScene && Array.IndexOf(fires, __instance) < 0)
                fires = null;
        }

        [HarmonyPatch(typeof(Luggage), "Awake")]
        [HarmonyPostfix]
        private static void AddLuggage(Luggage __instance)
        {
            luggage.Add(__instance);
            // Luggage is recorded whatever its scene; only a new RespawnChest in the landmark
            // scene invalidates the statue cache.
            if (__instance is RespawnChest chest && statues != null && chest.gameObject.scene == landmarkScene && Array.IndexOf(statues, chest) < 0)
                statues = null;
        }

        [HarmonyPatch(typeof(Capybara), "OnEnable")]
        [HarmonyPostfix]
        private static void AddAnimal(Capybara __instance)
        {
            // While the list is null there is nothing to append to; the later full scan will
            // include this animal.
            if (animals != null && !animals.Contains(__instance))
                animals.Add(__instance);
        }
    }

    private static void TrackWater(WaterZone water)
    {
        if (!waters.Contains(water))
            waters.Add(water);
    }

    /// <summary>
    /// Does at most one FindObjectsByType scan per call and returns false until fires, statues and
    /// animals are all cached, so three calls are needed after a reset. Changing scenes clears all
    /// three caches first.
    /// </summary>
    internal static bool WarmLandmarks(Scene current)
    {
        if (landmarkScene != current)
        {
            landmarkScene = current;
            fires = null;
            statues = null;
            animals = null;
        }
        if (fires == null)
        {
            fires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            return false;
        }
        if (statues == null)
        {
            statues = UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            return false;
        }
        if (animals == null)
        {
            animals = new List<Capybara>(UnityEngine.Object.FindObjectsByType<Capybara>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            return false;
        }
        return true;
    }

    private static void SceneUnloaded(Scene scene)
    {
        // Forgets registry entries from the unloaded scene as well as any already destroyed.
        waters.RemoveAll(water => !water || water.gameObject.scene == scene);
        luggage.RemoveAll(bag => !bag || bag.gameObject.scene == scene);
        if (landmarkScene == scene)
        {
            fires = null;
            statues = null;
            animals = null;
            landmarkScene = default;
        }
    }

    /// <summary>
    /// Subscribes once, when the class is first touched.
    /// </summary>
    static CapybaraSpringSite() => SceneManager.sceneUnloaded += SceneUnloaded;
    /// <summary>
    /// True only for a live component in this site's scene whose object is active in the hierarchy.
    /// </summary>
    private bool ActiveHere(Component c) => c && c.gameObject.scene == scene && c.gameObject.activeInHierarchy;

    private readonly PhysicsScene physics;
    private readonly Transform terrain, camp, summit, temple, reconnect, map;
    private readonly System.Random random;
    private readonly List<Bounds> terraces = new List<Bounds>();
    private readonly List<Vector3> anchors = new List<Vector3>();
    private readonly List<Vector3> keepClear = new List<Vector3>();
    private readonly List<Bounds> wet = new List<Bounds>();
    /// <summary>
    /// One slot is enough: OverlapBox is only checked for a non-zero count.
    /// </summary>
    private readonly Collider[] blockers = new Collider[1];
    private readonly PileRoute route;
    private readonly LavaFloodplain lava;
    private readonly Scene scene;
    private WinterPilePlacement ledges;
    /// <summary>
    /// Stepped by Advance; set to null once it has finished.
    /// </summary>
    private IEnumerator<byte> survey;
    private int tries, nextLedge;
    private bool ledgesDone;
    /// <summary>
    /// Footprint scale; Advance lowers it as the number of tries grows.
    /// </summary>
    internal float Size { get; private set; } = 1;
    internal bool Found { get; private set; }
    internal float Yaw { get; private set; }
    private Vector3 chosen;

    /// <summary>
    /// The seed drives every random choice, so the same segment state and seed yield the same site.
    /// </summary>
    internal CapybaraSpringSite(Scene scene, MapHandler.MapSegment segment, int route, int seed)
    {
        this.scene = scene;
        physics = scene.GetPhysicsScene();
        terrain = segment.segmentParent.transform;
        camp = segment.segmentCampfire ? segment.segmentCampfire.transform : null;
        reconnect = segment.reconnectSpawnPos;
        random = new System.Random(seed);
        map = MapHandler.Instance.transform;
        this.route = (PileRoute)route;
        var stage = FinalAscentCompat.Stage;
        // A FinalAscentCompat stage root, when present, is preferred over the fixed map paths
        // below.
        var stageRoot = stage?.Root ? stage.Root.transform : null;
        if (this.route is PileRoute.Gloom or PileRoute.Temple)
            temple = stageRoot ? stageRoot.Find("Gloom Temple") : map.Find("Biome_4/Gloom/Gloom Temple");
        if (this.route is PileRoute.Caldera or PileRoute.Kiln)
        {
            var mount = stageRoot ?? map.Find("Biome_4/Caldera/Volcano") ?? map.Find("Biome_4/Volcano");
            if (mount)
            {
                lava = new LavaFloodplain(mount);
                foreach (var lavaFlow in mount.GetComponentsInChildren<Lava>())
                {
                    // Lava surface bounds go into the wet list so Fits rejects footprints over
                    // them.
                    var pool = lavaFlow.GetComponentInChildren<MeshRenderer>();
                    if (pool)
                        wet.Add(pool.bounds);
                }
            }
        }
        if (this.route is PileRoute.Kiln or PileRoute.Temple)
        {
            var peak = PeakHandler.Instance;
            summit = stageRoot ? terrain.Find("Peak") ?? terrain.Find("Peak_Kiln Variant") : (ActiveHere(peak) ? peak.transform : null);
        }
        // Only water that is active in this scene counts as wet.
        foreach (var water in WaterZones)
            if (ActiveHere(water))
                wet.Add(water.zoneBounds);
        if (this.route == PileRoute.Gloom)
            AddWater(terrain.Find("Misc/WaterHazard_Swamp"));
        if (this.route == PileRoute.Third)
            AddWater(terrain.Find("Platteau/Rocks/MirageOasis/MirageOasis/Onsen/Water"));
        if (this.route == PileRoute.Void)
        {
            var beach = stageRoot ? terrain : map.Find("VOID/Beach/Beach_Segment");
            if (beach)
            {
                AddWater(beach.Find("Water (1)"));
                var props = beach.Find("Default/Props/Capybaras");
                // Capybara props on the beach become keep-clear points so the site stays out of
                // their way.
                if (props)
                    foreach (Transform prop in props)
                        keepClear.Add(prop.position);
            }
        }
        // Only creates the coroutine; Advance runs it within its frame budget.
        survey = Survey(this.route);
    }

    /// <summary>
    /// Yields until the landmark caches are warm, then protects fires, statues, the reconnect point
    /// and the peak respawn. For non-shelf routes with enough luggage, the luggage becomes the
    /// anchor set and the coroutine ends. Otherwise it walks the terrain hierarchy.
    /// </summary>
    private IEnumerator<byte> Survey(PileRoute area)
    {
        while (!WarmLandmarks(scene))
            yield return 0;
        foreach (var fire in fires)
        {
            if (ActiveHere(fire))
                Protect(fire.transform);
        }
        foreach (var statue in statues)
        {
            if (ActiveHere(statue))
                Protect(statue.transform);
        }
        Protect(reconnect);
        if (summit)
            Protect(MapHandler.Instance.respawnThePeak);
        if (camp)
            anchors.Add(camp.position);
        var shelves = area is PileRoute.Kiln or PileRoute.Temple or PileRoute.Gloom or PileRoute.Caldera;
        if (!shelves)
        {
            var nearby = new List<Luggage>();
            // Stops scanning once 97 bags have been gathered and yields after every 64 registry
            // entries.
            for (int i = 0; i < luggage.Count && nearby.Count <= 96; i++)
            {
                var bag = luggage[i];
                if (ActiveHere(bag) && bag.transform.IsChildOf(terrain))
                    nearby.Add(bag);
                if ((i & 63) == 63)
                    yield return 0;
            }
            // For example, the camp plus four protected points give five anchors, so three bags
            // are enough. More than 96 bags falls through to the hierarchy walk instead.
            if (anchors.Count + nearby.Count >= 8 && nearby.Count <= 96)
            {
                // A stable order keeps the seeded anchor picks reproducible, because the registry
                // order depends on the order in which objects woke.
                nearby.Sort(CompareBags);
                foreach (var animal in animals)
                {
                    if (ActiveHere(animal) && animal.transform.IsChildOf(terrain))
                        keepClear.Add(animal.transform.position);
                }
                foreach (var bag in nearby)
                    Protect(bag.transform);
                yield break;
            }
        }
        Transform extraTerrain = summit ? summit : temple;
        var pending = new Stack<Transform>(); var colliders = new List<Collider>(); var spawners = new List<Spawner>();
        var spareAnchors = new List<Vector3>(); var visited = 0;
        // One traversal keeps the huge map root from being walked a second time.
        for (int pass = shelves && extraTerrain && extraTerrain != terrain ? 0 : 1; pass <= 1; pass++)
        {
            // Pass 0 walks summit or temple only on shelf routes where that root differs from
            // terrain. Pass 1 always walks terrain, and only there are capybaras and spawners
            // collected.
            pending.Push(pass == 0 ? extraTerrain : terrain);
            while (pending.Count != 0)
            {
                var current = pending.Pop();
                if (!current || !current.gameObject.activeInHierarchy)
                    continue;
                // TryGetComponent is a cheap test; GetComponents then gathers every collider on
                // the object.
                if (shelves && current.TryGetComponent(out Collider volume))
                {
                    current.GetComponents(colliders);
                    foreach (var collider in colliders)
                        if (collider.enabled && !collider.isTrigger && !collider.attachedRigidbody
                            && (HelperFunctions.terrainMapMask & (1 << collider.gameObject.layer)) != 0)
                        {
                            var bounds = collider.bounds;
                            // Keeps solid, static terrain-layer colliders with a 9 to 130 unit
                            // footprint on both x and z and at most 72 units tall as terraces.
                            if (bounds.size.x >= 9 && bounds.size.z >= 9 && bounds.size.x <= 130
                                && bounds.size.z <= 130 && bounds.size.y <= 72)
                                terraces.Add(bounds);
                        }
                }
                if (pass == 1)
                {
                    if (current.TryGetComponent(out Capybara _))
                        keepClear.Add(current.position);
                    if (current.TryGetComponent(out Spawner _))
                    {
                        current.GetComponents(spawners);
                        foreach (var spawner in spawners)
                        {
                            // Positions of any spawner type are held as a reserve and used only if
                            // fewer than eight anchors exist at the end.
                            if (anchors.Count < 8)
                                spareAnchors.Add(current.position);
                            if (spawner is Luggage)
                            {
                                keepClear.Add(current.position);
                                anchors.Add(current.position);
                            }
                        }
                    }
                }
                // Pushing children in reverse makes them pop in hierarchy order, giving a
                // depth-first pre-order walk.
                for (int i = current.childCount - 1; i >= 0; i--)
                    pending.Push(current.GetChild(i));
                // Yields after every 64 visited transforms so Advance can stop at its deadline.
                if ((++visited & 63) == 0)
                    yield return 0;
            }
        }
        if (anchors.Count < 8)
            anchors.AddRange(spareAnchors);
    }

    /// <summary>
    /// Each protected point both attracts candidates as an anchor and repels them as a keep-clear
    /// point.
    /// </summary>
    private void Protect(Transform point)
    {
        if (!point)
            return;
        anchors.Add(point.position);
        keepClear.Add(point.position);
    }

    /// <summary>
    /// Orders luggage by hierarchy position. Components on the same transform compare by component
    /// index. Otherwise the deeper transform is lifted to equal depth, and if it reaches the other
    /// transform the depth difference is returned, so a descendant sorts after its ancestor.
    /// Failing that, both climb to a common parent and sibling indices decide.
    /// </summary>
    private static int CompareBags(Luggage left, Luggage right)
    {
        if (left == right)
            return 0;
        // Deterministic path order, without GetPath's full-hierarchy search under every candidate.
        var leftParent = left.transform;
        var rightParent = right.transform;
        if (leftParent == rightParent)
        {
            var siblings = leftParent.GetComponents<Luggage>();
            return Array.IndexOf(siblings, left).CompareTo(Array.IndexOf(siblings, right));
        }
        var depth = 0;
        for (var walk = leftParent; walk; walk = walk.parent)
            depth++;
        for (var walk = rightParent; walk; walk = walk.parent)
            depth--;
        for (var rise = depth; rise > 0; rise--)
            leftParent = leftParent.parent;
        for (var rise = depth; rise < 0; rise++)
            rightParent = rightParent.parent;
        // For example, left at depth 5 and right at depth 3 give depth 2; lifting left two levels
        // and landing on right returns 2, placing left after right.
        if (leftParent == rightParent)
            return depth;
        // Scene root objects both have a null parent, so the loop also ends for separate root
        // trees and compares root sibling indices.
        while (leftParent.parent != rightParent.parent)
        {
            leftParent = leftParent.parent;
            rightParent = rightParent.parent;
        }
        return leftParent.GetSiblingIndex().CompareTo(rightParent.GetSiblingIndex());
    }

    private void AddWater(Transform root)
    {
        if (!root)
            return;
        foreach (var shape in root.GetComponentsInChildren<MeshRenderer>())
            wet.Add(shape.bounds);
    }
    /// <summary>
    /// The out value is always the last chosen point. While the survey is running, each call
    /// returns false. After that, up to 32 candidates are tried per call; a failing attempt stops
    /// the batch once 1.5 ms have passed.
    /// </summary>
    internal bool Advance(out Vector3 ground)
    {
        ground = chosen;
        if (Found)
            return true;
        if (survey != null)
        {
            // This terrain graph can be tens of thousands of Unity objects.
            var deadline = Time.realtimeSinceStartupAsDouble + 0.0008;
            while (survey.MoveNext())
            {
                if (Time.realtimeSinceStartupAsDouble >= deadline)
                    return false;
            }
            survey.Dispose();
            survey = null;
            // Returns false even on the call where the survey finishes; sampling starts on the
            // next call.
            return false;
        }
        var frameDeadline = Time.realtimeSinceStartup + 0.0015f;
        for (int attempt = 0; attempt < 32; attempt++)
        {
            Vector3 above; float depth = 32;
            if (tries++ < 5200 && anchors.Count > 0)
            {
                // The footprint shrinks with the try count: Size is 1 below 560, 0.8 below 1200,
                // and 0.65 after that. The first 5200 tries use anchors; later tries use ledges.
                Size = tries < 560 ? 1 : tries < 1200 ? .8f : .65f;
                // When terraces exist, even tries sample a terrace and odd tries sample an anchor
                // ring.
                if (terraces.Count > 0 && (tries & 1) == 0)
                {
                    var terrace = terraces[random.Next(terraces.Count)];
                    // A random point over the terrace footprint, 1 unit above its top, cast down
                    // through its full height plus 3.
                    above = terrace.center + new Vector3((float)(random.NextDouble() - .5) * terrace.size.x,
                        terrace.extents.y + 1, (float)(random.NextDouble() - .5) * terrace.size.z);
                    depth = terrace.size.y + 3;
                }
                else
                {
                    var anchor = anchors[random.Next(anchors.Count)];
                    // At Size 1 the radius spans 11.7 to 37.7 units, starting just outside the
                    // probe ring, and the cast begins 12 units above the anchor.
                    float angle = (float)random.NextDouble() * Mathf.PI * 2, radius = Rim * Size + 2 + (float)random.NextDouble() * 26;
                    above = anchor + new Vector3(Mathf.Cos(angle) * radius, 12, Mathf.Sin(angle) * radius);
                }
            }
            else
            {
                if (ledges == null)
                {
                    // Seeding the ledge placement from this random keeps the fallback
                    // deterministic as well.
                    var seed = new byte[16];
                    random.NextBytes(seed);
                    ledges = new WinterPilePlacement(scene, map, (int)route, new Guid(seed), false);
                }
                // Piles grows as ledges.Advance progresses, so an exhausted list waits for more
                // piles; once the placement is done, the call returns true without a site.
                while (nextLedge >= ledges.Piles.Count)
                {
                    if (!ledgesDone)
                        ledgesDone = ledges.Advance();
                    if (nextLedge >= ledges.Piles.Count)
                        return ledgesDone;
                }
                above = ledges.Piles[nextLedge++].position + Vector3.up * 2; depth = 32;
            }
            // The floor hit must be nearly level, with normal.y above 0.88, before the footprint
            // tests run.
            if (!Floor(above, depth, out var hit) || hit.normal.y <= .88f || !Fits(hit.point, out chosen))
            {
                if (Time.realtimeSinceStartup >= frameDeadline)
                    break;
                continue;
            }
            // Yaw is a whole number of degrees from 0 to 359.
            Found = true; Yaw = random.Next(360); ground = chosen;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects centers near keep-clear points or players, uneven support, water or lava under the
    /// footprint, and any physical obstruction. On success at is lifted to the highest inner
    /// support point.
    /// </summary>
    private bool Fits(Vector3 center, out Vector3 at)
    {
        at = center;
        foreach (var point in keepClear)
            if (TooClose(center, point))
                return false;
        foreach (var player in Character.AllCharacters)
            if (player && player.gameObject.scene == scene && TooClose(center, player.Center))
                return false;
        float top = center.y, bottom = center.y;
        for (int i = 0; i < directions.Length; i++)
        {
            // Each of the 16 outer probes must land between 2.9 units below and 1.65 units above
            // the center, times Size.
            if (!Support(center, directions[i], Rim * Size, out var support))
                return false;
            if (support > center.y + 1.65f * Size || support < center.y - 2.9f * Size)
                return false;
            bottom = Mathf.Min(bottom, support);
            // The eight even directions, every 45 degrees, also probe at 4.9 units times Size with
            // a tighter band.
            if ((i & 1) == 0)
            {
                if (!Support(center, directions[i], 4.9f * Size, out var high) || high < center.y - 1.5f * Size
                    || high > center.y + 1.15f * Size)
                    return false;
                top = Mathf.Max(top, high);
            }
        }
        // At Size 1, more than 3.3 units between the highest inner point and the lowest outer
        // point is too uneven.
        if (top - bottom > 3.3f * Size)
            return false;
        at.y = top;
        // At Size 1 the box is 19.4 by 3.5 by 19.4 units, centered half a unit above the lifted
        // ground.
        var walkable = new Bounds(at + Vector3.up * .5f, new Vector3(19.4f, 3.5f, 19.4f) * Size);
        if (lava != null && lava.Intersects(walkable))
            return false;
        foreach (var pool in wet)
        {
            // Rejects any pool that overlaps horizontally and whose top is at or above the
            // footprint floor.
            if (walkable.min.y <= pool.max.y && walkable.min.x <= pool.max.x && walkable.max.x >= pool.min.x
                && walkable.min.z <= pool.max.z && walkable.max.z >= pool.min.z)
                return false;
        }
        // Two boxes turned by 0 and 45 degrees together cover an octagon. At Size 1 each spans 1.5
        // to 4.5 units above ground with 7.4-unit half widths.
        for (int pass = 0; pass < 2; pass++)
        {
            if (physics.OverlapBox(at + Vector3.up * (1.5f * Size + 1.5f), new Vector3(7.4f * Size, 1.5f, 7.4f * Size),
                blockers, Quaternion.Euler(0, pass * 45, 0), HelperFunctions.AllPhysical, QueryTriggerInteraction.Ignore) != 0)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Uses a vertical cylinder: within 6 units in height and inside radius Rim times Size plus
    /// 1.6, which is 11.3 at Size 1.
    /// </summary>
    private bool TooClose(Vector3 center, Vector3 at)
    {
        var delta = at - center;
        float near = Rim * Size + 1.6f;
        return Mathf.Abs(delta.y) < 6 && delta.x * delta.x + delta.z * delta.z < near * near;
    }

    /// <summary>
    /// Casts from 3.5 units above the ring point through 6.4 units, so it only reaches 2.9 units
    /// below the center height. Slopes with normal.y below 0.66 fail.
    /// </summary>
    private bool Support(Vector3 center, Vector3 direction, float radius, out float y)
    {
        var origin = center + direction * radius + Vector3.up * 3.5f;
        bool ok = Floor(origin, 6.4f, out var hit) && hit.normal.y >= .66f;
        y = hit.point.y;
        return ok;
    }

    /// <summary>
    /// Counts only non-trigger terrain-layer hits without a rigidbody whose object lies under
    /// terrain, camp, summit or temple.
    /// </summary>
    private bool Floor(Vector3 origin, float depth, out RaycastHit hit)
    {
        if (!physics.Raycast(origin, Vector3.down, out hit, depth, HelperFunctions.terrainMapMask,
            QueryTriggerInteraction.Ignore) || hit.collider.attachedRigidbody)
            return false;
        var transform = hit.transform;
        return transform.IsChildOf(terrain) || (camp && transform.IsChildOf(camp))
            || (summit && transform.IsChildOf(summit)) || (temple && transform.IsChildOf(temple));
    }

    /// <summary>
    /// Index 0 points along +x, and each step turns 22.5 degrees.
    /// </summary>
    private static Vector3[] MakeDirections()
    {
        var result = new Vector3[16];
        for (int i = 0; i < result.Length; i++)
        {
            float angle = Mathf.PI * 2 / result.Length * i;
            result[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
        }
        return result;
    }
}
