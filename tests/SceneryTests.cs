using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using StandIn;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace PeakWinterEvent.Tests;

public class SceneryTests
{
    // Starts the plugin out of any room, as at the game's start, with these switches: a solo run (the scene
    // builder's offline room) snapshots them when its first scene loads.
    static void Start(WinterFeatures features) => Host.Start(features, offline: false);

    // Steps frames in real time until done (the plugin reads the Airport layout on another thread).
    static bool Until(Func<bool> done, double seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Engine.Step(); Thread.Sleep(2); }
        return done();
    }

    // What a global holds while the main camera renders (read after the plugin's own render hooks).
    static T WhileRendering<T>(Func<T> read)
    {
        T seen = default;
        Action<ScriptableRenderContext, Camera> hook = (_, camera) => { if (camera == Camera.main) seen = read(); };
        RenderPipelineManager.beginCameraRendering += hook;
        try { Engine.Step(); } finally { RenderPipelineManager.beginCameraRendering -= hook; }
        return seen;
    }

    static void Near(Vector4 e, Vector4 a) => Assert.True(Math.Abs(e.x - a.x) + Math.Abs(e.y - a.y) + Math.Abs(e.z - a.z) + Math.Abs(e.w - a.w) < 1e-3f, $"{e} != {a}");

    static readonly int LightMap = Shader.PropertyToID("_LightMap"), GridOffset = Shader.PropertyToID("_GridOffset"),
        Centre = Shader.PropertyToID("gridOffset"), SkyTop = Shader.PropertyToID("SkyTopColor");

    [Fact]
    public void TitleShowsTheWinterPanoramaWithGuestAndSnowThenGivesTheBeachBack()
    {
        Start(WinterFeatures.ChristmasAirport | WinterFeatures.WinterReskins);
        Host.Load("Title");
        var canvas = Host.Find("Canvas").transform;
        var scenery = Host.Find("Winter title scenery");
        Assert.Same(scenery.transform, canvas.GetChild(0));
        Assert.True(scenery.activeInHierarchy);
        Assert.Equal(5, scenery.layer);
        // The JPEG path (the stand-in GPU has no BC7): the placeholder JPEG's own size.
        var panorama = (Texture2D)scenery.GetComponent<WinterPanorama>().texture;
        Assert.Equal(("Winter title panorama", 32, 9), (panorama.name, panorama.width, panorama.height));
        var guest = Host.Find("Scoutmaster in the pool").GetComponent<WinterTitleGuest>();
        Assert.True(guest.isActiveAndEnabled);
        Assert.Equal("Scoutmaster at the winter springs", guest.texture.name);
        var snow = Host.Find("Title snowfall").GetComponent<WinterTitleSnow>();
        Assert.Equal("snow.flake-texture", snow.texture.name);
        Assert.True(snow.mesh.currentVertCount > 0 && snow.mesh.currentVertCount % 4 == 0 && snow.mesh.currentVertCount <= 600);
        // The beach is hidden: the camera draws only the UI layer (1 << 5) and the vignette takes the winter tint.
        var camera = Host.Find("MainCamera").GetComponent<Camera>();
        var vignette = Host.Find("Vignette").GetComponent<Image>();
        Assert.Equal(32, camera.cullingMask);
        Assert.Equal(new Color(0.170f, 0.000f, 0.063f, 0.388f), vignette.color);

        Host.Switches(WinterFeatures.WinterReskins);
        Engine.Step();
        Assert.False(scenery.activeSelf);
        Assert.Equal(-1, camera.cullingMask);
        Assert.Equal(Color.white, vignette.color);
        Host.Clean();
    }

    [Fact]
    public void PanoramaCropsToTheRectAndKeepsTheGuestOnItsPixels()
    {
        Start(WinterFeatures.ChristmasAirport | WinterFeatures.WinterReskins);
        Host.Load("Title", 1);
        var image = Host.Find("Winter title scenery").GetComponent<WinterPanorama>();
        var guest = Host.Find("Scoutmaster in the pool").GetComponent<RectTransform>();
        // 16:9 (1920×1080): the central half of the width; the guest's left edge 2490/5120 maps to 0.473,
        // his top (row 917 of 1440) to 1 − 917/1440.
        Near(new Vector4(.25f, 0, .5f, 1), ToV(image.uvRect));
        Assert.Equal(0.4727f, guest.anchorMin.x, 3);
        Assert.Equal(1 - 917 / 1440f, guest.anchorMax.y, 3);
        // 48:9, wider than the panorama: full width, the central two thirds of the height.
        image.rectTransform.offsetMax = new Vector2(3840, 0);
        Near(new Vector4(0, 1 / 6f, 1, 2 / 3f), ToV(image.uvRect));
        Assert.Equal(2490 / 5120f, guest.anchorMin.x, 3);
        Assert.Equal((1 - 917 / 1440f - 1 / 6f) * 1.5f, guest.anchorMax.y, 3);
        // An empty rect keeps the last crop.
        image.rectTransform.offsetMax = new Vector2(-1920, 0);
        Near(new Vector4(0, 1 / 6f, 1, 2 / 3f), ToV(image.uvRect));
        // A mask set by something else while the winter title shows is not overwritten on the way back.
        var camera = Host.Find("MainCamera").GetComponent<Camera>();
        camera.cullingMask = 7;
        Host.Switches(WinterFeatures.None);
        Engine.Step();
        Assert.Equal(7, camera.cullingMask);
        Host.Clean();
    }

    static Vector4 ToV(Rect r) => new(r.x, r.y, r.width, r.height);

    [Fact]
    public void OnADeviceWithBlockCompressionTheTitleAndTheMoonGateLoadTheirRawTextures()
    {
        // A usual desktop card: BC7 and DXT1, textures up to 16384.
        Host.Start(() => { Device.MaxTextureSize = 16384; Device.Formats.UnionWith(new[] { TextureFormat.BC7, TextureFormat.DXT1 }); });
        Host.Switches(WinterFeatures.ChristmasAirport | WinterFeatures.ChristmasVoid);
        Host.Load("Title");
        var panorama = Host.Find("Winter title scenery").GetComponent<WinterPanorama>().texture;
        Assert.Equal((5120, 1440, GraphicsFormat.RGBA_BC7_SRGB), (panorama.width, panorama.height, panorama.graphicsFormat));
        Host.Load("Level_0");
        MapHandler.JumpToSegment(Segment.Peak);
        Engine.Step(60);
        var vista = Host.Find("Peak Gate Moon").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_FakePeak");
        Assert.Equal(("Moon Gate winter summit", 1536, 1536, GraphicsFormat.RGBA_DXT1_SRGB, 11),
            (vista.name, vista.width, vista.height, vista.graphicsFormat, vista.mipmapCount));
        Host.Clean();
    }

    [Fact]
    public void ChristmasAirportBuildsTheHolidayWingWithLightingAndWindowSnow()
    {
        Start(WinterFeatures.ChristmasAirport);
        Host.Load("Airport", 1);
        var wall = Host.Find("Climbing wall").GetComponent<MeshRenderer>();
        var stone = wall.sharedMaterial;
        Assert.True(Until(() => Host.Find("Winter Airport")));
        Engine.Step(60);
        var wing = Host.Find("Winter Airport");
        Assert.Equal("Map", wing.transform.parent.name);
        Assert.True(wing.activeInHierarchy);
        // The layout's 139 nodes, the snowfall root and its three banks.
        Assert.Equal(143, wing.GetComponentsInChildren<Transform>(true).Length - 1);
        var decor = Host.Find("Holiday decor");
        Assert.Equal("airport.decor", decor.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(new[] { "airport.m-holidayprops", "airport.m-holidaylights", "airport.m-holidaymetallic" },
            decor.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
        Assert.Equal("airport.decor-collision", decor.GetComponent<MeshCollider>().sharedMesh.name);
        Assert.Equal("airport.reflection-cube", Host.Find("Holiday reflections").GetComponent<ReflectionProbe>().customBakedTexture.name);
        // The native special-day zone steps aside for the holiday one; the sun is a copy of its light.
        Assert.False(Host.Find("SpecialDay Airport").activeSelf);
        var zone = Host.Find("Holiday lighting zone").GetComponent<SpecialDayZone>();
        Assert.Contains(zone, SpecialDayManager.instance.zones);
        Assert.Same(Host.Find("Holiday sun").GetComponent<Light>(), zone.specialLight);
        Assert.Equal(LightType.Directional, zone.specialLight.type);
        // The climbing wall wears a holiday copy of its material.
        Assert.NotSame(stone, wall.sharedMaterial);
        Assert.Equal("Climbing Wall", wall.sharedMaterial.name);
        // The baked volume is bound only while the camera renders.
        Assert.Equal("airport.light-volume", WhileRendering(() => Shader.GetGlobalTexture(LightMap))?.name);
        Assert.Null(Shader.GetGlobalTexture(LightMap));
        // Window snow: prewarmed, and each bank's limit is above rate × longest life, so it is never clipped.
        foreach (var (bank, limit) in new[] { ("Gate windows", 108), ("Check-in windows", 72), ("North windows", 60) })
        {
            var flakes = Host.Find(bank).GetComponent<ParticleSystem>();
            Assert.Equal(limit, flakes.main.maxParticles);
            Assert.InRange(flakes.particleCount, limit / 2, limit - 1);
            Assert.Equal("snow.flake-material", flakes.GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
        }
        Host.Clean();
    }

    [Fact]
    public void AirportBuildFailingOnAMissingAssetLeavesNothingAndIsRetried()
    {
        Start(WinterFeatures.ChristmasAirport);
        Host.Load("Airport", 1);
        Assert.True(Until(() => WinterDecor.ActiveFeatures != WinterFeatures.None));
        WinterAssets.Unload();
        Assert.True(Until(() => Host.Errors().Length > 0));
        Assert.Contains("Could not restore Airport hierarchy", Host.Errors()[0]);
        Assert.Contains("Missing December Airport asset airport.reflection-cube", Host.Errors()[0]);
        Engine.Step();
        Assert.Equal(0, Host.Count("Winter Airport"));
        // Once the bundle is back, the next try (5 s later) builds one wing.
        WinterAssets.LoadBundles(Host.Plugin);
        Engine.Step(310);
        Assert.Equal(1, Host.Count("Winter Airport"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AirportLayoutMaths()
    {
        Start(WinterFeatures.None);
        Host.Load("Title", 1);
        // Bounds about the node's position; the outer bounds one blend wider.
        var node = new GameObject("Zone");
        node.transform.position = new Vector3(1, 2, 3);
        var zone = node.AddComponent<SpecialDayZone>();
        new AirportZone { boundsSize = Vector3.one * 10, blend = 2 }.Apply(zone, null);
        Assert.Equal(new Bounds(new Vector3(1, 2, 3), Vector3.one * 10), zone.bounds);
        Assert.Equal(new Bounds(new Vector3(1, 2, 3), Vector3.one * 12), zone.outerBounds);
        // Grid (5,5,5), spacing 2, centre 0: the second set takes the corner (-4,-4,-4); both go back after the view.
        Shader.SetGlobalVector(GridOffset, new Vector4(9, 9, 9, 9));
        var volume = new GameObject("Volume").AddComponent<AirportVolume>();
        volume.Configure(new AirportVolumeData { grid = Vector3.one * 5, spacing = 2 }, new Texture3D(1, 1, 1, TextureFormat.RGBA32, false));
        Near(new Vector4(-4, -4, -4, 0), WhileRendering(() => Shader.GetGlobalVector(GridOffset)));
        Near(Vector4.zero, WhileRendering(() => Shader.GetGlobalVector(Centre)));
        Near(new Vector4(9, 9, 9, 9), Shader.GetGlobalVector(GridOffset));
        Host.Clean();
    }

    [Fact]
    public void FallingSnowFollowsTheScoutInTheSnowfieldAndTintsTheSky()
    {
        Start(WinterFeatures.FallingSnow);
        Host.Load("Level_0", 1);
        // The middle of the beach, inside the original snowfield (its spawn lies south of it).
        var scout = Character.localCharacter;
        scout.transform.position = new Vector3(2.9f, 788, -409);
        Engine.Step(120);
        var flakes = Host.Find("Winter Event Snowfall").GetComponent<ParticleSystem>();
        Assert.True(flakes.isPlaying && flakes.particleCount > 0);
        Assert.Equal("snow.flake-material", flakes.GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
        // Campaign snow falls from 55 m above the scout.
        Near(scout.Center + Vector3.up * 55, flakes.transform.position);
        // Exposed: grey 0.5 is drawn 73% of the way to its bluish grey (0.405, 0.45, 0.5).
        Shader.SetGlobalColor(SkyTop, new Color(.5f, .5f, .5f));
        Near(new Vector4(0.43065f, 0.4635f, 0.5f, 1), WhileRendering(() => (Vector4)Shader.GetGlobalColor(SkyTop)));
        Near(new Vector4(.5f, .5f, .5f, 1), Shader.GetGlobalColor(SkyTop));
        // Campaign snow ignores a roof; out of the snowfield it stops.
        var roof = new GameObject("Roof", typeof(BoxCollider));
        roof.layer = HelperFunctions.TerrainLayer;
        roof.transform.position = scout.Center + Vector3.up * 5;
        Engine.Step(30);
        Assert.True(flakes.isPlaying);
        scout.transform.position = new Vector3(2.9f, 618, -772);
        Engine.Step(30);
        Assert.False(flakes.isPlaying);
        Host.Clean();
    }

    [Fact]
    public void SnowfallWaitsForItsMaterial()
    {
        Start(WinterFeatures.FallingSnow | WinterFeatures.ExpandedBiomes);
        Host.Load("Level_0", 60);
        Assert.True(Snowfall.IsFalling);
        Snowfall.Reset();
        WinterAssets.Unload();
        Engine.Step(30);
        Assert.Equal(0, Host.Count("Winter Event Snowfall"));
        WinterAssets.LoadBundles(Host.Plugin);
        Engine.Step(30);
        Assert.True(Snowfall.IsFalling);
        Assert.Equal(1, Host.Count("Winter Event Snowfall"));
        Host.Clean();
    }
}
