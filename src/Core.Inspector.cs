/*
 * Draws the editor's right-hand inspector panel and its bottom help and status bar, and adds
 * static helpers that detect glass by name and convert between transforms and slash-separated
 * scene paths. DrawInspector lays out widgets from top to bottom with a running y cursor. It picks
 * one section by the active tool first, then the brush, then the kind of selection. Every data
 * edit calls PushUndo before it changes a record, and placed objects call ApplyObj afterwards so
 * the scene object matches the data. In route mode the panel compares the wait minutes of the
 * visible stops against the stay taken from the NPC's schedule or from the chosen visit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppTMPro;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- panel state -------------------------
        bool _tlOn;
        float _holeW = 1f, _holeH = 2.1f; bool _holeFromFloor = true;

        /// <summary>
        /// Rebuilt every frame, so all state lives in fields such as _routeNpc, _routeVisit and
        /// _selPoint. Each section reads y, draws its controls, and leaves y below the last thing
        /// it drew so the next section and the explorer stack underneath.
        /// </summary>
        void DrawInspector()
        {
            var area = RightRect;
            Box(area, CBg);
            // A 1-pixel, faint strip along the left edge separates the panel from the view.
            Box(new Rect(area.x, area.y, 1, area.height), new Color(1, 1, 1, 0.06f));

            // A 10-pixel margin on each side, so w is the panel width minus 20; y is the cursor
            // every section moves down.
            float x = area.x + 10;
            float w = area.width - 20;
            float y = area.y + 10;

            // What you hover comes first, then the brush, the selection and
            // the paint material.
            CatEntry hover = _hoverEntry ?? _brush ?? (_sel != null ? _sel.E : null) ?? (_tool == Tool.Paint ? _paintEntry : null);
            // Route mode shows no model preview, so PreviewStep receives null here instead of
            // whatever is hovered or selected.
            if (_tool == Tool.Route) hover = null;
            PreviewStep(hover);

            // === Preview ===
            if (_tool != Tool.Route)
            {
            // The preview is 62% as tall as it is wide; for w = 300 it is 186 pixels high.
            var prev = new Rect(x, y, w, w * 0.62f);
            // The picture is drawn only when there is an entry and a loaded preview model;
            // otherwise the placeholder text fills the same rectangle.
            if (hover != null && _pv.Model != null)
            {
                Picture(prev, _pvRT, CClear);
                Box(new Rect(prev.x, prev.yMax - 26, prev.width, 26), new Color(0, 0, 0, 0.55f));
                // Cube entries show only their name, without the size suffix that other models
                // get.
                string s = hover.IsCube ? "" : $"   {hover.Size.x:0.0} x {hover.Size.y:0.0} x {hover.Size.z:0.0} m";
                Label(new Rect(prev.x, prev.yMax - 26, prev.width, 26), DisplayName(hover) + s, Color.white, 12);
            }
            else
            {
                Box(prev, new Color(0.11f, 0.12f, 0.145f, 1));
                Label(prev, "Hover over a model\nto preview it here", CMuted, 13, TextAlignmentOptions.Center);
            }
            // The 12-pixel gap after the preview applies only outside route mode, because route
            // mode skips the preview block entirely.
            y = prev.yMax + 12;
            }

            if (_tool == Tool.Route)
            {
                // pts is the building's full point list; _selPoint and the vis indexes below are
                // positions in this list, not in the visible subset.
                var pts = EditsFor(_bst.Id).points;
                // Called before the picker so _routeNpcs is current when the index is looked up.
                RefreshRouteNpcs();

                SectionHeader(x, ref y, w, "NPC ROUTES  (" + NpcsInside(_bst) + " inside now)");

                // The timeline of the game day.
                if (Btn(new Rect(x, y, w, 26), _tlOn ? "Hide timeline" : "Timeline (see the day)", _tlOn)) { _tlOn = !_tlOn; if (_tlOn) TimelineOpened(); }
                y += 32;

                // NPC picker
                int ni = _routeNpc == "" ? -1 : _routeNpcs.FindIndex(n => SameNpc(n, _routeNpc));
                if (Btn(new Rect(x, y, 30, 26), "<")) { ni = ni <= -1 ? _routeNpcs.Count - 1 : ni - 1; SetRouteNpc(ni < 0 ? "" : _routeNpcs[ni]); }
                if (Btn(new Rect(x + w - 30, y, 30, 26), ">")) { ni = ni + 1 >= _routeNpcs.Count ? -1 : ni + 1; SetRouteNpc(ni < 0 ? "" : _routeNpcs[ni]); }
                Label(new Rect(x + 34, y, w - 68, 26), _routeNpc == "" ? "Any NPC" : _routeNpc, CAccent, 13, TextAlignmentOptions.Center, true);
                y += 28;

                // Which NPCs this building belongs to, per the game.
                int haveVisits = 0; foreach (var n in _routeNpcs) if (_routeVisits.ContainsKey(n)) haveVisits++;
                Label(new Rect(x, y, w - 110, 22), haveVisits > 0 ? $"{haveVisits} NPC(s) come here per the game" : "Nobody comes here per the game",
                    CMuted, 11.5f, TextAlignmentOptions.Left);
                if (Btn(new Rect(x + w - 106, y, 106, 22), _routeAll ? "Only from here" : "All NPCs", _routeAll, 11))
                { _routeAll = !_routeAll; _routeNpcsNext = 0f; }
                y += 26;

                // When they come, per their visits.
                if (_routeNpc != "" && _routeVisits.TryGetValue(_routeNpc, out var vlist) && vlist.Count > 0)
                {
                    // Sorted in place on every draw so the arrows step through visits by start
                    // time. _routeVisit stores a start minute rather than an index, so the choice
                    // survives the sort; if two visits share a start, FindIndex lands on the
                    // first.
                    vlist.Sort((a, b) => a.start.CompareTo(b.start));
                    int vi = vlist.FindIndex(v => v.start == _routeVisit);
                    // The same -1 ("all visits") cycle as the NPC picker. Switching visits clears
                    // _selPoint so a stop from another visit does not stay selected, with any number
                    // being edited for it.
                    if (Btn(new Rect(x, y, 30, 24), "<")) { vi = vi <= -1 ? vlist.Count - 1 : vi - 1; _routeVisit = vi < 0 ? -1 : vlist[vi].start; _selPoint = -1; _numEdit = null; _numPendId = null; }
                    if (Btn(new Rect(x + w - 30, y, 30, 24), ">")) { vi = vi + 1 >= vlist.Count ? -1 : vi + 1; _routeVisit = vi < 0 ? -1 : vlist[vi].start; _selPoint = -1; _numEdit = null; _numPendId = null; }
                    // The end time is start plus duration; a visit at 540 lasting 30 is shown as
                    // MinTxt(540) to MinTxt(570).
                    string vtxt = vi < 0 ? $"All visits ({vlist.Count})" : $"Visit {vi + 1}: {MinTxt(vlist[vi].start)} to {MinTxt(vlist[vi].start + vlist[vi].dur)}";
                    Label(new Rect(x + 34, y, w - 68, 24), vtxt, CText, 12, TextAlignmentOptions.Center, true);
                    y += 28;
                }

                int nl = 0;
                // Only points that PointVisible accepts are counted as loose points.
                foreach (var pt in pts) if (PointVisible(pt)) nl++;
                if (_routeNpc == "")
                {
                    Label(new Rect(x, y, w, 70),
                          $"{nl} loose points. Used at random by NPCs WITHOUT\n" +
                          "their own route. Use < > to give an NPC a route.\n" +
                          "Click floor = point, drag, wheel rotates, Del deletes.",
                          CMuted, 11.5f, TextAlignmentOptions.TopLeft);
                    // The label box is 70 pixels tall, but the cursor moves only 58.
                    y += 58;
                }
                else
                {
                    // times stays null when the NPC has no entry, which selects the "No schedule"
                    // text below.
                    _routeTimes.TryGetValue(_routeNpc, out string times);
                    // A stay of 0 means no limit: the over/left note and the "/ stay" part of the
                    // Scheduled line are then left out.
                    int stay = _routeStay.TryGetValue(_routeNpc, out int s) ? s : 0;

                    // Stop at whatever the visit we are looking at lasts, not
                    // the whole day.
                    if (_routeVisit >= 0 && _routeVisits.TryGetValue(_routeNpc, out var vl))
                        foreach (var v in vl) if (v.start == _routeVisit) stay = v.dur;

                    // Only the points shown count towards the clock.
                    List<int> vis = new List<int>();
                    // Only wmin is summed, so the clock shows each stop's shortest wait. vis keeps
                    // the indexes of the shown points in pts.
                    float total = 0f;
                    for (int i = 0; i < pts.Count; i++)
                        if (PointVisible(pts[i])) { vis.Add(i); total += pts[i].wmin; }
                    // Example: with a stay of 60, a total of 75 shows "(15 min over)" in red; a
                    // total of 40 shows "(20 min left)".
                    bool over = stay > 0 && total > stay;
                    string mark = stay > 0 ? (over ? $"  ({total - stay:0} min over)" : $"  ({stay - total:0} min left)") : "";

                    Label(new Rect(x, y, w, 18), !string.IsNullOrEmpty(times) ? "Inside: " + times : "No schedule for this place.",
                          CText, 12, TextAlignmentOptions.Left, true);
                    y += 20;

                    Label(new Rect(x, y, w, 18), $"Scheduled: {total:0}{(stay > 0 ? " / " + stay : "")} min{mark}",
                          over ? new Color(1f, 0.5f, 0.4f, 1f) : CMuted, 11.5f, TextAlignmentOptions.Left);
                    y += 20;
                    var bar = new Rect(x, y, w, 12);
                    // The stops' clock on its own scale.
                    Box(bar, new Color(1, 1, 1, 0.08f));
                    // The scale is the largest of total, stay and 1, so the segments never overrun
                    // the bar and nothing is divided by zero when both are zero. With w = 280,
                    // total 40 and stay 60, a 20-minute stop is 93.3 pixels wide and the bar is
                    // two-thirds full.
                    float scale = Mathf.Max(total, stay, 1f);
                    float bx = bar.x;
                    for (int i = 0; i < vis.Count; i++)
                    {
                        float seg = w * pts[vis[i]].wmin / scale;
                        // Colors alternate by position in the visible order so neighbouring stops
                        // stand apart; the selected point uses the accent color.
                        Color cc = (vis[i] == _selPoint) ? CAccent : (i % 2 == 0 ? new Color(1f, 0.8f, 0.3f, 0.85f) : new Color(0.3f, 0.85f, 1f, 0.85f));
                        // Each segment is drawn 1 pixel short, leaving a gap, but never less than
                        // 1 pixel wide, even for zero-minute stops.
                        Box(new Rect(bx, bar.y, Mathf.Max(1, seg - 1), bar.height), cc);
                        bx += seg;
                    }
                    y += 18;

                    // The stops, in visiting order.
                    float acc = 0f;
                    for (int i = 0; i < vis.Count; i++)
                    {
                        var pp = pts[vis[i]];
                        string line = $"{i + 1}. {pp.name}   min {acc:0} to {acc + pp.wmin:0}";
                        // A number being edited belongs to the old stop, as with a new selection.
                        if (Btn(new Rect(x, y, w, 22), line, vis[i] == _selPoint, 11.5f)) { _selPoint = vis[i]; _numEdit = null; _numPendId = null; }
                        acc += pp.wmin;
                        y += 24;
                    }
                    Label(new Rect(x, y, w, 36), "Click the floor = next step. If it ends before\nleaving, it loops to step 1. Times in game minutes.",
                          CMuted, 11, TextAlignmentOptions.TopLeft);
                    y += 38;
                }

                if (!_bst.NavReady)
                {
                    Label(new Rect(x, y, w, 20), "Warning: the interior navmesh wasn't generated.", new Color(1f, 0.5f, 0.4f, 1f), 12, TextAlignmentOptions.Left);
                    y += 24;
                }

                // The bounds check covers -1 and an index left over after points were removed from
                // pts.
                if (_selPoint >= 0 && _selPoint < pts.Count)
                {
                    var pt = pts[_selPoint];
                    // RouteIndex turns the index in pts into the step number that is shown.
                    Label(new Rect(x, y, w, 20), $"Step {RouteIndex(_selPoint) + 1}: {pt.name}", CText, 13, TextAlignmentOptions.Left, true);
                    y += 24;

                    // What the NPC does here. Picking one sets the pause for it.
                    string[] actions = { "Wait", "Browse shelf", "Pay", "Chat", "Drink" };
                    // Each pair holds the minimum and maximum minutes for the action at the same
                    // position in actions.
                    float[][] range = { new[] { 5f, 12f }, new[] { 10f, 25f }, new[] { 8f, 15f }, new[] { 15f, 40f }, new[] { 30f, 90f } };
                    float bw = (w - 8) / 3f;
                    for (int i = 0; i < actions.Length; i++)
                    {
                        // Three buttons per row with 4-pixel gaps. i / 3 picks the row, so the
                        // five actions use two rows, which the 60-pixel advance below covers.
                        var br = new Rect(x + (i % 3) * (bw + 4), y + (i / 3) * 28, bw, 24);
                        if (Btn(br, actions[i], pt.name == actions[i], 11.5f))
                        {
                            PushUndo();
                            pt.name = actions[i];
                            // Only points with no npc take the preset wait range; points that came
                            // from the game keep their duration and change only their name.
                            if (string.IsNullOrEmpty(pt.npc)) { pt.wmin = range[i][0]; pt.wmax = range[i][1]; }
                        }
                    }
                    y += 60;

                    if (!string.IsNullOrEmpty(pt.npc))
                    {
                        // A stop that came from the game: it lasts a fixed time.
                        int step = Stepper(x, ref y, w, "Lasts", "pdur", pt.wmin, "0", " min", CMuted, out float typed);
                        if (!float.IsNaN(typed)) { PushUndo(); pt.wmin = pt.wmax = Mathf.Max(0f, typed); }
                        else if (step != 0) { PushUndo(); pt.wmin = pt.wmax = Mathf.Max(0f, pt.wmin + step); }
                        int yawStep = Stepper(x, ref y, w, "Facing", "pyaw", pt.yaw, "0", "°", CMuted, out float typedYaw);
                        // Facing wraps into [0, 360), and each click adds or removes 15 degrees:
                        // 350 plus one click gives 5.
                        if (!float.IsNaN(typedYaw)) { PushUndo(); pt.yaw = Mathf.Repeat(typedYaw, 360f); }
                        else if (yawStep != 0) { PushUndo(); pt.yaw = Mathf.Repeat(pt.yaw + yawStep * 15f, 360f); }
                        if (Btn(new Rect(x, y, w, 26), "Delete step  (Del)")) DeleteSelection();
                        y += 34;
                    }
                    else
                    {
                        int step = Stepper(x, ref y, w, "Wait min", "wmin", pt.wmin, "0", " s", CMuted, out float typed);
                        if (!float.IsNaN(typed)) { PushUndo(); pt.wmin = Mathf.Max(0f, typed); }
                        else if (step != 0) { PushUndo(); pt.wmin = Mathf.Max(0f, pt.wmin + step); }
                        step = Stepper(x, ref y, w, "Wait max", "wmax", pt.wmax, "0", " s", CMuted, out typed);
                        // wmax is kept at or above the current wmin whenever wmax itself is
                        // edited.
                        if (!float.IsNaN(typed)) { PushUndo(); pt.wmax = Mathf.Max(pt.wmin, typed); }
                        else if (step != 0) { PushUndo(); pt.wmax = Mathf.Max(pt.wmin, pt.wmax + step); }
                        step = Stepper(x, ref y, w, "Facing", "pyaw", pt.yaw, "0", "°", CMuted, out typed);
                        if (!float.IsNaN(typed)) { PushUndo(); pt.yaw = Mathf.Repeat(typed, 360f); }
                        else if (step != 0) { PushUndo(); pt.yaw = Mathf.Repeat(pt.yaw + step * 15f, 360f); }
                        if (Btn(new Rect(x, y, w, 26), "Delete point  (Del)")) DeleteSelection();
                        y += 34;
                    }
                }
                else
                {
                    Label(new Rect(x, y, w, 20), "No point selected.", CMuted, 12, TextAlignmentOptions.Left);
                    y += 26;
                }
            }
            else if (_tool == Tool.Paint)
            {
                SectionHeader(x, ref y, w, "PAINT");
                Label(new Rect(x, y, w, 20), _paintEntry != null ? "Material: " + _paintEntry.Name : "Pick a material on the left",
                      CText, 12, TextAlignmentOptions.Left); y += 24;

                // The callback stores the chosen tint for later painting; no object changes here,
                // so there is no undo step.
                TintRow(x, ref y, w, _paintTint, t => _paintTint = t);

                // The texture repeat length stays between 0.1 and 20 m, and arrow clicks move it
                // by 0.25.
                int step = Stepper(x, ref y, w, "Texture every", "puv", _paintUv, "0.0#", " m", CMuted, out float typed);
                if (!float.IsNaN(typed)) _paintUv = Mathf.Clamp(typed, 0.1f, 20f);
                else if (step != 0) _paintUv = Mathf.Clamp(_paintUv + step * 0.25f, 0.1f, 20f);

                if (Btn(new Rect(x, y, w, 26), _eyeDrop ? "Eyedropper: click any wall on the map" : "Eyedropper (copy texture from another wall)", _eyeDrop)) _eyeDrop = !_eyeDrop;
                y += 32;
                Label(new Rect(x, y, w, 36), "Click walls, floor or ceiling to paint them.\nAlt + click copies the material you click.", CMuted, 11.5f, TextAlignmentOptions.TopLeft);
                y += 42;
            }
            else if (_tool == Tool.Hole)
            {
                SectionHeader(x, ref y, w, "WALL HOLE");
                Label(new Rect(x, y, w, 36), "Aim at a wall and click.\nWorks on interior walls and your blocks.", CMuted, 12, TextAlignmentOptions.Left);
                y += 42;

                // Both sizes snap to multiples of 0.05 after the slider limits of 0.2–4 m and
                // 0.2–3.5 m.
                _holeW = Snap(Slider(x, ref y, w, "Width", _holeW, 0.2f, 4f), 0.05f);
                _holeH = Snap(Slider(x, ref y, w, "Height", _holeH, 0.2f, 3.5f), 0.05f);
                if (Btn(new Rect(x, y, w, 26), (_holeFromFloor ? "[x] " : "[  ] ") + "From the floor (door)", false)) _holeFromFloor = !_holeFromFloor;
                y += 32;
                float bw = (w - 8) / 3;
                // The presets set size and floor mode together: window 1.2 × 1, big window 2.4 ×
                // 1.4, door 0.95 × 2.15 starting at the floor.
                if (Btn(new Rect(x, y, bw, 26), "Window", false)) { _holeW = 1.2f; _holeH = 1f; _holeFromFloor = false; }
                if (Btn(new Rect(x + bw + 4, y, bw, 26), "Big window", false)) { _holeW = 2.4f; _holeH = 1.4f; _holeFromFloor = false; }
                if (Btn(new Rect(x + (bw + 4) * 2, y, bw, 26), "Door", false)) { _holeW = 0.95f; _holeH = 2.15f; _holeFromFloor = true; }
                y += 34;
            }
            else if (_brush != null)
            {
                SectionHeader(x, ref y, w, "PLACE: " + DisplayName(_brush).ToUpperInvariant());
                Label(new Rect(x, y, w, 20), "Click in the world to place. X = drop.", CMuted, 12, TextAlignmentOptions.Left);
                y += 24;
                // Rotation snaps to RotStep, or to whole degrees when RotStep is 0 or less.
                _bYaw = Snap(Slider(x, ref y, w, "Rotation", _bYaw, 0f, 360f, "0"), RotStep > 0 ? RotStep : 1f);
                if (_brush.IsCube)
                {
                    // Cubes scale each axis separately, snapped to 0.05. Thickness cannot go
                    // below 0.05.
                    _bScale.x = Snap(Slider(x, ref y, w, "Length", _bScale.x, 0.1f, 12f), 0.05f);
                    _bScale.y = Snap(Slider(x, ref y, w, "Height", _bScale.y, 0.1f, 6f), 0.05f);
                    _bScale.z = Snap(Slider(x, ref y, w, "Thickness", _bScale.z, 0.05f, 2f), 0.05f);
                }
                else
                {
                    // Other models scale uniformly; the slider reads x and writes the same value
                    // to all three axes.
                    float s = Slider(x, ref y, w, "Scale", _bScale.x, 0.1f, 4f);
                    _bScale = new Vector3(s, s, s);
                }
                if (Btn(new Rect(x, y, w, 26), (_bSolid ? "[x] " : "[  ] ") + "Solid (has collision)", false)) _bSolid = !_bSolid;
                y += 34;
            }
            else if (_selKind == SelKind.Placed && _sel != null)
            {
                // o is the data record of the main selection. The fields below change only _sel,
                // even when the header reports extra selected objects.
                var o = _sel.D;
                SectionHeader(x, ref y, w, DisplayName(_sel.E).ToUpperInvariant() + (_selExtra.Count > 0 ? $"  (+{_selExtra.Count})" : ""));

                // Stepper increments: position and size move 0.01 in fine mode, otherwise Grid
                // when it is positive, else 0.05. Rotation moves 1 degree in fine mode,
                // otherwise RotStep, else 5.
                float g = Fine ? 0.01f : (Grid > 0 ? Grid : 0.05f);
                float rs = Fine ? 1f : (RotStep > 0 ? RotStep : 5f);

                // Sizes are shown in metres but stored as scale: a typed or stepped size is
                // divided by the base size. A 2 m base set to 3 m stores 1.5. Sizes are floored at
                // 0.01 m, and the divisor at 0.0001 to avoid dividing by zero.
                Vector3 d = Dims(_sel);
                Vector3 bs = BaseSize(_sel);

                string[] pl = { "Position X", "Position Y", "Position Z" };
                for (int i = 0; i < 3; i++)
                {
                    int c = Stepper(x, ref y, w, pl[i], "p" + i, o.p[i], "0.00", "", AxisColor(i), out float typed);
                    if (!float.IsNaN(typed)) { PushUndo(); o.p[i] = typed; ApplyObj(_sel); }
                    else if (c != 0) { PushUndo(); o.p[i] += c * g; ApplyObj(_sel); }
                }
                // rot is a copy used only for display; edits write straight to o.rx, o.yaw and
                // o.rz.
                float[] rot = { o.rx, o.yaw, o.rz };
                string[] rl = { "Rotation X", "Rotation Y", "Rotation Z" };
                for (int i = 0; i < 3; i++)
                {
                    int c = Stepper(x, ref y, w, rl[i], "r" + i, Mathf.Repeat(rot[i], 360), "0.#", "°", AxisColor(i), out float typed);
                    if (!float.IsNaN(typed)) { PushUndo(); if (i == 0) o.rx = Mathf.Repeat(typed, 360); else if (i == 1) o.yaw = Mathf.Repeat(typed, 360); else o.rz = Mathf.Repeat(typed, 360); ApplyObj(_sel); }
                    else if (c != 0) { PushUndo();
                        if (i == 0) o.rx = Mathf.Repeat(o.rx + c * rs, 360);
                        else if (i == 1) o.yaw = Mathf.Repeat(o.yaw + c * rs, 360);
                        else o.rz = Mathf.Repeat(o.rz + c * rs, 360);
                        ApplyObj(_sel); }
                }
                string[] sl = { "Size X", "Size Y", "Size Z" };
                float[] dd = { d.x, d.y, d.z }, bb = { bs.x, bs.y, bs.z };
                for (int i = 0; i < 3; i++)
                {
                    int c = Stepper(x, ref y, w, sl[i], "s" + i, dd[i], "0.00", " m", AxisColor(i), out float typed);
                    if (!float.IsNaN(typed)) { PushUndo(); o.s[i] = Mathf.Max(0.01f, typed) / Mathf.Max(0.0001f, bb[i]); ApplyObj(_sel); }
                    else if (c != 0) { PushUndo(); float m = Mathf.Max(0.01f, dd[i] + c * g); o.s[i] = m / Mathf.Max(0.0001f, bb[i]); ApplyObj(_sel); }
                }

                if (Btn(new Rect(x, y, w, 26), (o.solid ? "[x] " : "[  ] ") + "Solid (has collision)", false)) { PushUndo(); o.solid = !o.solid; _sel.Sig = null; ApplyObj(_sel); }
                y += 32;

                if (_sel.E.IsCube)
                {
                    Label(new Rect(x, y, w, 20), "Material: " + (string.IsNullOrEmpty(o.mat) ? "the building's" : o.mat), CText, 12, TextAlignmentOptions.Left);
                    y += 22;
                    // A local copy makes the tint callback apply to the record that was selected
                    // while this row was drawn, even if _sel changes before the callback runs.
                    var rec = _sel;
                    TintRow(x, ref y, w, o.tint, t => { PushUndo(); rec.D.tint = t; ApplyObj(rec); });
                    // A uv at or below 0.05 counts as unset, so it is shown as 2 m and
                    // stepping starts from 2.
                    int c = Stepper(x, ref y, w, "Texture every", "uv", o.uv > 0.05f ? o.uv : 2f, "0.0#", " m", CMuted, out float typed);
                    if (!float.IsNaN(typed)) { PushUndo(); o.uv = Mathf.Clamp(typed, 0.1f, 20f); ApplyObj(_sel); }
                    else if (c != 0) { PushUndo(); o.uv = Mathf.Clamp((o.uv > 0.05f ? o.uv : 2f) + c * 0.25f, 0.1f, 20f); ApplyObj(_sel); }
                    if (!string.IsNullOrEmpty(o.mat) && Btn(new Rect(x, y, w, 24), "Remove material")) { PushUndo(); o.mat = null; ApplyObj(_sel); }
                    // The cursor moves only when the Remove button was drawn, that is, when a
                    // material is set.
                    if (!string.IsNullOrEmpty(o.mat)) y += 30;
                }

                // The game's own grid and arrows on props can be switched on
                // per object.
                if (!_sel.E.IsCube)
                {
                    if (Btn(new Rect(x, y, w, 26), (o.helpers ? "[x] " : "[  ] ") + "Show the game's grid and arrows", false))
                    { PushUndo(); o.helpers = !o.helpers; ApplyObj(_sel); }
                    y += 32;
                }

                if (_sel.E.IsCube && o.holes.Count > 0)
                {
                    Label(new Rect(x, y, w, 20), $"Holes ({o.holes.Count})", CMuted, 12, TextAlignmentOptions.Left);
                    y += 22;
                    // At most the first five holes are listed. Removing one leaves the loop at
                    // once, because the list and its indexes have just changed.
                    for (int i = 0; i < o.holes.Count && i < 5; i++)
                    {
                        var h = o.holes[i];
                        Label(new Rect(x, y, w - 34, 24), $"{h.w:0.##} x {h.h:0.##} m  at ({h.x:0.##}, {h.y:0.##})", CText, 12, TextAlignmentOptions.Left);
                        if (Btn(new Rect(x + w - 30, y, 30, 24), "X"))
                        { PushUndo(); o.holes.RemoveAt(i); ApplyObj(_sel); break; }
                        y += 26;
                    }
                    y += 4;
                }

                // Two half-width buttons with a 6-pixel gap between them.
                float bw = (w - 6) / 2;
                if (Btn(new Rect(x, y, bw, 28), "Duplicate  Ctrl+D")) DuplicateSelection();
                if (Btn(new Rect(x + bw + 6, y, bw, 28), "Delete  Del")) DeleteSelection();
                y += 36;
            }
            else if (_selKind == SelKind.Game && _selCol != null)
            {
                SectionHeader(x, ref y, w, "GAME OBJECT");
                Label(new Rect(x, y, w, 20), _selCol.name, CText, 13, TextAlignmentOptions.Left);
                y += 26;
                // Objects that belong to the game rather than to the editor can only be turned
                // into editable ones or hidden in this interior.
                if (Btn(new Rect(x, y, w, 28), "Make editable: move, rotate, scale  (Ctrl+E)", true)) MakeEditable();
                y += 34;
                if (Btn(new Rect(x, y, w, 28), "Hide in this interior  (Del)")) DeleteSelection();
                y += 36;
            }
            else
            {
                SectionHeader(x, ref y, w, "NO SELECTION");
                Label(new Rect(x, y, w, 120),
                      "Pick a model from the catalog to place it,\nor click an object to edit it.\n\n" +
                      "Interior walls become\neditable when you click them.",
                      CMuted, 12, TextAlignmentOptions.TopLeft);
                y += 120;
            }

            // The explorer gets whatever height is left, down to 8 pixels above the panel's bottom
            // edge. It is not shown in route mode.
            if (_tool != Tool.Route) DrawExplorer(x, ref y, w, area.yMax - 8);
        }
        /// <summary>
        /// The left 62% shows the camera controls plus a tip for the current tool. The right side
        /// shows the last status for 4 seconds, then only the fly speed.
        /// </summary>
        void DrawBottomBar()
        {
            var r = BottomRect;
            Box(r, CBar);
            string tip = _tool == Tool.Move ? "Drag the arrows or the object  ·  Shift = fine & free"
                       : _tool == Tool.Scale ? "Drag the handles to stretch that side  ·  Shift = fine & free"
                       : _tool == Tool.Rotate ? "Drag the rings  ·  Shift = fine  ·  R / T rotate (Alt = 90°)"
                       : _tool == Tool.Hole ? "Click a wall to cut a hole"
                       : "Click to select, drag to move";
            Label(new Rect(10, r.y, r.width * 0.62f, 30),
                  "Right click: look  ·  WASD: fly  ·  Space/E: up  ·  Q: down  ·  Shift: slow  ·  Alt: fast  ·  Wheel: speed  ·  " + tip,
                  CMuted, 12, TextAlignmentOptions.Left);
            // A status set at time 10 shows in the accent color until time 14; an empty status is
            // never shown.
            bool fresh = Time.unscaledTime - _bStatusTime < 4f && !string.IsNullOrEmpty(_bStatus);
            Label(new Rect(r.width * 0.62f, r.y, r.width * 0.38f - 12, 30),
                  (fresh ? _bStatus + "   ·   " : "") + $"speed {_fcSpeed:0.0}",
                  fresh ? CAccent : CMuted, 12, TextAlignmentOptions.Right);
        }
        // ================================================================
        #region Game data helpers
        // ================================================================

        // Glass parts by name; inside a door a quad counts as glass too.
        static bool IsGlassPart(string name, bool inDoor)
        {
            // The match is on substrings and ignores case, so "GlassPane_2" counts; a name
            // starting with "quad" counts only when inDoor is true.
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.ToLowerInvariant();
            return n.Contains("glass") || n.Contains("cristal") || (inDoor && n.StartsWith("quad"));
        }

        // Glass told by material name; frames and black trims are not glass.
        static bool IsGlassMat(Material m)
        {
            if (m == null) return false;
            var n = m.name.ToLowerInvariant();
            // The exclusions are checked first, so a material named "window_frame" or
            // "black_glass" is not treated as glass.
            if (n.Contains("frame") || n.Contains("black")) return false;
            return n.Contains("glass") || n.Contains("window") || n.Contains("cristal") || n.Contains("vidrio");
        }

        static Transform FindPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // GameObject.Find returns only active objects. The fallback below walks the path with
            // Transform.Find, which can also reach inactive children.
            var go = GameObject.Find(path);
            if (go != null) return go.transform;
            // Otherwise walk down from the scene roots, one segment at a time.
            var parts = path.Split('/');
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                // Several roots in the active scene can share a name, so every matching root is
                // tried until the whole path resolves.
                if (root.name != parts[0]) continue;
                var t = root.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null) return t;
            }
            return null;
        }
        static string FullPath(Transform t)
        {
            // The path is built root first by putting each parent's name in front: Door under Shop
            // under Building gives "Building/Shop/Door", the form FindPath reads back.
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
        #endregion
    }
}
