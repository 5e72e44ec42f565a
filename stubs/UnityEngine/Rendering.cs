// Stand-in for Unity's rendering API (UnityEngine.CoreModule rendering, ImageConversionModule, AssetBundleModule,
// UnityEngine.Rendering and UnityEngine.Experimental.Rendering): cameras with real matrices and callbacks and a
// render count, materials and property blocks that keep what is set, shaders by name, textures with a pixel store
// (PNG decoding through StbImageSharp), render textures, sprites, meshes, renderers and lights. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0) { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat { LDR, HDR, DepthStencil, Shadow, Video }
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48, D16_UNorm = 90, D24_UNorm_S8_UInt = 92, D32_SFloat = 93, D32_SFloat_S8_UInt = 94 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum SpriteMeshType { FullRect, Tight }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        static Camera s_Main;
        /// <summary>The camera tagged "MainCamera" (or the one the host sets).</summary>
        public static Camera main
        {
            get
            {
                if (s_Main != null && s_Main.isActiveAndEnabled) return s_Main;
                foreach (var c in Object.Live<Camera>(false)) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
            set => s_Main = value;
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras => new List<Camera>(Object.Live<Camera>(false)).ToArray();
        internal static void ResetAll() { onPreCull = onPreRender = onPostRender = null; s_Main = null; current = null; }
        // The frame loop renders every enabled camera that has no target texture, as the engine does each frame.
        internal static void RenderAll() { foreach (var c in allCameras) if (c.targetTexture == null) c.Render(); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        float m_Aspect = -1f;
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; set => m_Aspect = value; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>Stand-in only: how many times this camera has rendered, and the target of the last render.</summary>
        public int renderCount { get; private set; }
        public RenderTexture lastRenderTarget { get; private set; }

        Matrix4x4? m_Projection, m_WorldToCamera;
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        public void ResetProjectionMatrix() => m_Projection = null;
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }
        // Oblique near plane: the clip plane (camera space) replaces the near plane of the projection.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            var m = projectionMatrix;
            var q = m.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            var c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            m[2] = c.x - m[3]; m[6] = c.y - m[7]; m[10] = c.z - m[11]; m[14] = c.w - m[15];
            return m;
        }
        /// <summary>
        /// Unlike Unity, Render draws nothing: it only sets current, fires the static callbacks and
        /// the OnPreCull, OnPreRender and OnPostRender messages in that order, counts the render
        /// and records the target texture.
        /// </summary>
        public void Render()
        {
            var prev = current; current = this;
            try { onPreCull?.Invoke(this); EngineLoop.SendAll(gameObject, "OnPreCull"); onPreRender?.Invoke(this); EngineLoop.SendAll(gameObject, "OnPreRender"); renderCount++; lastRenderTarget = targetTexture; onPostRender?.Invoke(this); EngineLoop.SendAll(gameObject, "OnPostRender"); }
            finally { current = prev; }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height are read-only and report the real display; here
        /// they are settable values that start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }


    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Unity reports the real graphics API; this stub always reports Null.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        /// <summary>
        /// Every format is reported as supported, whatever argument is passed.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static GraphicsFormat GetGraphicsFormat(DefaultFormat format) => format == DefaultFormat.DepthStencil ? GraphicsFormat.D32_SFloat_S8_UInt : format == DefaultFormat.HDR ? GraphicsFormat.R16G16B16A16_SFloat : GraphicsFormat.R8G8B8A8_SRGB;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_IdNames = new List<string>();
        internal static void ResetAll() => s_ByName.Clear();
        /// <summary>Any name finds a shader (the stand-in has every shader); it declares _Color and _MainTex.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_ByName.TryGetValue(name, out var s) || s == null) s_ByName[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) { if (!s_Ids.TryGetValue(name, out var id)) { id = s_IdNames.Count; s_IdNames.Add(name); s_Ids[name] = id; } return id; }
        internal static string IdName(int id) => id >= 0 && id < s_IdNames.Count ? s_IdNames[id] : "#" + id;
        internal readonly List<KeyValuePair<string, ShaderPropertyType>> m_Props = new List<KeyValuePair<string, ShaderPropertyType>>
        { new KeyValuePair<string, ShaderPropertyType>("_Color", ShaderPropertyType.Color), new KeyValuePair<string, ShaderPropertyType>("_MainTex", ShaderPropertyType.Texture) };
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public int GetPropertyCount() => m_Props.Count;
        public string GetPropertyName(int propertyIndex) => m_Props[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Props[propertyIndex].Value;
        public int FindPropertyIndex(string propertyName) => m_Props.FindIndex(p => p.Key == propertyName);
    }

    // Property store shared by Material and MaterialPropertyBlock.
    public class PropertyStore
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        internal T Get<T>(string n, T def) => m_Values.TryGetValue(n, out var v) && v is T t ? t : def;
        internal PropertyStore CopyStore() { var p = new PropertyStore(); foreach (var kv in m_Values) p.m_Values[kv.Key] = kv.Value; return p; }
    }

    public class Material : Object
    {
        internal PropertyStore m_Store = new PropertyStore();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        Dictionary<string, bool> m_Passes = new Dictionary<string, bool>();
        int m_RenderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_Store = source.m_Store.CopyStore(); m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags); m_Passes = new Dictionary<string, bool>(source.m_Passes); m_RenderQueue = source.m_RenderQueue;
        }
        internal override Object CloneAsset() => new Material(this);
        public Shader shader { get; set; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
        /// <summary>
        /// Unity takes the pass count and pass names from the shader; this stub always has one
        /// pass, named "FORWARD".
        /// </summary>
        public int passCount => 1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => new List<string>(m_Keywords).ToArray(); set => m_Keywords = new HashSet<string>(value ?? new string[0]); }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public bool HasProperty(string name) => m_Store.m_Values.ContainsKey(name) || shader != null && shader.FindPropertyIndex(name) >= 0;
        public void SetFloat(string name, float value) => m_Store.m_Values[name] = value;
        public float GetFloat(string name) => m_Store.m_Values.TryGetValue(name, out var v) ? (v is float f ? f : v is int i ? i : 0f) : 0f;
        public void SetInt(string name, int value) => m_Store.m_Values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInteger(string name) => m_Store.m_Values.TryGetValue(name, out var v) ? (v is int i ? i : v is float f ? (int)f : 0) : 0;
        public void SetColor(string name, Color value) => m_Store.m_Values[name] = value;
        public Color GetColor(string name) => m_Store.m_Values.TryGetValue(name, out var v) ? (v is Color c ? c : v is Vector4 w ? (Color)w : Color.white) : Color.white;
        public Vector4 GetVector(string name) => m_Store.m_Values.TryGetValue(name, out var v) ? (v is Vector4 w ? w : v is Color c ? (Vector4)c : Vector4.zero) : Vector4.zero;
        public void SetTexture(string name, Texture value) => m_Store.m_Values[name] = value;
        public Texture GetTexture(string name) => m_Store.Get<Texture>(name, null);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are found; Unity
        /// also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_Tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public string GetPassName(int pass) => pass == 0 ? "FORWARD" : "";
        public bool GetShaderPassEnabled(string passName) => !m_Passes.TryGetValue(passName, out var e) || e;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore m_Store = new PropertyStore();
        public bool isEmpty => m_Store.m_Values.Count == 0;
        public void Clear() => m_Store.m_Values.Clear();
        public void SetColor(string name, Color value) => m_Store.m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdName(nameID), value);
        internal void CopyFrom(MaterialPropertyBlock o) { m_Store.m_Values.Clear(); foreach (var kv in o.m_Store.m_Values) m_Store.m_Values[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual GraphicsFormat graphicsFormat { get; internal set; } = GraphicsFormat.R8G8B8A8_SRGB;
        public uint updateCount { get; internal set; }
        public void IncrementUpdateCount() => updateCount++;
    }

    public class Texture2D : Texture
    {
        internal Color[] m_Pixels;
        bool m_Readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        /// <summary>
        /// The format, mip count and linear arguments are ignored; pixels are always kept as
        /// floating-point Color values, whatever format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width; this.height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
            var init = new Color(0.804f, 0.804f, 0.804f, 1f); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = init;
        }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_Pixels = (Color[])m_Pixels.Clone(); return t; }
        static Texture2D s_Black;
        static Texture2D Solid(ref Texture2D t, Color c, string n) { if (t == null) { t = new Texture2D(4, 4) { name = n }; t.Fill(c); } return t; }
        public static Texture2D blackTexture => Solid(ref s_Black, new Color(0, 0, 0, 0), "BlackTexture");
        internal void Fill(Color c) { for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = c; }
        void CheckReadable() { if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
        /// <summary>
        /// Coordinates outside the texture are silently dropped here, while Unity clamps or repeats
        /// them according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { CheckReadable(); if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable(); if (m_Pixels.Length == 0) return Color.clear;
            float x = u * width - 0.5f, y = v * height - 0.5f; int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y); float fx = x - x0, fy = y - y0;
            var a = Color.LerpUnclamped(m_Pixels[Index(x0, y0)], m_Pixels[Index(x0 + 1, y0)], fx);
            var b = Color.LerpUnclamped(m_Pixels[Index(x0, y0 + 1)], m_Pixels[Index(x0 + 1, y0 + 1)], fx);
            return Color.LerpUnclamped(a, b, fy);
        }
        public Color32[] GetPixels32() { CheckReadable(); var r = new Color32[m_Pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i]; return r; }
        public void SetPixels32(Color32[] colors) { CheckReadable(); for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>Stand-in only: how many times Apply ran.</summary>
        public int applyCount { get; private set; }
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub only counts the call, bumps
        /// updateCount and, on request, makes later pixel access throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { applyCount++; IncrementUpdateCount(); if (makeNoLongerReadable) m_Readable = false; }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; m_Pixels = new Color[width * height]; return true; }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// Unity copies real pixels from the active render target, or from the screen when none is
        /// active; this stub fills the whole rectangle with the active render texture's internal
        /// clear colour, or with black when none is active.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt != null ? rt.m_Clear : Color.black);
        }
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
    }

    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }

    public static class ImageConversion
    {
        // Decodes PNG/JPG/BMP/TGA through StbImageSharp into the texture (bottom row first, as the engine stores it).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { tex.Reinitialize(8, 8); tex.Fill(Color.red); return false; }
            if (img == null) return false;
            tex.Reinitialize(img.Width, img.Height);
            var px = tex.m_Pixels; var d = img.Data;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            tex.Apply(false, markNonReadable);
            return true;
        }
    }


    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Color m_Clear = Color.black;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// The format and readWrite arguments are ignored, so graphicsFormat stays at its default
        /// unless set directly.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        public new GraphicsFormat graphicsFormat { get => base.graphicsFormat; set => base.graphicsFormat = value; }
        public GraphicsFormat depthStencilFormat { get; set; } = GraphicsFormat.D32_SFloat_S8_UInt;
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Create always reports success and Release does nothing, since no GPU memory is ever
        /// allocated.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
        /// <summary>
        /// Unity reuses pooled render textures here; this stub makes a new one on every call, and
        /// ReleaseTemporary only calls the empty Release.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        readonly List<Vector4>[] m_UVs = new List<Vector4>[8];
        readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        readonly List<MeshTopology> m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
        public Mesh() { }
        internal override Object CloneAsset()
        {
            var m = new Mesh(); m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone(); m.m_Colors = (Color[])m_Colors.Clone();
            for (int i = 0; i < 8; i++) m.m_UVs[i] = m_UVs[i] == null ? null : new List<Vector4>(m_UVs[i]);
            m.m_SubMeshes.Clear(); foreach (var s in m_SubMeshes) m.m_SubMeshes.Add((int[])s.Clone());
            m.m_Topology.Clear(); m.m_Topology.AddRange(m_Topology); m.bounds = bounds; m.indexFormat = indexFormat; return m;
        }
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topology.Add(MeshTopology.Triangles); } while (m_SubMeshes.Count > Math.Max(1, value)) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topology.RemoveAt(m_Topology.Count - 1); } }
        }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
        Vector2[] UV(int ch) => m_UVs[ch] == null ? new Vector2[0] : m_UVs[ch].ConvertAll(v => (Vector2)v).ToArray();
        void UV(int ch, Vector2[] v) => m_UVs[ch] = v == null ? null : new List<Vector2>(v).ConvertAll(x => (Vector4)x);
        public Vector2[] uv { get => UV(0); set => UV(0, value); }
        public Vector2[] uv2 { get => UV(1); set => UV(1, value); }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in m_SubMeshes) l.AddRange(s); return l.ToArray(); }
            set { subMeshCount = 1; m_SubMeshes[0] = (int[])(value ?? new int[0]).Clone(); m_Topology[0] = MeshTopology.Triangles; }
        }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout) { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0]; Array.Clear(m_UVs, 0, 8); m_SubMeshes.Clear(); m_SubMeshes.Add(new int[0]); m_Topology.Clear(); m_Topology.Add(MeshTopology.Triangles); bounds = default; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero); foreach (var v in m_Vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3) { var f = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]); n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized; m_Normals = n;
        }
        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); RecalculateBounds(); }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void GetTangents(List<Vector4> tangents) { tangents.Clear(); tangents.AddRange(m_Tangents); }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = uvs.ConvertAll(x => (Vector4)x);
        public void SetUVs(int channel, Vector2[] uvs) => UV(channel, uvs);
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (m_UVs[channel] != null) uvs.AddRange(m_UVs[channel]); }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public uint GetIndexStart(int submesh) { uint s = 0; for (int i = 0; i < submesh; i++) s += (uint)m_SubMeshes[i].Length; return s; }
        public MeshTopology GetTopology(int submesh) => m_Topology[submesh];
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor((int)GetIndexStart(index), m_SubMeshes[index].Length, m_Topology[index]);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; m_SubMeshes[submesh] = (int[])triangles.Clone(); m_Topology[submesh] = MeshTopology.Triangles; if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices.Length > 0;
                case VertexAttribute.Normal: return m_Normals.Length > 0;
                case VertexAttribute.Tangent: return m_Tangents.Length > 0;
                case VertexAttribute.Color: return m_Colors.Length > 0;
                default: int ch = attr - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 && m_UVs[ch] != null && m_UVs[ch].Count > 0;
            }
        }
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var l = new List<VertexAttributeDescriptor>();
            for (var a = VertexAttribute.Position; a <= VertexAttribute.TexCoord7; a++)
                if (HasVertexAttribute(a)) l.Add(new VertexAttributeDescriptor(a, a == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32, a == VertexAttribute.Tangent || a == VertexAttribute.Color ? 4 : a >= VertexAttribute.TexCoord0 ? 2 : 3));
            return l.ToArray();
        }
        // GPU-side buffers, packed from the arrays: stream 0 holds the attributes of GetVertexAttributes in order.
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        static int Size(VertexAttributeDescriptor d) => d.format == VertexAttributeFormat.UNorm8 ? 4 : 4 * d.dimension;
        public int GetVertexBufferStride(int stream) { int s = 0; if (stream == 0) foreach (var d in GetVertexAttributes()) s += Size(d); return s; }
        public int GetVertexAttributeOffset(VertexAttribute attr) { int o = 0; foreach (var d in GetVertexAttributes()) { if (d.attribute == attr) return o; o += Size(d); } return -1; }
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            var attrs = GetVertexAttributes(); int stride = GetVertexBufferStride(0); var data = new byte[stride * vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                int o = v * stride;
                foreach (var d in attrs)
                {
                    Vector4 val; switch (d.attribute)
                    {
                        case VertexAttribute.Position: val = m_Vertices[v]; break;
                        case VertexAttribute.Normal: val = v < m_Normals.Length ? (Vector4)m_Normals[v] : Vector4.zero; break;
                        case VertexAttribute.Tangent: val = v < m_Tangents.Length ? m_Tangents[v] : Vector4.zero; break;
                        case VertexAttribute.Color: val = v < m_Colors.Length ? (Vector4)m_Colors[v] : Vector4.one; break;
                        default: var uvs = m_UVs[d.attribute - VertexAttribute.TexCoord0]; val = v < uvs.Count ? uvs[v] : Vector4.zero; break;
                    }
                    if (d.format == VertexAttributeFormat.UNorm8) { Color32 c = (Color)val; data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; o += 4; }
                    else for (int k = 0; k < d.dimension; k++) { BitConverter.GetBytes(val[k]).CopyTo(data, o); o += 4; }
                }
            }
            return new GraphicsBuffer(vertexBufferTarget, data, Math.Max(1, stride));
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = triangles; bool wide = indexFormat == IndexFormat.UInt32; int w = wide ? 4 : 2; var data = new byte[all.Length * w];
            for (int i = 0; i < all.Length; i++) { if (wide) BitConverter.GetBytes(all[i]).CopyTo(data, i * 4); else BitConverter.GetBytes((ushort)all[i]).CopyTo(data, i * 2); }
            return new GraphicsBuffer(indexBufferTarget, data, w);
        }
        /// <summary>
        /// Unity builds real spheres, capsules, cylinders and planes; this stub gives every
        /// primitive type the same eight-vertex box with twelve triangles, only sized per type (the
        /// plane is flat in y and the quad in z).
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var ext = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f) : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f) : new Vector3(0.5f, 0.5f, 0.5f);
            var m = new Mesh { name = type.ToString() };
            var v = new Vector3[8]; for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? ext.x : -ext.x, (i & 2) != 0 ? ext.y : -ext.y, (i & 4) != 0 ? ext.z : -ext.z);
            m.vertices = v; m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.RecalculateNormals(); return m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Mesh mesh { get { if (m_Mesh != null && !m_MeshIsInstance) { m_Mesh = (Mesh)m_Mesh.CloneAsset(); m_MeshIsInstance = true; } return m_Mesh; } set { m_Mesh = value; m_MeshIsInstance = true; } }
        bool m_MeshIsInstance;
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Instanced;
        MaterialPropertyBlock m_Block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        internal virtual Bounds LocalBoundsInternal() { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds bounds
        {
            get
            {
                var lb = LocalBoundsInternal(); var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
            // Unity lets a script override a renderer's world bounds through this setter; here the
            // value is discarded and the getter always recomputes bounds from the local bounds and
            // transform.
            set { }
        }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; m_Instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_Instanced = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        void Instance()
        {
            if (m_Instanced) return; m_Instanced = true;
            for (int i = 0; i < m_Materials.Length; i++) if (m_Materials[i] != null) { var m = new Material(m_Materials[i]); m.name = m_Materials[i].name + " (Instance)"; m_Materials[i] = m; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_Block = null; else { m_Block = new MaterialPropertyBlock(); m_Block.CopyFrom(properties); } }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_Block != null) dest.CopyFrom(m_Block); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBoundsInternal() => sharedMesh != null ? sharedMesh.bounds : default;
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            var v = sharedMesh.vertices; if (useScale) { var s = transform.lossyScale; for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s); }
            mesh.Clear(); mesh.vertices = v; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount; for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBoundsInternal() => sprite != null ? sprite.bounds : default;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Texture cookie { get; set; }
    }

    public struct RenderParams
    {
        /// <summary>
        /// The material argument is dropped; unlike Unity, this struct has no material property.
        /// </summary>
        public RenderParams(Material mat) : this() { layer = 0; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; worldBounds = new Bounds(Vector3.zero, Vector3.zero); }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Stand-in only: a record of the draw and blit calls ("RenderMesh mesh-name", "Blit src->dst").</summary>
        public static readonly List<string> Calls = new List<string>();
        static void Rec(string s) { if (Calls.Count > 10000) Calls.RemoveRange(0, 5000); Calls.Add(s); }
        /// <summary>
        /// Nothing is drawn: the call only appends a line naming the mesh to Calls, and the record
        /// is halved from the front once it passes 10000 entries.
        /// </summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) => Rec("RenderMesh " + mesh?.name);
        /// <summary>
        /// Unity copies source into dest; this stub leaves dest untouched and only records the
        /// call.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Rec("Blit " + source?.name + "->" + dest?.name);
    }

    public class AssetBundle : Object
    {
        /// <summary>Inert: the stand-in loads no bundles (returns null).</summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        /// <summary>
        /// Always gives an empty array, as no bundle content is ever loaded.
        /// </summary>
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}
