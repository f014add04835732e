/*
 * Builds four procedural ornament meshes, a one-row colour palette texture, two enamel materials
 * and embedded icon textures, each created lazily and cached in static fields until Release
 * destroys them. Sculptor collects triangles into flat lists and tints each one by pointing all
 * three UVs at the centre of one palette texel. Shape runs one of four recipes per index and
 * caches the result. Fit copies a cached shape and rescales it onto another mesh's bounds, caching
 * per index and source mesh. Indices are expected in 0..3, and Titles, iconNames, shapes and icons
 * share that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

internal static class WinterOrnamentArt
{
    /// <summary>
    /// Shape also uses these as mesh names, Mount as object names, and Icon as texture name
    /// prefixes.
    /// </summary>
    internal static readonly string[] Titles =
    {
        "Cranberry Bauble",
        "Evergreen Bell",
        "Frostglass Finial",
        "Golden Tree Star",
    };

    /// <summary>
    /// Appended to "PeakWinterEvent.Ornaments." to form the manifest resource name that Icon reads.
    /// </summary>
    private static readonly string[] iconNames =
    {
        "Bauble",
        "Bell",
        "Finial",
        "Star",
    };

    /// <summary>
    /// The order must match the Enamel enum, because Tri turns an Enamel value into the position of
    /// its texel in this array, and Palette writes the colours left to right in this order.
    /// </summary>
    private static readonly Color32[] colors =
    {
        new Color32(197, 36, 65, 255),
        new Color32(119, 21, 49, 255),
        new Color32(183, 107, 45, 255),
        new Color32(255, 204, 84, 255),
        new Color32(255, 238, 194, 255),
        new Color32(26, 119, 87, 255),
        new Color32(109, 216, 171, 255),
        new Color32(112, 213, 239, 255),
        new Color32(45, 124, 181, 255),
        new Color32(221, 240, 244, 255),
        new Color32(225, 142, 40, 255),
    };

    /// <summary>
    /// Lazily filled caches with one slot per ornament index; Release destroys their contents and
    /// sets every slot back to null.
    /// </summary>
    private static readonly Mesh[] shapes = new Mesh[4];
    private static readonly Texture2D[] icons = new Texture2D[4];
    /// <summary>
    /// The key includes the source mesh, so two models with different bounds each get their own
    /// fitted copy of the same shape.
    /// </summary>
    private static readonly Dictionary<(int, Mesh), Mesh> fitted = new();
    private static Texture2D palette;
    private static Material material;
    private static Material mountedEnamel;

    /// <summary>
    /// Passing false to SetParent keeps the object's default local transform, so it sits exactly at
    /// the parent's origin. Copying the layer lets it render under the same camera culling as its
    /// parent.
    /// </summary>
    internal static GameObject Mount(Transform parent, int amuletIndex)
    {
        var ornament = new GameObject(Titles[amuletIndex], typeof(MeshFilter), typeof(MeshRenderer));
        ornament.transform.SetParent(parent, false);
        ornament.layer = parent.gameObject.layer;
        ornament.GetComponent<MeshFilter>().sharedMesh = Shape(amuletIndex);
        ornament.GetComponent<MeshRenderer>().sharedMaterial = MountedEnamel;
        return ornament;
    }

    /// <summary>
    /// When the URP Lit shader is missing or unsupported, this returns Material and leaves
    /// mountedEnamel empty, so every later call tries Shader.Find again.
    /// </summary>
    private static Material MountedEnamel
    {
        get
        {
            if (mountedEnamel) return mountedEnamel;

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (!shader || !shader.isSupported) return Material;

            mountedEnamel = new Material(shader)
            {
                name = "Tree ornament enamel",
                hideFlags = HideFlags.DontSave,
            };
            // The palette serves as both the base map and the emission map, so each facet glows in
            // its own enamel colour, scaled by 0.26.
            mountedEnamel.SetTexture("_BaseMap", Palette);
            mountedEnamel.SetTexture("_EmissionMap", Palette);
            mountedEnamel.SetFloat("_Smoothness", 0.31f);
            mountedEnamel.SetColor("_EmissionColor", Color.white * 0.26f);
            mountedEnamel.EnableKeyword("_EMISSION");
            return mountedEnamel;
        }
    }

    /// <summary>
    /// Reuses the shader from the game's TrailMix item material, so ornaments are lit the same way
    /// as other items.
    /// </summary>
    internal static Material Material
    {
        get
        {
            if (material) return material;

            var trailMix = Resources.Load<GameObject>("0_Items/TrailMix").transform.Find("TrailMix");
            var source = trailMix.GetComponent<MeshRenderer>()!.sharedMaterial;
            material = new Material(source.shader)
            {
                name = "Ornament enamel",
                hideFlags = HideFlags.DontSave,
            };
            material.SetTexture("_BaseTexture", Palette);
            // These values are set by property name on the game's shader, and Unity silently
            // ignores any name the shader does not define.
            material.SetFloat("_UseUV2", 0f);
            material.SetFloat("_VertexColorAmount", 0f);
            material.SetFloat("_HueStr1", 0f);
            material.SetFloat("_BaseSmooth", 0.48f);
            material.SetFloat("_INTERACTABLE", 1f);
            material.EnableKeyword("_INTERACTABLE_ON");
            return material;
        }
    }

    /// <summary>
    /// Point filtering and clamping make each UV sample exactly one texel, so neighbouring enamels
    /// never blend. Apply(false, true) uploads without mipmaps and drops the CPU-side copy.
    /// </summary>
    private static Texture2D Palette
    {
        get
        {
            if (palette) return palette;

            palette = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false)
            {
                name = "Ornament enamel colors",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            palette.SetPixels32(colors);
            palette.Apply(false, true);
            return palette;
        }
    }

    /// <summary>
    /// Scale is the larger of the source's X and Y extents, and Z is ignored. For example, with
    /// size (0.4, 0.6, 0.1) and centre (0, 0.2, 0), the scale is 0.6, so a shape vertex at y -0.5
    /// ends up at -0.3 + 0.2 = -0.1.
    /// </summary>
    internal static Mesh Fit(int index, Mesh original)
    {
        var key = (index, original);
        if (fitted.TryGetValue(key, out var existing)) return existing;

        // Instantiate works on a copy, so the cached shape in shapes stays at its original size.
        var mesh = UnityEngine.Object.Instantiate(Shape(index));
        var vertices = mesh.vertices;
        var bounds = original.bounds;
        var scale = Mathf.Max(bounds.size.x, bounds.size.y);
        for (var i = 0; i < vertices.Length; i++) vertices[i] = vertices[i] * scale + bounds.center;
        mesh.SetVertices(vertices);
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontSave;
        fitted.Add(key, mesh);
        return mesh;
    }

    /// <summary>
    /// Each shape is built on its first request. An index outside 0..3 throws when shapes is
    /// indexed.
    /// </summary>
    private static Mesh Shape(int index)
    {
        if (!shapes[index])
        {
            var sculptor = new Sculptor();
            switch (index)
            {
                case 0: sculptor.Bauble(); break;
                case 1: sculptor.Bell(); break;
                case 2: sculptor.Finial(); break;
                case 3: sculptor.Star(); break;
            }
            shapes[index] = sculptor.Mesh(Titles[index]);
        }

        return shapes[index];
    }

    /// <summary>
    /// Decodes the embedded image with LoadImage, which resizes the 2x2 placeholder to the image's
    /// size. Missing or undecodable data throws InvalidDataException and leaves the cache slot
    /// empty, so the next call tries again.
    /// </summary>
    internal static Texture2D Icon(int index)
    {
        if (icons[index]) return icons[index];
        using var stream = typeof(WinterOrnamentArt).Assembly.GetManifestResourceStream(
            "PeakWinterEvent.Ornaments." + iconNames[index]);
        if (stream == null) throw new System.IO.InvalidDataException(
            "Missing ornament icon " + iconNames[index]);

        using var bytes = new System.IO.MemoryStream();
        stream.CopyTo(bytes);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = Titles[index] + " icon",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp,
        };
        // The second argument makes the texture non-readable once it has been uploaded.
        if (!texture.LoadImage(bytes.ToArray(), true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new System.IO.InvalidDataException("Invalid ornament icon " + iconNames[index]);
        }
        icons[index] = texture;
        return icons[index];
    }

    /// <summary>
    /// Each destroy is guarded by Unity's null check, so objects already destroyed elsewhere are
    /// skipped. Anything still assigned to a renderer loses its mesh or material, so callers
    /// restore originals first.
    /// </summary>
    internal static void Release()
    {
        foreach (var mesh in fitted.Values)
            if (mesh) UnityEngine.Object.Destroy(mesh);
        fitted.Clear();
        for (var i = 0; i < shapes.Length; i++)
        {
            if (shapes[i]) UnityEngine.Object.Destroy(shapes[i]);
            if (icons[i]) UnityEngine.Object.Destroy(icons[i]);
            shapes[i] = null;
            icons[i] = null;
        }
        if (material) UnityEngine.Object.Destroy(material);
        if (mountedEnamel) UnityEngine.Object.Destroy(mountedEnamel);
        if (palette) UnityEngine.Object.Destroy(palette);
        mountedEnamel = null;
        material = null;
        palette = null;
    }

    /// <summary>
    /// Each member's numeric value is its texel position in colors; reordering members changes the
    /// colours.
    /// </summary>
    private enum Enamel
    {
        Cranberry,
        Wine,
        Brass,
        Gold,
        Ivory,
        Evergreen,
        Mint,
        Frost,
        Glacier,
        Silver,
        Amber,
    }

    /// <summary>
    /// Vertices are never shared, because every triangle adds three new points, so
    /// RecalculateNormals produces flat-shaded facets.
    /// </summary>
    private sealed class Sculptor
    {
        /// <summary>
        /// Every Ring has this many points, and Band walks both of its rings by this same count.
        /// </summary>
        private const int Sides = 16;
        private readonly List<Vector3> points = new();
        private readonly List<Vector2> uv = new();
        private readonly List<int> faces = new();

        private void Tri(
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Enamel color)
        {
            // Drops degenerate triangles whose squared doubled area is below 1e-12. For example,
            // when a band meets a zero-radius ring, that ring's points all coincide, so half of
            // its triangles are skipped.
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 0.000000000001f) return;
            var first = points.Count;
            points.Add(a);
            points.Add(b);
            points.Add(c);
            // U is the centre of the colour's texel. For example, Gold (3) among 11 colours gives
            // (3 + 0.5) / 11 ≈ 0.318.
            var coordinate = new Vector2(((int)color + 0.5f) / colors.Length, 0.5f);
            uv.Add(coordinate);
            uv.Add(coordinate);
            uv.Add(coordinate);
            faces.Add(first);
            faces.Add(first + 1);
            faces.Add(first + 2);
        }

        /// <summary>
        /// Places points around the Y axis at 2πi/16 plus twist. Odd-numbered points are raised by
        /// zigzag, which gives a crenellated rim.
        /// </summary>
        private static Vector3[] Ring(float y, float radius, float zigzag = 0f, float twist = 0f)
        {
            var result = new Vector3[Sides];
            for (var i = 0; i < result.Length; i++)
            {
                var angle = Mathf.PI * 2f * i / Sides + twist;
                result[i] = new Vector3(
                    Mathf.Sin(angle) * radius,
                    y + (i % 2) * zigzag,
                    Mathf.Cos(angle) * radius);
            }

            return result;
        }

        /// <summary>
        /// Joins side i to side i+1 with two triangles, wrapping the last side back to point 0.
        /// With a stripe colour, sides 0, 4, 8 and 12 use the stripe instead of the surface colour.
        /// </summary>
        private void Band(Vector3[] low, Vector3[] high, Enamel surface, Enamel? stripe = null)
        {
            for (var i = 0; i < Sides; i++)
            {
                var next = (i + 1) % Sides;
                var color = stripe.HasValue && i % 4 == 0 ? stripe.Value : surface;
                Tri(low[i], low[next], high[i], color);
                Tri(low[next], high[next], high[i], color);
            }
        }

        /// <summary>
        /// Rings rise from a zero-radius point at y -0.5, and each band reuses the previous band's
        /// upper ring so their edges meet. The two zigzag rings form a crenellated ivory seam.
        /// </summary>
        internal void Bauble()
        {
            var foot = Ring(-.5f, 0f);
            var lowRim = Ring(-.464f, .159f);
            var body = Ring(-.34f, .305f);
            var shoulder = Ring(-.205f, .36f);
            var upperRim = Ring(-.182f, .37f, .058f);
            var fillSeam = Ring(-.148f, .37f, .058f);
            var cap = Ring(.001f, .358f);
            var hanger = Ring(.164f, .256f);
            var lip = Ring(.235f, .105f);
            Band(foot, lowRim, Enamel.Wine);
            Band(lowRim, body, Enamel.Cranberry);
            Band(body, shoulder, Enamel.Cranberry);
            Band(shoulder, upperRim, Enamel.Wine);
            Band(upperRim, fillSeam, Enamel.Ivory);
            Band(fillSeam, cap, Enamel.Cranberry);
            Band(cap, hanger, Enamel.Cranberry);
            Band(hanger, lip, Enamel.Cranberry);
            Hanger(lip, .235f);
        }

        /// <summary>
        /// Bands that start from a zero-radius ring (at y -0.5 and -0.255) form closed cones. The
        /// remaining bands chain ring to ring from lip up to mouth.
        /// </summary>
        internal void Bell()
        {
            var crown = Ring(-.5f, 0f);
            var boss = Ring(-.455f, .081f);
            var neck = Ring(-.387f, .059f);
            Band(crown, boss, Enamel.Brass);
            Band(boss, neck, Enamel.Gold);
            Band(neck, Ring(-.33f, .027f), Enamel.Brass);
            var lip = Ring(-.405f, .395f);
            var collar = Ring(-.397f, .343f);
            var tail = Ring(-.374f, .401f);
            Band(collar, lip, Enamel.Brass);
            Band(Ring(-.255f, 0f), collar, Enamel.Evergreen);
            Band(lip, tail, Enamel.Gold);
            var throat = Ring(-.305f, .35f);
            var shoulder = Ring(-.174f, .275f);
            var waist = Ring(-.149f, .266f);
            var flare = Ring(.049f, .24f);
            var bowl = Ring(.173f, .177f);
            var mouth = Ring(.233f, .092f);
            Band(tail, throat, Enamel.Gold);
            Band(throat, shoulder, Enamel.Evergreen);
            Band(shoulder, waist, Enamel.Mint);
            Band(waist, flare, Enamel.Evergreen);
            Band(flare, bowl, Enamel.Evergreen);
            Band(bowl, mouth, Enamel.Evergreen);
            Hanger(mouth, .233f);
        }

        /// <summary>
        /// Twist grows from ring to ring, so each band's sides lean and the silver stripe on every
        /// fourth side spirals around the body.
        /// </summary>
        internal void Finial()
        {
            var foot = Ring(-.5f, 0f);
            var lowCollar = Ring(-.361f, .11f, twist: -.29f);
            var lowNeck = Ring(-.269f, .15f, twist: -.16f);
            var waist = Ring(-.166f, .091f);
            var upperCollar = Ring(-.087f, .18f, twist: .14f);
            var bowl = Ring(.019f, .251f, twist: .31f);
            var finial = Ring(.133f, .221f, twist: .54f);
            var tip = Ring(.239f, .091f, twist: .72f);
            Band(foot, lowCollar, Enamel.Glacier, Enamel.Silver);
            Band(lowCollar, lowNeck, Enamel.Frost, Enamel.Silver);
            Band(lowNeck, waist, Enamel.Frost, Enamel.Silver);
            Band(waist, upperCollar, Enamel.Glacier, Enamel.Silver);
            Band(upperCollar, bowl, Enamel.Frost, Enamel.Silver);
            Band(bowl, finial, Enamel.Frost, Enamel.Silver);
            Band(finial, tip, Enamel.Frost, Enamel.Silver);
            Hanger(tip, .239f);
        }

        /// <summary>
        /// Caps the top opening with a socket and a flare that closes to a point at y 0.313. It
        /// then adds a torus loop: 12 steps around an ellipse with radii 0.071 by 0.087, centred at
        /// y 0.402 in the XY plane, swept by a six-sided tube of radius 0.014.
        /// </summary>
        private void Hanger(Vector3[] lip, float y)
        {
            var socket = Ring(y + .012f, .111f, .024f);
            var flare = Ring(.309f, .104f);
            Band(lip, socket, Enamel.Brass);
            Band(socket, flare, Enamel.Gold, Enamel.Brass);
            Band(flare, Ring(.313f, 0f), Enamel.Gold);
            // The modulo on both indices wraps the last ring and the last tube side back to the
            // first, which closes the torus.
            var loop = new Vector3[12, 6];
            for (var i = 0; i < 12; i++)
            {
                var around = Mathf.PI * 2f * i / 12;
                var outward = new Vector3(Mathf.Cos(around), Mathf.Sin(around), 0f);
                var center = new Vector3(
                    outward.x * .071f,
                    .402f + outward.y * .087f,
                    0f);
                for (var j = 0; j < 6; j++)
                {
                    var aroundTube = Mathf.PI * 2f * j / 6;
                    loop[i, j] = center + .014f * (outward * Mathf.Cos(aroundTube) + Vector3.forward * Mathf.Sin(aroundTube));
                }
            }
            for (var i = 0; i < 12; i++)
                for (var j = 0; j < 6; j++)
                {
                    var next = (i + 1) % 12;
                    var nextJ = (j + 1) % 6;
                    Tri(loop[i, j], loop[next, j], loop[i, nextJ], Enamel.Gold);
                    Tri(loop[next, j], loop[next, nextJ], loop[i, nextJ], Enamel.Gold);
                }
        }

        /// <summary>
        /// Builds ten points in the z = 0 plane, alternating between radius 0.529 and 0.242 at 36°
        /// steps and lowered by 0.03. Each edge gets a bevel on both faces, shrunk to 88.5% and
        /// pushed 0.036 along Z, then a facet to an apex at z ±0.149. a and b are swapped per side
        /// so both faces wind outward.
        /// </summary>
        internal void Star()
        {
            var spikes = new Vector3[10];
            for (var i = 0; i < spikes.Length; i++)
            {
                var angle = i * Mathf.PI / 5;
                var radius = i % 2 == 0 ? .529f : .242f;
                spikes[i] = new Vector3(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius - .03f, 0f);
            }
            for (var i = 0; i < 10; i++)
            {
                var next = (i + 1) % 10;
                for (var side = -1; side <= 1; side += 2)
                {
                    var a = side == 1 ? spikes[next] : spikes[i];
                    var b = side == 1 ? spikes[i] : spikes[next];
                    var outerA = a * .885f + Vector3.forward * (.036f * side);
                    var outerB = b * .885f + Vector3.forward * (.036f * side);
                    Tri(a, b, outerA, Enamel.Brass);
                    Tri(b, outerB, outerA, Enamel.Brass);
                    Tri(
                        outerA,
                        outerB,
                        new Vector3(0f, -.025f, .149f * side),
                        i % 2 == 0 ? Enamel.Gold : Enamel.Amber);
                }
            }
            // Adds a stem under the star from y -0.5 up to -0.196, starting with a closed bottom.
            var foot = Ring(-.5f, .073f);
            var toothPlate = Ring(-.311f, .064f);
            Band(Ring(-.5f, 0f), foot, Enamel.Brass);
            Band(foot, toothPlate, Enamel.Gold);
            Band(toothPlate, Ring(-.196f, .034f), Enamel.Brass);
        }

        /// <summary>
        /// Normals are recalculated from the unshared triangles, so every facet shades flat.
        /// </summary>
        internal Mesh Mesh(string title)
        {
            var result = new Mesh
            {
                name = title,
                hideFlags = HideFlags.DontSave,
            };
            result.SetVertices(points);
            result.SetUVs(0, uv);
            result.SetTriangles(faces, 0);
            result.RecalculateNormals();
            result.RecalculateBounds();
            return result;
        }
    }
}
