/*
 * Paints a mirrored clothing texture into a square garment buffer by rasterising triangles between
 * fixed seam curves. The constructor classifies the outfit by name. With a usable source image,
 * Measure records its opaque bounds, its row and column extents and the row where the arms leave
 * the body. SoftenOutline then writes a copy into fabric with dark edge pixels blended inward, and
 * that copy replaces the source. Band and Triangle fill the torso, the arms and either a skirt or
 * legs, and Sample maps each filled pixel back into the source bilinearly, or to flat colours when
 * there is no source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace PeakWinterEvent;

[SuppressMessage("Major Code Smell", "S1144")]
internal sealed class GingerbreadClothing
{
    /// <summary>
    /// X is the offset from the texture centre and Y the height, both as fractions of size; Across
    /// runs from 0 at the centre line to 1 at the outer edge.
    /// </summary>
    private readonly struct Seam(float x, float y, float across)
    {
        internal readonly float X = x;
        internal readonly float Y = y;
        internal readonly float Across = across;
    }

    private readonly Color32[] source;
    private readonly int sampleSize, size;
    private readonly Color32[] garment;
    private readonly int[] left, right, top, bottom;
    private int xMin, xMax, yMin, yMax;
    private float armRow;
    private readonly bool skirt, shorts, sleeveless;

    /// <summary>
    /// All work happens in the constructor. garment holds size*size pixels, fabric must be at least
    /// as long as source, and a null source gives flat colours.
    /// </summary>
    internal static void BakeInto(Color32[] garment, Color32[] source, Color32[] fabric, int sampleSize, int size,
        string outfit) => _ = new GingerbreadClothing(garment, source, fabric, sampleSize, size, outfit);

    private GingerbreadClothing(Color32[] target, Color32[] pixels, Color32[] fabric, int sampleSize, int size,
        string outfit)
    {
        this.sampleSize = sampleSize;
        this.size = size;
        garment = target;
        Array.Clear(garment, 0, garment.Length);
        source = pixels;
        left = new int[sampleSize];
        right = new int[sampleSize];
        top = new int[sampleSize];
        bottom = new int[sampleSize];
        bool bundled = outfit.StartsWith("Fit_Bundled_", StringComparison.Ordinal);
        skirt = outfit.EndsWith("_Skirt", StringComparison.Ordinal) || outfit == "Fit_Gothic" ||
                outfit == "Fit_Fairy" ||
                outfit == "Fit_SleepyGuy" || outfit == "Fit_Toga" || outfit == "Fit_PlagueDoctor" ||
                outfit == "Fit_Starboy";
        shorts = outfit.EndsWith("_Shorts", StringComparison.Ordinal) || outfit == "Fit_Knight" || bundled;
        sleeveless = outfit == "Fit_Climber";
        // If Measure fails because the opaque area spans under 4 pixels in height or width, the
        // source is dropped; otherwise Sample reads the softened copy in fabric.
        if (source is not null) source = Measure(bundled) ? SoftenOutline(fabric) : null;
        if (source is null) armRow = .42f;
        // Half-width of the torso band's outer end: .155 for sleeveless outfits, .282 for
        // non-bundled skirts or shorts such as Fit_Knight, and .33 otherwise.
        float bodyBottom = sleeveless ? .155f : (shorts || skirt) && !bundled ? .282f : .33f;
        Seam[] torso = new Seam[] { new(0, .617f, 0), new(.083f, .632f, .26f), new(.146f, .608f, .56f), new(bodyBottom, .631f, 1) };
        Seam[] torsoInner = new Seam[] { new(0, .494f, 0), new(.075f, .488f, .26f), new(.142f, .475f, .56f), new(bodyBottom + .023f, .525f, 1) };
        if (sleeveless)
        {
            torso[3] = new(.154f, .6f, 1);
            torsoInner[3] = new(.147f, .476f, 1);
        }

        Band(torso, torsoInner, 0, 1, true);
        Seam[] arm = new Seam[] { new(0, .494f, 0), new(.075f, .488f, .4642857f), new(.142f, .475f, 1) };
        Seam[] armTip = new Seam[] { new(0, .378f, 0), new(.077f, .379f, .5f), new(.14f, .387f, 1) };
        // Sleeves run v from armRow to .65, so a detected arm row shifts where they start
        // sampling.
        Band(arm, armTip, armRow, .65f, false);
        if (skirt)
        {
            Seam[] flare = new Seam[] { new(0, .25f, 0), new(.096f, .254f, .5f), new(.177f, .274f, 1) };
            Band(armTip, flare, .65f, 1, false);
            return;
        }

        float crossHigh = shorts ? .322f : .302f;
        Seam[] crossGusset = new Seam[] { new(0, crossHigh, 0), new(.082f, .307f, .5f), new(.157f, .316f, 1) };
        Band(armTip, crossGusset, .65f, .76f, false);
        Seam[] legTip = shorts ? new Seam[] { new(.051f, .238f, 0), new(.11f, .25f, .5f), new(.176f, .28f, 1) }
            : new Seam[] { new(.074f, .157f, 0), new(.143f, .17f, .5f), new(.208f, .193f, 1) };
        Band(crossGusset, legTip, .76f, 1, false);
    }

    /// <summary>
    /// y = 0 reads the last row of the array, while garment writes use y*size+x without this flip.
    /// </summary>
    private Color32 Pixel(int x, int y) => source[(sampleSize - 1 - y) * sampleSize + x];

    private int Alpha(int x, int y) => x >= 0 && y >= 0 && x < sampleSize && y < sampleSize ? Pixel(x, y).a : 0;

    private Color32[] SoftenOutline(Color32[] softened)
    {
        Array.Copy(source, softened, source.Length);
        // Probe distance, at least 2; for sampleSize 256 it is round(8.19) = 8.
        int sample = Math.Max(2, Mathf.RoundToInt(sampleSize * .032f));
        for (int y = yMin; y <= yMax; y++)
        for (int x = xMin; x <= xMax; x++)
        {
            Color32 p = Pixel(x, y);
            if (p.a < 64 || p.r > 75 || p.g > 75 || p.b > 75) continue;
            Vector2 gradient = new Vector2(Alpha(x + sample, y) - Alpha(x - sample, y),
                Alpha(x, y + sample) - Alpha(x, y - sample));
            // Keeps only dark outline pixels whose alpha changes by at least 80 across the probe
            // distance.
            if (gradient.sqrMagnitude < 80 * 80) continue;
            // The gradient points toward higher alpha, so one probe step lands inside the shape;
            // that colour takes 70% of the pixel while its alpha stays unchanged. Reads stay on
            // source, so edits never feed into later pixels.
            gradient = gradient.normalized * sample;
            int fx = Mathf.Clamp(Mathf.RoundToInt(x + gradient.x), xMin, xMax);
            int fy = Mathf.Clamp(Mathf.RoundToInt(y + gradient.y), yMin, yMax);
            Color32 fill = Pixel(fx, fy);
            if (fill.a < 230) continue;
            Color32 smoothed = Color.Lerp(p, fill, .7f);
            smoothed.a = p.a;
            softened[(sampleSize - 1 - y) * sampleSize + x] = smoothed;
        }

        return softened;
    }

    private bool Measure(bool bundled)
    {
        xMin = yMin = sampleSize;
        xMax = yMax = -1;
        for (int y = 0; y < sampleSize; y++)
        {
            // Empty rows keep left = sampleSize and right = -1, so they never widen xMin or xMax.
            left[y] = sampleSize;
            right[y] = -1;
            for (int x = 0; x < sampleSize; x++)
                if (Pixel(x, y).a >= 128)
                {
                    left[y] = Math.Min(left[y], x);
                    right[y] = x;
                    yMin = Math.Min(yMin, y);
                    yMax = y;
                }
        }

        if (yMax - yMin < 4) return false;
        if (bundled) yMin = Mathf.RoundToInt(Mathf.Lerp(yMin, yMax, .48f));
        for (int y = yMin; y <= yMax; y++)
        {
            xMin = Math.Min(xMin, left[y]);
            xMax = Math.Max(xMax, right[y]);
        }

        if (xMax - xMin < 4) return false;
        for (int x = xMin; x <= xMax; x++)
        {
            top[x] = yMax;
            bottom[x] = yMin;
            for (int y = yMin; y <= yMax; y++)
                if (Pixel(x, y).a >= 128)
                {
                    top[x] = Math.Min(top[x], y);
                    bottom[x] = y;
                }
        }

        armRow = .42f;
        // Between 24% and 56% of the height, the row pair with the largest drop in width (band
        // rows above against band rows below) sets armRow to the lower row as a height fraction.
        // The drop must exceed a sixth of the total width. Sleeveless outfits keep .42.
        int bestGap = (xMax - xMin) / 6, band = Math.Max(1, sampleSize / 80);
        for (int y = Row(.24f); y <= Row(.56f); y++)
        {
            int above = Math.Max(yMin, y - band), below = Math.Min(yMax, y + band);
            int gap = right[above] - left[above] - (right[below] - left[below]);
            if (sleeveless || gap <= bestGap) continue;
            bestGap = gap;
            armRow = Mathf.InverseLerp(yMin, yMax, below);
        }

        return true;
    }

    private int Row(float v) => Mathf.RoundToInt(Mathf.Lerp(yMin, yMax, v));

    private void Band(Seam[] upper, Seam[] lower, float from, float to, bool chest)
    {
        // Each neighbouring pair of seam points forms a quad split into two triangles, drawn for
        // both mirrored sides; upper gets v = from and lower gets v = to.
        for (int side = -1; side <= 1; side += 2)
        for (int i = 1; i < upper.Length; i++)
        {
            Triangle(upper[i - 1], from, lower[i - 1], to, upper[i], from, side, chest);
            Triangle(upper[i], from, lower[i - 1], to, lower[i], to, side, chest);
        }
    }

    private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    private void Triangle(Seam a, float av, Seam b, float bv, Seam c, float cv, int side, bool chest)
    {
        Vector2 p0 = new Vector2(.5f + side * a.X, a.Y) * size, p1 = new Vector2(.5f + side * b.X, b.Y) * size,
            p2 = new Vector2(.5f + side * c.X, c.Y) * size;
        Vector2 e1 = p1 - p0, e2 = p2 - p0;
        float area = Cross(e1, e2);
        if (Mathf.Abs(area) < .0001f) return;
        Vector2 min = Vector2.Min(p0, Vector2.Min(p1, p2)), max = Vector2.Max(p0, Vector2.Max(p1, p2));
        for (int y = Mathf.FloorToInt(min.y); y < Mathf.CeilToInt(max.y); y++)
        for (int x = Mathf.FloorToInt(min.x); x < Mathf.CeilToInt(max.x); x++)
        {
            // Barycentric weights are taken at the pixel centre, and the small tolerance keeps
            // shared edges covered. Overlapping triangles overwrite earlier ones.
            Vector2 p = new Vector2(x + .5f, y + .5f) - p0;
            float beta = Cross(p, e2) / area, gamma = Cross(e1, p) / area, alpha = 1 - beta - gamma;
            if (alpha < -.0001f || beta < -.0001f || gamma < -.0001f) continue;
            float across = (alpha * a.Across + beta * b.Across + gamma * c.Across) * side;
            float v = alpha * av + beta * bv + gamma * cv;
            garment[y * size + x] = Sample(across, v, chest, side);
        }
    }

    private Color32 Sample(float across, float v, bool chest, int side)
    {
        if (source is null)
        {
            // Chest v is scaled into 0..armRow to line up with the sleeve bands. A collar patch
            // near the top centre comes first, then two bands split at .61.
            float fallbackV = chest ? v * armRow : v;
            return fallbackV < .1f && Mathf.Abs(across) < .34f ? new Color32(246, 224, 172, 255) :
                fallbackV < .61f ? new Color32(151, 165, 122, 255) : new Color32(103, 130, 122, 255);
        }

        float centre = .5f * (xMin + xMax);
        float modelX, modelY;
        if (chest)
        {
            modelX = Mathf.Lerp(xMin + 1, xMax - 1, .5f + across * .5f);
            int ix = Mathf.FloorToInt(modelX);
            float hostTop = Mathf.Lerp(top[ix], top[ix + 1], modelX - ix);
            float hostBottom = Mathf.Lerp(bottom[ix], bottom[ix + 1], modelX - ix);
            // Toward the outer edge (|across| from .57 to .78) the shoulder line moves from the
            // arm row to just inside the column bottom or to the row at armRow + .09, whichever is
            // smaller. At v = 0 the row starts one pixel inside the column top.
            float outward = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.57f, .78f, Mathf.Abs(across)));
            float shoulderTop = Mathf.Lerp(
                Mathf.Lerp(yMin, yMax - 1, armRow),
                Math.Min(hostBottom - 1.5f, Row(armRow + .09f)),
                outward);
            modelY = Mathf.Lerp(Math.Min(hostTop + 1f, shoulderTop), shoulderTop, v);
        }
        else
        {
            // Connect the clothing to its own variable-width armholes.
            modelY = Mathf.Lerp(yMin, yMax - 1, v);
            int edgeRow = Mathf.Clamp(Mathf.RoundToInt(modelY), yMin, yMax);
            float armhole = across < 0 ? left[edgeRow] + 1 : right[edgeRow] - 1;
            // Up to v = armRow the edge sits 28% of the width from the centre, easing to the row's
            // real edge by armRow + .085.
            armhole = Mathf.Lerp(centre + Mathf.Sign(across) * (xMax - xMin - 2) * .28f, armhole,
                Mathf.InverseLerp(armRow, armRow + .085f, v));
            // From v = .76 down the legs, non-skirt outfits move the inner edge off the centre
            // line by up to 8%, which separates the legs.
            float splay = skirt ? 0 : .08f * Mathf.InverseLerp(.76f, 1f, v);
            modelX = Mathf.Lerp(centre + side * Mathf.Abs(armhole - centre) * splay, armhole, Mathf.Abs(across));
        }

        int x0 = Mathf.Clamp(Mathf.FloorToInt(modelX), xMin, xMax),
            y0 = Mathf.Clamp(Mathf.FloorToInt(modelY), yMin, yMax);
        int x1 = Math.Min(x0 + 1, xMax), y1 = Math.Min(y0 + 1, yMax);
        return Color.Lerp(
            Color.Lerp(Pixel(x0, y0), Pixel(x1, y0), modelX - x0),
            Color.Lerp(Pixel(x0, y1), Pixel(x1, y1), modelX - x0),
            modelY - y0);
    }
}
