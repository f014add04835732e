/*
 * Builds a sleigh prop from an embedded resource of palette-coloured mesh parts that share one
 * material, and decodes an embedded sleigh-bell clip. Mount loads the resource on first use and
 * creates one child renderer per part. SleighBoardingRope draws a rope in LateUpdate from the
 * sleigh's cleat to the cutscene scout's higher hand, using the lazily built PaperLine material.
 * Generated meshes, textures, materials and the clip are cached statically until Unload destroys
 * them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>Large sleigh and harness-bell sculpture rendered from stock polygons.</summary>
internal static class SleighArt
{
    /// <summary>
    /// Rope anchor in the sleigh transform's space.
    /// </summary>
    internal static readonly Vector3 BoardingCleat = new(-1.95f, -.17f, -.32f);

    static Mesh[] parts;
    static Material paint;
    static Texture2D swatches;
    static AudioClip bells;
    static Material climbingLine;

    /// <summary>
    /// Built on first use and cached, so every rope shares one material until Unload.
    /// </summary>
    internal static Material PaperLine
    {
        get
        {
            if (!climbingLine)
                climbingLine = new Material(Shader.Find("Sprites/Default"))
                { name = "Wrapping paper rescue line", mainTexture = WrappingPaperAppearance.RopeTile };
            return climbingLine;
        }
    }

    static BinaryReader Read(string resource) => new BinaryReader(typeof(SleighArt).Assembly
        .GetManifestResourceStream("PeakWinterEvent." + resource));

    internal static GameObject Mount(Transform chassis, int layer)
    {
        if (parts == null)
        {
            try
            {
                Load();
            }
            catch
            {
                // A failed load could leave some arrays or assets set, so everything is released
                // before rethrowing.
                Unload();
                throw;
            }
        }
        GameObject sleigh = new GameObject("Winter rescue sleigh");
        sleigh.transform.SetParent(chassis, false);
        sleigh.transform.localScale = Vector3.one / 1.53f;
        sleigh.transform.localPosition = new Vector3(0, -1.04f, -.69f);
        // All parts share the one paint material, so each part is its own object only to carry its
        // own mesh.
        foreach (Mesh mesh in parts)
        {
            GameObject piece = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
            piece.transform.SetParent(sleigh.transform, false);
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            piece.GetComponent<MeshRenderer>().sharedMaterial = paint;
        }
        return sleigh;
    }

    internal static AudioClip Bells
    {
        get
        {
            if (bells) return bells;
            using BinaryReader input = Read("SleighBells");
            // The resource is raw 16-bit samples, so sample count is byte length / 2. Dividing by
            // 32768 maps each sample to the −1 to 1 range, played back as mono at 22050 Hz.
            float[] wave = new float[input.BaseStream.Length / 2];
            for (int i = 0; i < wave.Length; i++) wave[i] = input.ReadInt16() / 32768f;
            bells = AudioClip.Create("Harness bells", wave.Length, 1, 22050, false);
            bells.SetData(wave, 0);
            return bells;
        }
    }

    static void Load()
    {
        using BinaryReader input = Read("Sleigh");
        if (Encoding.ASCII.GetString(input.ReadBytes(4)) != "WSL1")
            throw new InvalidDataException("Unknown sleigh mesh.");
        // The format reads like ScoutmasterOutfit's: palette first, then per part a name, int16
        // vertices and triangles that each carry a palette byte.
        int paletteSize = input.ReadByte();
        Color32[] palette = new Color32[paletteSize];
        for (int i = 0; i < paletteSize; i++)
            palette[i] = new Color32(input.ReadByte(), input.ReadByte(), input.ReadByte(), 255);
        swatches = new Texture2D(paletteSize, 1, TextureFormat.RGBA32, false)
        { name = "Sleigh paint", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        swatches.SetPixels32(palette);
        swatches.Apply(false, true);

        Material textile = Resources.Load<GameObject>("0_Items/TrailMix").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        paint = new Material(textile.shader) { name = "Sleigh lacquer" };
        paint.SetTexture("_BaseTexture", swatches);
        paint.SetFloat("_UseUV2", 0f);
        paint.SetFloat("_VertexColorAmount", 0f);
        paint.SetFloat("_HueStr1", 0f);
        paint.SetFloat("_BaseSmooth", .18f);

        parts = new Mesh[input.ReadByte()];
        for (int p = 0; p < parts.Length; p++)
        {
            string name = Encoding.ASCII.GetString(input.ReadBytes(input.ReadByte()));
            Vector3[] vertices = new Vector3[input.ReadUInt16()];
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = new Vector3(input.ReadInt16(), input.ReadInt16(), input.ReadInt16()) * .001f;
            int[] triangles = new int[3 * input.ReadUInt16()];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i] = input.ReadUInt16(), b = triangles[i + 1] = input.ReadUInt16(), c = triangles[i + 2] = input.ReadUInt16();
                // Colour is stored per triangle but UVs are per vertex, so a vertex shared by
                // triangles takes the colour of the last one read.
                uv[a] = uv[b] = uv[c] = new Vector2((input.ReadByte() + .5f) / paletteSize, .5f);
            }
            Mesh one = new Mesh { name = name, vertices = vertices, uv = uv, triangles = triangles };
            one.RecalculateNormals();
            one.UploadMeshData(true);
            parts[p] = one;
        }
    }

    /// <summary>Releases generated art without disturbing the dependency-owned assets it borrowed.</summary>
    internal static void Unload()
    {
        if (parts != null)
            foreach (Mesh mesh in parts)
                if (mesh) UnityEngine.Object.Destroy(mesh);
        if (paint) UnityEngine.Object.Destroy(paint);
        if (swatches) UnityEngine.Object.Destroy(swatches);
        if (bells) UnityEngine.Object.Destroy(bells);
        // The rope material is released too; the next PaperLine call rebuilds it.
        if (climbingLine) UnityEngine.Object.Destroy(climbingLine);
        parts = null;
        paint = null;
        swatches = null;
        bells = null;
        climbingLine = null;
    }
}

/// <summary>Stretches a lifeline from the sleigh's cleat to the arriving scout's higher hand.</summary>
internal sealed class SleighBoardingRope : MonoBehaviour
{
    Camera boarding;
    Transform left, right;
    LineRenderer rope;

    internal static void Add(PeakHandler peak, Transform sleigh)
    {
        Camera boarding = peak.endCutsceneAnimator.transform.Find("MainCamera")?.GetComponent<Camera>();
        Transform[] bones = peak.firstCutsceneScout.GetComponentsInChildren<Transform>(true);
        Transform left = Array.Find(bones, bone => bone.name == "Hand_L");
        Transform right = Array.Find(bones, bone => bone.name == "Hand_R");
        // If the cutscene camera or either hand is missing, no rope is added.
        if (!boarding || !left || !right) return;

        GameObject line = new GameObject("Boarding rope", typeof(LineRenderer), typeof(SleighBoardingRope));
        line.transform.SetParent(sleigh, false);
        SleighBoardingRope climb = line.GetComponent<SleighBoardingRope>();
        climb.boarding = boarding;
        climb.left = left;
        climb.right = right;
        climb.rope = line.GetComponent<LineRenderer>();
        climb.rope.sharedMaterial = SleighArt.PaperLine;
        climb.rope.textureMode = LineTextureMode.Tile;
        climb.rope.widthMultiplier = .055f;
        climb.rope.positionCount = 4;
        // The rope starts hidden; LateUpdate turns it on only while the camera and scout are
        // active.
        climb.rope.enabled = false;
    }

    /// <summary>
    /// This runs in LateUpdate, after animation has posed the hands this frame.
    /// </summary>
    void LateUpdate()
    {
        if (!rope) return;
        bool visible = boarding && boarding.isActiveAndEnabled && left && right && left.gameObject.activeInHierarchy;
        if (rope.enabled != visible) rope.enabled = visible;
        if (!visible) return;
        Vector3 anchor = transform.TransformPoint(SleighArt.BoardingCleat);
        // The rope attaches to whichever hand is higher in world space.
        Vector3 scout = left.position.y > right.position.y ? left.position : right.position;
        rope.SetPosition(0, anchor);
        // The middle point sits 53% of the way to the hand and drops .075 along the sleigh's up
        // axis to form a slight sag. The last point hangs 6 units below the hand as a loose tail.
        rope.SetPosition(1, Vector3.Lerp(anchor, scout, .53f) - transform.up * .075f);
        rope.SetPosition(2, scout);
        rope.SetPosition(3, scout - transform.up * 6f);
    }
}
