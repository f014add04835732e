using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

/// <summary>Christmas string lights draped around each campfire of the scene.</summary>
internal static class CampfireLights
{
    const int Points = 48, Sides = 6;
    static readonly Vector2 Pine = new Vector2(0.42f, 0.42f);
    static readonly Vector2 Brass = new Vector2(0.42f, 0.12f);
    static readonly Vector2[] glass =
    {
        new Vector2(0.25f, 0.25f), new Vector2(0.25f, 0.75f),
        new Vector2(0.75f, 0.25f), new Vector2(0.75f, 0.75f)
    };
    static readonly Dictionary<GameObject, GameObject> lit = new();
    static Scene scene;
    static Mesh garland;

    internal static void Apply(Scene current, bool enabled)
    {
        // Switching off or losing the scene takes every strand down; a new scene starts fresh.
        if (!enabled || !current.IsValid()) { Reset(); return; }
        if (current.handle != scene.handle) Reset();
        scene = current;
        Tick();
    }

    /// <summary>
    /// Dresses campfires that appeared since the last call, the TrueFinalAscent stage fires
    /// included. Does nothing while the feature is off.
    /// </summary>
    internal static void Tick()
    {
        if (!scene.IsValid()) return;
        foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
            if (fire) Dress(fire.gameObject);
        foreach (FinalAscentCompat.StageInfo stage in FinalAscentCompat.Stages) Dress(stage.Campfire);
    }

    static void Dress(GameObject fire)
    {
        if (!fire || fire.scene != scene || lit.ContainsKey(fire)) return;
        if (!garland) garland = Garland();
        GameObject lights = new GameObject("Campfire string lights", typeof(MeshFilter), typeof(MeshRenderer)) { layer = fire.layer };
        lights.transform.SetParent(fire.transform, false);
        lights.GetComponent<MeshFilter>().sharedMesh = garland;
        MeshRenderer renderer = lights.GetComponent<MeshRenderer>();
        // The same enamel and lamp glass as the holiday props; both are loaded assets, not owned.
        renderer.sharedMaterials = new[]
        {
            WinterAssets.Load<Material>("airport.m-holidayprops"), WinterAssets.Load<Material>("airport.m-holidaylights")
        };
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lit.Add(fire, lights);
    }

    internal static void Reset()
    {
        foreach (GameObject lights in lit.Values)
            if (lights) { lights.SetActive(false); Object.Destroy(lights); }
        lit.Clear();
        scene = default;
    }

    /// <summary>The shared strand mesh is built here, so it is destroyed here.</summary>
    internal static void Unload()
    {
        Reset();
        if (garland) Object.Destroy(garland);
        garland = null;
    }

    /// <summary>
    /// A closed cord of 48 points at radius 1.1 around the fire's origin, in eight scallops that
    /// hang from 0.4 to 0.15 above it, with a bulb below every odd point (24 in all). The cord and
    /// clips are submesh 0, the bulbs submesh 1, coloured by UV like the chain launcher's lights.
    /// </summary>
    static Mesh Garland()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> cord = new List<int>(), bulbs = new List<int>();
        Vector3 Point(int i)
        {
            float angle = i * Mathf.PI * 2f / Points, sag = Mathf.Sin(angle * 4f);
            return new Vector3(Mathf.Cos(angle) * 1.1f, 0.4f - 0.25f * sag * sag, Mathf.Sin(angle) * 1.1f);
        }
        int Ring(Vector3 center, Vector3 side, Vector3 up, float radius, Vector2 color)
        {
            int first = vertices.Count;
            for (int i = 0; i < Sides; i++)
            {
                float angle = i * (Mathf.PI * 2f / Sides);
                vertices.Add(center + radius * (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)));
                uv.Add(color);
            }
            return first;
        }
        // The upper ring lies further along the direction the rings were built around.
        void Join(List<int> faces, int lower, int upper)
        {
            for (int i = 0; i < Sides; i++)
            {
                int j = (i + 1) % Sides;
                faces.Add(lower + i); faces.Add(lower + j); faces.Add(upper + i);
                faces.Add(lower + j); faces.Add(upper + j); faces.Add(upper + i);
            }
        }
        // The outward side stays perpendicular to the cord all round, so the tube never twists.
        for (int i = 0; i < Points; i++)
        {
            Vector3 point = Point(i), along = (Point(i + 1) - Point(i - 1)).normalized;
            Vector3 side = new Vector3(point.x, 0f, point.z).normalized;
            Ring(point, side, Vector3.Cross(along, side), 0.018f, Pine);
            Join(cord, i * Sides, (i + 1) % Points * Sides);
        }
        for (int i = 1; i < Points; i += 2)
        {
            Vector3 clip = Point(i), top = clip + Vector3.down * 0.03f;
            Vector3 side = new Vector3(clip.x, 0f, clip.z).normalized, up = Vector3.Cross(Vector3.down, side);
            Join(cord, Ring(clip, side, up, 0.02f, Brass), Ring(top, side, up, 0.027f, Brass));
            Vector2 tone = glass[i / 2 % glass.Length];
            int neck = Ring(top, side, up, 0.025f, tone);
            int belly = Ring(top + Vector3.down * 0.035f, side, up, 0.05f, tone);
            Join(bulbs, neck, belly);
            int apex = vertices.Count;
            vertices.Add(top + Vector3.down * 0.12f);
            uv.Add(tone);
            for (int k = 0; k < Sides; k++)
            {
                bulbs.Add(belly + k); bulbs.Add(belly + (k + 1) % Sides); bulbs.Add(apex);
            }
        }
        Mesh mesh = new Mesh { name = "Campfire string lights", hideFlags = HideFlags.DontSave };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(cord, 0);
        mesh.SetTriangles(bulbs, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);
        return mesh;
    }
}
