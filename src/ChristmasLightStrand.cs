/*
 * Builds procedural light-strand meshes in four fixed layouts: a coil, a rail, a campfire garland
 * and a span along a vine's collider chain. Each public factory creates a fresh builder, computes
 * a path of local-space points, and calls Wire for the tube and Lamp for each bulb, in either
 * order. Both write into shared vertex, UV and two index lists, so ring indices stay valid only
 * within that builder. Finish then turns the accumulated lists into a single mesh, so a builder is
 * used once.
 */
using UnityEngine;
using System.Collections.Generic;

namespace PeakWinterEvent
{
    // Builds a strand mesh with two submeshes: the cord and clips first,
    // the bulbs second. Colour comes from the UV position in a palette.
    internal sealed class ChristmasLightStrand
    {
        /// <summary>
        /// Vertices per ring; Ring, Join and the apex fan in Lamp all assume this count.
        /// </summary>
        const int Sides = 8;
        /// <summary>
        /// UV coordinates into the palette; Pine colours cord and clip, Brass the lamp cap.
        /// </summary>
        static readonly Vector2 Pine = new Vector2(0.42f, 0.42f);
        static readonly Vector2 Brass = new Vector2(0.42f, 0.12f);
        /// <summary>
        /// Four bulb tones, picked cyclically by lamp index.
        /// </summary>
        static readonly Vector2[] glass =
        {
            new Vector2(0.25f, 0.25f), new Vector2(0.25f, 0.75f),
            new Vector2(0.75f, 0.25f), new Vector2(0.75f, 0.75f)
        };
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> cord = new List<int>();
        readonly List<int> bulbs = new List<int>();

        // A coil wound three times around the long axis, with a lamp on
        // every ninth point.
        internal static Mesh Coil()
        {
            ChristmasLightStrand builder = new ChristmasLightStrand();
            // 97 points so that i/96 reaches exactly 1 and the coil's last point lands on z =
            // 0.505.
            Vector3[] points = new Vector3[97];
            for (int i = 0; i <= 96; i++)
            {
                float t = i / 96f;
                float angle = t * Mathf.PI * 6f;
                Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                points[i] = new Vector3(0f, 0.181f, Mathf.Lerp(0.343f, 0.505f, t))
                    + radial * 0.105f;
                // Picks i = 4, 13, …, 94, eleven lamps with indices 0 to 10, so tones cycle
                // through all four colours.
                if (i % 9 == 4)
                    builder.Lamp(points[i], (radial + Vector3.forward * 0.34f).normalized, 0.024f, i / 9);
            }
            builder.Wire(points, 0.009f);
            return builder.Finish("Wound Christmas light cord");
        }

        // A rail running along both sides; lamps sit on every other point,
        // skipping the middle one, and point down and outward.
        internal static Mesh Rail()
        {
            ChristmasLightStrand builder = new ChristmasLightStrand();
            Vector3[] points =
            {
                new Vector3(0.073f, 0.205f, 0.380f), new Vector3(0.067f, 0.185f, 0.300f),
                new Vector3(0.076f, 0.195f, 0.270f), new Vector3(0.057f, 0.180f, 0.200f),
                new Vector3(0.053f, 0.165f, 0.120f), new Vector3(0.042f, 0.145f, 0.040f),
                new Vector3(0.034f, 0.120f, 0.000f), new Vector3(0.000f, 0.143f, 0.000f),
                new Vector3(-0.034f, 0.120f, 0.000f), new Vector3(-0.042f, 0.145f, 0.040f),
                new Vector3(-0.053f, 0.165f, 0.120f), new Vector3(-0.057f, 0.180f, 0.200f),
                new Vector3(-0.076f, 0.195f, 0.270f), new Vector3(-0.067f, 0.185f, 0.300f),
                new Vector3(-0.073f, 0.205f, 0.380f)
            };
            builder.Wire(points, 0.006f);
            // Uses odd indices 1, 3, 5, 9, 11 and 13, giving tone indices 0, 1, 2, 4, 5 and 6.
            // Mathf.Sign(x) makes each lamp lean out to its own side of the rail.
            for (int i = 1; i < points.Length - 1; i += 2)
                if (i != 7)
                    builder.Lamp(points[i], new Vector3(Mathf.Sign(points[i].x), -0.72f, -0.26f).normalized,
                        0.016f, i / 2);
            return builder.Finish("Christmas launcher lights");
        }

