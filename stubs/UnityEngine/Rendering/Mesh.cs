// Stand-in for Unity's Mesh, written from the plugin's calls: not the engine. Vertex channels are kept as floats and packed to
// (or unpacked from) vertex-buffer bytes by the layout; indices are one buffer cut into submeshes. Stored arrays are replaced,
// never changed in place, so a memberwise copy of a mesh is independent of its original.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Each vertex channel is a float array in a 14-slot table indexed by VertexAttribute, and layout
/// records each channel's dimension, format and stream, sorted by stream and then by attribute. The
/// array setters go through SetChannel, which checks the element count against the vertex count,
/// updates layout and stores a new array. SetIndices rebuilds the whole index buffer so that the
/// submeshes lie one after another, then refreshes their bounds and vertex ranges. The byte-level
/// buffer setters pack the current floats with Pack, copy the caller's bytes over them and unpack
/// the result, so values in low-precision formats come back rounded. SkinInto writes a skinned copy
/// of the mesh into another mesh.
/// </summary>
public sealed class Mesh : Object
{
    float[][] data = new float[14][];
    VertexAttributeDescriptor[] layout = Array.Empty<VertexAttributeDescriptor>();
    int count;
    int[] idx = Array.Empty<int>();
    SubMeshDescriptor[] subs = { new SubMeshDescriptor(0, 0) };
    IndexFormat ifmt;
    Bounds box;
    Matrix4x4[] binds = Array.Empty<Matrix4x4>();
    bool readable = true;

    public int vertexCount => count;
    public bool isReadable => readable;
    public Bounds bounds { get => box; set => box = value; }
    public IndexFormat indexFormat { get => ifmt; set => ifmt = value; }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
    /// <summary>
    /// Does nothing here; in Unity this only hints that the buffers will change often.
    /// </summary>
    public void MarkDynamic() {}
    /// <summary>
    /// Only isReadable changes here: the vertex and index arrays stay in memory, whereas Unity
    /// frees the CPU copy when markNoLongerReadable is true.
    /// </summary>
    public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
    public void Clear(bool keepVertexLayout = true)
    {
        count = 0; idx = Array.Empty<int>(); subs = new[] { new SubMeshDescriptor(0, 0) }; box = default;
        if (!keepVertexLayout) layout = Array.Empty<VertexAttributeDescriptor>();
        var d = new float[14][];
        foreach (var a in layout) d[(int)a.attribute] = Array.Empty<float>();
        data = d;
    }

    // ---- vertex channels ----
    int Find(VertexAttribute a) => Array.FindIndex(layout, d => d.attribute == a);
    int Dim(VertexAttribute a) { int i = Find(a); return i < 0 ? 0 : layout[i].dimension; }
    bool CanRead(string what)
    {
        if (readable) return true;
        Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
        return false;
    }
    float[] Channel(VertexAttribute a, int dim, string what)
    {
        if (!CanRead(what)) return null;
        var s = data[(int)a];
        int d = Dim(a);
        return s == null || d == dim ? s : Conv(s, d, dim);
    }
    static float[] Conv(float[] s, int from, int to)
    {
        int n = s.Length / from;
        var r = new float[n * to];
        for (int i = 0; i < n; i++) for (int c = 0; c < Math.Min(from, to); c++) r[i * to + c] = s[i * from + c];
        return r;
    }
    void Store(VertexAttribute a, float[] values)
    {
        var d = (float[][])data.Clone();
        d[(int)a] = values;
        data = d;
    }
    void SetLayout(List<VertexAttributeDescriptor> l)
    {
        l.Sort((p, q) => p.stream != q.stream ? p.stream.CompareTo(q.stream) : p.attribute.CompareTo(q.attribute));
        layout = l.ToArray();
    }
    // Puts one channel of n elements of dim floats; a new position count resizes the other channels.
    void SetChannel(VertexAttribute a, int dim, VertexAttributeFormat format, float[] values, string what)
    {
        int n = values.Length / dim;
        // 16-bit indices reach 65535 vertices at most: more positions are refused, as the engine does.
        if (a == VertexAttribute.Position && n > ushort.MaxValue && ifmt == IndexFormat.UInt16)
        {
            Debug.LogError($"Mesh.{what} is too large. A mesh with 16-bit indices may not have more than 65535 vertices.");
            return;
        }
        if (a == VertexAttribute.Position) { if (n != count) Resize(n); }
        else if (n != count && n != 0)
        {
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return;
        }
        var l = new List<VertexAttributeDescriptor>(layout);
        int i = Find(a);
        if (n == 0 && a != VertexAttribute.Position)
        {
            if (i >= 0) { l.RemoveAt(i); SetLayout(l); Store(a, null); }
            return;
        }
        if (i < 0) l.Add(new VertexAttributeDescriptor(a, format, dim));
        else l[i] = new VertexAttributeDescriptor(a, l[i].dimension == dim ? l[i].format : format, dim, l[i].stream);
        SetLayout(l);
        Store(a, values);
    }
    void Resize(int n)
    {
        var d = new float[14][];
        foreach (var a in layout)
        {
            var s = data[(int)a.attribute] ?? Array.Empty<float>();
            var r = new float[n * a.dimension];
            Array.Copy(s, r, Math.Min(s.Length, r.Length));
            d[(int)a.attribute] = r;
        }
        data = d;
        count = n;
    }

