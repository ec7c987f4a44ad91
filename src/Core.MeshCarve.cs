/*
 * Cuts renderer meshes against oriented clip boxes and keeps only the geometry outside every box.
 * The result goes into a new GameObject that takes over the original's materials, shadow and
 * lightmap settings, while the original renderer is disabled and logged in the interior state.
 * BakedMesh reuses the same carving path with no boxes and force set, picks up the result through
 * the shared _lastCarve field, keeps the mesh and materials in _bakeCache and destroys the
 * temporary object. Tunnel pieces are built from box meshes cached per size in _simpleBoxes, each
 * with a BoxCollider. Tunnel faces then take the material of the nearest tall renderer among the
 * state's Auto objects.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.UI.Menus;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone.ItemViewer;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- baking caches -------------------------
        readonly Dictionary<int, (Mesh, Material[])> _bakeCache = new Dictionary<int, (Mesh, Material[])>();
        GameObject _lastCarve;
        static readonly Dictionary<string, Mesh> _simpleBoxes = new Dictionary<string, Mesh>();
        // The first original wall's UV0 between two heights, sampled while carving one renderer.
        string _uvSampleName; float _uvSampleY0, _uvSampleY1; Vector2? _uvSample;

        /// <summary>
        /// Returns a full copy of the renderer's mesh with its materials, or null when carving
        /// throws or produces nothing. Results are cached by renderer instance ID alone, so a later
        /// call with a different space gets the first result back.
        /// </summary>
        internal Mesh BakedMesh(MeshRenderer r, Mesh m, Transform space, out Material[] mats)
        {
            mats = null;
            int id = r.GetInstanceID();
            // A cached entry whose mesh Unity has destroyed compares equal to null and gets
            // rebuilt.
            if (_bakeCache.TryGetValue(id, out var cached) && cached.Item1 != null)
            {
                mats = cached.Item2;
                return cached.Item1;
            }
            bool batched;
            // A read that throws counts as not batched.
            try { batched = r.isPartOfStaticBatch; } catch (Exception) { batched = false; }
            // Cleared first because CarveRenderer can return early without creating an object;
            // otherwise an object left from an earlier carve would be taken as the copy and
            // destroyed.
            _lastCarve = null;
            try
            {
                // With no boxes every valid triangle is copied. Force makes it build the object
                // even with zero cuts and return before it hides the source or touches st, so st
                // can be null here.
                CarveRenderer(null, null, r, m, new List<ClipBox>(), true);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[Build] Couldn't copy the mesh of '" + r.name + "': " + ex.Message);
                return null;
            }
            var copy = _lastCarve;
            if (copy == null) return null;
            var mesh = copy.GetComponent<MeshFilter>().sharedMesh;
            mats = copy.GetComponent<MeshRenderer>().sharedMaterials;
            // Only the temporary holder is destroyed; the new mesh it referenced is kept and
            // returned.
            UnityEngine.Object.Destroy(copy);
            // statically batched meshes are already in world space
            if (batched && space != null)
            {
                // Positions are mapped into space's local frame, while unbatched copies keep the
                // source mesh's own local coordinates.
                var toLocal = space.worldToLocalMatrix;
                var verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++) verts[i] = MulPoint(toLocal, verts[i]);
                mesh.vertices = verts;
                var normals = mesh.normals;
                // Normals and tangents are rewritten only when they have one entry per vertex.
                if (normals != null && normals.Length == verts.Length)
                {
                    for (int i = 0; i < normals.Length; i++)
                    {
                        var nv = normals[i];
                        normals[i] = MulDirN(toLocal, nv.x, nv.y, nv.z);
                    }
                    mesh.normals = normals;
                }
                var tangents = mesh.tangents;
                if (tangents != null && tangents.Length == verts.Length)
                {
                    for (int i = 0; i < tangents.Length; i++)
                    {
                        var tv = tangents[i];
                        var dir = MulDirN(toLocal, tv.x, tv.y, tv.z);
                        // The tangent's w sign is kept while its xyz direction is converted.
                        tangents[i] = V4(dir.x, dir.y, dir.z, tv.w);
                    }
                    mesh.tangents = tangents;
                }
                // Bounds are recomputed because the vertices moved.
                mesh.RecalculateBounds();
            }
            _bakeCache[id] = (mesh, mats);
            return mesh;
        }

        /// <summary>
        /// Builds a carved replacement for renderer r and returns the number of triangles that
        /// touched at least one box, or 0 when nothing was cut and force is off. Each vertex keeps
        /// its local position P, which is written to the new mesh, and its world position W, which
        /// is used for every box test. Attributes sit in parallel lists, so one index addresses all
        /// of them.
        /// </summary>
        int CarveRenderer(InteriorState st, Transform shell, MeshRenderer r, Mesh m, List<ClipBox> boxes, bool force = false)
        {
            bool batched;
            try { batched = r.isPartOfStaticBatch; } catch (Exception) { batched = false; }
            var srcMats = r.sharedMaterials;
            // A statically batched renderer draws a slice of a combined mesh whose submeshes start
            // at subMeshStartIndex and whose vertices are in world space, hence the identity
            // matrix below.
            int subStart = batched ? r.subMeshStartIndex : 0;
            // Submeshes beyond the material count are ignored; for example, 3 materials starting
            // at submesh 2 of a 4-submesh mesh give min(3, 2) = 2.
            int subCount = Math.Min(srcMats.Length, m.subMeshCount - subStart);
            if (subCount <= 0) return 0;
            Matrix4x4 toW = batched ? Matrix4x4.identity : r.localToWorldMatrix;
            var md = GetMeshData(m, r.name);
            // With no positions there is nothing to copy, and no object is created.
            if (md.Pos == null) return 0;
            int vc = md.Vc;
            var srcMap = new Dictionary<int, int>();
            var P = new List<Vector3>();
            var W = new List<Vector3>();
            var N = md.Nor != null ? new List<Vector4>() : null;
            var T = md.Tan != null ? new List<Vector4>() : null;
            var C = md.Col != null ? new List<Vector4>() : null;
            var U0 = md.Uv0 != null ? new List<Vector4>() : null;
            var U1 = md.Uv1 != null ? new List<Vector4>() : null;

            // Maps a source vertex to its output index and appends it only once, so triangles
            // sharing a source vertex share an output vertex.
            int Get(int s)
            {
                if (srcMap.TryGetValue(s, out int idx)) return idx;
                idx = P.Count;
                srcMap[s] = idx;
                var pos = md.Pos[s];
                P.Add(pos);
                W.Add(MulPoint(toW, pos));
                N?.Add(md.Nor[s]);
                T?.Add(md.Tan[s]);
                C?.Add(md.Col[s]);
                U0?.Add(md.Uv0[s]);
                U1?.Add(md.Uv1[s]);
                return idx;
            }

            // Appends a vertex interpolated at fraction f from 'from' to 'to' in every attribute
            // list; these vertices are never shared, so each split edge gets its own.
            int Lerp(int from, int to, float f)
            {
                P.Add(Lerp3(P[from], P[to], f));
                W.Add(Lerp3(W[from], W[to], f));
                if (N != null) N.Add(Lerp4(N[from], N[to], f));
                if (T != null) T.Add(Lerp4(T[from], T[to], f));
                if (C != null) C.Add(Lerp4(C[from], C[to], f));
                if (U0 != null) U0.Add(Lerp4(U0[from], U0[to], f));
                if (U1 != null) U1.Add(Lerp4(U1[from], U1[to], f));
                return P.Count - 1;
            }

            // Splits a convex polygon by the plane where the projection on axis equals val, and
            // sign picks which side counts as outside (dc >= 0). A vertex on the plane goes to
            // both lists. A strict sign change between neighbours adds one crossing vertex to both
            // lists; for example, dc = 0.2 and dn = -0.6 give f = 0.25.
            void Split(List<int> poly, Vector3 axis, float val, float sign, List<int> outside, List<int> inside)
            {
                int count = poly.Count;
                for (int k = 0; k < count; k++)
                {
                    int cur = poly[k];
                    int nxt = poly[(k + 1) % count];
                    float dc = (Dot3(axis, W[cur]) - val) * sign;
                    float dn = (Dot3(axis, W[nxt]) - val) * sign;
                    if (dc >= 0f) outside.Add(cur);
                    if (dc <= 0f) inside.Add(cur);
                    if ((dc > 0f && dn < 0f) || (dc < 0f && dn > 0f))
                    {
                        int mid = Lerp(cur, nxt, dc / (dc - dn));
                        outside.Add(mid);
                        inside.Add(mid);
                    }
                }
            }

            // One index list per submesh, holding indices into P rather than source indices.
            var tris = new List<int>[subCount];
            int cut = 0;
            for (int sm = 0; sm < subCount; sm++)
            {
                tris[sm] = new List<int>();
                var src = SubTris(m, md, subStart + sm);
                // If any submesh's indices can't be read, the whole carve is abandoned with 0 and
                // no object is made.
                if (src == null) return 0;
                for (int k = 0; k + 2 < src.Length; k += 3)
                {
                    int s0 = src[k], s1 = src[k + 1], s2 = src[k + 2];
                    // Out-of-range indices drop the triangle instead of throwing.
                    if (s0 < 0 || s1 < 0 || s2 < 0 || s0 >= vc || s1 >= vc || s2 >= vc) continue;
                    int ia = Get(s0), ib = Get(s1), ic = Get(s2);
                    // With no boxes, as in BakedMesh, triangles are copied unchanged.
                    if (boxes.Count == 0)
                    {
                        tris[sm].Add(ia); tris[sm].Add(ib); tris[sm].Add(ic);
                        continue;
                    }
                    Vector3 wa = W[ia], wb = W[ib], wc = W[ic];
                    // Unnormalised world-space face normal, taken from the cross product of two
                    // edges.
                    float e1x = wb.x - wa.x, e1y = wb.y - wa.y, e1z = wb.z - wa.z;
                    float e2x = wc.x - wa.x, e2y = wc.y - wa.y, e2z = wc.z - wa.z;
                    float nx = e1y * e2z - e1z * e2y;
                    float ny = e1z * e2x - e1x * e2z;
                    float nz = e1x * e2y - e1y * e2x;
                    float len2 = nx * nx + ny * ny + nz * nz;
                    // Horizontal means the normal's y share is above 0.8, within about 37 degrees
                    // of straight up or down; near-zero-area triangles are never horizontal.
                    bool horizontal = len2 > 1e-12f && Math.Abs(ny) / (float)Math.Sqrt(len2) > 0.8f;
                    float topY = Math.Max(wa.y, Math.Max(wb.y, wc.y));
                    var polys = new List<List<int>> { new List<int> { ia, ib, ic } };
                    bool clipped = false;
                    foreach (var box in boxes)
                    {
                        // Floors and ceilings survive a box marked KeepHorizontal, and horizontal
                        // triangles whose highest corner lies below KeepFloorY survive any box.
                        if (horizontal && (box.KeepHorizontal || topY < box.KeepFloorY)) continue;
                        var next = new List<List<int>>();
                        foreach (var pl in polys)
                        {
                            bool separate = false;
                            // Separating-axis test on the box's three axes only: the piece stays
                            // whole if all its vertices are at or below Min, or at or above Max,
                            // on some axis.
                            for (int ax = 0; ax < 3 && !separate; ax++)
                            {
                                bool below = true, above = true;
                                foreach (int vi in pl)
                                {
                                    float proj = Dot3(box.Ax[ax], W[vi]);
                                    if (proj > box.Min[ax]) below = false;
                                    if (proj < box.Max[ax]) above = false;
                                }
                                separate = below | above;
                            }
                            if (separate) { next.Add(pl); continue; }
                            clipped = true;
                            // keep the pieces outside the box slab by slab; what's inside is dropped
                            var rest = pl;
                            // Each axis peels off the part below Min and then the part above Max
                            // as kept pieces, and the remainder goes on to the next axis, so what
                            // is left after all three lies inside the box. The kept pieces are
                            // disjoint and convex, and each later box clips each of them.
                            for (int ax = 0; ax < 3 && rest.Count >= 3; ax++)
                            {
                                var lo = new List<int>();
                                var loIn = new List<int>();
                                Split(rest, box.Ax[ax], box.Min[ax], -1f, lo, loIn);
                                if (lo.Count >= 3) next.Add(lo);
                                rest = loIn;
                                if (rest.Count < 3) break;
                                var hi = new List<int>();
                                var hiIn = new List<int>();
                                Split(rest, box.Ax[ax], box.Max[ax], 1f, hi, hiIn);
                                if (hi.Count >= 3) next.Add(hi);
                                rest = hiIn;
                            }
                        }
                        polys = next;
                    }
                    // cut counts source triangles, not pieces, so a triangle hit by two boxes adds
                    // only one.
                    if (clipped)
                    {
                        cut++;
                        // Only while _uvSample is unset, records the UV0 of the first original
                        // corner of a cut triangle on the sample renderer whose world height lies
                        // strictly between the two sample bounds.
                        if (_uvSampleName != null && !_uvSample.HasValue && U0 != null && r.name == _uvSampleName)
                        {
                            foreach (int vi in new[] { ia, ib, ic })
                            {
                                if (W[vi].y > _uvSampleY0 && W[vi].y < _uvSampleY1)
                                {
                                    _uvSample = new Vector2(U0[vi].x, U0[vi].y);
                                    break;
                                }
                            }
                        }
                    }
                    foreach (var pl in polys)
                    {
                        // Fan triangulation, which works because every piece is convex: a 5-vertex
                        // piece gives (0,1,2), (0,2,3), (0,3,4).
                        for (int q = 1; q + 1 < pl.Count; q++)
                        {
                            tris[sm].Add(pl[0]); tris[sm].Add(pl[q]); tris[sm].Add(pl[q + 1]);
                        }
                    }
                }
            }
            // When no triangle was cut, nothing is created and the original stays visible.
            if (cut == 0 && !force) return 0;

            // Renumbers vertices in first-use order so that only vertices referenced by kept
            // triangles reach the mesh; crossing vertices made for dropped inside pieces are
            // discarded here.
            var remap = new Dictionary<int, int>();
            var used = new List<int>();
            foreach (var list in tris)
            {
                for (int k = 0; k < list.Count; k++)
                {
                    if (!remap.TryGetValue(list[k], out int ni))
                    {
                        ni = used.Count;
                        remap[list[k]] = ni;
                        used.Add(list[k]);
                    }
                    list[k] = ni;
                }
            }
            int vCount = used.Count;
            var verts = new Vector3[vCount];
            for (int k = 0; k < vCount; k++) verts[k] = P[used[k]];
            var mesh = new Mesh { name = m.name + "_calvotiaCut" };
            // 32-bit indices, since a split mesh can pass 65535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            if (N != null)
            {
                var normals = new Vector3[vCount];
                for (int k = 0; k < vCount; k++) { var nv = N[used[k]]; normals[k] = V3(nv.x, nv.y, nv.z); }
                mesh.normals = normals;
            }
            if (T != null)
            {
                var tangents = new Vector4[vCount];
                for (int k = 0; k < vCount; k++) tangents[k] = T[used[k]];
                mesh.tangents = tangents;
            }
            if (C != null)
            {
                var colors = new Color[vCount];
                for (int k = 0; k < vCount; k++) { var cv = C[used[k]]; colors[k] = new Color(cv.x, cv.y, cv.z, cv.w); }
                mesh.colors = colors;
            }
            if (U0 != null)
            {
                var uv = new Vector2[vCount];
                for (int k = 0; k < vCount; k++) { var uvv = U0[used[k]]; uv[k] = new Vector2(uvv.x, uvv.y); }
                mesh.uv = uv;
            }
            if (U1 != null)
            {
                var uv2 = new Vector2[vCount];
                for (int k = 0; k < vCount; k++) { var uvv = U1[used[k]]; uv2[k] = new Vector2(uvv.x, uvv.y); }
                mesh.uv2 = uv2;
            }
            mesh.subMeshCount = subCount;
            for (int k = 0; k < subCount; k++) mesh.SetTriangles(tris[k].ToArray(), k);
            mesh.RecalculateBounds();
            // Normals are computed only when the source had none; otherwise the source normals,
            // interpolated at splits, are kept.
            if (N == null) mesh.RecalculateNormals();

            var go = new GameObject(r.name + "_calvotiaCut");
            go.layer = r.gameObject.layer;
            // Batched vertices are already world positions, so the holder sits at the origin;
            // otherwise it copies the renderer's world pose, with lossyScale as the world scale.
            if (batched)
            {
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
            }
            else
            {
                go.transform.position = r.transform.position;
                go.transform.rotation = r.transform.rotation;
                go.transform.localScale = r.transform.lossyScale;
            }
            // Parenting keeps the world pose already set.
            if (shell != null) go.transform.SetParent(shell, true);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var nr = go.AddComponent<MeshRenderer>();
            var mats = new Material[subCount];
            // Only the first subCount materials are copied, matching the submeshes built.
            for (int k = 0; k < subCount; k++) mats[k] = srcMats[k];
            nr.sharedMaterials = mats;
            nr.shadowCastingMode = r.shadowCastingMode;
            nr.receiveShadows = r.receiveShadows;
            // The lightmap index and scale/offset are copied along with uv2, so baked lighting
            // lines up with the original.
            nr.lightmapIndex = r.lightmapIndex;
            nr.lightmapScaleOffset = r.lightmapScaleOffset;
            // BakedMesh reads this field after the call.
            _lastCarve = go;
            // Baking returns here: the object is not registered, the source is not hidden, and at
            // least 1 is returned even with no cuts.
            if (force) return Math.Max(1, cut);
            // When the caches exist, the new renderer and its bounds as they stand at creation are
            // added to them.
            if (_rCache != null)
            {
                _rCache.Add(nr);
                _rBounds.Add(nr.bounds);
            }
            // This path needs a non-null st. The original is disabled rather than destroyed, and
            // its instance ID is also recorded in _ourHidden.
            r.enabled = false;
            st.HiddenRenderers.Add(r);
            _ourHidden.Add(r.GetInstanceID());
            return cut;
        }

        /// <summary>
        /// Gives each TunnelFace in st.Auto the first material of the MeshRenderer nearest to it.
        /// </summary>
        static void MatchTunnelFace(InteriorState st)
        {
            foreach (var go in st.Auto)
            {
                if (go == null || go.name != "TunnelFace") continue;
                var r = go.GetComponent<MeshRenderer>();
                if (r == null) continue;
                // nearest full-height renderer = the wall we're punching through
                float best = float.MaxValue;
                Material wallMat = null;
                foreach (var w in st.Auto)
                {
                    if (w == null || !w.activeSelf) continue;
                    // Candidates exclude Tunnel and Bottle objects, Floor, Ceiling and inactive
                    // objects (by activeSelf only). Only the first MeshRenderer found in each
                    // candidate is checked, and it must be at least 1 unit tall.
                    if (w.name.StartsWith("Tunnel") || w.name.StartsWith("Bottle") || w.name == "Floor" || w.name == "Ceiling") continue;
                    var wr = w.GetComponentInChildren<MeshRenderer>();
                    if (wr == null || wr.sharedMaterial == null || wr.bounds.size.y < 1f) continue;
                    // Distance runs from the face's pivot to the closest point on the world
                    // bounds, which is 0 when the pivot is inside; on a tie the earlier object
                    // wins.
                    float d = (wr.bounds.ClosestPoint(go.transform.position) - go.transform.position).sqrMagnitude;
                    if (d < best) { best = d; wallMat = wr.sharedMaterial; }
                }
                // With no candidate, the face keeps its material.
                if (wallMat != null) r.sharedMaterial = wallMat;
            }
        }

        /// <summary>
        /// Creates a tunnel piece at a world pose under parent, with a BoxCollider of the given
        /// size; invisible pieces get only the collider.
        /// </summary>
        static GameObject TunnelPiece(Transform parent, Material mat, string name, Vector3 center, Quaternion rot, Vector3 size, bool visible = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, true);
            // The pose is set after parenting, so center and rot are world values.
            go.transform.SetPositionAndRotation(center, rot);
            if (visible)
            {
                go.AddComponent<MeshFilter>().sharedMesh = SimpleBox(size);
                var r = go.AddComponent<MeshRenderer>();
                if (mat != null) r.sharedMaterial = mat;
            }
            // The collider's default zero center lines up with the box mesh, which is centered on
            // the pivot.
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// Returns a shared axis-aligned box mesh of the given size, centered on the origin.
        /// </summary>
        static Mesh SimpleBox(Vector3 size)
        {
            // Sizes are keyed at three decimals, so sizes that differ by less than about 0.0005
            // share one mesh.
            var key = $"{size.x:F3}|{size.y:F3}|{size.z:F3}";
            if (_simpleBoxes.TryGetValue(key, out var cached) && cached != null) return cached;
            float hx = size.x * 0.5f, hy = size.y * 0.5f, hz = size.z * 0.5f;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            // Adds one quad with its own four vertices, so each face has flat normals and separate
            // UVs, and splits it into two triangles along the s to s+2 diagonal.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nn, float w, float h)
            {
                int s = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                for (int i = 0; i < 4; i++) n.Add(nn);
                // UVs span half the face size, so a texture repeats every 2 units: a 3 by 2 face
                // runs to u 1.5, v 1.
                u.Add(new Vector2(0, 0)); u.Add(new Vector2(w / 2f, 0)); u.Add(new Vector2(w / 2f, h / 2f)); u.Add(new Vector2(0, h / 2f));
                t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3);
            }
            Face(new Vector3(-hx, -hy, hz), new Vector3(hx, -hy, hz), new Vector3(hx, hy, hz), new Vector3(-hx, hy, hz), Vector3.forward, size.x, size.y);
            Face(new Vector3(hx, -hy, -hz), new Vector3(-hx, -hy, -hz), new Vector3(-hx, hy, -hz), new Vector3(hx, hy, -hz), Vector3.back, size.x, size.y);
            Face(new Vector3(hx, -hy, hz), new Vector3(hx, -hy, -hz), new Vector3(hx, hy, -hz), new Vector3(hx, hy, hz), Vector3.right, size.z, size.y);
            Face(new Vector3(-hx, -hy, -hz), new Vector3(-hx, -hy, hz), new Vector3(-hx, hy, hz), new Vector3(-hx, hy, -hz), Vector3.left, size.z, size.y);
            Face(new Vector3(-hx, hy, hz), new Vector3(hx, hy, hz), new Vector3(hx, hy, -hz), new Vector3(-hx, hy, -hz), Vector3.up, size.x, size.z);
            Face(new Vector3(-hx, -hy, -hz), new Vector3(hx, -hy, -hz), new Vector3(hx, -hy, hz), new Vector3(-hx, -hy, hz), Vector3.down, size.x, size.z);
            var m = new Mesh { name = "CalvotiaTunnelBox" };
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = u.ToArray(); m.triangles = t.ToArray();
            m.RecalculateBounds();
            _simpleBoxes[key] = m;
            return m;
        }
    }
}
