/*
 * Each frame, Tick decides whether snow should fall on the observed point, then creates the
 * emitter if needed, positions it, plays it or stops it, and removes flakes that drift into lava.
 * The area test depends on the mode. In the campaign, the observed point must lie in map-relative
 * boxes. In an ascent, the stage kind decides. The open-sky raycast is cached for 0.25 s in
 * nextShelterCheck and exposed. Reset must run on a scene change so the next Tick builds a fresh
 * emitter in the new scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

// A world-space snowfall that follows the observed character: it falls straight down from
// an emitter held above the head, only in snowy areas, only under open sky (the original
// snowfield excepted) and never inside an active lava field.
internal static class Snowfall
{
    /// <summary>
    /// The one shared emitter, built lazily by Create and dropped by Reset; null means none exists
    /// yet.
    /// </summary>
    private static ParticleSystem flakes;
    private static ParticleSystemRenderer flakeRenderer;
    /// <summary>
    /// Scratch buffer for CullFlakesInLava, allocated once at maxParticles (1000) and reused on
    /// every cull.
    /// </summary>
    private static ParticleSystem.Particle[] particles;
    /// <summary>
    /// Shelter cache: exposed is reused until unscaled time passes nextShelterCheck, and setting it
    /// to 0 forces a fresh raycast.
    /// </summary>
    private static float nextShelterCheck;
    private static bool exposed;

    internal static bool IsFalling => flakes != null && flakes.isPlaying;

    internal static void Tick(Scene scene, Transform map, bool expandedBiomes, LavaFloodplain lava,
        bool ascent, FinalAscentCompat.StageInfo stage)
    {
        // Prefers the observed character's centre and falls back to the main camera; with neither,
        // snow stops and the shelter cache is cleared.
        Vector3 observed;
        if (Character.observedCharacter != default)
            observed = Character.observedCharacter.Center;
        else if (Camera.main != null)
            observed = Camera.main.transform.position;
        else
        {
            Stop(scene);
            nextShelterCheck = 0f;
            return;
        }

        // Outside an ascent, expandedBiomes makes every point valid. In an ascent without the
        // void, the stage test replaces both. With the void active, campaign is false, so valid
        // equals expandedBiomes.
        bool campaign = !ascent && !Peak.VoidBiome.VoidBiomeActive && InOriginalSnowfield(map, observed);
        bool valid = campaign || expandedBiomes;
        if (ascent && !Peak.VoidBiome.VoidBiomeActive)
            valid = InAscentSnowfield(stage, observed, expandedBiomes);

        // A lava field that is no longer active is ignored.
        lava = lava != null && lava.Active ? lava : null;
        if ((lava != null && lava.Contains(observed)) || !valid) { Stop(scene); return; }

        bool openSky = HasOpenSky(scene, observed);
        // Campaign snow falls even under a ceiling; everywhere else a roof overhead stops it.
        if (!campaign && !openSky) { Stop(scene); return; }

        if (flakes == null) Create(scene);
        // Create returns without an emitter while the material is missing, so the next tick tries
        // again.
        if (flakes == null) return;

        SnowSky.SetExposure(scene, openSky);
        // Flakes spawn in a 10 m tall box and fall 50 m in their lifetime. From 55 m up they land
        // 0–10 m above the observer; from 25 m they end 20–30 m below.
        flakes.transform.position = observed + Vector3.up * (campaign ? 55f : 25f);
        if (!flakes.isPlaying)
        {
            var main = flakes.main;
            // Prewarm is set before Play, so outside the campaign the air is already full of snow
            // when it starts.
            main.prewarm = !campaign;
            flakes.Play(); // omit children: the emitter owns none
        }

        if (lava != null && lava.Intersects(flakeRenderer.bounds))
            CullFlakesInLava(lava);
    }

    private static void Stop(Scene scene)
    {
        SnowSky.SetExposure(scene, false);
        // Clearing removes the flakes already in flight at once instead of letting them finish
        // falling.
        if (flakes != null && flakes.isPlaying) flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private static void CullFlakesInLava(LavaFloodplain lava)
    {
        // Only while the emitter's bounds overlap the lava field.
        particles ??= new ParticleSystem.Particle[flakes.main.maxParticles];
        // Compacts the survivors in place and keeps their order. For example, with count 5 and
        // flakes 1 and 3 inside the lava, flakes 0, 2 and 4 move to slots 0–2 and kept is 3.
        int count = flakes.GetParticles(particles);
        int kept = 0;
        for (int i = 0; i < count; i++)
            if (!lava.Contains(particles[i].position))
            {
                if (kept != i) particles[kept] = particles[i];
                kept++;
            }

        // The particle system is only rewritten when at least one flake was removed.
        if (kept != count) flakes.SetParticles(particles, kept);
    }

    private static bool InOriginalSnowfield(Transform map, Vector3 point)
    {
        Vector3 p = map.InverseTransformPoint(point);
        // Two axis-aligned boxes in the map's local space: a main snowfield and a smaller one
        // above it.
        bool snow = Mathf.Abs(p.x) < 250f && p.y > -81f && p.y < 1029f && p.z > -677f && p.z < 1321f;
        bool caldera = Mathf.Abs(p.x - 11.1f) < 150f && p.y > 1142f && p.y < 1342f &&
                       Mathf.Abs(p.z - 2121f) < 200f;
        // Once the map handler is ready, the box alone is not enough: the segment must come before
        // Caldera and the biome must be one of these five.
        if (snow && MapHandler.ExistsAndInitialized)
        {
            snow = MapHandler.CurrentSegmentNumber < Segment.Caldera;
            if (snow && MapHandler.CurrentMapSegment != null)
            {
                var biome = MapHandler.CurrentMapSegment.biome;
                snow = biome == Biome.BiomeType.Shore || biome == Biome.BiomeType.Tropics ||
                       biome == Biome.BiomeType.Roots || biome == Biome.BiomeType.Alpine ||
                       biome == Biome.BiomeType.Mesa;
            }
        }

        if (caldera)
        {
            // The upper box only counts while a Caldera or Volcano floor under Biome_4 is active.
            Transform floor = map.Find("Biome_4/Caldera") ?? map.Find("Biome_4/Volcano");
            caldera = floor != null && floor.gameObject.activeInHierarchy;
        }

        return snow || caldera;
    }

    private static bool InAscentSnowfield(
        FinalAscentCompat.StageInfo stage, Vector3 point, bool expandedBiomes)
    {
        // A null stage gives a null kind, which matches no case and falls through to the final
        // rule.
        switch (stage?.Kind)
        {
            case "Shore":
            case "Roots":
            case "Tropics":
            case "Alpine":
            case "Mesa":
                return true;
            case "Kiln":
                // With expandedBiomes the whole Kiln stage snows; otherwise only a box of
                // half-extents 150, 100 and 200 around the summit does.
                if (expandedBiomes) return true;
                Transform summit = stage.Terrain != null
                    ? WinterBiomes.KilnSummit(stage.Terrain.transform)
                    : null;
                if (summit == null) return false;
                Vector3 d = point - summit.position;
                return Mathf.Abs(d.x) < 150f && Mathf.Abs(d.y) < 100f && Mathf.Abs(d.z) < 200f;
            case "Gloom":
            case "Nadir":
            case "Caldera":
            case "Citadel":
                return expandedBiomes;
        }

        // Unknown stage: snow only on the peak segment of a loaded ascent.
        return FinalAscentCompat.Stages.Count > 0 && MapHandler.CurrentSegmentNumber == Segment.Peak;
    }

    private static bool HasOpenSky(Scene scene, Vector3 observer)
    {
        // Unscaled time keeps the throttle running even when the time scale is zero.
        if (Time.unscaledTime < nextShelterCheck) return exposed;
        nextShelterCheck = Time.unscaledTime + 0.25f;
        // Any ceiling handles caves, mesa undersides and shelters from below. Only obstacles
        // straight above the observer matter.
        exposed = !scene.GetPhysicsScene().Raycast(observer, Vector3.up, float.PositiveInfinity,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        return exposed;
    }

    private static void Create(Scene scene)
    {
        // No asset, no snowfall: do not give up permanently, so a later tick can still
        // create it once the asset loads.
        var material = WinterAssets.Load<Material>("snow.flake-material");
        if (material == null) return;

        var go = new GameObject("Winter Event Snowfall");
        // Placing the emitter in the ticked scene ties its lifetime to that scene.
        SceneManager.MoveGameObjectToScene(go, scene);
        flakes = go.AddComponent<ParticleSystem>();
        // The emitter starts stopped, and playOnAwake is turned off, so only Tick's Play starts
        // it.
        flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = flakes.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;
        main.maxParticles = 1000;
        main.startLifetime = 10f;
        main.startSpeed = 0f;
        main.startSize = 0.5f;
        // Each flake gets a random starting angle from 0 to 2π radians.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.79552335f, 0.92257893f, 0.9528302f),
            new Color(0.9811321f, 0.9811321f, 0.9811321f));

        var emission = flakes.emission;
        emission.rateOverTime = 30f; // 30/s and 10 s each: ~300 steady

        var shape = flakes.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The spawn box is 55 × 10 × 55 m, centred on the emitter.
        shape.scale = new Vector3(55f, 10f, 55f);

        var velocity = flakes.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = -5f; // all the fall: 50 m over a lifetime

        var size = flakes.sizeOverLifetime;
        size.enabled = true;
        // Size climbs from 0 to about 1 at mid-life and falls back to 0, so each flake grows in
        // and shrinks out.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0f, 5.5073895f, 5.5073895f),
            new Keyframe(0.4990457f, 0.9980572f, 0.034593284f, 0.034593284f),
            new Keyframe(1f, 0f, -5.851567f, -5.851567f)));

        var noise = flakes.noise;
        noise.enabled = true;
        noise.strength = 0.5f;
        noise.frequency = 0.1f;
        noise.scrollSpeed = 0.1f;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.rotationAmount = 1f;

        var rotation = flakes.rotationBySpeed;
        rotation.enabled = true;
        // Spin speed is between 45° and −80° per second, converted to radians.
        rotation.z = new ParticleSystem.MinMaxCurve(45f * Mathf.Deg2Rad, -80f * Mathf.Deg2Rad);
        rotation.range = new Vector2(0f, 1f);

        flakeRenderer = go.GetComponent<ParticleSystemRenderer>();
        // These vertex streams, including a stable per-particle random value, are the data passed
        // to the flake material.
        flakeRenderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.StableRandomX
        });
        flakeRenderer.sharedMaterial = material;
    }

    // Scene change: drop the emitter along with the scene it lived in.
    internal static void Reset()
    {
        SnowSky.Reset();
        if (flakes != null)
        {
            // Destroy is deferred to the end of the frame, so deactivating the object first hides
            // it right away.
            flakes.gameObject.SetActive(false);
            Object.Destroy(flakes.gameObject);
        }

        // With both fields null, the next Tick builds a new emitter.
        flakes = null;
        flakeRenderer = null;
        nextShelterCheck = 0f;
    }
}
