// Stand-in for Unity's scenes and frame loop (SceneManager, Scene, and StandIn.Engine which steps frames for the tests), written from the plugin's calls: not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        static int handles = 1000;
        internal readonly string name; internal readonly int handle = ++handles; internal bool loaded = true;
        internal readonly List<GameObject> roots = new();
        internal SceneData(string name) => this.name = name;
    }
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int v;
        SceneHandle(int v) => this.v = v;
        public static implicit operator int(SceneHandle h) => h.v;
        public static explicit operator SceneHandle(int v) => new(v);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.v == b.v;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.v != b.v;
        public bool Equals(SceneHandle o) => v == o.v;
        public override bool Equals(object o) => o is SceneHandle h && h.v == v;
        public override int GetHashCode() => v;
        public override string ToString() => v.ToString();
    }
    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData d;
        internal Scene(SceneData d) => this.d = d;
        public string name => d?.name;
        public SceneHandle handle => (SceneHandle)(d?.handle ?? 0);
        public bool isLoaded => d is { loaded: true };
        public bool IsValid() => d != null;
        public GameObject[] GetRootGameObjects() => d?.roots.ToArray() ?? Array.Empty<GameObject>();
        public PhysicsScene GetPhysicsScene() => new PhysicsScene(this);
        public static bool operator ==(Scene a, Scene b) => a.d == b.d;
        public static bool operator !=(Scene a, Scene b) => a.d != b.d;
        public bool Equals(Scene o) => d == o.d;
        public override bool Equals(object o) => o is Scene s && s.d == d;
        public override int GetHashCode() => d?.handle ?? 0;
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => new(Engine.Active);
        // Loads at once: a single load destroys the loaded scenes' objects (kept ones stay), then the populator builds the new scene and sceneLoaded is raised.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // This stub loads during the call, while Unity's LoadScene completes in the next
            // frame, so there the old scene's objects still exist until then.
            if (mode == LoadSceneMode.Single)
                foreach (var s in Engine.Loaded.ToArray())
                {
                    foreach (var g in s.roots.ToArray()) Engine.Kill(g);
                    s.loaded = false; Engine.Loaded.Remove(s);
                    Engine.Raise(sceneUnloaded, new Scene(s));
                }
            var n = new SceneData(sceneName);
            Engine.Loaded.Add(n);
            if (mode == LoadSceneMode.Single) Engine.Active = n;
            try { Engine.ScenePopulator?.Invoke(new Scene(n)); } catch (Exception e) { Engine.Fail(e); }
            Engine.Raise(sceneLoaded, new Scene(n), mode);
        }
        /// <summary>
        /// A child object or an invalid scene is ignored silently in this stub, while Unity rejects
        /// a non-root object with an error.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.tr.p is null && scene.d != null) go.MoveTo(scene.d); }
    }
}

namespace StandIn
{
    // Runs the stand-in engine for the tests: frames, scenes, assets.
    public static class Engine
    {
        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-persistent");
        public static Action<Scene> ScenePopulator;
        public static readonly Dictionary<string, Object> ResourceAssets = new();
        // Per-frame work of other parts of the host, run once per frame after LateUpdate.
        public static Action AfterUpdate;
        // While set, new GameObjects are assets (prefabs): in no scene, no messages; their copies are live.
        public static bool BuildingAssets;
        // Exceptions the engine caught and logged (messages, coroutines, callbacks).
        public static readonly List<Exception> Exceptions = new();
        internal static bool InFrame;
        internal static SceneData Active, Kept;
        internal static readonly List<SceneData> Loaded = new();
        internal static readonly List<Object> Doomed = new();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new();

        static Engine() => Reset();

        public static void Reset()
        {
            InFrame = false; Doomed.Clear(); BuildingAssets = false;
            foreach (var s in Loaded.Append(Kept).ToArray()) if (s != null) foreach (var g in s.roots.ToArray()) Kill(g);
            Loaded.Clear();
            Kept = new SceneData("DontDestroyOnLoad");
            Loaded.Add(Active = new SceneData("Untitled"));
            Exceptions.Clear();
            Device.Reset();
        }

