// Stand-in for Unity's textures, written from the plugin's calls: not the engine. Pixels are bytes in the texture's format, mip 0 first, rows bottom-up.
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using StbImageSharp;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14, BC7 = 25, R8 = 63 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Texture : Object
{
    internal byte[] raw = Array.Empty<byte>();
    internal TextureFormat fmt = TextureFormat.RGBA32;
    internal int w, h, mips = 1;
    internal bool linear;
    public int width => w;
    public int height => h;
    public int mipmapCount => mips;
    public bool isReadable { get; internal set; } = true;
    public bool isDataSRGB => !linear;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public TextureWrapMode wrapModeU { get; set; }
    public TextureWrapMode wrapModeV { get; set; }
    public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    public GraphicsFormat graphicsFormat => fmt switch
    {
        TextureFormat.RGB24 => linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
        TextureFormat.BGRA32 => linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB,
        TextureFormat.R8 or TextureFormat.Alpha8 => linear ? GraphicsFormat.R8_UNorm : GraphicsFormat.R8_SRGB,
        TextureFormat.DXT1 => linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB,
        TextureFormat.DXT5 => linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB,
        TextureFormat.BC7 => linear ? GraphicsFormat.RGBA_BC7_UNorm : GraphicsFormat.RGBA_BC7_SRGB,
        _ => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
    };

    internal static int Bpp(TextureFormat f) => f switch
    {
        TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RGB24 => 3,
        TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.BC7 => 0, _ => 4,
    };
    internal int MipW(int m) => Math.Max(1, w >> m);
    internal int MipH(int m) => Math.Max(1, h >> m);
    internal int MipBytes(int m)
    {
        int b = Bpp(fmt);
        return b > 0 ? MipW(m) * MipH(m) * b : (MipW(m) + 3) / 4 * ((MipH(m) + 3) / 4) * (fmt == TextureFormat.DXT1 ? 8 : 16);
    }
    internal int MipOffset(int m) { int o = 0; for (int i = 0; i < m; i++) o += MipBytes(i); return o; }
    internal void Allocate(int width, int height, TextureFormat format, bool mipChain)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
        w = width; h = height; fmt = format;
        mips = mipChain ? BitOperations.Log2((uint)Math.Max(width, height)) + 1 : 1;
        raw = new byte[MipOffset(mips)];
    }
    internal void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
    void Decodable() { if (Bpp(fmt) == 0) throw new InvalidOperationException("Unsupported texture format " + fmt); }

    Color32 Read(int o)
    {
        var r = raw;
        return fmt switch
        {
            TextureFormat.RGB24 => new Color32(r[o], r[o + 1], r[o + 2], 255),
            TextureFormat.ARGB32 => new Color32(r[o + 1], r[o + 2], r[o + 3], r[o]),
            TextureFormat.BGRA32 => new Color32(r[o + 2], r[o + 1], r[o], r[o + 3]),
            TextureFormat.Alpha8 => new Color32(255, 255, 255, r[o]),
            TextureFormat.R8 => new Color32(r[o], 0, 0, 255),
            _ => new Color32(r[o], r[o + 1], r[o + 2], r[o + 3]),
        };
    }
    void Write(int o, Color32 c)
    {
        var r = raw;
        switch (fmt)
        {
            case TextureFormat.RGB24: r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b; break;
            case TextureFormat.ARGB32: r[o] = c.a; r[o + 1] = c.r; r[o + 2] = c.g; r[o + 3] = c.b; break;
            case TextureFormat.BGRA32: r[o] = c.b; r[o + 1] = c.g; r[o + 2] = c.r; r[o + 3] = c.a; break;
            case TextureFormat.Alpha8: r[o] = c.a; break;
            case TextureFormat.R8: r[o] = c.r; break;
            default: r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b; r[o + 3] = c.a; break;
        }
    }
    internal Color32 Texel(int m, int x, int y) { Decodable(); return Read(MipOffset(m) + (y * MipW(m) + x) * Bpp(fmt)); }
    internal void Put(int m, int x, int y, Color32 c) { Decodable(); Write(MipOffset(m) + (y * MipW(m) + x) * Bpp(fmt), c); }
    internal Color32[] Pixels(int m)
    {
        Decodable();
        int b = Bpp(fmt), o = MipOffset(m), n = MipW(m) * MipH(m);
        var p = new Color32[n];
        for (int i = 0; i < n; i++) p[i] = Read(o + i * b);
        return p;
    }
    internal void Store(Color32[] p, int m)
    {
        Decodable();
        int b = Bpp(fmt), o = MipOffset(m), n = MipW(m) * MipH(m);
        if (p.Length < n) throw new ArgumentException("Array size must be at least width*height");
        for (int i = 0; i < n; i++) Write(o + i * b, p[i]);
    }
    // Each mip is the 2x2 box average of the one above it.
    internal void BuildMips()
    {
        if (Bpp(fmt) == 0) return;
        for (int m = 1; m < mips; m++)
        {
            int pw = MipW(m - 1), ph = MipH(m - 1);
            for (int y = 0; y < MipH(m); y++)
                for (int x = 0; x < MipW(m); x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        var c = Texel(m - 1, Math.Min(x * 2 + (k & 1), pw - 1), Math.Min(y * 2 + (k >> 1), ph - 1));
                        r += c.r; g += c.g; b += c.b; a += c.a;
                    }
                    Put(m, x, y, new Color32((byte)((r + 2) / 4), (byte)((g + 2) / 4), (byte)((b + 2) / 4), (byte)((a + 2) / 4)));
                }
        }
    }
    static int Wrap(int i, int n, TextureWrapMode mode)
    {
        switch (mode)
        {
            case TextureWrapMode.Clamp: return Math.Clamp(i, 0, n - 1);
            case TextureWrapMode.MirrorOnce: return Math.Clamp(i < 0 ? -i - 1 : i, 0, n - 1);
            case TextureWrapMode.Mirror: { int p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
            default: return ((i % n) + n) % n;
        }
    }
    // Samples mip 0 at normalized (u, v) with this texture's wrap and filter modes.
    internal Color Sample(float u, float v)
    {
        float x = u * w - .5f, y = v * h - .5f;
        if (filterMode == FilterMode.Point) return Texel(0, Wrap((int)MathF.Floor(x + .5f), w, wrapModeU), Wrap((int)MathF.Floor(y + .5f), h, wrapModeV));
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        Color T(int dx, int dy) => Texel(0, Wrap(x0 + dx, w, wrapModeU), Wrap(y0 + dy, h, wrapModeV));
        return Color.Lerp(Color.Lerp(T(0, 0), T(1, 0), fx), Color.Lerp(T(0, 1), T(1, 1), fx), fy);
    }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized = false)
    { Allocate(width, height, textureFormat, mipChain); this.linear = linear; }

    public Color32[] GetPixels32(int miplevel = 0) { Readable(); return Pixels(miplevel); }
    public void SetPixels32(Color32[] colors, int miplevel = 0) { Readable(); Store(colors, miplevel); }
    public void SetPixels(Color[] colors, int miplevel = 0) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c), miplevel);
    public NativeArray<T> GetRawTextureData<T>() where T : struct { Readable(); return new NativeArray<T>(raw, 0, raw.Length / Unsafe.SizeOf<T>()); }
    public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct { Readable(); return new NativeArray<T>(raw, MipOffset(mipLevel), MipBytes(mipLevel) / Unsafe.SizeOf<T>()); }
    public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelBytes(MemoryMarshal.AsBytes(data.Span.Slice(sourceDataStartIndex)), mipLevel);
    void SetPixelBytes(ReadOnlySpan<byte> bytes, int mip)
    {
        Readable();
        int n = MipBytes(mip);
        if (bytes.Length < n) throw new ArgumentException($"SetPixelData: not enough data provided (need {n} bytes, got {bytes.Length})");
        bytes.Slice(0, n).CopyTo(raw.AsSpan(MipOffset(mip), n));
    }
    public void LoadRawTextureData(byte[] data)
    {
        if (data.Length != raw.Length) throw new ArgumentException($"LoadRawTextureData: wrong data size provided (need {raw.Length} bytes, got {data.Length}).");
        Buffer.BlockCopy(data, 0, raw, 0, raw.Length);
    }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        Readable();
        if (updateMipmaps) BuildMips();
        if (makeNoLongerReadable) isReadable = false;
    }
    // Reads from RenderTexture.active; rows are bottom-up in both.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        Readable();
        var src = RenderTexture.active;
        // Unity reads from the screen when no render texture is active; this stub throws instead.
        if (src == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
        int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
        for (int y = 0; y < sh; y++)
            for (int x = 0; x < sw; x++)
            {
                int tx = destX + x, ty = destY + y, rx = sx + x, ry = sy + y;
                if (tx < w && ty < h && rx >= 0 && ry >= 0 && rx < src.w && ry < src.h) Put(0, tx, ty, src.Texel(0, rx, ry));
            }
        if (recalculateMipMaps) BuildMips();
    }
    // PNG loads as RGBA32, JPEG as RGB24; the image's top row becomes the texture's last row.
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        Readable();
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch { return false; }
        bool jpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
        Allocate(image.Width, image.Height, jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32, mips > 1);
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int s = ((h - 1 - y) * w + x) * 4;
                pixels[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
            }
        Store(pixels, 0);
        Apply(true, markNonReadable);
        return true;
    }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
}

