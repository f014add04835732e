using System.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PeakWinterEvent.Tests;

public class BiomeTests
{
    // Starts with only these switches (the offline run snapshots them) and loads the scene.
    static void Begin(WinterFeatures features, string scene)
    {
        Host.Start(features);
        Host.Load(scene);
    }

    /// <summary>
    /// Paths are relative to the Map object and join child names with slashes, as Transform.Find
    /// takes them.
    /// </summary>
    static MeshRenderer R(string path) => Host.Find("Map").transform.Find(path).GetComponent<MeshRenderer>();
    /// <summary>
    /// Gives material names in renderer slot order, so a split mesh's submesh order can be compared
    /// as one array.
    /// </summary>
    static string[] Names(MeshRenderer r) => r.sharedMaterials.Select(m => m.name).ToArray();

    [Fact]
    public void SnowTerrainCoatsTheClimbSplitsTheWaterlineAndCapsTheVolcano()
    {
        // Snow terrain alone, without ExpandedBiomes, is why the caldera rocks and the void's base
        // rocks below keep their native materials.
        Begin(WinterFeatures.SnowTerrain, "Level_0");
        const string peak = "Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant/";
        Assert.Equal("M_DesertSand-snow", R("Biome_3/Mesa/Terrain").sharedMaterial.name);
        // The same base M_Rock stays bare on the beach and becomes M_Rock-snow on the peak hold,
        // so the choice depends on where the renderer sits, not only on its material.
        Assert.Equal("M_Rock", R("Biome_1/Beach/Terrain").sharedMaterial.name);
        Assert.Equal("M_Rock-snow", R(peak + "Rock_Hold1 (1)").sharedMaterial.name);
        // Wholly under the lava's high water: bare. Half under: native faces and snowy faces.
        Assert.Equal("M_Basalt", R(peak + "Basalt").sharedMaterial.name);
        var ground = R(peak + "Summit ground");
        // Half-covered ground keeps its native material in slot 0 and adds a -Snow copy in slot 1,
        // with one submesh for each.
        Assert.Equal(new[] { "M_Rock_Volcano", "M_Rock_Volcano-Snow" }, Names(ground));
        // The index counts below are three per face: 80 faces give 240 indices and 48 faces give
        // 144.
        var split = ground.GetComponent<MeshFilter>().sharedMesh;
        // Five of the eight columns of the 8x8 grid touch the lava (x <= 0): 80 faces stay native, 48 take snow.
        Assert.Equal(new uint[] { 240, 144 }, new[] { split.GetIndexCount(0), split.GetIndexCount(1) });
        // Only with Winter in additional biomes: the caldera and the void.
        Assert.Equal("M_Rock_Volcano", R("Biome_4/Caldera/Volcano/Caldera_Segment/Rocks").sharedMaterial.name);
        Assert.Equal("M_Petrified_Stone 1", R("VOID/Beach/Beach_Segment/Base Rocks").sharedMaterial.name);
        // The ledge holds both basalt faces and volcano rock faces, and here both of its materials
        // take snow.
        Assert.Equal(new[] { "M_Basalt-Snow", "M_Rock_Volcano-Snow" }, Names(R(peak + "Basalt ledge")));
        // The distant cap follows the volcano model: turning the model's renderer off turns the
        // cap off by the second frame.
        var cap = Host.Find("Winter Event distant snow cap").GetComponent<MeshRenderer>();
        Assert.True(cap.enabled);
        R("Biome_4/Caldera/VolcanoModel/VolcanoModel").enabled = false;
        Engine.Step(2);
        Assert.False(cap.enabled);
        // The wildflower atlas is tinted per hue along its own ramp, at the pixel's brightest channel (200 here); (200,140,100) is red.
        Color32[] px = null;
        // Requests mip 0 of the wildflower pool's _Shape texture as RGBA32. Engine.Step lets the
        // readback finish before px is read.
        AsyncGPUReadback.Request(Host.Find("Map").transform.Find(peak + "Wildflowers").GetComponent<SimpleDrawMesh>().drawPools[0].material.GetTexture("_Shape"),
            0, TextureFormat.RGBA32, r => px = r.GetData<Color32>().ToArray());
        Engine.Step();
        // The whole readback is compared, so the texture holds exactly these four pixels.
        // Formatting each pixel as a string shows all four channels when one fails.
        Assert.Equal(new[] { "97,145,129,255", "189,101,123,255", "123,158,211,255", "0,0,0,0" }, px.Select(c => $"{c.r},{c.g},{c.b},{c.a}"));
        Host.Clean();
        // Leaving the room undoes the dressing in place, as soon as the game's connector hears of it.
        PhotonNetwork.OfflineMode = false;
        Assert.Equal("M_DesertSand", R("Biome_3/Mesa/Terrain").sharedMaterial.name);
        Engine.Step();
        Assert.Equal(new[] { "M_Rock_Volcano" }, Names(ground));
        // Restoring puts back the renderer's original mesh, named Grid, in place of the split
        // copy.
        Assert.Equal("Grid", ground.GetComponent<MeshFilter>().sharedMesh.name);
        // The cap now converts to false, so the cap object has been destroyed.
        Assert.False(cap);
    }

