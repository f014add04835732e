/*
 * Fades a cool, desaturated tint into the global sky colours, fog distance and skybox cloud clip
 * while the player is exposed. SetExposure is called repeatedly: it eases a shared blend value
 * toward 0 or 1 and hooks the render pipeline callbacks once the blend is above zero. BeforeView
 * saves the native globals and paints them for the main game camera. AfterView puts them back for
 * that same camera, so the change lasts only for that view. Reset unhooks the callbacks and undoes
 * any paint still in place.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakWinterEvent;

/// <summary>
/// Restrained cool overcast tint for the sky while exposed. It steps aside
/// during storms, weather blends and special-day skies, and restores the
/// native values after each rendered view.
/// </summary>
internal static class SnowSky
{
    private static readonly int top = Shader.PropertyToID("SkyTopColor");
    private static readonly int mid = Shader.PropertyToID("SkyMidColor");
    private static readonly int bottom = Shader.PropertyToID("SkyBottomColor");
    private static readonly int fogDistance = Shader.PropertyToID("MAXFOG");
    private static readonly int weather = Shader.PropertyToID("_WeatherBlend");
    private static readonly int cloudClip = Shader.PropertyToID("_CloudClip");
    /// <summary>
    /// Scene recorded by the latest SetExposure call; views while a different scene is active are
    /// left untouched.
    /// </summary>
    private static Scene scene;
    /// <summary>
    /// Camera whose view is currently painted; while it is set, the native values below are held
    /// and must be restored before painting again.
    /// </summary>
    private static Camera? painted;
    private static Material? clouds;
    private static Color nativeTop, nativeMid, nativeBottom;
    private static float nativeFog, nativeClip;
    private static float blend;
    private static bool listening;

    internal static void SetExposure(Scene current, bool exposed)
    {
        scene = current;
        // Moves 0.7 per second, so a full fade in or out takes about 1.43 seconds.
        blend = Mathf.MoveTowards(blend, exposed ? 1f : 0f, Time.deltaTime * 0.7f);
        if (blend <= 0f)
        {
            // Once fully faded out the callbacks are removed, so no per-camera work runs until
            // exposure returns.
            if (listening) Reset();
            return;
        }
        if (listening) return;
        RenderPipelineManager.beginCameraRendering += BeforeView;
        RenderPipelineManager.endCameraRendering += AfterView;
        listening = true;
    }

    private static void BeforeView(ScriptableRenderContext context, Camera camera)
    {
        // Only one view is painted at a time, and only for the main game camera while the recorded
        // scene is still the active one.
        if (painted || camera.cameraType != CameraType.Game ||
            !camera.CompareTag("MainCamera") || scene != SceneManager.GetActiveScene()) return;
        if (!DayNightManager.instance) return;
        float storm = Mathf.Max(DayNightManager.instance.rainstormWindFactor,
            DayNightManager.instance.snowstormWindFactor);
        // Storm wind, special-day sky and weather blend each push the tint out: blend 1 with a
        // storm factor of 0.4 gives an amount of 0.6, so the top colour moves 0.438 of the way to
        // overcast.
        float amount = blend * (1f - Mathf.Clamp01(Mathf.Max(storm,
            Mathf.Max(DayNightManager.instance.specialDaySkyBlend, Shader.GetGlobalFloat(weather)))));
        if (amount <= 0f) return;
        // Native values are read only after deciding to paint, so AfterView restores exactly what
        // this view changed.
        painted = camera;
        nativeTop = Shader.GetGlobalColor(top);
        nativeMid = Shader.GetGlobalColor(mid);
        nativeBottom = Shader.GetGlobalColor(bottom);
        nativeFog = Shader.GetGlobalFloat(fogDistance);
        Shader.SetGlobalColor(top, Overcast(nativeTop, amount * 0.73f));
        Shader.SetGlobalColor(mid, Overcast(nativeMid, amount * 0.65f));
        Shader.SetGlobalColor(bottom, Overcast(nativeBottom, amount * 0.52f));
        // Fog distance shrinks by up to 19 percent at full amount.
        Shader.SetGlobalFloat(fogDistance, nativeFog * (1f - 0.19f * amount));
        var skybox = RenderSettings.skybox;
        if (skybox && skybox.HasProperty(cloudClip))
        {
            clouds = skybox;
            nativeClip = clouds.GetFloat(cloudClip);
            // The clip value is only ever lowered, toward at most 0.32, and is left as it is where
            // it is already lower.
            clouds.SetFloat(cloudClip, Mathf.Lerp(nativeClip, Mathf.Min(nativeClip, 0.32f), amount));
        }
    }

    private static Color Overcast(Color color, float amount)
    {
        // Keeps the colour's grey level but pulls it toward blue, with red at 0.81 and green at
        // 0.9 of that level; alpha is kept.
        float luminance = color.grayscale;
        return Color.Lerp(color, new Color(luminance * 0.81f, luminance * 0.9f, luminance,
            color.a), amount);
    }

    private static void AfterView(ScriptableRenderContext context, Camera camera)
    {
        // Matching the painted camera stops another camera's end callback from restoring in the
        // middle of the painted view.
        if (painted == camera) Restore();
    }

    private static void Restore()
    {
        Shader.SetGlobalColor(top, nativeTop);
        Shader.SetGlobalColor(mid, nativeMid);
        Shader.SetGlobalColor(bottom, nativeBottom);
        Shader.SetGlobalFloat(fogDistance, nativeFog);
        if (clouds) clouds.SetFloat(cloudClip, nativeClip);
        clouds = null;
        painted = null;
    }

    internal static void Reset()
    {
        if (listening)
        {
            RenderPipelineManager.beginCameraRendering -= BeforeView;
            RenderPipelineManager.endCameraRendering -= AfterView;
            listening = false;
        }
        // Restores when Reset arrives between a camera's begin and end callbacks.
        if (painted) Restore();
        blend = 0f;
        scene = default;
    }
}
