using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using Xunit;

namespace PeakWinterEvent.Tests;

public class CompatTests : IDisposable
{
    const string Piles = "hiccup.winter.piles.v1";
    static string ChainFile => Path.Combine(Engine.PersistentDataPath, "winter-chain-placements.dat");

    // The stand-in's itinerary is static: later tests must not see a Final Ascent run.
    public void Dispose()
    {
        TfaBiomes.IsFinalAscentRun = FinalAscentBuilder.Done = false;
        FinalAscentSegments.Stages.Clear();
        FinalAscentSegments.CurrentStage = null;
    }

    static void Tfa() => Chainloader.LoadPlugin(typeof(TrueFinalAscentPlugin), AppContext.BaseDirectory);

    // Stages over the stand-in's segments: Shore with ordinal 2, Mesa numbered by group 2 chain 3,
    // and one owned by another mod.
    static FinalAscentStage[] Itinerary()
    {
        var segs = MapHandler.Instance.segments;
        FinalAscentStage Make(int seg, string kind, int ordinal) => new()
        {
            Kind = kind, Ordinal = ordinal, SegmentIndex = 2, ChainIndex = 3, Type = segs[seg].biome,
            Root = segs[seg].segmentParent, Terrain = segs[seg].segmentParent, Campfire = segs[seg].segmentCampfire,
        };
        var stages = new[] { Make(0, "Shore", 2), Make(2, "Mesa", -1), Make(1, "Roots", 7) };
        stages[2].Mod = "other";
        FinalAscentSegments.Stages.AddRange(stages);
        FinalAscentSegments.CurrentStage = stages[0];
        FinalAscentSegments.BuildGeneration++;
        FinalAscentBuilder.Done = true;
        return stages;
    }

    [Fact]
    public void FinalAscentStagesScopePilesAndTheirCheckpointComesBackInANewRoom()
    {
        Host.Start(() => { Tfa(); TfaBiomes.IsFinalAscentRun = true; });
        Host.Switches(WinterFeatures.HolidayPiles);
        Host.Load("Level_0");
        Assert.Equal(0, Host.Count("Winter Snow Pile"));
        Itinerary();
        Engine.Step(120);
        Assert.Equal(new[] { (2, "Shore"), (35, "Mesa") }, FinalAscentCompat.Stages.Select(s => (s.Ordinal, s.Kind)));
        Assert.Equal("Shore", FinalAscentCompat.Stage.Kind);
        var room = PhotonNetwork.CurrentRoom;
        string layout = room.CustomProperties[Piles + ".tfa.2.Shore"] as string;
        Assert.NotNull(layout);
        Assert.Null(room.CustomProperties[Piles]);
        Assert.True(Host.Count("Winter Snow Pile") > 0);

        // A scoped record nothing else writes shows that the new room got it from the file.
        room.CustomProperties["hiccup.winter.snowmen.v1.tfa.9.Kiln"] = "kept";
        Quicksave.SaveNow();
        Assert.Equal(2, File.ReadAllLines(ChainFile).Length);
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        Engine.Step(60);
        Assert.Equal(layout, PhotonNetwork.CurrentRoom.CustomProperties[Piles + ".tfa.2.Shore"]);
        Assert.Equal("kept", PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.snowmen.v1.tfa.9.Kiln"]);
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("[Error:") || l.Contains("[Warning:"));
    }

    [Fact]
    public void PlacementKeysFollowTheStageAndTheNadir()
    {
        Host.Start(Tfa);
        Host.Load("Level_0");
        var chain = new PlacementStage("p", "q");
        Assert.False(chain.Refresh());
        Assert.Equal(("p", "q", false), (chain.Key, chain.Extra, chain.Scoped));
        TfaBiomes.IsFinalAscentRun = true;
        Engine.Step();
        Assert.True(chain.Refresh());
        Assert.True(chain.Waiting);
        var stages = Itinerary();
        Engine.Step();
        Assert.True(chain.Refresh());
        Assert.Equal(("p.tfa.2.Shore", "q.tfa.2.Shore", true), (chain.Key, chain.Extra, chain.Scoped));
        Assert.False(chain.Refresh());
        var run = Guid.NewGuid();
        var shore = chain.Seed(run);
        FinalAscentSegments.CurrentStage = stages[1];
        Engine.Step();
        Assert.False(chain.Current);
        chain.Refresh();
        Assert.Equal("p.tfa.35.Mesa", chain.Key);
        Assert.NotEqual(shore, chain.Seed(run));
        Assert.NotEqual(run, shore);
        Assert.Equal(run.ToByteArray()[4..], shore.ToByteArray()[4..]);
        // Stored points follow the stage terrain.
        var terrain = stages[1].Terrain.transform;
        Assert.Equal(terrain.InverseTransformPoint(Vector3.one), chain.StorePoint(Vector3.one));
        MapHandler.Instance.inNadir = true;
        Engine.Step();
        chain.Refresh();
        Assert.Equal(("p.tfa.nadir", true), (chain.Key, chain.Scoped));
        Assert.Null(FinalAscentCompat.Stage);
    }

