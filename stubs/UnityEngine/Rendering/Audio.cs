// Stand-in for Unity's audio and animation data, written from the plugin's calls: not the engine. Clips hold their samples;
// a source plays by the clock (Time.time); an animation clip holds curves that SampleAnimation applies to transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// An AudioClip keeps its samples interleaved in one float array sized frames times channels, and
/// SetData and GetData copy into or out of it at a frame offset. An AudioSource counts as playing
/// from the Time.time that Play records. SampleAnimation merges each transform field's per-axis
/// curves into one vector before writing that field back.
/// </summary>
public sealed class AudioClip : Object
{
    float[] data = Array.Empty<float>();
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    }
    // offsetSamples counts sample frames (one value per channel each).
    public bool SetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
        if (at < 0 || n < 0) return false;
        Array.Copy(data, 0, this.data, at, n);
        return true;
    }
    public bool GetData(float[] data, int offsetSamples)
    {
        int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
        if (at < 0 || n < 0) return false;
        Array.Copy(this.data, at, data, 0, n);
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    bool playing;
    float started;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1;
    public bool loop { get; set; }
    // Playing until stopped, or until a non-looping clip has run its length.
    public bool isPlaying => playing && clip && isActiveAndEnabled && (loop || Time.time - started < clip.length);
    public void Play() { playing = clip; started = Time.time; }
}

public class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
}

public sealed class Animator : Behaviour
{
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
}

public sealed class AnimationClip : Object
{
    readonly List<(string path, Type type, string property, AnimationCurve curve)> curves = new();
    // The last key time over all curves.
    public float length { get { float l = 0; foreach (var c in curves) if (c.curve.k.Length > 0) l = Math.Max(l, c.curve.k[^1].time); return l; } }
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
    {
        curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
        if (curve != null) curves.Add((relativePath, type, propertyName, curve));
    }
    // Transform curves: (m_)LocalPosition / LocalScale / LocalRotation (quaternion) / localEulerAngles(Raw) .x .y .z .w.
    public void SampleAnimation(GameObject go, float time)
    {
        var values = new Dictionary<(Transform, string), Vector4>();
        foreach (var (path, type, property, curve) in curves)
        {
            // Curves on any other component type are skipped here, while Unity's SampleAnimation
            // applies them as well.
            if (type != typeof(Transform)) continue;
            var t = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
            int dot = property.LastIndexOf('.');
            if (!t || dot < 0) continue;
            string field = property.Substring(0, dot).Replace("m_", "").ToLowerInvariant();
            int c = "xyzw".IndexOf(property[dot + 1]);
            if (!values.TryGetValue((t, field), out var v))
                v = field switch
                {
                    "localposition" => (Vector4)t.localPosition,
                    "localscale" => (Vector4)t.localScale,
                    "localrotation" => new Vector4(t.localRotation.x, t.localRotation.y, t.localRotation.z, t.localRotation.w),
                    _ => (Vector4)t.localEulerAngles,
                };
            float f = curve.Evaluate(time);
            v = c switch { 0 => new Vector4(f, v.y, v.z, v.w), 1 => new Vector4(v.x, f, v.z, v.w), 2 => new Vector4(v.x, v.y, f, v.w), _ => new Vector4(v.x, v.y, v.z, f) };
            values[(t, field)] = v;
        }
        foreach (var ((t, field), v) in values)
            switch (field)
            {
                case "localposition": t.localPosition = v; break;
                case "localscale": t.localScale = v; break;
                case "localrotation": t.localRotation = new Quaternion(v.x, v.y, v.z, v.w).normalized; break;
                default: t.localEulerAngles = v; break;
            }
    }
}