        // A closed cord of 48 points at radius 1.1 around a campfire, in eight scallops that hang
        // from 0.4 to 0.15 above it, with a lamp below every odd point (24 in all).
        internal static Mesh Garland()
        {
            ChristmasLightStrand builder = new ChristmasLightStrand();
            // Point 48 repeats point 0, so the strand closes on itself.
            Vector3[] points = new Vector3[49];
            for (int i = 0; i <= 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f, sag = Mathf.Sin(angle * 4f);
                points[i] = new Vector3(Mathf.Cos(angle) * 1.1f, 0.4f - 0.25f * sag * sag, Mathf.Sin(angle) * 1.1f);
                if (i % 2 == 1) builder.Lamp(points[i], Vector3.down, 0.05f, i / 2);
            }
            builder.Wire(points, 0.012f);
            return builder.Finish("Campfire string lights");
        }

        internal static Mesh Span(JungleVine vine)
        {
            ChristmasLightStrand builder = new ChristmasLightStrand();
            // Each child of colliderRoot becomes one path point, shifted down by colliderOffset
            // and then taken into the vine's local space so the mesh follows the vine transform.
            Vector3[] points = new Vector3[vine.colliderRoot.childCount];
            float[] distances = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 world = vine.colliderRoot.GetChild(i).position
                    + Vector3.down * vine.colliderOffset;
                points[i] = vine.transform.InverseTransformPoint(world);
                // distances holds the cumulative arc length to each point, with distances[0] = 0;
                // the lamp placement below searches it.
                if (i > 0) distances[i] = distances[i - 1] + Vector3.Distance(points[i - 1], points[i]);
            }
            // lamps are spread evenly along the chain's length and hang
            // downward, alternating to either side
            builder.Wire(points, 0.042f);
            float length = distances[distances.Length - 1];
            // Roughly one lamp per 0.78 units of chain, clamped to 1..96; a 3.9-unit chain gets 5
            // lamps.
            int lamps = Mathf.Clamp(Mathf.RoundToInt(length / 0.78f), 1, 96);
            int segment = 1;
            for (int lamp = 0; lamp < lamps; lamp++)
            {
                // Lamps sit at the centres of equal slices; with length 3.9 and 5 lamps, lamp 0 is
                // at 0.39 and lamp 4 at 3.51.
                float distance = length * (lamp + 0.5f) / lamps;
                while (segment < points.Length - 1 && distances[segment] < distance) segment++;
                // segment only moves forward because lamp distances increase, so the whole search
                // is linear in the point count.
                float blend = Mathf.InverseLerp(distances[segment - 1], distances[segment], distance);
                Vector3 point = Vector3.Lerp(points[segment - 1], points[segment], blend);
                Vector3 tangent = (points[segment] - points[segment - 1]).normalized;
                Vector3 side = Vector3.Cross(tangent,
                    vine.transform.InverseTransformDirection(Vector3.up)).normalized;
                Vector3 direction = (vine.transform.InverseTransformDirection(Vector3.down)
                    + side * (lamp % 2 == 0 ? 0.44f : -0.44f)).normalized;
                // Lamp size is capped at 0.104, and short chains shrink it to length/8.
                builder.Lamp(point, direction, Mathf.Min(0.104f, length / 8f), lamp);
            }
            return builder.Finish("Christmas chain span");
        }

