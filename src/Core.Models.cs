/*
 * Loads OBJ models and their MTL materials from the models folder. Parsing runs on a worker
 * thread; meshes, materials and inactive template objects are then built on the main thread in 4
 * ms slices, and the result is added to the front of the placement catalog. Once the models are
 * ready, the bottle templates are scattered as litter on flat navmesh ground around the buildings,
 * outside the interior shells. Harmony patches on the stay-in-building schedule event hand NPCs to
 * this class, skip the event's own code for NPCs in `_npcs`, and move an NPC to the leaving phase
 * or stop tracking it when the event ends. Tracked NPCs move between points by a per-frame slide
 * with their nav agent turned off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace WelroRel;

public partial class Core : MelonLoader.MelonMod
{
    /// <summary>An OBJ file parsed off the main thread: flat face vertex arrays, triangles per material group.</summary>
    public class ObjParsed
    {
        public string Name, Error;
        public float[] V, N, U;
        public List<string> GMat = new List<string>(); public List<int[]> GTris = new List<int[]>();
        public Dictionary<string, ObjMat> Mats = new Dictionary<string, ObjMat>();
    }
    /// <summary>An MTL material: diffuse colour, shininess, metallic and texture file.</summary>
    public class ObjMat { public float R = 1f, G = 1f, B = 1f, Ns, Pm; public string Tex; }

    // ------------------------- custom models state -------------------------
    // The included models, loaded first; those named "Botella..." are also scattered as litter.
    private static readonly string[] CustomNames = { "BotellaCerveza", "BotellaVino", "BotellaWhisky" };
    private static string ModelsDir => Path.Combine(MelonLoader.Utils.MelonEnvironment.ModsDirectory, DataFolder, "models");
    private bool _wantModels, _customLoaded;
    private Task _parseTask;
    private readonly ConcurrentQueue<ObjParsed> _parsedQ = new ConcurrentQueue<ObjParsed>();
    private readonly Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>();
    private readonly HashSet<string> _modelFailed = new HashSet<string>();
    private readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>();
    private GameObject _modelRoot, _trashRoot;
    private bool _trashDone; private float _trashAt = 60f;
    private static int _tickErrors;

    // ---------------------------- CUSTOM ASSETS ----------------------------

    /// <summary>Loads a texture from the models folder once; failures are cached as null.</summary>
    private Texture2D LoadTex(string file)
    {
        // A cached null means an earlier load failed or the file was absent, so the disk is
        // checked only once per file name.
        if (_texCache.TryGetValue(file, out var cached)) return cached;
        string path = Path.Combine(ModelsDir, file);
        Texture2D tex = null;
        try
        {
            if (File.Exists(path))
            {
                // The 2x2 size is only a placeholder; the image decoded by LoadImage replaces it,
                // and the texture keeps mipmaps.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
                // Repeat wrapping lets UVs outside 0..1 tile the texture instead of smearing its
                // edge.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = file;
            }
        }
        catch (Exception e)
        {
            LoggerInstance.Warning($"[Models] Couldn't load texture {file}: {e.Message}");
            tex = null;
        }
        // Nulls are stored too, so a material sharing a broken texture doesn't retry and re-log
        // it.
        _texCache[file] = tex;
        return tex;
    }

    /// <summary>Opaque lit material from the OBJ values; "glass*" uses the glass material,
    /// "emit*" glows with its own color.</summary>
    private Material MakeMat(string name, Color kd, string texFile, float smooth, float metal, Material fallback)
    {
        // A glass material is returned as it is, without the OBJ color, texture or smoothness; if
        // GlassMaterial gives null, the normal lit path below runs.
        if (name.StartsWith("glass", StringComparison.OrdinalIgnoreCase))
        {
            var glass = GlassMaterial();
            if (glass != null) return glass;
        }
        // The fallback is used only when LitBase gives null; if both are null, a fresh material is
        // made from the URP Lit shader found by name.
        Material baseMat = LitBase() ?? fallback;
        // A copy is made so the per-model settings below never change the base material.
        var m = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        m.name = "Calvotia_" + name;
        Texture2D tex = string.IsNullOrEmpty(texFile) ? null : LoadTex(texFile);
        ForceOpaque(m);
        try
        {
            // Maps and keywords inherited from the base material are cleared so only the OBJ
            // color, texture, smoothness and metallic drive the look.
            foreach (string k in new[] { "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_OCCLUSIONMAP", "_EMISSION", "_PARALLAXMAP", "_DETAIL_MULX2" })
                m.DisableKeyword(k);
            foreach (string prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
            // Emission is black by default and turned back on only for "emit" materials below.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", kd);
            if (m.HasProperty("_Color")) m.SetColor("_Color", kd);
            // Without a texture a white one is bound, so the surface shows the Kd color unchanged
            // (color times white).
            Texture main = tex != null ? tex : Texture2D.whiteTexture;
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", main);
                m.SetTextureScale("_BaseMap", Vector2.one);
                m.SetTextureOffset("_BaseMap", Vector2.zero);
            }
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", main);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            // The emission is the diffuse color times 2.2, e.g. Kd (0.5, 0.4, 0.1) glows at (1.1,
            // 0.88, 0.22), brighter than 1 so it reads as a light.
            if (name.StartsWith("emit", StringComparison.OrdinalIgnoreCase) && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", kd * 2.2f);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
        }
        catch (Exception e) { LoggerInstance.Warning($"[Models] Material {name}: {e.Message}"); }
        return m;
    }

    /// <summary>
    /// Sets the URP surface to opaque: no alpha blending or clipping (source 1, destination 0),
    /// depth writing on, and render queue 2000, the geometry queue; any error leaves the material
    /// as it is.
    /// </summary>
    private static void ForceOpaque(Material m)
    {
        try
        {
            foreach (string k in new[] { "_SURFACE_TYPE_TRANSPARENT", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_ALPHATEST_ON", "_ALPHAMODULATE_ON" })
                m.DisableKeyword(k);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 1f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 0f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
            m.SetOverrideTag("RenderType", "Opaque");
            m.renderQueue = 2000;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Uses the invariant culture so "0.5" parses on any system locale; malformed text throws, and
    /// the caller catches it.
    /// </summary>
    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Requests the model load; ModelLoadStep does the work over the next frames.</summary>
    private void StartModelLoad()
    {
        // Only raises the flag, so calling it again or after loading has no further effect.
        _wantModels = true;
    }

    /// <summary>Model names to load: the included ones first, then any other .obj files
    /// found in the models folder, sorted by name.</summary>
    private static List<string> ModelNames()
    {
        // The included names keep their order; Contains is case-sensitive, while extras are sorted
        // without regard to case. If the folder can't be read, the list is just the included
        // names.
        var list = new List<string>(CustomNames);
        try
        {
            var extra = new List<string>();
            foreach (string f in Directory.GetFiles(ModelsDir, "*.obj"))
            {
                string n = Path.GetFileNameWithoutExtension(f);
                if (!list.Contains(n)) extra.Add(n);
            }
            extra.Sort(StringComparer.OrdinalIgnoreCase);
            list.AddRange(extra);
        }
        catch (Exception) { }
        return list;
    }

    // Parsing runs on a worker thread; the Unity objects are assembled on the main thread,
    // up to 4 ms per frame. Once everything queued is done, whatever is still missing is
    // parsed; when nothing is missing, the models are registered in the catalog.

    private void ModelLoadStep()
    {
        // Does nothing until a load is requested and nothing once the catalog has the models.
        if (_customLoaded || !_wantModels) return;
        var sw = Stopwatch.StartNew();
        // The budget is checked before each dequeue, so one large template can run past 4 ms; the
        // rest waits for the next frame.
        while (sw.Elapsed.TotalMilliseconds < 4.0 && _parsedQ.TryDequeue(out var p))
        {
            try
            {
                // Parse errors go to `_modelFailed` so the name is excluded from the next missing
                // list and never queued again.
                if (p.Error != null) { _modelFailed.Add(p.Name); LoggerInstance.Warning($"[Models] {p.Name}: {p.Error}"); continue; }
                var tpl = BuildTemplate(p);
                if (tpl != null) _templates[p.Name] = tpl; else _modelFailed.Add(p.Name);
            }
            catch (Exception e) { _modelFailed.Add(p.Name); LoggerInstance.Error($"[Models] Error loading {p.Name}: {e.Message}"); }
        }
        // Waits while the worker is still parsing.
        if (_parseTask != null && !_parseTask.IsCompleted) return;
        // The worker may have queued results after the loop above stopped, so they are drained
        // before the missing list is built.
        if (!_parsedQ.IsEmpty) return;              // process the whole queue before closing
        _parseTask = null;
        // Everything parsed so far is assembled; parse whatever is still missing.

        var names = ModelNames();
        // A name counts as missing only if it has neither a template nor a failure. E.g. with
        // names A and B on the first pass, both are parsed; once their results are drained,
        // nothing is missing and registration runs.
        var missing = new List<string>();
        foreach (string n in names)
            if (!_templates.TryGetValue(n, out var t) || t == null)
                if (!_modelFailed.Contains(n)) missing.Add(n);

        if (missing.Count > 0)
        {
            // Captured as locals so the worker touches only these values and the concurrent queue.
            string dir = ModelsDir;
            var q = _parsedQ;
            _parseTask = System.Threading.Tasks.Task.Run(() =>
            {
                foreach (string n in missing)
                {
                    ObjParsed r;
                    // An exception becomes an error result, so one bad file doesn't stop the other
                    // files in the batch.
                    try { r = ParseObj(dir, n); }
                    catch (Exception e) { r = new ObjParsed { Name = n, Error = e.Message }; }
                    q.Enqueue(r);
                }
            });
            // The results are assembled on later frames, and this check then runs again.
            return;
        }

        // Reached only when the worker is done, the queue is empty and every name is built or
        // failed.
        RegisterModels(names);
        _customLoaded = true;
    }

    /// <summary>
    /// Runs on the worker thread and makes no Unity calls. It produces a de-indexed vertex list
    /// where each distinct face-vertex token gets one entry, plus one triangle list per material
    /// group.
    /// </summary>
    private static ObjParsed ParseObj(string dir, string name)
    {
        var p = new ObjParsed { Name = name };
        string path = Path.Combine(dir, name + ".obj");
        // A missing file is reported through Error rather than by throwing.
        if (!File.Exists(path)) { p.Error = "file not found"; return p; }

        var v = new List<float>(); var vt = new List<float>(); var vn = new List<float>();
        var faceV = new List<float>(); var faceN = new List<float>(); var faceU = new List<float>();
        var groups = new Dictionary<string, List<int>>();
        var remap = new Dictionary<string, int>();
        List<int> cur = null;
        // Only spaces separate tokens; tab-separated lines are not split.
        var sp = new[] { ' ' };

        foreach (string raw in File.ReadLines(path))
        {
            string ln = raw.Trim();
            if (ln.Length == 0 || ln[0] == '#') continue;
            var t = ln.Split(sp, StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "mtllib":
                    // The MTL file is looked up in the models folder and read completely as soon
                    // as it is referenced.
                    string mp = Path.Combine(dir, t[1]);
                    if (!File.Exists(mp)) break;
                    ObjMat mm = null;
                    foreach (string raw2 in File.ReadAllLines(mp))
                    {
                        var u = raw2.Trim().Split(sp, StringSplitOptions.RemoveEmptyEntries);
                        if (u.Length == 0) continue;
                        // Lines before the first newmtl are ignored; a repeated material name
                        // replaces the earlier entry.
                        if (u[0] == "newmtl") { mm = new ObjMat(); p.Mats[u[1]] = mm; continue; }
                        if (mm == null) continue;
                        // Kd is the diffuse color, Ns the specular exponent and Pm the metallic
                        // value; map_Kd takes the last token so any options before the file name
                        // are skipped.
                        if (u[0] == "Kd") { mm.R = F(u[1]); mm.G = F(u[2]); mm.B = F(u[3]); }
                        else if (u[0] == "map_Kd") { mm.Tex = u[u.Length - 1]; }   // last token
                        else if (u[0] == "Ns") { mm.Ns = F(u[1]); }
                        else if (u[0] == "Pm") { mm.Pm = F(u[1]); }
                    }
                    break;
                // X is negated to turn OBJ's right-handed coordinates into Unity's left-handed
                // ones; normals get the same flip, and the triangle winding is reversed below to
                // match.
                case "v": v.Add(-F(t[1])); v.Add(F(t[2])); v.Add(F(t[3])); break;
                case "vt": vt.Add(F(t[1])); vt.Add(F(t[2])); break;
                case "vn": vn.Add(-F(t[1])); vn.Add(F(t[2])); vn.Add(F(t[3])); break;
                case "usemtl":
                    // A material seen again reuses its group, so each material becomes one
                    // submesh; GMat keeps the order of first appearance.
                    if (!groups.TryGetValue(t[1], out cur)) { cur = new List<int>(); groups[t[1]] = cur; p.GMat.Add(t[1]); }
                    break;
                case "f":
                    // Faces that come before any usemtl go into a "default" group.
                    if (cur == null) { cur = new List<int>(); groups["default"] = cur; p.GMat.Add("default"); }
                    int i0 = -1, prev = -1;
                    for (int k = 1; k < t.Length; k++)
                    {
                        // Reuse is keyed by the exact token text, e.g. every "3/5/2" maps to the
                        // same vertex, while a differently written token makes a new one.
                        if (!remap.TryGetValue(t[k], out int idx))
                        {
                            var c = t[k].Split('/');
                            // OBJ indices are 1-based: "3/5/2" reads position floats from offset
                            // 6, UV floats from offset 8 and normal floats from offset 3.
                            int vi = (int.Parse(c[0]) - 1) * 3;
                            faceV.Add(v[vi]); faceV.Add(v[vi + 1]); faceV.Add(v[vi + 2]);
                            if (c.Length > 1 && c[1].Length > 0)
                            { int ti = (int.Parse(c[1]) - 1) * 2; faceU.Add(vt[ti]); faceU.Add(vt[ti + 1]); }
                            else { faceU.Add(0); faceU.Add(0); }
                            if (c.Length > 2 && c[2].Length > 0)
                            { int ni = (int.Parse(c[2]) - 1) * 3; faceN.Add(vn[ni]); faceN.Add(vn[ni + 1]); faceN.Add(vn[ni + 2]); }
                            else { faceN.Add(0); faceN.Add(1); faceN.Add(0); }   // default normal: up
                            idx = faceV.Count / 3 - 1; remap[t[k]] = idx;
                        }
                        if (i0 < 0) i0 = idx;
                        else if (prev >= 0) { cur.Add(i0); cur.Add(idx); cur.Add(prev); }   // fan
                        if (k > 1) prev = idx;
                    }
                    break;
            }
        }
        // GTris is filled in GMat order, so index g of both lists describes the same submesh.
        p.V = faceV.ToArray(); p.N = faceN.ToArray(); p.U = faceU.ToArray();
        foreach (string g in p.GMat) p.GTris.Add(groups[g].ToArray());
        return p;
    }

    /// <summary>
    /// Runs on the main thread with a parsed result and turns the flat float arrays into a mesh
    /// with one submesh and one material per group.
    /// </summary>
    private GameObject BuildTemplate(ObjParsed p)
    {
        int nv = p.V.Length / 3;
        var verts = new Vector3[nv]; var nrm = new Vector3[nv]; var uvs = new Vector2[nv];
        for (int i = 0; i < nv; i++)
        {
            verts[i] = new Vector3(p.V[i * 3], p.V[i * 3 + 1], p.V[i * 3 + 2]);
            nrm[i] = new Vector3(p.N[i * 3], p.N[i * 3 + 1], p.N[i * 3 + 2]);
            uvs[i] = new Vector2(p.U[i * 2], p.U[i * 2 + 1]);
        }
        var mesh = new Mesh { name = "Calvotia_" + p.Name };
        // 16-bit indices can address only 65535 vertices, so larger meshes switch to 32-bit.
        if (nv > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = verts;
        mesh.normals = nrm;
        mesh.uv = uvs;
        mesh.subMeshCount = p.GMat.Count;
        var mats = new Material[p.GMat.Count];
        for (int g = 0; g < p.GMat.Count; g++)
        {
            mesh.SetTriangles(p.GTris[g], g, true);
            // A group whose material is missing from the MTL uses a default ObjMat.
            ObjMat mm = p.Mats.TryGetValue(p.GMat[g], out var got) ? got : new ObjMat();
            mats[g] = MakeMat(p.GMat[g], new Color(mm.R, mm.G, mm.B, 1f), mm.Tex,
                Mathf.Clamp01(mm.Ns / 1000f), mm.Pm, null);
        }
        mesh.RecalculateBounds();

        // The shared root is created once, kept inactive and survives scene loads, so templates
        // never render; clones must be activated.
        if (_modelRoot == null)
        {
            _modelRoot = new GameObject("CalvotiaThumbModels");
            _modelRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_modelRoot);
        }
        var go = new GameObject("Calvotia_" + p.Name);
        go.transform.SetParent(_modelRoot.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return go;
    }

    /// <summary>
    /// Adds each built template to the catalog under its name with underscores turned into spaces,
    /// sized by its mesh bounds.
    /// </summary>
    private void RegisterModels(List<string> names)
    {
        int n = 0;
        foreach (string name in names)
        {
            try
            {
                if (!_templates.TryGetValue(name, out var tpl) || tpl == null) continue;
                Bounds b = tpl.GetComponent<MeshFilter>().sharedMesh.bounds;
                string dn = name.Replace('_', ' ');
                // Display names that are already registered are skipped, so "Big_Box" and "Big
                // Box" would share one entry and the first one wins.
                if (_byName.ContainsKey(dn)) continue;              // already registered before
                var ci = new CatEntry
                {
                    Name = dn, Src = tpl.transform,
                    Size = b.size,
                    BottomCenter = new Vector3(b.center.x, b.min.y, b.center.z),
                    Cat = 1, Custom = true
                };
                _byName[dn] = ci;
                // Inserting at 0 reverses the order: names A, B end up as B, A ahead of the
                // existing entries.
                _catalog.Insert(0, ci);
                n++;
            }
            catch (Exception e) { LoggerInstance.Error($"[Models] Error registering {name}: {e.Message}"); }
        }
        _lastFilterKey = null;                                       // redraw with the new catalog
        LoggerInstance.Msg($"[Models] {n} custom models ready ({_modelFailed.Count} failed) from {ModelsDir}");
    }

    // ---------------------------- ALCOHOL LITTER ----------------------------

    private void TrashStep()
    {
        // Runs once, after `_trashAt`, and only when called.
        if (_trashDone || Time.time < _trashAt) return;
        // Wait until the models are loaded; request the load and check again in 2 s.
        if (!_customLoaded) { StartModelLoad(); _trashAt = Time.time + 2f; return; }
        // Set before the work, so an error or an empty result does not cause a retry.
        _trashDone = true;
        try
        {
            var bottles = new List<GameObject>();
            foreach (string n in CustomNames)
                if (n.StartsWith("Botella") && _templates.TryGetValue(n, out var t)) bottles.Add(t);
            if (bottles.Count == 0) return;

            // Area spanned by the buildings.
            Vector3 mn = new Vector3(float.MaxValue, 0, float.MaxValue), mx = new Vector3(float.MinValue, 0, float.MinValue);
            foreach (var d in _buildings)
            {
                mn = Vector3.Min(mn, new Vector3(d.pos[0], 0, d.pos[2]));
                mx = Vector3.Max(mx, new Vector3(d.pos[0], 0, d.pos[2]));
            }
            // With no buildings the minimum stays above the maximum, and nothing is placed.
            if (mn.x > mx.x) return;
            mn -= new Vector3(25, 0, 25); mx += new Vector3(25, 0, 25);

            _trashRoot = new GameObject("CalvotiaTrashBottles");
            // A fixed seed gives the same sequence of candidate points on every run.
            var rnd = new System.Random(1234);
            int placed = 0;
            // At most 45 bottles are placed, out of at most 400 candidates.
            for (int tries = 0; tries < 400 && placed < 45; tries++)
            {
                var c = new Vector3((float)(mn.x + rnd.NextDouble() * (mx.x - mn.x)), 30f,
                                    (float)(mn.z + rnd.NextDouble() * (mx.z - mn.z)));
                // The height of c is not used; the sample starts at y 0 and snaps to the nearest
                // navmesh point within 40 m.
                if (!NavMesh.SamplePosition(new Vector3(c.x, 0, c.z), out NavMeshHit nh, 40f, NavMesh.AllAreas)) continue;
                // Casts 4 m down from 1.5 m above the navmesh point to find the collider surface
                // the bottle rests on.
                if (!Physics.Raycast(nh.position + Vector3.up * 1.5f, Vector3.down, out RaycastHit rh, 4f, -1, QueryTriggerInteraction.Ignore)) continue;
                // A normal with y below 0.85 means a slope steeper than about 32 degrees.
                if (rh.normal.y < 0.85f) continue;                      // too steep
                bool inside = false;
                foreach (var st in _states.Values)
                {
                    if (st.ShellT == null) continue;
                    Vector3 loc = st.ShellT.InverseTransformPoint(rh.point);
                    // Checks in the shell's local space against its half extents plus 1 m,
                    // ignoring height, so bottles stay out of and just around interiors.
                    if (Mathf.Abs(loc.x) < st.HX + 1f && Mathf.Abs(loc.z) < st.HZ + 1f) { inside = true; break; }
                }
                if (inside) continue;

                var pick = bottles[rnd.Next(bottles.Count)];
                var o = UnityEngine.Object.Instantiate(pick, _trashRoot.transform);
                o.SetActive(true);                       // the template lives inactive under _modelRoot
                o.name = "CalvotiaTrash_" + pick.name;
                float yaw = (float)rnd.NextDouble() * 360f;
                bool lying = rnd.NextDouble() < 0.75;        // lying on the ground — what people leave
                // Turns the model's up axis to the ground normal so bottles follow the slope.
                Quaternion al = Quaternion.FromToRotation(Vector3.up, rh.normal);
                // Lying: a 90° turn around Z lays the bottle (long axis +Y) on its side.
                // Upright: model base at the hit point.
                if (lying)
                {
                    // Applied right to left: roll onto the side, spin by the random yaw, then tilt
                    // to the slope.
                    o.transform.rotation = al * Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(0, 0, 90f);
                    o.transform.position = rh.point + rh.normal * 0.045f;   // lifted by the bottle's radius
                }
                else
                {
                    o.transform.rotation = al * Quaternion.Euler(0, yaw, 0);
                    o.transform.position = rh.point;                        // pivot at the base
                }
                placed++;
            }
            LoggerInstance.Msg($"[Models] {placed} bottles scattered around town.");
        }
        catch (Exception e) { LoggerInstance.Warning("[Models] Couldn't scatter the bottles: " + e.Message); }
    }

    // ---------------------------- NPCs ----------------------------

    // Moves the NPCs we slide from one point to another: the position is interpolated every
    // frame; at the end the agent is re-enabled and warped there, unless it is kept off.

    private void NpcCrossFrame()
    {
        // For each sliding NPC the progress is the elapsed time over the duration, clamped to
        // 0..1, e.g. 1 s into a 4 s slide gives 0.25.
        foreach (var c in _npcs.Values)
        {
            if (!c.Sliding || c.Npc == null || c.Mv == null) continue;
            try
            {
                float u = Mathf.Clamp01((Time.time - c.SlideT0) / Mathf.Max(0.1f, c.SlideDur));
                Vector3 p = Vector3.Lerp(c.SlideFrom, c.SlideTo, u);
                c.Npc.transform.position = p;
                Vector3 d = c.SlideTo - c.SlideFrom; d.y = 0;
                // Faces the horizontal direction of travel; a nearly vertical slide keeps the old
                // facing.
                if (d.sqrMagnitude > 0.0001f) c.Npc.transform.rotation = Quaternion.LookRotation(d);
                if (u >= 1f)
                {
                    c.Sliding = false;
                    // With KeepAgentOff the agent stays disabled at the end point, and other code
                    // decides what happens next.
                    if (!c.KeepAgentOff)
                    {
                        try { c.Mv.SetAgentEnabled(true); } catch (Exception) { }
                        c.Mv.Warp(c.SlideTo);
                    }
                    // Marks the arrival so code that watches LastPos and LastMove sees fresh
                    // movement.
                    c.LastPos = c.SlideTo; c.LastMove = Time.time;
                }
            }
            catch (Exception) { c.Sliding = false; }
        }
    }

    /// <summary>
    /// Needs c.Npc and c.Mv set. The agent is turned off so it doesn't fight the position written
    /// every frame.
    /// </summary>
    private void StartSlide(NpcCtl c, Vector3 to, bool keepOff = false)
    {
        c.KeepAgentOff = keepOff;
        c.SlideFrom = c.Npc.transform.position;
        c.SlideTo = to;
        c.SlideT0 = Time.time;
        // The speed is 1.3 m/s with at least 0.5 s, e.g. 6.5 m takes 5 s and 0.3 m takes 0.5 s.
        c.SlideDur = Mathf.Max(0.5f, Vector3.Distance(c.SlideFrom, to) / 1.3f);
        c.Sliding = true;
        try { c.Mv.SetAgentEnabled(false); } catch (Exception) { }
    }

    private void ApplyPatches()
    {
        try
        {
            Harmony h = HarmonyInstance;
            Type t = typeof(NPCEvent_StayInBuilding);
            h.Patch(AccessTools.Method(t, "EnterBuilding"),
                new HarmonyMethod(typeof(Core), nameof(EnterPrefix)));
            h.Patch(AccessTools.Method(t, "OnActiveTick"),
                prefix: new HarmonyMethod(typeof(Core), nameof(TickPrefix)),
                finalizer: new HarmonyMethod(typeof(Core), nameof(TickFinalizer)));
            // End and Skipped share one postfix, so both endings go through the same
            // leave-or-forget logic.
            foreach (string m in new[] { "End", "Skipped" })
                h.Patch(AccessTools.Method(t, m), postfix: new HarmonyMethod(typeof(Core), nameof(EndPostfix)));
            h.Patch(AccessTools.Method(t, "ExitBuilding"),
                new HarmonyMethod(typeof(Core), nameof(ExitPrefix)));

            // The other methods the event declares itself are silenced while the NPC is ours;
            // the same finalizer swallows their errors.
            int n = 0;
            foreach (string m in new[] { "LateStarted", "JumpTo", "Resume", "WalkCallback",
                                         "PlayEnterAnimation", "CancelEnter" })
            {
                var mi = AccessTools.Method(t, m);
                // Only methods declared on the event type itself are patched, so base-class
                // methods shared with other actions are left alone.
                if (mi == null || mi.DeclaringType != t) continue;
                h.Patch(mi, prefix: new HarmonyMethod(typeof(Core), nameof(QuietPrefix)),
                    finalizer: new HarmonyMethod(typeof(Core), nameof(TickFinalizer)));
                n++;
            }
            LoggerInstance.Msg($"[NPC] {n} schedule methods silenced for NPCs with a route.");

            LoggerInstance.Msg("[NPC] Route patches applied.");
        }
        catch (Exception e) { LoggerInstance.Error($"[NPC] Couldn't apply the route patches: {e}"); }
    }

    // EnterBuilding: if we take the NPC over, the original is skipped.

    private static bool EnterPrefix(NPCEvent_StayInBuilding __instance)
    {
        // Returns false, which skips the game's entry, only when TryTakeNpc takes the NPC; on an
        // error the original runs.
        try { return Instance == null || !Instance.TryTakeNpc(__instance); }
        catch (Exception e) { Instance?.LoggerInstance.Error("[NPC] EnterBuilding: " + e.Message); return true; }
    }

    // A game error in the patched methods is swallowed and logged only the first time.
    private static Exception TickFinalizer(Exception __exception)
    {
        // Returning null swallows the exception for every method patched with this finalizer; only
        // the first one is logged.
        if (__exception != null && _tickErrors++ == 0)
            Instance?.LoggerInstance.Warning("[NPC] Game error in StayInBuilding.OnActiveTick (ignored): " + __exception.Message);
        return null;
    }

    // OnActiveTick: skipped for NPCs we drive.
    private static bool TickPrefix(NPCEvent_StayInBuilding __instance)
    {
        try
        {
            NPC npc = __instance.npc;
            // The original runs unless the NPC's Unity instance ID is in `_npcs`.
            return npc == null || Instance == null || !Instance._npcs.ContainsKey(npc.GetInstanceID());
        }
        catch (Exception) { return true; }
    }

    private static bool IsOurs(Il2CppScheduleOne.NPCs.NPC n) =>
        n != null && Instance != null && Instance._npcs.ContainsKey(n.GetInstanceID());

    private static bool QuietPrefix(NPCEvent_StayInBuilding __instance)
    {
        // On an error the original runs.
        try { return !IsOurs(__instance.npc); }
        catch (Exception) { return true; }
    }

    private static bool QuietBasePrefix(NPCAction __instance)
    {
        try
        {
            if (__instance == null || __instance.TryCast<NPCEvent_StayInBuilding>() == null) return true;
            return !IsOurs(__instance.npc);
        }
        catch (Exception) { return true; }
    }

    // ExitBuilding: our NPC stops being tracked and the original exit is skipped.
    private static bool ExitPrefix(NPCEvent_StayInBuilding __instance)
    {
        try
        {
            NPC npc = __instance.npc;
            // Remove both tests and drops the NPC, so an NPC that isn't tracked gets the game's
            // normal exit.
            if (npc != null && Instance != null && Instance._npcs.Remove(npc.GetInstanceID()))
            {
                Instance.LoggerInstance.Msg($"[NPC] {SafeNpcName(npc) ?? npc.name} walks out of the interior.");
                return false;
            }
        }
        catch (Exception) { }
        return true;
    }

    // End/Skipped: an NPC inside one of our interiors starts walking out; any other is
    // no longer tracked.
    private static void EndPostfix(NPCEvent_StayInBuilding __instance)
    {
        try
        {
            NPC npc = __instance.npc;
            if (npc == null || Instance == null) return;
            // Phases 1 to 9 count as inside an interior and phase 10 as leaving; an NPC outside
            // that range, or without St, is dropped instead.
            if (Instance._npcs.TryGetValue(npc.GetInstanceID(), out var c)
                && c.St != null && c.Phase >= 1 && c.Phase < 10)
            {
                c.Phase = 10;
                c.PhaseT = Time.time;
                Instance.LoggerInstance.Msg($"[NPC] {SafeNpcName(npc)} finished their schedule: leaving '{c.St.Id}'.");
            }
            else Instance._npcs.Remove(npc.GetInstanceID());   // not inside: stop tracking
        }
        catch (Exception) { }
    }
}
