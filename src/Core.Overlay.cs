/*
 * Draws an immediate-mode overlay every frame by reusing a pool of UI elements. UpdateUI resets
 * the pool cursor `_uiN`, latches this frame's left click into `_uiClick` and calls the draw
 * methods in a fixed order, then hides every pooled element past the cursor. Outside build mode it
 * draws the HUD and at most one of the teleport, shop or bag menus. In build mode it draws the
 * viewport gizmos, top bar, catalog, inspector, optional timeline and bottom bar, then advances
 * thumbnail work. The input widgets share focus state (`_fieldFocus`, `_numEdit`, `_numPendId`) so
 * that one box edits at a time and a click consumed by one widget does not reach another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace WelroRel {
    public partial class Core : MelonLoader.MelonMod {
        // ------------------------- UI state -------------------------
        static readonly Color CBg = new Color(0.08f, 0.09f, 0.11f, 0.94f), CBar = new Color(0.11f, 0.12f, 0.15f, 0.96f),
            CSection = new Color(0.16f, 0.17f, 0.21f, 1f), CBtn = new Color(0.18f, 0.2f, 0.24f, 1f), CBtnHover = new Color(0.25f, 0.28f, 0.34f, 1f),
            CAccent = new Color(0.98f, 0.68f, 0.2f, 1f), CAccentDim = new Color(0.55f, 0.38f, 0.12f, 1f),
            CText = new Color(0.92f, 0.93f, 0.95f, 1f), CMuted = new Color(0.6f, 0.63f, 0.68f, 1f), CClear = new Color(1f, 1f, 1f, 1f);
        GameObject _uiRoot; readonly List<UiW> _uiPool = new List<UiW>(); int _uiN; bool _uiClick;
        bool _fieldFocus; string _numEdit, _numPendId, _numBuf = "", _numPendBuf = "";
        CatEntry _hoverEntry; int _gridRow;
        ObjData _holeData;

        // Shared small numbers: margins, fine-mode factor, default wall thickness, handle pick
        // radius in pixels, search radius, list row height, walking speed.
        const float WallInset = 0.05f;
        const float FineFactor = 0.25f;
        const float WallThickness = 0.15f;
        const float HandlePickRadius = 14f;
        const float SearchRadius = 10f;
        const float LaneH = 22f;
        const float WalkSpeed = 1.5f;

        void UpdateUI() {
            // Menu mode runs only while build mode is off and a menu flag is set; teleport beats
            // shop, and shop beats bag.
            if (!_build) {
                if (_tpMenu || _shopMenu || _bagMenu) {
                    try {
                        // EnsureUi runs before `_uiRoot` is dereferenced, because the hiding
                        // branch below shows that `_uiRoot` may still be null.
                        EnsureUi();
                        if (_uiRoot.activeSelf == false) {
                            _uiRoot.SetActive(true);
                        }
                        // Pool entries from `_uiN` onward are hidden after drawing, so `_uiN`
                        // counts the entries this frame used and must start at zero each frame.
                        _uiN = 0;
                        // The press is read once per frame. Widgets that handle it, such as
                        // NumBox, Slider and catalog tiles, set `_uiClick` to false so later
                        // widgets ignore the same click.
                        _uiClick = Input.GetMouseButtonDown(0);
                        DrawDrunkHud();
                        if (_tpMenu) {
                            DrawTpMenu();
                        } else if (_shopMenu) {
                            DrawShopMenu();
                        } else if (_bagMenu) {
                            DrawBagMenu();
                        }
                    } catch (Exception ex) {
                        // Closing all three menus stops the same exception from repeating on every
                        // later frame.
                        LoggerInstance.Error("[UI] " + ex);
                        SetTpMenu(false);
                        SetShopMenu(false);
                        SetBagMenu(false);
                    }
                    // This runs even after an exception, so elements drawn before the throw but
                    // not reused are hidden.
                    for (int i = _uiN; i < _uiPool.Count; i += 1) {
                        if (_uiPool[i].Go.activeSelf) {
                            _uiPool[i].Go.SetActive(false);
                        }
                    }
                    return;
                }
            }
            // Build mode needs `_bst`, because the overlay and top bar both read `_bst.Id`;
            // without it the whole root is hidden while the pool is kept.
            if (!_build || _bst == null) {
                if (_uiRoot != null && _uiRoot.activeSelf) {
                    _uiRoot.SetActive(false);
                }
                return;
            }
            try {
                EnsureUi();
                if (_uiRoot.activeSelf == false) {
                    _uiRoot.SetActive(true);
                }
                _uiN = 0;
                _uiClick = Input.GetMouseButtonDown(0);
                // Cleared every frame; DrawCatalog sets it again only while a tile is under the
                // mouse.
                _hoverEntry = null;
                DrawViewportOverlay();
                DrawTopBar();
                // The top bar's Exit button calls SetBuild(false) mid-frame; this check skips the
                // remaining panels once build mode has ended.
                if (!_build) {
                    return;
                }
                DrawCatalog();
                DrawInspector();
                // The timeline appears only with the route tool active and `_tlOn` set.
                if (_tool == Tool.Route && _tlOn) {
                    DrawTimeline();
                }
                DrawBottomBar();
                ThumbStep();
            } catch (Exception ex) {
                LoggerInstance.Error("[UI] " + ex);
                // A failure leaves build mode instead of throwing each frame. The return skips the
                // stale-element loop, and the next frame's hiding branch turns the whole root off.
                SetBuild(false);
                return;
            }
            // anything not used this frame is stale
            for (int i = _uiN; i < _uiPool.Count; i += 1) {
                if (_uiPool[i].Go.activeSelf) {
                    _uiPool[i].Go.SetActive(false);
                }
            }
        }
        // A single-line text box: click to focus, type to edit, Enter or
        // clicking away commits. Returns the new value (unchanged while open).
        string Field(Rect r, string v, string placeholder) {
            // The rectangle is tested against the GUI-space mouse position, the same space the
            // rectangle is drawn in.
            bool inside = r.Contains(MouseGui());
            // Any left press decides focus: a press inside gives focus and a press anywhere else
            // removes it. The flag is shared, and NumBox clears it when it starts editing.
            if (Input.GetMouseButtonDown(0)) {
                _fieldFocus = inside;
            }
            if (_fieldFocus) {
                // inputString holds only this frame's typed characters, applied in order, so "ab"
                // followed by backspace leaves "a" appended.
                string s = Input.inputString;
                foreach (char ch in s) {
                    if (ch == '\b') {   // backspace
                        if (v.Length > 0) {
                            v = v.Substring(0, v.Length - 1);
                        }
                        continue;
                    }
                    // Both keys only drop focus; the text typed so far is kept, so Escape does not
                    // restore the earlier value.
                    if (ch == '\n' || ch == '\r' || ch == '\u001b') {   // enter / escape
                        _fieldFocus = false;
                        continue;
                    }
                    // Other control characters below space are discarded.
                    if (ch >= ' ') {
                        v = v + ch;
                    }
                }
            }
            Color fill = _fieldFocus ? new Color(0.16f, 0.19f, 0.26f, 1f) : new Color(0.12f, 0.13f, 0.16f, 1f);
            Box(r, fill);
            Box(new Rect(r.x, r.yMax - 2f, r.width, 2f), _fieldFocus ? CAccent : new Color(0.25f, 0.27f, 0.32f, 1f));
            // blinking caret while focused
            bool caret = _fieldFocus && (((int)(Time.unscaledTime * 2f)) % 2 == 0);
            // The placeholder shows only when the box is empty and unfocused, so a focused empty
            // box shows just the caret.
            if (v.Length == 0 && !_fieldFocus) {
                Label(r, placeholder, CMuted, 14f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            } else {
                Label(r, v + (caret ? "|" : ""), CText, 14f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            }
            // The edited string is returned on the frame the keys arrive, so DrawCatalog sees each
            // keystroke as its search text.
            return v;
        }
        // Accepts "2.5", "2,5", " 2.5 ". ok is false when the text is not a number.
        static float ParseNum(string t, out bool ok) {
            // Null becomes "", commas become dots and the invariant culture is used, so "2,5"
            // parses as 2.5 under any system locale. Float style also admits a sign and an
            // exponent. On failure f is 0.
            ok = float.TryParse((t ?? "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f);
            return f;
        }
        // Click to type a number; Enter/blur/another box commits. Blank or invalid
        // text reverts to the old value. id keeps one box from editing another.
        float NumBox(Rect r, string id, float value, string fmt, string unit) {
            // NaN signals that nothing was committed this frame; the result stays NaN unless a
            // commit or a pending commit produces a valid number.
            float got = float.NaN;
            bool hot = r.Contains(MouseGui());
            // Another box that took the click in an earlier draw call this frame, or last frame,
            // stored this box's id and buffer; this box applies them when it is drawn.
            if (_numPendId == id) {  // committed last frame by clicking another box
                float pv = ParseNum(_numPendBuf, out bool pok);
                if (pok) got = pv;
                _numPendId = null;
            }
            bool editing = _numEdit == id;
            // Starting an edit consumes the click so widgets drawn later ignore it.
            if (!editing && hot && _uiClick) {
                _uiClick = false;
                // This path matters when the newly clicked box is drawn before the editing one. If
                // the editing box is drawn first, its own outside-click commit has already cleared
                // `_numEdit`.
                if (_numEdit != null && _numEdit != id) {   // commit the other box immediately
                    _numPendId = _numEdit;
                    _numPendBuf = _numBuf;
                }
                _numEdit = id;
                // The buffer starts from the current value in invariant format; for example, 1.5
                // with "0.00" gives "1.50".
                _numBuf = value.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                // Dropping text-field focus keeps the same keystrokes from also landing in a
                // Field.
                _fieldFocus = false;
                editing = true;
            } else if (editing) {
                bool commit = false;
                bool cancel = false;
                // Only digits, '.', ',' and '-' are kept; letters and spaces are ignored.
                foreach (char ch in Input.inputString) {
                    if (ch == '\b') {
                        if (_numBuf.Length > 0) {
                            _numBuf = _numBuf.Substring(0, _numBuf.Length - 1);
                        }
                    } else if (ch == '\n' || ch == '\r') {
                        commit = true;
                    } else if (ch == '\u001b') {
                        cancel = true;
                    } else if ((ch >= '0' && ch <= '9') || ch == '.' || ch == ',' || ch == '-') {
                        _numBuf = _numBuf + ch;
                    }
                }
                // Escape is also checked as a key press, in case it does not show up in
                // inputString.
                if (Input.GetKeyDown(KeyCode.Escape)) {
                    cancel = true;
                }
                if (Input.GetMouseButtonDown(0) && !hot) {
                    commit = true;
                }
                // Cancel wins over commit, and the buffer is discarded, so the caller keeps the
                // old value.
                if (cancel) {
                    _numEdit = null;
                    editing = false;
                } else if (commit) {
                    // Blank or unparsable text such as "" or "-" leaves got as NaN, so the old
                    // value stays.
                    float nv = ParseNum(_numBuf, out bool nok);
                    if (nok) got = nv;
                    _numEdit = null;
                    editing = false;
                }
            }
            Box(r, editing ? new Color(0.16f, 0.19f, 0.26f, 1f) : hot ? new Color(0.15f, 0.16f, 0.2f, 1f) : new Color(0.11f, 0.12f, 0.145f, 1f));
            if (editing) {
                Box(new Rect(r.x, r.yMax - 2f, r.width, 2f), CAccent);
                bool caret = ((int)(Time.unscaledTime * 2f)) % 2 == 0;
                Label(r, _numBuf + (caret ? "|" : " "), Color.white, 13f, Il2CppTMPro.TextAlignmentOptions.Center, false);
            } else {
                // The idle display formats the caller's value, not the buffer, so it shows the
                // last accepted value.
                Label(r, value.ToString(fmt) + unit, CText, 13f, Il2CppTMPro.TextAlignmentOptions.Center, false);
            }
            return got;
        }
        // Label + number + -/+ stepper.
        // Returns -1/0/1 for the stepper, sets typed for the box.
        int Stepper(float x, ref float y, float w, string label, string id, float value, string fmt, string unit, Color labelCol, out float typed) {
            Label(new Rect(x, y, 90f, 24f), label, labelCol, 13f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            typed = NumBox(new Rect(x + 92f, y, w - 92f - 60f, 24f), id, value, fmt, unit);
            int dir = 0;
            if (Btn(new Rect(x + w - 56f, y, 26f, 24f), "-", false, 16f, true)) {
                dir = -1;
            }
            // Only one button can take a click, so dir is at most one step per frame.
            if (Btn(new Rect(x + w - 28f, y, 26f, 24f), "+", false, 16f, true)) {
                dir = 1;
            }
            // The row is 24 px plus a 4 px gap, which lets callers stack rows through the shared
            // y.
            y += 28f;
            return dir;
        }
        // Drag-to-set slider: click or drag anywhere on the track.
        float Slider(float x, ref float y, float w, string label, float value, float min, float max, string fmt = "0.00") {
            Label(new Rect(x, y, 90f, 22f), label, CMuted, 13f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            Rect track = new Rect(x + 92f, y + 4f, w - 92f - 54f, 14f);
            Vector2 m = MouseGui();
            // The button is tested as held, not just pressed, so dragging updates the value every
            // frame. The hit area extends 6 px beyond the track. With min 0, max 2 and the mouse
            // 25% along, the value is 0.5.
            if (Input.GetMouseButton(0) && new Rect(track.x - 6f, track.y - 6f, track.width + 12f, track.height + 12f).Contains(m)) {
                value = min + Mathf.Clamp01((m.x - track.x) / track.width) * (max - min);
                // Consuming the click keeps a press on the track from also triggering another
                // widget.
                _uiClick = false;
            }
            // The fill fraction is clamped, so a value outside the range draws at the track end
            // but is returned unchanged.
            float t = Mathf.Clamp01((value - min) / (max - min));
            Box(new Rect(track.x, track.y + 5f, track.width, 4f), new Color(0.25f, 0.27f, 0.32f, 1f));
            Box(new Rect(track.x, track.y + 5f, track.width * t, 4f), CAccent);
            // The knob is 12 px wide and centred on the fill end.
            Box(new Rect(track.x + t * track.width - 6f, track.y, 12f, 14f), Color.white);
            Label(new Rect(x + w - 50f, y, 50f, 22f), value.ToString(fmt), CText, 13f, Il2CppTMPro.TextAlignmentOptions.Right, false);
            y += 26f;
            return value;
        }
        /// <summary>
        /// Draws a 26 px bar with a 3 px accent stripe and moves y down 32 px, leaving a 6 px gap
        /// before the next row.
        /// </summary>
        void SectionHeader(float x, ref float y, float w, string title) {
            Box(new Rect(x, y, w, 26f), CSection);
            Box(new Rect(x, y, 3f, 26f), CAccent);
            Label(new Rect(x + 4f, y, w - 4f, 26f), title, CText, 13f, Il2CppTMPro.TextAlignmentOptions.Left, true);
            y += 32f;
        }
        // A wireframe box standing on a pivot point, oriented like the model.
        void DrawBoxOutline(Vector3 pivot, Quaternion rot, Vector3 dims, Color c, float thick) {
            // Each corner index encodes its position in bits. Bit 0 picks −x/2 or +x/2, bit 1
            // picks the base (0) or the top (dims.y), and bit 2 picks −z/2 or +z/2. The pivot is
            // therefore the bottom centre. For example, i = 5 is (+x/2, 0, +z/2).
            Vector2[] pts = new Vector2[8];
            for (int i = 0; i < 8; i += 1) {
                Vector3 lp = new Vector3((i & 1) == 0 ? -dims.x * 0.5f : dims.x * 0.5f, (i & 2) == 0 ? 0f : dims.y, (i & 4) == 0 ? -dims.z * 0.5f : dims.z * 0.5f);
                // If any corner fails to project, the whole box is skipped rather than drawn with
                // stray edges.
                if (!ToGui(pivot + rot * lp, out pts[i])) {
                    return;
                }
            }
            // Each edge joins two corners that differ in one bit: the first four run along x, the
            // next four along y and the last four along z.
            int[,] edges = new int[,] {
                { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 },
                { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 },
                { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 }
            };
            for (int e = 0; e < 12; e += 1) {
                Line(pts[edges[e, 0]], pts[edges[e, 1]], thick, c);
            }
        }
        // Gizmos are drawn in screen space: every marker is projected from its
        // world position and drawn with Lines and Boxes.
        void DrawViewportOverlay() {
            // What one click would grab — hovering a placed prop or a map object.
            if (_hoverRec != null && _hoverRec != _sel && _hoverRec.Go != null) {
                DrawBoxOutline(PivotWorld(_hoverRec), RotWorld(_hoverRec), Dims(_hoverRec), new Color(1f, 1f, 1f, 0.45f), 1.5f);
            }
            if (_selKind == SelKind.Placed && _sel != null && _sel.Go != null) {
                DrawBoxOutline(PivotWorld(_sel), RotWorld(_sel), Dims(_sel), CAccent, 2f);
                // Extra selected props get a fainter accent outline than the primary selection.
                foreach (PlacedRec p in _selExtra) {
                    if (p != null && p.Go != null) {
                        DrawBoxOutline(PivotWorld(p), RotWorld(p), Dims(p), new Color(CAccent.r, CAccent.g, CAccent.b, 0.6f), 1.5f);
                    }
                }
            } else if (_selKind == SelKind.Game && _selCol != null) {
                // Collider bounds are world-axis aligned, so the box uses identity rotation, with
                // the pivot moved to the bottom centre to match DrawBoxOutline.
                Bounds b = _selCol.bounds;
                DrawBoxOutline(new Vector3(b.center.x, b.min.y, b.center.z), Quaternion.identity, b.size, new Color(1f, 0.4f, 0.3f, 1f), 2f);
            }
            // Handles already carry screen positions (From, Scr, Ring), so this only draws them. A
            // handle being hovered or dragged is drawn thicker and white.
            foreach (Handle h in _handles) {
                bool hot = h == _hotHandle || h == _drag;
                Color c = hot ? Color.white : h.Col;
                if (h.K == HKind.Rotate) {
                    // A rotate handle is a polyline joining consecutive ring points.
                    for (int i = 0; i < h.Ring.Count - 1; i += 1) {
                        Line(h.Ring[i], h.Ring[i + 1], hot ? 4f : 2.5f, c);
                    }
                } else {
                    Line(h.From, h.Scr, hot ? 4f : 2.5f, c);
                    float r = hot ? 16f : 12f;
                    Box(new Rect(h.Scr.x - r * 0.5f, h.Scr.y - r * 0.5f, r, r), c);
                    if (h.K == HKind.Scale) {
                        Box(new Rect(h.Scr.x - r * 0.25f, h.Scr.y - r * 0.25f, r * 0.5f, r * 0.5f), new Color(0f, 0f, 0f, 0.6f));
                    }
                }
            }
            // Route points belong to the current `_bst` edits and are drawn in every tool; outside
            // the route tool they use a faint 0.45 alpha.
            List<PointData> pl = EditsFor(_bst.Id).points;
            bool routeTool = _tool == Tool.Route;
            Vector2 prev = Vector2.zero, first = Vector2.zero;
            int drawn = 0;
            for (int i = 0; i < pl.Count; i += 1) {
                bool shown = PointVisible(pl[i]);
                // In the route tool, points outside the shown route become 8 px faint dots so they
                // can still be seen and picked.
                if (routeTool && !shown) {
                    // a point outside the current route — tiny dot so it stays pickable
                    if (ToGui(PointWorld(pl[i]), out Vector2 quiet)) {
                        Box(new Rect(quiet.x - 4f, quiet.y - 4f, 8f, 8f), new Color(1f, 1f, 1f, 0.25f));
                    }
                    continue;
                }
                // The connecting path is drawn only when `_routeNpc` names a route, joining shown
                // points in list order at the same raised height as the facing arrow.
                if (routeTool && _routeNpc != "" && ToGui(PointWorld(pl[i]) + Vector3.up * 0.05f, out Vector2 g)) {
                    if (drawn > 0) {
                        Line(prev, g, 2f, new Color(1f, 0.8f, 0.3f, 0.8f));
                    } else {
                        first = g;
                    }
                    prev = g;
                    drawn++;
                }
                float yaw = pl[i].yaw;
                Vector3 p = PointWorld(pl[i]);
                // The marker is a 1.7 m pole from the point; it is skipped if either end does not
                // project.
                if (!ToGui(p, out Vector2 a) || !ToGui(p + Vector3.up * 1.7f, out Vector2 b)) {
                    continue;
                }
                bool sel = routeTool && i == _selPoint;
                bool hover = routeTool && i == _hoverPoint;
                Color c = sel ? CAccent : (hover ? Color.white : new Color(0.3f, 0.85f, 1f, routeTool ? 1f : 0.45f));
                Line(a, b, sel ? 3f : 2f, c);
                // The point's yaw is applied inside Shell's rotation, so the 0.7 m facing arrow
                // turns with the building.
                Vector3 f = Shell.rotation * Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                if (ToGui(p + f * 0.7f + Vector3.up * 0.05f, out Vector2 fp) && ToGui(p + Vector3.up * 0.05f, out Vector2 c0)) {
                    Line(c0, fp, 3f, c);
                }
                float r = sel ? 16f : 12f;
                Box(new Rect(a.x - r * 0.5f, a.y - r * 0.5f, r, r), c);
                if (routeTool) {
                    // Labels are 1-based: RouteIndex 0 is shown as "1.".
                    Label(new Rect(b.x - 60f, b.y - 20f, 120f, 18f), $"{RouteIndex(i) + 1}. {pl[i].name}", c, 12f, Il2CppTMPro.TextAlignmentOptions.Center, true);
                }
            }
            // The faint closing segment needs at least three points; with two, it would only
            // retrace the single segment.
            if (routeTool && drawn > 2) {
                Line(prev, first, 1f, new Color(1f, 0.8f, 0.3f, 0.35f));
            }
            if (_tool == Tool.Hole && _holeValid && _holeData != null) {
                Quaternion q = Shell.rotation * LocalRot(_holeData);
                Vector3 center = Shell.TransformPoint(V(_holeData.p));
                HoleData h = _holePreview;
                // The outline goes on both faces of the wall, at half the thickness s[2] plus 0.01
                // outward. With s[2] = 0.2, z is −0.11 and 0.11.
                float zf = -_holeData.s[2] * 0.5f - 0.01f;
                float zb = _holeData.s[2] * 0.5f + 0.01f;
                foreach (float z2 in new float[] { zf, zb }) {
                    // The corners are listed in order around the hole centred at (h.x, h.y), so
                    // the four lines close the rectangle.
                    Vector3 w0 = center + q * new Vector3(h.x - h.w * 0.5f, h.y - h.h * 0.5f, z2);
                    Vector3 w1 = center + q * new Vector3(h.x + h.w * 0.5f, h.y - h.h * 0.5f, z2);
                    Vector3 w2 = center + q * new Vector3(h.x + h.w * 0.5f, h.y + h.h * 0.5f, z2);
                    Vector3 w3 = center + q * new Vector3(h.x - h.w * 0.5f, h.y + h.h * 0.5f, z2);
                    // All four corners must project, otherwise that face is skipped.
                    if (ToGui(w0, out Vector2 s0) && ToGui(w1, out Vector2 s1) && ToGui(w2, out Vector2 s2) && ToGui(w3, out Vector2 s3)) {
                        Line(s0, s1, 2.5f, CAccent);
                        Line(s1, s2, 2.5f, CAccent);
                        Line(s2, s3, 2.5f, CAccent);
                        Line(s3, s0, 2.5f, CAccent);
                    }
                }
            }
        }
        void DrawTopBar() {
            Rect top = TopRect;
            Box(top, CBar);
            Box(new Rect(0f, top.yMax - 2f, top.width, 2f), CAccent);
            Label(new Rect(12f, 0f, 170f, TopH), "WELROREL", CAccent, 17f, Il2CppTMPro.TextAlignmentOptions.Left, true);
            Label(new Rect(176f, 0f, 220f, TopH), "· " + _bst.Id, CMuted, 14f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            // tool tabs
            float x = 420f, y = 9f, h = 30f;
            // The tab index is cast straight to Tool, so this list must follow the enum's order.
            string[] tn = { "Select", "Move", "Scale", "Rotate", "Hole", "Paint", "NPC routes" };
            for (int i = 0; i < tn.Length; i += 1) {
                if (Btn(new Rect(x, y, 88f, h), tn[i], _tool == (Tool)i, 12.5f, true)) {
                    // A switch to or from the route tool swaps the panel, so a number being edited
                    // in the old one is dropped with it.
                    if ((_tool == Tool.Route) != ((Tool)i == Tool.Route)) { _numEdit = null; _numPendId = null; }
                    _tool = (Tool)i;
                    // Hole, paint and route tools clear the model brush so a later click does not
                    // place a model.
                    if (_tool == Tool.Hole || _tool == Tool.Paint || _tool == Tool.Route) {
                        SetBrush(null);
                    }
                    if (_tool == Tool.Paint) {
                        _leftTab = 1;   // paint wants the material list, not models
                    }
                }
                x += 91f;
            }
            x += 14f;
            // A Grid value of 0 means snapping is off. Each click steps `_gridIdx` and wraps to
            // the first GridSteps entry after the last.
            string gl = Grid > 0f ? "Grid " + Grid.ToString("0.##") + " m" : "Grid: off";
            if (Btn(new Rect(x, y, 112f, h), gl, false, 13f, true)) {
                _gridIdx = (_gridIdx + 1) % GridSteps.Length;
            }
            x += 123f;
            // Works like the grid button: RotStep 0 shows free rotation, and the index wraps over
            // RotSteps.
            string rl = RotStep > 0f ? "Snap " + RotStep.ToString("0") + "°" : "Rotation: free";
            if (Btn(new Rect(x, y, 100f, h), rl, false, 13f, true)) {
                _rotIdx = (_rotIdx + 1) % RotSteps.Length;
            }
            x += 103f;
            if (Btn(new Rect(x, y, 80f, h), _worldSpace ? "World" : "Local", false, 13f, true)) {
                _worldSpace = !_worldSpace;
            }
            // right side
            float rx = Screen.width - 12f;
            rx -= 80f;
            if (Btn(new Rect(rx, y, 80f, h), "Exit", false, 13f, true)) {
                SetBuild(false);
                // Returning here stops the bar drawing further buttons for a session that just
                // ended.
                return;
            }
            rx -= 88f;
            if (Btn(new Rect(rx, y, 84f, h), "Save", true, 13f, true)) {
                SaveEdits();
            }
            rx -= 88f;
            // Redo and Undo pass whether their stacks hold entries as the last Btn argument.
            if (Btn(new Rect(rx, y, 84f, h), "Redo", false, 13f, _redo.Count > 0)) {
                Redo();
            }
            rx -= 88f;
            if (Btn(new Rect(rx, y, 84f, h), "Undo", false, 13f, _undo.Count > 0)) {
                Undo();
            }
        }
        void DrawCatalog() {
            Rect left = LeftRect;
            Box(left, CBg);
            Box(new Rect(left.xMax - 1f, left.y, 1f, left.height), new Color(1f, 1f, 1f, 0.06f));
            float x = left.x + 10f, w = left.width - 20f, y = left.y + 10f;
            // The two tabs split the width evenly with a 4 px gap.
            float tw = (w - 4f) / 2f;
            if (Btn(new Rect(x, y, tw, 28f), "MODELS", _leftTab == 0, 13f, true)) {
                _leftTab = 0;
            }
            if (Btn(new Rect(x + tw + 4f, y, tw, 28f), "MATERIALS", _leftTab == 1, 13f, true)) {
                _leftTab = 1;
            }
            y += 36f;
            if (_leftTab == 1) {
                DrawMaterials(left, x, y, w);
                return;
            }
            // Refreshing first makes `_shownCount`, `_catCount` and `_rows` match the current
            // search and chip before they are read.
            RefreshFilter();
            // Both labels share one rectangle: the count is right-aligned and the hint
            // left-aligned.
            Label(new Rect(x, y, w, 22f), _shownCount + " models", CMuted, 12f, Il2CppTMPro.TextAlignmentOptions.Right, false);
            Label(new Rect(x, y, w, 22f), "Pick a model and click in the world", CMuted, 12f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            y += 24f;
            if (!_scanDone) {
                // Progress is `_scanIdx` over the list size, and 0 when there is no list. For
                // example, 150 of 600 shows 25%.
                float pct = _scanList != null && _scanList.Count > 0 ? (float)_scanIdx / _scanList.Count : 0f;
                Box(new Rect(x, y, w, 6f), new Color(0.2f, 0.21f, 0.25f, 1f));
                Box(new Rect(x, y, w * pct, 6f), CAccent);
                Label(new Rect(x, y + 6f, w, 18f), "Searching game models... " + (pct * 100f).ToString("0") + "%", CMuted, 11f, Il2CppTMPro.TextAlignmentOptions.Left, false);
                y += 26f;
            }
            string nq = Field(new Rect(x, y, w, 30f), _search, "Search models...");
            // A changed search scrolls the grid back to the top.
            if (nq != _search) {
                _search = nq;
                _gridRow = 0;
            }
            y += 38f;
            // category chips, wrapped over as many lines as needed
            float cx = x;
            // Index −1 is the "All" chip. Categories with no matches are hidden unless currently
            // selected, so the active chip stays visible.
            for (int i = -1; i < CatNames.Length; i += 1) {
                if (i >= 0 && _catCount[i] == 0 && _chip != i) {
                    continue;
                }
                string nm = i < 0 ? "All" : CatNames[i] + " " + _catCount[i];
                float cw = Mathf.Max(46f, nm.Length * 7f + 16f);
                if (cx + cw > x + w) {
                    cx = x;
                    y += 27f;
                }
                if (Btn(new Rect(cx, y, cw, 23f), nm, _chip == i, 11.5f, true)) {
                    _chip = i;
                    _gridRow = 0;
                }
                cx += cw + 4f;
            }
            y += 33f;
            // model grid: 3 per row, square thumbnail + name
            float gap = 6f;
            // Three tiles fill the width around two gaps; with w = 300 each tile is 96 px.
            float tile = (w - gap * 2f) / 3f;
            float th = tile + LaneH;
            float gridTop = y;
            float gridBottom = left.yMax - 8f;
            // wheel anywhere over the list scrolls it
            if (left.Contains(MouseGui())) {
                float wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) > 0.01f) {
                    // Positive wheel moves up one row and negative moves down one row, for each
                    // frame the delta is non-zero.
                    _gridRow -= wheel > 0f ? 1 : -1;
                }
            }
            // The upper bound Count − 2 keeps at least the last two rows on screen.
            _gridRow = Mathf.Clamp(_gridRow, 0, Mathf.Max(0, _rows.Count - 2));
            Vector2 m = MouseGui();
            float gy = gridTop;
            int lastRow = _gridRow;
            // Rows are drawn from `_gridRow` until the next one would pass gridBottom. Headers are
            // 28 px and item rows are a tile plus label plus gap. lastRow records the final drawn
            // row.
            for (int ri = _gridRow; ri < _rows.Count; ri += 1) {
                GridRow row = _rows[ri];
                float rh = row.Header != null ? 28f : th + gap;
                if (gy + rh > gridBottom + 0.5f) {
                    break;
                }
                lastRow = ri;
                if (row.Header != null) {
                    Box(new Rect(x, gy + 4f, w, 20f), CSection);
                    Box(new Rect(x, gy + 4f, 3f, 20f), CAccent);
                    Label(new Rect(x + 4f, gy + 4f, w - 4f, 20f), row.Header, CText, 11.5f, Il2CppTMPro.TextAlignmentOptions.Left, true);
                    gy += rh;
                    continue;
                }
                for (int k = 0; k < row.Items.Count; k += 1) {
                    CatEntry c = row.Items[k];
                    Rect cell = new Rect(x + k * (tile + gap), gy, tile, th);
                    bool hover = cell.Contains(m);
                    bool sel = _brush == c;
                    Box(cell, sel ? CAccentDim : (hover ? CBtnHover : new Color(0.13f, 0.14f, 0.17f, 1f)));
                    Rect ti = new Rect(cell.x + 3f, cell.y + 3f, cell.width - 6f, cell.width - 6f);
                    if (c.ThumbReady && c.Thumb != null) {
                        Picture(ti, c.Thumb, CClear);
                    } else {
                        Box(ti, new Color(0.15f, 0.16f, 0.19f, 1f));
                        Label(ti, "...", CMuted, 18f, Il2CppTMPro.TextAlignmentOptions.Center, false);
                        // Missing thumbnails are queued in `_thumbWanted`; ThumbStep runs later in
                        // the same UpdateUI frame.
                        if (c.Thumb == null && !c.ThumbReady) {
                            _thumbWanted.Add(c);
                        }
                    }
                    Label(new Rect(cell.x, cell.yMax - LaneH, cell.width, LaneH), DisplayName(c), sel ? Color.white : CText, 11f, Il2CppTMPro.TextAlignmentOptions.Center, false);
                    if (hover) {
                        _hoverEntry = c;
                    }
                    if (hover && _uiClick) {
                        _uiClick = false;
                        // Clicking the tile that is already the brush clears it, so each tile
                        // toggles.
                        if (_brush == c) {
                            SetBrush(null);
                        } else {
                            SetBrush(c);
                        }
                    }
                }
                gy += rh;
            }
            // scrollbar
            if (_rows.Count > 0 && (lastRow < _rows.Count - 1 || _gridRow > 0)) {
                float track = gridBottom - gridTop;
                int vis = Mathf.Max(1, lastRow - _gridRow + 1);
                // a small handle when there is most to scroll
                float bar = Mathf.Max(30f, track * vis / _rows.Count);
                // The offset divides by Count − vis, with a floor of 1 against zero. Because
                // `_gridRow` can exceed Count − vis, the Min below keeps the bar inside the track.
                float at = gridTop + (track - bar) * _gridRow / Mathf.Max(1, _rows.Count - vis);
                Box(new Rect(left.xMax - 6f, gridTop, 3f, track), new Color(1f, 1f, 1f, 0.05f));
                Box(new Rect(left.xMax - 6f, Mathf.Min(at, gridBottom - bar), 3f, bar), new Color(1f, 1f, 1f, 0.3f));
            }
        }
    }
}
