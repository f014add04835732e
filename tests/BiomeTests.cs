using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace PeakWinterEvent.Tests;

public class BiomeTests
{
    // Sets the switches, then re-enters the offline room so the run takes a fresh snapshot of them.
    static void Begin(WinterFeatures features, string scene)
    {
        Host.Start();
        Host.Switches(features);
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        Host.Load(scene);
    }

    static MeshRenderer R(string path) => Host.Find("Map").transform.Find(path).GetComponent<MeshRenderer>();
    static string[] Names(MeshRenderer r) => r.sharedMaterials.Select(m => m.name).ToArray();

    static void Clean()
    {
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("[Error"));
    }

    [Fact]
    public void SnowTerrainCoatsTheClimbSplitsTheWaterlineAndCapsTheVolcano()
    {
        Begin(WinterFeatures.SnowTerrain, "Level_0");
        const string peak = "Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant/";
        Assert.Equal("snow.mesa-sand", R("Biome_3/Mesa/Terrain").sharedMaterial.name);
        Assert.Equal("M_Rock", R("Biome_1/Beach/Terrain").sharedMaterial.name);
        Assert.Equal("snow.tropics-rock", R(peak + "Rock_Hold1 (1)").sharedMaterial.name);
        // Wholly under the lava's high water: bare. Half under: native faces and snowy faces.
        Assert.Equal("M_Basalt", R(peak + "Basalt").sharedMaterial.name);
        var ground = R(peak + "Summit ground");
        Assert.Equal(new[] { "M_Rock_Volcano", "snow.summit-rock" }, Names(ground));
        var split = ground.GetComponent<MeshFilter>().sharedMesh;
        // Five of the eight columns of the 8x8 grid touch the lava (x <= 0): 80 faces stay native, 48 take snow.
        Assert.Equal(new uint[] { 240, 144 }, new[] { split.GetIndexCount(0), split.GetIndexCount(1) });
        // Only with Winter in additional biomes: the caldera and the void.
        Assert.Equal("M_Rock_Volcano", R("Biome_4/Caldera/Volcano/Caldera_Segment/Caldera rocks").sharedMaterial.name);
        Assert.Equal("M_Petrified_Stone", R("VOID/Beach/Beach_Segment/Base Rocks").sharedMaterial.name);
        var cap = Host.Find("Winter Event distant snow cap").GetComponent<MeshRenderer>();
        Assert.True(cap.enabled);
        R("Biome_4/Caldera/VolcanoModel/VolcanoModel").enabled = false;
        Engine.Step(2);
        Assert.False(cap.enabled);
        Clean();
        // Leaving the room undoes the dressing in place.
        PhotonNetwork.OfflineMode = false;
        Engine.Step(30);
        Assert.Equal("M_DesertSand", R("Biome_3/Mesa/Terrain").sharedMaterial.name);
        Assert.Equal(new[] { "M_Rock_Volcano" }, Names(ground));
        Assert.Equal("Grid", ground.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.False(cap);
    }
}