    [Fact]
    public void ExpandedBiomesDressTheCalderaGloomCitadelAndVoid()
    {
        // ExpandedBiomes adds the gloom, citadel and void dressing, and HolidayPiles is on for the
        // pile check at the end.
        Begin(WinterFeatures.SnowTerrain | WinterFeatures.ExpandedBiomes | WinterFeatures.HolidayPiles, "Level_2");
        Assert.Equal("M_Rock_Volcano-Snow", R("Biome_4/Caldera/Volcano/Caldera_Segment/Rocks").sharedMaterial.name);
        // The swamp's own ground and the void's ground, on the game's rock shader, take the snow rock's top.
        Assert.Equal(new[] { "M_SwampRock_Swampy (Winter)", "M_SwampRock_Swampy (Winter)", "M_Petrified_Stone (Winter)" },
            new[] { "Biome_4/Gloom/Swamp_Segment/Terrain", "Biome_4/Gloom/Swamp_Segment/Terrace", "VOID/Beach/Beach_Segment/Ground" }.Select(p => R(p).sharedMaterial.name));
        var swamp = R("Biome_4/Gloom/Swamp_Segment/Swamp rock").sharedMaterial;
        // The swamp rock gets a (Winter) copy with _TopColorAmount at 1, while the temple model
        // below gets 0.78.
        Assert.Equal(("M_SwampRock (Winter)", 1f), (swamp.name, swamp.GetFloat(Shader.PropertyToID("_TopColorAmount"))));
        Assert.Equal(0.78f, R("Biome_4/Gloom/Gloom Temple/Temple_Model").sharedMaterial.GetFloat(Shader.PropertyToID("_TopColorAmount")));
        // Frost moves 60% of the way to the canopy colour and keeps the willow's alpha.
        var willow = R("Biome_4/Gloom/Swamp_Segment/Willow").sharedMaterial.GetColor("_BaseColor");
        Assert.Equal(0.5f, willow.a);
        Assert.Equal(0.16f, willow.g, 4);
        Assert.Equal("M_Petrified_Stone 1 (Winter)", R("VOID/Beach/Beach_Segment/Base Rocks").sharedMaterial.name);
        var wall = R("Biome_4/Gloom/Temple_Segment/Central Tower Entrance/Wall 0").sharedMaterial;
        // The temple wall's _Tint is set to a fixed pale colour with full alpha.
        Assert.Equal(new Color(.86f, .93f, .95f, 1), wall.GetColor("_Tint"));
        // The citadel: snow on the open battlements, firs with lights between them, banners with festoons in the hall.
        Assert.NotNull(Host.Find("Snow on the open battlements"));
        Assert.Equal(8, Host.Count("Battlement spruce"));
        // The light strings match the spruces one for one, eight of each.
        Assert.Equal(8, Host.Count("Christmas lights along the battlements"));
        Assert.Equal(3, Host.Count("Midwinter tower banner"));
        Assert.True(Host.Count("Tower festoon") > 0);
        var flowers = Host.Find("Map").transform.Find("Biome_4/Gloom/Temple_Segment/Peak/Wildflowers").GetComponent<SimpleDrawMesh>().drawPools[0].material;
        // The draw pool's material is replaced by a (Winter) copy, and its _Shape texture by one
        // named Winter wildflowers.
        Assert.Equal(("Wildflowers (Winter)", "Winter wildflowers"), (flowers.name, flowers.GetTexture("_Shape").name));
        // The temple's route lays piles on the temple model and on its stairs.
        MapHandler.JumpToSegment(Segment.Kiln);
        // Steps 240 frames after the jump before it reads WinterPiles.State, and then keeps only
        // the piles of segment 6.
        Engine.Step(240);
        // Each pile casts down 2 units from 1 unit above itself, so only a collider within 1 unit
        // below the pile counts. A miss gives an empty name.
        var on = WinterPiles.State.piles.Where(p => p.segment == 6).Select(p => Physics.Raycast(p.position + Vector3.up, Vector3.down, out var hit, 2) ? hit.collider.name : "").ToList();
        Assert.Contains("Temple_Model", on);
        Assert.Contains("Stairs", on);
        Host.Clean();
    }

