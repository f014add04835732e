/*
 * Builds one fir mesh and seven materials on first use and attaches them to a tree object. It also
 * places ornament mounts and a gem candle cup so they line up with that mesh. The tier tables and
 * the Branches table drive both the mesh builder and the placement methods, and Hem and Perch work
 * out the same twig tips the mesh draws, so ornaments land on them. Mesh and materials are static,
 * shared by every built tree, and kept until Release destroys them. AddGemCradle reads palette[5],
 * so Build must have run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

// The summit fir: five bough tiers on a bark shaft, with gold garlands, candles and ornament twigs.
internal static class SummitFir
{
    /// <summary>
    /// End radius of each ornament twig; FitDecoration adds it back so a mount hangs from the
    /// twig's top surface rather than its centre line.
    /// </summary>
    const float TwigRadius = 0.013f;
    /// <summary>
    /// Per-tier tables, indexed 0 to 4 from the bottom: Skirt is a tier's base height, Height its
    /// vertical span, Radius its hem reach. Loops run over Skirt.Length and index the other two, so
    /// all three must keep the same length.
    /// </summary>
    static readonly float[] Skirt = { 0.56f, 1.28f, 1.99f, 2.67f, 3.29f };
    static readonly float[] Height = { 1.58f, 1.5f, 1.42f, 1.22f, 1.14f };
    static readonly float[] Radius = { 1.24f, 1.04f, 0.84f, 0.63f, 0.43f };
    /// <summary>
    /// Entry i puts a twig on tier i + 1 at bough Segment, which must stay below that tier's 24 - 2
    /// * tier segments (tiers 1 to 3 have 22, 20 and 18). Forward pushes that bough's tip out, and
    /// Scale sizes the hanging mount.
    /// </summary>
    static readonly (int Segment, float Forward, float Scale)[] Branches =
    {
        (14, 0.045f, 0.46f), (16, 0.18f, 0.45f), (10, 0.09f, 0.48f),
    };
    /// <summary>
    /// Cached shared assets: the fir mesh, the candle cup mesh, and the materials in submesh order.
    /// </summary>
    static Mesh model;
    static Mesh cradle;
    static Material[] palette;

    /// <summary>
    /// Destroys the cached assets and nulls the fields, so the next Build or AddGemCradle creates
    /// fresh ones; the null checks make repeat calls harmless.
    /// </summary>
    internal static void Release()
    {
        if (model) { Object.Destroy(model); }
        if (cradle) { Object.Destroy(cradle); }
        cradle = null;
        model = null;
        if (palette == null) { return; }
        foreach (Material material in palette) { if (material) { Object.Destroy(material); } }
        palette = null;
    }

    // Painted and shadowed by the tree's own renderer: it is the same object, drawn as one piece.
    internal static void Build(GameObject tree)
    {
        // A destroyed mesh tests false under Unity's object comparison, so the mesh is rebuilt
        // after Release.
        if (!model) { model = new Builder().Make(); }
        if (palette == null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            // Order is binding: palette index equals submesh index and the Builder's paint number
            // (0 bark, 1 to 3 needles, 4 snow, 5 garland gold, 6 candle).
            palette = new[]
            {
                Paint(shader, "Fir bark", new(101, 66, 42, 255)),
                Paint(shader, "Fir shaded needles", new(21, 68, 57, 255)),
                Paint(shader, "Fir needles", new(29, 101, 78, 255)),
                Paint(shader, "Fir young needles", new(53, 127, 91, 255)),
                Paint(shader, "Fir snow", new(225, 242, 242, 255)),
                Paint(shader, "Twisted gold garland", new(240, 173, 65, 255)),
                Paint(shader, "Candle gold", new(255, 217, 122, 255)),
            };
            // Only the candle material glows; emission channels above 1 make it brighter than its
            // base colour.
            palette[6].EnableKeyword("_EMISSION");
            palette[6].SetColor("_EmissionColor", new Color(1.15f, 0.56f, 0.11f));
        }
        // Shared mesh and materials are referenced, not copied per tree.
        tree.AddComponent<MeshFilter>().sharedMesh = model;
        tree.AddComponent<MeshRenderer>().sharedMaterials = palette;
    }

    // Each ornament mount hangs from its branch twig; the last one sits on the crown.
    internal static void FitDecoration(Transform mount, int index)
    {
        // An index equal to Branches.Length selects the crown mount; lower indices select twigs.
        if (index == Branches.Length)
        {
            int tier = Skirt.Length - 1;
            mount.localScale = Vector3.one * 0.67f;
            // The crown top is 3.29 + 1.14 = 4.43, so the mount sits at 4.56132.
            mount.localPosition = Vector3.up * (Skirt[tier] + Height[tier] + 0.13132f);
            return;
        }
        (int segment, _, float scale) = Branches[index];
        // Uses the same Perch the mesh builder uses for the twig, so the mount hangs from the
        // drawn hook.
        Vector3 perch = Perch(index, out Vector3 needles, out Vector3 outward);
        mount.localRotation = Quaternion.LookRotation(outward);
        mount.localScale = Vector3.one * scale;
        // Lowers the mount by its scaled drop; for index 0 (scale 0.46) that is 0.2185 - 0.013 =
        // 0.2055 below the hook.
        mount.localPosition = perch - Vector3.up * (0.475f * scale - TwigRadius);
    }

    /// <summary>
    /// Unit vector in the XZ plane: angle 0 points along +X, and angles grow toward +Z.
    /// </summary>
    static Vector3 Radial(float angle) => new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

    /// <summary>
    /// Tip point of one bough. Even segments hang at full reach, 6.5% of the tier height below its
    /// base; odd segments tuck in to 81% reach, 10% above it. For tier 0, segment 0 with no
    /// variation: reach 1.24, y = 0.56 - 0.1027 = 0.4573.
    /// </summary>
    static Vector3 Hem(int tier, int segment, Vector3 outward, float variation)
    {
        bool full = (segment & 1) == 0;
        float reach = Radius[tier] * ((full ? 1f : 0.81f) + variation);
        // The bough carrying a twig on tiers 1 to Branches.Length reaches further out by Forward;
        // mesh and Perch both see this.
        if (tier > 0 && tier <= Branches.Length && segment == Branches[tier - 1].Segment)
        { reach += Branches[tier - 1].Forward; }
        return outward * reach + Vector3.up * (Skirt[tier] + Height[tier] * ((full ? -0.065f : 0.1f) + variation * 0.5f));
    }

    /// <summary>
    /// Deterministic jitter of at most ±0.035 from tier and segment, so the mesh and Perch work out
    /// identical tips without storing them.
    /// </summary>
    static float TipVariation(int tier, int segment) => 0.035f * Mathf.Sin(segment * 3.7f + tier * 1.3f);

    // The hook at the end of each branch tip, including its 0.008 m sag.
    static Vector3 Perch(int index, out Vector3 needles, out Vector3 outward)
    {
        int tier = index + 1;
        int segment = Branches[index].Segment;
        // Same angle formula as Boughs, so index 0 (tier 1, segment 14 of 22) gives 14 * 2π/22 +
        // 0.31 radians.
        outward = Radial(segment * (2 * Mathf.PI / (24 - tier * 2)) + tier * 0.31f);
        needles = Hem(tier, segment, outward, TipVariation(tier, segment));
        // The hook lies 0.048 beyond the tip and 0.008 below it.
        return needles + outward * 0.048f - Vector3.up * 0.008f;
    }

    // A brass candle cup where the statue's gem would sit, sized to the gem's cube.
    internal static void AddGemCradle(Transform tree, Peak.ScoutStatue statue)
    {
        // Without a gem spot, gem prefab or its mesh child, no cup is made.
        if (!statue.gemSpot || !statue.gemPrefab) { return; }
        MeshFilter gem = statue.gemPrefab.transform.Find("Cube (2)")?.GetComponent<MeshFilter>();
        if (!gem || !gem.sharedMesh) { return; }
        // Read right to left: gem mesh space to the prefab's world, then to prefab space, then
        // placed at the gem spot with the prefab's scale, then into tree space.
        Matrix4x4 toTree = tree.worldToLocalMatrix
            * Matrix4x4.TRS(statue.gemSpot.position, statue.gemSpot.rotation, statue.gemPrefab.transform.localScale)
            * statue.gemPrefab.transform.worldToLocalMatrix * gem.transform.localToWorldMatrix;
        Bounds bounds = gem.sharedMesh.bounds;
        GameObject cup = new("Strange Gem candle cup", typeof(MeshFilter), typeof(MeshRenderer));
        cup.transform.SetParent(tree, false);
        cup.layer = tree.gameObject.layer;
        cup.transform.localPosition = toTree.MultiplyPoint3x4(bounds.center);
        // The mean length of the three transformed half-extents gives one uniform scale; a cube of
        // half-size 0.5 under scale 2 gives size 1.
        float size = (toTree.MultiplyVector(Vector3.right * bounds.extents.x).magnitude
            + toTree.MultiplyVector(Vector3.up * bounds.extents.y).magnitude
            + toTree.MultiplyVector(Vector3.forward * bounds.extents.z).magnitude) / 3f;
        cup.transform.localScale = Vector3.one * size;
        if (!cradle) { cradle = new Builder().CandleCup(); }
        cup.GetComponent<MeshFilter>().sharedMesh = cradle;
        // The cup uses the garland gold material.
        cup.GetComponent<MeshRenderer>().sharedMaterial = palette[5];
    }

    /// <summary>
    /// Appends unindexed triangles into per-paint lists; each mesh needs its own fresh Builder,
    /// because the lists only grow.
    /// </summary>
    sealed class Builder
    {
        readonly List<Vector3> vertices = new();
        /// <summary>
        /// Seven lists, one per palette slot and submesh.
        /// </summary>
        readonly List<int>[] triangles = { new(), new(), new(), new(), new(), new(), new() };

        // One submesh per shared material: bark, three needle shades, snow, gold, candle glow.
        internal Mesh Make()
        {
            // Trunk from y -1.04 to 0.98, tapering from radius 0.24 to 0.17, in bark.
            Cylinder(Vector3.down * 1.04f, Vector3.up * 0.98f, 0.24f, 0.17f, 9, 0);
            for (int tier = 0; tier < Skirt.Length; tier++) { Boughs(tier); }
            for (int strand = 0; strand < 4; strand++) { Garland(strand); }
            for (int branch = 0; branch < Branches.Length; branch++) { OrnamentTwig(branch); }
            return Finish("Snow-tipped summit fir", triangles.Length);
        }

        // A slightly flared throat, a lipped pan with a sunken floor and three claws that grip upward.
        internal Mesh CandleCup()
        {
            // The stem enters from +Z at 2.7, dips to the neck and rises to the pan's axis at
            // rimC.
            Vector3 shoulder = new Vector3(0f, -1.59f, 2.7f);
            Vector3 neck = new Vector3(0f, -1.67f, 0.8f);
            Vector3 rimC = Vector3.down * 1.24f;
            Cylinder(shoulder, neck, 0.16f, 0.13f, 8, 0);
            Cylinder(neck, rimC, 0.13f, 0.16f, 8, 0);
            Vector3 rimT = Vector3.down * 1.13f;           // the lip flares up over the candle's foot
            // Four stacked frusta widen the pan from radius 0.31 to 0.85.
            Cylinder(rimC, rimT, 0.31f, 0.40f, 12, 0);
            Cylinder(rimT, Vector3.down * 0.86f, 0.40f, 0.76f, 12, 0);
            Cylinder(Vector3.down * 0.86f, Vector3.down * 0.77f, 0.76f, 0.85f, 12, 0);
            Cylinder(Vector3.down * 0.77f, Vector3.down * 0.72f, 0.85f, 0.84f, 12, 0);
            // Twelve 30° wedges: a flat ring from radius 0.84 to 0.73 at y -0.72, then a cone
            // sinking to y -1.06 at the centre.
            for (int arm = 0; arm < 12; arm++)
            {
                Vector3 first = Radial(arm * Mathf.PI / 6f), second = Radial((arm + 1) * Mathf.PI / 6f);
                Vector3 floor = Vector3.down * 0.72f;
                Triangle(floor + first * 0.84f, floor + first * 0.73f, floor + second * 0.84f, 0);
                Triangle(floor + second * 0.84f, floor + first * 0.73f, floor + second * 0.73f, 0);
                Triangle(floor + first * 0.73f, Vector3.down * 1.06f, floor + second * 0.73f, 0);
            }
            for (int talon = 0; talon < 3; talon++)
            {
                // Three claws 120° apart, offset by 32°, each made of two frusta tapering to
                // 0.025.
                Vector3 outward = Radial((talon * 120f + 32f) * Mathf.Deg2Rad);
                Vector3 low = outward * 0.69f + Vector3.down * 0.87f;
                Vector3 high = outward * 0.90f + Vector3.down * 0.61f;
                Cylinder(low, high, 0.10f, 0.082f, 6, 0);
                Cylinder(high, outward * 0.94f + Vector3.down * 0.40f, 0.082f, 0.025f, 6, 0);
            }
            // Only paint 0 was used, so a single submesh is built from triangles[0].
            return Finish("Branch-mounted brass candle cup", 1);
        }

        Mesh Finish(string title, int submeshes)
        {
            // DontSave keeps the generated mesh out of saved scenes.
            Mesh mesh = new() { name = title, hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.subMeshCount = submeshes;
            for (int paint = 0; paint < submeshes; paint++) { mesh.SetTriangles(triangles[paint], paint); }
            // No vertex is shared between triangles, so the recalculated normals give flat facets.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds three new vertices and their indices; the a, b, c order sets the winding that
        /// decides which way each face's normal points.
        /// </summary>
        void Triangle(Vector3 a, Vector3 b, Vector3 c, int paint)
        {
            List<int> list = triangles[paint];
            list.Add(vertices.Count); vertices.Add(a);
            list.Add(vertices.Count); vertices.Add(b);
            list.Add(vertices.Count); vertices.Add(c);
        }

        void OrnamentTwig(int index)
        {
            Vector3 perch = Perch(index, out Vector3 needles, out Vector3 outward);
            // A wooden twig in the tree's own bark, reaching from the needles to the hook and a little beyond.
            Cylinder(needles - outward * 0.115f + Vector3.up * 0.045f, perch, 0.034f, TwigRadius, 6, 0);
            // A short point carries on 0.035 past the hook, down to radius 0.005.
            Cylinder(perch, perch + outward * 0.035f + Vector3.up * 0.011f, TwigRadius, 0.005f, 6, 0);
        }

        // An overlapping bough tier: hanging outer tips alternate with tucked gaps, and the
        // bark shows through the hem - the skirt never reads as a display ring.
        void Boughs(int tier)
        {
            // Segment counts run 24, 22, 20, 18, 16 up the tree; the tier * 0.31 turn keeps gaps
            // from lining up between tiers.
            int count = 24 - tier * 2;
            float floor = Skirt[tier], height = Height[tier], reach = Radius[tier];
            Vector3 pivot = Vector3.up * (floor + height);
            Vector3[] shoulder = new Vector3[count], tip = new Vector3[count];
            for (int segment = 0; segment < count; segment++)
            {
                bool full = (segment & 1) == 0;
                float angle = segment * (2 * Mathf.PI / count) + tier * 0.31f;
                float variation = TipVariation(tier, segment);
                // The shoulder ring sits at 37% of the tier height, wider under full boughs.
                shoulder[segment] = Radial(angle) * (reach * (full ? 0.61f : 0.51f)) + Vector3.up * (floor + height * 0.37f);
                tip[segment] = Hem(tier, segment, Radial(angle), variation);
            }
            for (int segment = 0; segment < count; segment++)
            {
                int next = (segment + 1) % count;
                // Even boughs use mid needles; odd ones use young needles when (segment + tier) is
                // a multiple of 3, else shaded (for tier 0, segment 3 is young).
                int shade = (segment & 1) == 0 ? 2 : (segment + tier) % 3 == 0 ? 3 : 1;
                // A fan from the pivot to the shoulders, then the shoulder-to-tip strip as two
                // triangles.
                Triangle(shoulder[segment], pivot, shoulder[next], shade);
                Triangle(tip[segment], shoulder[segment], shoulder[next], shade);
                Triangle(tip[segment], shoulder[next], tip[next], shade);
                // An underside face from the tips to a point just above the tier base, always
                // shaded.
                Triangle(tip[segment], tip[next], Vector3.up * (floor + 0.04f), 1);
                // A snow patch lifted just above the needles.
                if ((segment / 2 + tier) % 4 != 0)
                {
                    // high is always the full, even tip of the pair. The vertex order swaps
                    // between the two cases so both patches wind the same way.
                    int high = (segment & 1) == 0 ? segment : next, low = high == segment ? next : segment;
                    Vector3 tuck = Vector3.Lerp(tip[high], tip[low], 0.78f);
                    Vector3 inner = Vector3.Lerp(tip[high], shoulder[high], 0.58f);
                    Vector3 lift = Vector3.up * 0.014f;
                    if (high == segment) { Triangle(tip[high] + lift, inner + lift, tuck + lift, 4); }
                    else { Triangle(tuck + lift, inner + lift, tip[high] + lift, 4); }
                }
            }
        }

        // A gold garland draped around a tier, with a candle hung every fourth step.
        void Garland(int tier)
        {
            Vector3 previous = Vector3.zero;
            // 49 points; step 48 lands back on step 0's angle, closing the loop.
            for (int step = 0; step <= 48; step++)
            {
                float angle = 2 * Mathf.PI * step / 48f + tier * 0.35f;
                // The cosine of four times the angle gives four swags per lap; dip ranges from
                // 0.16 to 0.33 of the tier height.
                float wave = 0.5f + 0.5f * Mathf.Cos(angle * 4f + tier);
                float dip = 0.16f + wave * 0.17f;
                Vector3 outward = Radial(angle);
                // Reach shrinks as the strand rises, following the cone. For tier 0 at dip 0.16:
                // 1.24 * 0.82 + 0.012 = 1.0288 out, y = 0.8128.
                Vector3 current = outward * (Radius[tier] * (0.98f - dip) + 0.012f)
                    + Vector3.up * (Skirt[tier] + Height[tier] * dip);
                if (step > 0) { Cylinder(previous, current, 0.015f, 0.015f, 4, 5); }
                // Steps 2, 6 up to 46 carry a candle: twelve per strand.
                if (step % 4 == 2)
                {
                    Vector3 anchor = current + outward * 0.017f - Vector3.up * 0.053f;
                    // A frustum from radius 0.006 widening to 0.043 at the anchor, then one
                    // narrowing to 0.012 back up at the strand.
                    Cylinder(anchor - Vector3.up * 0.06f, anchor, 0.006f, 0.043f, 5, 6);
                    Cylinder(anchor, current, 0.043f, 0.012f, 5, 6);
                }
                previous = current;
            }
        }

        // A tapered prism over the rings: frusta are faithful at this scale, read as rope.
        void Cylinder(Vector3 start, Vector3 end, float low, float high, int sides, int paint)
        {
            Vector3 axis = (end - start).normalized;
            // Uses up as the reference unless the axis is within about 37° of vertical, then
            // forward, so the cross product never collapses.
            Vector3 across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.8f ? Vector3.up : Vector3.forward).normalized;
            Vector3 along = Vector3.Cross(across, axis);
            for (int side = 0; side < sides; side++)
            {
                float a = side * 2 * Mathf.PI / sides, b = (side + 1) * 2 * Mathf.PI / sides;
                Vector3 U = across * Mathf.Cos(a) + along * Mathf.Sin(a);
                Vector3 V = across * Mathf.Cos(b) + along * Mathf.Sin(b);
                Triangle(start + U * low, end + U * high, end + V * high, paint);
                Triangle(start + U * low, end + V * high, start + V * low, paint);
            }
        }
    }

    /// <summary>
    /// Makes a URP Lit material from _BaseColor and a fixed low _Smoothness.
    /// </summary>
    static Material Paint(Shader shader, string name, Color32 color)
    {
        Material material = new(shader) { name = name, hideFlags = HideFlags.DontSave };
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Smoothness", 0.18f);
        return material;
    }
}
