/*
 * Stand-in for UnityEngine's rendering side (meshes, materials, shaders, textures, renderers,
 * lights, UnityEngine.Rendering): only the members the mod calls. Nothing is drawn; meshes and
 * textures keep the data the mod writes so it can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine {
  public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
  public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
  public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
  public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
  [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
  public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
  public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

  // A CPU copy of GPU buffer bytes (vertex or index data).
  public class GraphicsBuffer : IDisposable {
    internal byte[] _data;
    internal GraphicsBuffer(byte[] data, int count, int stride) { _data = data; this.count = count; this.stride = stride; }
    public int count { get; }
    public int stride { get; }
    // Copies count*elemSize bytes into the Il2Cpp array at data (header of four pointer-sized fields, then elements).
    public void InternalGetData(Il2CppSystem.Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count, int elemSize) {
      if (_data == null) throw new ObjectDisposedException("GraphicsBuffer");
      int n = count * elemSize, src = graphicsBufferStartIndex * elemSize;
      if (src < 0 || n < 0 || src + n > _data.Length) throw new ArgumentException("Bad indices/count arguments (managedBufferStartIndex:" + managedBufferStartIndex + " graphicsBufferStartIndex:" + graphicsBufferStartIndex + " count:" + count + ")");
      Marshal.Copy(_data, src, data.Pointer + 4 * IntPtr.Size + managedBufferStartIndex * elemSize, n);
    }
    public void Dispose() { _data = null; }
    public void Release() { _data = null; }
  }

  public class Renderer : Component {
    internal Material[] _mats = new Material[0];
    internal bool[] _inst = new bool[0];
    public bool enabled { get; set; } = true;
    public bool isPartOfStaticBatch { get; internal set; }
    public int subMeshStartIndex { get; internal set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public int lightmapIndex { get; set; } = -1;
    public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
    public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    public Material sharedMaterial {
      get => _mats.Length > 0 ? _mats[0] : null;
      set { if (_mats.Length == 0) { _mats = new[] { value }; _inst = new bool[1]; } else { _mats = (Material[])_mats.Clone(); _mats[0] = value; _inst = (bool[])_inst.Clone(); _inst[0] = false; } }
    }
    public Il2CppReferenceArray<Material> sharedMaterials {
      get => (Material[])_mats.Clone();
      set { _mats = value == null ? new Material[0] : value.ToManaged(); _inst = new bool[_mats.Length]; }
    }
    // Like Unity: the first access gives this renderer its own copies of its materials.
    public Material material { get { Instance(0); return sharedMaterial; } set => sharedMaterial = value; }
    public Il2CppReferenceArray<Material> materials {
      get { for (int i = 0; i < _mats.Length; i++) Instance(i); return (Material[])_mats.Clone(); }
      set { sharedMaterials = value; }
    }
    void Instance(int i) {
      if (i >= _mats.Length || _inst[i] || _mats[i] == null) return;
      _mats = (Material[])_mats.Clone(); _inst = (bool[])_inst.Clone();
      _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" }; _inst[i] = true;
    }
    internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    // World-space box around the mesh bounds corners.
    public Bounds bounds {
      get {
        var m = BoundsMesh; var t = transform;
        if (m == null || m.vertexCount == 0) return new Bounds(t.position, Vector3.zero);
        var mb = m.bounds; var mat = t.localToWorldMatrix;
        var res = new Bounds(mat.MultiplyPoint3x4(mb.min), Vector3.zero);
        for (int i = 1; i < 8; i++)
          res.Encapsulate(mat.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mb.max.x : mb.min.x, (i & 2) != 0 ? mb.max.y : mb.min.y, (i & 4) != 0 ? mb.max.z : mb.min.z)));
        return res;
      }
    }
  }
  public class MeshRenderer : Renderer { }
  public class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh { get; set; }
    internal override Mesh BoundsMesh => sharedMesh;
    // No bones here: the pose is the bind pose, so baking copies the mesh (scaled by the transform when useScale).
    public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
    public void BakeMesh(Mesh mesh, bool useScale) {
      if (mesh == null) throw new ArgumentNullException(nameof(mesh));
      var s = sharedMesh; if (s == null) return;
      mesh.CopyFrom(s);
      if (useScale) {
        var sc = transform.lossyScale;
        var v = s._v.Select(p => Vector3.Scale(p, sc)).ToArray();
        mesh._v = v; mesh.RecalculateBounds();
      }
    }
  }
  public class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
  }

  public class Mesh : Object {
    internal Vector3[] _v = new Vector3[0], _n = new Vector3[0];
    internal Vector4[] _t = new Vector4[0];
    internal Color[] _c = new Color[0];
    internal Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
    internal int[][] _sub = { new int[0] };
    internal int[] _baseV = { 0 };
    internal MeshTopology[] _topo = { MeshTopology.Triangles };
    IndexFormat _if = IndexFormat.UInt16;
    public Mesh() { }
    internal void CopyFrom(Mesh s) {
      _v = s._v; _n = s._n; _t = s._t; _c = s._c; _uv = s._uv; _uv2 = s._uv2;
      _sub = (int[][])s._sub.Clone(); _baseV = (int[])s._baseV.Clone(); _topo = (MeshTopology[])s._topo.Clone();
      _if = s._if; bounds = s.bounds;
    }
    public bool isReadable { get; internal set; } = true;
    public int vertexCount => _v.Length;
    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get => _if; set => _if = value; }
    // Unity rejects more than 65535 vertices with 16-bit indices and attribute arrays of the wrong length.
    public Il2CppStructArray<Vector3> vertices {
      get => (Vector3[])_v.Clone();
      set {
        var a = value?.ToManaged() ?? new Vector3[0];
        if (a.Length > 65535 && _if == IndexFormat.UInt16) { Console.Error.WriteLine("Mesh.vertices is too large. A mesh may not have more than 65535 vertices."); return; }
        _v = a;
      }
    }
    T[] Attr<T>(Il2CppArrayBase<T> value, string what) {
      var a = value?.ToManaged() ?? new T[0];
      if (a.Length != 0 && a.Length != _v.Length) { Console.Error.WriteLine("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return null; }
      return a;
    }
    public Il2CppStructArray<Vector3> normals { get => (Vector3[])_n.Clone(); set => _n = Attr(value, "normals") ?? _n; }
    public Il2CppStructArray<Vector4> tangents { get => (Vector4[])_t.Clone(); set => _t = Attr(value, "tangents") ?? _t; }
    public Il2CppStructArray<Color> colors { get => (Color[])_c.Clone(); set => _c = Attr(value, "colors") ?? _c; }
    public Il2CppStructArray<Vector2> uv { get => (Vector2[])_uv.Clone(); set => _uv = Attr(value, "uv") ?? _uv; }
    public Il2CppStructArray<Vector2> uv2 { get => (Vector2[])_uv2.Clone(); set => _uv2 = Attr(value, "uv2") ?? _uv2; }
    public int subMeshCount {
      get => _sub.Length;
      set {
        if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
        int old = _sub.Length;
        Array.Resize(ref _sub, value); Array.Resize(ref _baseV, value); Array.Resize(ref _topo, value);
        for (int i = old; i < value; i++) _sub[i] = new int[0];
      }
    }
    public Il2CppStructArray<int> triangles {
      get { var l = new List<int>(); for (int i = 0; i < _sub.Length; i++) if (_topo[i] == MeshTopology.Triangles) l.AddRange(_sub[i].Select(x => x + _baseV[i])); return l.ToArray(); }
      set { var a = value?.ToManaged() ?? new int[0]; if (!CheckTris(a, 0)) return; _sub = new[] { a }; _baseV = new[] { 0 }; _topo = new[] { MeshTopology.Triangles }; RecalculateBounds(); }
    }
    bool CheckTris(int[] a, int baseVertex) {
      if (a.Length % 3 != 0) { Console.Error.WriteLine("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
      foreach (var i in a) if (i + baseVertex < 0 || i + baseVertex >= _v.Length) { Console.Error.WriteLine("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
      return true;
    }
    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds, int baseVertex) {
      if (submesh < 0 || submesh >= _sub.Length) { Console.Error.WriteLine("Failed setting triangles. Submesh index is out of bounds."); return; }
      var a = triangles?.ToManaged() ?? new int[0];
      if (!CheckTris(a, baseVertex)) return;
      _sub = (int[][])_sub.Clone(); _baseV = (int[])_baseV.Clone(); _topo = (MeshTopology[])_topo.Clone();
      _sub[submesh] = a; _baseV[submesh] = baseVertex; _topo[submesh] = MeshTopology.Triangles;
      if (calculateBounds) RecalculateBounds();
    }
    public Il2CppStructArray<int> GetTriangles(int submesh) {
      if (submesh < 0 || submesh >= _sub.Length) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
      if (_topo[submesh] != MeshTopology.Triangles) return new int[0];
      int b = _baseV[submesh]; return _sub[submesh].Select(x => x + b).ToArray();
    }
    public SubMeshDescriptor GetSubMesh(int index) {
      if (index < 0 || index >= _sub.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
      int start = 0; for (int i = 0; i < index; i++) start += _sub[i].Length;
      var d = new SubMeshDescriptor(start, _sub[index].Length, _topo[index]) { baseVertex = _baseV[index] };
      if (_sub[index].Length > 0) {
        int mn = _sub[index].Min() + d.baseVertex, mx = _sub[index].Max() + d.baseVertex;
        d.firstVertex = mn; d.vertexCount = mx - mn + 1;
        var bb = new Bounds(_v[mn], Vector3.zero); foreach (var i in _sub[index]) bb.Encapsulate(_v[i + d.baseVertex]);
        d.bounds = bb;
      }
      return d;
    }
    public void RecalculateBounds() {
      if (_v.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
      var b = new Bounds(_v[0], Vector3.zero); foreach (var p in _v) b.Encapsulate(p); bounds = b;
    }
    // Area-weighted face normals summed per vertex.
    public void RecalculateNormals() {
      var n = new Vector3[_v.Length];
      for (int s = 0; s < _sub.Length; s++) {
        if (_topo[s] != MeshTopology.Triangles) continue;
        var t = _sub[s]; int b = _baseV[s];
        for (int i = 0; i + 2 < t.Length; i += 3) {
          int a = t[i] + b, c1 = t[i + 1] + b, c2 = t[i + 2] + b;
          var f = Vector3.Cross(_v[c1] - _v[a], _v[c2] - _v[a]);
          n[a] += f; n[c1] += f; n[c2] += f;
        }
      }
      for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
      _n = n;
    }

    // Vertex layout as Unity builds it for script-set meshes: one interleaved Float32 stream in
    // attribute order (Position, Normal, Tangent, Color, TexCoord0, TexCoord1).
    int Dim(VertexAttribute a) {
      switch (a) {
        case VertexAttribute.Position: return _v.Length > 0 ? 3 : 0;
        case VertexAttribute.Normal: return _n.Length > 0 && _n.Length == _v.Length ? 3 : 0;
        case VertexAttribute.Tangent: return _t.Length > 0 && _t.Length == _v.Length ? 4 : 0;
        case VertexAttribute.Color: return _c.Length > 0 && _c.Length == _v.Length ? 4 : 0;
        case VertexAttribute.TexCoord0: return _uv.Length > 0 && _uv.Length == _v.Length ? 2 : 0;
        case VertexAttribute.TexCoord1: return _uv2.Length > 0 && _uv2.Length == _v.Length ? 2 : 0;
        default: return 0;
      }
    }
    static readonly VertexAttribute[] Order = { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color, VertexAttribute.TexCoord0, VertexAttribute.TexCoord1 };
    public bool HasVertexAttribute(VertexAttribute attr) => Dim(attr) > 0;
    public int GetVertexAttributeDimension(VertexAttribute attr) => Dim(attr);
    public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
    public int GetVertexAttributeStream(VertexAttribute attr) => Dim(attr) > 0 ? 0 : -1;
    public int GetVertexAttributeOffset(VertexAttribute attr) {
      if (Dim(attr) == 0) return -1;
      int off = 0; foreach (var a in Order) { if (a == attr) return off; off += Dim(a) * 4; }
      return -1;
    }
    public int vertexBufferCount => _v.Length > 0 ? 1 : 0;
    public int GetVertexBufferStride(int stream) => stream == 0 ? Order.Sum(a => Dim(a)) * 4 : 0;
    public GraphicsBuffer GetVertexBufferImpl(int index) {
      if (index < 0 || index >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(index), "Specified vertex buffer index is out of range");
      int stride = GetVertexBufferStride(0); var data = new byte[stride * _v.Length];
      var w = new BinaryWriter(new MemoryStream(data));
      for (int i = 0; i < _v.Length; i++) {
        w.Write(_v[i].x); w.Write(_v[i].y); w.Write(_v[i].z);
        if (Dim(VertexAttribute.Normal) > 0) { w.Write(_n[i].x); w.Write(_n[i].y); w.Write(_n[i].z); }
        if (Dim(VertexAttribute.Tangent) > 0) { w.Write(_t[i].x); w.Write(_t[i].y); w.Write(_t[i].z); w.Write(_t[i].w); }
        if (Dim(VertexAttribute.Color) > 0) { w.Write(_c[i].r); w.Write(_c[i].g); w.Write(_c[i].b); w.Write(_c[i].a); }
        if (Dim(VertexAttribute.TexCoord0) > 0) { w.Write(_uv[i].x); w.Write(_uv[i].y); }
        if (Dim(VertexAttribute.TexCoord1) > 0) { w.Write(_uv2[i].x); w.Write(_uv2[i].y); }
      }
      return new GraphicsBuffer(data, _v.Length, stride);
    }
    // Submeshes back to back, as stored (without baseVertex), 16- or 32-bit by indexFormat.
    public GraphicsBuffer GetIndexBufferImpl() {
      int sz = _if == IndexFormat.UInt32 ? 4 : 2; var all = _sub.SelectMany(s => s).ToArray();
      var data = new byte[all.Length * sz];
      for (int i = 0; i < all.Length; i++) { if (sz == 4) BitConverter.TryWriteBytes(new Span<byte>(data, i * 4, 4), all[i]); else BitConverter.TryWriteBytes(new Span<byte>(data, i * 2, 2), (ushort)all[i]); }
      return new GraphicsBuffer(data, all.Length, sz);
    }
  }

  public class Shader : Object {
    static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
    internal HashSet<string> _props = new HashSet<string>();
    public int renderQueue { get; internal set; } = 2000;
    static readonly string[] LitProps = { "_WorkflowMode", "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecColor", "_SpecGlossMap", "_SpecularHighlights", "_EnvironmentReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMapScale", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_ClearCoatMask", "_ClearCoatSmoothness", "_Surface", "_Blend", "_Cull", "_AlphaClip", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_BlendModePreserveSpecular", "_AlphaToMask", "_ReceiveShadows", "_QueueOffset", "_MainTex", "_Color", "_GlossMapScale", "_Glossiness", "_GlossyReflections" };
    static readonly string[] UnlitProps = { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_Cull", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_QueueOffset", "_MainTex", "_Color" };
    static readonly string[] StandardProps = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
    // Any name resolves (the game ships its shaders); the built-in URP/Standard names declare their real property lists.
    public static Shader Find(string name) {
      if (string.IsNullOrEmpty(name)) return null;
      if (_byName.TryGetValue(name, out var s) && s) return s;
      // Unity's Shader.Find returns null for a name it cannot find. This stub instead makes and
      // caches a new shader for any non-empty name, and that shader has no properties unless the
      // name matches one of the lists above.
      s = new Shader { name = name };
      var props = name.StartsWith("Universal Render Pipeline/Lit") || name.StartsWith("Universal Render Pipeline/Simple Lit") || name.StartsWith("Universal Render Pipeline/Complex Lit") ? LitProps
        : name.StartsWith("Universal Render Pipeline/Unlit") ? UnlitProps : name == "Standard" ? StandardProps : new string[0];
      foreach (var p in props) s._props.Add(p);
      return _byName[name] = s;
    }
  }

  public class Material : Object {
    // Property storage is shared with clones until written (copy on write).
    Dictionary<string, object> _p = new Dictionary<string, object>();
    HashSet<string> _kw = new HashSet<string>();
    Dictionary<string, string> _tags = new Dictionary<string, string>();
    object _owner;
    int _queue = -1;
    public Material(Shader shader) { if (shader == null) throw new ArgumentNullException(nameof(shader)); this.shader = shader; _owner = this; }
    public Material(Material source) {
      if (source == null) throw new ArgumentNullException(nameof(source));
      shader = source.shader; name = source.name; _queue = source._queue; globalIlluminationFlags = source.globalIlluminationFlags;
      _p = new Dictionary<string, object>(source._p); _kw = new HashSet<string>(source._kw); _tags = new Dictionary<string, string>(source._tags); _owner = this;
    }
    void Own() {
      if (ReferenceEquals(_owner, this)) return;
      _p = new Dictionary<string, object>(_p); _kw = new HashSet<string>(_kw); _tags = new Dictionary<string, string>(_tags); _owner = this;
    }
    public Shader shader { get; set; }
    public int renderQueue { get => _queue >= 0 ? _queue : shader?.renderQueue ?? 2000; set => _queue = value; }
    public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
    public bool HasProperty(string name) => shader != null && shader._props.Contains(name);
    string MainColorName => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
    string MainTexName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
    public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
    public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
    public Vector2 mainTextureScale { get => GetTextureScale(MainTexName); set => SetTextureScale(MainTexName, value); }
    public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexName); set => SetTextureOffset(MainTexName, value); }
    T Get<T>(string key, T def) => _p.TryGetValue(key, out var v) && v is T t ? t : def;
    void Set(string key, object v) { Own(); _p[key] = v; }
    public void SetFloat(string name, float value) => Set("f:" + name, value);
    public float GetFloat(string name) => Get("f:" + name, 0f);
    public void SetInt(string name, int value) => Set("f:" + name, (float)value);
    public int GetInt(string name) => (int)GetFloat(name);
    public void SetColor(string name, Color value) => Set("c:" + name, value);
    public Color GetColor(string name) => Get("c:" + name, Color.white);
    public void SetVector(string name, Vector4 value) => Set("c:" + name, (Color)value);
    public Vector4 GetVector(string name) => GetColor(name);
    public void SetTexture(string name, Texture value) => Set("t:" + name, value);
    public Texture GetTexture(string name) { var t = Get<Texture>("t:" + name, null); return t ? t : null; }
    public void SetTextureScale(string name, Vector2 value) => Set("s:" + name, value);
    public Vector2 GetTextureScale(string name) => Get("s:" + name, Vector2.one);
    public void SetTextureOffset(string name, Vector2 value) => Set("o:" + name, value);
    public Vector2 GetTextureOffset(string name) => Get("o:" + name, Vector2.zero);
    public void EnableKeyword(string keyword) { Own(); _kw.Add(keyword); }
    public void DisableKeyword(string keyword) { Own(); _kw.Remove(keyword); }
    public bool IsKeywordEnabled(string keyword) => _kw.Contains(keyword);
    public void SetOverrideTag(string tag, string val) { Own(); if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val; }
    /// <summary>
    /// searchFallbacks is ignored, and only tags set through SetOverrideTag are read. Unity also
    /// returns tags declared by the shader itself, so a shader-defined tag comes back as an empty
    /// string here.
    /// </summary>
    public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";
  }

  public class Texture : Object {
    internal int _w, _h;
    public virtual int width { get => _w; set => _w = value; }
    public virtual int height { get => _h; set => _h = value; }
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
  }
  public class Texture2D : Texture {
    internal Color32[] _px;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
      _w = width; _h = height; format = textureFormat; _px = new Color32[width * height];
      for (int i = 0; i < _px.Length; i++) _px[i] = new Color32(205, 205, 205, 205);
    }
    public TextureFormat format { get; private set; }
    static Texture2D _white;
    public static Texture2D whiteTexture {
      get {
        if (!_white) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) _white._px[i] = new Color32(255, 255, 255, 255); }
        return _white;
      }
    }
    internal void Resize(int w, int h) { _w = w; _h = h; _px = new Color32[w * h]; }
    public Il2CppStructArray<Color32> GetPixels32() => (Color32[])_px.Clone();
    public void SetPixels32(Il2CppStructArray<Color32> colors) {
      var a = colors?.ToManaged() ?? throw new ArgumentNullException(nameof(colors));
      if (a.Length != _px.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available.");
      _px = a;
    }
    /// <summary>
    /// Apply uploads nothing to a GPU in this stub. Pixel writes are already visible through
    /// GetPixels32 without it.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps) { }
    /// <summary>
    /// In Unity, passing true for makeNoLongerReadable drops the CPU copy of the pixels, so later
    /// reads fail. This stub ignores that argument, and the texture stays readable.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    // Copies a rectangle of the active render texture (nothing is drawn, so it holds what it was cleared to).
    public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
      var rt = RenderTexture.active;
      int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
        int tx = destX + x, ty = destY + y, rx = sx + x, ry = sy + y;
        if (tx < 0 || ty < 0 || tx >= _w || ty >= _h) continue;
        _px[ty * _w + tx] = rt != null && rx >= 0 && ry >= 0 && rx < rt.width && ry < rt.height ? rt._px[ry * rt.width + rx] : new Color32(0, 0, 0, 255);
      }
    }
  }
  public class RenderTexture : Texture {
    internal Color32[] _px;
    public RenderTexture(int width, int height, int depth) { _w = width; _h = height; this.depth = depth; _px = new Color32[width * height]; }
    public int depth { get; set; }
    public static RenderTexture active { get; set; }
    public bool IsCreated() => _created;
    bool _created;
    /// <summary>
    /// Unlike Unity, Create allocates nothing here and only sets a flag that IsCreated reports. The
    /// pixel array already exists from the constructor.
    /// </summary>
    public bool Create() { _created = true; return true; }
    public void Release() { _created = false; }
  }
  public class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    /// <summary>
    /// The pivot argument is dropped, and this stub Sprite has no pivot property, while Unity's
    /// Sprite keeps the pivot it was created with.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
  }
  public class Light : Behaviour {
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public LightShadows shadows { get; set; } = LightShadows.None;
  }

  // Decodes PNG (8-bit, non-interlaced, any color type except 16-bit); other data gives false, like a failed load.
  public static class ImageConversion {
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
    /// <summary>
    /// markNonReadable is ignored here, whereas in Unity true leaves the texture unreadable after
    /// loading. Unity also decodes JPG data, which this stub rejects by returning false.
    /// </summary>
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable) {
      if (tex == null) throw new ArgumentNullException(nameof(tex));
      var b = data?.ToManaged(); if (b == null || b.Length < 8) return false;
      try {
        var px = DecodePng(b, out int w, out int h); if (px == null) return false;
        tex.Resize(w, h); tex._px = px; return true;
      } catch (Exception) { return false; }
    }
    static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    static Color32[] DecodePng(byte[] b, out int w, out int h) {
      w = h = 0;
      byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
      for (int i = 0; i < 8; i++) if (b[i] != sig[i]) return null;
      int depth = 0, ct = 0, interlace = 0; var idat = new MemoryStream(); byte[] pal = null, trns = null;
      for (int o = 8; o + 8 <= b.Length;) {
        int len = BE(b, o); string type = System.Text.Encoding.ASCII.GetString(b, o + 4, 4); int d = o + 8;
        if (type == "IHDR") { w = BE(b, d); h = BE(b, d + 4); depth = b[d + 8]; ct = b[d + 9]; interlace = b[d + 12]; }
        else if (type == "PLTE") pal = b.Skip(d).Take(len).ToArray();
        else if (type == "tRNS") trns = b.Skip(d).Take(len).ToArray();
        else if (type == "IDAT") idat.Write(b, d, len);
        else if (type == "IEND") break;
        o = d + len + 4;
      }
      if (depth != 8 || interlace != 0 || w <= 0 || h <= 0) return null;
      int ch = ct == 0 ? 1 : ct == 2 ? 3 : ct == 3 ? 1 : ct == 4 ? 2 : ct == 6 ? 4 : 0;
      if (ch == 0) return null;
      idat.Position = 0; var raw = new MemoryStream(); using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
      var r = raw.ToArray(); int stride = w * ch; var cur = new byte[stride]; var prev = new byte[stride];
      var px = new Color32[w * h];
      for (int y = 0; y < h; y++) {
        int f = r[y * (stride + 1)]; Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
        for (int i = 0; i < stride; i++) {
          int a = i >= ch ? cur[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
          int v = f == 1 ? a : f == 2 ? up : f == 3 ? (a + up) / 2 : f == 4 ? Paeth(a, up, c) : 0;
          cur[i] = (byte)(cur[i] + v);
        }
        // PNG rows run top to bottom; Unity's pixel rows run bottom to top.
        int row = (h - 1 - y) * w;
        for (int x = 0; x < w; x++) {
          int p = x * ch; byte R, G, B, A = 255;
          switch (ct) {
            case 0: R = G = B = cur[p]; break;
            case 2: R = cur[p]; G = cur[p + 1]; B = cur[p + 2]; break;
            case 3: int k = cur[p]; R = pal[k * 3]; G = pal[k * 3 + 1]; B = pal[k * 3 + 2]; if (trns != null && k < trns.Length) A = trns[k]; break;
            case 4: R = G = B = cur[p]; A = cur[p + 1]; break;
            default: R = cur[p]; G = cur[p + 1]; B = cur[p + 2]; A = cur[p + 3]; break;
          }
          px[row + x] = new Color32(R, G, B, A);
        }
        var t = prev; prev = cur; cur = t;
      }
      return px;
    }
    static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
  }
}
namespace UnityEngine.Rendering {
  public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11, BlendWeight = 12, BlendIndices = 13 }
  public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }
  public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
  public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
  public enum CullMode { Off = 0, Front = 1, Back = 2 }
  public struct SubMeshDescriptor {
    public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
    public int indexStart { get; set; }
    public int indexCount { get; set; }
    public MeshTopology topology { get; set; }
    public int baseVertex { get; set; }
    public int firstVertex { get; set; }
    public int vertexCount { get; set; }
    public Bounds bounds { get; set; }
  }
}
