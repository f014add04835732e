namespace UnityEngine
{
    public class Object {}
    public class Component : Object {}
    public class Behaviour : Component {}
    public class MonoBehaviour : Behaviour {}
    public sealed class GameObject : Object {}
    public class Transform : Component {}
    public static class Time {}
    public static class Application {}
    public static class Resources {}
    public static class Debug {}
    public class SerializeField : System.Attribute {}
    public static class Screen {}
    public class Coroutine {}
    public class WaitForSecondsRealtime {}
    public class WaitForSeconds {}
    public enum HideFlags { None=0 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public struct LayerMask {}
    public static class QualitySettings {}
    public static class RenderSettings {}
    public enum ColorSpace { Uninitialized, Gamma, Linear }
    public class ScriptableObject : Object {}
    public class AssetBundleRequest : AsyncOperation {}
    public class AsyncOperation {}
}

namespace UnityEngine.SceneManagement
{
    public struct Scene {}
    public struct SceneHandle {}
    public static class SceneManager {}
    public enum LoadSceneMode { Single, Additive }
}

namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute {}
}
