/*
 * Stand-in for UnityEngine's scene model (objects, game objects, components, transforms,
 * cameras, colliders, physics, scenes): only the members the mod calls, with real state.
 * Objects live in scenes (roots + children); transforms compose local TRS into world space;
 * Destroy takes effect immediately; physics queries test the enabled colliders of active
 * objects (boxes as oriented boxes, spheres and capsules exactly, meshes by triangles).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
  [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

  public class Object : Il2CppObjectBase {
    static int _nextId;
    static readonly Dictionary<int, Object> _live = new Dictionary<int, Object>();
    internal int _id;
    internal bool _destroyed;
    string _name = "";

    public Object() { Register(); }
    void Register() { _id = ++_nextId; _destroyed = false; _live[_id] = this; }
    internal static Object ById(int id) => id != 0 && _live.TryGetValue(id, out var o) ? o : null;
    internal static IEnumerable<Object> AllLive() => _live.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public int GetInstanceID() => _id;
    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && _destroyed);
    public override int GetHashCode() => _id;

    // Unity's "fake null": a destroyed object compares equal to null.
    static bool Dead(Object o) => o is null || o._destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    /// <summary>
    /// Unlike Unity, where Destroy waits until the end of the current frame, both Destroy and
    /// DestroyImmediate remove the object at once here, so it compares equal to null right after
    /// the call.
    /// </summary>
    public static void Destroy(Object obj) => Kill(obj);
    public static void DestroyImmediate(Object obj) => Kill(obj);
    public static void DontDestroyOnLoad(Object target) {
      var go = target as GameObject ?? (target as Component)?.gameObject;
      if (go == null) return;
      var root = go.transform.root.gameObject;
      root.MoveToScene(SceneManager.DdolScene);
    }

    internal static void Kill(Object o) {
      if (Dead(o)) return;
      switch (o) {
        case GameObject g:
          foreach (var ch in g.transform._children.ToList()) Kill(ch.gameObject);
          g.transform.Detach();
          foreach (var c in g._comps) c.MarkDead();
          g._comps.Clear();
          g.MarkDead();
          break;
        case Transform _:
          // Unity refuses to destroy a Transform on its own; destroy the GameObject instead.
          break;
        case Component c:
          c.gameObject?._comps.Remove(c);
          c.MarkDead();
          break;
        default:
          o.MarkDead();
          break;
      }
    }
    internal void MarkDead() { _destroyed = true; _live.Remove(_id); }

    // A field-for-field copy that is a new object (new id, new handle).
    internal Object CloneRaw() {
      var o = (Object)MemberwiseClone();
      o.SetPointer(IntPtr.Zero);
      o.Register();
      return o;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false);

    static Object CloneObject(Object original, Transform parent, bool worldStays) {
      if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
      if (original is GameObject g) return CloneGameObject(g, parent, worldStays);
      if (original is Component c) {
        var map = new Dictionary<Object, Object>();
        CloneGameObject(c.gameObject, parent, worldStays, map);
        return map[c];
      }
      var copy = original.CloneRaw();
      copy.name = original.name + "(Clone)";
      CopyFields(copy, new Dictionary<Object, Object>());
      return copy;
    }

    static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Dictionary<Object, Object> map = null) {
      map ??= new Dictionary<Object, Object>();
      var st = src.transform;
      var clone = CloneTree(src, map);
      clone.name = src.name + "(Clone)";
      // The copy starts as a root of the active scene at the original's world pose.
      var ct = clone.transform;
      ct._lp = st.position; ct._lr = st.rotation; ct._ls = st.lossyScale;
      clone._scene = null;
      clone.MoveToScene(SceneManager.ActiveData);
      foreach (var kv in map) if (kv.Value is Component comp && !(comp is Transform)) CopyFields(comp, map);
      if (parent != null) ct.SetParent(parent, worldStays);
      return clone;
    }

    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map) {
      var g = (GameObject)src.CloneRaw();
      map[src] = g;
      g._comps = new List<Component>();
      foreach (var c in src._comps) {
        var cc = (Component)c.CloneRaw();
        cc._go = g;
        g._comps.Add(cc);
        map[c] = cc;
      }
      var t = (Transform)map[src.transform];
      g._transform = t;
      t._parent = null;
      t._children = new List<Transform>();
      foreach (var ch in src.transform._children) {
        var cg = CloneTree(ch.gameObject, map);
        cg.transform._parent = t;
        t._children.Add(cg.transform);
      }
      return g;
    }

    // Like Unity's serialization copy: arrays and lists are copied, and references to objects
    // inside the copied hierarchy point at their copies.
    static readonly HashSet<Type> OwnTypes = new HashSet<Type> { typeof(Object), typeof(GameObject), typeof(Component), typeof(Transform), typeof(Il2CppObjectBase) };
    static void CopyFields(Object o, Dictionary<Object, Object> map) {
      for (var t = o.GetType(); t != null && !OwnTypes.Contains(t); t = t.BaseType) {
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if (f.IsInitOnly && f.FieldType.IsValueType) continue;
          var v = f.GetValue(o);
          if (v == null || v is string) continue;
          if (v is Object uo) { if (map.TryGetValue(uo, out var m)) f.SetValue(o, m); continue; }
          if (v is Array arr) {
            var a2 = (Array)arr.Clone();
            if (!arr.GetType().GetElementType().IsValueType)
              for (int i = 0; i < a2.Length; i++) if (a2.GetValue(i) is Object e && map.TryGetValue(e, out var m)) a2.SetValue(m, i);
            f.SetValue(o, a2);
            continue;
          }
          var vt = v.GetType();
          // Unity events: the copy starts with no runtime listeners (Unity copies only persistent ones).
          if (IsUnityEvent(vt)) { f.SetValue(o, Activator.CreateInstance(vt)); continue; }
          if (vt.IsGenericType && (vt.GetGenericTypeDefinition() == typeof(List<>) || vt.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>))) {
            object l2 = Activator.CreateInstance(vt);
            var add = vt.GetMethod("Add");
            foreach (var e in (IEnumerable)v) add.Invoke(l2, new[] { e is Object eo && map.TryGetValue(eo, out var m) ? m : e });
            f.SetValue(o, l2);
          }
        }
      }
    }

    static bool IsUnityEvent(Type t) {
      for (; t != null; t = t.BaseType) if (t.Namespace == "UnityEngine.Events" && t.Name.StartsWith("UnityEvent")) return true;
      return false;
    }

    public static T FindObjectOfType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();

    // Scene objects come from the loaded scenes in hierarchy order; other kinds (meshes, materials,
    // fonts...) from every live object.
    internal static IEnumerable<T> FindAll<T>(bool includeInactive) {
      if (typeof(GameObject).IsAssignableFrom(typeof(T)) || typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object) || typeof(T).IsInterface) {
        foreach (var g in SceneManager.AllSceneObjects()) {
          if (!includeInactive && !g.activeInHierarchy) continue;
          if (g is T gt) yield return gt;
          foreach (var c in g._comps.ToList()) if (c is T ct) yield return ct;
        }
        if (typeof(T) != typeof(Object)) yield break;
      }
      foreach (var o in AllLive()) if (!(o is GameObject) && !(o is Component) && o is T t) yield return t;
    }
  }

  public class GameObject : Object {
    internal List<Component> _comps = new List<Component>();
    internal Transform _transform;
    internal SceneData _scene;
    bool _active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) {
      this.name = name;
      _transform = new Transform();
      _transform._go = this;
      _comps.Add(_transform);
      MoveToScene(SceneManager.ActiveData);
    }

    public Transform transform => _transform;
    public Scene scene => new Scene(_scene);
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes: Unity would also run OnEnable or OnDisable on the object's scripts,
    /// and this stub calls neither.
    /// </summary>
    public void SetActive(bool value) { _active = value; }

    // Sets the scene of this object and its descendants; roots are listed in their scene.
    internal void MoveToScene(SceneData s) {
      if (_transform._parent == null) { _scene?.roots.Remove(this); s.roots.Add(this); }
      SetSceneDeep(s);
    }
    internal void SetSceneDeep(SceneData s) {
      _scene = s;
      foreach (var ch in _transform._children) ch.gameObject.SetSceneDeep(s);
    }

    public T AddComponent<T>() where T : Component => (T)Add(typeof(T));
    public Component AddComponent(Il2CppSystem.Type componentType) => Add(componentType.SystemType);
    Component Add(Type type) {
      var c = (Component)Activator.CreateInstance(type, true);
      if (c is Transform nt) { ReplaceTransform(nt); return c; }
      c._go = this;
      _comps.Add(c);
      return c;
    }
    // Adding a RectTransform swaps it in for the plain Transform, keeping pose and hierarchy.
    void ReplaceTransform(Transform nt) {
      var old = _transform;
      nt._go = this; nt._lp = old._lp; nt._lr = old._lr; nt._ls = old._ls;
      nt._parent = old._parent; nt._children = old._children;
      foreach (var ch in nt._children) ch._parent = nt;
      if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = nt;
      _comps[_comps.IndexOf(old)] = nt;
      _transform = nt;
      old._children = new List<Transform>(); old._parent = null;
      old.MarkDead();
    }

    public T GetComponent<T>() { foreach (var c in _comps) if (c is T t) return t; return default; }
    public Component GetComponent(Il2CppSystem.Type type) => _comps.FirstOrDefault(c => type.SystemType.IsInstanceOfType(c));
    public Il2CppArrayBase<T> GetComponents<T>() => _comps.OfType<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();
    public T GetComponentInParent<T>() {
      for (var t = _transform; t != null; t = t._parent)
        if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
      return default;
    }
    internal IEnumerable<T> InChildren<T>(bool includeInactive) {
      if (!includeInactive && !activeInHierarchy) yield break;
      foreach (var c in _comps.ToList()) if (c is T t) yield return t;
      foreach (var ch in _transform._children.ToList())
        foreach (var t in ch.gameObject.InChildren<T>(includeInactive)) yield return t;
    }

    // Finds an active object by name, or by a path of names ("a/b/c", "/root/child").
    public static GameObject Find(string name) {
      if (string.IsNullOrEmpty(name)) return null;
      bool rooted = name.StartsWith("/");
      var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length == 0) return null;
      string rest = string.Join("/", parts.Skip(1));
      foreach (var g in SceneManager.AllSceneObjects()) {
        if (g.name != parts[0] || !g.activeInHierarchy || (rooted && g._transform._parent != null)) continue;
        if (parts.Length == 1) return g;
        var t = g._transform.Find(rest);
        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
      }
      return null;
    }

    public static GameObject CreatePrimitive(PrimitiveType type) {
      var go = new GameObject(type.ToString());
      // The built-in mesh, drawn here as the box that holds the shape.
      Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
        : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
      var v = new Vector3[8];
      for (int k = 0; k < 8; k++) v[k] = Vector3.Scale(size, new Vector3((k & 1) - 0.5f, ((k >> 1) & 1) - 0.5f, ((k >> 2) & 1) - 0.5f));
      var mesh = new Mesh { name = type.ToString(), vertices = v };
      mesh.triangles = new[] { 0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4, 2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5 };
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      // A new primitive wears the render pipeline's default lit material, as in the game.
      go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
      switch (type) {
        case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
        case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
        case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
        default: go.AddComponent<MeshCollider>(); break;
      }
      return go;
    }
  }

  public class Component : Object {
    internal GameObject _go;
    public Component() { }
    public GameObject gameObject => _go;
    public Transform transform => _go?.transform;
    public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
    public T GetComponent<T>() => _go.GetComponent<T>();
    public Il2CppArrayBase<T> GetComponents<T>() => _go.GetComponents<T>();
    public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
  }

  public class Behaviour : Component {
    public bool enabled { get; set; } = true;
  }

  public class MonoBehaviour : Behaviour { }
  public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

  public class Transform : Component {
    internal Transform _parent;
    internal List<Transform> _children = new List<Transform>();
    internal Vector3 _lp;
    internal Quaternion _lr = Quaternion.identity;
    internal Vector3 _ls = Vector3.one;

    public Transform() { }

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 position {
      get => _parent == null ? _lp : _parent.TransformPoint(_lp);
      set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
      get => _parent == null ? _lr : Quaternion.Normalize(_parent.rotation * _lr);
      set => _lr = Quaternion.Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Matrix4x4 localToWorldMatrix {
      get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent == null ? m : _parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) {
      var w = _lr * Vector3.Scale(p, _ls) + _lp;
      return _parent == null ? w : _parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p) {
      var l = _parent == null ? p : _parent.InverseTransformPoint(p);
      return DivScale(Quaternion.Inverse(_lr) * (l - _lp), _ls);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public void Rotate(Vector3 axis, float angle, Space relativeTo) {
      var q = Quaternion.AngleAxis(angle, axis);
      if (relativeTo == Space.Self) localRotation = _lr * q;
      else rotation = q * rotation;
    }
    public void LookAt(Vector3 worldPosition) {
      var d = worldPosition - position;
      if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up);
    }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    public Transform GetChild(int index) {
      if (index < 0 || index >= _children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
      return _children[index];
    }
    public bool IsChildOf(Transform parent) {
      if (parent is null) return false;
      for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
      return false;
    }
    // Walks a "a/b/c" path of direct-child names; inactive children count.
    public Transform Find(string n) {
      if (n == null) return null;
      var t = this;
      foreach (var part in n.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
        t = t._children.FirstOrDefault(c => c.gameObject.name == part);
        if (t == null) return null;
      }
      return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
      if (ReferenceEquals(p, _parent)) return;
      if (p != null && p.IsChildOf(this)) return;
      var wp = position; var wr = rotation; var ws = lossyScale;
      var scene = gameObject._scene;
      Detach();
      _parent = p;
      if (p != null) { p._children.Add(this); gameObject.SetSceneDeep(p.gameObject._scene); }
      else gameObject.MoveToScene(scene ?? SceneManager.ActiveData);
      if (worldPositionStays) {
        position = wp; rotation = wr;
        _ls = p == null ? ws : DivScale(ws, p.lossyScale);
      }
    }
    // Unlinks from the parent (or the scene's root list) without touching the local pose.
    internal void Detach() {
      if (_parent != null) _parent._children.Remove(this);
      else gameObject?._scene?.roots.Remove(gameObject);
      _parent = null;
    }
  }

  public class Camera : Behaviour {
    public static Camera main {
      get {
        foreach (var c in FindAll<Camera>(false)) if (c.enabled && c.gameObject.tag == "MainCamera") return c;
        return null;
      }
    }
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
    public bool allowHDR { get; set; } = true;
    public RenderTexture targetTexture { get; set; }

    /// <summary>
    /// This is the screen size even when targetTexture is set. Unity's camera uses the texture's
    /// size in that case, so ScreenPointToRay and WorldToScreenPoint give other results for such
    /// cameras.
    /// </summary>
    int PixelWidth => Screen.width; // TODO(S2): targetTexture.width once SR has it
    int PixelHeight => Screen.height;
    float TanHalf => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

    // Perspective projection from the camera's pose; screen (0,0) is the bottom-left pixel.
    public Ray ScreenPointToRay(Vector3 pos) {
      float w = PixelWidth, h = PixelHeight, t = TanHalf;
      var local = new Vector3((pos.x / w * 2f - 1f) * t * (w / h), (pos.y / h * 2f - 1f) * t, 1f);
      var tr = transform;
      var dir = tr.rotation * local;
      return new Ray(tr.position + dir * nearClipPlane, dir);
    }
    public Vector3 WorldToScreenPoint(Vector3 p) {
      float w = PixelWidth, h = PixelHeight, t = TanHalf;
      var tr = transform;
      var v = Quaternion.Inverse(tr.rotation) * (p - tr.position);
      if (MathF.Abs(v.z) < 1e-6f) v.z = 1e-6f;
      return new Vector3((v.x / (v.z * t * (w / h)) + 1f) * 0.5f * w, (v.y / (v.z * t) + 1f) * 0.5f * h, v.z);
    }
    // Nothing is drawn by the stand-in.
    public void Render() { }
  }
}

namespace UnityEngine {
  public class Collider : Component {
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    // World-space axis-aligned bounds; subclasses describe their shape.
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    // Shape tests in world space (direction d is normalized). By default the shape is the bounds box.
    internal virtual bool RayTest(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n) { var b = bounds; return RayBox(o, d, b.center, Quaternion.identity, b.extents, max, out dist, out n); }
    internal virtual Vector3 ClosestTo(Vector3 p) => bounds.ClosestPoint(p);
    internal virtual bool BoxTest(Vector3 c, Quaternion r, Vector3 h) { var b = bounds; return BoxBox(c, r, h, b.center, Quaternion.identity, b.extents); }

    // Slab test against an oriented box; a ray starting inside does not hit (as in Unity).
    internal static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion r, Vector3 h, float max, out float dist, out Vector3 n) {
      var inv = Quaternion.Inverse(r);
      Vector3 lo = inv * (o - c), ld = inv * d;
      float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
      dist = 0f; n = Vector3.zero;
      for (int i = 0; i < 3; i++) {
        if (MathF.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
        float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
        if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; }
        if (t1 > tmin) { tmin = t1; axis = i; }
        tmax = MathF.Min(tmax, t2);
        if (tmin > tmax) return false;
      }
      if (axis < 0 || tmin < 0f || tmin > max) return false;
      var ln = Vector3.zero; ln[axis] = ld[axis] > 0f ? -1f : 1f;
      dist = tmin; n = r * ln;
      return true;
    }
    internal static Vector3 ClosestOnBox(Vector3 p, Vector3 c, Quaternion r, Vector3 h) {
      var l = Quaternion.Inverse(r) * (p - c);
      for (int i = 0; i < 3; i++) l[i] = MathF.Max(-h[i], MathF.Min(h[i], l[i]));
      return c + r * l;
    }
    // Separating-axis test between two oriented boxes.
    internal static bool BoxBox(Vector3 c1, Quaternion r1, Vector3 h1, Vector3 c2, Quaternion r2, Vector3 h2) {
      var a = new[] { r1 * Vector3.right, r1 * Vector3.up, r1 * Vector3.forward };
      var b = new[] { r2 * Vector3.right, r2 * Vector3.up, r2 * Vector3.forward };
      var axes = new List<Vector3>(a); axes.AddRange(b);
      foreach (var x in a) foreach (var y in b) { var cr = Vector3.Cross(x, y); if (cr.sqrMagnitude > 1e-10f) axes.Add(cr); }
      var d = c2 - c1;
      foreach (var ax in axes) {
        float ra = 0f, rb = 0f;
        for (int i = 0; i < 3; i++) { ra += h1[i] * MathF.Abs(Vector3.Dot(a[i], ax)); rb += h2[i] * MathF.Abs(Vector3.Dot(b[i], ax)); }
        if (MathF.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
      }
      return true;
    }
    internal static Bounds BoxBounds(Vector3 c, Quaternion r, Vector3 h) {
      Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
      var e = new Vector3(MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x), MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y), MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
      return new Bounds(c, e * 2f);
    }
    internal static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    internal static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));
  }

  public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal void WorldBox(out Vector3 c, out Quaternion r, out Vector3 h) {
      var t = transform;
      c = t.TransformPoint(center); r = t.rotation; h = Abs(Vector3.Scale(size * 0.5f, t.lossyScale));
    }
    public override Bounds bounds { get { WorldBox(out var c, out var r, out var h); return BoxBounds(c, r, h); } }
    internal override bool RayTest(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n) { WorldBox(out var c, out var r, out var h); return RayBox(o, d, c, r, h, max, out dist, out n); }
    internal override Vector3 ClosestTo(Vector3 p) { WorldBox(out var c, out var r, out var h); return ClosestOnBox(p, c, r, h); }
    internal override bool BoxTest(Vector3 qc, Quaternion qr, Vector3 qh) { WorldBox(out var c, out var r, out var h); return BoxBox(qc, qr, qh, c, r, h); }
  }

  public class SphereCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal Vector3 WorldCenter => transform.TransformPoint(center);
    internal float WorldRadius => MathF.Abs(radius) * MaxAbs(transform.lossyScale);
    public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
    internal override bool RayTest(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n) => RaySphere(o, d, WorldCenter, WorldRadius, max, out dist, out n);
    internal override Vector3 ClosestTo(Vector3 p) { var c = WorldCenter; var v = p - c; float r = WorldRadius; return v.magnitude <= r ? p : c + v.normalized * r; }
    internal override bool BoxTest(Vector3 qc, Quaternion qr, Vector3 qh) { var c = WorldCenter; return (ClosestOnBox(c, qc, qr, qh) - c).magnitude <= WorldRadius; }
    internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float max, out float dist, out Vector3 n) {
      dist = 0f; n = Vector3.zero;
      var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
      if (cc <= 0f || b > 0f) return false;
      float disc = b * b - cc;
      if (disc < 0f) return false;
      float t = -b - MathF.Sqrt(disc);
      if (t > max) return false;
      dist = t; n = (o + d * t - c).normalized;
      return true;
    }
  }

  /// <summary>
  /// There is no BoxTest override, so OverlapBox checks this capsule's axis-aligned bounds box.
  /// That can report overlaps near the rounded ends that Unity's exact capsule test would not.
  /// </summary>
  public class CapsuleCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    public override Bounds bounds => Capsule.Bounds(transform, center, radius, height, direction);
    internal override Vector3 ClosestTo(Vector3 p) => Capsule.Closest(p, transform, center, radius, height, direction);
    internal override bool RayTest(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n) => Capsule.Ray(o, d, max, out dist, out n, transform, center, radius, height, direction);
  }

  public class CharacterController : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public override Bounds bounds => Capsule.Bounds(transform, center, radius, height, 1);
    internal override Vector3 ClosestTo(Vector3 p) => Capsule.Closest(p, transform, center, radius, height, 1);
    internal override bool RayTest(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n) => Capsule.Ray(o, d, max, out dist, out n, transform, center, radius, height, 1);
    // Moves by the motion; the stand-in does not slide against other colliders.
    public CollisionFlags Move(Vector3 motion) {
      transform.position += motion;
      return CollisionFlags.None;
    }
  }

  // Capsule geometry shared by CapsuleCollider and CharacterController.
  internal static class Capsule {
    // The core segment and radius in world space.
    static void Segment(Transform t, Vector3 center, float radius, float height, int ax, out Vector3 a, out Vector3 b, out float r) {
      var s = Collider.Abs(t.lossyScale);
      float other = ax == 0 ? MathF.Max(s.y, s.z) : ax == 1 ? MathF.Max(s.x, s.z) : MathF.Max(s.x, s.y);
      r = MathF.Abs(radius) * other;
      float half = MathF.Max(MathF.Abs(height) * 0.5f * s[ax] - r, 0f);
      var dir = Vector3.zero; dir[ax] = 1f;
      var c = t.TransformPoint(center); var d = t.rotation * dir;
      a = c - d * half; b = c + d * half;
    }
    public static Bounds Bounds(Transform t, Vector3 center, float radius, float height, int ax) {
      Segment(t, center, radius, height, ax, out var a, out var b, out var r);
      var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2f * r); return bb;
    }
    static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b) {
      var ab = b - a; float l = ab.sqrMagnitude;
      return l < 1e-12f ? a : a + ab * MathF.Max(0f, MathF.Min(1f, Vector3.Dot(p - a, ab) / l));
    }
    public static Vector3 Closest(Vector3 p, Transform t, Vector3 center, float radius, float height, int ax) {
      Segment(t, center, radius, height, ax, out var a, out var b, out var r);
      var q = OnSegment(p, a, b); var v = p - q;
      return v.magnitude <= r ? p : q + v.normalized * r;
    }
    // Ray against the cylinder body, then the two end spheres; the nearest hit wins.
    public static bool Ray(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n, Transform t, Vector3 center, float radius, float height, int ax) {
      Segment(t, center, radius, height, ax, out var a, out var b, out var r);
      dist = 0f; n = Vector3.zero;
      if ((o - OnSegment(o, a, b)).magnitude <= r) return false;
      float best = float.PositiveInfinity; var bn = Vector3.zero;
      Vector3 ba = b - a, oa = o - a;
      float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
      float A = baba - bard * bard;
      if (baba > 1e-12f && A > 1e-12f) {
        float B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba, h = B * B - A * C;
        if (h >= 0f) {
          float tc = (-B - MathF.Sqrt(h)) / A, y = baoa + tc * bard;
          if (tc >= 0f && y > 0f && y < baba) { best = tc; bn = (oa + d * tc - ba * (y / baba)).normalized; }
        }
      }
      foreach (var e in new[] { a, b })
        if (SphereCollider.RaySphere(o, d, e, r, max, out var ts, out var ns) && ts < best) { best = ts; bn = ns; }
      if (best > max) return false;
      dist = best; n = bn;
      return true;
    }
  }

  /// <summary>
  /// There is no ray or box test of its own, and convex is stored but never read. Queries see only
  /// the bounds box, not the mesh's triangles that Unity's collider tests.
  /// </summary>
  public class MeshCollider : Collider {
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    public override Bounds bounds {
      get {
        var t = transform;
        if (sharedMesh == null) return new Bounds(t.position, Vector3.zero);
        // The mesh is not read, so these bounds collapse to a point at the object's position.
        // Unity's bounds enclose the mesh.
        var mb = new Bounds(); // TODO(S2): sharedMesh.bounds
        var res = new Bounds(t.TransformPoint(mb.min), Vector3.zero);
        for (int i = 1; i < 8; i++) {
          var p = new Vector3((i & 1) != 0 ? mb.max.x : mb.min.x, (i & 2) != 0 ? mb.max.y : mb.min.y, (i & 4) != 0 ? mb.max.z : mb.min.z);
          res.Encapsulate(t.TransformPoint(p));
        }
        return res;
      }
    }
  }

  /// <summary>
  /// There is no terrain shape here: the bounds and every query see a point at the object's
  /// position. Unity's collider follows the terrain's heightmap.
  /// </summary>
  public class TerrainCollider : Collider { }

  public struct RaycastHit {
    internal Vector3 m_Point, m_Normal;
    internal uint m_FaceID;
    internal float m_Distance;
    internal Vector2 m_UV;
    internal int m_Collider;
    public Vector3 point { get => m_Point; set => m_Point = value; }
    public Vector3 normal { get => m_Normal; set => m_Normal = value; }
    public float distance { get => m_Distance; set => m_Distance = value; }
    public Collider collider => Object.ById(m_Collider) as Collider;
    public Transform transform => collider?.transform;
  }

  public static class Physics {
    public const int DefaultRaycastLayers = ~(1 << 2);
    public const int AllLayers = -1;
    static bool _hitTriggers = true;

    static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) {
      bool trig = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && _hitTriggers);
      foreach (var c in Object.FindAll<Collider>(false))
        if (c.enabled && (trig || !c.isTrigger) && ((1 << c.gameObject.layer) & mask) != 0) yield return c;
    }
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) {
      var hits = new List<RaycastHit>();
      var d = direction.normalized;
      if (d.sqrMagnitude < 1e-12f) return hits;
      foreach (var c in Candidates(layerMask, q))
        if (c.RayTest(origin, d, maxDistance, out var t, out var n))
          hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c.GetInstanceID() });
      return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
      hitInfo = default;
      if (hits.Count == 0) return false;
      hitInfo = hits.OrderBy(h => h.m_Distance).First();
      return true;
    }
    // Unordered, like Unity's.
    public static Il2CppStructArray<RaycastHit> RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestTo(position) - position).magnitude <= radius).ToArray();
    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Candidates(layerMask, queryTriggerInteraction).Where(c => c.BoxTest(center, orientation, Collider.Abs(halfExtents))).ToArray();
  }

  public static class Resources {
    // Every live object of the type: inactive scene objects and loaded assets too.
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().ToArray();
  }
}

namespace UnityEngine.SceneManagement {
  internal sealed class SceneData {
    static int _nextHandle;
    public readonly string name;
    public readonly int handle = ++_nextHandle;
    public readonly List<GameObject> roots = new List<GameObject>();
    public SceneData(string name) { this.name = name; }
  }

  public struct Scene {
    readonly SceneData _d;
    internal Scene(SceneData d) { _d = d; }
    public string name => _d?.name;
    public bool IsValid() => _d != null;
    public Il2CppReferenceArray<GameObject> GetRootGameObjects() => (_d?.roots ?? new List<GameObject>()).ToArray();
  }

  public static class SceneManager {
    internal static SceneData ActiveData = new SceneData("Untitled");
    static SceneData _ddol;
    internal static SceneData DdolScene => _ddol ??= new SceneData("DontDestroyOnLoad");
    public static Scene GetActiveScene() => new Scene(ActiveData);

    // Every object of the loaded scenes, roots first in creation order, depth first.
    internal static IEnumerable<GameObject> AllSceneObjects() {
      var list = new List<GameObject>();
      void Walk(GameObject g) { list.Add(g); foreach (var c in g.transform._children) Walk(c.gameObject); }
      foreach (var r in ActiveData.roots) Walk(r);
      if (_ddol != null) foreach (var r in _ddol.roots) Walk(r);
      return list;
    }

    // Host hook: load a fresh scene as Unity's single-mode LoadScene does (the old scene's
    // objects are destroyed, DontDestroyOnLoad objects stay).
    public static Scene HostLoadScene(string name) {
      foreach (var r in ActiveData.roots.ToList()) Object.Destroy(r);
      ActiveData = new SceneData(name);
      return GetActiveScene();
    }
  }
}
