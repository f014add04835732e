/*
 * Swaps the title screen's background for a built-in winter panorama while the airport setting is
 * on, and restores the beach when the setting is turned off. WinterTitleBackdrop polls the setting
 * on enable and every frame. Once the asset bundles are ready, it builds, one time only, a canvas
 * that holds a WinterPanorama image, a WinterTitleGuest child and a snowfall layer. It then hides
 * the beach by narrowing the main camera's culling mask and retinting the vignette, saving both so
 * they can be restored. WinterPanorama crops the texture to the screen's aspect and hands the
 * visible uv rect to the guest so the guest stays aligned.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace PeakWinterEvent;

// Replaces the title screen's beach background with a snowy panorama.
internal sealed class WinterTitleBackdrop : MonoBehaviour
{
    /// <summary>
    /// Each feature's position in WinterSettings.Choices is looked up once, by its feature value;
    /// FindIndex yields -1 when the entry is absent.
    /// </summary>
    private static readonly int Airport = Array.FindIndex(WinterSettings.Choices,
        item => item.Item1 == WinterFeatures.ChristmasAirport);
    private static readonly int Reskins = Array.FindIndex(WinterSettings.Choices,
        item => item.Item1 == WinterFeatures.WinterReskins);
    private static readonly Color WinterTint = new Color(0.170f, 0.000f, 0.063f, 0.388f);
    private GameObject scenery;
    private WinterPanorama image;
    /// <summary>
    /// Set after the guest throws, so the panorama keeps showing without the guest and the warning
    /// is logged only once.
    /// </summary>
    private bool guestFailed;
    private Texture2D panorama;
    private Camera beachCamera;
    /// <summary>
    /// The camera's mask before HideBeach narrowed it, and the narrowed mask it set; RestoreBeach
    /// compares against titleMask.
    /// </summary>
    private int beachMask;
    private int titleMask;
    private Image vignette;
    private Color beachTint;
    /// <summary>
    /// Whether the winter scenery is currently applied; Refresh only swaps backgrounds when this
    /// differs from the setting.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Set once Build throws; from then on Refresh returns immediately, so a failed build is never
    /// retried and the beach stays.
    /// </summary>
    private bool failed;

    private void OnEnable() => Refresh();

    private void Update() => Refresh();

    private void Refresh()
    {
        bool wanted = WinterSettings.Enabled(Airport);
        if (failed)
        {
            return;
        }
        if (wanted && !scenery)
        {
            // Bundles arrive asynchronously; the beach stays until ours is ready, then one swap.
            if (!WinterAssets.Ready)
            {
                return;
            }
            try
            {
                Build();
            }
            catch (Exception ex)
            {
                // The beach was never hidden at this point, because HideBeach runs only after a
                // successful build; any partly built scenery is simply hidden.
                failed = true;
                if (scenery)
                {
                    scenery.SetActive(false);
                }
                WinterPlugin.Log.LogWarning("Couldn't display the winter title scenery: " + ex.Message);
                return;
            }
        }
        // Re-checked every frame.
        if (wanted && !guestFailed)
        {
            try
            {
                // Show decodes the guest's texture on first use and toggles the guest each frame
                // to follow the reskin setting; image.uvRect places it over the current crop.
                image.Guest.Show(WinterSettings.Enabled(Reskins), image.uvRect);
            }
            catch (Exception ex)
            {
                guestFailed = true;
                WinterPlugin.Log.LogWarning("Couldn't display the Scoutmaster in the pool: " + ex.Message);
            }
        }
        // With wanted false and no scenery, shown is also false and this returns, so scenery is
        // non-null whenever SetActive below runs.
        if (wanted == shown)
        {
            return;
        }
        scenery.SetActive(wanted);
        if (wanted)
        {
            HideBeach();
        }
        else
        {
            RestoreBeach();
        }
        shown = wanted;
    }

    private void Build()
    {
        // The raw BC7 panorama only where the GPU can hold its full size; otherwise the JPEG.
        bool largeTexture = SystemInfo.maxTextureSize >= 5120 &&
            SystemInfo.SupportsTextureFormat(TextureFormat.BC7);
        using var stream = typeof(WinterTitleBackdrop).Assembly.GetManifestResourceStream(
            largeTexture ? "PeakWinterEvent.WinterTitleBC7" : "PeakWinterEvent.WinterTitleJPEG");
        if (stream == null)
        {
            throw new InvalidDataException("Missing winter title panorama.");
        }
        using var reader = new BinaryReader(stream);
        byte[] artwork = reader.ReadBytes((int)stream.Length);
        if (largeTexture)
        {
            // The resource is uploaded as-is into a 5120 x 1440 texture with no mip chain, and its
            // CPU copy is dropped after Apply.
            panorama = new Texture2D(5120, 1440, TextureFormat.BC7, mipChain: false);
            panorama.LoadRawTextureData(artwork);
            panorama.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }
        else
        {
            // LoadImage replaces the 2 x 2 size with the decoded image's dimensions and returns
            // false on data it can't decode.
            panorama = new Texture2D(2, 2, TextureFormat.RGB24, mipChain: false);
            if (!panorama.LoadImage(artwork, markNonReadable: true))
            {
                throw new InvalidDataException("Unreadable winter title panorama.");
            }
        }
        panorama.name = "Winter title panorama";
        panorama.wrapMode = TextureWrapMode.Clamp;
        panorama.filterMode = FilterMode.Bilinear;

        // Its own Canvas makes the scenery a nested canvas; SetAsFirstSibling below puts it before
        // the other title UI, so that UI draws over it.
        scenery = new GameObject("Winter title scenery",
            typeof(RectTransform), typeof(Canvas));
        // The background's own layer, so the camera still draws it once the beach is hidden.
        scenery.layer = gameObject.layer;
        var root = (RectTransform)scenery.transform;
        root.SetParent(transform, false);
        root.SetAsFirstSibling();
        Stretch(root);
        image = scenery.AddComponent<WinterPanorama>();
        image.texture = panorama;
        image.raycastTarget = false;
        image.maskable = false;
        // The guest is created before the snowfall, so as the earlier sibling it is drawn beneath
        // the snow.
        image.Guest = WinterTitleGuest.AddTo(image);

        var fall = new GameObject("Title snowfall", typeof(RectTransform)) { layer = scenery.layer };
        fall.transform.SetParent(root, false);
        Stretch((RectTransform)fall.transform);
        var snow = fall.AddComponent<WinterTitleSnow>();
        snow.raycastTarget = false;
        snow.maskable = false;
        // The flake texture comes from the asset bundles, which is why Refresh waits for
        // WinterAssets.Ready before building.
        snow.texture = WinterAssets.Load<Texture2D>("snow.flake-texture");
    }

    /// <summary>
    /// Makes the rect fill its parent exactly: full-range anchors and zero offsets.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private void HideBeach()
    {
        // Names with and without a trailing space are both tried; if neither exists, no tint is
        // changed.
        var blur = transform.Find("Vignette ") ?? transform.Find("Vignette");
        if (blur && blur.TryGetComponent(out vignette))
        {
            beachTint = vignette.color;
            vignette.color = WinterTint;
        }
        foreach (GameObject root in gameObject.scene.GetRootGameObjects())
        {
            if (root.name != "MainCamera" || !root.TryGetComponent(out Camera camera))
            {
                continue;
            }
            // The camera then draws only this layer, which hides the beach.
            beachCamera = camera;
            beachMask = camera.cullingMask;
            // Keeps only the title layer's bit: layer 5 gives 1 << 5 = 32, so a mask that included
            // it becomes 32. If the camera never drew that layer, the result is 0.
            titleMask = beachMask & (1 << gameObject.layer);
            camera.cullingMask = titleMask;
            // Only the first root object named MainCamera that has a Camera is changed; if none
            // exists, the beach stays visible.
            return;
        }
    }

    private void RestoreBeach()
    {
        // Restores only if the mask is still the one HideBeach set, so a change made meanwhile is
        // kept; the tint below follows the same rule.
        if (beachCamera && beachCamera.cullingMask == titleMask)
        {
            beachCamera.cullingMask = beachMask;
        }
        beachCamera = null;
        if (vignette && vignette.color == WinterTint)
        {
            vignette.color = beachTint;
        }
        // Clearing the references makes a second call do nothing.
        vignette = null;
    }

    private void OnDisable()
    {
        // Resetting shown makes the next OnEnable's Refresh hide the beach again.
        RestoreBeach();
        if (scenery)
        {
            scenery.SetActive(false);
        }
        shown = false;
    }

    /// <summary>
    /// Textures created in code are not freed with a GameObject, so the panorama is destroyed
    /// explicitly; destroying the scenery also removes the guest and snow children.
    /// </summary>
    private void OnDestroy()
    {
        if (scenery)
        {
            Destroy(scenery);
        }
        if (panorama)
        {
            Destroy(panorama);
        }
    }
}

// Crops the panorama to the rect's aspect and keeps the guest placed on it.
internal sealed class WinterPanorama : RawImage
{
    /// <summary>
    /// Assigned in WinterTitleBackdrop.Build after AddComponent, so the Fit from the first OnEnable
    /// runs while it is still null.
    /// </summary>
    internal WinterTitleGuest Guest;

    protected override void OnEnable()
    {
        base.OnEnable();
        Fit();
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        Fit();
    }

    private void Fit()
    {
        Vector2 size = rectTransform.rect.size;
        if (size.x <= 0f || size.y <= 0f)
        {
            // Zero-sized rects are skipped so the aspect never divides by zero.
            return;
        }
        // 0.28125 is the panorama's height over its width (1440 / 5120).
        // Whichever side overflows is cropped around the centre.
        float aspect = size.x / size.y * 0.28125f;
        float width = Mathf.Min(1f, aspect);
        float height = Mathf.Min(1f, 1f / aspect);
        uvRect = new Rect((1f - width) / 2f, (1f - height) / 2f, width, height);
        if (Guest)
        {
            // Keeps the guest on the same artwork pixels whenever the crop changes.
            Guest.Fit(uvRect);
        }
    }
}
