/*
 * Drives the winter plugin through the Host and Engine helpers to check the reskins and the alpine
 * wind. A static Harmony prefix on GetManifestResourceStream lets a test swap any embedded
 * resource for bytes held in fed, so the resource readers can be handed bad data. The patch and
 * the dictionary outlive each test, so tests that fill fed clear it in finally. Most tests call
 * Host.Start with the features under check, load a scene, run frames with Engine.Step, assert on
 * objects found by name, then call Host.Clean. The wind tests open a Photon room first and read
 * the room's and players' custom properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakWinterEvent.Tests;

public class ReskinTests
{
    /// <summary>
    /// Player custom property holding a scout's spawn stamp: an object array of run id, view id and
    /// server timestamp. The shelter checks below show that only a stamp matching the current run
    /// and view, with a recent timestamp, spares a scout from the wind.
    /// </summary>
    const string SpawnKey = "hiccup.winter.windspawn";
    // Embedded resources the plugin reads, replaced by these bytes while a test sets them.
    static readonly Dictionary<string, byte[]> fed = new();

    /// <summary>
    /// Runs once per process. It patches the method on the runtime type of the plugin's Assembly
    /// object, so every resource read made through that type passes through Fed first.
    /// </summary>
    static ReskinTests() => new Harmony("reskin.tests").Patch(
        AccessTools.Method(typeof(WinterPlugin).Assembly.GetType(), "GetManifestResourceStream", new[] { typeof(string) }),
        prefix: new HarmonyMethod(typeof(ReskinTests), nameof(Fed)));

    /// <summary>
    /// A Harmony prefix that returns false skips the real method and hands back __result. Returning
    /// true lets the real read go ahead. Keys drop every "PeakWinterEvent." in the name, so
    /// "PeakWinterEvent.Sleigh" looks up "Sleigh".
    /// </summary>
    static bool Fed(string name, ref Stream __result)
    {
        if (!fed.TryGetValue(name.Replace("PeakWinterEvent.", ""), out var bytes)) return true;
        // A fresh stream on every call starts at position 0, so repeated reads see the whole
        // payload even after the reader has consumed or disposed an earlier one.
        __result = new MemoryStream(bytes);
        return false;
    }

    /// <summary>
    /// Reads the shipped resource from the source tree four directories above the test output, so
    /// tests can build corrupted copies of real files.
    /// </summary>
    static byte[] Real(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../src/Resources", name));

    /// <summary>
    /// Passing a log line count taken before a load limits the search to errors logged after that
    /// point.
    /// </summary>
    static string Errors(int from = -1) => string.Join("\n", Host.Errors(from));

    /// <summary>
    /// Transform.Find returns null when the path is absent, which the undress and bad-data checks
    /// rely on.
    /// </summary>
    static Transform Body(string root, string path) => Host.Find(root).transform.Find(path);

    [Fact]
    public void ChainLauncherWearsLightsAndShootsAStrand()
    {
        Host.Start(WinterFeatures.WinterReskins);
        Host.Load("Level_0");
        var launcher = Object.Instantiate((GameObject)Engine.ResourceAssets["0_Items/ChainShooter"]).GetComponent<VineShooter>();
        Engine.Step();
        // The game's own rope is hidden rather than removed, and the lights mesh stands in its
        // place.
        Assert.True(launcher.transform.Find("Chain/Rope").GetComponent<MeshRenderer>().forceRenderingOff);
        // 11 lamps on the coil, 6 on the rail: 8 vertices a ring, 41 a lamp.
        Assert.Equal(97 * 8 + 11 * 41, launcher.transform.Find("Chain/Loaded Christmas light reel").GetComponent<MeshFilter>().sharedMesh.vertexCount);
        Assert.Equal(15 * 8 + 6 * 41, launcher.transform.Find("Launcher running lights").GetComponent<MeshFilter>().sharedMesh.vertexCount);
        // The vine prefab comes from the launcher, so the strand is built by the same path a fired
        // shot takes.
        var vine = Object.Instantiate(launcher.vinePrefab).GetComponent<JungleVine>();
        vine.mid = new Vector3(2, -1, 0); vine.to = new Vector3(4, 0, 0);
        vine.ForceBuildVine();
        Engine.Step();
        Assert.True(vine.GetComponent<SpawnedVine>().vineRenderer.forceRenderingOff);
        // The deployed strand has two submeshes; the span check below shows that submesh 1 holds
        // the lamps.
        Assert.Equal(2, vine.transform.Find("Deployed Christmas lights").GetComponent<MeshFilter>().sharedMesh.subMeshCount);
        Host.Clean();
    }

    [Fact]
    public void StrandSpanHangsALampPer078AndSkipsCoincidentPoints()
    {
        var vine = new GameObject("vine", typeof(JungleVine)).GetComponent<JungleVine>();
        vine.colliderRoot = new GameObject("Colliders").transform;
        // All three collider points start at the origin, so the first two coincide and only the
        // third is moved.
        for (int i = 0; i < 3; i++) new GameObject("c").transform.SetParent(vine.colliderRoot, false);
        vine.colliderRoot.GetChild(2).localPosition = Vector3.right * 3.9f;
        // A 3.9-long chain gets 5 lamps; the doubled first point makes no ring of its own.
        Mesh span = ChristmasLightStrand.Span(vine);
        // Lamps come one per 0.78 along the chain: 3.9 / 0.78 = 5. The two rings come from the
        // merged start point and the end point.
        Assert.Equal(2 * 8 + 5 * 41, span.vertexCount);
        // Five lamps give 5 × 120 = 600 indices in the lamp submesh.
        Assert.Equal(5 * (2 * 48 + 24), (int)span.GetSubMesh(1).indexCount);
    }

    [Fact]
    public void ScoutmastersWearSantaOutfits()
    {
        Host.Start(WinterFeatures.WinterReskins);
        Host.Load("Airport");
        // Checks both the seated scoutmaster, whose mesh hangs under Legs, and the roaming one
        // under ScoutMaster/Body.
        foreach (var body in new[] { Body("scoutmaster Myres", "Legs"), Body("Scoutmaster", "ScoutMaster/Body") })
        {
            var coat = body.Find("Scoutmaster Santa outfit").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal("Scoutmaster's winter coat", coat.sharedMesh.name);
            // Bone order matters: index 1 is Head, and the Santa hat is parented to it.
            Assert.Equal(new[] { "Hip", "Head" }, coat.bones.Select(b => b.name));
            Assert.NotNull(coat.bones[1].Find("Scoutmaster's Santa hat"));
            // The original Hat renderer sits next to the body and is only hidden, so it can be
            // shown again.
            Assert.True(body.parent.Find("Hat").GetComponent<Renderer>().forceRenderingOff);
        }
        // A roaming Scoutmaster that despawns gives back his hat; he is dressed again when he returns.
        var roaming = Host.Find("Scoutmaster");
        roaming.SetActive(false);
        // Undressing needs a frame to run before the hat and outfit are checked.
        Engine.Step();
        Assert.False(Body("Scoutmaster", "ScoutMaster/Hat").GetComponent<Renderer>().forceRenderingOff);
        Assert.Null(Body("Scoutmaster", "ScoutMaster/Body/Scoutmaster Santa outfit"));
        roaming.SetActive(true);
        // No frame is stepped here, so the outfit is back as soon as the object is active again.
        Assert.NotNull(Body("Scoutmaster", "ScoutMaster/Body/Scoutmaster Santa outfit"));
        Host.Clean();
    }

    [Fact]
    public void RescueHelicopterBecomesASleigh()
    {
        Host.Start(WinterFeatures.WinterReskins);
        Host.Load("Level_0");
        var peak = PeakHandler.Instance;
        var anchorPrefab = ((GameObject)Engine.ResourceAssets["RopeAnchorWithRope"]).GetComponent<RopeAnchor>();
        // Offsetting the shared prefab's anchor point shows that the sleigh places the anchor by
        // its anchorPoint, not by its root. The offset is undone in finally because later tests
        // use the same prefab asset.
        anchorPrefab.anchorPoint.localPosition = Vector3.down * 0.5f;
        try
        {
            peak.SummonHelicopter();
            Engine.Step();
        }
        finally { anchorPrefab.anchorPoint.localPosition = Vector3.zero; }
        var heli = peak.peakSequence.transform.Find("Heli/Helicopter");
        Assert.True(heli.Find("Body").GetComponent<MeshRenderer>().forceRenderingOff);
        var sleigh = heli.Find("Winter rescue sleigh");
        Assert.NotNull(sleigh.Find("Scoutmaster/Scoutmaster Santa outfit"));
        Assert.NotNull(sleigh.Find("Driver's Santa hat"));
        Assert.NotNull(sleigh.Find("Scoutmaster eye"));
        // The anchor hangs from the cleat, with the wrapped rope starting there.
        var cleat = sleigh.Find("Boarding cleat");
        var rope = peak.peakSequence.GetComponent<PeakSequence>().ropeInstance;
        // Even with the half-unit offset, the anchor point lands on the cleat within 1e-4.
        Assert.True(Vector3.Distance(cleat.position, rope.attachedToAnchor.anchorPoint.position) < 1e-4f);
        var line = rope.GetComponent<RopeBoneVisualizer>();
        Assert.Same(cleat, line.StartTransform);
        // The wrapped rope's material gets a texture in _BaseTexture, the same slot the
        // marshmallow stripes use.
        Assert.NotNull(line.ropeMaterial.GetTexture("_BaseTexture"));
        // 4410 bytes of 16-bit samples at 22050 Hz.
        var bells = heli.GetComponent<AudioSource>().clip;
        Assert.Equal(("Harness bells", 2205, 22050), (bells.name, bells.samples, bells.frequency));
        // In the peak cutscene the seated Scoutmaster's body is hidden, and the sleigh gets its
        // own boarding rope.
        Assert.True(Body("Peak", "Cutscene/Scouts/Others/ScoutMaster/ScoutMaster Sit/Body").GetComponent<Renderer>().forceRenderingOff);
        Assert.NotNull(Body("Peak", "Cutscene/Scouts/Winter rescue sleigh/Boarding rope"));
        // The final ending builds a separate film rig, which is reskinned again: sleigh, paper
        // rope material and the waking Scoutmaster's outfit.
        peak.EndCutsceneFinal();
        var film = peak.endCutsceneFinal.transform.Find("CutsceneFinalEnding");
        Assert.NotNull(film.Find("Helicopter/Helicopter/Winter rescue sleigh"));
        Assert.Equal("Wrapping paper rescue line", film.Find("Helicopter/Rope").GetComponent<LineRenderer>().sharedMaterial.name);
        Assert.NotNull(film.Find("Scout_WakeUp/ScoutMaster/Body/Scoutmaster Santa outfit"));
        Host.Clean();
    }

    [Fact]
    public void MarshmallowsGetCandyStripesAndIconsChange()
    {
        Host.Start(WinterFeatures.WinterReskins);
        Host.Load("Level_0");
        // Marshmallow is picked from the loaded item list by its UI name, so the check is on the
        // prefab the game spawns from.
        var mallow = Item.ALL_ITEMS.First(i => i.UIData.itemName == "Marshmallow");
        Assert.Equal("Winter candy cane stripes", mallow.transform.Find("Marshmallow (1)").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseTexture").name);
        // The HUD's pocket slot shows the marshmallow's holiday icon.
        Host.Hold(Character.localCharacter, mallow.itemID);
        Assert.Equal("Winter Marshmallow icon", GUIManager.instance.GetComponentInChildren<InventoryItemUI>().icon.texture.name);
        ItemDatabase.TryGetItem("ChainShooter", out var launcher);
        // The item found under "ChainShooter" reports the ChainLauncher winter icon through
        // GetIcon.
        Assert.Equal("Winter ChainLauncher icon", launcher.UIData.GetIcon().name);
        Host.Clean();
    }

    [Fact]
    public void ResourceReadersRejectBadDataAndRetry()
    {
        try
        {
            // Only the four-byte magic is changed (a valid file starts "WSM1", as the hand-built
            // outfit below shows), so the reader must reject it on the header alone.
            fed["ScoutmasterOutfit"] = Encoding.ASCII.GetBytes("WSM2").Concat(Real("ScoutmasterOutfit.wsm").Skip(4)).ToArray();
            // The same header-only corruption, for the sleigh mesh.
            fed["Sleigh"] = Encoding.ASCII.GetBytes("WSL0").Concat(Real("Sleigh.wsl").Skip(4)).ToArray();
            using (var packed = new MemoryStream())
            {
                // A well-formed gzip stream of 1000 zero bytes, which the band reader reports as
                // incomplete.
                using (var gz = new GZipStream(packed, CompressionMode.Compress)) gz.Write(new byte[1000]);
                fed["SkewerBands"] = packed.ToArray();
            }
            // Two little-endian samples: 0x4000 is 16384, or 0.5 of 32768, and 0xC000 is -16384,
            // or -0.5.
            fed["SleighBells"] = new byte[] { 0, 0x40, 0, 0xC0, 7 };
            Host.Start(WinterFeatures.WinterReskins);
            Host.Load("Airport");
            Assert.Contains("Unknown Scoutmaster outfit.", Errors());
            // A bad header leaves the scoutmaster undressed rather than half built.
            Assert.Null(Body("scoutmaster Myres", "Legs/Scoutmaster Santa outfit"));
            // The first 40 real bytes pass the header check but end mid-read, so the failure shows
            // up as an EndOfStreamException.
            fed["ScoutmasterOutfit"] = Real("ScoutmasterOutfit.wsm")[..40];
            int logged = ManualLogSource.Lines.Count;
            Host.Load("Airport");
            Assert.Contains("EndOfStreamException", Errors(logged));
            // With the override gone, the next load reads the real resource and dresses him, so a
            // failed read is not remembered.
            fed.Remove("ScoutmasterOutfit");
            Host.Load("Airport");
            Assert.NotNull(Body("scoutmaster Myres", "Legs/Scoutmaster Santa outfit"));

            logged = ManualLogSource.Lines.Count;
            Host.Load("Level_0");
            var peak = PeakHandler.Instance;
            var spawn = peak.peakSequence.GetComponent<PeakSequence>().ropeSpawnPoint;
            // The spawn position is recorded to show that a failed sleigh leaves the rope spawn
            // point where it was.
            Vector3 at = spawn.position;
            peak.SummonHelicopter();
            Engine.Step(10);
            Assert.Contains("Unknown sleigh mesh.", Errors(logged));
            Assert.Contains("Incomplete candy cane bands.", Errors(logged));
            // When the bands fail, the marshmallow keeps its stock texture.
            Assert.Equal("T_Marshmallow", Host.Find("Marshmallow(Clone)").transform.Find("Marshmallow (1)").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseTexture").name);
            var heli = peak.peakSequence.transform.Find("Heli/Helicopter");
            Assert.False(heli.Find("Body").GetComponent<MeshRenderer>().forceRenderingOff);
            Assert.Equal(at, spawn.position);
            // Removing the sleigh override and ending the cutscene builds the sleigh on a later
            // attempt.
            fed.Remove("Sleigh");
            peak.EndCutscene();
            Assert.NotNull(heli.Find("Winter rescue sleigh"));
            // A trailing odd byte is dropped; samples are signed 16-bit over 32768.
            var bells = new float[2];
            heli.GetComponent<AudioSource>().clip.GetData(bells, 0);
            Assert.Equal(new[] { 0.5f, -0.5f }, bells);
            // Only the band failure reaches the engine as an exception; the outfit and sleigh
            // failures appear only in the log.
            Assert.All(Engine.Exceptions, e => Assert.Equal("Incomplete candy cane bands.", e.Message));
        }
        finally { fed.Clear(); }
    }

    [Fact]
    public void OutfitVerticesSampleTexelCentresAndKeepTheHeavierBoneFirst()
    {
        // Four swatches, joints Hip and Head; vertex 0 is swatch 2, Hip then Head with weight byte 64.
        var w = new BinaryWriter(new MemoryStream());
        // Magic "WSM1", then a swatch count of 4, then 12 zero bytes.
        w.Write(Encoding.ASCII.GetBytes("WSM1")); w.Write((byte)4); w.Write(new byte[12]);
        // Two joint names, each written as a length byte followed by ASCII.
        w.Write((byte)2); foreach (var j in new[] { "Hip", "Head" }) { w.Write((byte)j.Length); w.Write(Encoding.ASCII.GetBytes(j)); }
        // Vertex count as a ushort; each vertex is three floats, then swatch, first bone, second
        // bone and weight bytes.
        w.Write((ushort)3);
        foreach (var (v, swatch, a, b, weight) in new[] { (Vector3.zero, 2, 0, 1, 64), (Vector3.right, 0, 0, 0, 0), (Vector3.forward, 0, 0, 0, 0) })
        { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(new[] { (byte)swatch, (byte)a, (byte)b, (byte)weight }); }
        // One triangle: an index count of 1, then vertices 0, 1 and 2.
        w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)2);
        try
        {
            fed["ScoutmasterOutfit"] = ((MemoryStream)w.BaseStream).ToArray();
            Host.Start(WinterFeatures.WinterReskins);
            Host.Load("Airport");
            var coat = Body("scoutmaster Myres", "Legs/Scoutmaster Santa outfit").GetComponent<SkinnedMeshRenderer>();
            // Lifting Head by 10 moves vertex 0 by 10 times Head's weight.
            coat.bones[1].position += Vector3.up * 10;
            var posed = new Mesh();
            coat.BakeMesh(posed);
            // Swatch 2 of 4 sampled at its texel centre: (2 + 0.5) / 4 = 0.625, and v = 0.5 on the
            // single row.
            Assert.Equal(new Vector2(0.625f, 0.5f), posed.uv[0]);
            // 10 × 191/255 ≈ 7.49, so Head carries 1 − 64/255 and Hip 64/255. The heavier Head
            // becomes the first bone weight even though Hip was written first.
            Assert.Equal(10 * (1 - 64 / 255f), posed.vertices[0].y, 4);
            Host.Clean();
        }
        finally { fed.Clear(); }
    }

    [Fact]
    public void AlpineWindBlowsOnEligibleClimbs()
    {
        // LocalPlayer is shared across tests, so a stamp left by an earlier run is cleared before
        // the spawn stamp is checked.
        PhotonNetwork.LocalPlayer.CustomProperties.Remove(SpawnKey);
        Host.Start(WinterFeatures.AlpineWind, offline: false);
        PhotonNetwork.CreateRoom("wind", NetworkingUtilities.HostRoomOptions());
        Host.Load("Level_0");
        var gust = Body("Map", "Biome_1/Beach/Winter Alpine Wind").GetComponent<WindChillZone>();
        string run = RunManager.Instance.RunId.ToString("N");
        // The room stores the wind clock as an object array. Element 0 joins the hyphen-free run
        // id, the scene and 0; element 2 is false and element 4 is 30.
        var clock = (object[])PhotonNetwork.CurrentRoom.CustomProperties[ExpandedAlpineWind.RoomKey];
        Assert.Equal((run + "/Level_0/0", false, 30f), ((string)clock[0], (bool)clock[2], (float)clock[4]));
        var me = Character.localCharacter;
        var stamp = (object[])PhotonNetwork.LocalPlayer.CustomProperties[SpawnKey];
        // Only the first two stamp entries are compared, because the third is a server timestamp.
        Assert.Equal(new object[] { run, me.photonView.ViewID }, stamp[..2]);
        // The first calm and the spawn grace last 30 s; then the gust chills the exposed scout.
        Engine.Step(1860);
        Assert.True(gust.windActive);
        Assert.True(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) > 0);
        // A revive starts a new grace.
        me.ReviveCharacter();
        Engine.Step(60);
        Assert.True(gust.windActive);
        Assert.Equal(0, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
        Host.Clean();
    }

    [Fact]
    public void WindFollowsRoutesAndSheltersScouts()
    {
        Host.Start(WinterFeatures.AlpineWind, offline: false);
        PhotonNetwork.CreateRoom("wind", NetworkingUtilities.HostRoomOptions());
        // This loads the scene directly, without Host.Load's frame stepping; the Engine.Step calls
        // that follow let the wind set up.
        SceneManager.LoadScene("Level_0");
        var segments = MapHandler.Instance.segments;
        // Moves a segment's reconnect spawn and campfire to new heights, keeping their x and z, to
        // steer the mist band.
        void Heights(int segment, float spawn, float fire)
        {
            var s = segments[segment];
            s.reconnectSpawnPos.position = new Vector3(s.reconnectSpawnPos.position.x, spawn, s.reconnectSpawnPos.position.z);
            s.segmentCampfire.transform.position = new Vector3(s.segmentCampfire.transform.position.x, fire, s.segmentCampfire.transform.position.z);
        }
        WindHeightEffect Mist() => Host.Find("Winter Alpine Wind").GetComponent<WindHeightEffect>();
        Heights(0, 100, 200);
        Heights(1, 100, 120);
        Engine.Step(30);
        // Spawn 100 with fire 200 gives a 135–175 band, and spawn 100 with fire 120 gives 114–154;
        // both are 40 high.
        Assert.Equal((135f, 175f), (Mist().fromHeight, Mist().toHeight));
        MapHandler.JumpToSegment(Segment.Alpine);
        Engine.Step(30);
        Assert.Equal((114f, 154f), (Mist().fromHeight, Mist().toHeight));
        // Caldera (route 3) gets no storm; the peak (route 7) does.
        MapHandler.JumpToSegment(Segment.Caldera);
        Engine.Step(30);
        Assert.Equal(0, Host.Count("Winter Alpine Wind"));
        // With no storm on the route, the static WindChillZone.instance is cleared as well as the
        // object.
        Assert.Null(WindChillZone.instance);
        MapHandler.JumpToSegment(Segment.Peak);
        Engine.Step(30);
        // On the peak route the wind object sits under the VOID map root's Beach segment.
        var zone = Body("Map", "VOID/Beach/Beach_Segment/Winter Alpine Wind").GetComponent<WindChillZone>();
        zone.RPCA_ToggleWind(true, Vector3.right, 60);

        // A remote scout: exposed unless at a campfire or just spawned in this run.
        var scout = Host.Friend(Vector3.zero);
        var friend = scout.photonView.Owner;
        Vector3 fire = segments[5].segmentCampfire.transform.position;
        // Sets the remote owner's stamp, or removes it when null. It then places the scout so its
        // Center sits at the campfire plus offset, applies one wind step and reports whether the
        // velocity changed.
        bool Blown(Vector3 offset, object[] stamp = null)
        {
            friend.CustomProperties[SpawnKey] = stamp;
            // Shifting by the difference from Center, not setting the position, puts Center
            // exactly on the target.
            scout.transform.position += fire + offset - scout.Center;
            var body = scout.GetComponent<Rigidbody>();
            Vector3 was = body.linearVelocity;
            zone.AddWindForceToCharacter(scout, 1);
            return body.linearVelocity != was;
        }
        string run = RunManager.Instance.RunId.ToString("N");
        int now = PhotonNetwork.ServerTimestamp, view = scout.photonView.ViewID;
        // Horizontal distances from the fire: √(30² + 26²) ≈ 39.7 is sheltered, while √(30² + 27²)
        // ≈ 40.4 is not. A height of 11.99 is sheltered and 12.5 is not.
        Assert.False(Blown(new Vector3(30, 11.99f, 26)));
        Assert.True(Blown(new Vector3(30, 12.5f, 0)));
        Assert.True(Blown(new Vector3(30, 0, 27)));
        // At 100 units out no campfire shelters him, so only the stamp decides. A stamp ahead of
        // server time shelters, one 30000 ms old does not, and a wrong view id or run id never
        // does.
        Assert.False(Blown(Vector3.forward * 100, new object[] { run, view, now + 1000 }));
        Assert.True(Blown(Vector3.forward * 100, new object[] { run, view, now - 30000 }));
        Assert.True(Blown(Vector3.forward * 100, new object[] { run, view + 1, now }));
        Assert.True(Blown(Vector3.forward * 100, new object[] { "other", view, now }));

        // A custom run without clouds has no storm.
        RunSettings.IsCustomRun = true;
        RunSettings.values[RunSettings.SETTINGTYPE.Clouds] = 0;
        try
        {
            MapHandler.JumpToSegment(Segment.Beach);
            Engine.Step(30);
            Assert.Equal(0, Host.Count("Winter Alpine Wind"));
        }
        finally { RunSettings.IsCustomRun = false; RunSettings.values.Clear(); }
        Host.Clean();
    }
}
