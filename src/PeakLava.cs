/*
 * Finds the lava surfaces under a volcano as boxes that reach up to their highest level, and
 * splits renderer meshes so that faces outside those boxes can draw with snow materials.
 * LavaFloodplain builds its boxes once, in its constructor, from rising rivers and from tidal
 * rivers whose animation it samples; none of its tests use a lower bound in y. LavaSnowMesh keeps
 * static per-mesh caches. WaitForSource queues unreadable meshes, Pump reads one mesh per call and
 * then resumes the renderers waiting on it, and TrySplit marks each face wet or dry against a
 * floodplain. TrySplit then returns either the original mesh with snow materials or a shared,
 * reference-counted split mesh. Split meshes are given back through Release, and Reset destroys
 * everything the caches created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

// The lava surfaces under one volcano, each kept as an area topped by its highest water level.
internal sealed class LavaFloodplain
{
    private readonly Transform volcano;
    /// <summary>
    /// Each entry is a world-space box: a lava renderer's bounds, with the top moved to the
    /// high-water level. The tests below read only the top in y and never Min.y.
    /// </summary>
    private readonly List<(Vector3 Min, Vector3 Max)> areas = new();

    internal LavaFloodplain(Transform volcano)
    {
        this.volcano = volcano;
        // Inactive children are included, so lava that is switched off now still adds an area.
        foreach (var rising in volcano.GetComponentsInChildren<LavaRising>(true))
        {
            if (rising.risingFieldType != LavaRising.RisingFieldType.RiverDeathMountain ||
                rising.lava == null || rising.topTransform == null)
            {
                continue;
            }
            foreach (var surface in rising.lava.GetComponentsInChildren<Lava>(true))
            {
                // The surface keeps its height relative to the lava root: a surface 0.5 above the
                // root, with the top marker at 20, gets a level of 20.5.
                float localY = surface.transform.position.y - rising.lava.transform.position.y;
                Add(surface, rising.topTransform.position.y + localY);
            }
        }
        // Tidal lava takes the highest level its rise-and-fall animation reaches.
        foreach (var tides in volcano.GetComponentsInChildren<LavaTides>(true))
        {
            if (!tides.TryGetComponent(out Lava lava) ||
                !tides.TryGetComponent(out Animator animator) ||
                animator.runtimeAnimatorController == null)
            {
                continue;
            }
            // Only the first clip with this name is used, and a tide without such a clip adds no
            // area.
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip != null && clip.name == "LavaRiseAndFall")
                {
                    Add(lava, HighTide(tides.transform, clip));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// False once the volcano is destroyed or inactive, or while the void biome is active; the
    /// areas themselves stay unchanged.
    /// </summary>
    internal bool Active => volcano && volcano.gameObject.activeInHierarchy &&
        !Peak.VoidBiome.VoidBiomeActive;

    internal IReadOnlyList<(Vector3 Min, Vector3 Max)> Areas => areas;

    /// <summary>
    /// Surfaces without a MeshRenderer are skipped. The first renderer found below the surface sets
    /// the x and z extent through its current bounds.
    /// </summary>
    private void Add(Lava surface, float highWater)
    {
        var renderer = surface.GetComponentInChildren<MeshRenderer>(true);
        if (!renderer)
        {
            return;
        }
        var bounds = renderer.bounds;
        var max = bounds.max;
        max.y = highWater;
        areas.Add((bounds.min, max));
    }

    /// <summary>
    /// Samples the clip on a separate hidden, inactive object, so the river's own transform is
    /// never moved.
    /// </summary>
    private static float HighTide(Transform river, AnimationClip clip)
    {
        var sampler = new GameObject("Winter tide sample", typeof(Animator))
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        sampler.SetActive(false);
        var parent = river.parent;
        // Sampling starts from the river's current height, so the result is never below where the
        // river sits now.
        float high = river.position.y;
        try
        {
            sampler.transform.localPosition = river.localPosition;
            const int samples = 4;
            // Four samples per second with both ends included. A 2.5 second clip gives steps = 10
            // and samples at 0, 0.25 … 2.5, and a zero-length clip still gets one step.
            int steps = Mathf.Max(1, Mathf.CeilToInt(clip.length * samples));
            for (int i = 0; i <= steps; i++)
            {
                clip.SampleAnimation(sampler, clip.length * i / steps);
                var local = sampler.transform.localPosition;
                // Sampled positions are local to the river's parent, so they are moved into world
                // space through it; without a parent they are used as they are.
                high = Mathf.Max(high, parent ? parent.TransformPoint(local).y : local.y);
            }
        }
        finally { UnityEngine.Object.Destroy(sampler); }
        // Rounds up to the next tenth: 12.34 becomes about 12.4, because the ceiling of 123.4 is
        // 124.
        return Mathf.Ceil(high * 10f) * .1f;
    }

    /// <summary>
    /// A point counts when it lies inside an area's x and z range and at or below its top, however
    /// far below that top it is.
    /// </summary>
    internal bool Contains(Vector3 point) => Overlaps(point, point);

    internal bool Intersects(Bounds bounds) => Overlaps(bounds.min, bounds.max);

    /// <summary>
    /// One area alone must hold the bounds in x and z, with the bounds' top at or below that area's
    /// level. Bounds spread across two touching areas do not count.
    /// </summary>
    internal bool Covers(Bounds bounds)
    {
        var min = bounds.min;
        var max = bounds.max;
        foreach (var area in areas)
        {
            if (max.y <= area.Max.y && min.x >= area.Min.x && max.x <= area.Max.x &&
                min.z >= area.Min.z && max.z <= area.Max.z)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A plain box overlap in x and z. In y, only the bottom of the tested box is compared with the
    /// area's top, and an empty area list gives false.
    /// </summary>
    private bool Overlaps(Vector3 min, Vector3 max)
    {
        foreach (var area in areas)
        {
            if (min.y <= area.Max.y && min.x <= area.Max.x && max.x >= area.Min.x &&
                min.z <= area.Max.z && max.z >= area.Min.z)
            {
                return true;
            }
        }
        return false;
    }
}

// Splits a renderer's mesh so that faces clear of the lava areas can take the snow materials.
internal static class LavaSnowMesh
{
    /// <summary>
    /// Holds the decoded geometry of one shared mesh. Faces are numbered across the submeshes in
    /// order. Template is the readable mesh the data came from: either the original itself or a
    /// copy, which Reset destroys.
    /// </summary>
    private sealed class Source
    {
        internal Mesh Template;
        internal Vector3[] Positions;
        internal int[][] Indices;
        internal int TriangleCount;
        /// <summary>
        /// Split meshes already built from this source, keyed by face mask, so that equal masks
        /// reuse one mesh.
        /// </summary>
        internal readonly Dictionary<FaceMask, Mesh> Variants = new();
    }

    /// <summary>
    /// Lets a split mesh find its source and mask again in Release and IsDryFace. References counts
    /// how many TrySplit calls handed out this mesh.
    /// </summary>
    private sealed class Variant
    {
        internal Source Source;
        internal FaceMask Mask;
        internal int References;
    }

    /// <summary>
    /// Holds one bit per face, set when the face stays native (wet). Face f sits in word f &gt;&gt;
    /// 5 at bit f &amp; 31, so face 37 is word 1, bit 5.
    /// </summary>
    private readonly struct FaceMask : IEquatable<FaceMask>
    {
        /// <summary>
        /// Only the first count words belong to the mask, because the array may be longer.
        /// </summary>
        private readonly uint[] words;
        private readonly int count;
        private readonly int hash;
        // A split that shares its source vertices differs from one that owns a copy.
        private readonly bool sharedStreams;

        internal FaceMask(uint[] words, int count, bool sharedStreams)
        {
            this.words = words;
            this.count = count;
            this.sharedStreams = sharedStreams;
            // The flag seeds the hash with 17 or 19, so masks that differ only in the flag tend to
            // hash apart; Equals still compares the flag itself.
            int current = sharedStreams ? 17 : 19;
            for (int i = 0; i < count; i++) current = current * 31 + (int)words[i];
            hash = current;
        }

        /// <summary>
        /// Copies only the used words, which detaches the key from the reused scratch bitset.
        /// </summary>
        internal FaceMask Copy()
        {
            var copy = new uint[count];
            Array.Copy(words, copy, count);
            return new FaceMask(copy, count, sharedStreams);
        }

        internal bool IsDry(int face) => (words[face >> 5] & (1u << (face & 31))) == 0;

        public bool Equals(FaceMask other)
        {
            if (count != other.count || hash != other.hash || sharedStreams != other.sharedStreams) return false;
            for (int i = 0; i < count; i++) if (words[i] != other.words[i]) return false;
            return true;
        }
        public override bool Equals(object other) => other is FaceMask mask && Equals(mask);
        public override int GetHashCode() => hash;
    }

    // Sources are read once per shared mesh; instances with the same face mask share one split mesh.
    private static readonly Dictionary<Mesh, Source> sources = new();
    /// <summary>
    /// Holds the renderers waiting on each unreadable mesh. A mesh is in this map exactly while it
    /// is in toRead.
    /// </summary>
    private static readonly Dictionary<Mesh, HashSet<MeshRenderer>> waiting = new();
    private static readonly Queue<Mesh> toRead = new();
    private static readonly Dictionary<Mesh, Variant> variants = new();
    /// <summary>
    /// Per-vertex scratch arrays shared by every split; their contents are valid only during one
    /// TrySplit call.
    /// </summary>
    private static Vector3[] worldPositions = Array.Empty<Vector3>();
    private static byte[] outcodes = Array.Empty<byte>();
    /// <summary>
    /// Each of the five clip planes adds at most one vertex to a triangle, so eight points is the
    /// most a clip can produce, and ten fits.
    /// </summary>
    private static readonly Vector3[] clipA = new Vector3[10];
    private static readonly Vector3[] clipB = new Vector3[10];
    /// <summary>
    /// Wet-face bitset for the current split. TrySplit fills it, and Partition reads it during the
    /// Split that follows.
    /// </summary>
    private static uint[] wetFaces = Array.Empty<uint>();
    private static int[] splitIndices = Array.Empty<int>();

    private static WinterAssets.MeshReadback readback;
    private static double readStarted;
    /// <summary>
    /// Once set, every later read in Pump is synchronous until Reset.
    /// </summary>
    private static bool useFallback;

    // Unreadable meshes are queued for reading; their renderers resume once the source is ready.
    internal static bool WaitForSource(MeshRenderer renderer, int slots)
    {
        // Returns false whenever the renderer can go on at once. Static batches and meshes without
        // a filter are never split, readable meshes are read on demand in TrySplit, and a cached
        // entry, null or not, is final.
        if (renderer.isPartOfStaticBatch || !renderer.TryGetComponent(out MeshFilter filter)) return false;
        var mesh = filter.sharedMesh;
        if (!mesh || mesh.isReadable || mesh.subMeshCount != slots || sources.ContainsKey(mesh)) return false;
        if (!waiting.TryGetValue(mesh, out var renderers))
        {
            for (int i = 0; i < slots; i++)
            {
                if (mesh.GetTopology(i) != MeshTopology.Triangles)
                {
                    // A null entry marks the mesh as never splittable, so later calls and TrySplit
                    // stop at once.
                    sources[mesh] = null;
                    return false;
                }
            }
            // The first renderer for a mesh queues it, and later ones only join the set; a
            // renderer added twice is kept once.
            waiting.Add(mesh, renderers = new HashSet<MeshRenderer>());
            toRead.Enqueue(mesh);
        }
        renderers.Add(renderer);
        return true;
    }

    // One readback at a time avoids retaining many transient vertex buffers in the player's heap.
    // A readback that takes longer than five seconds switches to the synchronous copy.
    internal static void Pump(Action<MeshRenderer> resume)
    {
        // Only the head of the queue is handled per call, and it stays queued while its readback
        // is still running.
        if (toRead.Count == 0) return;
        var mesh = toRead.Peek();
        if (mesh && !useFallback && SystemInfo.supportsAsyncGPUReadback)
        {
            if (readback == null)
            {
                readStarted = Time.realtimeSinceStartupAsDouble;
                readback = new WinterAssets.MeshReadback(mesh);
            }
            if (!readback.Done)
            {
                // The limit is five seconds of real time, counted from the call that started the
                // readback.
                if (Time.realtimeSinceStartupAsDouble - readStarted < 5d) return;
                useFallback = true;
            }
            var copy = readback.Finish(mesh);
            readback = null;
            // A readback copy that fails to decode leaves no entry in sources, so the synchronous
            // read below tries again.
            var decoded = copy ? Decode(mesh, copy) : null;
            if (decoded != null) sources[mesh] = decoded;
        }
        // Whatever this read returns is stored, null included, so a mesh that cannot be read is
        // never queued again.
        if (mesh && !sources.ContainsKey(mesh)) sources[mesh] = ReadSource(mesh);
        // A readback is still open here only when its mesh was destroyed while it ran, and it is
        // cancelled before moving on.
        readback?.Cancel();
        readback = null;
        toRead.Dequeue();
        var waiters = waiting[mesh];
        waiting.Remove(mesh);
        // Renderers destroyed while waiting are skipped.
        foreach (var renderer in waiters) { if (renderer) resume(renderer); }
    }

    /// <summary>
    /// Returns false when nothing should change. On true, splitMesh is either originalMesh with
    /// materials set to snow, or a cached split whose materials are the native ones followed by the
    /// snow ones. Each split handed out holds one reference, which Release gives back.
    /// sharedVertices is set only for a split that shares the original's positions.
    /// </summary>
    internal static bool TrySplit(MeshRenderer renderer, LavaFloodplain lava, Material[] native,
        Material[] snow, out Mesh originalMesh, out Mesh splitMesh, out Material[] materials,
        out Mesh sharedVertices)
    {
        originalMesh = null;
        splitMesh = null;
        materials = null;
        sharedVertices = null;
        if (renderer.isPartOfStaticBatch || !renderer.TryGetComponent(out MeshFilter filter)) return false;
        originalMesh = filter.sharedMesh;
        if (!originalMesh || originalMesh.subMeshCount != native.Length || native.Length != snow.Length) return false;
        // Readable meshes, and unreadable ones that never went through WaitForSource, are read
        // synchronously here.
        if (!sources.TryGetValue(originalMesh, out var source))
        {
            source = ReadSource(originalMesh);
            sources.Add(originalMesh, source);
        }
        if (source == null) return false;
        // The face bitset is rebuilt from scratch for every split.
        int wetWordLength = (source.TriangleCount + 31) >> 5;
        if (wetFaces.Length < wetWordLength) wetFaces = new uint[wetWordLength];
        else Array.Clear(wetFaces, 0, wetWordLength);
        // Scratch buffers grow with the largest mesh seen and are reused.
        if (outcodes.Length < source.Positions.Length)
        {
            outcodes = new byte[source.Positions.Length]; worldPositions = new Vector3[source.Positions.Length];
        }
        Matrix4x4 localToWorld = renderer.localToWorldMatrix;
        Bounds rendererBounds = renderer.bounds;
        for (int i = 0; i < source.Positions.Length; i++)
            worldPositions[i] = localToWorld.MultiplyPoint3x4(source.Positions[i]);
        foreach (var area in lava.Areas)
        {
            // Areas that the renderer's bounds cannot reach are skipped without touching the
            // vertices, using the same rule as Overlaps.
            if (rendererBounds.min.y > area.Max.y || rendererBounds.max.x < area.Min.x ||
                rendererBounds.min.x > area.Max.x || rendererBounds.max.z < area.Min.z ||
                rendererBounds.min.z > area.Max.z) continue;
            for (int i = 0; i < source.Positions.Length; i++)
            {
                var p = worldPositions[i];
                // Outcode bits: 1 means above the top, 2 and 4 mean past the low and high x sides,
                // 8 and 16 mean past the low and high z sides. A code of 0 means inside the area
                // at any depth.
                int code = p.y > area.Max.y ? 1 : 0;
                if (p.x < area.Min.x) code |= 2;
                if (p.x > area.Max.x) code |= 4;
                if (p.z < area.Min.z) code |= 8;
                if (p.z > area.Max.z) code |= 16;
                outcodes[i] = (byte)code;
            }
            int face = 0;
            foreach (var indices in source.Indices)
            {
                for (int j = 0; j < indices.Length; j += 3, face++)
                {
                    int a = outcodes[indices[j]], b = outcodes[indices[j + 1]], c = outcodes[indices[j + 2]];
                    // A face is wet if any corner is inside. If all three corners lie past one
                    // shared side, for example all carry bit 1 because they are above the top, the
                    // face cannot touch the area and no clip is needed. Otherwise the clip
                    // decides.
                    if (a == 0 || b == 0 || c == 0 || ((a & b & c) == 0 &&
                        TouchesLava(worldPositions[indices[j]], worldPositions[indices[j + 1]],
                            worldPositions[indices[j + 2]], area.Min, area.Max)))
                    {
                        // Bits build up across areas, so a face that is wet in any area stays wet.
                        wetFaces[face >> 5] |= 1u << (face & 31);
                    }
                }
            }
        }
        // A submesh whose snow material is its native one stays native as a whole.
        bool anyDry = false, anyWet = false;
        int first = 0;
        for (int i = 0; i < native.Length; i++)
        {
            // Submesh i covers faces first up to end, because the face numbers run on from the
            // previous submesh.
            int end = first + source.Indices[i].Length / 3;
            bool eligible = native[i] != snow[i];
            while (first < end)
            {
                int word = first & 31;
                int count = Math.Min(32 - word, end - first);
                // Makes a mask of count bits starting at bit word. For first = 30 and end = 40,
                // the first pass covers bits 30 and 31 (0xC0000000) and the second covers bits 0
                // to 7 (0xFF) of the next word.
                uint mask = uint.MaxValue >> (32 - count) << word;
                ref uint wetWord = ref wetFaces[first >> 5];
                // Faces of ineligible submeshes are forced wet, so they stay in the native slot
                // and never affect anyDry or anyWet.
                if (!eligible) wetWord |= mask;
                else
                {
                    uint existing = wetWord & mask;
                    anyDry |= existing != mask;
                    anyWet |= existing != 0;
                }
                first += count;
            }
        }
        // No eligible face is dry, which includes the case where every submesh is ineligible, so
        // nothing would draw with snow.
        if (!anyDry) return false;
        if (!anyWet)
        {
            // Every eligible face is clear of the lava: the original mesh draws with the snow materials.
            splitMesh = originalMesh;
            // Ineligible submeshes have a snow material equal to their native one, so the snow
            // array leaves them unchanged.
            materials = snow;
            return true;
        }
        // Without additional vertex streams the split mesh can share the original's vertices.
        bool shareStreams = !renderer.additionalVertexStreams;
        if (shareStreams) sharedVertices = originalMesh;
        // The key still wraps the live scratch bitset, so it is fit only for the lookup until it
        // is copied.
        var key = new FaceMask(wetFaces, wetWordLength, shareStreams);
        if (source.Variants.TryGetValue(key, out splitMesh)) variants[splitMesh].References++;
        else
        {
            // The stored key owns its words, since the shared bitset is reused by the next split.
            key = key.Copy();
            splitMesh = Split(source, shareStreams);
            source.Variants.Add(key, splitMesh);
            variants.Add(splitMesh, new Variant { Mask = key, Source = source, References = 1 });
        }
        // Slot i draws the wet faces with native[i] and slot i + n draws the dry faces with
        // snow[i], matching the layout Split builds.
        materials = new Material[native.Length * 2];
        Array.Copy(native, materials, native.Length);
        Array.Copy(snow, 0, materials, native.Length, native.Length);
        return true;
    }

    // Sutherland-Hodgman clip of a triangle against the lava area's top and its four sides.
    private static bool TouchesLava(Vector3 a, Vector3 b, Vector3 c, Vector3 min, Vector3 max)
    {
        // Clips against the top and the four sides, swapping the two buffers after each plane, and
        // stops early once the polygon is empty.
        var current = clipA; var scratch = clipB;
        current[0] = a; current[1] = b; current[2] = c;
        int count = 3;
        for (int plane = 0; plane < 5 && count > 0; plane++)
        {
            var previous = current[count - 1];
            float previousDistance = DistanceToPlane(previous, plane, min, max);
            int output = 0;
            for (int i = 0; i < count; i++)
            {
                var point = current[i];
                float distance = DistanceToPlane(point, plane, min, max);
                // An edge crossing the plane adds its crossing point: a previous distance of 2 and
                // a current distance of -1 give t = 2/3 of the way from previous to point.
                if ((distance > 0 && previousDistance < 0) || (distance < 0 && previousDistance > 0))
                    scratch[output++] = Vector3.LerpUnclamped(previous, point, previousDistance / (previousDistance - distance));
                // Points on a plane count as inside, so a triangle that meets the boundary only at
                // an edge or a point can still count as touching.
                if (distance >= 0) scratch[output++] = point;
                previous = point; previousDistance = distance;
            }
            count = output;
            (current, scratch) = (scratch, current);
        }
        return count != 0;
    }

    /// <summary>
    /// The distance is positive inside the area for every plane. There is no bottom plane, matching
    /// the outcodes.
    /// </summary>
    private static float DistanceToPlane(Vector3 v, int plane, Vector3 min, Vector3 max) =>
        plane switch { 0 => max.y - v.y, 1 => v.x - min.x, 2 => max.x - v.x, 3 => v.z - min.z, _ => max.z - v.z };

    // Each submesh becomes two: its native faces keep the slot, the rest move to a snow slot
    // placed after all native ones.
    private static Mesh Split(Source source, bool share)
    {
        var template = source.Template;
        // A shared split starts empty and receives only the positions, while Instantiate copies
        // all of the template's vertex data.
        var mesh = share ? new Mesh() : UnityEngine.Object.Instantiate(template);
        // Vertices past 65535 need 32-bit indices, set before the positions so they are accepted.
        mesh.indexFormat = source.Positions.Length > ushort.MaxValue ? IndexFormat.UInt32 : template.indexFormat;
        // Share the immutable positions; only these derived terrain indices are duplicated.
        if (share) mesh.vertices = source.Positions;
        mesh.name = template.name + " (winter waterline)";
        mesh.hideFlags = HideFlags.DontSave;
        // Slots n to 2n - 1 hold the dry faces of submeshes 0 to n - 1.
        mesh.subMeshCount = source.Indices.Length * 2;
        int face = 0;
        for (int sub = 0; sub < source.Indices.Length; sub++)
        {
            var indices = source.Indices[sub];
            // Partition puts the wet faces first and the dry ones after them, so wet is both the
            // wet length and the start of the dry run.
            var split = Partition(indices, face, out int wet);
            // The shared split buffer can be longer than this submesh.
            mesh.SetIndices(split, 0, wet, MeshTopology.Triangles, sub, false);
            mesh.SetIndices(split, wet, indices.Length - wet, MeshTopology.Triangles, sub + source.Indices.Length, false);
            face += indices.Length / 3;
        }
        // The bounds come from the template, because SetIndices was called without recalculating
        // them.
        mesh.bounds = template.bounds;
        // Marks the mesh no longer readable and frees its CPU copy, so IsDryFace works from the
        // cached mask, not from the mesh.
        mesh.UploadMeshData(true);
        return mesh;
    }

    // Faces are copied in runs of up to 32 per bitset word. A submesh that lies wholly on one
    // side returns its original array without a copy.
    private static int[] Partition(int[] indices, int face, out int wetCount)
    {
        // face is the global number of this submesh's first face.
        int faceEnd = face + indices.Length / 3;
        wetCount = 0;
        int dry = 0;
        int startFace = face;
        while (startFace < faceEnd)
        {
            int word = startFace & 31;
            int count = Math.Min(32 - word, faceEnd - startFace);
            // bits holds this run's flags shifted down to bit 0; a run that is all wet or all dry
            // skips the bit count.
            uint mask = uint.MaxValue >> (32 - count), bits = (wetFaces[startFace >> 5] >> word) & mask;
            if (bits == mask) wetCount += count;
            else if (bits != 0)
            {
                bits -= (bits >> 1) & 0x55555555; bits = (bits & 0x33333333) + ((bits >> 2) & 0x33333333);
                // This counts the set bits in parallel. For example, bits = 0b1011 adds 3.
                wetCount += (int)((((bits + (bits >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24);
            }
            startFace += count;
        }
        wetCount *= 3;
        // When every face or no face is wet, the original array is returned and Split takes one
        // empty slice of it.
        if (wetCount == 0 || wetCount == indices.Length) return indices;
        if (splitIndices.Length < indices.Length)
            splitIndices = new int[Math.Max(splitIndices.Length < 1 << 30 ? splitIndices.Length << 1 : indices.Length, indices.Length)];
        int wet = 0;
        // Wet indices fill from 0 and dry ones from wetCount, so the two runs end up back to back.
        dry = wetCount;
        int remaining = 0;
        while (remaining < indices.Length)
        {
            int word = face & 31;
            // Runs stay aligned to bitset words: count is the number of faces left in this word or
            // in the submesh, whichever is smaller.
            int count = Math.Min(32 - word, (indices.Length - remaining) / 3);
            uint mask = uint.MaxValue >> (32 - count), bits = (wetFaces[face >> 5] >> word) & mask;
            face += count;
            int next = remaining + count * 3;
            if (bits == 0) { Array.Copy(indices, remaining, splitIndices, dry, count * 3); dry += count * 3; remaining = next; continue; }
            if (bits == mask) { Array.Copy(indices, remaining, splitIndices, wet, count * 3); wet += count * 3; remaining = next; continue; }
            // Mixed runs go face by face, shifting bits so that bit 0 is always the current face.
            while (remaining < next)
            {
                bool faceWet = (bits & 1) != 0;
                int output = faceWet ? wet : dry;
                splitIndices[output] = indices[remaining];
                splitIndices[output + 1] = indices[remaining + 1];
                splitIndices[output + 2] = indices[remaining + 2];
                if (faceWet) wet += 3; else dry += 3;
                remaining += 3;
                bits >>= 1;
            }
        }
        return splitIndices;
    }

    private static Source ReadSource(Mesh original)
    {
        // Any submesh that is not made of triangles makes the mesh unsplittable.
        for (int i = 0; i < original.subMeshCount; i++)
            if (original.GetTopology(i) != MeshTopology.Triangles) return null;
        Mesh copy = null;
        try
        {
            // A readable mesh serves as its own template; otherwise a copy of its render buffers
            // becomes the source's template.
            copy = original.isReadable ? original : WinterAssets.CopyRenderBuffers(original);
            return Decode(original, copy);
        }
        catch (Exception exception)
        {
            // The copy is destroyed only when it is not the original.
            if (copy && copy != original) UnityEngine.Object.Destroy(copy);
            WinterPlugin.Log.LogWarning($"Could not read the waterline geometry for {original.name}: {exception.Message}");
            return null;
        }
    }

    private static Source Decode(Mesh original, Mesh template)
    {
        try
        {
            var source = new Source { Template = template, Positions = template.vertices, Indices = new int[template.subMeshCount][] };
            for (int i = 0; i < source.Indices.Length; i++)
            {
                source.Indices[i] = template.GetIndices(i);
                int count = source.Indices[i].Length;
                // Index counts must be whole triangles, because faces are numbered as index / 3.
                if (count % 3 != 0) throw new InvalidOperationException($"Submesh {i} has an incomplete triangle.");
                source.TriangleCount += count / 3;
            }
            return source;
        }
        catch (Exception exception)
        {
            if (template && template != original) UnityEngine.Object.Destroy(template);
            WinterPlugin.Log.LogWarning($"Could not read the waterline geometry for {original.name}: {exception.Message}");
            return null;
        }
    }

    // Faces of a mesh that is not a known split are never reported as dry.
    internal static bool IsDryFace(Mesh mesh, int face) =>
        variants.TryGetValue(mesh, out var variant) && (uint)face < (uint)variant.Source.TriangleCount && variant.Mask.IsDry(face);

    internal static void Release(Mesh mesh)
    {
        // Meshes not built here, such as an original returned by TrySplit, are ignored. A split is
        // destroyed only when its last reference is released.
        if (!mesh || !variants.TryGetValue(mesh, out var variant) || --variant.References > 0) return;
        variant.Source.Variants.Remove(variant.Mask);
        variants.Remove(mesh); UnityEngine.Object.Destroy(mesh);
    }

    internal static void Reset()
    {
        // Renderers still waiting are dropped without being resumed.
        readback?.Cancel(); readback = null;
        useFallback = false;
        toRead.Clear(); waiting.Clear();
        // Every split mesh is destroyed whatever its reference count, including meshes handed out
        // earlier.
        foreach (var mesh in variants.Keys) UnityEngine.Object.Destroy(mesh);
        variants.Clear();
        foreach (var pair in sources)
            if (pair.Value != null && pair.Value.Template != pair.Key) UnityEngine.Object.Destroy(pair.Value.Template);
        sources.Clear();
        // The split index buffer is released, while the other scratch arrays keep their size.
        splitIndices = Array.Empty<int>();
    }
}
