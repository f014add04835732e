/*
 * Dresses game objects in a wrapping-paper look: it swaps a rope spool's mesh, material and icon
 * for a paper roll, gives ropes a paper-tinted material, and attaches paper pieces to a
 * character's bones. Materials, textures and meshes are built lazily into static fields on first
 * use and then shared by every item, rope and character. Scout adds or reuses a
 * WrappingPaperOutfit component, which owns the pieces it creates. Each frame that component shows
 * or hides them and reshapes a shoulder binding to follow the arms. Reset releases every outfit
 * and destroys the cached meshes, and also destroys the shared art unless
 * WrappingPaperItem.KeepArt is set.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PeakWinterEvent;

internal static class WrappingPaperAppearance {
    private static Material paper, ropePaper;
    private static Texture2D ropeTile, icon;
    private static Mesh roll, torsoWrap, faceWrap, sleeve, forearm, hips, thigh;

    /// <summary>
    /// Builds the material once from the asset material. It borrows the shader from a Resources
    /// prop only when that shader has the same name as the asset's shader, and then copies the
    /// source keyword list back onto the new material. Otherwise the asset's own shader stays.
    /// </summary>
    private static Material Paper {
        get {
            if (paper) return paper;
            Material source = WinterAssets.Load<Material>("items.mat-wrapping");
            GameObject reference = Resources.Load<GameObject>("0_Items/BingBong_Prop Variant");
            Shader shader = reference.transform.Find("Holder/Bing Bong Plush/Cube").GetComponent<Renderer>().sharedMaterial.shader;
            paper = new Material(source) { name = "Winter wrapping paper", hideFlags = HideFlags.DontSave };
            if (shader.name == source.shader.name) {
                paper.shader = shader;
                paper.shaderKeywords = source.shaderKeywords;
            }
            return paper;
        }
    }

    internal static void Roll(Item item) {
        MeshFilter filter = item.GetComponent<RopeSpool>().ropeSpoolTf.GetComponent<MeshFilter>();
        // The roll mesh is scaled by the inverse of the spool's x scale, so a localScale.x of 0.5
        // gives a factor of 2. It is built from the first item handled and reused for every later
        // one.
        if (!roll) roll = WrappingPaperMesh.MakeRoll(1f / filter.transform.localScale.x);
        filter.sharedMesh = roll;
        filter.GetComponent<MeshRenderer>().sharedMaterial = Paper;
        // The icon is read once from the embedded resource named after the namespace plus
        // ".WrappingPaperIcon". If that resource is absent, icon stays null and the item keeps its
        // existing UI icon.
        if (!icon) {
            using Stream stream = typeof(WrappingPaperAppearance).Assembly.GetManifestResourceStream(typeof(WrappingPaperAppearance).Namespace + ".WrappingPaperIcon");
            if (stream is not null) {
                using MemoryStream bytes = new();
                stream.CopyTo(bytes);
                // The 2x2 size is replaced by LoadImage with the image's real size, and passing
                // true makes the texture non-readable after upload.
                icon = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Wrapping paper icon", hideFlags = HideFlags.DontSave };
                ImageConversion.LoadImage(icon, bytes.ToArray(), true);
                icon.wrapMode = TextureWrapMode.Clamp;
            }
        }
        if (icon) item.UIData.icon = icon;
    }

    internal static void Rope(Rope rope) {
        RopeBoneVisualizer visualizer = rope.GetComponentInChildren<RopeBoneVisualizer>(true);
        // Every rope shares one material, copied from the first rope's visualizer material. The
        // skinned renderer is optional and is skipped when none is found.
        if (!ropePaper) {
            ropePaper = new Material(visualizer.ropeMaterial) { name = "Winter wrapping rope", hideFlags = HideFlags.DontSave };
            ColorRope(ropePaper);
        }
        visualizer.ropeMaterial = ropePaper;
        SkinnedMeshRenderer renderer = rope.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (renderer) renderer.sharedMaterial = ropePaper;
    }

    internal static Texture2D RopeTile => ropeTile ? ropeTile : ropeTile = CropPaper(WinterAssets.Load<Texture2D>("items.tex-holidayluggage-tex"));
    /// <summary>Tint PEAK's rope shader without tiling its building blocks; only the requested wrapping paper remains.</summary>
    internal static void ColorRope(Material material) {
        material.SetTexture("_BaseTexture", RopeTile);
        material.SetTextureScale("_BaseTexture", Vector2.one);
        material.SetColor("_BaseColor", Color.white);
        material.SetColor("_Tint", Color.white);
        // Only the alpha of each block colour is zeroed, and its RGB is kept. Properties that the
        // material's shader lacks are skipped.
        foreach (string block in new[] { "_Color1", "_Color2", "_Color3" }) {
            if (!material.HasProperty(block)) continue;
            Color color = material.GetColor(block);
            color.a = 0f;
            material.SetColor(block, color);
        }
    }

    private static Texture2D CropPaper(Texture2D source) {
        RenderTexture target = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        try {
            // Samples 48% by 47% of the source, starting 0.9% in from its corner, into the 256x256
            // target.
            Graphics.Blit(source, target, new Vector2(0.48f, 0.47f), new Vector2(0.009f, 0.009f));
            RenderTexture.active = target;
            Texture2D tile = new(256, 256, TextureFormat.RGBA32, true) {
                name = "Holiday luggage paper tile", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave
            };
            tile.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
            Color32[] pixels = tile.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) {
                Color32 pixel = pixels[i];
                // Brightens each channel and clamps it at 255. For example, red 200 becomes
                // 200*1.12+8 = 232, while red 240 would give 276.8 and is clamped to 255.
                pixel.r = (byte)Mathf.Min(255, pixel.r * 1.12f + 8);
                pixel.g = (byte)Mathf.Min(255, pixel.g * 1.10f + 8);
                pixel.b = (byte)Mathf.Min(255, pixel.b * 1.08f + 6);
                pixels[i] = pixel;
            }
            tile.SetPixels32(pixels);
            // Generates mipmaps and then drops the CPU copy, so the pixels can't be read back
            // afterwards.
            tile.Apply(true, true);
            return tile;
        } finally {
            // Restores the previously active render target and returns the temporary one, even if
            // the copy throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    internal static void Scout(Character character, bool wrapped) {
        if (!character) return;
        WrappingPaperOutfit outfit;
        character.TryGetComponent(out outfit);
        // Unwrapping only releases the pieces, and the component stays on the character for reuse.
        // An outfit that is already active returns early, so no second set of pieces is added.
        if (!wrapped) {
            if (outfit) outfit.Release();
            return;
        }
        if (outfit && outfit.Active) return;

        Transform torso = character.transform.Find("Scout/Armature/Hip/Mid/AimJoint/Torso");
        Transform headBone = torso ? torso.Find("Head") : null;
        MeshFilter head = headBone ? headBone.Find("HeadMesh")?.GetComponent<MeshFilter>() : null;
        // Nothing is built or added unless the fixed bone path reaches a head mesh, which also
        // guarantees that torso is non-null for Dress.
        if (!head) return;
        // Each body mesh is built only when missing and is shared by every dressed character.
        if (!torsoWrap) torsoWrap = WrappingPaperMesh.MakeTorso(); if (!faceWrap) faceWrap = WrappingPaperMesh.MakeFace();
        if (!sleeve) sleeve = WrappingPaperMesh.MakeSleeve(); if (!forearm) forearm = WrappingPaperMesh.MakeForearm();
        if (!hips) hips = WrappingPaperMesh.MakeHipWrap(); if (!thigh) thigh = WrappingPaperMesh.MakeThigh();
        if (!outfit) outfit = character.gameObject.AddComponent<WrappingPaperOutfit>();
        outfit.Dress(character, torso, head, torsoWrap, faceWrap, sleeve, forearm, hips, thigh, Paper);
    }

    internal static void Reset() {
        // Releases outfits on inactive objects too. Body meshes are destroyed on every reset, but
        // the shared art survives while WrappingPaperItem.KeepArt is true.
        foreach (WrappingPaperOutfit outfit in UnityEngine.Object.FindObjectsByType<WrappingPaperOutfit>(FindObjectsInactive.Include, FindObjectsSortMode.None)) outfit.Release();
        foreach (Mesh mesh in new[] { torsoWrap, faceWrap, sleeve, forearm, hips, thigh }) if (mesh) UnityEngine.Object.Destroy(mesh);
        thigh = hips = forearm = sleeve = faceWrap = torsoWrap = null;
        if (WrappingPaperItem.KeepArt) return;
        foreach (UnityEngine.Object art in new UnityEngine.Object[] { roll, paper, ropePaper, ropeTile, icon }) if (art) UnityEngine.Object.Destroy(art);
        roll = null; ropePaper = paper = null; icon = null; ropeTile = null;
    }
}

internal sealed class WrappingPaperOutfit : MonoBehaviour {
    private readonly System.Collections.Generic.List<MeshRenderer> parts = [];
    /// <summary>
    /// Keeps each hidden renderer's earlier forceRenderingOff value, so Release restores that value
    /// rather than forcing it back to false.
    /// </summary>
    private readonly System.Collections.Generic.List<(Renderer renderer, bool hidden)> hidden = [];
    private Character wearer;
    private Transform chestBone, leftArm, rightArm;
    private Mesh outer;
    private MeshRenderer bindingRenderer;
    private Vector3[] points;
    /// <summary>
    /// Null means no visibility has been applied yet, so the first LateUpdate always sets every
    /// piece's enabled state.
    /// </summary>
    private bool? shown;
    private bool bindingFitted;
    /// <summary>
    /// The arm points last used to fit the binding, in chest space; they let small movements skip a
    /// refit.
    /// </summary>
    private Vector3 lastLeft, lastRight;

    internal bool Active => parts.Count > 0;

    internal void Dress(Character character, Transform torso, MeshFilter head, Mesh chest, Mesh scarf, Mesh sleeve, Mesh forearm, Mesh hipWrap, Mesh thigh, Material material) {
        wearer = character;
        SkinnedMeshRenderer source = character.refs.mainRenderer;
        // Hides the sash, shorts and skirt while wrapped; any of them that can't be found are
        // ignored.
        foreach (string label in new[] { "Scout/Sash", "Scout/MainMesh/Shorts", "Scout/MainMesh/Skirt" }) {
            Renderer renderer = character.transform.Find(label)?.GetComponent<Renderer>();
            if (!renderer) continue;
            hidden.Add((renderer, renderer.forceRenderingOff));
            renderer.forceRenderingOff = true;
        }

        Piece("Wrapping paper jacket", torso, chest, Vector3.zero, Vector3.one);
        // Places the bow on the torso at the given offset, scaled to 68%.
        Piece("Gift ribbon", torso, WinterAssets.Load<Mesh>("items.small-bow"), new Vector3(0f, 0.07f, 0.75f), Vector3.one * 0.68f);
        Transform hip = character.transform.Find("Scout/Armature/Hip");
        if (hip) Piece("Wrapped waist", hip, hipWrap, Vector3.zero, Vector3.one);
        // Runs for the L and R sides. Each piece is added only when its bone exists, and the leg
        // lookup also needs the hip.
        foreach (string side in new[] { "L", "R" }) {
            Transform shoulder = torso.Find("S_Shoulder_" + side + "/Arm_" + side);
            if (shoulder) Piece("Wrapped sleeve", shoulder, sleeve, Vector3.zero, Vector3.one);
            Transform elbow = shoulder ? shoulder.Find("Elbow_" + side) : null;
            if (elbow) Piece("Paper wrist binding", elbow, forearm, Vector3.zero, Vector3.one);
            Transform leg = hip ? hip.Find("Hip_" + side + "/Leg_" + side) : null;
            if (leg) Piece("Paper leg binding", leg, thigh, Vector3.zero, Vector3.one);
        }
        leftArm = torso.Find("S_Shoulder_L/Arm_L"); rightArm = torso.Find("S_Shoulder_R/Arm_R"); chestBone = torso;
        if (leftArm && rightArm) {
            // MakeBinding fills points, and the same array is passed back to FitBinding whenever
            // the arms move.
            outer = WrappingPaperMesh.MakeBinding(out points);
            bindingRenderer = Piece("Continuous shoulder binding", torso, outer, Vector3.zero, Vector3.one);
        }

        // Match the head mesh's own bounding sphere in its parent's space.
        Bounds headBounds = head.sharedMesh.bounds;
        Vector3 headBoundsCentre = head.transform.parent.InverseTransformPoint(head.transform.TransformPoint(headBounds.center));
        // Uses the x scale times the x extent as the radius; for example, a scale of 1.2 and an
        // extent of 0.25 give a scarf scale of 0.3.
        float headRadius = head.transform.localScale.x * headBounds.extents.x;
        Piece("Wrapping paper scarf", head.transform.parent, scarf, headBoundsCentre, Vector3.one * headRadius);
        // Applies visibility and the first binding fit in the same frame the pieces are created.
        LateUpdate();

        MeshRenderer Piece(string label, Transform parent, Mesh mesh, Vector3 position, Vector3 scale) {
            GameObject child = new(label, typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(parent, false); child.transform.localPosition = position; child.transform.localScale = scale;
            // Pieces take the main body renderer's layer when there is one, otherwise the parent
            // bone's layer.
            child.layer = source ? source.gameObject.layer : parent.gameObject.layer;
            child.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; parts.Add(renderer);
            return renderer;
        }
    }

    private void LateUpdate() {
        if (!wearer || !Active) return;
        CharacterData data = wearer.data;
        // Pieces are hidden from the local player's own character unless that character is fully
        // passed out or dead, and from any character the local player is carrying. A remote
        // character that nobody carries is always shown.
        bool visible = (!wearer.IsLocal || data.fullyPassedOut || data.dead) && (!data.carrier || !data.carrier.IsLocal);
        if (shown != visible) {
            foreach (MeshRenderer renderer in parts) if (renderer) renderer.enabled = visible;
            shown = visible;
        }
        // Refits only while visible, and after the first fit only while some camera renders the
        // binding.
        if (visible && bindingRenderer && leftArm && rightArm && (!bindingFitted || bindingRenderer.isVisible)) {
            Vector3 left = chestBone.InverseTransformPoint(leftArm.TransformPoint(Vector3.up * 0.68f));
            Vector3 right = chestBone.InverseTransformPoint(rightArm.TransformPoint(Vector3.up * 0.68f));
            // Refits once either arm point moves at least 0.001 units, because the squared
            // threshold is 0.000001.
            if (!bindingFitted || (left - lastLeft).sqrMagnitude >= 0.000001f || (right - lastRight).sqrMagnitude >= 0.000001f) {
                WrappingPaperMesh.FitBinding(outer, points, left, right);
                lastLeft = left; lastRight = right; bindingFitted = true;
            }
        }
    }

    internal void Release() {
        // Deactivates each piece first, because Destroy takes effect later. The shared meshes and
        // material are left alone, and only this outfit's own binding mesh is destroyed.
        foreach (MeshRenderer renderer in parts) if (renderer) { renderer.gameObject.SetActive(false); UnityEngine.Object.Destroy(renderer.gameObject); }
        parts.Clear();
        foreach ((Renderer renderer, bool value) in hidden) if (renderer) renderer.forceRenderingOff = value;
        hidden.Clear();
        if (outer) UnityEngine.Object.Destroy(outer);
        // With parts emptied, Active is false, so LateUpdate returns early until Dress runs again.
        outer = null; points = null; shown = null; bindingFitted = false; wearer = null;
    }

    /// <summary>
    /// Restores the hidden clothing and frees the binding mesh when the component or its character
    /// is destroyed.
    /// </summary>
    private void OnDestroy() => Release();
}
