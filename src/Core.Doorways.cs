/*
 * Makes a prop passable at a door. CarveDoorway copies a readable prop mesh without the triangles
 * whose centroids fall in a box around the door, parents the copy under the shell and hides the
 * original renderer. Props with unreadable meshes go to BuildBottleTunnel instead, which builds
 * tunnel walls, end faces and a collider ring and hands clip boxes to CarveBoxes. ClearDoorway
 * disables colliders inside a box at a door and records them in the InteriorState, and BuildWall
 * splits a wall into slabs around its door gaps. Each frame AnimateDoors steps active doors toward
 * their target angle, and ApplyDoor turns the pivot and switches the leaf colliders.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Law;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WelroRel;

/// <summary>Cuts doorways through building meshes and animates the doors.</summary>
public partial class Core : MelonMod
{
    /// <summary>For a prop whose mesh can't be read (so no hole can be cut into its triangles): builds a
    /// door-sized tunnel from the door into the room, closes the shell around the tunnel's inner end,
    /// puts a ring of colliders around the prop and carves the blocking geometry with clip boxes.</summary>
    private void BuildBottleTunnel(InteriorState st, DoorRt d, Collider col, Transform shell)
    {
        // World-space bounds, so propR is the larger horizontal half-extent and the prop is
        // treated as a circle of that radius around its center.
        Bounds b = col.bounds;
        Vector3 center = new Vector3(b.center.x, 0f, b.center.z);     // the prop's horizontal center
        float propR = Mathf.Max(b.extents.x, b.extents.z);

        // "out" points where the door faces, "lat" runs along the floor across it
        Vector3 outDir = new Vector3(d.Out.x, 0f, d.Out.z).normalized;
        // Up × out, so lat points to the right when looking along outDir; for outDir = +Z, lat =
        // +X.
        Vector3 lat = Vector3.Cross(Vector3.up, outDir).normalized;
        Quaternion rot = Quaternion.LookRotation(outDir, Vector3.up);   // the tunnel's faces are along its axes

        // The tunnel takes the prop's own material when it has one
        Material mat = st.Mat;
        // Any failure while reading the prop's renderer keeps the fallback st.Mat.
        try
        {
            var rr = col.GetComponent<Renderer>();
            if (rr != null && rr.sharedMaterial != null) mat = rr.sharedMaterial;
        }
        catch (Exception) { }

        float floorY = d.Bottom;                                            // the tunnel's floor = the door's bottom
        // tH is an absolute world height: 0.06 of clearance above the door top, and halfW adds
        // 0.06 on each side of the door.
        float tH = floorY + d.Height + 0.06f;                               // the tunnel's top
        float halfW = d.Width * 0.5f + 0.06f;
        Vector3 doorCenter = new Vector3(d.Center.x, 0f, d.Center.z);       // the door's horizontal center

        // The door center in the prop's own frame (origin at center, axes lat and outDir). For a
        // door 3 m in front and propR 2: lBack = -2.06 and lLen = 5.06.
        float lAlong = Vector3.Dot(doorCenter - center, lat);
        float doorOut = Vector3.Dot(doorCenter - center, outDir);
        // the tunnel's far end: just behind the back of the prop
        float lBack = -(propR + 0.06f);
        float lLen = doorOut - lBack;
        // `up` is an absolute Y because center.y is 0.
        Vector3 OW(float across, float outd, float up) => center + lat * across + outDir * outd + Vector3.up * up; // to world space

        // How far a door-high line going inwards from the door runs before it enters the shell's box
        float EntryLen(float across)
        {
            // A ray slab test in the shell's local space against x in [-HX, HX] and z in [-HZ,
            // HZ]. Y is ignored, so only the horizontal footprint matters.
            Vector3 l = shell.InverseTransformPoint(OW(across, doorOut, floorY));
            Vector3 ld = shell.InverseTransformDirection(-outDir);
            float tEntry = 0f, tExit = 1e6f;
            bool hit = true;
            void Ax(float o, float dd, float lim)
            {
                // A ray parallel to an axis never crosses that slab, so it misses when its origin
                // lies outside it.
                if (Mathf.Abs(dd) < 1e-5f) { if (o < -lim || o > lim) hit = false; return; }
                float a1 = (-lim - o) / dd, a2 = (lim - o) / dd;
                tEntry = Mathf.Max(tEntry, Mathf.Min(a1, a2));
                tExit = Mathf.Min(tExit, Mathf.Max(a1, a2));
            }
            Ax(l.x, ld.x, st.HX); Ax(l.z, ld.z, st.HZ);
            // A miss keeps the full length to behind the prop. A hit is clamped, so a ray starting
            // 4 m outside the shell wall returns 4 when lLen + 1.5 ≥ 4.
            if (!hit || tEntry > tExit) return lLen;
            return Mathf.Clamp(tEntry, 0.05f, lLen + 1.5f);
        }

        // Too short means the door center lies less than 0.2 in front of the prop's back.
        if (lLen < 0.2f)
        {
            LoggerInstance.Warning($"[Interior] '{col.name}': the door isn't in front of the bottle; no tunnel.");
            return;
        }

        // Marks where this call's pieces start in st.Auto, for the count in the final log.
        int pre = st.Auto.Count;
        float tunH = tH - floorY;

        // The tunnel: two side walls and a top, as long as the longer side needs to reach the room
        float lenL = EntryLen(lAlong - halfW - 0.08f);
        float lenR = EntryLen(lAlong + halfW + 0.08f);
        float lenMax = Mathf.Max(lenL, lenR);
        lenL = lenR = lenMax;
        // The walls are 0.08 thick and centered 0.04 outside halfW, so their inner faces sit on
        // the opening's edge. Each runs from doorOut inward by its length.
        st.Auto.Add(TunnelPiece(shell, mat, "TunnelL", OW(lAlong - halfW - 0.04f, doorOut - lenL * 0.5f, floorY + tunH * 0.5f), rot, new Vector3(0.08f, tunH, lenL), true));
        st.Auto.Add(TunnelPiece(shell, mat, "TunnelR", OW(lAlong + halfW + 0.04f, doorOut - lenR * 0.5f, floorY + tunH * 0.5f), rot, new Vector3(0.08f, tunH, lenR), true));
        st.Auto.Add(TunnelPiece(shell, mat, "TunnelTop", OW(lAlong, doorOut - lenMax * 0.5f, tH + 0.04f), rot, new Vector3(halfW * 2f + 0.16f, 0.08f, lenMax), true));
        // The last three entries are the tunnel pieces just added; they are kept for the UV
        // retexturing after carving.
        var tunnel = new List<GameObject> { st.Auto[st.Auto.Count - 3], st.Auto[st.Auto.Count - 2], st.Auto[st.Auto.Count - 1] };
        lLen = lenMax;
        // zf is the tunnel's inner end, measured along outDir from the prop center.
        float zf = doorOut - lenMax;

        // Where the tunnel ends inside the room: a face across the shell, clipped against its walls,
        // around the opening (left, right and above it)
        {
            // Here the line runs along lat through the tunnel's inner end, starting at lat offset
            // 0. tMin and tMax therefore come out in the same lat coordinates as lAlong and can be
            // compared with leftE and rightE. Unlike Ax, a parallel axis is ignored, and the ±50
            // start values cap the span.
            float tMin = -50f, tMax = 50f;
            void Slab(float o, float dd, float lim)
            {
                if (Mathf.Abs(dd) < 1e-4f) return;
                float a = (-lim - o) / dd, bb = (lim - o) / dd;
                tMin = Mathf.Max(tMin, Mathf.Min(a, bb));
                tMax = Mathf.Min(tMax, Mathf.Max(a, bb));
            }
            Vector3 bga = shell.InverseTransformPoint(OW(0f, zf, floorY));
            Vector3 bgd = shell.InverseTransformDirection(lat);
            Slab(bga.x, bgd.x, st.HX); Slab(bga.z, bgd.z, st.HZ);
            // the face's height: up to the shell's top
            float bgYMax = shell.TransformPoint(new Vector3(0f, st.YMax, 0f)).y;
            float extH2 = bgYMax - floorY;
            float leftE = lAlong - halfW - 0.08f, rightE = lAlong + halfW + 0.08f, zBack = zf - 0.04f;
            // An empty interval means the line misses the shell, and no end face is built.
            if (tMax > tMin)
            {
                // Pieces run from tMin to the tunnel's left edge, from its right edge to tMax, and
                // over the top from tH + 0.08 to the shell top. Each is skipped when thinner than
                // 0.02, and they use st.Mat rather than the prop material.
                if (leftE - tMin > 0.02f) st.Auto.Add(TunnelPiece(shell, st.Mat, "TunnelFace", OW((tMin + leftE) * 0.5f, zBack, floorY + extH2 * 0.5f), rot, new Vector3(leftE - tMin, extH2, 0.08f), true));
                if (tMax - rightE > 0.02f) st.Auto.Add(TunnelPiece(shell, st.Mat, "TunnelFace", OW((rightE + tMax) * 0.5f, zBack, floorY + extH2 * 0.5f), rot, new Vector3(tMax - rightE, extH2, 0.08f), true));
                if (bgYMax - tH - 0.08f > 0.02f) st.Auto.Add(TunnelPiece(shell, st.Mat, "TunnelFace", OW(lAlong, zBack, (tH + 0.08f + bgYMax) * 0.5f), rot, new Vector3(rightE - leftE, bgYMax - tH - 0.08f, 0.08f), true));
            }
        }

        // A ring of invisible-collider slabs around the prop, outside the shell and away from the tunnel
        const int ringCount = 20;
        // ringW is the arc length of one of the 20 segments plus 0.05 of overlap; for propR =
        // 2 that is about 0.628 + 0.05. Slabs are at least 2.5 high.
        float ringH = Mathf.Max(2.5f, b.max.y - floorY), ringW = 2 * Mathf.PI * propR / ringCount + 0.05f;

        int ringAdded = 0;
        for (int j = 0; j < ringCount; j++)
        {
            float faceAng = j * Mathf.PI * 2f / ringCount;
            // The slab sits on a circle of radius propR − WallInset, at the given angle.
            Vector3 radial = new Vector3(Mathf.Cos(faceAng), 0f, Mathf.Sin(faceAng)), fPt = center + radial * (propR - WallInset);
            // The test uses only the lateral offset, so segments are skipped on both the door side
            // and the far side wherever they line up with the tunnel's width plus half a slab.
            if (Mathf.Abs(Vector3.Dot(fPt - center, lat) - lAlong) < halfW + ringW * 0.5f) continue; // the tunnel's own space
            Vector3 fL = shell.InverseTransformPoint(fPt);
            // Segments inside the shell footprint, grown by WallInset, would block the room and
            // are skipped.
            if (Mathf.Abs(fL.x) < st.HX + WallInset && Mathf.Abs(fL.z) < st.HZ + WallInset) continue; // inside the shell
            // Facing the slab along its radial direction turns its thin 0.1 side outward, so its
            // width lies along the circle.
            Quaternion rx = Quaternion.LookRotation(radial, Vector3.up);
            TunnelPiece(shell, null, "BottleRing", fPt + Vector3.up * (floorY + ringH * 0.5f), rx, new Vector3(ringW, ringH, 0.1f), false).SetActive(true);
            ringAdded++;
        }

        // The clip boxes: the door-sized passage through the prop (keeping its floor), and the shell's
        // interior, applied only to this prop's renderer
        var boxes = new List<ClipBox>();
        // The box is given in the prop frame (lat, up, outDir). It spans the tunnel width less
        // 0.02 per side, from below the floor to just under the tunnel top, and from 0.8 behind
        // the back to 0.4 past the door.
        ClipBox passage = MakeBox(center, lat, Vector3.up, outDir, new Vector3(lAlong - halfW + 0.02f, floorY - WallInset, lBack - 0.8f), new Vector3(lAlong + halfW - 0.02f, tH - 0.02f, doorOut + 0.4f));
        passage.KeepFloorY = floorY + 0.06f;
        boxes.Add(passage);
        Vector3 shellPos = shell.position;
        float shellBottom = shell.TransformPoint(new Vector3(0f, st.YMin, 0f)).y;
        float shellTop = shell.TransformPoint(new Vector3(0f, st.YMax, 0f)).y;
        // The box is given in the shell's own axes. It is inset 0.06 from each side wall and 0.02
        // from the shell's bottom and top.
        ClipBox inside = MakeBox(shellPos, shell.right, Vector3.up, shell.forward, new Vector3(-st.HX + 0.06f, shellBottom - shellPos.y + 0.02f, -st.HZ + 0.06f), new Vector3(st.HX - 0.06f, shellTop - shellPos.y - 0.02f, st.HZ - 0.06f));
        inside.KeepHorizontal = false;
        inside.OnlyRenderer = col.name;
        boxes.Add(inside);

        // While carving, sample a UV of the prop's wall so the tunnel can take on its look
        _uvSampleName = col.name;
        _uvSampleY0 = floorY + 0.3f;
        _uvSampleY1 = tH - 0.3f;
        _uvSample = null;
        CarveBoxes(st, shell, boxes, d, col.transform.parent);
        _uvSampleName = null;

        // With a sample, each tunnel mesh is cloned and every vertex gets that single UV, so the
        // piece shows one flat color of the prop's texture. Cloning leaves the shared mesh
        // unchanged.
        if (_uvSample.HasValue)
        {
            foreach (GameObject piece in tunnel)
            {
                MeshFilter pmf = piece != null ? piece.GetComponent<MeshFilter>() : null;
                if (pmf == null || pmf.sharedMesh == null) continue;
                Mesh pm = UnityEngine.Object.Instantiate(pmf.sharedMesh);
                Vector2[] puv = new Vector2[pm.vertexCount];
                for (int k = 0; k < puv.Length; k++)
                    puv[k] = _uvSample.Value;
                pm.uv = puv;
                pmf.sharedMesh = pm;
            }
        }
        else
        {
            // With no sample, the tunnel falls back to the state's material rather than the
            // prop's.
            foreach (GameObject piece in tunnel)
            {
                MeshRenderer pmr = piece != null ? piece.GetComponent<MeshRenderer>() : null;
                if (pmr != null) pmr.sharedMaterial = st.Mat;
            }
        }

        LoggerInstance.Msg($"[Interior] '{col.name}': blocked mesh -> {lLen:0.00} m tunnel to the room, {st.Auto.Count - pre} walls and {ringAdded} colliders around.");
    }

    // ----------------------------------------------------- cutting the doorway into a prop

    /// <summary>Removes the triangles of the prop that block the door and puts the rest into a new mesh
    /// (with a collider) under the shell; the original renderer is hidden. Props with unreadable meshes
    /// get a tunnel instead.</summary>
    private void CarveDoorway(InteriorState st, DoorRt d, Collider col, Transform shell)
    {
        try
        {
            // A further doorway in the same blocker is cut from the copy the earlier one made.
            var prev = shell.Find("Calvotia_" + col.name + "_hueco");
            Transform src = prev != null ? prev : col.transform;
            var mr = src.GetComponent<MeshRenderer>();
            var mf = src.GetComponent<MeshFilter>();
            // Props without a mesh renderer and mesh are left alone without a log.
            if (mr == null || mf == null || mf.sharedMesh == null) return;

            Mesh mesh = mf.sharedMesh;
            if (!mesh.isReadable)
            {
                BuildBottleTunnel(st, d, col, shell);
                return;
            }

            // Submesh range (in a static batch, several renderers share the mesh)
            bool stat = false;
            try { stat = mr.isPartOfStaticBatch; } catch (Exception) { }
            int first = 0;
            if (stat) { try { first = mr.subMeshStartIndex; } catch (Exception) { } }
            int count = Mathf.Max(1, mr.sharedMaterials.Length);

            Transform t = mf.transform;
            var srcV = mesh.vertices;
            var srcN = mesh.normals;
            var srcUV = mesh.uv;
            bool hasN = srcN != null && srcN.Length == srcV.Length;
            // static-batched vertices are already in world space
            Vector3 W(int i) { return stat ? srcV[i] : t.TransformPoint(srcV[i]); }
            Vector3 WN(int i) { return hasN ? (stat ? srcN[i] : t.TransformDirection(srcN[i])) : Vector3.up; }
            bool hasUV = srcUV != null && srcUV.Length == srcV.Length;
            // The hole is 0.08 wider on each side than the door; a door 1.0 wide gives holeHalfW =
            // 0.58.
            float holeHalfW = d.Width * 0.5f + 0.08f;

            // The hole slightly taller than the door
            float holeTop = d.Bottom + d.Height + 0.08f;

            // --- triangles kept, vertices re-indexed
            var index = new Dictionary<int, int>();
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs   = new List<Vector2>();
            var submeshLists = new List<List<int>>();
            int cut = 0;

            for (int s = first; s < first + count && s < mesh.subMeshCount; s++)
            {
                var tris = mesh.GetTriangles(s);
                var list = new List<int>();
                for (int i0 = 0; i0 + 2 < tris.Length; i0 += 3)
                {
                    int a = tris[i0], b = tris[i0 + 1], c = tris[i0 + 2];
                    // Each triangle is judged by its centroid alone. A large triangle whose
                    // centroid lies outside the box stays, even if it spans the doorway.
                    Vector3 w = (W(a) + W(b) + W(c)) / 3f;
                    Vector3 rel = w - d.Center;
                    float across = Vector3.Dot(rel, d.Wdir);
                    float along = Vector3.Dot(rel, d.Out);
                    // The removal box runs from 0.3 below the door bottom to holeTop, and within 4
                    // along Out on either side. With holeHalfW 0.58, a centroid 0.5 across and 1
                    // up is cut.
                    if (Mathf.Abs(across) < holeHalfW && w.y > d.Bottom - 0.3f && w.y < holeTop && Mathf.Abs(along) < 4f)
                    {
                        cut++;
                        continue;
                    }

                    int[] abc = { a, b, c };
                    foreach (int idx in abc)
                    {
                        // The map gives each source vertex one new index. Only vertices used by
                        // kept triangles are copied, and missing UVs become zero.
                        if (!index.TryGetValue(idx, out int ni))
                        {
                            ni = verts.Count;
                            index[idx] = ni;
                            verts.Add(W(idx));
                            norms.Add(WN(idx));
                            uvs.Add(hasUV ? srcUV[idx] : Vector2.zero);
                        }
                        list.Add(ni);
                    }
                }
                submeshLists.Add(list);
            }

            // With nothing cut, no mesh is built and the original prop keeps its renderer and
            // collider.
            if (cut == 0)
            {
                LoggerInstance.Msg($"[Interior] '{col.name}': doesn't block the door, left as is.");
                return;
            }

            var nm = new Mesh
            {
                name = "Calvotia_" + col.name + "_hueco"
            };
            // 16-bit indices reach only 65535, so larger vertex counts switch to 32-bit.
            if (verts.Count > 65000) nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            nm.vertices = verts.ToArray();
            nm.normals  = norms.ToArray();
            nm.uv       = uvs.ToArray();

            nm.subMeshCount = submeshLists.Count;
            for (int s = 0; s < submeshLists.Count; s++)
                nm.SetTriangles(submeshLists[s].ToArray(), s, true);
            nm.RecalculateBounds();

            // --- the replacement object (vertices are in world space)
            GameObject go = new GameObject("Calvotia_" + col.name + "_hueco");
            // The vertices are already in world space, so the object is placed at the world origin
            // with no rotation.
            go.transform.SetParent(shell, false);
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.AddComponent<MeshFilter>().sharedMesh = nm;
            var nmr = go.AddComponent<MeshRenderer>();
            nmr.sharedMaterials = mr.sharedMaterials;
            go.AddComponent<MeshCollider>().sharedMesh = nm;

            // The original renderer is hidden and recorded in st.HiddenRenderers; its collider is
            // not changed here. An earlier copy gives way to this one.
            mr.enabled = false;
            st.HiddenRenderers.Add(mr);
            if (prev != null) UnityEngine.Object.Destroy(prev.gameObject);

            LoggerInstance.Msg($"[Interior] '{col.name}': door hole opened ({cut} triangles removed), colliders on the rest.");
        }
        catch (Exception e)
        {
            // Any exception ends the carve with a warning, and work done before the failure stays
            // in place.
            LoggerInstance.Warning("[Interior] Couldn't open the hole in '" + col.name + "': " + e.Message);
        }
    }

    private void DebugToggleNearestDoor()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 me = cam.transform.position;

        DoorRt best = null;
        // Starting at SearchRadius, only doors strictly nearer than it can be chosen, searched
        // across every active interior.
        float bestDist = SearchRadius;
        foreach (InteriorState st in _states.Values)
        {
            if (!st.Active) continue;
            foreach (DoorRt d in st.Doors)
            {
                float dist = Vector3.Distance(me, d.Center);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = d;
                }
            }
        }

        if (best == null)
        {
            LoggerInstance.Msg("[Interior] F11: no door within 10 m.");
            return;
        }

        ToggleDoor(best);
    }

    // ----------------------------------------------------------------- animation

    private void AnimateDoors(float dt)
    {
        foreach (InteriorState st in _states.Values)
        {
            if (!st.Active) continue;
            foreach (DoorRt d in st.Doors)
            {
                // Doors already at their target are skipped, so ApplyDoor runs only while a door
                // moves.
                if (Mathf.Approximately(d.Angle, d.Target)) continue;
                // MoveTowards never overshoots. With Speed 90 and dt 0.02, the angle moves 1.8 per
                // frame.
                d.Angle = Mathf.MoveTowards(d.Angle, d.Target, d.Speed * dt);
                ApplyDoor(d);
            }
        }
    }

    private static void ApplyDoor(DoorRt d)
    {
        // A nonzero Swing overrides Sign as the turning direction.
        float dir = d.Swing != 0f ? d.Swing : d.Sign;
        if (d.Pivot != null)
            d.Pivot.rotation = Quaternion.AngleAxis(dir * d.Angle, Vector3.up) * d.BaseRot;

        // The leaf's colliders are only on while the door is nearly shut
        bool closed = d.Angle < 8f;
        foreach (Collider c in d.LeafColliders)
            if (c != null) c.enabled = closed;
    }

    /// <summary>Disables the colliders that block the passage in front of a doorway. Walls, floor and
    /// ceiling, our own pieces, terrain, foundations, roads, sidewalks, stairs, floors and anything under a
    /// door, stair, road or sidewalk parent are left alone, as are triggers, capsules and character controllers.</summary>
    private List<Collider> ClearDoorway(Quaternion rot, Vector3 doorCenter, int wall,
        List<DoorGap> wallGaps, float floorY, InteriorState st, string id)
    {
        var cleared = new List<Collider>();
        bool eastWest = wall <= 1;                          // walls 0 and 1 run along Z

        // The passage is at least 1.6 wide, or as wide as the widest gap on this wall.
        float passageW = 1.6F;
        foreach (DoorGap gap in wallGaps)
            passageW = Mathf.Max(passageW, gap.Width);
        float doorH = 2.2F;

        // The box starts 0.45 above the floor and ends at floorY + 2.65, so low floor-level
        // objects fall outside it.
        Vector3 center = new Vector3(doorCenter.x, floorY + 0.45f + doorH / 2f, doorCenter.z);
        // It reaches 1.2 on each side of the wall in depth. Along the wall it stays WallInset
        // short of half the width.
        Vector3 half =
            eastWest ? new Vector3(1.2f, doorH / 2f, passageW / 2f - WallInset)
                         : new Vector3(passageW / 2f - WallInset, doorH / 2f, 1.2f);

        var sb = new StringBuilder();
        foreach (Collider col in Physics.OverlapBox(center, half, rot))
        {
            if (col == null || col.isTrigger || !col.enabled) continue;
            // Capsule colliders and character controllers are never disabled.
            if (col.TryCast<CapsuleCollider>() != null || col.TryCast<CharacterController>() != null) continue;

            string name = col.name;
            Transform parent = col.transform.parent;
            string parentName = parent != null ? parent.name : "";
            // Matches are by name: walls and the floor and ceiling pieces by exact name or prefix,
            // ours by the parent's prefix, and the rest by case-insensitive substring.
            bool isWall = name.StartsWith("Wall") || name == "Floor" || name == "Ceiling";
            bool isOurs = parentName.StartsWith("WelroRel_");
            bool isTerr =
                Has(name, "terrain") || Has(name, "foundation") || Has(name, "road") || Has(name, "sidewalk") ||
                Has(name, "stair") || Has(name, "floor");
            bool isFixture =
                Has(parentName, "door") || Has(parentName, "stair") || Has(parentName, "road") || Has(parentName, "sidewalk");
            if (isWall || isOurs || isTerr || isFixture) continue;

            // Each disabled collider goes into st.Colliders and into the returned list.
            col.enabled = false;
            st.Colliders.Add(col);
            cleared.Add(col);
            sb.Append($"'{name}'(parent '{parentName}') ");
        }
        if (sb.Length > 0)
            LoggerInstance.Msg($"[Interior] {id}: door passage cleared: {sb}");
        return cleared;
    }

    // ------------------------------------------------------------ small prop construction

    private void BuildWall(Transform parent, Material mat, List<GameObject> sink,
        bool xWall, float sign, float faceHalf, float spanMin, float spanMax,
        float thickness, float yMin, float yMax, List<DoorGap> gaps)
    {
        // The slab sits just inside the face
        float normal = sign * (faceHalf - thickness / 2f);

        // For an X wall, the slab lies at x = normal and runs along Z; otherwise it lies at z =
        // normal and runs along X. Pieces thinner than 0.02 in either direction are dropped.
        void AddSpan(float a, float b, float y0, float y1)
        {
            if (b - a < 0.02f || y1 - y0 < 0.02f) return;
            float c = (a + b) / 2f, y = (y0 + y1) / 2f;
            Vector3 pos  = xWall ? new Vector3(normal, y, c) : new Vector3(c, y, normal);
            Vector3 size = xWall ? new Vector3(thickness, y1 - y0, b - a) : new Vector3(b - a, y1 - y0, thickness);
            sink.Add(Piece(parent, mat, xWall ? "WallX" : "WallZ", pos, size, true));
        }

        // The copy is sorted, so the caller's list keeps its order.
        var g = new List<DoorGap>(gaps);
        g.Sort((p, q) => p.Center.CompareTo(q.Center));

        float cur = spanMin;
        foreach (DoorGap gap in g)
        {
            // Gaps are clamped to the span. For span −5..5 and a gap at 0, 1.2 wide and 2.2 high,
            // this gives −5..−0.6 at full height, −0.6..0.6 from yMin + 2.2 up, then 0.6..5.
            float left = Mathf.Clamp(gap.Center - gap.Width * 0.5f, spanMin, spanMax);
            float right = Mathf.Clamp(gap.Center + gap.Width * 0.5f, spanMin, spanMax);
            AddSpan(cur, left, yMin, yMax);   // span left of the hole
            AddSpan(left, right, yMin + gap.Height, yMax); // over the hole
            // Max keeps cur from moving backwards when gaps overlap, so no span is built twice.
            cur = Mathf.Max(cur, right);      // next: just the other side
        }
        AddSpan(cur, spanMax, yMin, yMax);
    }

    /// <summary>A cube as a piece of the collection. With solid == false, only the Renderer (no collider).</summary>
    private static GameObject Piece(Transform parent, Material mat, string name,
        Vector3 localPos, Vector3 localScale, bool solid)
    {
        // The primitive is a 1-unit cube, so localScale equals the piece's size. It comes with a
        // collider.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;

        Renderer r = go.GetComponent<Renderer>();
        if (r != null && mat != null) r.sharedMaterial = mat;

        if (!solid)
        {
            Collider c = go.GetComponent<Collider>();
            // Unity's Destroy takes effect at the end of the frame, not at once.
            if (c != null) UnityEngine.Object.Destroy(c);
        }
        return go;
    }

    private static void LocalExtents(Transform space, Bounds wb, out Vector3 min, out Vector3 max)
    {
        // Starting from the extreme values, the first corner sets both min and max.
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Vector3 c = wb.center, e = wb.extents;
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight corners of the world
        // box. Their local positions yield an axis-aligned box in `space`.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = c + new Vector3(
                (i & 1) == 0 ? -e.x : e.x,
                (i & 2) == 0 ? -e.y : e.y,
                (i & 4) == 0 ? -e.z : e.z);
            Vector3 p = space.InverseTransformPoint(corner);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
    }

    /// <summary>Case-insensitive substring test; false for a null string.</summary>
    private static bool Has(string s, string part) => s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Returns the first case-insensitive match, or -1 when there is none.
    /// </summary>
    private static int IndexOfName(string[] names, string n)
    {
        for (int i = 0; i < names.Length; i++)
            if (string.Equals(names[i], n, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private void LogPosition()
    {
        Camera cam = Camera.main;
        if (cam == null) { LoggerInstance.Warning("No main camera yet (are you in the menu?)."); return; }
        Vector3 p = cam.transform.position;
        // Euler angles are in degrees; the position is printed to 2 decimals and the angles to 1.
        Vector3 r = cam.transform.eulerAngles;
        LoggerInstance.Msg($"Position: ({p.x:F2}, {p.y:F2}, {p.z:F2})  Rotation: ({r.x:F1}, {r.y:F1}, {r.z:F1})");
    }
}
