/*
 * Cuts faces out of scene meshes wherever they fall inside clip boxes, sets up wall-less build
 * areas, picks a building collider when the settings leave it out, and pulls vertex and index data
 * from GPU buffers for meshes without a CPU copy. CarveBoxes scans a renderer snapshot that
 * RendCache refreshes at most every 120 s of game time, filters each renderer, and passes it with
 * the boxes that apply to CarveRenderer. GetMeshData reads each mesh once into the shared
 * _meshData cache, through ReadBuffer, ReadAttr and ReadComp. SubTris then fills that entry's
 * per-submesh index arrays, so GetMeshData must run first.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.Universal.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>A mesh's vertex streams as read once (Vector4 per vertex) and its index buffer, with the
        /// triangles of each submesh filled on demand.</summary>
        public class MeshData
        {
            public int Vc; public bool Readable, Idx32;
            public Vector3[] Pos; public Vector4[] Nor, Tan, Col, Uv0, Uv1;
            public byte[] Ib; public int[][] Tris; public bool[] TrisDone;
        }
        /// <summary>An oriented box to cut with: three axes and the min/max projection of the box on each.</summary>
        public class ClipBox
        {
            public Vector3[] Ax = new Vector3[3]; public float[] Min = new float[3], Max = new float[3];
            // Horizontal faces are kept when KeepHorizontal is set or when they lie below KeepFloorY.
            public bool KeepHorizontal; public float KeepFloorY = float.MinValue;
            public string OnlyRenderer, SkipWord; public Transform Skip;
        }

        // ------------------------- carving caches -------------------------
        bool _carveErrLogged;
        // Mesh arrays read once per mesh instance id.
        readonly Dictionary<int, MeshData> _meshData = new Dictionary<int, MeshData>();
        // Snapshot of the scene's mesh renderers and their bounds, refreshed every two minutes.
        List<MeshRenderer> _rCache; List<Bounds> _rBounds; float _rCacheAt;

        // The first failed cut logs the full exception, later ones only the message.
        private int CarveBoxes(InteriorState st, Transform shell, List<ClipBox> boxes, DoorRt door, Transform buildingRoot)
        {
            // total adds up the faces CarveRenderer reports for each renderer, and perMesh
            // collects one "'name'(count)" entry per cut renderer for the summary log.
            int total = 0;
            var perMesh = new StringBuilder();
            // boxes must hold at least one box: only boxes[0]'s bounds are used as the coarse
            // renderer filter. RendCache runs first so that _rCache and _rBounds exist and line up
            // index by index.
            Bounds bb = BoxBounds(boxes[0]); RendCache();
            int rN = _rCache.Count;
            for (int ri = 0; ri < rN; ri++)
            {
                if (!_rBounds[ri].Intersects(bb)) continue;
                var r = _rCache[ri];
                try
                {
                    // A renderer destroyed since the snapshot compares equal to null under Unity's
                    // equality and is skipped here.
                    if (r == null || !r.enabled || !r.bounds.Intersects(bb)) continue;
                    Transform t = r.transform;
                    // The shell's own pieces are left alone, except copies already cut earlier
                    // (their names end in "_calvotiaCut"), which may be cut again.
                    if (t.IsChildOf(shell) && !r.name.EndsWith("_calvotiaCut")) continue;
                    // Parts of the door being handled are skipped so the cut doesn't remove its
                    // hinge or leaf.
                    if (door != null && door.Pivot != null && t.IsChildOf(door.Pivot)) continue;
                    if (st != null && InAnyDoor(st, t)) continue;
                    bool ours = r.name.EndsWith("_calvotiaCut");
                    if (t.root.name.StartsWith("Calvotia") && !ours) continue;
                    // Anything under a root whose name contains "Player", or under an NPC
                    // component, is never cut.
                    if (t.root.name.Contains("Player") || r.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue;
                    bool batched;
                    // Reading isPartOfStaticBatch can throw for some renderers, and such renderers
                    // count as not static-batched.
                    try { batched = r.isPartOfStaticBatch; } catch (Exception) { batched = false; }
                    // A renderer outside buildingRoot is cut only if it is static-batched or a cut
                    // copy. When buildingRoot is null, only those two kinds pass.
                    if (!batched && !ours && (buildingRoot == null || !t.IsChildOf(buildingRoot))) continue;
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var mine = new List<ClipBox>();
                    foreach (var cb in boxes)
                    {
                        // Each box can narrow its own targets: OnlyRenderer must match the name
                        // exactly, Skip excludes a subtree, and SkipWord is matched against the
                        // lowercased name, so a SkipWord with capital letters never matches.
                        if (cb.OnlyRenderer != null && cb.OnlyRenderer != r.name) continue;
                        if (cb.Skip != null && t.IsChildOf(cb.Skip)) continue;
                        if (cb.SkipWord != null && r.name.ToLowerInvariant().Contains(cb.SkipWord)) continue;
                        mine.Add(cb);
                    }
                    if (mine.Count == 0) continue;
                    int c = CarveRenderer(st, shell, r, mf.sharedMesh, mine, false);
                    if (c > 0) { total += c; perMesh.Append($"'{r.name}'({c}) "); }
                }
                catch (Exception e)
                {
                    // _carveErrLogged is only set here and nothing in this method clears it, so
                    // the full exception is printed once across all calls, not once per call.
                    if (!_carveErrLogged) { _carveErrLogged = true; LoggerInstance.Warning($"[Interior] couldn't cut '{(r != null ? r.name : "?")}': {e}"); }
                    else               { LoggerInstance.Warning("[Interior] couldn't cut '" + (r != null ? r.name : "?") + "': " + e.Message); }
                }
            }
            // The log line names each renderer that lost faces, for example "'Wall_03'(12)
            // 'Trim'(4)".
            LoggerInstance.Msg($"[Interior] tunnel: {total} faces cut {perMesh}"); return total;
        }

        // After the tunnel is cut open, also cut the wall BEHIND the door so you can see and step
        // through that doorway into the building instead of being stopped at the locked door.
        private void CarveDoorBack(InteriorState st, DoorRt rt, Transform shell, float floorY, Transform buildingRoot)
        {
            try
            {
                // Out is flattened onto the ground plane. A door whose Out points straight up or
                // down, or has zero length, gets no back cut.
                Vector3 o = rt.Out; o.y = 0f;
                if (o.sqrMagnitude < 0.0001f) return; o.Normalize();
                // Cross(up, o) gives a horizontal axis along the wall. For o = (0,0,1) it gives
                // (1,0,0).
                Vector3 wd = Vector3.Cross(Vector3.up, o).normalized;     // wall direction
                float top = rt.Bottom + rt.Height + WallInset;
                // The box origin sits at the door's centre at y = 0, so the vertical limits are
                // world heights. Across the wall it reaches 0.03 past each jamb (width 1.0 gives
                // -0.53 to 0.53). Along o it runs from 1.4 inward to 0.06 outward.
                var box = MakeBox(new Vector3(rt.Center.x, 0f, rt.Center.z), wd, Vector3.up, o,
                    new Vector3(-rt.Width * 0.5f - 0.03f, floorY - WallInset, -1.4f),
                    new Vector3(rt.Width * 0.5f + 0.03f, top, 0.06f));
                box.KeepFloorY = floorY + 0.06f;     // keep the floor so the lot outside stays closed
                // Passing rt as the door keeps this door's own pivot subtree out of the cut.
                int cut = CarveBoxes(st, shell, new List<ClipBox> { box }, rt, buildingRoot);
                LoggerInstance.Msg($"[Interior] {rt.Name}: wall behind the door opened ({cut} faces)");
            }
            catch (Exception e) { LoggerInstance.Warning($"[Interior] {rt.Name}: couldn't open the wall behind the door: {e.Message}"); }
        }

        // Is t part of any door pivot? (shell, floor and portal cuts run first - without this they carve the hinge and the leaf)
        private static bool InAnyDoor(InteriorState st, Transform t)
        {
            foreach (var rt in st.Doors) if (rt != null && rt.Pivot != null && t.IsChildOf(rt.Pivot)) return true;
            return false;
        }

        /// <summary>
        /// Builds a free build area the first time it is called, and on later calls only reapplies
        /// and reactivates it. Built is set only after the shell, doors and edits are made, so an
        /// exception before that leaves Built false and sets Failed instead.
        /// </summary>
        private void ActivateFree(BuildingData b, InteriorState st)
        {
            try
            {
                // Ownership fields are copied on every call, including reactivations, so changed
                // settings take effect without a rebuild.
                st.ShopOwner = b.shopOwner; st.OwnerOnly = b.ownerOnly;
                if (st.Built)
                {
                    SetApplied(st, true); st.Active = true; return;
                }
                float[] fb = b.freeBox;     // x, y, z, width, height, depth
                var shell = new GameObject("WelroRel_" + b.id);
                // The shell sits at the box centre and the limits below are symmetric around it. A
                // freeBox of 4 x 3 x 6 gives HX 2, HZ 3, YMin -1.5 and YMax 1.5.
                shell.transform.position = new Vector3(fb[0], fb[1], fb[2]);
                // With identity rotation, the area's axes line up with world axes.
                shell.transform.rotation = Quaternion.identity;

                // material from the object named by freeMat
                Material mat = null;
                // The material is taken from the first renderer under the freeMat object, inactive
                // ones included. If there is no such object or renderer, LitBase supplies one.
                Transform matT = FindPath(b.freeMat);
                if (matT != null) { var rr = matT.GetComponentInChildren<Renderer>(true); if (rr != null) mat = rr.sharedMaterial; }
                if (mat == null) mat = LitBase();

                st.Shell = shell; st.ShellT = shell.transform; st.Mat = mat;
                st.HX = fb[3] * 0.5f; st.HZ = fb[5] * 0.5f;
                st.YMin = -fb[4] * 0.5f; st.YMax = fb[4] * 0.5f;

                BuildFreeDoors(b, st, b.pos[1]);
                // A failed light switch is logged, and setup goes on without it.
                try { BuildLightSwitch(b, st); } catch (Exception e) { LoggerInstance.Warning($"[House] {b.id}: light switch: {e.Message}"); }

                ApplyEdits(b.id, st);
                st.Built = true; st.Active = true;
                BakeNav(st);
                LoggerInstance.Msg($"[Interior] {b.id}: free build area ({fb[3]:F1} x {fb[4]:F1} x {fb[5]:F1}) ready, no walls added.");
            }
            catch (Exception e) { st.Failed = true; LoggerInstance.Error($"[Interior] {b.id}: error making the free area: {e}"); }
        }

        // Finds the main collider (building root and blockers) when the JSON doesn't name them.
        // In the log: every solid collider near the spot, plus the door triggers.
        // Picks the biggest mid-size one near the house, skipping terrain, NPCs and our own objects.
        private bool AutoDetectRoot(BuildingData b)
        {
            // Runs a search only when autoRoot is on and root is empty. Otherwise it reports
            // whether root is already set, so autoRoot off with an empty root returns false.
            if (!b.autoRoot || !string.IsNullOrEmpty(b.root)) return !string.IsNullOrEmpty(b.root);
            Vector3 c = new Vector3(b.pos[0], b.pos[1], b.pos[2]);
            Collider best = null; float bestScore = 0f;
            var cands = new StringBuilder(); var trigs = new StringBuilder();
            // The search covers a 20-unit sphere around the building's position.
            var hits = Physics.OverlapSphere(c, 20f);
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i];
                try
                {
                    if (col == null || col.transform.parent == null) continue;   // needs a parent to use as the root
                    // Triggers are never candidates. Those named "IntObj" are listed in the log as
                    // doors.
                    if (col.isTrigger) { if (col.name == "IntObj") trigs.Append($"'{FullPath(col.transform)}' "); continue; }
                    // TryCast is the Il2Cpp type test, and a non-null result means this is
                    // terrain.
                    if (col.TryCast<TerrainCollider>() != null) continue;
                    if (col.transform.root.name.StartsWith("Calvotia") || col.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue;
                    var bnd = col.bounds;
                    // Every solid candidate is logged before the size filter, so the log also
                    // shows colliders that were rejected.
                    cands.Append($"\n   '{FullPath(col.transform)}' {col.GetIl2CppType().Name} size ({bnd.size.x:F1}, {bnd.size.y:F1}, {bnd.size.z:F1}) at ({Fmt(bnd.center)})");
                    // Kept only if it is at least 2.5 tall, its shorter horizontal side is at
                    // least 3 and its longer side is at most 35.
                    if (bnd.size.y < 2.5f || Mathf.Min(bnd.size.x, bnd.size.z) < 3f || Mathf.Max(bnd.size.x, bnd.size.z) > 35f) continue;
                    // Volume divided by one plus the horizontal distance; height difference is
                    // ignored. For example, 10x5x8 at 4 m scores 400/5 = 80, while 20x6x20 at 19 m
                    // scores 2400/20 = 120 and wins.
                    float score = bnd.size.x * bnd.size.y * bnd.size.z / (1f + Vector3.Distance(new Vector3(bnd.center.x, c.y, bnd.center.z), c));
                    // The strict comparison keeps the first collider found when two scores tie.
                    if (score > bestScore) { bestScore = score; best = col; }
                }
                catch (Exception) { }     // some colliders refuse to be read
            }
            LoggerInstance.Msg($"[Interior] {b.id}: looking for the building around ({Fmt(c)}). Doors: {(trigs.Length > 0 ? trigs.ToString() : "none")}. Solid things:{cands}");
            if (best == null) { LoggerInstance.Warning($"[Interior] {b.id}: no building-sized collider found. Send me this log to set it up by hand."); return false; }
            // Only the parent's name is stored, not its path. Because root is now set, later calls
            // return true at the first line.
            b.root = best.transform.parent.name;
            b.blockers = new[] { best.name };
            LoggerInstance.Msg($"[Interior] {b.id}: using '{FullPath(best.transform)}' as the building (root '{b.root}', blocker '{best.name}').");
            return true;
        }

        // Reads all of a GraphicsBuffer's bytes on the CPU using GetData (so the GPU copy isn't modified).
        // Needed for meshes that aren't readable: their CPU copy is gone, but the GPU buffers can still be read.
        private static byte[] ReadBuffer(GraphicsBuffer gb)
        {
            // The byte count is element count times stride, for example 1000 vertices x 32 bytes =
            // 32000.
            int bytes = gb.count * gb.stride;
            var arr = new Il2CppStructArray<byte>(bytes);
            // GraphicsBuffer.GetData's third parameter is Il2CppSystem.Array, not Il2CppStructArray<byte>,
            // so the underlying array pointer is passed wrapped in new Il2CppSystem.Array(ptr).
            gb.InternalGetData(new Il2CppSystem.Array(arr.Pointer), 0, 0, bytes, 1);
            var outArr = new byte[bytes];
            // arr.Pointer points at the Il2Cpp array header, which is four pointer-sized fields
            // (class, monitor, bounds, length). Skipping them reaches the element bytes, which are
            // copied into a managed array.
            System.Runtime.InteropServices.Marshal.Copy(arr.Pointer + 4 * IntPtr.Size, outArr, 0, bytes);
            return outArr;
        }

        // Decodes one vertex-buffer value at byte offset o: returns the float (for norms/UVs in normalized form this is 0..1 / -1..1 via UNORM/SNORM).
        private static float ReadComp(byte[] b, int o, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, o);
                case VertexAttributeFormat.Float16: return HalfToFloat(BitConverter.ToUInt16(b, o));
                case VertexAttributeFormat.UNorm8:  return b[o] / 255f;
                // -128 / 127 is about -1.0079, so SNORM values are clamped to -1. The integer
                // formats below return raw values without scaling, and unknown formats give 0.
                case VertexAttributeFormat.SNorm8:  return Math.Max(-1f, (sbyte)b[o] / 127f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, o) / 65535f;
                case VertexAttributeFormat.SNorm16: return Math.Max(-1f, BitConverter.ToInt16(b, o) / 32767f);
                case VertexAttributeFormat.UInt8:   return b[o];
                case VertexAttributeFormat.SInt8:   return (sbyte)b[o];
                case VertexAttributeFormat.UInt16:  return BitConverter.ToUInt16(b, o);
                case VertexAttributeFormat.SInt16:  return BitConverter.ToInt16(b, o);
                case VertexAttributeFormat.UInt32:  return BitConverter.ToUInt32(b, o);
                case VertexAttributeFormat.SInt32:  return BitConverter.ToInt32(b, o);
                default: return 0f;
            }
        }

        // IEEE half-float (binary16) -> float
        private static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 31, mant = h & 1023;
            float s = sign == 1 ? -1f : 1f;
            // A zero exponent means mant x 2^-24, so 0x0001 gives about 5.96e-8.
            if (exp == 0) return s * mant * 5.9604645e-08f;                 // denormal
            // An all-ones exponent means infinity when the mantissa is zero and NaN otherwise.
            if (exp == 31) return mant == 0 ? s * float.PositiveInfinity : float.NaN;
            // The exponent bias changes from 15 to 127 and the 10 mantissa bits move to the top of
            // float's 23. For 0x3C00, exp 15 becomes 127 with mantissa 0, giving 1.0f.
            return BitConverter.Int32BitsToSingle((sign << 31) | ((exp - 15 + 127) << 23) | (mant << 13));
        }

        // Allocation-free versions of Vector3 constructor and arithmetic operators
        private static Vector3 V3(float x, float y, float z) { var v = default(Vector3); v.x = x; v.y = y; v.z = z; return v; }
        private static Vector4 V4(float x, float y, float z, float w) { var v = default(Vector4); v.x = x; v.y = y; v.z = z; v.w = w; return v; }
        private static float Dot3(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        private static Vector3 Lerp3(Vector3 a, Vector3 b, float t) { return V3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        private static Vector4 Lerp4(Vector4 a, Vector4 b, float t) { return V4(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t); }

        // Apply a world 4x4 affine matrix (uniform scale + rotation + translation) to a point: M * (x,y,z,1)
        private static Vector3 MulPoint(Matrix4x4 m, Vector3 p)
        {
            // The bottom row of the matrix is ignored, so there is no perspective divide.
            return V3(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03,
                      m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13,
                      m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);
        }

        // Apply the same matrix to a direction and renormalize (norms/tangents) - for rigid rotations renormalization is a near-no-op.
        private static Vector3 MulDirN(Matrix4x4 m, float x, float y, float z)
        {
            float dx = m.m00 * x + m.m01 * y + m.m02 * z;
            float dy = m.m10 * x + m.m11 * y + m.m12 * z;
            float dz = m.m20 * x + m.m21 * y + m.m22 * z;
            float l = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The negated test also catches NaN. A zero-length or NaN result returns the input
            // direction instead of dividing by zero.
            if (!(l > 1e-12f)) return V3(x, y, z);
            return V3(dx / l, dy / l, dz / l);
        }

        // Byte size of one vertex-attribute component by format.
        private static int CompSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:  case VertexAttributeFormat.SInt16:  return 2;
                // Formats not listed above also count as one byte.
                default: return 1;   // 8-bit variants
            }
        }

        // Reads a vertex attribute for all vertices via its stream/offset/dimension/format from the GPU copy. Returns null if the mesh doesn't have the attribute.
        private static Vector4[] ReadAttr(Mesh m, byte[][] streams, int[] strides, VertexAttribute a)
        {
            if (!m.HasVertexAttribute(a)) return null;
            int stream = m.GetVertexAttributeStream(a);
            // A stream that GetMeshData skipped (stride zero or less) is null here, and any
            // attribute stored in it reads as missing.
            if (stream < 0 || stream >= streams.Length || streams[stream] == null) return null;
            int off = m.GetVertexAttributeOffset(a), dim = m.GetVertexAttributeDimension(a);
            VertexAttributeFormat fmt = m.GetVertexAttributeFormat(a);
            int csz = CompSize(fmt), vc = m.vertexCount;
            var arr = new Vector4[vc];
            byte[] sb = streams[stream]; int stride = strides[stream];
            for (int i = 0; i < vc; i++)
            {
                // Vertex data is interleaved, so with stride 32 and offset 12, vertex 2's
                // attribute starts at byte 76.
                int p = i * stride + off;
                // Reading stops at a truncated buffer. The remaining entries keep the array
                // default of all zeros, w included.
                if (p + dim * csz > sb.Length) break;
                // Components the attribute doesn't have stay 0, except w, which is 1.
                var v = V4(0f, 0f, 0f, 1f);
                if (dim > 0) v.x = ReadComp(sb, p, fmt);
                if (dim > 1) v.y = ReadComp(sb, p + csz, fmt);
                if (dim > 2) v.z = ReadComp(sb, p + 2 * csz, fmt);
                if (dim > 3) v.w = ReadComp(sb, p + 3 * csz, fmt);
                arr[i] = v;
            }
            return arr;
        }

        // Takes the source mesh's data once (cached by InstanceID). Prefers the CPU copy (isReadable); for unreadable meshes
        // reads the GPU buffers via GetVertexBufferImpl (a copy of the graphics buffer - the GPU's data isn't modified).
        private MeshData GetMeshData(Mesh m, string who)
        {
            int id = m.GetInstanceID();
            MeshData md;
            // Entries are never removed, so a mesh whose read failed (Pos null) is returned as it
            // is and not read again.
            if (_meshData.TryGetValue(id, out md)) return md;
            // Reserve the slot BEFORE any GPU readback so a throw during ReadAttr/ReadBuffer
            // doesn't leave the cache empty and force a re-readback on every call.
            md = new MeshData { Vc = m.vertexCount, Readable = m.isReadable, Idx32 = m.indexFormat == IndexFormat.UInt32 };
            // One slot per submesh, for SubTris to fill later.
            int sc = m.subMeshCount; md.Tris = new int[sc][]; md.TrisDone = new bool[sc];
            _meshData[id] = md;
            int vc = md.Vc;
            try
            {
                // The readable path copies each array into the cache. An array whose length isn't
                // vc is left null, and normals get w = 0.
                if (md.Readable)
                {
                    var pos = m.vertices;
                    md.Pos = new Vector3[vc];
                    for (int i = 0; i < vc; i++) md.Pos[i] = pos[i];
                    var nrm = m.normals;
                    if (nrm != null && nrm.Length == vc) { md.Nor = new Vector4[vc]; for (int i = 0; i < vc; i++) { var p = nrm[i]; md.Nor[i] = V4(p.x, p.y, p.z, 0f); } }
                    var tan = m.tangents;
                    if (tan != null && tan.Length == vc) { md.Tan = new Vector4[vc]; for (int i = 0; i < vc; i++) md.Tan[i] = tan[i]; }
                    var col = m.colors;
                    if (col != null && col.Length == vc) { md.Col = new Vector4[vc]; for (int i = 0; i < vc; i++) { var p2 = col[i]; md.Col[i] = V4(p2.r, p2.g, p2.b, p2.a); } }
                    var uv = m.uv;
                    if (uv != null && uv.Length == vc) { md.Uv0 = new Vector4[vc]; for (int i = 0; i < vc; i++) { var p3 = uv[i]; md.Uv0[i] = V4(p3.x, p3.y, 0f, 0f); } }
                    var uv2 = m.uv2;
                    if (uv2 != null && uv2.Length == vc) { md.Uv1 = new Vector4[vc]; for (int i = 0; i < vc; i++) { var p4 = uv2[i]; md.Uv1[i] = V4(p4.x, p4.y, 0f, 0f); } }
                    // Ib stays null on this path, and SubTris uses GetTriangles for readable
                    // meshes instead.
                    return md;
                }
                int vbc = m.vertexBufferCount;
                var buf = new byte[vbc][]; var strd = new int[vbc];
                for (int i = 0; i < vbc; i++)
                {
                    strd[i] = m.GetVertexBufferStride(i);
                    if (strd[i] <= 0) continue;
                    var gb = m.GetVertexBufferImpl(i);
                    // Each GraphicsBuffer handle is disposed even if the read throws.
                    try { buf[i] = ReadBuffer(gb); }
                    finally { gb.Dispose(); }
                }
                // Without positions there's nothing to cut; Pos stays null
                var positions = ReadAttr(m, buf, strd, VertexAttribute.Position);
                if (positions == null) return md;
                var pos2 = new Vector3[vc];
                bool anyNonZero = false;
                for (int i = 0; i < vc; i++)
                {
                    var p = positions[i]; pos2[i] = V3(p.x, p.y, p.z);
                    if (!anyNonZero && (p.x != 0 || p.y != 0 || p.z != 0)) anyNonZero = true;
                }
                // All-zero positions mean the GPU read gave nothing usable; Pos stays null
                if (!anyNonZero)
                {
                    LoggerInstance.Warning($"[Interior] '{who}': the GPU won't let me read the mesh.");
                    return md;
                }
                // Attributes the mesh lacks stay null, and callers must handle that.
                md.Nor = ReadAttr(m, buf, strd, VertexAttribute.Normal);
                md.Tan = ReadAttr(m, buf, strd, VertexAttribute.Tangent);
                md.Col = ReadAttr(m, buf, strd, VertexAttribute.Color);
                md.Uv0 = ReadAttr(m, buf, strd, VertexAttribute.TexCoord0);
                md.Uv1 = ReadAttr(m, buf, strd, VertexAttribute.TexCoord1);
                // Raw index bytes, which SubTris decodes as 32- or 16-bit depending on Idx32.
                var ibuf = m.GetIndexBufferImpl();
                try { md.Ib = ReadBuffer(ibuf); }
                finally { ibuf.Dispose(); }
                // Pos is set last, so an exception anywhere above leaves it null. Pos != null is
                // what marks the data as usable.
                md.Pos = pos2;
            }
            catch (Exception e) { LoggerInstance.Warning($"[Interior] '{who}': couldn't read the mesh ({e.Message})."); md.Pos = null; }
            return md;
        }

        // Triangle indices of one submesh (cached), from GetTriangles or the raw index buffer; null for non-triangle topology.
        // Order is preserved (same as the GPU) to keep the winding face orientation correct. Returns full-mesh indices.
        private static int[] SubTris(Mesh m, MeshData md, int sub)
        {
            if (sub < 0 || sub >= md.Tris.Length) return null;
            // TrisDone is set before the topology check, so a submesh that isn't made of triangles
            // keeps a null entry and returns null on every later call.
            if (md.TrisDone[sub]) return md.Tris[sub];
            md.TrisDone[sub] = true;
            var desc = m.GetSubMesh(sub);
            if (desc.topology != MeshTopology.Triangles) return null;          // lines/points/quads
            int[] tris;
            if (md.Readable)
            {
                var arr = m.GetTriangles(sub);
                tris = new int[arr.Length];
                for (int j = 0; j < tris.Length; j++) tris[j] = arr[j];
            }
            else
            {
                byte[] ib = md.Ib;
                int n = desc.indexCount;
                tris = new int[n];
                if (ib != null)
                    for (int k = 0; k < n; k++)
                    {
                        // e is the absolute index position. For 16-bit indices with indexStart 30,
                        // k = 0 reads bytes 60 and 61.
                        int e = desc.indexStart + k;
                        int v = md.Idx32 ? (e * 4 + 4 <= ib.Length ? BitConverter.ToInt32(ib, e * 4) : -1)
                                         : (e * 2 + 2 <= ib.Length ? BitConverter.ToUInt16(ib, e * 2) : -1);
                        // Indices past the end of the buffer become -1, and the rest get
                        // baseVertex added. If Ib is null the array stays all zeros.
                        tris[k] = v < 0 ? -1 : v + desc.baseVertex;
                    }
            }
            md.Tris[sub] = tris;
            return tris;
        }

        /// <summary>
        /// Keeps a snapshot of every MeshRenderer FindObjectsOfType returns, with _rBounds holding
        /// each one's bounds at the same index. It is reused until 120 s of game time have passed.
        /// </summary>
        private void RendCache()
        {
            if (_rCache != null && Time.time - _rCacheAt < 120f) return;
            // The timestamp is set before the scan, so a scan that throws partway keeps its
            // partial lists until the next refresh.
            _rCacheAt = Time.time; _rCache = new List<MeshRenderer>(); _rBounds = new List<Bounds>();
            try { foreach (var rr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>()) if (rr != null) { _rCache.Add(rr); _rBounds.Add(rr.bounds); } }
            catch (Exception) { }
        }

        /// <summary>Opens a closed building (root and blockers, found by AutoDetectRoot when unset): an
        /// inset shell inside the blocker, a doorway carved through it at each door trigger, walls.</summary>
        private void Activate(BuildingData b, InteriorState st, Vector3 pos)
        {
            try
            {
                st.ShopOwner = b.shopOwner; st.OwnerOnly = b.ownerOnly;
                if (st.Built) { SetApplied(st, true); st.Active = true; return; }
                if (!AutoDetectRoot(b)) { st.Failed = true; return; }
                GameObject rootGo = GameObject.Find(b.root);
                Collider col = null;
                if (rootGo != null)
                    foreach (Collider c in rootGo.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger && Array.IndexOf(b.blockers, c.name) >= 0) { col = c; break; }
                if (col == null) { st.Failed = true; LoggerInstance.Warning($"[Interior] {b.id}: building '{b.root}' or its blocker is not in the scene."); return; }
                Bounds bb = col.bounds;
                var shell = new GameObject("WelroRel_" + b.id);
                shell.transform.SetPositionAndRotation(bb.center, Quaternion.identity);
                var rr = col.GetComponent<Renderer>();
                st.Shell = shell; st.ShellT = shell.transform; st.Mat = rr != null && rr.sharedMaterial != null ? rr.sharedMaterial : LitBase();
                st.HX = bb.extents.x - WallThickness; st.HZ = bb.extents.z - WallThickness;
                st.YMin = -bb.extents.y; st.YMax = bb.extents.y;
                int n = 0;
                foreach (Collider t in Physics.OverlapBox(bb.center, bb.extents + Vector3.one * 1.5f))
                {
                    if (t == null || !t.isTrigger || t.name != "IntObj") continue;
                    Vector3 tc = t.bounds.center, o = tc - bb.center; o.y = 0f;
                    o = Mathf.Abs(o.x) / bb.extents.x > Mathf.Abs(o.z) / bb.extents.z ? new Vector3(Mathf.Sign(o.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(o.z));
                    var d = new DoorRt { Name = $"{b.id}#{n++}", Owner = st, Center = tc, Out = o, Wdir = Vector3.Cross(Vector3.up, o), Width = 1.2f, Height = 2.2f, Bottom = bb.min.y };
                    CarveDoorway(st, d, col, shell.transform);
                    st.Doors.Add(d);
                }
                // Once the blocker's mesh is replaced by its carved copy (with its own collider) or
                // cut for a tunnel (with its ring of colliders), its own collider goes off too.
                if (rr != null && st.HiddenRenderers.Contains(rr)) { st.Colliders.Add(col); col.enabled = false; }
                FitFrames(st);
                ApplyEdits(b.id, st);
                st.Built = true; st.Active = true;
                BakeNav(st);
                LoggerInstance.Msg($"[Interior] {b.id}: opened '{b.root}' ({Fmt(bb.size)}), {st.Doors.Count} doorway(s).");
            }
            catch (Exception e) { st.Failed = true; LoggerInstance.Error($"[Interior] {b.id}: error opening: {e}"); }
        }
    }
}
