/*
 * The host example: a stand-in for MelonLoader and the game. It creates the mod, calls
 * OnInitializeMelon, builds the scene described by the file given on the command line, tells the
 * mod the scene loaded and then runs one frame per line read from standard input.
 *
 *   dotnet run --project stubs/Host -- stubs/Host/example.scene [mods folder] < input.txt
 *
 * Scene file, one line each:
 *   scene <name>
 *   go <path> [pos=x,y,z] [rot=x,y,z] [scale=x,y,z] [tag=T] [layer=N] [active=false] [tex=w,h]
 *   prim <path> <Cube|Plane|Quad|...> [same keys]    a primitive with its mesh, renderer, collider
 *   c <Type> [member=value ...]                      a component on the last object; a value is a
 *      number, text, true/false, an enum name, x,y[,z[,w]], @path (object or its component) or
 *      a list of those split by ';'; tex gives the object's material a w x h texture
 *   file <path> <text>                               a file on disk at load (\x22 for a quote)
 * Input, one frame per line unless noted:
 *   keys K ...            keys pressed this frame          hold K / release K   (no frame)
 *   mouse x y             moves the pointer                click x y [button]   press and release
 *   drag x y [button]     moves with the button held       scroll n
 *   press x y [button]    presses and holds (a drag follows; mouse x y lets go)
 *   type text             typed characters (\b, \n escapes)  idle n / wait seconds
 *   tp x y z [yaw]        puts the player and main camera there (no frame)
 *   call <path> <Type> <Method> [args]   a game event: calls the stand-in game method (no frame);
 *                         the argument held is the player's held item
 *   give <ItemDefinition type> [member=value ...]   puts a new item in the player's inventory
 *   ui                    prints the texts of the visible UI, each @ where to click it (no frame)
 *   load <scene file>     a scene change: the old scene goes, the file's scene is built, its
 *                         properties are listed and the mod is told it loaded (no frame)
 *   quit
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

static class Program
{
    const float Dt = 0.05f;
    static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();
    static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    static Vector3 _mouse = new Vector3(960f, 540f, 0f);
    static GameObject _last;
    static WelroRel.Core _mod;

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Host <scene file> [mods folder]"); return 2; }
        if (args.Length > 1) MelonEnvironment.ModsDirectory = Path.GetFullPath(args[1]);
        _mod = new WelroRel.Core();
        _mod.OnInitializeMelon();
        Load(args[0]);
        Frame(null, null, null, "", 0f);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { if (!Command(Split(line))) break; }
            catch (Exception e) { Console.WriteLine("[Host] " + e.GetType().Name + ": " + e.Message); }
        }
        _mod.OnApplicationQuit();
        return 0;
    }

    // A scene change as the game makes it: the old scene goes with its properties, the new one is
    // built, the game lists its properties and the mod is told.
    static void Load(string file)
    {
        Il2CppScheduleOne.Property.Property.Properties.Clear();
        Il2CppScheduleOne.Property.Property.UnownedProperties.Clear();
        Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
        string scene = LoadScene(file);
        foreach (var p in Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>())
        {
            Il2CppScheduleOne.Property.Property.Properties.Add(p);
            if (!p.IsOwned) Il2CppScheduleOne.Property.Property.UnownedProperties.Add(p);
        }
        _mod.OnSceneWasLoaded(1, scene);
        _mod.OnSceneWasInitialized(1, scene);
    }

    static void Frame(IEnumerable<KeyCode> down, bool[] mDown, bool[] mHeld, string typed, float scroll)
    {
        Time.HostAdvance(Dt);
        Input.HostSetFrame(down, _mouse, mDown, mHeld, typed, scroll, Held);
        _mod.OnUpdate();
        _mod.OnLateUpdate();
    }

    static bool Command(List<string> t)
    {
        switch (t[0])
        {
            case "quit": return false;
            case "load": Load(t[1]); break;
            case "keys": Frame(t.Skip(1).Select(Key).ToList(), null, null, "", 0f); break;
            case "hold": Held.Add(Key(t[1])); break;
            case "release": Held.Remove(Key(t[1])); break;
            case "mouse": _mouse = new Vector3(F(t[1]), F(t[2]), 0f); Frame(null, null, null, "", 0f); break;
            case "click":
            case "press":
            case "drag":
                {
                    _mouse = new Vector3(F(t[1]), F(t[2]), 0f);
                    var b = new bool[3]; b[t.Count > 3 ? int.Parse(t[3]) : 0] = true;
                    if (t[0] == "drag") { Frame(null, null, b, "", 0f); break; }
                    if (t[0] == "press") { Frame(null, b, b, "", 0f); break; }
                    Frame(null, b, null, "", 0f);
                    Frame(null, null, null, "", 0f);
                    break;
                }
            case "scroll": Frame(null, null, null, "", F(t[1])); break;
            case "type": Frame(null, null, null, System.Text.RegularExpressions.Regex.Unescape(string.Join(" ", t.Skip(1))), 0f); break;
            case "idle": for (int i = int.Parse(t[1]); i > 0; i--) Frame(null, null, null, "", 0f); break;
            case "wait": for (float s = F(t[1]); s > 0f; s -= Dt) Frame(null, null, null, "", 0f); break;
            case "tp":
                {
                    var p = new Vector3(F(t[1]), F(t[2]), F(t[3]));
                    var rot = Quaternion.Euler(0f, t.Count > 4 ? F(t[4]) : 0f, 0f);
                    var pl = Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.Player>();
                    if (pl != null) pl.transform.SetPositionAndRotation(p, rot);
                    if (Camera.main != null) Camera.main.transform.SetPositionAndRotation(p + Vector3.up * 1.7f, rot);
                    break;
                }
            case "call":
                {
                    var go = Find(t[1]) ?? throw new Exception("no object '" + t[1] + "'");
                    Type ty = TypeOf(t[2]);
                    object target = go.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(ty));
                    if (target == null) throw new Exception("no " + t[2] + " on '" + t[1] + "'");
                    var ms = ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(m => m.Name == t[3] && m.GetParameters().Length == t.Count - 4).ToList();
                    if (ms.Count == 0) throw new Exception("no " + t[2] + "." + t[3] + " with " + (t.Count - 4) + " arguments");
                    var ps = ms[0].GetParameters();
                    var a = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++) a[i] = Value(ps[i].ParameterType, t[4 + i]);
                    object r = ms[0].Invoke(target, a);
                    if (r != null) Console.WriteLine("[Host] " + t[3] + " returned " + r);
                    if (target is Il2CppScheduleOne.Interaction.InteractableObject io) Console.WriteLine("[Host] " + t[1] + " now says: " + io.message);
                    break;
                }
            case "give":
                {
                    var def = (Il2CppScheduleOne.ItemFramework.ItemDefinition)Activator.CreateInstance(TypeOf(t[1]));
                    foreach (string kv in t.Skip(2)) Set(def, kv);
                    Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerInventory>().AddItemToInventory(def.GetDefaultInstance(1));
                    break;
                }
            case "ui":
                foreach (var tx in Object.FindObjectsOfType<Il2CppTMPro.TextMeshProUGUI>())
                    if (tx.enabled && !string.IsNullOrEmpty(tx.text)) Console.WriteLine("[UI] " + tx.text.Replace("\n", " | ") + At(tx.transform.parent));
                break;
            default: throw new Exception("unknown command '" + t[0] + "'");
        }
        return true;
    }

    // Where to click the widget, in mouse coordinates (origin bottom left).
    static string At(Transform t)
    {
        var r = t != null ? t.GetComponent<RectTransform>() : null;
        if (r == null) return "";
        float x = r.anchoredPosition.x + r.sizeDelta.x * (0.5f - r.pivot.x), y = r.anchoredPosition.y + r.sizeDelta.y * (0.5f - r.pivot.y);
        return "  @" + Mathf.RoundToInt(x) + "," + Mathf.RoundToInt(Screen.height + y);
    }

    // ---------------------------------------------------------------- scene file

    static string LoadScene(string file)
    {
        string name = Path.GetFileNameWithoutExtension(file);
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var t = Split(line);
            switch (t[0])
            {
                case "scene": name = t[1]; SceneManager.HostLoadScene(name); Made.Clear(); break;
                case "go": _last = Find(t[1]) ?? Make(t[1], null); Place(_last, t.Skip(2)); break;
                case "prim": _last = Make(t[1], t[2]); Place(_last, t.Skip(3)); break;
                case "c":
                    {
                        Type ty = TypeOf(t[1]);
                        var c = _last.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(ty)) ?? _last.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(ty));
                        foreach (string kv in t.Skip(2)) Set(c, kv);
                        break;
                    }
                case "file": Directory.CreateDirectory(Path.GetDirectoryName(t[1])); File.WriteAllText(t[1], System.Text.RegularExpressions.Regex.Unescape(t[2])); break;
                default: throw new Exception("scene: unknown line '" + line + "'");
            }
        }
        return name;
    }

    static GameObject Make(string path, string prim)
    {
        int cut = path.LastIndexOf('/');
        GameObject parent = cut > 0 ? (Find(path.Substring(0, cut)) ?? Make(path.Substring(0, cut), null)) : null;
        GameObject go = prim != null ? GameObject.CreatePrimitive((PrimitiveType)Enum.Parse(typeof(PrimitiveType), prim)) : new GameObject();
        go.name = path.Substring(cut + 1);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        Made[path] = go;
        return go;
    }

    static GameObject Find(string path) => Made.TryGetValue(path, out var g) ? g : GameObject.Find(path);

    static void Place(GameObject go, IEnumerable<string> kvs)
    {
        foreach (string kv in kvs)
        {
            int eq = kv.IndexOf('=');
            string k = kv.Substring(0, eq), v = kv.Substring(eq + 1);
            switch (k)
            {
                case "pos": go.transform.position = (Vector3)Value(typeof(Vector3), v); break;
                case "rot": go.transform.rotation = Quaternion.Euler((Vector3)Value(typeof(Vector3), v)); break;
                case "scale": go.transform.localScale = (Vector3)Value(typeof(Vector3), v); break;
                case "tag": go.tag = v; break;
                case "layer": go.layer = int.Parse(v); break;
                case "active": go.SetActive(bool.Parse(v)); break;
                case "tex": { var a = (Vector2)Value(typeof(Vector2), v); go.GetComponent<Renderer>().sharedMaterial.mainTexture = new Texture2D((int)a.x, (int)a.y); break; }
                default: throw new Exception("scene: unknown key '" + k + "'");
            }
        }
    }

    // Sets a field or property of a component from text, by its declared type.
    static void Set(object target, string kv)
    {
        int eq = kv.IndexOf('=');
        string k = kv.Substring(0, eq), v = kv.Substring(eq + 1);
        var fl = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        for (Type ty = target.GetType(); ty != null; ty = ty.BaseType)
        {
            var f = ty.GetField(k, fl);
            if (f != null) { f.SetValue(target, Value(f.FieldType, v)); return; }
            var p = ty.GetProperty(k, fl);
            if (p != null && p.CanWrite) { p.SetValue(target, Value(p.PropertyType, v)); return; }
        }
        throw new Exception("scene: " + target.GetType().Name + " has no member '" + k + "'");
    }

    static object Value(Type ty, string v)
    {
        if (ty == typeof(string)) return v;
        if (ty == typeof(float)) return F(v);
        if (ty == typeof(int)) return int.Parse(v, CultureInfo.InvariantCulture);
        if (ty == typeof(bool)) return bool.Parse(v);
        if (ty.IsEnum) return Enum.Parse(ty, v);
        float[] n() => v.Split(',').Select(F).ToArray();
        if (ty == typeof(Vector3)) { var a = n(); return new Vector3(a[0], a[1], a[2]); }
        if (ty == typeof(Vector2)) { var a = n(); return new Vector2(a[0], a[1]); }
        if (ty == typeof(Color)) { var a = n(); return new Color(a[0], a[1], a[2], a.Length > 3 ? a[3] : 1f); }
        if (ty == typeof(Quaternion)) { var a = n(); return Quaternion.Euler(a[0], a[1], a[2]); }
        if (ty.IsArray) return ToArray(ty.GetElementType(), v);
        if (ty.IsGenericType && ty.GetGenericArguments().Length == 1 && ty.GetMethod("Add") is MethodInfo add)
        {
            object list = Activator.CreateInstance(ty);
            foreach (object o in ToArray(ty.GetGenericArguments()[0], v)) add.Invoke(list, new[] { o });
            return list;
        }
        if (typeof(Object).IsAssignableFrom(ty) && v.StartsWith("@"))
        {
            var go = Find(v.Substring(1)) ?? throw new Exception("scene: no object '" + v + "'");
            if (ty == typeof(GameObject)) return go;
            if (ty == typeof(Transform)) return go.transform;
            return go.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(ty));
        }
        if (v == "held" && typeof(Il2CppScheduleOne.ItemFramework.ItemInstance).IsAssignableFrom(ty)) return Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerInventory>().EquippedItem;
        if (v == "null") return null;
        throw new Exception("scene: can't read '" + v + "' as " + ty.Name);
    }

    static Array ToArray(Type el, string v)
    {
        var parts = v.Length == 0 ? new string[0] : v.Split(';');
        var arr = Array.CreateInstance(el, parts.Length);
        for (int i = 0; i < parts.Length; i++) arr.SetValue(Value(el, parts[i]), i);
        return arr;
    }

    static Type TypeOf(string name)
    {
        var all = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "Stubs").SelectMany(a => a.GetTypes());
        return all.FirstOrDefault(x => x.FullName == name) ?? all.FirstOrDefault(x => x.Name == name)
               ?? throw new Exception("unknown type '" + name + "'");
    }

    static KeyCode Key(string k) => (KeyCode)Enum.Parse(typeof(KeyCode), k, true);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // Splits on spaces, keeping "quoted parts" together.
    static List<string> Split(string line)
    {
        var r = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false, any = false;
        foreach (char ch in line)
        {
            if (ch == '"') { q = !q; any = true; continue; }
            if (ch == ' ' && !q) { if (any) r.Add(cur.ToString()); cur.Clear(); any = false; continue; }
            cur.Append(ch); any = true;
        }
        if (any) r.Add(cur.ToString());
        return r;
    }
}
