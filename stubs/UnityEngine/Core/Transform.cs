// Stand-in for Unity's Transform (hierarchy and local/world placement), written from the plugin's calls: not the engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform p;
        internal List<Transform> kids = new();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;

        public Transform parent { get => p; set => SetParent(value, true); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == p || parent is not null && parent.IsChildOf(this)) return;
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            var home = root.go.sd;
            if (p is null) go.MoveTo(null, false); else p.kids.Remove(this);
            p = parent;
            if (p is null) go.MoveTo(home, false); else p.kids.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p is not null) { var s = p.lossyScale; wsc = new Vector3(D(wsc.x, s.x), D(wsc.y, s.y), D(wsc.z, s.z)); }
                ls = wsc;
            }
            StandIn.Engine.Sync(go);
        }
        static float D(float a, float b) => b == 0 ? 0 : a / b;
        public Transform root { get { var t = this; while (t.p is not null) t = t.p; return t; } }
        public int childCount => kids.Count;
        /// <summary>
        /// An index outside 0 to childCount - 1 throws the list's ArgumentOutOfRangeException in
        /// this stub, while Unity throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() { for (int i = 0; i < kids.Count; i++) yield return kids[i]; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t.kids.Find(k => k.go.nm == part)) is null) return null;
            return t;
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.p) if (t == parent) return true; return false; }
        List<Transform> Siblings => p?.kids ?? go.sd?.roots.ConvertAll(g => g.tr) ?? new() { this };
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (p is null) { var r = go.sd?.roots; if (r is null) return; r.Remove(go); r.Insert(System.Math.Clamp(index, 0, r.Count), go); return; }
            p.kids.Remove(this); p.kids.Insert(System.Math.Clamp(index, 0, p.kids.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 position { get => p is null ? lp : p.TransformPoint(lp); set => lp = p is null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => p is null ? Matrix4x4.TRS(lp, lr, ls) : p.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 position) { var w = lp + lr * Vector3.Scale(ls, position); return p is null ? w : p.TransformPoint(w); }
        public Vector3 TransformVector(Vector3 vector) { var w = lr * Vector3.Scale(ls, vector); return p is null ? w : p.TransformVector(w); }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(lr) * ((p is null ? position : p.InverseTransformPoint(position)) - lp);
            return new Vector3(D(v.x, ls.x), D(v.y, ls.y), D(v.z, ls.z));
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; }
    }
}
