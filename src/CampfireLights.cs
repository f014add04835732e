using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

/// <summary>Christmas string lights draped around each campfire of the scene.</summary>
internal static class CampfireLights
{
    static readonly Dictionary<GameObject, GameObject> lit = new();
    static Scene scene;
    static Mesh garland;

    internal static void Apply(Scene current, bool enabled)
    {
        // Switching off or losing the scene takes every strand down; a new scene starts fresh.
        if (!enabled || !current.IsValid()) { Reset(); return; }
        if (current.handle != scene.handle) Reset();
        scene = current;
        Tick();
    }

    /// <summary>
    /// Dresses campfires that appeared since the last call, the TrueFinalAscent stage fires
    /// included. Does nothing while the feature is off.
    /// </summary>
    internal static void Tick()
    {
        if (!scene.IsValid()) return;
        foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
            if (fire) Dress(fire.gameObject);
        foreach (FinalAscentCompat.StageInfo stage in FinalAscentCompat.Stages) Dress(stage.Campfire);
    }

    static void Dress(GameObject fire)
    {
        if (!fire || fire.scene != scene || lit.ContainsKey(fire)) return;
        if (!garland) garland = ChristmasLightStrand.Garland();
        GameObject lights = new GameObject("Campfire string lights", typeof(MeshFilter), typeof(MeshRenderer)) { layer = fire.layer };
        lights.transform.SetParent(fire.transform, false);
        lights.GetComponent<MeshFilter>().sharedMesh = garland;
        MeshRenderer renderer = lights.GetComponent<MeshRenderer>();
        // The same enamel and lamp glass as the holiday props; both are loaded assets, not owned.
        renderer.sharedMaterials = new[]
        {
            WinterAssets.Load<Material>("airport.m-holidayprops"), WinterAssets.Load<Material>("airport.m-holidaylights")
        };
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lit.Add(fire, lights);
    }

    internal static void Reset()
    {
        foreach (GameObject lights in lit.Values)
            if (lights) { lights.SetActive(false); Object.Destroy(lights); }
        lit.Clear();
        scene = default;
    }

    /// <summary>The shared strand mesh is built here, so it is destroyed here.</summary>
    internal static void Unload()
    {
        Reset();
        if (garland) Object.Destroy(garland);
        garland = null;
    }
}
