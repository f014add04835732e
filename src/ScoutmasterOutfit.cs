/*
 * Dresses Scoutmaster in a Santa outfit. It reads a skinned coat mesh and a colour palette from an
 * embedded resource, then re-binds the coat to the joints of whichever stock torso renderer it is
 * given. Wear keeps the coat on the live skeleton and adds a ScoutmasterWardrobe to the coat to
 * add a hat, hide accessories and swap the body to a trimmed copy. Bake produces one frozen posed
 * mesh instead. The pattern, fitted meshes, trimmed bodies and material are cached in static
 * fields until Unload releases them; the next Fit after that reads the resource again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

/// <summary>
/// Santa costume fitted to Scoutmaster's skeleton.
/// </summary>
internal static class ScoutmasterOutfit
{
    /// <summary>
    /// Fitted coat meshes, keyed by the stock shared mesh whose bind poses they copy, so renderers
    /// sharing a mesh reuse one fitted copy.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> bound = new();
    static Mesh pattern;
    /// <summary>
    /// Joint names from the resource, in the order the coat's bone indices refer to them.
    /// </summary>
    static string[] joints;

    static Texture2D swatches;

    internal static Material Fabric { get; private set; }

    internal static GameObject Wear(SkinnedMeshRenderer stock)
    {
        // Fit returns null when the stock renderer, its mesh or any coat joint is missing, so
        // callers get null rather than an exception.
        SkinnedMeshRenderer coat = Fit(stock);
        if (!coat) return null;
        try
        {
            Transform[] bones = stock.bones;
            int head = Joint(bones, "Head");
            Transform anchor = head < 0 ? null : bones[head];
            // Without a head joint the coat is still worn, but with no hat and no wardrobe
            // changes.
            if (anchor) coat.gameObject.AddComponent<ScoutmasterWardrobe>().Fit(anchor, stock);
            return coat.gameObject;
        }
        catch
        {
            // Deactivating first runs the wardrobe's OnDisable while its hat still exists, which
            // restores the accessories and body mesh; Remove would null the hat and make OnDisable
            // skip that.
            coat.gameObject.SetActive(false);
            if (coat.TryGetComponent(out ScoutmasterWardrobe clothes)) clothes.Remove();
            UnityEngine.Object.Destroy(coat.gameObject);
            throw;
        }
    }

    internal static Mesh Bake(SkinnedMeshRenderer stock)
    {
        // A temporary renderer is built only so it can be baked; the finally block destroys it
        // whether baking succeeds or fails.
        SkinnedMeshRenderer coat = Fit(stock);
        if (!coat) return null;
        Mesh posed = new Mesh { name = "Scoutmaster's sleigh coat" };
        try
        {
            coat.BakeMesh(posed);
            // Passing true frees the CPU-side copy, so the returned mesh can be drawn but no
            // longer read or edited.
            posed.UploadMeshData(true);
            return posed;
        }
        catch
        {
            UnityEngine.Object.Destroy(posed);
            throw;
        }
        finally
        {
            UnityEngine.Object.Destroy(coat.gameObject);
        }
    }

    static SkinnedMeshRenderer Fit(SkinnedMeshRenderer stock)
    {
        if (!stock || !stock.sharedMesh) return null;
        if (!pattern)
        {
            // A partial read would leave some statics set, so Unload clears everything before the
            // exception propagates.
            try
            {
                ReadPattern();
            }
            catch
            {
                Unload();
                throw;
            }
        }
        Transform[] skeleton = stock.bones;
        Transform[] clothingSkeleton = new Transform[joints.Length];
        Mesh serialized = stock.sharedMesh;
        // On a cache hit the bind poses are already in the fitted mesh, but bones are still
        // resolved for this renderer's own transforms.
        bool needsBinding = !bound.TryGetValue(serialized, out Mesh fitted);
        Matrix4x4[] stockBindings = needsBinding ? serialized.bindposes : null;
        Matrix4x4[] scoutmasterBindings = needsBinding ? new Matrix4x4[joints.Length] : null;
        for (int i = 0; i < joints.Length; i++)
        {
            int joint = Joint(skeleton, joints[i]);
            // A joint index past the stock bind pose array cannot supply a bind pose, so fitting
            // gives up instead of indexing out of range.
            if (joint < 0 || needsBinding && joint >= stockBindings.Length) return null;
            clothingSkeleton[i] = skeleton[joint];
            if (needsBinding) scoutmasterBindings[i] = stockBindings[joint];
        }
        if (needsBinding)
        {
            fitted = UnityEngine.Object.Instantiate(pattern);
            fitted.name = "Scoutmaster's winter coat";
            fitted.bindposes = scoutmasterBindings;
            fitted.UploadMeshData(true);
            bound.Add(serialized, fitted);
        }
        GameObject suit = new GameObject("Scoutmaster Santa outfit") { layer = stock.gameObject.layer };
        suit.transform.SetParent(stock.transform, false);
        SkinnedMeshRenderer draped = suit.AddComponent<SkinnedMeshRenderer>();
        draped.sharedMesh = fitted;
        draped.sharedMaterial = Fabric;
        draped.rootBone = stock.rootBone;
        draped.bones = clothingSkeleton;
        // Bounds come from the stock torso, so the coat is culled together with the body it
        // covers.
        draped.localBounds = stock.localBounds;
        draped.updateWhenOffscreen = stock.updateWhenOffscreen;
        draped.shadowCastingMode = stock.shadowCastingMode;
        draped.receiveShadows = stock.receiveShadows;
        draped.probeAnchor = stock.probeAnchor;
        return draped;
    }

    static int Joint(Transform[] bones, string name)
    {
        // Null entries in the bone array are skipped. Only "Head" falls back to "Head.001"; other
        // names must match exactly.
        int joint = Array.FindIndex(bones, bone => bone && bone.name == name);
        if (joint < 0 && name == "Head") joint = Array.FindIndex(bones, bone => bone && bone.name == "Head.001");
        return joint;
    }

    /// <summary>
    /// Trimmed body meshes, keyed by the stock mesh they were copied from.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> winterBodies = new();

    internal static Mesh UnderCoat(Mesh source)
    {
        if (winterBodies.TryGetValue(source, out Mesh body)) return body;
        // The split below uses fixed index ranges, so any mesh whose name, vertex count or submesh
        // layout differs is rejected with null.
        if (source.name != "Legs" || source.vertexCount != 14102 || source.subMeshCount != 3) return null;
        SubMeshDescriptor material0 = source.GetSubMesh(0), material1 = source.GetSubMesh(1),
            material2 = source.GetSubMesh(2);
        if (material0.indexStart != 0 || material0.indexCount != 56694 ||
            material1.indexStart != 56694 || material1.indexCount != 1152 ||
            material2.indexStart != 57846 || material2.indexCount != 708) return null;
        SubMeshDescriptor boots = material0;
        // Slot 0 is cut to indices 0–31152 and a new boots submesh covers 43056–56694, a count of
        // 56694 − 43056 = 13638. Indices 31152–43056 are in neither submesh, so those triangles
        // are not drawn.
        material0.indexCount = 31152;
        boots.indexStart = 43056;
        boots.indexCount -= boots.indexStart;
        body = UnityEngine.Object.Instantiate(source);
        body.name = "Scoutmaster under winter clothes";
        // The result has four submeshes in this order: trimmed slot 0, boots, then the two
        // untouched stock slots.
        body.SetSubMeshes(new[] { material0, boots, material1, material2 }, 0, 4,
            MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds |
            MeshUpdateFlags.DontNotifyMeshUsers);
        winterBodies.Add(source, body);
        return body;
    }

    /// <summary>
    /// Matches UnderCoat's four submeshes: the boots reuse the stock slot 0 material. The input
    /// must have at least three entries.
    /// </summary>
    internal static Material[] WinterSlots(Material[] slots) =>
        new[] { slots[0], slots[0], slots[1], slots[2] };

    static void ReadPattern()
    {
        using BinaryReader input = new BinaryReader(typeof(ScoutmasterOutfit).Assembly
            .GetManifestResourceStream("PeakWinterEvent.ScoutmasterOutfit"));
        // Resource layout: magic, palette count and RGB triples, joint names with byte lengths,
        // vertices, then triangles.
        if (Encoding.ASCII.GetString(input.ReadBytes(4)) != "WSM1")
            throw new InvalidDataException("Unknown Scoutmaster outfit.");

        Color32[] palette = new Color32[input.ReadByte()];
        for (int i = 0; i < palette.Length; i++)
            palette[i] = new Color32(input.ReadByte(), input.ReadByte(), input.ReadByte(), 255);
        joints = new string[input.ReadByte()];
        for (int i = 0; i < joints.Length; i++)
            joints[i] = Encoding.ASCII.GetString(input.ReadBytes(input.ReadByte()));
        Vector3[] vertices = new Vector3[input.ReadUInt16()];
        Vector2[] uv = new Vector2[vertices.Length];
        BoneWeight[] weights = new BoneWeight[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
            // Each vertex samples the centre of its palette texel. With 4 colours, index 1 gives
            // (1 + .5) / 4 = .375.
            uv[i] = new Vector2((input.ReadByte() + .5f) / palette.Length, .5f);
            int a = input.ReadByte(), b = input.ReadByte();
            float first = input.ReadByte() / 255f;
            // If both joints are the same, all weight goes to it.
            if (a == b) first = 1f;
            // The heavier joint is moved to slot 0. For example, a stored 64 gives about .25, so
            // the joints swap and the new first joint gets about .75.
            if (first < .5f) { int swap = b; b = a; a = swap; first = 1f - first; }
            weights[i] = new BoneWeight
            {
                boneIndex0 = a, boneIndex1 = b,
                weight0 = first, weight1 = 1f - first
            };
        }
        // The count is stored per triangle, and each triangle takes three ushort indices.
        int[] triangles = new int[3 * input.ReadUInt16()];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = input.ReadUInt16();
        pattern = new Mesh { name = "Scoutmaster coat pattern", vertices = vertices, uv = uv,
            triangles = triangles, boneWeights = weights };
        pattern.RecalculateNormals();

        swatches = new Texture2D(palette.Length, 1, TextureFormat.RGBA32, false)
        { name = "Scoutmaster wool", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        swatches.SetPixels32(palette);
        swatches.Apply(false, true);

        // Only the shader is taken from the trail mix item's material; the new material gets its
        // own palette texture and settings.
        Material textile = Resources.Load<GameObject>("0_Items/TrailMix").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        Fabric = new Material(textile.shader) { name = "Scoutmaster winter wool" };
        Fabric.SetTexture("_BaseTexture", swatches);
        Fabric.SetFloat("_UseUV2", 0f);
        Fabric.SetFloat("_VertexColorAmount", 0f);
        Fabric.SetFloat("_HueStr1", 0f);
        Fabric.SetFloat("_BaseSmooth", .06f);
    }

    /// <summary>Releases generated art without disturbing the dependency assets.</summary>
    internal static void Unload()
    {
        // Only generated meshes, textures and the material are destroyed; the borrowed shader and
        // stock meshes are left alone.
        foreach (Mesh fitted in bound.Values) UnityEngine.Object.Destroy(fitted);
        bound.Clear();
        foreach (Mesh body in winterBodies.Values) UnityEngine.Object.Destroy(body);
        winterBodies.Clear();
        if (pattern) UnityEngine.Object.Destroy(pattern);
        if (Fabric) UnityEngine.Object.Destroy(Fabric);
        if (swatches) UnityEngine.Object.Destroy(swatches);
        pattern = null;
        Fabric = null;
        swatches = null;
        // Clearing pattern and joints makes the next Fit read the resource again.
        joints = null;
    }
}

/// <summary>Dresses Scoutmaster's vanilla three-submesh torso in its Santa layers.</summary>
internal sealed class ScoutmasterWardrobe : MonoBehaviour
{
    /// <summary>
    /// The hat doubles as the "fitted" flag: OnEnable and OnDisable do nothing while it is null.
    /// </summary>
    GameObject hat;
    Renderer brim, moustache, satchel;
    bool brimWasHidden, moustacheWasHidden, satchelWasHidden;
    SkinnedMeshRenderer body;
    Mesh original, underCoat;
    Material[] summer, winter;

    /// <summary>
    /// AddComponent runs OnEnable before Fit when the object is active. Fit therefore sets the
    /// hat's active state and hides accessories itself.
    /// </summary>
    internal void Fit(Transform head, SkinnedMeshRenderer stock)
    {
        body = stock;
        original = stock.sharedMesh;
        summer = stock.sharedMaterials;
        // Only a three-material torso is swapped, and only when UnderCoat accepts its mesh.
        if (summer.Length == 3) underCoat = ScoutmasterOutfit.UnderCoat(original);
        if (underCoat) winter = ScoutmasterOutfit.WinterSlots(summer);
        foreach (Renderer item in stock.transform.parent.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers are searched among the stock renderer's siblings and their children. On a
            // rig whose head is "Head.001", "Legs.002" and "Legs.001" stand in for the brim and
            // satchel.
            if (item.name == "Hat" || head.name == "Head.001" && item.name == "Legs.002") brim = item;
            if (item.name == "Moustache") moustache = item;
            if (item.name == "Satchel" || head.name == "Head.001" && item.name == "Legs.001") satchel = item;
        }

        hat = new GameObject("Scoutmaster's Santa hat", typeof(MeshFilter), typeof(MeshRenderer))
        { layer = body.gameObject.layer };
        hat.transform.SetParent(head, false);
        hat.transform.SetLocalPositionAndRotation(new Vector3(0f, .82517f, -.64702f),
            new Quaternion(-.972374f, -.025536f, -.005778f, .231955f));
        hat.transform.localScale = Vector3.one * .89462f;
        hat.GetComponent<MeshFilter>().sharedMesh = WinterAssets.Load<Mesh>("items.hat");
        hat.GetComponent<MeshRenderer>().sharedMaterial = HolidayItemSkins.MaterialFor("items.mat-plush");
        hat.SetActive(isActiveAndEnabled);
        if (isActiveAndEnabled) HideAccessories();
    }

    void HideAccessories()
    {
        // Each earlier forceRenderingOff value is stored so OnDisable restores it rather than
        // forcing the renderer on.
        if (brim) { brimWasHidden = brim.forceRenderingOff; brim.forceRenderingOff = true; }
        if (moustache) { moustacheWasHidden = moustache.forceRenderingOff; moustache.forceRenderingOff = true; }
        if (satchel) { satchelWasHidden = satchel.forceRenderingOff; satchel.forceRenderingOff = true; }
        // The body is swapped only while it still shows the recorded original mesh.
        if (underCoat && body && body.sharedMesh == original)
        {
            body.sharedMesh = underCoat;
            body.sharedMaterials = winter;
        }
    }

    void OnEnable()
    {
        if (hat) { hat.SetActive(true); HideAccessories(); }
    }

    void OnDisable()
    {
        if (!hat) return;
        hat.SetActive(false);
        if (brim) brim.forceRenderingOff = brimWasHidden;
        if (moustache) moustache.forceRenderingOff = moustacheWasHidden;
        if (satchel) satchel.forceRenderingOff = satchelWasHidden;
        // The original mesh is put back only if the body still shows the under-coat.
        if (underCoat && body && body.sharedMesh == underCoat)
        {
            body.sharedMesh = original; body.sharedMaterials = summer;
        }
    }

    internal void Remove()
    {
        // Remove only destroys the hat; it does not restore accessories, which is why Wear
        // deactivates the object first.
        if (!hat) return;
        hat.SetActive(false);
        Destroy(hat);
        hat = null;
    }

    void OnDestroy() => Remove();
}
