// Stand-in for Unity's rendering, audio, texture and particle classes, written for this project.
// Nothing is drawn or played: each member keeps the value it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored here and no mip levels are kept,
            // unlike Unity, which builds the texture in that format with a mip chain when asked.
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing in this stub. In Unity, Apply uploads the pixels set by SetPixel to the
        /// GPU, so a missing Apply call passes here but shows stale pixels in the game.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object
    {
    }

    public class Shader : Object
    {
        private static readonly List<string> ids = new();

        public static int PropertyToID(string name)
        {
            int i = ids.IndexOf(name);
            if (i < 0) { ids.Add(name); i = ids.Count - 1; }
            return i + 1;
        }

        internal static string NameOf(int id) => ids[id - 1];

        /// <summary>Stand-in only: the shader's colour properties.</summary>
        public List<string> colorProperties = new();

        public int GetPropertyCount() => colorProperties.Count;
        /// <summary>
        /// This stub reports Color for every index and counts only colorProperties, unlike Unity,
        /// which gives each shader property its own type and counts all of them.
        /// </summary>
        public Rendering.ShaderPropertyType GetPropertyType(int index) => Rendering.ShaderPropertyType.Color;
        public string GetPropertyName(int index) => colorProperties[index];
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public Material() { }
        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (string p in shader.colorProperties) colors[Shader.PropertyToID(p)] = Color.white;
        }

        public bool HasProperty(int nameID) => colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;
        public bool HasColor(int nameID) => colors.ContainsKey(nameID);
        public void Clear() => colors.Clear();
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block = new();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            foreach (var kv in block.colors) properties.colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.colors) block.colors[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;
    }

    public class TrailRenderer : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }

        /// <summary>Unity's MainModule is a view onto its particle system, so writes go through to it.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        private MinMaxGradient startColor = new(Color.white);
        public MainModule main => new(this);
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class AudioClip : Object
    {
        public float length { get; set; }

        /// <summary>Stand-in only: a clip of that name and length.</summary>
        public static AudioClip Make(string name, float length = 1f) => new() { name = name, length = length };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
