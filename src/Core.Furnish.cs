/*
 * Furnishes building interiors through a set of connected steps. An incremental scan walks every
 * loaded MeshFilter, climbs to a prop-sized holder and catalogs it under a cleaned name; the
 * filter then groups that catalog into grid rows of three per category. Spawning resolves a saved
 * name through FindEntry, builds a wrapper with BuildModel, which either copies the model node by
 * node or clones a machine, and registers it in _placed and the interior's User list. Loose small
 * renderers and lights inside a shell's footprint are hidden and recorded per building, so
 * UnhideAll can reverse them. Undo and redo keep JSON snapshots of the active building's edits,
 * and RestoreState rebuilds that building from one, so both need _bst set.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using Il2CppInterop.Runtime.Attributes;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- catalog types -------------------------
        /// <summary>A placeable model: a scene object (Src) or custom model, the cube, or a material (MatRef).</summary>
        public class CatEntry
        {
            public string Name; public Transform Src; public Vector3 Size, BottomCenter; public int Cat;
            public bool IsCube, Custom; public GameObject Functional; public Material MatRef;
            public RenderTexture Thumb; public bool ThumbReady;
        }
        /// <summary>A row of the catalog grid: a category header, or up to three entries.</summary>
        public class GridRow { public string Header; public List<CatEntry> Items = new List<CatEntry>(); }
        /// <summary>A placed object in the scene with its data, entry and the shell's material; Sig is the
        /// last applied state, cleared to force a rebuild.</summary>
        public class PlacedRec { public ObjData D; public GameObject Go; public CatEntry E; public Material Mat; public string Sig; }

        // ------------------------- catalog state -------------------------
        // Mesh names that are LOD copies, helper objects, generic or junk are left out of the catalog.
        static readonly Regex ExtraLod = new Regex(@"_LOD[1-9]|LOD[1-9]$", RegexOptions.IgnoreCase);
        static readonly Regex HelperName = new Regex("collider|trigger|helper|navmesh|occluder|shadow", RegexOptions.IgnoreCase);
        static readonly Regex GenericName = new Regex(@"^(Cube|Plane|Quad|Sphere|Cylinder|default|Mesh|GameObject)$", RegexOptions.IgnoreCase);
        static readonly Regex JunkName = new Regex("debug|test|placeholder|dummy", RegexOptions.IgnoreCase);
        readonly HashSet<string> _helperLogged = new HashSet<string>();
        readonly int[] _catCount = new int[CatNames.Length];
        readonly List<GridRow> _rows = new List<GridRow>();
        readonly List<string> _undo = new List<string>(), _redo = new List<string>();
        static readonly HashSet<int> _ourHidden = new HashSet<int>();
        CatEntry _cubeEntry = new CatEntry { Name = CubeName, IsCube = true, Size = Vector3.one, Cat = 0 };
        int _chip = -1, _scanIdx, _shownCount;
        string _search = "", _lastFilterKey;

        /// <summary>
        /// Disables small, collider-free renderers whose bounds center lies in the footprint, plus
        /// enabled lights positioned inside it, and records each one in rec so UnhideAll can
        /// restore it. Hidden renderers also go into the interior's HiddenRenderers and the shared
        /// _ourHidden id set.
        /// </summary>
        void HideLoosePieces(InteriorState st, Transform t, Bounds cb, HiddenRec rec)
        {
            if (cb.size.sqrMagnitude < 0.000001f) return; // no footprint yet (shell not scanned)
            // Bounds is a struct passed by value, so this grows only the local copy: 0.6 added to
            // the size is 0.3 per side on each axis, which catches pieces centered just outside
            // the measured shell box.
            cb.Expand(0.6f);
            // search from up to two levels above the shell
            Transform search = t;
            // At most two parent hops. A shell that is a scene root searches from itself, and one
            // with a single parent stops at that parent.
            for (int up = 0; up < 2 && search.parent != null; up++) search = search.parent;
            var rs = search.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null || !r.enabled) continue;
                if (_ourHidden.Contains(r.GetInstanceID())) continue; // already one of ours
                // A collider on the renderer or any of its children marks it as solid, so it stays
                // visible; only non-solid clutter is hidden.
                if (r.GetComponentInChildren<Collider>(true) != null) continue;
                Bounds b = r.bounds; // real shells are tens of m
                // The largest axis decides: a 3 × 2 × 1 m cabinet passes, a 20 m wall slab is
                // skipped.
                if (Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) > 8f) continue;
                // Only the bounds center is tested, so a piece lying half outside the footprint is
                // still hidden.
                if (!cb.Contains(b.center)) continue;
                r.enabled = false; _ourHidden.Add(r.GetInstanceID());
                st.HiddenRenderers.Add(r);
                rec.R.Add(r);
            }
            // lights inside the footprint are switched off too
            var ls = search.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < ls.Length; i++)
            {
                Light l = ls[i];
                if (l == null || !l.enabled) continue;
                if (!cb.Contains(l.transform.position)) continue;
                // Lights go only into rec.L, not into _ourHidden or HiddenRenderers.
                l.enabled = false; rec.L.Add(l);
            }
        }
        /// <summary>
        /// Walks _hiddenRecs backwards so that RemoveAt(i) never shifts an entry still to be
        /// visited. For this building's records it re-enables the colliders, lights and renderers
        /// and drops each from the state's lists.
        /// </summary>
        void UnhideAll(InteriorState st)
        {
            for (int i = _hiddenRecs.Count - 1; i >= 0; i--)
            {
                HiddenRec r = _hiddenRecs[i];
                if (r.Bid != st.Id) continue; // un-hiding the OTHER interior's shell from here would nuke it
                // r.C is an optional collider, and r.Cols a hidden root's; turning them back on
                // also removes them from st.Colliders.
                if (r.C != null) { r.C.enabled = true; st.Colliders.Remove(r.C); }
                foreach (Collider rc in r.Cols) if (rc != null) { rc.enabled = true; st.Colliders.Remove(rc); }
                foreach (Light l in r.L) if (l != null) l.enabled = true;
                foreach (Renderer rd in r.R)
                {
                    if (rd == null) continue;
                    // No longer ours: hiding the piece again hides this renderer again too.
                    rd.enabled = true; _ourHidden.Remove(rd.GetInstanceID());
                    st.HiddenRenderers.Remove(rd);
                }
                _hiddenRecs.RemoveAt(i);
            }
        }

        // ----- undo/redo -----
        static string Ser(BuildingEdits e)
        {
            // Each snapshot is the whole BuildingEdits as JSON text, so a stored entry is a frozen
            // string that later edits to the live object cannot change.
            return JsonSerializer.Serialize(e);
        }
        /// <summary>
        /// Call before an edit. It stores the building's current state, keeps the newest 100
        /// snapshots, and clears redo, because a new edit starts a fresh branch of history.
        /// </summary>
        void PushUndo()
        {
            if (_bst == null) return;
            _undo.Add(Ser(EditsFor(_bst.Id)));
            // At 101 entries the oldest one, at index 0, is dropped.
            if (_undo.Count > 100) _undo.RemoveAt(0);
            _redo.Clear();
        }
        void Undo()
        {
            if (_undo.Count == 0) { Toast("Nothing to undo"); return; }
            _redo.Add(Ser(EditsFor(_bst.Id))); // _edits.buildings[bid] holds the LIVE state
            // Pops the newest snapshot. The current state was pushed to redo first, so Redo can
            // return to it.
            string snap = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
            RestoreState(snap);
            Toast("Undone");
        }
        void Redo()
        {
            if (_redo.Count == 0) { Toast("Nothing to redo"); return; }
            // Mirror of Undo: the live state goes onto the undo stack before the redo snapshot is
            // applied, and unlike PushUndo this leaves the rest of redo intact.
            _undo.Add(Ser(EditsFor(_bst.Id)));
            string snap = _redo[_redo.Count - 1]; _redo.RemoveAt(_redo.Count - 1);
            RestoreState(snap);
            Toast("Redone");
        }
        /// <summary>
        /// Makes the snapshot the active building's live edits, then rebuilds the scene to match.
        /// User-placed objects are destroyed and respawned, auto objects are toggled by index, and
        /// hidden pieces are unhidden and then hidden again from the snapshot.
        /// </summary>
        void RestoreState(string js)
        {
            BuildingEdits snap = JsonSerializer.Deserialize<BuildingEdits>(js);
            Normalize(snap);
            _edits.buildings[_bst.Id] = snap;
            // Selection and drags end before the objects they may refer to are destroyed below.
            ClearSelection();
            EndDrags();
            // Destroy only completes at the end of the frame, so SetActive(false) takes each
            // object out of play at once; each is also dropped from _placed.
            foreach (GameObject g in _bst.User) if (g != null) { _placed.Remove(g.GetInstanceID()); g.SetActive(false); UnityEngine.Object.Destroy(g); }
            _bst.User.Clear();
            // Auto objects are never destroyed, only shown or hidden, so removedAuto holds indices
            // into _bst.Auto.
            for (int i = 0; i < _bst.Auto.Count; i++) if (_bst.Auto[i] != null) _bst.Auto[i].SetActive(!snap.removedAuto.Contains(i));
            UnhideAll(_bst);             // this building only
            _applyJobs.RemoveAll(j => j.St == _bst); // an in-flight bake would recreate the snapshot's colors
            ApplyObjectsAndHidden(_bst, snap); // this building only
            // Pocket hiding and tunnel face matching run last, after the objects and hidden pieces
            // are back.
            HidePocket(_bst); MatchTunnelFace(_bst);
        }
        // Game helpers conventionally parent under a node named bounds/boo/walk_mesh/gizmos/proxy,
        // or use an invisible/wireframe-only material.
        static bool IsHelper(Renderer r, Transform root)
        {
            // Checks every transform from the renderer up to, but not including, root, so the
            // model root's own name never makes a match.
            for (Transform t = r.transform; t != null && t != root; t = t.parent)
                if (HelperName.IsMatch(t.name)) return true;
            // Next each material: a helper-style material name is an immediate match.
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                if (HelperName.IsMatch(m.name)) return true;
                string sh = m.shader != null ? m.shader.name : "";
                // unlit-family material and (nearly) flat in some axis = gizmo plane
                if (sh.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Vector3 wsz = Vector3.Scale(mf.sharedMesh.bounds.size, r.transform.lossyScale);
                // The mesh size is scaled by lossyScale first: a 2 × 0.01 × 2 mesh at scale 1 has
                // a smallest world axis of 0.01, below 0.02, so it counts as a helper.
                if (Mathf.Min(Mathf.Abs(wsz.x), Mathf.Min(Mathf.Abs(wsz.y), Mathf.Abs(wsz.z))) < 0.02f) return true;
            }
            return false;
        }
        /// <summary>
        /// Shows or hides every helper renderer under root. The names are logged only the first
        /// time a model name comes up, because _helperLogged.Add returns false for repeats.
        /// </summary>
        void SetHelpers(GameObject root, bool show, string modelName)
        {
            var found = new List<string>();
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer x = rs[i];
                if (x == null || !IsHelper(x, root.transform)) continue;
                x.enabled = show;
                found.Add(x.name);
            }
            if (found.Count > 0 && _helperLogged.Add(modelName))
                LoggerInstance.Msg("[Build] '" + modelName + "': game helpers detected: " + string.Join(", ", found));
        }
        // An ENABLED mesh, or one this mod disabled; extra LOD levels and combined meshes don't count.
        static bool VisibleMesh(MeshFilter mf, out MeshRenderer mr)
        {
            mr = null;
            if (mf == null || mf.sharedMesh == null) return false;
            mr = mf.GetComponent<MeshRenderer>();
            if (mr == null) return false;
            // A renderer disabled by HideLoosePieces still counts, so hiding a building's clutter
            // neither shrinks model bounds nor drops pieces from the catalog.
            if (!mr.enabled && !_ourHidden.Contains(mr.GetInstanceID())) return false;
            if (ExtraLod.IsMatch(mf.name)) return false;
            // A static-batch combined mesh holds geometry from many objects, so its bounds would
            // not describe this one piece.
            if (mf.sharedMesh.name.StartsWith("Combined Mesh")) return false;
            return true;
        }
        // "Window_004.5 (1)(2)(5)(12)"/"Bed.008_59" strip into one cataloging unit per prefab family
        static string CleanName(string n)
        {
            // Trailing runs are stripped repeatedly: 'Chair.002 (Clone)' loses ' (Clone)' and
            // '.002' to become 'Chair', while 'Door_A' ends in a letter and is kept whole.
            return Regex.Replace(n, @"(\s*\(\d+\)|\.\d+|\s*\(Clone\)|_\d+)+$", "").Trim();
        }
        /// <summary>
        /// Builds a world-space box from the eight transformed corners of each visible mesh's local
        /// bounds, so rotated parts still get a correct axis-aligned fit. It returns false, leaving
        /// a zero box at root, when no mesh qualifies.
        /// </summary>
        static bool ModelBounds(Transform root, out Bounds b)
        {
            b = new Bounds(root.position, Vector3.zero);
            // any records whether a corner has been seen yet. The first corner replaces the
            // zero box instead of being encapsulated into it, so root's pivot is never forced into
            // the bounds.
            bool any = false;
            MeshFilter[] mfs = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < mfs.Length; i++)
            {
                MeshFilter mf = mfs[i];
                if (!VisibleMesh(mf, out _)) continue;
                Bounds lb = mf.sharedMesh.bounds;
                Vector3 c = lb.center, e = lb.extents;
                Transform t = mf.transform;
                for (int k = 0; k < 8; k++)
                {
                    // Bits 0, 1 and 2 of k choose the sign per axis: k = 5 (binary 101) gives (+x,
                    // -y, +z).
                    Vector3 corner = c + new Vector3((k & 1) == 0 ? -e.x : e.x,
                                                     (k & 2) == 0 ? -e.y : e.y,
                                                     (k & 4) == 0 ? -e.z : e.z);
                    Vector3 wp = t.TransformPoint(corner);
                    if (!any)
                    {
                        b = new Bounds(wp, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(wp);
                    }
                }
            }
            return any;
        }
        // deferred full-scene scan: one incremental pass so the catalog is complete without a
        // single long frame spike
        void StartScan()
        {
            // Runs once: while a scan is in progress or after it has finished, this does nothing.
            if (_scanList != null || _scanDone) return;
            _scanList = new List<MeshFilter>();
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets; FindMachine
            // later rejects sources outside a valid scene.
            Il2CppArrayBase<MeshFilter> all = Resources.FindObjectsOfTypeAll<MeshFilter>();
            for (int i = 0; i < all.Length; i++) _scanList.Add(all[i]);
            _scanIdx = 0;
            StartModelLoad();
            LoggerInstance.Msg("[Build] Scanning " + _scanList.Count + " game meshes...");
        }
        /// <summary>
        /// Ends the pass and sorts the catalog by category index, then by display name ignoring
        /// case. Clearing _lastFilterKey forces RefreshFilter to rebuild its rows.
        /// </summary>
        void FinishScan()
        {
            _scanList = null; _scanDone = true;
            SavePathCache();
            _catalog.Sort(delegate (CatEntry a, CatEntry b) {
                int c = a.Cat.CompareTo(b.Cat);
                return c != 0 ? c : string.Compare(DisplayName(a), DisplayName(b), StringComparison.OrdinalIgnoreCase);
            });
            _lastFilterKey = null; _preIdx = 0;
            LoggerInstance.Msg("[Build] Catalog ready: " + _catalog.Count + " models.");
        }
        /// <summary>
        /// Scans until the list ends or ms milliseconds have passed, and resumes at _scanIdx on the
        /// next call. Time is checked before each item, so one call can run past ms by one ScanOne.
        /// </summary>
        void ScanBudget(float ms)
        {
            if (_scanList == null) return;
            var w = Stopwatch.StartNew();
            while (_scanIdx < _scanList.Count && w.Elapsed.TotalMilliseconds < ms)
            {
                // A failing mesh is skipped and the index still advances, so one bad object can't
                // stall the scan.
                try { ScanOne(_scanList[_scanIdx]); } catch (Exception) { }
                _scanIdx++;
            }
            if (_scanIdx >= _scanList.Count) FinishScan();
        }
        // runs the deferred pass only as far as needed to cover the given names
        void ScanUntilFound(HashSet<string> names)
        {
            if (_scanDone) return;
            // Starts the scan if needed, then scans within this call with no time budget.
            StartScan();
            while (_scanList != null && _scanIdx < _scanList.Count)
            {
                try { ScanOne(_scanList[_scanIdx]); } catch (Exception) { }
                _scanIdx++;
                bool all = true;
                // After each mesh every requested name is checked against _byName; an empty set
                // returns after the first mesh.
                foreach (string nm in names) if (!_byName.ContainsKey(nm)) { all = false; break; }
                if (all) return;
            }
            // If the list runs out before all names appear, the scan is finished here.
            if (_scanList != null) FinishScan();
        }
        /// <summary>
        /// Starting from the mesh's own transform, climbs at most four parents while each has 40
        /// children or fewer and visible bounds within 4.5 m on every axis, then catalogs the
        /// highest holder reached. For example, a cup under a 1.2 m table holder under a 10 m room
        /// stops at the table.
        /// </summary>
        void ScanOne(MeshFilter mf)
        {
            if (mf == null || mf.sharedMesh == null) return;
            if (mf.GetComponent<MeshRenderer>() == null) return;
            // our own wrappers, thumbnails and free camera must never become catalog entries
            Transform st0 = mf.transform, root0 = st0.root;
            if (root0 != null && (root0.name.StartsWith("WelroRel_") || root0.name.StartsWith("CalvotiaThumb") || root0.name == "CalvotiaFreeCam")) return;
            Transform cur = st0;
            for (int lvl = 0; lvl < 4; lvl++)
            {
                Transform p = cur.parent;
                if (p == null || p.childCount > 40) break;
                if (!ModelBounds(p, out Bounds lb) || Mathf.Max(lb.size.x, Mathf.Max(lb.size.y, lb.size.z)) > 4.5f) break;
                cur = p;                 // go one holder level up while it stays prop-sized
            }
            ScanRoot(cur);
        }
        void ScanRoot(Transform root)
        {
            // _scanSeen is keyed by instance id, so many meshes that climb to the same holder cost
            // only one check.
            if (!_scanSeen.Add(root.GetInstanceID())) return;
            if (root.GetComponent<Light>() != null) return;   // light holders are never cataloged
            string name = CleanName(root.name);
            if (name.Length < 3) return;
            if (GenericName.IsMatch(name)) return;
            if (JunkName.IsMatch(name)) return;
            if (_byName.ContainsKey(name)) return;            // one entry per asset name
            if (!ModelBounds(root, out Bounds b)) return;
            Vector3 sz = b.size;
            float maxD = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
            // A 0.1 m coin and a 6 m shelf are rejected; a 0.5 m lamp is kept.
            if (maxD < 0.12f || maxD > 5f) return;
            var e = new CatEntry
            {
                Name = name, Src = root, Size = sz,
                BottomCenter = new Vector3(b.center.x, b.min.y, b.center.z),
                Cat = Categorize(name), Functional = FindMachine(root)
            };
            _catalog.Add(e);
            _byName[name] = e;
        }
        // A model shipping a machine script (vending machine / ATM / jukebox) gets placed with that
        // script attached, so it WORKS, not just looks the part.
        static GameObject FindMachine(Transform root)
        {
            try
            {
                if (!root.gameObject.scene.IsValid()) return null; // ignore prefab-asset sources
                // Parents, root included, are searched before children, in the order vending
                // machine, ATM, jukebox. The first hit wins, and its GameObject rather than root
                // is returned.
                Component m = root.GetComponentInParent<Il2CppScheduleOne.ObjectScripts.VendingMachine>();
                if (m == null) m = root.GetComponentInParent<Il2CppScheduleOne.Money.ATM>();
                if (m == null) m = root.GetComponentInParent<Il2CppScheduleOne.ObjectScripts.Jukebox>();
                if (m == null) m = root.GetComponentInChildren<Il2CppScheduleOne.ObjectScripts.VendingMachine>(true);
                if (m == null) m = root.GetComponentInChildren<Il2CppScheduleOne.Money.ATM>(true);
                if (m == null) m = root.GetComponentInChildren<Il2CppScheduleOne.ObjectScripts.Jukebox>(true);
                return m != null ? m.gameObject : null;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Clones the machine object into the wrapper so its scripts come along. Any exception
        /// returns false, and BuildModel then copies the mesh only.
        /// </summary>
        bool AttachFunctional(CatEntry e, GameObject wrapper)
        {
            try
            {
                GameObject go = e.Functional;
                GameObject inst = UnityEngine.Object.Instantiate(go);
                inst.name = go.name + " (Calvotia)";
                inst.transform.SetParent(wrapper.transform, false);
                // place the machine relative to the model's bottom center
                inst.transform.localPosition = go.transform.position - e.BottomCenter;
                // Parenting used worldPositionStays false, so the source's world rotation and
                // scale are written as local values relative to the wrapper.
                inst.transform.localRotation = go.transform.rotation;
                inst.transform.localScale = go.transform.lossyScale; // fold any parent scale into local
                inst.SetActive(true);
                // register the copy with the ServerManager
                var no = inst.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                if (no != null)
                {
                    // Only a server spawns the copy through FishNet's ServerManager. A spawn
                    // failure only logs a warning, and the method still returns true.
                    try { if (Il2CppFishNet.InstanceFinder.IsServer) Il2CppFishNet.InstanceFinder.ServerManager.Spawn(no, null, inst.scene); }
                    catch (Exception ex) { LoggerInstance.Warning("[Build] '" + e.Name + "': couldn't register it on the network (" + ex.Message + "); it may not fully work."); }
                }
                LoggerInstance.Msg("[Build] Machine '" + e.Name + "' placed with its scripts.");
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[Build] Couldn't clone machine '" + e.Name + "': " + ex.Message + ". Placing the model only.");
                return false;
            }
        }
        // ----- filtering -----
        void RefreshFilter()
        {
            string key = _chip + "|" + _search + "|" + _catalog.Count; // catalog may grow during the deferred scan
            // Same chip, same search and same catalog size means the rows are current, so nothing
            // is rebuilt.
            if (key == _lastFilterKey) return;
            _lastFilterKey = key;
            _rows.Clear();
            // full recompute every time so counts and rows always match
            for (int i = 0; i < _catCount.Length; i++) _catCount[i] = 0;
            _shownCount = 0;
            string s = _search.Trim();
            var byCat = new List<CatEntry>[CatNames.Length];
            for (int i = 0; i < byCat.Length; i++) byCat[i] = new List<CatEntry>();
            // The built-in cube joins category 0 when the search is empty or is a lower-case
            // substring of a fixed keyword string.
            if (s.Length == 0 || ("bloque pared cubo").Contains(s.ToLowerInvariant())) byCat[0].Add(_cubeEntry);
            for (int i = 0; i < _catalog.Count; i++)
            {
                CatEntry e = _catalog[i];
                // Search is a case-insensitive substring test on the raw entry name, not the
                // display name.
                if (s.Length > 0 && e.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0) continue;
                byCat[e.Cat].Add(e);
            }
            // Counts are taken before the chip filter, so each chip shows its match count even
            // while another chip is selected.
            for (int i = 0; i < byCat.Length; i++) _catCount[i] = byCat[i].Count;
            for (int i = 0; i < byCat.Length; i++)
            {
                // _chip below 0 shows every category, each under a header row; a selected chip
                // shows only its items, with no header.
                if (_chip >= 0 && i != _chip) continue;
                List<CatEntry> list = byCat[i];
                if (list.Count == 0) continue;
                if (_chip < 0) _rows.Add(new GridRow { Header = CatNames[i].ToUpperInvariant() + "  (" + list.Count + ")" });
                GridRow cur = null;
                for (int k = 0; k < list.Count; k++)
                {
                    // Items are packed three per row, so 7 matches give rows of 3, 3 and 1.
                    if (cur == null || cur.Items.Count == 3) { cur = new GridRow(); _rows.Add(cur); }
                    cur.Items.Add(list[k]);
                    _shownCount++;
                }
            }
        }
        // Name -> spawnable source. Besides the stock catalog this resolves map paths,
        // cataloged on demand in the last category.
        CatEntry FindEntry(string name)
        {
            if (name == CubeName) return _cubeEntry;
            _byName.TryGetValue(name, out CatEntry e);
            if (e == null && name != null && name.StartsWith(MapPrefix)) // "mapa:2388/168/540"
            {
                // A path that resolves and can be measured is cataloged once under the full
                // prefixed name, so later lookups hit _byName. A path that doesn't resolve returns
                // null, caches nothing and is retried on the next call.
                Transform src = FindPath(name.Substring(MapPrefix.Length));
                if (src != null && ModelBounds(src, out Bounds b))
                {
                    e = new CatEntry { Name = name, Src = src, Size = b.size,
                        BottomCenter = new Vector3(b.center.x, b.min.y, b.center.z), Cat = CatNames.Length - 1, Functional = FindMachine(src) };
                    _catalog.Add(e);
                    _byName[name] = e;
                }
            }
            return e;
        }
        // copies a source prefab into a wrapper node by node, carrying each renderer's own
        // sharedMaterials; static-batched and combined meshes get baked
        static int CopyNode(Transform src, Transform dstParent, bool isRoot, Vector3 bottomCenter, bool cols)
        {
            var go = new GameObject(src.name);
            Transform dst = go.transform;
            dst.SetParent(dstParent, false);
            // Only the root converts its world pose: its position is taken relative to
            // bottomCenter, and its world rotation and lossyScale become local values. Children
            // keep their local pose, because their hierarchy is rebuilt under the copy. For
            // example, a root at (4, 2, 7) with bottomCenter (4, 1.5, 7) sits at local (0, 0.5,
            // 0).
            if (isRoot)
            {
                dst.localPosition = src.position - bottomCenter;
                dst.localRotation = src.rotation;
                dst.localScale = src.lossyScale;
            }
            else
            {
                dst.localPosition = src.localPosition;
                dst.localRotation = src.localRotation;
                dst.localScale = src.localScale;
            }
            // visual mesh + material
            var smf = src.GetComponent<MeshFilter>();
            var smr = smf != null ? smf.GetComponent<MeshRenderer>() : null;
            // The same visibility rule as VisibleMesh, so each copy matches the bounds that were
            // measured for it.
            if (smf != null && smf.sharedMesh != null && smr != null
                && !ExtraLod.IsMatch(smf.name)
                && (smr.enabled || _ourHidden.Contains(smr.GetInstanceID())))
            {
                bool isStatic = false;
                // A failed read of the static-batch flag counts as not static.
                try { isStatic = smr.isPartOfStaticBatch; } catch (Exception) { }
                Mesh use = smf.sharedMesh;
                Material[] mats = smr.sharedMaterials;
                // Combined Mesh* NEVER clones raw - baking is the only correct path.
                if ((isStatic || use.name.StartsWith("Combined Mesh"))) use = Instance != null ? Instance.BakedMesh(smr, smf.sharedMesh, src, out mats) : null;
                if (use != null)
                {
                    var mf2 = go.AddComponent<MeshFilter>();
                    mf2.sharedMesh = use;
                    var mr2 = go.AddComponent<MeshRenderer>();
                    // mats is either the source's materials or whatever the bake returned through
                    // its out parameter.
                    mr2.sharedMaterials = mats;
                    mr2.shadowCastingMode = smr.shadowCastingMode;
                }
            }
            int found = 0;
            if (cols)
            { // colliders keep the model solid; also copies light sources
                var sl = src.GetComponent<Light>();
                if (sl != null)
                {
                    Light dl = go.AddComponent<Light>();
                    dl.type = sl.type;
                    dl.color = sl.color;
                    // Lights at or near zero intensity get 1.5 and ranges of 0.1 or less get 6, so
                    // a light that was off in the source still shines. Copied lights cast no
                    // shadows.
                    dl.intensity = sl.intensity > 0.05f ? sl.intensity : 1.5f;
                    dl.range = sl.range > 0.1f ? sl.range : 6f;
                    dl.spotAngle = sl.spotAngle;
                    dl.shadows = LightShadows.None;
                    dl.enabled = true;
                }
                var cs = src.GetComponents<Collider>();
                for (int ci = 0; ci < cs.Length; ci++)
                {
                    Collider c = cs[ci];
                    // Triggers and disabled colliders are skipped. Box, sphere, capsule, and mesh
                    // colliders that have a mesh are copied, each adding one to found.
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    var bc = c.TryCast<BoxCollider>();
                    if (bc != null)
                    {
                        BoxCollider nb = go.AddComponent<BoxCollider>();
                        nb.center = bc.center;
                        nb.size = bc.size;
                        found++;
                    }
                    else
                    {
                        var sc = c.TryCast<SphereCollider>();
                        if (sc != null)
                        {
                            SphereCollider ns = go.AddComponent<SphereCollider>();
                            ns.center = sc.center;
                            ns.radius = sc.radius;
                            found++;
                        }
                        else
                        {
                            var cap = c.TryCast<CapsuleCollider>();
                            if (cap != null)
                            {
                                CapsuleCollider nk = go.AddComponent<CapsuleCollider>();
                                nk.center = cap.center;
                                nk.radius = cap.radius;
                                nk.height = cap.height;
                                nk.direction = cap.direction;
                                found++;
                            }
                            else
                            {
                                var mc = c.TryCast<MeshCollider>();
                                if (mc != null && mc.sharedMesh != null)
                                {
                                    MeshCollider nm = go.AddComponent<MeshCollider>();
                                    nm.sharedMesh = mc.sharedMesh;
                                    nm.convex = mc.convex;
                                    found++;
                                }
                            }
                        }
                    }
                }
            }
            for (int i = 0; i < src.childCount; i++)
            {
                Transform ch = src.GetChild(i);
                if (!ch.gameObject.activeSelf) continue; // condition-gated variants
                if (_copySkip.Contains(ch.name)) continue;
                // found sums the colliders of the whole subtree; BuildModel adds a fallback box
                // when the total is 0.
                found += CopyNode(ch, dst, false, bottomCenter, cols);
            }
            return found;
        }

        /// <summary>
        /// Creates a wrapper under parent and fills it in one of three ways. A block entry (cube,
        /// material or tex: name) gets a unit cube only in visual mode and stays empty otherwise. A
        /// non-visual machine entry is cloned with its scripts, and anything else is copied with
        /// CopyNode with its helper renderers hidden.
        /// </summary>
        GameObject BuildModel(CatEntry e, Transform parent, Material cubeMat, bool visualOnly)
        {
            var obj = new GameObject("CalvotiaObj_" + e.Name);
            obj.transform.SetParent(parent, false);

            if (e.IsCube || e.MatRef != null || (e.Name != null && e.Name.StartsWith("tex:")))
            {
                // single-material block
                if (visualOnly)
                {
                    var vis = new GameObject("Cube");
                    vis.transform.SetParent(obj.transform, false);
                    vis.transform.localPosition = new Vector3(0, 0.5f, 0);
                    var vmf = vis.AddComponent<MeshFilter>();
                    vmf.sharedMesh = BoxMesh(Vector3.one);
                    var vmr = vis.AddComponent<MeshRenderer>();
                    // poster bags wear their image; everything else the building's walls
                    Material m = EntryMat(e) ?? cubeMat;
                    if (m != null) vmr.sharedMaterial = m;
                }
                return obj;
            }

            // A source destroyed since cataloging compares equal to null; the empty wrapper is
            // then removed and null returned.
            if (e.Src == null) { UnityEngine.Object.Destroy(obj); return null; }

            // Visual-only builds never clone machines, so previews neither run machine scripts nor
            // touch the network.
            if (!visualOnly && e.Functional != null && AttachFunctional(e, obj))
                return obj;

            int found = CopyNode(e.Src, obj.transform, true, e.BottomCenter, !visualOnly);
            SetHelpers(obj, false, e.Name);
            // With no copyable collider, one box covers the whole model, centered at half height
            // because the wrapper origin is the bottom center: size (1, 2, 0.5) gives center (0,
            // 1, 0).
            if (!visualOnly && found == 0)
            {
                BoxCollider bc = obj.AddComponent<BoxCollider>();
                bc.center = new Vector3(0, e.Size.y * 0.5f, 0);
                bc.size = e.Size;
            }
            return obj;
        }

        // Save entries index the catalog -> make sure each cataloged piece has a real copy
        GameObject SpawnObject(InteriorState st, ObjData d)
        {
            // An unknown name logs a warning and returns null, and nothing is added to the
            // interior.
            CatEntry e = FindEntry(d.n);
            if (e == null)
            {
                LoggerInstance.Warning("[Build] Model '" + d.n + "' is not in the catalog; skipped.");
                return null;
            }
            GameObject go = BuildModel(e, st.ShellT, st.Mat, false);
            if (go == null) return null;
            PlacedRec rec = new PlacedRec { D = d, Go = go, E = e, Mat = st.Mat };
            // _placed is keyed by the wrapper's instance id, the same key RestoreState removes
            // before destroying it.
            _placed[go.GetInstanceID()] = rec;
            st.User.Add(go);
            ApplyObj(rec);
            AddCeilingLight(e, go);
            // A kitchen tap failure only logs; the object is already registered and is still
            // returned.
            try { AddKitchenTap(e, go); } catch (Exception ex) { LoggerInstance.Warning("[House] kitchen tap: " + ex.Message); }
            return go;
        }
        /// <summary>
        /// Adds one point light to custom lamp entries: 'Casa Lampara' names get the shorter,
        /// warmer light, and 'Super Luz Techo' names without 'Panel' get the brighter one. Wrappers
        /// that already hold a light, such as copies of lit sources, are left alone.
        /// </summary>
        static void AddCeilingLight(CatEntry e, GameObject w)
        {
            if (e == null || w == null || !e.Custom || e.Name == null) return;
            // ceiling lamps get a light; flat panels are excluded by name
            bool lampara = e.Name.StartsWith("Casa Lampara");
            if (!lampara && !(e.Name.StartsWith("Super Luz Techo") && !e.Name.Contains("Panel"))) return;
            if (w.GetComponentInChildren<Light>(true) != null) return;
            var lg = new GameObject("CalvotiaLuzTecho");
            lg.transform.SetParent(w.transform, false);
            lg.transform.localPosition = new Vector3(0f, -0.35f, 0f); // casi a ras del techo
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = lampara ? 7.5f : 13f;
            l.intensity = lampara ? 1.7f : 2.2f;
            l.color = lampara ? new Color(1.0f, 0.90f, 0.75f) : new Color(1.0f, 0.97f, 0.90f);
            l.shadows = LightShadows.None;
        }
        /// <summary>
        /// Expects at least three elements, read as x, y and z.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        // local rotation from rx/yaw/rz
        static Quaternion LocalRot(ObjData d) { return Quaternion.Euler(d.rx, d.yaw, d.rz); }
        /// <summary>
        /// A cube measures one unit per side; other entries use the size measured when they were
        /// cataloged.
        /// </summary>
        Vector3 BaseSize(PlacedRec r) { return r.E.IsCube ? Vector3.one : r.E.Size; }
        /// <summary>
        /// Placed size is the base size times the saved per-axis scale s: a 2 × 1 × 1 model with s
        /// = [0.5, 2, 1] gives 1 × 2 × 1.
        /// </summary>
        Vector3 Dims(PlacedRec r) { return Vector3.Scale(BaseSize(r), V(r.D.s)); }

        /// <summary>A box mesh of the given size centred on its pivot, made once per size.</summary>
        Mesh BoxMesh(Vector3 size)
        {
            if (!_boxMeshes.TryGetValue(size, out Mesh m) || m == null) _boxMeshes[size] = m = SimpleBox(size);
            return m;
        }

        /// <summary>The material a block entry wears: a game material entry's own, or for "tex:name" a lit
        /// copy showing that game texture. Null for anything else.</summary>
        Material EntryMat(CatEntry e)
        {
            if (e.MatRef != null) return e.MatRef;
            if (e.Name == null || !e.Name.StartsWith("tex:")) return null;
            if (_matByName.TryGetValue(e.Name, out Material m) && m != null) return m;
            string tn = e.Name.Substring(4);
            if (!_texByName.TryGetValue(tn, out Texture2D tex) || tex == null)
                foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>()) if (t != null && t.name == tn) { _texByName[tn] = tex = t; break; }
            Material b = LitBase();
            if (tex == null || b == null) return null;
            m = new Material(b) { name = e.Name, mainTexture = tex };
            _matByName[e.Name] = m;
            return m;
        }

        /// <summary>
        /// Puts a placed object where its data says. Models take the data's scale, collision and
        /// helper visibility; blocks are rebuilt from pieces around their holes with their material,
        /// only when the data changed since the last build (Sig).
        /// </summary>
        void ApplyObj(PlacedRec r)
        {
            if (r == null || r.Go == null) return;
            ObjData d = r.D;
            Transform t = r.Go.transform;
            t.localPosition = V(d.p); t.localRotation = LocalRot(d);
            if (!(r.E.IsCube || r.E.MatRef != null || (r.E.Name != null && r.E.Name.StartsWith("tex:"))))
            {
                t.localScale = V(d.s);
                foreach (Collider c in r.Go.GetComponentsInChildren<Collider>(true)) if (c != null && !c.isTrigger) c.enabled = d.solid;
                SetHelpers(r.Go, d.helpers, r.E.Name);
                return;
            }
            t.localScale = Vector3.one;
            string sig = string.Join(",", d.s) + "|" + d.solid + "|" + d.mat + "|" + d.tint + "|" + d.uv + "|" + string.Join(";", d.holes.ConvertAll(h => $"{h.x},{h.y},{h.w},{h.h}"));
            if (sig == r.Sig) return;
            r.Sig = sig;
            for (int i = t.childCount - 1; i >= 0; i--) { GameObject ch = t.GetChild(i).gameObject; ch.SetActive(false); UnityEngine.Object.Destroy(ch); }
            Material m = MaterialFor(d, EntryMat(r.E) ?? r.Mat);
            float sx = d.s[0], sy = d.s[1], sz = d.s[2];
            // The pivot is the bottom centre; x runs along the length, y up from the pivot.
            void Part(float x0, float x1, float y0, float y1)
            {
                if (x1 - x0 > 0.005f && y1 - y0 > 0.005f) Piece(t, m, "Block", new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, 0f), new Vector3(x1 - x0, y1 - y0, sz), d.solid);
            }
            var holes = new List<HoleData>(d.holes);
            holes.Sort((a, b) => a.x.CompareTo(b.x));
            float cur = -sx * 0.5f;
            foreach (HoleData h in holes)
            {
                float a = Mathf.Max(cur, h.x - h.w * 0.5f), b = Mathf.Max(a, h.x + h.w * 0.5f);
                Part(cur, a, 0f, sy);
                Part(a, b, 0f, h.y - h.h * 0.5f);
                Part(a, b, h.y + h.h * 0.5f, sy);
                cur = b;
            }
            Part(cur, sx * 0.5f, 0f, sy);
        }
    }
}
