// Stand-in for Unity's object model (Object, GameObject, components, behaviours), written from the plugin's calls: not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int ids;
        internal int id = ++ids;
        internal bool dead;
        internal string nm = "";
        public string name
        {
            get => this is Component { go: not null } c ? c.go.nm : nm;
            set { if (this is Component { go: not null } c) c.go.nm = value; else nm = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => this == o as Object;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => o is not null && !o.dead;
        public static bool operator ==(Object a, Object b) { bool x = !a, y = !b; return x || y ? x && y : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Hook for the deep parts of a copied object; the arrays and List<T> fields are copied already.
        internal virtual void OnCloned() {}
        internal Object Shallow() { var c = (Object)MemberwiseClone(); c.id = ++ids; c.dead = false; return c; }

        /// <summary>
        /// Outside a stepped frame this stub destroys at once, while Unity always delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is null) return; if (Engine.InFrame) Engine.Doomed.Add(obj); else Engine.Kill(obj); }
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            // This stub moves the root of whatever object it is given into the kept scene, even
            // for a child, where Unity accepts only root objects and logs a warning otherwise.
            var g = (target as GameObject ?? (target as Component)?.go)?.tr.root.go;
            if (g?.sd != null) g.MoveTo(Engine.Kept);
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, true, position, rotation);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var r = new List<T>();
            foreach (var g in Engine.All())
                if (findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
                {
                    if (g is T x) r.Add(x);
                    foreach (var c in g.comps) if (c is T y) r.Add(y);
                }
            if (sortMode == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a.id.CompareTo(b.id));
            return r.ToArray();
        }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();

        static Object Copy(Object o, Transform parent, bool stays, Vector3? pos, Quaternion rot)
        {
            if (o is not (GameObject or Component))
            {
                // A copy of anything other than a GameObject or component keeps every field here,
                // serialized or not, with arrays and lists copied and references unchanged, while
                // Unity's Instantiate copies only serialized data.
                var a = o.Shallow(); Fix(a, null); a.nm = o.nm + "(Clone)"; a.OnCloned(); return a;
            }
            var src = o as GameObject ?? ((Component)o).go;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var g = Tree(src, map);
            foreach (var v in map.Values.ToArray()) { Fix(v, map); v.OnCloned(); }
            g.nm = src.nm + "(Clone)";
            Transform t = g.tr, st = src.tr;
            if (parent is null) g.MoveTo(Engine.BuildingAssets ? null : Engine.Active, false);
            else { t.p = parent; parent.kids.Add(t); }
            if (pos is Vector3 p) t.SetPositionAndRotation(p, rot);
            else if (parent is null || stays) t.SetPositionAndRotation(st.position, st.rotation);
            Engine.Sync(g);
            return map[o];
        }
        static GameObject Tree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = (GameObject)s.Shallow();
            map[s] = g; g.comps = new(); g.sd = null; g.dying = false;
            foreach (var c in s.comps)
            {
                var k = (Component)c.Shallow(); k.go = g; g.comps.Add(k); map[c] = k;
                if (k is Behaviour b) { b.aw = b.on = b.st = false; b.cos = new(); }
            }
            g.tr = (Transform)map[s.tr]; g.tr.p = null; g.tr.kids = new();
            foreach (var ch in s.tr.kids) { var n = Tree(ch.go, map); n.tr.p = g.tr; g.tr.kids.Add(n.tr); }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        // Copies arrays and lists, points references at the copies; fields the engine would not serialize on the game's and the plugin's types start fresh.
        static void Fix(Object c, Dictionary<Object, Object> map)
        {
            var t = c.GetType(); object fresh = null;
            if (!fields.TryGetValue(t, out var fs))
            {
                var l = new List<FieldInfo>();
                for (var b = t; b != typeof(object); b = b.BaseType) l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fields[t] = fs = l.ToArray();
            }
            foreach (var f in fs)
                if (map != null && Script(f.DeclaringType) && !Serialized(f))
                    f.SetValue(c, f.GetValue(fresh ??= Activator.CreateInstance(t, true)));
                else f.SetValue(c, Map(f.GetValue(c), map));
        }
        // The game's classes (no namespace, Peak, Zorro) and the plugin's; the other stand-ins keep their state as they hold it.
        static bool Script(Type t) => t.Assembly != typeof(Object).Assembly || t.Namespace is null || t.Namespace.Split('.')[0] is "Peak" or "Zorro";
        static bool Serialized(FieldInfo f) => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Ser(f.FieldType);
        static bool Ser(Type t) => t.IsArray ? Ser(t.GetElementType()) : t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Ser(t.GetGenericArguments()[0])
            : t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
              || (t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace?.StartsWith("UnityEngine") == true) && !typeof(Delegate).IsAssignableFrom(t);
        static object Map(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map != null && map.TryGetValue(o, out var r) ? r : o;
                case Array a:
                    var b = (Array)a.Clone();
                    if (map != null && a.Rank == 1 && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                        for (int i = 0; i < b.Length; i++) b.SetValue(Map(b.GetValue(i), map), i);
                    return b;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var n = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) n.Add(x is Object ? Map(x, map) : x);
                    return n;
                default: return v;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new();
        internal Transform tr;
        internal bool act = true, dying;
        internal SceneData sd;
        public GameObject(string name, params Type[] components)
        {
            nm = name; tr = new Transform { go = this }; comps.Add(tr);
            MoveTo(Engine.BuildingAssets ? null : Engine.Active);
            foreach (var t in components) AddComponent(t);
        }
        public GameObject() : this("New Game Object") {}
        public Transform transform => tr;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity rejects a tag the project does
        /// not define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new(tr.root.go.sd);
        public bool activeSelf => act;
        public bool activeInHierarchy => act && (tr.p is null || tr.p.go.activeInHierarchy);
        public void SetActive(bool value) { if (act == value) return; act = value; Engine.Sync(this); }
        // Calls the named message on every behaviour of an active object, disabled ones too, as collision messages reach them.
        public void SendMessage(string methodName, object value) { if (activeInHierarchy) foreach (var c in comps.ToArray()) if (c is Behaviour b && !b.dead) Engine.Send(b, methodName, value); }
        internal void MoveTo(SceneData s, bool sync = true)
        {
            sd?.roots.Remove(this); sd = s; s?.roots.Add(this);
            if (sync) Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t.IsInstanceOfType(tr)) return tr;
                var n = (Transform)Activator.CreateInstance(t, true); var o = tr;
                n.go = this; n.p = o.p; n.kids = o.kids; n.lp = o.lp; n.lr = o.lr; n.ls = o.ls;
                foreach (var k in n.kids) k.p = n;
                if (o.p is not null) o.p.kids[o.p.kids.IndexOf(o)] = n;
                comps[0] = tr = n; o.dead = true;
                return n;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this; comps.Add(c);
            if (c is Behaviour b) b.Sync();
            return c;
        }
        public T GetComponent<T>() { foreach (var c in comps) if (c is T x) return x; return default; }
        public Component GetComponent(Type t) => comps.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(comps.OfType<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                r.AddRange(g.comps.OfType<T>());
                foreach (var k in g.tr.kids) Walk(k.go);
            }
            Walk(this);
            return r.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t is not null; t = t.p)
                if ((includeInactive || t.go.activeInHierarchy) && t.go.GetComponent<T>() is T x && x != null) return x;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool en = true, aw, on, st;
        internal List<Coroutine> cos = new();
        public bool enabled { get => en; set { if (en == value) return; en = value; Sync(); } }
        public bool isActiveAndEnabled => en && go is not null && go.activeInHierarchy;
        bool Act => !dead && go is not null && !go.dying && Engine.Live(go) && go.activeInHierarchy;
        // Brings the engine messages in line with the object's state: Awake once when first active, then OnEnable/OnDisable.
        internal void Sync()
        {
            if (!aw && Act) { aw = true; Engine.Send(this, "Awake"); }
            bool e = Act && en;
            if (e != on) { on = e; Engine.Send(this, e ? "OnEnable" : "OnDisable"); }
            if (!Act) Halt();
        }
        internal void Halt() { foreach (var c in cos) c.done = true; cos.Clear(); }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy || !Engine.Live(go)) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine { owner = this };
            c.s.Push(routine); cos.Add(c); c.Step();
            return c;
        }
    }
}
