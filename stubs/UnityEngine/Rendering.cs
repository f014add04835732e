namespace UnityEngine
{
    public class Mesh : Object {}
    public class Material : Object {}
    public class Shader : Object {}
    public class Texture : Object {}
    public class Texture2D : Texture {}
    public class Texture3D : Texture {}
    public class Cubemap : Texture {}
    public class RenderTexture : Texture {}
    public class Renderer : Component {}
    public class MeshRenderer : Renderer {}
    public class SkinnedMeshRenderer : Renderer {}
    public class MeshFilter : Component {}
    public class LineRenderer : Renderer {}
    public class Light : Behaviour {}
    public class ReflectionProbe : Behaviour {}
    public class Camera : Behaviour {}
    public class ParticleSystem : Component { public struct Particle {} }
    public class ParticleSystemRenderer : Renderer {}
    public class MaterialPropertyBlock {}
    public static class Graphics {}
    public static class SystemInfo {}
    public static class GL {}
    public class AudioClip : Object {}
    public class AudioSource : Behaviour {}
    public class AnimationClip : Object {}
    public class Animator : Behaviour {}
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public struct BoneWeight {}
    public class GraphicsBuffer : System.IDisposable { public void Dispose() {} }
    public enum TextureFormat { RGBA32=4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext {}
    public static class RenderPipelineManager {}
    public static class AsyncGPUReadback {}
    public struct AsyncGPUReadbackRequest {}
    public enum MeshUpdateFlags { Default=0 }
    public struct SubMeshDescriptor {}
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct {}
}
