// Stand-in for Unity's rendering components and assets (Renderer, Material, Light, ParticleSystem,
// Camera, Texture2D, Sprite): they hold their state, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Renderer : Component
    {
        [SerializeField] private bool isEnabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        [SerializeField] private MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(propertyBlock);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock.CopyFrom(properties);
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public int sortingOrder;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Material source)
        {
            name = source.name;
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }
        /// <summary>Stand-in constructor: a material whose shader declares these properties.</summary>
        public Material(string name, params string[] propertyNames)
        {
            this.name = name;
            foreach (string property in propertyNames) properties[property] = null;
        }
        public bool HasProperty(string propertyName) => properties.ContainsKey(propertyName);
        public void SetColor(string propertyName, Color value) => properties[propertyName] = value;
        public void SetFloat(string propertyName, float value) => properties[propertyName] = value;
        public float GetFloat(string propertyName) => properties.TryGetValue(propertyName, out object v) && v is float f ? f : 0f;
    }

    [Serializable]
    public class MaterialPropertyBlock
    {
        [SerializeField] private Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void Clear() => floats.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => floats = new Dictionary<string, float>(other.floats);
    }

    public class Light : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// The system starts as playing with a fixed count of 10 particles that never grows or
        /// decays. In Unity the count changes as particles are emitted and die.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public int particleCount = 10;
        public void Clear() => particleCount = 0;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                system.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.Clear();
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This returns the first active Camera found, with no tag check. Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
        }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; anything that is not a PNG fails.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}
