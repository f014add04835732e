/*
 * Builds the sweater's art at runtime. Sew knits a skinned tube mesh from rings, ReadTexture loads
 * the embedded knit and icon images, and Configure makes the Wool material from a stock item's
 * shader and bends the pattern into held and ground meshes with Fold. Wear later clones the
 * pattern once per body mesh, gives the clone that body's bindposes for the seven named joints,
 * and skins it to the scout's own bones. Configure must run before Wear, since Wear reads pattern
 * and Wool. Reset always destroys the fitted clones, but keeps the shared art when KeepSweaterArt
 * is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>
/// Runtime meshes, textures and material for the sweater, built on the stock backpack item.
/// </summary>
internal static class UglySweaterArt
{
    /// <summary>
    /// The order sets the bone indices used in Sew's weights: 0 Hip, 1 Mid, 2 Torso, 3 and 4 the
    /// left arm and elbow, and 5 and 6 the right arm and elbow.
    /// </summary>
    static readonly string[] Joints = ["Hip", "Mid", "Torso", "Arm_L", "Elbow_L", "Arm_R", "Elbow_R"];
    /// <summary>
    /// These are built once and shared by every configured sweater item until Reset.
    /// </summary>
    static Mesh pattern, ground, held;
    static Texture2D stitches, icon;
    /// <summary>
    /// Keyed by the body's original mesh, so scouts that share a body mesh also share one fitted
    /// clone.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> fitted = [];

    internal static Material Wool { get; private set; }

    internal static void Configure(Backpack item)
    {
        // Each asset is made only when missing, so later items reuse it, and an asset destroyed by
        // Reset is rebuilt on the next call.
        if (!pattern)
            pattern = Sew();
        if (!stitches)
            stitches = ReadTexture("UglySweaterKnit", true);
        if (!icon)
            icon = ReadTexture("UglySweaterIcon", false);
        if (!Wool)
        {
            // Only the shader is borrowed from the stock item's first mesh renderer; the
            // properties below are set on the new material alone, leaving the stock material
            // unchanged.
            var template = Resources.Load<GameObject>("0_Items/TrailMix").GetComponentInChildren<MeshRenderer>(true);
            Wool = new Material(template.sharedMaterial.shader) { name = "Embroidered reindeer wool" };
            Wool.SetTexture("_BaseTexture", stitches);
            Wool.SetFloat("_UseUV2", 0f);
            Wool.SetFloat("_VertexColorAmount", 0f);
            Wool.SetFloat("_HueStr1", 0f);
            Wool.SetFloat("_BaseSmooth", .025f);
            Wool.SetFloat("_INTERACTABLE", 1f);
            Wool.EnableKeyword("_INTERACTABLE_ON");
        }
        item.UIData.icon = icon;
        item.UIData.hasAltIcon = item.UIData.hasColorBlindIcon = false;

        var inHands = item.heldMesh.GetComponent<MeshFilter>();
        var inWorld = item.groundMesh.GetComponent<MeshFilter>();
        // The held and ground meshes are folded using the transforms of the first item configured,
        // and every later item reuses them.
        if (!held)
            held = Fold(item.transform, inHands.transform, false);
        if (!ground)
            ground = Fold(item.transform, inWorld.transform, true);
        inHands.sharedMesh = held;
        inWorld.sharedMesh = ground;
        var handRenderer = inHands.GetComponent<MeshRenderer>();
        var floorRenderer = inWorld.GetComponent<MeshRenderer>();
        // Both renderers share a one-element array holding Wool and are registered as the item's
        // main and additional renderers.
        handRenderer.sharedMaterials = floorRenderer.sharedMaterials = [Wool];
        item.mainRenderer = handRenderer;
        item.addtlRenderers = [floorRenderer];
    }

    static Texture2D ReadTexture(string name, bool mip)
    {
        // The manifest name is the namespace prefix plus name; a missing resource throws instead
        // of returning null.
        using var image = typeof(UglySweaterArt).Assembly.GetManifestResourceStream("PeakWinterEvent." + name)
            ?? throw new System.IO.InvalidDataException("Missing " + name);
        using var copy = new System.IO.MemoryStream();
        image.CopyTo(copy);
        // LoadImage replaces the 2x2 size with the image's own size, and passing true to it frees
        // the CPU copy after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mip) { name = name, wrapMode = TextureWrapMode.Clamp };
        if (!texture.LoadImage(copy.ToArray(), true))
        {
            // The texture is destroyed before throwing, so a failed load leaves no texture behind.
            Object.Destroy(texture);
            throw new System.IO.InvalidDataException("Unreadable " + name);
        }
        return texture;
    }

    /// <summary>Creates a sweater renderer skinned to the scout's existing mesh bones.</summary>
    internal static SkinnedMeshRenderer Wear(SkinnedMeshRenderer stock)
    {
        Mesh original = stock.sharedMesh;
        Transform[] stockBones = stock.bones;
        // Each joint is found by name among the stock bones, and the same index selects its
        // bindpose, so both new arrays line up with Joints. A missing bone, or an index past the
        // bindposes, returns null, which Show treats as nothing to draw.
        var bones = new Transform[Joints.Length];
        Matrix4x4[] bindposes = original.bindposes;
        var fittedBindposes = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            int index = System.Array.FindIndex(stockBones, bone => bone && bone.name == Joints[i]);
            if (index < 0 || index >= bindposes.Length)
                return null;
            bones[i] = stockBones[index];
            fittedBindposes[i] = bindposes[index];
        }

        // The clone keeps the pattern's vertices and bone weights but takes this body's bindposes.
        // UploadMeshData(true) then drops the CPU copy, so the cached mesh can no longer be read
        // or edited.
        if (!fitted.TryGetValue(original, out Mesh mesh))
        {
            mesh = Object.Instantiate(pattern);
            mesh.name = "Ugly sweater knit";
            mesh.bindposes = fittedBindposes;
            mesh.UploadMeshData(true);
            fitted.Add(original, mesh);
        }

        var renderer = new GameObject("Ugly Christmas Sweater") { layer = stock.gameObject.layer }
            .AddComponent<SkinnedMeshRenderer>();
        // The renderer is parented to the stock renderer without keeping its world position, and
        // it copies the stock root bone, bounds and render settings so it moves and culls with the
        // body.
        renderer.transform.SetParent(stock.transform, false);
        renderer.sharedMesh = mesh;
        renderer.sharedMaterial = Wool;
        renderer.bones = bones;
        renderer.rootBone = stock.rootBone;
        renderer.localBounds = stock.localBounds;
        renderer.updateWhenOffscreen = stock.updateWhenOffscreen;
        renderer.receiveShadows = stock.receiveShadows;
        renderer.probeAnchor = stock.probeAnchor;
        return renderer;
    }

    static Mesh Fold(Transform item, Transform target, bool lyingDown)
    {
        var folded = new Mesh { name = lyingDown ? "Sweater on ground" : "Sweater in hands" };
        var points = pattern.vertices;
        // This maps the item's local space into the target's, so the placed points below are
        // written in item space.
        Matrix4x4 local = target.worldToLocalMatrix * item.localToWorldMatrix;
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 point = points[i];
            // Vertices past an absolute x of 0.85 belong to the sleeves; they are pulled inward
            // and lowered along z to fold them. For example, x 1.2 gives shoulder 0.35, a new x of
            // 1.0075, and an along value lowered by 0.252.
            float shoulder = Mathf.Max(0f, Mathf.Abs(point.x) - .85f);
            float x = point.x - Mathf.Sign(point.x) * shoulder * .55f;
            float along = point.z - 3.73f - shoulder * .72f;
            float crown = .205f - point.y;
            // Lying down spreads the pattern flat at a small height. Held stands it upright, with
            // along becoming height and crown, the depth from the body's centre y of 0.205,
            // becoming a forward offset.
            Vector3 placed = lyingDown
                ? new Vector3(x * .2f, .1f + crown * .05f, -.15f + along * .23f)
                : new Vector3(x * .19f, .245f + along * .19f, -.13f - crown * .105f);
            points[i] = local.MultiplyPoint3x4(placed);
        }
        folded.vertices = points;
        folded.uv = pattern.uv;
        int[] triangles = pattern.triangles;
        for (int i = 0; i < triangles.Length; i += 3)
            (triangles[i + 1], triangles[i]) = (triangles[i], triangles[i + 1]);
        folded.triangles = triangles;
        folded.RecalculateNormals();
        folded.RecalculateBounds();
        return folded;
    }

    static Mesh Sew()
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var previousRing = -1;
        var indices = new List<int>();

        // Raising the absolute value to 0.86 pushes sine and cosine outward, which gives a squarer
        // cross-section; for example, Round(0.5) is about 0.551.
        float Round(float n) => Mathf.Sign(n) * Mathf.Pow(Mathf.Abs(n), .86f);

        // Splits a vertex between two bones: a weight of 0 gives it all to bone a, and 1 gives it
        // all to bone b.
        BoneWeight Blend(int a, int b, float weight) => new()
        {
            boneIndex0 = a, weight0 = 1f - weight,
            boneIndex1 = b, weight1 = weight
        };

        // Adds one ring of vertices and stitches it to the previous ring.
        void Wrap(System.Func<float, Vector3> shape, float textureV, System.Func<Vector3, BoneWeight> skin, bool reverse = false)
        {
            // Each ring has 25 vertices, and the last repeats the first position, so u runs from 0
            // to 1 across the seam. Each later vertex adds two triangles joining it to the
            // previous ring. The first ring of a tube adds none because previousRing is -1, and
            // reverse flips the winding.
            int first = vertices.Count;
            const int around = 24;
            for (int j = 0; j <= around; j++)
            {
                float along = j / (float)around;
                Vector3 point = shape((along - .5f) * Mathf.PI * 2f);
                vertices.Add(point);
                uv.Add(new Vector2(along, textureV));
                weights.Add(skin(point));
                if (previousRing < 0 || j == 0)
                    continue;
                int a = previousRing + j - 1;
                int b = previousRing + j;
                int c = first + j - 1;
                int d = first + j;
                if (reverse)
                {
                    indices.AddRange([a, c, b, b, c, d]);
                }
                else
                {
                    indices.AddRange([a, b, c, b, d, c]);
                }
            }
            previousRing = first;
        }

        // A torso ring at height z, skinned between hip, mid and torso.
        void Band(float z, float width, float depth, float textureV)
        {
            // Below z 3 the ring blends Hip to Mid over 2.42 to 2.91, and above it Mid to Torso
            // over 2.95 to 3.9. For example, z 3.33 gives 0.4, so the vertex is 60% Mid and 40%
            // Torso.
            Wrap(theta => new Vector3(width * Round(Mathf.Sin(theta)), .205f - depth * Round(Mathf.Cos(theta)), z),
                textureV, point => z < 3f
                    ? Blend(0, 1, Mathf.InverseLerp(2.42f, 2.91f, z))
                    : Blend(1, 2, Mathf.InverseLerp(2.95f, 3.9f, z)));
        }

        // The first and last bands have almost no width, which closes the bottom and top ends of
        // the body tube.
        Band(2.85f, .01f, .01f, .012f);
        Band(2.85f, .68f, .57f, .012f);
        Band(2.78f, .84f, .7f, 0f);
        Band(2.95f, .96f, .83f, .095f);
        Band(3.33f, 1.09f, .96f, .28f);
        Band(3.89f, 1.14f, .99f, .57f);
        Band(4.33f, 1.18f, 1.02f, .78f);
        Band(4.56f, 1.06f, .93f, .9f);
        Band(4.77f, .73f, .66f, .94f);
        Band(4.86f, .54f, .48f, 1f);
        Band(4.81f, .44f, .39f, .985f);
        Band(4.64f, .02f, .02f, .985f);

        // Each sleeve is a separate tube running from the shoulder out to the cuff.
        int[] sides = [-1, 1];
        for (int which = 0; which < sides.Length; which++)
        {
            int side = sides[which];
            // Reset here so the first sleeve ring is not stitched to the last torso ring or to the
            // other sleeve.
            previousRing = -1;
            // The left side uses bones 3 and 4, and the right side uses 5 and 6.
            int upper = side < 0 ? 3 : 5;
            int lower = upper + 1;
            void Ring(float x, float outer, float textureV)
            {
                // Rings lie in the y-z plane at x times side. Mirroring the right sleeve reverses
                // its winding, so reverse is passed when side is positive. Skinning blends Torso
                // to the upper arm up to x 1.24, then the upper arm to the lower arm over 2.12 to
                // 2.62; for example, x 1.95 is fully upper arm.
                Wrap(theta =>
                {
                    return new Vector3(x * side, .215f - outer * Mathf.Cos(theta), 4.32f + outer * Mathf.Sin(theta));
                }, textureV, point => x < 1.24f
                    ? Blend(2, upper, Mathf.InverseLerp(.65f, 1.24f, x))
                    : Blend(upper, lower, Mathf.InverseLerp(2.12f, 2.62f, x)), side > 0);
            }
            Ring(.72f, .49f, .875f);
            Ring(1.03f, .62f, .84f);
            Ring(1.42f, .64f, .71f);
            Ring(1.95f, .65f, .69f);
            Ring(2.1f, .49f, .37f);
            Ring(2.44f, .46f, .29f);
            Ring(2.77f, .44f, .18f);
            Ring(2.93f, .45f, .09f);
            Ring(3.05f, .405f, .015f);
            // The last rings shrink to almost nothing, which closes the cuff.
            Ring(3.05f, .34f, 0f);
            Ring(3.02f, .01f, 0f);
        }

        var mesh = new Mesh { name = "Embroidered sweater pattern" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(indices, 0);
        // Wrap adds one weight per vertex, so weights and vertices match in length, 850 in total.
        mesh.boneWeights = weights.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>Releases fitted copies, and the shared art unless it is to be kept.</summary>
    internal static void Reset()
    {
        // The fitted clones are always destroyed, even when the shared art is kept.
        foreach (Mesh mesh in fitted.Values)
        {
            if (mesh)
                Object.Destroy(mesh);
        }
        fitted.Clear();

        if (WinterLuggageItems.KeepSweaterArt)
            return;

        // Each shared asset is destroyed and its field cleared, so the next Configure rebuilds all
        // of them.
        foreach (Object resource in new Object[] { ground, held, pattern, stitches, icon, Wool })
        {
            if (resource)
                Object.Destroy(resource);
        }
        pattern = null;
        held = null;
        ground = null;
        icon = null;
        stitches = null;
        Wool = null;
    }
}