        // Real seconds a frame lasts at least (0: as fast as it can). The game's frames take real time, so work
        // the plugin runs on other threads (e.g. a background read) is done within a few frames; the start sets 1/60.
        public static double FrameSeconds;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                long begun = System.Diagnostics.Stopwatch.GetTimestamp();
                InFrame = true; Time.fc++;
                var bs = All().SelectMany(g => g.comps.OfType<Behaviour>()).ToList();
                foreach (var b in bs) if (b.on && !b.st && !b.dead) { b.st = true; Send(b, "Start"); }
                // FixedUpdate runs exactly once per frame here, while Unity runs it zero or more
                // times per frame depending on the fixed timestep.
                foreach (var m in new[] { "FixedUpdate", "Update" }) foreach (var b in bs) if (b.on && b.st && !b.dead) Send(b, m);
                foreach (var b in bs) foreach (var c in b.cos.ToArray()) c.Step();
                foreach (var b in bs) if (b.on && b.st && !b.dead) Send(b, "LateUpdate");
                GUI.Drawn.Clear();
                foreach (var b in bs) if (b.on && b.st && !b.dead) Send(b, "OnGUI");
                Raise(AfterUpdate);
                InFrame = false;
                var doomed = Doomed.ToArray(); Doomed.Clear();
                foreach (var o in doomed) Kill(o);
                var left = FrameSeconds - System.Diagnostics.Stopwatch.GetElapsedTime(begun).TotalSeconds;
                if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        // Every GameObject of a scene, depth first.
        public static List<GameObject> Objects(Scene scene) => Walk(scene.d?.roots ?? new());
        internal static List<GameObject> All() => Walk(Loaded.Append(Kept).SelectMany(s => s.roots));
        static List<GameObject> Walk(IEnumerable<GameObject> roots)
        {
            var r = new List<GameObject>();
            void W(GameObject g) { r.Add(g); foreach (var k in g.tr.kids) W(k.go); }
            foreach (var g in roots) W(g);
            return r;
        }
        internal static bool Live(GameObject g) => !g.dead && g.tr.root.go.sd is { loaded: true };
        internal static void Sync(GameObject g)
        {
            if (g.dead) return;
            foreach (var c in g.comps.ToArray()) if (c is Behaviour b && b.go == g) b.Sync();
            foreach (var t in g.tr.kids.ToArray()) Sync(t.go);
        }

        // Calls an engine message by name on a behaviour: the most derived declaration, any access level, matched by argument count.
        internal static void Send(Behaviour b, string name, params object[] args)
        {
            var t = b.GetType();
            if (!messages.TryGetValue((t, name, args.Length), out var m))
            {
                for (var c = t; m == null && c != typeof(Behaviour); c = c.BaseType)
                    m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                messages[(t, name, args.Length)] = m;
            }
            if (m == null) return;
            try { if (m.Invoke(b, args) is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Fail(e.InnerException); }
        }
        internal static void Fail(Exception e) { Exceptions.Add(e); Debug.LogException(e); }
        internal static void Raise(Delegate d, params object[] args)
        {
            if (d != null) foreach (var h in d.GetInvocationList())
                try { h.DynamicInvoke(args); } catch (TargetInvocationException e) { Fail(e.InnerException); }
        }

        internal static void Kill(Object o)
        {
            switch (o)
            {
                case null: return;
                case GameObject g:
                    if (g.dead || g.dying) return;
                    g.dying = true;
                    foreach (var c in g.comps.ToArray()) Bye(c);
                    foreach (var k in g.tr.kids.ToArray()) Kill(k.go);
                    if (g.tr.p is null) g.MoveTo(null, false); else g.tr.p.kids.Remove(g.tr);
                    g.tr.p = null; g.dead = true;
                    return;
                // Destroying a Transform does nothing and reports nothing in this stub, while
                // Unity refuses it with an error.
                case Transform: return;
                case Component c:
                    if (c.dead) return;
                    Bye(c); c.go?.comps.Remove(c);
                    return;
                default: o.dead = true; return;
            }
        }
        static void Bye(Component c)
        {
            if (c is Behaviour b)
            {
                b.Halt();
                if (b.on) { b.on = false; Send(b, "OnDisable"); }
                if (b.aw) { b.aw = false; Send(b, "OnDestroy"); }
            }
            c.dead = true;
        }
    }
}