public sealed class Texture3D : Texture
{
    Texture3D() : this(1, 1, 1, TextureFormat.RGBA32, false) {}
    /// <summary>
    /// mipChain is ignored here, so the volume always has one mip, while Unity builds a mip chain
    /// when it is true.
    /// </summary>
    public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) { Allocate(width, height * depth, textureFormat, false); h = height; }
}

public sealed class Cubemap : Texture
{
    Cubemap() : this(1, TextureFormat.RGBA32, false) {}
    /// <summary>
    /// mipChain is ignored here, so the cubemap always has one mip, while Unity builds a mip chain
    /// when it is true.
    /// </summary>
    public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { Allocate(width, width * 6, textureFormat, false); h = width; }
}

public struct RenderTextureDescriptor
{
    public int width { get; set; }
    public int height { get; set; }
    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; }
    public int mipCount { get; set; }
    public bool sRGB { get; set; }
    public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
    {
        this.width = width; this.height = height;
        useMipMap = false; autoGenerateMips = true; mipCount = -1; sRGB = colorFormat.ToString().EndsWith("SRGB");
    }
}

// Pixels are held as RGBA32 whatever the requested format.
public class RenderTexture : Texture
{
    static RenderTexture current;
    static readonly System.Collections.Generic.List<RenderTexture> pool = new();
    bool temporary;
    public static RenderTexture active { get => current; set => current = value; }
    public bool autoGenerateMips { get; set; } = true;
    /// <summary>
    /// depth is ignored, so these textures have no depth buffer, unlike Unity, which makes one when
    /// depth is above zero.
    /// </summary>
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
    { Allocate(width, height, TextureFormat.RGBA32, false); linear = readWrite == RenderTextureReadWrite.Linear; }
    public RenderTexture(RenderTextureDescriptor desc)
    {
        Allocate(desc.width, desc.height, TextureFormat.RGBA32, desc.useMipMap);
        if (desc.useMipMap && desc.mipCount > 0) { mips = Math.Min(mips, desc.mipCount); raw = new byte[MipOffset(mips)]; }
        autoGenerateMips = desc.autoGenerateMips; linear = !desc.sRGB;
    }
    public void GenerateMips() => BuildMips();
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
    {
        bool lin = readWrite == RenderTextureReadWrite.Linear;
        var rt = pool.Find(t => t && t.w == width && t.h == height && t.mips == 1 && t.linear == lin) ?? new RenderTexture(width, height, depthBuffer, format, readWrite);
        return Take(rt);
    }
    /// <summary>
    /// A descriptor request always makes a new texture and never reuses the pool, while Unity
    /// reuses a matching released temporary.
    /// </summary>
    public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => Take(new RenderTexture(desc));
    static RenderTexture Take(RenderTexture rt) { pool.Remove(rt); rt.temporary = true; Array.Clear(rt.raw); return rt; }
    public static void ReleaseTemporary(RenderTexture temp)
    {
        if (temp == null || !temp.temporary) return;
        temp.temporary = false;
        pool.Add(temp);
    }
}
