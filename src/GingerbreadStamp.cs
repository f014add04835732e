/*
 * Builds and caches the textures and meshes that show a gingerbread look. IcingFor keys an Icing
 * (icon, albedo, hat and a lazily made material) by look. On a cache miss, Decorate samples
 * customization textures through the GPU into small pixel arrays and paints them over a
 * precomputed dough sheet inside the cutter outline. It then overlays the hat and makes a colour
 * icon plus a darker linear albedo from the same pixels. The scratch arrays from PrepareDough are
 * shared by every Decorate call, which works on one look at a time and overwrites them.
 */
namespace PeakWinterEvent;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

static class GingerbreadStamp {
    /// <summary>
    /// Side of the square cookie sheet; edge, dough and garment hold Size*Size values, row by row.
    /// </summary>
    const int Size = 160;
    /// <summary>
    /// Side of the output textures; sheet row r, column c lands at r*AtlasSize + c +
    /// GingerbreadHat.LeftMargin, and atlas pixels outside that region stay transparent in
    /// undecorated.
    /// </summary>
    const int AtlasSize = 180;
    /// <summary>
    /// Resolution of face, accessory, sash and outfit-atlas samples; Pigment and Stamp index these
    /// arrays as row*SampleSize + column.
    /// </summary>
    const int SampleSize = 80;

    static readonly Color Cream = new Color32(255, 238, 194, 255);
    static readonly Color Chocolate = new Color32(76, 40, 30, 255);
    static readonly Color Pupil = new Color32(21, 22, 70, 255);
    static readonly Dictionary<GingerbreadLook, Icing> biscuits = new();
    /// <summary>
    /// Keyed by texture and resolution, so the same hat texture sampled at Size and at SampleSize
    /// is stored twice.
    /// </summary>
    static readonly Dictionary<(Texture, int), Color32[]> stamps = new();
    static readonly Dictionary<string, GingerbreadHat> hats = new();
    static readonly GingerbreadHat plainCap = new(null, null);
    /// <summary>
    /// Fourteen banks of 256 entries; Decorate picks a bank from a pixel's smallest channel.
    /// </summary>
    static readonly Color32[] albedoTable = MakeAlbedoTable();

    sealed class Icing {
        internal Texture2D Icon, Albedo;
        internal GingerbreadHat Hat;
        internal Material Material;

        /// <summary>
        /// Material exists only after Dress has used this look, hence the check; the icon and
        /// albedo are always created by Decorate.
        /// </summary>
        internal void Release() {
            if (Material) UnityEngine.Object.Destroy(Material);
            UnityEngine.Object.Destroy(Icon);
            UnityEngine.Object.Destroy(Albedo);
        }
    }

    /// <summary>
    /// Scratch state created by PrepareDough and released by Reset; pixels is overwritten for each
    /// look and then copied into textures.
    /// </summary>
    static float[] edge;
    static Color[] dough;
    static Color32[] undecorated;
    static Color32[] pixels;
    static Color32[] garment;
    static Color32[] fabric;
    static Mesh shape;
    static Material biscuit;
    static Icing preview;

    /// <summary>
    /// Baked once on first use and shared; Configure gives it to the collider.
    /// </summary>
    internal static Mesh Shape => shape ? shape : shape = GingerbreadCutter.Bake();

    internal static Mesh ShapeFor(GingerbreadLook look)
        => IcingFor(look).Hat.Shape;

    internal static Texture2D IconFor(GingerbreadLook look) => IcingFor(look).Icon;

    internal static void Dress(GingerbreadLook look, Item item, MeshFilter cutter, MeshRenderer renderer) {
        var wear = IcingFor(look);
        // The per-look material clones biscuit, so BiscuitMaterial must have run first, as
        // Configure ensures.
        if (!wear.Material) {
            wear.Material = new Material(biscuit) {
                name = "Scout cookie icing",
                hideFlags = HideFlags.DontSave,
            };
            wear.Material.SetTexture("_BaseTexture", wear.Albedo);
        }
        cutter.sharedMesh = wear.Hat.Shape;
        renderer.sharedMaterial = wear.Material;
        item.UIData.icon = wear.Icon;
    }

