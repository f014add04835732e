/*
 * Decorates a temple hierarchy in small steps. Tick repeatedly drives the Dress iterator for about
 * a millisecond of real time per call and resumes it on the next call; after a full pass it waits
 * a second before starting another. Dress first caps the tower exit with a snow mesh built from
 * its open, upward-facing stone triangles, then stands firs with light ropes on it, then hangs
 * banners in the entrance and on each tower floor. A part that fails is put into backoff in the
 * waiting table, and is tried again early if its child count changes. Every spawned object is
 * recorded in decorations, and Release destroys those objects along with the generated mesh,
 * material and texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

// The Void summit's citadel dressed for winter: snow on the open battlements,
// fir trees and lights along them, and banners with festoons of lights inside
// the central tower. The work runs in small frame budgets so a frame never
// waits for it.
internal sealed class CitadelDressing
{
    /// <summary>
    /// World-space lift of the snow vertices above the stone, applied in Top before the points are
    /// converted back to local space.
    /// </summary>
    internal const float RoofSnowHeight = 0.025f;

    private readonly Transform temple;
    private readonly System.Collections.Generic.List<GameObject> decorations = new();
    private readonly System.Collections.Generic.HashSet<Transform> dressedRooms = new();
    /// <summary>
    /// Per failed part: its child count at the failure, the number of consecutive tries (at most
    /// 6), and the unscaled time after which Ready allows another attempt.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Transform, (int count, int tries, float at)> waiting = new();
    /// <summary>
    /// The pass in progress; it is null between passes.
    /// </summary>
    private System.Collections.Generic.IEnumerator<byte> dressing;
    private VoidHolidayArt art;
    private Mesh frost;
    private Material paving;
    private Texture2D snowyTile;
    /// <summary>
    /// Becomes true once DressRoof has placed at least one tree; from then on every pass skips the
    /// exit roof.
    /// </summary>
    private bool dressedRoof;
    private float nextCheck;
    /// <summary>
    /// Shared buffer for the RaycastNonAlloc calls in Banners; any hits past 48 on a single ray are
    /// dropped.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[48];

    internal CitadelDressing(Transform temple) => this.temple = temple;

    internal void Tick()
    {
        if (!temple) return;
        // Between passes nothing runs until nextCheck, but a pass that has started continues on
        // every tick.
        if (dressing == null && Time.unscaledTime < nextCheck)
            return;
        // While the temple is inactive, any partial pass and all backoff are dropped, so a
        // reactivated temple starts afresh; this is checked once a second.
        if (!temple.gameObject.activeInHierarchy)
        {
            StopDressing();
            waiting.Clear();
            nextCheck = Time.unscaledTime + 1f;
            return;
        }
        dressing ??= Dress().GetEnumerator();
        // The budget is tested only after each MoveNext, so a single step can run past it.
        var budget = Time.realtimeSinceStartupAsDouble + 0.001;
        try
        {
            // Returning here keeps the enumerator, so the next Tick resumes from the same yield.
            while (dressing.MoveNext())
                if (Time.realtimeSinceStartupAsDouble >= budget) return;
        }
        catch
        {
            // Nulling the failed enumerator makes the next Tick start a new pass instead of
            // stepping this one again.
            StopDressing();
            throw;
        }
        // Finished parts are remembered in dressedRoof and dressedRooms, so later passes only
        // retry what is still undone.
        StopDressing();
        nextCheck = Time.unscaledTime + 1f;
    }

    private void StopDressing()
    {
        // Disposing a suspended iterator runs its pending finally blocks, so an abandoned pass
        // still destroys CapRoof's readable copy and PavingSnow's unfinished tile.
        dressing?.Dispose();
        dressing = null;
    }

    private System.Collections.Generic.IEnumerable<byte> Dress()
    {
        // The art is created on the first pass, and the yield ends that step right after creating
        // it.
        if (art == null)
        {
            art = new VoidHolidayArt(true);
            yield return default;
        }

        var exit = temple.Find("Central Tower Exit/Central Tower exit");
        if (!dressedRoof && Ready(exit) && exit.TryGetComponent(out MeshRenderer roof))
        {
            // frost is set only when CapRoof succeeds, so a failed cap is rebuilt on the next pass
            // that finds the exit ready.
            if (!frost)
                foreach (var step in CapRoof(roof))
                    yield return step;
            // CapRoof yields across frames, so by this point the roof may have been destroyed or
            // deactivated.
            if (roof && exit.gameObject.activeInHierarchy)
            {
                // Without frost no trees are placed; the exit then goes into backoff, just as it
                // does when DressRoof finds no place for a tree.
                dressedRoof = frost && DressRoof(roof);
                if (dressedRoof) waiting.Remove(exit);
                else Retry(exit);
            }
            yield return default;
        }
        // The entrance is probed from 13 units above its origin, and the floors below from 16.
        Banners(temple.Find("Central Tower Entrance"), 13f);
        yield return default;
        var spiral = temple.Find("Central Tower");
        if (spiral)
            foreach (Transform floor in spiral)
            {
                Banners(floor, 16f);
                yield return default;
            }
    }

    /// <summary>
    /// True for an active part that has never failed, whose child count has changed since it
    /// failed, or whose backoff has run out. An inactive part loses its entry.
    /// </summary>
    private bool Ready(Transform part)
    {
        if (!part) return false;
        if (!part.gameObject.activeInHierarchy)
        {
            waiting.Remove(part);
            return false;
        }
        return !waiting.TryGetValue(part, out var retry) ||
            part.childCount != retry.count || Time.unscaledTime >= retry.at;
    }

    private void Retry(Transform part)
    {
        // The try count grows only while the child count stays the same, and stops at 6. The delay
        // is 2^tries seconds: 2 s after the first failure, then 4, 8 and so on up to 64 s.
        var tries = waiting.TryGetValue(part, out var retry) && retry.count == part.childCount
            ? Mathf.Min(retry.tries + 1, 6) : 1;
        waiting[part] = (part.childCount, tries, Time.unscaledTime + (1 << tries));
    }

    // Up to three banners per room, hung on the nearest stone wall found by
    // rays cast outward from above the room's origin and turned to face into
    // the room. The first banner also gets a festoon of lights.
    private void Banners(Transform room, float height)
    {
        // A room that already has banners is never revisited.
        if (!room || dressedRooms.Contains(room) || !Ready(room)) return;
        var sky = room.position + Vector3.up * height;
        var placed = 0;
        for (var i = 0; i < 12 && placed < 3; i++)
        {
            // Steps of 137.5° spread the twelve rays around the circle: i = 1, 2, 3 give 137.5°,
            // 275° and 52.5°.
            var ray = Quaternion.AngleAxis(i * 137.5f, Vector3.up) * Vector3.forward;
            var count = Physics.RaycastNonAlloc(sky, ray, hits, 43f,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            var nearest = float.PositiveInfinity;
            RaycastHit hit = default;
            for (var h = 0; h < count; h++)
            {
                var found = hits[h];
                // A hit is rejected if it is closer than 7 units, no nearer than the best so far,
                // not a near-vertical surface, outside the room, or not stone.
                if (found.distance < 7f || found.distance >= nearest ||
                    Mathf.Abs(found.normal.y) > 0.18f || !found.transform.IsChildOf(room) ||
                    !Stone(found.collider)) continue;
                nearest = found.distance;
                hit = found;
            }
            if (!hit.collider) continue;
            // Only the yaw is kept from a rotation looking along the reversed wall normal, and the
            // banner sits 0.1 units off the wall.
            var yaw = Quaternion.LookRotation(-hit.normal, Vector3.up).eulerAngles.y;
            Place(hit.transform, "Midwinter tower banner", art.Banner,
                hit.point + hit.normal * 0.1f, 0.85f, yaw);
            // Only the first banner placed in a room gets a festoon.
            if (placed == 0) FrameBanner(hit);
            placed++;
        }
        // A room where no banner found a wall goes into backoff.
        if (placed > 0)
        {
            dressedRooms.Add(room);
            waiting.Remove(room);
        }
        else Retry(room);
    }

    // A rope of lights on each side of the banner, strung from beside it to a
    // point further along the same wall; a side is skipped where the wall
    // doesn't continue in roughly the same plane.
    private void FrameBanner(RaycastHit wall)
    {
        // Horizontal direction along the wall face; a normal of (0,0,1) gives (-1,0,0).
        var across = Vector3.Cross(wall.normal, Vector3.up).normalized;
        for (var side = -1; side <= 1; side += 2)
        {
            // The rope starts 1.38 units to the side and 0.5 out from the wall. A probe 5.1 units
            // along, 2 out and 0.5 up is cast back at the same collider within 3.5 units, and the
            // normal at the end must lie within about 41° of the banner's normal.
            var from = wall.point + wall.normal * 0.5f + across * (side * 1.38f);
            var apex = wall.point + wall.normal * 2f + Vector3.up * 0.5f + across * (side * 5.1f);
            if (!wall.collider.Raycast(new Ray(apex, -wall.normal), out var end, 3.5f) ||
                Vector3.Dot(end.normal, wall.normal) < 0.75f)
                continue;
            // The rope ends 0.34 units off the wall, and Swag receives the span vector from start
            // to end.
            var to = end.point + wall.normal * 0.34f;
            Place(wall.transform, "Tower festoon", art.Swag(to - from), from, 1f, 0f);
        }
    }

    // Only static temple stone counts as a wall.
    private static bool Stone(Collider collider) =>
        !collider.attachedRigidbody &&
            collider.TryGetComponent(out MeshRenderer mesh) &&
            System.Array.Exists(mesh.sharedMaterials,
                m => m && m.name.StartsWith("M_temple_stone", System.StringComparison.Ordinal));

    private System.Collections.Generic.IEnumerable<byte> CapRoof(MeshRenderer r)
    {
        if (!r.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh)
            yield break;
        var source = filter.sharedMesh;
        // A mesh that isn't readable is read through a copy, which the outer finally destroys; the
        // shared source is never destroyed.
        var reader = source.isReadable ? source : WinterAssets.CopyRenderBuffers(source);
        try
        {
            // Only the submesh drawn with the stone material is scanned, and that slot must exist
            // in the mesh.
            var slot = System.Array.FindIndex(r.sharedMaterials, m => m && m.name.StartsWith("M_temple_stone", System.StringComparison.Ordinal));
            if (slot < 0 || slot >= reader.subMeshCount) yield break;
            var points = reader.vertices;
            var indices = reader.GetTriangles(slot);
            var triangles = new System.Collections.Generic.List<int>();
            var roof = new System.Collections.Generic.HashSet<int>();
            var firstFace = 0;
            // Index of this submesh's first triangle in the whole mesh. For example, earlier
            // submeshes with 300 and 600 indices give 300, so roof holds whole-mesh triangle
            // numbers for TrackSurface.
            for (var s = 0; s < slot; s++) firstFace += (int)(reader.GetIndexCount(s) / 3);
            var snow = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tr = r.transform;
            // Points are lifted in world space and then made local, because the cap is parented to
            // tr with an identity local transform.
            Vector3 Top(Vector3 p) => tr.InverseTransformPoint(p + Vector3.up * RoofSnowHeight);
            // Each triangle gets its own three vertices, and its UVs come from world XZ, so the
            // tiling lines up across triangles.
            void Add(Vector3 p) { triangles.Add(snow.Count); snow.Add(Top(p)); uv.Add(new Vector2(p.x, p.z) * .22f); }
            for (var t = 0; t < indices.Length; t += 3)
            {
                // The step yields every 64 triangles and stops if the renderer is gone or
                // inactive.
                if (t / 3 % 64 == 0)
                {
                    yield return default;
                    if (!r || !r.gameObject.activeInHierarchy) yield break;
                }
                var a = tr.TransformPoint(points[indices[t]]);
                var b = tr.TransformPoint(points[indices[t + 1]]);
                var c = tr.TransformPoint(points[indices[t + 2]]);
                // A face is kept only if its unit normal points mostly upward (y of at least 0.6);
                // this depends on the triangle winding.
                if (Vector3.Cross(b - a, c - a).normalized.y < .6f) continue;
                var centre = (a + b + c) / 3f;
                // A face is kept only within 2 units of the top of the bounds and with nothing on
                // the terrain mask above it.
                if (centre.y < r.bounds.max.y - 2f ||
                    Physics.Raycast(centre + Vector3.up * .12f, Vector3.up, 100f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    continue;
                Add(a); Add(b); Add(c);
                roof.Add(firstFace + t / 3);
            }
            // With no open triangles, no cap is built and frost stays null.
            if (snow.Count == 0) yield break;
            foreach (var step in PavingSnow(r.sharedMaterials[slot]))
                yield return step;
            if (!r || !r.gameObject.activeInHierarchy) yield break;
            // If the frosted material couldn't be made, a terrain material is used instead.
            var material = paving ? paving : SnowSurfaces.TerrainMaterial("summit-rock");
            var mesh = new Mesh
            {
                name = "Citadel roof snow", hideFlags = HideFlags.DontSave,
                indexFormat = snow.Count <= 65535 ? IndexFormat.UInt16 : IndexFormat.UInt32,
            };
            GameObject cap = null;
            try
            {
                mesh.SetVertices(snow);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Passing true frees the CPU-side copy and makes the mesh unreadable.
                mesh.UploadMeshData(true);
                cap = new GameObject("Snow on the open battlements", typeof(MeshFilter), typeof(MeshRenderer));
                cap.transform.SetParent(tr, false);
                cap.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = cap.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                decorations.Add(cap);
                // frost is assigned only after the cap is complete; Dress treats it as the success
                // signal.
                frost = mesh;
                TrackSurface.SetRoof(r, source, roof);
            }
            catch
            {
                // On failure, the partial cap and its mesh are destroyed before rethrowing.
                if (cap) Object.Destroy(cap);
                Object.Destroy(mesh);
                throw;
            }
        }
        finally
        {
            if (reader != source) Object.Destroy(reader);
        }
    }

    // A frosted, semi-transparent copy of the masonry's top texture for the
    // battlement snow; the tile and material are kept until Release.
    private System.Collections.Generic.IEnumerable<byte> PavingSnow(Material masonry)
    {
        // The tile and material are built once and shared by every later cap.
        if (paving) yield break;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        var topTexture = masonry.GetTexture("_TopTex");
        if (!topTexture || !shader) yield break;
        if (!shader.isSupported)
            yield break;
        var tile = new Texture2D(512, 512, TextureFormat.RGBA32, true)
        {
            name = "Frosted star paving", hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Repeat,
        };
        Material paint = null;
        var transferred = false;
        try
        {
            // Blitting through a temporary render target lets the top texture be read even when it
            // isn't readable itself. ReadPixels copies from the active target, so the previous
            // target is restored afterwards.
            var copy = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(topTexture, copy);
                RenderTexture.active = copy;
                tile.ReadPixels(new Rect(0, 0, 512, 512), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);
            }
            yield return default;

            // Brightness comes from the red channel. Drift is a slow wave of .47 ± .28 (from .19
            // to .75) over the tile, and it pulls the colour toward ice.
            var pixels = tile.GetPixels32();
            var dark = new Color32(134, 153, 164, 255);
            var ice = new Color32(224, 235, 238, 255);
            var across = new float[512];
            for (var x = 0; x < 512; x++)
                across[x] = Mathf.Cos(x * (Mathf.PI / 256f));
            for (var y = 0; y < 512; y++)
            {
                // The step yields every 8 rows.
                if ((y & 7) == 0)
                    yield return default;
                var down = Mathf.Sin(y * (Mathf.PI / 256f));
                for (var x = 0; x < 512; x++)
                {
                    var index = y * 512 + x;
                    var brightness = pixels[index].r / 255f;
                    var drift = .47f + .28f * down * across[x];
                    var color = Color32.Lerp(dark, ice, Mathf.Lerp(brightness, 1f, drift));
                    // Alpha is clamped: brightness 0 with drift .19 gives .31, which rises to .37;
                    // brightness 1 with drift .75 gives 1.17, which falls to .95.
                    color.a = (byte)(255f * Mathf.Clamp(.24f + .65f * brightness + .37f * drift, .37f, .95f));
                    pixels[index] = color;
                }
            }
            tile.SetPixels32(pixels);
            // Mipmaps are rebuilt, and the CPU copy is released.
            tile.Apply(true, true);

            paint = new Material(shader) { name = "Citadel rooftop frost", hideFlags = HideFlags.DontSave };
            paint.SetTexture("_BaseMap", tile);
            paint.SetFloat("_Smoothness", .2f);
            // The surface, blend, depth-write, tag, keyword and queue settings together make the
            // Lit material render as transparent, so the alpha above takes effect.
            paint.SetFloat("_Surface", 1f);
            paint.SetInt("_SrcBlend", 5);
            paint.SetInt("_DstBlend", 10);
            paint.SetInt("_ZWrite", 0);
            paint.SetOverrideTag("RenderType", "Transparent");
            paint.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            paint.renderQueue = 3000;
            paving = paint;
            // Ownership moves to the fields here, so the finally block skips them and Release
            // destroys them.
            transferred = true;
            snowyTile = tile;
        }
        finally
        {
            if (!transferred)
            {
                Object.Destroy(tile);
                if (paint) Object.Destroy(paint);
            }
        }
    }

    private bool DressRoof(MeshRenderer r)
    {
        var centre = r.bounds.center;
        var treetops = new System.Collections.Generic.List<Vector3>();
        // radius is the smaller horizontal half-extent of the roof's bounds.
        var radius = Mathf.Min(r.bounds.extents.x, r.bounds.extents.z);
        for (var side = 0; side < 8; side++)
        {
            // Eight directions offset 22.5° from the axes. Each one tries up to four distances,
            // from 0.58 down to 0.385 of the radius, and stops at the first flat hit on the roof.
            var ray = Quaternion.AngleAxis(side * 45f + 22.5f, Vector3.up) * Vector3.forward;
            for (var step = 0; step < 4; step++)
            {
                var from = centre + ray * (radius * (.58f - step * .065f));
                from.y = r.bounds.max.y + 2f;
                if (!Physics.Raycast(from, Vector3.down, out var hit, 4.5f, HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < .88f || !hit.transform.IsChildOf(r.transform))
                    continue;
                Place(r.transform, "Battlement spruce", art.Fir, hit.point, 6.9f, side * 64f);
                // The light ropes hang from 5.85 units above each tree's base.
                treetops.Add(hit.point + Vector3.up * 5.85f);
                break;
            }
        }
        for (var i = 0; i < treetops.Count; i++)
        {
            var previous = treetops[i];
            // Consecutive trees are joined, and the last wraps round to the first. With a single
            // tree the span is zero, so it is skipped.
            var next = treetops[(i + 1) % treetops.Count] - previous;
            if (next.sqrMagnitude < 1f || next.sqrMagnitude > 28f * 28f) continue;
            Place(r.transform, "Christmas lights along the battlements",
                art.Swag(next), previous, 1f, 0f);
        }
        // The roof counts as dressed when at least one tree stands on it.
        return treetops.Count > 0;
    }

    private void Place(Transform parent, string name, Mesh mesh, Vector3 world, float scale, float yaw)
    {
        var piece = art.Place(parent, name, mesh, world, scale, yaw);
        // The local scale is overwritten so the world size equals scale whatever the parent's
        // scale; a parent lossyScale of 2 with scale 6.9 gives a local scale of 3.45.
        var parentScale = parent.lossyScale;
        piece.localScale = new Vector3(scale / Mathf.Abs(parentScale.x),
            scale / Mathf.Abs(parentScale.y), scale / Mathf.Abs(parentScale.z));
        decorations.Add(piece.gameObject);
    }

    internal void Release()
    {
        StopDressing();
        foreach (var decoration in decorations)
            if (decoration)
            {
                // Deactivating first hides each piece at once, because Destroy takes effect only
                // at the end of the frame.
                decoration.SetActive(false);
                Object.Destroy(decoration);
            }
        if (frost) Object.Destroy(frost);
        if (paving) Object.Destroy(paving);
        if (snowyTile) Object.Destroy(snowyTile);
        art?.Release();
    }
}
