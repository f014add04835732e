/*
 * Builds a reusable copy of the game's Alpine hot spring with its three capybaras and places
 * instances of it. Preload starts an async prefab load from the winter asset bundle. Capture is
 * polled until it succeeds: it waits for that load, and if the asset is not a full pool it
 * searches the given scene for a capybara whose parent is one. BuildTemplate copies the basin and
 * capybaras under an inactive root that survives scene loads, and swaps each item spawner for an
 * empty perch marker. Place clones that template, optionally shrunk, and Clear drops it so the
 * next Capture rebuilds it.
 */
using System;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent;

static class CapybaraSpringArt
{
    /// <summary>
    /// Inactive persistent root made by BuildTemplate; Ready reports whether it exists, and Capture
    /// returns early once it does.
    /// </summary>
    static GameObject template;
    static AssetBundleRequest loading;
    /// <summary>
    /// Handle of the scene last searched, so a failed search runs once per scene rather than on
    /// every poll; -1 means none.
    /// </summary>
    static int lastAttempt = -1;

    internal static bool Ready => template;

    internal static void Preload()
    {
        if (!template && loading == null)
            loading = WinterAssets.Spring?.LoadAssetAsync<GameObject>(
                "assets/native-onsen.prefab");
    }

    internal static bool Capture(Scene scene)
    {
        if (template) return true;
        // A scene already tried returns false quietly, so a missing pool logs its warning once per
        // scene.
        if (!scene.IsValid() || !scene.isLoaded || lastAttempt == (int)scene.handle) return false;
        Preload();
        // While the bundle load is still running, report not ready without marking the scene, so a
        // later poll tries again.
        if (loading is { isDone: false }) return false;
        lastAttempt = (int)scene.handle;
        GameObject source = loading?.asset as GameObject;
        // The request is cleared, so if no template gets built, the next Preload starts a fresh
        // load.
        loading = null;
        // Fallback: try the parent of each capybara in this scene and stop at the first that
        // passes; a failing candidate is caught by the check below.
        if (!IsAlpinePool(source))
            foreach (var capybara in UnityEngine.Object.FindObjectsByType<Capybara>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (capybara.gameObject.scene == scene && capybara.transform.parent)
                {
                    source = capybara.transform.parent.gameObject;
                    if (IsAlpinePool(source)) break;
                }
        if (!IsAlpinePool(source))
        {
            WinterPlugin.Log.LogWarning("Couldn't find the Alpine hot spring in this PEAK build.");
            return false;
        }
        BuildTemplate(source.transform);
        return true;
    }

    // Match a complete pool.
    static bool IsAlpinePool(GameObject root) => root &&
        root.transform.Find("Onsen/heat zone") &&
        root.GetComponentsInChildren<Capybara>(true).Length == 3;

    /// <summary>Keeps one native asset, but exposes its spare spawners as perches.</summary>
    static void BuildTemplate(Transform alpine)
    {
        // The root stays inactive, so nothing in the copy runs until Place activates a clone.
        var pool = new GameObject("Winter capybara pool template");
        pool.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(pool);
        // Detached spawner parts are parked here, and the finally block destroys the whole holder
        // whether building succeeds or throws.
        var originals = new GameObject("Spare Alpine spawners");
        originals.SetActive(false);
        try
        {
            var body = new GameObject("Alpine hot spring").transform;
            body.SetParent(pool.transform, false);
            // Fixed offset of the spring inside the root; Place scales it together with the body
            // when shrinking.
            body.localPosition = new(-.38f, -1, .7f);
            body.localScale = alpine.localScale;
            var basin = alpine.Find("Onsen");
            // Only the basin and the Capybara children are copied from the source; its other
            // children are left out.
            UnityEngine.Object.Instantiate(basin.gameObject, body, false).name = basin.name;
            foreach (Transform child in alpine)
            {
                if (!child.TryGetComponent(out Capybara _)) continue;
                var clone = UnityEngine.Object.Instantiate(child.gameObject, body, false);
                clone.name = child.name;
                // Walk backwards, since parts are detached on the way.
                for (int i = clone.transform.childCount - 1; i >= 0; i--)
                {
                    var part = clone.transform.GetChild(i);
                    // Children named "Cube" stay on the clone; every other child is detached, and
                    // any carrying an Item or SingleItemSpawner first leaves an empty perch at the
                    // same local pose.
                    if (part.name == "Cube") continue;
                    if (part.TryGetComponent(out Item _) ||
                        part.TryGetComponent(out SingleItemSpawner _))
                    {
                        var perch = new GameObject("Winterberry perch").transform;
                        perch.SetParent(clone.transform, false);
                        perch.SetLocalPositionAndRotation(part.localPosition, part.localRotation);
                    }
                    part.SetParent(originals.transform, false);
                }
            }
            template = pool;
        }
        catch
        {
            // A half-built root is discarded and template stays unset, so Ready remains false.
            UnityEngine.Object.Destroy(pool);
            throw;
        }
        finally { UnityEngine.Object.Destroy(originals); }
    }

    internal static GameObject Place(Transform parent, Vector3 ground, float yaw, float size = 1)
    {
        // Without a template or parent nothing is made and null is returned.
        if (!template || !parent) return null;
        var clone = UnityEngine.Object.Instantiate(template, ground, Quaternion.Euler(0, yaw, 0));
        clone.name = "Winter capybara pool";
        // The world position and yaw given above are kept after reparenting.
        clone.transform.SetParent(parent, true);
        if (size < 1)
        {
            // Sizes below 0.65 are raised to 0.65; a size of 1 or more skips scaling.
            size = Mathf.Clamp(size, .65f, 1f);
            var body = clone.transform.GetChild(0);
            // Shrink the pool but keep the capybaras full size around the water line.
            float level = body.InverseTransformPoint(body.Find("Onsen/Water").position).y;
            body.localPosition *= size;
            body.localScale *= size;
            foreach (var capybara in body.GetComponentsInChildren<Capybara>(true))
            {
                var t = capybara.transform;
                var p = t.localPosition;
                p.y = level + (p.y - level) / size;
                t.localPosition = p;
                t.localScale /= size;
            }
            // The heat zone's radius and fades shrink with the basin so the warm area matches the
            // smaller water.
            var heat = body.GetComponentInChildren<StatusEmitter>(true);
            heat.radius *= size;
            heat.innerFade *= size;
            heat.outerFade *= size;
        }
        // The clone is inactive, like its template, until resizing is done.
        clone.SetActive(true);
        return clone;
    }

    internal static void Clear()
    {
        // Clearing the template and lastAttempt lets the next Capture rebuild, even in the same
        // scene.
        loading = null;
        if (template) UnityEngine.Object.Destroy(template);
        template = null;
        lastAttempt = -1;
    }
}
