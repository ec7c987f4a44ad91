/*
 * Draws three editor panels every time it is called: a material grid filtered by search text and
 * category chip, a row of tint swatches, and a scrollable list of the building's placed pieces.
 * Each panel reads the mouse position and wheel directly, and clears the shared _uiClick flag on
 * the first hit so one click acts only once. The grid and the list each keep their own scroll row,
 * which is clamped on every call to fit the current content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WelroRel;

public partial class Core : MelonLoader.MelonMod
{
    // ---------- material pane state ----------
    static readonly string[] MatCatNames = { "All", "Wood", "Brick", "Tile", "Metal", "Other" };
    // Palette of tints; "" is no tint (it doesn't parse, so it is drawn as x).
    static readonly string[] Tints = { "", "#FFFFFF", "#D8C8A8", "#8A6A4A", "#5A6B7A", "#3A3A3A", "#A33A2A", "#3F6A3A" };
    int _matChip, _matRow, _expRow;

    // ---------- catalogue panes ----------

    private void DrawMaterials(Rect p, float x, float y, float w)
    {
        string s = Field(new Rect(x, y, w, 30), _search, "Search materials (brick, wood, tile...)");
        // A new search resets the scroll, since the old offset may lie past the end of a shorter
        // result list.
        if (s != _search) { _search = s; _matRow = 0; }
        y += 38;

        int[] catCount = new int[MatCatNames.Length];
        var shown = new List<CatEntry>();
        string q = _search.Trim();
        foreach (var e in _matCatalog)
        {
            if (q.Length > 0 && e.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Slot 0 counts every search match and the entry's own slot counts it too, so the chip
            // counts ignore the active chip.
            catCount[0]++; catCount[e.Cat]++;
            if (_matChip == 0 || e.Cat == _matChip) shown.Add(e);
        }
        float cx = x;
        for (int i = 0; i < MatCatNames.Length; i++)
        {
            // Empty categories are hidden unless chosen, so the active chip never vanishes; slot 0
            // is always drawn.
            if (i > 0 && catCount[i] == 0 && _matChip != i) continue;
            string lab = $"{MatCatNames[i]} {catCount[i]}";
            // A rough text-width estimate: "Wood 12" has 7 characters, so 7*7+16 gives 65; short
            // labels get at least 46.
            float cw = Mathf.Max(46, lab.Length * 7 + 16);
            // Wraps to a new chip line when this chip would pass the right edge.
            if (cx + cw > x + w) { cx = x; y += 27; }
            if (Btn(new Rect(cx, y, cw, 23), lab, _matChip == i, 11.5f, true)) { _matChip = i; _matRow = 0; }
            cx += cw + 4;
        }
        y += 31;
        Label(new Rect(x, y, w, 20), _scanDone ? $"{shown.Count} game materials  ·  click = paint, Alt+click in the world = copy" : "Searching materials...",
            CMuted, 11, TextAlignmentOptions.Left);
        y += 24;

        int cols = 4;
        // With w=300 each cell is (300-15)/4 = 71.25 wide, plus 18 in height for the name.
        float cw2 = (w - 5 * (cols - 1)) / cols, ch = cw2 + 18;
        // Counts the rows that fit between here and the panel bottom, always at least one.
        int vis = Mathf.Max(1, (int)((p.yMax - 8 - y) / (ch + 5)));
        // Ceiling division: 9 entries give 3 rows.
        int rows = (shown.Count + cols - 1) / cols;
        if (p.Contains(MouseGui()))
        {
            float dy = Input.mouseScrollDelta.y;
            // Any wheel movement scrolls exactly one row, and wheel up moves back toward the top.
            if (Mathf.Abs(dy) > 0.01f) _matRow -= dy > 0 ? 1 : -1;
        }
        // Clamps so the last page stays full: 10 rows with 4 visible allow rows 0 to 6.
        _matRow = Mathf.Clamp(_matRow, 0, Mathf.Max(0, rows - vis));

        Vector2 m = MouseGui();
        for (int row = 0; row < vis; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                int idx = (_matRow + row) * cols + col;
                if (idx >= shown.Count) break;
                CatEntry e = shown[idx];
                var cell = new Rect(x + col * (cw2 + 5), y + row * (ch + 5), cw2, ch);
                bool hot = cell.Contains(m);
                bool sel = _paintEntry == e;
                Box(cell, sel ? CAccentDim : (hot ? CBtnHover : new Color(0.13f, 0.14f, 0.17f, 1)));
                var th = new Rect(cell.x + 3, cell.y + 3, cell.width - 6, cell.width - 6);
                // Entries without a thumbnail get a placeholder and are queued in _thumbWanted.
                if (e.ThumbReady && e.Thumb != null) Picture(th, e.Thumb, CClear);
                else { Box(th, new Color(0.15f, 0.16f, 0.19f, 1)); if (e.Thumb == null && !e.ThumbReady) _thumbWanted.Add(e); }
                Label(new Rect(cell.x, cell.yMax - 18, cell.width, 18), DisplayName(e), sel ? Color.white : CText, 9.5f, TextAlignmentOptions.Center);
                if (hot) _hoverEntry = e;
                if (hot && _uiClick)
                {
                    _uiClick = false; _paintEntry = e; SetBrush(null);
                    // With a cube selected the material lands on it; otherwise paint by clicking the world
                    if (_sel != null && _sel.E.IsCube) { PushUndo(); _sel.D.mat = e.Name; ApplyObj(_sel); Toast("Material applied to the selection"); }
                    else { _tool = Tool.Paint; Toast("Paint by clicking walls, floor or ceiling"); }
                }
            }
        }
    }

    // A row of palette chips; a click hands the chosen tint to set
    private void TintRow(float x, ref float y, float w, string current, Action<string> set)
    {
        Label(new Rect(x, y, 90, 24), "Tint", CMuted, 13, TextAlignmentOptions.Left);
        // The swatches split the width left after the 92-pixel label, with 3-pixel gaps.
        float cw = (w - 92 - (Tints.Length - 1) * 3) / Tints.Length;
        for (int i = 0; i < Tints.Length; i++)
        {
            var b = new Rect(x + 92 + i * (cw + 3), y, cw, 24);
            bool on = current == Tints[i];
            // A tint that fails to parse is drawn dark and marked x, but clicking it still passes
            // its string to set.
            Color? c = ParseHex(Tints[i]);
            Box(b, on ? CAccent : new Color(0.25f, 0.27f, 0.32f, 1));
            Box(new Rect(b.x + 2, b.y + 2, b.width - 4, b.height - 4), c ?? new Color(0.12f, 0.13f, 0.16f, 1));
            if (c == null) Label(b, "x", CMuted, 12, TextAlignmentOptions.Center);
            if (b.Contains(MouseGui()) && _uiClick) { _uiClick = false; set(Tints[i]); }
        }
        y += 30;
    }

    // Flat scrollable list of the building's own pieces
    private void DrawExplorer(float x, ref float y, float w, float bottom)
    {
        // Skips the panel when less than 90 pixels remain.
        if (bottom - y < 90) return;
        SectionHeader(x, ref y, w, $"EXPLORER  ({_bst!.User.Count})");
        var recs = new List<PlacedRec>();
        // The header counts all User objects, but objects for which RecOf returns null are left
        // out of the list.
        foreach (var o in _bst.User) { var r = RecOf(o); if (r != null) recs.Add(r); }
        int vis = Mathf.Max(1, (int)((bottom - y) / LaneH));
        var area = new Rect(x, y, w, vis * LaneH);
        if (area.Contains(MouseGui()))
        {
            float dy = Input.mouseScrollDelta.y;
            if (Mathf.Abs(dy) > 0.01f) _expRow -= dy > 0 ? 1 : -1;
        }
        _expRow = Mathf.Clamp(_expRow, 0, Mathf.Max(0, recs.Count - vis));
        for (int i = 0; i < vis && _expRow + i < recs.Count; i++)
        {
            var r = recs[_expRow + i];
            var cell = new Rect(x, y + i * LaneH, w, 20);
            bool sel = InSelection(r), hot = cell.Contains(MouseGui());
            Box(cell, sel ? CAccentDim : (hot ? CBtnHover : new Color(0.11f, 0.12f, 0.145f, 1)));
            Label(cell, (r.E.IsCube ? "[#] " : "[o] ") + ObjLabel(r), sel ? Color.white : CText, 12, TextAlignmentOptions.Left);
            if (hot && _uiClick)
            {
                _uiClick = false;
                // Picking from the list leaves the route, hole and paint tools for Move.
                if (_tool is Tool.Route or Tool.Hole or Tool.Paint) _tool = Tool.Move;
                // Ctrl adds or removes the piece only when the current selection holds placed
                // pieces; otherwise the selection is replaced.
                if (Ctrl && _selKind == SelKind.Placed) ToggleInSelection(r);
                else { SetBrush(null); SelectPlaced(r); }
            }
        }
    }

    // "#RRGGBB" or "#RRGGBBAA" (the # is optional); anything else gives null
    private static Color? ParseHex(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        s = s.TrimStart('#');
        if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return null;
        if (s.Length == 6) v = (v << 8) | 0xFF;
        return new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
    }
}
