/*
 * Checks how the winter plugin behaves beside other mods. When True Final Ascent is loaded,
 * room-property keys and the placement chain are scoped to the stage the scout stands on. A chain
 * checkpoint is written beside the quicksave and restored into a fresh room. VacationPlanner
 * counts room-property updates. Every test starts from Host.Start, and switching
 * PhotonNetwork.OfflineMode off and on again is how a test enters a new room, so room properties
 * come back only through the checkpoint.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using StandIn;
using TrueFinalAscent;
using UnityEngine;
using Xunit;

namespace PeakWinterEvent.Tests;

public class CompatTests
{
    /// <summary>
    /// Base key of the pile layout; a stage-scoped copy appends ".tfa.", the stage ordinal and its
    /// kind, e.g. Piles + ".tfa.0.Shore".
    /// </summary>
    const string Piles = "hiccup.winter.piles.v1";
    static string ChainFile => Path.Combine(Engine.PersistentDataPath, "winter-chain-placements.dat");

    /// <summary>
    /// Passed to Host.Start so the True Final Ascent plugin is loaded through the BepInEx
    /// chainloader before the test runs.
    /// </summary>
    static void Tfa() => Chainloader.LoadPlugin(typeof(TrueFinalAscentPlugin), AppContext.BaseDirectory);

    // The scout climbs onto a stage, beside its campfire.
    static void Climb(FinalAscentStage stage) => Character.localCharacter.transform.position = stage.Campfire.transform.position + Vector3.up;

    [Fact]
    public void FinalAscentStagesScopePilesAndTheirCheckpointComesBackInANewRoom()
    {
        Host.Start(Tfa);
        Host.Switches(WinterFeatures.HolidayPiles);
        Host.Load("Level_0");
        // The scout is still below the stages; a stage of another mod is not the winter plugin's to dress.
        Assert.Equal(0, Host.Count("Winter Snow Pile"));
        var stages = FinalAscentSegments.Stages.ToArray();
        // Adds a stage claimed by mod "other" that reuses stage 1's root and terrain; the ordinal
        // check below shows compat lists only the plugin's own three stages.
        FinalAscentSegments.Stages.Add(new() { Kind = "Roots", Ordinal = 7, Mod = "other", Root = stages[1].Root, Terrain = stages[1].Terrain });
        // Bumped after editing the list so the change counts as a new build of the stages.
        FinalAscentSegments.BuildGeneration++;
        Climb(stages[0]);
        Engine.Step(120);
        Assert.Equal(new[] { (0, "Shore"), (1, "Tropics"), (2, "Mesa") }, FinalAscentCompat.Stages.Select(s => (s.Ordinal, s.Kind)));
        Assert.Equal("Shore", FinalAscentCompat.Stage.Kind);
        var room = PhotonNetwork.CurrentRoom;
        string layout = room.CustomProperties[Piles + ".tfa.0.Shore"] as string;
        Assert.NotNull(layout);
        // Once the scout is on a stage, the layout is published only under the scoped key, never
        // under the bare one.
        Assert.Null(room.CustomProperties[Piles]);
        Assert.NotNull(stages[0].Terrain.transform.Find("Winter Snow Pile"));
        // A scoped record nothing else writes shows that the new room got it from the file.
        room.CustomProperties["hiccup.winter.snowmen.v1.tfa.9.Kiln"] = "kept";
        Quicksave.SaveNow();
        // The chain file holds two lines: the quicksave's fingerprint, then the payload, as the
        // checkpoint tests in DecorTests show.
        Assert.Equal(2, File.ReadAllLines(ChainFile).Length);
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        Engine.Step(60);
        Assert.Equal(layout, PhotonNetwork.CurrentRoom.CustomProperties[Piles + ".tfa.0.Shore"]);
        Assert.Equal("kept", PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.snowmen.v1.tfa.9.Kiln"]);
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("[Error:") || l.Contains("[Warning:"));
    }

    [Fact]
    public void PlacementKeysFollowTheStageAndTheNadir()
    {
        Host.Start(Tfa);
        // Before any level, Refresh reports no change and the keys stay the unscoped inputs "p"
        // and "q".
        var chain = new PlacementStage("p", "q");
        Assert.False(chain.Refresh());
        Assert.Equal(("p", "q", false), (chain.Key, chain.Extra, chain.Scoped));
        Host.Load("Level_0", 1);
        Assert.True(chain.Refresh());
        // On the level but below every stage, the chain waits rather than publishing under bare
        // keys.
        Assert.True(chain.Waiting);
        var stages = FinalAscentSegments.Stages;
        Climb(stages[0]);
        Engine.Step();
        Assert.True(chain.Refresh());
        Assert.Equal(("p.tfa.0.Shore", "q.tfa.0.Shore", true), (chain.Key, chain.Extra, chain.Scoped));
        // A second Refresh with nothing moved reports no change, so callers republish only on a
        // real stage change.
        Assert.False(chain.Refresh());
        var run = Guid.NewGuid();
        var shore = chain.Seed(run);
        // A stage numbered only by its group and place in the chain (2, 3: 35), atop the others.
        var top = new GameObject("Unnumbered stage");
        top.transform.position = Vector3.up * 9000;
        stages.Add(new() { Kind = "Alpine", SegmentIndex = 2, ChainIndex = 3, Root = top, Terrain = top, Type = Biome.BiomeType.Alpine });
        FinalAscentSegments.BuildGeneration++;
        Character.localCharacter.transform.position = top.transform.position + Vector3.up;
        Engine.Step();
        // Moving onto the new stage makes the held keys stale until the next Refresh.
        Assert.False(chain.Current);
        chain.Refresh();
        Assert.Equal("p.tfa.35.Alpine", chain.Key);
        Assert.NotEqual(shore, chain.Seed(run));
        Assert.NotEqual(run, shore);
        // The stage seed keeps the run id's bytes from index 4 on, so it differs from the run only
        // in the first four bytes.
        Assert.Equal(run.ToByteArray()[4..], shore.ToByteArray()[4..]);
        // Stored points follow the stage terrain.
        Assert.Equal(top.transform.InverseTransformPoint(Vector3.one), chain.StorePoint(Vector3.one));
        MapHandler.Instance.inNadir = true;
        Engine.Step();
        chain.Refresh();
        // In the nadir the key is still scoped, but with "nadir" in place of an ordinal and kind,
        // and compat reports no current stage.
        Assert.Equal(("p.tfa.nadir", true), (chain.Key, chain.Scoped));
        Assert.Null(FinalAscentCompat.Stage);
    }

    // Writes a chain file for the quicksave, then enters a new room so the next Read loads it.
    static string Restored(Guid run, string key, params (string key, string value)[] records)
    {
        using var raw = new MemoryStream();
        // leaveOpen is true and the writer is disposed at the end of this block, which flushes it
        // before raw.ToArray reads the bytes.
        using (var w = new BinaryWriter(raw, System.Text.Encoding.UTF8, true))
        {
            // Layout: the byte 1, the run id's 16 bytes, then each key and value as BinaryWriter's
            // length-prefixed strings.
            w.Write((byte)1);
            w.Write(run.ToByteArray());
            foreach (var (k, v) in records) { w.Write(k); w.Write(v); }
        }
        // The Base64 payload is tied to the current quicksave file, so changing that file
        // afterwards invalidates it.
        WinterPileCheckpoint.WritePayload(ChainFile, Quicksave.SaveFile.FullName, Convert.ToBase64String(raw.ToArray()));
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        return StagePlacementSave.Read(PhotonNetwork.CurrentRoom, key);
    }

    [Fact]
    public void ChainCheckpointRestoresOnlyAWholeFileOfThisRunAndSave()
    {
        // No final-ascent run: the save writes no chain file, but one there is still read.
        Host.Start();
        Host.Load("Level_0");
        Quicksave.SaveNow();
        // Without True Final Ascent the quicksave writes no chain file, yet the restore below
        // still reads one.
        Assert.False(File.Exists(ChainFile));
        var run = RunManager.Instance.RunId;
        const string k = Piles + ".tfa.1.Shore";
        Assert.Equal("a", Restored(run, k, (k, "a"), ("hiccup.winter.onsen.v1.tfa.1.Shore", "b")));
        // Restoring copies every record in the file into the new room, not only the key that was
        // asked for.
        Assert.Equal("b", PhotonNetwork.CurrentRoom.CustomProperties["hiccup.winter.onsen.v1.tfa.1.Shore"]);
        // A file whose run id differs from RunManager's run is refused.
        Assert.Null(Restored(Guid.NewGuid(), k, (k, "a")));
        int logged = ManualLogSource.Lines.Count;
        // One record keyed with an ordinal but no stage kind makes the whole file refused,
        // including the valid pile record.
        Assert.Null(Restored(run, k, (k, "a"), ("hiccup.winter.tree.v1.tfa.1", "c")));
        // A value of 16 × 1024 + 1 characters, one over 16 KiB, also refuses the file.
        Assert.Null(Restored(run, k, (k, new string('x', 16 * 1024 + 1))));
        // Only the last two refusals log this message, so exactly two matching lines follow the
        // count taken above.
        Assert.Equal(2, ManualLogSource.Lines.Skip(logged).Count(l => l.Contains("Could not restore expedition placements")));
        // This client's own pending publication outranks the checkpoint.
        Restored(run, "other", (k, "a"));
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        // A value this client records for the room wins over the checkpoint's "a" for the same
        // key.
        StagePlacementSave.Record(PhotonNetwork.CurrentRoom, new Hashtable { [k] = "mine" });
        Assert.Equal("mine", StagePlacementSave.Read(PhotonNetwork.CurrentRoom, k));
        // Appending to the quicksave changes its fingerprint, so the checkpoint no longer matches
        // and the next room reads nothing.
        File.AppendAllText(Quicksave.SaveFile.FullName, "later");
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.OfflineMode = true;
        Assert.Null(StagePlacementSave.Read(PhotonNetwork.CurrentRoom, k));
    }

    [Fact]
    public void VacationPlannerTalliesNoUpdateMadeOnlyOfWinterKeys()
    {
        // Online mode is used so VacationPlanner sees real SetCustomProperties traffic in the room
        // created below.
        Host.Start(() => Chainloader.LoadPlugin(typeof(VacationPlanner.VacationPlannerPlugin), AppContext.BaseDirectory), offline: false);
        Host.Switches(WinterFeatures.HolidayPiles);
        PhotonNetwork.CreateRoom("trip", NetworkingUtilities.HostRoomOptions());
        VacationPlanner.NetworkSync.Tallies = 0;
        VacationPlanner.NetworkSync.LastApplied = null;
        Host.Load("Level_0");
        var room = PhotonNetwork.CurrentRoom;
        Assert.NotNull(room.CustomProperties[Piles]);
        // The level publishes the pile layout, but an update made only of winter keys adds nothing
        // to the tally.
        Assert.Equal(0, VacationPlanner.NetworkSync.Tallies);
        room.SetCustomProperties(new Hashtable { ["vote"] = 1, [Piles + ".x"] = "y" });
        // A mixed update is tallied, and the winter key still reaches what VacationPlanner
        // applies.
        Assert.Equal(1, VacationPlanner.NetworkSync.Tallies);
        Assert.Equal("y", VacationPlanner.NetworkSync.LastApplied[Piles + ".x"]);
        // A non-string key is not a winter key, so this update counts too.
        room.SetCustomProperties(new Hashtable { [1] = 2 });
        Assert.Equal(2, VacationPlanner.NetworkSync.Tallies);
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(Host.Logged), l => l.Contains("[Error:") || l.Contains("[Warning:"));
    }
}