    static float[] F<T>(IReadOnlyList<T> v, int d, Action<T, float[], int> put)
    {
        var r = new float[v.Count * d];
        for (int i = 0; i < v.Count; i++) put(v[i], r, i * d);
        return r;
    }
    static float[] F2(IReadOnlyList<Vector2> v) => F(v, 2, (p, r, o) => { r[o] = p.x; r[o + 1] = p.y; });
    static float[] F3(IReadOnlyList<Vector3> v) => F(v, 3, (p, r, o) => { r[o] = p.x; r[o + 1] = p.y; r[o + 2] = p.z; });
    static float[] F4(IReadOnlyList<Vector4> v) => F(v, 4, (p, r, o) => { r[o] = p.x; r[o + 1] = p.y; r[o + 2] = p.z; r[o + 3] = p.w; });
    static float[] F32(IReadOnlyList<Color32> v) => F(v, 4, (p, r, o) => { r[o] = p.r / 255f; r[o + 1] = p.g / 255f; r[o + 2] = p.b / 255f; r[o + 3] = p.a / 255f; });
    static T[] Out<T>(float[] f, int d, Func<float[], int, T> make)
    {
        if (f == null) return Array.Empty<T>();
        var r = new T[f.Length / d];
        for (int i = 0; i < r.Length; i++) r[i] = make(f, i * d);
        return r;
    }
    static Vector2[] V2(float[] f) => Out(f, 2, (a, o) => new Vector2(a[o], a[o + 1]));
    static Vector3[] V3(float[] f) => Out(f, 3, (a, o) => new Vector3(a[o], a[o + 1], a[o + 2]));
    static Vector4[] V4(float[] f) => Out(f, 4, (a, o) => new Vector4(a[o], a[o + 1], a[o + 2], a[o + 3]));
    static byte B(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
    static Color32[] V32(float[] f) => Out(f, 4, (a, o) => new Color32(B(a[o]), B(a[o + 1]), B(a[o + 2]), B(a[o + 3])));
    static void Fill<T>(List<T> list, T[] items) { list.Clear(); list.AddRange(items); }
    const VertexAttributeFormat F32f = VertexAttributeFormat.Float32;

    public Vector3[] vertices { get => V3(Channel(VertexAttribute.Position, 3, "vertices")); set => SetChannel(VertexAttribute.Position, 3, F32f, F3(value), "vertices"); }
    public Vector3[] normals { get => V3(Channel(VertexAttribute.Normal, 3, "normals")); set => SetChannel(VertexAttribute.Normal, 3, F32f, F3(value), "normals"); }
    public Vector4[] tangents { get => V4(Channel(VertexAttribute.Tangent, 4, "tangents")); set => SetChannel(VertexAttribute.Tangent, 4, F32f, F4(value), "tangents"); }
    public Color32[] colors32 { get => V32(Channel(VertexAttribute.Color, 4, "colors")); set => SetChannel(VertexAttribute.Color, 4, VertexAttributeFormat.UNorm8, F32(value), "colors"); }
    Vector2[] UV(int c) => V2(Channel(VertexAttribute.TexCoord0 + c, 2, "uv"));
    void UV(int c, IReadOnlyList<Vector2> v) => SetChannel(VertexAttribute.TexCoord0 + c, 2, F32f, F2(v), "uv");
    public Vector2[] uv { get => UV(0); set => UV(0, value); }
    public BoneWeight[] boneWeights
    {
        get
        {
            var w = Channel(VertexAttribute.BlendWeight, 4, "boneWeights");
            var j = Channel(VertexAttribute.BlendIndices, 4, "boneWeights") ?? new float[w?.Length ?? 0];
            return Out(w, 4, (a, o) => new BoneWeight { weight0 = a[o], weight1 = a[o + 1], weight2 = a[o + 2], weight3 = a[o + 3],
                boneIndex0 = (int)j[o], boneIndex1 = (int)j[o + 1], boneIndex2 = (int)j[o + 2], boneIndex3 = (int)j[o + 3] });
        }
        set
        {
            SetChannel(VertexAttribute.BlendWeight, 4, F32f, F(value, 4, (b, r, o) => { r[o] = b.weight0; r[o + 1] = b.weight1; r[o + 2] = b.weight2; r[o + 3] = b.weight3; }), "boneWeights");
            SetChannel(VertexAttribute.BlendIndices, 4, VertexAttributeFormat.UInt32, F(value, 4, (b, r, o) => { r[o] = b.boneIndex0; r[o + 1] = b.boneIndex1; r[o + 2] = b.boneIndex2; r[o + 3] = b.boneIndex3; }), "boneWeights");
        }
    }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
    public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
    public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
    public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => UV(channel, uvs);
    public void SetUVs(int channel, List<Vector4> uvs) => SetChannel(VertexAttribute.TexCoord0 + channel, 4, F32f, F4(uvs), "uv");
    public void GetVertices(List<Vector3> vertices) => Fill(vertices, this.vertices);
    public void GetNormals(List<Vector3> normals) => Fill(normals, this.normals);
    public void GetTangents(List<Vector4> tangents) => Fill(tangents, this.tangents);
    public void GetColors(List<Color32> colors) => Fill(colors, colors32);
    public void GetUVs(int channel, List<Vector4> uvs) => Fill(uvs, V4(Channel(VertexAttribute.TexCoord0 + channel, 4, "uv")));

    // ---- indices and submeshes ----
    public int subMeshCount
    {
        get => subs.Length;
        set
        {
            var s = new SubMeshDescriptor[Math.Max(0, value)];
            for (int i = 0; i < s.Length; i++) s[i] = i < subs.Length ? subs[i] : new SubMeshDescriptor(idx.Length, 0);
            subs = s;
        }
    }
    public SubMeshDescriptor GetSubMesh(int index) => subs[index];
    public MeshTopology GetTopology(int submesh) => subs[submesh].topology;
    public uint GetIndexCount(int submesh) => (uint)subs[submesh].indexCount;
    int[] Part(int sub, bool withBase)
    {
        var d = subs[sub];
        var r = new int[d.indexCount];
        for (int i = 0; i < r.Length; i++) r[i] = idx[d.indexStart + i] + (withBase ? d.baseVertex : 0);
        return r;
    }
    public int[] GetIndices(int submesh, bool applyBaseVertex = true) => CanRead("indices") ? Part(submesh, applyBaseVertex) : Array.Empty<int>();
    public int[] GetTriangles(int submesh, bool applyBaseVertex = true) =>
        subs[submesh].topology == MeshTopology.Triangles ? GetIndices(submesh, applyBaseVertex) : Array.Empty<int>();
    // For colliders (the physics stand-in): the positions and all triangles, whatever isReadable says.
    internal Vector3[] Points => V3(data[(int)VertexAttribute.Position]);
    internal int[] Triangles
    {
        get
        {
            var all = new List<int>();
            for (int s = 0; s < subs.Length; s++) if (subs[s].topology == MeshTopology.Triangles) all.AddRange(Part(s, true));
            return all.ToArray();
        }
    }
    public int[] triangles
    {
        get => CanRead("triangles") ? Triangles : Array.Empty<int>();
        set { subMeshCount = 1; SetIndices(value, 0, value.Length, MeshTopology.Triangles, 0, true, 0); }
    }
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, 0, triangles.Length, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
    // The submesh's range is replaced and the index buffer is laid out again, submesh after submesh.
    public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
        if (indicesStart < 0 || indicesLength < 0 || indicesStart + indicesLength > indices.Length) throw new ArgumentOutOfRangeException(nameof(indicesLength));
        if (topology == MeshTopology.Triangles && indicesLength % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
        for (int i = indicesStart; i < indicesStart + indicesLength; i++)
            if (indices[i] + baseVertex < 0 || indices[i] + baseVertex >= count || ifmt == IndexFormat.UInt16 && indices[i] > 65535)
            { Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {indicesLength}, VertexCount: {count}"); return; }
        var all = new List<int>();
        var s = (SubMeshDescriptor[])subs.Clone();
        for (int j = 0; j < s.Length; j++)
        {
            int start = all.Count;
            if (j == submesh) { all.AddRange(new ArraySegment<int>(indices, indicesStart, indicesLength)); s[j].topology = topology; s[j].baseVertex = baseVertex; }
            else all.AddRange(new ArraySegment<int>(idx, s[j].indexStart, s[j].indexCount));
            s[j].indexStart = start;
            s[j].indexCount = all.Count - start;
        }
        idx = all.ToArray();
        subs = s;
        SubBounds(submesh);
        if (calculateBounds) RecalculateBounds();
    }
    public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        if (index < 0 || index >= subs.Length) throw new IndexOutOfRangeException($"Specified submesh ({index}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({subs.Length}).");
        if ((flags & MeshUpdateFlags.DontValidateIndices) == 0 && (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > idx.Length))
            throw new ArgumentException($"SubMesh index data range ({desc.indexStart}+{desc.indexCount}) is out of bounds of the index buffer ({idx.Length}).");
        var s = (SubMeshDescriptor[])subs.Clone();
        s[index] = desc;
        subs = s;
        if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) { SubBounds(index); RecalculateBounds(); }
    }
    public void SetSubMeshes(SubMeshDescriptor[] desc, int start, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        subMeshCount = count;
        for (int i = 0; i < count; i++) SetSubMesh(i, desc[start + i], flags);
    }

