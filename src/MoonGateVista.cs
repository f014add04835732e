/*
 * Gives the Moon Gate a snowy summit picture by cloning the first gate material that has a
 * _FakePeak texture. The clone's texture is replaced with one loaded from an embedded resource,
 * and the clone is placed in that material slot. Static fields remember the renderer, slot,
 * original and clone, so Reset can restore the slot and destroy what Apply created. Calling Apply
 * again for the same renderer while the clone exists does nothing. Any other call resets first, so
 * only one gate is changed at a time.
 */
using System;
using System.IO;
using UnityEngine;

namespace PeakWinterEvent;

// A winter-local material lives only on the Moon Gate's fake-peak slot. The shipped artwork remains
// untouched, and the clone is destroyed on reset.
internal static class MoonGateVista
{
    private static readonly int FakePeak = Shader.PropertyToID("_FakePeak");
    private static MeshRenderer gateRenderer;
    private static Material original;
    private static Material winter;
    private static Texture2D vista;
    private static int slot;

    internal static void Apply(Transform gate)
    {
        if (!gate || !gate.TryGetComponent(out MeshRenderer renderer)) return;
        if (gateRenderer == renderer && winter) return;
        Reset();
        var materials = renderer.sharedMaterials;
        // HasProperty is tested before GetTexture, and a slot only counts if its texture is not
        // null.
        int index = Array.FindIndex(materials, material =>
            material && material.HasProperty(FakePeak) && material.GetTexture(FakePeak));
        if (index < 0) return;
        var source = materials[index];
        var fake = source.GetTexture(FakePeak);
        try
        {
            // With DXT1 support, a compressed mip chain is copied in directly. Otherwise an
            // encoded image is decoded through ImageConversion.LoadImage.
            bool supportsDxt1 = SystemInfo.SupportsTextureFormat(TextureFormat.DXT1);
            using var image = typeof(MoonGateVista).Assembly.GetManifestResourceStream(
                supportsDxt1 ? "PeakWinterEvent.MoonGateMipmaps" : "PeakWinterEvent.MoonGateSnow");
            if (image == null) throw new InvalidDataException("Missing snowy Moon Gate vista.");
            if (supportsDxt1)
            {
                // This is a 1536×1536 DXT1 texture with mipmaps, in sRGB. Its raw data spans every
                // mip level, so the resource must match that byte count exactly.
                vista = new(1536, 1536, TextureFormat.DXT1, true, false);
                var data = vista.GetRawTextureData<byte>();
                if (data.Length != image.Length) throw new InvalidDataException("Incomplete Moon Gate mip chain.");
                // Stream.Read may return fewer bytes than asked, so the loop advances by count. A
                // zero read means the resource ended early.
                byte[] part = new byte[32 * 1024];
                for (int offset = 0; offset < data.Length;)
                {
                    int count = image.Read(part, 0, Math.Min(part.Length, data.Length - offset));
                    if (count == 0) throw new EndOfStreamException();
                    Unity.Collections.NativeArray<byte>.Copy(part, 0, data, offset, count);
                    offset += count;
                }
                // Mipmaps are not regenerated because the file supplies them. The CPU copy is
                // released afterwards.
                vista.Apply(false, true);
            }
            else
            {
                // LoadImage replaces this 2×2 placeholder's size and format, and the final true
                // makes it non-readable after upload.
                vista = new(2, 2, TextureFormat.RGB24, true, false);
                using var stream = new BinaryReader(image);
                if (!ImageConversion.LoadImage(vista, stream.ReadBytes((int)image.Length), true))
                    throw new InvalidDataException("Unreadable snowy Moon Gate vista.");
            }
            vista.name = "Moon Gate winter summit";
            vista.hideFlags = HideFlags.DontSave;
            // Sampling settings are copied from the shipped texture so the replacement filters and
            // wraps the same way.
            vista.wrapModeU = fake.wrapModeU;
            vista.wrapModeV = fake.wrapModeV;
            vista.filterMode = fake.filterMode;
            vista.anisoLevel = fake.anisoLevel;

            // Copy-constructing the material leaves the shipped material untouched.
            winter = new(source) { name = "Winter Moon Gate", hideFlags = HideFlags.DontSave };
            winter.SetTexture(FakePeak, vista);
            original = source;
            gateRenderer = renderer;
            slot = index;
            // sharedMaterials hands back an array copy, so the edited array must be assigned back.
            materials[index] = winter;
            renderer.sharedMaterials = materials;
        }
        catch
        {
            // On failure, the half-built texture is destroyed and the state cleared before the
            // exception continues.
            Reset();
            throw;
        }
    }

    internal static void Reset()
    {
        if (gateRenderer && winter)
        {
            var materials = gateRenderer.sharedMaterials;
            // The original is put back only if the slot still holds the clone. A slot that was
            // replaced meanwhile is left alone.
            if (slot < materials.Length && materials[slot] == winter)
            {
                materials[slot] = original;
                gateRenderer.sharedMaterials = materials;
            }
        }
        if (winter) UnityEngine.Object.Destroy(winter);
        if (vista) UnityEngine.Object.Destroy(vista);
        gateRenderer = null;
        original = null;
        winter = null;
        vista = null;
    }
}
