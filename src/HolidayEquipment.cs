/*
 * Dresses chain launchers, and the chains they fire, with Christmas-light meshes while the feature
 * is enabled, and removes them when it is disabled. Apply toggles a shared static flag. Enabling
 * scans existing launchers and spawned vines, and Harmony postfixes on VineShooter.Awake and
 * JungleVine.ForceBuildVine catch objects created later. Equip and Deploy accept only the
 * ChainShootable prefab and hand its renderers to a ChainLightAppearance component, which adds
 * replacement renderers and hides the originals. The coil and rail meshes and the glass material
 * are built lazily, shared by every component, and destroyed on disable after each component has
 * released.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakWinterEvent;

internal static class HolidayChainLauncher
{
    static bool active;
    static Mesh coil, rail;
    static Material[] materials;
    static Material glass;

    internal static void Apply(bool enabled)
    {
        // Repeated calls with the same value return here, so the scans and the teardown run only
        // on a real change of state.
        if (enabled == active) return;
        active = enabled;
        if (enabled)
        {
            // Inactive objects are included, so disabled launchers and vines are dressed as well.
            foreach (VineShooter launcher in Object.FindObjectsByType<VineShooter>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Equip(launcher);
            foreach (SpawnedVine vine in Object.FindObjectsByType<SpawnedVine>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Deploy(vine.GetComponent<JungleVine>());
            return;
        }
        // Each component restores its hidden renderer and removes its own objects before the
        // shared meshes and the glass material are destroyed below. Clearing materials makes the
        // next enable build a fresh array.
        foreach (ChainLightAppearance skin in Object.FindObjectsByType<ChainLightAppearance>(FindObjectsInactive.Include, FindObjectsSortMode.None)) skin.Release();
        if (coil) Object.Destroy(coil); if (rail) Object.Destroy(rail); rail = null; coil = null;
        if (glass) Object.Destroy(glass); glass = null; materials = null;
    }

    static Material[] LightMaterials
    {
        get
        {
            // The array is cached until Apply(false) resets it to null. Only the glass material is
            // created here; the enamel material is loaded and never destroyed.
            if (materials != null) return materials;
            Material enamel = WinterAssets.Load<Material>("airport.m-holidayprops");
            Material lens = WinterAssets.Load<Material>("airport.m-holidaylights");
            Shader litShader = Shader.Find("Universal Render Pipeline/Lit");
            if (litShader && litShader.isSupported)
            {
                glass = new Material(litShader);
                Texture texture = lens.GetTexture("_BaseTexture");
                glass.SetTexture("_BaseMap", texture); glass.SetTexture("_EmissionMap", texture);
                glass.SetColor("_BaseColor", new Color(0.86f, 0.86f, 0.86f)); glass.SetColor("_EmissionColor", Color.white * 0.83f);
                glass.SetFloat("_Smoothness", 0.37f); glass.EnableKeyword("_EMISSION");
            }
            else
            {
                // This is the fallback when the URP Lit shader is missing or unsupported: a copy
                // of the lens material whose tint is scaled to a third, with alpha forced to 1.
                // For example, a tint of (0.9, 0.6, 0.3, 0.5) becomes (0.3, 0.2, 0.1, 1).
                glass = new Material(lens);
                Color color = lens.GetColor("_Tint") * 0.33f; color.a = 1f; glass.SetColor("_Tint", color);
            }
            // DontSave keeps this runtime-created material out of scene saving and unloading.
            glass.name = "Christmas string light glass"; glass.hideFlags = HideFlags.DontSave;
            return materials = new[] { enamel, glass };
        }
    }

    /// <summary>
    /// An existing component is reused, so repeated Equip or Deploy calls on one object never stack
    /// components.
    /// </summary>
    static ChainLightAppearance Skin(Component owner)
        => owner.TryGetComponent(out ChainLightAppearance skin) ? skin : owner.gameObject.AddComponent<ChainLightAppearance>();

    static void Equip(VineShooter launcher)
    {
        // The active check matters because the Awake postfix fires even while the feature is off.
        if (!active || !launcher || !launcher.vinePrefab || launcher.vinePrefab.name != "ChainShootable") return;
        Transform rope = launcher.disableOnFire ? launcher.disableOnFire.transform.Find("Rope") : null;
        Transform gun = launcher.transform.Find("RopeCannon (1)/GunBody");
        // Both the reel and the gun body renderers are required; if either is missing, the
        // launcher is left untouched.
        if (!rope || !gun || !rope.TryGetComponent(out MeshRenderer reel) || !gun.TryGetComponent(out MeshRenderer body)) return;
        ChainLightAppearance skin = Skin(launcher);
        // The scan and the Awake postfix can reach the same launcher; Dressed stops it from being
        // dressed twice.
        if (skin.Dressed) return;
        if (!coil) coil = ChristmasLightStrand.Coil(); if (!rail) rail = ChristmasLightStrand.Rail();
        skin.Equip(reel, body, coil, rail, LightMaterials);
    }

    static void Deploy(JungleVine vine)
    {
        // Both the prefab name and its clone name are accepted. The vine needs a collider root
        // with at least two children and a SpawnedVine renderer.
        if (!active || !vine || (vine.name != "ChainShootable(Clone)" && vine.name != "ChainShootable") ||
            !vine.colliderRoot || vine.colliderRoot.childCount < 2 || !vine.TryGetComponent(out SpawnedVine spawned) || !spawned.vineRenderer) return;
        // ForceBuildVine can run many times on one vine; each call swaps in a newly built span
        // mesh.
        Skin(vine).Deploy(vine, spawned.vineRenderer, LightMaterials);
    }

    /// <summary>
    /// Runs after every launcher's Awake so that launchers spawned later are dressed too.
    /// </summary>
    [HarmonyPatch(typeof(VineShooter), "Awake")]
    private static class Equipped
    {
        private static void Postfix(VineShooter __instance) => Equip(__instance);
    }

    /// <summary>
    /// Runs after each vine build so the lights follow the rebuilt chain.
    /// </summary>
    [HarmonyPatch(typeof(JungleVine), "ForceBuildVine")]
    private static class Deployed
    {
        private static void Postfix(JungleVine __instance) => Deploy(__instance);
    }
}

/// <summary>
/// Per-object holder for the light renderers added to a launcher or a deployed chain. It tracks
/// which original renderer it hid, and the state needed to restore that renderer.
/// </summary>
internal sealed class ChainLightAppearance : MonoBehaviour
{
    MeshRenderer original, housing, stringLights, railLights;
    Mesh span;
    bool previousForceOff;

    /// <summary>
    /// True once a string-light renderer exists; this uses UnityEngine.Object's implicit bool, so a
    /// destroyed renderer counts as false.
    /// </summary>
    internal bool Dressed => stringLights;

    internal void Equip(MeshRenderer reel, MeshRenderer body, Mesh coil, Mesh rail, Material[] materials)
    {
        // The reel lights sit beside the reel, under its parent, while the running lights sit on
        // the launcher itself.
        stringLights = Add("Loaded Christmas light reel", reel.transform.parent, coil, materials, reel);
        railLights = Add("Launcher running lights", transform, rail, materials, body);
        housing = body;
        // Hide must come after Add, because it writes to stringLights.
        Hide(reel);
    }

    internal void Deploy(JungleVine vine, MeshRenderer source, Material[] materials)
    {
        // A new span is built on every call; the old one is destroyed only after the renderer
        // points at the new one, so the renderer never holds a destroyed mesh.
        Mesh nextSpan = ChristmasLightStrand.Span(vine);
        if (!stringLights) { stringLights = Add("Deployed Christmas lights", transform, nextSpan, materials, source); Hide(source); }
        else stringLights.GetComponent<MeshFilter>().sharedMesh = nextSpan;
        if (span) Destroy(span); span = nextSpan;
    }

    /// <summary>
    /// Copies the layer, shadow settings and enabled state from the source renderer, so the
    /// replacement renders under the same conditions.
    /// </summary>
    MeshRenderer Add(string label, Transform parent, Mesh mesh, Material[] materials, MeshRenderer source)
    {
        GameObject go = new GameObject(label, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(parent, false);
        go.layer = source.gameObject.layer;
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer result = go.GetComponent<MeshRenderer>();
        result.sharedMaterials = materials;
        result.shadowCastingMode = source.shadowCastingMode;
        result.receiveShadows = source.receiveShadows;
        result.enabled = source.enabled;
        return result;
    }

    /// <summary>
    /// Records the source renderer's own forceRenderingOff so Release can restore it, and gives
    /// that same value to the replacement instead of leaving it on.
    /// </summary>
    void Hide(MeshRenderer source)
    {
        original = source;
        previousForceOff = source.forceRenderingOff;
        source.forceRenderingOff = true;
        stringLights.forceRenderingOff = previousForceOff;
    }

    void LateUpdate()
    {
        // Each frame the string lights follow the original renderer's enabled state and hierarchy
        // activity, since the original itself is only force-hidden.
        if (original && stringLights) stringLights.enabled = original.enabled && original.gameObject.activeInHierarchy;
        // The housing is never hidden by this component, so its forceRenderingOff flag also
        // switches the running lights off.
        if (housing && railLights) railLights.enabled = housing.enabled && !housing.forceRenderingOff && housing.gameObject.activeInHierarchy;
    }

    internal void Release()
    {
        if (original) original.forceRenderingOff = previousForceOff;
        foreach (MeshRenderer renderer in new[] { stringLights, railLights })
            if (renderer) { renderer.gameObject.SetActive(false); Object.Destroy(renderer.gameObject); }
        if (span) Destroy(span); span = null;
        original = housing = stringLights = railLights = null;
    }

    /// <summary>
    /// Frees the span mesh when the object is destroyed without Release being called.
    /// </summary>
    void OnDestroy() { if (span) Destroy(span); }
}