    // Writes a chain file for the quicksave, then enters a new room so the next Read loads it.
    static string Restored(Guid run, string key, params (string key, string value)[] records)
    {
        using var raw = new MemoryStream();
        using (var w = new BinaryWriter(raw, System.Text.Encoding.UTF8, true))
        {
            w.Write((byte)1);
            w.Write(run.ToByteArray());
            foreach (var (k, v) in records) { w.Write(k); w.Write(v); }
        }
        WinterPileCheckpoint.WritePayload(ChainFile, Quicksave.SaveFile.FullName, Convert.ToBase64String(raw.ToArray()));
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        return StagePlacementSave.Read(PhotonNetwork.CurrentRoom, key);
    }

    [Fact]
    public void ChainCheckpointRestoresOnlyAWholeFileOfThisRunAndSave()
    {
        Host.Start(Tfa);
        Host.Load("Level_0");
        Quicksave.SaveNow();
        Assert.False(File.Exists(ChainFile));
        var run = RunManager.Instance.RunId;
        const string k = Piles + ".tfa.1.Shore";
        Assert.Equal("a", Restored(run, k, (k, "a"), ("hiccup.winter.onsen.v1.tfa.1.Shore", "b")));
        Assert.Equal("b", PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.onsen.v1.tfa.1.Shore"]);
        Assert.Null(Restored(Guid.NewGuid(), k, (k, "a")));
        int logged = ManualLogSource.Lines.Count;
        Assert.Null(Restored(run, k, (k, "a"), ("hiccup.winter.tree.v1.tfa.1", "c")));
        Assert.Null(Restored(run, k, (k, new string('x', 16 * 1024 + 1))));
        Assert.Equal(2, ManualLogSource.Lines.Skip(logged).Count(l => l.Contains("Could not restore expedition placements")));
        // This client's own pending publication outranks the checkpoint.
        Restored(run, "other", (k, "a"));
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        StagePlacementSave.Record(PhotonNetwork.CurrentRoom, new Hashtable { [k] = "mine" });
        Assert.Equal("mine", StagePlacementSave.Read(PhotonNetwork.CurrentRoom, k));
        File.AppendAllText(Quicksave.SaveFile.FullName, "later");
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        Assert.Null(StagePlacementSave.Read(PhotonNetwork.CurrentRoom, k));
    }

    [Fact]
    public void VacationPlannerTalliesNoUpdateMadeOnlyOfWinterKeys()
    {
        Host.Start(() => Chainloader.LoadPlugin(typeof(VacationPlanner.VacationPlannerPlugin), AppContext.BaseDirectory), offline: false);
        Host.Switches(WinterFeatures.HolidayPiles);
        PhotonNetwork.CreateRoom("trip", NetworkingUtilities.HostRoomOptions());
        VacationPlanner.NetworkSync.Tallies = 0;
        VacationPlanner.NetworkSync.LastApplied = null;
        Host.Load("Level_0");
        var room = PhotonNetwork.CurrentRoom;
        Assert.NotNull(room.CustomProperties[Piles]);
        Assert.Equal(0, VacationPlanner.NetworkSync.Tallies);
        room.SetCustomProperties(new Hashtable { ["vote"] = 1, [Piles + ".x"] = "y" });
        Assert.Equal(1, VacationPlanner.NetworkSync.Tallies);
        Assert.Equal("y", VacationPlanner.NetworkSync.LastApplied[Piles + ".x"]);
        room.SetCustomProperties(new Hashtable { [1] = 2 });
        Assert.Equal(2, VacationPlanner.NetworkSync.Tallies);
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("[Error:") || l.Contains("[Warning:"));
    }
}
