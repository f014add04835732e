namespace UnityEngine
{
    public class RectTransform : Transform {}
    public class Canvas : Behaviour {}
    public class CanvasGroup : Behaviour {}
    public static class GUI {}
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { protected virtual void OnEnable() {} protected virtual void Awake() {} protected virtual void OnDestroy() {} protected virtual void OnRectTransformDimensionsChange() {} protected virtual void OnPopulateMesh(VertexHelper vh) {} }
    public class MaskableGraphic : Graphic {}
    public class Image : MaskableGraphic {}
    public class RawImage : MaskableGraphic {}
    public class Selectable : Behaviour {}
    public class Button : Selectable {}
    public struct Navigation {}
    public struct ColorBlock {}
    public class VertexHelper {}
    public class LayoutElement : Behaviour {}
    public class GraphicRaycaster : Behaviour {}
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour {}
    public class PointerEventData {}
    public interface IPointerEnterHandler {}
    public interface IPointerExitHandler {}
}

namespace UnityEngine.InputSystem
{
    public class Keyboard {}
    public class Gamepad {}
}