    // ---- derived data ----
    static Bounds Box(float[] p, IEnumerable<int> which)
    {
        Vector3 min = default, max = default;
        bool any = false;
        foreach (int i in which)
        {
            var v = new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
            if (!any) { min = max = v; any = true; }
            else { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        }
        return new Bounds((min + max) * .5f, max - min);
    }
    IEnumerable<int> Used(int sub)
    {
        var d = subs[sub];
        for (int i = 0; i < d.indexCount; i++)
        {
            int v = idx[d.indexStart + i] + d.baseVertex;
            if (v >= 0 && v < count) yield return v;
        }
    }
    void SubBounds(int sub)
    {
        var p = data[(int)VertexAttribute.Position] ?? Array.Empty<float>();
        int lo = int.MaxValue, hi = -1;
        foreach (int v in Used(sub)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        var s = (SubMeshDescriptor[])subs.Clone();
        s[sub].bounds = Box(p, Used(sub));
        s[sub].firstVertex = hi < 0 ? 0 : lo;
        s[sub].vertexCount = hi < 0 ? 0 : hi - lo + 1;
        subs = s;
    }
    public void RecalculateBounds(MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        var p = data[(int)VertexAttribute.Position] ?? Array.Empty<float>();
        var all = new int[count];
        for (int i = 0; i < count; i++) all[i] = i;
        box = Box(p, all);
        for (int s = 0; s < subs.Length; s++) SubBounds(s);
    }
    // Each vertex gets the normalized sum of the (area-weighted) normals of the triangles that index it.
    public void RecalculateNormals(MeshUpdateFlags flags = MeshUpdateFlags.Default)
    {
        var p = data[(int)VertexAttribute.Position] ?? Array.Empty<float>();
        var n = new Vector3[count];
        Vector3 P(int i) => new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
        for (int s = 0; s < subs.Length; s++)
        {
            if (subs[s].topology != MeshTopology.Triangles) continue;
            var t = Part(s, true);
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(P(t[i + 1]) - P(t[i]), P(t[i + 2]) - P(t[i]));
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
        }
        for (int i = 0; i < count; i++) n[i] = n[i].normalized;
        SetChannel(VertexAttribute.Normal, 3, F32f, F3(n), "normals");
    }

    // ---- for SkinnedMeshRenderer.BakeMesh ----
    internal Matrix4x4[] BindPoses() => binds;
    // Blends each vertex by its bone weights through the given bone matrices (unweighted vertices stay put).
    internal void SkinInto(Mesh dst, Matrix4x4[] bones)
    {
        float[] w = data[(int)VertexAttribute.BlendWeight], j = data[(int)VertexAttribute.BlendIndices];
        float[] Blend(VertexAttribute a, bool point)
        {
            var s = data[(int)a];
            if (s == null) return null;
            int d = Dim(a);
            var r = (float[])s.Clone();
            for (int i = 0; i < count; i++)
            {
                var v = new Vector3(s[i * d], s[i * d + 1], s[i * d + 2]);
                Vector3 sum = default;
                float total = 0;
                for (int k = 0; w != null && k < 4; k++)
                {
                    float wt = w[i * 4 + k];
                    int b = (int)j[i * 4 + k];
                    if (wt <= 0 || b < 0 || b >= bones.Length) continue;
                    sum += (point ? bones[b].MultiplyPoint3x4(v) : bones[b].MultiplyVector(v)) * wt;
                    total += wt;
                }
                if (total > 0) v = point ? sum / total : sum.normalized;
                r[i * d] = v.x; r[i * d + 1] = v.y; r[i * d + 2] = v.z;
            }
            return r;
        }
        var dd = (float[][])data.Clone();
        dd[(int)VertexAttribute.Position] = Blend(VertexAttribute.Position, true);
        dd[(int)VertexAttribute.Normal] = Blend(VertexAttribute.Normal, false);
        dd[(int)VertexAttribute.Tangent] = Blend(VertexAttribute.Tangent, false);
        dd[(int)VertexAttribute.BlendWeight] = dd[(int)VertexAttribute.BlendIndices] = null;
        dst.data = dd;
        dst.layout = Array.FindAll(layout, a => a.attribute < VertexAttribute.BlendWeight);
        dst.count = count; dst.idx = idx; dst.subs = subs; dst.ifmt = ifmt; dst.binds = Array.Empty<Matrix4x4>();
        dst.RecalculateBounds();
    }

    // ---- render buffers ----
    public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])layout.Clone();
    public int vertexBufferCount { get { int n = 0; foreach (var a in layout) n = Math.Max(n, a.stream + 1); return n; } }
    public int GetVertexBufferStride(int stream) { int s = 0; foreach (var a in layout) if (a.stream == stream) s += a.Size; return s; }
    public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
    {
        var l = new List<VertexAttributeDescriptor>();
        foreach (var a in attributes)
        {
            if (l.Exists(b => b.attribute == a.attribute)) throw new ArgumentException($"Vertex attribute {a.attribute} appears twice");
            if (a.dimension < 1 || a.dimension > 4 || a.stream < 0 || a.stream > 3) throw new ArgumentException("Invalid vertex attribute " + a);
            l.Add(a);
        }
        var d = new float[14][];
        foreach (var a in l)
        {
            var old = data[(int)a.attribute];
            var r = new float[vertexCount * a.dimension];
            if (old != null) { var c = Conv(old, Dim(a.attribute), a.dimension); Array.Copy(c, r, Math.Min(c.Length, r.Length)); }
            d[(int)a.attribute] = r;
        }
        SetLayout(l);
        data = d;
        count = vertexCount;
    }
    static int Comp(VertexAttributeFormat f) => new VertexAttributeDescriptor(VertexAttribute.Position, f, 1).Size;
    static void Put(Span<byte> b, VertexAttributeFormat f, float v)
    {
        switch (f)
        {
            case VertexAttributeFormat.Float32: BinaryPrimitives.WriteSingleLittleEndian(b, v); break;
            case VertexAttributeFormat.Float16: BinaryPrimitives.WriteHalfLittleEndian(b, (Half)v); break;
            case VertexAttributeFormat.UNorm8: b[0] = B(v); break;
            case VertexAttributeFormat.SNorm8: b[0] = (byte)(sbyte)MathF.Round(Math.Clamp(v, -1f, 1f) * 127f); break;
            case VertexAttributeFormat.UNorm16: BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)MathF.Round(Math.Clamp(v, 0f, 1f) * 65535f)); break;
            case VertexAttributeFormat.SNorm16: BinaryPrimitives.WriteInt16LittleEndian(b, (short)MathF.Round(Math.Clamp(v, -1f, 1f) * 32767f)); break;
            case VertexAttributeFormat.UInt8: b[0] = (byte)v; break;
            case VertexAttributeFormat.SInt8: b[0] = (byte)(sbyte)v; break;
            case VertexAttributeFormat.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); break;
            case VertexAttributeFormat.SInt16: BinaryPrimitives.WriteInt16LittleEndian(b, (short)v); break;
            case VertexAttributeFormat.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)v); break;
            default: BinaryPrimitives.WriteInt32LittleEndian(b, (int)v); break;
        }
    }
    static float Get(ReadOnlySpan<byte> b, VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(b),
        VertexAttributeFormat.Float16 => (float)BinaryPrimitives.ReadHalfLittleEndian(b),
        VertexAttributeFormat.UNorm8 => b[0] / 255f,
        VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)b[0] / 127f),
        VertexAttributeFormat.UNorm16 => BinaryPrimitives.ReadUInt16LittleEndian(b) / 65535f,
        VertexAttributeFormat.SNorm16 => Math.Max(-1f, BinaryPrimitives.ReadInt16LittleEndian(b) / 32767f),
        VertexAttributeFormat.UInt8 => b[0],
        VertexAttributeFormat.SInt8 => (sbyte)b[0],
        VertexAttributeFormat.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(b),
        VertexAttributeFormat.SInt16 => BinaryPrimitives.ReadInt16LittleEndian(b),
        VertexAttributeFormat.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(b),
        _ => BinaryPrimitives.ReadInt32LittleEndian(b),
    };
    byte[] Pack(int stream)
    {
        int stride = GetVertexBufferStride(stream);
        var b = new byte[count * stride];
        int o = 0;
        for (int i = 0; i < count; i++)
            foreach (var a in layout)
            {
                if (a.stream != stream) continue;
                var src = data[(int)a.attribute];
                int c = Comp(a.format);
                for (int k = 0; k < a.dimension; k++, o += c) Put(b.AsSpan(o, c), a.format, src[i * a.dimension + k]);
            }
        return b;
    }
    void Unpack(int stream, byte[] b)
    {
        var d = (float[][])data.Clone();
        foreach (var a in layout) if (a.stream == stream) d[(int)a.attribute] = new float[count * a.dimension];
        int o = 0;
        for (int i = 0; i < count; i++)
            foreach (var a in layout)
            {
                if (a.stream != stream) continue;
                int c = Comp(a.format);
                for (int k = 0; k < a.dimension; k++, o += c) d[(int)a.attribute][i * a.dimension + k] = Get(b.AsSpan(o, c), a.format);
            }
        data = d;
    }
    static void Copy(ReadOnlySpan<byte> src, byte[] dst, int at, string what)
    {
        if (at < 0 || at + src.Length > dst.Length) throw new ArgumentOutOfRangeException(what, $"Bad start/count arguments: {at}+{src.Length} is outside the mesh buffer of {dst.Length} bytes");
        src.CopyTo(dst.AsSpan(at));
    }
    void VertexData(ReadOnlySpan<byte> src, int at, int stream)
    {
        if (stream < 0 || stream >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(stream));
        var b = Pack(stream);
        Copy(src, b, at, "meshBufferStart");
        Unpack(stream, b);
    }
    public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
        VertexData(MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)), meshBufferStart * Unsafe.SizeOf<T>(), stream);
    public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
        VertexData(MemoryMarshal.AsBytes(data.Span.Slice(dataStart, count)), meshBufferStart * Unsafe.SizeOf<T>(), stream);
    int IndexSize => ifmt == IndexFormat.UInt16 ? 2 : 4;
    byte[] PackIndices()
    {
        var b = new byte[idx.Length * IndexSize];
        for (int i = 0; i < idx.Length; i++)
            if (IndexSize == 2) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), (ushort)idx[i]);
            else BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(i * 4), idx[i]);
        return b;
    }
    public void SetIndexBufferParams(int indexCount, IndexFormat format)
    {
        var r = new int[indexCount];
        Array.Copy(idx, r, Math.Min(idx.Length, indexCount));
        idx = r;
        ifmt = format;
    }
    void IndexData(ReadOnlySpan<byte> src, int at)
    {
        var b = PackIndices();
        Copy(src, b, at, "meshBufferStart");
        var r = new int[idx.Length];
        for (int i = 0; i < r.Length; i++)
            r[i] = IndexSize == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i * 2)) : BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(i * 4));
        idx = r;
    }
    public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
        IndexData(MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)), meshBufferStart * Unsafe.SizeOf<T>());
    public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
        IndexData(MemoryMarshal.AsBytes(data.Span.Slice(dataStart, count)), meshBufferStart * Unsafe.SizeOf<T>());
    // A snapshot of the stream's bytes as the GPU would hold them.
    public GraphicsBuffer GetVertexBuffer(int index)
    {
        // Unity's buffer refers to the mesh's own GPU data and sees later changes; this one is a
        // copy of the bytes packed now and does not follow later edits.
        if (index < 0 || index >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(index), $"Vertex buffer index {index} is out of range ({vertexBufferCount} streams)");
        int stride = GetVertexBufferStride(index);
        return new GraphicsBuffer(GraphicsBuffer.Target.Vertex, count, stride, Pack(index));
    }
    /// <summary>
    /// Likewise a packed copy of the current indices, not the mesh's live index buffer as in Unity.
    /// </summary>
    public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(GraphicsBuffer.Target.Index, idx.Length, IndexSize, PackIndices());
}
