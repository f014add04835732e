/*
 * Builds a flat, bevelled cookie-cutter mesh, optionally with a hat slab, and packs the look that
 * goes with it. GingerbreadCutter mirrors a half outline and rounds its corners, ear-clips it into
 * a face, and stacks four scaled rings into a slab. When a GingerbreadHat is passed, a
 * marching-squares tracer turns that hat's per-point alpha into extra geometry in the same vertex,
 * UV and index lists. GingerbreadHat places a 160×160 illustration, or a procedural fallback
 * shape, in cookie-unit Bounds and caches the baked mesh until Release. GingerbreadLook packs skin
 * colour and part choices into two ints or eight bytes, and turns them back into part names.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace PeakWinterEvent {
    internal static class GingerbreadCutter {
        /// <summary>
        /// Scale used for the front and back rings and for every hat vertex, so the face is 97.5%
        /// of the side rings and the edge slopes in as a chamfer.
        /// </summary>
        private const float FaceScale = 0.975f;
        /// <summary>
        /// Right half of the outline in the unit square, running from top centre to bottom centre;
        /// both endpoints have x = .5, so MakeOutline mirrors only the interior points.
        /// </summary>
        private static readonly Vector2[] half = {
            new Vector2(.5f,.974f), new Vector2(.61f,.966f), new Vector2(.697f,.918f), new Vector2(.73f,.839f),
            new Vector2(.719f,.747f), new Vector2(.68f,.681f), new Vector2(.611f,.637f), new Vector2(.686f,.618f),
            new Vector2(.827f,.653f), new Vector2(.904f,.655f), new Vector2(.944f,.615f), new Vector2(.94f,.556f),
            new Vector2(.883f,.506f), new Vector2(.728f,.461f), new Vector2(.663f,.457f), new Vector2(.655f,.381f),
            new Vector2(.686f,.28f), new Vector2(.753f,.16f), new Vector2(.755f,.096f), new Vector2(.712f,.058f),
            new Vector2(.632f,.066f), new Vector2(.568f,.135f), new Vector2(.52f,.215f), new Vector2(.5f,.226f)
        };
        /// <summary>
        /// Mirrors indices 22 down to 1 with x → 1 − x, closing a 46-point loop that runs top,
        /// right, bottom, left (clockwise with y up). One corner-cutting pass then replaces each
        /// edge with its 1/4 and 3/4 points, giving 92 rounded points. Example: edge
        /// (.5,.974)→(.61,.966) yields (.5275,.972) and (.5825,.968).
        /// </summary>
        private static Vector2[] MakeOutline() {
            var outline = new List<Vector2>(half);
            for (var i = half.Length - 2; i > 0; i--) outline.Add(new Vector2(1f - half[i].x, half[i].y));
            var subdivided = new List<Vector2>();
            for (var i = 0; i < outline.Count; i++) {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                subdivided.Add(Vector2.Lerp(a, b, .25f));
                subdivided.Add(Vector2.Lerp(a, b, .75f));
            }
            return subdivided.ToArray();
        }
        /// <summary>
        /// Signed distance from p to the outline, positive inside and negative outside. The
        /// magnitude is the smallest distance to a segment's nearest point (projection clamped to
        /// the segment), and best starts at 1, so results are capped at ±1. Inside/outside uses an
        /// even-odd ray cast toward +x.
        /// </summary>
        internal static float Edge(Vector2 p) {
            var inside = false;
            var best = 1f;
            for (int i = 0, j = Outline.Length - 1; i < Outline.Length; j = i++) {
                var a = Outline[j];
                var b = Outline[i];
                var side = b - a;
                best = Mathf.Min(best, (p - a - side * Mathf.Clamp01(Vector2.Dot(p - a, side) / side.sqrMagnitude))
                    .sqrMagnitude);
                // An edge counts only if it straddles p.y, which also guarantees side.y is
                // non-zero in the division.
                if (a.y > p.y != b.y > p.y && p.x < a.x + side.x * (p.y - a.y) / side.y) inside = !inside;
            }
            return Mathf.Sqrt(best) * (inside ? 1f : -1f);
        }
        /// <summary>
        /// Static initialisers run in text order, so half is already filled when MakeOutline runs
        /// here.
        /// </summary>
        internal static readonly Vector2[] Outline = MakeOutline();
        /// <summary>
        /// Z component of the 2D cross product; negative when b turns clockwise from a.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        /// <summary>
        /// Ear clipping: each pass finds the first active vertex b whose corner a-b-c turns
        /// clockwise, matching the outline's winding, and whose triangle holds no other active
        /// vertex. It emits (a,b,c), drops b and rescans. 92 points give 90 triangles (270
        /// indices). A pass that removes nothing means no ear exists, so it throws instead of
        /// looping forever.
        /// </summary>
        private static List<int> Front() {
            var active = new List<int>();
            var triangles = new List<int>();
            for (var i = 0; i < Outline.Length; i++) active.Add(i);
            while (active.Count > 2) {
                var count = active.Count;
                for (var index = 0; index < count; index++) {
                    var a = active[(index - 1 + count) % count];
                    var b = active[index];
                    var c = active[(index + 1) % count];
                    var sideA = Outline[b] - Outline[a];
                    var sideB = Outline[c] - Outline[b];
                    var sideC = Outline[a] - Outline[c];
                    // Skips reflex and collinear corners; the small tolerance treats a cross
                    // product near zero as not convex.
                    if (Cross(sideA, sideB) >= -1e-9f) continue;
                    var empty = true;
                    foreach (var candidate in active) {
                        if (candidate == a || candidate == b || candidate == c) continue;
                        var p = Outline[candidate];
                        // All three crosses ≤ 0 means p lies inside or on the clockwise triangle,
                        // so a vertex touching an edge also blocks the ear.
                        if (Cross(sideA, p - Outline[a]) <= 0f && Cross(sideB, p - Outline[b]) <= 0f
                            && Cross(sideC, p - Outline[c]) <= 0f) { empty = false; break; }
                    }
                    if (!empty) continue;
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                    active.RemoveAt(index);
                    break;
                }
                if (active.Count == count) throw new InvalidOperationException("Invalid gingerbread cutter outline.");
            }
            return triangles;
        }
        /// <summary>
        /// Centres the unit square on the origin and scales x by .39 and y by .42 (times scale),
        /// with depth on z. Example: (.5,.974) at scale 1 → (0, .199, depth).
        /// </summary>
        private static Vector3 Vertex(Vector2 point, float scale, float depth) =>
            new((point.x - .5f) * .39f * scale, (point.y - .5f) * .42f * scale, depth);

        internal static Mesh Bake() => Bake(null);
        /// <summary>
        /// Vertex index = ring × pointCount + point. Front triangles use ring 0 indices unchanged,
        /// the back reuses them reversed on ring 3, and the sides join neighbouring rings. Hat
        /// geometry is appended to the same lists before the mesh is built.
        /// </summary>
        internal static Mesh Bake(GingerbreadHat hat) {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var front = Front();
            var pointCount = Outline.Length;
            // Each entry is (scale, z): a chamfered front ring, two full-size side rings, then a
            // chamfered back ring.
            foreach (var layer in new[] {
                new Vector2(FaceScale, -.018f), new Vector2(1f, -.011f), new Vector2(1f, .011f), new Vector2(FaceScale, .018f)
            })
                foreach (var point in Outline) {
                    vertices.Add(Vertex(point, layer.x, layer.y));
                    // Every ring shares a point's UV, so the side walls repeat the texel under the
                    // outline edge along the depth.
                    uvs.Add(GingerbreadHat.AtlasUV(point));
                }
            // Count is read before the loop because the loop appends to the same list.
            var count = front.Count;
            for (var i = 0; i < count; i += 3) {
                // Reversed order flips the winding so the back face points the other way; 3 ×
                // pointCount moves the indices to ring 3.
                front.Add(3 * pointCount + front[i + 2]);
                front.Add(3 * pointCount + front[i + 1]);
                front.Add(3 * pointCount + front[i]);
            }
            // Two triangles per outline edge and ring pair; the modulo closes the last edge back
            // to point 0. Faces and sides share ring vertices, so RecalculateNormals averages
            // normals across the bevel.
            for (var layer = 0; layer < 3; layer++)
                for (var point = 0; point < pointCount; point++) {
                    var a = layer * pointCount + point;
                    var b = layer * pointCount + (point + 1) % pointCount;
                    front.Add(a); front.Add(a + pointCount); front.Add(b);
                    front.Add(b); front.Add(a + pointCount); front.Add(b + pointCount);
                }
            if (hat != null) new HatGeometry(vertices, uvs, front).Add(hat);
            var mesh = new Mesh {
                name = "Gingerbread scout cutter",
                hideFlags = HideFlags.DontSave,
                indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uvs);
            mesh.SetTriangles(front, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Marching-squares tracer that turns the hat's alpha into a slab of ±HalfDepth. It samples
        /// corners at 1/128 spacing over Bounds plus a one-sample border, merges runs of fully
        /// solid cells in a row into single quads, and clips boundary cells at interpolated
        /// crossings, each boundary segment getting a rim quad. It writes into lists owned by Bake.
        /// polygon holds five points, the most a clipped cell can yield.
        /// </summary>
        private sealed class HatGeometry {
            private const int SamplesPerUnit = 128;
            /// <summary>
            /// Thinner than the cookie's ±.018 faces, so where the hat overlaps the cookie it sits
            /// between the front and back faces.
            /// </summary>
            private const float HalfDepth = .015f;
            /// <summary>
            /// Not an integer, so no byte alpha equals it: every sample is strictly solid or not,
            /// and crossing denominators are never zero.
            /// </summary>
            private const float Cutoff = 80.5f;
            private readonly List<Vector3> vertices;
            private readonly List<Vector2> uvs;
            private readonly List<int> faces;
            private readonly Vector2[] polygon = new Vector2[5];
            internal HatGeometry(List<Vector3> vertices, List<Vector2> uvs, List<int> faces) {
                this.vertices = vertices;
                this.uvs = uvs;
                this.faces = faces;
            }
            /// <summary>
            /// The −1/+1 margins add a ring of samples outside Bounds, where Pixel returns alpha 0,
            /// so every traced region closes inside the grid. Example: xMin .39225 → floor(50.21) −
            /// 1 = 49.
            /// </summary>
            internal void Add(GingerbreadHat hat) {
                var bounds = hat.Bounds;
                if (bounds.width <= 0f || bounds.height <= 0f) return;
                var minX = Mathf.FloorToInt(bounds.xMin * SamplesPerUnit) - 1;
                var minY = Mathf.FloorToInt(bounds.yMin * SamplesPerUnit) - 1;
                var width = Mathf.CeilToInt(bounds.xMax * SamplesPerUnit) + 1 - minX;
                var end = Mathf.CeilToInt(bounds.yMax * SamplesPerUnit) + 1;
                // Two rows of corner samples; the swap after each row reuses the top row as the
                // next bottom row without resampling.
                var lower = new Sample[width + 1];
                var upper = new Sample[width + 1];
                for (var x = 0; x <= width; x++) lower[x] = new Sample(hat, minX + x, minY);
                for (var y = minY; y < end; y++) {
                    for (var x = 0; x <= width; x++) upper[x] = new Sample(hat, minX + x, y + 1);
                    var stripStart = -1;
                    // Corners are a bottom-left, b top-left, c top-right, d bottom-right; the
                    // centre sample e settles ambiguous cells.
                    for (var x = 0; x < width; x++) {
                        var a = lower[x];
                        var b = upper[x];
                        var c = upper[x + 1];
                        var d = lower[x + 1];
                        var e = new Sample(hat, minX + x + .5f, y + .5f);
                        if (a.Solid && b.Solid && c.Solid && d.Solid && e.Solid) {
                            if (stripStart < 0) stripStart = x;
                            continue;
                        }
                        // The run's right edge is the current cell's left edge (b, a).
                        if (stripStart >= 0) { AddStrip(lower[stripStart], upper[stripStart], b, a); stripStart = -1; }
                        if (!a.Solid && !b.Solid && !c.Solid && !d.Solid && !e.Solid) continue;
                        // When diagonal corners agree (all four alike with a different centre, or
                        // a saddle), the cell is split into four triangles around e, so the centre
                        // decides whether solid corners connect. Otherwise the border has one
                        // solid run, and clipping d→a→b→c gives one entry, one exit and up to five
                        // points; e.g. a, b, c solid yields crossing, a, b, c, crossing.
                        if (a.Solid == c.Solid && b.Solid == d.Solid) { Clip(a, b, e); Clip(b, c, e); Clip(c, d, e); Clip(d, a, e); }
                        else {
                            var count = 0;
                            var entry = Vector2.zero;
                            var exit = Vector2.zero;
                            ClipEdge(d, a, ref count, ref entry, ref exit);
                            ClipEdge(a, b, ref count, ref entry, ref exit);
                            ClipEdge(b, c, ref count, ref entry, ref exit);
                            ClipEdge(c, d, ref count, ref entry, ref exit);
                            AddFaces(count);
                            AddRim(exit, entry);
                        }
                    }
                    // A run that reaches the last column closes on the rightmost samples.
                    if (stripStart >= 0) AddStrip(lower[stripStart], upper[stripStart], upper[width], lower[width]);
                    (lower, upper) = (upper, lower);
                }
            }
            /// <summary>
            /// Same clockwise order as clipped cells (bottom-left, top-left, top-right,
            /// bottom-right), so strip faces share their winding.
            /// </summary>
            private void AddStrip(Sample a, Sample b, Sample c, Sample d) {
                polygon[0] = a.point; polygon[1] = b.point; polygon[2] = c.point; polygon[3] = d.point;
                AddFaces(4);
            }
            private readonly struct Sample {
                internal readonly Vector2 point;
                internal readonly byte alpha;
                internal bool Solid => alpha > Cutoff;
                internal Sample(GingerbreadHat hat, float x, float y) {
                    point = new Vector2(x / SamplesPerUnit, y / SamplesPerUnit);
                    alpha = hat.Pixel(point).a;
                }
            }
            /// <summary>
            /// Sorting by alpha makes both cells sharing an edge compute the identical point, so no
            /// cracks open between them. Example: alphas 0 and 161 give t = .5, the midpoint. Needs
            /// one solid and one empty sample.
            /// </summary>
            private static Vector2 Crossing(Sample a, Sample b) {
                if (a.alpha > b.alpha) (a, b) = (b, a);
                return Vector2.LerpUnclamped(a.point, b.point, (Cutoff - a.alpha) / (b.alpha - a.alpha));
            }
            private void Clip(Sample a, Sample b, Sample c) {
                var count = 0;
                var entry = Vector2.zero;
                var exit = Vector2.zero;
                ClipEdge(c, a, ref count, ref entry, ref exit);
                ClipEdge(a, b, ref count, ref entry, ref exit);
                ClipEdge(b, c, ref count, ref entry, ref exit);
                if (count == 0) return;
                AddFaces(count);
                // The rim marks the solid/empty boundary, so it is added only for triangles with
                // mixed corners.
                if (a.Solid != b.Solid || b.Solid != c.Solid) AddRim(exit, entry);
            }
            /// <summary>
            /// A quad across the depth along the boundary segment. Its four vertices are its own,
            /// so its normals are not averaged with the faces and the edge stays hard.
            /// </summary>
            private void AddRim(Vector2 exit, Vector2 entry) {
                var start = vertices.Count;
                AddVertex(exit, -HalfDepth);
                AddVertex(exit, HalfDepth);
                AddVertex(entry, -HalfDepth);
                AddVertex(entry, HalfDepth);
                Triangle(start, start + 1, start + 2);
                Triangle(start + 2, start + 1, start + 3);
            }
            /// <summary>
            /// One step of polygon clipping: add the crossing if the edge changes solidity, record
            /// it as entry (into solid) or exit, then add the endpoint if solid. The start point is
            /// never added here, so calls must walk the shape in order, with the last call's to
            /// being the first call's from.
            /// </summary>
            private void ClipEdge(Sample from, Sample to, ref int count, ref Vector2 entry, ref Vector2 exit) {
                if (from.Solid != to.Solid) {
                    var point = Crossing(from, to);
                    polygon[count++] = point;
                    if (to.Solid) entry = point; else exit = point;
                }
                if (to.Solid) polygon[count++] = to.point;
            }
            /// <summary>
            /// Fans polygon[0..count) on both sides, reversing the back fan; count below 3 adds
            /// vertices but no triangles.
            /// </summary>
            private void AddFaces(int count) {
                var start = vertices.Count;
                for (var i = 0; i < count; i++) AddVertex(polygon[i], -HalfDepth);
                for (var i = 0; i < count; i++) AddVertex(polygon[i], HalfDepth);
                for (var i = 1; i < count - 1; i++) {
                    Triangle(start, start + i, start + i + 1);
                    Triangle(start + count, start + count + i + 1, start + count + i);
                }
            }
            private void AddVertex(Vector2 point, float depth) {
                // FaceScale keeps hat coordinates aligned with the cookie's face rings.
                vertices.Add(Vertex(point, FaceScale, depth));
                uvs.Add(GingerbreadHat.AtlasUV(point));
            }
            private void Triangle(int a, int b, int c) { faces.Add(a); faces.Add(b); faces.Add(c); }
        }
    }

    internal sealed partial class GingerbreadHat {
        /// <summary>
        /// The illustration is CookieSize² pixels, row-major, with row y starting at y ×
        /// CookieSize.
        /// </summary>
        internal const int CookieSize = 160;
        internal const int AtlasSize = 180;
        internal const int LeftMargin = 10;
        private readonly Color32[] illustration;
        /// <summary>
        /// Visible part of the illustration, as fractions of the sheet.
        /// </summary>
        private readonly Rect source;
        private readonly bool wizard;
        private Mesh mesh;
        /// <summary>
        /// Cookie-unit rectangle the hat occupies; its bottom edge is set by the constructor and it
        /// extends upward.
        /// </summary>
        internal Rect Bounds { get; }

        internal GingerbreadHat(Color32[] pixels, string style) {
            illustration = pixels;
            source = VisibleArea(pixels);
            // Zero width means null pixels or no pixel with alpha above 12; Pixel then draws the
            // procedural shape inside the fixed Bounds.
            if (source.width == 0f) {
                illustration = null;
                Bounds = new Rect(.316f, .884f, .368f, .168f);
                return;
            }
            var centre = .5f;
            var bottom = .884f;
            var width = source.width * .431f;
            var height = Mathf.Min(source.height * .303f, .222f);
            // Unlisted styles keep the defaults. Only the wizard style sets wizard, and the
            // beret's height is the only one left uncapped.
            switch (style) {
            case "Hat_1_Beret":
                centre = .556f; width = source.width * .395f; height = source.height * .268f;
                break;
            case "Hat_23_Cowboy":
            case "Hat_16_WizardHat":
                wizard = style == "Hat_16_WizardHat";
                bottom = wizard ? .89f : .871f;
                width = source.width * .512f;
                height = wizard ? .221f : Mathf.Min(source.height * .332f, .222f);
                break;
            case "Hat_22_SunHat":
            case "Hat_12_Scoutmaster":
                bottom = .871f; width = source.width * .486f;
                height = Mathf.Min(source.height * .332f, .222f);
                break;
            }
            // Centred horizontally on centre. Example: visible width .5 → width .2155, x from
            // .39225 to .60775.
            Bounds = new Rect(centre - width * .5f, bottom, width, height);
        }

        /// <summary>
        /// Bakes on first use. Unity's bool test treats a destroyed mesh as missing, so it is
        /// rebaked.
        /// </summary>
        internal Mesh Shape => mesh ? mesh : mesh = GingerbreadCutter.Bake(this);
        internal void Release() { if (mesh) UnityEngine.Object.Destroy(mesh); mesh = null; }
        /// <summary>
        /// Places the unit cookie in a 180-pixel atlas, 10 pixels from the left: (0,0) → (10/180,
        /// 0), (1,1) → (170/180, 160/180).
        /// </summary>
        internal static Vector2 AtlasUV(Vector2 p) => new Vector2(p.x * CookieSize + LeftMargin, p.y * CookieSize) / AtlasSize;

        /// <summary>
        /// Bounding box of pixels with alpha above 12, in sheet fractions. Example: columns 40..119
        /// → x .25, width .5. Returns an empty rect when nothing qualifies.
        /// </summary>
        private static Rect VisibleArea(Color32[] pixels) {
            if (pixels == null) return default;
            int minX = CookieSize, maxX = -1, minY = CookieSize, maxY = -1;
            for (var y = 0; y < CookieSize; y++)
                for (var x = 0; x < CookieSize; x++)
                    if (pixels[y * CookieSize + x].a > 12) {
                        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                    }
            return maxX < minX ? default : new Rect(minX / (float)CookieSize, minY / (float)CookieSize, (maxX - minX + 1f) / CookieSize, (maxY - minY + 1f) / CookieSize);
        }

        internal Color32 Pixel(Vector2 p) {
            // Outside Bounds the colour has alpha 0, which the tracer's margin relies on.
            if (!Bounds.Contains(p)) return default;
            var u = (p.x - Bounds.x) / Bounds.width;
            var v = (p.y - Bounds.y) / Bounds.height;
            if (illustration == null) {
                // Fallback: a unit disc in bounds space, tilted by .2x, with a darker colour below
                // y = −.34. Example: u = v = .5 → (0,0), lighter colour.
                var x = (u - .5f) * 2f;
                var y = (v - .5f + .2f * x) * 2f;
                if (x * x + y * y > 1f) return default;
                return y < -.34f ? new Color32(70, 87, 80, 255) : new Color32(105, 137, 117, 255);
            }
            return wizard ? WizardPixel(u, v) : Ink(u, v);
        }

        /// <summary>
        /// Inside a cone of half-width .164 that narrows to its apex at v = 1, with a slightly
        /// curved base, it samples a horizontally squeezed part of the illustration. Example: u =
        /// .5, v = .57 → hat .5 → Ink(.5, .6805).
        /// </summary>
        private Color32 WizardPixel(float u, float v) {
            var dx = u - .5f;
            var half = Mathf.Abs(dx) / .164f;
            if (half < 1f) {
                var inner = .14f + .046f * half * half;
                var hat = (v - inner) / (1f - inner);
                if (hat >= 0f && half <= 1f - hat)
                    return Ink(.5f + dx * .86f, Mathf.Lerp(.375f, .986f, hat));
            }
            // Below the cone, rows under .41 sample the illustration with v stretched by the
            // constant; everything else is transparent.
            return v >= .41f ? default : Ink(u, v * 1.9390244f);
        }

        /// <summary>Nearest texel of the illustration at (u, v) within source, clamped to the sheet.</summary>
        private Color32 Ink(float u, float v) {
            var x = Mathf.Clamp(Mathf.FloorToInt((source.x + u * source.width) * CookieSize), 0, CookieSize - 1);
            var y = Mathf.Clamp(Mathf.FloorToInt((source.y + v * source.height) * CookieSize), 0, CookieSize - 1);
            return illustration[y * CookieSize + x];
        }
    }

    /// <summary>
    /// Value type comparing colour and detail bits, so identical looks are equal whatever data they
    /// came from.
    /// </summary>
    internal readonly struct GingerbreadLook : IEquatable<GingerbreadLook> {
        private static readonly string[] Eyes = Names("Eye_", "Basic Aggro Almond Angry Anime Concern Cry Eyeliner Half Inverted Lashes Real Sad Shine Small Squint Surprised Tired");
        private static readonly string[] Mouths = Names("Mouth_", "Smile Aggro CalArts Cat Cheek Cringe Drool Frown Kissy Labu Nonplussed O Sad Smirk Squiggle Teeth Triangle Vamp Wacky");
        private static readonly string[] Accessories = Names("Accessory_", "None Aviator Bow Brows_Angry Brows_Dot Brows_Thick Charlie Cheekbones Eyepatch Face_Paint Glasses_Broken Glasses_Round Groucho JaggedHair Microbangs PartedHair RaisedBrow Scar Scar2 ThirdEye Tiny_Sunglasses");
        private static readonly string[] Hats = Names("Hat_", "0_Cap 1_Beret 2_Fedora 3_Propeller 04_Straw 05_Aviator 06_Sailor 07_Medic 08_Midsummer 09_Mushroom 10_Crab 11_Courier 12_Scoutmaster 13_Bandana 14_NinjaHeadband 15_ChefHat 16_WizardHat 17_WolfEars 18_Crown 19_Goat 20_DesertHat 21_Visor 22_SunHat 23_Cowboy 24_BingBong 25_RacingHelmet 26_Astronaut 27_Pumpkin 28_Mummy 29_Antlers 30_Gnome 31_PlagueDoctor 32_ClimbingHelmet 33_Drinks 34_Fairy 35_Sprout 36_Flapper 37_Jester 38_SleepyGuy 39_Arrow 40_Laurel 41_Knight 42_Frog 43_Gothic 44_Starboy");
        private static readonly string[] Fits = Names("Fit_", "Seagull_Shorts Seagull_Skirt Astronaut Aviator Balloon_Shorts Balloon_Skirt Bundled_Blue Bundled_Pink Castaway_Shorts Castaway_Skirt Climber Cookie_Shorts Cookie_Skirt Cowboy Fairy Gnome Gothic GreenTeeCargo Jester Knight Mummy PlagueDoctor Sailor_Shorts Sailor_Skirt Scoutmaster_Shorts Scoutmaster_Skirt SkeletonOnesie SleepyGuy Starboy Toga Tropical_Shorts Tropical_Skirt Turtle_Shorts Turtle_Skirt");
        private static readonly string[] Sashes = Names("Sash_", "0 1 2 3 4 5 6 7 8 9");
        private static string[] Names(string prefix, string words) => Array.ConvertAll(words.Split(' '), word => prefix + word);
        /// <summary>
        /// Returns null for a null array or an out-of-range index.
        /// </summary>
        private static CustomizationOption At(CustomizationOption[] options, int index) => options == null || index < 0 || index >= options.Length ? null : options[index];
        /// <summary>
        /// Table position of the option's name; 0 when the option is missing or its name is not in
        /// the table.
        /// </summary>
        private static int Index(CustomizationOption option, string[] names) => option ? Math.Max(0, Array.IndexOf(names, option.name)) : 0;

        internal readonly int ColorRgb;
        /// <summary>
        /// Bits 0–4 eyes, 5–9 mouth, 10–14 accessory, 15–20 hat, 21–26 outfit, 27–30 sash, 31
        /// medal. Each table's largest index fits its field.
        /// </summary>
        internal readonly int Details;
        private GingerbreadLook(int color, int details) { ColorRgb = color; Details = details; }
        internal static GingerbreadLook Default => new GingerbreadLook(0xF1AA43, 0);

        /// <summary>
        /// The outfit's hat override replaces the chosen hat. Missing catalog entries fall back to
        /// index 0 or the default colour.
        /// </summary>
        internal static GingerbreadLook From(CharacterCustomizationData data, Customization catalog) {
            if (data == null || !catalog) return Default;
            var skin = At(catalog.skins, data.currentSkin);
            Color32 color = skin ? (Color32)skin.color : Default.Ink;
            var outfit = At(catalog.fits, data.currentOutfit);
            var hatIndex = outfit && outfit.overrideHat ? outfit.overrideHatIndex : data.currentHat;
            var details = Index(At(catalog.eyes, data.currentEyes), Eyes)
                | Index(At(catalog.mouths, data.currentMouth), Mouths) << 5
                | Index(At(catalog.accessories, data.currentAccessory), Accessories) << 10
                | Index(At(catalog.hats, hatIndex), Hats) << 15
                | Index(outfit, Fits) << 21
                | Index(At(catalog.sashes, data.currentSash), Sashes) << 27
                | (At(catalog.medals, data.currentMedal) && At(catalog.medals, data.currentMedal).name == "Medal_Ascendant" ? int.MinValue : 0);
            // Packs 0xRRGGBB; Default 0xF1AA43 reads back as (241,170,67,255).
            return new GingerbreadLook(color.r << 16 | color.g << 8 | color.b, details);
        }

        internal Color32 Ink => new Color32((byte)(ColorRgb >> 16), (byte)(ColorRgb >> 8), (byte)ColorRgb, 255);
        /// <summary>
        /// Masked fields are never negative, but bytes from Unpack can exceed a table, so such
        /// indices fall back to the first name.
        /// </summary>
        private string Part(string[] options, int index) => options[index < options.Length ? index : 0];
        internal string Eye => Part(Eyes, Details & 31);
        internal string Mouth => Part(Mouths, Details >> 5 & 31);
        internal string Accessory => Part(Accessories, Details >> 10 & 31);
        internal string Hat => Part(Hats, Details >> 15 & 63);
        internal string Outfit => Part(Fits, Details >> 21 & 63);
        internal string Sash => Part(Sashes, Details >> 27 & 15);
        internal bool Medal => Details < 0;

        /// <summary>
        /// Little-endian colour then details, eight bytes in all, the inverse of Unpack.
        /// </summary>
        internal byte[] Pack() {
            var bytes = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, ColorRgb);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), Details);
            return bytes;
        }
        /// <summary>
        /// Rejects anything other than exactly eight bytes, returning Default and false. Colour is
        /// masked to 24 bits; details are kept as-is.
        /// </summary>
        internal static bool Unpack(byte[] bytes, out GingerbreadLook look) {
            if (bytes == null || bytes.Length != 8) { look = Default; return false; }
            look = new GingerbreadLook(BinaryPrimitives.ReadInt32LittleEndian(bytes) & 0xFFFFFF,
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)));
            return true;
        }
        public bool Equals(GingerbreadLook other) => Details == other.Details && ColorRgb == other.ColorRgb;
        public override bool Equals(object other) => other is GingerbreadLook look && Equals(look);
        public override int GetHashCode() => Details * 397 ^ ColorRgb;
    }
}
