// Stand-in for Unity's UI (RectTransform, Canvas, uGUI, event system, input devices), written from the
// plugin's calls: not the engine. Components are data; graphics build their mesh as vertex data, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 min = new(.5f, .5f), max = new(.5f, .5f), anchored, delta = new(100, 100), pv = new(.5f, .5f);
        Rect last;

        public Vector2 anchorMin { get => min; set { min = value; Changed(); } }
        public Vector2 anchorMax { get => max; set { max = value; Changed(); } }
        public Vector2 anchoredPosition { get => anchored; set { anchored = value; Changed(); } }
        public Vector2 sizeDelta { get => delta; set { delta = value; Changed(); } }
        public Vector2 pivot { get => pv; set { pv = value; Changed(); } }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(delta, pv);
            set { var d = value - offsetMin; delta -= d; anchored += Vector2.Scale(d, Vector2.one - pv); Changed(); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(delta, Vector2.one - pv);
            set { var d = value - offsetMax; delta += d; anchored += Vector2.Scale(d, pv); Changed(); }
        }

        // The rect in local space around the pivot: anchors span the parent's rect, sizeDelta adds to it;
        // a canvas without a RectTransform parent covers the screen.
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform p) { var ps = p.rect.size; size = new Vector2((max.x - min.x) * ps.x + delta.x, (max.y - min.y) * ps.y + delta.y); }
                else if (GetComponent<Canvas>() != null) size = new Vector2(Screen.width, Screen.height);
                else size = delta;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }

        // Tells the graphics of every rect that changed size, here and below.
        void Changed()
        {
            var r = rect;
            if (r != last)
            {
                last = r;
                foreach (var g in GetComponents<Graphic>()) g.DimensionsChanged();
            }
            for (int i = 0; i < childCount; i++) if (GetChild(i) is RectTransform c) c.Changed();
        }
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
    }

    public static class GUI
    {
        // What OnGUI drew in the last frame.
        public static readonly List<(Rect position, string text)> Drawn = new();
        public static void Box(Rect position, string text) => Drawn.Add((position, text));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        Color tint = Color.white;
        public Color color { get => tint; set { tint = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        // What OnPopulateMesh made at the last rebuild.
        public VertexHelper mesh { get; } = new();

        /// <summary>
        /// Unity only marks the graphic dirty and rebuilds its mesh at the next canvas update; this
        /// stub rebuilds it at once.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
            if (isActiveAndEnabled && rectTransform != null) OnPopulateMesh(mesh);
        }

        protected virtual void OnEnable() => SetVerticesDirty();
        protected virtual void Awake() {}
        protected virtual void OnDestroy() {}
        protected virtual void OnRectTransformDimensionsChange() => SetVerticesDirty();
        internal void DimensionsChanged() => OnRectTransformDimensionsChange();

        // One quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh) => Quad(vh, new Rect(0, 0, 1, 1));

        internal void Quad(VertexHelper vh, Rect uv)
        {
            vh.Clear();
            var r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0), color, new Vector4(uv.xMin, uv.yMin, 0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0), color, new Vector4(uv.xMin, uv.yMax, 0, 0));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0), color, new Vector4(uv.xMax, uv.yMax, 0, 0));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0), color, new Vector4(uv.xMax, uv.yMin, 0, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic {}

    public class RawImage : MaskableGraphic
    {
        Texture tex; Rect uv = new(0, 0, 1, 1);
        public Texture texture { get => tex; set { tex = value; SetVerticesDirty(); } }
        public Rect uvRect { get => uv; set { uv = value; SetVerticesDirty(); } }
        protected override void OnPopulateMesh(VertexHelper vh) => Quad(vh, uv);
    }

    public class VertexHelper
    {
        public int currentVertCount { get; private set; }
        public void Clear() => currentVertCount = 0;
        /// <summary>
        /// The vertex is only counted and its data is dropped, while Unity's VertexHelper stores
        /// position, colour and uv. AddTriangle here likewise keeps no indices.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => currentVertCount++;
        public void AddTriangle(int idx0, int idx1, int idx2) {}
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent {}
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour {}
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new();
        public static EventSystem current
        {
            get { enabledSystems.RemoveAll(e => e == null); return enabledSystems.Count > 0 ? enabledSystems[0] : null; }
            set { enabledSystems.Remove(value); enabledSystems.Insert(0, value); }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => enabledSystems.Add(this);
        void OnDisable() => enabledSystems.Remove(this);
    }

    public class PointerEventData {}

    public interface IPointerEnterHandler {}
    public interface IPointerExitHandler {}
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    // No device is present unless a test sets current.
    public class Keyboard
    {
        public static Keyboard current { get; set; }
        public ButtonControl escapeKey { get; } = new();
    }

    public class Gamepad
    {
        public static Gamepad current { get; set; }
        public ButtonControl buttonEast { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down; int frame = -1;
        // Setting it is how a test presses the button; the press counts for the frame it happens in, or the next one between frames.
        public bool isPressed { get => down; set { if (value && !down) frame = Time.frameCount + (StandIn.Engine.InFrame ? 0 : 1); down = value; } }
        public bool wasPressedThisFrame => down && frame == Time.frameCount;
    }
}
