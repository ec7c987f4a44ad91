/*
 * Runs the build mode's per-frame input and the editing actions behind its shortcuts. UpdateBuild
 * handles one frame in order: it moves the free camera, then the mouse wheel, then the keyboard
 * shortcuts. After that, whichever drag is active (handle, held object or route point) takes the
 * rest of the frame and returns early. Only when no drag is active do hover picking and clicks
 * reach the current tool. Selection state (_sel, _selExtra, _selKind, _selCol) is shared by
 * delete, copy, paste, duplicate and rotate, and new or changed objects are written into
 * EditsFor(_bst.Id) so they can be saved. Map pieces enter that data through MapEntry, which
 * builds a catalog entry for them and caches it.
 */
using HarmonyLib;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.UI;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Rect = UnityEngine.Rect;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- selection and tools -------------------------
        enum SelKind { None, Placed, Game }
        enum Tool { Select, Move, Scale, Rotate, Hole, Paint, Route }
        InteriorState _bst;
        Tool _tool = Tool.Select;
        PlacedRec _sel, _hoverRec; readonly List<PlacedRec> _selExtra = new List<PlacedRec>();
        SelKind _selKind; Collider _selCol;
        int _selPoint = -1, _hoverPoint = -1; bool _ptDrag;
        // The brush: the catalog entry placed by a click, its scale, yaw and collision, and its ghost.
        CatEntry _brush; Vector3 _bScale = Vector3.one; float _bYaw; bool _bSolid = true; GameObject _ghost;
        ObjData _clip;
        Handle _drag, _hotHandle;
        bool _bodyDown, _bodyDragging; Vector2 _bodyDownPos;
        // Free camera of build mode.
        Camera _fcCam; Vector3 _fcPos, _fcVel; float _fcYaw, _fcPitch, _fcSpeed = 4f;
        bool _axisOk; Vector3 _lastMouse;
        int _gridIdx, _rotIdx, _leftTab; bool _worldSpace, _holeValid, _eyeDrop;
        CatEntry _paintEntry; string _paintTint = ""; float _paintUv = 1f;

        /// <summary>
        /// The order of the sections matters: each drag branch returns early, so hover, tool input
        /// and new clicks never run while something is being dragged.
        /// </summary>
        void UpdateBuild()
        {
            // Leaves build mode as soon as the state, its shell or the camera is missing, so every
            // later line can use them without checks.
            if (_bst == null || !_bst.Active || _bst.ShellT == null || _fcCam == null) { SetBuild(false); return; }
            RouteGhostStep();
            // Set off on every frame rather than once, so it stays off for as long as build mode
            // runs.
            if (_punch != null && _punch.PunchingEnabled) _punch.PunchingEnabled = false;
            // A long frame is capped at 0.05 s, so one hitch can't carry the camera a long way.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // A pending scan list keeps being worked through a little each frame, with a budget of
            // 5.
            if (_scanList != null) ScanBudget(5f);
            Vector3 mp = Input.mousePosition;
            bool typing = Typing;
            // Forced to false during a handle or held-object drag, so moving the cursor across a
            // panel never drops the drag.
            bool overUi = OverUi() && _drag == null && !_bodyDragging;

            if (!typing)
            {
                if (Input.GetMouseButton(1))                                   // right-drag: look
                {
                    float dx, dy;
                    // With raw axes each axis is scaled by 2.4. The fallback uses pixel movement
                    // since the last frame, so a 50 px sweep turns the view 9 degrees.
                    if (_axisOk) { dx = Input.GetAxisRaw("Mouse X") * 2.4f; dy = Input.GetAxisRaw("Mouse Y") * 2.4f; }
                    else { var d = mp - _lastMouse; dx = d.x * 0.18f; dy = d.y * 0.18f; }
                    _fcYaw += dx;
                    // Pitch is clamped to ±89 so the view never passes straight up or down and
                    // flips.
                    _fcPitch = Mathf.Clamp(_fcPitch - dy, -89f, 89f);
                }
                Quaternion rot = Quaternion.Euler(_fcPitch, _fcYaw, 0f);
                Vector3 move = Vector3.zero;
                // While Ctrl is held, these letters are shortcuts, so flying is suppressed.
                if (!Ctrl)
                {
                    if (Input.GetKey(KeyCode.W)) move += rot * Vector3.forward;
                    if (Input.GetKey(KeyCode.S)) move += rot * Vector3.back;
                    if (Input.GetKey(KeyCode.D)) move += rot * Vector3.right;
                    if (Input.GetKey(KeyCode.A)) move += rot * Vector3.left;
                    // Vertical movement uses world up and down, not the camera's tilt.
                    if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.E)) move += Vector3.up;
                    if (Input.GetKey(KeyCode.Q)) move += Vector3.down;
                }
                float spd = _fcSpeed;
                if (Fine) spd *= 0.2f;
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) spd *= 3f;
                // Normalizing keeps diagonal flight as fast as straight flight. With a fly speed
                // of 10, Fine gives 2, Alt gives 30, and both together give 6.
                Vector3 target = move.sqrMagnitude > 0f ? move.normalized * spd : Vector3.zero;
                // The blend is frame-rate independent. At dt 0.016 it closes about 20% of the gap
                // to the target velocity each frame.
                _fcVel = Vector3.Lerp(_fcVel, target, 1f - Mathf.Exp(-14f * dt));   // smooth into/out of a glide
                _fcPos += _fcVel * dt;
            }
            // Updated even while typing, so the fallback look delta doesn't jump when typing ends.
            _lastMouse = mp;
            _fcCam.transform.SetPositionAndRotation(_fcPos, Quaternion.Euler(_fcPitch, _fcYaw, 0f));

            // wheel = rotate while you hold something, else fly speed
            float wheel = Input.mouseScrollDelta.y;
            // The wheel is ignored over the left and right panels. Otherwise it rotates the brush,
            // then a dragged object, then a selected route point, in that priority order; if none
            // applies it scales fly speed by 1.2 or 0.83, kept within 0.5 to 60.
            if (Mathf.Abs(wheel) > 0.01f && !LeftRect.Contains(MouseGui()) && !RightRect.Contains(MouseGui()))
            {
                // The step is 1 degree in Fine mode, otherwise RotStep when positive, else 15,
                // with its sign taken from the wheel direction.
                float step = (Fine ? 1f : RotStep > 0f ? RotStep : 15f) * (wheel > 0 ? 1f : -1f);
                if (_brush != null) _bYaw = Mathf.Repeat(_bYaw + step, 360f);
                else if (_bodyDragging && _sel != null)
                {
                    // Mathf.Repeat keeps yaw in [0, 360): 350 + 15 gives 5. GroupFollow carries
                    // the rest of the selection along.
                    _sel.D.yaw = Mathf.Repeat(_sel.D.yaw + step, 360f); ApplyObj(_sel); GroupFollow();
                }
                else if (_tool == Tool.Route && _selPoint >= 0 && _selPoint < EditsFor(_bst.Id).points.Count)
                {
                    // Changes the yaw of the stored point itself; no undo step is pushed for wheel
                    // turns.
                    var pw = EditsFor(_bst.Id).points[_selPoint]; pw.yaw = Mathf.Repeat(pw.yaw + step, 360f);
                }
                else _fcSpeed = Mathf.Clamp(_fcSpeed * (wheel > 0 ? 1.2f : 0.83f), 0.5f, 60f);
            }

            if (!typing)
            {
                // ---- keyboard ----
                if (Ctrl)
                {
                    // Ctrl+1 to Ctrl+7 choose tools. Hole, Paint and Route also drop the brush,
                    // and Paint switches the left panel to tab 1.
                    if (Input.GetKeyDown(KeyCode.Alpha1)) _tool = Tool.Select;
                    if (Input.GetKeyDown(KeyCode.Alpha2)) _tool = Tool.Move;
                    if (Input.GetKeyDown(KeyCode.Alpha3)) _tool = Tool.Scale;
                    if (Input.GetKeyDown(KeyCode.Alpha4)) _tool = Tool.Rotate;
                    if (Input.GetKeyDown(KeyCode.Alpha5)) { _tool = Tool.Hole; SetBrush(null); }
                    if (Input.GetKeyDown(KeyCode.Alpha6)) { _tool = Tool.Paint; SetBrush(null); _leftTab = 1; }
                    if (Input.GetKeyDown(KeyCode.Alpha7)) { _tool = Tool.Route; SetBrush(null); }
                    if (Input.GetKeyDown(KeyCode.Z)) Undo();
                    if (Input.GetKeyDown(KeyCode.Y)) Redo();
                    if (Input.GetKeyDown(KeyCode.L)) _worldSpace = !_worldSpace;
                    if (Input.GetKeyDown(KeyCode.S)) SaveEdits();
                    if (Input.GetKeyDown(KeyCode.D)) DuplicateSelection();
                    if (Input.GetKeyDown(KeyCode.C)) CopySelection();
                    if (Input.GetKeyDown(KeyCode.E)) MakeEditable();
                    // Paste aims along the ray through the cursor's current position.
                    if (Input.GetKeyDown(KeyCode.V)) Paste(_fcCam.ScreenPointToRay(mp));
                }
                else
                {
                    if (Input.GetKeyDown(KeyCode.F7)) SaveEdits();
                    if (Input.GetKeyDown(KeyCode.F)) FocusSelection();          // fly to what's selected
                    if (Input.GetKeyDown(KeyCode.G)) _gridIdx = _gridIdx == 0 ? 3 : 0;   // 50cm <-> off
                    if (Input.GetKeyDown(KeyCode.X)) { SetBrush(null); ClearSelection(); }
                    if (Input.GetKeyDown(KeyCode.R)) RotateQuick(true);
                    if (Input.GetKeyDown(KeyCode.T)) RotateQuick(false);
                    // Delete and Backspace both remove the selected route point, objects or game
                    // object.
                    if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace)) DeleteSelection();
                }
            }

            // ---- dragging a handle ----
            Ray ray = _fcCam.ScreenPointToRay(mp);
            // A handle drag continues only while the left button is held and something is
            // selected. The gizmo is recomputed, and the early return skips hover and clicks.
            if (_drag != null)
            {
                if (Input.GetMouseButton(0) && _sel != null) UpdateHandleDrag(ray);
                else _drag = null;
                ComputeGizmo();
                return;
            }
            // ---- dragging what you're holding with the left button ----
            if (_bodyDown)
            {
                // Releasing the button or losing the selection ends both the press and the drag.
                if (!Input.GetMouseButton(0) || _sel == null) { _bodyDown = false; _bodyDragging = false; }
                else
                {
                    // The held object starts moving only after a 5 GUI-pixel move, so a plain
                    // click just selects. Undo and the group capture are taken once, at that
                    // moment, so the whole drag is one undo step.
                    if (!_bodyDragging && (MouseGui() - _bodyDownPos).magnitude > 5f)
                    {
                        _bodyDragging = true;
                        PushUndo();
                        GroupCapture();
                    }
                    // Each frame the object is pivoted onto the surface under the cursor, using
                    // its size and local rotation, and the other selected objects follow.
                    if (_bodyDragging && PickRayGroup(ray, out var hitM))
                    {
                        Vector3 pv = SurfacePivot(hitM, Dims(_sel), LocalRot(_sel.D));
                        _sel.D.p = new[] { pv.x, pv.y, pv.z };
                        ApplyObj(_sel);
                        GroupFollow();
                    }
                }
                ComputeGizmo();
                return;
            }
            // ---- dragging a route point ----
            if (_ptDrag)
            {
                var pts = EditsFor(_bst.Id).points;
                if (Input.GetMouseButton(0) && _selPoint >= 0 && _selPoint < pts.Count)
                {
                    // The normal's y must exceed 0.6, so points can go only onto surfaces tilted
                    // less than about 53 degrees. X and z snap to the grid; y keeps the hit
                    // height.
                    if (PickRay(ray, null, out var ph) && ph.normal.y > 0.6f)        // stays on floors
                    {
                        Vector3 pl = Shell.InverseTransformPoint(ph.point);
                        float pg = GridNow;
                        pts[_selPoint].p = new[] { Snap(pl.x, pg), pl.y, Snap(pl.z, pg) };
                    }
                }
                else _ptDrag = false;
                // Returns without computing the gizmo, since a route point has no handles.
                return;
            }

            ComputeGizmo();
            // Hover state is cleared every frame before picking, so resting the cursor over the UI
            // leaves nothing highlighted.
            _hotHandle = null; _hoverRec = null; _holeValid = false; _hoverPoint = -1;

            if (overUi) return;

            _hotHandle = PickHandle(MouseGui());
            bool hitGame = PickRay(ray, null, out var hitAll);

            // The route and paint tools take all clicks themselves and skip object selection.
            if (_tool == Tool.Route) { RouteInput(hitGame, hitAll); return; }
            if (_tool == Tool.Paint) { PaintInput(hitGame, hitAll); return; }

            if (_tool == Tool.Hole)
            {
                if (hitGame) PreviewHole(hitAll);
                // _holeValid was reset above and only PreviewHole can set it again, so a click
                // cuts a hole only where this frame's preview succeeded.
                if (Input.GetMouseButtonDown(0) && _holeValid) CutHole();
                return;
            }

            if (_brush != null && _ghost != null)           // placing while wheel = rotating
            {
                // Blocks use _bScale as their full size; models scale their catalog size per axis,
                // so Size (2,1,0.5) with scale (1,2,1) gives (2,2,0.5).
                Vector3 gSize = _brush.IsCube ? _bScale : Vector3.Scale(_brush.Size, _bScale);
                Quaternion gRot = Quaternion.Euler(0f, _bYaw, 0f);
                if (hitGame)
                {
                    Vector3 local = SurfacePivot(hitAll, gSize, gRot);
                    _ghost.SetActive(true);
                    _ghost.transform.localPosition = local;
                    _ghost.transform.localRotation = gRot;
                    _ghost.transform.localScale = _bScale;
                    // The click places the object exactly where the ghost is shown.
                    if (Input.GetMouseButtonDown(0)) PlaceBrush(local);
                }
                else _ghost.SetActive(false);
                return;
            }

            if (hitGame)
            {
                // Only hits inside the shell can be hover records; map geometry outside it gets
                // none.
                GameObject top = hitAll.collider.transform.IsChildOf(Shell) ? TopOfShell(hitAll.collider.transform) : null;
                _hoverRec = RecOf(top);
            }

            if (Input.GetMouseButtonDown(0))
            {
                if (_hotHandle != null && _sel != null) { BeginHandleDrag(_hotHandle, ray); return; }
                // Clicking empty space clears the selection unless Ctrl is held.
                if (!hitGame) { if (!Ctrl) ClearSelection(); return; }       // empty air: leave Ctrl-picks alone
                Collider c = hitAll.collider;

                if (c.transform.IsChildOf(Shell))
                {
                    GameObject ch = TopOfShell(c.transform);
                    PlacedRec r = RecOf(ch);
                    // An object the shell created on its own is turned into an editable record on
                    // first click, with an undo step taken before the conversion.
                    if (r == null && AutoIndex(ch) >= 0) { PushUndo(); r = ConvertAuto(ch, null); }
                    if (r != null)
                    {
                        if (Ctrl) { ToggleInSelection(r); return; }
                        // Clicking an object already in a multi-selection makes it the primary one
                        // and keeps the others selected.
                        if (InSelection(r) && _selExtra.Count > 0) MakePrimary(r);   // keep the group
                        else SelectPlaced(r);
                        // Holding the button arms a body drag only for the Select and Move tools.
                        _bodyDown = (_tool == Tool.Select || _tool == Tool.Move); _bodyDownPos = MouseGui(); _bodyDragging = false;
                        return;
                    }
                    if (!Ctrl) ClearSelection();
                    return;
                }
                if (Ctrl && _selKind == SelKind.Placed) return;   // don't drop the objects
                // Anything outside the shell becomes a Game selection: _sel is null and only the
                // collider is kept.
                _selKind = SelKind.Game; _sel = null; _selCol = c;
            }
        }

        /// <summary>
        /// Counts earlier points that belong to the same NPC as point i, which must be a valid
        /// index. With that NPC's points at 0, 2 and 5, i = 5 gives 2.
        /// </summary>
        int RouteIndex(int i)
        {
            var pts = EditsFor(_bst.Id).points;
            int n = 0;
            for (int j = 0; j < i && j < pts.Count; j++) if (SameNpc(pts[j].npc, pts[i].npc)) n++;
            return n;
        }

        /// <summary>
        /// Route points are stored in shell-local space and converted to world space here.
        /// </summary>
        Vector3 PointWorld(PointData pt) => Shell.TransformPoint(new Vector3(pt.p[0], pt.p[1], pt.p[2]));
        void RouteInput(bool haveHit, RaycastHit hit)
        {
            var pts = EditsFor(_bst.Id).points;
            Vector2 mg = MouseGui();
            // The nearest visible point within 16 GUI pixels of the cursor becomes the hovered
            // one.
            float best = 16f;
            for (int i = 0; i < pts.Count; i++)
                if (PointVisible(pts[i]) && ToGui(PointWorld(pts[i]), out var sp) && (sp - mg).magnitude < best) { best = (sp - mg).magnitude; _hoverPoint = i; }

            if (!Input.GetMouseButtonDown(0)) return;
            // Clicking a point selects it, takes undo before the drag begins and clears any object
            // selection.
            if (_hoverPoint >= 0) { _selPoint = _hoverPoint; PushUndo(); _ptDrag = true; ClearSelection(); return; }
            if (haveHit && hit.normal.y > 0.6f)
            {
                PushUndo();
                Vector3 l = Shell.InverseTransformPoint(hit.point);
                float g = GridNow;
                // Stores the camera's yaw relative to the shell, snapped to 15-degree steps, so
                // the new point faces the way the view looks.
                float faceYaw = Mathf.Repeat(_fcYaw - Shell.eulerAngles.y, 360f);
                // An empty NPC name means any NPC. Such points get visit -1 and wait limits of 6
                // and 14; named points use _routeVisit and 10 for both limits.
                pts.Add(new PointData { p = new[] { Snap(l.x, g), l.y, Snap(l.z, g) }, yaw = Snap(faceYaw, 15f), npc = _routeNpc,
                    visit = _routeNpc == "" ? -1 : _routeVisit,
                    wmin = _routeNpc == "" ? 6f : 10f, wmax = _routeNpc == "" ? 14f : 10f });
                _selPoint = pts.Count - 1; _numEdit = null; _numPendId = null;
                // RouteIndex counts from zero, so one is added for the step number shown.
                Toast(_routeNpc == "" ? "Point added for any NPC. Wheel = rotate" : $"Step {RouteIndex(_selPoint) + 1} of {_routeNpc}'s route. Wheel = rotate");
            }
            else { _selPoint = -1; _numEdit = null; _numPendId = null; }
        }
        /// <summary>
        /// Counts tracked NPCs whose state is this exact InteriorState object.
        /// </summary>
        int NpcsInside(InteriorState st) { int n = 0; foreach (var q in _npcs.Values) if (ReferenceEquals(q.St, st)) n++; return n; }

        void PaintInput(bool haveHit, RaycastHit hit)
        {
            // Hover highlighting happens even without a click; only a left click goes on to pick
            // or paint.
            if (!haveHit) return;
            Collider c = hit.collider;
            GameObject ch = c.transform.IsChildOf(Shell) ? TopOfShell(c.transform) : null;
            PlacedRec r = RecOf(ch); if (r != null) _hoverRec = r;
            if (!Input.GetMouseButtonDown(0)) return;

            // _eyeDrop is a one-shot flag: it is cleared on the pick, so the next click paints
            // again.
            if (Input.GetKey(KeyCode.LeftAlt) || _eyeDrop)          // alt = pick up that surface
            {
                _eyeDrop = false;
                Material picked = null;
                // Blocks rebuild their material from the record's material name. Other objects
                // take the renderer on the collider or its children, then on the parent's
                // children.
                if (r != null && r.E.IsCube) picked = MaterialFor(new ObjData { mat = r.D.mat }, r.Mat);
                else
                {
                    var rend0 = c.GetComponentInChildren<Renderer>();
                    if (rend0 == null && c.transform.parent != null) rend0 = c.transform.parent.GetComponentInChildren<Renderer>();
                    if (rend0 != null) picked = rend0.sharedMaterial;
                }
                if (picked != null)
                {
                    var fit = _matCatalog.Find(me => me.Name == picked.name);
                    // A material not yet in the catalog is added at its front and to the name map,
                    // so it appears in the list and can be chosen again.
                    if (fit == null) { _matByName[picked.name] = picked; fit = new CatEntry { Name = picked.name, MatRef = picked, Size = Vector3.one }; _matCatalog.Insert(0, fit); }
                    _paintEntry = fit; Toast("Material copied: " + picked.name);
                }
                return;
            }
            if (_paintEntry == null) { Toast("Pick a material in the Materials tab"); return; }
            // Undo is pushed before an automatic object is converted, or before an existing block
            // is changed.
            if (r == null && ch != null && AutoIndex(ch) >= 0) { PushUndo(); r = ConvertAuto(ch, null); }
            else if (r != null && r.E.IsCube) PushUndo();
            if (r == null) { Toast("Only interior walls, floors, ceilings and blocks can be painted"); return; }
            if (!r.E.IsCube) { Toast("That object can't be painted (only blocks and walls)"); return; }
            // Material, tint and UV settings are set together from the current paint settings.
            r.D.mat = _paintEntry.Name; r.D.tint = _paintTint; r.D.uv = _paintUv;
            ApplyObj(r);
            Toast("Painted with " + _paintEntry.Name);
        }

        void FocusSelection()
        {
            Vector3 target; float size;
            // An object is framed by its largest dimension. A route point is framed 1 m above
            // itself with a fixed size of 1.5.
            if (_sel != null) { target = CenterWorld(_sel); var d = Dims(_sel); size = Mathf.Max(d.x, Mathf.Max(d.y, d.z)); }
            else if (_tool == Tool.Route && _selPoint >= 0 && _selPoint < EditsFor(_bst.Id).points.Count) { target = PointWorld(EditsFor(_bst.Id).points[_selPoint]) + Vector3.up * 1f; size = 1.5f; }
            else return;
            // Distance is size × 1.5 + 1.5, measured back along the current view. Velocity
            // is zeroed so the camera doesn't glide past.
            float back = size * 1.5f + 1.5f;
            _fcPos = target - Quaternion.Euler(_fcPitch, _fcYaw, 0f) * Vector3.forward * back;
            _fcVel = Vector3.zero;
        }

        string ObjLabel(PlacedRec r)
        {
            if (!r.E.IsCube) return DisplayName(r.E);
            Vector3 s = Dims(r);
            // Blocks are labelled by shape. A block under 0.12 m tall is a Floor if it sits within
            // 0.6 m of YMin, otherwise a Ceiling. If x or z is under 0.45 m it is a Wall, so (3,
            // 2.5, 0.2) reads as a Wall.
            if (s.y < 0.12f) return r.D.p[1] < _bst.YMin + 0.6f ? "Floor" : "Ceiling";
            if (Mathf.Min(s.x, s.z) < 0.45f) return $"Wall{(r.D.holes.Count > 0 ? $" ({r.D.holes.Count} hole/s)" : "")}";
            return "Block";
        }

        void RotateQuick(bool yaw)
        {
            // Alt gives 90 degrees, then Fine gives 1, then RotStep, then 15. With a brush, R
            // turns the brush, while T falls through to the selection.
            float step = Input.GetKey(KeyCode.LeftAlt) ? 90f : Fine ? 1f : RotStep > 0 ? RotStep : 15f;
            if (_brush != null && yaw) { _bYaw = Mathf.Repeat(_bYaw + step, 360f); return; }
            if (_sel == null) return;
            // R turns yaw and T turns rz, each as one undo step that moves the whole group.
            PushUndo(); GroupCapture();
            if (yaw) _sel.D.yaw = Mathf.Repeat(_sel.D.yaw + step, 360f);
            else _sel.D.rz = Mathf.Repeat(_sel.D.rz + step, 360f);
            ApplyObj(_sel); GroupFollow();
        }

        void PlaceBrush(Vector3 local)
        {
            PushUndo();
            var d = new ObjData { n = _brush.Name, p = new[] { local.x, local.y, local.z }, yaw = _bYaw,
                s = new[] { _bScale.x, _bScale.y, _bScale.z }, solid = _bSolid };
            // The data joins the saved edits only after the object has spawned.
            if (SpawnObject(_bst, d) == null) { Toast("Couldn't place it."); return; }
            EditsFor(_bst.Id).objects.Add(d);
            Toast("Placed: " + DisplayName(_brush));
        }

        void DeleteSelection()
        {
            // In the Route tool, a selected point is deleted instead of any objects.
            if (_tool == Tool.Route && _selPoint >= 0)
            {
                var pts = EditsFor(_bst.Id).points;
                if (_selPoint < pts.Count) { PushUndo(); pts.RemoveAt(_selPoint); Toast("Route point deleted"); }
                _selPoint = -1; return;
            }
            if (_selKind == SelKind.Placed && _sel != null)
            {
                PushUndo();
                // The primary object and every extra one are deleted. Each is removed from the
                // saved edits, the instance map and the user list, and is deactivated at once
                // because Destroy only takes effect at the end of the frame.
                var gone = new List<PlacedRec>(_selExtra) { _sel };
                foreach (var r in gone)
                {
                    if (r == null || r.Go == null) continue;
                    EditsFor(_bst.Id).objects.Remove(r.D);
                    _placed.Remove(r.Go.GetInstanceID());
                    _bst.User.Remove(r.Go);
                    r.Go.SetActive(false);
                    UnityEngine.Object.Destroy(r.Go);
                }
                Toast(gone.Count > 1 ? $"Deleted {gone.Count} objects" : "Deleted");
            }
            else if (_selKind == SelKind.Game && _selCol != null)
            {
                // Game objects are hidden, not destroyed. They are recorded by name, parent name
                // and the centre of their bounds in shell space.
                PushUndo();
                var par = _selCol.transform.parent != null ? _selCol.transform.parent.name : "";
                var b = _selCol.bounds;
                Vector3 lc = Shell.InverseTransformPoint(b.center);
                var h = new HiddenData { name = _selCol.name, parent = par, p = new[] { lc.x, lc.y, lc.z } };
                EditsFor(_bst.Id).hidden.Add(h);
                HideObject(_bst, _selCol, h);
                Toast("Game object hidden: " + h.name);
            }
            // Both object branches end with the selection cleared and drags stopped.
            ClearSelection();
            EndDrags();
        }

        static ObjData CloneData(ObjData d)
        {
            // The arrays and holes are rebuilt, so moving the copy or cutting holes in it doesn't
            // change the original. The data needs three entries in both p and s.
            var n = new ObjData { n = d.n, p = new[] { d.p[0], d.p[1], d.p[2] }, yaw = d.yaw, rx = d.rx, rz = d.rz, s = new[] { d.s[0], d.s[1], d.s[2] },
                solid = d.solid, helpers = d.helpers, mat = d.mat, tint = d.tint, uv = d.uv };
            foreach (var ho in d.holes) n.holes.Add(new HoleData { x = ho.x, y = ho.y, w = ho.w, h = ho.h });
            return n;
        }

        /// For a map piece: climb to the root of that whole set, with a rule that keeps
        /// it safe - a parent bigger than 6 m or holding more than 40 children means we've
        /// gone too far, so we keep the part we had. Returns null when it has no model.
        CatEntry MapEntry(Transform hitT)
        {
            var t = hitT;
            while (t.parent != null)
            {
                var up = t.parent;
                // Stops before a parent that has more than 40 children, has no model bounds, or is
                // larger than 6 m on any axis.
                if (up.childCount > 40 || !ModelBounds(up, out var uo) || Mathf.Max(uo.size.x, Mathf.Max(uo.size.y, uo.size.z)) > 6f) break;
                t = up;
            }
            if (!ModelBounds(t, out var b)) return null;
            // Keyed by full path, so the same map root always returns the cached entry. New
            // entries go in the last category.
            string key = MapPrefix + FullPath(t);
            if (_byName.TryGetValue(key, out var hit)) return hit;
            var e = new CatEntry { Name = key, Src = t, Size = b.size, BottomCenter = new Vector3(b.center.x, b.min.y, b.center.z),
                Cat = CatNames.Length - 1, Functional = FindMachine(t) };
            _catalog.Add(e); _byName[key] = e;
            return e;
        }

        /// <summary>
        /// Swaps a map piece for a placed copy: the copy spawns at the bottom centre of the root's
        /// bounds, converted into shell space, and the original root is hidden.
        /// </summary>
        void MakeEditable()
        {
            if (_selKind != SelKind.Game || _selCol == null) { Toast("Select a game object"); return; }
            var e = MapEntry(_selCol.transform);
            if (e == null || e.Src == null) { Toast("That can't be made editable"); return; }
            PushUndo();
            var root = e.Src;
            Vector3 wc = Shell.InverseTransformPoint(e.BottomCenter);
            var d = new ObjData { n = e.Name, p = new[] { wc.x, wc.y, wc.z }, yaw = 0f,
                s = new[] { 1f, 1f, 1f }, solid = true };
            var go = SpawnObject(_bst, d);
            if (go == null) { Toast("Couldn't copy it"); return; }
            EditsFor(_bst.Id).objects.Add(d);
            var path = FullPath(root);
            // Each root path is stored only once, however often it is made editable.
            if (!EditsFor(_bst.Id).hiddenRoots.Contains(path)) EditsFor(_bst.Id).hiddenRoots.Add(path);
            HideRoot(_bst, root);
            // The new copy is selected so it can be moved at once.
            SelectPlaced(RecOf(go));
            Toast($"{CleanName(root.name)} is now editable: move it like any of your objects");
        }

        /// Makes a copy of whatever is selected - yours, or straight off the map.
        void CopySelection()
        {
            if (_sel == null && _selKind == SelKind.Game && _selCol != null)
            {
                var e = MapEntry(_selCol.transform);
                if (e == null) { Toast("That can't be copied"); return; }
                // The position starts at zero, so pasting with nothing under the cursor puts it
                // about (g, 0, g) from the shell's origin.
                _clip = new ObjData { n = e.Name, p = new float[3], s = new[] { 1f, 1f, 1f }, solid = true };
                Toast($"Copied from the map: {CleanName(e.Src.name)}  (Ctrl+V to paste)");
                return;
            }
            if (_sel == null) { Toast("Nothing selected to copy"); return; }
            _clip = CloneData(_sel.D);
            Toast("Copied: " + DisplayName(_sel.E));
        }

        /// Drops the copy where you're pointing. Without anything under the cursor
        /// it lands at least half a metre to the side instead.
        void Paste(Ray ray)
        {
            if (_clip == null) { Toast("Nothing copied"); return; }
            var e = FindEntry(_clip.n);
            if (e == null) { Toast("That model is no longer in the catalog"); return; }
            PushUndo();
            var d = CloneData(_clip);
            // The footprint is the catalog size for models, or the stored scale alone for blocks,
            // so it matches what will spawn.
            Vector3 unit = Vector3.Scale(e.IsCube ? Vector3.one : e.Size, V(d.s));
            if (!OverUi() && PickRay(ray, null, out var hit))
            {
                Vector3 local = SurfacePivot(hit, unit, LocalRot(d));
                d.p = new[] { local.x, local.y, local.z };
            }
            else
            {
                // The offset is the grid size but at least 0.5 m: a 0.25 grid gives 0.5, and a 1 m
                // grid gives 1. X and z both shift by it.
                float g = Grid > 0 ? Mathf.Max(Grid, 0.5f) : 0.5f;
                d.p[0] += g; d.p[2] += g;
            }
            var go = SpawnObject(_bst, d);
            if (go == null) return;
            EditsFor(_bst.Id).objects.Add(d);
            SelectPlaced(RecOf(go));
            Toast("Pasted: " + DisplayName(e));
        }

        /// Makes a copy of the selection (a move grabs it, so this is how you get two).
        void DuplicateSelection()
        {
            if (_sel == null) return;
            PushUndo();
            // Uses the same offset rule as Paste, so copies never sit exactly on their sources.
            float g = Grid > 0 ? Mathf.Max(Grid, 0.5f) : 0.5f;
            // The primary is added last, so the last entry in made is the primary's copy.
            var who = new List<PlacedRec>(_selExtra) { _sel };
            var made = new List<PlacedRec>();
            foreach (var r in who)
            {
                if (r == null || r.Go == null) continue;
                var d = CloneData(r.D);
                d.p[0] += g; d.p[2] += g;
                var go = SpawnObject(_bst, d);
                if (go == null) continue;
                EditsFor(_bst.Id).objects.Add(d);
                var pr = RecOf(go); if (pr != null) made.Add(pr);
            }
            if (made.Count == 0) return;
            // The primary's copy becomes the selected object, and the other copies join it as
            // extras, so the new group can be moved at once.
            SelectPlaced(made[made.Count - 1]);
            for (int i = 0; i < made.Count - 1; i++) _selExtra.Add(made[i]);
            Toast(made.Count > 1 ? $"Duplicated {made.Count} objects" : "Duplicated");
        }

        /// <summary>The placed record of a wrapper object, or null.</summary>
        PlacedRec RecOf(GameObject go) => go != null && _placed.TryGetValue(go.GetInstanceID(), out PlacedRec r) ? r : null;

        /// <summary>The shell's direct child that holds t, or null when t isn't under the shell.</summary>
        GameObject TopOfShell(Transform t)
        {
            while (t != null && t.parent != Shell) t = t.parent;
            return t != null ? t.gameObject : null;
        }

        /// <summary>The index of an automatic wall piece of the current interior, or -1.</summary>
        int AutoIndex(GameObject go) => go == null || _bst == null ? -1 : _bst.Auto.IndexOf(go);

        /// <summary>A block's data covering an automatic piece: its box collider's size, its pose in the
        /// shell with the pivot at the bottom centre, and its material when it isn't the shell's.</summary>
        ObjData AutoToObj(GameObject a)
        {
            var bc = a.GetComponent<BoxCollider>();
            Vector3 size = bc != null ? Vector3.Scale(bc.size, a.transform.localScale) : a.transform.localScale;
            Quaternion q = Quaternion.Inverse(Shell.rotation) * a.transform.rotation;
            Vector3 p = Shell.InverseTransformPoint(a.transform.position) - q * new Vector3(0f, size.y * 0.5f, 0f), e = q.eulerAngles;
            var r = a.GetComponent<Renderer>();
            string mat = null;
            if (r != null && r.sharedMaterial != null && r.sharedMaterial != _bst.Mat) { mat = r.sharedMaterial.name; _matByName[mat] = r.sharedMaterial; }
            return new ObjData { n = CubeName, p = new[] { p.x, p.y, p.z }, rx = e.x, yaw = e.y, rz = e.z, s = new[] { size.x, size.y, size.z }, solid = true, mat = mat };
        }

        /// <summary>Turns an automatic piece into a placed block (data d, or one made from the piece): the
        /// block joins the edits, the piece is switched off and its index recorded in removedAuto.</summary>
        PlacedRec ConvertAuto(GameObject a, ObjData d)
        {
            int i = AutoIndex(a);
            if (i < 0) return null;
            d = d ?? AutoToObj(a);
            GameObject go = SpawnObject(_bst, d);
            if (go == null) return null;
            BuildingEdits e = EditsFor(_bst.Id);
            e.objects.Add(d);
            if (!e.removedAuto.Contains(i)) e.removedAuto.Add(i);
            a.SetActive(false);
            return RecOf(go);
        }

        /// <summary>The material for a block's data: the named game material (or a material entry), else
        /// fallback; with a tint or a texture scale, a copy made once per combination.</summary>
        Material MaterialFor(ObjData d, Material fallback)
        {
            Material m = fallback;
            if (!string.IsNullOrEmpty(d.mat))
            {
                if (_matByName.TryGetValue(d.mat, out Material named) && named != null) m = named;
                else { CatEntry e = FindEntry(d.mat); Material em = e != null ? EntryMat(e) : null; if (em != null) m = em; }
            }
            Color? tint = ParseHex(d.tint);
            float uv = d.uv > 0f ? d.uv : 1f;
            if (m == null || (tint == null && uv == 1f)) return m;
            string key = m.GetInstanceID() + "|" + d.tint + "|" + uv;
            if (_tinted.TryGetValue(key, out Material t) && t != null) return t;
            t = new Material(m) { name = m.name + " " + d.tint };
            if (tint != null)
            {
                if (t.HasProperty("_BaseColor")) t.SetColor("_BaseColor", tint.Value);
                if (t.HasProperty("_Color")) t.SetColor("_Color", tint.Value);
            }
            t.mainTextureScale = new Vector2(1f / uv, 1f / uv);
            return _tinted[key] = t;
        }
    }
}
