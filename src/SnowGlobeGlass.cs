/*
 * Builds the art for a snow globe item and its dome shelter, and assembles a seeded snowman with
 * trigger colliders that can later crumble. Meshes, materials and the icon live in static fields.
 * They are created on first use, by EnsureArt for the globe and Prepare for the snowman, and
 * shared by every instance. Unload and Reset destroy them and null the guard field, so the next
 * call rebuilds everything. Snowman parts are placed in the figure's local space, and Surface
 * seats pebbles and the carrot on the front of the snow balls.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Zorro.Core;

namespace PeakWinterEvent {
    /// <summary>
    /// Globe art in unit-sized meshes. Callers scale them through transforms: the item parts use
    /// small constants and the dome uses SnowGlobe.Radius.
    /// </summary>
    internal static class SnowGlobeGlass {
        static Mesh globe, dome, rim, frost, baseMesh, pine; static Material glass, brass, wood, snow, green, ice, flakes; static Texture2D icon; static readonly Color brassTint = new Color(.94f,.66f,.26f), woodTint = new Color(.45f,.16f,.11f);
        /// <summary>
        /// The globe field is the only guard. Every other field is rebuilt whenever globe is null,
        /// which is why Unload only needs to clear that one.
        /// </summary>
        static void EnsureArt() {
            if (globe) return;
            // Each Vector2 is one lathe ring as (radius, height), listed bottom to top. The first
            // ring of this profile sits below the origin, so the glass bulges on both sides of its
            // centre.
            globe = Lathe("Globe", 18, new Vector2(.65f,-.73f), new Vector2(.93f,-.37f), new Vector2(1,.05f), new Vector2(.9f,.44f), new Vector2(.61f,.8f), new Vector2(.02f,1));
            // The points lie on the unit circle every 15 degrees from 0 to 90. The last radius is
            // .001 rather than 0, so the top closes almost to a point.
            dome = Lathe("Shelter", 36, new Vector2(1f,0), new Vector2(.966f,.259f), new Vector2(.866f,.5f), new Vector2(.707f,.707f), new Vector2(.5f,.866f), new Vector2(.259f,.966f), new Vector2(.001f,1));
            frost = FrostedGlass();
            // A thin band of four rings, all within .016 of y = 0. It traces the dome's edge at
            // ground level.
            rim = Lathe("Frosted rim", 36, new Vector2(.988f,.002f), new Vector2(1,.008f), new Vector2(.992f,.016f), new Vector2(.98f,.008f));
            baseMesh = Lathe("Globe foot", 16, new Vector2(0,-1), new Vector2(1,-1), new Vector2(.97f,-.64f), new Vector2(.81f,.52f), new Vector2(.92f,.72f), new Vector2(.90f,1), new Vector2(.001f,1));
            pine = Lathe("Globe fir", 7, new Vector2(.02f,0), new Vector2(1f,0), new Vector2(.42f,.46f), new Vector2(.77f,.41f), new Vector2(.26f,.74f), new Vector2(.5f,.68f), new Vector2(.012f,1));
            glass = Paint("Blown winter glass", new Color(.71f,.92f,1f,.22f));
            // The shelter uses the sprite shader with alpha .12, so the large dome stays faint.
            ice = new Material(Shader.Find("Sprites/Default")) { name="Snow shelter", color=new Color(.59f,.85f,1f,.12f) };
            // Built from the ice material, so it gets the same shader. Only the name and a
            // brighter, more opaque colour differ.
            flakes = new Material(ice) { name="Frost flecks", color=new Color(.9f,.97f,1f,.52f) };
            brass = Paint("Globe brass", brassTint); wood = Paint("Globe plinth", woodTint); snow = Paint("Globe snow", new Color(.94f,.98f,1)); green = Paint("Globe fir", new Color(.06f,.38f,.29f));
            icon = DrawIcon();
        }
        /// <summary>
        /// Requires Hand_L and Hand_R children: Transform.Find returns null and the next line
        /// dereferences both. A Compass child is optional and only hidden when present.
        /// </summary>
        internal static void Configure(Item item) {
            EnsureArt();
            var compass = item.transform.Find("Compass"); if (compass) compass.gameObject.SetActive(false);
            var hold = item.transform.Find("Hand_L"); var support = item.transform.Find("Hand_R");
            hold.localPosition = new Vector3(-.05f,-.087f,-.038f); support.localPosition = new Vector3(.164f,-.02f,-.092f);
            // The literals are rounded, so normalizing turns them back into unit quaternions
            // before they are assigned.
            hold.localRotation = new Quaternion(-.232f,.1586f,.5631f,-.7771f).normalized;
            support.localRotation = new Quaternion(0,.683f,.707f,.183f).normalized;
            // Every part below is placed relative to this pivot, which sits .11 above the item
            // origin.
            var pivot = new GameObject("Snow globe").transform; pivot.SetParent(item.transform,false); pivot.localPosition = Vector3.up * .110f;
            var plinthRenderer = Part(pivot, "Carved stand", baseMesh, wood, new Vector3(0,-.103f,0), new Vector3(.113f,.037f,.113f));
            Part(pivot, "Brass foot", baseMesh, brass, new Vector3(0,-.123f,0), new Vector3(.114f,.007f,.114f));
            Part(pivot, "Snowbank", baseMesh, snow, new Vector3(0,-.065f,0), new Vector3(.095f,.009f,.095f));
            Part(pivot, "Fir", pine, green, new Vector3(-.025f,-.058f,0), new Vector3(.050f,.150f,.050f));
            Part(pivot, "Fir tip", pine, snow, new Vector3(-.025f,.045f,0), new Vector3(.019f,.050f,.019f));
            Part(pivot, "Young fir", pine, green, new Vector3(.042f,-.058f,.012f), new Vector3(.031f,.100f,.031f));
            Part(pivot, "Glass", globe, glass, new Vector3(0,.031f,0), Vector3.one * .133f);
            // The radius .135 sits just outside the glass's .133 scale, so the collider encloses
            // the glass sphere.
            pivot.gameObject.AddComponent<SphereCollider>().radius = .135f;
            // The plinth becomes the main renderer. GetComponentsInChildren also returns the
            // plinth, so it appears in both fields.
            item.mainRenderer = plinthRenderer; item.addtlRenderers = pivot.GetComponentsInChildren<Renderer>(true); item.UIData.icon = icon;
        }
        /// <summary>
        /// Alpha decides the shader. The glass colour has alpha .22, so it gets W/Peak_Glass.
        /// Three-argument colours such as brassTint have alpha 1 and get W/Peak_Standard.
        /// </summary>
        static Material Paint(string name, Color c) { var m = new Material(Shader.Find(c.a < 1 ? "W/Peak_Glass" : "W/Peak_Standard")) { name=name }; m.SetColor("_Tint", c); return m; }
        static MeshRenderer Part(Transform parent,string name,Mesh mesh,Material finish,Vector3 at,Vector3 scale) {
            // Each part copies the parent's layer, so it renders and collides on the same layer as
            // the item or dome.
            var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer)){layer=parent.gameObject.layer}; go.transform.SetParent(parent,false); go.transform.localPosition=at; go.transform.localScale=scale;
            // Shared mesh and material are assigned, so every part references the cached assets
            // and no copies are made.
            go.GetComponent<MeshFilter>().sharedMesh=mesh; var r=go.GetComponent<MeshRenderer>(); r.sharedMaterial=finish; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; return r;
        }
        /// <summary>
        /// Places the dome at a world position and scales all three unit meshes by
        /// SnowGlobe.Radius. The caller owns and must destroy the returned object.
        /// </summary>
        internal static GameObject Dome(Vector3 center) { EnsureArt(); var d=new GameObject("Snow globe shelter"){transform={position=center}}; Part(d.transform,"Frosted glass",dome,ice,Vector3.zero,Vector3.one*SnowGlobe.Radius); Part(d.transform,"Frost flecks",frost,flakes,Vector3.zero,Vector3.one*SnowGlobe.Radius); Part(d.transform,"Snow rim",rim,ice,Vector3.zero,Vector3.one*SnowGlobe.Radius); return d; }
        static Mesh FrostedGlass() {
            // The fixed seed gives the same flecks on every rebuild. There are 220 vertices, which
            // makes 55 quads of 4 vertices and 6 indices each.
            var random=new System.Random(31337); const int count=220; var vertices=new Vector3[count]; var triangles=new int[count/4*6];
            // y is drawn from .03 to .98, and the horizontal radius sqrt(1-y²) puts each point on
            // the unit sphere. Tangent and side span the plane touching the sphere there, so each
            // fleck lies flat on the dome.
            for(int i=0;i<count/4;i++){ float y=.03f+(float)random.NextDouble()*.95f; float yaw=(float)random.NextDouble()*Mathf.PI*2; var outward=new Vector3(Mathf.Cos(yaw)*Mathf.Sqrt(1-y*y),y,Mathf.Sin(yaw)*Mathf.Sqrt(1-y*y)); float s=.004f+(float)random.NextDouble()*.006f; var tangent=new Vector3(-Mathf.Sin(yaw),0,Mathf.Cos(yaw)); var side=Vector3.Cross(tangent,outward); int v=i*4,t=i*6;
                // A diamond around the point: ±s along the tangent and ±1.5s along the side, so
                // each fleck is taller than wide.
                vertices[v]=outward-tangent*s; vertices[v+1]=outward+side*s*1.5f; vertices[v+2]=outward+tangent*s; vertices[v+3]=outward-side*s*1.5f;
                // Two triangles, (v, v+1, v+2) and (v, v+2, v+3), split the diamond along its
                // tangent diagonal.
                triangles[t]=triangles[t+3]=v; triangles[t+1]=v+1; triangles[t+2]=triangles[t+4]=v+2; triangles[t+5]=v+3; }
            var mesh=new Mesh{name="Winter glass flecks",vertices=vertices,triangles=triangles}; mesh.UploadMeshData(true); return mesh;
        }
        /// <summary>
        /// Revolves each (radius, height) ring into `sides` vertices. Each band between consecutive
        /// rings gets two triangles per side, and (i+1)%sides joins the last column back to the
        /// first. For example, the globe has 18 sides × 6 rings = 108 vertices and 5 × 18 × 6 = 540
        /// indices.
        /// </summary>
        static Mesh Lathe(string name,int sides,params Vector2[] rings) {
            var vertices=new Vector3[sides*rings.Length]; var triangles=new List<int>(sides*(rings.Length-1)*6);
            for(int r=0;r<rings.Length;r++) for(int i=0;i<sides;i++){ int v=r*sides+i; float a=i*Mathf.PI*2/sides; vertices[v]=new Vector3(Mathf.Cos(a)*rings[r].x,rings[r].y,Mathf.Sin(a)*rings[r].x);
                if(r>0){int u=r*sides+(i+1)%sides;triangles.Add(v-sides);triangles.Add(v);triangles.Add(u-sides);triangles.Add(u-sides);triangles.Add(v);triangles.Add(u);} }
            // The seam shares vertices, so RecalculateNormals smooths across it.
            // UploadMeshData(true) releases the CPU copy, and the vertices cannot be read back
            // afterwards.
            var mesh=new Mesh{name=name,vertices=vertices,triangles=triangles.ToArray()}; mesh.RecalculateNormals(); mesh.UploadMeshData(true); return mesh;
        }
        static Texture2D DrawIcon() {
            // The pixel buffer is written row by row from the bottom row up, as SetPixels32
            // expects.
            const int size=96; var pixels=new Color32[size*size];
            // Pixel coordinates are centred on (47.5, 55) and divided by the size, so the globe
            // sits above the image centre to leave room for the base.
            for(int y=0;y<size;y++) for(int x=0;x<size;x++){ float px=(x-47.5f)/size,py=(y-55f)/size,distance=Mathf.Sqrt(px*px+py*py); Color c=Color.clear;
                // Inside a disc of radius .36, cut off flat at the bottom. A ring beyond .333
                // forms the rim, and rows below -.175 are painted as snow.
                if(distance<.36f && py>-.27f){ c=distance>.333f?new Color(.71f,.87f,.91f):new Color(.28f,.57f,.65f,.82f); if(py<-.175f)c=Color.white; float rise=py+.18f;
                    // Then come, in order: a fir triangle that narrows as rise grows, white specks
                    // where (x*83+y*149) is a multiple of 229, and a highlight arc on the upper
                    // left. Later rules overwrite earlier ones.
                    if(rise>0 && rise<.39f && Mathf.Abs(px+.04f)<(.39f-rise)*.4f) c=new Color(.06f,.35f,.24f); if((x*83+y*149)%229==0)c=Color.white; if(px<-.15f&&py>.065f&&distance>.268f&&distance<.296f)c=Color.white; }
                // The base is drawn last, so it covers the bottom of the globe. Its half-width
                // grows from .29 at py = -.24 to about .334 at -.44. Strips at the top and bottom
                // edges are brass and the middle is wood.
                if(py<-.24f&&py>-.44f&&Mathf.Abs(px)<.29f+(py+.24f)*-.22f)c=py>-.268f||py<-.404f?brassTint:woodTint;
                pixels[y*size+x]=c; }
            // Clamp wrapping keeps edge pixels from bleeding. Apply(false, true) skips mipmaps and
            // makes the texture unreadable.
            var t=new Texture2D(size,size,TextureFormat.RGBA32,false){name="Snow globe icon",wrapMode=TextureWrapMode.Clamp}; t.SetPixels32(pixels); t.Apply(false,true); return t;
        }
        /// <summary>
        /// Destroys only the assets that exist. Nulling globe alone is enough to make EnsureArt
        /// rebuild all of them.
        /// </summary>
        internal static void Unload() { foreach(var o in new UnityEngine.Object[]{globe,dome,rim,frost,baseMesh,pine,glass,brass,wood,snow,green,ice,flakes,icon}) if(o)GameObject.Destroy(o); globe=null; }
    }

    /// <summary>
    /// Snowman parts come from the game's mound, hat, plush and marshmallow assets. They are cached
    /// until Reset.
    /// </summary>
    internal static class SnowmanAppearance {
        /// <summary>
        /// A 90° X rotation turns the mound mesh so its z extent becomes the vertical height. Ball
        /// divides by the extents in that swapped order.
        /// </summary>
        static readonly Quaternion SnowRotation = Quaternion.Euler(90f, 0f, 0f);
        static Mesh mound, carrot, twig, hat;
        static Material snow, coal, orange, wood, fabric;
        /// <summary>
        /// CPU copies of the mound geometry, taken in Prepare for use by Surface.
        /// </summary>
        static Vector3[] ballVertices; static int[] ballTriangles;
        /// <summary>
        /// The seed drives only the yaw of the base and body, drawn in that order, so the same seed
        /// gives the same snowman. The head keeps yaw 0 so the face lines up with the front.
        /// </summary>
        internal static void Build(Transform root, int seed) {
            Prepare();
            var figure = new GameObject(FigureName).transform; figure.SetParent(root, false);
            var random = new System.Random(seed);
            var bottom = Ball(figure, "Base", new Vector3(0, .25f, 0), new Vector3(.50f, .43f, .47f), random.Next(360), snow);
            var middle = Ball(figure, "Body", new Vector3(0, .88f, 0), new Vector3(.345f, .32f, .33f), random.Next(360), snow);
            var head = Ball(figure, "Head", new Vector3(0, 1.30f, 0), new Vector3(.255f, .24f, .24f), 0, snow);
            AddPebble(figure, head, -.092f, 1.34f, .035f, -10); AddPebble(figure, head, .091f, 1.35f, .032f, 16);
            // Mouth pebbles for i = -2 to 2. Height is 1.221 + .009·i², so the ends rise to 1.257
            // while the centre stays at 1.221, forming a smile.
            for (int i = -2; i <= 2; i++) AddPebble(figure, head, i * .041f, 1.221f + .009f * i * i, .016f, i * 19);
            AddPebble(figure, middle, -.009f, 1.00f, .028f, 13); AddPebble(figure, middle, .013f, .84f, .031f, -25);
            AddPebble(figure, bottom, -.015f, .56f, .032f, 20);
            // Finds the point on the front of the head at x = 0, y = 1.291, where the carrot
            // starts.
            var carrotRoot = Surface(head, 0, 1.291f);
            var carrotTip = carrotRoot + new Vector3(.036f, .023f, .197f);
            // The carrot mesh runs along z from 0 to 1. It is aimed along root→tip and stretched
            // to .211, slightly longer than the ≈.20 offset. Its base is pulled back .012 so it
            // sinks into the head.
            Piece(figure, "Carrot", carrot, orange, carrotRoot - Vector3.forward * .012f, Quaternion.LookRotation(carrotTip - carrotRoot), new Vector3(.054f, .054f, .211f));
            // The trigger covers the carrot only up to 85% of the way to the tip.
            Contact(root, carrotRoot, carrotTip - (carrotTip - carrotRoot) * .15f, .031f);
            Arm(figure, root, new Vector3(-.240f, .86f, 0), new Vector3(-.780f, 1.13f, .06f), 40);
            Arm(figure, root, new Vector3(.240f, .86f, 0), new Vector3(.740f, 1.22f, .01f), -30);
            var hatRotation = Quaternion.AngleAxis(-4, Vector3.right) * Quaternion.Euler(-90, -90, 0);
            Piece(figure, "Santa hat", hat, fabric, new Vector3(.001f, 1.563f, .016f), hatRotation, new Vector3(.34f, .246f, .212f));
            // A trigger capsule over the top of the head and hat.
            Contact(root, new Vector3(0, 1.43f, 0), new Vector3(-.012f, 1.58f, -.015f), .11f);
        }
        /// <summary>
        /// Scales the twig so its z length equals |to - from|. Position is shifted so the twig's
        /// base, at bounds min z and centred in x and y, lands exactly on `from`.
        /// </summary>
        static void Arm(Transform figure, Transform root, Vector3 from, Vector3 to, float roll) {
            var direction = to - from;
            var rotation = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward);
            var bounds = twig.bounds;
            float length = direction.magnitude / bounds.size.z;
            var scale = new Vector3(.052f, .052f, length);
            var twigBase = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z);
            var position = from - rotation * Vector3.Scale(twigBase, scale);
            // Maps a point given in the twig's unscaled mesh space through the same rotation and
            // scale, so the contact points stay on the twig however the arm is aimed.
            Vector3 Point(float x, float y, float z) { return position + rotation * Vector3.Scale(new Vector3(x, y, z), scale); }
            Piece(figure, "Twig", twig, wood, position, rotation, scale);
            Contact(root, Point(0.53f, -0.31f, -8.55f), Point(1.18f, -0.44f, 11.99f), 0.028f);
            Contact(root, Point(0.01f, -0.57f, -1.33f), Point(0.68f, -2.75f, 1.07f), 0.018f);
        }
        /// <summary>
        /// A capsule's height includes both caps. Adding 2·radius makes the centres of the end
        /// hemispheres fall exactly on a and b. Contacts are parented to root, not to the figure,
        /// so they stay when Crumble moves the figure.
        /// </summary>
        static void Contact(Transform root, Vector3 a, Vector3 b, float radius) {
            var part = new GameObject("Snowman contact") { layer = root.gameObject.layer };
            part.transform.SetParent(root, false);
            part.transform.SetLocalPositionAndRotation((a + b) * .5f, Quaternion.FromToRotation(Vector3.up, b - a));
            var collider = part.AddComponent<CapsuleCollider>(); collider.isTrigger = true; collider.radius = radius;
            collider.height = (b - a).magnitude + radius * 2;
        }
        /// <summary>
        /// Divides the target radii by the mound's extents, so the radius is a half-size in figure
        /// units. Axes are swapped to match SnowRotation.
        /// </summary>
        static Transform Ball(Transform parent, string name, Vector3 position, Vector3 radius, float yaw, Material mat) {
            var extents = mound.bounds.extents;
            return Piece(parent, name, mound, mat, position,
                Quaternion.Euler(0, yaw, 0) * SnowRotation,
                new Vector3(radius.x / extents.x, radius.z / extents.y, radius.y / extents.z));
        }
        /// <summary>
        /// Casts a line along z through (x, y) in the figure's local space. For each triangle
        /// transformed by the ball's local TRS, it solves barycentric u and v in the xy plane. It
        /// then keeps the largest z among the hits, which is the front surface. Triangles seen
        /// edge-on are skipped. If nothing is hit, it falls back to the ball's centre z.
        /// </summary>
        static Vector3 Surface(Transform ball, float x, float y) {
            var matrix = Matrix4x4.TRS(ball.localPosition, ball.localRotation, ball.localScale);
            float highest = float.MinValue;
            for (int i = 0; i < ballTriangles.Length; i += 3) {
                var origin = matrix.MultiplyPoint3x4(ballVertices[ballTriangles[i]]);
                var e1 = matrix.MultiplyPoint3x4(ballVertices[ballTriangles[i + 1]]) - origin;
                var e2 = matrix.MultiplyPoint3x4(ballVertices[ballTriangles[i + 2]]) - origin;
                float determinant = e1.x * e2.y - e1.y * e2.x;
                if (Mathf.Abs(determinant) < .000001f) continue;
                float u = ((x - origin.x) * e2.y - (y - origin.y) * e2.x) / determinant;
                float v = (e1.x * (y - origin.y) - e1.y * (x - origin.x)) / determinant;
                if (u >= 0 && v >= 0 && u + v <= 1) highest = Mathf.Max(highest, origin.z + u * e1.z + v * e2.z);
            }
            return new Vector3(x, y, highest == float.MinValue ? ball.localPosition.z : highest);
        }
        static void AddPebble(Transform figure, Transform ball, float x, float y, float radius, float yaw) {
            var surface = Surface(ball, x, y);
            // Moves the pebble centre forward by 12% of its radius and flattens its depth to 67%,
            // so it sits half-embedded in the snow.
            Ball(figure, "Pebble", surface + Vector3.forward * radius * .12f,
                new Vector3(radius, radius * .94f, radius * .67f), yaw, coal);
        }
        const string FigureName = "Snowman figure";
        static Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rotation, Vector3 scale) {
            var p = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            p.transform.SetParent(parent, false); p.transform.SetLocalPositionAndRotation(pos, rotation); p.transform.localScale = scale;
            p.GetComponent<MeshFilter>().sharedMesh = mesh;
            p.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return p.transform;
        }
        static void Prepare() {
            // twig is the guard field and is assigned last, so a call that throws partway leaves
            // it null and the next Build retries.
            if (twig) return;
            mound = WinterAssets.Load<Mesh>("piles.mound");
            ballVertices = mound.vertices; ballTriangles = mound.triangles;
            var snowball = Resources.Load<GameObject>("0_Items/Snowball");
            // The in-game snowball's material is passed to NativeMaterial so the bundled snow can
            // reuse its shader.
            var snowMaterial = snowball.transform.Find("View").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            snow = NativeMaterial("snow.pile-material", snowMaterial);
            // coal and orange are cloned from snow before the lightening below, so they keep the
            // unmodified colour channels.
            coal = Tinted("Snowman pebbles", new Color(.046f, .034f, .040f));
            orange = Tinted("Snowman carrot", new Color(.96f, .33f, .055f));
            var white = snow.GetColor("_BaseColor");
            foreach (var property in new[] { "_Color1", "_Color3" }) {
                var color = snow.GetColor(property);
                // Lerps _Color3 72% and _Color1 42% toward the base colour, and keeps each
                // original alpha.
                var lightened = Color.Lerp(color, white, property == "_Color3" ? .72f : .42f);
                lightened.a = color.a; snow.SetColor(property, lightened);
            }
            snow.SetColor("_Tint", Color.Lerp(snow.GetColor("_Tint"), Color.white, .22f));
            hat = WinterAssets.Load<Mesh>("items.hat");
            var plush = Resources.Load<GameObject>("0_Items/BingBong_Prop Variant");
            var fabricSource = plush.transform.Find("Holder/Bing Bong Plush/Cube");
            fabric = NativeMaterial("items.mat-plush", fabricSource.GetComponent<Renderer>().sharedMaterial);
            carrot = MakeCarrot();
            var marshmallow = Resources.Load<GameObject>("0_Items/Marshmallow");
            var twigSource = marshmallow.transform.Find("Marshmallow (1)");
            wood = twigSource.GetComponent<MeshRenderer>().sharedMaterial;
            // wood is the marshmallow's own shared material and is used as is. It is not copied.
            twig = MakeTwig(twigSource.GetComponent<MeshFilter>().sharedMesh);
        }
        /// <summary>
        /// Copies the bundled material. If the installed game shader has the same name, it switches
        /// to the game's shader object and reapplies the bundled keywords. DontSave keeps the copy
        /// out of saved scenes.
        /// </summary>
        static Material NativeMaterial(string key, Material installed) {
            var loaded = WinterAssets.Load<Material>(key);
            var mat = new Material(loaded) { hideFlags = HideFlags.DontSave };
            if (installed.shader.name == loaded.shader.name) {
                mat.shader = installed.shader;
                mat.shaderKeywords = loaded.shaderKeywords;
            }
            return mat;
        }
        /// <summary>
        /// Clones the current snow material, so it needs snow to be set first. Only _Tint differs
        /// from snow.
        /// </summary>
        static Material Tinted(string name, Color color) {
            var mat = new Material(snow) { name = name, hideFlags = HideFlags.DontSave };
            mat.SetColor("_Tint", color);
            return mat;
        }
        /// <summary>
        /// Recentres the mound and maps its z span to t from 0 to 1. The cross-section is then
        /// scaled from 1.28 at t = 0 down to .14 at t = 1. For example, at t = .5 the section is
        /// .71, so the mesh tapers from base to tip.
        /// </summary>
        static Mesh MakeCarrot() {
            var mesh = UnityEngine.Object.Instantiate(mound);
            mesh.name = "Snowman carrot";
            var bounds = mound.bounds;
            var vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) {
                var point = vertices[i] - bounds.center;
                float t = Mathf.InverseLerp(-bounds.extents.z, bounds.extents.z, point.z);
                float section = Mathf.Lerp(1.28f, .14f, t);
                vertices[i] = new Vector3(point.x * section / bounds.extents.x,
                    point.y * section / bounds.extents.y, t);
            }
            mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            return mesh;
        }
        static Mesh MakeTwig(Mesh source) {
            // The copy path depends on whether the source mesh keeps CPU-readable data.
            var mesh = source.isReadable ? UnityEngine.Object.Instantiate(source) : WinterAssets.CopyRenderBuffers(source);
            mesh.name = "Snowman roasting twig";
            var uv = mesh.uv;
            // A vertex counts as wood when its UV lies in the upper band (v ≥ .46) or the
            // bottom-left corner. A triangle is kept only when all three of its corners pass.
            bool IsWood(int vertex) { return uv[vertex].y >= .46f || (uv[vertex].x < .16f && uv[vertex].y < .16f); }
            var triangles = mesh.triangles;
            var kept = new List<int>(triangles.Length);
            var vertices = mesh.vertices;
            // Bounds are seeded from a wood vertex and grown only over kept corners. Arm's length
            // and base come from these bounds, so they describe the stick alone.
            var bounds = new Bounds(vertices[Array.FindIndex(uv, v => v.y > .5f)], Vector3.zero);
            for (int i = 0; i < triangles.Length; i += 3)
                if (IsWood(triangles[i]) && IsWood(triangles[i + 1]) && IsWood(triangles[i + 2])) {
                    for (int corner = i; corner < i + 3; corner++) { kept.Add(triangles[corner]); bounds.Encapsulate(vertices[triangles[corner]]); }
                }
            // calculateBounds is false, so the bounds set here, covering the kept triangles only,
            // are not recalculated from the full vertex data.
            mesh.SetTriangles(kept, 0, false); mesh.bounds = bounds; mesh.UploadMeshData(true);
            return mesh;
        }
        /// <summary>
        /// Returns early when the figure is absent, so a second call does nothing. Reparenting with
        /// worldPositionStays keeps the figure in place while separating it from root and its
        /// contacts.
        /// </summary>
        internal static void Crumble(Transform root, int seed) {
            var figure = root.Find(FigureName);
            if (!figure) return;
            figure.SetParent(root.parent, true);
            var random = new System.Random(seed);
            for (int i = 0; i < 10; i++) {
                // Ten loose balls, each with radius .045 to .10, x and z within ±.21, and height
                // .30 to 1.06.
                float radius = Mathf.Lerp(.045f, .10f, (float)random.NextDouble());
                Ball(figure, "Loose snow",
                    new Vector3(((float)random.NextDouble() - .5f) * .42f, .30f + (float)random.NextDouble() * .76f, ((float)random.NextDouble() - .5f) * .42f),
                    new Vector3(radius, radius * .82f, radius), random.Next(360), snow);
            }
            // Passes the same Random on, so SnowmanCrumble continues the seeded sequence after
            // these draws.
            figure.gameObject.AddComponent<SnowmanCrumble>().Begin(random);
        }
        internal static void Reset() {
            SnowmanCrumble.Clear();
            // Destroys only the assets created here. hat and mound are loaded assets and wood is
            // the game's material, so those are just dropped.
            foreach (var item in new UnityEngine.Object[] { carrot, twig, snow, coal, orange, fabric }) if (item) UnityEngine.Object.Destroy(item);
            hat = mound = twig = carrot = null; fabric = orange = coal = wood = snow = null; ballVertices = null; ballTriangles = null;
        }
    }
}