    static Icing IcingFor(GingerbreadLook look) {
        var catalog = Customization.Instance;
        // Without the catalog every look gets one shared preview built from Default, kept out of
        // biscuits, so the real look is decorated later once the catalog exists.
        if (!catalog) return preview ??= Decorate(GingerbreadLook.Default, null);
        if (biscuits.TryGetValue(look, out var icing)) return icing;
        var wear = Decorate(look, catalog);
        biscuits.Add(look, wear);
        return wear;
    }

    internal static Material BiscuitMaterial(Shader foodShader) {
        // Later calls return the cached material and ignore their shader argument.
        if (biscuit) return biscuit;
        biscuit = new Material(foodShader) {
            name = "Gingerbread icing",
            hideFlags = HideFlags.DontSave,
        };
        biscuit.SetTexture("_BaseTexture", IcingFor(GingerbreadLook.Default).Albedo);
        biscuit.SetFloat("_UseUV2", 0f);
        biscuit.SetFloat("_VertexColorAmount", 0f);
        biscuit.SetFloat("_HueStr1", 0f);
        biscuit.SetFloat("_BaseSmooth", 0.19f);
        biscuit.SetFloat("_INTERACTABLE", 1f);
        biscuit.EnableKeyword("_INTERACTABLE_ON");
        return biscuit;
    }

    static CustomizationOption Option(CustomizationOption[] options, string name) {
        if (options == null) return null;
        foreach (var option in options)
            if (option && option.name == name) return option;
        return null;
    }
    static Color32[] Source(CustomizationOption[] options, string name)
        => Sample(Option(options, name)?.texture, SampleSize);

    static GingerbreadHat HatFor(Customization catalog, string style) {
        // Only hats whose texture is found and sampled are cached; other styles get plainCap and
        // are looked up again on the next call.
        if (!catalog) return plainCap;
        if (hats.TryGetValue(style, out var hat)) return hat;
        var source = Option(catalog.hats, style)?.texture;
        if (!source) return plainCap;
        var mask = Sample(source, Size);
        if (mask == null) return plainCap;
        hat = new GingerbreadHat(mask, style);
        hats.Add(style, hat);
        return hat;
    }