    [Fact]
    public void ScoutWalkingOnSnowLeavesPrintsAndSnowyFootsteps()
    {
        Begin(WinterFeatures.SnowTerrain | WinterFeatures.ScoutTracks, "Level_0");
        var scout = Character.localCharacter;
        var terrain = R("Biome_3/Mesa/Terrain");
        var snow = terrain.sharedMaterial;
        // Starts at segment 2's reconnect spawn. lastSurface below shows that the steps land on
        // the mesa's snowy terrain.
        scout.transform.position = MapHandler.Instance.segments[2].reconnectSpawnPos.position;
        // Euler(-25, 0, 0) tilts forward 25 degrees upward. At 4/60 per frame, 120 frames cover 8
        // units: about 7.25 ahead and 3.4 up.
        var step = Quaternion.Euler(-25, 0, 0) * Vector3.forward * (4f / 60);
        var feet = scout.GetComponentInChildren<FootStepPlayer>();
        for (int i = 0; i < 120; i++)
        {
            scout.transform.position += step;
            // Plays a footstep every 15 frames, starting at i = 0, so eight in all.
            if (i % 15 == 0) feet.PlayStep();
            Engine.Step();
        }
        var prints = Host.Find("Scout tracks");
        Assert.True(prints.GetComponent<MeshRenderer>().enabled);
        // Each print takes six indices, so 36 or more means at least six prints.
        Assert.True(prints.GetComponent<MeshFilter>().sharedMesh.GetSubMesh(0).indexCount >= 6 * 6);
        // The footstep reads the snowy surface's name without giving the terrain its own material copy.
        Assert.Equal("M_DesertSand-snow (Instance)", feet.lastSurface);
        Assert.Same(snow, terrain.sharedMaterial);
        Host.Clean();
    }

    /// <summary>
    /// Builds a snowball from the 0_Items/Snowball resource and gives it a collision made by hand,
    /// with contacts copies of one contact point. It then runs ProcessLastCollision directly, so
    /// physics plays no part. With contacts at 0 the collision has no points at all.
    /// </summary>
    static Snowball.ContactType Throw(Collider ground, Vector3 point, Vector3 normal, int contacts = 1)
    {
        var ball = Object.Instantiate((GameObject)Resources.Load("0_Items/Snowball")).GetComponent<Snowball>();
        ball._unprocessedContact = new Collision { collider = ground, contacts = Enumerable.Repeat(new ContactPoint { point = point, normal = normal }, contacts).ToArray() };
        ball.ProcessLastCollision();
        return ball.lastContact;
    }

