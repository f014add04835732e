using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakWinterEvent.Tests;

public class DecorTests
{
    // A run whose Beach route rolls a snowman, a snowman reward and a hot spring.
    static readonly Guid Run = new(5, 7, 7, 1, 2, 3, 4, 5, 6, 7, 8);
    static string Data(string file) => Path.Combine(Application.persistentDataPath, file);

    // Starts the plugin with only these switches and loads a scene; a level starts the given run, as a
    // new run or a quicksave being resumed would.
    static int Open(WinterFeatures features, string scene = "Level_0", bool keep = false, Guid? run = null)
    {
        Host.Start(keep: keep);
        int log = ManualLogSource.Lines.Count;
        Host.Switches(features);
        SceneManager.LoadScene(scene);
        if (RunManager.Instance) RunManager.Instance.RunId = run ?? Run;
        Engine.Step(240);
        return log;
    }

    static void Clean(int log)
    {
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(log), l => l.Contains("[Error:"));
    }

    static List<GameObject> Live(string name) => Engine.Objects(SceneManager.GetActiveScene()).Where(o => o.name == name && o.activeInHierarchy).ToList();

    // Puts the local scout's centre at a point, as walking there would.
    static Character Walk(Vector3 to)
    {
        var scout = Character.localCharacter;
        scout.transform.position += to - scout.Center;
        return scout;
    }

    static string Fingerprint(string path) => Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void PilesArePlacedGiveSnowballsAndComeBackFromTheirCheckpoint()
    {
        int log = Open(WinterFeatures.HolidayPiles);
        var piles = Live("Winter Snow Pile");
        Assert.Equal(120, piles.Count);
        Assert.All(piles, p => Assert.Equal("Beach", p.transform.parent.name));
        var spots = WinterPiles.State.piles;
        for (int i = 0; i < spots.Count; i++)
        {
            Assert.True(spots[i].normal.y >= WinterPilePlacement.MinUp);
            for (int j = i + 1; j < spots.Count; j++) Assert.True((spots[i].position - spots[j].position).sqrMagnitude >= 225);
        }
        var pile = piles[7];
        var scout = Walk(pile.transform.position);
        pile.GetComponent<WinterPileInteraction>().Interact(scout);
        Engine.Step(5);
        Assert.Equal("Snowball", scout.data.currentItem.UIData.itemName);
        Assert.False(pile.activeSelf);
        Assert.Equal(WinterPiles.State.EncodeTaken(), PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.piles.taken"]);
        Quicksave.SaveNow();
        var lines = File.ReadAllLines(Data("winter-piles-v1.dat"));
        Assert.Equal(Fingerprint(Quicksave.SaveFile.FullName), lines[0]);
        Clean(log);

        log = Open(WinterFeatures.HolidayPiles, keep: true);
        Assert.Equal(119, Live("Winter Snow Pile").Count);
        Assert.True(WinterPiles.State.piles.Single(p => p.taken).position == spots.Single(p => p.taken).position);
        Clean(log);
    }

    [Fact]
    public void LuggageIsGiftWrapped()
    {
        int log = Open(WinterFeatures.GiftLuggage, "Airport");
        var marker = Host.Find("Map").transform.Find("BL_Airport/LuggageBig (1)/luggage");
        Assert.Equal("items.big-base", marker.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("items.mat-wrapping", marker.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal("items.big-bow", marker.Find("Lid/Winter gift ribbon").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(marker.Find("Handle").GetComponent<MeshRenderer>().forceRenderingOff);
        Clean(log);

        log = Open(WinterFeatures.GiftLuggage);
        var bags = Luggage.ALL_LUGGAGE.Where(b => b.gameObject.scene == SceneManager.GetActiveScene()).ToList();
        Assert.Equal(18, bags.Count);
        Assert.All(bags, b => Assert.Equal(b.name.StartsWith("LuggageBig") ? "items.big-lid" : "items.small-lid",
            b.transform.Find("luggage/Lid").GetComponent<MeshFilter>().sharedMesh.name));
        Assert.All(bags, b => Assert.NotNull(b.transform.Find("luggage/Lid/Winter gift ribbon")));
        Clean(log);
    }

    [Fact]
    public void BingBongWearsASantaHat()
    {
        int log = Open(WinterFeatures.BingBongHat, "Airport");
        var plush = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.UIData.itemName == "Bing Bong").transform.Find("Holder/Bing Bong Plush");
        Assert.Equal("items.hat", plush.Find("Winter Santa hat").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("items.mat-plush", plush.Find("Cube").GetComponent<Renderer>().sharedMaterial.name);
        Clean(log);
    }

    [Fact]
    public void AncientIdolWearsASantaHat()
    {
        int log = Open(WinterFeatures.IdolHat);
        var idol = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.UIData.itemName == "Ancient Idol").transform.Find("Bing Bong statue");
        Assert.Equal("items.hat", idol.Find("Winter Santa hat").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(new[] { "items.mat-gold", "items.mat-crystal-a", "items.mat-crystal-b" }, idol.Find("Cube").GetComponent<Renderer>().sharedMaterials.Select(m => m.name));
        Clean(log);
    }

    [Fact]
    public void CampfiresWearStringLights()
    {
        int log = Open(WinterFeatures.CampfireLights);
        var fires = Campfire.ALL_CAMPFIRES.Where(f => f.gameObject.scene == SceneManager.GetActiveScene()).ToList();
        Assert.Equal(6, fires.Count);
        var mesh = fires.Select(f => f.transform.Find("Campfire string lights").GetComponent<MeshFilter>().sharedMesh).Distinct().Single();
        // 48 cord rings of 6, and 24 clips and bulbs of four rings and a tip; 48 × 12 + 24 × 12 cord
        // triangles, 24 × 18 bulb triangles.
        Assert.Equal(48 * 6 + 24 * 25, mesh.vertexCount);
        Assert.Equal(72 * 12 * 3, (int)mesh.GetIndexCount(0));
        Assert.Equal(24 * 18 * 3, (int)mesh.GetIndexCount(1));
        Clean(log);
    }
}
