// Stand-in for PEAKLib's asset bundles, reading the agreed placeholder format (.peakbundle text): not the library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using StandIn;
using Object = UnityEngine.Object;

namespace PEAKLib.Core
{
    /// <summary>
    /// Loads text-format bundles in place of real asset bundles. Each LoadBundleWithName call is
    /// queued, and the first call starts a coroutine on that plugin. The coroutine waits a frame,
    /// then drains the queue in order: it skips destroyed plugins, reads the named file from beside
    /// the plugin's assembly, hands each parsed PeakBundle to its callback, and logs and skips any
    /// file that fails to read or parse. PeakBundle maps each address to a type, and to components,
    /// children, a name or a shader. LoadAsset then builds blank textures, materials, audio clips
    /// or component-bearing prefabs from those entries.
    /// </summary>
    public static class BundleLoader
    {
        public static event Action OnAllBundlesLoaded;
        private static readonly List<(BaseUnityPlugin Plugin, string File, Action<PeakBundle> Done)> queue = new();
        private static MonoBehaviour runner;
        private static readonly ManualLogSource log = new("PEAKLib.Core");

        // Queued; the bundle is read on a later frame, and OnAllBundlesLoaded fires once the queue is empty.
        public static void LoadBundleWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> callback)
        {
            queue.Add((plugin, fileName, callback));
            if (!runner) (runner = plugin).StartCoroutine(Run());
        }

        private static IEnumerator Run()
        {
            yield return null;
            while (queue.Count > 0)
            {
                var (plugin, file, done) = queue[0];
                queue.RemoveAt(0);
                if (!plugin) continue;
                string path = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), file);
                PeakBundle bundle;
                try { bundle = new PeakBundle(plugin, File.ReadAllText(path)); }
                catch (Exception e) { log.LogError($"Could not load bundle {path}: {e.Message}"); continue; }
                done?.Invoke(bundle);
            }
            runner = null;
            OnAllBundlesLoaded?.Invoke();
        }
    }

    public class PeakBundle
    {
        private sealed class Entry
        {
            public Type Type;
            public Type[] Components;
            public string Name, Shader;
            public readonly List<(string Path, Type[] Components)> Children = new();
        }

        private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
        private readonly BaseUnityPlugin plugin;
        private readonly Type[] types;

        // "<address>\t<Type>[\t<Comp,...> of a prefab, or the asset's name[\t<shader> of a material]]" per asset (named after its
        // file otherwise);
        // "  <child/path>\t<Comp,...>" lines add children to the prefab above.
        internal PeakBundle(BaseUnityPlugin plugin, string text)
        {
            this.plugin = plugin;
            types = typeof(Object).Assembly.GetTypes().Concat(plugin.GetType().Assembly.GetTypes())
                .Where(t => typeof(Object).IsAssignableFrom(t)).ToArray();
            Entry last = null;
            foreach (string line in text.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
                string[] cols = line.Split('\t');
                if (line.StartsWith("  "))
                    last.Children.Add((cols[0].Trim(), Resolve(cols.Length > 1 ? cols[1] : "")));
                else
                {
                    Type type = Resolve(cols[1])[0];
                    bool prefab = type == typeof(GameObject);
                    entries[cols[0]] = last = new Entry { Type = type, Components = Resolve(prefab && cols.Length > 2 ? cols[2] : ""), Name = prefab || cols.Length < 3 ? null : cols[2], Shader = cols.Length > 3 ? cols[3] : null };
                }
            }
        }

        private Type[] Resolve(string names) => names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => types.FirstOrDefault(t => t.Name == n) ?? throw new TypeLoadException("Unknown type " + n)).ToArray();


        // A fresh blank object each time; null when the address is not listed or lists another type.
        public T LoadAsset<T>(string address) where T : Object
        {
            if (!entries.TryGetValue(address, out Entry entry) || !typeof(T).IsAssignableFrom(entry.Type)) return null;
            string name = entry.Name ?? Path.GetFileNameWithoutExtension(address);
            return (T)(entry.Type == typeof(GameObject) ? Prefab(name, entry) : Blank(entry.Type, name, entry.Shader));
        }

        // Completes on a later frame, as an asynchronous load does.
        public AssetBundleRequest LoadAssetAsync<T>(string address) where T : Object
        {
            var request = new AssetBundleRequest();
            plugin.StartCoroutine(Finish<T>(request, address));
            return request;
        }

        private IEnumerator Finish<T>(AssetBundleRequest request, string address) where T : Object
        {
            yield return null;
            request.asset = LoadAsset<T>(address);
            request.Finish();
        }

        private static Object Blank(Type type, string name, string shader)
        {
            Object asset;
            if (type == typeof(Texture2D))
            {
                var texture = new Texture2D(2, 2);
                texture.SetPixels(Enumerable.Repeat(Color.white, 4).ToArray());
                texture.Apply();
                asset = texture;
            }
            // Materials take the game's shader that their line names, or its item shader, which the plugin expects its
            // materials to share.
            else if (type == typeof(Material)) asset = new Material(Shader.Find(shader ?? "W/Character"));
            else if (type == typeof(AudioClip)) asset = AudioClip.Create(name, 44100, 1, 44100, false);
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }

        // Prefabs are assets: outside every scene, asleep until instantiated.
        private static GameObject Prefab(string name, Entry entry)
        {
            Engine.BuildingAssets = true;
            try { return Build(name, entry); }
            finally { Engine.BuildingAssets = false; }
        }

        private static GameObject Build(string name, Entry entry)
        {
            var root = new GameObject(name);
            foreach (Type component in entry.Components) root.AddComponent(component);
            foreach (var (path, components) in entry.Children)
            {
                Transform at = root.transform;
                foreach (string part in path.Split('/'))
                {
                    Transform next = at.Find(part);
                    if (next == null)
                    {
                        next = new GameObject(part).transform;
                        next.SetParent(at, false);
                    }
                    at = next;
                }
                foreach (Type component in components) at.gameObject.AddComponent(component);
            }
            return root;
        }
    }
}
