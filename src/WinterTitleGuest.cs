/*
 * Loads a separate Scoutmaster image the first time it is wanted and overlays it on the panorama
 * at a fixed pixel rectangle, hiding it when the reskin setting is off. WinterTitleBackdrop calls
 * Show every frame, and WinterPanorama calls Fit whenever the crop changes, so the overlay tracks
 * the visible part of the artwork.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace PeakWinterEvent;

// Draws the Scoutmaster into the panorama's pool, placed by the artwork's pixels.
internal sealed class WinterTitleGuest : RawImage
{
    private const int Left = 2490;   // his top-left corner in the panorama's pixels
    private const int Top = 917;

    private Texture2D scout;

    internal static WinterTitleGuest AddTo(WinterPanorama backdrop)
    {
        // Shares the backdrop's layer so the narrowed camera mask still draws it.
        var go = new GameObject("Scoutmaster in the pool",
            typeof(RectTransform)) { layer = backdrop.gameObject.layer };
        // Stays off until shown; his texture is decoded only when first wanted.
        go.SetActive(false);
        go.transform.SetParent(backdrop.transform, false);
        var guest = go.AddComponent<WinterTitleGuest>();
        guest.raycastTarget = false;
        guest.maskable = false;
        return guest;
    }

    internal void Show(bool wanted, Rect view)
    {
        // Only the first wanted call decodes; any exception reaches Refresh, which then stops
        // calling Show.
        if (wanted && !scout)
        {
            using var stream = typeof(WinterTitleGuest).Assembly.GetManifestResourceStream(
                "PeakWinterEvent.WinterTitleScoutmaster");
            if (stream == null)
            {
                throw new InvalidDataException("Missing Scoutmaster pool artwork.");
            }
            using var reader = new BinaryReader(stream);
            scout = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
            if (!scout.LoadImage(reader.ReadBytes((int)stream.Length), markNonReadable: true))
            {
                throw new InvalidDataException("Unreadable Scoutmaster pool artwork.");
            }
            scout.name = "Scoutmaster at the winter springs";
            scout.wrapMode = TextureWrapMode.Clamp;
            texture = scout;
            // Placed here because the earlier Fit calls from WinterPanorama returned before the
            // texture existed.
            Fit(view);
        }
        if (gameObject.activeSelf != wanted)
        {
            gameObject.SetActive(wanted);
        }
    }

    internal void Fit(Rect view)
    {
        if (!scout || view.width <= 0f || view.height <= 0f)
        {
            return;
        }
        // Pixel rows count down from the top while uv counts up, hence 1 minus; both corners use
        // the decoded image's own size.
        Vector2 minPixel = new(Left / 5120f, 1f - (Top + scout.height) / 1440f);
        Vector2 maxPixel = new((Left + scout.width) / 5120f, 1f - Top / 1440f);
        // Anchors are mapped through the panorama's visible uv rect.
        rectTransform.anchorMin = new Vector2(
            (minPixel.x - view.x) / view.width, (minPixel.y - view.y) / view.height);
        rectTransform.anchorMax = new Vector2(
            (maxPixel.x - view.x) / view.width, (maxPixel.y - view.y) / view.height);
        rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
    }

    protected override void OnDestroy()
    {
        if (scout)
        {
            Destroy(scout);
        }
        base.OnDestroy();
    }
}
