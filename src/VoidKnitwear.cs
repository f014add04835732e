/*
 * Gives hand meshes a knitted cuff by cutting every triangle to the band between the Hem and Cuff
 * heights and adding the pieces as one extra submesh. The constructor paints a small patterned
 * texture and wraps it in a URP Lit material. Dress builds one altered copy per distinct mesh,
 * caches it, and swaps it and the extra material onto each renderer. Release puts back the
 * original mesh and materials wherever they are still in place, then destroys every copy, the
 * material and the texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

/// <summary>
/// Adds a short knit trim, cut from the hand mesh between two heights, as an
/// extra submesh with its own patterned material.
/// </summary>
internal sealed class VoidKnitwear
{
    /// <summary>
    /// Stays null when the URP Lit shader is missing or unsupported, and then Dress does nothing.
    /// </summary>
    private readonly Material cloth;
    private readonly Texture2D stitches;
    /// <summary>
    /// Hem and Cuff are heights in the mesh's local space; the band between them is 2.04 units
    /// tall, which is the divisor of the V coordinate in Stitch.
    /// </summary>
    private const float Hem = -3.36f;
    private const float Cuff = -1.32f;
    /// <summary>
    /// Keyed by original mesh, so renderers that share a mesh share one copy. A failed or empty
    /// result is stored as null so it is not tried or logged again.
    /// </summary>
    private readonly Dictionary<Mesh, Mesh> variants = new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// One record per swapped renderer, with the original mesh and materials array that Release
    /// puts back.
    /// </summary>
    private readonly List<(MeshRenderer Renderer, MeshFilter Filter, Mesh Original,
        Material[] Materials, Mesh Tuned)> fits =
        new List<(MeshRenderer Renderer, MeshFilter Filter, Mesh Original,
            Material[] Materials, Mesh Tuned)>();

    internal VoidKnitwear()
    {
        // U repeats, so a full turn around the hand repeats the 16-pixel tile four times. V
        // clamps, so the pattern spans the band height exactly once.
        stitches = new Texture2D(64, 24, TextureFormat.RGBA32, false)
        {
            name = "Solstice knit",
            hideFlags = HideFlags.DontSave,
            wrapModeU = TextureWrapMode.Repeat,
            wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Point,
        };
        Color32[] pixels = new Color32[64 * 24];
        Color32 red = new Color32(116, 39, 48, 255);
        Color32 green = new Color32(47, 78, 69, 255);
        Color32 brass = new Color32(202, 192, 162, 255);
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 64; x++)
            {
                // Across is the distance from the middle column of each 16-pixel tile, from 0 to
                // 8. For example, x = 3 and y = 12 give across 5 and height 0; the sum is 5, so
                // that pixel is part of the brass outline.
                int across = Mathf.Abs((x % 16) - 8);
                int height = Mathf.Abs(y - 12);
                // Brass marks the diamond outline (across + height == 5), a centre dot at (x % 16
                // == 8, y == 12), and rows 4 and 19. Rows 0-2 and 21-23 stay green as borders.
                bool diamond = y > 2 && y < 21 && (y is 4 or 19 ||
                    across + height == 5 || (across + height == 0 && x % 2 == 0));
                // Pixels are stored row by row, 64 to a row.
                pixels[(y * 64) + x] = diamond ? brass :
                    y is < 3 or > 20 ? green : red;
            }
        stitches.SetPixels32(pixels);
        // The second argument frees the CPU copy of the pixels, so the texture can't be read or
        // edited afterwards.
        stitches.Apply(false, true);

        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader && shader.isSupported)
        {
            cloth = new Material(shader)
            {
                name = "Solstice knit on stone",
                hideFlags = HideFlags.DontSave,
                enableInstancing = true,
            };
            cloth.SetTexture("_BaseMap", stitches);
            cloth.SetFloat("_Smoothness", 0.12f);
        }
    }

    /// <summary>
    /// Works on inactive children as well. A renderer is changed only when its material count
    /// matches its mesh's submesh count, so the knit material lands on the new last submesh.
    /// </summary>
    internal void Dress(Transform hands)
    {
        if (!hands || !cloth) return;
        foreach (MeshRenderer renderer in hands.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Statically batched renderers draw from a combined mesh, so swapping their filter
            // mesh would have no effect.
            if (renderer.isPartOfStaticBatch) continue;
            // Extra vertex streams sized for the original vertex count would no longer match the
            // longer vertex list of the copy.
            if (renderer.additionalVertexStreams) continue;
            if (!renderer.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh) continue;
            Mesh original = filter.sharedMesh;
            Material[] materials = renderer.sharedMaterials;
            if (materials.Length != original.subMeshCount) continue;
            if (!variants.TryGetValue(original, out Mesh tunedMesh))
            {
                // CopyRenderBuffers can throw for a mesh that isn't readable. Catching the
                // exception here means one bad mesh doesn't stop the other renderers.
                try { tunedMesh = Stitch(original); }
                catch (System.Exception exception)
                {
                    WinterPlugin.Log.LogWarning("Could not fit a knit cuff to " +
                        original.name + ": " + exception.Message);
                    tunedMesh = null;
                }
                variants.Add(original, tunedMesh);
            }
            if (!tunedMesh) continue;
            // The knit material goes after the existing ones, matching the trim submesh that
            // Stitch appends last.
            Material[] stitched = new Material[materials.Length + 1];
            materials.CopyTo(stitched, 0);
            stitched[materials.Length] = cloth;
            filter.sharedMesh = tunedMesh;
            renderer.sharedMaterials = stitched;
            fits.Add((renderer, filter, original, materials, tunedMesh));
        }
    }

    /// <summary>
    /// Clips a convex polygon against the plane y = height and keeps the side above or below it.
    /// Starting from the last vertex closes the loop. A crossing edge adds its intersection point.
    /// For example, with above true, a triangle with y values -4, -2 and -2 clipped at -3.36 loses
    /// its low corner and gains two cut points, leaving a quad.
    /// </summary>
    private static void Clip(List<Vector3> source, float height, bool above,
        List<Vector3> output)
    {
        output.Clear();
        if (source.Count == 0) return;
        Vector3 previous = source[source.Count - 1];
        foreach (Vector3 current in source)
        {
            bool old = above ? previous.y >= height : previous.y <= height;
            bool now = above ? current.y >= height : current.y <= height;
            // The two ends lie on different sides here, so their y values differ and the divisor
            // can't be zero.
            if (old != now)
                output.Add(Vector3.LerpUnclamped(previous, current,
                    (height - previous.y) / (current.y - previous.y)));
            if (now) output.Add(current);
            previous = current;
        }
    }

    /// <summary>
    /// Returns null when there are no triangles in the band or when any submesh is not a triangle
    /// list. The original submeshes are kept as they are, and the trim uses new vertices appended
    /// after the existing ones.
    /// </summary>
    private static Mesh Stitch(Mesh original)
    {
        // A mesh that isn't readable is copied from its GPU buffers first. The copy is destroyed
        // in the finally block.
        Mesh source = original.isReadable ? original : WinterAssets.CopyRenderBuffers(original);
        if (!source) return null;
        try
        {
            List<Vector3> vertices = new List<Vector3>(source.vertexCount);
            source.GetVertices(vertices);
            List<Vector3> normals = new List<Vector3>();
            source.GetNormals(normals);
            List<Vector4> tangents = new List<Vector4>();
            source.GetTangents(tangents);
            List<Color32> colors = new List<Color32>();
            source.GetColors(colors);
            List<Vector4>[] uvs = new List<Vector4>[8];
            for (int i = 0; i < uvs.Length; i++)
            {
                uvs[i] = new List<Vector4>();
                source.GetUVs(i, uvs[i]);
            }
            while (uvs[0].Count < source.vertexCount) uvs[0].Add(Vector4.zero);

            List<int> trim = new List<int>();
            int[][] parts = new int[source.subMeshCount][];
            // A triangle clipped by two planes has at most five corners.
            List<Vector3> polygon = new List<Vector3>(5), clipped = new List<Vector3>(5);
            for (int part = 0; part < parts.Length; part++)
            {
                if (source.GetTopology(part) != MeshTopology.Triangles) return null;
                int[] indices = parts[part] = source.GetTriangles(part);
                for (int i = 0; i < indices.Length; i += 3)
                {
                    Vector3 p = vertices[indices[i]];
                    Vector3 q = vertices[indices[i + 1]];
                    Vector3 r = vertices[indices[i + 2]];
                    // Skips triangles lying wholly below the hem or wholly above the cuff.
                    if (Mathf.Max(p.y, Mathf.Max(q.y, r.y)) < Hem ||
                        Mathf.Min(p.y, Mathf.Min(q.y, r.y)) > Cuff) continue;
                    polygon.Clear();
                    polygon.Add(p);
                    polygon.Add(q);
                    polygon.Add(r);
                    Clip(polygon, Hem, true, clipped);
                    Clip(clipped, Cuff, false, polygon);
                    if (polygon.Count < 3) continue;
                    Vector3 faceNormal =
                        Vector3.Cross(q - p, r - p).normalized;
                    float firstAngle = Longitude(polygon[0]);
                    int firstVertex = vertices.Count;
                    foreach (Vector3 v in polygon)
                    {
                        // Each trim vertex is pushed slightly out along the face normal so it sits
                        // in front of the surface it copies instead of depth-fighting with it. The
                        // normals are flat and the vertex colours white.
                        vertices.Add(v + (faceNormal * 0.0013f));
                        if (normals.Count > 0) normals.Add(faceNormal);
                        if (colors.Count > 0) colors.Add(new Color32(255, 255, 255, 255));
                        if (tangents.Count > 0) tangents.Add(new Vector4(1, 0, 0, 1));
                        float angle = Longitude(v);
                        // Unwraps across the ±0.5 seam. If the first corner is at 0.48 and this
                        // one at -0.49, rounding 0.97 adds 1, giving 0.51, so one face never
                        // stretches across the whole texture.
                        angle += Mathf.Round(firstAngle - angle);
                        // V runs from 0 at the hem to 1 at the cuff.
                        uvs[0].Add(new Vector4(angle, (v.y - Hem) / 2.04f, 0, 0));
                        for (int uv = 1; uv < uvs.Length; uv++)
                            if (uvs[uv].Count > 0) uvs[uv].Add(Vector4.zero);
                    }
                    // The clipped polygon is convex, so a fan from its first corner triangulates
                    // it.
                    for (int j = 1; j < polygon.Count - 1; j++)
                    {
                        trim.Add(firstVertex);
                        trim.Add(firstVertex + j);
                        trim.Add(firstVertex + j + 1);
                    }
                }
            }
            if (trim.Count == 0) return null;

            Mesh mesh = new Mesh
            {
                name = original.name + " with knit trim",
                hideFlags = HideFlags.DontSave,
                indexFormat = vertices.Count > ushort.MaxValue ?
                    UnityEngine.Rendering.IndexFormat.UInt32 :
                    UnityEngine.Rendering.IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            if (normals.Count > 0) mesh.SetNormals(normals);
            if (colors.Count > 0) mesh.SetColors(colors);
            if (tangents.Count > 0) mesh.SetTangents(tangents);
            for (int i = 0; i < uvs.Length; i++)
                if (uvs[i].Count > 0) mesh.SetUVs(i, uvs[i]);
            mesh.subMeshCount = parts.Length + 1;
            for (int i = 0; i < parts.Length; i++)
                mesh.SetTriangles(parts[i], i, false);
            mesh.SetTriangles(trim, parts.Length, false);
            // Bounds are taken from the original rather than recalculated.
            mesh.bounds = original.bounds;
            // Marking the mesh no longer readable frees its CPU-side copy of the data.
            mesh.UploadMeshData(true);
            return mesh;
        }
        finally
        {
            if (source != original) Object.Destroy(source);
        }
    }

    /// <summary>
    /// The angle around a vertical axis through x 0.04, z 0.53, in turns from -0.5 to 0.5.
    /// </summary>
    private static float Longitude(Vector3 p) =>
        Mathf.Atan2(p.z - 0.53f, p.x - 0.04f) / (2 * Mathf.PI);

    internal void Release()
    {
        foreach (var fit in fits)
        {
            // The original is put back only if the tuned mesh is still in place, so a mesh set by
            // other code is left alone.
            if (fit.Filter && fit.Filter.sharedMesh == fit.Tuned)
                fit.Filter.sharedMesh = fit.Original;
            if (fit.Renderer)
            {
                Material[] materials = fit.Renderer.sharedMaterials;
                // The last material is removed only when the array still has exactly the extra
                // slot and that slot holds the knit material.
                if (materials.Length == fit.Materials.Length + 1 &&
                    materials[materials.Length - 1] == cloth)
                {
                    System.Array.Resize(ref materials, materials.Length - 1);
                    fit.Renderer.sharedMaterials = materials;
                }
            }
        }
        foreach (var variant in variants.Values)
            if (variant) Object.Destroy(variant);
        if (cloth) Object.Destroy(cloth);
        Object.Destroy(stitches);
    }
}
