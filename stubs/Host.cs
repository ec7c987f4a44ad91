/*
 * Stand-ins for MelonLoader, Il2CppInterop, Il2CppSystem, TMPro, FishNet and the Unity modules
 * (UI, AI, navigation, URP, events): only the members the mod calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes {
  public class Il2CppObjectBase {
    static long _next = 0x10000;
    // Handles are kept by object identity, so a MemberwiseClone (Instantiate) gets its own.
    static readonly ConditionalWeakTable<Il2CppObjectBase, object> Handles = new ConditionalWeakTable<Il2CppObjectBase, object>();
    public Il2CppObjectBase() { }
    public Il2CppObjectBase(IntPtr pointer) { SetPointer(pointer); }
    // A unique nonzero handle per object (arrays set theirs to their backing memory).
    public IntPtr Pointer => (IntPtr)Handles.GetValue(this, _ => new IntPtr(System.Threading.Interlocked.Add(ref _next, 16)));
    protected void SetPointer(IntPtr p) { Handles.AddOrUpdate(this, p); }
    /// <summary>
    /// This casts the managed object itself, so the result is the same reference. Il2CppInterop
    /// instead checks the native class and builds a wrapper of type T around the same pointer.
    /// </summary>
    public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    public T Cast<T>() where T : Il2CppObjectBase { return this as T ?? throw new InvalidCastException("Can't cast " + GetType().Name + " to " + typeof(T).Name); }
    public Il2CppSystem.Type GetIl2CppType() { return Il2CppSystem.Type.Of(GetType()); }
  }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
  public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T> {
    T[] _items;
    protected Il2CppArrayBase(bool unmanaged) { }
    public Il2CppArrayBase(long length) { _items = new T[length]; }
    public Il2CppArrayBase(T[] items) { _items = items ?? new T[0]; }
    public virtual int Length => _items.Length;
    public int Count => Length;
    public virtual T this[int index] { get => _items[index]; set => _items[index] = value; }
    public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public T[] ToManaged() { var a = new T[Length]; for (int i = 0; i < a.Length; i++) a[i] = this[i]; return a; }
    public static implicit operator Il2CppArrayBase<T>(T[] arr) { return arr == null ? null : new Il2CppArrayBase<T>(arr); }
    public static implicit operator T[](Il2CppArrayBase<T> arr) { return arr?.ToManaged(); }
  }
  public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase {
    public Il2CppReferenceArray(long length) : base(length) { }
    public Il2CppReferenceArray(T[] items) : base(items) { }
    public static implicit operator Il2CppReferenceArray<T>(T[] arr) { return arr == null ? null : new Il2CppReferenceArray<T>(arr); }
  }
  // Backed by pinned memory laid out like an Il2Cpp array: four pointer-sized header fields
  // (class, monitor, bounds, length), then the elements.
  public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged {
    static readonly int Header = 4 * IntPtr.Size;
    readonly byte[] _mem;
    readonly int _len;
    public Il2CppStructArray(long length) : base(true) {
      _len = (int)length;
      _mem = GC.AllocateArray<byte>(Header + _len * Unsafe.SizeOf<T>(), pinned: true);
      BitConverter.TryWriteBytes(new Span<byte>(_mem, 3 * IntPtr.Size, IntPtr.Size), (long)_len);
      SetPointer(Marshal.UnsafeAddrOfPinnedArrayElement(_mem, 0));
    }
    public Il2CppStructArray(T[] items) : this(items?.Length ?? 0) { for (int i = 0; i < _len; i++) this[i] = items[i]; }
    public override int Length => _len;
    public override T this[int index] {
      get { if ((uint)index >= (uint)_len) throw new IndexOutOfRangeException(); return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_mem, Header + index * Unsafe.SizeOf<T>(), Unsafe.SizeOf<T>())); }
      set { if ((uint)index >= (uint)_len) throw new IndexOutOfRangeException(); MemoryMarshal.Write(new Span<byte>(_mem, Header + index * Unsafe.SizeOf<T>(), Unsafe.SizeOf<T>()), in value); }
    }
    public static implicit operator Il2CppStructArray<T>(T[] arr) { return arr == null ? null : new Il2CppStructArray<T>(arr); }
  }
}
namespace Il2CppInterop.Runtime {
  public static class Il2CppType {
    public static Il2CppSystem.Type From(System.Type t) { return Il2CppSystem.Type.Of(t); }
    public static Il2CppSystem.Type Of<T>() { return Il2CppSystem.Type.Of(typeof(T)); }
  }
}
namespace Il2CppSystem {
  public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase {
    public Object() { }
    public Object(IntPtr p) : base(p) { }
  }
  public class Array : Object {
    public Array(IntPtr p) : base(p) { }
  }
  public struct Guid {
    readonly System.Guid _g;
    public Guid(string s) { _g = System.Guid.Parse(s); }
    public Guid(System.Guid g) { _g = g; }
    public static Guid NewGuid() { return new Guid(System.Guid.NewGuid()); }
    public override string ToString() { return _g.ToString(); }
    public override bool Equals(object o) { return o is Guid g && g._g == _g; }
    public override int GetHashCode() { return _g.GetHashCode(); }
    public static bool operator ==(Guid a, Guid b) { return a._g == b._g; }
    public static bool operator !=(Guid a, Guid b) { return a._g != b._g; }
  }
  // Wraps the System.Type of a stand-in type.
  public class Type : Object {
    public System.Type SystemType { get; private set; }
    public static Type Of(System.Type t) { return t == null ? null : new Type { SystemType = t }; }
    public string Name => SystemType.Name;
    public string FullName => SystemType.FullName;
    // A stand-in type reports the assembly of what it stands in for: the game's own types are in
    // Assembly-CSharp, Unity's in its modules.
    public Il2CppSystem.Reflection.Assembly Assembly => new Il2CppSystem.Reflection.Assembly(SystemType.Assembly,
      SystemType.Assembly != typeof(Type).Assembly ? null
      : (SystemType.Namespace ?? "").StartsWith("Il2CppScheduleOne") ? "Assembly-CSharp" : "UnityEngine.CoreModule");
    public override string ToString() { return SystemType.FullName; }
  }
}
namespace Il2CppSystem.Reflection {
  public class Assembly : Il2CppSystem.Object {
    readonly System.Reflection.Assembly _a;
    readonly string _name;
    public Assembly(System.Reflection.Assembly a, string name = null) { _a = a; _name = name; }
    public AssemblyName GetName() { return new AssemblyName { Name = _name ?? _a.GetName().Name }; }
  }
  public class AssemblyName : Il2CppSystem.Object { public string Name { get; set; } }
}
namespace Il2CppSystem.Collections.Generic {
  public class List<T> : Il2CppSystem.Object, IEnumerable<T> {
    readonly System.Collections.Generic.List<T> _l = new System.Collections.Generic.List<T>();
    public List() { }
    public int Count => _l.Count;
    public T this[int i] { get => _l[i]; set => _l[i] = value; }
    public void Add(T item) { _l.Add(item); }
    public void Insert(int index, T item) { _l.Insert(index, item); }
    public bool Remove(T item) { return _l.Remove(item); }
    public void RemoveAt(int index) { _l.RemoveAt(index); }
    public bool Contains(T item) { return _l.Contains(item); }
    public int IndexOf(T item) { return _l.IndexOf(item); }
    public void Clear() { _l.Clear(); }
    public IEnumerator<T> GetEnumerator() { return _l.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return _l.GetEnumerator(); }
  }
}
namespace MelonLoader {
  public class MelonLogger {
    public class Instance {
      readonly string _name;
      public Instance(string name) { _name = name; }
      /// <summary>
      /// Writes one plain line to standard output. MelonLoader's own logger also stamps each line
      /// with the time and copies it to its log file.
      /// </summary>
      void Line(string level, string s) { Console.Out.WriteLine((level == null ? "" : "[" + level + "] ") + "[" + _name + "] " + s); }
      public void Msg(string s) { Line(null, s); }
      public void Msg(object o) { Line(null, o?.ToString() ?? "null"); }
      public void Warning(string s) { Line("WARN", s); }
      public void Warning(object o) { Line("WARN", o?.ToString() ?? "null"); }
      public void Error(string s) { Line("ERROR", s); }
      public void Error(object o) { Line("ERROR", o?.ToString() ?? "null"); }
      public void Error(string s, Exception e) { Line("ERROR", s + " " + e); }
    }
    static readonly Instance Default = new Instance("MelonLoader");
    public static void Msg(string s) { Default.Msg(s); }
    public static void Warning(string s) { Default.Warning(s); }
    public static void Error(string s) { Default.Error(s); }
  }
  public abstract class MelonBase {
    MelonLogger.Instance _log;
    HarmonyLib.Harmony _harmony;
    public MelonLogger.Instance LoggerInstance => _log ??= new MelonLogger.Instance(GetType().Name);
    public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(GetType().FullName);
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnDeinitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnApplicationQuit() { }
  }
  public abstract class MelonMod : MelonBase {
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
  }
}
namespace MelonLoader.Utils {
  public static class MelonEnvironment {
    /// <summary>
    /// Here the folder comes from the MODS_DIR variable, or else a Mods folder beside the running
    /// program, and the property can be set. MelonLoader's own property is read-only and points at
    /// the Mods folder under the game's folder.
    /// </summary>
    public static string ModsDirectory { get; set; } = Environment.GetEnvironmentVariable("MODS_DIR") is string d && d.Length > 0 ? d : System.IO.Path.Combine(AppContext.BaseDirectory, "Mods");
  }
}
namespace Il2CppFishNet.Connection {
  public class NetworkConnection : Il2CppSystem.Object { }
}
namespace Il2CppFishNet.Object {
  public class NetworkObject : UnityEngine.MonoBehaviour {
    public bool IsSpawned { get; set; }
    public Il2CppFishNet.Connection.NetworkConnection Owner { get; set; }
  }
}
namespace Il2CppFishNet.Managing.Server {
  public class ServerManager : Il2CppSystem.Object {
    public readonly System.Collections.Generic.List<Il2CppFishNet.Object.NetworkObject> Spawned = new System.Collections.Generic.List<Il2CppFishNet.Object.NetworkObject>();
    /// <summary>
    /// This only flags the object and records it in Spawned, without sending anything. FishNet's
    /// Spawn also spawns the object on the network for its clients.
    /// </summary>
    public void Spawn(Il2CppFishNet.Object.NetworkObject networkObject, Il2CppFishNet.Connection.NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) {
      if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
      networkObject.IsSpawned = true; networkObject.Owner = ownerConnection;
      if (!Spawned.Contains(networkObject)) Spawned.Add(networkObject);
    }
  }
}
namespace Il2CppFishNet {
  // The host (single player) is the server; settable by the host example.
  public static class InstanceFinder {
    public static bool IsServer { get; set; } = true;
    public static Il2CppFishNet.Managing.Server.ServerManager ServerManager { get; } = new Il2CppFishNet.Managing.Server.ServerManager();
  }
}
namespace Il2CppTMPro {
  public enum TextAlignmentOptions {
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
  }
  [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
  public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
  public class TMP_FontAsset : UnityEngine.Object {
    public UnityEngine.Material material;
  }
  public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic {
    string _text = "";
    public string text { get => _text; set => _text = value ?? ""; }
    public TMP_FontAsset font { get; set; }
    public UnityEngine.Material fontMaterial { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    // TMP requires a RectTransform: the first call swaps it in for the plain Transform.
    public UnityEngine.RectTransform rectTransform => transform as UnityEngine.RectTransform ?? gameObject.AddComponent<UnityEngine.RectTransform>();
  }
  public class TextMeshPro : TMP_Text { }
  public class TextMeshProUGUI : TMP_Text { }
}
namespace UnityEngine.EventSystems {
  public abstract class UIBehaviour : UnityEngine.MonoBehaviour { }
}
namespace UnityEngine.UI {
  public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour {
    public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    public bool raycastTarget { get; set; } = true;
  }
  public abstract class MaskableGraphic : Graphic { }
  public class Image : MaskableGraphic {
    public UnityEngine.Sprite sprite { get; set; }
  }
  public class RawImage : MaskableGraphic {
    public UnityEngine.Texture texture { get; set; }
  }
}
namespace UnityEngine.Events {
  // Il2Cpp delegate wrapper: a System.Action converts to it.
  public class UnityAction : Il2CppSystem.Object {
    readonly System.Action _a;
    public UnityAction(System.Action a) { _a = a; }
    public void Invoke() { _a?.Invoke(); }
    public static implicit operator UnityAction(System.Action a) { return a == null ? null : new UnityAction(a); }
  }
  public class UnityEvent : Il2CppSystem.Object {
    readonly System.Collections.Generic.List<UnityAction> _calls = new System.Collections.Generic.List<UnityAction>();
    public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }
    public void RemoveListener(UnityAction call) { _calls.Remove(call); }
    public void RemoveAllListeners() { _calls.Clear(); }
    public int ListenerCount => _calls.Count;
    public void Invoke() { foreach (var c in _calls.ToArray()) c.Invoke(); }
  }
}
namespace UnityEngine.Rendering.Universal {
  public class UniversalAdditionalCameraData : UnityEngine.MonoBehaviour {
    public bool renderPostProcessing { get; set; }
  }
}
namespace UnityEngine.AI {
  public struct NavMeshHit {
    public UnityEngine.Vector3 position { get; set; }
    public UnityEngine.Vector3 normal { get; set; }
    public float distance { get; set; }
    public int mask { get; set; }
    public bool hit { get; set; }
  }
  public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
  // Plain stand-in: the walkable surface is any collider face pointing up found straight below
  // (or a little around) the point; the nearest one within maxDistance wins.
  public static class NavMesh {
    public const int AllAreas = -1;
    static readonly UnityEngine.Vector3[] Ring = {
      new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(1f, 0f, 0f), new UnityEngine.Vector3(-1f, 0f, 0f),
      new UnityEngine.Vector3(0f, 0f, 1f), new UnityEngine.Vector3(0f, 0f, -1f), new UnityEngine.Vector3(0.7071f, 0f, 0.7071f),
      new UnityEngine.Vector3(-0.7071f, 0f, 0.7071f), new UnityEngine.Vector3(0.7071f, 0f, -0.7071f), new UnityEngine.Vector3(-0.7071f, 0f, -0.7071f) };
    /// <summary>
    /// areaMask is ignored, and every hit reports mask 1. Unity only samples the navmesh areas
    /// named in the mask and reports the area found at the hit.
    /// </summary>
    public static bool SamplePosition(UnityEngine.Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
      float inf = float.PositiveInfinity;
      hit = new NavMeshHit { position = new UnityEngine.Vector3(inf, inf, inf), normal = UnityEngine.Vector3.zero, distance = inf };
      if (maxDistance <= 0f) return false;
      bool found = false;
      foreach (var off in Ring) {
        var from = sourcePosition + off * (maxDistance * 0.5f) + UnityEngine.Vector3.up * maxDistance;
        foreach (var h in UnityEngine.Physics.RaycastAll(new UnityEngine.Ray(from, UnityEngine.Vector3.down), maxDistance * 2f, UnityEngine.Physics.DefaultRaycastLayers, UnityEngine.QueryTriggerInteraction.Ignore)) {
          if (h.normal.y < 0.5f) continue;
          float d = UnityEngine.Vector3.Distance(h.point, sourcePosition);
          if (d > maxDistance || d >= hit.distance) continue;
          hit = new NavMeshHit { position = h.point, normal = h.normal, distance = d, mask = 1, hit = true };
          found = true;
        }
        if (found && off == UnityEngine.Vector3.zero) break;
      }
      return found;
    }
  }
  /// <summary>
  /// This holds only agentTypeID and the enabled flag. Unlike Unity's agent, it never moves its
  /// object or keeps it on a navmesh.
  /// </summary>
  public class NavMeshAgent : UnityEngine.Behaviour {
    public int agentTypeID { get; set; }
  }
}
namespace Unity.AI.Navigation {
  public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }
  public class NavMeshSurface : UnityEngine.MonoBehaviour {
    public int agentTypeID { get; set; }
    public CollectObjects collectObjects { get; set; }
    public UnityEngine.AI.NavMeshCollectGeometry useGeometry { get; set; }
    public UnityEngine.Vector3 center { get; set; } = new UnityEngine.Vector3(0f, 2f, 0f);
    public UnityEngine.Vector3 size { get; set; } = new UnityEngine.Vector3(10f, 10f, 10f);
    // Nothing is baked here: the stand-in NavMesh samples colliders directly; this records the build.
    public bool IsBuilt { get; private set; }
    public int BuildCount { get; private set; }
    public void BuildNavMesh() { IsBuilt = true; BuildCount++; }
  }
  public class NavMeshLink : UnityEngine.MonoBehaviour {
    public int agentTypeID { get; set; }
    public UnityEngine.Vector3 startPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, -2.5f);
    public UnityEngine.Vector3 endPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, 2.5f);
    public float width { get; set; }
    public bool bidirectional { get; set; } = true;
  }
}
namespace UnityEngine {
  public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
  /// <summary>
  /// Anchors, pivot and sizes are only stored. Unlike Unity, nothing here lays the rectangle out
  /// against its parent or moves the Transform.
  /// </summary>
  public class RectTransform : Transform {
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 offsetMin {
      get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
      set {
        Vector2 o = new Vector2(value.x - offsetMin.x, value.y - offsetMin.y);
        sizeDelta = new Vector2(sizeDelta.x - o.x, sizeDelta.y - o.y);
        anchoredPosition = new Vector2(anchoredPosition.x + o.x * (1f - pivot.x), anchoredPosition.y + o.y * (1f - pivot.y));
      }
    }
    public Vector2 offsetMax {
      get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
      set {
        Vector2 o = new Vector2(value.x - offsetMax.x, value.y - offsetMax.y);
        sizeDelta = new Vector2(sizeDelta.x + o.x, sizeDelta.y + o.y);
        anchoredPosition = new Vector2(anchoredPosition.x + o.x * pivot.x, anchoredPosition.y + o.y * pivot.y);
      }
    }
  }
  public class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
  }
}