        /// <summary>
        /// Returns a unit vector perpendicular to axis, crossing with right instead of up when the
        /// axis is near vertical (|y| ≥ 0.85) so the cross product never collapses.
        /// </summary>
        static Vector3 Side(Vector3 axis)
        {
            return Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.85f ? Vector3.up : Vector3.right).normalized;
        }

        /// <summary>
        /// Appends Sides vertices on a circle around center in the plane of side and along×side,
        /// all with one palette UV, and returns the first index. side should be perpendicular to
        /// along for a true circle.
        /// </summary>
        int Ring(Vector3 center, Vector3 along, Vector3 side, float radius, Vector2 color)
        {
            int first = vertices.Count;
            Vector3 up = Vector3.Cross(along, side).normalized;
            for (int i = 0; i < Sides; i++)
            {
                float angle = i * (Mathf.PI * 2f / Sides);
                vertices.Add(center + radius * (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)));
                uv.Add(color);
            }
            return first;
        }

        /// <summary>
        /// Stitches two rings made by Ring into a tube: two triangles per side, wrapping index
        /// Sides-1 back to 0.
        /// </summary>
        static void Join(List<int> faces, int lower, int upper)
        {
            for (int i = 0; i < Sides; i++)
            {
                int j = (i + 1) % Sides;
                faces.Add(lower + i); faces.Add(lower + j); faces.Add(upper + i);
                faces.Add(lower + j); faces.Add(upper + j); faces.Add(upper + i);
            }
        }

        void Wire(Vector3[] path, float radius)
        {
            // The side vector is carried from ring to ring so the tube does not twist.
            Vector3 side = Side((path[1] - path[0]).normalized);
            int previous = -1;
            for (int i = 0; i < path.Length; i++)
            {
                // Central difference for the tangent; the ends fall back to one-sided differences.
                Vector3 along = (path[Mathf.Min(i + 1, path.Length - 1)]
                    - path[Mathf.Max(i - 1, 0)]).normalized;
                // Skips points whose neighbours coincide, where no direction exists; the next ring
                // then joins straight to the last one made.
                if (along.sqrMagnitude < 0.5f) continue;
                // Projecting the previous side onto the new ring's plane keeps successive rings
                // aligned. Side() is only used when that projection degenerates.
                side = Vector3.ProjectOnPlane(side, along).normalized;
                if (side.sqrMagnitude < 0.5f) side = Side(along);
                int ring = Ring(path[i], along, side, radius, Pine);
                if (previous >= 0) Join(cord, previous, ring);
                previous = ring;
            }
        }

        /// <summary>
        /// Adds 41 vertices per lamp: two cord-submesh rings (clip and cap), three bulb rings and
        /// an apex. For radius 0.05 the cap sits 0.034 along direction, the bulb is widest (0.05)
        /// at 0.0675 and the tip ends at 0.151.
        /// </summary>
        void Lamp(Vector3 basePoint, Vector3 direction, float radius, int index)
        {
            Vector3 side = Side(direction);
            // clip: the little capsule grows out of the wire it hangs from
            int clip = Ring(basePoint, direction, side, radius * 0.43f, Pine);
            Vector3 top = basePoint + direction * (radius * 0.68f);
            int cap = Ring(top, direction, side, radius * 0.55f, Brass);
            Join(cord, clip, cap);
            // tapered bulb body; each lamp takes its tone from its index
            Vector2 tone = glass[index % glass.Length];
            int lower = Ring(top, direction, side, radius * 0.5f, tone);
            int upper = Ring(top + direction * (radius * 0.67f), direction, side, radius, tone);
            Join(bulbs, lower, upper);
            lower = Ring(top + direction * (radius * 1.5f), direction, side, radius * 0.77f, tone);
            Join(bulbs, upper, lower);
            // Closes the bulb with a fan of Sides triangles from the last ring to a single tip
            // vertex.
            int apex = vertices.Count;
            vertices.Add(top + direction * (radius * 2.34f));
            uv.Add(tone);
            for (int i = 0; i < Sides; i++)
            {
                bulbs.Add(lower + i); bulbs.Add(lower + (i + 1) % Sides); bulbs.Add(apex);
            }
        }

        Mesh Finish(string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.hideFlags = HideFlags.DontSave;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            // The submesh count must be set before SetTriangles can fill submesh 1. Cord and clips
            // go into 0 and bulbs into 1, so renderers need two materials in that order.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(cord, 0);
            mesh.SetTriangles(bulbs, 1);
            // Rings share vertices between adjacent faces, so the recalculated normals give smooth
            // shading around each tube.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true frees the CPU-side copy, which makes the mesh no longer readable from
            // script afterwards.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
