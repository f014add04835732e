using System;
using System.Linq;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace PeakWinterEvent.Tests;

public class VoidTests
{
    /// <summary>
    /// Gives the local character the item numbered 200 plus the slot index; slots 0 to 3 give the
    /// four ornaments whose names are checked in the online test.
    /// </summary>
    static Item Hold(int amulet) => Host.Hold(Character.localCharacter, 200 + amulet);

    [Fact]
    public void ChristmasVoidDressesTheActiveVoidAndUndressesOnLeaving()
    {
        Host.Start(WinterFeatures.ChristmasVoid);
        Host.Load("Level_0");
        var seg = VoidBiome.instance.segment.segmentParent.transform;
        // Loading the level alone must not decorate; decoration waits until the void is the
        // current segment.
        Assert.Null(seg.Find("Christmas in the Void"));
        MapHandler.JumpToSegment(Segment.Peak);
        // Stepping frames lets the segment change take effect before the garden is looked up.
        Engine.Step(60);
        var garden = seg.Find("Christmas in the Void");
        Assert.True(garden.gameObject.activeSelf);
        var names = garden.GetComponentsInChildren<Transform>().Select(t => t.name).ToList();
        // Each named piece must exist somewhere under the garden; the name doubles as the failure
        // message.
        foreach (var n in new[] { "Frosted fir", "Starlight garland", "Moon Gate bell", "Solstice bell", "Alpine spruce", "Cliff star lantern",
            "Solstice bridge standard", "Stair garland", "Island icicle fringe", "Island storm lantern", "Canopy star lanterns" })
            Assert.True(names.Contains(n), n);
        Assert.Equal("Polar curtain", garden.Find("Northern lights").GetComponent<MeshRenderer>().sharedMaterial.name);
        var sky = seg.Find("Void special day").GetComponent<SpecialDayZone>();
        Assert.Equal(new Color(0.009f, 0.016f, 0.042f), sky.specialTopColor);
        var gate = seg.Find("Nadir Peak/Peak Gate Moon").GetComponent<MeshRenderer>();
        Assert.Equal("Moon Gate winter summit", gate.sharedMaterial.GetTexture("_FakePeak").name);
        var hand = seg.Find("Default/Props/Hands/Hand");
        // While the void is dressed, the hand's mesh has two submeshes so the knit material has a
        // slot of its own; after leaving it is back to one.
        var original = hand.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(new[] { "M_Rock", "Solstice knit on stone" }, hand.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        Assert.Equal(2, original.subMeshCount);
        var chain = seg.Find("Default/Props/Chains/Chain");
        var strand = chain.Find("Light-wrapped chain").GetComponent<MeshFilter>();
        var first = strand.sharedMesh;
        // Rebuilding the vine must leave a new, live strand mesh, so the light wrapping follows
        // rebuilds rather than keeping the earlier mesh.
        chain.GetComponent<JungleVine>().ForceBuildVine();
        Assert.True(strand.sharedMesh != first && strand.sharedMesh);

        // Leaving for another segment must undo everything: garden and strand removed, and sky
        // colour, gate material and hand materials back to their originals.
        MapHandler.JumpToSegment(Segment.Kiln);
        Engine.Step(30);
        Assert.Null(seg.Find("Christmas in the Void"));
        Assert.Null(chain.Find("Light-wrapped chain"));
        Assert.Equal(Color.white, sky.specialTopColor);
        Assert.Equal("M_MoonGate", gate.sharedMaterial.name);
        Assert.Equal(new[] { "M_Rock" }, hand.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        Assert.Equal(1, hand.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
        Host.Clean();
    }

    [Fact]
    public void SummitTreeTakesOrnamentsThroughReceiptsAndTheGemWarpsToTheSummit()
    {
        // Online with a hosted room, so placement goes through receipts keyed by run id, statue
        // view id and slot.
        Host.Start(WinterFeatures.ChristmasVoid, offline: false);
        PhotonNetwork.CreateRoom("void", NetworkingUtilities.HostRoomOptions());
        Host.Load("Level_0");
        var statue = UnityEngine.Object.FindFirstObjectByType<ScoutStatue>();
        var tree = statue.transform.Find("Winter summit tree");
        // The statue's own mesh is hidden while the tree stands in for it.
        Assert.True(statue.transform.Find("Mesh").GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.Equal("Summit Christmas tree", statue.GetName());
        var scout = Character.localCharacter;
        scout.transform.position = statue.transform.position - Vector3.forward * 2;
        var room = PhotonNetwork.CurrentRoom;
        // For each slot the receipt starts empty; interacting and stepping leaves a record made of
        // ! and the local claim, lights that slot's mount and destroys the held amulet.
        for (int i = 0; i < 4; i++)
        {
            var key = TreeReceipts.Key(RunManager.Instance.RunId, statue.photonView.ViewID, i);
            Assert.Equal("", room.CustomProperties[key]);
            var amulet = Hold(i);
            Assert.Equal(new[] { "Cranberry Bauble", "Evergreen Bell", "Frostglass Finial", "Golden Tree Star" }[i], amulet.GetName());
            Assert.NotNull(amulet.GetComponentInChildren<WinterOrnamentSkin>());
            Assert.False(tree.Find("Mount " + i).gameObject.activeSelf);
            // Index 3 is the star, so the last slot shows a different prompt.
            Assert.Equal(i == 3 ? "Place star" : "Hang ornament", statue.GetInteractionText());
            statue.Interact_CastFinished(scout);
            Engine.Step(60);
            Assert.Equal("!" + TreeReceipts.Claim(1, amulet.data.guid), room.CustomProperties[key]);
            Assert.True(tree.Find("Mount " + i).gameObject.activeSelf);
            // Unity's bool conversion is false for a destroyed object.
            Assert.False(amulet);
        }
        // With all four slots filled, using the spawned gem on the statue moves the map straight
        // to the summit segment.
        var gem = statue.spawnedGem_master.GetComponent<Item>();
        scout.data.currentItem = gem;
        statue.Interact_CastFinished(scout);
        Assert.Equal(Segment.TheSummit, MapHandler.CurrentSegmentNumber);
        // The host turning the void off puts the statue and the amulets back.
        var spare = Hold(1);
        // Setting the room's winter key to 0 turns the void off; within these frames the tree,
        // hidden mesh, amulet offsets, name and even an amulet already held are reverted.
        room.SetCustomProperties(new Hashtable { [WinterSettings.RoomKey] = 0 });
        Engine.Step(30);
        Assert.Null(statue.transform.Find("Winter summit tree"));
        Assert.False(statue.transform.Find("Mesh").GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.All(statue.amuletObjects, a => Assert.Equal(Vector3.zero, a.transform.localPosition));
        Assert.Equal("Cube", spare.transform.Find("Medallion_Goat").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("Scout statue", statue.GetName());
        Host.Clean();
    }

    [Fact]
    public void OfflineTreeTakesEachOrnamentOnce()
    {
        Host.Start(WinterFeatures.ChristmasVoid);
        Host.Load("Level_0");
        var statue = UnityEngine.Object.FindFirstObjectByType<ScoutStatue>();
        var scout = Character.localCharacter;
        scout.transform.position = statue.transform.position - Vector3.forward * 2;
        var amulet = Hold(2);
        Assert.Equal("Frostglass Finial icon", amulet.UIData.GetIcon().name);
        // Offline the statue decides locally: after one step the item is gone, the first
        // hasAmulets entry holds index 2 and the rest stay -1.
        Assert.True(statue.IsConstantlyInteractable(scout));
        statue.Interact_CastFinished(scout);
        Engine.Step();
        Assert.False(amulet);
        Assert.Equal(new[] { 2, -1, -1, -1 }, statue.hasAmulets);
        Assert.True(statue.transform.Find("Winter summit tree/Mount 2").gameObject.activeSelf);
        amulet = Hold(2);
        // A second copy of the same ornament is refused: it is not interactable, the cast changes
        // nothing, the item survives, and no gem spawns because the tree is incomplete.
        Assert.False(statue.IsConstantlyInteractable(scout));
        statue.Interact_CastFinished(scout);
        Engine.Step();
        Assert.True(amulet);
        Assert.Equal(new[] { 2, -1, -1, -1 }, statue.hasAmulets);
        Assert.Null(statue.spawnedGem_master);
    }

    [Fact]
    public void ReceiptsMoveOnlyFromTheExpectedValue()
    {
        Host.Start();
        var room = PhotonNetwork.CurrentRoom;
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // A fixed key; the helpers act only on the value stored under it.
        const string key = "hiccup.winter.tree.v1/k/1/0";
        // A missing key is never claimed; only an existing empty value can become a claim.
        TreeReceipts.TryClaim(room, key, 2, a, true);
        Assert.Null(room.CustomProperties[key]);
        room.CustomProperties[key] = "";
        // An empty slot also stays empty when the last flag is false or the number argument is 0.
        TreeReceipts.TryClaim(room, key, 2, a, false);
        TreeReceipts.TryClaim(room, key, 0, a, true);
        Assert.Equal("", room.CustomProperties[key]);
        // The first valid claim stores the number, a slash and the guid in N format; a later claim
        // with other values does not replace it.
        TreeReceipts.TryClaim(room, key, 2, a, true);
        TreeReceipts.TryClaim(room, key, 3, b, true);
        Assert.Equal("2/" + a.ToString("N"), room.CustomProperties[key]);
        var consumed = new System.Collections.Generic.HashSet<string>();
        int inserts = 0, spends = 0;
        // A failed insert leaves the claim; a stale expected value loses to a write made meanwhile.
        TreeReceipts.Advance(room, key, true, false, () => false, _ => true, consumed);
        Assert.Equal("2/" + a.ToString("N"), room.CustomProperties[key]);
        // The callback itself stands in for another client's write, which is why the value read
        // back is the 3/b claim and not a + record.
        TreeReceipts.Advance(room, key, true, false, () => { room.CustomProperties[key] = "3/" + b.ToString("N"); return ++inserts > 0; }, _ => true, consumed);
        Assert.Equal("3/" + b.ToString("N"), room.CustomProperties[key]);
        // With the filled flag set the owner skips the insert callback and moves the claim to a +
        // record; inserts stays at 1.
        TreeReceipts.Advance(room, key, true, true, () => ++inserts > 0, g => g == b && ++spends > 0, consumed);
        Assert.Equal("+3/" + b.ToString("N"), room.CustomProperties[key]);
        // A non-owner spends its item once, even when the "!" write is retried.
        room.CustomProperties[key] = "+3/" + b.ToString("N");
        // A non-owner seeing a + record spends the matching item, remembers it in consumed and
        // writes the ! record.
        TreeReceipts.Advance(room, key, false, false, () => ++inserts > 0, g => g == b && ++spends > 0, consumed);
        Assert.Equal("!3/" + b.ToString("N"), room.CustomProperties[key]);
        room.CustomProperties[key] = "+3/" + b.ToString("N");
        // Resetting to + imitates a retried write; b is already in consumed, so the spend callback
        // is not run again and spends stays at 1.
        TreeReceipts.Advance(room, key, false, false, () => ++inserts > 0, _ => ++spends > 0, consumed);
        Assert.Equal((1, 1), (inserts, spends));
        // A spent slot makes an unfilled owner insert again; malformed records do nothing.
        TreeReceipts.Advance(room, key, true, false, () => ++inserts > 0, _ => ++spends > 0, consumed);
        // An empty number with non-guid text, slot number 0, the empty guid and a wrong separator
        // must each be left as they are, with no callback run.
        foreach (var bad in new[] { "!/x", "+0/" + b.ToString("N"), "+3/" + Guid.Empty.ToString("N"), "3-" + b.ToString("N") })
        {
            room.CustomProperties[key] = bad;
            TreeReceipts.Advance(room, key, true, false, () => ++inserts > 0, _ => ++spends > 0, consumed);
            Assert.Equal(bad, room.CustomProperties[key]);
        }
        Assert.Equal((2, 1), (inserts, spends));
    }

    [Fact]
    public void ReceiptChangesFlagOnlyWatchedPrefixedUpdates()
    {
        Host.Start();
        var room = PhotonNetwork.CurrentRoom;
        // Tracks room-property updates whose string keys start with this prefix.
        var changes = new ReceiptChanges("hiccup.winter.x/");
        room.SetCustomProperties(new Hashtable { ["hiccup.winter.x/1"] = 1 });
        // Updates made before Watch is called are not noticed.
        Assert.False(changes.Dirty);
        changes.Watch(true);
        // Watch(true) sets Dirty at once, without waiting for a new update.
        Assert.True(changes.Dirty);
        changes.Dirty = false;
        // Neither another prefix nor a non-string key sets Dirty; one matching key among others
        // does.
        room.SetCustomProperties(new Hashtable { ["hiccup.winter.y/1"] = 1, [5] = 1 });
        Assert.False(changes.Dirty);
        room.SetCustomProperties(new Hashtable { ["a"] = 1, ["hiccup.winter.x/2"] = 1 });
        Assert.True(changes.Dirty);
        // After Watch(false), matching updates no longer set Dirty.
        changes.Watch(false);
        changes.Dirty = false;
        room.SetCustomProperties(new Hashtable { ["hiccup.winter.x/3"] = 1 });
        Assert.False(changes.Dirty);
    }
}
