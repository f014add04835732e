/*
 * Builds a winter version of the airport area from an embedded JSON layout and asset-bundle keys,
 * in stages the caller must drive in order. Begin starts reading the layout on a worker thread,
 * and Ready is polled until the layout is parsed and every preload request is done. Build then
 * creates the hierarchy under the map: a GameObject with mesh, materials and collider for each of
 * the 139 nodes, then a directional light, a SpecialDayZone, a reflection probe, point lights, a
 * baked volume and snowfall. AirportLighting, enabled with the new root, swaps the native
 * special-day zone for the holiday one and gives the climbing wall a reshaded copy of its
 * material, undoing both on disable. The DataContract classes mirror the JSON and copy their
 * values onto Unity components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace PeakWinterEvent;

internal static class HolidayAirport
{
    /// <summary>
    /// Holds the preload requests still being waited on; Ready removes them as they finish.
    /// </summary>
    static readonly List<AssetBundleRequest> loads = new List<AssetBundleRequest>();
    static AirportLayout layout;
    /// <summary>
    /// Non-null only while a read is pending. Once Ready takes the result, layout stays cached, so
    /// later Begin calls do not read the resource again.
    /// </summary>
    static Task<AirportLayout> reading;
    static bool queued;

    internal static void Begin()
    {
        if (layout == null && reading == null)
        {
            reading = Task.Run(ReadLayout);
        }

        // Each Begin re-queues every asset, so preloads are awaited again for each build.
        loads.Clear();
        queued = false;
    }

    /// <summary>
    /// Runs on a thread-pool thread, so it uses only the manifest stream and the serializer and
    /// touches no Unity object.
    /// </summary>
    static AirportLayout ReadLayout()
    {
        using Stream stream = typeof(HolidayAirport).Assembly.GetManifestResourceStream("PeakWinterEvent.AirportLayout")
            ?? throw new InvalidDataException("Missing December Airport layout");
        AirportLayout value = (AirportLayout)new DataContractJsonSerializer(typeof(AirportLayout)).ReadObject(stream);
        // A null result or a null node array also fails here, because the null-conditional yields
        // null, which is not equal to 139. The exception reaches the main thread through GetResult
        // in Ready.
        if (value?.nodes?.Length != 139) throw new InvalidDataException("Incomplete December Airport layout");
        return value;
    }

    static void QueueAssets()
    {
        Queue<Cubemap>(layout.probe.cube);
        Queue<Texture3D>(layout.volume.key);
        Queue<Material>("snow.flake-material");
        foreach (AirportNode node in layout.nodes)
        {
            Queue<Mesh>(node.mesh); Queue<Mesh>(node.collisionMesh);
            if (node.materials != null) foreach (string material in node.materials) Queue<Material>(material);
        }
    }

    static void Queue<T>(string key) where T : UnityEngine.Object
    {
        // Null or empty keys queue nothing, such as a node without a collision mesh.
        if (string.IsNullOrEmpty(key)) return;
        AssetBundleRequest request = WinterAssets.Preload<T>(key);
        // The Contains check keeps a request object from being listed twice. A null request is not
        // awaited, and Required fails later in Build if that asset cannot load.
        if (request != null && !loads.Contains(request)) loads.Add(request);
    }

    internal static bool Ready()
    {
        // Begin must have run first, since reading is dereferenced here. GetAwaiter().GetResult()
        // rethrows ReadLayout's own exception rather than an AggregateException.
        if (layout == null)
        {
            if (!reading.IsCompleted) return false;
            layout = reading.GetAwaiter().GetResult();
            reading = null;
        }
        if (!queued) { QueueAssets(); queued = true; }
        // Iterating backwards lets RemoveAt drop finished requests without skipping entries. The
        // early return leaves unfinished requests in the list for the next poll.
        for (int i = loads.Count - 1; i >= 0; i--)
        {
            if (!loads[i].isDone) return false;
            loads.RemoveAt(i);
        }
        return true;
    }

    internal static void Build(Transform map, List<GameObject> attachments)
    {
        // Only a map containing both the airport and the photobooth children is extended.
        if (!map.Find("BL_Airport") || !map.Find("Photobooth")) return;
        foreach (GameObject attachment in attachments)
        {
            // An active attachment already in this scene means the wing was built before, so a
            // second Build adds nothing.
            if (attachment && attachment.activeSelf && attachment.scene == map.gameObject.scene) return;
        }

        // The native zone may stay null; the build then continues without cloning its light or
        // hiding it.
        SpecialDayZone native = null;
        foreach (GameObject root in map.gameObject.scene.GetRootGameObjects())
        {
            if (root.name == "SpecialDay Airport" && root.TryGetComponent(out native)) break;
        }

        GameObject wing = new GameObject("Winter Airport");
        // The root stays inactive while it is built, so AirportLighting's OnEnable runs only after
        // Configure has been called and the hierarchy is complete.
        wing.SetActive(false);
        wing.transform.SetParent(map, false);
        AirportLighting lighting = wing.AddComponent<AirportLighting>();
        // Names the current step, or the current node, for the error message thrown on failure.
        string phase = "hierarchy";
        try
        {
            Cubemap reflection = Required<Cubemap>(layout.probe.cube);
            MaterialPropertyBlock probeBlock = new MaterialPropertyBlock();
            probeBlock.SetTexture("_GlossyEnvironmentCubeMap", reflection);
            probeBlock.SetVector("_GlossyEnvironmentCubeMap_HDR", new Vector4(1f, 1f, 0f, 0f));
            Transform[] nodes = new Transform[layout.nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                AirportNode data = layout.nodes[i];
                phase = data.name;
                // A parent index must point to an earlier node, since nodes is filled in order; a
                // negative index attaches the node to the root. For example, parent 0 uses
                // nodes[0], which was already built.
                Transform parent = data.parent < 0 ? wing.transform : nodes[data.parent];
                // The light node clones the native special light when one exists, otherwise it
                // starts empty, and a Light is added later if missing.
                GameObject created = i == layout.lightNode && native && native.specialLight
                    ? UnityEngine.Object.Instantiate(native.specialLight.gameObject, parent, false)
                    : new GameObject(data.name);
                // Renaming drops the "(Clone)" suffix added by Instantiate.
                created.name = data.name;
                Transform node = nodes[i] = created.transform;
                node.SetParent(parent, false);
                node.SetLocalPositionAndRotation(data.position, data.rotation);
                node.localScale = data.scale;
                created.layer = data.layer;
                created.SetActive(data.active);
                if (!string.IsNullOrEmpty(data.mesh))
                {
                    created.AddComponent<MeshFilter>().sharedMesh = Required<Mesh>(data.mesh);
                    MeshRenderer renderer = created.AddComponent<MeshRenderer>();
                    // A node with a mesh must list its materials; each key goes through Required,
                    // so one missing asset aborts the whole build.
                    renderer.sharedMaterials = Array.ConvertAll(data.materials, Required<Material>);
                    // The probe cubemap block is applied only to slots that use the holiday
                    // metallic material.
                    for (int slot = 0; slot < data.materials.Length; slot++) if (data.materials[slot] == "airport.m-holidaymetallic") renderer.SetPropertyBlock(probeBlock, slot);
                }
                // A null or unrecognised collider value adds no collider.
                switch (data.collider)
                {
                    case "box":
                        BoxCollider box = created.AddComponent<BoxCollider>();
                        box.center = data.center; box.size = data.size;
                        break;
                    case "sphere":
                        SphereCollider sphere = created.AddComponent<SphereCollider>();
                        sphere.center = data.center; sphere.radius = data.radius;
                        break;
                    case "mesh":
                        MeshCollider collider = created.AddComponent<MeshCollider>();
                        // The stored integer is cast directly to the cooking-option flags.
                        collider.cookingOptions = (MeshColliderCookingOptions)data.cooking;
                        collider.convex = data.convex; collider.sharedMesh = Required<Mesh>(data.collisionMesh);
                        break;
                }
            }

            phase = "directional light";
            GameObject sun = nodes[layout.lightNode].gameObject;
            if (!sun.TryGetComponent(out Light light)) light = sun.AddComponent<Light>();
            layout.light.Apply(light);
            phase = "lighting zone";
            // The zone is configured after the light because AirportZone.Apply stores that light
            // as its special light.
            SpecialDayZone zone = nodes[layout.zoneNode].gameObject.AddComponent<SpecialDayZone>();
            layout.zone.Apply(zone, light);
            phase = "reflection probe";
            ReflectionProbe probe = nodes[layout.probeNode].gameObject.AddComponent<ReflectionProbe>();
            layout.probe.Apply(probe, reflection);
            phase = "baked lighting volume";
            foreach (AirportPointLight pointLight in layout.pointLights) pointLight.AddTo(wing.transform);
            wing.AddComponent<AirportVolume>().Configure(layout.volume, Required<Texture3D>(layout.volume.key));
            MeshRenderer wall = map.Find("Climbing Wall/Climbing wall")?.GetComponent<MeshRenderer>();
            // The wall renderer is null if that path is missing; AirportLighting then leaves the
            // wall alone.
            lighting.Configure(native, zone, wall, Required<Material>("airport.m-holidaylights").shader);
            phase = "exterior snowfall";
            AirportSnow.AddTo(wing.transform);
            wing.SetActive(true);
            // The wing is recorded only after success; the attachment check at the top relies on
            // this list.
            attachments.Add(wing);
        }
        catch (Exception exception)
        {
            // On any failure the partly built wing is hidden and destroyed, and the error is
            // rethrown with the phase, for example a node's name.
            wing.SetActive(false);
            UnityEngine.Object.Destroy(wing);
            throw new InvalidDataException($"Could not restore Airport {phase}", exception);
        }
    }

    /// <summary>
    /// Converts a failed load into an exception naming the key, so Build's catch can report it.
    /// </summary>
    static T Required<T>(string key) where T : UnityEngine.Object
    {
        T value = WinterAssets.Load<T>(key);
        if (!value) throw new InvalidDataException($"Missing December Airport asset {key}");
        return value;
    }
}

/// <summary>
/// Applies the holiday look while the wing is active. It stores what it replaced, so OnDisable can
/// put the native zone and the wall material back.
/// </summary>
internal sealed class AirportLighting : MonoBehaviour
{
    SpecialDayZone nativeZone, holidayZone;
    SpecialDayManager manager;
    bool nativeWasActive;
    MeshRenderer climbingWall;
    Shader wallShader;
    Material originalWall, holidayWall;
    int wallSlot = -1;

    internal void Configure(SpecialDayZone native, SpecialDayZone holiday, MeshRenderer wall, Shader archivedShader)
    {
        nativeZone = native;
        holidayZone = holiday;
        climbingWall = wall;
        wallShader = archivedShader;
    }

    void OnEnable()
    {
        // Records whether the native zone was active, so OnDisable reactivates it only in that
        // case.
        nativeWasActive = nativeZone && nativeZone.gameObject.activeSelf;
        if (nativeWasActive) nativeZone.gameObject.SetActive(false);
        manager = SpecialDayManager.instance;
        // The holiday zone is added only if not already listed, and only when a manager with a
        // zone array exists.
        if (manager && manager.zones != null && Array.IndexOf(manager.zones, holidayZone) < 0) manager.AddZone(holidayZone);
        if (climbingWall)
        {
            Material[] materials = climbingWall.sharedMaterials;
            // The slot is found by material name; -1 leaves the wall unchanged.
            wallSlot = Array.FindIndex(materials, material => material && material.name == "Climbing Wall");
            if (wallSlot >= 0)
            {
                originalWall = materials[wallSlot];
                // The copy keeps the original name, so the name lookup still matches it on the
                // next enable. The keywords are copied over after the shader change.
                holidayWall = new Material(originalWall) { name = originalWall.name, shader = wallShader };
                holidayWall.shaderKeywords = originalWall.shaderKeywords;
                materials[wallSlot] = holidayWall;
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                climbingWall.sharedMaterials = materials;
            }
        }
    }

    void OnDisable()
    {
        if (climbingWall && holidayWall)
        {
            Material[] materials = climbingWall.sharedMaterials;
            // The original is restored only if the slot still holds this copy, leaving any later
            // change by other code in place.
            if (wallSlot >= 0 && wallSlot < materials.Length && materials[wallSlot] == holidayWall)
            {
                materials[wallSlot] = originalWall;
                climbingWall.sharedMaterials = materials;
            }
        }
        if (holidayWall) Destroy(holidayWall);
        // Filtering drops the holiday zone and any destroyed or null entries from the manager's
        // list.
        if (manager && manager.zones != null) manager.zones = Array.FindAll(manager.zones, zone => zone && zone != holidayZone);
        if (nativeWasActive && nativeZone) nativeZone.gameObject.SetActive(true);
    }
}

/// <summary>
/// Root of the embedded JSON. zoneNode, lightNode and probeNode are indices into nodes.
/// </summary>
[DataContract]
internal sealed class AirportLayout
{
    [DataMember] public AirportNode[] nodes;
    [DataMember] public int zoneNode, lightNode, probeNode;
    [DataMember] public AirportZone zone;
    [DataMember] public AirportLight light;
    [DataMember] public AirportProbe probe;
    [DataMember] public AirportVolumeData volume;
    [DataMember] public AirportPointLight[] pointLights;
}

[DataContract]
internal sealed class AirportNode
{
    [DataMember] public string name, mesh, collider, collisionMesh;
    [DataMember] public string[] materials;
    [DataMember] public int parent, layer, cooking;
    [DataMember] public Vector3 position, scale, center, size;
    [DataMember] public Quaternion rotation;
    [DataMember] public float radius;
    [DataMember] public bool active, convex;
}

[DataContract]
internal sealed class AirportZone
{
    [DataMember] public bool overrideSun, customSun, customColors, overrideFog;
    [DataMember] public float day, night, fog, blend;
    [DataMember] public Color sun, top, mid, bottom;
    [DataMember] public Vector3 boundsSize;

    /// <summary>
    /// Both bounds are centred on the zone's current world position, and the outer bounds grow by
    /// blend on each axis. For example, size (10, 5, 10) with blend 2 gives outer bounds of (12, 7,
    /// 12).
    /// </summary>
    internal void Apply(SpecialDayZone target, Light light)
    {
        target.globalZone = false;
        target.overrideSun = overrideSun; target.daylLightIntensity = day;
        target.nightLightIntensity = night; target.specialSunColor = sun; target.useCustomSun = customSun;
        target.specialLight = light; target.useCustomColorVals = customColors; target.specialTopColor = top;
        target.specialMidColor = mid; target.specialBottomColor = bottom;
        // Sets an empty shader-value list.
        target.globalShaderVals = Array.Empty<ShaderVal>();
        target.overrideFog = overrideFog; target.fogDensity = fog; target.blendSize = blend;
        target.bounds = new Bounds(target.transform.position, boundsSize);
        target.outerBounds = new Bounds(target.transform.position, boundsSize + Vector3.one * blend);
    }
}

[DataContract]
internal sealed class AirportLight
{
    [DataMember] public Color color;
    [DataMember] public float intensity, range, bias, normalBias, strength, near, temperature, bounce;
    [DataMember] public int shadows;
    [DataMember] public bool useTemperature;

    /// <summary>
    /// The type is always set to Directional, and the shadows integer is cast straight to
    /// LightShadows.
    /// </summary>
    internal void Apply(Light target)
    {
        target.type = LightType.Directional; target.color = color; target.intensity = intensity;
        target.range = range; target.shadows = (LightShadows)shadows; target.shadowBias = bias;
        target.shadowNormalBias = normalBias; target.shadowStrength = strength;
        target.shadowNearPlane = near;  target.colorTemperature = temperature;
        target.useColorTemperature = useTemperature; target.bounceIntensity = bounce;
    }
}

[DataContract]
internal sealed class AirportProbe
{
    [DataMember] public string cube;
    [DataMember] public Vector3 size, center;
    [DataMember] public int importance, resolution, clear;
    [DataMember] public float near, far, intensity, blend;
    [DataMember] public bool box, hdr;
    [DataMember] public Color background;

    /// <summary>
    /// Custom mode makes the probe use the supplied cubemap instead of rendering one; the
    /// clear-flags integer is cast to the enum.
    /// </summary>
    internal void Apply(ReflectionProbe target, Cubemap texture)
    {
        target.mode = UnityEngine.Rendering.ReflectionProbeMode.Custom;
        target.customBakedTexture = texture; target.center = center; target.size = size;
        target.nearClipPlane = near; target.farClipPlane = far; target.intensity = intensity;
        target.blendDistance = blend; target.importance = importance; target.resolution = resolution;
        target.boxProjection = box; target.hdr = hdr;
        target.clearFlags = (UnityEngine.Rendering.ReflectionProbeClearFlags)clear;
        target.backgroundColor = background;
    }
}
