// Stand-in for the game's prefabs and scene content, built in code from what the plugin looks for: not the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using StandIn;

public static partial class GameHost
{
    static readonly Dictionary<string, Material> mats = new();
    static Mesh box, quad;

    // The game's shaders: items and props, and rock, whose materials carry the amount of their top colour (none here).
    const string ItemShader = "W/Character", RockShader = "W/Peak_Rock";

    static Material Mat(string name, string shader = ItemShader)
    {
        if (mats.TryGetValue(name, out var m) && m) return m;
        m = mats[name] = new Material(Shader.Find(shader)) { name = name };
        if (shader == RockShader) m.SetFloat("_TopColorAmount", 0);
        return m;
    }

    static Mesh Box()
    {
        if (box) return box;
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        foreach (var f in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
        {
            Vector3 a = Vector3.Cross(f, Mathf.Abs(f.y) > 0 ? Vector3.forward : Vector3.up), b = Vector3.Cross(f, a);
            int i = v.Count;
            for (int k = 0; k < 4; k++)
            {
                float s = k == 1 || k == 2 ? 1 : -1, r = k >= 2 ? 1 : -1;
                v.Add((f + a * s + b * r) * 0.5f); n.Add(f); uv.Add(new Vector2(s * 0.5f + 0.5f, r * 0.5f + 0.5f));
            }
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        box = new Mesh { name = "Cube", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
        box.RecalculateBounds();
        return box;
    }

    // The engine's built-in cylinder: radius 0.5, height 2, 12 sides, open ends.
    static Mesh Cylinder()
    {
        // Unity's built-in cylinder mesh has UV coordinates, but this one sets none. Unlike the
        // box and the quad, it is not cached, so every call builds a new mesh.
        var v = new Vector3[26]; var n = new Vector3[26]; var t = new List<int>();
        for (int i = 0; i <= 12; i++)
        {
            float a = i * Mathf.PI / 6;
            n[2 * i] = n[2 * i + 1] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            v[2 * i] = n[2 * i] * 0.5f + Vector3.down; v[2 * i + 1] = n[2 * i] * 0.5f + Vector3.up;
            if (i < 12) t.AddRange(new[] { 2 * i, 2 * i + 1, 2 * i + 3, 2 * i, 2 * i + 3, 2 * i + 2 });
        }
        var m = new Mesh { name = "Cylinder", vertices = v, normals = n, triangles = t.ToArray() };
        m.RecalculateBounds();
        return m;
    }

    // A unit square in the XZ plane facing up; terrain scales it.
    static Mesh Quad()
    {
        if (quad) return quad;
        quad = new Mesh
        {
            name = "Terrain", vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) },
            normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up }, uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
        };
        quad.RecalculateBounds();
        return quad;
    }

    // The object at a path under parent (a new root when parent is null), made as needed.
    static GameObject At(Transform parent, string path, params Type[] components)
    {
        Transform t = parent;
        foreach (var part in path.Split('/'))
        {
            Transform next = t ? t.Find(part) : null;
            if (!next) { next = new GameObject(part).transform; if (t) next.SetParent(t, false); }
            t = next;
        }
        foreach (var c in components) if (!t.GetComponent(c)) t.gameObject.AddComponent(c);
        return t.gameObject;
    }

