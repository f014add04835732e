/*
 * Generates low-poly holiday decoration meshes at runtime and shows them through renderers that
 * share one palette-textured material. Every builder appends flat-coloured triangles to the shared
 * points, uv and faces lists through Face. Finish turns whatever is pending into a Mesh, records
 * it in assets and clears the lists, so each build must end in Finish before another begins. The
 * constructor makes the palette textures and the material, then bakes the fixed props. Swag,
 * ChainStrand, RimeFringe and StairGarlands bake meshes on demand from scene data, Place spawns a
 * renderer for a mesh, and Release or ReleaseMesh destroys what was made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakWinterEvent;

internal sealed class VoidHolidayArt
{
    /// <summary>
    /// Order matters here. Each value's integer is its texel column in the palette, so the list
    /// must line up with the colours array in the constructor. Amber through Ivory is also the
    /// range that stays bright in the emission map.
    /// </summary>
    private enum Ink
    {
        Bark, Pine, Holly, Spruce, Snow, Ice, Cranberry, Gold,
        Amber, Ruby, Mint, Ivory, Timber, Cedar, Steel, Glacier
    }

    /// <summary>
    /// paint is the base colour strip and glow is the emission strip. Each is one row with one
    /// texel per Ink.
    /// </summary>
    private readonly Texture2D paint, glow;
    private readonly Material material;
    /// <summary>
    /// Pending geometry for the mesh being built. Face adds three entries to each of these lists
    /// and Finish clears all three together, so they always stay in step.
    /// </summary>
    private readonly List<Vector3> points = new();
    private readonly List<Vector2> uv = new();
    private readonly List<int> faces = new();
    /// <summary>
    /// Every mesh baked by Finish, kept so Release and ReleaseMesh can destroy them.
    /// </summary>
    private readonly List<Mesh> assets = new();
    /// <summary>
    /// Assigned in the constructor. When built for the citadel, only Fir and Banner are set and the
    /// rest stay null.
    /// </summary>
    internal readonly Mesh Fir, AlpineFir, Pole, StarLantern, Banner, Pendants, Chalet, Sled, Beacon, Bells;
    internal VoidHolidayArt() : this(false) { }

    internal VoidHolidayArt(bool forCitadel)
    {
        Color32[] colours = {
            new(94, 56, 44, 255), new(19, 78, 67, 255), new(30, 111, 85, 255),
            new(51, 132, 100, 255), new(237, 246, 241, 255), new(154, 198, 204, 255),
            new(179, 38, 54, 255), new(218, 152, 58, 255), new(255, 191, 65, 255),
            new(251, 67, 73, 255), new(80, 222, 168, 255), new(255, 231, 168, 255),
            new(142, 78, 51, 255), new(182, 110, 67, 255), new(52, 76, 83, 255),
            new(111, 182, 208, 255)
        };
        paint = Palette("Void holiday enamel", colours);
        var shining = new Color32[colours.Length];
        // Amber, Ruby, Mint and Ivory (indices 8 to 11) keep full strength in the emission copy,
        // and every other colour is cut to 14%. For example, Pine (19, 78, 67) becomes about (3,
        // 11, 9), so only those four glow noticeably.
        for (var i = 0; i < colours.Length; i++)
            shining[i] = (Color)colours[i] * (i is >= (int)Ink.Amber and <= (int)Ink.Ivory ? 1f : .14f);
        glow = Palette("Void holiday lamplight", shining);
        var pipeline = Shader.Find("Universal Render Pipeline/Lit");
        // The URP Lit shader is used only if it is found and supported. It gets the base map, the
        // emission map brightened by 1.25, and the _EMISSION keyword that switches emission on.
        if (pipeline && pipeline.isSupported)
        {
            material = new Material(pipeline);
            material.SetTexture("_BaseMap", paint);
            material.SetTexture("_EmissionMap", glow);
            material.SetColor("_EmissionColor", Color.white * 1.25f);
            material.SetFloat("_Smoothness", .24f);
            material.EnableKeyword("_EMISSION");
        }
        else
        {
            // Otherwise a copy of a loaded material is made and only its _BaseTexture is swapped;
            // no emission map is set in this path.
            material = new Material(WinterAssets.Load<Material>("airport.m-holidayprops"));
            material.SetTexture("_BaseTexture", paint);
        }
        material.name = "Void holiday decorations";
        material.hideFlags = HideFlags.DontSave;
        // Instancing is enabled because every renderer made by Place shares this one material.
        material.enableInstancing = true;
        // Fir and Banner are baked for both uses, and the early return skips the remaining meshes
        // for the citadel.
        Fir = MakeFir(true);
        Banner = MakeBanner();
        if (forCitadel) return;
        AlpineFir = MakeFir(false);
        Pole = MakeRibbonPole();
        StarLantern = MakeStarLantern();
        Pendants = MakePendants();
        Chalet = MakeChalet();
        Sled = MakeSled();
        Beacon = MakeBeacon();
        Bells = MakeBells();
    }

    /// <summary>
    /// Builds a tones.Length by 1 texture. Point filtering and clamping keep each triangle's single
    /// UV on one exact colour, with no blending from neighbours. Apply with makeNoLongerReadable
    /// true drops the CPU copy after upload, so the pixels cannot be read back later.
    /// </summary>
    private static Texture2D Palette(string name, Color32[] tones)
    {
        var palette = new Texture2D(tones.Length, 1, TextureFormat.RGBA32, false);
        palette.name = name;
        palette.hideFlags = HideFlags.DontSave;
        palette.wrapMode = TextureWrapMode.Clamp;
        palette.filterMode = FilterMode.Point;
        palette.SetPixels32(tones);
        palette.Apply(false, true);
        return palette;
    }

    /// <summary>
    /// Appends one unshared triangle whose corners all get the UV at the centre of the colour's
    /// texel. For example, Ruby (9) on the 16-wide palette gives u = 9.5 / 16 = 0.59375. Because
    /// vertices are never shared, RecalculateNormals in Finish yields flat faceted shading. Where a
    /// surface must show from both sides, as in MakeBanner and Bough, the reverse winding is added
    /// as well.
    /// </summary>
    private void Face(Vector3 a, Vector3 b, Vector3 c, Ink color)
    {
        var start = points.Count;
        points.Add(a); points.Add(b); points.Add(c);
        var tone = new Vector2(((int)color + .5f) / paint.width, .5f);
        uv.Add(tone); uv.Add(tone); uv.Add(tone);
        faces.Add(start); faces.Add(start + 1); faces.Add(start + 2);
    }

    /// <summary>
    /// Unit vector in the horizontal XZ plane at the given angle in radians, starting on +X.
    /// </summary>
    private static Vector3 Circle(float angle) => new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

    /// <summary>
    /// Open five-sided tube from a to b with the given radius and no end caps, ten triangles in
    /// all.
    /// </summary>
    private void Cord(Vector3 a, Vector3 b, float radius, Ink color)
    {
        var along = (b - a).normalized;
        // The side vector comes from crossing with up, or with forward when the segment is within
        // about 25 degrees of vertical, so the cross product does not collapse for a vertical
        // cord. drop is perpendicular to both and already has length radius.
        var right = Vector3.Cross(along, Mathf.Abs(along.y) > .9f ? Vector3.forward : Vector3.up).normalized * radius;
        var drop = Vector3.Cross(along, right);
        for (var i = 0; i < 5; i++)
        {
            var from = i * 2f * Mathf.PI / 5f;
            var to = (i + 1) * 2f * Mathf.PI / 5f;
            var front = right * Mathf.Cos(from) + drop * Mathf.Sin(from);
            var next = right * Mathf.Cos(to) + drop * Mathf.Sin(to);
            Face(a + front, a + next, b + next, color);
            Face(a + front, b + next, b + front, color);
        }
    }

    /// <summary>
    /// Hexagonal double pyramid: six triangles rise to an apex halfHeight above center and six fall
    /// to one below, twelve in all.
    /// </summary>
    private void Glass(Vector3 center, float radius, float halfHeight, Ink color)
    {
        for (var i = 0; i < 6; i++)
        {
            var left = center + Circle(i * Mathf.PI / 3f) * radius;
            var right = center + Circle((i + 1) * Mathf.PI / 3f) * radius;
            Face(left, center + Vector3.up * halfHeight, right, color);
            Face(left, right, center - Vector3.up * halfHeight, color);
        }
    }

    /// <summary>
    /// Five-pointed star whose ten corners alternate between the full radius and 46% of it, drawn
    /// in the vertical plane that holds up and the yaw direction. Two centre points, pushed out by
    /// 27% of the radius on either side of that plane, give the star its depth.
    /// </summary>
    private void Star(Vector3 center, float radius, float yaw)
    {
        var right = Circle(yaw);
        Vector3 Corner(int i)
        {
            var angle = i * Mathf.PI / 5f;
            var length = i % 2 == 0 ? radius : radius * .46f;
            return center + (Vector3.up * Mathf.Cos(angle) + right * Mathf.Sin(angle)) * length;
        }
        var thickness = Vector3.Cross(right, Vector3.up) * (radius * .27f);
        // Corner(10) lands on Corner(0) (angle 2π, full radius), which closes the outline. The
        // front and back faces swap Amber and Gold, so the two sides alternate in opposite order.
        for (var i = 0; i < 10; i++)
        {
            var a = Corner(i);
            var b = Corner(i + 1);
            Face(a, center + thickness, b, i % 2 == 0 ? Ink.Amber : Ink.Gold);
            Face(b, center - thickness, a, i % 2 == 0 ? Ink.Gold : Ink.Amber);
        }
    }

    /// <summary>
    /// Builds a trunk plus five stacked tiers, each a star-shaped skirt of boughs with snow on its
    /// upper faces.
    /// </summary>
    private Mesh MakeFir(bool dressed)
    {
        Cord(Vector3.zero, Vector3.up * .45f, .044f, Ink.Bark);
        for (var tier = 0; tier < 5; tier++)
        {
            // Lower tiers are wider and have more sides. Tier 0 has 9 sides at height .115 and
            // radius .295, while tier 4 has 5 sides at .731 and .115. Adding tier * .37 to the
            // angle turns each tier so the tips don't line up.
            var sides = 9 - tier;
            var height = .115f + .154f * tier;
            var radius = .295f - tier * .045f;
            for (var i = 0; i < sides; i++)
            {
                var angle = (i + tier * .37f) * Mathf.PI * 2f / sides;
                // A fixed sine of index and tier gives each tip a repeatable wobble of up to .014
                // in height and 7.5% in reach, so every bake comes out the same.
                var ripple = Mathf.Sin((i + 1) * 1.73f + tier * 2.66f);
                var out1 = Vector3.up * (height + .014f * ripple) + Circle(angle) * radius * (1f + .075f * ripple);
                // in1 and in2 sit half a side step to either side of the tip, at 81% of the radius
                // and a little higher, forming the notches between tips. top is the tier's apex.
                var in1 = Vector3.up * (height + .057f) + Circle(angle - Mathf.PI / sides) * radius * .81f;
                var in2 = Vector3.up * (height + .057f) + Circle(angle + Mathf.PI / sides) * radius * .81f;
                var top = Vector3.up * (height + .237f);
                var under = Vector3.up * (height + .025f);
                // drift, snow1 and snow2 are pulled up toward the apex. The triangles above them
                // are Snow and Ice, the ones below are greenery, and the last two close the
                // underside.
                var drift = Vector3.Lerp(out1, top, .25f) + Vector3.up * .023f;
                var snow1 = Vector3.Lerp(in1, top, .36f);
                var snow2 = Vector3.Lerp(in2, top, .45f);
                var bough = i % 3 == 0 ? Ink.Spruce : Ink.Holly;
                Face(in1, drift, out1, bough);
                Face(out1, drift, in2, Ink.Pine);
                Face(in1, snow1, drift, bough);
                Face(drift, snow2, in2, Ink.Holly);
                Face(snow1, top, drift, Ink.Snow);
                Face(drift, top, snow2, Ink.Ice);
                Face(in1, out1, under, Ink.Pine);
                Face(under, out1, in2, Ink.Pine);
                // When dressed, every other tip on tiers 0 to 3 hangs a small bulb just under it.
                // The bulb is Ruby when (i + tier) is a multiple of 4 and Amber otherwise.
                if (dressed && (i + tier) % 2 == 0 && tier < 4)
                    Glass(out1 - Vector3.up * .013f, .016f, .023f,
                        (i + tier) % 4 == 0 ? Ink.Ruby : Ink.Amber);
            }
        }
        // The star sits at 1.01, just above the top tier's apex at .731 + .237 = .968.
        if (dressed) Star(Vector3.up * 1.01f, .075f, .15f);
        return Finish(dressed ? "Snow-boughed fir and glass lights" : "Snow-laden alpine spruce");
    }

    /// <summary>
    /// Builds four ribs a quarter turn apart, offset by .38 radians. Each rib runs a gold cord from
    /// the hub to an anchor 1.62 out and .62 down. A pine swag then runs to the next rib's anchor,
    /// sagging .26 below their midpoint, with an ivory bulb at the low point. Rib 3 links back to
    /// rib 0 because its second angle equals rib 0's plus a full turn.
    /// </summary>
    private Mesh MakePendants()
    {
        for (var rib = 0; rib < 4; rib++)
        {
            var heading = rib * Mathf.PI * .5f + .38f;
            var firstNormal = Circle(heading);
            var secondNormal = Circle((rib + 1) * Mathf.PI * .5f + .38f);
            var first = firstNormal * 1.62f + Vector3.down * .62f;
            var second = secondNormal * 1.62f + Vector3.down * .62f;
            var sag = (first + second) * .5f + Vector3.down * .26f;
            Cord(firstNormal * .2f, first, .032f, Ink.Gold);
            Cord(first, sag, .043f, Ink.Pine);
            Cord(sag, second, .043f, Ink.Pine);
            Glass(sag - Vector3.up * .07f, .1f, .14f, Ink.Ivory);
            // Even ribs hang a long 2.65 drop ending in a star. Odd ribs hang a 1.7 drop ending in
            // a large bulb, Ruby on rib 1 and Mint on rib 3.
            var dropLength = rib % 2 == 0 ? 2.65f : 1.7f;
            var drop = first + Vector3.down * dropLength;
            Cord(first, drop, .026f, Ink.Gold);
            if (rib % 2 == 0) Star(drop + Vector3.down * .33f, .39f, .36f + rib * .42f);
            else Glass(drop + Vector3.down * .38f, .27f, .41f, rib == 1 ? Ink.Ruby : Ink.Mint);
        }
        return Finish("Star lanterns");
    }

    /// <summary>
    /// Bakes a sagging garland that starts at the mesh origin and ends at end.
    /// </summary>
    internal Mesh Swag(Vector3 end)
    {
        var previous = Vector3.zero;
        // Uses about one segment per .95 units, clamped to 8 to 36, and a sag of 10.5% of the span
        // capped at 2.2. For an end 19 units away, that gives 20 segments and a sag of 1.995.
        var segments = Mathf.Clamp(Mathf.RoundToInt(end.magnitude / .95f), 8, 36);
        var sag = Mathf.Min(2.2f, end.magnitude * .105f);
        for (var i = 1; i <= segments; i++)
        {
            var t = (float)i / segments;
            // The drop 4 * sag * t * (1 - t) is a parabola that is zero at both ends and exactly
            // sag at t = .5.
            var point = t * end + Vector3.down * (4f * sag * t * (1f - t));
            Cord(previous, point, .045f, Ink.Pine);
            // Every point except the last carries an ornament: a star on every sixth point,
            // otherwise a bulb. The bulb is Mint on multiples of 3, Ruby when i % 3 is 1 and Ivory
            // when it is 2, and multiples of 3 also get the longer .36 drop. With 20 segments,
            // stars hang at points 6, 12 and 18.
            if (i < segments)
            {
                var dropLength = i % 3 == 0 ? .36f : .13f;
                var drop = point + Vector3.down * dropLength;
                Cord(point, drop, .029f, Ink.Gold);
                if (i % 6 == 0) Star(drop + Vector3.down * .24f, .29f, .1f);
                else Glass(drop + Vector3.down * .14f, .12f, .17f,
                    i % 3 == 0 ? Ink.Mint : i % 3 == 1 ? Ink.Ruby : Ink.Ivory);
            }
            previous = point;
        }
        return Finish("Festoon of glass bulbs and stars");
    }

    /// <summary>
    /// Turns all pending geometry into one mesh, so every builder call made since the last Finish
    /// ends up in it. UploadMeshData(true) frees the CPU-side copy, so the mesh can't be read or
    /// changed afterwards. The mesh is recorded in assets before the lists are cleared for the next
    /// build.
    /// </summary>
    private Mesh Finish(string name)
    {
        var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
        mesh.SetVertices(points);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(faces, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);
        assets.Add(mesh);
        points.Clear();
        uv.Clear();
        faces.Clear();
        return mesh;
    }

    /// <summary>
    /// Spawns a child of holder that shows mesh with the shared material. It parents with
    /// worldPositionStays false and then calls SetPositionAndRotation. As a result, world is a
    /// world-space position and yaw a world heading in degrees, while scale is relative to holder.
    /// </summary>
    internal Transform Place(Transform holder, string name, Mesh mesh, Vector3 world,
        float scale = 1f, float yaw = 0f)
    {
        var gameObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        gameObject.transform.SetParent(holder, false);
        gameObject.transform.SetPositionAndRotation(world, Quaternion.Euler(0f, yaw, 0f));
        gameObject.transform.localScale = Vector3.one * scale;
        gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = gameObject.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // Only the dressed Fir, Chalet, Sled and Beacon cast shadows; AlpineFir and the on-demand
        // meshes do not. A null field, as in the citadel case, never matches a real mesh.
        renderer.shadowCastingMode = mesh == Fir || mesh == Chalet
            || mesh == Sled || mesh == Beacon
            ? UnityEngine.Rendering.ShadowCastingMode.On
            : UnityEngine.Rendering.ShadowCastingMode.Off;
        return gameObject.transform;
    }

    /// <summary>
    /// Destroys every mesh in assets plus the material and both palettes. Object.Destroy defers the
    /// actual destruction to the end of the current frame.
    /// </summary>
    internal void Release()
    {
        foreach (var mesh in assets) Object.Destroy(mesh);
        Object.Destroy(material);
        Object.Destroy(paint);
        Object.Destroy(glow);
    }

    /// <summary>
    /// Destroys the mesh only if this instance baked it and it is still listed. Otherwise,
    /// including for null, nothing happens, since assets never holds null.
    /// </summary>
    internal void ReleaseMesh(Mesh? mesh)
    {
        if (assets.Remove(mesh)) Object.Destroy(mesh);
    }

    /// <summary>
    /// Quad a-b-c-d split along the a-c diagonal, with the corner order setting the facing.
    /// </summary>
    private void Panel(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Ink color)
    {
        Face(a, b, c, color);
        Face(a, c, d, color);
    }

    /// <summary>
    /// Axis-aligned box of six quads, twelve triangles in all. v0 to v3 are the corners of the -z
    /// face, and delta moves them to the +z face.
    /// </summary>
    private void Box(Vector3 center, Vector3 size, Ink color)
    {
        var half = size * .5f;
        var x = Vector3.right * half.x;
        var y = Vector3.up * half.y;
        var z = Vector3.forward * half.z;
        var v0 = center - x - y - z;
        var v1 = center - x + y - z;
        var v2 = center + x + y - z;
        var v3 = center + x - y - z;
        var delta = z * 2f;
        Panel(v0, v1, v2, v3, color);
        Panel(v3 + delta, v2 + delta, v1 + delta, v0 + delta, color);
        Panel(v1, v1 + delta, v2 + delta, v2, color);
        Panel(v3, v3 + delta, v0 + delta, v0, color);
        Panel(v0 + delta, v1 + delta, v1, v0, color);
        Panel(v3, v2, v2 + delta, v3 + delta, color);
    }

    /// <summary>
    /// Five-sided icicle hanging from collar. It has a ring of the given radius, a shoulder ring
    /// 18% of the way to the tip flared 23% outward, and a point length below, slightly off-centre.
    /// twist turns the ring by .31 of a side per step so neighbouring spikes differ.
    /// </summary>
    private void Spike(Vector3 collar, float length, float radius, int twist)
    {
        var tip = collar + new Vector3(.11f * radius, -length, -.22f * radius);
        for (var i = 0; i < 5; i++)
        {
            var angle = Mathf.PI * 2f * (i + twist * .31f) / 5f;
            var left = collar + Circle(angle) * radius;
            var right = collar + Circle(angle + Mathf.PI * .4f) * radius;
            var shoulderLeft = Vector3.Lerp(left, tip, .18f) + Circle(angle) * radius * .23f;
            var shoulderRight = Vector3.Lerp(right, tip, .18f) + Circle(angle + Mathf.PI * .4f) * radius * .23f;
            Panel(left, right, shoulderRight, shoulderLeft, i % 3 == 0 ? Ink.Ice : Ink.Snow);
            Face(shoulderLeft, shoulderRight, tip,
                (i + twist) % 4 == 0 ? Ink.Snow : i % 2 == 0 ? Ink.Ice : Ink.Glacier);
        }
    }

    /// <summary>
    /// Works in the vine's local space, using the positions of colliderRoot's children, each
    /// lowered by colliderOffset. It needs at least two children, since local[1] seeds the first
    /// frame.
    /// </summary>
    internal Mesh ChainStrand(JungleVine vine, float radius)
    {
        var local = new Vector3[vine.colliderRoot.childCount];
        for (var i = 0; i < local.Length; i++)
            local[i] = vine.transform.InverseTransformPoint(
                vine.colliderRoot.GetChild(i).position + Vector3.down * vine.colliderOffset);
        var previous = Vector3.zero;
        Vector3 binormal = Vector3.Cross(local[1] - local[0], Vector3.up).normalized;
        for (var i = 0; i < local.Length; i++)
        {
            var tangent = (local[Mathf.Min(i + 1, local.Length - 1)] -
                           local[Mathf.Max(i - 1, 0)]).normalized;
            // The binormal is carried from point to point by projecting it onto the plane normal
            // to the current tangent, which keeps the frame from flipping. If that leaves it
            // nearly zero, a frame built from the tangent and right is used instead.
            binormal = Vector3.ProjectOnPlane(binormal, tangent).normalized;
            if (binormal.sqrMagnitude < .5f) binormal = Vector3.Cross(tangent, Vector3.right).normalized;
            // Turning .45 radians per point winds the strand around the vine at distance radius.
            var angle = i * .45f;
            var normal = binormal * Mathf.Cos(angle) + Vector3.Cross(tangent, binormal) * Mathf.Sin(angle);
            var ring = local[i] + normal * radius;
            if (i > 0) Cord(previous, ring, .035f, Ink.Pine);
            // Bulbs hang on points 1, 4, 7, 10 and so on, and i % 4 cycles them Ruby, Amber,
            // Ivory, Mint.
            if (i % 3 == 1)
            {
                var bulb = ring + normal * .12f;
                Cord(ring, bulb, .052f, Ink.Gold);
                Glass(bulb, .14f, .19f,
                    i % 4 == 0 ? Ink.Amber : i % 4 == 1 ? Ink.Ruby : i % 4 == 2 ? Ink.Mint : Ink.Ivory);
            }
            previous = ring;
        }
        return Finish("Evergreen cord with glass climbing lights");
    }

    /// <summary>
    /// Each anchor becomes an offset from origin, which is the mesh's local origin.
    /// </summary>
    internal Mesh RimeFringe(List<Vector3> anchors, Vector3 origin, int phase)
    {
        for (var i = 0; i < anchors.Count; i++)
        {
            var collar = anchors[i] - origin;
            // Spike length swings between 1.24 and 2.92 on a sine of anchor index and phase, and
            // the spike thickens with length. For example, a length of 2 gives a radius of .29.
            var length = 1.24f + 1.68f * (.5f + .5f * Mathf.Sin(phase + i * 2.45f));
            Spike(collar + Vector3.up * .16f, length, .16f + length * .065f, i + phase);
            // Neighbouring anchors closer than about 1.76 (squared distance 3.1) are joined by a
            // thick ice cord; wider gaps stay open.
            if (i + 1 < anchors.Count && (anchors[i + 1] - anchors[i]).sqrMagnitude < 3.1f)
                Cord(collar, anchors[i + 1] - origin, .17f, Ink.Ice);
        }
        return Finish("Wind-sculpted island rime");
    }

    /// <summary>
    /// basePoint is the bottom centre. The two ribbon bands are slightly larger than the box so
    /// they stand just outside its faces, and the bow on top is two triangular loops of cord.
    /// </summary>
    private void Parcel(Vector3 basePoint, Vector3 size, Ink wrap, Ink ribbon)
    {
        var center = basePoint + Vector3.up * size.y * .5f;
        Box(center, size, wrap);
        Box(center, new Vector3(.13f, size.y + .016f, size.z + .016f), ribbon);
        Box(center, new Vector3(size.x + .018f, size.y + .02f, .13f), ribbon);
        var knot = basePoint + Vector3.up * (size.y + .055f);
        for (var side = -1; side <= 1; side += 2)
        {
            var end = new Vector3(side * .19f, .13f, .04f);
            var loopPoint = knot + end;
            Cord(knot, loopPoint, .035f, ribbon);
            Cord(loopPoint, knot + Vector3.right * side * .24f, .035f, ribbon);
            Cord(knot + Vector3.right * side * .24f, knot, .034f, ribbon);
        }
    }

    /// <summary>
    /// Runners at x = ±.56 run 2.58 along z and turn up at the -z end into a gold tip. Bark blocks
    /// carry five slats at height .48, and a timber post on each side meets a bark crossbar at +z
    /// as the handle.
    /// </summary>
    private Mesh MakeSled()
    {
        for (var side = -1; side <= 1; side += 2)
        {
            var x = side * .56f;
            var foot = new Vector3(x, .1f, -1.25f);
            var shoe = foot + new Vector3(0f, .14f, -.32f);
            Cord(foot + Vector3.forward * 2.58f, foot, .082f, Ink.Steel);
            Cord(foot, shoe, .082f, Ink.Steel);
            Cord(shoe, shoe + new Vector3(0f, .37f, -.14f), .079f,
                Ink.Gold);
            foreach (var z in new[] { -.84f, .83f })
                Box(new Vector3(x, .24f, z), new Vector3(.14f, .34f, .17f), Ink.Bark);
            Cord(new Vector3(x, .53f, .92f), new Vector3(x, 1.18f, 1.39f), .068f,
                Ink.Timber);
        }
        Cord(new Vector3(-.56f, 1.18f, 1.39f), new Vector3(.56f, 1.18f, 1.39f), .069f, Ink.Bark);
        for (var i = 0; i < 5; i++)
            Box(new Vector3((i - 2) * .315f, .48f, 0f), new Vector3(.3f, .15f, 2.55f), i % 2 == 0 ? Ink.Cedar : Ink.Timber);
        // The third parcel's base at 1.29 rests on the second parcel, whose top is at .56 + .72 =
        // 1.28.
        Parcel(new Vector3(-.19f, .56f, -.55f), new Vector3(1.02f, .73f, .87f), Ink.Cranberry, Ink.Gold);
        Parcel(new Vector3(.13f, .56f, .48f), new Vector3(1.05f, .72f, .98f), Ink.Pine, Ink.Ivory);
        Parcel(new Vector3(.16f, 1.29f, .45f), new Vector3(.69f, .5f, .64f), Ink.Gold, Ink.Cranberry);
        return Finish("Parcel sled with turned runners");
    }

    /// <summary>
    /// The chalet's front faces -z: the door, windows and light string all sit just past z = -1.83.
    /// </summary>
    private Mesh MakeChalet()
    {
        Box(new Vector3(0f, -.66f, 0f), new Vector3(4.37f, 1.1f, 3.74f), Ink.Steel);
        // Eight log courses .38 apart, alternately slightly wider and slightly deeper, so the ends
        // interlock.
        for (var i = 0; i < 8; i++)
            Box(new Vector3(0f, -.2f + i * .38f, 0f), new Vector3(4.34f + i % 2 * .09f, .41f, 3.65f + (1 - i % 2) * .1f),
                i % 3 == 1 ? Ink.Timber : Ink.Bark);
        const float eaveY = 2.55f;
        const float ridgeY = 4.06f;
        // The two gables are wound in opposite order so each faces outward.
        foreach (var side in new[] { -1, 1 })
        {
            var z = 1.81f * side;
            var left = new Vector3(-2.24f, eaveY, z);
            var right = new Vector3(2.24f, eaveY, z);
            var ridge = new Vector3(0f, ridgeY, z);
            if (side == -1) Face(left, ridge, right, Ink.Cedar);
            else Face(right, ridge, left, Ink.Cedar);
        }
        // Each pass builds one roof side: a raised snow slope, an ice eave rail, cedar and snow
        // edge beams at both gable ends, and six icicles along the eave.
        foreach (var side in new[] { -1, 1 })
        {
            var low = new Vector3(2.78f * side, eaveY - .19f, -2.29f);
            var crest = new Vector3(0f, ridgeY, -2.29f);
            var run = Vector3.forward * 4.58f;
            var lift = Vector3.up * .22f;
            if (side > 0) Panel(low + lift, crest + lift, crest + lift + run, low + lift + run, Ink.Snow);
            else Panel(low + lift + run, crest + lift + run, crest + lift, low + lift, Ink.Snow);
            Box(new Vector3(low.x, eaveY - .08f, 0f), new Vector3(.17f, .25f, 4.65f), Ink.Ice);
            Cord(low, crest, .135f, Ink.Cedar);
            Cord(low + run, crest + run, .135f, Ink.Cedar);
            Cord(low + lift, crest + lift, .115f, Ink.Snow);
            Cord(low + run + lift, crest + run + lift, .115f, Ink.Snow);
            for (var i = 0; i < 6; i++)
                Spike(low + Vector3.forward * (.21f + i * .75f), .19f + i % 3 * .11f, .057f, i);
        }
        // Chimney and its snow cap.
        Box(new Vector3(1.18f, 3.73f, .7f), new Vector3(.57f, 1.45f, .64f), Ink.Bark);
        Box(new Vector3(1.18f, 4.47f, .7f), new Vector3(.74f, .18f, .82f), Ink.Snow);
        FrontWindow(new Vector3(-.73f, 1.31f, -1.918f), 1.7f);
        Box(new Vector3(1.09f, .92f, -1.94f), new Vector3(.99f, 2.03f, .16f), Ink.Steel);
        Box(new Vector3(1.09f, 1f, -2.039f), new Vector3(.79f, 1.83f, .046f), Ink.Cranberry);
        Box(new Vector3(1.09f, 1.5f, -2.075f), new Vector3(.52f, .46f, .034f), Ink.Ivory);
        Glass(new Vector3(1.36f, .89f, -2.1f), .063f, .073f, Ink.Gold);
        FrontWindow(new Vector3(0f, 3.05f, -1.845f), .62f, .51f);
        for (var side = -1; side <= 1; side += 2)
        {
            var x = 2.24f * side;
            Box(new Vector3(x, 1.35f, 0f), new Vector3(.12f, 1.05f, 1.19f), Ink.Cranberry);
            Box(new Vector3(x + .08f * side, 1.35f, 0f), new Vector3(.055f, .77f, .94f), Ink.Ivory);
            Box(new Vector3(x + .125f * side, 1.35f, 0f), new Vector3(.04f, .83f, .09f), Ink.Bark);
        }
        // Seven bulbs form a shallow V across the front, with y rising .08 per step from the
        // centre. Only six holly cords join them, because the last bulb has no neighbour beyond
        // it. Even i gets Ruby and odd i gets Amber.
        for (var i = -3; i <= 3; i++)
        {
            var a = new Vector3(i * .57f, 2.61f + .08f * Mathf.Abs(i), -1.99f);
            var b = a + new Vector3(.57f, .08f * (Mathf.Abs(i + 1) - Mathf.Abs(i)), 0f);
            if (i < 3) Cord(a, b, .095f, Ink.Holly);
            Glass(a + Vector3.down * .14f, .084f, .105f, i % 2 == 0 ? Ink.Ruby : Ink.Amber);
        }
        return Finish("Snow-roofed trailhead chalet");
    }

    /// <summary>
    /// Layers toward -z: a cranberry frame, ivory glass .087 in front of it, a crossed bark
    /// mullion, and a snow sill under the glass.
    /// </summary>
    private void FrontWindow(Vector3 center, float width, float height = .96f)
    {
        Box(center, new Vector3(width + .27f, height + .22f, .13f), Ink.Cranberry);
        var glass = center + Vector3.back * .087f;
        Box(glass, new Vector3(width, height, .048f), Ink.Ivory);
        Box(glass + Vector3.back * .034f, new Vector3(.084f, height + .03f, .04f), Ink.Bark);
        Box(glass + Vector3.back * .038f, new Vector3(width + .03f, .084f, .04f), Ink.Bark);
        Box(glass + Vector3.down * (height * .5f + .08f), new Vector3(width + .28f, .13f, .27f), Ink.Snow);
    }

    /// <summary>
    /// Builds a timber post with three striped bands, a top arm with a brace, a gold hanger, and a
    /// boxed lamp with steel caps and corner posts. A flat snow-coloured double pyramid sits above
    /// the lamp as a cap.
    /// </summary>
    private Mesh MakeBeacon()
    {
        Cord(Vector3.down * .33f, Vector3.up * 2.44f, .122f, Ink.Timber);
        for (var i = 0; i < 3; i++)
            Cord(Vector3.up * (.41f + i * .32f), Vector3.up * (.54f + i * .32f), .13f,
                i % 2 == 0 ? Ink.Cranberry : Ink.Ivory);
        Cord(new Vector3(0f, 2.29f, 0f), new Vector3(.76f, 2.29f, 0f), .093f, Ink.Bark);
        Cord(new Vector3(0f, 1.83f, 0f), new Vector3(.51f, 2.29f, 0f), .073f, Ink.Timber);
        Cord(new Vector3(.64f, 2.29f, 0f), new Vector3(.64f, 2.1f, 0f), .033f, Ink.Gold);
        var lamp = new Vector3(.64f, 1.76f, 0f);
        Box(lamp, new Vector3(.35f, .45f, .35f), Ink.Ivory);
        Box(lamp + Vector3.down * .254f, new Vector3(.45f, .09f, .45f), Ink.Steel);
        Box(lamp + Vector3.up * .252f, new Vector3(.47f, .08f, .47f), Ink.Steel);
        foreach (var x in new[] { -1, 1 })
            foreach (var z in new[] { -1, 1 })
                Box(lamp + new Vector3(x * .18f, 0f, z * .18f), new Vector3(.049f, .47f, .049f), Ink.Steel);
        Glass(lamp + Vector3.up * .32f, .33f, .1f, Ink.Snow);
        return Finish("Timber storm lantern");
    }

    /// <summary>
    /// The centre line is 17 points rising from -.3 to 3.38, then a half circle of radius .57 over
    /// to x = 1.14, then one more point down at 3.12, all in the XY plane.
    /// </summary>
    private Mesh MakeRibbonPole()
    {
        var path = new List<Vector3>();
        for (var i = 0; i <= 16; i++) path.Add(new Vector3(0f, -.3f + i * .23f, 0f));
        for (var i = 1; i <= 12; i++)
        {
            var angle = i * Mathf.PI / 12f;
            path.Add(new Vector3(.57f * (1f - Mathf.Cos(angle)), 3.38f + Mathf.Sin(angle) * .57f, 0f));
        }
        path.Add(new Vector3(1.14f, 3.12f, 0f));
        // Returns a point on an eight-sided tube of radius .18 around path[row]. Because the path
        // stays in the XY plane, crossing its direction with forward gives a valid sideways axis.
        // The .62 added per row twists the sides, and since side % 4 < 2 colours pairs of sides,
        // the stripes spiral. side + 1 = 8 wraps round through the cosine and sine.
        Vector3 Ring(int row, int side)
        {
            var forward = (path[Mathf.Min(path.Count - 1, row + 1)] - path[Mathf.Max(0, row - 1)]).normalized;
            var across = Vector3.Cross(forward, Vector3.forward);
            var angle = (side + row * .62f) * Mathf.PI / 4f;
            return path[row] + (across * Mathf.Cos(angle) + Vector3.forward * Mathf.Sin(angle)) * .18f;
        }
        for (var row = 0; row < path.Count - 1; row++)
            for (var side = 0; side < 8; side++)
                Panel(Ring(row, side), Ring(row + 1, side), Ring(row + 1, side + 1), Ring(row, side + 1),
                    side % 4 < 2 ? Ink.Ivory : Ink.Cranberry);
        // A gold cord hangs from the crook's end down to the star.
        Cord(path[path.Count - 1], new Vector3(1.14f, 2.64f, 0f), .038f, Ink.Gold);
        Star(new Vector3(1.14f, 2.4f, 0f), .33f, .05f);
        return Finish("Peppermint crook and brass star");
    }

    /// <summary>
    /// Five leaf pairs run along anchor-to-tip; each leaf spans 31% of the run and narrows by 13%
    /// per step. Every leaf adds a front and a reverse triangle so it shows from both sides, with
    /// the reverse in Spruce.
    /// </summary>
    private void Bough(Vector3 anchor, Vector3 tip)
    {
        var run = tip - anchor;
        var across = Vector3.Cross(run, Vector3.back).normalized;
        for (var i = 0; i < 5; i++)
        {
            var near = anchor + run * (i * .18f);
            var far = near + run * .31f;
            var depth = .21f * (1f - i * .13f);
            foreach (var side in new[] { -1, 1 })
            {
                var edge = near + across * (side * depth);
                var back = near + Vector3.back * .13f;
                Face(edge, far, back, side < 0 ? Ink.Pine : Ink.Holly);
                Face(back, far, edge, Ink.Spruce);
            }
        }
    }

    /// <summary>
    /// Builds a bracket from z .2 out to the socket at z -.85, with a brace below, four holly
    /// boughs and a ruby bulb at the socket. A gold cord then leads down to two stars sharing a
    /// centre but turned 90 degrees apart, with a ruby bulb beneath.
    /// </summary>
    private Mesh MakeStarLantern()
    {
        var socket = new Vector3(0f, -.1f, -.85f);
        Cord(Vector3.forward * .2f, socket, .12f, Ink.Timber);
        Cord(new Vector3(0f, -.5f, .1f), socket, .083f, Ink.Bark);
        for (var i = 0; i < 4; i++)
        {
            var side = i % 2 == 0 ? -1f : 1f;
            var tip = socket + new Vector3(side * (i < 2 ? .65f : .38f), i < 2 ? -.16f : -.46f, -.08f);
            Bough(socket, tip);
        }
        Glass(socket + Vector3.back * .16f, .17f, .14f, Ink.Ruby);
        Cord(socket, socket + Vector3.down * .82f, .041f, Ink.Gold);
        var pendant = socket + Vector3.down * 1.44f;
        Star(pendant, .76f, .02f);
        Star(pendant, .62f, Mathf.PI * .5f);
        Glass(pendant + Vector3.down * .88f, .095f, .13f, Ink.Ruby);
        return Finish("Holly and hanging brass star lantern");
    }

    private Mesh MakeBanner()
    {
        // Maps a grid position onto the hanging cloth, with horizontal from -1 to 1 and depth from
        // 0 to 1. The length cut shrinks from 4.9 at the centre to 4.22 at the edges, giving a
        // pointed lower hem, and a sine on z ripples the fabric.
        Vector3 Cloth(float horizontal, float depth)
        {
            var cut = 4.9f - .68f * Mathf.Abs(horizontal);
            return new Vector3(horizontal * 1.43f, -.1f - depth * cut,
                -.52f - .09f * Mathf.Sin(horizontal * 8f + .5f * depth) - depth * .12f);
        }
        foreach (var side in new[] { -1, 1 })
        {
            var pole = new Vector3(1.48f * side, 0f, 0f);
            Cord(pole + Vector3.forward * .18f, pole + Vector3.back * .51f, .1f, Ink.Steel);
            Glass(pole + Vector3.back * .53f, .16f, .16f, Ink.Gold);
        }
        Cord(new Vector3(-1.82f, 0f, -.5f), new Vector3(1.82f, 0f, -.5f), .092f, Ink.Gold);
        // An 18 by 10 grid of quads, each added in both windings so the cloth shows from both
        // sides. Tiers 1 and 16 are gold stripes, tiers 4 to 14 are cranberry with timber edge
        // columns, and the rest are pine.
        for (var tier = 0; tier < 18; tier++)
            for (var x = 0; x < 10; x++)
            {
                var h0 = 2f * x / 10f - 1f;
                var h1 = 2f * (x + 1) / 10f - 1f;
                var d0 = tier / 18f;
                var d1 = (tier + 1f) / 18f;
                var border = x == 0 || x == 9;
                var field = tier is 1 or 16 ? Ink.Gold
                    : tier is >= 4 and < 15 ? border ? Ink.Timber : Ink.Cranberry
                    : Ink.Pine;
                var a = Cloth(h0, d0);
                var b = Cloth(h1, d0);
                var c = Cloth(h1, d1);
                var d = Cloth(h0, d1);
                Panel(a, b, c, d, field);
                Panel(d, c, b, a, field);
            }
        // The snowflake is centred just under halfway down and pulled .17 toward -z so it sits in
        // front of the cloth. It has six arms, each with a pair of side branches.
        var heart = Cloth(0f, .48f) + Vector3.back * .17f;
        for (var i = 0; i < 6; i++)
        {
            var angle = Mathf.PI * i / 3f;
            var ray = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f);
            var across = new Vector3(ray.y, -ray.x, 0f);
            Cord(heart, heart + ray * .83f, .068f, Ink.Ivory);
            foreach (var side in new[] { -1, 1 })
                Cord(heart + ray * .4f, heart + ray * .65f + across * (.24f * side), .056f, Ink.Ivory);
        }
        return Finish("Crimson solstice standard with sewn snowflake");
    }

    /// <summary>
    /// For each side, casts rays along the collider's -z at 14 heights. Each height sweeps from
    /// that side's outer edge to 86% across the other side and keeps only the first hit.
    /// Consecutive hits are joined by a sagging pine loop with gold wires and a bulb. Heights with
    /// no hit are skipped, and the chain restarts for the second side.
    /// </summary>
    internal Mesh StairGarlands(MeshCollider stair)
    {
        var owner = stair.transform;
        var bounds = stair.sharedMesh.bounds;
        foreach (var side in new[] { -1, 1 })
        {
            var previous = new Vector3();
            var have = 0;
            for (var row = 0; row < 14; row++)
            {
                var height = Mathf.Lerp(bounds.min.y + .67f, bounds.max.y - .66f, row / 13f);
                for (var sample = 0; sample < 34; sample++)
                {
                    var localX = bounds.center.x + side * Mathf.Lerp(bounds.extents.x, bounds.extents.x * -.86f, sample / 33f);
                    var local = new Vector3(localX, height, bounds.max.z + 1f);
                    // The ray starts one unit past the bounds' max z and reaches the bounds' depth
                    // plus two. That length is converted to world units so the collider's scale is
                    // accounted for.
                    if (!stair.Raycast(new Ray(owner.TransformPoint(local), -owner.forward), out var hit,
                            owner.TransformVector(Vector3.forward * (bounds.size.z + 2f)).magnitude)) continue;
                    // The hit is brought back into local space and nudged .13 outward on x and .17
                    // along -z.
                    var garland = owner.InverseTransformPoint(hit.point) + new Vector3(.13f * side, 0f, -.17f);
                    if (have > 0)
                    {
                        var loop = (previous + garland) * .5f - Vector3.forward * .3f;
                        Cord(previous, loop, .14f, Ink.Pine);
                        Cord(loop, garland, .14f, Ink.Holly);
                        Cord(previous, loop - Vector3.forward * .1f, .045f, Ink.Gold);
                        Cord(loop - Vector3.forward * .1f, garland, .045f, Ink.Gold);
                        var bulbCenter = loop - Vector3.forward * .35f;
                        Cord(loop, bulbCenter, .046f, Ink.Gold);
                        // Bulb colours cycle by row: Ruby, Ivory, Mint.
                        Glass(bulbCenter, .19f, .19f, row % 3 == 0 ? Ink.Ruby : row % 3 == 1 ? Ink.Ivory : Ink.Mint);
                    }
                    previous = garland;
                    have++;
                    break;
                }
            }
        }
        return Finish("Pine and glass garland following the curved stairs");
    }

    /// <summary>
    /// Lathes a bell from a crown point through six profile rings of ten sides each. top holds the
    /// previous ring and starts as a point just above crown, so the first ring is a closed cap.
    /// Sides 0 and 5, and the last two rings, whose upper edges lie below -.53, are Amber. A gold
    /// clapper hangs inside.
    /// </summary>
    private void Bell(Vector3 crown, float scale)
    {
        var top = new Vector3(0f, .03f, 0f);
        Vector2[] profile = {
            new(.21f, 0f), new(.31f, -.21f), new(.34f, -.52f),
            new(.48f, -.64f), new(.46f, -.72f), new(.37f, -.67f)
        };
        for (var ring = 0; ring < profile.Length; ring++)
        {
            for (var side = 0; side < 10; side++)
            {
                var a = Circle(side * Mathf.PI * .2f);
                var b = Circle((side + 1) * Mathf.PI * .2f);
                var upper = crown + Vector3.up * top.y * scale;
                var lower = crown + Vector3.up * profile[ring].y * scale;
                Panel(upper + a * top.x * scale, upper + b * top.x * scale,
                    lower + b * profile[ring].x * scale, lower + a * profile[ring].x * scale,
                    top.y < -.53f || side % 5 == 0 ? Ink.Amber : Ink.Gold);
            }
            top = new Vector3(profile[ring].x, profile[ring].y, 0f);
        }
        Glass(crown + Vector3.down * .7f * scale, .11f * scale, .18f * scale, Ink.Gold);
    }

    /// <summary>
    /// Builds a post, an arm and brace, a cranberry strap down to the bell at x .96, and a star on
    /// top of the post.
    /// </summary>
    private Mesh MakeBells()
    {
        Cord(Vector3.down * .2f, Vector3.up * 3.48f, .136f, Ink.Timber);
        Cord(new Vector3(0f, 3.2f, 0f), new Vector3(1.14f, 3.2f, 0f), .105f, Ink.Pine);
        Cord(new Vector3(0f, 2.52f, 0f), new Vector3(.68f, 3.2f, 0f), .086f, Ink.Holly);
        Cord(new Vector3(.96f, 3.2f, 0f), new Vector3(.96f, 2.82f, 0f), .08f, Ink.Cranberry);
        Bell(new Vector3(.96f, 2.82f, 0f), 1.08f);
        Star(new Vector3(0f, 3.56f, 0f), .26f, 0f);
        return Finish("Yule bell and evergreen bracket");
    }
}
