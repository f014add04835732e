/*
 * Loads one main PEAKLib bundle and three optional ones, keeping each as it arrives, and logs the
 * missing ones once PEAKLib reports that all loads are done. Assets come only from the main
 * bundle. They are requested asynchronously or loaded directly, then cached by key. Mesh render
 * buffers are copied into new meshes, either at once through GPU reads or over time with
 * asynchronous readbacks. Unload clears all of this state so a later LoadBundles starts from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PEAKLib.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakWinterEvent;

/// <summary>PEAKLib bundles for the event and copies of mesh render buffers.</summary>
internal static class WinterAssets
{
    /// <summary>
    /// Only this bundle is required: Ready, Preload and Load all depend on it.
    /// </summary>
    internal const string FileName = "peak-winter-150b.peakbundle";
    private const string CakeFile = "winter-fruitcake.peakbundle";
    private const string WindFile = "winter-alpine-wind.peakbundle";
    private const string SpringFile = "winter-capybara-spring.peakbundle";
    private static readonly string[] files = { FileName, CakeFile, WindFile, SpringFile };
    private static readonly Dictionary<string, PeakBundle> bundles =
        new Dictionary<string, PeakBundle>(StringComparer.Ordinal);
    /// <summary>
    /// Load callbacks check this value, so results arriving after Unload or for an earlier plugin
    /// are dropped.
    /// </summary>
    private static WinterPlugin owner;
    private static bool windowClosed;
    internal static bool Ready => bundles.ContainsKey(FileName);
    /// <summary>
    /// True once all four bundles are in. It is also true once PEAKLib's all-loaded callback has
    /// fired, as long as the main bundle made it.
    /// </summary>
    internal static bool CanApply =>
        bundles.Count == files.Length || (windowClosed && Ready);
    internal static PeakBundle Fruitcake => bundles.GetValueOrDefault(CakeFile);
    internal static PeakBundle Wind => bundles.GetValueOrDefault(WindFile);
    internal static PeakBundle Spring => bundles.GetValueOrDefault(SpringFile);

    /// <summary>Copies a mesh's render buffers with nonblocking GPU readbacks.</summary>
    internal sealed class MeshReadback
    {
        /// <summary>
        /// Owned here until Finish hands it over. Once it is destroyed or cleared, any callbacks
        /// still pending discard their data.
        /// </summary>
        private Mesh copy;
        private int pendingBuffers;
        private bool failed;
        /// <summary>
        /// True at once if no readback was requested.
        /// </summary>
        internal bool Done => pendingBuffers == 0;

        /// <summary>
        /// Any exception while setting up marks the copy as failed instead of throwing to the
        /// caller. Finish then returns null.
        /// </summary>
        internal MeshReadback(Mesh original)
        {
            try
            {
                copy = new Mesh
                {
                    name = original.name,
                    hideFlags = HideFlags.DontSave,
                };
                copy.SetVertexBufferParams(original.vertexCount,
                    original.GetVertexAttributes());
                for (int stream = 0; stream < original.vertexBufferCount; stream++)
                {
                    int bytes = original.vertexCount *
                        original.GetVertexBufferStride(stream);
                    if (bytes > 0) Request(original.GetVertexBuffer(stream), bytes, stream);
                }
                int indexCount = IndexCount(original);
                copy.SetIndexBufferParams(indexCount, original.indexFormat);
                if (indexCount > 0)
                    Request(original.GetIndexBuffer(),
                        indexCount * (original.indexFormat == IndexFormat.UInt16 ? 2 : 4), -1);
            }
            catch { failed = true; }
        }

        /// <summary>
        /// A stream of -1 marks the index buffer. The count rises before the request and falls in
        /// the callback's finally block, so Done turns true only after every callback has run.
        /// </summary>
        private void Request(GraphicsBuffer buffer, int bytes, int stream)
        {
            pendingBuffers++;
            try
            {
                AsyncGPUReadback.Request(buffer, read =>
                {
                    try
                    {
                        if (!copy || failed) return;
                        if (read.hasError) { failed = true; return; }
                        var data = read.GetData<byte>();
                        if (stream < 0)
                            copy.SetIndexBufferData(data, 0, 0, bytes);
                        else
                            copy.SetVertexBufferData(data, 0, 0, bytes, stream);
                    }
                    catch { failed = true; }
                    finally { buffer.Dispose(); pendingBuffers--; }
                });
            }
            catch
            {
                // If the request itself throws, no callback will run, so the count is undone and
                // the buffer released here.
                buffer.Dispose();
                pendingBuffers--;
                throw;
            }
        }

        /// <summary>
        /// Returns the copy only if every readback has finished without error. Ownership then
        /// passes to the caller, and clearing the field keeps Cancel from destroying it. In any
        /// other case the copy is destroyed.
        /// </summary>
        internal Mesh Finish(Mesh original)
        {
            if (!failed && Done && original && copy)
            {
                try { CopySubMeshes(original, copy); var mesh = copy; copy = null; return mesh; }
                catch { failed = true; }
            }
            Cancel();
            return null;
        }

        internal void Cancel()
        {
            if (copy) UnityEngine.Object.Destroy(copy);
            copy = null;
        }
    }

    /// <summary>Start, or return the pending, asynchronous load of one asset.</summary>
    internal static AssetBundleRequest Preload<T>(string key) where T : UnityEngine.Object
    {
        // Returns null if the asset is already cached or the main bundle isn't loaded. A key that
        // is already pending returns its existing request rather than starting another.
        if (assets.ContainsKey(key) || !bundles.TryGetValue(FileName, out PeakBundle bundle)) return null;
        if (!pending.TryGetValue(key, out AssetBundleRequest request))
            pending.Add(key, request = bundle.LoadAssetAsync<T>(Address(key)));
        return request;
    }

    /// <summary>
    /// The cached asset, else the asset of a preload (dropped from pending), else a synchronous
    /// load. Null when the main bundle or the asset is missing; a null is not cached, so a later
    /// call tries again.
    /// </summary>
    internal static T Load<T>(string key) where T : UnityEngine.Object
    {
        // Keys are shared across types, so a cached asset of another type gives null.
        if (assets.TryGetValue(key, out UnityEngine.Object asset)) return asset as T;
        if (pending.Remove(key, out AssetBundleRequest request)) asset = request.asset;
        if (!asset && bundles.TryGetValue(FileName, out PeakBundle bundle)) asset = bundle.LoadAsset<T>(Address(key));
        if (!asset) return null;
        assets.Add(key, asset);
        return asset as T;
    }

    private static string Address(string key) => "assets/peakwinter/" + key + ".asset";

    /// <summary>One callback reports the bundles that failed to load, if any.</summary>
    internal static void LoadBundles(WinterPlugin plugin)
    {
        // The all-loaded handler is subscribed before any load starts.
        owner = plugin;
        BundleLoader.OnAllBundlesLoaded += CheckLoaded;
        foreach (string file in files)
            BundleLoader.LoadBundleWithName(plugin, file,
                (PeakBundle loaded) =>
                {
                    if (owner == plugin)
                        bundles[file] = loaded;
                });
    }

    private static void CheckLoaded()
    {
        // Unsubscribes itself, so it reports only once for each LoadBundles call.
        BundleLoader.OnAllBundlesLoaded -= CheckLoaded;
        windowClosed = true;
        if (bundles.Count == files.Length) return;
        var missing = Array.FindAll(files, file => !bundles.ContainsKey(file));
        WinterPlugin.Log.LogError("PEAKLib could not load: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Copy the original's vertex and index render buffers into a new local mesh.
    /// </summary>
    internal static Mesh CopyRenderBuffers(Mesh original)
    {
        // The copy is readable on the CPU even when the original is not. This is what lets Stitch
        // work on it.
        var mesh = new Mesh
        {
            name = original.name,
            hideFlags = HideFlags.DontSave,
        };
        try
        {
            mesh.SetVertexBufferParams(original.vertexCount,
                original.GetVertexAttributes());
            for (int stream = 0; stream < original.vertexBufferCount; stream++)
            {
                using var buffer = original.GetVertexBuffer(stream);
                int bytes = original.vertexCount * original.GetVertexBufferStride(stream);
                // One scratch array is shared by every copy and only grows, up to the largest
                // buffer seen so far.
                if (meshBytes.Length < bytes) meshBytes = new byte[bytes];
                buffer.GetData(meshBytes, 0, 0, bytes);
                mesh.SetVertexBufferData(meshBytes, 0, 0, bytes, stream);
            }
            var indexBuffer = original.GetIndexBuffer();
            try
            {
            int indexSize = original.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            // The index count comes from the furthest submesh end, not from the whole buffer.
            int indexBytes = IndexCount(original) * indexSize;
            if (meshBytes.Length < indexBytes) meshBytes = new byte[indexBytes];
            indexBuffer.GetData(meshBytes, 0, 0, indexBytes);
            mesh.SetIndexBufferParams(indexBytes / indexSize, original.indexFormat);
            mesh.SetIndexBufferData(meshBytes, 0, 0, indexBytes);
            CopySubMeshes(original, mesh);
            return mesh;
            }
            finally { indexBuffer?.Dispose(); }
        }
        catch
        {
            // The partly built mesh is destroyed before the exception goes on to the caller.
            UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }

    /// <summary>
    /// The end of the furthest submesh range. For example, submeshes at (0, 300) and (300, 120)
    /// give 420. A mesh with no submeshes gives 0.
    /// </summary>
    private static int IndexCount(Mesh mesh)
    {
        int count = 0;
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            var part = mesh.GetSubMesh(sub);
            count = Math.Max(count, part.indexStart + part.indexCount);
        }
        return count;
    }

    private static void CopySubMeshes(Mesh original, Mesh copy)
    {
        // Bounds are not recalculated for each submesh; the original's overall bounds are copied
        // at the end instead.
        copy.subMeshCount = original.subMeshCount;
        for (int sub = 0; sub < original.subMeshCount; sub++)
            copy.SetSubMesh(sub, original.GetSubMesh(sub), MeshUpdateFlags.DontRecalculateBounds);
        copy.bounds = original.bounds;
    }

    internal static void Unload()
    {
        // Clearing the owner and the flag means late bundle callbacks are ignored and CanApply is
        // false until the next LoadBundles.
        pending.Clear();
        meshBytes = Array.Empty<byte>();
        assets.Clear();
        BundleLoader.OnAllBundlesLoaded -= CheckLoaded;
        owner = null;
        windowClosed = false;
        bundles.Clear();
    }

    private static readonly Dictionary<string, UnityEngine.Object> assets =
        new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
    private static readonly Dictionary<string, AssetBundleRequest> pending =
        new Dictionary<string, AssetBundleRequest>(StringComparer.Ordinal);
    private static byte[] meshBytes = Array.Empty<byte>();
}
