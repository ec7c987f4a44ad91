/*
 * Switches the interior editor on and off, and holds the helpers its input code shares. Turning it
 * on picks the nearest building with an interior within 60 m and activates that building's state
 * if needed. It then swaps the game camera for a free camera and freezes the player's movement,
 * look, equipping, punching and inventory. Turning it off undoes these steps, saves edits and
 * rebuilds frames and the navmesh. Selection is one primary record plus a list of extras:
 * GroupCapture snapshots them when a drag starts and GroupFollow applies the primary's change to
 * the extras. PickRay, PickRayGroup and SurfacePivot turn a mouse ray into a shell-local placement
 * pivot, with optional grid snapping.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace WelroRel
{
    public partial class Core
    {
        /// <summary>A group member's pivot, rotation and scale when a group drag began.</summary>
        public class GroupSnap { public PlacedRec R; public Vector3 P; public Quaternion Q; public float[] S; }

        // ------------------------- build mode state -------------------------
        bool _build;
        Camera _mainCam;
        Il2CppScheduleOne.Combat.PunchController _punch;
        bool _hadMove, _hadLook, _hadEquip, _hadInvOff, _hadPunch;
        bool _savedCanMove, _savedCanLook, _savedEquip, _savedPunchEnabled;
        // Group drag: the primary's pivot, rotation and scale when the drag began, and a snapshot per member.
        Vector3 _gP0; Quaternion _gQ0; float[] _gS0; readonly List<GroupSnap> _gSnap = new List<GroupSnap>();

        // ---------- build on / off ----------

        void SetBuild(bool on)
        {
            // Off path: drags, selection and the hand are cleared while _build is still true and
            // the shell is still known, and SaveEdits runs before FitFrames and BakeNav, so the
            // rebuild works on the saved layout.
            if (!on)
            {
                if (!_build) return;   // idempotent: the exit code never runs twice
                EndDrags();
                ClearSelection();
                SetBrush(null);
                _build = false;
                HideGhosts();
                HideSimGhosts();
                _tlPlay = false;
                ExitCam();
                RestorePlayer();
                SaveEdits();   // don't lose what we just did
                if (_bst != null && _bst.Active) { FitFrames(_bst); BakeNav(_bst); }   // the frames may have changed size -> rebuild walls/ceilings/collision and the navmesh
                if (_uiRoot != null)
                    _uiRoot.SetActive(false);
                _fieldFocus = false;
                LoggerInstance.Msg("[Build] Editor: OFF");
                return;
            }
            // On path: without a main camera nothing changes and the editor stays off.
            var cam = Camera.main;
            if (cam == null) return;

            // the nearest building with an interior
            BuildingData near = null;
            // Only buildings strictly closer than 60 m can win; on equal distances the earlier
            // entry in _buildings is kept.
            float bestD = 60f;
            foreach (var b in _buildings)
            {
                // A building counts as having an interior when any one of these holds: a root
                // path, a six-value free box, the auto-root flag, or a root name with at least one
                // blocker.
                bool ok = !string.IsNullOrEmpty(b.rootPath) || (b.freeBox != null && b.freeBox.Length == 6)
                          || b.autoRoot || (!string.IsNullOrEmpty(b.root) && b.blockers != null && b.blockers.Length > 0);
                if (!ok) continue;
                float d = Vector3.Distance(cam.transform.position, new Vector3(b.pos[0], b.pos[1], b.pos[2]));
                if (d < bestD) { bestD = d; near = b; }
            }
            if (near == null)
            {
                LoggerInstance.Warning("[Build] No building with an interior within 60 m. Get closer to one.");
                return;
            }

            // States are created lazily per building id and kept in _states, so entering the same
            // building again reuses its Active state.
            if (!_states.TryGetValue(near.id, out var bs))
            {
                bs = new InteriorState { Id = near.id };
                _states[near.id] = bs;
            }
            // A building that failed to load can be retried on the next attempt.
            bs.Failed = false;
            // A six-value free box takes priority over a root path when the interior is activated.
            bool free = near.freeBox != null && near.freeBox.Length == 6;

            // Locked estates: nothing builds until it's bought at Ray's Realty.
            if (near.price > 0f && !OwnsHouse(near.id) && !Fine)
            {
                Notify(near.name, "Buy it first at Ray's Realty (" + Money(near.price) + ")");
                return;
            }

            // If there's no known root, try to find it on the spot (the case of the unlisted estates).
            if (!free && string.IsNullOrEmpty(near.rootPath) && !AutoDetectRoot(near))
            {
                Notify("Can't open this building", "Couldn't find it. Send the log so it can be set up.");
                return;
            }

            // Activation order: free box, then root path, then Activate at the building's recorded
            // position.
            if (!bs.Active)
            {
                if (free) ActivateFree(near, bs);
                else if (!string.IsNullOrEmpty(near.rootPath)) ActivateExisting(near, bs);
                else Activate(near, bs, new Vector3(near.pos[0], near.pos[1], near.pos[2]));
            }
            // Activation can leave the state inactive or without a shell; in that case _bst and
            // _build are left untouched, so the editor does not start.
            if (!bs.Active || bs.ShellT == null)
            {
                LoggerInstance.Warning("[Build] Couldn't open the interior of '" + near.id + "'.");
                return;
            }

            // ----- the building starts -----
            _bst = bs;
            _build = true;
            // Undo and redo are cleared on each entry, so history never carries over from another
            // building or session.
            _undo.Clear(); _redo.Clear();
            Toast("");
            FlushApplyJobs(bs);          // the frames (textures resized) from a previous session
            CollectAllMaterials();
            StartModelLoad();
            EnterCam(cam);
            // Open menus close first and hand the player back, so the editor saves the player's
            // own state.
            SetTpMenu(false); SetShopMenu(false); SetBagMenu(false);
            FreezePlayer();
            // The scan is started only while _scanDone is false.
            if (!_scanDone) StartScan();
            LoggerInstance.Msg($"[Build] Editor: ON in '{bs.Id}' (mouse axes: {_axisOk})");
        }

        void EnterCam(Camera main)
        {
            // The game camera is disabled rather than destroyed, so ExitCam can turn it back on;
            // its settings are copied so the view looks the same, with a 0.03 m near plane for
            // close work and a far plane of at least 500 m.
            _mainCam = main;
            var go = new GameObject("CalvotiaFreeCam");
            _fcCam = go.AddComponent<Camera>();
            _fcCam.fieldOfView = main.fieldOfView;
            _fcCam.nearClipPlane = 0.03f;
            _fcCam.farClipPlane = Mathf.Max(500f, main.farClipPlane);
            _fcCam.cullingMask = main.cullingMask;
            _fcCam.clearFlags = main.clearFlags;
            _fcCam.backgroundColor = main.backgroundColor;
            _fcCam.allowHDR = main.allowHDR;
            _fcCam.depth = main.depth;
            // Camera.main returns an enabled camera tagged MainCamera, so once the game camera is
            // disabled below, lookups through Camera.main find the free camera.
            try { go.tag = "MainCamera"; } catch (Exception) { }
            try
            {
                // The free camera renders with URP post-processing, like the game's own camera.
                var au = go.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                if (au == null) au = go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                au.renderPostProcessing = true;
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] No post-processing on the free camera: " + e.Message); }
            _fcPos = main.transform.position;
            var e0 = main.transform.eulerAngles;
            _fcYaw = e0.y;
            // Unity reports pitch as 0 to 360; values above 180 become negative, so 350 becomes
            // -10, keeping pitch signed around the horizon.
            _fcPitch = e0.x > 180f ? e0.x - 360f : e0.x;
            _fcVel = Vector3.zero;
            go.transform.SetPositionAndRotation(_fcPos, Quaternion.Euler(_fcPitch, _fcYaw, 0f));
            main.enabled = false;
            // GetAxisRaw throws when the axis isn't defined; _axisOk records this, and
            // OnLateUpdate only locks the cursor for looking when it is true.
            try { Input.GetAxisRaw("Mouse X"); _axisOk = true; } catch (Exception) { _axisOk = false; }
            // Seeding the last mouse position here keeps the first frame from seeing a jump from
            // an old position.
            _lastMouse = Input.mousePosition;
        }

        void ExitCam()
        {
            if (_mainCam != null) _mainCam.enabled = true;
            if (_fcCam != null) UnityEngine.Object.Destroy(_fcCam.gameObject);
            _fcCam = null;
            // Leaving the editor returns the cursor to its locked, hidden gameplay state.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        void FreezePlayer()
        {
            // Each lock has its own try, so one failure doesn't stop the others. The _had flags
            // record which locks were applied, so RestorePlayer restores only those, and to their
            // saved values rather than to true.
            try
            {
                var pm = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
                if (pm != null) { _savedCanMove = pm.CanMove; pm.CanMove = false; _hadMove = true; }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't lock movement: " + e.Message); }
            try
            {
                var pc = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerCamera>();
                if (pc != null) { _savedCanLook = pc.CanLook; pc.CanLook = false; _hadLook = true; }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't lock the camera: " + e.Message); }
            try
            {
                var pi = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
                if (pi != null) { _savedEquip = pi.EquippingEnabled; pi.EquippingEnabled = false; _hadEquip = true; }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't lock the inventory: " + e.Message); }
            // The saved values are the ones in effect when the editor opened, so restoring puts
            // back the player's prior state.
            BlockCombat(true);
        }

        // mouse1 in the editor is an editor click, not a punch, and a knife or pistol doesn't fire by accident
        void BlockCombat(bool block)
        {
            // Punching is turned off both through its flag and by disabling the component, and the
            // previous flag is saved to be restored later.
            try
            {
                if (block)
                {
                    _punch = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Combat.PunchController>();
                    if (_punch != null)
                    {
                        _savedPunchEnabled = _punch.PunchingEnabled;
                        _punch.PunchingEnabled = false;
                        _punch.enabled = false;
                        _hadPunch = true;
                    }
                }
                else if (_hadPunch)
                {
                    if (_punch != null) { _punch.enabled = true; _punch.PunchingEnabled = _savedPunchEnabled; }
                    _hadPunch = false;
                    _punch = null;
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't block punching: " + e.Message); }

            try
            {
                var pi = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
                // Without an inventory the method returns from inside the try, so the inventory
                // flag stays as it was.
                if (pi == null) return;
                if (block) { pi.SetInventoryEnabled(false); _hadInvOff = true; }
                else if (_hadInvOff) { pi.SetInventoryEnabled(true); _hadInvOff = false; }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Couldn't store the equipped item: " + e.Message); }
        }

        void RestorePlayer()
        {
            // Combat is unblocked first, then each lock recorded by FreezePlayer is put back.
            BlockCombat(false);
            try
            {
                if (_hadMove)
                {
                    var pm = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
                    if (pm != null) pm.CanMove = _savedCanMove;
                }
                if (_hadLook)
                {
                    var pc = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerCamera>();
                    if (pc != null) pc.CanLook = _savedCanLook;
                }
                if (_hadEquip)
                {
                    var pi = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
                    if (pi != null) pi.EquippingEnabled = _savedEquip;
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[Build] Error restoring the player: " + e.Message); }
            // Flags are reset even after an exception, so the next FreezePlayer starts from a
            // clean record.
            _hadMove = _hadLook = _hadEquip = false;
        }

        public override void OnLateUpdate()
        {
            // DrunkLate runs every frame whether or not the editor is on, and its exceptions are
            // swallowed so the cursor code below still runs.
            try { DrunkLate(); } catch (Exception) { }
            if (!_build) return;
            // While the right button is held we keep the cursor locked into the game so the drag goes
            // on even when the pointer slips off the window; otherwise, or while typing, free.
            bool lookHeld = _axisOk && Input.GetMouseButton(1) && !Typing;
            Cursor.lockState = lookHeld ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !lookHeld;
        }

        bool OverUi()
        {
            // True when the mouse is over any of the five editor panels, so clicks there are not
            // treated as scene clicks.
            var m = MouseGui();
            return TopRect.Contains(m) || BottomRect.Contains(m) || LeftRect.Contains(m)
                   || RightRect.Contains(m) || TimelineRect.Contains(m);
        }

        static Vector2 MouseGui()
        {
            var m = Input.mousePosition;
            // Input.mousePosition has its origin at the bottom left and GUI rects at the top left;
            // on a 1080-pixel-high screen, y 100 becomes 980.
            return new Vector2(m.x, Screen.height - m.y);
        }

        static float Snap(float v, float step)
        {
            // The negated test also returns v unchanged when step is NaN, not only when it is zero
            // or negative.
            if (!(step > 0f)) return v;
            // Example: Snap(1.26, 0.25) gives Round(5.04) = 5, times 0.25 = 1.25.
            return Mathf.Round(v / step) * step;
        }

        static bool Ctrl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        /// <summary>
        /// Shift disables grid and angle snapping, and also skips the ownership check when entering
        /// a priced building.
        /// </summary>
        static bool Fine => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // Grid: on when there is one; Shift for free placement.
        float GridNow => Fine ? 0f : Grid;

        // Rotation: in steps; Shift for free rotation.
        float RotNow => Fine ? 0f : RotStep;

        // ---------- the hand (placing something from the catalogue) ----------

        void SetBrush(CatEntry e)
        {
            _brush = e;
            // The ghost is deactivated before Destroy because Destroy only takes effect at the end
            // of the frame; this way it disappears at once.
            if (_ghost != null) { _ghost.SetActive(false); UnityEngine.Object.Destroy(_ghost); _ghost = null; }
            if (e == null) return;
            // Cubes start as a wall-sized panel (2 x 2.6 m, wall thickness); every other piece
            // starts at its own scale, 1,1,1.
            _bScale = e.IsCube ? new Vector3(2f, 2.6f, WallThickness) : Vector3.one;
            _bYaw = 0f;
            // A ghost is built only when an interior is open; otherwise the brush is stored
            // without a preview.
            if (_bst != null && _bst.ShellT != null)
            {
                _ghost = BuildModel(e, _bst.ShellT, _bst.Mat, true);
                // If the model can't be built, the brush is dropped too, so the hand never holds
                // an entry without a ghost while a shell exists.
                if (_ghost == null) { _brush = null; Toast("Couldn't create that model."); }
            }
            // Holding a brush and having a selection are kept exclusive.
            ClearSelection();
            if (_tool == Tool.Hole) _tool = Tool.Move;   // the hole tool isn't for new pieces
        }

        // Snapshot of the start of the drag for the selection and every extra (to then apply the same -
        // uniform - transformation to everyone).
        void GroupCapture()
        {
            _gSnap.Clear();
            if (_sel == null || _sel.Go == null) return;
            // Extras that are null, have lost their object, or equal the primary are pruned first,
            // so the snapshot holds only valid, distinct extras.
            _selExtra.RemoveAll(r => r == null || r.Go == null || r == _sel);
            _gP0 = PivotWorld(_sel);
            _gQ0 = RotWorld(_sel);
            // Scales are copied into new arrays, so later edits to D.s during the drag don't
            // change the snapshot.
            _gS0 = new[] { _sel.D.s[0], _sel.D.s[1], _sel.D.s[2] };
            foreach (var r in _selExtra)
                _gSnap.Add(new GroupSnap { R = r, P = PivotWorld(r), Q = RotWorld(r), S = new[] { r.D.s[0], r.D.s[1], r.D.s[2] } });
        }

        // Moves/rotates/scales the extras as a block using the primary's drag as a base.
        void GroupFollow()
        {
            if (_sel == null || _sel.Go == null || _gSnap.Count == 0 || _gS0 == null) return;
            var p1 = PivotWorld(_sel);
            var q1 = RotWorld(_sel);
            // k is the primary's scale ratio since the drag started, per axis; a scale going from
            // 2 to 3 on x gives k.x = 1.5. The divisor is clamped to 1e-4 to avoid division by
            // zero.
            var k = new Vector3(
                _sel.D.s[0] / Mathf.Max(1e-4f, _gS0[0]),
                _sel.D.s[1] / Mathf.Max(1e-4f, _gS0[1]),
                _sel.D.s[2] / Mathf.Max(1e-4f, _gS0[2]));
            bool scaled = (k - Vector3.one).sqrMagnitude > 1e-8f;
            var invQ0 = Quaternion.Inverse(_gQ0);
            var invShell = Quaternion.Inverse(Shell.rotation);
            foreach (var g in _gSnap)
            {
                if (g.R == null || g.R.Go == null) continue;
                // The extra's starting offset is expressed in the primary's starting frame and
                // stretched by k. An extra 1 m along the primary's x with k.x = 1.5 ends up 1.5 m
                // away, then is turned by the current rotation and placed from the current pivot.
                var rel = Vector3.Scale(invQ0 * (g.P - _gP0), k);
                var pivotWorld = p1 + q1 * rel;
                // The primary's rotation change (q1 * invQ0) is applied to each extra's starting
                // rotation, so the group turns as a rigid block.
                var rotWorld = q1 * invQ0 * g.Q;
                // Results are stored relative to the shell, as the records keep position and
                // angles in shell space.
                var local = Shell.InverseTransformPoint(pivotWorld);
                g.R.D.p = new[] { local.x, local.y, local.z };
                var e = (invShell * rotWorld).eulerAngles;
                g.R.D.rx = e.x;
                g.R.D.yaw = e.y;
                g.R.D.rz = e.z;
                if (scaled)
                {
                    var ns = new float[3];
                    for (int i = 0; i < 3; i++)
                    {
                        var ax = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
                        // Each local axis of the extra is expressed in the primary's starting
                        // frame, and its scale factor blends k by that axis's absolute components.
                        // An extra turned 90° about y has its x along the primary's z, so it takes
                        // k.z. Results are clamped to at least 0.01.
                        var d = invQ0 * (g.Q * ax);
                        float f = Mathf.Abs(d.x) * k.x + Mathf.Abs(d.y) * k.y + Mathf.Abs(d.z) * k.z;
                        ns[i] = Mathf.Max(0.01f, g.S[i] * f);
                    }
                    g.R.D.s = ns;
                }
                // ApplyObj pushes the updated record data to the extra's scene object.
                ApplyObj(g.R);
            }
        }

        bool InSelection(PlacedRec r) => r != null && (r == _sel || _selExtra.Contains(r));

        // Toggles r in the selection (primary plus extras).
        void ToggleInSelection(PlacedRec r)
        {
            if (r == null) return;
            // Without a placed primary, toggling just selects r alone.
            if (_selKind != SelKind.Placed || _sel == null)
            {
                SelectPlaced(r);
                return;
            }
            if (r == _sel)
            {
                // Removing the only selected piece clears the selection; otherwise the last extra
                // is promoted.
                if (_selExtra.Count == 0) { ClearSelection(); return; }
                // remove the primary: the last extra becomes primary
                var np = _selExtra[_selExtra.Count - 1];
                _selExtra.RemoveAt(_selExtra.Count - 1);
                _sel = np;
            }
            else if (_selExtra.Contains(r))
                _selExtra.Remove(r);
            else
            {
                // A newly added piece becomes the primary, and the old primary joins the extras.
                _selExtra.Add(_sel);
                _sel = r;
            }
            // Pending numeric edits belong to the old primary, so they are dropped whenever the
            // primary may have changed.
            _numEdit = null;
            _numPendId = null;
            Toast(_selExtra.Count > 0 ? $"{_selExtra.Count + 1} objects selected" : "1 object selected");
        }

        // Making an extra the main one (its gizmo and its values in the inspector).
        void MakePrimary(PlacedRec r)
        {
            // Only an existing extra can be promoted; the old primary is added at the end of the
            // extras.
            if (r == null || r == _sel || !_selExtra.Contains(r)) return;
            _selExtra.Remove(r);
            _selExtra.Add(_sel);
            _sel = r;
            _numEdit = null;
            _numPendId = null;
        }

        // ---------- selection ----------

        void ClearSelection()
        {
            _selExtra.Clear();
            // The group snapshot is cleared too, so GroupFollow does nothing until the next
            // capture.
            _gSnap.Clear();
            _numEdit = null;
            _numPendId = null;
            _selKind = SelKind.None;
            _sel = null;
            _selCol = null;
        }

        void SelectPlaced(PlacedRec r)
        {
            _selExtra.Clear();
            _gSnap.Clear();
            // A pending numeric edit survives only when the same record is selected again.
            if (r != _sel) { _numEdit = null; _numPendId = null; }
            _selKind = r == null ? SelKind.None : SelKind.Placed;
            _sel = r;
            _selCol = null;
        }

        void EndDrags()
        {
            // Resets the handle and body-drag state so no drag continues after the editor stops or
            // the selection changes.
            _drag = Handle.None;
            _bodyDown = _bodyDragging = false;
        }

        // First real hit along the ray: capsules and character controllers are skipped, and so are
        // triggers that aren't part of the interior.
        bool PickRay(Ray ray, Transform ignore, out RaycastHit hit)
        {
            // RaycastAll returns hits in no set order, so they are sorted by distance and the
            // first hit that passes the filters is taken; the range is 400 m.
            var hits = Physics.RaycastAll(ray, 400f);
            var list = new List<RaycastHit>();
            for (int i = 0; i < hits.Length; i++) list.Add(hits[i]);
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in list)
            {
                var col = h.collider;
                if (col == null) continue;
                if (col.TryCast<CapsuleCollider>() != null || col.TryCast<CharacterController>() != null) continue;
                if (ignore != null && col.transform.IsChildOf(ignore)) continue;
                bool ours = col.transform.IsChildOf(Shell);
                // Triggers count only when they belong to the shell; hits under the ignore
                // transform are also skipped.
                if (col.isTrigger && !ours) continue;
                hit = h;
                return true;
            }
            hit = default;
            return false;
        }

        // Pick that passes through the solid being edited: never picks a selected root/child.
        bool PickRayGroup(Ray ray, out RaycastHit hit)
        {
            // Colliders under the primary or any extra are skipped, so a moved group never lands
            // on itself.
            var skip = new List<Transform>();
            if (_sel != null && _sel.Go != null) skip.Add(_sel.Go.transform);
            foreach (var r in _selExtra)
                if (r != null && r.Go != null) skip.Add(r.Go.transform);
            var hits = Physics.RaycastAll(ray, 400f);
            var list = new List<RaycastHit>();
            for (int i = 0; i < hits.Length; i++) list.Add(hits[i]);
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in list)
            {
                var col = h.collider;
                if (col == null) continue;
                if (col.TryCast<CapsuleCollider>() != null || col.TryCast<CharacterController>() != null) continue;
                bool bad = false;
                foreach (var t in skip)
                {
                    if (col.transform.IsChildOf(t)) { bad = true; break; }
                }
                if (bad) continue;
                if (col.isTrigger && !col.transform.IsChildOf(Shell)) continue;
                hit = h;
                return true;
            }
            hit = default;
            return false;
        }

        // The pivot so the surface the mouse pointed at sits against it.
        Vector3 SurfacePivot(RaycastHit hit, Vector3 dims, Quaternion localRot)
        {
            var n = hit.normal;
            Quaternion worldRot = Shell.rotation * localRot;
            Vector3 wp = hit.point;
            // Normals with y above 0.6 count as floor and below -0.6 as ceiling (about 53° from
            // vertical); anything in between is a wall.
            if (n.y > 0.6f)
            {
                // Floor: the pivot sits on the hit point.
            }
            else if (n.y < -0.6f)
            {
                // Ceiling: against the underside.
                wp -= Vector3.up * dims.y;
            }
            else
            {
                // Wall: inward normal against the grabbed face.
                float halfOut = Mathf.Abs(Vector3.Dot(worldRot * Vector3.right, n)) * dims.x * 0.5f
                              + Mathf.Abs(Vector3.Dot(worldRot * Vector3.forward, n)) * dims.z * 0.5f;
                wp += n * halfOut;
                wp.y -= dims.y * 0.5f;
            }
            var p = Shell.InverseTransformPoint(wp);
            float gs = GridNow;
            if (gs > 0f)
            {
                // On floors, x and z snap. On walls, only the axis along the wall snaps (the one
                // with the smaller normal component), and height snaps from YMin. For example,
                // with YMin 0.1, grid 0.5 and y 1.37, Snap(1.27) gives 1.5, so y becomes 1.6.
                if (n.y > 0.6f)
                {
                    p.x = Snap(p.x, gs);
                    p.z = Snap(p.z, gs);
                }
                else
                {
                    var ln = Shell.InverseTransformDirection(n);
                    if (Mathf.Abs(ln.x) > Mathf.Abs(ln.z)) p.z = Snap(p.z, gs);
                    else p.x = Snap(p.x, gs);
                    p.y = Snap(p.y - _bst.YMin, gs) + _bst.YMin;
                }
            }
            return p;
        }

        /// <summary>Once per load, lists every material the scene's renderers use in the Materials tab,
        /// sorted into MatCatNames by name (the last one when no name matches).</summary>
        void CollectAllMaterials()
        {
            if (_matsCollected) return;
            _matsCollected = true;
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || string.IsNullOrEmpty(m.name) || _matByName.ContainsKey(m.name)) continue;
                    _matByName[m.name] = m;
                    string n = m.name.ToLowerInvariant();
                    int cat = MatCatNames.Length - 1;
                    for (int i = 1; i < MatCatNames.Length - 1; i++) if (n.Contains(MatCatNames[i].ToLowerInvariant())) { cat = i; break; }
                    _matCatalog.Add(new CatEntry { Name = m.name, MatRef = m, Size = Vector3.one, Cat = cat });
                }
            LoggerInstance.Msg($"[Build] {_matCatalog.Count} game materials collected.");
        }
    }
}