    [Fact]
    public void SnowballFindsSnowOnlyOnPaintedGroundClearOfLavaAndNotTooSteep()
    {
        Begin(WinterFeatures.SnowTerrain, "Level_0");
        var mesa = R("Biome_3/Mesa/Terrain");
        var summit = R("Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant/Summit ground").GetComponent<Collider>();
        var up = mesa.transform.up;
        Assert.Equal(Snowball.ContactType.GROUND_AS_SNOW, Throw(mesa.GetComponent<Collider>(), mesa.transform.position, up));
        // The same point with a normal whose y is only 0.4 (not normalised) is too steep and
        // counts as rock.
        Assert.Equal(Snowball.ContactType.ROCK, Throw(mesa.GetComponent<Collider>(), mesa.transform.position, new Vector3(0.9f, 0.4f, 0)));
        // Beach terrain is not painted with snow, so even a flat hit there is rock.
        Assert.Equal(Snowball.ContactType.ROCK, Throw(R("Biome_1/Beach/Terrain").GetComponent<Collider>(), R("Biome_1/Beach/Terrain").transform.position, up));
        // A collision with no contact points gives AIR, even on snowy ground.
        Assert.Equal(Snowball.ContactType.AIR, Throw(mesa.GetComponent<Collider>(), mesa.transform.position, up, 0));
        // The summit's snowy faces lie east of the lava; the faces the lava reaches stay rock.
        Assert.Equal(Snowball.ContactType.GROUND_AS_SNOW, Throw(summit, GameHost.Summit + Vector3.right * 10, Vector3.up));
        // The left side is the part the lava reaches.
        Assert.Equal(Snowball.ContactType.ROCK, Throw(summit, GameHost.Summit + Vector3.left * 10, Vector3.up));
        Host.Clean();
    }

    /// <summary>
    /// Makes a hit at the renderer's origin on its collider. slope is the normal's y, and z makes
    /// the normal unit length: slope 0.6 gives (0, 0.6, 0.8). face becomes triangleIndex.
    /// </summary>
    static RaycastHit Hit(MeshRenderer r, float slope, int face = 0) =>
        new RaycastHit { collider = r.GetComponent<Collider>(), point = r.transform.position, normal = new Vector3(0, slope, Mathf.Sqrt(1 - slope * slope)), triangleIndex = face };

    [Fact]
    public void TracksTakeNativeFrostPaintedSlopesAndCitadelRoofs()
    {
        Begin(WinterFeatures.SnowTerrain | WinterFeatures.ExpandedBiomes, "Level_3");
        // Native alpine ice holds prints up to its own slope (.554), also once the game made it an instance; never winter-only.
        var ice = R("Biome_3/Alpine/Terrain");
        // Reading .material gives the renderer its own instance of the ice material, and the
        // checks below must still recognise it.
        _ = ice.material;
        TrackSurface.ForgetContacts();
        RaycastHit hit = Hit(ice, 0.6f), steep = Hit(ice, 0.55f), only = Hit(ice, 0.9f);
        // 0.6 is above the ice's .554 and holds, and 0.55 is just under it. The TryContact call
        // with true asks for a winter-only surface, which native ice never is.
        Assert.Equal((true, false, false), (SnowSurfaces.TryTrackContact(ref hit), SnowSurfaces.TryTrackContact(ref steep), TrackSurface.TryContact(ref only, true)));
        // Each part of a painted mesh keeps its own slope: faces 0-99 basalt (.982), 100-139 summit rock (.736), none past 139.
        var ledge = R("Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant/Basalt ledge");
        RaycastHit basalt = Hit(ledge, 0.9f, 99), rock = Hit(ledge, 0.9f, 120), past = Hit(ledge, 0.9f, 140);
        // Face 99 is basalt and 0.9 is under .982, so it fails. Face 120 is summit rock and 0.9 is
        // over .736, so it holds. Face 140 is past the last part and fails.
        Assert.Equal((false, true, false), (SnowSurfaces.TryTrackContact(ref basalt), SnowSurfaces.TryTrackContact(ref rock), SnowSurfaces.TryTrackContact(ref past)));
        // Painted forest rock holds up to .736.
        var roots = R("Biome_2/Roots/Terrain");
        RaycastHit flat = Hit(roots, 0.75f), slope = Hit(roots, 0.7f);
        // 0.75 is over .736 and holds; 0.7 is under it and fails.
        Assert.Equal((true, false), (SnowSurfaces.TryTrackContact(ref flat), SnowSurfaces.TryTrackContact(ref slope)));
        // On the citadel's battlements only the snowed roof faces hold, lifted to the snow's top.
        var exit = R("Biome_4/Gloom/Temple_Segment/Central Tower Exit/Central Tower exit");
        // Both hits have a flat normal (0, 1, 0), so only the face index separates a roof face (0)
        // from a side face (2).
        RaycastHit roof = Hit(exit, 1), side = Hit(exit, 1, 2);
        Assert.Equal((true, false), (SnowSurfaces.TryTrackContact(ref roof), SnowSurfaces.TryTrackContact(ref side)));
        // TryTrackContact takes the hit by ref and moves its point up to the exit's y plus
        // CitadelDressing.RoofSnowHeight.
        Assert.Equal(exit.transform.position.y + CitadelDressing.RoofSnowHeight, roof.point.y, 4);
        Host.Clean();
    }