    /// <summary>
    /// Blits the texture into a temporary sRGB render target at the requested resolution and reads
    /// it back, so a texture of any size becomes resolution*resolution pixels, e.g. 6400 at
    /// SampleSize. With no graphics device it returns null. The finally block restores the active
    /// target, releases the temporary and destroys the readback texture, keeping only the cached
    /// array.
    /// </summary>
    static Color32[] Sample(Texture texture, int resolution = SampleSize) {
        if (!texture) return null;
        if (stamps.TryGetValue((texture, resolution), out var cached)) return cached;
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        var saved = RenderTexture.active;
        var target = RenderTexture.GetTemporary(resolution, resolution, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var copy = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
        try {
            Graphics.Blit(texture, target);
            RenderTexture.active = target;
            copy.ReadPixels(new Rect(0f, 0f, resolution, resolution), 0, 0, false);
            var pixels = copy.GetPixels32();
            stamps[(texture, resolution)] = pixels;
            return pixels;
        } finally {
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(copy);
        }
    }

    static Color32[] Atlas(Material material) {
        if (!material || !material.HasProperty("_MainTex")) return null;
        return Sample(material.GetTexture("_MainTex"));
    }
    static Color Pigment(Color32[] atlas, float u, float v, Color fallback)
        => atlas == null ? fallback : atlas[(int)(v * SampleSize) * SampleSize + (int)(u * SampleSize)];

    static Icing Decorate(GingerbreadLook look, Customization catalog) {
        var eye = Source(catalog ? catalog.eyes : null, look.Eye);
        var mouth = Source(catalog ? catalog.mouths : null, look.Mouth);
        var addon = Source(catalog ? catalog.accessories : null, look.Accessory);
        var hat = HatFor(catalog, look.Hat);
        var outfit = Option(catalog ? catalog.fits : null, look.Outfit);
        // Runs on the first decoration and again after Reset has cleared the scratch arrays.
        if (edge == null) PrepareDough();
        var shirt = Sample(outfit ? outfit.texture : null, Size);
        // fabric is allocated only once an outfit texture has actually been sampled, then reused
        // across looks.
        if (shirt != null && fabric == null) fabric = new Color32[Size * Size];
        GingerbreadClothing.BakeInto(garment, shirt, fabric, Size, Size, look.Outfit);
        // The outfit's hat colours are used only for these two hat styles; otherwise crown and
        // band fall back to Cream and Chocolate, and PaintHat keeps the hat's own frosting.
        var fitHatAtlas = outfit && (look.Hat == "Hat_1_Beret" || look.Hat == "Hat_0_Cap")
            ? Atlas(outfit.fitHatMaterial) : null;
        var crown = Pigment(fitHatAtlas, 0.678f, 0.913f, Cream);
        var hatBand = Pigment(fitHatAtlas, 0.25f, 0.691f, Chocolate);
        var shoe = Color.Lerp(Pigment(outfit ? Atlas(outfit.fitMaterialShoes) : null,
            0.19f, 0.6f, Chocolate), Cream, 0.055f);
        var sash = SashColor(Source(catalog ? catalog.sashes : null, look.Sash));
        // Every scout starts from this same undecorated sheet, padding included.
        Array.Copy(undecorated, pixels, pixels.Length);

        var coat = Color.Lerp((Color)look.Ink, Cream, 0.025f) * 0.88f;
        // Only pixels with a positive edge value are painted, and the layers run in a fixed order
        // where later ones win: coat, outline ring, arm lines, shoes, garment with neckline and
        // medal, eyes, mouth, accessory.
        for (var i = 0; i < edge.Length; i++) {
            var inside = edge[i];
            if (inside <= 0f) continue;
            var p = Point(i);
            var color = dough[i];
            if (p.y > 0.640f && inside > 0.017f) color = Color.Lerp(color, coat, 0.985f);
            if (Mathf.Abs(inside - 0.027f) < 0.007f) color = Color.Lerp(color, Cream, 0.89f);
            var ax = Mathf.Abs(p.x - 0.5f);
            if (p.y > 0.470f && p.y < 0.665f
                && Mathf.Abs(ax - 0.337f - 0.010f * Mathf.Sin(p.y * 94f)) < 0.009f)
                color = Cream;
            if (inside > 0.024f && p.y < 0.202f) {
                // The shoe boundary slants with distance from the centre line; at ax=0.17 it is a
                // flat cut at p.y below 0.137.
                var peak = p.y + 0.28f * (ax - 0.17f);
                if (peak < 0.137f) color = shoe;
                else if (peak < 0.182f) color = Cream;
                if (Mathf.Abs(peak - 0.158f) < 0.0035f) color = Color.Lerp(Cream, shoe, 0.40f);
            }
            var worn = garment[i];
            if (worn.a > 0 && inside > 0.015f) {
                color = Color.Lerp(color, Frosting(worn), worn.a / 255f);
                if (ax < 0.135f) {
                    var neckline = 0.490f + 0.82f * (p.x - 0.5f);
                    if (Mathf.Abs(p.y - neckline) < 0.008f) color = Color.Lerp(color, sash, 0.78f);
                }
                if (look.Medal && Ellipse(p.x, p.y, 0.563f, 0.507f, 0.018f, 0.021f))
                    color = new Color32(255, 192, 66, 255);
            }
            // Passing 0.5+ax mirrors the left half onto the right, so one eye stamp draws both
            // eyes.
            if (eye != null) Stamp(ref color, eye, new Vector2(0.5f + ax, p.y), 0.576f, 0.775f, .128f, .116f, true);
            else if (Ellipse(ax, p.y, 0.075f, 0.775f, 0.029f, 0.038f)) color = Pupil;
            if (mouth != null) Stamp(ref color, mouth, p, 0.5f, 0.704f, 0.210f, 0.145f);
            else if (ax < 0.058f && Mathf.Abs(p.y - (0.690f + 5f * ax * ax)) < 0.007f) color = Chocolate;
            if (addon != null) Stamp(ref color, addon, p, 0.5f, 0.788f, 0.370f, 0.205f);

            // Turns the edge value into a one-pixel soft border, e.g. inside 0.003 gives
            // 0.003*160+0.5 = 0.98 alpha.
            color.a = Mathf.Clamp01(inside * Size + 0.5f);
            pixels[(i / Size) * AtlasSize + i % Size + GingerbreadHat.LeftMargin] = color;
        }

        PaintHat(pixels, hat, fitHatAtlas != null, crown, hatBand);
        var key = $"Gingerbread {look.ColorRgb:x6}-{look.Details:x}";
        // The icon is made before the loop below rewrites pixels, so it keeps the unshaded colours
        // in sRGB.
        var icon = Texture(pixels, key, false);
        // Pixels whose smallest channel is 242 or less use bank 0, which adds no glow; e.g.
        // (250,248,245) has low 245 and uses bank 3, whose glow is about 0.026 on top of the
        // scaled channel.
        for (var p = 0; p < pixels.Length; p++) {
            var c = pixels[p];
            var low = Math.Min(c.r, Math.Min(c.g, c.b));
            var bank = Math.Max(0, low - 242) * 256;
            pixels[p] = new Color32(
                albedoTable[bank + c.r].r,
                albedoTable[bank + c.g].g,
                albedoTable[bank + c.b].b,
                c.a);
        }
        // Created as linear, unlike the icon.
        var albedo = Texture(pixels, key + " albedo", true);
        // Material is left unset here; Dress creates it on first use.
        return new Icing { Icon = icon, Albedo = albedo, Hat = hat };
    }

    static void PrepareDough() {
        edge = new float[Size * Size];
        dough = new Color[edge.Length];
        garment = new Color32[Size * Size];
        undecorated = new Color32[AtlasSize * AtlasSize];
        pixels = new Color32[undecorated.Length];
        for (var i = 0; i < edge.Length; i++) {
            var p = Point(i);
            var inside = edge[i] = GingerbreadCutter.Edge(p);
            // The hash uses wrapping integer arithmetic and keeps 8 bits, so grain is a fixed 0–1
            // speckle per pixel that is identical on every run.
            var hash = i * 73856093 + (i / Size) * 19349663;
            var grain = ((uint)((hash ^ (hash >> 15)) & 0xff)) / 255f;
            var cooked = Color.Lerp(new Color32(149, 74, 31, 255),
                new Color32(210, 136, 67, 255),
                Mathf.Clamp01(inside * 42f) * (0.58f + grain * 0.38f));
            cooked.a = Mathf.Clamp01(inside * Size + 0.5f);
            dough[i] = cooked;
            undecorated[(i / Size) * AtlasSize + i % Size + GingerbreadHat.LeftMargin] = cooked;
        }
    }

    static Color32[] MakeAlbedoTable() {
        var table = new Color32[14 * 256];
        for (var row = 0; row < 14; row++) {
            var lowest = (uint)(242 + row);
            // Glow is zero at bank 0 and rises to 0.12 at bank 13, where lowest is 255.
            var glow = Mathf.Clamp01((lowest / 255f - 0.95f) * 20f) * 0.12f;
            for (var col = 0; col < 256; col++) {
                var c = new Color(col / 255f, 0, 0, 1);
                // Each entry's r, g and b are the column value scaled for that channel plus glow;
                // Decorate reads only the component matching the channel it looks up.
                table[row * 256 + col] = new Color(
                    c.r * 0.51f + glow,
                    c.r * 0.55f + glow,
                    c.r * 0.65f + glow);
            }
        }
        return table;
    }

    static void PaintHat(Color32[] pixels, GingerbreadHat hat, bool fitHat,
                         Color crown, Color hatBand) {
        var box = hat.Bounds;
        // The hat's bounds are in sheet units, so they are scaled by Size and shifted by
        // LeftMargin like the sheet itself.
        for (var y = Mathf.FloorToInt(box.yMin * Size); y < Mathf.CeilToInt(box.yMax * Size); y++)
        for (var x = Mathf.FloorToInt(box.xMin * Size); x < Mathf.CeilToInt(box.xMax * Size); x++) {
            var uv = new Vector2((x + .5f) / Size, (y + .5f) / Size);
            var ink = hat.Pixel(uv);
            if (ink.a == 0) continue;
            var o = y * AtlasSize + x + GingerbreadHat.LeftMargin;
            var under = (Color)pixels[o];
            var frosting = Frosting(ink);
            if (fitHat && !Dark(ink))
                frosting = Color.Lerp((ink.b > ink.r ? hatBand : crown) * (.7f + .3f * ((Color)ink).grayscale),
                    Cream, .06f);
            var a = ink.a / 255f;
            // Source-over blending: ink alpha 0.5 over a transparent pixel gives alpha 0.5 and
            // pure frosting colour; alpha is above zero here because ink.a is.
            var alpha = a + under.a * (1f - a);
            var top = Color.Lerp(under, frosting, a / alpha);
            top.a = alpha;
            pixels[o] = top;
        }
    }

    static Texture2D Texture(Color32[] pixels, string name, bool linear) {
        var texture = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, true, linear) {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave,
        };
        texture.SetPixels32(pixels);
        // Builds mipmaps and drops the CPU copy, leaving pixels free to reuse.
        texture.Apply(true, true);
        return texture;
    }

