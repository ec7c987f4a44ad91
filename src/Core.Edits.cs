/*
 * Core lists which NPCs stop at the current building, loads and replays saved building edits,
 * hides game objects, and logs what the camera faces. LoadEdits clears every cache and reads
 * edits.json, and Normalize cleans each building's data. ApplyEdits switches the automatic pieces
 * at once and queues an ApplyJob. ApplyJobsStep spawns the queued objects inside a shared 4 ms
 * budget per call and waits while the catalog is still loading. FinishApplyJob then hides saved
 * roots and objects and adjusts the interior; FlushApplyJobs does the same work in one call.
 * RefreshRouteNpcs rebuilds the route lists for the current building at most every five seconds.
 */
using MelonLoader;
using MelonLoader.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Map;
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Collections.Generic;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- saved edits (edits.json) -------------------------
        public class EditsFile { public Dictionary<string, BuildingEdits> buildings { get; set; } = new Dictionary<string, BuildingEdits>(); }
        /// <summary>One building's edits: placed objects, hidden game objects and roots, automatic walls
        /// switched off (by index in InteriorState.Auto) and NPC route points.</summary>
        public class BuildingEdits
        {
            public List<ObjData> objects { get; set; } = new List<ObjData>();
            public List<HiddenData> hidden { get; set; } = new List<HiddenData>();
            public List<string> hiddenRoots { get; set; } = new List<string>();
            public List<int> removedAuto { get; set; } = new List<int>();
            public List<PointData> points { get; set; } = new List<PointData>();
        }
        /// <summary>A placed object: catalog name n, shell-local position p, rotation (rx, yaw, rz), scale s.</summary>
        public class ObjData
        {
            public string n { get; set; }
            public float[] p { get; set; }
            public float yaw { get; set; }
            public float rx { get; set; }
            public float rz { get; set; }
            public float[] s { get; set; }
            public bool solid { get; set; }
            public bool helpers { get; set; }
            public string mat { get; set; }
            public string tint { get; set; }
            public float uv { get; set; }
            public List<HoleData> holes { get; set; } = new List<HoleData>();
        }
        /// <summary>A hole in a wall piece: centre (x, y) on its face, width and height.</summary>
        public class HoleData { public float x { get; set; } public float y { get; set; } public float w { get; set; } public float h { get; set; } }
        /// <summary>A game object hidden by the editor: its name, parent path and shell-local position.</summary>
        public class HiddenData { public string name { get; set; } public string parent { get; set; } public float[] p { get; set; } }
        /// <summary>A route point: shell-local position, facing, the NPC it belongs to ("" or null = any), the visit
        /// (-1 = all) and the wait range in seconds.</summary>
        public class PointData
        {
            public float[] p { get; set; }
            public float yaw { get; set; }
            public string npc { get; set; }
            public string name { get; set; }
            public int visit { get; set; } = -1;
            public float wmin { get; set; }
            public float wmax { get; set; }
        }
        /// <summary>What hiding one object switched off, so it can be switched back.</summary>
        public class HiddenRec
        {
            public string Bid; public HiddenData D; public Collider C;
            public List<Renderer> R = new List<Renderer>(); public List<Light> L = new List<Light>();
            // The colliders a hidden root switched off.
            public List<Collider> Cols = new List<Collider>();
        }
        /// <summary>Saved edits being applied to an interior over several frames.</summary>
        public class ApplyJob { public InteriorState St; public BuildingEdits E; public List<ObjData> Left; public float T0; public double Ms; public int Spawned; }

        // ------------------------- editor state -------------------------
        // Mod data (edits.json, owned.json, bebidas.json, buildings.json) lives in this folder of Mods.
        const string DataFolder = "WelroRel";
        // The built-in block's catalog name, and the prefix of game objects picked straight from the map.
        const string CubeName = "cube";
        const string MapPrefix = "mapa:";
        // Screen layout of the editor: top bar height and the side panel widths.
        const float TopH = 44f, LeftW = 320f, RightW = 300f;
        // Grid snap sizes (index 3 is "off") and rotation steps in degrees.
        static readonly float[] GridSteps = { 0.5f, 0.25f, 1f, 0f };
        static readonly float[] RotSteps = { 15f, 45f, 90f, 5f };
        static readonly string[] CatNames = { "Blocks", "Furniture", "Kitchen", "Lights", "Plants", "Other" };
        static readonly Regex[] CatRules = { null, new Regex("sofa|couch|chair|table|bed|desk|shelf|cabinet|drawer", RegexOptions.IgnoreCase),
            new Regex("fridge|stove|oven|sink|kitchen|counter|microwave", RegexOptions.IgnoreCase), new Regex("lamp|light", RegexOptions.IgnoreCase),
            new Regex("plant|tree|flower|bush|pot", RegexOptions.IgnoreCase), null };
        readonly List<ApplyJob> _applyJobs = new List<ApplyJob>();
        readonly HashSet<string> _pathTried = new HashSet<string>();
        Dictionary<string, string> _pathCache;
        int _preIdx; bool _preDone;
        EditsFile _edits = new EditsFile();
        DateTime _editsDiskTime;
        readonly List<CatEntry> _catalog = new List<CatEntry>(), _matCatalog = new List<CatEntry>();
        readonly Dictionary<string, CatEntry> _byName = new Dictionary<string, CatEntry>();
        readonly Dictionary<string, Material> _matByName = new Dictionary<string, Material>(), _tinted = new Dictionary<string, Material>();
        readonly Dictionary<string, Texture2D> _texByName = new Dictionary<string, Texture2D>();
        readonly Dictionary<Vector3, Mesh> _boxMeshes = new Dictionary<Vector3, Mesh>();
        bool _matsCollected;
        readonly Dictionary<int, PlacedRec> _placed = new Dictionary<int, PlacedRec>();
        readonly List<HiddenRec> _hiddenRecs = new List<HiddenRec>();
        readonly HashSet<int> _scanSeen = new HashSet<int>();
        List<MeshFilter> _scanList; bool _scanDone;
        string _bStatus = ""; float _bStatusTime;
        // Route tool: the NPC whose points are shown ("" = shared points) and the visit watched (-1 = all).
        string _routeNpc = ""; int _routeVisit = -1; bool _routeAll;
        string _routeNpcsFor; float _routeNpcsNext;
        readonly List<string> _routeNpcs = new List<string>();
        readonly Dictionary<string, string> _routeTimes = new Dictionary<string, string>();
        readonly Dictionary<string, int> _routeStay = new Dictionary<string, int>();

        // Debug probe: logs what is in the center of the view and climbs its ancestor chain,
        // printing each level's children, renderers and the renderers' combined bounds,
        // then lists the colliders near the hit point.
        void ProbeFacing()
        {
            Camera cam = Camera.main;
            if (cam == null) { LoggerInstance.Warning("[Probe] No main camera."); return; }
            Vector3 from = cam.transform.position, dir = cam.transform.forward;
            // The probe only looks 8 m ahead; a miss logs a warning and stops.
            if (!Physics.Raycast(from, dir, out RaycastHit h, 8f))
            { LoggerInstance.Warning($"[Probe] The ray hits nothing within {8f} m."); return; }
            var sb = new StringBuilder();
            sb.AppendLine("[Probe] ----------------------------------------");
            sb.AppendLine($"[Probe] Camera ({Fmt(from)}) looking ({Fmt(dir)})");
            sb.AppendLine($"[Probe] Hit: '{h.collider.name}' [{h.collider.GetType().Name}] " +
                          $"layer '{LayerMask.LayerToName(h.collider.gameObject.layer)}' " +
                          $"at {h.distance:F2} m, point ({Fmt(h.point)}), trigger={h.collider.isTrigger}");
            int depth = 0;
            // Climbs from the hit collider toward the scene root, stopping at the root or after 10
            // levels (depth 0 to 9).
            for (Transform t = h.collider.transform; t != null && depth < 10; t = t.parent, depth++)
            {
                Bounds b = default; bool any = false;
                // The false argument leaves inactive renderers out of both the count and the
                // bounds.
                var rs = t.GetComponentsInChildren<Renderer>(false);
                // The first renderer's bounds seed the box, because encapsulating into a default
                // Bounds would pull the world origin into the result.
                foreach (var rr in rs) { if (!any) { b = rr.bounds; any = true; } else b.Encapsulate(rr.bounds); }
                int cols = t.GetComponentsInChildren<Collider>(false).Length;
                string bStr = any ? $"center ({Fmt(b.center)}) size ({Fmt(b.size)})" : "no renderers";
                sb.AppendLine($"[Probe]  level {depth}: '{t.name}' children={t.childCount} renderers={rs.Length} colliders={cols} {bStr}");
            }
            sb.AppendLine($"[Probe] Colliders within 3 m of the hit:");
            int shown = 0;
            foreach (var c in Physics.OverlapSphere(h.point, 3f))
            {
                // Shows at most 25 colliders; on the 26th it writes "..." and stops.
                if (shown++ >= 25) { sb.AppendLine($"[Probe]   ..."); break; }
                Bounds bb = c.bounds;
                sb.AppendLine($"[Probe]   '{c.name}' (parent '{(c.transform.parent != null ? c.transform.parent.name : "-")}') " +
                              $"[{c.GetType().Name}] trigger={c.isTrigger} size ({Fmt(bb.size)})");
            }
            // The whole report goes out as one log message, so its lines stay together.
            LoggerInstance.Msg(sb.ToString());
        }
        static string Fmt(Vector3 v) => $"{v.x:F2}, {v.y:F2}, {v.z:F2}";

        /// <summary>
        /// Reads t as an HHMM number and wraps it into 0..2399: 2530 becomes 130, printed "1:30".
        /// </summary>
        static string Hhmm(int t) { t = ((t % 2400) + 2400) % 2400; return $"{t / 100}:{t % 100:00}"; }

        // The NPC behind an event may already be gone; reading it can throw, so only the name
        // is read, and guarded.
        internal static string SafeNpcName(NPC n)
        {
            if (n == null) return null;
            // Returns null for a null NPC, a blank name or a throwing read, so callers only need
            // to test for null.
            try { string s = n.FullName; return string.IsNullOrWhiteSpace(s) ? null : s; }
            catch (Exception) { return null; }
        }

        // NPC names compared ignoring case.
        static bool SameNpc(string a, string b)
            => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

        // Every NPC that has a stop here and what is said about it: the stop's times, and which NPCs
        // the editor already has points for. Asked of the game occasionally, not every frame.
        void RefreshRouteNpcs()
        {
            if (_bst == null) return;
            // Same building and less than 5 s since the last refresh: the lists are left as they
            // are.
            if (_routeNpcsFor == _bst.Id && Time.unscaledTime < _routeNpcsNext) return;
            // first is true when the building changed, which later forces a fresh NPC selection.
            bool first = _routeNpcsFor != _bst.Id; _routeNpcsFor = _bst.Id; _routeNpcsNext = Time.unscaledTime + 5f;
            // All four collections are rebuilt from scratch on each refresh.
            _routeNpcs.Clear(); _routeTimes.Clear(); _routeStay.Clear(); _routeVisits.Clear();
            Il2CppArrayBase<NPCEvent_StayInBuilding> evs = null;
            // FindObjectsOfTypeAll also returns inactive objects and assets, which the scene and
            // activeSelf checks below filter out.
            try { evs = Resources.FindObjectsOfTypeAll<NPCEvent_StayInBuilding>(); } catch (Exception) { }
            if (evs != null)
                foreach (var ev in evs)
                {
                    try
                    {
                        if (ev == null || ev.npc == null || !ev.gameObject.scene.IsValid() || !ev.gameObject.activeSelf) continue;
                        if (!EventIsHere(ev)) continue;
                        string n = SafeNpcName(ev.npc); if (n == null) continue;
                        string when = ""; int stay = 0;
                        try
                        {
                            stay = ev.Duration;
                            // Example: StartTime 1830 and Duration 90 give a start of 1110 minutes
                            // and end = 1200, which prints "18:30 to 20:00 (90 min)". StartTime
                            // 2300 with 120 min gives end 1500 → 2500 → Hhmm wraps it to "1:00".
                            int st = ev.StartTime, end = st / 100 * 60 + st % 100 + stay;
                            AddVisit(n, st / 100 * 60 + st % 100, stay);
                            when = $"{Hhmm(st)} to {Hhmm((end / 60) * 100 + end % 60)} ({stay} min)";
                        } catch (Exception) { try { when = ev.GetTimeDescription(); } catch (Exception) { } }
                        // The longest stay of the NPC here is kept per NPC.
                        if (stay > 0 && (!_routeStay.TryGetValue(n, out int bs) || stay > bs)) _routeStay[n] = stay;
                        // A second stop of the same NPC adds its time text, unless that text is
                        // already there. The NPC is put in _routeNpcs only the first time it is
                        // seen.
                        if (_routeTimes.TryGetValue(n, out string prev))
                        { if (!string.IsNullOrEmpty(when) && !prev.Contains(when)) _routeTimes[n] = prev + ", " + when; }
                        else { _routeNpcs.Add(n); _routeTimes[n] = when; }
                    }
                    catch (Exception) { }
                }
            // With _routeAll set, every named NPC in _npcList is listed, even without a stop here.
            if (_routeAll)
                foreach (var n in _npcList)
                {
                    string nm = SafeNpcName(n); if (nm != null && !_routeNpcs.Contains(nm)) _routeNpcs.Add(nm);
                }
            var cur = EditsFor(_bst.Id);
            // NPCs that own saved points stay selectable even when no stop of theirs was found;
            // names are compared ignoring case.
            foreach (var pt in cur.points)
                if (!string.IsNullOrEmpty(pt.npc) && !_routeNpcs.Exists(x => SameNpc(x, pt.npc))) _routeNpcs.Add(pt.npc);
            _routeNpcs.Sort(StringComparer.OrdinalIgnoreCase);
            // On a new building, or when the selected NPC is gone, the first name in sort order is
            // selected, or "" when the list is empty.
            if (first || (_routeNpc != "" && !_routeNpcs.Exists(x => SameNpc(x, _routeNpc))))
                SetRouteNpc(_routeNpcs.Count > 0 ? _routeNpcs[0] : "");
        }
        void SetRouteNpc(string n)
        {
            // A different NPC resets the visit filter to -1; the point selection, and a number
            // being edited for it, are cleared in every case.
            if (!SameNpc(n, _routeNpc)) _routeVisit = -1; // visits belong to the NPC: a new one watches all
            _routeNpc = n; _selPoint = -1; _numEdit = null; _numPendId = null;
        }

        // Minutes of day as a clock time (rolls over at midnight).
        static string MinTxt(int m) { m = ((m % 1440) + 1440) % 1440; return $"{m / 60}:{m % 60:00}"; }

        // Whether a scheduled stop happens at THIS building: the stop's door, one of the building's
        // doors, or the building's position has to match ours.
        bool EventIsHere(NPCEvent_StayInBuilding ev)
        {
            // A door matches when its instance id equals a stored non-zero StaticDoorId, or when
            // it lies within 4 m of one of our doors' centers.
            bool DoorMatch(StaticDoor door) {
                if (door == null) return false; int id = door.GetInstanceID();
                foreach (var x in _bst.Doors)
                    if ((x.StaticDoorId != 0 && x.StaticDoorId == id) || Vector3.Distance(x.Center, door.transform.position) < 4f) return true;
                return false;
            }
            // Each lookup has its own try, so a throwing Door property still lets the building's
            // doors and position be checked.
            try { if (DoorMatch(ev.Door)) return true; } catch (Exception) { }
            try
            {
                var b = ev.Building; if (b == null) return false;
                try { var ds = b.Doors; if (ds != null) for (int i = 0; i < ds.Length; i++) if (DoorMatch(ds[i])) return true; }
                catch (Exception) { }
                // Compares positions in the horizontal plane only. The radius is at least 8 m:
                // with HX 6 and HZ 3 it is max(8, 6 + 4) = 10 m.
                if (_bst.ShellT != null &&
                    Vector3.Distance(new Vector3(b.transform.position.x, 0, b.transform.position.z),
                                     new Vector3(_bst.ShellT.position.x, 0, _bst.ShellT.position.z))
                    < Mathf.Max(8f, Mathf.Max(_bst.HX, _bst.HZ) + 4f)) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A point shows only for the selected NPC; SameNpc treats a null name as "". With a named
        /// NPC, its visit must also equal _routeVisit. With "" selected, NPC-less points show
        /// whatever their visit.
        /// </summary>
        bool PointVisible(PointData pt)
            => SameNpc(pt.npc, _routeNpc) && (_routeNpc == "" || pt.visit == _routeVisit);

        /// <summary>
        /// Both step sizes are read from their arrays at the current indices, so each index must
        /// stay inside its array.
        /// </summary>
        float Grid => GridSteps[_gridIdx];
        float RotStep => RotSteps[_rotIdx];

        /// <summary>
        /// Rule 0 is never tested and null rules are skipped. The first matching rule wins; with no
        /// match the result is the last index of CatNames.
        /// </summary>
        static int Categorize(string name)
        {
            for (int i = 1; i < CatRules.Length; i++)
                if (CatRules[i] != null && CatRules[i].IsMatch(name)) return i;
            return CatNames.Length - 1;
        }

        /// <summary>
        /// Screen layout: a top bar of height TopH, a 30 px strip at the bottom, and the left and
        /// right panels filling the height between them.
        /// </summary>
        Rect TopRect => new Rect(0f, 0f, Screen.width, TopH);
        Rect BottomRect => new Rect(0f, Screen.height - 30f, Screen.width, 30f);
        Rect LeftRect => new Rect(0f, TopH, LeftW, Screen.height - TopH - 30f);
        Rect RightRect => new Rect(Screen.width - RightW, TopH, RightW, Screen.height - TopH - 30f);

        Transform Shell => _bst.ShellT;

        /// <summary>
        /// edits.json lives in DataFolder under the MelonLoader Mods directory.
        /// </summary>
        static string EditsPath => Path.Combine(MelonEnvironment.ModsDirectory, DataFolder, "edits.json");

        void BackgroundStep()
        {
            // Background work pauses while build mode is on.
            if (_build) return;
            if (!_scanDone)
            {
                if (_scanList == null)
                {
                    // The catalog scan starts only 20 s after the scene loaded, and then runs in
                    // slices of ScanBudget(1.5f), one per call.
                    if (Time.time - _sceneLoadedAt < 20f) return;
                    StartScan();
                }
                ScanBudget(1.5f);
                return;
            }
            if (!_preDone)
            {
                // Runs once after the scan: the thumbnail cameras are switched off and lose their
                // render targets.
                _preDone = true;
                foreach (ThumbSlot s in _slots)
                    if (s.Cam != null) { s.Cam.enabled = false; s.Cam.targetTexture = null; }
            }
        }

        void LoadEdits()
        {
            // Every cache and queued job is cleared first, so a missing or unreadable file leaves
            // an empty EditsFile.
            _applyJobs.Clear();
            _pathTried.Clear();
            _preIdx = 0; _preDone = false;
            _edits = new EditsFile(); _catalog.Clear(); _byName.Clear(); _matCatalog.Clear(); _matByName.Clear(); _texByName.Clear(); _matsCollected = false;
            _tinted.Clear();
            _boxMeshes.Clear(); _scanList = null; _scanDone = false; _scanSeen.Clear(); _placed.Clear(); _hiddenRecs.Clear(); _slots.Clear();
            _pv = null; _pvEntry = null; _thumbRig = null; _uiRoot = null; _uiPool.Clear(); _fcCam = null;
            try
            {
                if (!File.Exists(EditsPath)) return;
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                EditsFile le = JsonSerializer.Deserialize<EditsFile>(File.ReadAllText(EditsPath), opts);
                // A file that parses but has no buildings map is ignored and the empty default is
                // kept.
                if (le?.buildings != null) _edits = le;
                _editsDiskTime = File.GetLastWriteTimeUtc(EditsPath);
                // Each building's lists are cleaned before any of them is applied.
                foreach (BuildingEdits se in _edits.buildings.Values) Normalize(se);
                LoggerInstance.Msg($"[Build] edits.json loaded ({_edits.buildings.Count} buildings with changes)");
            }
            catch (Exception e) { LoggerInstance.Error("[Build] Error reading edits.json: " + e.Message); }
        }

        static void Normalize(BuildingEdits e)
        {
            // Null lists become empty, so later code can iterate them without null checks.
            if (e.removedAuto == null) e.removedAuto = new List<int>(); if (e.objects == null) e.objects = new List<ObjData>(); if (e.hidden == null) e.hidden = new List<HiddenData>();
            if (e.points == null) e.points = new List<PointData>(); if (e.hiddenRoots == null) e.hiddenRoots = new List<string>();
            // Points and objects whose position or scale isn't three numbers are dropped, as are
            // objects without a model name.
            e.points.RemoveAll(pt => pt == null || pt.p == null || pt.p.Length != 3);
            e.objects.RemoveAll(o => o == null || o.p == null || o.p.Length != 3 || o.s == null || o.s.Length != 3 || string.IsNullOrEmpty(o.n));
            foreach (ObjData o in e.objects) if (o.holes == null) o.holes = new List<HoleData>();
            // Map pieces saved twice at nearly the same spot: only one of each pair is kept
            for (int i = e.objects.Count - 1; i >= 0; i--)
            {
                ObjData m = e.objects[i];
                if (!m.n.StartsWith(MapPrefix)) continue;
                for (int j = 0; j < e.objects.Count; j++)
                {
                    ObjData m2 = e.objects[j];
                    if (j == i || m2.n != m.n) continue;
                    float dx = m.p[0] - m2.p[0], dz = m.p[2] - m2.p[2], dy = m.p[1] - m2.p[1];
                    if (dx * dx + dz * dz > 0.25f || Mathf.Abs(dy) > 0.5f) continue;
                    if (dy > 0 || (dy == 0 && i > j)) { e.objects.RemoveAt(i); break; }
                }
            }
        }

        void SaveEdits()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(EditsPath));
                File.WriteAllText(EditsPath, JsonSerializer.Serialize(_edits, new JsonSerializerOptions { WriteIndented = true }));
                _editsDiskTime = File.GetLastWriteTimeUtc(EditsPath);
                Toast("Saved");
            }
            catch (Exception e) { LoggerInstance.Error("[Build] Error writing edits.json: " + e.Message); }
        }

        /// <summary>
        /// The text is kept for the build UI's status line; outside build mode it also pops up as a
        /// game notification.
        /// </summary>
        void Toast(string s) { _bStatus = s; _bStatusTime = Time.unscaledTime; if (!_build) Notify(s); }

        // The game's own notification popup (icon + two-line text).
        void Notify(string title, string sub = "")
        {
            try
            {
                var nm = UnityEngine.Object.FindObjectOfType<NotificationsManager>();
                // Without a notifications manager the message only goes to the log.
                if (nm == null) { LoggerInstance.Msg("[Notify] " + title); return; }
                Sprite icon = null;
                // The icon is the first one found among the listed item ids; lookup errors are
                // ignored, and the icon stays null if none has one.
                foreach (string id in new[] { "cash", "cuke" })
                    try { var d = Registry.GetItem(id); if (d != null && d.Icon != null) { icon = d.Icon; break; } } catch (Exception) { }
                nm.SendNotification(title, sub, icon, 5f, true);
            }
            catch (Exception e) { LoggerInstance.Msg($"[Notify] {title} ({e.Message})"); }
        }

        BuildingEdits EditsFor(string id)
        {
            // A missing building gets an empty entry, which is stored, so asking for it also adds
            // it to _edits.
            if (!_edits.buildings.TryGetValue(id, out BuildingEdits e)) { e = new BuildingEdits(); _edits.buildings[id] = e; }
            return e;
        }

        void ApplyEdits(string id, InteriorState st)
        {
            if (!_edits.buildings.TryGetValue(id, out BuildingEdits e)) return;
            // Automatic pieces are matched by list index: piece i is shown unless removedAuto
            // contains i, so this depends on st.Auto keeping the same order.
            for (int i = 0; i < st.Auto.Count; i++)
                if (st.Auto[i] != null) st.Auto[i].SetActive(!e.removedAuto.Contains(i));
            // A job already queued for this same state is dropped, so its objects are not spawned
            // twice.
            _applyJobs.RemoveAll(j => ReferenceEquals(j.St, st));
            // With nothing to spawn or hide, no job is queued; the automatic pieces were already
            // set above.
            if (e.objects.Count == 0 && (e.hiddenRoots == null || e.hiddenRoots.Count == 0) && e.hidden.Count == 0) return;
            // The job works on a copy of the objects list, so consuming it leaves the saved edits
            // unchanged.
            _applyJobs.Add(new ApplyJob { St = st, E = e, Left = new List<ObjData>(e.objects), T0 = Time.realtimeSinceStartup });
        }

        static string PathCacheFile => Path.Combine(MelonEnvironment.ModsDirectory, DataFolder, "catalog_paths.json");

        // Spawns saved objects a few milliseconds per frame.
        void ApplyJobsStep()
        {
            if (_applyJobs.Count == 0) return;
            var sw = Stopwatch.StartNew();
            bool waiting = false;
            for (int i = 0; i < _applyJobs.Count; i++)
            {
                ApplyJob job = _applyJobs[i];
                // Jobs whose state or shell is gone are removed; jobs of an inactive interior are
                // kept but skipped.
                if (job.St == null || job.St.ShellT == null || !job.St.Active)
                {
                    if (job.St == null || job.St.ShellT == null) _applyJobs.RemoveAt(i--);
                    continue;
                }
                double start = sw.Elapsed.TotalMilliseconds;
                int k = 0;
                // All jobs share the 4 ms budget, measured from the start of this call.
                while (k < job.Left.Count && sw.Elapsed.TotalMilliseconds < 4d)
                {
                    ObjData d = job.Left[k];
                    if (Resolvable(d.n))
                    {
                        // A model that resolves leaves the queue even when SpawnObject returns
                        // null; only non-null results are counted.
                        job.Left.RemoveAt(k);
                        if (SpawnObject(job.St, d) != null) job.Spawned++;
                    }
                    else if (!_customLoaded || !_scanDone) { waiting = true; k++; }
                    else
                    {
                        // Once everything has loaded, a model that still can't be found is logged
                        // and dropped.
                        LoggerInstance.Warning("[Build] Model '" + d.n + "' is not in the catalog; skipped.");
                        job.Left.RemoveAt(k);
                    }
                }
                job.Ms += sw.Elapsed.TotalMilliseconds - start;
                // A finished job is completed and removed; i-- keeps the loop on the next job.
                if (job.Left.Count == 0) { FinishApplyJob(job); _applyJobs.RemoveAt(i--); }
                // When the budget is spent, the remaining jobs wait for the next call.
                if (sw.Elapsed.TotalMilliseconds >= 4d) break;
            }
            // Objects waiting on the scan make it run with a larger slice, ScanBudget(5f), started
            // here if needed.
            if (waiting && _customLoaded && !_scanDone)
            {
                if (_scanList == null) StartScan();
                ScanBudget(5f);
            }
        }

        bool Resolvable(string n)
        {
            // Cube and catalog names, and any name with MapPrefix, count as resolvable right away;
            // cached paths are tried only after custom content has loaded.
            if (n == CubeName || _byName.ContainsKey(n)) return true;
            if (n != null && n.StartsWith(MapPrefix)) return true;
            if (_customLoaded && TryCachedPath(n)) return true;
            return false;
        }

        bool TryCachedPath(string n)
        {
            // Each name is tried at most once per load, because _pathTried is cleared only in
            // LoadEdits.
            if (!_pathTried.Add(n)) return false;
            // The path cache is read lazily, once; a missing or broken file leaves it empty.
            if (_pathCache == null)
            {
                _pathCache = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(PathCacheFile))
                        _pathCache = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathCacheFile)) ?? _pathCache;
                }
                catch (Exception) { }
            }
            if (!_pathCache.TryGetValue(n, out string path)) return false;
            try
            {
                Transform root = FindPath(path);
                if (root == null) return false;
                // Scans only the subtree at the cached path, then reports whether that scan put
                // the name in the catalog.
                ScanRoot(root);
            }
            catch (Exception) { return false; }
            return _byName.ContainsKey(n);
        }

        void SavePathCache()
        {
            try
            {
                // Starts from the old cache, so entries for names not in the current catalog are
                // kept.
                var all = _pathCache != null ? new Dictionary<string, string>(_pathCache) : new Dictionary<string, string>();
                foreach (CatEntry c in _catalog)
                {
                    // Only game objects are stored, and only those in a valid scene: custom
                    // entries, cubes and entries without a source are skipped.
                    if (c.Custom || c.Src == null || c.IsCube) continue;
                    try { if (c.Src.gameObject.scene.IsValid()) all[c.Name] = FullPath(c.Src); } catch (Exception) { }
                }
                File.WriteAllText(PathCacheFile, JsonSerializer.Serialize(all));
                _pathCache = all;
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't save catalog_paths.json: " + e.Message); }
        }

        /// <summary>
        /// Runs once all of a job's objects are handled: hidden roots first, then saved hidden
        /// objects, then the frame, pocket and nav steps.
        /// </summary>
        void FinishApplyJob(ApplyJob job)
        {
            InteriorState st = job.St;
            BuildingEdits e = job.E;
            if (e.hiddenRoots != null)
                foreach (string p in e.hiddenRoots) HideRoot(st, FindPath(p));
            int hidden = HideSaved(st, e);
            FitFrames(st);
            HidePocket(st);
            BakeNav(st);
            // The log shows both the wall time since the job was queued and the milliseconds of
            // actual work.
            LoggerInstance.Msg($"[Build] {st.Id}: {job.Spawned}/{e.objects.Count} of your objects in {Time.realtimeSinceStartup - job.T0:F1} s " +
                               $"({job.Ms:F0} ms of work), {e.removedAuto.Count} automatic walls changed, {hidden} game objects hidden");
        }

        void FlushApplyJobs(InteriorState st)
        {
            // Walks backward because matching jobs are removed while looping.
            for (int i = _applyJobs.Count - 1; i >= 0; i--)
            {
                ApplyJob job = _applyJobs[i];
                if (!ReferenceEquals(job.St, st)) continue;
                _applyJobs.RemoveAt(i);
                // Names not yet in the catalog are searched for in one pass before the remaining
                // objects are spawned in this call.
                var missing = new HashSet<string>();
                foreach (ObjData d in job.Left)
                    if (d.n != CubeName && !_byName.ContainsKey(d.n)) missing.Add(d.n);
                if (missing.Count > 0) ScanUntilFound(missing);
                foreach (ObjData d in job.Left)
                    if (SpawnObject(st, d) != null) job.Spawned++;
                job.Left.Clear();
                FinishApplyJob(job);
            }
        }

        /// <summary>
        /// Does the same spawning and hiding in one call without a job; unlike FinishApplyJob it
        /// does not call HidePocket or BakeNav.
        /// </summary>
        void ApplyObjectsAndHidden(InteriorState st, BuildingEdits e)
        {
            var missing = new HashSet<string>();
            foreach (ObjData d in e.objects)
                if (d.n != CubeName && !_byName.ContainsKey(d.n)) missing.Add(d.n);
            if (missing.Count > 0) ScanUntilFound(missing);
            int spawned = 0;
            foreach (ObjData d in e.objects)
                if (SpawnObject(st, d) != null) spawned++;
            if (e.hiddenRoots != null)
                foreach (string p in e.hiddenRoots) HideRoot(st, FindPath(p));
            int hidden = HideSaved(st, e);
            FitFrames(st);
            LoggerInstance.Msg($"[Build] {st.Id}: {spawned}/{e.objects.Count} of your objects, {e.removedAuto.Count} automatic walls changed, {hidden} game objects hidden");
        }

        int HideSaved(InteriorState st, BuildingEdits e)
        {
            int count = 0;
            foreach (HiddenData hd in e.hidden)
            {
                if (hd?.p == null || hd.p.Length != 3) continue;
                // Positions are stored relative to the shell and turned into world space here. A
                // collider within 0.6 m must also match by name and parent name, with "" for no
                // parent.
                foreach (Collider c in Physics.OverlapSphere(st.ShellT.TransformPoint(new Vector3(hd.p[0], hd.p[1], hd.p[2])), 0.6f))
                {
                    if (c == null || c.name != hd.name) continue;
                    if ((c.transform.parent != null ? c.transform.parent.name : "") != hd.parent) continue;
                    HideObject(st, c, hd);
                    count++;
                    // Only the first matching collider is hidden for each record.
                    break;
                }
            }
            return count;
        }

        void HideRoot(InteriorState st, Transform root)
        {
            if (root == null) return;
            var rec = new HiddenRec { Bid = st.Id, D = null, C = null };
            // Inactive children are included. Every renderer id is recorded in _ourHidden, but
            // only renderers that were enabled are switched off and kept in the record.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                _ourHidden.Add(r.GetInstanceID());
                if (r.enabled) { r.enabled = false; st.HiddenRenderers.Add(r); rec.R.Add(r); }
            }
            _hiddenRecs.Add(rec);
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders and colliders that are already off are left alone; the others
                // are switched off and listed once in st.Colliders.
                if (c == null || !c.enabled || c.isTrigger) continue;
                c.enabled = false; rec.Cols.Add(c);
                if (!st.Colliders.Contains(c)) st.Colliders.Add(c);
            }
        }

        void HideObject(InteriorState st, Collider c, HiddenData hd)
        {
            var rec = new HiddenRec { Bid = st.Id, D = hd, C = c };
            // The bounds are read before the collider is switched off, because a disabled collider
            // reports empty bounds, and HideLoosePieces needs the real box.
            Bounds b = c.bounds;
            c.enabled = false;
            if (!st.Colliders.Contains(c)) st.Colliders.Add(c);
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that were already off are not recorded.
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                _ourHidden.Add(r.GetInstanceID());
                st.HiddenRenderers.Add(r);
                rec.R.Add(r);
            }
            HideLoosePieces(st, c.transform, b, rec);
            _hiddenRecs.Add(rec);
        }

        /// <summary>(Re)builds the shell's inner walls around its doorways with BuildWall, under one
        /// "Frames" child that replaces the previous one; the floor and ceiling stay the game's.</summary>
        void FitFrames(InteriorState st)
        {
            if (st.ShellT == null) return;
            Transform old = st.ShellT.Find("Frames");
            if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            var frames = new GameObject("Frames").transform; frames.SetParent(st.ShellT, false);
            var sink = new List<GameObject>();
            for (int w = 0; w < 4; w++)
            {
                bool xWall = w < 2; float sign = w % 2 == 0 ? 1f : -1f;
                var gaps = new List<DoorGap>();
                foreach (DoorRt d in st.Doors)
                {
                    Vector3 l = st.ShellT.InverseTransformPoint(d.Center), o = st.ShellT.InverseTransformDirection(d.Out);
                    if (xWall ? Mathf.Abs(o.x) > 0.7f && Mathf.Sign(o.x) == sign : Mathf.Abs(o.z) > 0.7f && Mathf.Sign(o.z) == sign)
                        gaps.Add(new DoorGap { Center = xWall ? l.z : l.x, Width = d.Width, Height = d.Height + WallInset });
                }
                float half = xWall ? st.HZ : st.HX;
                BuildWall(frames, st.Mat, sink, xWall, sign, xWall ? st.HX : st.HZ, -half, half, WallThickness, st.YMin, st.YMax, gaps);
            }
        }

        /// <summary>Hides the small game props left in the pocket between the shell and the building's
        /// own walls (within 1 m outside the shell), which would show through the gaps.</summary>
        void HidePocket(InteriorState st)
        {
            if (st.ShellT == null) return;
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || r.transform.IsChildOf(st.ShellT) || r.bounds.size.magnitude > 1.5f) continue;
                Vector3 l = st.ShellT.InverseTransformPoint(r.bounds.center);
                bool inPocket = Mathf.Abs(l.x) < st.HX + 1f && Mathf.Abs(l.z) < st.HZ + 1f && l.y > st.YMin && l.y < st.YMax
                    && (Mathf.Abs(l.x) > st.HX || Mathf.Abs(l.z) > st.HZ);
                if (!inPocket) continue;
                r.enabled = false; st.HiddenRenderers.Add(r); _ourHidden.Add(r.GetInstanceID());
            }
        }
    }
}
