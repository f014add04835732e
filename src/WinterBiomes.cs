/*
 * Puts a winter snow coating on a level's terrain by swapping renderer materials, and can put the
 * originals back. Apply picks the active feature flags for the loaded scene. Prepare finds the map
 * root and registers biome subtrees, and Register queues them as branches. Each frame Tick walks
 * those branches in small time slices (Gather), files MeshRenderers into regions and pending
 * (Index), then coats pending renderers (Coat), recording a Change for each. RestoreTerrain
 * reverts every Change and clears all the shared static state. Harmony patches keep snowball
 * contacts, footstep names and the game's own theme swaps consistent with the coated renderers.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent
{
    internal static class WinterBiomes
    {
        /// <summary>
        /// Scene currently being dressed; when Apply receives a different scene, everything is
        /// reset first.
        /// </summary>
        private static Scene scene;
        /// <summary>
        /// Root of the level hierarchy; while it stays null, Tick retries Prepare at most every 0.5
        /// seconds.
        /// </summary>
        private static Transform map;
        /// <summary>
        /// Floodplain of the main volcano, built only outside the final ascent; Register uses it
        /// for every volcanic region, whatever floodplain the caller passed.
        /// </summary>
        private static LavaFloodplain lava;
        /// <summary>
        /// Renderers indexed but not yet coated, consumed in order through cursor. Entries can
        /// repeat because the theme patch and ResumeCoating re-add them, and Tick skips any
        /// renderer already in changes.
        /// </summary>
        private static readonly List<MeshRenderer> pending = new List<MeshRenderer>();
        /// <summary>
        /// Region and floodplain for each indexed renderer. Indexing the same renderer again
        /// overwrites its entry, but only the first indexing adds it to pending.
        /// </summary>
        private static readonly Dictionary<MeshRenderer, ValueTuple<SnowRegion, LavaFloodplain>> regions =
            new Dictionary<MeshRenderer, ValueTuple<SnowRegion, LavaFloodplain>>();
        /// <summary>
        /// Subtrees waiting for Gather; branchIndex marks the one being walked.
        /// </summary>
        private static readonly List<ValueTuple<Transform, SnowRegion, LavaFloodplain>> branches =
            new List<ValueTuple<Transform, SnowRegion, LavaFloodplain>>();
        /// <summary>
        /// Explicit depth-first stack that lets a walk stop at the deadline and resume next frame.
        /// A phase of -1 means the node's renderers are not read yet; otherwise it is the next
        /// child index to visit.
        /// </summary>
        private static readonly Stack<ValueTuple<Transform, int>> toVisit =
            new Stack<ValueTuple<Transform, int>>();
        /// <summary>
        /// One shared Change per (original, snowy) pair for single-material renderers, so identical
        /// coatings reuse the same arrays and the same cached footstep name.
        /// </summary>
        private static readonly Dictionary<ValueTuple<Material, Material>, Change> singleCoats =
            new Dictionary<ValueTuple<Material, Material>, Change>();
        private static readonly List<MeshRenderer> branchRenderers = new List<MeshRenderer>();
        /// <summary>
        /// Transforms found at summitHoldPaths under a Summit root; Index files their renderers as
        /// SummitHold instead of Summit.
        /// </summary>
        private static readonly HashSet<Transform> snowyHolds = new HashSet<Transform>();
        /// <summary>
        /// Paths below a void shore root that RegisterVoid registers as VoidShore.
        /// </summary>
        private static readonly string[] voidTerrainPaths =
        {
            "Ground", "Base Rocks", "Basalt",
            "Default/Start Rocks", "Default/Basalt (1)", "Default/Base Rocks",
            "Default/Trees", "Default/Rock Tower", "Default/Basalt final"
        };
        private static readonly string[] summitHoldPaths =
        {
            "Rock_Hold1 (1)", "Rock_Hold1 (2)", "Rock_Hold1 (3)", "Rock_Hold1 (4)",
            "Rock_Hold1 (11)", "scout statue/Cube"
        };
        /// <summary>
        /// Children of a temple segment registered as Citadel; Index keeps only those renderers
        /// that carry a temple stone material.
        /// </summary>
        private static readonly string[] citadelRooms =
        {
            "Central Tower Entrance", "Central Tower Exit", "Central Tower",
            "Floors", "Middle Floor", "Central Tower maze"
        };
        /// <summary>
        /// Coating currently applied to each renderer. Restore reverts from it, Coating exposes it,
        /// and the snowball patch does nothing while it is empty.
        /// </summary>
        private static readonly Dictionary<MeshRenderer, Change> changes =
            new Dictionary<MeshRenderer, Change>();
        /// <summary>
        /// Reusable material buffer filled by GetSharedMaterials in Index and Coat; Coat also edits
        /// it in place.
        /// </summary>
        private static readonly List<Material> slots = new List<Material>();
        /// <summary>
        /// Wildflower draw pools whose material was swapped, with the original and snowy materials,
        /// so RestoreTerrain puts the original back only while the snowy one is still set.
        /// </summary>
        private static readonly List<ValueTuple<DrawPool, Material, Material>> meadow =
            new List<ValueTuple<DrawPool, Material, Material>>();
        /// <summary>
        /// Dressing for each registered temple segment, keyed by its GameObject; ticked in Tick and
        /// released in RestoreTerrain.
        /// </summary>
        private static readonly Dictionary<GameObject, CitadelDressing> citadels =
            new Dictionary<GameObject, CitadelDressing>();
        /// <summary>
        /// Ascent stages already registered, keyed by terrain object and stage kind, so each stage
        /// is registered only once until the next restore.
        /// </summary>
        private static readonly HashSet<ValueTuple<GameObject, string>> ascentTerrain =
            new HashSet<ValueTuple<GameObject, string>>();
        /// <summary>
        /// Floodplain per ascent stage body, created lazily by AscentFlood and reused on every
        /// later call.
        /// </summary>
        private static readonly Dictionary<GameObject, LavaFloodplain> ascentLava =
            new Dictionary<GameObject, LavaFloodplain>();

        /// <summary>
        /// Record of one coating. Before and After hold the material per slot, and After can be
        /// longer than Before after a lava split. The mesh fields are set only when the filter's
        /// mesh was replaced, SharedVertices only when an extra vertex stream was assigned, and
        /// StepName caches the footstep surface name.
        /// </summary>
        internal sealed class Change
        {
            internal Material[] Before;
            internal Material[] After;
            internal MeshFilter Filter;
            internal Mesh OriginalMesh;
            internal Mesh SplitMesh;
            internal Mesh SharedVertices;
            internal string StepName;
        }

        /// <summary>
        /// Returns null for a renderer that is not coated, because TryGetValue leaves the out value
        /// at its default.
        /// </summary>
        internal static Change Coating(MeshRenderer renderer)
        {
            changes.TryGetValue(renderer, out Change change);
            return change;
        }

        /// <summary>
        /// Runs every snowball contact classification through WithPaintedGround so coated ground
        /// counts as snow.
        /// </summary>
        [HarmonyPatch(typeof(Snowball), "ProcessLastCollision")]
        private static class SnowballGround
        {
            /// <summary>
            /// After each call to ClassifyCurrentContact, loads argument 0 (the Snowball) and calls
            /// WithPaintedGround. That method takes the result already on the stack plus the ball
            /// and returns a replacement, so the stack shape the rest of the method expects is
            /// unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var classify = AccessTools.Method(typeof(Snowball), "ClassifyCurrentContact");
                var reclassify = new Func<Snowball.ContactType, Snowball, Snowball.ContactType>(WithPaintedGround).Method;
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.Calls(classify))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, reclassify);
                    }
                }
            }

            /// <summary>
            /// Upgrades only AIR or ROCK results. Contacts with no points, contacts with a
            /// rigidbody, and surfaces tilted more than 60 degrees from up (normal.y below 0.5) are
            /// left alone.
            /// </summary>
            private static Snowball.ContactType WithPaintedGround(Snowball.ContactType result, Snowball ball)
            {
                if (result != Snowball.ContactType.AIR && result != Snowball.ContactType.ROCK || changes.Count == 0)
                {
                    return result;
                }
                var contact = ball._unprocessedContact;
                if (contact.contactCount == 0 || contact.rigidbody)
                {
                    return result;
                }
                var point = contact.GetContact(0);
                if (point.normal.y < 0.5f)
                {
                    return result;
                }
                // The probe starts 0.12 above the contact point and runs 0.24 back along the
                // normal against the same collider, so it crosses the surface from both sides; if
                // TrackSurface accepts the hit, the contact becomes GROUND_AS_SNOW.
                var probe = new Ray(point.point + point.normal * 0.12f, -point.normal);
                return contact.collider.Raycast(probe, out var hit, 0.24f) &&
                       TrackSurface.TryContact(ref hit, true)
                    ? Snowball.ContactType.GROUND_AS_SNOW
                    : result;
            }
        }

        /// <summary>
        /// Makes PlayStep take the surface name from SurfaceName instead of renderer.material.name.
        /// </summary>
        [HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
        private static class FootstepMaterial
        {
            /// <summary>
            /// For a renderer whose first slot was coated and still shows the snowy material,
            /// builds the name Unity gives an instanced material, without reading
            /// renderer.material, and caches it in StepName. All other renderers fall back to the
            /// game's own renderer.material.name.
            /// </summary>
            private static string SurfaceName(Renderer renderer)
            {
                if (renderer is MeshRenderer mesh && changes.TryGetValue(mesh, out var change) &&
                    change.After[0] != change.Before[0] && renderer.sharedMaterial == change.After[0])
                {
                    return change.StepName ?? (change.StepName = change.After[0].name + " (Instance)");
                }
                return renderer.material.name;
            }

            /// <summary>
            /// Looks for adjacent get_material and get_name calls. The first becomes a call to
            /// SurfaceName, which consumes the Renderer on the stack and leaves the string; the
            /// second becomes a Nop. A pair is skipped when the name call carries labels, because a
            /// branch landing there would expect a Material on the stack. The labels are read
            /// through reflection.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var source = new List<CodeInstruction>(instructions);
                var material = AccessTools.PropertyGetter(typeof(Renderer), "material");
                var name = AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name");
                var replacement = new Func<Renderer, string>(SurfaceName).Method;
                var labels = AccessTools.Field(typeof(CodeInstruction), "labels");
                for (var i = 0; i + 1 < source.Count; i++)
                {
                    if (source[i].Calls(material) && source[i + 1].Calls(name) &&
                        ((System.Collections.ICollection)labels.GetValue(source[i + 1])).Count == 0)
                    {
                        // Editing the instructions in place keeps the list length and any labels
                        // on the material call.
                        source[i].opcode = OpCodes.Call;
                        source[i].operand = replacement;
                        source[i + 1].opcode = OpCodes.Nop;
                        source[i + 1].operand = null;
                    }
                }
                return source;
            }
        }

        /// <summary>
        /// Reverts one Change, touching only what still matches it. The mesh comes back only if the
        /// filter still holds the split mesh, and the vertex stream is cleared only if it is still
        /// ours. A material array of After length is cut back to Before length only when the mesh
        /// was ours; for example, 3 slots after a split with 2 originals become 2. A slot is reset
        /// only if it still holds its After material and that material differed from Before. The
        /// split mesh is released even when the renderer is gone.
        /// </summary>
        private static void Restore(MeshRenderer renderer, Change change)
        {
            var ownedMesh = change.Filter && change.Filter.sharedMesh == change.SplitMesh;
            if (ownedMesh)
            {
                change.Filter.sharedMesh = change.OriginalMesh;
            }
            if (renderer)
            {
                if (change.SharedVertices && renderer.additionalVertexStreams == change.SharedVertices)
                {
                    renderer.additionalVertexStreams = null;
                }
                var current = renderer.sharedMaterials;
                var changed = false;
                if (ownedMesh && current.Length == change.After.Length && current.Length > change.Before.Length)
                {
                    Array.Resize(ref current, change.Before.Length);
                    changed = true;
                }
                for (var i = 0; i < Math.Min(current.Length, change.Before.Length); i++)
                {
                    if (current[i] != change.After[i] || change.After[i] == change.Before[i])
                    {
                        continue;
                    }
                    current[i] = change.Before[i];
                    changed = true;
                }
                if (changed)
                {
                    renderer.sharedMaterials = current;
                }
            }
            if (change.SplitMesh)
            {
                LavaSnowMesh.Release(change.SplitMesh);
            }
        }

        /// <summary>
        /// Reverts all coatings and returns every queue, index and flag to its empty state, so the
        /// next Prepare registers from scratch. The cap and citadel dressings are released here.
        /// </summary>
        private static void RestoreTerrain()
        {
            // Must run before changes is cleared, because Restore needs each recorded Change.
            foreach (var (renderer, change) in changes) Restore(renderer, change);
            pending.Clear();
            branches.Clear();
            toVisit.Clear();
            branchRenderers.Clear();
            singleCoats.Clear();
            capModel = null;
            branchIndex = 0;
            indexing = false;
            changes.Clear();
            regions.Clear();
            snowyHolds.Clear();
            slots.Clear();
            foreach (var (pool, original, snowed) in meadow) if (pool.material == snowed) pool.material = original;
            meadow.Clear();
            if (cap) cap.Release();
            cap = null;
            foreach (var citadel in citadels.Values) citadel.Release();
            citadels.Clear();
            ascentTerrain.Clear();
            ascentLava.Clear();
            ascentVoidRegistered = false;
            firstAscentStage = null;
            warmedAscentStage = null;
            LavaSnowMesh.Reset();
            SnowSurfaces.Reset();
            cursor = 0;
            terrainPrepared = false;
        }

        /// <summary>
        /// Full reset: besides reverting terrain, it forgets the scene, map, lava, ascent state and
        /// active flags and stops snowfall, so the next Apply starts fresh.
        /// </summary>
        internal static void Reset()
        {
            RestoreTerrain();
            Snowfall.Reset();
            scene = default;
            map = null;
            lava = null;
            ascent = false;
            active = WinterFeatures.None;
            nextSearch = 0;
        }

        /// <summary>
        /// Flags that affect coated surfaces; a change in any of them forces a restore. FallingSnow
        /// is handled apart and can change without touching the terrain.
        /// </summary>
        private const WinterFeatures SurfaceFlags = WinterFeatures.SnowTerrain | WinterFeatures.ExpandedBiomes | WinterFeatures.ChristmasVoid;
        private static WinterFeatures active = WinterFeatures.None;
        /// <summary>
        /// Set once Prepare has registered the terrain; blocks further registration until
        /// RestoreTerrain clears it.
        /// </summary>
        private static bool terrainPrepared;
        /// <summary>
        /// Index in pending of the next renderer to coat.
        /// </summary>
        private static int cursor;
        private static int branchIndex;
        /// <summary>
        /// True while branches remain to walk; coating waits until it is false.
        /// </summary>
        private static bool indexing;
        /// <summary>
        /// Volcano model that still needs a snow cap; consumed when terrain is ready.
        /// </summary>
        private static Transform capModel;
        /// <summary>
        /// Unscaled time before which Tick will not search for the map again.
        /// </summary>
        private static float nextSearch;
        private static SnowVolcanoCap cap;
        /// <summary>
        /// Final-ascent state as of the last CheckAscent.
        /// </summary>
        private static bool ascent;
        private static bool ascentVoidRegistered;
        /// <summary>
        /// First entry of the stage list when last seen; if it changes, the terrain is restored and
        /// prepared again.
        /// </summary>
        private static FinalAscentCompat.StageInfo firstAscentStage;
        /// <summary>
        /// Stage whose following stage has already been registered ahead of time.
        /// </summary>
        private static FinalAscentCompat.StageInfo warmedAscentStage;

        /// <summary>
        /// Entry point with the current scene and requested flags. Airport with SnowTerrain only
        /// queues terrain assets early. Only WilIsland and scenes starting with "Level_" are
        /// dressed, and any other scene resets. ExpandedBiomes alone counts as None because it only
        /// widens the other features.
        /// </summary>
        internal static void Apply(Scene current, WinterFeatures flags)
        {
            if (current.name == "Airport" && (flags & WinterFeatures.SnowTerrain) != 0)
            {
                SnowSurfaces.QueueTerrainAssets();
            }
            if (!current.IsValid() || !current.isLoaded || (current.name != "WilIsland" && !current.name.StartsWith("Level_", StringComparison.Ordinal)))
            {
                Reset();
                return;
            }
            if (scene != current) Reset();
            scene = current;
            CheckAscent();
            var before = active;
            active = flags & (SurfaceFlags | WinterFeatures.FallingSnow);
            if (active == WinterFeatures.ExpandedBiomes) active = WinterFeatures.None;
            if ((active & WinterFeatures.FallingSnow) == 0) Snowfall.Reset();
            // XOR finds which surface flags changed. Going from SnowTerrain to
            // SnowTerrain|FallingSnow gives FallingSnow, masked to 0, so there is no restore.
            // Adding ExpandedBiomes to SnowTerrain leaves ExpandedBiomes, so coatings are redone.
            if (terrainPrepared && (((int)before ^ (int)active) & (int)SurfaceFlags) != 0) RestoreTerrain();
            if (active != WinterFeatures.None) Prepare();
        }

        /// <summary>
        /// Finds the map (a root named "Map", else the first MapHandler, including inactive ones,
        /// with a Biome_1 child) and, outside the ascent, builds the main volcano floodplain. Once
        /// per preparation, and only with SnowTerrain or ChristmasVoid, it registers biomes, queues
        /// assets and starts indexing. Tick calls it repeatedly while the map is missing.
        /// </summary>
        private static void Prepare()
        {
            if (!map)
            {
                var roots = scene.GetRootGameObjects();
                foreach (var root in roots)
                {
                    if (root.name != "Map") continue;
                    map = root.transform;
                    break;
                }
                if (!map)
                {
                    foreach (var root in roots)
                    {
                        foreach (var handler in root.GetComponentsInChildren<MapHandler>(true))
                        {
                            if (!handler.transform.Find("Biome_1")) continue;
                            map = handler.transform;
                            break;
                        }
                        if (map) break;
                    }
                }
                if (map)
                {
                    // Two hierarchy layouts are tried, with and without a Caldera level above the
                    // volcano.
                    var volcano = map.Find("Biome_4/Caldera/Volcano") ?? map.Find("Biome_4/Volcano");
                    if (volcano && !ascent) lava = new LavaFloodplain(volcano);
                }
            }
            // The map is still kept when only FallingSnow is active, because Snowfall needs it.
            if (!map || terrainPrepared || (active & (WinterFeatures.SnowTerrain | WinterFeatures.ChristmasVoid)) == 0) return;
            var terrain = (active & WinterFeatures.SnowTerrain) != 0;
            if (terrain && !ascent) RegisterClimb();
            // During the ascent the void shore is registered by RegisterAscentTerrain instead.
            if (!ascent && DressVoid) RegisterVoid(map.Find("VOID/Beach/Beach_Segment"));
            if (terrain)
            {
                SnowSurfaces.QueueTerrainAssets();
                if (!ascent)
                {
                    capModel = map.Find("Biome_4/Caldera/VolcanoModel/VolcanoModel") ??
                        map.Find("Biome_4/VolcanoModel/VolcanoModel");
                }
            }
            indexing = true;
            terrainPrepared = true;
        }

        /// <summary>
        /// True with ChristmasVoid, or when SnowTerrain and ExpandedBiomes are both on; SnowTerrain
        /// alone is not enough.
        /// </summary>
        private static bool DressVoid => (active & WinterFeatures.ChristmasVoid) != 0 ||
            (active & (WinterFeatures.SnowTerrain | WinterFeatures.ExpandedBiomes)) ==
                (WinterFeatures.SnowTerrain | WinterFeatures.ExpandedBiomes);

        private static void RegisterVoid(Transform shore)
        {
            if (!shore) return;
            foreach (var path in voidTerrainPaths) Register(shore.Find(path), SnowRegion.VoidShore);
        }

        /// <summary>
        /// On entering or leaving the ascent, undoes the coating and forgets the map and lava.
        /// Zeroing nextSearch lets the next Tick search again at once and rebuild for the new mode.
        /// </summary>
        private static void CheckAscent()
        {
            var inAscent = FinalAscentCompat.Active;
            if (ascent == inAscent) return;
            if (terrainPrepared) RestoreTerrain();
            ascent = inAscent;
            map = null;
            lava = null;
            nextSearch = 0;
        }

        /// <summary>
        /// Registers one ascent stage that belongs to the current scene. Nadir only dresses the
        /// void; every other kind needs SnowTerrain, and Caldera, Gloom and Citadel also need
        /// ExpandedBiomes.
        /// </summary>
        private static void RegisterAscent(FinalAscentCompat.StageInfo stage)
        {
            // HashSet.Add both tests for and records the stage, so a repeat call returns here.
            if (stage == null || !stage.Terrain || stage.Terrain.scene != scene ||
                !ascentTerrain.Add((stage.Terrain, stage.Kind))) return;
            var terrain = stage.Terrain.transform;
            if (stage.Kind == "Nadir")
            {
                if (DressVoid) RegisterVoid(terrain);
                return;
            }
            if ((active & WinterFeatures.SnowTerrain) == 0) return;
            var expanded = (active & WinterFeatures.ExpandedBiomes) != 0;
            switch (stage.Kind)
            {
                case "Shore": Register(AscentBiomeRoot(stage), SnowRegion.Shore); break;
                case "Tropics": Register(AscentBiomeRoot(stage), SnowRegion.Tropics); break;
                case "Roots": Register(AscentBiomeRoot(stage), SnowRegion.Roots); break;
                case "Mesa": Register(AscentBiomeRoot(stage), SnowRegion.Mesa); break;
                case "Caldera" when expanded: Register(terrain, SnowRegion.Caldera, AscentFlood(stage)); break;
                case "Kiln":
                    var flood = AscentFlood(stage);
                    var summit = KilnSummit(terrain);
                    // The whole Kiln terrain becomes Caldera only when the summit is a separate
                    // child; Register skips Peak children for Caldera, so the summit is not
                    // indexed twice.
                    if (expanded && summit != terrain) Register(terrain, SnowRegion.Caldera, flood);
                    Register(summit, SnowRegion.Summit, flood);
                    break;
                case "Gloom" when expanded:
                    Register(terrain, SnowRegion.Gloom);
                    if (stage.Root)
                    {
                        Register(stage.Root.transform.Find("Gloom Temple/Temple_Model"), SnowRegion.Gloom);
                        Register(stage.Root.transform.Find("Gloom Temple/Stairs"), SnowRegion.Gloom);
                    }
                    break;
                case "Citadel" when expanded: RegisterCitadel(terrain); break;
            }
        }

        /// <summary>
        /// Uses the stage root when it has a Biome of the segment's type and contains the terrain;
        /// otherwise uses the terrain itself.
        /// </summary>
        private static Transform AscentBiomeRoot(FinalAscentCompat.StageInfo stage)
        {
            var terrain = stage.Terrain.transform;
            return stage.Root && stage.Root.TryGetComponent<Biome>(out var biome) &&
                   biome.biomeType == stage.Segment.biome && terrain.IsChildOf(stage.Root.transform)
                ? stage.Root.transform : terrain;
        }

        /// <summary>
        /// Returns the terrain when it is the summit itself, otherwise a summit child, or null if
        /// there is none, which Register ignores.
        /// </summary>
        internal static Transform KilnSummit(Transform terrain)
        {
            if (!terrain) return null;
            if (terrain.name == "Peak_Kiln Variant" || terrain.name == "Peak") return terrain;
            return terrain.Find("Peak_Kiln Variant") ?? terrain.Find("Peak");
        }

        /// <summary>
        /// Only Caldera and Kiln stages have a floodplain. It is built on the root when that
        /// contains the terrain, and cached, so Tick's per-frame calls for snowfall reuse one
        /// object.
        /// </summary>
        private static LavaFloodplain AscentFlood(FinalAscentCompat.StageInfo stage)
        {
            if (stage == null || !stage.Terrain || (stage.Kind != "Caldera" && stage.Kind != "Kiln")) return null;
            var body = stage.Root && stage.Terrain.transform.IsChildOf(stage.Root.transform)
                ? stage.Root : stage.Terrain;
            if (!ascentLava.TryGetValue(body, out var flood))
                ascentLava[body] = flood = new LavaFloodplain(body.transform);
            return flood;
        }

        /// <summary>
        /// Called each Tick during the ascent. It registers the current stage and dresses the void
        /// shore once. After indexing and coating have drained, it registers the next stage ahead,
        /// once per current stage.
        /// </summary>
        private static void RegisterAscentTerrain(FinalAscentCompat.StageInfo current)
        {
            var stages = FinalAscentCompat.Stages;
            var first = stages.Count != 0 ? stages[0] : null;
            if (!ReferenceEquals(first, firstAscentStage))
            {
                // RestoreTerrain clears terrainPrepared, so the following Prepare registers and
                // queues again.
                if (firstAscentStage != null) { RestoreTerrain(); Prepare(); }
                firstAscentStage = first;
            }
            if (first == null) return;
            RegisterAscent(current);
            if (!ascentVoidRegistered && DressVoid)
            {
                var shore = map.Find("VOID/Beach/Beach_Segment");
                if (shore)
                {
                    RegisterVoid(shore);
                    ascentVoidRegistered = true;
                }
            }
            // Warm the stage after the current one once the current one is indexed.
            if (indexing || pending.Count != 0 || current == null || ReferenceEquals(current, warmedAscentStage)) return;
            warmedAscentStage = current;
            for (var i = 0; i + 1 < stages.Count; i++)
            {
                if (!ReferenceEquals(stages[i], current)) continue;
                RegisterAscent(stages[i + 1]);
                return;
            }
        }

        /// <summary>
        /// Registers the regular level's biomes by fixed paths; Register ignores any path that is
        /// not found. Caldera, Gloom and the citadel need ExpandedBiomes; the summit is tried under
        /// both layouts.
        /// </summary>
        private static void RegisterClimb()
        {
            Register(map.Find("Biome_1/Beach"), SnowRegion.Shore);
            Register(map.Find("Biome_2/Tropics"), SnowRegion.Tropics);
            Register(map.Find("Biome_2/Roots"), SnowRegion.Roots);
            Register(map.Find("Biome_3/Mesa"), SnowRegion.Mesa);
            if ((active & WinterFeatures.ExpandedBiomes) != 0)
            {
                var volcano = map.Find("Biome_4/Caldera/Volcano") ?? map.Find("Biome_4/Volcano");
                if (volcano)
                {
                    Register(volcano.Find("Caldera_Segment"), SnowRegion.Caldera);
                    Register(volcano.Find("Volcano_Segment"), SnowRegion.Caldera);
                }
                var gloom = map.Find("Biome_4/Gloom");
                if (gloom)
                {
                    Register(gloom.Find("Swamp_Segment"), SnowRegion.Gloom);
                    RegisterCitadel(gloom.Find("Temple_Segment"));
                    Register(gloom.Find("Gloom Temple/Temple_Model"), SnowRegion.Gloom);
                    Register(gloom.Find("Gloom Temple/Stairs"), SnowRegion.Gloom);
                }
            }
            Register(map.Find("Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant"), SnowRegion.Summit);
            Register(map.Find("Biome_4/Volcano/Peak"), SnowRegion.Summit);
        }

        /// <summary>
        /// Registers the temple rooms, peak, entrance and gate, then adds dressing for the temple.
        /// </summary>
        private static void RegisterCitadel(Transform temple)
        {
            if (!temple) return;
            foreach (var room in citadelRooms) Register(temple.Find(room), SnowRegion.Citadel);
            Register(temple.Find("Peak"), SnowRegion.GloomPeak);
            Register(temple.Find("Temple Entrance"), SnowRegion.Gloom);
            Register(temple.Find("Peak Gate"), SnowRegion.Gloom);
            citadels.Add(temple.gameObject, new CitadelDressing(temple));
        }

        /// <summary>
        /// Queues a subtree for indexing. Summit and GloomPeak also swap their Wildflowers draw
        /// pools to snowy materials, recording them in meadow. Summit also records its hold
        /// transforms. Summit, GloomPeak and Caldera index the root's own renderer and queue each
        /// child as a separate branch; other regions queue the whole root.
        /// </summary>
        private static void Register(Transform root, SnowRegion region, LavaFloodplain flood = null)
        {
            if (!root) return;
            if (!ascent && IsVolcanic(region)) flood = lava;
            if (region == SnowRegion.Summit || region == SnowRegion.GloomPeak)
            {
                var wildflowers = root.Find("Wildflowers");
                if (wildflowers && wildflowers.TryGetComponent<SimpleDrawMesh>(out var draw) && draw.drawPools != null)
                {
                    foreach (var pool in draw.drawPools)
                    {
                        if (pool == null || !pool.material) continue;
                        var snowy = SnowSurfaces.Get(pool.material, region);
                        if (!snowy || snowy == pool.material) continue;
                        meadow.Add((pool, pool.material, snowy));
                        pool.material = snowy;
                    }
                }
            }
            if (region == SnowRegion.Summit)
            {
                foreach (var path in summitHoldPaths)
                {
                    if (root.Find(path)) snowyHolds.Add(root.Find(path));
                }
            }
            switch (region)
            {
                case SnowRegion.Summit:
                case SnowRegion.GloomPeak:
                case SnowRegion.Caldera:
                    if (root.TryGetComponent<MeshRenderer>(out var top)) Index(top, region, flood);
                    foreach (Transform child in root)
                    {
                        // Wildflowers are handled through their draw pools above, and for Caldera
                        // the summit children are registered separately as Summit.
                        if (child.name == "CutsceneEndingSpot" ||
                            child.name == "Wildflowers" ||
                            (region == SnowRegion.Caldera &&
                             (child.name == "Peak_Kiln Variant" || child.name == "Peak"))) continue;
                        // For Cutscene_Final only the foliage subtree is walked; a missing path
                        // gives null, which IndexBranch ignores.
                        IndexBranch(child.name == "Cutscene_Final" ? child.Find("CutsceneFinalEnding/Foliage") : child,
                            region, flood);
                    }
                    break;
                default:
                    IndexBranch(root, region, flood);
                    break;
            }
        }

        private static void IndexBranch(Transform branch, SnowRegion region, LavaFloodplain flood)
        {
            if (!branch) return;
            branches.Add((branch, region, flood));
            indexing = true;
        }

        /// <summary>
        /// Pre-order walk of each queued branch using toVisit. A node popped at -1 has its
        /// renderers indexed. It is then pushed back with phase+1 above its child, so the next
        /// sibling follows once that child's subtree is done. Early returns keep the stack and
        /// branchIndex, so the next call resumes where this one stopped.
        /// </summary>
        private static void Gather(double deadline)
        {
            var n = 0;
            while (branchIndex < branches.Count)
            {
                var (branch, region, flood) = branches[branchIndex];
                // The stack is seeded only when empty, so a resumed branch continues instead of
                // restarting; a destroyed branch leaves it empty and is skipped.
                if (toVisit.Count == 0 && branch) toVisit.Push((branch, -1));
                while (toVisit.Count != 0)
                {
                    var (node, phase) = toVisit.Pop();
                    if (node)
                    {
                        if (phase == -1)
                        {
                            // GetComponents with a list clears it and refills it with this node's
                            // MeshRenderers.
                            node.GetComponents(branchRenderers);
                            foreach (var renderer in branchRenderers)
                                if (renderer) Index(renderer, region, flood);
                            phase = 0;
                        }
                        if (phase < node.childCount)
                        {
                            toVisit.Push((node, phase + 1));
                            toVisit.Push((node.GetChild(phase), -1));
                        }
                    }
                    // The clock is read only every 32 nodes (n = 32, 64, ...), and only while work
                    // remains in this branch.
                    if ((++n & 31) == 0 && toVisit.Count != 0 && Time.realtimeSinceStartupAsDouble >= deadline) return;
                }
                branchIndex++;
                if (Time.realtimeSinceStartupAsDouble >= deadline) return;
            }
            branchRenderers.Clear();
            branches.Clear();
            branchIndex = 0;
            indexing = false;
        }

        /// <summary>
        /// Skips renderers whose bounds the floodplain fully covers. Citadel keeps only renderers
        /// with an M_temple_stone material. Summit renderers on hold transforms become SummitHold.
        /// A first indexing queues the renderer and captures its installed shaders.
        /// </summary>
        private static void Index(MeshRenderer renderer, SnowRegion region, LavaFloodplain flood)
        {
            if (flood != null && flood.Covers(renderer.bounds)) return;
            if (region == SnowRegion.Citadel)
            {
                renderer.GetSharedMaterials(slots);
                var wall = false;
                foreach (var material in slots)
                {
                    if (material && material.name.StartsWith("M_temple_stone", StringComparison.Ordinal))
                    {
                        wall = true;
                        break;
                    }
                }
                if (!wall) return;
            }
            if (region == SnowRegion.Summit && snowyHolds.Contains(renderer.transform))
                region = SnowRegion.SummitHold;
            if (regions.TryAdd(renderer, (region, flood)))
            {
                pending.Add(renderer);
                SnowSurfaces.CaptureInstalledShaders(renderer);
            }
            else regions[renderer] = (region, flood);
        }

        /// <summary>
        /// Per-frame driver. Map search is throttled to every 0.5 s. One 2 ms budget, started
        /// before tinting, is shared by wildflower tinting, gathering and coating. Coating waits
        /// for indexing to finish and, with SnowTerrain, for the terrain assets. Cap, citadel
        /// dressing and snowfall update last.
        /// </summary>
        internal static void Tick()
        {
            if (active == WinterFeatures.None) return;
            CheckAscent();
            if (!map)
            {
                if (!scene.isLoaded || Time.unscaledTime < nextSearch) return;
                nextSearch = Time.unscaledTime + 0.5f;
                Prepare();
                if (!map) return;
            }
            var stage = ascent ? FinalAscentCompat.Stage : null;
            if (ascent && terrainPrepared) RegisterAscentTerrain(stage);
            var deadline = Time.realtimeSinceStartupAsDouble + 0.002;
            WinterWildflowers.TintNextBatch();
            if (indexing) Gather(deadline);
            // Pump may hand renderers back through ResumeCoating, which queues them again.
            LavaSnowMesh.Pump(ResumeCoating);
            var terrainReady = !indexing && ((active & WinterFeatures.SnowTerrain) == 0 ||
                SnowSurfaces.TerrainAssetsReady());
            if (terrainReady && capModel)
            {
                cap = SnowVolcanoCap.Create(capModel);
                capModel = null;
            }
            // At most 650 renderers per tick. For example, cursor 100 and 1000 pending gives end
            // 750; when not ready, end equals cursor and nothing is coated.
            var end = terrainReady ? Math.Min(cursor + 650, pending.Count) : cursor;
            while (cursor < end)
            {
                var renderer = pending[cursor++];
                // Skips destroyed renderers and repeats that are already coated.
                if (renderer && !changes.ContainsKey(renderer))
                {
                    // pending only receives renderers that are present in regions, so this lookup
                    // finds an entry.
                    var (region, flood) = regions[renderer];
                    Coat(renderer, region, flood);
                }
                if (Time.realtimeSinceStartupAsDouble >= deadline) break;
            }
            // The pending list is cleared only when everything in it has been consumed, which
            // keeps cursor valid.
            if (cursor > 0 && cursor == pending.Count)
            {
                pending.Clear();
                cursor = 0;
            }
            if (cap) cap.Sync();
            // Outside the ascent every citadel is ticked; during it, only the current Citadel
            // stage's dressing.
            if (!ascent) foreach (var dressing in citadels.Values) dressing.Tick();
            else if (stage?.Kind == "Citadel" && stage.Terrain && citadels.TryGetValue(stage.Terrain, out var climb))
                climb.Tick();
            if ((active & WinterFeatures.FallingSnow) != 0)
            {
                // Snowfall treats the scene as expanded with ExpandedBiomes, or with ChristmasVoid
                // while the void biome is active or the stage is Nadir.
                Snowfall.Tick(scene, map, (active & WinterFeatures.ExpandedBiomes) != 0 ||
                    ((active & WinterFeatures.ChristmasVoid) != 0 && (Peak.VoidBiome.VoidBiomeActive || stage?.Kind == "Nadir")),
                    ascent ? AscentFlood(stage) : lava, ascent, stage);
            }
        }

        /// <summary>
        /// Replaces materials with snowy versions for the region. A renderer with one material that
        /// is not over lava takes the fast path with a shared Change. Otherwise every slot is
        /// mapped, and nothing is recorded if no slot changes.
        /// </summary>
        private static void Coat(MeshRenderer renderer, SnowRegion region, LavaFloodplain floodplain)
        {
            renderer.GetSharedMaterials(slots);
            var overLava = floodplain != null && floodplain.Intersects(renderer.bounds);
            // A single-material renderer over lava still takes the slow path, because it may need
            // its mesh split.
            if (!overLava && slots.Count == 1)
            {
                var material = slots[0];
                if (!material) return;
                var snowy = SnowSurfaces.Get(material, region);
                if (!snowy || snowy == material) return;
                var key = (material, snowy);
                if (!singleCoats.TryGetValue(key, out var shared))
                    singleCoats.Add(key, shared = new Change {Before = new[] {material}, After = new[] {snowy}});
                renderer.sharedMaterial = snowy;
                changes[renderer] = shared;
                return;
            }
            Material[] before = null;
            for (var i = 0; i < slots.Count; i++)
            {
                var original = slots[i];
                if (!original) continue;
                var snowy = SnowSurfaces.Get(original, region);
                if (!snowy || original == snowy) continue;
                if (before == null)
                {
                    // Leaving without a record keeps the renderer out of changes, so a later
                    // re-queue from Pump can coat it.
                    if (overLava && LavaSnowMesh.WaitForSource(renderer, slots.Count)) return;
                    // The snapshot is taken before slots is overwritten below.
                    before = slots.ToArray();
                }
                slots[i] = snowy;
            }
            if (before is null) return;
            var after = slots.ToArray();
            var change = new Change {Before = before, After = after};
            if (overLava)
            {
                // If the split fails, the renderer keeps its original materials and no Change is
                // stored.
                if (!LavaSnowMesh.TrySplit(renderer, floodplain, before, after,
                    out var original, out var split, out var materials, out var sharedVertices)) return;
                change.After = materials;
                // The mesh and vertex stream are swapped only when TrySplit returned a new mesh,
                // and only then does Restore put them back.
                if (split != original)
                {
                    change.OriginalMesh = original;
                    change.SplitMesh = split;
                    change.Filter = renderer.GetComponent<MeshFilter>();
                    change.Filter.sharedMesh = split;
                    if (sharedVertices)
                    {
                        change.SharedVertices = sharedVertices;
                        renderer.additionalVertexStreams = sharedVertices;
                    }
                }
            }
            renderer.sharedMaterials = change.After;
            changes[renderer] = change;
        }

        /// <summary>
        /// Callback for LavaSnowMesh.Pump; once RestoreTerrain has cleared regions, late callbacks
        /// are ignored.
        /// </summary>
        private static void ResumeCoating(MeshRenderer renderer)
        {
            if (regions.ContainsKey(renderer)) pending.Add(renderer);
        }

        /// <summary>
        /// GloomPeak is not volcanic, so it keeps the floodplain passed by the caller.
        /// </summary>
        private static bool IsVolcanic(SnowRegion region) =>
            region == SnowRegion.Caldera || region == SnowRegion.Summit || region == SnowRegion.SummitHold;

        /// <summary>
        /// Around the game's random theme swap, removes coatings from the affected renderers
        /// (including inactive ones) so the theme is applied to their original materials.
        /// Afterwards those renderers are queued again and recoated over the new materials. This
        /// only acts when terrain is prepared and the object is in the dressed scene.
        /// </summary>
        [HarmonyPatch(typeof(ChildMaterialSwapper), "ApplyRandomTheme")]
        private static class NativeThemeChange
        {
            private static void Prefix(ChildMaterialSwapper __instance, out MeshRenderer[] __state)
            {
                __state = null;
                if (!terrainPrepared || __instance.gameObject.scene != scene) return;
                __state = __instance.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var renderer in __state)
                {
                    if (!changes.TryGetValue(renderer, out var change)) continue;
                    Restore(renderer, change);
                    // The entry is dropped so a later Restore cannot overwrite the new theme, and
                    // so Tick does not skip the renderer when it is queued again.
                    changes.Remove(renderer);
                }
            }

            private static void Postfix(MeshRenderer[] __state)
            {
                TrackSurface.ThemeChanged();
                if (__state == null) return;
                foreach (var renderer in __state) if (regions.ContainsKey(renderer)) pending.Add(renderer);
            }
        }
    }
}
