// Stand-in for Unity's renderer, camera and light components, written from the plugin's calls: not the engine. They hold their
// settings as data; bounds are computed from the meshes, bones, line points or particles they show.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's renderers, light, probe and camera for the plugin's calls; nothing is drawn, so
/// settings such as shadows, light probes, reflection probes and motion vectors are stored but
/// change nothing.
/// </summary>
public class Renderer : Component
{
    Material[] shared = Array.Empty<Material>();
    Dictionary<int, Props> blocks = new();
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public bool isPartOfStaticBatch { get; internal set; }
    /// <summary>
    /// Here visibility reflects only enabled, forced-off and active state, unlike Unity, where
    /// isVisible is true only while some camera actually sees the renderer.
    /// </summary>
    public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    public Transform probeAnchor { get; set; }
    public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

    public Material sharedMaterial
    {
        get => shared.Length > 0 ? shared[0] : null;
        set { var s = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; s[0] = value; shared = s; }
    }
    public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
    public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }
    // The first read gives this renderer its own copy of each shared material, named "<name> (Instance)".
    Material Own(int i)
    {
        var m = shared[i];
        if (!m || m.owner == this) return m;
        var copy = new Material(m) { name = m.name + " (Instance)", owner = this };
        var s = (Material[])shared.Clone();
        s[i] = copy;
        shared = s;
        return copy;
    }
    public Material material { get => shared.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        var b = new Dictionary<int, Props>(blocks);
        if (properties == null || properties.values.map.Count == 0) b.Remove(materialIndex); else b[materialIndex] = properties.values.Copy();
        blocks = b;
    }
    public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
    public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) =>
        dest.values = blocks.TryGetValue(materialIndex, out var p) ? p.Copy() : new Props();

    // The box in this renderer's own space (null: none) and the matrix that takes that space to the world.
    internal virtual Bounds? Local() => null;
    internal virtual Matrix4x4 Space => transform.localToWorldMatrix;
    internal Bounds? custom;
    public Bounds bounds => (custom ?? Local()) is Bounds b ? Transformed(b, Space) : new Bounds(transform.position, Vector3.zero);
    public Bounds localBounds { get => custom ?? Local() ?? default; set => custom = value; }
    internal static Bounds Transformed(Bounds b, Matrix4x4 m)
    {
        Vector3 min = default, max = default;
        for (int i = 0; i < 8; i++)
        {
            var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            if (i == 0) min = max = p; else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        }
        return new Bounds((min + max) * .5f, max - min);
    }
}

public class MeshRenderer : Renderer
{
    public Mesh additionalVertexStreams { get; set; }
    internal override Bounds? Local() { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : null; }
}

public class LODGroup : Component {}


public class SkinnedMeshRenderer : Renderer
{
    Transform[] boneList = Array.Empty<Transform>();
    public Mesh sharedMesh { get; set; }
    public Transform rootBone { get; set; }
    public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
    /// <summary>
    /// Bounds here never depend on this setting, unlike Unity, where it makes the bounds follow the
    /// animated bones.
    /// </summary>
    public bool updateWhenOffscreen { get; set; }
    internal override Bounds? Local() => sharedMesh ? sharedMesh.bounds : null;
    internal override Matrix4x4 Space => (rootBone ? rootBone : transform).localToWorldMatrix;
    // Poses the mesh with the bones' current transforms, in this renderer's space (without its scale unless useScale).
    public void BakeMesh(Mesh mesh, bool useScale = false)
    {
        if (!sharedMesh) { mesh.Clear(); return; }
        var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        var poses = sharedMesh.BindPoses();
        var m = new Matrix4x4[boneList.Length];
        for (int i = 0; i < m.Length; i++)
            m[i] = boneList[i] && i < poses.Length ? toLocal * boneList[i].localToWorldMatrix * poses[i] : Matrix4x4.identity;
        sharedMesh.SkinInto(mesh, m);
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class LineRenderer : Renderer
{
    Vector3[] points = Array.Empty<Vector3>();
    public int positionCount { get => points.Length; set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(p.Length, points.Length)); points = p; } }
    public void SetPosition(int index, Vector3 position) { var p = (Vector3[])points.Clone(); p[index] = position; points = p; }
    public float widthMultiplier { get; set; } = 1;
    public LineTextureMode textureMode { get; set; }
    internal override Matrix4x4 Space => Matrix4x4.identity;
    internal override Bounds? Local()
    {
        if (points.Length == 0) return null;
        Vector3 min = points[0], max = points[0];
        foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        float pad = widthMultiplier;
        return new Bounds((min + max) * .5f, max - min + new Vector3(pad, pad, pad));
    }
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1;
    public float range { get; set; } = 10;
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; } = 1;
    public float shadowBias { get; set; } = .05f;
    public float shadowNormalBias { get; set; } = .4f;
    public float shadowNearPlane { get; set; } = .2f;
    public float colorTemperature { get; set; } = 6570;
    public bool useColorTemperature { get; set; }
    public float bounceIntensity { get; set; } = 1;
}

public sealed class ReflectionProbe : Behaviour
{
    public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
    public Texture customBakedTexture { get; set; }
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = new Vector3(10, 10, 10);
    public float nearClipPlane { get; set; } = .3f;
    public float farClipPlane { get; set; } = 1000;
    public float intensity { get; set; } = 1;
    public float blendDistance { get; set; } = 1;
    public int importance { get; set; } = 1;
    public int resolution { get; set; } = 128;
    public bool boxProjection { get; set; }
    public bool hdr { get; set; } = true;
    public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
    public Color backgroundColor { get; set; }
}

public sealed class Camera : Behaviour
{
    public int cullingMask { get; set; } = -1;
    public CameraType cameraType { get; set; } = CameraType.Game;
    internal static Camera[] allCameras =>
        Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.isActiveAndEnabled);
    // The first enabled camera tagged "MainCamera".
    public static Camera main => Array.Find(allCameras, c => c.CompareTag("MainCamera"));
}
