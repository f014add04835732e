/*
 * Tests for the winter decorations: snow piles, gift-wrapped luggage, Santa hats, campfire string
 * lights, snowmen and capybara hot springs. Each runs on a scene loaded through Open, with the
 * fixed Run, and the pure-data tests then cover pile layouts, snowman states, checkpoint files and
 * pile routes. The persistence tests follow one order: change something, call Quicksave.SaveNow,
 * call Host.Clean, then Open again with keep set so the same run resumes from its checkpoint.
 * Because Run is fixed, the random rolls repeat, and the snowman and spring tests assert their
 * rolls before depending on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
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
    /// <summary>
    /// Checkpoint files live in Unity's persistent data folder under the given file name.
    /// </summary>
    static string Data(string file) => Path.Combine(Application.persistentDataPath, file);

    // Starts the plugin with only these switches and loads a scene; a level starts the given run, as a
    // new run or a quicksave being resumed would.
    static void Open(WinterFeatures features, string scene = "Level_0", bool keep = false)
    {
        Host.Start(features, keep);
        SceneManager.LoadScene(scene);
        // The run id is set after the scene load and before the frames are stepped, so whatever is
        // rolled or restored during those frames uses Run.
        if (RunManager.Instance) RunManager.Instance.RunId = Run;
        Engine.Step(240);
    }

    /// <summary>
    /// Only objects active in the hierarchy count, so a taken pile or picked berry, once
    /// deactivated, drops out of the list.
    /// </summary>
    static List<GameObject> Live(string name) => Engine.Objects(SceneManager.GetActiveScene()).Where(o => o.name == name && o.activeInHierarchy).ToList();

    // Puts the local scout's centre at a point, as walking there would.
    static Character Walk(Vector3 to)
    {
        var scout = Character.localCharacter;
        // Shifts by the gap between the target and the scout's Center, so the centre, not the
        // transform pivot, lands on the point.
        scout.transform.position += to - scout.Center;
        return scout;
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, which Base64 turns into 44 characters, the fingerprint length used
    /// in the checkpoint size check below.
    /// </summary>
    static string Fingerprint(string path) => Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void PilesArePlacedGiveSnowballsAndComeBackFromTheirCheckpoint()
    {
        Open(WinterFeatures.HolidayPiles);
        var piles = Live("Winter Snow Pile");
        // On Level_0 all 120 piles go under the Beach segment root.
        Assert.Equal(120, piles.Count);
        Assert.All(piles, p => Assert.Equal("Beach", p.transform.parent.name));
        var spots = WinterPiles.State.piles;
        for (int i = 0; i < spots.Count; i++)
        {
            // Each pile stands on ground facing upward at least MinUp.
            Assert.True(spots[i].normal.y >= WinterPilePlacement.MinUp);
            // A squared distance of 225 means every pair of piles lies at least 15 units apart.
            for (int j = i + 1; j < spots.Count; j++) Assert.True((spots[i].position - spots[j].position).sqrMagnitude >= 225);
        }
        var pile = piles[7];
        var scout = Walk(pile.transform.position);
        pile.GetComponent<WinterPileInteraction>().Interact(scout);
        Engine.Step(5);
        Assert.Equal("Snowball", scout.data.currentItem.UIData.itemName);
        Assert.False(pile.activeSelf);
        // Taking a pile publishes the encoded taken flags under their own room key, separate from
        // the layout.
        Assert.Equal(WinterPiles.State.EncodeTaken(), PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.piles.taken"]);
        Quicksave.SaveNow();
        var lines = File.ReadAllLines(Data("winter-piles-v1.dat"));
        Assert.Equal(Fingerprint(Quicksave.SaveFile.FullName), lines[0]);
        Host.Clean();

        Open(WinterFeatures.HolidayPiles, keep: true);
        // Resumed from the checkpoint, the taken pile stays hidden (119 of 120), and it is the
        // same pile by position.
        Assert.Equal(119, Live("Winter Snow Pile").Count);
        Assert.True(WinterPiles.State.piles.Single(p => p.taken).position == spots.Single(p => p.taken).position);
        Host.Clean();
    }

    [Fact]
    public void LuggageIsGiftWrapped()
    {
        Open(WinterFeatures.GiftLuggage, "Airport");
        var marker = Host.Find("Map").transform.Find("BL_Airport/LuggageBig (1)/luggage");
        Assert.Equal("items.big-base", marker.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("items.mat-wrapping", marker.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal("items.big-bow", marker.Find("Lid/Winter gift ribbon").GetComponent<MeshFilter>().sharedMesh.name);
        // The luggage handle is hidden with forceRenderingOff rather than removed, so release can
        // show it again.
        Assert.True(marker.Find("Handle").GetComponent<MeshRenderer>().forceRenderingOff);
        Host.Clean();

        Open(WinterFeatures.GiftLuggage);
        var bags = Luggage.ALL_LUGGAGE.Where(b => b.gameObject.scene == SceneManager.GetActiveScene()).ToList();
        Assert.Equal(19, bags.Count);
        // The lid mesh depends on the bag's name: LuggageBig bags get the big lid, LuggageAncient
        // the ancient lid, all others the small lid.
        Assert.All(bags, b => Assert.Equal(b.name.StartsWith("LuggageBig") ? "items.big-lid" : b.name == "LuggageAncient" ? "items.ancient-lid" : "items.small-lid",
            b.transform.Find("luggage/Lid").GetComponent<MeshFilter>().sharedMesh.name));
        var heart = bags.Single(b => b.name == "LuggageAncient").transform.Find("luggage/Heart (1)").GetComponent<MeshRenderer>();
        // The ancient bag's heart gets its own mesh, with the crystal material in its second slot.
        Assert.Equal(("items.ancient-heart-alt", "items.mat-crystal"), (heart.GetComponent<MeshFilter>().sharedMesh.name, heart.sharedMaterials[1].name));
        Assert.All(bags, b => Assert.NotNull(b.transform.Find("luggage/Lid/Winter gift ribbon")));
        Host.Clean();
    }

    [Fact]
    public void BingBongWearsASantaHat()
    {
        Open(WinterFeatures.BingBongHat, "Airport");
        var plush = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.UIData.itemName == "Bing Bong").transform.Find("Holder/Bing Bong Plush");
        Assert.Equal("items.hat", plush.Find("Winter Santa hat").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("items.mat-plush", plush.Find("Cube").GetComponent<Renderer>().sharedMaterial.name);
        Host.Clean();
    }

    [Fact]
    public void AncientIdolWearsASantaHat()
    {
        Open(WinterFeatures.IdolHat);
        var idol = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.UIData.itemName == "Ancient Idol").transform.Find("Bing Bong statue");
        Assert.Equal("items.hat", idol.Find("Winter Santa hat").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(new[] { "items.mat-gold", "items.mat-crystal-a", "items.mat-crystal-b" }, idol.Find("Cube").GetComponent<Renderer>().sharedMaterials.Select(m => m.name));
        Host.Clean();
    }

    [Fact]
    public void CampfiresWearStringLights()
    {
        Open(WinterFeatures.CampfireLights);
        var fires = Campfire.ALL_CAMPFIRES.Where(f => f.gameObject.scene == SceneManager.GetActiveScene()).ToList();
        Assert.Equal(6, fires.Count);
        // All six campfires share one generated mesh, so Distinct leaves a single instance.
        var mesh = fires.Select(f => f.transform.Find("Campfire string lights").GetComponent<MeshFilter>().sharedMesh).Distinct().Single();
        // 49 cord rings of 8 (the loop closes on its first point), and 24 lamps of five rings and a
        // tip; 48 + 24 cord joins of 16 triangles, 24 × (2 × 16 + 8) bulb triangles.
        Assert.Equal(49 * 8 + 24 * 41, mesh.vertexCount);
        // 49 × 8 + 24 × 41 = 392 + 984 = 1376 vertices; submesh 0, the cord, has 72 × 16 × 3 =
        // 3456 indices.
        Assert.Equal(72 * 16 * 3, (int)mesh.GetIndexCount(0));
        // Submesh 1, the bulbs, has 24 lamps × 40 triangles × 3 = 2880 indices.
        Assert.Equal(24 * 40 * 3, (int)mesh.GetIndexCount(1));
        Host.Clean();
    }

    [Fact]
    public void ARareSnowmanBreaksUnderASnowballIntoLootAndStaysBroken()
    {
        // The fixed Run must roll a snowman with a reward on route 0, or the rest of this test has
        // nothing to break.
        Assert.True(SnowmanPlacement.ShouldSpawn(Run, 0) && SnowmanLoot.HasReward(Run, 0));
        Open(WinterFeatures.Snowmen);
        var snowman = Live("Winter Snowman").Single().transform;
        var at = snowman.position;
        Assert.Equal("Beach", snowman.parent.name);
        // A ray cast 2 units down from just above the snowman hits terrain, so it stands on the
        // ground, here the Terrace collider.
        Assert.True(Physics.Raycast(at + Vector3.up, Vector3.down, out var ground, 2, HelperFunctions.terrainMapMask));
        Assert.Equal("Terrace", ground.collider.name);
        var figure = snowman.Find("Snowman figure");
        Assert.All(new[] { "Base", "Body", "Head", "Carrot", "Twig", "Santa hat" }, part => Assert.NotNull(figure.Find(part)));
        // A snowball thrown through it between two physics steps.
        var ball = Object.Instantiate(Resources.Load<GameObject>("0_Items/Snowball"), at + new Vector3(-4, .8f, 0), Quaternion.identity).GetComponent<Item>();
        ball.rig.linearVelocity = Vector3.right * 10;
        GlobalEvents.OnItemThrown(ball);
        Engine.Step();
        // The ball jumps from 4 units short of the snowman to 4 units past it between two steps,
        // so the hit must be caught along the path swept between positions, not by overlap at
        // either step.
        ball.transform.position += Vector3.right * 8;
        Engine.Step();
        Assert.Empty(Live("Winter Snowman"));
        Assert.NotNull(figure.GetComponent<SnowmanCrumble>());
        Engine.Step(60);
        // After 60 steps the crumbling figure is destroyed, which Unity's overloaded bool test
        // reports as false.
        Assert.False(figure);
        // The loot is the one networked object whose three-item instantiation data starts with the
        // snowmen room key, and it drops within 1 unit of the snowman.
        var loot = PhotonNetwork.PhotonViewCollection.Single(v => v.InstantiationData is { Length: 3 } d && Equals(d[0], WinterSnowmen.RoomKey));
        Assert.True((loot.transform.position - at).magnitude < 1);
        Quicksave.SaveNow();
        Host.Clean();

        Open(WinterFeatures.Snowmen, keep: true);
        Assert.Empty(Live("Winter Snowman"));
        // Resumed, the run keeps one broken snowman and no pending reward, so it neither respawns
        // nor drops loot again.
        Assert.Equal((1, 0), (WinterSnowmen.State.Broken, WinterSnowmen.State.Pending));
        Host.Clean();
    }

    [Fact]
    public void AHotSpringWithCapybarasGivesWinterberriesAndKeepsThemPicked()
    {
        Assert.True(CapybaraSprings.RolledSpring(Run, 0));
        Open(WinterFeatures.CapybaraSprings);
        var pool = Live("Winter capybara pool").Single().transform;
        var at = pool.position;
        Assert.Equal("Beach", pool.parent.name);
        // The pool comes with three capybaras and a heat zone that emits a status effect.
        Assert.Equal(3, pool.GetComponentsInChildren<Capybara>().Length);
        Assert.NotNull(pool.Find("Alpine hot spring/Onsen/heat zone").GetComponent<StatusEmitter>());
        var berries = pool.GetComponentsInChildren<CapybaraFruit>();
        Assert.Equal(2, berries.Length);
        var scout = Walk(berries[1].Center());
        berries[1].Interact(scout);
        Engine.Step(5);
        Assert.Equal("Winterberry", scout.data.currentItem.UIData.itemName);
        Assert.False(berries[1].gameObject.activeSelf);
        Quicksave.SaveNow();
        Assert.Equal(Fingerprint(Quicksave.SaveFile.FullName), File.ReadAllLines(Data("winter-onsen-v1.dat"))[0]);
        Host.Clean();

        Open(WinterFeatures.CapybaraSprings, keep: true);
        var again = Live("Winter capybara pool").Single().transform;
        // The pool reappears at exactly the same position, with only the unpicked berry left.
        Assert.Equal(at, again.position);
        Assert.Equal(new[] { "Winterberry" }, again.GetComponentsInChildren<CapybaraFruit>().Select(b => b.name));
        Host.Clean();
    }

    // Rules the jobs rest on.

    [Fact]
    public void PileLayoutsRoundTripAndRefuseForeignOrImpossibleOnes()
    {
        string run = Run.ToString("N");
        WinterPileState Layout(int route, int count, float up = 1)
        {
            // The segments mask has the route's bit set, so route 3 gives 1 << 3 = 8, the value
            // read back below.
            var layout = new WinterPileState { run = run, scene = "Level_0", revision = 2, segments = 1 << route };
            // Piles lie 20 units apart along x, which clears the 15-unit spacing rule.
            for (int i = 0; i < count; i++) layout.piles.Add(new() { segment = route, position = new Vector3(i * 20, 5, 0), normal = new Vector3(0, up, 0) });
            return layout;
        }
        WinterPileState Read(WinterPileState layout) => WinterPileState.Read(layout.Encode(), run, "Level_0");
        var state = Layout(3, 12);
        state.piles[4].taken = true;
        var back = Read(state);
        Assert.Equal((2, 8, 12, true, state.piles[11].position), (back.revision, back.segments, back.piles.Count, back.piles[4].taken, back.piles[11].position));
        // A layout is read back only for the run and scene it was encoded with.
        Assert.Null(WinterPileState.Read(state.Encode(), Guid.Empty.ToString("N"), "Level_0"));
        Assert.Null(WinterPileState.Read(state.Encode(), run, "Level_1"));
        // One trailing zero byte after valid data makes the whole layout unreadable.
        Assert.Null(WinterPileState.Read(Convert.ToBase64String([.. Convert.FromBase64String(state.Encode()), 0]), run, "Level_0"));
        Assert.Null(Read(Layout(3, 13)));     // Caldera holds 12
        Assert.Null(Read(Layout(0, 1, .6f))); // steeper than about 50°
        // The mask no longer includes route 3, yet the piles still sit on it.
        state.segments = 1;
        Assert.Null(Read(state));             // route 3 never placed
        state.segments = 8; state.revision = 0;
        Assert.Null(Read(state));             // never published

        // Taken flags travel alone: a later revision of the same layout only adds flags.
        var taken = Layout(3, 12);
        taken.revision = 3; taken.piles[9].taken = true;
        // Revision 3 of the same 12-pile layout applies its flags while keeping pile 4's earlier
        // flag.
        back.ApplyTaken(taken.EncodeTaken());
        Assert.Equal((3, true, true), (back.revision, back.piles[4].taken, back.piles[9].taken));
        taken.piles[1].taken = true;
        back.ApplyTaken(taken.EncodeTaken()); // a replay of revision 3
        taken.revision = 4; taken.piles.RemoveAt(11);
        back.ApplyTaken(taken.EncodeTaken()); // another layout
        // Neither the replay of revision 3 nor the 11-pile layout changed anything: the revision
        // stays 3 and pile 1 stays untaken.
        Assert.Equal((3, false), (back.revision, back.piles[1].taken));

        // A pile is taken only when the award succeeds.
        Assert.False(back.TryTake(2, () => false));
        // An award that throws passes the exception up and leaves the pile untaken.
        Assert.Throws<InvalidOperationException>(() => back.TryTake(2, () => throw new InvalidOperationException()));
        Assert.False(back.piles[2].taken);
        // Index -1 is out of range and pile 4 is already taken, so both are refused.
        Assert.False(back.TryTake(-1, () => true) || back.TryTake(4, () => true));
        Assert.True(back.TryTake(2, () => true) && back.piles[2].taken);
    }

    [Fact]
    public void SnowmanStatesRoundTripAndKeepTheirMasksNested()
    {
        var state = new SnowmanState(Run, "Level_0");
        state.Place(0, true, new Vector3(1, 2, 3));
        state.Place(1, false, default);
        // Only a placed snowman can break; the second Break fails on slot 0, already broken, and
        // on slot 1, never placed.
        Assert.True(state.Break(0, 42));
        Assert.False(state.Break(0, 43) || state.Break(1, 43));
        var back = SnowmanState.Read(state.Encode(), Run, "Level_0");
        // Read as bitmasks: slots 0 and 1 were generated (3), only slot 0 was placed, broken and
        // left pending (1), and its reward 42 and position survive the round trip.
        Assert.Equal((4, 3, 1, 1, 1, (ushort)42, new Vector3(1, 2, 3)), (back.Revision, back.Generated, back.Placed, back.Broken, back.Pending, back.Rewards[0], back.Positions[0]));
        Assert.Null(SnowmanState.Read(state.Encode(), Guid.Empty, "Level_0"));
        // Each edit breaks a rule: Placed 4 names a slot that was never generated, Broken 2 and
        // Pending 2 name slots that were never placed or broken, revision 0 was never published,
        // and a NaN position is not a point; each makes Read refuse the state.
        foreach (var broken in new Action<SnowmanState>[] { s => s.Placed = 4, s => s.Broken = 2, s => s.Pending = 2, s => s.Revision = 0, s => s.Positions[0].x = float.NaN })
        {
            var bad = SnowmanState.Read(state.Encode(), Run, "Level_0");
            broken(bad);
            Assert.Null(SnowmanState.Read(bad.Encode(), Run, "Level_0"));
        }
    }

    [Fact]
    public void CheckpointsAreReadBackOnlyBesideTheQuicksaveTheyWereWrittenWith()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, save = Path.Combine(folder, "quicksave.sav"), file = Path.Combine(folder, "winter.dat");
        File.WriteAllText(save, "a run");
        string payload = new('p', 100);
        WinterPileCheckpoint.WritePayload(file, save, "first");
        WinterPileCheckpoint.WritePayload(file, save, payload); // replaces the earlier checkpoint
        // 44 characters of fingerprint, a line break and the payload: 145 bytes fit a limit of 81.
        Assert.Equal(payload, WinterPileCheckpoint.ReadPayload(file, save, 81));
        Assert.Null(WinterPileCheckpoint.ReadPayload(file, save, 80));
        File.AppendAllText(file, "\nthird");
        // A third line after the payload makes the file unreadable.
        Assert.Null(WinterPileCheckpoint.ReadPayload(file, save, 512));
        WinterPileCheckpoint.WritePayload(file, save, payload);
        Assert.NotNull(WinterPileCheckpoint.ReadPayload(file, save, 512));
        File.AppendAllText(save, " saved again");
        // Any change to the quicksave, including deleting it below, breaks the fingerprint match.
        Assert.Null(WinterPileCheckpoint.ReadPayload(file, save, 512));
        File.Delete(save);
        Assert.Null(WinterPileCheckpoint.ReadPayload(file, save, 512));
    }

    [Fact]
    public void RoutesFollowSegmentAndBiomeAndTheVoidHoldsEightPiles()
    {
        // Resolve maps a segment and biome to a pile route: the Kiln's route depends on its biome,
        // and a Caldera on the Volcano segment gets another route.
        Assert.Equal((4, 6, 3), (PileRoutes.Resolve(Segment.Kiln, Biome.BiomeType.Caldera, true), PileRoutes.Resolve(Segment.Kiln, Biome.BiomeType.Gloom, true), PileRoutes.Resolve(Segment.Volcano, Biome.BiomeType.Caldera, true)));
        // Combinations with no piles resolve to -1.
        Assert.Equal((-1, -1, -1), (PileRoutes.Resolve(Segment.Kiln, Biome.BiomeType.Thermalia, false), PileRoutes.Resolve(Segment.Peak, Biome.BiomeType.Shore, false), PileRoutes.Resolve(Segment.Beach, Biome.BiomeType.Tropics, true)));
        // With the biomes snowed too: piles on the snowed Mesa, the caldera's rocks and the void's ledges.
        Open(WinterFeatures.HolidayPiles | WinterFeatures.ExpandedBiomes | WinterFeatures.SnowTerrain);
        Assert.Equal("M_DesertSand-snow", Host.Find("Map").transform.Find("Biome_3/Mesa/Terrain").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.NotEmpty(On(Segment.Desert, "Mesa"));
        Assert.NotEmpty(On(Segment.Caldera, "Caldera"));
        var piles = On(Segment.Peak, "Beach_Segment");
        Assert.Equal(8, piles.Count);
        var placed = WinterPiles.State.piles.Where(p => p.segment == 7).Select(p => p.position).ToList();
        // Each of the void's piles has only itself within 15 units.
        Assert.All(placed, a => Assert.Single(placed, b => (a - b).sqrMagnitude < 225));
        Host.Clean();
        // Where the Gloom holds the Volcano segment, piles lie in its swamp.
        Open(WinterFeatures.HolidayPiles | WinterFeatures.ExpandedBiomes, "Level_2");
        Assert.NotEmpty(On(Segment.Volcano, "Swamp_Segment"));
        Host.Clean();
    }

    // Goes to the segment and returns the piles shown there, each under the segment's root.
    static List<GameObject> On(Segment segment, string root)
    {
        MapHandler.JumpToSegment(segment);
        Engine.Step(240);
        var piles = Live("Winter Snow Pile");
        Assert.All(piles, p => Assert.Equal(root, p.transform.parent.name));
        return piles;
    }

    [Fact]
    public void PilesGoOnlyToTheirOwnScoutWithinReachAndWithAFreeHand()
    {
        Open(WinterFeatures.HolidayPiles);
        var piles = Live("Winter Snow Pile");
        var scout = Walk(piles[3].transform.position);
        int me = PhotonNetwork.LocalPlayer.ActorNumber;
        // Raises the pile request as if received from the network: the piles key, the run, the
        // pile index and the scout's view ID.
        void Ask(int sender, int pile) => PhotonNetwork.NetworkingClient.OnEvent(new EventData
            { Code = 178, Sender = sender, CustomData = new object[] { "hiccup.winter.piles.v1", Run.ToString("N"), pile, scout.photonView.ViewID } });
        Ask(me + 1, 3); // another player asking for this scout
        Ask(me, 5);     // out of reach
        Assert.True(piles[3].activeSelf && piles[5].activeSelf);
        Ask(me, 3);
        Assert.False(piles[3].activeSelf);
        Walk(piles[5].transform.position);
        // Filling every slot with the held item leaves no free hand, so the pile is refused.
        foreach (var slot in scout.player.itemSlots) slot.SetItem(scout.data.currentItem, null);
        Ask(me, 5);
        Assert.True(piles[5].activeSelf);
        // Freeing one slot is enough for the next request to succeed.
        scout.player.itemSlots[2].EmptyOut();
        Ask(me, 5);
        Assert.False(piles[5].activeSelf);
        Host.Clean();
    }

    [Fact]
    public void LuggageKindsComeFromNamesAndReleaseRestoresWhatIsStillWinter()
    {
        Host.Start(WinterFeatures.None);
        Item Spawn(string prefab) => Object.Instantiate(Resources.Load<GameObject>("0_Items/" + prefab)).GetComponent<Item>();
        Luggage Bag(string name) { var bag = Object.Instantiate(Resources.Load<GameObject>("0_Items/LuggageBig")).GetComponent<Luggage>(); bag.name = name; HolidayItemSkins.ApplyLuggage(bag); return bag; }
        // A bag counts only when its name is LuggageBig followed by a digit-only number in
        // parentheses or by "(Clone)"; an empty or lettered number or another prefix is refused.
        Assert.Equal([false, false, false, true, true], new[] { "LuggageBig ()", "LuggageBig (2a)", "LuggageBag (2)", "LuggageBig (12)", "LuggageBig(Clone)" }.Select(n => HolidayItemSkins.IsApplied(Bag(n))));
        var bag = Luggage.ALL_LUGGAGE.Last();
        var lid = bag.transform.Find("luggage/Lid").GetComponent<MeshRenderer>();
        Assert.Equal("items.big-lid", lid.GetComponent<MeshFilter>().sharedMesh.name);

        // Winter [gold, crystal-a, crystal-b] over [stock], changed since to [gold, X, crystal-b],
        // is released as [stock, X, crystal-b].
        var idol = Spawn("AncientIdol");
        var cube = idol.transform.Find("Bing Bong statue/Cube").GetComponent<MeshRenderer>();
        var (stock, shape) = (cube.sharedMaterial, cube.GetComponent<MeshFilter>().sharedMesh);
        HolidayItemSkins.ApplyHat(idol, true);
        var winter = cube.sharedMaterials;
        var other = new Material(stock);
        cube.sharedMaterials = [winter[0], other, winter[2]];
        // Reset puts back the stock material only where the winter one is still in place, leaving
        // the slot changed since and reshaping nothing.
        HolidayItemSkins.Reset();
        Assert.Equal([stock, other, winter[2]], cube.sharedMaterials);
        Assert.Same(shape, cube.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal("M_LuggageBig", lid.sharedMaterial.name);
        Assert.False(bag.transform.Find("luggage/Handle").GetComponent<MeshRenderer>().forceRenderingOff);
        // The hat and ribbon are removed only after a frame has run, because Unity's Destroy is
        // deferred.
        Engine.Step();
        Assert.Null(idol.transform.Find("Bing Bong statue/Winter Santa hat"));
        Assert.Null(lid.transform.Find("Winter gift ribbon"));
    }

    [Fact]
    public void CampfireLightsAlsoDressFinalAscentStageFires()
    {
        Host.Start(() => Chainloader.LoadPlugin(typeof(TrueFinalAscent.TrueFinalAscentPlugin), AppContext.BaseDirectory));
        Host.Switches(WinterFeatures.CampfireLights);
        Host.Load("Level_0", 30);
        // The stages the scout has not reached are hidden, so their campfires are not yet among the level's.
        var fires = TrueFinalAscent.FinalAscentSegments.Stages.Select(s => s.Campfire).ToArray();
        Assert.NotEmpty(fires);
        Assert.All(fires, f => Assert.NotNull(f.transform.Find("Campfire string lights")));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SnowmanLootComesFromTheHighestTierBelowIt()
    {
        Open(WinterFeatures.None);
        // Resources.Load returns the shared prefab, so the finally block puts its spawn settings
        // back for later tests.
        var bag = Resources.Load<GameObject>("0_Items/LuggageSmall").GetComponent<Luggage>();
        bag.spawnMode = Spawner.SpawnMode.HeightBased;
        Spawner.HeightBasedSpawnPool Tier(float z, int pool, bool gloom = false) => new() { minimumZ = z, spawnPool = (SpawnPool)pool, hasBiomeRequirement = gloom, biomeRequirement = Biome.BiomeType.Gloom };
        bag.heightBasedSpawnPools = [Tier(0, 1), Tier(500, 2), Tier(1000, 4, true)];
        try
        {
            // With minimumZ 0, 500 and 1000, z = 700 takes tier 1; the top tier needs the Gloom.
            Assert.Equal(new[] { (SpawnPool)1, (SpawnPool)2, (SpawnPool)2 }, new[] { -50f, 700, 1200 }.Select(z => SnowmanLoot.PoolAt(new Vector3(0, 0, z))));
        }
        finally { bag.spawnMode = Spawner.SpawnMode.SingleSpawnPool; bag.heightBasedSpawnPools = new(); }
    }
}
