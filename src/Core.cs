/*
 * Moves a door into a generated interior shell and turns window openings into glass.
 * BuildMovedDoor measures the original door from its first box collider, or from its bounds when
 * it has none. It turns that frame so the door's depth axis matches the unit's NewOut, then
 * rebuilds the door under a new hinge pivot: a glass-and-metal leaf from BuildGlassLeaf, copies of
 * its box colliders, and a cloned trigger whose interaction calls ToggleDoor. It then disables the
 * original renderers, triggers and window parts, records them in the InteriorState, and carves the
 * doorway. MakeGlassWindows carves each window opening and places a glass quad plus a separate
 * collider in it, with materials cached by GlassMaterial and DoorMetal.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
    /// <summary>A building's door as found: its moving parts, colliders, window parts and bounds, and where it goes.</summary>
    public class DoorUnit
    {
        public Transform Root, BuildingRoot; public Vector3 Center, NewOut;
        public Bounds Bounds, OrigBounds;
        public List<Transform> Moving = new List<Transform>(); public List<Collider> Cols = new List<Collider>();
        public List<Renderer> WindowParts = new List<Renderer>();
    }
    /// <summary>A gap for a door in a wall: centre along the wall, width and height from the floor.</summary>
    public class DoorGap { public float Center, Width, Height; }

        // ------------------------- shared materials -------------------------
        Material? _glassMat, _doorMetal;

    /// <summary>
    /// Returns the DoorRt that ToggleDoor later acts on. Pivot is the object that rotates, and
    /// Sign, Wdir, Width, Height and BaseRot describe its closed pose.
    /// </summary>
    private DoorRt BuildMovedDoor(string name, Collider trigger, DoorUnit u,
            Transform shell, InteriorState st, float floorY)
        {
            BoxCollider box = null;
            // Only the first BoxCollider among the unit's colliders decides the door's frame.
            foreach (var c in u.Cols) { box = c.TryCast<BoxCollider>(); if (box != null) break; }
            Bounds orig = u.OrigBounds;
            Vector3 outward, inward, center, pos;
            float leafWidth;
            if (box != null)
            {
                var bT = box.transform;
                var sc = bT.lossyScale;
                // The box's local axes in world space; ext holds full edge lengths (size times
                // absolute scale), not half extents.
                var ax = new[] { bT.right, bT.up, bT.forward };
                var ext = new float[]
                {
                    box.size.x * Mathf.Abs(sc.x), box.size.y * Mathf.Abs(sc.y), box.size.z * Mathf.Abs(sc.z)
                };
                int up = 0;
                Vector3 wallAx;
                float best = -1f;
                // Picks the local axis closest to world up, in either direction.
                for (int i = 0; i < 3; i++)
                {
                    float d = Mathf.Abs(Vector3.Dot(ax[i], Vector3.up));
                    if (d > best) { best = d; up = i; }
                }
                int p1 = (up + 1) % 3, p2 = (up + 2) % 3;
                // Of the two remaining axes, the longer is the width and the shorter the depth;
                // e.g. ext (0.9, 2.1, 0.05) with up = 1 gives p1 = 2, p2 = 0, so wIdx = 0 and dIdx
                // = 2.
                int wIdx = ext[p1] >= ext[p2] ? p1 : p2;
                int dIdx = wIdx == p1 ? p2 : p1;
                // Both axes are flattened to the horizontal; outward runs along the door's width
                // and inward through its thickness.
                wallAx = new Vector3(ax[wIdx].x, 0f, ax[wIdx].z); outward = wallAx.normalized;
                wallAx = new Vector3(ax[dIdx].x, 0f, ax[dIdx].z); inward = wallAx.normalized;
                center = bT.TransformPoint(box.center);
                leafWidth = ext[wIdx];
                // pos is the hinge-side edge: the box center at the original bounds' mid-height,
                // moved back half the width along outward, e.g. 0.45 for a width of 0.9.
                pos = new Vector3(center.x, orig.center.y, center.z) - outward * (leafWidth * 0.5f);
            }
            else
            {
                // Without a box collider the door is treated as axis-aligned, with the longer
                // horizontal side of the bounds as its width.
                bool alongX = orig.size.x >= orig.size.z;
                outward = alongX ? Vector3.right : Vector3.forward;
                inward = alongX ? Vector3.forward : Vector3.right;
                center = orig.center;
                leafWidth = Mathf.Max(orig.size.x, orig.size.z);
                pos = orig.center - outward * (leafWidth * 0.5f);
            }
            // Flattened offset from the shell origin to the door, used only to orient the depth
            // axis.
            Vector3 toShell = center - shell.position;
            toShell.y = 0f;
            // inAx is the depth axis, flipped if needed to point the same way as that offset.
            Vector3 inAx = Vector3.Dot(inward, toShell) >= 0f ? inward : -inward;
            // Sign is +1 when outward turned 90° about up points against inAx, else -1.
            float closedSide = Vector3.Dot(Quaternion.AngleAxis(90f, Vector3.up) * outward, inAx) < 0f ? 1f : -1f;
            // curRot is the yaw that turns inAx onto u.NewOut; every position taken from the
            // original door is rotated by it.
            Quaternion curRot = Quaternion.AngleAxis(Vector3.SignedAngle(inAx, u.NewOut, Vector3.up), Vector3.up);
            // The door is re-centered on u.Center horizontally, keeping the original center
            // height.
            Vector3 hinge = new Vector3(u.Center.x, center.y, u.Center.z);
            // The new center plus the rotated offset from the old center to the hinge edge, so the
            // pivot stands on the moved hinge edge.
            Vector3 pivPos = hinge
                           + curRot * (pos - new Vector3(center.x, pos.y, center.z))
                           + Vector3.up * 0f;
            // The pivot stays at the original mid-height; BuildGlassLeaf gets the same height
            // through hinge0 and offsets the leaf down to floorY.
            pivPos.y = pos.y;

            // ── сам переехавший объект (Box/Cube/...) — с его коллайдерами ──
            var pivotGo = new GameObject("CalvotiaHingeMoved");
            pivotGo.transform.SetParent(shell, true);
            pivotGo.transform.position = pivPos;
            pivotGo.transform.rotation = curRot;
            var pivot = pivotGo.transform;
            // w2p turns world points into offsets from the hinge edge, which is what the pivot's
            // local space means before its rotation.
            var w2p = Matrix4x4.Translate(-pos);
            int rebuilt = 0, cop = 0;
            // outward is the width direction, so the leaf runs from the pivot along curRot *
            // outward, the same direction stored as Wdir.
            cop = BuildGlassLeaf(pivot, outward, inward, leafWidth, orig.size.y, pos, floorY);

            // Width and Height have floors of 0.6 and 1.9 even when the measured door is smaller;
            // the doorway carve below uses these values.
            var rt = new DoorRt
            {
                Name = name,
                Pivot = pivot,
                Sign = closedSide,
                Out = u.NewOut,
                Wdir = curRot * outward,
                Width = Mathf.Max(0.6f, leafWidth),
                Height = Mathf.Max(1.9f, orig.size.y),
                BaseRot = curRot
            };
            // Each non-null collider gets a LeafCol child, but only box colliders receive a
            // BoxCollider; other types leave an empty child.
            foreach (Collider c in u.Cols)
            {
                if (c == null) continue;
                var lgo = new GameObject("LeafCol");
                lgo.transform.SetParent(pivot, false);
                var srcBox = c.TryCast<BoxCollider>();
                if (srcBox != null)
                {
                    // The copy's position is its world offset from the hinge edge, and its
                    // rotation and scale are world values. Under the rotated pivot it therefore
                    // keeps the original layout, turned by curRot, and swings with the leaf.
                    Matrix4x4 lm = w2p * c.transform.localToWorldMatrix;
                    lgo.transform.localPosition = lm.GetColumn(3);
                    lgo.transform.localRotation = c.transform.rotation;
                    lgo.transform.localScale = c.transform.lossyScale;
                    var leafBox = lgo.AddComponent<BoxCollider>();
                    leafBox.center = srcBox.center;
                    leafBox.size = srcBox.size;
                    rt.LeafColliders.Add(leafBox);
                }
            }

            // The clone is parented to the shell rather than the pivot, so the interaction area
            // stays put while the leaf swings.
            var intObj = UnityEngine.Object.Instantiate(trigger.gameObject);
            intObj.name = "IntObj";
            intObj.transform.SetParent(shell, true);
            Vector3 trigPos = trigger.transform.position;
            // The same mapping as the pivot: the offset from the hinge edge, rotated by curRot.
            intObj.transform.position = pivPos + curRot * (trigPos - pos);
            intObj.transform.rotation = curRot * trigger.transform.rotation;
            var intCol = intObj.GetComponent<Collider>();
            // Falls back to the clone's transform position when it has no collider.
            rt.Center = intCol != null ? intCol.bounds.center : intObj.transform.position;
            var io = intObj.GetComponent<InteractableObject>();
            if (io != null)
            {
                rt.Io = io;
                // Existing hover and interaction listeners are cleared so that interacting only
                // calls ToggleDoor.
                io.onHovered.RemoveAllListeners();
                io.onInteractStart.RemoveAllListeners();
                io.onInteractStart.AddListener((UnityAction)new Action(() => ToggleDoor(rt)));
                io.SetInteractableState(InteractableObject.EInteractableState.Default);
                io.SetMessage("Open");
            }
            // Only the instance ID of a parent StaticDoor is kept on the record; the component
            // itself is made unusable below.
            var sd = trigger.GetComponentInParent<StaticDoor>();
            if (sd != null) rt.StaticDoorId = sd.GetInstanceID();
            CopyGameDoorFeel(rt);

            int hidden = 0;
            // Every enabled renderer under the root, including those on inactive objects, is
            // disabled and recorded. Renderers that are already disabled are neither touched nor
            // recorded.
            foreach (Renderer r in u.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                st.HiddenRenderers.Add(r);
                hidden++;
            }
            // Trigger colliders under the root are disabled, and so are the solid ones copied to
            // the moved leaf; other solid ones stay on. The Contains checks keep Colliders free of
            // duplicates when the trigger also sits under the root.
            foreach (Collider c in u.Root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.enabled || (!c.isTrigger && !u.Cols.Contains(c))) continue;
                if (!st.Colliders.Contains(c)) st.Colliders.Add(c);
                c.enabled = false;
            }
            // The trigger is disabled only after Instantiate, so the clone copied it while still
            // enabled.
            if (!st.Colliders.Contains(trigger)) st.Colliders.Add(trigger);
            trigger.enabled = false;
            if (sd != null)
            {
                sd.CanKnock = false;
                sd.Usable = false;
            }
            // Window parts get the opposite filter from the root: their solid colliders are
            // disabled and triggers left alone.
            foreach (Renderer wp in u.WindowParts)
            {
                if (wp == null || !wp.enabled) continue;
                wp.enabled = false;
                st.HiddenRenderers.Add(wp);
                foreach (Collider c2 in wp.GetComponentsInChildren<Collider>(true))
                {
                    if (c2 != null && c2.enabled && !c2.isTrigger)
                    {
                        c2.enabled = false;
                        if (!st.Colliders.Contains(c2)) st.Colliders.Add(c2);
                    }
                }
            }

            // side is the horizontal axis across the doorway, perpendicular to NewOut.
            Vector3 side = Vector3.Cross(Vector3.up, u.NewOut).normalized;
            float topY = floorY + rt.Height + WallInset;
            // Cut around the hinge point at ground level: 3 cm wider than the leaf on each side,
            // from WallInset below the floor to WallInset above the door top, and from -0.9 to 0.6
            // along NewOut. For example, Width 0.9 spans -0.48 to 0.48 across.
            var cut = MakeBox(new Vector3(hinge.x, 0f, hinge.z), side, Vector3.up, u.NewOut,
                new Vector3(-rt.Width * 0.5f - 0.03f, floorY - WallInset, -0.9f),
                new Vector3(rt.Width * 0.5f + 0.03f, topY, 0.6f));
            cut.KeepFloorY = floorY + 0.06f;
            CarveBoxes(st, shell, new List<ClipBox> { cut }, rt, u.BuildingRoot);
            base.LoggerInstance.Msg($"[Interior] {name}: door copied to the window ({hidden} parts removed from the bottle, {rebuilt} original meshes, {cop} copies, {rt.LeafColliders.Count} colliders).");
            return rt;
        }

        // ---------- MATERIALS ----------
        Material? GlassMaterial()
        {
            // Cached only after a full success. If LitBase gives null or an exception is thrown,
            // nothing is stored and the next call tries again.
            if (_glassMat != null) return _glassMat;
            try
            {
                Material? baseMat = LitBase();
                if (baseMat == null) { base.LoggerInstance.Warning("[Interior] no base material for the glass."); return null; }
                // A copy, so the Lit base material itself is not changed.
                var m = new Material(baseMat) { name = "CalvotiaGlass" };
                // прозрачный Lit готовим вручную
                m.SetOverrideTag("RenderType", "Transparent");
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);          // Transparent
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);              // Alpha
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);        // SrcAlpha
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);       // OneMinusSrcAlpha
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);                // 0 = Off  (видно и изнутри)
                if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
                // Keywords are set to match the transparent surface settings above; alpha test,
                // premultiply, emission and map keywords are turned off.
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.DisableKeyword("_EMISSION");
                m.DisableKeyword("_NORMALMAP");
                m.DisableKeyword("_METALLICSPECGLOSSMAP");
                var gCol = new Color(0.92f, 0.96f, 1f, 0.12f);                       // холодный блик, почти прозрачно
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", gCol);
                if (m.HasProperty("_Color")) m.SetColor("_Color", gCol);
                // без текстур — только однотонный блик
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.95f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                // 3000 is Unity's Transparent queue, so panes draw after opaque geometry.
                m.renderQueue = 3000;
                _glassMat = m;
                base.LoggerInstance.Msg("[Interior] glass: custom transparent material (double-sided)");
            }
            catch (Exception e) { base.LoggerInstance.Warning("[Interior] couldn't create the glass: " + e.Message); }
            // Null when creation failed.
            return _glassMat;
        }

        // окна: прорезаем проём в стенах и ставим стеклянную панель с коллайдером
        void MakeGlassWindows(BuildingData b, InteriorState st, Transform sh, Transform root, Transform skip, float floorY)
        {
            // The child equal to skip is never treated as a window.
            if (root == null) return;
            int made = 0;
            // Each hole is a name, world bounds and a skin trimmed from every side of those
            // bounds.
            var holes = new List<(string nm, Bounds rb, float skin)>();
            // Only direct children of root are checked: active ones whose name starts with
            // "window", ignoring case, with bounds covering all their renderers.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform ch = root.GetChild(i);
                if (ch == null || ch == skip) continue;
                if (!ch.name.ToLowerInvariant().StartsWith("window") || !ch.gameObject.activeInHierarchy) continue;
                Bounds wb = default;
                bool any = false;
                foreach (Renderer rr2 in ch.GetComponentsInChildren<Renderer>(true))
                {
                    if (rr2 == null) continue;
                    if (!any) { wb = rr2.bounds; any = true; }
                    else wb.Encapsulate(rr2.bounds);
                }
                if (any) holes.Add((ch.name, wb, 0.06f));
            }
            // Fallback used only when no named window child exists. It looks for active
            // glass-material renderers that are not under skip or a door pivot, at most 0.35 thick
            // in one horizontal direction and at least 0.3 tall.
            if (holes.Count == 0)
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.gameObject.activeInHierarchy || (skip != null && r.transform.IsChildOf(skip))) continue;
                    bool isSash = st.Doors.Exists(d => d.Pivot != null && r.transform.IsChildOf(d.Pivot));
                    if (isSash) continue;
                    bool glassy = false;
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && IsGlassMat(m)) { glassy = true; break; }
                    if (!glassy) continue;
                    Bounds rb = r.bounds;
                    if (Mathf.Min(rb.size.x, rb.size.z) > 0.35f || rb.size.y < 0.3f) continue;
                    holes.Add((r.name, rb, 0.01f));
                }
            }
            foreach ((string nm, Bounds gb, float skin) in holes)
            {
                // A windowsMaxY of 0 or less turns this height limit off.
                if (b.windowsMaxY > 0f && gb.center.y > floorY + b.windowsMaxY) continue;
                Vector3 lc = sh.InverseTransformPoint(gb.center);
                // Chooses the wall by comparing how close |x| is to HX and |z| to HZ in shell
                // space. For example, HX 5, HZ 4 and local (4.9, 1) give 0.1 against 3, so the +x
                // wall.
                bool xFar = Mathf.Abs(Mathf.Abs(lc.x) - st.HX) < Mathf.Abs(Mathf.Abs(lc.z) - st.HZ);
                Vector3 outB = sh.TransformDirection(xFar ? new Vector3(Mathf.Sign(lc.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(lc.z))).normalized;
                Vector3 tan = Vector3.Cross(Vector3.up, outB).normalized;
                // Half-width of the bounds along the wall minus the skin; e.g. x extent 0.6 with
                // tan along x and skin 0.06 gives 0.54.
                float extT = Mathf.Abs(Vector3.Dot(gb.extents, new Vector3(Mathf.Abs(tan.x), 0f, Mathf.Abs(tan.z)))) - skin;
                float yMin = gb.min.y + skin, yMax = gb.max.y - skin;
                // Openings whose half-width is below 0.15, or that are under 0.3 tall
                // after trimming, are skipped.
                if (extT < 0.15f || yMax - yMin < 0.3f) continue;
                Vector3 ctr = new Vector3(gb.center.x, 0f, gb.center.z);
                // Projects the window center onto the chosen wall plane in shell space.
                Vector3 wallLocal = xFar
                    ? new Vector3(Mathf.Sign(lc.x) * st.HX, 0f, lc.z)
                    : new Vector3(lc.x, 0f, Mathf.Sign(lc.z) * st.HZ);
                Vector3 wall = sh.TransformPoint(wallLocal); wall.y = 0f;
                // s is the distance from the window center to the wall plane along outB.
                float s = Vector3.Dot(wall - ctr, outB);
                // The box reaches from 1 m inside the wall plane to 0.6 m outside it, over the
                // trimmed width and height.
                var cb = MakeBox(ctr, tan, Vector3.up, outB,
                    new Vector3(-extT, yMin, s - 1f), new Vector3(extT, yMax, s + 0.6f));
                cb.SkipWord = "bar";
                int removed = CarveBoxes(st, sh, new List<ClipBox> { cb }, null, root);   // прямоугольник в теле мира + скин по бокам
                Bounds skinB = BoxBounds(cb);
                int cop = 0;
                // Both auto and user objects are cut.
                var pool = new List<GameObject>(st.Auto);
                pool.AddRange(st.User);
                foreach (GameObject go in pool)
                {
                    if (go == null || !go.activeSelf) continue;
                    string gn = go.name;
                    if (gn == "Floor" || gn == "Ceiling") continue;              // иначе дыра оконной высоты в них
                    foreach (MeshRenderer mr2 in go.GetComponentsInChildren<MeshRenderer>())
                    {
                        if (mr2 == null || !mr2.enabled) continue;
                        // Only overlapping renderers that are at most 0.6 thick along the wall
                        // normal and at least 1.6 tall, which is wall-like geometry, are carved.
                        if (!mr2.bounds.Intersects(skinB)) continue;
                        Vector3 sz = mr2.bounds.size;
                        if (Mathf.Abs(outB.x) * sz.x + Mathf.Abs(outB.z) * sz.z > 0.6f) continue;
                        if (sz.y < 1.6f) continue;
                        var mf = mr2.GetComponent<MeshFilter>();
                        var sm = mf == null ? null : mf.sharedMesh;
                        if (sm == null) continue;
                        cop += CarveRenderer(st, sh, mr2, sm, new List<ClipBox> { cb }, false);
                    }
                }
                Material? gmat = GlassMaterial();
                if (gmat != null)
                {
                    // The primitive's own collider is destroyed; collision comes from the separate
                    // object built below.
                    var pane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    pane.name = "CalvotiaGlass_" + nm;
                    var pc = pane.GetComponent<Collider>(); if (pc != null) GameObject.Destroy(pc);
                    pane.transform.SetParent(sh, true);
                    // The pane sits 12 cm inside the wall plane, centered on the trimmed opening.
                    pane.transform.position = ctr + outB * (s - 0.12f) + Vector3.up * ((yMin + yMax) * 0.5f);
                    pane.transform.rotation = Quaternion.LookRotation(-outB, Vector3.up);
                    // A Quad is 1 by 1, so its scale equals the pane size.
                    pane.transform.localScale = new Vector3(extT * 2f, yMax - yMin, 1f);
                    var pr = pane.GetComponent<MeshRenderer>();
                    pr.sharedMaterial = gmat;                    pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    var pgo = new GameObject("CalvotiaGlassCol_" + nm);
                    pgo.transform.SetParent(sh, true);
                    pgo.transform.position = pane.transform.position;
                    pgo.transform.rotation = pane.transform.rotation;
                    var pcol = pgo.AddComponent<BoxCollider>();
                    // A 10 cm thick box with the same width and height as the pane.
                    pcol.size = new Vector3(extT * 2f, yMax - yMin, 0.1f);
                }
                // Counted even when there is no glass material, so an opening carved without a
                // pane still counts.
                made++;
                base.LoggerInstance.Msg($"[Interior] {b.id}: window '{nm}' made of glass ({removed} faces outside, {cop} inside).");
            }
            if (made == 0) base.LoggerInstance.Msg("[Interior] " + b.id + ": no more windows to turn into glass.");
        }

        /// <summary>
        /// Removes emission so the material neither glows nor feeds emissive light into global
        /// illumination. A null material is ignored.
        /// </summary>
        internal static void NoGlow(Material m)
        {
            if (m == null) return;
            m.DisableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }

        /// <summary>
        /// Dark, untextured and partly metallic. Cached after the first success; when LitBase gives
        /// null, nothing is cached. It has no exception handling.
        /// </summary>
        Material? DoorMetal()
        {
            if (_doorMetal != null) return _doorMetal;
            Material? baseMat = LitBase();
            if (baseMat == null) return null;
            var m = new Material(baseMat) { name = "CalvotiaDoorMetal" };
            var col = new Color(0.07f, 0.075f, 0.085f, 1f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.55f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.6f);
            NoGlow(m);
            _doorMetal = m;
            return m;
        }

        /// <summary>
        /// Builds the leaf from collider-less cubes and returns how many parts were created. Leaf x
        /// runs from the hinge (0) to the free edge (w) along wdir, and y from the floor up.
        /// </summary>
        int BuildGlassLeaf(Transform pivot, Vector3 wdir, Vector3 normal, float width, float height, Vector3 hinge0, float floorY)
        {
            var mat = DoorMetal();
            var glass = GlassMaterial();
            var leaf = new GameObject("GlassLeaf");
            leaf.transform.SetParent(pivot, false);
            // The pivot stands at hinge0.y, so this offset puts the leaf's base at floorY.
            leaf.transform.localPosition = new Vector3(0f, floorY - hinge0.y, 0f);
            // Forward is cross(wdir, up), which makes the leaf's local +x equal wdir when wdir is
            // horizontal.
            leaf.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(wdir, Vector3.up), Vector3.up);
            // Leaves 1 cm clearance at each edge, with minimum sizes; width 0.9 and height 2.1
            // give w 0.88 and h 2.08.
            float w = Mathf.Max(0.7f, width - 0.02f), h = Mathf.Max(1.9f, height - 0.02f);
            float t = 0.05f;
            float st = 0.08f, rh = 0.10f;         // ширина стоек и высота рам
            float railBot = 0.22f, midH = 0.07f;
            int made = 0;

            // A cube spanning x0..x1 and y0..y1 on the leaf plane with depth th. It is skipped
            // when the material is null or a span is under 5 mm, so a missing material just drops
            // those pieces.
            void Part(string nm, Material mt, float x0, float x1, float y0, float y1, float th)
            {
                if (mt == null || x1 - x0 < 0.005f || y1 - y0 < 0.005f) return;
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = nm;
                var c = go.GetComponent<Collider>(); if (c != null) GameObject.Destroy(c);
                go.transform.SetParent(leaf.transform, false);
                go.transform.localPosition = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, 0f);
                go.transform.localScale = new Vector3(x1 - x0, y1 - y0, th);
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mt;
                if (mt == glass) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                made++;
            }

            Part("StileHinge", mat, 0f, st, 0f, h, t);
            Part("StileFree", mat, w - st, w, 0f, h, t);
            Part("RailTop", mat, st, w - st, h - rh, h, t);
            Part("RailBottom", mat, st, w - st, 0f, railBot, t);
            // The mid rail sits at 42% of the height. With h 2.08 it is at 0.874, so the glass
            // spans 0.22 to 0.839 below it and 0.909 to 1.98 above it.
            float midY = h * 0.42f;
            Part("RailMid", mat, st, w - st, midY - midH * 0.5f, midY + midH * 0.5f, t);
            const float gThick = 0.012f;
            // Thin panes between the stiles, centered in the frame's depth.
            Part("GlassLow", glass, st, w - st, railBot, midY - midH * 0.5f, gThick);
            Part("GlassHigh", glass, st, w - st, midY + midH * 0.5f, h - rh, gThick);

            // чёрная ручка-полоса с обеих сторон
            // A 3 cm strip, 4 to 7 cm in from the free stile, from 42% to 62% of the height. It is
            // built on the leaf plane and then found by name and moved.
            Part("HandleOut", mat, w - st - 0.07f, w - st - 0.04f, h * 0.42f, h * 0.62f, 0.02f);
            // Moved by half the frame thickness plus 4 cm so the 2 cm strip stands clear of the
            // outer face; HandleIn is mirrored to the other face.
            var hOut = leaf.transform.Find("HandleOut"); if (hOut != null) hOut.localPosition += new Vector3(0f, 0f, t * 0.5f + 0.04f);
            Part("HandleIn", mat, w - st - 0.07f, w - st - 0.04f, h * 0.42f, h * 0.62f, 0.02f);
            var hIn = leaf.transform.Find("HandleIn"); if (hIn != null) hIn.localPosition -= new Vector3(0f, 0f, t * 0.5f + 0.04f);
            return made;
        }

        /// <summary>Opens or shuts one of our doors, swinging away from the player. A locked door
        /// (house not bought, shop closed) stays shut.</summary>
        private void ToggleDoor(DoorRt d)
        {
            if (d == null || DoorLocked(d)) return;
            SwingAwayFrom(d, PlayerPos());
            SetDoorTarget(d, !d.IsOpen);
        }

        /// <summary>Gives our door the game door's interaction range, so it is used from as far.</summary>
        private void CopyGameDoorFeel(DoorRt rt)
        {
            GameObject tpl = DoorIntObjTemplate();
            var gio = tpl != null ? tpl.GetComponent<InteractableObject>() : null;
            if (rt.Io != null && gio != null) rt.Io.MaxInteractionRange = gio.MaxInteractionRange;
        }

        /// <summary>A game material that uses the lit shader, as a base to copy (a build finds shaders
        /// by name only while a material uses them). Null when no such material is loaded.</summary>
        Material? LitBase()
        {
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                Material m = r != null ? r.sharedMaterial : null;
                if (m != null && m.shader != null && m.shader.name == "Universal Render Pipeline/Lit") return m;
            }
            return null;
        }

        /// <summary>An oriented box at origin with axes a0, a1, a2, reaching lo to hi along them.</summary>
        static ClipBox MakeBox(Vector3 origin, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 lo, Vector3 hi)
        {
            var b = new ClipBox();
            b.Ax[0] = a0.normalized; b.Ax[1] = a1.normalized; b.Ax[2] = a2.normalized;
            for (int i = 0; i < 3; i++) { float o = Vector3.Dot(origin, b.Ax[i]); b.Min[i] = o + lo[i]; b.Max[i] = o + hi[i]; }
            return b;
        }

        /// <summary>The world-aligned bounds of a ClipBox's eight corners.</summary>
        static Bounds BoxBounds(ClipBox b)
        {
            Vector3 c0 = b.Ax[0] * b.Min[0] + b.Ax[1] * b.Min[1] + b.Ax[2] * b.Min[2];
            var bb = new Bounds(c0, Vector3.zero);
            for (int k = 1; k < 8; k++)
                bb.Encapsulate(b.Ax[0] * ((k & 1) != 0 ? b.Max[0] : b.Min[0]) + b.Ax[1] * ((k & 2) != 0 ? b.Max[1] : b.Min[1]) + b.Ax[2] * ((k & 4) != 0 ? b.Max[2] : b.Min[2]));
            return bb;
        }
    }
}
