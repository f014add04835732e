// Stand-in for Unity's physics queries, written from the plugin's calls: not the engine. Queries are
// answered from the colliders in the scene (transformed by position, rotation and lossyScale); nothing is simulated.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space axis-aligned box around the shape.
        public Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.PositiveInfinity, max = -min;
                foreach (var (points, r) in Cores())
                    foreach (var p in points) { min = Vector3.Min(min, p - Vector3.one * r); max = Vector3.Max(max, p + Vector3.one * r); }
                return min.x > max.x ? new Bounds(transform.position, Vector3.zero) : new Bounds((min + max) * .5f, max - min);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var d = ray.direction;
            return enabled && gameObject.activeInHierarchy && d.sqrMagnitude > 0 && Cast(ray.origin, d.normalized, maxDistance, out hitInfo);
        }

        // Ray (unit direction) against this shape; the origin inside a solid shape gives no hit.
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, out RaycastHit hit) { hit = default; return false; }
        // Convex cores (world points) and their rounding radius; the shape is their union.
        internal virtual IEnumerable<(Vector3[] points, float radius)> Cores() { yield break; }

        internal Vector3 ToLocal(Vector3 p) => Div(Quaternion.Inverse(transform.rotation) * (p - transform.position), transform.lossyScale);
        internal Vector3 ToLocalDir(Vector3 d) => Div(Quaternion.Inverse(transform.rotation) * d, transform.lossyScale);
        internal Vector3 ToWorld(Vector3 p) => transform.position + transform.rotation * Vector3.Scale(p, transform.lossyScale);
        internal Vector3 NormalToWorld(Vector3 n) => (transform.rotation * Div(n, transform.lossyScale)).normalized;
        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        internal static Vector3 Abs(Vector3 a) => new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));

        internal bool Hit(Vector3 o, Vector3 d, float t, Vector3 normal, int triangle, float max, out RaycastHit hit)
        {
            hit = new RaycastHit { point = o + d * t, normal = normal, distance = t, collider = this, triangleIndex = triangle };
            return t >= 0 && t <= max;
        }

        // First entry of the ray into a sphere, or -1.
        internal static float Sphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r, disc = b * b - cc;
            return cc <= 0 || disc < 0 ? -1 : -b - Mathf.Sqrt(disc);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Vector3 wo, Vector3 wd, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 lo = ToLocal(wo), ld = ToLocalDir(wd), half = Abs(size) * .5f;
            float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z }, lo3 = { center.x - half.x, center.y - half.y, center.z - half.z },
                hi3 = { center.x + half.x, center.y + half.y, center.z + half.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0) { if (o[i] < lo3[i] || o[i] > hi3[i]) return false; continue; }
                float t1 = (lo3[i] - o[i]) / d[i], t2 = (hi3[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; sign = d[i] > 0 ? -1 : 1; }
                far = Mathf.Min(far, t2);
            }
            if (axis < 0 || near > far || near < 0) return false;
            var n = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            return Hit(wo, wd, near, NormalToWorld(n), -1, max, out hit);
        }

        internal override IEnumerable<(Vector3[], float)> Cores()
        {
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = ToWorld(center + Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2) * 2 - 1)));
            yield return (c, 0);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        Vector3 S => Abs(transform.lossyScale);
        float R => radius * Mathf.Max(S.x, Mathf.Max(S.y, S.z));

        internal override bool Cast(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            Vector3 c = ToWorld(center);
            float t = Sphere(o, d, c, R);
            return Hit(o, d, t, (o + d * t - c).normalized, -1, max, out hit);
        }

        internal override IEnumerable<(Vector3[], float)> Cores() { yield return (new[] { ToWorld(center) }, R); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;

        // World end points of the core segment and the world radius.
        (Vector3 a, Vector3 b, float r) Shape()
        {
            var s = Abs(transform.lossyScale);
            float along = direction == 0 ? s.x : direction == 1 ? s.y : s.z;
            float r = radius * (direction == 0 ? Mathf.Max(s.y, s.z) : direction == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y));
            float half = Mathf.Max(height * .5f * along, r) - r;
            var axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            var c = ToWorld(center);
            return (c - axis * half, c + axis * half, r);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            var (a, b, r) = Shape();
            var ab = b - a;
            float len = ab.magnitude;
            var u = len > 0 ? ab / len : Vector3.up;
            var m = o - a;
            if ((m - u * Mathf.Clamp(Vector3.Dot(m, u), 0, len)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity; Vector3 axisPoint = a;
            foreach (var c in new[] { a, b })
            {
                float t = Sphere(o, d, c, r);
                if (t >= 0 && t < best) { best = t; axisPoint = c; }
            }
            if (len > 0)
            {
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float t = (-B - Mathf.Sqrt(disc)) / A, s = Vector3.Dot(m + d * t, u);
                    if (t >= 0 && t < best && s >= 0 && s <= len) { best = t; axisPoint = a + u * s; }
                }
            }
            if (float.IsInfinity(best)) return false;
            return Hit(o, d, best, (o + d * best - axisPoint).normalized, -1, max, out hit);
        }

        internal override IEnumerable<(Vector3[], float)> Cores() { var (a, b, r) = Shape(); yield return (new[] { a, b }, r); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = (MeshColliderCookingOptions)30;

        // Triangle by triangle in local space, front faces only; a concave mesh reports the triangle's index.
        internal override bool Cast(Vector3 wo, Vector3 wd, float max, out RaycastHit hit)
        {
            // With convex set, the ray still meets the mesh's own triangles here, while Unity
            // casts against the convex hull it builds from the mesh. Only the triangle index of -1
            // follows Unity.
            hit = default;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.Points; int[] tri = sharedMesh.Triangles;
            Vector3 o = ToLocal(wo), d = ToLocalDir(wd), normal = default;
            float best = float.PositiveInfinity; int face = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, n = Vector3.Cross(e1, e2);
                Vector3 pv = Vector3.Cross(d, e2), tv = o - a, qv = Vector3.Cross(tv, e1);
                float det = Vector3.Dot(e1, pv);
                if (det <= 1e-12f) continue;
                float t = Vector3.Dot(e2, qv) / det, p = Vector3.Dot(tv, pv) / det, q = Vector3.Dot(d, qv) / det;
                if (t < 0 || p < 0 || q < 0 || p + q > 1 || t >= best) continue;
                best = t; face = i / 3; normal = n;
            }
            return face >= 0 && Hit(wo, wd, best, NormalToWorld(normal), convex ? -1 : face, max, out hit);
        }

        internal override IEnumerable<(Vector3[], float)> Cores()
        {
            if (sharedMesh == null) yield break;
            var v = Array.ConvertAll(sharedMesh.Points, ToWorld);
            if (convex) { if (v.Length > 0) yield return (v, 0); yield break; }
            var tri = sharedMesh.Triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3) yield return (new[] { v[tri[i]], v[tri[i + 1]], v[tri[i + 2]] }, 0);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public int triangleIndex;
        // The body's transform when the collider is on a rigidbody, else the collider's.
        public Transform transform => collider == null ? null : collider.attachedRigidbody is Rigidbody r && r != null ? r.transform : collider.transform;
    }

    public static class PhysicsSceneExtensions
    {
        /// <summary>
        /// Each call here gives a view that sees only this scene's colliders. In Unity, a scene
        /// loaded without a local physics mode answers with the shared default physics scene, whose
        /// queries see the colliders of all such scenes.
        /// </summary>
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene(scene);
    }

    // A scene's view of physics: queries see only that scene's colliders (the default value sees all).
    public struct PhysicsScene
    {
        readonly Scene scene; readonly bool scoped;
        internal PhysicsScene(Scene scene) { this.scene = scene; scoped = true; }

        IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c != null && c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0
                    && (triggers || !c.isTrigger) && (!scoped || c.gameObject.scene.Equals(scene))) yield return c;
        }

        // Every collider's first hit, nearest first.
        internal List<RaycastHit> All(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0) return hits;
            foreach (var c in Candidates(mask, q))
                if (c.Cast(origin, direction.normalized, max, out var h)) hits.Add(h);
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => All(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = All(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits come back sorted nearest first, and a short array keeps the nearest ones, while
        /// Unity leaves the order of these results undefined.
        /// </summary>
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = All(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, raycastHits.Length);
            hits.CopyTo(0, raycastHits, 0, n);
            return n;
        }

        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2) * 2 - 1));
            return Overlap(c, 0, results, layerMask, queryTriggerInteraction);
        }

        public int OverlapCapsule(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new[] { point0, point1 }, radius, results, layerMask, queryTriggerInteraction);

        int Overlap(Vector3[] shape, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            Vector3 min = shape[0], max = shape[0];
            foreach (var p in shape) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            int n = 0;
            foreach (var c in Candidates(mask, q))
            {
                if (n == results.Length) break;
                foreach (var (points, r) in c.Cores())
                {
                    float reach = radius + r;
                    Vector3 lo = points[0], hi = points[0];
                    foreach (var p in points) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                    bool apart = lo.x - reach > max.x || lo.y - reach > max.y || lo.z - reach > max.z || hi.x + reach < min.x || hi.y + reach < min.y || hi.z + reach < min.z;
                    if (!apart && Gjk.Distance(shape, points) <= reach) { results[n++] = c; break; }
                }
            }
            return n;
        }
    }

    // Distance between the convex hulls of two point sets (GJK), 0 when they meet.
    static class Gjk
    {
        static Vector3 Support(Vector3[] s, Vector3 d)
        {
            var best = s[0];
            foreach (var p in s) if (Vector3.Dot(p, d) > Vector3.Dot(best, d)) best = p;
            return best;
        }

        internal static float Distance(Vector3[] a, Vector3[] b)
        {
            var simplex = new List<Vector3>();
            var v = a[0] - b[0];
            for (int i = 0; i < 64; i++)
            {
                float vv = v.sqrMagnitude;
                if (vv < 1e-12f) return 0;
                var w = Support(a, -v) - Support(b, v);
                if (vv - Vector3.Dot(v, w) <= 1e-6f * vv + 1e-12f) break;
                simplex.Add(w);
                (v, simplex) = Closest(simplex);
                if (simplex.Count == 4) return 0;
            }
            return v.magnitude;
        }

        // Point of the simplex nearest the origin and the vertices that span it.
        static (Vector3, List<Vector3>) Closest(List<Vector3> s)
        {
            if (s.Count == 1) return (s[0], s);
            if (s.Count == 2) return Segment(s[0], s[1]);
            if (s.Count == 3) return Triangle(s[0], s[1], s[2]);
            bool inside = true;
            (Vector3, List<Vector3>) best = default; float bestD = float.PositiveInfinity;
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = s[(i + 1) % 4], b = s[(i + 2) % 4], c = s[(i + 3) % 4], n = Vector3.Cross(b - a, c - a);
                if (Vector3.Dot(n, -a) * Vector3.Dot(n, s[i] - a) <= 0) inside = false;
                var f = Triangle(a, b, c);
                if (f.Item1.sqrMagnitude < bestD) { bestD = f.Item1.sqrMagnitude; best = f; }
            }
            return inside ? (Vector3.zero, s) : best;
        }

        static (Vector3, List<Vector3>) Segment(Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(-Vector3.Dot(a, ab) / ab.sqrMagnitude) : 0;
            return t <= 0 ? (a, new List<Vector3> { a }) : t >= 1 ? (b, new List<Vector3> { b }) : (a + ab * t, new List<Vector3> { a, b });
        }

        static (Vector3, List<Vector3>) Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            var n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude > 1e-20f)
            {
                var p = n * (Vector3.Dot(a, n) / n.sqrMagnitude);
                if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= 0 && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= 0
                    && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= 0) return (p, new List<Vector3> { a, b, c });
            }
            var best = Segment(a, b);
            foreach (var e in new[] { Segment(b, c), Segment(c, a) }) if (e.Item1.sqrMagnitude < best.Item1.sqrMagnitude) best = e;
            return best;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1, DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => default(PhysicsScene).Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => default(PhysicsScene).Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => default(PhysicsScene).Raycast(origin, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }

    // Data only: nothing moves a body.
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// centerOfMass stays at zero, the transform's origin, unless it is set, so by default this
        /// is the transform's position; Unity computes centerOfMass from the attached colliders
        /// until it is set. IsSleeping below looks only at the current velocities, with no delay,
        /// while Unity lets a body sleep once its mass-normalised kinetic energy falls below
        /// Rigidbody.sleepThreshold.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        // A body at rest sleeps.
        public bool IsSleeping() => linearVelocity.sqrMagnitude + angularVelocity.sqrMagnitude < 0.01f;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    // What a collision message reports; the test or the game stand-in fills it.
    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }
}
