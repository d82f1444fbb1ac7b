// Plain stand-in for UnityEngine's rendering types (textures, sprites, shaders, materials, meshes,
// renderers, lights, cameras, screen), written from this project's calls. Nothing is drawn: these
// objects keep the values set on them and give them back; textures keep their pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Textures store their pixels as Color32 and read and write them through the wrap mode.
    /// Materials look up values by the integer ids from Shader.PropertyToID, and fall back on the
    /// properties and render queue their shader declares. A renderer's material and materials
    /// getters replace each shared material with a copy the renderer owns. The renderer remembers
    /// its copies, so each material is copied only once.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch }

    public class UnityException : Exception { }

    public class Texture : Object
    {
        protected int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    /// <summary>Keeps its pixels (bottom row first, as Unity does); Apply uploads nothing.</summary>
    public class Texture2D : Texture
    {
        Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture stores Color32, so an
        /// Alpha8 texture here keeps full RGBA, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be positive.");
            LoadPixels(width, height, new Color32[width * height]);
        }
        int Index(int x, int y)
        {
            x = Wrap(x, m_width); y = Wrap(y, m_height);
            return y * m_width + x;
        }
        int Wrap(int v, int n)
        {
            if (n <= 0) return 0;
            return wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);
        }

        public void SetPixel(int x, int y, Color color) { if (m_pixels.Length > 0) m_pixels[Index(x, y)] = color; }
        public Color GetPixel(int x, int y) => m_pixels.Length == 0 ? Color.clear : m_pixels[Index(x, y)];

        /// <summary>u, v in 0..1 across the texture; pixel centres at (i + 0.5) / size.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            if (m_pixels.Length == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = m_pixels[Index(x0, y0)], b = m_pixels[Index(x0 + 1, y0)];
            Color c = m_pixels[Index(x0, y0 + 1)], d = m_pixels[Index(x0 + 1, y0 + 1)];
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        public void Apply() { }
        /// <summary>
        /// Unity throws on later pixel reads from a texture that is no longer readable; here only
        /// the flag changes, and GetPixel and GetPixels32 still work.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool isReadable { get; private set; } = true;

        internal void LoadPixels(int w, int h, Color32[] pixels)
        {
            m_width = w; m_height = h; m_pixels = pixels;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_pixels = (Color32[])m_pixels.Clone();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// Unity's sprite keeps its rect, pivot, pixels per unit and border; this stub checks the
        /// rect against the texture, then keeps only the texture and ignores the other arguments.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            return new Sprite { texture = texture };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new();
        static readonly Dictionary<string, int> s_ids = new();
        static readonly List<string> s_names = new();

        /// <summary>Stand-in state: the property names this shader declares (HasProperty answers from them).</summary>
        public readonly HashSet<string> properties = new() { "_Color", "_MainTex" };
        public bool isSupported = true;
        public int renderQueue = 2000;

        /// <summary>Any name gives a shader of that name; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name no loaded shader has; this stub always
            // builds one. Names containing Particles, Additive, Transparent or Sprites, or
            // starting with UI/, get queue 3000 and _TintColor.
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out var s) && s != null) return s;
            s = new Shader { name = name };
            if (name.Contains("Particles") || name.Contains("Additive") || name.Contains("Transparent") || name.Contains("Sprites") || name.StartsWith("UI/"))
            {
                s.renderQueue = 3000;
                s.properties.Add("_TintColor");
            }
            if (name == "Standard")
                foreach (var p in new[] { "_BumpMap", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap" }) s.properties.Add(p);
            if (name.StartsWith("TextMeshPro"))
                foreach (var p in new[] { "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_UnderlayColor" }) s.properties.Add(p);
            return s_shaders[name] = s;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) return 0;
            if (s_ids.TryGetValue(name, out var id)) return id;
            s_names.Add(name);
            return s_ids[name] = s_names.Count;
        }
        internal static string IDToName(int id) => id >= 1 && id <= s_names.Count ? s_names[id - 1] : null;
    }

    /// <summary>Keeps colours, floats, vectors and textures per property id, plus keywords.</summary>
    public class Material : Object
    {
        Dictionary<int, object> m_values = new();
        Dictionary<int, Vector4> m_st = new();
        HashSet<string> m_keywords = new();
        int m_renderQueue = -1;
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_values = new Dictionary<int, object>(mat.m_values);
            m_st = new Dictionary<int, Vector4>(mat.m_st);
            m_keywords = new HashSet<string>(mat.m_keywords);
            m_renderQueue = mat.m_renderQueue;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }

        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_renderQueue = value;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID)
            => m_values.ContainsKey(nameID) || m_st.ContainsKey(nameID) || (shader != null && shader.properties.Contains(Shader.IDToName(nameID) ?? ""));

        T Get<T>(int id, T fallback) => m_values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        /// <summary>An unset colour the shader declares reads white (Unity's default); an unknown one black.</summary>
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get(nameID, HasProperty(nameID) ? Color.white : new Color(0, 0, 0, 0));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        Vector4 ST(int id) => m_st.TryGetValue(id, out var v) ? v : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(int nameID, Vector2 value) { var v = ST(nameID); m_st[nameID] = new Vector4(value.x, value.y, v.z, v.w); }
        public Vector2 GetTextureScale(int nameID) { var v = ST(nameID); return new Vector2(v.x, v.y); }
        public void SetTextureOffset(int nameID, Vector2 value) { var v = ST(nameID); m_st[nameID] = new Vector4(v.x, v.y, value.x, value.y); }
        public Vector2 GetTextureOffset(int nameID) { var v = ST(nameID); return new Vector2(v.z, v.w); }

        static int MainTex => Shader.PropertyToID("_MainTex");
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new();
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
    }

    /// <summary>Arrays are copied in and out, as Unity does.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        int[] m_triangles = Array.Empty<int>();

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                var t = value ?? Array.Empty<int>();
                if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= m_vertices.Length))
                    throw new ArgumentException("Failed setting triangles: indices must be in range and come in threes.");
                m_triangles = (int[])t.Clone();
            }
        }

        /// <summary>Nothing is drawn, so bounds and the dynamic hint are not kept.</summary>
        public void RecalculateBounds() { }
        public void MarkDynamic() { }
        public void Clear() { m_vertices = Array.Empty<Vector3>(); m_uv = Array.Empty<Vector2>(); m_triangles = Array.Empty<int>(); }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.vertices = m_vertices; copy.uv = m_uv;
            copy.m_triangles = (int[])m_triangles.Clone();
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>Holds its materials. material/materials hand out copies owned by this renderer, as Unity does.</summary>
    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        [NonSerialized] HashSet<Material> m_instances = new();
        [NonSerialized] MaterialPropertyBlock m_block;
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }
        public Material material
        {
            get { if (m_materials.Length == 0) return null; Own(0); return m_materials[0]; }
            set { sharedMaterial = value; m_instances ??= new(); if (value != null) m_instances.Add(value); }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Own(i); return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); m_instances ??= new(); foreach (var m in m_materials) if (m != null) m_instances.Add(m); }
        }
        void Own(int i)
        {
            m_instances ??= new();
            var m = m_materials[i];
            if (m == null || m_instances.Contains(m)) return;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_instances.Add(copy);
            m_materials[i] = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.m_values.Count == 0) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            foreach (var kv in properties.m_values) m_block.m_values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_values.Clear();
            if (m_block != null) foreach (var kv in m_block.m_values) dest.m_values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = Array.Empty<Vector3>();
        public bool loop;
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public LineAlignment alignment = LineAlignment.View;
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public int positionCount
        {
            get => m_positions.Length;
            set { var n = new Vector3[Math.Max(0, value)]; Array.Copy(m_positions, n, Math.Min(n.Length, m_positions.Length)); m_positions = n; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) throw new IndexOutOfRangeException($"LineRenderer.SetPosition index {index} out of bounds (positionCount {m_positions.Length}).");
            m_positions[index] = position;
        }
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen size is read-only and reports the real display; here it is a fixed 1920
        /// by 1080 that code can overwrite.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    /// <summary>All live objects and assets of a type, including inactive ones.</summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
