// Stand-in for Unity's rendering assets: renderers with shared and per-renderer materials, materials and shaders
// with named properties, textures with real pixels, render textures and Blit, and PNG loading that reads the size.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Texture,
    }
}

namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat,
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public enum RenderTextureReadWrite
    {
        sRGB,
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _sharedMaterials = [];
        private bool _instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = (Material[])value.Clone();
        }

        /// <summary>The first call replaces the renderer's materials with its own copies, as Unity does; later calls
        /// hand out the same copies.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    _sharedMaterials = _sharedMaterials.Select(m => new Material(m) { name = m.name + " (Instance)" }).ToArray();
                }
                return sharedMaterials;
            }
        }
    }

    public class Shader : Object
    {
        private readonly (string Name, ShaderPropertyType Type)[] _properties;

        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        public int GetPropertyCount() => _properties.Length;

        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Type;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            _properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Shader shader { get; }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => _properties.ContainsKey(name);

        public Color GetColor(string name) => _properties.TryGetValue(name, out object value) ? (Color)value : default;

        public void SetColor(string name, Color value) => _properties[name] = value;

        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object value) ? (Texture)value : null;

        public void SetTexture(string name, Texture value) => _properties[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }

        internal Color32[] pixels = [];

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        /// <summary>Pixels live on the CPU side only in the stand-in, so there is nothing to upload.</summary>
        public void Apply()
        {
        }

        /// <summary>Compression keeps the pixels in the stand-in; only the GPU format would change.</summary>
        public void Compress(bool highQuality)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture texture = new();
            texture.Resize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the target, scaled to the target's size by nearest pixel; as in Unity, the
        /// target becomes the active render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the width and height from the PNG header; the pixels are not decoded in the stand-in.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            {
                return false;
            }
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
