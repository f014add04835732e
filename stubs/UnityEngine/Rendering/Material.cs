// Stand-in for Unity's materials, shaders and property blocks, written from the plugin's calls: not the engine. Properties are
// named values; a shader has no source here, so it declares each property that a material or block sets on it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

// Named values by Shader.PropertyToID id: floats and ints as float, colors and vectors as Vector4, textures.
internal sealed class Props
{
    /// <summary>
    /// Props is the one value store shared by materials, property blocks and shader globals: values
    /// are boxed by property id, and the typed getters give zero, default or null for an entry that
    /// is missing or of another type. Every material setter also declares its id on the shader,
    /// which is what GetPropertyCount and the other property queries then list.
    /// </summary>
    internal Dictionary<int, object> map = new();
    internal Props Copy() => new Props { map = new Dictionary<int, object>(map) };
    internal bool Has(int id) => map.ContainsKey(id);
    internal void Set(int id, object v) => map[id] = v;
    internal float F(int id) => map.TryGetValue(id, out var v) && v is float f ? f : 0f;
    internal Vector4 V(int id) => map.TryGetValue(id, out var v) && v is Vector4 f ? f : default;
    internal Color C(int id) { var v = V(id); return new Color(v.x, v.y, v.z, v.w); }
    internal Texture T(int id) => map.TryGetValue(id, out var v) ? v as Texture : null;
    internal static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    internal static ShaderPropertyType Type(object v) => v is float ? ShaderPropertyType.Float : v is Vector4 ? ShaderPropertyType.Vector : ShaderPropertyType.Texture;
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> found = new();
    static readonly Dictionary<string, int> ids = new();
    static readonly List<string> names = new();
    static readonly Props globals = new();
    readonly List<(int id, ShaderPropertyType type)> props = new();

    Shader() {}
    // Any name resolves: the same name gives the same shader.
    public static Shader Find(string name)
    {
        if (name == null) return null;
        // Unity's Shader.Find gives null for a name with no shader; here only a null name does,
        // and a cached shader that was destroyed is replaced by a new one.
        if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
        return s;
    }
    /// <summary>
    /// Always true here; Unity reports false when the shader cannot run on the current hardware.
    /// </summary>
    public bool isSupported => true;
    public static int PropertyToID(string name)
    {
        if (!ids.TryGetValue(name, out int id)) { ids[name] = id = names.Count + 1; names.Add(name); }
        return id;
    }
    internal static string Name(int id) => id > 0 && id <= names.Count ? names[id - 1] : "";
    internal void Declare(int id, ShaderPropertyType type) { if (!Has(id)) props.Add((id, type)); }
    internal bool Has(int id) => props.Exists(p => p.id == id);
    public int GetPropertyCount() => props.Count;
    public string GetPropertyName(int propertyIndex) => Name(props[propertyIndex].id);
    public int GetPropertyNameId(int propertyIndex) => props[propertyIndex].id;
    public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].type;

    public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
    public static void SetGlobalFloat(int nameID, float value) => globals.Set(nameID, value);
    public static float GetGlobalFloat(int nameID) => globals.F(nameID);
    public static void SetGlobalColor(int nameID, Color value) => globals.Set(nameID, Props.V(value));
    public static Color GetGlobalColor(int nameID) => globals.C(nameID);
    public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
    public static Vector4 GetGlobalVector(int nameID) => globals.V(nameID);
    public static void SetGlobalTexture(int nameID, Texture value) => globals.Set(nameID, value);
    public static Texture GetGlobalTexture(int nameID) => globals.T(nameID);
}

public class Material : Object
{
    Shader sh;
    Props values = new();
    Dictionary<int, Vector4> st = new();
    List<string> keywords = new();
    Dictionary<string, string> tags = new();
    internal Renderer owner;
    internal override void OnCloned() { owner = null; CopyPropertiesFromMaterial(this); }

    public Material(Shader shader) { sh = shader; }
    public Material(Material source)
    {
        sh = source.sh; name = source.name;
        CopyPropertiesFromMaterial(source);
    }
    public Shader shader { get => sh; set => sh = value; }
    public int renderQueue { get; set; }
    public bool enableInstancing { get; set; }
    public void CopyPropertiesFromMaterial(Material mat)
    {
        values = mat.values.Copy(); st = new(mat.st); keywords = new(mat.keywords); tags = new(mat.tags);
        renderQueue = mat.renderQueue; enableInstancing = mat.enableInstancing;
    }
    /// <summary>
    /// Setting a value adds the property to the shader, unlike Unity, where a shader's properties
    /// come only from its source, so here HasProperty becomes true for any name once it is set.
    /// </summary>
    void Set(int id, object v) { values.Set(id, v); if (sh) sh.Declare(id, Props.Type(v)); }
    public bool HasProperty(int nameID) => values.Has(nameID) || (sh && sh.Has(nameID));
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
    public void SetFloat(int nameID, float value) => Set(nameID, value);
    public float GetFloat(int nameID) => values.F(nameID);
    public void SetInt(string name, int value) => Set(Shader.PropertyToID(name), (float)value);
    public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), Props.V(value));
    public void SetColor(int nameID, Color value) => Set(nameID, Props.V(value));
    public Color GetColor(string name) => values.C(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => values.C(nameID);
    public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
    public Vector4 GetVector(string name) => values.V(Shader.PropertyToID(name));
    public Vector4 GetVector(int nameID) => values.V(nameID);
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    public void SetTexture(int nameID, Texture value) { values.Set(nameID, value); if (sh) sh.Declare(nameID, ShaderPropertyType.Texture); }
    public Texture GetTexture(string name) => values.T(Shader.PropertyToID(name));
    public Texture GetTexture(int nameID) => values.T(nameID);
    Vector4 ST(int id) => st.TryGetValue(id, out var v) ? v : new Vector4(1, 1, 0, 0);
    public void SetTextureScale(int nameID, Vector2 value) { var v = ST(nameID); st[nameID] = new Vector4(value.x, value.y, v.z, v.w); }
    public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
    public void SetTextureOffset(int nameID, Vector2 value) { var v = ST(nameID); st[nameID] = new Vector4(v.x, v.y, value.x, value.y); }
    public Vector2 GetTextureScale(int nameID) { var v = ST(nameID); return new Vector2(v.x, v.y); }
    public Vector2 GetTextureOffset(int nameID) { var v = ST(nameID); return new Vector2(v.z, v.w); }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? Array.Empty<string>()); }
    public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
    public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
}

public sealed class MaterialPropertyBlock
{
    internal Props values = new();
    public void SetFloat(int nameID, float value) => values.Set(nameID, value);
    public void SetColor(string name, Color value) => values.Set(Shader.PropertyToID(name), Props.V(value));
    public void SetVector(string name, Vector4 value) => values.Set(Shader.PropertyToID(name), value);
    public void SetTexture(string name, Texture value) => values.Set(Shader.PropertyToID(name), value);
}