    // Average the sash's visible pixels and use it to shade the neckline cord.
    static Color SashColor(Color32[] source) {
        var total = Color.black;
        var weight = 0;
        // Only mostly opaque pixels with at least one channel above 45 count; with none, a fixed
        // blue-grey is used.
        if (source != null)
            foreach (var ink in source)
                if (ink.a > 180 && (ink.r > 45 || ink.g > 45 || ink.b > 45)) {
                    total += ink;
                    weight++;
                }
        if (weight <= 0) return new Color32(76, 91, 126, 255);
        return Color.Lerp(total / weight, Cream, 0.14f);
    }
    static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry) {
        x = (x - cx) / rx;
        y = (y - cy) / ry;
        // Strictly inside: points on the boundary are excluded.
        return x * x + y * y < 1f;
    }
    /// <summary>
    /// Centre of sheet pixel i; i=0 maps to (0.003125, 0.003125).
    /// </summary>
    static Vector2 Point(int i) => new Vector2((i % Size + .5f) / Size, (i / Size + .5f) / Size);

    static bool Dark(Color32 ink) => ink.r < 72 && ink.g < 72 && ink.b < 72;
    static Color Frosting(Color32 ink) => Dark(ink) ? Chocolate : Color.Lerp(ink, Cream, .14f);

    static void Stamp(ref Color color, Color32[] source, Vector2 p,
                      float cx, float cy, float width, float height, bool eye = false) {
        // Maps p into a box of the given size centred on (cx, cy); points outside the box or where
        // the sample is almost transparent leave color untouched.
        var u = (p.x - cx) / width + .5f;
        var v = (p.y - cy) / height + .5f;
        if (u < 0f || v < 0f || u >= 1f || v >= 1f) return;
        var ink = source[(int)(v * SampleSize) * SampleSize + (int)(u * SampleSize)];
        if (ink.a < 12) return;
        // In eye mode the colour comes from the sample's channels: max of red and blue sets
        // opacity, green blends Cream towards Pupil, and high blue overrides with white or Pupil.
        if (eye) {
            var opacity = Mathf.Max(ink.r, ink.b) / 255f;
            if (opacity <= .08f) return;
            var pigment = Color.Lerp(Cream, Pupil, ink.g / 255f);
            if (ink.b > 208 && ink.r > 150) pigment = Color.white;
            else if (ink.b > 80) pigment = Pupil;
            color = Color.Lerp(color, pigment, opacity);
            return;
        }
        color = Color.Lerp(color, Frosting(ink), ink.a / 255f);
    }

    internal static void ClearSession() {
        // The keys are copied so entries can be removed while looping; the Default entry and
        // cached hats survive across sessions.
        foreach (var look in new List<GingerbreadLook>(biscuits.Keys))
            if (!look.Equals(GingerbreadLook.Default)) {
                biscuits[look].Release();
                biscuits.Remove(look);
            }
        stamps.Clear();
    }

    /// <summary>
    /// Destroys every cached texture, mesh and material and clears the scratch arrays, so the next
    /// decoration rebuilds them from scratch.
    /// </summary>
    internal static void Reset() {
        foreach (var icing in biscuits.Values) icing.Release();
        biscuits.Clear();
        stamps.Clear();
        foreach (var hat in hats.Values) hat.Release();
        hats.Clear();
        plainCap.Release();
        if (shape) UnityEngine.Object.Destroy(shape);
        if (biscuit) UnityEngine.Object.Destroy(biscuit);
        preview?.Release();
        shape = null;
        biscuit = null;
        preview = null;
        edge = null;
        dough = null;
        fabric = null;
        garment = null;
        pixels = null;
        undecorated = null;
    }
}
