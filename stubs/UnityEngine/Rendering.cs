// Stand-in for Unity's rendering support types (GPU buffers, readbacks, device info), written from the plugin's calls: not the engine. Nothing is drawn; data stays on the CPU.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32 }
        internal byte[] data;
        /// <summary>
        /// The target is ignored here and count and stride go unchecked, while Unity throws on a
        /// stride that is not a multiple of 4.
        /// </summary>
        public GraphicsBuffer(Target target, int count, int stride) { data = new byte[count * stride]; }
        internal GraphicsBuffer(Target target, int count, int stride, byte[] bytes) : this(target, count, stride) { Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, data.Length)); }
        public void GetData<T>(T[] array, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            int s = Unsafe.SizeOf<T>();
            data.AsSpan(computeBufferStartIndex * s, count * s).CopyTo(MemoryMarshal.AsBytes(array.AsSpan(managedBufferStartIndex, count)));
        }
        /// <summary>
        /// Dispose does nothing here and the bytes stay readable, while Unity releases the buffer's
        /// GPU memory.
        /// </summary>
        public void Dispose() {}
    }

    // Answers from the host's device (StandIn.Device).
    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => StandIn.Device.AsyncGPUReadback;
        public static int maxTextureSize => StandIn.Device.MaxTextureSize;
        /// <summary>
        /// This is always Direct3D11 here, whatever StandIn.Device holds, while Unity reports the
        /// device the player actually runs on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static CopyTextureSupport copyTextureSupport => StandIn.Device.CopyTexture;
        public static bool SupportsTextureFormat(TextureFormat format) => StandIn.Device.Formats.Contains(format);
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1, 1), new Vector2(0, 0));
        // Each destination pixel samples the source at uv * scale + offset (bilinear unless point filtered).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) dest = RenderTexture.active;
            if (dest == null || source == null) return;
            int w = dest.width, h = dest.height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = source.Sample((x + .5f) / w * scale.x + offset.x, (y + .5f) / h * scale.y + offset.y);
            dest.Store(pixels, 0);
            if (dest.mips > 1 && dest.autoGenerateMips) dest.BuildMips();
        }
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src.w != dst.w || src.h != dst.h) throw new ArgumentException("Graphics.CopyTexture called with mismatching sizes");
            for (int m = 0; m < Math.Min(src.mips, dst.mips); m++) dst.Store(src.Pixels(m), m);
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.MipW(srcMip) || srcY + srcHeight > src.MipH(srcMip) || dstX < 0 || dstY < 0 ||
                dstX + srcWidth > dst.MipW(dstMip) || dstY + srcHeight > dst.MipH(dstMip)) throw new ArgumentException("Graphics.CopyTexture called with region out of bounds");
            for (int y = 0; y < srcHeight; y++)
                for (int x = 0; x < srcWidth; x++)
                    dst.Put(dstMip, dstX + x, dstY + y, src.Texel(srcMip, srcX + x, srcY + y));
        }
    }
}

namespace StandIn
{
    using UnityEngine;

    // The host's graphics device, which SystemInfo answers from. The host (the start or a test) sets it;
    // Engine.Reset puts back the defaults: textures up to 4096, no block-compressed formats (no DXT, no BC7).
    public static class Device
    {
        public static int MaxTextureSize;
        public static bool AsyncGPUReadback;
        public static CopyTextureSupport CopyTexture;
        public static readonly HashSet<TextureFormat> Formats = new();
        static Device() => Reset();
        internal static void Reset()
        {
            MaxTextureSize = 4096;
            AsyncGPUReadback = true;
            CopyTexture = CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
            Formats.Clear();
            foreach (var f in Enum.GetValues<TextureFormat>()) if (Texture.Bpp(f) > 0) Formats.Add(f);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8_SRGB = 1, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8, B8G8R8A8_SRGB = 59, B8G8R8A8_UNorm = 63, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101, RGBA_BC7_SRGB = 102, RGBA_BC7_UNorm = 103 }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext {}

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        static RenderPipelineManager() => RenderLoop.Start();
        // Each active camera renders once per frame, after LateUpdate (see RenderLoop).
        internal static void RenderCamera(Camera camera)
        {
            // Both events fire here for every camera each frame, back to back, with nothing drawn
            // between them; Unity raises them only while a scriptable render pipeline is active,
            // around that camera's rendering.
            StandIn.Engine.Raise(beginCameraRendering, default(ScriptableRenderContext), camera);
            StandIn.Engine.Raise(endCameraRendering, default(ScriptableRenderContext), camera);
        }
        internal static void RenderAllCameras() { foreach (var c in Camera.allCameras) RenderCamera(c); }
    }

    // Work done at the end of each frame: finished GPU readbacks, then the cameras' render events.
    internal static class RenderLoop
    {
        static readonly List<Action> pending = new();
        static RenderLoop() => StandIn.Engine.AfterUpdate += Run;
        internal static void Start() {}
        internal static void Later(Action a) => pending.Add(a);
        static void Run()
        {
            var p = pending.ToArray();
            pending.Clear();
            foreach (var a in p) StandIn.Engine.Raise(a);
            RenderPipelineManager.RenderAllCameras();
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] bytes;
        public bool hasError { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        /// <summary>
        /// The layer argument is ignored here and all the copied bytes come back, while Unity
        /// returns the data of the given layer.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(bytes, 0, bytes.Length / Unsafe.SizeOf<T>());
    }

    // The data is copied when requested; the request is done, and the callback runs, at the end of the frame.
    public static class AsyncGPUReadback
    {
        static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest r, Action<AsyncGPUReadbackRequest> callback)
        {
            RenderLoop.Later(() => callback?.Invoke(r));
            return r;
        }
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) =>
            Done(new AsyncGPUReadbackRequest { bytes = (byte[])src.data.Clone(), width = src.data.Length, height = 1 }, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var copy = new Texture();
            copy.Allocate(src.MipW(mipIndex), src.MipH(mipIndex), dstFormat, false);
            copy.Store(src.Pixels(mipIndex), 0);
            return Done(new AsyncGPUReadbackRequest { bytes = copy.raw, width = copy.w, height = copy.h }, callback);
        }
    }

    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        internal int Size => dimension * (format switch { VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or VertexAttributeFormat.SInt8 => 1, _ => 2 });
    }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; bounds = default; baseVertex = firstVertex = vertexCount = 0; }
    }
}

namespace Unity.Collections
{

    // A view over managed bytes: writes through the indexer change the owner's data (a texture's pixels, a readback).
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal byte[] buffer;
        internal int offset, length;
        internal NativeArray(byte[] buffer, int offset, int length) { this.buffer = buffer; this.offset = offset; this.length = length; }
        internal Span<T> Span => buffer == null ? Span<T>.Empty : MemoryMarshal.Cast<byte, T>(buffer.AsSpan(offset, length * Unsafe.SizeOf<T>()));
        public int Length => length;
        public T this[int index] { get => Span[index]; set => Span[index] = value; }
        public T[] ToArray() => Span.ToArray();
        /// <summary>
        /// Dispose does nothing here and the array stays usable, while Unity frees the memory,
        /// after which access throws when safety checks are on.
        /// </summary>
        public void Dispose() {}
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => src.AsSpan(srcIndex, length).CopyTo(dst.Span.Slice(dstIndex, length));
    }
}