    [Fact]
    public void ThemeSwapIsCoatedAgainAndRestoredToTheNewTheme()
    {
        Begin(WinterFeatures.SnowTerrain, "Level_1");
        var roots = R("Biome_2/Roots/Terrain");
        var snowy = roots.sharedMaterial;
        // A purple theme on the game's rock shader, standing as a new theme for the roots.
        var purple = new Material(Shader.Find("W/Peak_Rock")) { name = "M_Forest_rock_purple" };
        var swapper = roots.transform.parent.gameObject.AddComponent<ChildMaterialSwapper>();
        swapper.themes = new[] { purple };
        // With a single theme, ApplyRandomTheme can only pick purple. Two frames later the terrain
        // holds the very same snowy instance again, not a new copy.
        swapper.ApplyRandomTheme();
        Engine.Step(2);
        Assert.Same(snowy, roots.sharedMaterial);
        PhotonNetwork.OfflineMode = false;
        Engine.Step(30);
        // After leaving the room, the restore gives the theme that was swapped in, not the
        // material from before the swap.
        Assert.Same(purple, roots.sharedMaterial);
        Host.Clean();
    }

    [Fact]
    public void LavaHighWaterKeepsTheSurfaceOffsetAndRoundsTheTideUp()
    {
        // No features and no scene: the volcano below is built by hand.
        Host.Start();
        var volcano = new GameObject("Volcano").transform;
        // One flat triangle spanning -1 to 1 in x and z at height 0. It sets each surface's
        // footprint, and its y range adds nothing to the surface's height.
        var flat = new Mesh { vertices = new[] { new Vector3(-1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1) }, triangles = new[] { 0, 1, 2 } };
        flat.RecalculateBounds();
        GameObject Surface(Transform parent, float y)
        {
            var go = new GameObject("Surface", typeof(MeshFilter), typeof(MeshRenderer), typeof(Lava));
            go.transform.SetParent(parent);
            go.transform.position = Vector3.up * y;
            go.GetComponent<MeshFilter>().sharedMesh = flat;
            return go;
        }
        // One river and one kiln LavaRising, each with its lava root at 10, its surface at 12 and
        // its top at 50.
        foreach (var kind in new[] { LavaRising.RisingFieldType.RiverDeathMountain, LavaRising.RisingFieldType.Kiln })
        {
            var rising = new GameObject("River", typeof(LavaRising)).GetComponent<LavaRising>();
            rising.transform.SetParent(volcano);
            rising.risingFieldType = kind;
            rising.lava = new GameObject("Lava");
            rising.lava.transform.position = Vector3.up * 10;
            Surface(rising.lava.transform, 12);
            rising.topTransform = new GameObject("Top").transform;
            rising.topTransform.position = Vector3.up * 50;
        }
        var tide = Surface(volcano, 3);
        tide.AddComponent<LavaTides>();
        var clip = new AnimationClip { name = "LavaRiseAndFall" };
        clip.SetCurve("", typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0, 3, 0, 0), new Keyframe(1, 12.34f, 0, 0), new Keyframe(2, 3, 0, 0)));
        // The tide's curve rises from 3 to a crest of 12.34 at one second and falls back by two
        // seconds.
        tide.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        var flood = new LavaFloodplain(volcano);
        // A surface 2 above its lava root, with the top at 50, floods to 52; the tide's crest 12.34 rounds up to 12.4; kiln lava is no river.
        Assert.Equal(new[] { 52f, 12.4f }, flood.Areas.Select(a => Mathf.Round(a.Max.y * 1000) / 1000));
        // The box at (0, 20, 0) spans x -0.5 to 0.5, inside the river's x range of -1 to 1 and
        // below 52, so it is covered.
        Assert.True(flood.Covers(new Bounds(Vector3.up * 20, Vector3.one)));
        // Centred at x 1, the box reaches 1.5, past the surface's edge, so it is not covered.
        Assert.False(flood.Covers(new Bounds(new Vector3(1, 20, 0), Vector3.one)));
        // The box still overlaps in x, and the area reaches at least down to -99.5, so the two
        // intersect.
        Assert.True(flood.Intersects(new Bounds(new Vector3(1, -100, 0), Vector3.one)));
        // At y 53 the box spans 52.5 to 53.5, wholly above the 52 high water.
        Assert.False(flood.Intersects(new Bounds(Vector3.up * 53, Vector3.one)));
        // Ground of more than 65535 vertices, one face under the lava and one clear of it, splits with all its positions.
        var points = new Vector3[70000];
        // Face 0-1-2 sits around the origin, inside the lava's footprint. Face 3-4-5 sits at x and
        // z 5 to 6, clear of it. All other vertices stay at zero and are used by no face.
        points[1] = Vector3.forward; points[2] = Vector3.right;
        points[3] = new Vector3(5, 0, 5); points[4] = new Vector3(5, 0, 6); points[5] = new Vector3(6, 0, 5);
        var ground = new GameObject("Ground", typeof(MeshFilter), typeof(MeshRenderer));
        // 70000 vertices are past the 65535 that 16-bit indices can reach, so the mesh needs
        // IndexFormat.UInt32.
        var wide = ground.GetComponent<MeshFilter>().sharedMesh = new Mesh { indexFormat = IndexFormat.UInt32, vertices = points, triangles = new[] { 0, 1, 2, 3, 4, 5 } };
        wide.RecalculateBounds();
        var rock = new Material(Shader.Find("W/Peak_Rock"));
        // The rock material is the native one, and a copy of it stands as the snow material.
        Assert.True(LavaSnowMesh.TrySplit(ground.GetComponent<MeshRenderer>(), flood, new[] { rock }, new[] { new Material(rock) }, out _, out Mesh split, out _, out _));
        Assert.Equal(70000, split.vertexCount);
        Host.Clean();
    }

    [Fact]
    public void NoPrintsOnBareGroundPalmsAtALedgeClearedOnANewSegment()
    {
        Begin(WinterFeatures.SnowTerrain | WinterFeatures.ScoutTracks, "Level_0");
        var scout = Character.localCharacter;
        // Segment 1's spawn, where 60 frames of climbing walk cross ground with no snow, so no
        // tracks object is made.
        scout.transform.position = MapHandler.Instance.segments[1].reconnectSpawnPos.position;
        for (int i = 0; i < 60; i++)
        {
            scout.transform.position += Quaternion.Euler(-25, 0, 0) * Vector3.forward * (4f / 60);
            Engine.Step();
        }
        Assert.Null(Host.Find("Scout tracks"));
        scout.transform.position = MapHandler.Instance.segments[2].reconnectSpawnPos.position;
        Engine.Step(10);
        // Finds the terrain up to 3 units below the scout to serve as the ledge hit for the
        // fall-damage check.
        Physics.Raycast(scout.Center, Vector3.down, out var ledge, 3f, HelperFunctions.terrainMapMask);
        scout.data.isClimbing = true;
        scout.data.climbNormal = Vector3.back;
        Engine.Step(10);
        // Climbing on a wall facing back, then the fall check at the ledge and stopping the climb,
        // is what lays the palm prints.
        scout.refs.climbing.CheckFallDamage(ledge);
        scout.refs.climbing.StopClimbingRpc(0);
        Engine.Step(10);
        // Two prints of six indices each.
        Assert.Equal(2 * 6, Host.Find("Scout tracks").GetComponent<MeshFilter>().sharedMesh.GetSubMesh(0).indexCount);
        MapHandler.JumpToSegment(Segment.Desert);
        Engine.Step(2);
        // Jumping to the Desert segment removes the tracks object within two frames.
        Assert.Null(Host.Find("Scout tracks"));
        Host.Clean();
    }
}
