/*
 * Decides whether a raycast hit is footing, by comparing the hit normal's Y with a slope limit
 * taken from the materials of the renderer that shows the hit collider. Collider-to-renderer
 * lookups and limits are cached in a fixed direct-mapped table keyed by instance ID. A slot is
 * rebuilt when another collider maps to it, when the renderer's coating changes, or, for native
 * surfaces, after ThemeChanged. Faces registered through SetRoof skip the slope check and raise
 * the hit point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent;

// Whether a body can plant its feet on a support, judged by the slope its surface allows.
internal static class TrackSurface
{
    /// <summary>
    /// Slope 2 can never be met by a normal's Y, so it means no footing. Slopes and TriangleEnds,
    /// when set, hold one limit per submesh.
    /// </summary>
    struct Contact
    {
        internal Collider Collider;
        internal MeshRenderer Renderer;
        internal bool SplitDisplay;
        internal Mesh CollisionMesh;
        // The owning coating change: null for native frost, so cadence and split owner both key off it.
        internal WinterBiomes.Change Paint;
        internal int NativeRevision;
        internal float Slope;
        internal float[] Slopes;
        internal int[] TriangleEnds;
    }

    /// <summary>
    /// The length must stay a power of two, since the slot index is masked with Length - 1.
    /// Colliders sharing a slot evict each other.
    /// </summary>
    static readonly Contact[] cache = new Contact[512];
    static readonly List<Material> nativeSlots = new();
    // Renderers marked down-facing; see SetRoof.
    static readonly Dictionary<MeshRenderer, (Mesh Mesh, HashSet<int> Faces)> roofs = new();
    static int nativeRevision;

    internal static void ThemeChanged() => nativeRevision++;

    internal static bool TryContact(ref RaycastHit hit, bool winterOnly = false)
    {
        // Anything steeper than 60° is rejected before any lookup.
        if (hit.normal.y < 0.5f) { return false; }
        Collider collider = hit.collider;
        if (!collider) { return false; }
        int identity = collider.GetInstanceID();
        ref Contact contact = ref cache[(identity ^ (int)((uint)identity >> 9)) & (cache.Length - 1)];
        bool changed = contact.Collider != collider;
        if (changed)
        {
            contact = new() { Collider = collider, Slope = 2f };
            // Triggers, colliders on rigidbodies and chests get no renderer and so never count.
            if (!collider.isTrigger && !collider.attachedRigidbody && !IsChest(collider))
            {
                // Only a non-convex mesh collider gives a usable triangle index, so only its mesh
                // is kept.
                if (collider is MeshCollider meshCollider && !meshCollider.convex)
                { contact.CollisionMesh = meshCollider.sharedMesh; }
                contact.Renderer = FindRenderer(collider, contact.CollisionMesh);
                if (contact.Renderer)
                { contact.SplitDisplay = contact.Renderer.GetComponent<Ashley.MeshSplitter.MeshSplitter>(); }
            }
        }
        // A disabled renderer still counts when it carries the splitter component.
        if (!contact.Renderer || (!contact.SplitDisplay && !contact.Renderer.enabled)) { return false; }
        int triangleIndex = hit.triangleIndex;
        // A registered roof face counts only while the collider uses the captured mesh; it
        // succeeds with the point lifted to the snow top.
        if (roofs.TryGetValue(contact.Renderer, out var roof)
            && contact.CollisionMesh == roof.Mesh && roof.Faces.Contains(triangleIndex))
        {
            hit.point += Vector3.up * CitadelDressing.RoofSnowHeight;
            return true;
        }
        WinterBiomes.Change paint = WinterBiomes.Coating(contact.Renderer);
        // Reclassify on a new entry, a different coating object, or a native entry older than the
        // current theme revision.
        if (changed || !ReferenceEquals(paint, contact.Paint)
            || (paint == null && contact.NativeRevision != nativeRevision)) { Classify(ref contact, paint); }
        if (winterOnly && paint == null) { return false; }
        // On a split coating, only dry faces give footing.
        if (paint != null && paint.SplitMesh
            && !LavaSnowMesh.IsDryFace(paint.SplitMesh, triangleIndex)) { return false; }
        if (contact.Slopes == null) { return hit.normal.y >= contact.Slope; }
        if (triangleIndex < 0) { return false; }
        // TriangleEnds is cumulative: with ends {100, 250}, triangle 120 falls in submesh 1;
        // indices past the last end fail.
        for (int i = 0; i < contact.TriangleEnds.Length; i++)
        {
            if (triangleIndex < contact.TriangleEnds[i])
            { return hit.normal.y >= contact.Slopes[i]; }
        }
        return false;
    }

    static bool IsChest(Collider collider)
    {
        if (collider.GetComponentInParent<Luggage>()) { return true; }
        SpineCheck spine = collider.GetComponentInParent<SpineCheck>();
        return spine && spine.name.StartsWith("RespawnChest", System.StringComparison.Ordinal);
    }

    internal static MeshRenderer FindRenderer(Collider collider, Mesh mesh)
    {
        // Lookup order: own renderer, then the parent's renderer when it shows the same mesh (or
        // the coating's original) at the same transform, or when this is a named collision child
        // centred within 0.1 m of the parent's bounds, then matching children and siblings.
        if (collider.TryGetComponent(out MeshRenderer renderer)) { return renderer; }
        Transform branch = collider.transform, group = branch.parent;
        if (group && group.TryGetComponent(out MeshRenderer groupRenderer))
        {
            if (mesh && group.TryGetComponent(out MeshFilter groupFilter)
                && (groupFilter.sharedMesh == mesh
                    || WinterBiomes.Coating(groupRenderer)?.OriginalMesh == mesh)
                && group.localToWorldMatrix == branch.localToWorldMatrix) { return groupRenderer; }
            string name = branch.name;
            if ((name.IndexOf("collider", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("collision", System.StringComparison.OrdinalIgnoreCase) >= 0)
                && groupRenderer.bounds.SqrDistance(collider.bounds.center) < 0.01f) { return groupRenderer; }
        }
        if (!mesh) { return null; }
        return SameMesh(branch, branch, mesh) ?? (group ? SameMesh(group, branch, mesh) : null);
    }

    static MeshRenderer SameMesh(Transform group, Transform collision, Mesh mesh)
    {
        // Groups with more than 24 children are not searched.
        if (group.childCount > 24) { return null; }
        for (int i = 0; i < group.childCount; i++)
        {
            Transform child = group.GetChild(i);
            if (child.TryGetComponent(out MeshFilter filter)
                && child.TryGetComponent(out MeshRenderer renderer)
                && (filter.sharedMesh == mesh
                    || WinterBiomes.Coating(renderer)?.OriginalMesh == mesh)
                && child.localToWorldMatrix == collision.localToWorldMatrix) { return renderer; }
        }
        return null;
    }

    static void Classify(ref Contact contact, WinterBiomes.Change paint)
    {
        contact.Paint = paint;
        contact.NativeRevision = nativeRevision;
        contact.Slope = 2f; contact.Slopes = null; contact.TriangleEnds = null;
        bool native = paint == null;
        int first = 0;
        IReadOnlyList<Material> slots;
        if (native)
        {
            Transform ancestor = contact.Renderer.transform;
            // Native surfaces count only under an ancestor named "Alpine"; elsewhere Slope stays
            // 2.
            while (ancestor && ancestor.name != "Alpine") { ancestor = ancestor.parent; }
            if (!ancestor) { return; }
            contact.Renderer.GetSharedMaterials(nativeSlots);
            slots = nativeSlots;
        }
        else
        {
            slots = paint.After;
            // A split owner must collide with its un-split original mesh.
            if (paint.SplitMesh)
            {
                if (contact.CollisionMesh != paint.OriginalMesh) { return; }
                // The added split slots follow the Before slots, so only those are read.
                first = paint.Before.Length;
            }
        }
        if (slots.Count <= first) { return; }
        float value = SnowSurfaces.TrackSlope(slots[first], native);
        for (int i = first + 1; i < slots.Count; i++)
        {
            // When limits differ, per-submesh limits need a triangle mesh whose submesh count
            // matches the slots; any failed check leaves Slope at 2.
            if (SnowSurfaces.TrackSlope(slots[i], native) != value)
            {
                Mesh mesh = contact.CollisionMesh;
                if (!mesh || mesh.subMeshCount != slots.Count - first) { return; }
                if (first == 0 && (!contact.Renderer.TryGetComponent(out MeshFilter filter)
                                   || filter.sharedMesh != mesh)) { return; }
                int triangles = 0;
                float[] slopes = new float[mesh.subMeshCount];
                int[] ends = new int[slopes.Length];
                for (int m = 0; m < slopes.Length; m++)
                {
                    if (mesh.GetTopology(m) != MeshTopology.Triangles) { return; }
                    slopes[m] = SnowSurfaces.TrackSlope(slots[first + m], native);
                    triangles += (int)(mesh.GetIndexCount(m) / 3);
                    ends[m] = triangles;
                }
                contact.Slopes = slopes;
                contact.TriangleEnds = ends;
                return;
            }
        }
        contact.Slope = value;
    }

    // Down-facing mesh faces of the given renderer may stand like a floor. The mesh is
    // captured with the set, so a face index only counts while that mesh collides.
    internal static void SetRoof(MeshRenderer renderer, Mesh mesh, HashSet<int> faces)
        => roofs[renderer] = (mesh, faces);

    /// <summary>
    /// nativeSlots is a reused buffer for GetSharedMaterials.
    /// </summary>
    internal static void ForgetContacts()
    { System.Array.Clear(cache, 0, cache.Length); nativeSlots.Clear(); }

    internal static void Clear()
    { ForgetContacts(); roofs.Clear(); }
}
