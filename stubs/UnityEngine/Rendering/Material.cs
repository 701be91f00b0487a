// Stands in for Unity's Material and Shader: a material keeps its shader, its named properties
// (colours, floats, textures) and keywords in dictionaries; a shader is only a name. A material has
// the properties that were set on it, plus _Color and _MainTex from the start.
using System.Collections.Generic;

namespace UnityEngine;

public enum MaterialGlobalIlluminationFlags
{
    None = 0,
    EmissiveIsBlack = 4,
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

    /// The same Shader for the same name; never null.
    public static Shader Find(string name)
    {
        if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader { name = name };
        return shader;
    }
}

public sealed class Material : Object
{
    private Dictionary<string, object> values = new Dictionary<string, object>();
    private HashSet<string> keywords = new HashSet<string>();
    // The renderer whose own copy this is (Renderer.material).
    internal Renderer owner;

    public Material(Shader shader)
    {
        this.shader = shader;
        values["_Color"] = Color.white;
        values["_MainTex"] = null;
    }

    /// A copy of the source's shader, properties, keywords and settings.
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        values = new Dictionary<string, object>(source.values);
        keywords = new HashSet<string>(source.keywords);
        renderQueue = source.renderQueue;
        enableInstancing = source.enableInstancing;
        globalIlluminationFlags = source.globalIlluminationFlags;
        mainTextureScale = source.mainTextureScale;
        mainTextureOffset = source.mainTextureOffset;
    }

    public Shader shader { get; set; }

    public int renderQueue { get; set; } = 2000;

    public bool enableInstancing { get; set; }

    public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

    public Vector2 mainTextureScale { get; set; } = Vector2.one;

    public Vector2 mainTextureOffset { get; set; }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public bool HasProperty(string name) => values.ContainsKey(name);

    public void SetColor(string name, Color value) => values[name] = value;

    public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;

    public void SetFloat(string name, float value) => values[name] = value;

    public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;

    public void SetTexture(string name, Texture value) => values[name] = value;

    public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;

    public void EnableKeyword(string keyword) => keywords.Add(keyword);

    public void DisableKeyword(string keyword) => keywords.Remove(keyword);

    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

    internal override Object EngineCopy()
    {
        var copy = (Material)MemberwiseClone();
        copy.values = new Dictionary<string, object>(values);
        copy.keywords = new HashSet<string>(keywords);
        copy.owner = null;
        return copy;
    }
}
