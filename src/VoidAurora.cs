/*
 * Builds a Unity object that draws two translucent aurora ribbons around a point between shore and
 * summit, and while enabled swaps a sky zone's colours for a darker night palette. Create is an
 * iterator: it sets up the inactive object, looks up the zone, fills the shared pixel array
 * sixteen columns per step, then activates the object. Activation runs Awake, which turns those
 * pixels into a texture, builds the mesh and material and drops the array; OnEnable then applies
 * the palette. OnDisable and OnDestroy put back each colour the zone still shows from the palette,
 * and OnDestroy also frees the texture, material and mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

internal sealed class VoidAurora : MonoBehaviour
{
    /// <summary>
    /// Night palette written into the zone; RestoreNight compares against these values to tell
    /// whether a colour is still the one it set.
    /// </summary>
    private static readonly Color SkyTop = new(0.009f, 0.016f, 0.042f);
    private static readonly Color SkyMid = new(0.018f, 0.042f, 0.062f);
    private static readonly Color SkyBottom = new(0.014f, 0.024f, 0.042f);
    private static readonly Color Moonlight = new(0.23f, 0.32f, 0.46f);

    private Mesh ribbons;
    private Material light;
    private Texture2D curtain;
    /// <summary>
    /// Create paints 512 / 16 = 32 steps.
    /// </summary>
    private const int Width = 512;
    private const int Height = 96;
    /// <summary>
    /// Filled by Create before activation, then uploaded and cleared by Awake.
    /// </summary>
    private Color32[] pixels;
    private Shader curtainShader;
    /// <summary>
    /// Stays null when no sibling with that name and component exists, and then the palette is
    /// never applied.
    /// </summary>
    private SpecialDayZone night;
    /// <summary>
    /// Ensures the originals are captured once and restored only after a matching apply.
    /// </summary>
    private bool nightApplied;
    private Color originalTop, originalMid, originalBottom, originalSun;

    /// Builds the aurora object between shore and summit, painting the curtain
    /// texture a few columns per step. The object is activated once painting is done.
    internal static IEnumerable<bool> Create(Transform scenery, Transform shore, Transform summit)
    {
        // Missing endpoints end the sequence before anything is created.
        if(!shore || !summit) yield break;
        Shader shader = Shader.Find("Sprites/Default");
        if(!shader || !shader.isSupported) yield break;
        GameObject holder = new("Northern lights", typeof(MeshFilter), typeof(MeshRenderer));
        // Kept inactive so Awake does not run until the pixels and shader are assigned below.
        holder.SetActive(false);
        holder.transform.SetParent(scenery, false);
        // The point 53% of the way from shore to summit, lifted to summit height.
        Vector3 centre = Vector3.Lerp(shore.position, summit.position, 0.53f);
        centre.y = summit.position.y;
        // Flattened so the object only turns about the vertical axis.
        Vector3 forward = Vector3.ProjectOnPlane(summit.position - shore.position, Vector3.up);
        holder.transform.SetPositionAndRotation(centre, Quaternion.LookRotation(forward.normalized));
        VoidAurora sky = holder.AddComponent<VoidAurora>();
        sky.night = scenery.parent.Find("Void special day")?.GetComponent<SpecialDayZone>();
        sky.curtainShader = shader;
        sky.pixels = new Color32[Width * Height];
        for(int column = 0; column < Width; column += 16) {
            PaintColumns(sky.pixels, column, column + 16);
            yield return true;
        }
        // Activation triggers Awake and then OnEnable.
        holder.SetActive(true);
    }

    private void Awake()
    {
         curtain = new(Width, Height, TextureFormat.RGBA32, true) {
             name = "Aurora rays", hideFlags = HideFlags.DontSave,
             wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
         };
         curtain.SetPixels32(pixels);
         // Builds the mipmaps and makes the texture unreadable, which drops its CPU copy, so the
         // array is no longer needed.
         curtain.Apply(true, true);
         pixels = null;
         light = new(curtainShader) {
             name = "Polar curtain", mainTexture = curtain,
             hideFlags = HideFlags.DontSave, renderQueue = 2960
         };
         ribbons = MakeRibbons();
         GetComponent<MeshFilter>().sharedMesh = ribbons;
         MeshRenderer renderer = GetComponent<MeshRenderer>();
         renderer.sharedMaterial = light;
         renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
         renderer.receiveShadows = false;
         renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
         renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    private void OnEnable() => ApplyNight();
    private void ApplyNight() {
        SpecialDayZone currentNight = night;
        if(!currentNight || nightApplied) return;
        nightApplied = true;
        originalTop = currentNight.specialTopColor;
        originalMid = currentNight.specialMidColor;
        originalBottom = currentNight.specialBottomColor;
        originalSun = currentNight.specialSunColor;
        currentNight.specialTopColor = SkyTop;
        currentNight.specialMidColor = SkyMid;
        currentNight.specialBottomColor = SkyBottom;
        currentNight.specialSunColor = Moonlight;
    }
    private void RestoreNight() {
        if(!night || !nightApplied) return;
        // Only colours still equal to the palette are reverted, so values changed by other code in
        // the meantime are kept.
        if(night.specialTopColor == SkyTop) night.specialTopColor = originalTop;
        if(night.specialMidColor == SkyMid) night.specialMidColor = originalMid;
        if(night.specialBottomColor == SkyBottom) night.specialBottomColor = originalBottom;
        if(night.specialSunColor == Moonlight) night.specialSunColor = originalSun;
        nightApplied = false;
    }
    private void OnDisable() => RestoreNight();

    private static Mesh MakeRibbons()
    {
        // Two bands of 65 columns with two vertices each give 260 vertices; 64 quads of 6 indices
        // per band give 768 indices.
        const int segments = 64;
        Vector3[] points = new Vector3[(segments + 1) * 4];
        Vector2[] uvs = new Vector2[points.Length];
        Color32[] colors = new Color32[points.Length];
        int[] triangles = new int[segments * 6 * 2];
        for(int band = 0; band < 2; band++) for(int i = 0; i <= segments; i++) {
            float u = i / (float)segments;
            float phase = u * 2f * Mathf.PI;
            // Band 0 sweeps from -108° to 75° and band 1 from 83° to 212°, each wobbling by up to
            // 18°.
            float theta = ((band == 0 ? -108f + 183f * u : 83f + 129f * u) + 18f * Mathf.Sin(phase * 2.2f + 0.7f)) * Mathf.Deg2Rad;
            Vector3 plan = new(Mathf.Sin(theta), 0f, Mathf.Cos(theta));
            // Radius stays between 434 - 111 = 323 and 434 + 111 = 545.
            float distance = 434f + 83f * Mathf.Sin(1.8f * phase + band) + 28f * Mathf.Sin(phase * 2.7f);
            Vector3 baseHeight = plan * distance + Vector3.up * (40f + 32f * Mathf.Sin(phase * 0.83f + 0.6f) + 16f * Mathf.Sin(phase * 2.4f) + band * 17f);
            Vector3 topHeight = baseHeight + plan * (24f + 15f * Mathf.Sin(phase * 1.3f)) + Vector3.up * (132f + 47f * Mathf.Cos(phase * 1.8f));
            // Base vertex at even index a, top at a + 1; for band 1, i = 0 this gives a = 130.
            int a = (band * (segments + 1) + i) * 2;
            points[a] = baseHeight;
            points[a + 1] = topHeight;
            uvs[a] = new(u, 0f);
            uvs[a + 1] = new(u, 1f);
            // Fades both ends: min(u, 1 - u) * 7 reaches 1 at u ≈ 0.143, so the first and last
            // columns get alpha 0.
            byte alpha = (byte)(255f * Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) * 7f));
            colors[a] = colors[a + 1] = band == 0 ? new Color32(221, 255, 250, alpha) : new Color32(163, 208, 255, alpha);
            // The last column only closes the previous quad.
            if(i == segments) continue;
            int t = (band * segments + i) * 6;
            // Two triangles join columns i and i + 1 into one quad.
            triangles[t] = a; triangles[t + 1] = a + 1; triangles[t + 2] = a + 2;
            triangles[t + 3] = a + 2; triangles[t + 4] = a + 1; triangles[t + 5] = a + 3;
        }
        Mesh mesh = new() { name = "Auroral arcs", hideFlags = HideFlags.DontSave };
        mesh.vertices = points;
        mesh.uv = uvs;
        mesh.colors32 = colors;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        // Marks the mesh unreadable so its CPU-side data is released.
        mesh.UploadMeshData(true);
        return mesh;
    }

    private static void PaintColumns(Color32[] pixels, int start, int end)
    {
        Color green = new Color32(89, 220, 167, 255), violet = new Color32(108, 110, 205, 255);
        for(int x = start; x < end; x++) {
            float u = (x + .5f) / Width;
            float turn = Mathf.PerlinNoise(9.3f * u, 2.3f);
            float sway = Mathf.PerlinNoise(39f * u, 7.5f);
            float pinch = Mathf.PerlinNoise(165f * u, 4.1f);
            // Crown is the v where each ray starts, about 0.1 to 0.26 for noise in 0..1.
            float crown = .1f + .13f * turn + .032f * sway;
            float depth = .22f + .50f * sway + .18f * pinch;
            for(int y = 0; y < Height; y++) {
                float v = (y + .5f) / Height - crown;
                // Rises smoothly as v goes from -0.048 to 0.072, then falls with exponent 1.8 to
                // zero at v = depth.
                float plume = Mathf.SmoothStep(0f, 1f, (v + .048f) / .12f) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(v, 0f) / depth), 1.8f);
                // Shifts from green toward violet higher up the ray and where turn is low.
                Color colour = Color.Lerp(green, violet, Mathf.Clamp01(v * 2.25f + .43f * (1f - turn)));
                colour.a = plume * (.10f + .63f * turn) * (.31f + .69f * pinch);
                pixels[y * Width + x] = colour;
            }
        }
    }

    private void OnDestroy()
    {
        // Restores the zone even if the object is destroyed without a separate disable.
        RestoreNight();
        if(light) Destroy(light);
        if(curtain) Destroy(curtain);
        if(ribbons) Destroy(ribbons);
    }
}
