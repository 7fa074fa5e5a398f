// Stand-in for Unity's graphics assets and components: textures keep their pixels, materials their
// shader, textures, colours, floats and keywords, meshes their arrays. Nothing is drawn: Graphics.Blit
// and ReadPixels only copy pixels, and there is no GPU behind SystemInfo.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LODFadeMode { None, CrossFade }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Format, mipChain and linear are ignored. Every texture holds plain Color pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>Copies from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }

        /// <summary>
        /// Does nothing here. In Unity, Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        /// <summary>
        /// Does nothing here. Unity returns the texture to its pool of temporary textures.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Graphics
    {
        /// <summary>Copies the source's pixels into dest, nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    /// <summary>PNG decoding is not part of this stand-in: no embedded image reaches it.</summary>
    public static class ImageConversion { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Only the texture and rect are kept. Pivot, pixelsPerUnit, extrude, meshType and border
        /// are ignored, unlike Unity, where they shape the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        static Shader()
        {
            new Shader("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap",
                "_ParallaxMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap");
        }

        /// <summary>Loads a shader that declares these properties; Find answers it from then on.
        /// Unity's built-in Standard shader is loaded from the start.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            Loaded[name] = this;
        }

        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) ? (Color)v : Color.white;
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out object v) ? (float)v : 0f;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        private int[][] _triangles = new int[1][];

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int vertexCount => vertices?.Length ?? 0;

        public int subMeshCount
        {
            get => _triangles.Length;
            set => Array.Resize(ref _triangles, value);
        }

        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = triangles;
        /// <summary>
        /// These three do nothing here. In Unity they compute the bounds and tangents and send the
        /// mesh to the GPU, dropping the readable copy when markNoLongerReadable is true.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        /// <summary>
        /// Does nothing here. Unity recomputes the group's bounds from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
    }

    public class CapsuleCollider : Collider
    {
        public int direction { get; set; } = 1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
    }

    public struct LayerMask
    {
        // The game's layer table, as its project settings name them.
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "", "piece", "", "", "", "", "", "piece_nonsolid" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public class Application
    {
        /// <summary>Set by -batchmode on the command line, as Unity does (a dedicated server). A host
        /// may set it before anything reads it.</summary>
        public static bool isBatchMode { get; set; } = Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
    }

    public class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
