/*
 * Previews route points as copies of an NPC's look, runs a drink shop whose opening depends on its
 * owner being present, saves bought drinks with a drunkenness value to JSON, and provides menu
 * helpers. ShopUpdate is the per-tick driver: it loads the bag once, handles Escape and the
 * delayed menu opening, and every half second clears the owner cache and updates door prompts, the
 * dialogue choice and the hours sign of each active shop. IsOwnerHere is cached per tick, so
 * DoorLocked reads the same answer until the next clear. RouteGhostStep builds one hidden template
 * per NPC name and pools its instances, showing one per visible route point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- shop, bag and ghosts state -------------------------
        private readonly Dictionary<string, GameObject> _ghostTpl = new Dictionary<string, GameObject>();
        private readonly List<GameObject> _ghosts = new List<GameObject>();
        private string _ghostFor;
        private Dictionary<string, int> _bag = new Dictionary<string, int>();
        private bool _bagLoaded, _shopMenu, _bagMenu;
        private float _drunk;
        private DialogueController.DialogueChoice _shopChoice; private DialogueController _shopChoiceOn;
        private InteriorState _shopState;
        private float _shopOpenAt = -1f, _shopNext, _shopDiagNext, _shopMsgUntil; private string _shopMsg = "";
        private readonly Dictionary<string, bool> _shopOpenCache = new Dictionary<string, bool>();
        private readonly HashSet<string> _signFailed = new HashSet<string>();
        private readonly Dictionary<string, List<TextMeshPro>> _signTexts = new Dictionary<string, List<TextMeshPro>>();
        private TMP_FontAsset _signFont;
        private TimeManager _tmCache;
        private PlayerMovement _pmCache; private float _pmFindNext; private int _ppFrame = -1; private Vector3 _ppPos;
        private bool _tpCursorVis; private CursorLockMode _tpCursorLock;

        /// <summary>Builds (once per NPC name, "*" for anyone) an inactive copy of an NPC's
        /// look: baked skinned meshes plus the plain mesh renderers, LOD1-3 left out.</summary>
        private GameObject GhostTemplate(string npcName)
        {
            // Empty or null names become "*", and other names are lowercased, so "Ab" and "ab"
            // share one cache entry.
            string key = string.IsNullOrEmpty(npcName) ? "*" : npcName.ToLowerInvariant();
            GameObject cached;
            // A destroyed template compares equal to null in Unity, so it fails this check and is
            // rebuilt.
            if (_ghostTpl.TryGetValue(key, out cached) && cached != null) return cached;
            NPC src = null;
            foreach (NPC n in _npcList)
            {
                if (n == null) continue;
                string nm = SafeNpcName(n);
                if (nm == null) continue;
                // With "*", the first NPC that has a readable name is used. Otherwise the match
                // ignores case, against npcName as given.
                if (key == "*" || string.Equals(nm, npcName, StringComparison.OrdinalIgnoreCase)) { src = n; break; }
            }
            if (src == null) return null;
            Transform root = src.transform;
            GameObject tpl = new GameObject("CalvotiaNpcGhost_" + key);
            // The template stays inactive and never renders. Only instantiated copies are shown,
            // and RouteGhostStep activates them.
            tpl.SetActive(false);
            int parts = 0;
            try
            {
                // Inactive children are included, so parts that are hidden right now are still
                // copied.
                foreach (SkinnedMeshRenderer sr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sr == null || sr.sharedMesh == null) continue;
                    string rn = sr.name.ToLowerInvariant();
                    // Names are lowercased first, so "LOD1".."LOD3" are skipped too, and only one
                    // detail level is copied.
                    if (rn.Contains("lod1") || rn.Contains("lod2") || rn.Contains("lod3")) continue;
                    Mesh baked = new Mesh();
                    baked.name = "ghost_" + sr.name;
                    // BakeMesh freezes the current pose into a static mesh with scale applied to
                    // the vertices. That is why this part passes useScale false, so the scale is
                    // not applied twice.
                    sr.BakeMesh(baked, true);
                    AddGhostPart(tpl, root, sr.transform, baked, sr.sharedMaterials, false);
                    parts++;
                }
                foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    string rn = mr.name.ToLowerInvariant();
                    if (rn.Contains("lod1") || rn.Contains("lod2") || rn.Contains("lod3")) continue;
                    // A renderer is skipped only when it is both inactive in the hierarchy and
                    // disabled. Either one alone keeps it.
                    if (!mr.gameObject.activeInHierarchy && !mr.enabled) continue;
                    // Plain meshes are referenced, not baked, so their scale comes from lossyScale
                    // in AddGhostPart.
                    AddGhostPart(tpl, root, mr.transform, mf.sharedMesh, mr.sharedMaterials, true);
                    parts++;
                }
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[Routes] Couldn't copy the look of " + npcName + ": " + e.Message);
            }
            // If nothing was copied, the template is destroyed and left out of the cache, so the
            // next call tries again. If an exception came part way through, the parts copied so
            // far are kept and cached.
            if (parts == 0)
            {
                UnityEngine.Object.Destroy(tpl);
                return null;
            }
            _ghostTpl[key] = tpl;
            // For "*" the log shows the name of the NPC that was actually copied.
            LoggerInstance.Msg($"[Routes] Preview of {(key == "*" ? SafeNpcName(src) : npcName)}: {parts} parts.");
            return tpl;
        }

        private static void AddGhostPart(GameObject g, Transform root, Transform part, Mesh mesh, Il2CppReferenceArray<Material> mats, bool useScale)
        {
            GameObject obj = new GameObject(part.name);
            obj.transform.SetParent(g.transform, false);
            // The inverse root rotation turns the world offset into root-aligned axes, so the
            // layout holds when the copy is later rotated. Root scale is not undone.
            obj.transform.localPosition = Quaternion.Inverse(root.rotation) * (part.position - root.position);
            obj.transform.localRotation = Quaternion.Inverse(root.rotation) * part.rotation;
            // lossyScale becomes the local scale under the unscaled template. Baked parts get one,
            // since their scale is already in the mesh.
            obj.transform.localScale = useScale ? part.lossyScale : Vector3.one;
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = obj.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            // Preview parts cast no shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void RouteGhostStep()
        {
            // Any missing precondition hides both pools, the route preview and the timeline
            // preview.
            if (!_build || _bst == null || _tool != Tool.Route || _bst.ShellT == null)
            {
                HideGhosts(); HideSimGhosts(); return;
            }
            // In timeline mode SimGhostStep takes over, and the route preview copies are not
            // touched this step.
            if (_tlOn) { SimGhostStep(); return; }
            HideSimGhosts();
            // A null route NPC becomes "", which GhostTemplate treats as "*" (any NPC).
            string who = _routeNpc ?? "";
            // When the chosen NPC changes, the pooled copies carry the old look and are destroyed.
            // Templates stay cached.
            if (_ghostFor != who)
            {
                HideGhosts();
                foreach (GameObject g in _ghosts) if (g != null) UnityEngine.Object.Destroy(g);
                _ghosts.Clear();
                _ghostFor = who;
            }
            GameObject tpl = GhostTemplate(who);
            if (tpl == null) { HideGhosts(); return; }
            List<PointData> l = EditsFor(_bst.Id).points;
            int used = 0;
            for (int i = 0; i < l.Count; i++)
            {
                if (!PointVisible(l[i])) continue;
                // The pool grows only when there are more visible points than existing copies.
                if (used >= _ghosts.Count)
                {
                    GameObject g = UnityEngine.Object.Instantiate(tpl);
                    g.name = "CalvotiaNpcGhost";
                    _ghosts.Add(g);
                }
                GameObject obj = _ghosts[used++];
                if (!obj.activeSelf) obj.SetActive(true);
                obj.transform.position = PointWorld(l[i]);
                // Point yaw is taken relative to the shell rotation, so previews turn with the
                // building.
                obj.transform.rotation = _bst.ShellT.rotation * Quaternion.Euler(0f, l[i].yaw, 0f);
            }
            // Copies beyond the visible count are hidden, not destroyed, and reused next time.
            for (int i = used; i < _ghosts.Count; i++)
                if (_ghosts[i] != null && _ghosts[i].activeSelf) _ghosts[i].SetActive(false);
        }

        /// <summary>Ghosts are pooled: hidden, not destroyed.</summary>
        private void HideGhosts()
        {
            foreach (GameObject g in _ghosts)
                if (g != null && g.activeSelf) g.SetActive(false);
        }

        private string BagPath
        {
            // Stored under the MelonLoader Mods directory, in DataFolder.
            get { return Path.Combine(MelonLoader.Utils.MelonEnvironment.ModsDirectory, DataFolder, "bebidas.json"); }
        }

        private void LoadBag()
        {
            // The flag is set before reading, so a bad file is tried once rather than every tick.
            // On failure _bag keeps its prior contents.
            if (_bagLoaded) return;
            _bagLoaded = true;
            try
            {
                if (File.Exists(BagPath))
                {
                    Dictionary<string, int> loaded = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(BagPath));
                    // A file that deserializes to null (JSON "null") leaves the current bag in
                    // place.
                    if (loaded != null) _bag = loaded;
                }
                // SaveBag writes the drunkenness value into the same dictionary. It is restored
                // into _drunk and removed here so the bag holds only drink counts.
                if (_bag.TryGetValue("_borrachera_x100", out int drunk100)) _drunk = drunk100 / 100f;
                _bag.Remove("_borrachera_x100");
            }
            catch (Exception e) { LoggerInstance.Warning("[Shop] Couldn't read bebidas.json: " + e.Message); }
        }

        private void SaveBag()
        {
            try
            {
                // A copy takes the extra key so _bag itself stays drinks only. _drunk is scaled by
                // 100 and rounded, e.g. 3.217 becomes 322.
                Dictionary<string, int> data = new Dictionary<string, int>(_bag) { ["_borrachera_x100"] = Mathf.RoundToInt(_drunk * 100f) };
                File.WriteAllText(BagPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { LoggerInstance.Warning("[Shop] Couldn't save bebidas.json: " + e.Message); }
        }

        private int Count(string id)
        {
            int n;
            // Unknown ids count as 0.
            return _bag.TryGetValue(id, out n) ? n : 0;
        }

        /// <summary>Current game time in minutes since midnight, -1 if unknown.</summary>
        private int GameMinutes()
        {
            try
            {
                // The TimeManager lookup is cached. While none is found it stays null and is
                // searched again on the next call.
                if (_tmCache == null) _tmCache = UnityEngine.Object.FindObjectOfType<TimeManager>();
                TimeManager tm = _tmCache;
                if (tm == null) return -1;
                int t = tm.CurrentTime;
                // CurrentTime is read as HHMM: 1430 becomes 14*60+30 = 870.
                return t / 100 * 60 + t % 100;
            }
            catch (Exception) { return -1; }
        }

        private void ShopUpdate()
        {
            // After the first call LoadBag returns at once.
            LoadBag();
            // Escape closes both menus together.
            if ((_shopMenu || _bagMenu) && Input.GetKeyDown(KeyCode.Escape)) { SetShopMenu(false); SetBagMenu(false); }
            // _shopOpenAt is set by the dialogue choice. It is reset to -1 before opening so the
            // menu opens once.
            if (_shopOpenAt > 0f && Time.time >= _shopOpenAt) { _shopOpenAt = -1f; OpenLiquorShop(); }
            // The value never goes below zero.
            if (_drunk > 0f) _drunk = Mathf.Max(0f, _drunk - Time.deltaTime / 240f);   // ~40 min from 10
            // Everything below runs at most every half second. HookOwnerDialogue can push
            // _shopNext further out.
            if (Time.time < _shopNext) return;
            _shopNext = Time.time + 0.5f;
            // The cache must be cleared here, or IsOwnerHere would keep returning the first answer
            // for good.
            _shopOpenCache.Clear();                        // fresh evaluation per half-second
            foreach (InteriorState st in _states.Values)
            {
                // Only active interiors that have a shop owner are handled.
                if (string.IsNullOrEmpty(st.ShopOwner) || !st.Active) continue;
                bool ownerHome = IsOwnerHere(st);
                bool inside = InsideShell(st, PlayerPos());
                foreach (DoorRt d in st.Doors)
                {
                    if (d.Io == null) continue;
                    // "Closed" is shown only when the owner is away, the player is outside and the
                    // door is shut. A player inside always gets Open/Close.
                    if (!ownerHome && !inside && !d.IsOpen) d.Io.SetMessage("Closed" + NextOpenText(st));
                    else d.Io.SetMessage(d.IsOpen ? "Close" : "Open");
                    // A door left open while the owner is away and the player is outside is
                    // closed, but not before Time.time passes d.NpcUntil.
                    if (!ownerHome && d.IsOpen && !inside && Time.time > d.NpcUntil) SetDoorTarget(d, false);
                }
                // OwnerOnly shops get no buy choice and no sign.
                if (st.OwnerOnly) continue;
                // The owner being present is passed on as the open flag.
                HookOwnerDialogue(st, ownerHome);
                EnsureHoursSign(st);
            }
        }

        /// <summary>Adds a buy choice to the shop owner's dialogue and keeps it enabled only
        /// while the shop is open.</summary>
        private void HookOwnerDialogue(InteriorState st, bool open)
        {
            try
            {
                // One choice and one controller are kept for the whole mod. Once made, every call
                // only sets Enabled from the shop it is given.
                if (_shopChoice == null || _shopChoiceOn == null)
                {
                    NPC owner = null;
                    foreach (NPC n in _npcList)
                        if (string.Equals(SafeNpcName(n), st.ShopOwner, StringComparison.OrdinalIgnoreCase)) { owner = n; break; }
                    // If the owner isn't loaded yet, nothing happens and the next tick tries
                    // again.
                    if (owner == null) return;
                    DialogueController dc = owner.GetComponentInChildren<DialogueController>(true);
                    if (dc == null) { LoggerInstance.Warning("[Shop] " + st.ShopOwner + " has no dialogue."); _shopChoiceOn = null; return; }
                    var ch = new Il2CppScheduleOne.Dialogue.DialogueController.DialogueChoice();
                    ch.ChoiceText = "I'd like to buy some alcohol";
                    ch.Enabled = open;
                    ch.onChoosen = new UnityEngine.Events.UnityEvent();
                    // The listener captures st, so the menu opens for the shop whose owner
                    // received the choice.
                    ch.onChoosen.AddListener((UnityEngine.Events.UnityAction)new Action(delegate
                    {
                        _shopState = st;
                        _shopOpenAt = Time.time + 0.35f;   // let the dialogue finish closing first
                    }));
                    dc.AddDialogueChoice(ch, 10);
                    _shopChoice = ch;
                    _shopChoiceOn = dc;
                    LoggerInstance.Msg("[Shop] Buy option added to " + st.ShopOwner + "'s dialogue.");
                }
                // Refreshed every tick, so the choice greys out as soon as the owner leaves.
                _shopChoice.Enabled = open;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[Shop] Couldn't add the dialogue option: " + e.Message);
                _shopChoiceOn = null;
                _shopChoice = null;
                // This assignment overrides the half-second step set in ShopUpdate, so door
                // prompts also wait these 10 s.
                _shopNext = Time.time + 10f;   // and don't retry this frantically
            }
        }
        /// <summary>A window is [start, start+dur) in daily minutes, wrapping past midnight.</summary>
        private static bool InWindow(int now, int start, int dur) { return ((now - start) % 1440 + 1440) % 1440 < dur; }

        /// <summary>The owner's name, exactly or followed by a surname.</summary>
        private static bool IsOwnerName(string npc, string owner)
        {
            // Empty names never match.
            if (string.IsNullOrEmpty(npc) || string.IsNullOrEmpty(owner)) return false;
            // Owner "Ab" matches "ab" and "Ab Cd", but not "Abc", because a space must follow.
            return string.Equals(npc, owner, StringComparison.OrdinalIgnoreCase) || npc.StartsWith(owner + " ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stock NPCEvent_StayInBuilding windows of the shop's owner for this shop,
        /// as (start minute, duration).</summary>
        private List<(int start, int dur)> OwnerHours(InteriorState st)
        {
            List<(int, int)> list = new List<(int, int)>();
            foreach (NPCEvent_StayInBuilding e in StayEvents())
            {
                try
                {
                    if (e == null || e.npc == null) continue;
                    // Events whose GameObject is inactive are ignored.
                    if (!e.gameObject.activeSelf) continue;
                    if (!IsOwnerName(SafeNpcName(e.npc), st.ShopOwner)) continue;
                    // EventMatches decides whether the event belongs to this shop.
                    if (!EventMatches(st, e)) continue;
                    int start = e.StartTime;
                    int dur = e.Duration;
                    // StartTime is HHMM (900 becomes 540). Duration is passed on unchanged and
                    // compared as minutes by InWindow.
                    list.Add((start / 100 * 60 + start % 100, dur));
                }
                catch (Exception) { }
            }
            return list;
        }

        /// <summary>Is the shop's owner in the shop right now: one of our NPCs of this house
        /// is the owner, or a stock stay window covers the current time. Cached per tick.</summary>
        private bool IsOwnerHere(InteriorState st)
        {
            // A building with no shop owner is always open.
            if (string.IsNullOrEmpty(st.ShopOwner)) return true;
            bool cached;
            // Reuses the answer from the current half-second tick, keyed by shop id.
            if (_shopOpenCache.TryGetValue(st.Id, out cached)) return cached;
            bool open = false;
            try
            {
                // Any mod-controlled NPC in this house whose name matches the owner counts as
                // present, whatever the time.
                foreach (NpcCtl c in _npcs.Values)
                    if (ReferenceEquals(c.St, st) && IsOwnerName(SafeNpcName(c.Npc), st.ShopOwner)) { open = true; break; }
                if (!open)
                {
                    int now = GameMinutes();
                    List<(int start, int dur)> windows = OwnerHours(st);
                    foreach ((int start, int dur) h in windows)
                    {
                        // With no known time (now -1), no window matches, so only the NPC check
                        // above can open the shop.
                        if (now >= 0 && InWindow(now, h.start, h.dur)) { open = true; break; }
                    }
                    // The diagnostic is logged at most once per 60 s, with one timer shared by all
                    // shops.
                    if (!open && Time.time >= _shopDiagNext)
                    {
                        _shopDiagNext = Time.time + 60f;
                        System.Text.StringBuilder hours = new System.Text.StringBuilder();
                        foreach ((int start, int dur) h in windows) hours.Append($"{h.start / 60}:{h.start % 60:00}+{h.dur}min ");
                        LoggerInstance.Msg($"[Shop] {st.Id} closed: time {(now >= 0 ? $"{now / 60}:{now % 60:00}" : "?")}, schedule of {st.ShopOwner}: {(windows.Count > 0 ? hours.ToString() : "NOT FOUND")}");
                    }
                }
            }
            catch (Exception) { }
            // An exception leaves open false, and that result is cached for the tick.
            _shopOpenCache[st.Id] = open;
            return open;
        }

        /// <summary>When the next stay window starts, as text for the closed message.</summary>
        private string NextOpenText(InteriorState st)
        {
            int now = GameMinutes();
            List<(int start, int dur)> windows = OwnerHours(st);
            int best = int.MaxValue, at = -1;
            foreach ((int start, int dur) h in windows)
            {
                // Minutes forward from now, wrapping the day. At now 1380, a start of 540 is 600
                // away and 1200 is 1260 away, so 540 wins. Ties keep the first.
                int away = ((h.start - now) % 1440 + 1440) % 1440;
                if (away < best) { best = away; at = h.start; }
            }
            // Uses 24-hour H:MM, unlike the sign's am/pm. It is empty when no windows are found.
            return at >= 0 ? $" (opens at {at / 60}:{at % 60:00})" : "";
        }

        private Vector3 PlayerPos()
        {
            // Computed once per frame. Later calls in the same frame reuse it.
            if (_ppFrame == Time.frameCount) return _ppPos;
            _ppFrame = Time.frameCount;
            try
            {
                // While no PlayerMovement is found, the search runs at most every 2 s of unscaled
                // time.
                if (_pmCache == null && Time.unscaledTime >= _pmFindNext)
                {
                    _pmFindNext = Time.unscaledTime + 2f;
                    _pmCache = UnityEngine.Object.FindObjectOfType<PlayerMovement>();
                }
                if (_pmCache != null) { _ppPos = _pmCache.transform.position; return _ppPos; }
            }
            catch (Exception) { _pmCache = null; }
            // Falls back to the main camera, then to the origin.
            _ppPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            return _ppPos;
        }

        private static bool InsideShell(InteriorState st, Vector3 p)
        {
            if (st.ShellT == null) return false;
            // In shell local space HX and HZ are compared with absolute x and z, so they act as
            // half widths. The margin is 0.1 sideways and 0.5 vertically.
            Vector3 l = st.ShellT.InverseTransformPoint(p);
            return Mathf.Abs(l.x) < st.HX + 0.1f && Mathf.Abs(l.z) < st.HZ + 0.1f && l.y > st.YMin - 0.5f && l.y < st.YMax + 0.5f;
        }

        private bool DoorLocked(DoorRt d)
        {
            InteriorState st = d.Owner;
            // The house lock is checked first and wins over shop rules.
            if (HouseDoorLocked(d)) return true;
            // Non-shop doors and doors already open are never shop-locked.
            if (st == null || string.IsNullOrEmpty(st.ShopOwner) || d.IsOpen) return false;
            // A player inside can always open the door to leave.
            if (InsideShell(st, PlayerPos())) return false;
            return !IsOwnerHere(st);
        }

        private static string Ampm(int min)
        {
            // Wraps any value into one day: 1500 becomes 60, giving "1:00am". 780 gives "1:00pm",
            // 0 gives "12:00am" and 720 gives "12:00pm".
            min = (min % 1440 + 1440) % 1440;
            int h = min / 60, m = min % 60;
            string half = h < 12 ? "am" : "pm";
            int h12 = h % 12 == 0 ? 12 : h % 12;
            return $"{h12}:{m:00}{half}";
        }

        private Material SignMat(Color c)
        {
            // A copy of LitBase is tinted. Returns null without it, and the plate then keeps its
            // default material.
            Material m = LitBase();
            if (m == null) return null;
            Material x = new Material(m);
            // Both the _BaseColor and _Color names are set and textures are cleared, so the colour
            // is flat whichever shader is in use.
            if (x.HasProperty("_BaseColor")) x.SetColor("_BaseColor", c);
            if (x.HasProperty("_Color")) x.SetColor("_Color", c);
            if (x.HasProperty("_BaseMap")) x.SetTexture("_BaseMap", null);
            if (x.HasProperty("_MainTex")) x.SetTexture("_MainTex", null);
            if (x.HasProperty("_Smoothness")) x.SetFloat("_Smoothness", 0.3f);
            return x;
        }

        /// <summary>An opening-hours sign on the first door's glass pane: two plates and a
        /// text. Once placed, only its text is updated.</summary>
        private void EnsureHoursSign(InteriorState st)
        {
            // Shops whose sign threw once are not tried again in this scene.
            if (_signFailed.Contains(st.Id)) return;
            try
            {
                List<(int start, int dur)> windows = OwnerHours(st);
                // Only the first window is shown: start 540, dur 600 gives "9:00am-7:00pm".
                string txt = windows.Count > 0 ? Ampm(windows[0].start) + "-" + Ampm(windows[0].start + windows[0].dur) : "closed";
                // Once a sign exists only its text changes. A destroyed first text fails this
                // check and the sign is rebuilt.
                if (_signTexts.TryGetValue(st.Id, out List<TextMeshPro> have) && have.Count > 0 && have[0] != null)
                {
                    foreach (TextMeshPro tm in have) if (tm != null && tm.text != txt) tm.text = txt;
                    return;
                }
                // Without a pivot or a "GlassLeaf" child it returns without marking failure, so it
                // is retried next tick.
                if (st.Doors.Count == 0 || st.Doors[0].Pivot == null) return;
                Transform pivot = st.Doors[0].Pivot;
                Transform glass = pivot.Find("GlassLeaf");
                if (glass == null) return;
                if (_signFont == null)
                {
                    // The first font with "bold" or "montserrat" in its name wins. Otherwise the
                    // last non-null font scanned is kept.
                    foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    {
                        if (f == null) continue; _signFont = f;
                        if (f.name.ToLowerInvariant().Contains("bold") || f.name.ToLowerInvariant().Contains("montserrat")) break;
                    }
                }
                // Sits on the glass pane (RailTop top edge, StileFree edge), so it moves with the door.
                float edgeX = 0.9f, topY = 2.05f;
                Transform free = glass.Find("StileFree"), top = glass.Find("RailTop");
                // The edges are found from local position plus half scale. The 0.9 and 2.05
                // defaults apply when the parts are missing.
                if (free != null) edgeX = free.localPosition.x + free.localScale.x * 0.5f;
                if (top != null) topY = top.localPosition.y + top.localScale.y * 0.5f;
                Material border = SignMat(new Color(0.75f, 0.78f, 0.82f, 1f)), face = SignMat(new Color(0.16f, 0.27f, 0.42f, 1f));
                var texts = new List<TextMeshPro>();
                // Faces whichever side of the glass looks outward.
                DoorRt door = st.Doors[0];
                // The door's base rotation is applied to the glass forward axis and compared with
                // door.Out, giving +1 or -1 for the outward side.
                float s = Vector3.Dot(door.BaseRot * (glass.localRotation * Vector3.forward), door.Out) >= 0f ? 1f : -1f;
                // A single side is built.
                foreach (float side in new[] { s })
                {
                    GameObject root = new GameObject("HoursSign");
                    void Plate(string nm, Material mat, float scaleX, float scaleY, float dz)
                    {
                        GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad); q.name = nm;
                        // The collider is removed so the sign doesn't block the door or the
                        // player.
                        Collider cc = q.GetComponent<Collider>(); if (cc != null) UnityEngine.Object.Destroy(cc);
                        q.transform.SetParent(root.transform, false);
                        // dz offsets along local z, and the root's +z points back toward the
                        // glass. So the border at +0.002 sits behind the face, and the text at
                        // -0.002 sits in front.
                        q.transform.localPosition = new Vector3(0f, 0f, dz);
                        q.transform.localScale = new Vector3(scaleX, scaleY, 1f);
                        if (mat != null) q.GetComponent<MeshRenderer>().sharedMaterial = mat;
                    }
                    root.transform.SetParent(glass, false);
                    // Placed at fractions of the pane's edge and top, 0.032 off the glass on the
                    // outward side. As a child of the glass it moves with the door.
                    root.transform.localPosition = new Vector3((edgeX) * 0.62f, topY * 0.66f, side * 0.032f);
                    root.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, 0f, -side), Vector3.up);
                    Plate("Border", border, 0.36f, 0.13f, 0.002f);
                    Plate("Face", face, 0.33f, 0.10f, 0.0f);
                    GameObject go = new GameObject("Text");
                    go.transform.SetParent(root.transform, false);
                    go.transform.localPosition = new Vector3(0f, 0f, -0.002f);
                    TextMeshPro tm = go.AddComponent<TextMeshPro>();
                    if (_signFont != null) tm.font = _signFont;
                    // The text box (0.30 by 0.08) fits inside the face plate (0.33 by 0.10). Auto
                    // sizing scales the text between 0.05 and 2 to fill it.
                    tm.rectTransform.sizeDelta = new Vector2(0.30f, 0.08f);
                    tm.enableAutoSizing = true; tm.fontSizeMin = 0.05f; tm.fontSizeMax = 2f;
                    tm.alignment = TextAlignmentOptions.Center;
                    tm.color = Color.white; tm.fontStyle = FontStyles.Bold;
                    tm.text = txt;
                    try
                    {
                        Material mfm = tm.fontMaterial;
                        // Culling back faces hides the text when it is seen from behind the pane.
                        if (mfm != null && mfm.HasProperty("_CullMode")) mfm.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Back);
                    }
                    catch (Exception) { }
                    texts.Add(tm);
                }
                // Stored so later calls only update the text.
                _signTexts[st.Id] = texts;
                LoggerInstance.Msg("[Shop] Opening-hours sign on the door of " + st.Id + ": " + txt);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[Shop] Couldn't place the sign: " + e.Message);
                // Marked failed, so a sign that throws is not rebuilt every tick.
                _signFailed.Add(st.Id);
            }
        }

        // ===================== MENU UI =====================

        private Texture DrinkThumb(Drink dk)
        {
            // Only custom catalog entries with a matching name and a ready thumbnail give an
            // image. Anything else gives null.
            if (dk.Model == null) return null;
            foreach (CatEntry e in _catalog) if (e.Custom && e.Name == dk.Model && e.ThumbReady) return e.Thumb;
            return null;
        }

        /// <summary>The current cash balance, read only.</summary>
        private float Cash()
        {
            try
            {
                // Looked up on every call. A missing manager or an error shows as 0.
                MoneyManager mm = UnityEngine.Object.FindObjectOfType<MoneyManager>();
                return mm != null ? mm.cashBalance : 0f;
            }
            catch (Exception) { return 0f; }
        }

        /// <summary>Takes the price from the cash balance; false if it doesn't cover it.</summary>
        private bool Pay(int price)
        {
            try
            {
                MoneyManager mm = UnityEngine.Object.FindObjectOfType<MoneyManager>();
                // Fails without charging when the manager is missing or the balance is below the
                // price.
                if (mm == null || mm.cashBalance < price) return false;
                mm.ChangeCashBalance(-price, true, true);
                return true;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[Shop] Couldn't charge: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The message is shown by MenuPanel for 3 s of unscaled time.
        /// </summary>
        private void Msg(string s) { _shopMsg = s; _shopMsgUntil = Time.unscaledTime + 3f; }

        /// <summary>The shop panel: title bar with the cash balance and a close button,
        /// the current message at the bottom.</summary>
        private Rect MenuPanel(string title, out float y, out bool closed)
        {
            // The height grows 58 px per drink plus 110: 4 drinks give 342 px, centred on screen.
            float pw = 520f, ph = 110f + Drinks.Length * 58f;
            Rect r = new Rect((Screen.width - pw) * 0.5f, (Screen.height - ph) * 0.5f, pw, ph);
            // A dark overlay covers the whole screen behind the panel.
            Box(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.45f));
            Box(r, CBg);
            Box(new Rect(r.x, r.y, pw, 44f), CBar);
            Label(new Rect(r.x + 16f, r.y, pw - 200f, 44f), title, CAccent, 16f, TextAlignmentOptions.Left, true);
            Label(new Rect(r.xMax - 190f, r.y, 180f, 44f), $"${Cash():0}", new Color(0.45f, 0.9f, 0.45f, 1f), 15f, TextAlignmentOptions.Right, true);
            // closed is true only on the call in which X is clicked.
            closed = Btn(new Rect(r.xMax - 44f, r.y + 6f, 32f, 32f), "X", false, 13f, true);
            // The first row starts 10 px below the 44 px title bar.
            y = r.y + 54f;
            if (Time.unscaledTime < _shopMsgUntil) Label(new Rect(r.x, r.yMax - 30f, pw, 24f), _shopMsg, CText, 12f, TextAlignmentOptions.Center, false);
            return r;
        }

        private void SetShopMenu(bool on) { SetMenuState(ref _shopMenu, on); }
        private void SetBagMenu(bool on) { SetMenuState(ref _bagMenu, on); }
        private void SetMenuState(ref bool flag, bool on)
        {
            // Does nothing when the state doesn't change.
            if (flag == on) return;
            bool any = _shopMenu || _bagMenu || _tpMenu;
            flag = on;
            bool now = _shopMenu || _bagMenu || _tpMenu;
            // The cursor state is saved and the player frozen only when the first of the menus,
            // the teleport menu included, opens. Switching while one is open changes neither.
            if (!any && now) { _tpCursorVis = Cursor.visible; _tpCursorLock = Cursor.lockState; Cursor.visible = true; Cursor.lockState = CursorLockMode.None; FreezePlayer(); }
            else if (any && !now) { RestorePlayer(); Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked; }
        }

        /// <summary>Opens the store menu for _shopState once the bag is loaded; a shop whose owner isn't
        /// in only says when it opens.</summary>
        private void OpenLiquorShop()
        {
            LoadBag();
            if (_shopState != null && !IsOwnerHere(_shopState)) { Notify("Closed", NextOpenText(_shopState)); return; }
            SetBagMenu(false);
            SetShopMenu(true);
        }
    }
}
