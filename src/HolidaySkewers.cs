/*
 * Gives marshmallow items a candy cane texture. Each distinct stock texture is blitted into a
 * 128x1024 atlas, fixed pixel regions are overwritten with bands from a gzip resource, and the
 * result is cached. Refresh assigns the atlas to the item's instance material. Restore, OnDestroy
 * and Reset undo it, and Reset also destroys the cached atlases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Object = UnityEngine.Object;

namespace PeakWinterEvent;

/// <summary>Gives a native marshmallow a candy cane atlas: a copy of its stock texture with striped bands from embedded data.</summary>
internal sealed class HolidaySkewers : MonoBehaviour
{
    private static readonly int BaseTexture = Shader.PropertyToID("_BaseTexture");
    /// <summary>
    /// Components currently showing stripes, so Reset can restore them.
    /// </summary>
    private static readonly HashSet<HolidaySkewers> active = new();
    /// <summary>
    /// One atlas per stock texture, shared by every marshmallow that uses it.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> stripes = new();

    private Material material;
    private Texture original;
    private Texture2D striped;
    /// <summary>
    /// Set only when renderer.material returned a new instance; OnDestroy destroys it.
    /// </summary>
    private Material ownedMaterial;

    internal static void Refresh(Item item)
    {
        if (!item)
            return;
        var name = item.name;
        if (name != "Marshmallow" && name != "Marshmallow(Clone)")
            return;
        item.TryGetComponent(out HolidaySkewers existing);
        // Already striped; after Restore or Reset striped is null, so the texture is applied
        // again.
        if (existing && existing.striped)
            return;
        var mallow = item.transform.Find("Marshmallow (1)");
        if (!mallow || !mallow.TryGetComponent(out MeshRenderer renderer))
            return;
        var source = renderer.sharedMaterial;
        if (!source || !source.HasProperty(BaseTexture))
            return;
        var texture = source.GetTexture(BaseTexture);
        if (!texture)
            return;
        if (!stripes.TryGetValue(texture, out var overlay))
        {
            overlay = MakeStripes(texture);
            stripes.Add(texture, overlay);
        }
        if (!existing)
            existing = item.gameObject.AddComponent<HolidaySkewers>();
        // renderer.material gives a per-renderer material, so the shared stock material keeps its
        // texture.
        existing.material = renderer.material;
        if (existing.material != source)
            existing.ownedMaterial = existing.material;
        existing.original = texture;
        existing.striped = overlay;
        existing.material.SetTexture(BaseTexture, overlay);
        active.Add(existing);
    }

    private static Texture2D MakeStripes(Texture source)
    {
        // The GPU path needs copies both from texture to render texture and back.
        var gpuCopy = (SystemInfo.copyTextureSupport & (CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture))
            == (CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture);
        return PaintAtlas(source, gpuCopy);
    }

    private static Texture2D PaintAtlas(Texture source, bool gpuCopy)
    {
        // The atlas uses the same sRGB or linear encoding as the source. RenderTexture.active and
        // GL.sRGBWrite are changed below and restored in finally.
        var sRGBData = source.isDataSRGB;
        var previous = RenderTexture.active;
        var sRGBWrite = GL.sRGBWrite;
        Texture2D atlas = null;
        RenderTexture render = null;
        try
        {
            atlas = new Texture2D(128, 1024, TextureFormat.RGBA32, true, !sRGBData)
            {
                name = "Winter candy cane stripes",
                hideFlags = HideFlags.DontSave,
                wrapMode = source.wrapMode,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 16
            };
            render = RenderTexture.GetTemporary(new RenderTextureDescriptor(
                128, 1024, atlas.graphicsFormat, 0) { useMipMap = gpuCopy, autoGenerateMips = false,
                    mipCount = gpuCopy ? atlas.mipmapCount : 1 });
            GL.sRGBWrite = sRGBData && QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(source, render);
            // On the CPU path the blitted image is read into mip 0. On the GPU path the atlas
            // stays blank apart from the bands, because the render texture already holds the blit.
            if (!gpuCopy)
            {
                RenderTexture.active = render;
                atlas.ReadPixels(new Rect(0, 0, 128, 1024), 0, 0, false);
            }
            // Each row is 128 RGBA32 pixels, 512 bytes. The first 164 rows get 80 bytes, which is
            // 20 pixels, and rows 471 to 1023 are replaced whole. Reads must follow this order,
            // because it is the layout of the stream.
            var pixels = atlas.GetRawTextureData<byte>();
            var chunk = new byte[8192];
            using var packed = typeof(HolidaySkewers).Assembly.GetManifestResourceStream(
                "PeakWinterEvent.SkewerBands");
            using var bands = new GZipStream(packed, CompressionMode.Decompress);
            for (var row = 0; row < 164; row++)
                CopyBand(bands, chunk, pixels, row * 128 * 4, 80);
            CopyBand(bands, chunk, pixels, 471 * 128 * 4, 553 * 128 * 4);
            // The CPU path builds mips here. Both paths make the atlas unreadable afterwards.
            atlas.Apply(!gpuCopy, true);
            if (gpuCopy)
            {
                // Copies exactly the two banded regions onto the blit, builds mips there, then
                // copies the full chain back into the atlas.
                Graphics.CopyTexture(atlas, 0, 0, 0, 471, 128, 553, render, 0, 0, 0, 471);
                Graphics.CopyTexture(atlas, 0, 0, 0, 0, 20, 164, render, 0, 0, 0, 0);
                render.GenerateMips();
                Graphics.CopyTexture(render, atlas);
            }
            return atlas;
        }
        catch
        {
            if (atlas)
                Object.Destroy(atlas);
            throw;
        }
        finally
        {
            GL.sRGBWrite = sRGBWrite;
            RenderTexture.active = previous;
            if (render)
                RenderTexture.ReleaseTemporary(render);
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so reading loops in chunks of at most
    /// 8192 bytes. A stream that ends early throws.
    /// </summary>
    private static void CopyBand(Stream stream, byte[] chunk, NativeArray<byte> pixels, int offset, int count)
    {
        while (count > 0)
        {
            var read = stream.Read(chunk, 0, Math.Min(chunk.Length, count));
            if (read == 0)
                throw new EndOfStreamException("Incomplete candy cane bands.");
            NativeArray<byte>.Copy(chunk, 0, pixels, offset, read);
            offset += read;
            count -= read;
        }
    }

    private void Restore()
    {
        // The stock texture is put back only if the material still shows these stripes.
        if (material && striped && material.GetTexture(BaseTexture) == striped)
            material.SetTexture(BaseTexture, original);
        original = null;
        striped = null;
        material = null;
    }

    private void OnDestroy()
    {
        active.Remove(this);
        Restore();
        if (ownedMaterial)
            Destroy(ownedMaterial);
    }

    /// <summary>
    /// Restores every active marshmallow and frees the cached atlases. The components stay on their
    /// items, with striped cleared.
    /// </summary>
    internal static void Reset()
    {
        foreach (var skewer in active)
            if (skewer)
                skewer.Restore();
        active.Clear();
        foreach (var stripe in stripes.Values)
            if (stripe)
                Destroy(stripe);
        stripes.Clear();
    }
}