    static MeshRenderer Model(Transform parent, string path, string material, float size = 0.3f, string shader = ItemShader)
    {
        var go = At(parent, path, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.localScale = Vector3.one * size;
        go.GetComponent<MeshFilter>().sharedMesh = Box();
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = Mat(material, shader);
        return r;
    }

    static readonly (string prefab, string label, string[] parts)[] stock =
    {
        ("TrailMix", "Trail Mix", new[] { "TrailMix" }),
        ("Snowball", "Snowball", new[] { "View/Snowball" }),
        ("BingBong_Prop Variant", "Bing Bong", new[] { "Holder/Bing Bong Plush/Cube", "Holder/Bing Bong Plush/Lip Top", "Holder/Bing Bong Plush/Lip Bottom" }),
        ("AncientIdol", "Ancient Idol", new[] { "Bing Bong statue/Cube" }),
        ("Marshmallow", "Marshmallow", new[] { "Marshmallow (1)" }),
        ("Winterberry Orange", "Winterberry", new[] { "Yuzu Berry/Leaves.001", "Yuzu Berry/Berry" }),
        ("Winterberry Yellow", "Winterberry", new[] { "Yuzu Berry/Leaves.001", "Yuzu Berry/Berry" }),
        ("Compass", "Compass", new[] { "Compass", "Hand_L", "Hand_R" }),
        ("Item_Coconut", "Coconut", new[] { "Coconut" }),
        ("RopeSpool", "Rope Spool", new[] { "Spool" }),
        ("ChainShooter", "Chain Launcher", new[] { "RopeCannon (1)/GunBody", "Chain/Rope" }),
        ("Fannypack", "Fannypack", new[] { "Held", "Ground" }),
        ("Backpack", "Backpack", new[] { "Held", "Ground" }),
        ("Gem", "Gem", new[] { "Cube (2)" }),
    };

    // Registers the game's prefabs (items, luggage, the rope anchor) and sets the scene builder.
    public static void Install()
    {
        Engine.BuildingAssets = true;
        try
        {
            Zorro.Core.SingletonAsset<ItemDatabase>.Instance = new ItemDatabase();
            LootData.AllSpawnWeightData = new();
            Engine.ResourceAssets["Cylinder.fbx"] = Cylinder();
            var rope = At(null, "Rope", typeof(PhotonView), typeof(Rope), typeof(RopeBoneVisualizer));
            rope.GetComponent<RopeBoneVisualizer>().ropeMaterial = Mat("M_Rope");
            At(rope.transform, "RopeMesh", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMaterial = Mat("M_Rope");
            ushort id = 1;
            foreach (var (name, label, parts) in stock)
            {
                bool pack = name.EndsWith("pack");
                var go = new GameObject(name, typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemImpactSFX), typeof(LootData));
                foreach (var p in parts) Model(go.transform, p, name == "Snowball" ? "M_Snow" : "M_" + name);
                Item item = pack ? go.AddComponent<Backpack>() : go.AddComponent<Item>();
                item.itemID = id++;
                item.UIData.itemName = label;
                item.UIData.icon = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name + " icon" };
                item.mainRenderer = go.GetComponentInChildren<MeshRenderer>(true);
                if (pack) { var b = (Backpack)item; b.heldMesh = go.transform.Find("Held").gameObject; b.groundMesh = go.transform.Find("Ground").gameObject; if (name == "Fannypack") { b.slotCount = 3; b.backpackType = BackpackSlot.BackpackType.Fannypack; } At(go.transform, "Visuals", typeof(BackpackVisuals)); }
                switch (name)
                {
                    case "TrailMix":
                        go.transform.Find("TrailMix").gameObject.AddComponent<MeshCollider>().sharedMesh = Box();
                        var food = go.AddComponent<Action_RestoreHunger>();
                        food.restorationAmount = 0.1f; food.OnConsumed = true;
                        go.AddComponent<Action_Consume>().OnCastFinished = true;
                        var boost = go.AddComponent<Action_GiveExtraStamina>();
                        boost.amount = 0.1f; boost.OnConsumed = true;
                        item.usingTimePrimary = 1.2f;
                        item.canUseOnFriend = true;
                        break;
                    case "Snowball": go.AddComponent<Snowball>(); break;
                    case "Marshmallow": Mat("M_Marshmallow").SetTexture("_BaseTexture", new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "T_Marshmallow" }); break;
                    case "Gem": var warp = go.AddComponent<Action_WarpToBiome>(); warp.segmentToWarpTo = Segment.TheSummit; warp.OnCastFinished = true; break;
                    case "Item_Coconut": go.AddComponent<Bonkable>().item = item; break;
                    case "RopeSpool":
                        var spool = go.AddComponent<RopeSpool>();
                        spool.item = item; spool.ropePrefab = rope; spool.ropeSpoolTf = go.transform.Find("Spool");
                        break;
                    case "ChainShooter":
                        var gun = go.AddComponent<VineShooter>();
                        gun.item = item; gun.disableOnFire = go.transform.Find("Chain").gameObject;
                        gun.vinePrefab = At(null, "ChainShootable", typeof(PhotonView), typeof(JungleVine), typeof(SpawnedVine));
                        gun.vinePrefab.GetComponent<SpawnedVine>().vineRenderer = Model(gun.vinePrefab.transform, "Mesh", "M_Chain", 1);
                        break;
                }
                Engine.ResourceAssets["0_Items/" + name] = go;
                ItemDatabase.Add(item);
                if (name != "Gem") foreach (var pool in new[] { (SpawnPool)1024, (SpawnPool)2048 })
                    (LootData.AllSpawnWeightData.TryGetValue(pool, out var table) ? table : LootData.AllSpawnWeightData[pool] = new())[item.itemID] = 10;
            }
            foreach (var (name, pool) in new[] { ("LuggageSmall", 1024), ("LuggageBig", 2048), ("LuggageEpic", 4096) })
            {
                var go = new GameObject(name, typeof(PhotonView));
                Luggage(go.transform, name);
                var bag = go.AddComponent<Luggage>();
                bag.spawnPool = (SpawnPool)pool;
                bag.spawnSpots = new[] { At(go.transform, "SpawnSpot").transform };
                bag.spawnSpots[0].localPosition = Vector3.up * 0.5f;
                Engine.ResourceAssets["0_Items/" + name] = go;
            }
            var anchor = At(null, "RopeAnchorWithRope", typeof(PhotonView), typeof(RopeAnchor), typeof(Rope), typeof(RopeBoneVisualizer));
            anchor.GetComponent<RopeAnchor>().anchorPoint = At(anchor.transform, "AnchorPoint").transform;
            anchor.GetComponent<RopeBoneVisualizer>().ropeMaterial = Mat("M_Rope");
            anchor.GetComponent<RopeBoneVisualizer>().StartTransform = anchor.transform;
            Engine.ResourceAssets["RopeAnchorWithRope"] = anchor;
            Amulets();
        }
        finally { Engine.BuildingAssets = false; }
        Engine.ScenePopulator = Populate;
    }

    // A case's shell as the game models it: a body with lid and hardware.
    static void Luggage(Transform root, string name)
    {
        Model(root, "luggage", "M_" + name, 1);
        foreach (var part in new[] { "luggage/Lid", "luggage/Handle", "luggage/Clasps", "luggage/brackets" }) Model(root, part, "M_" + name, 0.5f);
    }

    static void Populate(Scene scene)
    {
        string name = scene.name;
        var cam = At(null, "MainCamera", typeof(Camera), typeof(MainCamera));
        cam.tag = "MainCamera";
        if (name is "Title" or "MainMenu") { Title(); return; }
        if (name != "Airport" && name != "WilIsland" && !name.StartsWith("Level_")) return;
        if (!PhotonNetwork.InRoom) PhotonNetwork.OfflineMode = true;
        At(null, "GAME", typeof(RunManager), typeof(DayNightManager), typeof(Interaction), typeof(SpecialDayManager), typeof(GUIManager), typeof(Customization));
        At(null, "NetworkConnector", typeof(NetworkConnector));
        var map = At(null, "Map").transform;
        if (name == "Airport") Airport(map); else Level(map, name);
        Scout(name == "Airport" ? new Vector3(0, 1, 0) : MapHandler.Instance.segments[0].reconnectSpawnPos.position);
        Hud();
        var master = At(null, "Scoutmaster", typeof(PhotonView), typeof(Scoutmaster));
        ScoutmasterRig(At(master.transform, "ScoutMaster").transform, "Body");
        master.transform.position = new Vector3(0, -500, 0);
    }

    static void Title()
    {
        var canvas = At(null, "Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.layer = 5; // UI
        At(canvas.transform, "Vignette", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        var menu = At(canvas.transform, "MainMenu", typeof(RectTransform));
        var page = At(menu.transform, "MainPage", typeof(RectTransform));
        foreach (var r in new[] { menu, page }) { var rt = (RectTransform)r.transform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; }
        At(null, "EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        UnityEngine.UI.Button Button(string label)
        {
            var b = At(page.transform, "Buttons/" + label, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            At(b.transform, "Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>().text = label;
            return b.GetComponent<UnityEngine.UI.Button>();
        }
        UnityEngine.UI.Button play = Button("Play"), quit = Button("Quit"), credits = Button("Credits");
        var nav = UnityEngine.UI.Navigation.Mode.Explicit;
        play.navigation = new UnityEngine.UI.Navigation { mode = nav, selectOnDown = quit };
        quit.navigation = new UnityEngine.UI.Navigation { mode = nav, selectOnUp = play, selectOnDown = credits };
        credits.navigation = new UnityEngine.UI.Navigation { mode = nav, selectOnUp = quit };
        page.AddComponent<MainMenuMainPage>().m_quitButton = quit;
        menu.AddComponent<MainMenuPageHandler>();
    }

    static void Airport(Transform map)
    {
        var room = At(map, "BL_Airport").transform;
        foreach (var marker in new[] { "LuggageSmall", "LuggageBig", "LuggageBig (1)", "LuggageEpic" })
        {
            var t = At(room, marker).transform;
            t.localPosition = new Vector3(room.childCount * 2, 0, 4);
            Luggage(t, marker.Split(' ')[0]);
        }
        Model(map, "Photobooth", "M_Photobooth", 2);
        Model(map, "Climbing Wall/Climbing wall", "Climbing Wall", 3);
        Ground(map, "Floor", "M_Airport_Floor", Vector3.zero, Quaternion.identity, 100, 100);
        var zone = At(null, "SpecialDay Airport", typeof(SpecialDayZone)).GetComponent<SpecialDayZone>();
        zone.specialLight = At(zone.transform, "Special Light", typeof(Light)).GetComponent<Light>();
        zone.bounds = new Bounds(Vector3.zero, Vector3.one * 60);
        zone.outerBounds = new Bounds(Vector3.zero, Vector3.one * 70);
        SpecialDayManager.instance.AddZone(zone);
        Spawn("BingBong_Prop Variant", new Vector3(3, 1, 2));
        var myres = At(null, "scoutmaster Myres");
        ScoutmasterRig(myres.transform, "Legs");
    }

    // A live copy of a stock item, lying on the ground as a room object would.
    static Item Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate((GameObject)Engine.ResourceAssets["0_Items/" + prefab], position, Quaternion.identity).GetComponent<Item>();

    static MeshCollider Ground(Transform parent, string path, string material, Vector3 position, Quaternion rotation, float width, float length)
    {
        var go = At(parent, path, typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        go.layer = HelperFunctions.TerrainLayer;
        go.transform.SetPositionAndRotation(position, rotation);
        go.transform.localScale = new Vector3(width, 1, length);
        go.GetComponent<MeshFilter>().sharedMesh = Quad();
        go.GetComponent<MeshRenderer>().sharedMaterial = Mat(material, RockShader);
        var c = go.GetComponent<MeshCollider>();
        c.sharedMesh = Quad();
        return c;
    }

    // The run's map: one segment per biome along a slope rising 25 degrees towards +z, each with its
    // terrain, campfire and luggage, then the void at the peak. Odd levels climb the Roots and the Alpine;
    // from Level_2 on, the Gloom's swamp is the Volcano segment and its temple the Kiln.
    static void Level(Transform map, string name)
    {
        int variant = int.TryParse(name.Substring(name.IndexOf('_') + 1), out int n) ? n : 0;
        bool gloom = variant >= 2;
        var handler = map.gameObject.AddComponent<MapHandler>();
        MapHandler.Instance = handler;
        var slope = Quaternion.Euler(-25, 0, 0);
        var layout = new (string path, Segment seg, Biome.BiomeType biome, Vector3 centre, string ground)[]
        {
            ("Biome_1/Beach", Segment.Beach, Biome.BiomeType.Shore, new(2.9f, 841, -435), "M_Rock"),
            (variant % 2 == 0 ? "Biome_2/Tropics" : "Biome_2/Roots", Segment.Alpine, variant % 2 == 0 ? Biome.BiomeType.Tropics : Biome.BiomeType.Roots, new(2.9f, 720, 166), "M_Forest_rock"),
            (variant % 2 == 0 ? "Biome_3/Mesa" : "Biome_3/Alpine", Segment.Desert, variant % 2 == 0 ? Biome.BiomeType.Desert : Biome.BiomeType.Alpine, new(2.9f, 1092, 725), variant % 2 == 0 ? "M_DesertSand" : "M_Rock_ice"),
            (gloom ? "Biome_4/Gloom/Swamp_Segment" : "Biome_4/Caldera", Segment.Caldera, gloom ? Biome.BiomeType.Gloom : Biome.BiomeType.Caldera, new(2.9f, 1300, 1300), gloom ? "M_SwampRock_Swampy" : "M_Rock_Volcano"),
            (gloom ? "Biome_4/Gloom/Temple_Segment" : "Biome_4/Caldera/Volcano", Segment.Kiln, gloom ? Biome.BiomeType.Gloom : Biome.BiomeType.Caldera, new(2.9f, 1500, 1700), gloom ? "M_Rock" : "M_Rock_Volcano"),
            ("VOID/Beach/Beach_Segment", Segment.Peak, Biome.BiomeType.Shore, new(2.9f, 1800, 2100), "M_Petrified_Stone"),
        };
        var segments = new List<MapHandler.MapSegment>();
        foreach (var (path, seg, biome, centre, ground) in layout)
        {
            var parent = At(map, path, typeof(Biome));
            parent.GetComponent<Biome>().biomeType = biome;
            Vector3 down = slope * Vector3.down, along = slope * Vector3.forward;
            // Terrain 60 units below the piles' search plane, so their rays meet it.
            Vector3 floor = centre + (Quaternion.Euler(65, 0, 0) * Vector3.forward) * 60f;
            Ground(parent.transform, seg == Segment.Peak ? "Ground" : "Terrain", ground, floor, slope, 260, 900);
            Terrace(parent.transform, ground, floor);
            var spawn = At(parent.transform, "Spawn").transform;
            spawn.position = floor - along * 400 - down * 0.2f;
            var fire = At(parent.transform, "Campfire", typeof(PhotonView), typeof(Campfire));
            fire.transform.position = floor + along * 400 - down * 0.2f;
            if (seg == Segment.Beach) fire.GetComponent<Campfire>().state = Campfire.FireState.Lit;
            Spawn("Marshmallow", fire.transform.position + Vector3.right * 2);
            if (seg == Segment.Kiln) Spawn("AncientIdol", fire.transform.position + Vector3.left * 3);
            if (seg == Segment.Kiln) AncientCase(parent.transform, fire.transform.position + Vector3.right * 6);
            for (int i = 0; i < 3; i++)
            {
                var bag = UnityEngine.Object.Instantiate((GameObject)Engine.ResourceAssets[i == 2 ? "0_Items/LuggageBig" : "0_Items/LuggageSmall"], parent.transform, false);
                bag.name = i == 2 ? "LuggageBig" : i == 0 ? "LuggageSmall" : "LuggageSmall (" + i + ")";
                bag.transform.position = floor + along * (i * 150 - 150) + Vector3.right * 20 - down * 0.3f;
                bag.SetActive(true);
            }
            segments.Add(new MapHandler.MapSegment { _biome = biome, _segmentParent = parent, _segmentCampfire = fire, reconnectSpawnPos = spawn });
            handler.biomes.Add(biome);
        }
        At(map, "Biome_4/Caldera/VolcanoModel/VolcanoModel", typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = Mat("M_Volcano");
        Biomes(map, variant);
        handler.segments = segments.ToArray();
        handler.respawnThePeak = segments[5].reconnectSpawnPos;
        // The void (at the peak) with its statue, and the ending.
        var peak = segments[5].segmentParent;
        var voidBiome = At(map, "VOID", typeof(Peak.VoidBiome)).GetComponent<Peak.VoidBiome>();
        voidBiome.segment = segments[5];
        voidBiome.spawnPoints = new[] { segments[5].reconnectSpawnPos };
        var statue = At(peak.transform, "Soul Statue", typeof(PhotonView), typeof(Peak.ScoutStatue)).GetComponent<Peak.ScoutStatue>();
        statue.transform.position = segments[5].segmentCampfire.transform.position + Vector3.right * 10;
        Model(statue.transform, "Mesh", "M_Statue", 2);
        for (int i = 0; i < 4; i++) statue.amuletObjects[i] = Model(statue.transform, "Mesh/Amulet " + i, "M_Amulet").gameObject;
        statue.gemSpot = At(statue.transform, "GemSpot").transform;
        statue.gemPrefab = (GameObject)Engine.ResourceAssets["0_Items/Gem"];
        Void(peak.transform, statue.transform);
        var ending = At(map, "Peak", typeof(PeakHandler)).GetComponent<PeakHandler>();
        ending.transform.position = statue.transform.position + Vector3.forward * 30;
        var seq = At(ending.transform, "PeakSequence", typeof(PhotonView), typeof(PeakSequence));
        var sequence = seq.GetComponent<PeakSequence>();
        sequence.ropeSpawnPoint = At(seq.transform, "Heli/RopeSpawn").transform;
        Model(seq.transform, "Heli/Helicopter/Body", "M_Helicopter", 4);
        sequence.ropeAnchorWithRopePref = (GameObject)Engine.ResourceAssets["RopeAnchorWithRope"];
        ending.peakSequence = seq;
        var scouts = At(ending.transform, "Cutscene/Scouts");
        ending.firstCutsceneScout = At(scouts.transform, "Scout", typeof(Animator)).GetComponent<Animator>();
        ending.endCutscene = At(ending.transform, "EndCutscene");
        ending.endCutsceneFinal = At(ending.transform, "EndCutsceneFinal");
        ending.endCutsceneAnimator = At(ending.transform, "Director", typeof(Animator)).GetComponent<Animator>();
        At(ending.endCutsceneAnimator.transform, "MainCamera", typeof(Camera));
        RescueContent(ending, scouts.transform);
        ending.endCutscene.SetActive(false);
        ending.endCutsceneFinal.SetActive(false);
        seq.SetActive(false);
    }

    // The local scout: its player, body parts along the game's bone paths with their colliders, and per-part behaviours.
    static void Scout(Vector3 position)
    {
        var go = new GameObject("Character");
        go.SetActive(false);
        go.layer = HelperFunctions.CharacterLayer;
        go.transform.position = position;
        foreach (var t in new[] { typeof(PhotonView), typeof(CharacterData), typeof(CharacterAfflictions), typeof(CharacterItems), typeof(CharacterMovement), typeof(CharacterClimbing),
            typeof(CharacterRopeHandling), typeof(CharacterVineClimbing), typeof(CharacterInteractible), typeof(CharacterBackpackHandler), typeof(Rigidbody) })
            go.AddComponent(t);
        string torso = "Scout/Armature/Hip/Mid/AimJoint/Torso";
        foreach (var (path, part) in new[] { ("Scout/Armature/Hip", BodypartType.Hip), (torso, BodypartType.Torso), (torso + "/Head", BodypartType.Head),
            (torso + "/S_Shoulder_L/Arm_L", BodypartType.Arm_L), (torso + "/S_Shoulder_R/Arm_R", BodypartType.Arm_R) })
        {
            var bone = At(go.transform, path, typeof(Bodypart), typeof(Rigidbody), typeof(CapsuleCollider));
            bone.GetComponent<Bodypart>().partType = part;
            bone.layer = HelperFunctions.CharacterLayer;
            var limb = bone.GetComponent<CapsuleCollider>();
            (limb.radius, limb.height) = (0.2f, 0.5f);
        }
        go.transform.Find("Scout/Armature/Hip").localPosition = Vector3.up;
        go.transform.Find(torso).localPosition = Vector3.up * 0.5f;
        go.transform.Find(torso + "/Head").localPosition = Vector3.up * 0.5f;
        Model(go.transform, torso + "/Head/HeadMesh", "M_Scout");
        var body = At(go.transform, "Scout/MainMesh", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Box();
        body.sharedMaterial = Mat("M_Scout");
        body.rootBone = go.transform.Find("Scout/Armature/Hip");
        // The body is skinned to the armature's bones (elbows included), each bindpose the body seen from its bone.
        At(go.transform, torso + "/S_Shoulder_L/Arm_L/Elbow_L"); At(go.transform, torso + "/S_Shoulder_R/Arm_R/Elbow_R");
        body.bones = Array.FindAll(body.rootBone.GetComponentsInChildren<Transform>(true), t => !t.GetComponent<Renderer>());
        body.sharedMesh = new Mesh { name = "Scout body", vertices = Box().vertices, triangles = Box().triangles,
            boneWeights = new BoneWeight[Box().vertexCount], bindposes = Array.ConvertAll(body.bones, b => b.worldToLocalMatrix * body.transform.localToWorldMatrix) };
        At(go.transform, "Scout/Sash", typeof(MeshRenderer));
        At(go.transform, "Scout", typeof(CharacterRagdoll), typeof(CharacterVoiceHandler), typeof(FootStepPlayer), typeof(Animator));
        At(go.transform, "Scout/Animations", typeof(CharacterAnimations), typeof(StormAudio)).GetComponent<CharacterAnimations>().stormAudio = go.transform.Find("Scout/Animations").GetComponent<StormAudio>();
        var fanny = At(go.transform, "Scout/Fannypack", typeof(BackpackOnBackVisuals));
        fanny.GetComponent<BackpackOnBackVisuals>().character = go.AddComponent<Character>();
        go.GetComponent<CharacterBackpackHandler>().fannypackVisuals = fanny.GetComponent<BackpackOnBackVisuals>();
        var player = new GameObject("Player");
        player.SetActive(false);
        player.AddComponent<PhotonView>().OwnerActorNr = go.GetComponent<PhotonView>().OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        var character = go.GetComponent<Character>();
        character.player = player.AddComponent<Player>();
        character.player.character = character;
        character.spawnPoint = position;
        player.SetActive(true);
        go.SetActive(true);
    }
}
