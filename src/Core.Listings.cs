/*
 * Adds extra buildings to the estate agent's sale list and to his poster board, and detects when
 * the player buys one. On each call after a 35-second settle time, HouseListingStep shows or hides
 * every existing poster by ownership. It builds each missing poster once through MakeListing,
 * which clones the bungalow's poster, places it with FreeSlot and paints it with a HousePhoto
 * render laid out by ComposeListing and DrawText. The Harmony patches from PatchEstateAgent insert
 * the unowned houses into the agent's choices and select the matching Property when one is picked.
 * They also read the wallet before and after DialogueCallback through the static _balanceBefore,
 * which the prefix sets and the postfix consumes. FixRenamedSave moves property save files that
 * were written under another name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- listing and purchase state -------------------------
        public static Core Instance;
        // The scene whose renderers count as the game's own world.
        const string MainScene = "Main";
        float _sceneLoadedAt;
        readonly Dictionary<string, GameObject> _listings = new Dictionary<string, GameObject>();
        readonly HashSet<string> _listingDone = new HashSet<string>(), _realTried = new HashSet<string>();
        readonly Dictionary<string, Property> _realProps = new Dictionary<string, Property>();
        // Our real properties that the estate agent lists, and the wallet read before a purchase.
        static readonly List<Property> _rayProps = new List<Property>();
        static readonly HashSet<string> _rayDumpedLabels = new HashSet<string>();
        static float _balanceBefore = -1f;
        // 5x7 pixel glyphs for the listing posters: seven rows of five columns, '1' lit.
        static readonly Dictionary<char, string[]> Glyphs = MakeGlyphs(
            "A01110100011000111111100011000110001B11110100011111010001100011000111110C01110100011000010000100001000101110" +
            "D11110100011000110001100011000111110E11111100001111010000100001000011111F11111100001111010000100001000010000" +
            "G01110100011000010111100011000101111H10001100011111110001100011000110001I01110001000010000100001000010001110" +
            "J00111000100001000010000101001001100K10001100101110011000101001001010001L10000100001000010000100001000011111" +
            "M10001110111010110101100011000110001N10001110011010110011100011000110001O01110100011000110001100011000101110" +
            "P11110100011111010000100001000010000Q01110100011000110001101011001001101R11110100011111010100100101000110001" +
            "S01111100000111000001000010000111110T11111001000010000100001000010000100U10001100011000110001100011000101110" +
            "V10001100011000110001100010101000100W10001100011000110101101011101110001X10001100010101000100010101000110001" +
            "Y10001100010101000100001000010000100Z11111000010001000100010001000011111001110100011001110101110011000101110" +
            "1001000110000100001000010000100011102011101000100001000100010001000111113111110001000100000100000110001011104" +
            "000100011001010100101111100010000105111111000011110000010000110001011106001100100010000111101000110001011107" +
            "11111000010001000100010000100001000801110100011000101110100011000101110901110100011000101111000010001001100" +
            "$00100011111010001110001011111000100,00000000000000000000011000010001000.00000000000000000000000000110001100" +
            "-00000000000000011111000000000000000'00100001000000000000000000000000000 00000000000000000000000000000000000");
        static Dictionary<char, string[]> MakeGlyphs(string packed)
        {
            var d = new Dictionary<char, string[]>();
            for (int i = 0; i + 36 <= packed.Length; i += 36)
            {
                var rows = new string[7];
                for (int r = 0; r < 7; r++) rows[r] = packed.Substring(i + 1 + r * 5, 5);
                d[packed[i]] = rows;
            }
            return d;
        }

        // once the game's properties have settled, every building with a game property
        // gets a "For Sale" poster on Ray's board; the poster hides while the house is owned
        private void HouseListingStep()
        {
            // Nothing happens until 35 seconds after _sceneLoadedAt; for example, with a scene
            // loaded at 10 s, the first work is done at Time.time 45.
            if (Time.time - _sceneLoadedAt < 35f) return;
            foreach (var b in _buildings)
            {
                // Only buildings that have realProperty data and a non-null Property cached in
                // _realProps are handled.
                if (b.realProperty == null || !_realProps.TryGetValue(b.id, out var p) || p == null) continue;
                bool owned = OwnsHouse(b.id);
                // The poster is toggled only when its visibility disagrees with ownership: an
                // owned house with a visible poster is hidden, and an unowned house with a hidden
                // poster is shown again.
                if (_listings.TryGetValue(b.id, out var poster) && poster != null && poster.activeSelf == owned)
                    poster.SetActive(!owned);
                // _listingDone.Add returns false for an id already tried, so MakeListing runs at
                // most once per building and scene, even when it threw or returned early; a failed
                // attempt is not retried.
                if (!owned && _listingDone.Add(b.id))
                {
                    try { MakeListing(b, p); }
                    catch (Exception e) { LoggerInstance.Warning("[House] " + b.id + ": listing poster: " + e.Message); }
                }
            }
        }

        // a copy of the game's own stock "For Sale" poster (the Bungalow's), re-skinned with
        // the building's photo, moved to the first free slot on the board
        private void MakeListing(BuildingData b, Property p)
        {
            Transform source = null;
            // The loop does not stop at the first match, so if several properties have the code
            // "bungalow", the last one's poster is copied.
            foreach (var q in Property.Properties)
            {
                if (q != null && q.PropertyCode == "bungalow")
                {
                    // If reading ListingPoster throws, source keeps its earlier value.
                    try { source = q.ListingPoster; } catch (Exception) { }
                }
            }
            if (source == null)
            {
                LoggerInstance.Warning("[House] " + b.id + ": the Bungalow has no listing poster to copy.");
                return;
            }
            var board = source.parent;
            // The clone is parented to the same board as the source, so the local positions below
            // are all in the board's space.
            var poster = UnityEngine.Object.Instantiate(source.gameObject, board);
            poster.name = "PropertyListing " + b.name;
            poster.SetActive(true);
            // Gathers the positions of the other board children named "PropertyListing…". Clones
            // made here get that name, so earlier listings count as taken slots.
            var used = new List<Vector3>();
            for (int i = 0; i < board.childCount; i++)
            {
                var t = board.GetChild(i);
                if (t != poster.transform && t.name.StartsWith("PropertyListing")) used.Add(t.localPosition);
            }
            poster.transform.localPosition = FreeSlot(used, source.localPosition);
            poster.transform.localRotation = source.localRotation;
            poster.transform.localScale = source.localScale;

            // the picture is the textured renderer with the largest face
            Renderer picture = null; float bestArea = 0f;
            // Inactive renderers are included. Renderers without a material or texture are
            // skipped.
            foreach (var r in poster.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterial == null || r.sharedMaterial.mainTexture == null) continue;
                var sz = r.bounds.size;
                // Uses the largest of the three axis-aligned face areas of the world bounds; for
                // example, a size of (1, 1.4, 0.02) gives 1.4.
                float area = Mathf.Max(sz.x * sz.y, Mathf.Max(sz.y * sz.z, sz.x * sz.z));
                // The comparison is strict, so on a tie the first renderer is kept and a zero-area
                // renderer is never chosen.
                if (area > bestArea) { bestArea = area; picture = r; }
            }
            if (picture == null)
            {
                LoggerInstance.Warning("[House] " + b.id + ": the copied poster has no picture to replace.");
                UnityEngine.Object.Destroy(poster);
                return;
            }
            var old = picture.sharedMaterial.mainTexture;
            // Each side is clamped to 256–1024; for example, a 2048x128 texture gives a 1024x256
            // poster.
            int w = Mathf.Clamp(old.width, 256, 1024);
            int h = Mathf.Clamp(old.height, 256, 1024);
            // The photo takes 68% of the poster height; for example, with h = 512 the photo is 348
            // rows tall, which leaves 164 rows for text in ComposeListing.
            // A failed photo or layout takes the copy off the board again; the photo itself is
            // dropped once its pixels are in the poster.
            Texture2D photo = null, tex;
            try { photo = HousePhoto(b, w, Mathf.RoundToInt(h * 0.68f)); tex = ComposeListing(photo, w, h, b.name, Money(b.price)); }
            catch (Exception) { UnityEngine.Object.Destroy(poster); throw; }
            finally { if (photo != null) UnityEngine.Object.Destroy(photo); }
            // Copies the material so that the source poster's shared material keeps its own
            // texture. Only the clone's renderer gets the copy.
            var mat = new Material(picture.sharedMaterial) { name = "CalvotiaListing_" + b.id };
            mat.mainTexture = tex;
            // Also sets _BaseMap for shaders that read the texture from that property instead of
            // mainTexture.
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            // Tiling and offset are reset so that the whole composed texture covers the picture.
            mat.mainTextureScale = Vector2.one;
            mat.mainTextureOffset = Vector2.zero;
            picture.sharedMaterial = mat;
            // Points the game Property at this poster; if the setter fails, the error is ignored.
            try { p.ListingPoster = poster.transform; } catch (Exception) { }
            // HouseListingStep uses this entry to hide and show the poster.
            _listings[b.id] = poster;
            LoggerInstance.Msg($"[House] {b.id}: listing poster on Ray's board ({w}x{h}, copied from '{source.name}', at {poster.transform.localPosition}).");
        }

        // the first gap in the grid the existing posters form, top row first;
        // a new column to the right when the grid is full
        private static Vector3 FreeSlot(List<Vector3> used, Vector3 fallback)
        {
            // Returns the smallest gap between neighbouring sorted values that is larger than
            // 0.05, or 0 when there is none; for example, {0, 0.6, 1.2} gives 0.6.
            float Step(SortedSet<float> v)
            {
                float min = float.MaxValue;
                float prev = float.NaN;
                foreach (var x in v)
                {
                    if (!float.IsNaN(prev) && x - prev > 0.05f) min = Mathf.Min(min, x - prev);
                    prev = x;
                }
                return min != float.MaxValue ? min : 0f;
            }
            // A slot is taken when any used poster lies within 0.05 of it on both x and y.
            bool Free(float x, float y)
            {
                foreach (var u in used)
                    if (Mathf.Abs(u.x - x) < 0.05f && Mathf.Abs(u.y - y) < 0.05f) return false;
                return true;
            }
            // With no posters on the board, the new one takes the source poster's position.
            if (used.Count == 0) return fallback;
            var xs = new SortedSet<float>();
            var ys = new SortedSet<float>();
            foreach (var u in used)
            {
                // Rounds to 0.01 so that nearly equal coordinates merge into one column or row;
                // for example, 0.598 and 0.601 both become 0.6.
                xs.Add(Mathf.Round(u.x * 100f) / 100f);
                ys.Add(Mathf.Round(u.y * 100f) / 100f);
            }
            float stepX = Step(xs);
            var rows = new List<float>(ys);
            // Rows are sorted from highest y to lowest, so the scan starts with the top row.
            rows.Reverse();
            // Scans every pair of known column x and row y. With posters at (0,1), (0.6,1) and
            // (0,0), row 1 is full and row 0 gives (0.6,0). The z value is taken from the first
            // used poster.
            foreach (var y in rows)
                foreach (var x in xs)
                    if (Free(x, y)) return new Vector3(x, y, used[0].z);
            // When the grid is full, the new poster goes one step to the right of the last column,
            // on the top row; for example, (0,1) and (0.6,1) give (1.2,1). It uses 0.6 when no
            // step was found.
            return new Vector3(xs.Max + (stepX > 0f ? stepX : 0.6f), rows[0], used[0].z);
        }

        // renders the house from its photo camera spot into a texture
        private Texture2D HousePhoto(BuildingData b, int w, int h)
        {
            // photoCam is read as six floats: the camera position, then the point it looks at. The
            // inline array is used when photoCam is null.
            var spot = b.realProperty.photoCam ?? new[] { -130.5f, -1.9f, 87.5f, -134.5f, -1.6f, 103f };
            var go = new GameObject("CalvotiaPhotoCam");
            var cam = go.AddComponent<Camera>();
            // The camera is disabled so that it renders only on the explicit Render call below.
            cam.enabled = false;
            go.transform.position = new Vector3(spot[0], spot[1], spot[2]);
            go.transform.LookAt(new Vector3(spot[3], spot[4], spot[5]));
            cam.fieldOfView = 52f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 400f;
            var rt = new RenderTexture(w, h, 24);
            cam.targetTexture = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // The active render texture is saved so it can be restored after the readback.
            var prev = RenderTexture.active;
            try
            {
                cam.Render();
                RenderTexture.active = rt;
                // ReadPixels copies from the active render texture, so rt must be made active
                // first.
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                tex.Apply();
            }
            finally
            {
                // Runs even if rendering throws: it restores the previous target and destroys the
                // temporary render texture and camera object, while the returned texture is kept.
                RenderTexture.active = prev;
                cam.targetTexture = null;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(go);
            }
            return tex;
        }

        // poster layout: framed photo at the top, name and price below it
        private static Texture2D ComposeListing(Texture2D photo, int w, int h, string name, string price)
        {
            // The pixel array is filled row by row from the bottom, as SetPixels32 expects, so a
            // larger y is higher on the poster.
            var px = new Color32[w * h];
            var paper = new Color32(246, 244, 238, 255);
            var blue = new Color32(28, 72, 150, 255);
            var ink = new Color32(35, 35, 40, 255);
            for (int i = 0; i < px.Length; i++) px[i] = paper;
            int ph = photo.height, pw = photo.width;
            // The margin is at least 6 pixels; for example, w = 512 gives 12.
            int margin = Mathf.Max(6, w / 40);
            Color32[] src = (Color32[])photo.GetPixels32();
            // Copies the photo shrunk by two margins on each axis, using nearest-pixel sampling.
            // With pw = 512 and margin 12, target x = 487 reads source x = 487*512/488 = 510.
            for (int y = 0; y < ph - 2 * margin; y++)
            {
                for (int x = 0; x < pw - 2 * margin; x++)
                {
                    int sx = x * pw / (pw - 2 * margin);
                    int sy = y * ph / (ph - 2 * margin);
                    // Places the photo's top row margin pixels below the poster's top edge.
                    int ty = h - margin - (ph - 2 * margin) + y;
                    if (ty >= 0 && ty < h) px[ty * w + margin + x] = src[sy * pw + sx];
                }
            }
            // band is the number of rows below the photo's full height, and the text is laid out
            // in it.
            int band = h - ph;
            // A glyph is 7 rows tall and 6 columns wide. The scale is the smaller of the band
            // limit and the width fit, but at least 2; for example, band 164, w 512, margin 12 and
            // a 10-letter name give min(7, 8) = 7. The price has the same band limit, so the two
            // lines, each band/6 from an edge of the band, never meet.
            int nameScale = Mathf.Max(2, Mathf.Min(band / 22, (w - 2 * margin) / (name.Length * 6 + 1)));
            int priceScale = Mathf.Max(2, Mathf.Min(band / 22, (w - 2 * margin) / (price.Length * 6 + 1)));
            // The name is centred and upper-cased, with its top band/6 below the top of the band;
            // with band 164 and scale 7, y0 = 164 − 27 − 49 = 88.
            DrawText(px, w, h, name.ToUpperInvariant(), (w - name.Length * 6 * nameScale) / 2, band - band / 6 - 7 * nameScale, nameScale, ink);
            // The price sits band/6 rows above the bottom edge, in blue.
            DrawText(px, w, h, price, (w - price.Length * 6 * priceScale) / 2, band / 6, priceScale, blue);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // 5x7 glyphs, first row at the top, 6 columns per character
        private static void DrawText(Color32[] px, int w, int h, string s, int x0, int y0, int scale, Color32 col)
        {
            int cx = x0;
            foreach (var ch in s)
            {
                // Characters that are not in Glyphs leave a blank gap of the same width.
                if (Glyphs.TryGetValue(ch, out var rows))
                {
                    for (int row = 0; row < 7; row++)
                        for (int gx = 0; gx < 5; gx++)
                        {
                            // Each glyph row is a string of five characters, and '1' marks a lit
                            // pixel.
                            if (rows[row][gx] != '1') continue;
                            for (int dy = 0; dy < scale; dy++)
                                for (int dx = 0; dx < scale; dx++)
                                {
                                    int x = cx + gx * scale + dx;
                                    // Row 0 is drawn highest, because y counts upward in the pixel
                                    // array.
                                    int y = y0 + (6 - row) * scale + dy;
                                    // Pixels outside the texture are clipped.
                                    if (x >= 0 && x < w && y >= 0 && y < h) px[y * w + x] = col;
                                }
                        }
                }
                // Advances by 5 glyph columns plus a 1-column gap, times the scale.
                cx += 6 * scale;
            }
        }

        // a property save written under an old name is moved to the building's current name
        // (a backup copy is kept)
        private void FixRenamedSave(BuildingData b)
        {
            try
            {
                // The folder of the currently loaded save; the method returns without changes when
                // there is no LoadManager or the path is empty.
                var lm = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Persistence.LoadManager>();
                var folder = lm != null ? lm.LoadedGameFolderPath : null;
                if (string.IsNullOrEmpty(folder)) return;
                var dir = Path.Combine(folder, "Properties");
                if (!Directory.Exists(dir)) return;
                var target = Path.Combine(dir, b.name + ".json");
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    // Full paths are compared case-insensitively, so the target file itself is
                    // never touched.
                    if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) continue;
                    // Any other JSON file that contains the building's property code in quotes is
                    // handled as this building's save.
                    if (!File.ReadAllText(file).Contains("\"" + b.realProperty.code + "\"")) continue;
                    // The backup overwrites any earlier .calvotia_bak of the same file.
                    File.Copy(file, file + ".calvotia_bak", true);
                    // The first matching file becomes the target. Any later match, or every match
                    // if the target already existed, is deleted after its backup is made.
                    if (!File.Exists(target))
                    {
                        File.Move(file, target);
                        LoggerInstance.Msg($"[House] save file '{Path.GetFileName(file)}' renamed to '{b.name}.json'.");
                    }
                    else
                    {
                        File.Delete(file);
                        LoggerInstance.Msg("[House] old save file '" + Path.GetFileName(file) + "' removed (copy kept as .calvotia_bak).");
                    }
                }
            }
            catch (Exception e)
            {
                // The first I/O error ends the whole loop and is only logged.
                LoggerInstance.Warning("[House] " + b.id + ": renaming the save file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the cached game Property, or makes one through CreateRealProperty the first time
        /// it is asked for.
        /// </summary>
        private Il2CppScheduleOne.Property.Property RealPropertyFor(BuildingData b)
        {
            if (b.realProperty == null) return null;
            if (_realProps.TryGetValue(b.id, out var p) && p != null) return p;
            // After one attempt, a building whose creation threw or returned null gets null until
            // the next scene load.
            if (!_realTried.Add(b.id)) return null;           // try once per building and scene
            try
            {
                p = CreateRealProperty(b);
                if (p != null) _realProps[b.id] = p;
                return p;
            }
            catch (Exception e)
            {
                LoggerInstance.Error($"[House] {b.id}: couldn't make it a game property (the mod's own system is used instead): {e}");
                return null;
            }
        }

        // a stock property lives in the Main scene and is neither a copy, one of ours nor a villa
        private static bool IsStockProperty(Property q)
        {
            try
            {
                // Clones and objects named "Calvotia…" are never counted as stock.
                if (q.gameObject.name.Contains("(Clone)") || q.gameObject.name.StartsWith("Calvotia")) return false;
                var r = q.transform;
                while (r.parent != null) r = r.parent;
                // The scene is read from the root object of the hierarchy, and it must be
                // MainScene.
                return r.gameObject.scene.name == MainScene
                    && !q.gameObject.name.ToLowerInvariant().Contains("villa");
            }
            catch (Exception) { return true; }
        }

        // removes every component whose type comes from outside the game's and its
        // libraries' assemblies
        private int StripModComponents(GameObject go) {
            int removed = 0;
            // Inactive children are included.
            foreach (var c in go.GetComponentsInChildren<Component>(true)) {
                if (c == null) continue;
                string asm;
                // A component whose assembly cannot be read is kept.
                try { asm = c.GetIl2CppType().Assembly.GetName().Name ?? ""; }
                catch (Exception) { continue; }
                bool game = asm == "Assembly-CSharp" || asm.StartsWith("Unity") || asm.StartsWith("FishNet")
                    || asm.StartsWith("Assembly-CSharp") || asm.StartsWith("Il2Cpp") || asm.StartsWith("Pathfinding")
                    || asm.StartsWith("Astar") || asm.StartsWith("VisualDesignCafe") || asm.StartsWith("GameKit")
                    || asm.StartsWith("Corgi") || asm.StartsWith("Amplify") || asm.StartsWith("RootMotion")
                    || asm.StartsWith("sc.") || asm == "mscorlib";
                // Every component from an assembly not on the prefix list is destroyed at once and
                // counted.
                if (!game) { GameObject.DestroyImmediate(c); removed++; }
            }
            return removed;
        }

        // turns a sign about the vertical so that the normal of its largest mesh
        // faces the given yaw
        private void FaceSign(Transform sign, float yaw) {
            MeshFilter best = null; float bestArea = 0f;
            // Picks the mesh with the largest summed face area of its bounds scaled by lossyScale.
            foreach (var mf in sign.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf == null || mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                var sc = Vector3.Scale(b.size, mf.transform.lossyScale);
                float area = Mathf.Abs(sc.x * sc.y) + Mathf.Abs(sc.y * sc.z) + Mathf.Abs(sc.x * sc.z);
                if (area > bestArea) { bestArea = area; best = mf; }
            }
            if (best == null) return;
            var size = Vector3.Scale(best.sharedMesh.bounds.size, best.transform.lossyScale);
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            // The thinnest axis is taken as the face normal; for example, a size of (2, 1, 0.05)
            // gives forward.
            var normal = size.x <= size.y && size.x <= size.z ? Vector3.right
                       : size.y <= size.z ? Vector3.up : Vector3.forward;
            // The normal is flattened onto the ground. A nearly vertical normal leaves the sign as
            // it is.
            var dir = best.transform.TransformDirection(normal); dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            var r = yaw * Mathf.Deg2Rad;
            // Yaw 0 points along +z and yaw 90 along +x.
            var facing = new Vector3(Mathf.Sin(r), 0, Mathf.Cos(r));
            // Either face of the sign may face the street, so the turn is never more than 90
            // degrees.
            if (Vector3.Dot(dir, facing) < 0) dir = -dir;
            var delta = Vector3.SignedAngle(dir, facing, Vector3.up);
            sign.Rotate(Vector3.up, delta, Space.World);
            LoggerInstance.Msg($"[House] for-sale sign turned {delta:F0} deg to face the street.");
        }

        // Ray's property list (DialogueHandler_EstateAgent sells Property objects)
        private void PatchEstateAgent() {
            try {
                var t = typeof(Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent);
                // All three patches share one try block: if one fails, the patches before it stay
                // applied and the ones after it are skipped.
                HarmonyInstance.Patch(
                    AccessTools.Method(t, "ModifyChoiceList"),
                    postfix: new HarmonyMethod(typeof(Core), nameof(EstateChoicesPostfix)));
                HarmonyInstance.Patch(
                    AccessTools.Method(t, "ChoiceCallback"),
                    postfix: new HarmonyMethod(typeof(Core), nameof(EstateChoicePostfix)));
                HarmonyInstance.Patch(
                    AccessTools.Method(t, "DialogueCallback"),
                    prefix: new HarmonyMethod(typeof(Core), nameof(EstateBuyPrefix)),
                    postfix: new HarmonyMethod(typeof(Core), nameof(EstateBuyPostfix)));
                LoggerInstance.Msg("[House] Ray's property list patch applied.");
            }
            catch (Exception e) { LoggerInstance.Warning("[House] Ray's property list patch failed: " + e.Message); }
        }
        
        // before the dialogue callback: record the wallet when one of our houses is selected...
        private static void EstateBuyPrefix(Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent __instance) {
            try {
                // −1 marks "not one of our houses". Balance also returns −1 when there is no
                // MoneyManager, which makes the postfix skip as well.
                _balanceBefore = __instance.selectedProperty != null && _rayProps.Contains(__instance.selectedProperty)
                    ? Balance() : -1f;
            } catch (Exception) { _balanceBefore = -1f; }
        }

        // ...and after it: if the price was taken, the house is the player's
        private static void EstateBuyPostfix(Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent __instance) {
            try {
                if (_balanceBefore < 0f || Instance == null) return;
                var p = __instance.selectedProperty;
                if (p == null || !_rayProps.Contains(p)) return;
                // The amount the dialogue callback took from cash plus online balance.
                float spent = _balanceBefore - Balance();
                // Reset so that a later callback cannot reuse this reading.
                _balanceBefore = -1f;
                // The payment must be at least 99% of the price; for example, a price of 10000
                // needs at least 9900 spent.
                if (spent < p.Price * 0.99f) return;              // not a purchase
                // Finds the building id by reverse lookup in _realProps. An empty id, or a house
                // already owned, stops the method here.
                var id = Instance.IdOfProperty(p);
                if (string.IsNullOrEmpty(id) || Instance.OwnsHouse(id)) return;
                Instance.SetOwned(id);
                try { p.RecieveOwned(); } catch (Exception) { }
                // Takes the property off the game's unowned list; any error is ignored.
                try { Property.UnownedProperties.Remove(p); } catch (Exception) { }
                Instance.LoggerInstance.Msg($"[House] Bought '{p.PropertyName}' from Ray for {Money(spent)}.");
                Instance.Notify(p.PropertyName, "It's yours - the front door is open now");
            } catch (Exception e) { Instance?.LoggerInstance.Warning("[House] Ray's sale: " + e.Message); }
        }

        // picking one of our houses in Ray's list selects its Property and clears the business
        private static void EstateChoicePostfix(Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent __instance, string choiceLabel) {
            try {
                // Matches the label that EstateChoicesPostfix gives our lines, the PropertyCode.
                // If several properties match, the last one is selected.
                foreach (var p in _rayProps)
                    if (p != null && p.PropertyCode == choiceLabel)
                    {
                        __instance.selectedProperty = p;
                        __instance.selectedBusiness = null;
                    }
            } catch (Exception e) { Instance?.LoggerInstance.Warning("[House] Ray's choice: " + e.Message); }
        }

        // our unowned houses are listed next to the stock properties in Ray's list
        private static void EstateChoicesPostfix(string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData> existingChoices) {
            try {
                if (existingChoices == null || _rayProps.Count == 0) return;
                DialogueChoiceData anchor = null; Property anchorProp = null;
                int after = -1;
                // anchor on a line of a stock property: matched by its code as the label
                // (preferred) or by its name in the text; insert after the last such line
                for (int i = 0; i < existingChoices.Count; i++) {
                    // For each line, stops at the first property that is not one of ours and
                    // matches.
                    var dc = existingChoices[i]; if (dc == null) continue;
                    foreach (var p in Property.Properties) {
                        if (p == null || _rayProps.Contains(p)) continue;
                        bool byChoice = string.Equals(dc.ChoiceLabel, p.PropertyCode, StringComparison.OrdinalIgnoreCase);
                        bool byPropName = !string.IsNullOrEmpty(p.PropertyName)
                            && (dc.ChoiceText ?? "").Contains(p.PropertyName);
                        if (byChoice || byPropName) {
                            if (anchor == null || byChoice) { anchor = dc; anchorProp = p; }
                            after = i;
                            break;
                        }
                    }
                }
                if (anchor == null)
                {
                    // Without an anchor, the list's labels and texts are logged once for each
                    // dialogue label.
                    if (existingChoices.Count > 0 && Instance != null && _rayDumpedLabels.Add(dialogueLabel ?? "")) {
                        var sb = new System.Text.StringBuilder();
                        foreach (var dc in existingChoices) if (dc != null) sb.Append($" [{dc.ChoiceLabel} = '{dc.ChoiceText}']");
                        Instance.LoggerInstance.Msg($"[House] Ray's list '{dialogueLabel}' has no property line:{sb}");
                    }
                    return;
                }
                foreach (var p in _rayProps) {
                    // Houses owned in the game or recorded as owned by the mod are not listed.
                    if (p == null || p.IsOwned) continue;
                    if (Instance != null && Instance.OwnsHouse(Instance.IdOfProperty(p))) continue;
                    bool dup = false;
                    foreach (var dc in existingChoices)
                        if (dc != null && dc.ChoiceLabel == p.PropertyCode) dup = true;
                    if (dup) continue;
                    var nc = anchor.GetCopy();
                    nc.ChoiceLabel = p.PropertyCode;
                    // keep the anchor line's wording, swap just the name
                    var txt = anchor.ChoiceText ?? "";
                    // For example, an anchor text "Show me the Bungalow" becomes "Show me the "
                    // plus the new name. Without the anchor's name, the text is just the new name.
                    nc.ChoiceText = txt.Contains(anchorProp.PropertyName) ? txt.Replace(anchorProp.PropertyName, p.PropertyName)
                                    : p.PropertyName;
                    existingChoices.Insert(after + 1, nc);
                    // Moving the insert point after each line keeps our houses in the order of
                    // _rayProps.
                    after++;
                }
            } catch (Exception e) { Instance?.LoggerInstance.Warning("[House] Ray's list: " + e.Message); }
        }

        private static float Balance()
        {
            var mm = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Money.MoneyManager>();
            // Adds the online and cash balances together, and returns −1 when no MoneyManager
            // exists.
            return mm == null ? -1f : mm.onlineBalance + mm.cashBalance;
        }

        private string IdOfProperty(Property p) {
            // Linear reverse lookup that returns the first matching key, or "" when the Property
            // is not one of ours.
            foreach (var kv in _realProps) if (kv.Value == p) return kv.Key;
            return "";
        }
    }
}
