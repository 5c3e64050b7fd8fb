// Stand-in for what Unity draws (renderers, meshes, materials, shaders, textures, sprites, cameras,
// lights, screen, quality and render settings, screen capture). It keeps the values it is given and
// draws nothing; what is read back is real: mesh data (normals, bounds, skinning in BakeMesh),
// material properties, texture pixels with PNG/JPEG files, and the camera's projection.
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine {
  public class Renderer : Component {
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    Material[] mats = new Material[1];
    MaterialPropertyBlock block;
    public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
    // The first read gives this renderer its own copy of the shared material, as Unity does.
    public Material material {
      get { var m = sharedMaterial; if (m != null && m.owner != this) { m = new Material(m) { name = m.name + " (Instance)", owner = this }; sharedMaterial = m; } return m; }
      set => sharedMaterial = value;
    }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock(); block?.values.CopyFrom(properties.values); }
    public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); if (block != null) dest.values.CopyFrom(block.values); }
  }
  public class MeshRenderer : Renderer {}
  public class SkinnedMeshRenderer : Renderer {
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }
    public Mesh sharedMesh { get; set; }
    public Bounds localBounds { get; set; }
    public bool updateWhenOffscreen { get; set; }
    // Linear blend skinning of sharedMesh by the bones' current poses, into this renderer's space
    // (position and rotation; its scale is left in, as Unity's BakeMesh does by default).
    public void BakeMesh(Mesh mesh) {
      var src = sharedMesh; mesh.Clear(); if (src == null) return;
      var v = src.vertices; var n = src.normals; var w = src.boneWeights; var bp = src.bindposes;
      if (w.Length == v.Length && bones.Length > 0) {
        var skin = new Matrix4x4[bones.Length];
        for (int i = 0; i < skin.Length; i++) skin[i] = bones[i] != null && i < bp.Length ? bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
        var inv = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        for (int i = 0; i < v.Length; i++) {
          var b = w[i]; Vector3 p = Vector3.zero, q = Vector3.zero;
          void Add(int k, float wt) { if (wt == 0 || k < 0 || k >= skin.Length) return; p += skin[k].MultiplyPoint3x4(v[i]) * wt; if (n.Length == v.Length) q += skin[k].MultiplyVector(n[i]) * wt; }
          Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1); Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
          v[i] = inv.MultiplyPoint3x4(p); if (n.Length == v.Length) n[i] = inv.MultiplyVector(q).normalized;
        }
      }
      mesh.vertices = v; mesh.normals = n; mesh.uv = src.uv; mesh.colors = src.colors;
      mesh.subMeshCount = src.subMeshCount; for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.sub[s], s);
      mesh.RecalculateBounds();
    }
  }
  public class LineRenderer : Renderer {
    Vector3[] points = new Vector3[2];
    public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public bool loop { get; set; }
    public bool useWorldSpace { get; set; } = true;
    public LineAlignment alignment { get; set; }
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
    public LineTextureMode textureMode { get; set; }
  }
  public class TrailRenderer : Renderer {
    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = .1f;
    public bool emitting { get; set; } = true;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; }
    public Gradient colorGradient { get; set; }
    public void Clear() {}
  }
  public enum LineAlignment { TransformZ = 1 }
  public enum LineTextureMode { Stretch }

  public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

  public class Mesh : Object {
    Vector3[] verts = new Vector3[0], norms = new Vector3[0]; Vector2[] uvs = new Vector2[0]; Color[] cols = new Color[0];
    internal int[][] sub = { new int[0] };
    public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get; set; }
    // Unity hands out copies of the mesh arrays and copies what it is given.
    public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
    public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
    public int[] triangles { get => sub.SelectMany(s => s).ToArray(); set => sub = new[] { (int[])value.Clone() }; }
    public int vertexCount => verts.Length;
    public int subMeshCount { get => sub.Length; set { var n = new int[Math.Max(1, value)][]; for (int i = 0; i < n.Length; i++) n[i] = i < sub.Length ? sub[i] : new int[0]; sub = n; } }
    public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
    public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
    /// <summary>
    /// Only UV channel 0 is kept, and lists given for any other channel are dropped, while Unity
    /// stores several UV channels per mesh.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uvs = inUVs.ToArray(); }
    /// <summary>
    /// Indices are not checked against the vertex count, so out-of-range ones are kept silently;
    /// Unity rejects such a triangle list with an error and does not assign it.
    /// </summary>
    public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); sub[submesh] = (int[])tris.Clone(); }
    public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
    public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0]; sub = new[] { new int[0] }; boneWeights = new BoneWeight[0]; bounds = default; }
    public void MarkDynamic() {}
    public void RecalculateNormals() {
      var nn = new Vector3[verts.Length];
      foreach (var s in sub) for (int i = 0; i + 2 < s.Length; i += 3) {
        var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
        nn[s[i]] += f; nn[s[i + 1]] += f; nn[s[i + 2]] += f;
      }
      for (int i = 0; i < nn.Length; i++) nn[i] = nn[i].normalized;
      norms = nn;
    }
    public void RecalculateBounds() {
      if (verts.Length == 0) { bounds = default; return; }
      Vector3 lo = verts[0], hi = verts[0];
      foreach (var p in verts) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
      bounds = new Bounds((lo + hi) * .5f, hi - lo);
    }
    // The built-in meshes GameObject.CreatePrimitive puts on its MeshFilter (shared, like Unity's).
    static readonly Dictionary<PrimitiveType, Mesh> builtIn = new Dictionary<PrimitiveType, Mesh>();
    internal static Mesh Primitive(PrimitiveType type) {
      if (builtIn.TryGetValue(type, out var m)) return m;
      var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
      void Grid(int nu, int nv, Func<float, float, Vector3> at) {
        int b = v.Count;
        for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) { v.Add(at(i / (float)nu, j / (float)nv)); uv.Add(new Vector2(i / (float)nu, j / (float)nv)); }
        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) { int a = b + j * (nu + 1) + i; t.AddRange(new[] { a, a + nu + 1, a + 1, a + 1, a + nu + 1, a + nu + 2 }); }
      }
      Vector3 Ring(float u, float r, float y) { float a = u * 2 * Mathf.PI; return new Vector3(-Mathf.Sin(a) * r, y, -Mathf.Cos(a) * r); }
      // The shapes have the sizes of Unity's built-in meshes (a sphere of diameter 1, a cube of
      // side 1, a cylinder and a capsule 2 high, a plane 10 across, a quad 1 across), but not
      // their vertex counts, order or seams.
      switch (type) {
        case PrimitiveType.Sphere: Grid(24, 16, (a, b) => Ring(a, .5f * Mathf.Sin(b * Mathf.PI), -.5f * Mathf.Cos(b * Mathf.PI))); break;
        case PrimitiveType.Capsule: Grid(24, 16, (a, b) => { float p = b * Mathf.PI; return Ring(a, .5f * Mathf.Sin(p), -.5f * Mathf.Cos(p) + (b < .5f ? -.5f : .5f)); }); break;
        case PrimitiveType.Cylinder:
          Grid(24, 1, (a, b) => Ring(a, .5f, b * 2 - 1));
          Grid(24, 1, (a, b) => Ring(a, .5f * b, 1)); Grid(24, 1, (a, b) => Ring(a, .5f * (1 - b), -1)); break;
        case PrimitiveType.Cube:
          foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
            Vector3 e1 = n.y != 0 ? Vector3.right : Vector3.up, e2 = Vector3.Cross(n, e1);
            Grid(1, 1, (a, b) => n * .5f + e1 * (a - .5f) + e2 * (b - .5f));
          }
          break;
        case PrimitiveType.Plane: Grid(10, 10, (a, b) => new Vector3(5 - 10 * a, 0, 5 - 10 * b)); break;
        default: Grid(1, 1, (a, b) => new Vector3(a - .5f, b - .5f, 0)); break;
      }
      m = new Mesh { name = type.ToString() }; m.SetVertices(v); m.uvs = uv.ToArray(); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
      return builtIn[type] = m;
    }
  }
  public class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
  }

  // Property values kept by name, shared by Material and MaterialPropertyBlock.
  internal sealed class PropertyStore {
    readonly Dictionary<string, object> v = new Dictionary<string, object>();
    public void Set(string n, object x) => v[n] = x;
    public T Get<T>(string n, T d) => v.TryGetValue(n, out var x) && x is T t ? t : d;
    public bool Has(string n) => v.ContainsKey(n);
    public void Clear() => v.Clear();
    public void CopyFrom(PropertyStore o) { foreach (var kv in o.v) v[kv.Key] = kv.Value; }
  }
  public class Material : Object {
    internal readonly PropertyStore values = new PropertyStore();
    readonly HashSet<string> keywords = new HashSet<string>();
    internal Renderer owner;
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    public Material(Shader shader) { this.shader = shader; }
    // The built-in material CreatePrimitive gives its renderer (shared, like Unity's Default-Material).
    internal static readonly Material DefaultPrimitive = new Material(Shader.Find("Standard")) { name = "Default-Material" };
    public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; values.CopyFrom(source.values); keywords.UnionWith(source.keywords); }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => values.Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => values.Get("_MainTex_ST", Vector2.one); set => values.Set("_MainTex_ST", value); }
    public void SetFloat(string name, float value) => values.Set(name, value);
    public void SetInt(string name, int value) => values.Set(name, (float)value);
    public void SetColor(string name, Color value) => values.Set(name, value);
    public void SetTexture(string name, Texture value) => values.Set(name, value);
    public Color GetColor(string name) => values.Get(name, name == "_Color" ? Color.white : default(Color));
    // The stand-in's shaders declare every property, so a material answers for any name once it
    // has a shader (and always for what it was given).
    public bool HasProperty(string name) => shader != null || values.Has(name);
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
  }
  public sealed class MaterialPropertyBlock {
    internal readonly PropertyStore values = new PropertyStore();
    public void SetFloat(string name, float value) => values.Set(name, value);
    public void SetColor(string name, Color value) => values.Set(name, value);
    public void SetTexture(string name, Texture value) => values.Set(name, value);
  }
  public sealed class Shader : Object {
    static readonly Dictionary<string, Shader> named = new Dictionary<string, Shader>();
    /// <summary>
    /// Find never gives null here: an unknown name makes a new shader under that name, while Unity
    /// returns null when no such shader exists.
    /// </summary>
    public static Shader Find(string name) { if (!named.TryGetValue(name, out var s) || !s) named[name] = s = new Shader { name = name }; return s; }
  }

  public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum FilterMode { Bilinear = 1, Trilinear = 2 }
  public class Texture : Object {
    internal int w, h;
    public virtual int width => w;
    public virtual int height => h;
    public TextureWrapMode wrapModeU { get; set; }
    public TextureWrapMode wrapModeV { get; set; }
    public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = value; } }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
  }
  public class Texture2D : Texture {
    Color[] px; TextureFormat format;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
    void Resize(int width, int height) { w = width; h = height; px = Enumerable.Repeat(new Color(1, 1, 1, 1), w * h).ToArray(); }
    static Texture2D white;
    public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; } return white; } }
    int Wrap(int c, int n, TextureWrapMode m) => m == TextureWrapMode.Clamp ? Math.Max(0, Math.Min(n - 1, c)) : ((c % n) + n) % n;
    public Color GetPixel(int x, int y) => px[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Kept(color); }
    public void SetPixels(Color[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < px.Length; i++) px[i] = Kept(colors[i]); }
    /// <summary>
    /// Empty here, since the stored pixels are what GetPixel and EncodeToJPG read; Unity's Apply
    /// uploads them to the GPU and rebuilds mipmaps, and nothing drawn shows them until then.
    /// </summary>
    public void Apply(bool updateMipmaps = true) {}
    Color Kept(Color c) => format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1) : c;
    // ReadPixels copies from the active render target; the stand-in's cameras draw nothing, so it
    // reads the cleared target: opaque black.
    public void ReadPixels(Rect source, int destX, int destY) {
      var black = new Color(0, 0, 0, 1); int x0 = Math.Max(0, destX), x1 = Math.Min(w, destX + (int)source.width);
      for (int y = Math.Max(0, destY); y < Math.Min(h, destY + (int)source.height); y++) if (x1 > x0) Array.Fill(px, black, y * w + x0, x1 - x0);
    }
    internal byte[] Bytes() { var b = new byte[w * h * 4]; for (int i = 0; i < px.Length; i++) { var c = px[i]; b[i * 4] = B(c.r); b[i * 4 + 1] = B(c.g); b[i * 4 + 2] = B(c.b); b[i * 4 + 3] = B(c.a); } return b; }
    static byte B(float f) => f <= 0 ? (byte)0 : f >= 1 ? (byte)255 : (byte)Math.Round(f * 255);
    internal bool Load(byte[] data) {
      var rgba = ImageCodec.DecodePng(data, out int iw, out int ih); if (rgba == null) return false;
      Resize(iw, ih); for (int i = 0; i < px.Length; i++) px[i] = new Color(rgba[i * 4] / 255f, rgba[i * 4 + 1] / 255f, rgba[i * 4 + 2] / 255f, rgba[i * 4 + 3] / 255f);
      return true;
    }
    public bool LoadImage(byte[] data) => Load(data);
    public byte[] EncodeToJPG(int quality) => ImageCodec.EncodeJpg(Bytes(), w, h, quality);
  }
  public static class ImageConversion {
    public static bool LoadImage(Texture2D tex, byte[] data) => tex.Load(data);
  }
  public class RenderTexture : Texture {
    public static RenderTexture active { get; set; }
    internal int depth;
    public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; }
  }
  public class Sprite : Object {
    internal Rect rect; internal Vector2 pivot;
    public Texture2D texture { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
  }

  [Flags] public enum DepthTextureMode { Depth = 1 }
  public class Camera : Behaviour {
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = .3f;
    public RenderTexture targetTexture { get; set; }
    public DepthTextureMode depthTextureMode { get; set; }
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    // The first enabled camera tagged MainCamera, as Unity finds it.
    public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    /// <summary>
    /// Draws nothing, so targetTexture gets no image; Unity renders the camera's view into its
    /// target here.
    /// </summary>
    public void Render() {}
    // Perspective projection: x, y in 0..1 across the view, z the distance in front of the camera.
    public Vector3 WorldToViewportPoint(Vector3 position) {
      var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
      float t = (float)Math.Tan(fieldOfView * Math.PI / 360), aspect = pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;
      return new Vector3(.5f + .5f * p.x / (p.z * t * aspect), .5f + .5f * p.y / (p.z * t), p.z);
    }
  }
  public enum LightType { Directional = 1, Point = 2 }
  public enum LightShadows { None }
  public class Light : Behaviour {
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
  }

  public struct Resolution {
    public int width, height, refreshRate;
    public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
  }
  public enum FullScreenMode { FullScreenWindow = 1 }
  public static class Screen {
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    /// <summary>
    /// Fixed at 1920 x 1080 at 60 Hz and unchanged by SetResolution; Unity reports the display's
    /// own current mode.
    /// </summary>
    public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    /// <summary>
    /// The refresh rate is ignored here; Unity uses it as the preferred rate for full screen.
    /// </summary>
    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
  }
  public static class QualitySettings {
    public static int vSyncCount { get; set; } = 1;
    /// <summary>
    /// Always 0 in this stub; Unity returns the index of the active quality level from the
    /// project's quality settings.
    /// </summary>
    public static int GetQualityLevel() => 0;
  }
  public static class RenderSettings {
    public static float ambientIntensity { get; set; } = 1f;
  }
  // The screen shows nothing, so a capture is a blank (opaque black) image of the screen's size.
  public static class ScreenCapture {
    /// <summary>
    /// The file is written during this call here; Unity takes the capture at the end of the current
    /// frame, from what was actually drawn.
    /// </summary>
    public static void CaptureScreenshot(string filename) {
      var b = new byte[Screen.width * Screen.height * 4]; for (int i = 3; i < b.Length; i += 4) b[i] = 255;
      var dir = Path.GetDirectoryName(Path.GetFullPath(filename)); Directory.CreateDirectory(dir);
      File.WriteAllBytes(filename, ImageCodec.EncodePng(b, Screen.width, Screen.height));
    }
    public static Texture2D CaptureScreenshotAsTexture() { var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false); t.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0); return t; }
  }

  // Unity's own names and values for the keys a player can bind: the digits, the letters, F1-F12.
  public enum KeyCode {
    None = 0, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
  }
}
namespace UnityEngine.Rendering {
  public enum ShadowCastingMode { Off, On }
  public enum IndexFormat { UInt32 = 1 }
  public enum CullMode { Off = 0, Back = 2 }
  public enum CompareFunction { LessEqual = 4 }
  public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
namespace UnityEngine.Playables { static class NamespaceOnly {} }
namespace Unity.Profiling {
  public enum ProfilerCategory { Any }
  public enum ProfilerRecorderOptions { Default }
  // The stand-in has no profiler: a recorder is never valid and holds no samples.
  public struct ProfilerRecorder : System.IDisposable {
    public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => new ProfilerRecorder();
    public bool Valid => false;
    public int Count => 0;
    public long LastValue => 0;
    public void Dispose() {}
  }
}
