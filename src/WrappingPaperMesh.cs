/*
 * Builds procedural Unity meshes from one texture: a paper roll with a hanging loose end, stacked
 * ring bands for body parts, and one dynamic strip refitted in place. Each static Make method
 * creates a new builder, appends quads into its vertex, UV and triangle lists through Quad, Solid
 * and Band, then Finish copies them into a Mesh with recalculated normals and bounds. MakeBinding
 * instead returns a fixed vertex array that the caller keeps and hands to FitBinding, which
 * overwrites the positions. Paper maps into one rectangle of the texture, while the named points
 * color whole faces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakWinterEvent
{
    /// <summary>
    /// Builds the wrapping-paper meshes: the paper roll, the wraps for the
    /// torso, face and limbs, and the strip fitted around the body.
    /// </summary>
    internal sealed class WrappingPaperMesh
    {
        /// <summary>
        /// Single texture points for flat-colored faces: Solid gives all four corners the same
        /// point, so the face samples one spot.
        /// </summary>
        private static readonly Vector2
            Cream = new(.907f, .411f), Shadow = new(.934f, .18f), Gold = new(.755f, .86f), Edge = new(.023f, .32f);
        /// <summary>
        /// Segments per ring; the binding's arrays and directions are sized from it, so raising it
        /// adds vertices everywhere.
        /// </summary>
        private const int Sides = 24;
        private readonly List<Vector3> vertices = [];
        private readonly List<Vector2> uvs = [];
        private readonly List<int> triangles = [];
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
        {
            // Base index of the four new vertices; the triangles (i, i+1, i+2) and (i, i+2, i+3)
            // split the quad along a–c, so corners must run in order around the face, and
            // reversing that order flips which side is visible.
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            uvs.Add(uvA); uvs.Add(uvB); uvs.Add(uvC); uvs.Add(uvD);
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
        }
        private void Solid(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 color) => Quad(a, b, c, d, color, color, color, color);

        // Maps (u, v) onto the paper region of the texture.
        private static Vector2 Paper(float u, float v) => new(.009f + .480f * u, .009f + .470f * v);

        /// <summary>Pulled-out outer roll, closed sealed ends, and opaque pasted edge.</summary>
        internal static Mesh MakeRoll(float scale)
        {
            WrappingPaperMesh mesh = new();

            // Point at fraction turn around a circle of radius y in the XY plane, at depth z along
            // the roll axis, all scaled; turn .25 with y .111 gives (0, .111, z) times scale.
            Vector3 Tube(float turn, float y, float z) => new Vector3(Mathf.Cos(turn * Mathf.PI * 2f), Mathf.Sin(turn * Mathf.PI * 2f), 0f) * y * scale + new Vector3(0, 0, z) * scale;
            for (int i = 0; i < Sides; i++)
            {
                float t0 = i / (float)Sides, t1 = (i + 1) / (float)Sides;
                // The outer wall at radius .111 wraps the paper once around (u) and along the
                // length (v 0 to 1); the inner wall at .044 lists corners in reverse so it faces
                // into the hollow core.
                mesh.Quad(Tube(t0, .111f, -.300f), Tube(t1, .111f, -.300f), Tube(t1, .111f, .300f), Tube(t0, .111f, .300f), Paper(t0, 0), Paper(t1, 0), Paper(t1, 1), Paper(t0, 1));
                mesh.Solid(Tube(t0, .044f, .300f), Tube(t1, .044f, .300f), Tube(t1, .044f, -.300f), Tube(t0, .044f, -.300f), Shadow);
                foreach (int end in new[] { -1, 1 })
                {
                    // Swapping a and b per end flips the winding so each cap faces outward along
                    // its own end of the axis.
                    float a = end == 1 ? t0 : t1, b = end == 1 ? t1 : t0, z = end * .300f;
                    void Ring(float r1, float r2, Vector2 uv) => mesh.Solid(Tube(a, r1, z), Tube(b, r1, z), Tube(b, r2, z), Tube(a, r2, z), uv);
                    // Five rings fill the cap from .111 down to the core at .044; each inner
                    // radius equals the next outer radius, so the rings meet with no gaps.
                    Ring(.111f, .103f, Edge); Ring(.103f, .084f, Cream); Ring(.084f, .081f, Gold); Ring(.081f, .060f, Cream); Ring(.060f, .044f, Gold);
                }
            }

            // The loose end of the paper hangs off the roll as a thin,
            // two-sided strip with solid edges.
            Vector2[] edges = [new(-.090f, .065f), new(-.132f, -.001f), new(-.166f, -.034f), new(-.208f, -.049f)];
            Vector3 EdgeAt(int i, float sideZ) => new Vector3(edges[i].x, edges[i].y, sideZ) * scale;
            // Each of the three segments gets a front quad, a back quad shifted by outward with
            // reversed corners, and solid rims on both long sides, giving the strip thickness.
            for (int i = 0; i < edges.Length - 1; i++)
            {
                var a = EdgeAt(i, -.300f); var b = EdgeAt(i + 1, -.300f);
                var c = EdgeAt(i + 1, .300f); var d = EdgeAt(i, .300f);
                var outward = new Vector3(.0018f, -.0024f, 0f) * scale;
                // u advances .075 per segment: segment 0 spans .720 to .795, segment 2 spans .870
                // to .945.
                float u0 = .720f + i * .075f, u1 = u0 + .075f;
                mesh.Quad(a, b, c, d, Paper(u0, 0f), Paper(u1, 0f), Paper(u1, 1f), Paper(u0, 1f));
                mesh.Quad(d + outward, c + outward, b + outward, a + outward, Paper(u0, 1f), Paper(u1, 1f), Paper(u1, 0f), Paper(u0, 0f));
                mesh.Solid(a, a + outward, b + outward, b, Edge);
                mesh.Solid(c, c + outward, d + outward, d, Edge);
                // The first profile point lies at about radius .111, on the roll's outer wall, so
                // only the free tip needs a closing rim.
                if (i == edges.Length - 2) mesh.Solid(b, b + outward, c + outward, c, Edge);
            }
            return mesh.Finish("Holiday paper roll");
        }
        /// <summary>
        /// Adds one ring between heights y0 and y1 whose elliptical section changes from radii (x0,
        /// z0) to (x1, z1); with solid set every corner takes that point, otherwise u runs once
        /// around and v spans texBottom to texTop.
        /// </summary>
        private void Band(float y0, float y1, float x0, float z0, float x1, float z1, float slope,
            float texBottom, float texTop, Vector2? solid = null)
        {
            Vector3 Ring(float turn, float y, float x, float z)
            {
                float theta = turn * Mathf.PI * 2f;
                // Sine on x and cosine on z start the ring at +z; the slope term tilts it, adding
                // slope to y at turn .25 (+x) and subtracting it at turn .75.
                return new Vector3(Mathf.Sin(theta) * x, y + slope * Mathf.Sin(theta), Mathf.Cos(theta) * z);
            }
            for (int i = 0; i < Sides; i++)
            {
                float t0 = i / (float)Sides, t1 = (i + 1) / (float)Sides;
                var a = Ring(t0, y0, x0, z0);
                var b = Ring(t1, y0, x0, z0);
                var c = Ring(t1, y1, x1, z1);
                var d = Ring(t0, y1, x1, z1);
                Quad(a, b, c, d, solid ?? Paper(t0, texBottom), solid ?? Paper(t1, texBottom), solid ?? Paper(t1, texTop), solid ?? Paper(t0, texTop));
            }
        }

        internal static Mesh MakeTorso()
        {
            WrappingPaperMesh mesh = new();
            // Textured bands overlap in height and continue in v (.32, then .66) so seams are
            // hidden, thin solid bands sit at those seams, and the gold band's slope of .52 tilts
            // it steeply across the body.
            mesh.Band(-1.08f, -.42f, .76f, .74f, .95f, .80f, .12f, .01f, .32f);
            mesh.Band(-.53f, .08f, .99f, .86f, .97f, .82f, .15f, .32f, .66f);
            mesh.Band(-.55f, -.50f, .94f, .81f, .993f, .865f, .15f, 0, 0, Edge);
            mesh.Band(-.02f, .54f, 1.03f, .88f, .95f, .77f, .16f, .66f, .98f);
            mesh.Band(-.04f, .015f, .972f, .81f, 1.035f, .885f, .16f, 0, 0, Edge);
            mesh.Band(-.10f, .035f, 1.04f, .90f, 1.04f, .90f, .52f, 0, 0, Gold);
            return mesh.Finish("Folded holiday jacket");
        }
        internal static Mesh MakeFace()
        {
            WrappingPaperMesh mesh = new();
            mesh.Band(-.80f, -.47f, .68f, .68f, .94f, .94f, .028f, .06f, .44f);
            mesh.Band(-.50f, -.18f, .96f, .96f, 1.02f, 1.02f, .028f, .40f, .74f);
            return mesh.Finish("Overlapping holiday scarf");
        }

        internal static Mesh MakeSleeve()
        {
            WrappingPaperMesh mesh = new();
            mesh.Band(-.12f, .49f, .55f, .56f, .54f, .55f, .04f, .06f, .59f);
            mesh.Band(.45f, .99f, .58f, .58f, .55f, .55f, .04f, .56f, .95f);
            mesh.Band(.97f, 1.035f, .551f, .551f, .37f, .37f, .04f, 0, 0, Edge);
            return mesh.Finish("Wrapping paper sleeve");
        }
        internal static Mesh MakeForearm()
        {
            WrappingPaperMesh mesh = new();
            mesh.Band(-.21f, .20f, .39f, .38f, .37f, .37f, .07f, .55f, .94f);
            mesh.Band(.12f, .53f, .40f, .39f, .35f, .34f, .07f, .12f, .51f);
            mesh.Band(.49f, .64f, .36f, .35f, .30f, .30f, .065f, 0, 0, Gold);
            return mesh.Finish("Overlapping wrist binding");
        }
        internal static Mesh MakeHipWrap()
        {
            WrappingPaperMesh mesh = new();
            // Negative slope tilts these bands the opposite way, lowering the +x side.
            mesh.Band(-.23f, .24f, .81f, .72f, .88f, .76f, -.10f, .24f, .64f);
            mesh.Band(.15f, .62f, .91f, .77f, .83f, .73f, -.10f, .66f, .98f);
            mesh.Band(.12f, .17f, .85f, .74f, .92f, .78f, -.10f, 0, 0, Edge);
            return mesh.Finish("Folded waist binding");
        }
        internal static Mesh MakeThigh()
        {
            WrappingPaperMesh mesh = new();
            mesh.Band(.05f, .64f, .48f, .50f, .47f, .48f, .08f, .08f, .53f);
            mesh.Band(.52f, 1.04f, .51f, .52f, .43f, .44f, .08f, .46f, .93f);
            mesh.Band(.99f, 1.12f, .45f, .46f, .34f, .36f, .07f, 0, 0, Gold);
            return mesh.Finish("Overlapping thigh binding");
        }

        /// <summary>
        /// Sides + 1 unit directions; the last repeats the first, so the strip's seam has two
        /// vertex pairs at one position with u 1 and u 0.
        /// </summary>
        private static readonly Vector2[] directions = MakeDirections();
        private static Vector2[] MakeDirections()
        {
            Vector2[] directions = new Vector2[Sides + 1];
            for (int i = 0; i <= Sides; i++)
            {
                float theta = Mathf.PI * 2 * i / Sides;
                directions[i] = new Vector2(Mathf.Sin(theta), Mathf.Cos(theta));
            }
            return directions;
        }

        internal static Mesh MakeBinding(out Vector3[] points)
        {
            // A dynamic closed strip of paper; its points are placed by FitBinding.
            Mesh mesh = new() { name = "Continuous winding of gift paper", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic();
            // Two vertices per direction, 50 for 24 sides: even index is the lower edge, odd the
            // upper edge, matching how FitBinding writes them.
            points = new Vector3[(Sides + 1) * 2];
            var uvs = new Vector2[points.Length]; var normals = new Vector3[points.Length]; var triangles = new int[Sides * 6];
            for (int i = 0; i <= Sides; i++)
            {
                int p = i * 2;
                uvs[p] = Paper(i / (float)Sides, 0.19f); uvs[p + 1] = Paper(i / (float)Sides, .94f);
                normals[p] = normals[p + 1] = new Vector3(directions[i].x, 0f, directions[i].y);
                if (i == Sides) continue;
                // Each segment joins pair p, p+1 to the next pair p+2, p+3; the final pair only
                // closes the loop and starts no triangles.
                int o = i * 6; triangles[o] = p; triangles[o + 1] = p + 2; triangles[o + 2] = p + 3; triangles[o + 3] = p; triangles[o + 4] = p + 3; triangles[o + 5] = p + 1;
            }
            mesh.vertices = points; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles;
            return mesh;
        }

        /// <summary>Places the strip around the body as an ellipse that bulges
        /// out to reach whichever of the left and right points is nearer.</summary>
        internal static void FitBinding(Mesh mesh, Vector3[] points, Vector3 left, Vector3 right)
        {
            for (int i = 0; i < directions.Length; i++)
            {
                Vector2 d = directions[i];
                // reach is the ellipse's reach along d for semi-axes 1.08 in x and .94 in z, and
                // the vector below is the ellipse point whose outward normal is d. At d = (1, 0):
                // reach = 1.08, point = (1.08, .02, 0).
                float reach = Mathf.Sqrt(d.x * d.x * 1.08f * 1.08f + d.y * d.y * .94f * .94f);
                var point = new Vector3(d.x * 1.08f * 1.08f / reach, 0.02f, d.y * .94f * .94f / reach);
                // The sign of the projection of left minus right onto d picks left for directions
                // on its side and right otherwise; a tie picks left.
                var nearest = d.x * (left.x - right.x) + d.y * (left.z - right.z) >= 0 ? left : right;
                // If the chosen point's extent along d plus .61 passes the ellipse, the strip
                // moves .61 beyond that point at its height; at d = (1, 0) with nearest.x = .6, .6
                // + .61 = 1.21 > 1.08, so x becomes 1.21.
                if (nearest.x * d.x + nearest.z * d.y + .61f > reach)
                    point = new Vector3(nearest.x + 0.61f * d.x, nearest.y, nearest.z + 0.61f * d.y);
                // Tilts the whole loop: y gains .21 toward +x and loses .21 toward -x, then drops
                // .14; at d = (1, 0) the net change is +.07.
                point.y += d.x * 0.21f - 0.14f;
                points[i * 2] = point;
                points[i * 2 + 1] = point + Vector3.up * 0.30f;
            }
            // The Mesh holds its own copy of vertex data, so the edited array must be assigned
            // again; fresh bounds keep culling in step with the moved strip.
            mesh.vertices = points; mesh.RecalculateBounds();
        }

        private Mesh Finish(string label)
        {
            Mesh mesh = new() { name = label, hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            // Each quad owns its four vertices, so recalculated normals stay flat per quad rather
            // than smoothing across neighbours.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
