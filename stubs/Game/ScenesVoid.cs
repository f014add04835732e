// Stand-in for the game's void (Nadir) scene content and its amulet items, built in code from what the plugin looks for: not the game.
using UnityEngine;
using StandIn;
using Photon.Pun;

public static partial class GameHost
{
    static readonly (string name, string key, string model)[] amulets =
    {
        ("Amulet_DoubleJump", "AMULET_DOUBLEJUMP", "Medallion_Bird"), ("Amulet_InfiniteStam", "AMULET_INFINITESTAM", "Medallion_Goat"),
        ("Amulet_Healing", "AMULET_HEALING", "Medallion_Turtle"), ("Amulet_Clone", "AMULET_CLONE", "Medallion_BingBong"),
    };

    // The four amulets as items (not in any loot pool), each with its medallion model.
    static void Amulets()
    {
        for (int i = 0; i < amulets.Length; i++)
        {
            var go = new GameObject(amulets[i].name, typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider));
            Model(go.transform, amulets[i].model, "M_Amulet");
            var item = go.AddComponent<Item>();
            item.itemID = (ushort)(200 + i);
            item.UIData.itemName = amulets[i].key;
            item.UIData.icon = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = amulets[i].name + " icon" };
            go.AddComponent<AmuletBase>().amuletIndex = i;
            Engine.ResourceAssets["0_Items/" + amulets[i].name] = go;
            ItemDatabase.Add(item);
        }
    }

    static MeshCollider Rock(Transform parent, string path, Vector3 position, Vector3 scale, string material = "M_Rock")
    {
        var r = Model(parent, path, material, 1, RockShader);
        r.gameObject.layer = HelperFunctions.MapLayer;
        r.transform.position = position;
        r.transform.localScale = scale;
        var c = r.gameObject.AddComponent<MeshCollider>();
        c.sharedMesh = Box();
        return c;
    }

    // The void's dressing points: its sky zone, the summit gate and bridge on the Nadir peak, the
    // shrine platform, and the native props (palms, chains, stairs, stone hands, island rocks).
    static void Void(Transform segment, Transform statue)
    {
        statue.Find("Mesh").gameObject.AddComponent<BoxCollider>();
        var sky = At(segment, "Void special day", typeof(SpecialDayZone)).GetComponent<SpecialDayZone>();
        sky.specialTopColor = sky.specialMidColor = sky.specialBottomColor = sky.specialSunColor = Color.white;
        Vector3 spawn = Peak.VoidBiome.instance.spawnPoints[0].position, shrine = statue.position, gate = shrine + new Vector3(0, 45, 40);
        var peak = At(segment, "Nadir Peak").transform;
        Ground(peak, "Summit", "M_Rock", gate, Quaternion.identity, 40, 40);
        var moon = Model(peak, "Peak Gate Moon", "M_MoonGate", 4);
        moon.transform.position = gate;
        moon.sharedMaterial.SetTexture("_FakePeak", new Texture2D(4, 4) { name = "Fake peak" });
        Rock(peak, "Peak Bridge.001", gate + new Vector3(20, -12, 0), new Vector3(4, 24, 20));
        Ground(segment, "Platform", "M_Rock", shrine, Quaternion.identity, 20, 20);
        At(segment, "Default/Trees/Palms/Palm").transform.position = spawn + new Vector3(20, 0, 10);
        Rock(segment, "Default/Trees/Palms/Palm/palm tree/Collider", spawn + new Vector3(20, 4, 10), new Vector3(1, 8, 1));
        var vine = At(segment, "Default/Props/Chains/Chain", typeof(PhotonView), typeof(JungleVine)).GetComponent<JungleVine>();
        vine.transform.position = shrine + new Vector3(-10, 8, 0);
        (vine.from, vine.mid, vine.to) = (vine.transform.position, shrine + new Vector3(-10, 4, 6), shrine + new Vector3(-10, 8, 12));
        Model(vine.transform, "Mesh/Jungle_HangingVine", "M_Chain");
        vine.ForceBuildVine();
        Rock(segment, "Default/Props/Stairs/Stair", shrine + new Vector3(12, 3, 0), new Vector3(4, 6, 3));
        // A stone hand reaching from 5 m below its pivot to 1 m above.
        var cyl = Cylinder();
        var v = cyl.vertices;
        for (int i = 0; i < v.Length; i++) v[i].y = v[i].y * 3 - 2;
        cyl.vertices = v;
        cyl.RecalculateBounds();
        var hand = Model(segment, "Default/Props/Hands/Hand", "M_Rock", 1, RockShader);
        hand.GetComponent<MeshFilter>().sharedMesh = cyl;
        hand.transform.position = shrine + new Vector3(-20, 5, 0);
        Rock(segment, "Default/Rock Tower", shrine + new Vector3(14, 25, 22), new Vector3(6, 30, 6));
        Rock(segment, "Default/Base Rocks/Islands Bottom/Island", spawn + new Vector3(-80, 30, 0), Vector3.one * 8);
    }
}
