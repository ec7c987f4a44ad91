/*
 * Opens building interiors and gives buildings a tile floor for placing items. ActivateExisting
 * runs the first time a building opens. It measures the room and sets up an inset shell object. It
 * then switches on hidden pieces, copies decor from a twin room, cuts an opening for the door and
 * builds it, then makes glass see-through through MakeGlassTransparent. Each change is recorded in
 * the building's InteriorState lists (Enabled, HiddenRenderers, Colliders, GlassSwaps, Doors).
 * Later calls only reapply those records through SetApplied. Separately, HouseGridStep polls once
 * a second and uses HostProperty and BuildHouseGrid to clone a game grid tile by tile, and
 * PatchGridItems hooks item placement onto grids whose object name starts with "CalvotiaGrid_".
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.EntityFramework;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using TileGrid = Il2CppScheduleOne.Tiles.Grid;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>A door's drawn part: the door pivot it belongs to, its material and the source part name.</summary>
        public class DoorDraw { public Transform Pivot; public Material Mat; public string Src; }

        // ------------------------- interior and house grid state -------------------------
        // Clone names to leave out (cloneSkip) while CopyNode copies a building's decor.
        static readonly HashSet<string> _copySkip = new HashSet<string>();
        // The doors the interior editor draws on, matched to a building's doors by pivot.
        readonly List<DoorDraw> _doorDraws = new List<DoorDraw>();
        readonly Dictionary<string, TileGrid> _houseGrids = new Dictionary<string, TileGrid>();
        readonly HashSet<string> _gridFailed = new HashSet<string>();
        float _gridNext;

        // ------------------------- transparent glass -------------------------
        // Makes the building's glass (windows/glass doors) see-through: glass materials on the building's and the door
        // units' renderers are swapped for our glass material (the originals are kept in GlassSwaps), and so are glass door pieces.
        private void MakeGlassTransparent(BuildingData b, InteriorState st, Transform root)
        {
            // Without the replacement material nothing is changed or logged.
            Material gm = GlassMaterial();
            if (gm == null) return;
            // Distinct names of the replaced materials, used only for the log line.
            HashSet<string> names = new HashSet<string>();
            int count = 0;
            // candidates = the building's pieces + every door unit's (pivot) one to one, even if the pivot is no longer a child
            List<Renderer> cand = new List<Renderer>();
            // The true argument includes renderers on inactive objects, so hidden panes are
            // converted too.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) cand.Add(r);
            foreach (DoorRt dr in st.Doors)
                if (dr.Pivot != null) foreach (Renderer r in dr.Pivot.GetComponentsInChildren<Renderer>(true)) cand.Add(r);

            foreach (Renderer r in cand)
            {
                if (r == null) continue;
                Il2CppReferenceArray<Material> mats = r.sharedMaterials;
                bool changed = false;
                Material[] arr = new Material[mats.Length];
                Material[] newArr = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    arr[i] = mats[i];
                    // A slot is replaced when its material is glass, or when the renderer has
                    // exactly one material and its own name marks it as a glass part. For example,
                    // a three-material window frame with glass in slot 1 gets only slot 1 swapped.
                    newArr[i] = (IsGlassMat(mats[i]) || (mats.Length == 1 && IsGlassPart(r.name, false))) ? gm : mats[i];
                    // Reference comparison: a slot already holding the glass material maps to
                    // itself. So a renderer listed twice (under the root and under a pivot) is
                    // swapped and counted only once.
                    if (newArr[i] != arr[i]) { changed = true; names.Add(mats[i].name); }
                }
                if (changed)
                {
                    // Assigning sharedMaterials sets this renderer's slots without creating
                    // per-renderer material instances.
                    r.sharedMaterials = newArr;
                    // The tuple keeps the renderer with its original and new arrays; count counts
                    // renderers, not slots.
                    st.GlassSwaps.Add((r, arr, newArr));
                    count++;
                }
            }
            // hinged-door pieces (not children of the building)
            foreach (DoorRt dr in st.Doors)
            foreach (DoorDraw d in _doorDraws)
            {
                // Door draws are matched to this building's doors by pivot reference; draws of
                // other buildings are skipped.
                if (d.Pivot != dr.Pivot) continue;
                // Draws already using the glass material are skipped, so a repeat pass does not
                // count them again.
                if (d.Mat == gm) continue;
                if (IsGlassMat(d.Mat) || IsGlassPart(d.Src, true))
                {
                    // A draw without a material is logged by its source name instead.
                    names.Add(d.Mat != null ? d.Mat.name : d.Src);
                    d.Mat = gm;
                    count++;
                }
            }
            LoggerInstance.Msg($"[Interior] {b.id}: {count} transparent glass panes ({string.Join(", ", names)})");
        }

        // ------------------------- open (adapt + hide + enable) -------------------------
        private void ActivateExisting(BuildingData b, InteriorState st)
        {
            // Any exception in the steps below marks the building Failed and is logged as an
            // error.
            try
            {
                // The owner flags are refreshed on every call, including calls on an already built
                // interior.
                st.ShopOwner = b.shopOwner;
                st.OwnerOnly = b.ownerOnly;
                // Geometry is built only once; afterwards only the recorded changes are switched
                // back on.
                if (st.Built) { SetApplied(st, true); st.Active = true; return; }

                Transform root = FindPath(b.rootPath);
                // A missing root sets Failed and stops before anything is created.
                if (root == null) { LoggerInstance.Warning($"[Interior] {b.id}: can't find '{b.rootPath}'."); st.Failed = true; return; }

                // Notes about missing pieces and removed colliders, appended to the final log
                // line.
                var msg = new System.Text.StringBuilder();

                // --- measure the interior room (bounds of the usable interior) ---
                Bounds measure = new Bounds();
                bool any = false;
                // When shellFrom names a piece, its colliders alone define the room, whatever
                // their size.
                Transform shellSrc = !string.IsNullOrEmpty(b.shellFrom) ? root.Find(b.shellFrom) : null;
                if (shellSrc != null)   // from the piece(s): regardless of size (hard walls around the room)
                {
                    foreach (Collider c in shellSrc.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null) continue;
                        // The first bounds seed measure because encapsulating into a default
                        // Bounds would stretch the box to the world origin.
                        if (!any) { measure = c.bounds; any = true; } else measure.Encapsulate(c.bounds);
                    }
                }
                if (!any)   // otherwise renderers (ignore whole walls/facades >40 m)
                {
                    // Falls back to the whole root when shellRenderer is empty or not found.
                    Transform scope = !string.IsNullOrEmpty(b.shellRenderer) ? root.Find(b.shellRenderer) : root;
                    if (scope == null) scope = root;
                    foreach (Renderer r in scope.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) continue;
                        Bounds bb = r.bounds;
                        // Example: a 30 x 12 x 1 m wall has magnitude about 32.3 and is kept,
                        // while a 45 x 10 x 1 m facade (about 46.1) is skipped.
                        if (bb.size.magnitude > 40f) continue;
                        if (!any) { measure = r.bounds; any = true; } else measure.Encapsulate(r.bounds);
                    }
                }
                // Neither colliders nor small enough renderers gave bounds, so the room cannot be
                // sized.
                if (!any) { LoggerInstance.Warning($"[Interior] {b.id}: can't measure the room."); st.Failed = true; return; }

                // --- inner room shell (inset, OUR own) ---
                GameObject shellGo = new GameObject("WelroRel_" + b.id);
                // The shell is world-aligned at the measured center, so HX and HZ are half sizes
                // along the world X and Z axes.
                shellGo.transform.position = measure.center;
                shellGo.transform.rotation = Quaternion.identity;
                Transform shellT = shellGo.transform;
                // The inset is shellInset when positive, otherwise WallThickness.
                float thick = b.shellInset > 0 ? b.shellInset : WallThickness;
                st.ShellT = shellT; st.Shell = shellGo;
                // Example: measured size 8 x 3 x 6 with inset 0.2 gives extents 4, 1.5, 3, so HX =
                // 3.8 and HZ = 2.8.
                st.HX = measure.extents.x - thick;
                st.HZ = measure.extents.z - thick;
                st.YMin = -measure.extents.y;
                st.YMax = measure.extents.y;
                // floor top at the real floor (raycast down from the room center; otherwise the measured bottom)
                float floorY = measure.min.y;
                // Casts down from the center for at most the room's height on all layers, ignoring
                // triggers. With the center at y 1.5 and a hit at 0.1, YMin becomes -1.4 relative
                // to the center.
                if (Physics.Raycast(measure.center, Vector3.down, out RaycastHit fh, measure.size.y, -1, QueryTriggerInteraction.Ignore))
                    floorY = fh.point.y;
                st.YMin = floorY - measure.center.y;
                // Without an includeInactive argument only renderers on active objects are
                // considered.
                Renderer anyR = root.GetComponentInChildren<Renderer>();
                st.Mat = anyR != null ? anyR.sharedMaterial : null;   // game's own material (only if the piece has a Renderer)

                // --- enable the interior pieces ---
                if (b.enable != null)
                    foreach (string path in b.enable)
                    {
                        // Paths are relative to the building root; missing ones are noted and
                        // skipped.
                        Transform t = root.Find(path);
                        if (t == null) { msg.Append($" (no '{path}')"); continue; }
                        // Only objects that were inactive are recorded in Enabled, so already
                        // active ones are never touched.
                        if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); st.Enabled.Add(t.gameObject); }
                        // inactive children are enabled too, except lights
                        foreach (Transform ct in t.GetComponentsInChildren<Transform>(true))
                            if (!ct.gameObject.activeSelf && ct.GetComponent<Light>() == null)
                                { ct.gameObject.SetActive(true); st.Enabled.Add(ct.gameObject); }
                    }

                // --- clone decorative pieces from an intact twin ---
                Transform cloneFrom = FindPath(b.cloneFrom);
                // Counts copied parts here and, further down, each copyLive group that produced at
                // least one node.
                int cloned = 0;
                if (cloneFrom != null && b.cloneParts != null)
                    foreach (string cp in b.cloneParts)
                    {
                        // "../" looks the piece up in the source room's parent
                        Transform src = cp.StartsWith("../") ? (cloneFrom.parent != null ? cloneFrom.parent.Find(cp.Substring(3)) : null) : cloneFrom.Find(cp);
                        // A missing source piece is noted and the rest still copy.
                        if (src == null) { msg.Append($" (no '{cp}' in the source room)"); continue; }
                        // Each clone is parented under the shell, so it lives with the interior's
                        // own objects.
                        GameObject c = UnityEngine.Object.Instantiate(src.gameObject, shellT);
                        c.name = src.name;
                        // The piece's pose relative to the twin room is replayed relative to this
                        // root. A chair 2 m to the twin's right lands 2 m to this room's right in
                        // root's frame.
                        Vector3 lp = cloneFrom.InverseTransformPoint(src.position);
                        Quaternion lr = Quaternion.Inverse(cloneFrom.rotation) * src.rotation;
                        c.transform.position = root.TransformPoint(lp);
                        c.transform.rotation = root.rotation * lr;
                        // Activated explicitly so a clone of an inactive source is still visible.
                        c.SetActive(true);
                        cloned++;
                    }

                // --- clone WHOLE twin room ---
                if (!string.IsNullOrEmpty(b.cloneWhole))
                {
                    // cloneWhole is a full scene path, not a path under the root.
                    Transform src = FindPath(b.cloneWhole);
                    if (src == null) msg.Append($" (no '{b.cloneWhole}')");
                    else
                    {
                        // hide the room's own renderers, except those under the door trigger's piece
                        Transform doorPiece = !string.IsNullOrEmpty(b.doorTrigger) ? root.Find(b.doorTrigger.Split('/')[0]) : null;
                        // Counts the renderers hidden here, reported in the log.
                        int hid = 0;
                        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                        {
                            // Renderers that were already off are skipped, so only ones this code
                            // disabled are recorded for restoring.
                            if (r == null || !r.enabled) continue;
                            // Only the first segment of doorTrigger is used, keeping that whole
                            // top-level piece (the door) visible.
                            if (doorPiece != null && r.transform.IsChildOf(doorPiece)) continue;
                            // Hidden renderers are recorded both per building and by instance ID
                            // in the shared _ourHidden set.
                            r.enabled = false; st.HiddenRenderers.Add(r); _ourHidden.Add(r.GetInstanceID()); hid++;
                        }
                        var whole = new GameObject("CalvotiaCopia_" + src.name);
                        whole.transform.SetParent(root, false);
                        // The holder sits at the root with the root's rotation combined with the
                        // inverse of the source's rotation, dividing the source's own orientation
                        // out.
                        whole.transform.SetPositionAndRotation(root.position, root.rotation * Quaternion.Inverse(src.rotation));
                        // _copySkip is a shared set read by CopyNode; it holds cloneSkip only for
                        // this one copy and is emptied right after.
                        _copySkip.Clear();
                        if (b.cloneSkip != null) foreach (string s in b.cloneSkip) _copySkip.Add(s);
                        // The return value is the number of colliders copied, used only for the
                        // log.
                        int colls = CopyNode(src, whole.transform, true, src.position, true);
                        _copySkip.Clear();
                        // Recording the holder in Enabled lets it be switched off with the other
                        // enabled objects.
                        st.Enabled.Add(whole);
                        msg.Append($" (whole room copied from '{src.name}': {colls} colliders, {hid} original pieces hidden)");
                    }
                }

                // --- copy livable clutter from the twin's groups ---
                if (cloneFrom != null && b.copyLive != null)
                    foreach (string rel in b.copyLive)
                    {
                        // These are full scene paths; cloneFrom only supplies the reference frame
                        // for placing the copy.
                        Transform src = FindPath(rel);
                        if (src == null) { msg.Append($" (no '{rel}')"); continue; }
                        GameObject group = new GameObject("CalvotiaCopia_" + src.name);
                        group.transform.SetParent(shellT, false);
                        // Same twin-to-root mapping as for the single decor pieces, applied to the
                        // group holder.
                        group.transform.SetPositionAndRotation(
                            root.TransformPoint(cloneFrom.InverseTransformPoint(src.position)),
                            root.rotation * (Quaternion.Inverse(cloneFrom.rotation) * src.rotation));
                        int nk = 0;
                        for (int k = 0; k < src.childCount; k++)
                        {
                            Transform ch = src.GetChild(k);
                            // activeInHierarchy also skips children whose parents are inactive.
                            if (ch == null || !ch.gameObject.activeInHierarchy) continue;   // inactive children are skipped
                            nk += CopyNode(ch, group.transform, false, Vector3.zero, true);
                        }
                        // A group counts once in cloned if anything inside it was copied.
                        cloned += nk > 0 ? 1 : 0;
                        msg.Append($" (copied {src.childCount} objects from '{src.name}')");
                    }

                // --- door(s): trigger + leaf(s) ---
                Transform trig = !string.IsNullOrEmpty(b.doorTrigger) ? root.Find(b.doorTrigger) : null;
                Transform leaf = !string.IsNullOrEmpty(b.doorLeaf) ? root.Find(b.doorLeaf) : null;
                // The collider must sit on the trigger object itself; children are not searched.
                Collider trigC = trig != null ? trig.GetComponent<Collider>() : null;
                if (trigC != null && leaf != null)
                {
                    // The door center comes from the trigger's collider, not from the leaf.
                    var du = new DoorUnit { Root = leaf, Center = trigC.bounds.center };
                    du.Moving.Add(leaf);
                    // bounds of the leaf's enabled renderers (else its first solid collider)
                    bool have = false; Bounds lb = new Bounds();
                    foreach (Renderer rr in leaf.GetComponentsInChildren<Renderer>(true))
                    {
                        if (rr == null || !rr.enabled) continue;
                        if (!have) { lb = rr.bounds; have = true; } else lb.Encapsulate(rr.bounds);
                    }
                    // The leaf's solid colliders move with the door and are exempt from the
                    // opening clear-out below.
                    foreach (Collider c in leaf.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger) du.Cols.Add(c);
                    if (!have && du.Cols.Count > 0) { lb = du.Cols[0].bounds; have = true; }
                    // Without renderers or colliders the leaf is assumed to be a 1 x 2.1 x 0.1 m
                    // slab at the trigger center.
                    du.Bounds = have ? lb : new Bounds(du.Center, new Vector3(1f, 2.1f, 0.1f));

                    // free the opening: disable the building's solid colliders in a box around the door leaf.
                    // Only around THIS opening: overlaps everywhere would destroy neighbouring walls too.
                    Vector3 odC = new Vector3(du.Bounds.center.x, floorY + 1.1f, du.Bounds.center.z);
                    // Horizontal half sizes are the leaf's extents minus WallInset, floored at
                    // 0.25. The vertical half of 0.9 around floorY + 1.1 spans from 0.2 m to
                    // 2.0 m above the floor, so the floor itself stays out of the box.
                    Vector3 odE = new Vector3(Mathf.Max(0.25f, du.Bounds.extents.x - WallInset), 0.9f, Mathf.Max(0.25f, du.Bounds.extents.z - WallInset));
                    // No rotation is passed, so the box is axis-aligned in world space.
                    foreach (Collider oc in Physics.OverlapBox(odC, odE))
                    {
                        if (oc == null || oc.isTrigger || !oc.enabled || du.Cols.Contains(oc)) continue;
                        // Character controllers and capsules are skipped so player and character
                        // shapes are left alone.
                        if (oc.TryCast<CharacterController>() != null || oc.TryCast<CapsuleCollider>() != null) continue;
                        // Only colliders belonging to this building are disabled, never
                        // neighbouring objects.
                        if (!oc.transform.IsChildOf(root)) continue;
                        if (Has(oc.name, "floor") || Has(oc.name, "step")) continue;   // don't touch the entrance step
                        if (shellSrc != null && oc.transform.IsChildOf(shellSrc)) continue; // NEVER the room envelope itself
                        // Each disabled collider is recorded so it can be enabled again.
                        st.Colliders.Add(oc); oc.enabled = false;
                        msg.Append($" [removed '{oc.name}' from the door]");
                    }

                    // The id suffix and index 0 mark this as the building's first door.
                    DoorRt dr = BuildDoor(b.id + "#0", trigC, du, shellT, 0);
                    // If BuildDoor returns null the door is simply absent and opening continues.
                    if (dr != null) { dr.Bottom = floorY; dr.Owner = st; st.Doors.Add(dr); }
                }
                else msg.Append($" (no door: '{b.doorTrigger}' / '{b.doorLeaf}')");

                // Runs after the door is built so the door pivots in st.Doors are included.
                MakeGlassTransparent(b, st, root);   // windows/glass doors see-through
                if (b.glassWindows) MakeGlassWindows(b, st, shellT, root, !string.IsNullOrEmpty(b.doorTrigger) ? root.Find(b.doorTrigger.Split('/')[0]) : null, floorY);
                ApplyEdits(b.id, st);                // per-building edits (after geometry/materials)
                // Built is set only after every step succeeds; an exception earlier leaves it
                // false and Failed true.
                st.Built = true; st.Active = true;
                BakeNav(st);
                LoggerInstance.Msg($"[Interior] {b.id}: opened the game's interior. room ({Fmt(measure.center)}) size ({Fmt(measure.size)}), {st.Enabled.Count} things enabled, {cloned} copied, {st.Doors.Count} door(s){msg}");
            }
            catch (Exception e) { st.Failed = true; LoggerInstance.Error($"[Interior] {b.id}: error opening: {e}"); }
        }

        // ------------------------- building floor grids -------------------------
        // Every 1 s: for each building with floor rooms ([gridRooms]) and a grid GUID that has no floor yet, build it.
        // Its parent is the building's real property (else the host property); the template is the host's first grid.
        // A building whose floor fails is not retried in this scene.
        private void HouseGridStep()
        {
            // Throttles the scan to once per second of game time.
            if (Time.time < _gridNext) return;
            _gridNext = Time.time + 1f;
            foreach (BuildingData b in _buildings)
            {
                if (b.gridRooms == null || b.gridRooms.Count == 0 || string.IsNullOrEmpty(b.gridGuid)) continue;
                // Buildings with a floor already, or whose floor threw, are skipped. A null result
                // (no host or template yet) is not recorded, so that building is tried again next
                // second.
                if (_houseGrids.ContainsKey(b.id) || _gridFailed.Contains(b.id)) continue;
                Property real = RealPropertyFor(b);
                try
                {
                    Property host = HostProperty();
                    Property parent = real ?? host;
                    // The template is the first grid of the host property, which can differ from
                    // the parent chosen above.
                    TileGrid template = host != null && host.Grids != null && host.Grids.Count > 0 ? host.Grids[0] : null;
                    TileGrid g = BuildHouseGrid(b, parent, template);
                    if (g != null) _houseGrids[b.id] = g;
                }
                catch (Exception e) { _gridFailed.Add(b.id); LoggerInstance.Error($"[House] {b.id}: couldn't make the building floor: {e}"); }
            }
        }
        // a motel room with a grid if there is one; otherwise the first owned property with a grid
        private static Property HostProperty()
        {
            // Scans the game's static list of properties; a null list yields no host.
            var all = Property.Properties;
            if (all == null) return null;
            Property owned = null;
            for (int i = 0; i < all.Count; i++)
            {
                Property p = all[i];
                if (p == null || p.Grids == null || p.Grids.Count == 0) continue;
                // A motel room with grids wins immediately, even over an owned property seen
                // earlier.
                if (p.TryCast<MotelRoom>() != null) return p;   // motel room preferred
                // Otherwise the first property that is owned or owned by default is kept as the
                // fallback.
                if (owned == null && (p.OwnedByDefault || p.IsOwned)) owned = p;
            }
            return owned;
        }
        // duplicates the template grid: for each room rectangle it fills the grid tile by tile (new coordinates and
        // tiles, instantiated from the template's tile = same mesh/material as the game).
        private TileGrid BuildHouseGrid(BuildingData b, Property host, TileGrid tg)
        {
            // Without a parent or template the floor is not built and null is returned, so the
            // caller retries later.
            if (host == null || tg == null) { LoggerInstance.Warning($"[House] {b.id}: no property with a building floor to copy yet."); return null; }
            if (tg == null || tg.Tiles == null || tg.Tiles.Count == 0) { LoggerInstance.Warning($"[House] {b.id}: the template floor has no tiles."); return null; }
            Tile template = tg.Tiles[0];
            float size = TileGrid.TileSize;                    // the game's tile size (0.5 if unset)
            // Sizes at or below 0.01 fall back to 0.5 m.
            if (size <= 0.01f) size = 0.5f;
            // offset of the tile origin inside the template grid, so the copied tiles line up the same way
            Vector3 gridOff = tg.transform.InverseTransformPoint(template.transform.position) - new Vector3(template.x * size, 0f, template.y * size);
            // Records where the tiles sit under the template grid so the same container can be
            // found in the copy.
            string tileRelPath = RelPath(tg.transform, template.transform.parent);

            // --- copy the template's grid under an inactive holder, then drop its tiles ---
            GameObject holder = new GameObject("CalvotiaGridHolder");
            // Cloning under an inactive holder keeps the copy inactive while it is rebuilt, so its
            // scripts' Awake/OnEnable do not run yet.
            holder.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(tg.gameObject, holder.transform);
            go.name = "CalvotiaGrid_" + b.id;
            TileGrid g = go.GetComponent<TileGrid>();
            // Falls back to the grid root when the path is empty or missing in the copy.
            Transform conTr = !string.IsNullOrEmpty(tileRelPath) ? (go.transform.Find(tileRelPath) ?? go.transform) : go.transform;
            // clean the clone's tiles (the template carries its own)
            List<GameObject> old = new List<GameObject>();
            // Tiles are gathered first and destroyed afterwards. DestroyImmediate removes them
            // before the new tiles are added.
            foreach (Tile t in go.GetComponentsInChildren<Tile>(true)) if (t != null) old.Add(t.gameObject);
            foreach (GameObject o in old) UnityEngine.Object.DestroyImmediate(o);
            g.Tiles.Clear();
            g.CoordinateTilePairs.Clear();

            // --- origin: fill the ROOM rectangles (snapped to the tiles) ---
            float minX = float.MaxValue, minZ = float.MaxValue;
            // Each room is {x1, z1, x2, z2} in either order; the smallest X and Z over all rooms
            // become the grid origin.
            foreach (float[] r in b.gridRooms) { minX = Mathf.Min(minX, Mathf.Min(r[0], r[2])); minZ = Mathf.Min(minZ, Mathf.Min(r[1], r[3])); }
            // The grid is detached without keeping its world pose, placed in world space, then
            // re-attached keeping that pose.
            go.transform.SetParent(null, false);          // position in world below
            // Subtracting gridOff makes tile (0, 0) start at the corner (minX, gridFloorY, minZ).
            go.transform.SetPositionAndRotation(new Vector3(minX, b.gridFloorY, minZ) - gridOff, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            go.transform.SetParent(holder.transform, true);

            // Overlapping rooms share tiles; the set keeps each coordinate to a single tile.
            var done = new HashSet<long>();
            int added = 0;
            foreach (float[] r in b.gridRooms)
            {
                float x1 = Mathf.Min(r[0], r[2]), x2 = Mathf.Max(r[0], r[2]);
                float z1 = Mathf.Min(r[1], r[3]), z2 = Mathf.Max(r[1], r[3]);
                // Example: a room from x 1.0 to 3.2 with minX 1.0 and size 0.5 gives i0 = 0 and i1
                // = 4, so tiles 0..3 cover 1.0–3.0 and the partial 0.2 m strip is dropped. The
                // 0.001 margins stop float error from pushing exact multiples one tile out.
                int i0 = Mathf.CeilToInt((x1 - minX) / size - 0.001f), i1 = Mathf.FloorToInt((x2 - minX) / size + 0.001f);
                int j0 = Mathf.CeilToInt((z1 - minZ) / size - 0.001f), j1 = Mathf.FloorToInt((z2 - minZ) / size + 0.001f);
                for (int i = i0; i < i1; i++)
                    for (int j = j0; j < j1; j++)
                    {
                        // Packs i into the high 32 bits and j, as unsigned, into the low 32 bits,
                        // so each (i, j) pair gets its own key.
                        long key = ((long)i << 32) ^ (uint)j;
                        if (!done.Add(key)) continue;
                        // Instantiating the template tile carries over the game's mesh and
                        // material.
                        GameObject to = UnityEngine.Object.Instantiate(template.gameObject, conTr);
                        to.name = $"Tile ({i}, {j})";
                        to.transform.localPosition = new Vector3(i * size, 0f, j * size) + gridOff;
                        to.transform.localRotation = template.transform.localRotation;
                        Tile nt = to.GetComponent<Tile>();
                        // Each tile is linked to the new grid and listed in both Tiles and
                        // CoordinateTilePairs so lookups by coordinate find it.
                        nt.x = i; nt.y = j;
                        nt.OwnerGrid = g;
                        g.Tiles.Add(nt);
                        CoordinateTilePair pair = new CoordinateTilePair();
                        pair.coord = new Coordinate(i, j);
                        pair.tile = nt;
                        g.CoordinateTilePairs.Add(pair);
                        added++;
                    }
            }
            // parent property and GUID first, then move the grid under the property and drop the holder
            g._parentProperty = host;
            g._guid = b.gridGuid;
            // The world pose set earlier is kept when moving under the property.
            go.transform.SetParent(host.transform, true);      // position already set in world
            // Destroy is deferred, but the grid has already left the holder so it survives.
            UnityEngine.Object.Destroy(holder);
            g._parentProperty = host;
            // Each finishing call is guarded separately so one failure does not skip the rest;
            // only a GUID failure is logged.
            try { g.SetGUID(new Il2CppSystem.Guid(b.gridGuid)); } catch (Exception e) { LoggerInstance.Warning($"[House] {b.id}: floor GUID: {e.Message}"); }
            try { g.ProcessCoordinateDataPairs(); } catch (Exception) { }   // tile dictionary with the new GUID
            try { g.SetGridSize(); } catch (Exception) { }
            // The grid is registered with the property once, even if this runs again for the same
            // host.
            try { if (!host.Grids.Contains(g)) host.Grids.Add(g); } catch (Exception) { }
            try { g._parentProperty = host; } catch (Exception) { }
            string diag = "";
            // Builds a diagnostic suffix for the log only; errors here just change the text.
            try
            {
                Tile any0 = g.Tiles.Count > 0 ? g.Tiles[0] : null;
                diag = $" parent={(g.ParentProperty != null ? g.ParentProperty.PropertyName : "NONE")}, container={(g.Container != null ? g.Container.name : "NONE")}, tile lookup={(any0 != null && g.GetTile(new Coordinate(any0.x, any0.y)) != null ? "ok" : "FAIL")}, light node={(any0 != null && any0.LightExposureNode != null ? "ok" : "none")} (template {(template.LightExposureNode != null ? "ok" : "none")})";
            }
            catch (Exception de) { diag = " diag error: " + de.Message; }
            LoggerInstance.Msg($"[House] {b.id}: building floor ready ({added} tiles of {size:F2} m, copied from '{host.PropertyName}', GUID {b.gridGuid}).{diag}");
            return g;
        }

        // PLACEMENT ON OUR GRIDS: a prefix on InitializeGridItem that, for our floors only, gives the grid its parent
        // property if it has none and logs the placement (property, containers, tile, GUID).
        private void PatchGridItems()
        {
            // If patching fails, only a warning is logged; the floors exist but placements on them
            // get no prefix.
            try
            {
                HarmonyInstance.Patch(
                    AccessTools.Method(typeof(GridItem), nameof(GridItem.InitializeGridItem)),
                    prefix: new HarmonyMethod(typeof(Core), nameof(GridItemInitPrefix)));
            }
            catch (Exception e) { LoggerInstance.Warning($"[House] grid item patch failed: {e.Message}"); }
        }
        /// <summary>
        /// Returns void, so the game's InitializeGridItem always runs after this prefix.
        /// </summary>
        private static void GridItemInitPrefix(ItemInstance instance, TileGrid grid, Vector2 originCoordinate, int rotation, string GUID)
        {
            try
            {
                // The name prefix set in BuildHouseGrid singles out this mod's grids; other grids
                // pass through untouched.
                if (grid == null || !grid.gameObject.name.StartsWith("CalvotiaGrid_")) return;   // only OUR floors
                // the grid's _parentProperty first: taken from the property the grid sits under
                var owner = grid.GetComponentInParent<Property>();
                // GetComponentInParent also checks the grid's own object; an existing parent
                // property is never overwritten.
                if (grid._parentProperty == null && owner != null) grid._parentProperty = owner;
                // The origin is rounded to the nearest integer tile coordinate for the lookup.
                var tile = grid.GetTile(new Coordinate(Mathf.RoundToInt(originCoordinate.x), Mathf.RoundToInt(originCoordinate.y)));
                // With no Instance the placement is not logged.
                Instance?.LoggerInstance.Msg($"[House] placing '{instance?.Name}' at ({originCoordinate.x}, {originCoordinate.y}) rot {rotation}: " +
                    $"property={(grid.ParentProperty != null ? grid.ParentProperty.PropertyName + (grid.ParentProperty.IsOwned ? " (owned)" : " (NOT owned)") : "NONE")}, " +
                    $"property container={(grid.ParentProperty != null && grid.ParentProperty.Container != null ? "ok" : "NONE")}, " +
                    $"grid container={(grid.Container != null ? "ok" : "NONE")}, tile={(tile != null ? "ok" : "NONE")}, guid='{GUID}'");
            }
            catch (Exception e) { Instance?.LoggerInstance.Warning("[House] placing: " + e.Message); }
        }

        // hierarchical path from the root to the node (to find the same node in a copy)
        private static string RelPath(Transform root, Transform t)
        {
            // Returns an empty path when t is null or is the root itself.
            if (t == null || t == root) return "";
            List<string> parts = new List<string>();
            // Walks up from t to the root. Example: root G and t at G/A/B give "A/B"; if root is
            // not an ancestor, the path runs from the scene top.
            for (Transform x = t; x != null && x != root; x = x.parent) parts.Insert(0, x.name);
            return string.Join("/", parts);
        }

        /// <summary>Moves a building's door into the shell (BuildMovedDoor) for the interior named by the
        /// id before '#'; its floor is the bottom of the door's bounds. The door goes out through the
        /// shell wall nearest to it, keeps the leaf's bounds and cuts within its building's root.</summary>
        private DoorRt BuildDoor(string name, Collider trigger, DoorUnit u, Transform shell, int idx)
        {
            int cut = name.LastIndexOf('#');
            string id = cut > 0 ? name.Substring(0, cut) : name;
            if (u == null || !_states.TryGetValue(id, out InteriorState st)) return null;
            Vector3 lc = shell.InverseTransformPoint(u.Center);
            bool xWall = Mathf.Abs(Mathf.Abs(lc.x) - st.HX) < Mathf.Abs(Mathf.Abs(lc.z) - st.HZ);
            u.NewOut = shell.TransformDirection(xWall ? new Vector3(Mathf.Sign(lc.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(lc.z))).normalized;
            u.OrigBounds = u.Bounds;
            u.BuildingRoot = FindPath(_buildings.Find(x => x.id == id)?.rootPath);
            return BuildMovedDoor(name, trigger, u, shell, st, u.Bounds.min.y);
        }

        /// <summary>Switches everything an interior recorded on (opening) or back off: enabled objects,
        /// hidden renderers, cleared colliders, glass swaps and the shell itself.</summary>
        private void SetApplied(InteriorState st, bool on)
        {
            foreach (GameObject g in st.Enabled) if (g != null) g.SetActive(on);
            foreach (Renderer r in st.HiddenRenderers) if (r != null) r.enabled = !on;
            foreach (Collider c in st.Colliders) if (c != null) c.enabled = !on;
            foreach (var (r, orig, glass) in st.GlassSwaps) if (r != null) r.sharedMaterials = on ? glass : orig;
            if (st.Shell != null) st.Shell.SetActive(on);
        }
    }
}
