/*
 * Keeps added prefabs in a private DefaultPool, Templates, and makes them reachable through
 * Photon's current prefab pool. If that pool is a DefaultPool, the prefabs are copied into its
 * cache and the pool is tracked. Any other pool is wrapped in WinterPool, which serves the
 * registered paths from Templates and forwards all other paths to the wrapped pool. Removing the
 * last prefab unwraps the pool and forgets every tracked pool.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
namespace PeakWinterEvent;

internal static class WinterPrefabs
{
    /// <summary>
    /// Pool handled by the last Register call that got past its early return; if
    /// PhotonNetwork.PrefabPool still equals it, Register does nothing.
    /// </summary>
    private static IPunPrefabPool installed;

    internal static void Add(string path, GameObject prefab)
    {
        // Dictionary Add throws on a duplicate path before any pool is touched.
        Templates.ResourceCache.Add(path, prefab);
        foreach (DefaultPool pool in nativePools)
        {
            pool.ResourceCache[path] = prefab;
        }

        Register();
    }

    internal static void Register()
    {
        IPunPrefabPool current = PhotonNetwork.PrefabPool;
        if (current == null || current == installed || Templates.ResourceCache.Count == 0)
        {
            return;
        }

        if (current is DefaultPool pool)
        {
            nativePools.Add(pool);
            foreach (KeyValuePair<string, GameObject> kvp in Templates.ResourceCache)
            {
                pool.ResourceCache[kvp.Key] = kvp.Value;
            }
        }
        else if (current is not WinterPool)
        {
            // An existing WinterPool is not wrapped again, so wrappers never nest.
            PhotonNetwork.PrefabPool = new WinterPool(current);
        }
        // Set after any wrapping, so this holds the wrapper rather than the inner pool.
        installed = PhotonNetwork.PrefabPool;
    }

    internal static void Remove(string path)
    {
        if (!Templates.ResourceCache.TryGetValue(path, out GameObject prefab))
        {
            return;
        }

        foreach (DefaultPool pool in nativePools)
        {
            // Only entries that still point to this prefab are removed.
            RemoveFrom(pool, path, prefab);
        }

        Templates.ResourceCache.Remove(path);
        if (Templates.ResourceCache.Count != 0)
        {
            return;
        }

        // Unwraps only if the wrapper is still the active pool.
        if (installed is WinterPool winterPool && ReferenceEquals(winterPool, PhotonNetwork.PrefabPool))
        {
            PhotonNetwork.PrefabPool = winterPool.Inner;
        }

        nativePools.Clear();
        installed = null;
    }

    private static void RemoveFrom(DefaultPool pool, string path, GameObject prefab)
    {
        if (pool.ResourceCache.TryGetValue(path, out GameObject cached) && cached == prefab)
        {
            pool.ResourceCache.Remove(path);
        }
    }

    private static readonly DefaultPool Templates = new();
    private static readonly HashSet<DefaultPool> nativePools = [];

    private sealed class WinterPool(IPunPrefabPool inner) : IPunPrefabPool
    {
        internal readonly IPunPrefabPool Inner = inner;
        /// <summary>
        /// Instances this wrapper created, so Destroy can send them back to Templates.
        /// </summary>
        private readonly HashSet<GameObject> live = [];

        public GameObject Instantiate(string path, Vector3 position, Quaternion rotation)
        {
            if (!Templates.ResourceCache.ContainsKey(path))
            {
                return Inner.Instantiate(path, position, rotation);
            }

            GameObject go = Templates.Instantiate(path, position, rotation);
            // The Unity bool check skips a null or destroyed result.
            if (go)
            {
                live.Add(go);
            }

            return go;
        }

        public void Destroy(GameObject go)
        {
            if (live.Remove(go))
            {
                Templates.Destroy(go);
                return;
            }

            Inner.Destroy(go);
        }
    }
}
