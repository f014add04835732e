// Stand-in for the game's biome content that the winter dressing, piles, weather and items search for (the volcano summit
// and its lava river, the caldera's rocks, the gloom with its swamp water and citadel, the void's rocks, the Roots wind and
// the Alpine storm, a beach cliff), built in code from the plugin's paths and material names: not the game.
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

public static partial class GameHost
{
    // Where the summit rock lies; its western half is under the lava river's high water (Summit.y + 1).
    public static readonly Vector3 Summit = new(400, 1700, 1800), Citadel = new(-600, 1300, 1400);

    // A flat square of cells x cells in the XZ plane, facing up, centred on the origin.
    static Mesh Grid(float size, int cells)
    {
        var v = new Vector3[(cells + 1) * (cells + 1)]; var t = new int[cells * cells * 6];
        for (int z = 0, i = 0; z <= cells; z++) for (int x = 0; x <= cells; x++) v[i++] = new Vector3(x * size / cells - size / 2, 0, z * size / cells - size / 2);
        for (int z = 0, k = 0; z < cells; z++) for (int x = 0; x < cells; x++, k += 6)
        {
            int a = z * (cells + 1) + x, b = a + cells + 1;
            t[k] = a; t[k + 1] = b; t[k + 2] = b + 1; t[k + 3] = a; t[k + 4] = b + 1; t[k + 5] = a + 1;
        }
        var m = new Mesh { name = "Grid", vertices = v, triangles = t };
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    // A flight of steps rising towards +z, one unit wide, each 0.5 high and 3 deep: a riser facing down the flight, then its tread.
    static Mesh Steps(int count)
    {
        var v = new List<Vector3>(); var t = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float y0 = i * 0.5f, y1 = y0 + 0.5f, z0 = i * 3, z1 = z0 + 3;
            int k = v.Count;
            v.AddRange(new Vector3[] { new(-0.5f, y0, z0), new(-0.5f, y1, z0), new(0.5f, y1, z0), new(0.5f, y0, z0), new(-0.5f, y1, z1), new(0.5f, y1, z1) });
            t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3, k + 1, k + 4, k + 5, k + 1, k + 5, k + 2 });
        }
        var m = new Mesh { name = "Stairs", vertices = v.ToArray(), triangles = t.ToArray() };
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    // A solid, static piece of the map: a box model with its collider on the terrain layer.
    static MeshRenderer Solid(Transform parent, string path, string material, Vector3 position, Vector3 scale, string shader = RockShader)
    {
        var r = Model(parent, path, material, 0.3f, shader);
        r.gameObject.layer = HelperFunctions.TerrainLayer;
        r.transform.position = position;
        r.transform.localScale = scale;
        if (!r.GetComponent<BoxCollider>()) r.gameObject.AddComponent<BoxCollider>();
        return r;
    }

    static void Wildflowers(Transform parent)
    {
        var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Wildflower atlas" };
        atlas.SetPixels32(new Color32[] { new(50, 200, 60, 255), new(200, 140, 100, 255), new(60, 80, 200, 255), new(0, 0, 0, 0) });
        atlas.Apply();
        var flowers = Mat("Wildflowers");
        flowers.SetTexture("_Shape", atlas);
        At(parent, "Wildflowers", typeof(SimpleDrawMesh)).GetComponent<SimpleDrawMesh>().drawPools = new[] { new DrawPool { material = flowers } };
    }

    static void Biomes(Transform map, int variant)
    {
        // The summit: ground that the lava river half covers, a hold, a basalt block wholly under the lava, its wildflowers
        // (where the Gloom holds the route, the volcano stands beside it).
        var volcano = At(map, "Biome_4/Caldera/Volcano").transform;
        var peak = At(volcano, "Volcano_Segment/Peak_Kiln Variant").transform;
        var ground = At(peak, "Summit ground", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        ground.layer = HelperFunctions.TerrainLayer;
        ground.transform.position = Summit;
        var mesh = Grid(40, 8);
        mesh.UploadMeshData(true);
        ground.GetComponent<MeshFilter>().sharedMesh = ground.GetComponent<MeshCollider>().sharedMesh = mesh;
        ground.GetComponent<MeshRenderer>().sharedMaterial = Mat("M_Rock_Volcano", RockShader);
        Solid(peak, "Rock_Hold1 (1)", "M_Rock", Summit + new Vector3(12, 1, 12), Vector3.one * 2);
        Solid(peak, "Basalt", "M_Basalt", Summit + new Vector3(-10, 0.2f, 0), Vector3.one);
        Wildflowers(peak);
        // A basalt ledge on summit rock: one mesh of two parts, 100 and 40 faces.
        var ledge = At(peak, "Basalt ledge", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        ledge.layer = HelperFunctions.TerrainLayer;
        ledge.transform.position = Summit + new Vector3(30, 0, 30);
        var parts = Grid(10, 10); var faces = parts.triangles;
        parts.subMeshCount = 2; parts.SetTriangles(faces[..300], 0); parts.SetTriangles(faces[300..420], 1);
        ledge.GetComponent<MeshFilter>().sharedMesh = ledge.GetComponent<MeshCollider>().sharedMesh = parts;
        ledge.GetComponent<MeshRenderer>().sharedMaterials = new[] { Mat("M_Basalt", RockShader), Mat("M_Rock_Volcano", RockShader) };
        var river = At(volcano, "Lava River", typeof(LavaRising)).GetComponent<LavaRising>();
        river.lava = At(river.transform, "Lava");
        river.lava.transform.position = Summit;
        river.topTransform = At(river.transform, "Top").transform;
        river.topTransform.position = Summit + Vector3.up;
        var surface = At(river.lava.transform, "Surface", typeof(Lava), typeof(MeshFilter), typeof(MeshRenderer));
        surface.transform.position = Summit + new Vector3(-10, 0, 0);
        surface.transform.localScale = new Vector3(20, 1, 40);
        surface.GetComponent<MeshFilter>().sharedMesh = Quad();
        surface.GetComponent<MeshRenderer>().sharedMaterial = Mat("M_Lava");
        // The caldera's rocks and the run-up to its lava temple, level enough for piles.
        Ground(volcano, "Caldera_Segment/Rocks", "M_Rock_Volcano", Summit + new Vector3(0, -100, -200), Quaternion.identity, 60, 60);
        Ground(volcano, "Caldera_Segment/Entrance/LavaTemple", "M_Rock_Volcano", Summit + new Vector3(0, -90, -260), Quaternion.identity, 20, 20);
        // The void's petrified rocks.
        Solid(map, "VOID/Beach/Beach_Segment/Base Rocks", "M_Petrified_Stone 1", new Vector3(60, 1850, 2100), Vector3.one * 4);
        // A steep cliff face on the map layer beside the beach's spawn, clear of the band the piles search.
        var cliff = Rock(map, "Biome_1/Beach/Cliff", map.Find("Biome_1/Beach/Spawn").position + Vector3.right * 115, new Vector3(6, 40, 12)).transform;
        // A handhold on its face towards the spawn.
        At(cliff, "ClimbHandle", typeof(ClimbHandle)).transform.position = cliff.position + Vector3.left * 3;
        // The weather, each over its segment's ground: the Roots wind with its zone, the Alpine storm.
        bool Wind(string segment, string path)
        {
            var parent = map.Find(segment);
            if (!parent) return false;
            var zone = At(parent, path, typeof(PhotonView), typeof(WindChillZone)).GetComponent<WindChillZone>();
            zone.windZoneBounds = parent.Find("Terrain").GetComponent<Collider>().bounds;
            zone.windZoneBounds.Expand(Vector3.up * 80);
            return true;
        }
        if (Wind("Biome_2/Roots", "Wind/Wind Zone")) At(map, "Biome_2/Roots/Wind", typeof(RootsWind));
        Wind("Biome_3/Alpine", "Snow Storm");
        if (variant < 2) return;
        // The gloom: swamp rocks, water beside the swamp's terrace and willows, the temple, and the citadel with its rooms and peak.
        var gloom = At(map, "Biome_4/Gloom").transform;
        Solid(gloom, "Swamp_Segment/Swamp rock", "M_SwampRock", Citadel + new Vector3(0, 0, -150), Vector3.one * 5);
        var water = Model(gloom, "Swamp_Segment/Misc/WaterHazard_Swamp", "M_Water_Swamp", 1);
        water.transform.position = gloom.Find("Swamp_Segment/Terrace").position + new Vector3(45, 0.5f, 0);
        water.transform.localScale = new Vector3(30, 1, 60);
        var willow = Solid(gloom, "Swamp_Segment/Willow", "M_Willow_Swamp", Citadel + new Vector3(20, 0, -150), Vector3.one * 3, ItemShader);
        willow.sharedMaterial.SetColor("_BaseColor", new Color(0.2f, 0.4f, 0.1f, 0.5f));
        // The temple's model, its top 4 above the approach, and the stairs up to it.
        Rock(gloom, "Gloom Temple/Temple_Model", Citadel + new Vector3(-40, 0, -100), new Vector3(40, 8, 40), "M_Rock 1").gameObject.layer = HelperFunctions.TerrainLayer;
        var stairs = Model(gloom, "Gloom Temple/Stairs", "M_Rock 1", 1, RockShader);
        stairs.gameObject.layer = HelperFunctions.TerrainLayer;
        stairs.transform.position = Citadel + new Vector3(-40, 0, -144);
        stairs.transform.localScale = new Vector3(10, 1, 1);
        stairs.GetComponent<MeshFilter>().sharedMesh = stairs.gameObject.AddComponent<MeshCollider>().sharedMesh = Steps(8);
        var temple = At(gloom, "Temple_Segment").transform;
        var stone = Mat("M_temple_stone_Citadel", RockShader);
        stone.SetTexture("_TopTex", new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Star paving" });
        var exit = Model(temple, "Central Tower Exit/Central Tower exit", "M_temple_stone_Citadel").gameObject;
        exit.layer = HelperFunctions.TerrainLayer;
        exit.transform.position = Citadel;
        exit.transform.localScale = new Vector3(20, 4, 20);
        exit.AddComponent<MeshCollider>().sharedMesh = Box();
        var hall = At(temple, "Central Tower Entrance").transform;
        hall.position = Citadel + new Vector3(-60, 0, 0);
        for (int i = 0; i < 4; i++)
        {
            var side = Quaternion.Euler(0, 90 * i, 0);
            var wall = Solid(hall, "Wall " + i, "M_temple_stone_Citadel", hall.position + side * Vector3.forward * 10 + Vector3.up * 10, new Vector3(20, 30, 1));
            wall.transform.rotation = side;
        }
        Wildflowers(At(temple, "Peak").transform);
    }
}
