// Stand-in for Unity's runtime services (time, application, resources, logging, screen, async work), written from the plugin's calls: not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static int fc;
        /// <summary>
        /// Time here is the frame count over 60, so every clock (scaled, unscaled, realtime) moves
        /// exactly 1/60 s per stepped frame, unlike Unity, where they follow the real clock.
        /// </summary>
        internal static double t => fc / 60.0;
        public static float time => (float)t;
        public static double timeAsDouble => t;
        public static float deltaTime => 1 / 60f;
        public static float unscaledTime => (float)t;
        public static float realtimeSinceStartup => (float)t;
        public static double realtimeSinceStartupAsDouble => t;
        public static int frameCount => fc;
    }
    public static class Application
    {
        public static string persistentDataPath { get { Directory.CreateDirectory(Engine.PersistentDataPath); return Engine.PersistentDataPath; } }
    }
    public static class Resources
    {
        public static Object Load(string path) => Engine.ResourceAssets.TryGetValue(path, out var o) ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }
    public static class Debug
    {
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute {}
    public static class Screen
    {
        // Settable so a test can try other screens; the safe area is the whole screen unless set.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        static Rect? safe;
        public static Rect safeArea { get => safe ?? new Rect(0, 0, width, height); set => safe = value; }
    }
    public class Coroutine
    {
        internal readonly Stack<IEnumerator> s = new();
        internal Func<bool> wait; internal int frame; internal bool done; internal Behaviour owner;
        internal void Step()
        {
            if (done || Time.fc < frame || wait != null && !wait()) return;
            wait = null;
            while (s.Count > 0)
            {
                var e = s.Peek(); bool more;
                try { more = e.MoveNext(); } catch (Exception x) { Engine.Fail(x); break; }
                if (!more) { s.Pop(); continue; }
                frame = Time.fc + 1;
                double end;
                switch (e.Current)
                {
                    case IEnumerator n: s.Push(n); continue;
                    case Coroutine c: wait = () => c.done; break;
                    case WaitForSecondsRealtime w: end = Time.t + w.waitTime; wait = () => Time.t >= end; break;
                    case AsyncOperation op: wait = () => op.isDone; break;
                }
                return;
            }
            done = true; owner.cos.Remove(this);
        }
    }
    public class WaitForSecondsRealtime { public float waitTime { get; set; } public WaitForSecondsRealtime(float time) => waitTime = time; }
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public struct LayerMask
    {
        /// <summary>
        /// Only the built-in layer names are known here, so NameToLayer gives -1 for a layer a
        /// project names, unlike Unity, which gives that layer's index.
        /// </summary>
        internal static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }
    /// <summary>
    /// Always Linear in this stub, unlike Unity, where it follows the project's setting.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace => ColorSpace.Linear; }
    public static class RenderSettings { public static Material skybox { get; set; } }
    public enum ColorSpace { Uninitialized, Gamma, Linear }
    public class ScriptableObject : Object {}
    public class AsyncOperation
    {
        public bool isDone { get; private set; }
        internal void Finish() => isDone = true;
    }
    public class AssetBundleRequest : AsyncOperation { public Object asset { get; internal set; } }
}

namespace UnityEngine.Scripting
{
    public class PreserveAttribute : Attribute {}
}
