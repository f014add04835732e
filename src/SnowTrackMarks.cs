/*
 * Keeps up to 512 snow prints in one dynamic mesh used as a ring buffer. Add writes a print's four
 * corners and its opacity into the next slot. Tick ages prints on a clock that runs faster in
 * snow, retires expired prints from the front, fades old and near-full-ring prints, uploads only
 * newly written slots, and points the single submesh at the live index range. Prepare builds the
 * texture, material, mesh and renderer on the first Add, and Clear destroys them and empties the
 * ring.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace PeakWinterEvent;

internal static class SnowTrackMarks
{
    /// <summary>
    /// Ring size in prints. Each print uses four vertices, and its six indices appear twice in the
    /// index buffer.
    /// </summary>
    internal const Int32 Capacity = 512;
    static GameObject root;
    static MeshRenderer renderer;
    static Mesh mesh;
    static Material ink;
    static Texture2D atlas;
    /// <summary>
    /// Vertex stream 0 (position and UV) and stream 1 (color), four entries per slot, so slot s
    /// starts at index s * 4.
    /// </summary>
    static readonly Corner[] corners = new Corner[Capacity * 4];
    static readonly Color32[] colors = new Color32[Capacity * 4];
    /// <summary>
    /// Clock value at which each slot was stamped. Tick compares it against Lifetime.
    /// </summary>
    static readonly Double[] born = new Double[Capacity];
    /// <summary>
    /// first is the oldest live slot and count is the number of live prints. The live slots are
    /// first through first + count - 1, modulo Capacity.
    /// </summary>
    static Int32 first;
    static Int32 count;
    /// <summary>
    /// Number of newest slots written since the last upload. They end just before slot first +
    /// count.
    /// </summary>
    static Int32 pending;
    /// <summary>
    /// Prints added while more than Capacity - FadeTail are live. Six of them force a tail fade
    /// pass in Tick.
    /// </summary>
    static Int32 sinceTailFade;
    /// <summary>
    /// Age clock in seconds that Tick advances. Add resets it to zero when the ring is empty.
    /// </summary>
    static Double clock;
    static Double lastTime;
    /// <summary>
    /// Clock times of the next full fade pass and the next bounds rebuild.
    /// </summary>
    static Double nextFade;
    static Double nextBounds;
    static Bounds bounds;
    /// <summary>
    /// Set when the shader, resource or texture fails to load. It blocks every Add until Clear
    /// resets it.
    /// </summary>
    static Boolean unavailable;
    const Int32 FadeTail = 64;
    const Single Lifetime = 85.0F;
    /// <summary>
    /// Bounds are never recalculated on upload; Tick sets them by hand.
    /// </summary>
    const MeshUpdateFlags Upload = MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontValidateIndices;

    /// <summary>
    /// Stamps one print at position, oriented along forward laid flat onto the surface. hand picks
    /// the palm half of the atlas and the smaller size; left mirrors the image. The print appears
    /// only after the next Tick uploads it.
    /// </summary>
    internal static void Add(Vector3 position, Vector3 normal, Vector3 forward, Boolean hand, Boolean left)
    {
        if (unavailable) return;
        if (!root)
        {
            // A recovered object with missing pieces starts over instead of
            // making every later stamp fail quietly.
            if (mesh) Clear();
            if (!Prepare()) return;
        }
        Vector3 along = Vector3.ProjectOnPlane(forward, normal);
        // A forward nearly parallel to the normal gives no direction on the surface, so the print
        // is dropped.
        if (along.sqrMagnitude < 0.0001F) return;

        along.Normalize();
        Vector3 across = Vector3.Cross(normal, along);
        // These are half sizes, so a boot print is 0.388 wide by 0.414 long and a palm print is
        // 0.29 by 0.296.
        across *= hand ? 0.145F : 0.194F;
        along *= hand ? 0.148F : 0.207F;
        // Raises the quad 0.007 along the normal so it sits just above the hit surface.
        position += normal * 0.007F;

        // The slot after the newest live print. When the ring is full, this equals first, the
        // oldest slot.
        Int32 slot = (first + count) % Capacity;
        // An empty ring restarts the clock. The first full fade pass is due at 46.75, which is
        // 0.55 of the 85-second Lifetime, and the first bounds rebuild at 8.
        if (count == 0)
        {
            clock = 0.0;
            lastTime = Time.timeAsDouble;
            nextFade = 46.75;
            nextBounds = 8.0;
            bounds = new(position, Vector3.one * 0.6F);
        }

        // Once every ring slot is in use, the newest print reuses the oldest one.
        if (count == Capacity) first = (first + 1) % Capacity;
        else count++;
        // True once more than 448 prints are live.
        if (count > Capacity - FadeTail) sinceTailFade++;
        // Capped because a full ring of writes already covers every slot once.
        pending = Mathf.Min(Capacity, pending + 1);
        born[slot] = clock;

        // The atlas is split on u: boots use 0 to 0.5 and palms 0.5 to 1. Here v is the opposite
        // edge's u, and swapping the two for a right print mirrors it.
        Single u = hand ? 0.5F : 0.0F;
        Single v = u + 0.5F;
        if (!left) (u, v) = (v, u);

        Int32 i = slot * 4;
        // Corner order matches the index pattern 0,1,2 and 0,2,3, which splits the quad into two
        // triangles.
        corners[i + 0] = new(position - across - along, u, 0.0F);
        corners[i + 1] = new(position - across + along, u, 1.0F);
        corners[i + 2] = new(position + across + along, v, 1.0F);
        corners[i + 3] = new(position + across - along, v, 0.0F);
        SetOpacity(i, 255);

        // Grows the running bounds by a 0.6 cube around the print. Tight bounds are rebuilt only
        // when Tick reaches nextBounds.
        bounds.Encapsulate(position - Vector3.one * 0.3F);
        bounds.Encapsulate(position + Vector3.one * 0.3F);
    }

    /// <summary>
    /// Advances the print clock and pushes this frame's changes to the mesh; nothing runs while the
    /// ring is empty. For example, 2 real seconds of snowfall age every print by 3.7 clock seconds.
    /// </summary>
    internal static void Tick(Boolean snowing)
    {
        if (count == 0) return;
        // The renderer does not survive a scene unload.
        if (!renderer)
        {
            Clear();
            return;
        }

        Double now = Time.timeAsDouble;
        clock += (now - lastTime) * (snowing ? 1.85 : 1.0);
        lastTime = now;
        // New prints widen the live index range, so the submesh must be updated.
        Boolean sizeChanged = pending != 0;

        // Slots are stamped in clock order, so the first print that is still young ends the loop.
        while (count > 0 && clock - born[first] >= Lifetime)
        {
            first = (first + 1) % Capacity;
            count--;
            sizeChanged = true;
        }
        if (count == 0)
        {
            renderer.enabled = false;
            // Any pending slots have already expired, so their upload is dropped.
            first = pending = 0;
            return;
        }

        Boolean changed = false;
        // Full passes repeat every 0.55 clock seconds after the first one at 46.75. Between them,
        // every six prints added near full refresh only the tail.
        Boolean fullPass = clock >= nextFade;
        if (fullPass || sinceTailFade >= 6)
        {
            if (fullPass) nextFade = clock + 0.55;
            sinceTailFade = 0;

            // Once the ring holds more than its last 64 slots, the oldest
            // prints fade out ahead of being overwritten.
            Int32 tail = Mathf.Max(0, count - (Capacity - FadeTail));
            for (Int32 n = 0; n < count; n++)
            {
                // A tail-only pass stops after the last tail print.
                if (!fullPass && n >= tail) break;

                Int32 slot = (first + n) % Capacity;
                Single life = (Single)(clock - born[slot]) / Lifetime;

                // Past the tail, a print no older than 0.55 of Lifetime is fully opaque. Ages only
                // fall along the ring, so every later print is too, and the loop ends.
                if (life <= 0.55F && n >= tail) break;

                // Age fade goes from opacity 1 at 0.55 Lifetime to 0 at full Lifetime. For
                // example, a life of 0.775 gives an input of 0.5, so SmoothStep gives 0.5 and
                // opacity is 0.5.
                Single opacity = 1.0F - Mathf.SmoothStep(0.0F, 1.0F, (life - 0.55F) / 0.45F);
                // With a full ring the tail is 64, so print n is capped at SmoothStep(n / 64). The
                // oldest print is at 0, and the cap rises toward 1 at the tail's end.
                if (n < tail) opacity = Mathf.Min(opacity, Mathf.SmoothStep(0.0F, 1.0F, (FadeTail - tail + n) / 64.0F));

                Byte alpha = (Byte)Mathf.RoundToInt(255.0F * opacity);
                Int32 i = slot * 4;
                // Alpha only ever falls, so an equal or higher value leaves the color alone and
                // avoids an upload.
                if (colors[i].a > alpha)
                {
                    SetOpacity(i, alpha);
                    changed = true;
                }
            }
        }
        if (changed)
        {
            // Any fade change re-uploads the whole color stream in one call.
            mesh.SetVertexBufferData(colors, 0, 0, colors.Length, 1, Upload);
        }

        // Upload only this frame's contiguous ring range. The fade pass above
        // already wrote the shared opacities.
        if (pending != 0)
        {
            // Example: first 500, count 20 and pending 15 give start (500 + 20 - 15 + 512) % 512 =
            // 505, so 7 slots upload here and 8 more from slot 0.
            Int32 start = (first + count - pending + Capacity) % Capacity;
            Int32 length = Mathf.Min(pending, Capacity - start);
            // New slots send their colors only when the full color upload above did not run.
            UploadRange(start, length, !changed);
            if (length < pending) UploadRange(0, pending - length, !changed);
            pending = 0;
        }

        // Only scan the living ring again once every few seconds.
        if (clock >= nextBounds)
        {
            nextBounds = clock + 8.0;
            // Starting from the oldest live corner lets expired prints stop widening the bounds.
            bounds = new Bounds(corners[first * 4].position, Vector3.zero);
            for (Int32 n = 0; n < count; n++)
            {
                Int32 vertex = ((first + n) % Capacity) * 4;
                bounds.Encapsulate(corners[vertex + 0].position);
                bounds.Encapsulate(corners[vertex + 1].position);
                bounds.Encapsulate(corners[vertex + 2].position);
                bounds.Encapsulate(corners[vertex + 3].position);
            }
            bounds.Expand(0.02F);
            sizeChanged = true;
        }
        if (!sizeChanged) return;

        // The index buffer repeats the ring twice, so the living prints are
        // always one contiguous index range even when the ring wraps.
        mesh.bounds = bounds;
        // Example: with first 500 and count 20, indices 3000 to 3119 are drawn, and their
        // second-copy quads map back to slots 0 to 7.
        mesh.SetSubMesh(
            0,
            new(first * 6, count * 6, MeshTopology.Triangles)
            {
                bounds = bounds,
                firstVertex = 0,
                vertexCount = Capacity * 4,
            },
            Upload
        );
        renderer.enabled = true;
    }

    /// <summary>
    /// Gives all four corners of the slot that starts at vertex v the same white color with this
    /// alpha. The mesh sees it only when stream 1 is uploaded.
    /// </summary>
    static void SetOpacity(Int32 v, Byte alpha)
    {
        Color32 color = new(255, 255, 255, alpha);
        colors[v + 0] = color;
        colors[v + 1] = color;
        colors[v + 2] = color;
        colors[v + 3] = color;
    }

    /// <summary>
    /// Copies slots slot to slot + length - 1 into the mesh at the same offsets. Tick splits ranges
    /// so length never runs past the ring's end.
    /// </summary>
    static void UploadRange(Int32 slot, Int32 length, Boolean withColor)
    {
        // Splitting colors lets an unchanged frame leave that stream alone.
        Int32 first = slot * 4;
        Int32 count = length * 4;
        mesh.SetVertexBufferData(corners, first, first, count, 0, Upload);
        if (withColor) mesh.SetVertexBufferData(colors, first, first, count, 1, Upload);
    }

    /// <summary>
    /// Returns false and sets unavailable, before any mesh or renderer exists, if the shader, the
    /// embedded resource or the image cannot be loaded.
    /// </summary>
    static Boolean Prepare()
    {
        // Prefer the unlit particle shader; Sprites/Default is the fallback.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        Boolean universal = shader && shader.isSupported;
        if (!universal) shader = Shader.Find("Sprites/Default");
        using Stream source = typeof(SnowTrackMarks).Assembly.GetManifestResourceStream("PeakWinterEvent.SnowTrackPrints");
        if (!shader || source == null)
        {
            unavailable = true;
            WinterPlugin.Log.LogWarning("Could not load the snow track artwork.");
            return false;
        }

        using MemoryStream bytes = new();
        source.CopyTo(bytes);
        // A 2x2 placeholder with mipmaps. LoadImage replaces its size and contents and, with the
        // last argument true, makes it non-readable.
        atlas = new(2, 2, TextureFormat.RGBA32, true)
        {
            name = "Boot and palm impressions",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 2,
        };
        if (!ImageConversion.LoadImage(atlas, bytes.ToArray(), true))
        {
            UnityEngine.Object.Destroy(atlas);
            atlas = null;
            unavailable = true;
            WinterPlugin.Log.LogWarning("Could not read the snow track texture.");
            return false;
        }

        ink = new(shader)
        {
            name = "Pressed snow",
            mainTexture = atlas,
        };
        // Source blend Zero and destination OneMinusSourceAlpha make a print darken what lies
        // under it in proportion to its alpha. The fallback shader draws black instead.
        if (universal)
        {
            const UInt32 Zero = 0;
            const UInt32 OneMinusSourceAlpha = 10;
            // _Surface selects the transparent pass; depth writing is off.
            ink.SetInt("_Surface", 1);
            ink.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            ink.SetInt("_SrcBlend", (Int32)Zero);
            ink.SetInt("_DstBlend", (Int32)OneMinusSourceAlpha);
            ink.SetInt("_SrcBlendAlpha", 0);
            ink.SetInt("_DstBlendAlpha", 1);
            ink.SetInt("_ZWrite", 0);
            ink.SetOverrideTag("RenderType", "Transparent");
            ink.renderQueue = 3000;
        }
        else ink.color = Color.black;

        mesh = new() { name = "Scout tracks" };
        mesh.MarkDynamic();
        // Stream 0 interleaves position and UV to match Corner, and color sits alone in stream 1
        // so it can be uploaded separately.
        mesh.SetVertexBufferParams(
            Capacity * 4,
            new VertexAttributeDescriptor(VertexAttribute.Position),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 1)
        );

        // Quad n uses slot n % 512, giving 1024 quads and 6144 indices. The highest vertex is
        // 2047, which fits UInt16.
        UInt16[] indices = new UInt16[Capacity * 12];
        for (Int32 n = 0; n < Capacity * 2; n++)
        {
            UInt16 v = (UInt16)(n % Capacity * 4);
            Int32 i = n * 6;
            indices[i + 0] = v;
            indices[i + 1] = (UInt16)(v + 1);
            indices[i + 2] = (UInt16)(v + 2);
            indices[i + 3] = v;
            indices[i + 4] = (UInt16)(v + 2);
            indices[i + 5] = (UInt16)(v + 3);
        }
        mesh.SetIndexBufferParams(indices.Length, IndexFormat.UInt16);
        mesh.SetIndexBufferData(indices, 0, 0, indices.Length, Upload);
        mesh.subMeshCount = 1;

        root = new("Scout tracks", typeof(MeshFilter), typeof(MeshRenderer));
        renderer = root.GetComponent<MeshRenderer>();
        // Stays hidden until Tick has a live range to draw.
        renderer.enabled = false;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.sharedMaterial = ink;
        root.GetComponent<MeshFilter>().sharedMesh = mesh;
        return true;
    }

    /// <summary>
    /// Destroys every created object and empties the ring. Clearing unavailable makes the next Add
    /// try loading again.
    /// </summary>
    internal static void Clear()
    {
        if (renderer) renderer.enabled = false;
        if (root) UnityEngine.Object.Destroy(root);
        if (mesh) UnityEngine.Object.Destroy(mesh);
        if (ink) UnityEngine.Object.Destroy(ink);
        if (atlas) UnityEngine.Object.Destroy(atlas);
        root = null;
        renderer = null;
        mesh = null;
        ink = null;
        atlas = null;
        sinceTailFade = pending = count = first = 0;
        unavailable = false;
    }

    /// <summary>
    /// Field order must match vertex stream 0: a position, then a two-float UV.
    /// </summary>
    struct Corner(Vector3 p, Single u, Single v)
    {
        public Vector3 position = p;
        public Vector2 uv = new(u, v);
    }
}
