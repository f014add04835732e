/*
 * Recolours flower atlas textures into winter tones without stalling a frame. ColorAtlas copies
 * each distinct atlas once into a downscaled temporary render target and requests an asynchronous
 * GPU readback. ApplyColors turns the returned pixels into a new texture and queues it.
 * TintNextBatch, called repeatedly, tints the head of the queue 8192 pixels at a time and, when
 * that atlas is done, points each still-waiting material's _Shape at the result. The static
 * atlases map and coloring queue are shared by all materials, and Reset clears both and destroys
 * the tinted textures.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent
{
    internal sealed class WinterWildflowers
    {
        /// <summary>
        /// One entry per source texture, so materials sharing an atlas share one readback and one
        /// tinted copy; an entry is removed on a failed request or readback, or by Reset.
        /// </summary>
        static readonly Dictionary<Texture2D, WinterWildflowers> atlases =
            new Dictionary<Texture2D, WinterWildflowers>();
        /// <summary>
        /// Atlases whose pixels have arrived but still need tinting; only the head is worked on, so
        /// atlases finish one after another in readback order.
        /// </summary>
        static readonly Queue<WinterWildflowers> coloring = new Queue<WinterWildflowers>();

        // Four brightness ramps, one per source hue class.
        static readonly Color32[] palette = Palette();

        readonly Texture2D source;
        Texture2D winter;
        RenderTexture staging;
        /// <summary>
        /// Index of the next pixel Tint will process in winter's top mip; it persists between calls
        /// so work resumes where the last batch stopped.
        /// </summary>
        int nextPixel;

        // Materials that were handed this atlas before its readback returned; repointed
        // once the tinted texture is ready.
        readonly List<Material> waiting = new List<Material>();

        WinterWildflowers(Texture2D source)
        {
            this.source = source;
        }

        internal static void ColorAtlas(Material flowers, Texture2D texture)
        {
            // Without async readback the original atlas is kept.
            if (!SystemInfo.supportsAsyncGPUReadback) return;

            // For an atlas already seen, a finished tinted copy is used at once; while the
            // readback or tinting is pending, the material joins the waiting list instead.
            if (atlases.TryGetValue(texture, out WinterWildflowers existing))
            {
                if (existing.winter && existing.waiting.Count == 0)
                {
                    flowers.SetTexture("_Shape", existing.winter);
                }
                else
                {
                    existing.waiting.Add(flowers);
                }
                return;
            }

            var atlas = new WinterWildflowers(texture);
            atlas.waiting.Add(flowers);
            atlases.Add(texture, atlas);

            // The staging copy is capped at 512 pixels on its longest side.
            float scale = Mathf.Min(1f, 512f / Mathf.Max(texture.width, texture.height));
            // Example: a 2048x1024 atlas gives scale 0.25 and a 512x256 staging copy, and a
            // 300x200 atlas keeps scale 1; Max(1, …) keeps very thin atlases from rounding to
            // zero.
            int stagingWidth = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale));
            int stagingHeight = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));

            // The staging target uses the atlas's own colour space.
            bool sRGBAtlas = texture.isDataSRGB;
            atlas.staging = RenderTexture.GetTemporary(stagingWidth, stagingHeight, 0,
                RenderTextureFormat.ARGB32,
                sRGBAtlas ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);

            // Blit leaves the staging target active and sRGBWrite is changed below, so both are
            // saved here and restored in finally even when the request throws.
            RenderTexture previous = RenderTexture.active;
            bool previousSRGBWrite = GL.sRGBWrite;
            try
            {
                // sRGB writes only for sRGB atlases in a linear colour space project.
                GL.sRGBWrite = sRGBAtlas &&
                               QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(texture, atlas.staging);
                AsyncGPUReadback.Request(atlas.staging, 0, TextureFormat.RGBA32,
                    atlas.ApplyColors);
            }
            catch
            {
                // On failure the temporary target is freed and the entry removed so the next call
                // for this texture starts over; the exception still propagates.
                RenderTexture.ReleaseTemporary(atlas.staging);
                atlases.Remove(texture);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSRGBWrite;
            }
        }

        /// <summary>
        /// Builds four 256-entry ramps laid end to end at offsets 0, 256, 512 and 768, each a lerp
        /// from a dark to a light colour; Tint indexes it with a ramp offset plus the pixel's
        /// brightest channel.
        /// </summary>
        static Color32[] Palette()
        {
            var colors = new Color32[4 * 256];
            for (int value = 0; value < 256; value++)
            {
                float t = value / 255f;
                colors[value] = Color.Lerp(
                    new Color(0.12f, 0.28f, 0.24f), new Color(0.45f, 0.65f, 0.58f), t);
                colors[256 + value] = Color.Lerp(
                    new Color(0.42f, 0.16f, 0.24f), new Color(0.83f, 0.46f, 0.55f), t);
                colors[512 + value] = Color.Lerp(
                    new Color(0.23f, 0.33f, 0.53f), new Color(0.55f, 0.7f, 0.91f), t);
                colors[768 + value] = Color.Lerp(
                    new Color(0.35f, 0.45f, 0.52f), new Color(0.9f, 0.92f, 0.88f), t);
            }
            return colors;
        }

        void ApplyColors(AsyncGPUReadbackRequest read)
        {
            // The staging copy is no longer needed once the callback runs, whether or not the
            // readback succeeded.
            RenderTexture.ReleaseTemporary(staging);
            staging = null;

            // A failed readback drops the entry, so a later call for this atlas tries again.
            if (read.hasError) atlases.Remove(source);
            // An empty waiting list, as Reset leaves it, or a destroyed source stops here without
            // building a texture.
            if (waiting.Count == 0 || !source || read.hasError) return;

            // The tinted texture matches the readback size, carries mipmaps for Tint's final
            // Apply, and is linear exactly when the source is not sRGB data.
            winter = new Texture2D(read.width, read.height, TextureFormat.RGBA32, true,
                linear: !source.isDataSRGB)
            {
                name = "Winter wildflowers",
                hideFlags = HideFlags.DontSave,
                wrapMode = source.wrapMode,
                filterMode = source.filterMode,
                anisoLevel = source.anisoLevel
            };
            // Only mip 0 is filled; the other levels are generated when Tint applies with
            // updateMipmaps.
            winter.SetPixelData(read.GetData<Color32>(), 0, 0);
            coloring.Enqueue(this);
        }

        internal static void TintNextBatch()
        {
            if (coloring.Count == 0) return;
            // The head is dequeued only after its last batch, so each call does at most 8192
            // pixels of one atlas.
            if (coloring.Peek().Tint()) coloring.Dequeue();
        }

        // Each hue keeps its own brightness ramp.
        bool Tint()
        {
            const int batchSize = 8192;
            // The NativeArray views the texture's own mip 0 data, so the writes below change the
            // texture in place.
            NativeArray<Color32> pixels = winter.GetPixelData<Color32>(0);
            int batchEnd = Mathf.Min(nextPixel + batchSize, pixels.Length);

            while (nextPixel < batchEnd)
            {
                Color32 pixel = pixels[nextPixel];
                // Fully transparent pixels are left untouched; all others keep their alpha.
                if (pixel.a != 0)
                {
                    int ramp;
                    // The integer products express ratios: green needs g more than 12% above both
                    // r and b, red needs r 35% above g and 10% above b, blue needs b 12% above r
                    // and 6% above g, and anything else is neutral. Example: (40, 200, 60) gives
                    // 20000 > 4480 and 20000 > 6720, so it takes ramp 0 at index 200.
                    if (pixel.g * 100 > pixel.r * 112 && pixel.g * 100 > pixel.b * 112)
                        ramp = 0; // Green
                    else if (pixel.r * 100 > pixel.g * 135 && pixel.r * 100 > pixel.b * 110)
                        ramp = 256; // Red
                    else if (pixel.b * 100 > pixel.r * 112 && pixel.b * 100 > pixel.g * 106)
                        ramp = 512; // Blue
                    else
                        ramp = 768; // Neutral

                    Color32 winterPixel =
                        palette[ramp + Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b))];
                    winterPixel.a = pixel.a;
                    pixels[nextPixel] = winterPixel;
                }
                nextPixel++;
            }

            if (nextPixel < pixels.Length) return false;

            // Generates mipmaps from the tinted mip 0 and drops the CPU-side copy now that tinting
            // is finished.
            winter.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            foreach (Material flowers in waiting)
            {
                // A material is repointed only if its _Shape still holds the source atlas, so one
                // given another texture in the meantime is left alone; destroyed materials are
                // skipped.
                if (flowers && (Object)flowers.GetTexture("_Shape") == source)
                {
                    flowers.SetTexture("_Shape", winter);
                }
            }
            waiting.Clear();
            return true;
        }

        internal static void Reset()
        {
            // Pending tint work is dropped before the textures it would write to are destroyed.
            coloring.Clear();
            foreach (WinterWildflowers atlas in atlases.Values)
            {
                atlas.waiting.Clear();
                if (atlas.winter)
                {
                    UnityEngine.Object.Destroy(atlas.winter);
                }
            }
            atlases.Clear();
        }
    }
}
