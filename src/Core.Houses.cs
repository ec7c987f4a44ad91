/*
 * Adds purchasable houses whose built doors and a light switch are driven by copies of a game
 * interaction object, with the purchase offered through the realty NPC's dialogue. HousingUpdate
 * runs every frame and is the hub. It runs a delayed purchase, keeps one dialogue choice per
 * priced building, and rewrites door prompts from ownership. Ownership is the union of the game's
 * own flag and a JSON file keyed by the loaded save folder, and BuyHouse writes both. ItemsUpdate
 * separately retries custom bottle registration until it succeeds, then builds icons and checks
 * the shop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction.Targeting;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>A door of a building without a game door: sill (x, z), along "x" or "z", size, outward side.</summary>
        public class FreeDoorData
        {
            public float x { get; set; }
            public float z { get; set; }
            public string axis { get; set; }
            public float width { get; set; } = 1f;
            public float height { get; set; } = 2.1f;
            public float[] outDir { get; set; }
            public bool locked { get; set; }
        }

        // ------------------------- housing and items state -------------------------
        Dictionary<string, List<string>> _owned;
        readonly HashSet<string> _ownSynced = new HashSet<string>();
        readonly Dictionary<string, bool> _lightsOn = new Dictionary<string, bool>();
        float _housingNext, _houseBuyAt = -1f; BuildingData _houseToBuy;
        DialogueController _rayDc;
        readonly Dictionary<string, DialogueController.DialogueChoice> _houseChoices = new Dictionary<string, DialogueController.DialogueChoice>();
        bool _propsDumped;
        GameObject _ioTpl;
        Material _woodDoor;
        bool _itemsReady, _itemsTried, _iconsDone; float _itemsNext, _giveEmptyBottleAt = -1f;
        StorableItemDefinition _emptyBottleDef;

        /// <summary>
        /// One file holds ownership for every save slot; LoadOwned reads it once and SetOwned
        /// rewrites it whole.
        /// </summary>
        private static string OwnedFile => Path.Combine(MelonEnvironment.ModsDirectory, DataFolder, "owned.json");

        /// <summary>
        /// Builds a decorative plate plus a copied interaction trigger at the switch position.
        /// Clicking toggles every Light and emissive material under the objects in st.User. Needs
        /// at least four numbers in lightSwitch, which P3 and Yaw read.
        /// </summary>
        private void BuildLightSwitch(BuildingData b, InteriorState st)
        {
            if (b.lightSwitch == null || b.lightSwitch.Length < 4) return;
            var tpl = DoorIntObjTemplate();
            var pos = P3(b.lightSwitch);
            var rot = Yaw(b.lightSwitch);
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cube); plate.name = "CalvotiaLightSwitch";
            // The plate is visual only; its collider is removed so the 0.3 m trigger of the copied
            // interaction object gets the clicks.
            UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
            plate.transform.SetParent(st.ShellT, true);
            plate.transform.SetPositionAndRotation(pos, rot);
            plate.transform.localScale = new Vector3(0.08f, 0.12f, 0.015f);
            var mr = plate.GetComponent<MeshRenderer>();
            // With no lit base material the plate keeps its own.
            var woodBase = WoodDoorMat();
            if (woodBase != null) { var plateMat = new Material(woodBase); plateMat.name = "CalvotiaPlate"; mr.sharedMaterial = plateMat; }
            // Without a door interaction template the plate stays as decoration and the switch
            // does nothing.
            if (tpl == null) return;

            var io = UnityEngine.Object.Instantiate(tpl);
            io.name = "IntObj_LightSwitch"; io.SetActive(true); io.transform.SetParent(st.ShellT, true);
            io.transform.SetPositionAndRotation(pos, rot);
            io.transform.localScale = Vector3.one;
            var bcol = io.GetComponent<BoxCollider>();
            if (bcol != null) { bcol.center = Vector3.zero; bcol.size = new Vector3(0.3f, 0.3f, 0.3f); bcol.isTrigger = true; }
            var iot = io.GetComponent<InteractableObject>();
            if (iot == null) return;
            // Lights start on, matching the initial "Turn lights off" prompt.
            _lightsOn[b.id] = true;
            // The copied template still carries the source object's listeners; clearing them keeps
            // a click from also running the original behaviour.
            iot.onHovered.RemoveAllListeners(); iot.onInteractStart.RemoveAllListeners();
            iot.SetInteractableState(InteractableObject.EInteractableState.Default);
            iot.SetMessage("Turn lights off");
            iot.onInteractStart.AddListener((UnityEngine.Events.UnityAction)new Action(() =>
            {
                // Flips the stored state, and a missing key counts as off. Example: stored true
                // gives on = false, so lights switch off and the prompt becomes "Turn lights on".
                bool on = !(_lightsOn.TryGetValue(b.id, out var was) && was);
                _lightsOn[b.id] = on;
                foreach (var o in st.User)
                {
                    if (o == null) continue;
                    foreach (var l in o.GetComponentsInChildren<Light>(true)) l.enabled = on;
                    foreach (var r in o.GetComponentsInChildren<MeshRenderer>(true))
                        foreach (var m in r.materials)
                        {
                            // Only materials whose name contains "emit" and that expose
                            // _EmissionColor are toggled; others keep their look.
                            if (m == null || !m.name.Contains("emit") || !m.HasProperty("_EmissionColor")) continue;
                            if (on) m.EnableKeyword("_EMISSION"); else m.DisableKeyword("_EMISSION");
                        }
                }
                iot.SetMessage(on ? "Turn lights off" : "Turn lights on");
            }));
        }

        /// <summary>
        /// Uses the loaded save's folder path as the per-slot key. It falls back to "default" when
        /// no LoadManager, no path or an exception, so those cases all share one list.
        /// </summary>
        private string SaveSlotKey()
        {
            try { var lm = UnityEngine.Object.FindObjectOfType<LoadManager>(); string p = lm?.LoadedGameFolderPath; return string.IsNullOrEmpty(p) ? "default" : p; } catch (Exception) { return "default"; }
        }
        private void LoadOwned()
        {
            // Runs only once; later calls reuse the in-memory dictionary. A missing, unreadable or
            // "null" file leaves an empty dictionary.
            if (_owned != null) return; _owned = new Dictionary<string, List<string>>();
            try { if (File.Exists(OwnedFile)) _owned = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(OwnedFile)) ?? _owned; }
            catch (Exception e) { LoggerInstance.Warning("[House] Couldn't read owned.json: " + e.Message); }
        }
        /// <summary>
        /// True if the game already marks the property owned; otherwise the id must be in the
        /// current slot's list.
        /// </summary>
        private bool OwnsHouse(string id)
        {
            if (GameOwns(id)) return true;
            LoadOwned(); return _owned.TryGetValue(SaveSlotKey(), out var l) && l.Contains(id);
        }
        private void SetOwned(string id)
        {
            // Adds the id to the current slot's list, creating the list if needed; duplicates are
            // skipped before the whole file is rewritten.
            LoadOwned(); string k = SaveSlotKey();
            if (!_owned.TryGetValue(k, out var l)) { l = new List<string>(); _owned[k] = l; }
            if (!l.Contains(id)) l.Add(id);
            try { File.WriteAllText(OwnedFile, JsonSerializer.Serialize(_owned, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception e) { LoggerInstance.Warning("[House] Couldn't save owned.json: " + e.Message); }
        }
        /// <summary>
        /// Invariant-culture whole-number format, e.g. 250000 becomes "$250,000" on any system
        /// locale.
        /// </summary>
        private static string Money(float v) => "$" + v.ToString("N0", CultureInfo.InvariantCulture);

        private void HousingUpdate()
        {
            // A purchase chosen in dialogue runs 0.35 s later; resetting to -1 first makes it fire
            // once.
            if (_houseBuyAt > 0 && Time.time >= _houseBuyAt) { _houseBuyAt = -1f; BuyHouse(_houseToBuy); }
            SiteNpcStep();
            // Listing work runs every 30th frame; the building loop below is throttled to twice a
            // second via _housingNext.
            if (Time.frameCount % 30 == 0) HouseListingStep();
            if (Time.time < _housingNext) return;
            _housingNext = Time.time + 0.5f;
            DumpGameProperties();
            foreach (var b in _buildings)
            {
                // Buildings with no positive price are not for sale and get no dialogue choice or
                // lock prompts.
                if (b.price <= 0) continue;
                bool owned = OwnsHouse(b.id);
                // A house owned only in the JSON is pushed to the game's property once per
                // scene, and only after the game reports loaded.
                if (owned && !GameOwns(b.id) && _realProps.ContainsKey(b.id) && !_ownSynced.Contains(b.id) && GameLoaded())
                { _ownSynced.Add(b.id); SetGameOwned(b); }
                if (b.realProperty == null || !_realProps.ContainsKey(b.id))
                    HookRayChoice(b, owned);
                else ListAtRay(b);
                if (!_states.TryGetValue(b.id, out var st)) continue;
                foreach (var d in st.Doors)
                {
                    if (d.Io == null) continue;
                    // The locked prompt shows only while the door is lockable, unowned, closed and
                    // the player is outside. From inside, a locked door still reads "Open".
                    if (d.Lock && !owned && !d.IsOpen && !PlayerInsideDoor(d))
                        d.Io.SetMessage("Locked - for sale at Ray's Realty (" + Money(b.price) + ")");
                    else
                        d.Io.SetMessage(d.IsOpen ? "Close" : "Open");
                }
            }
        }

        /// <summary>
        /// Logs each game property with its grids, poster, sign, docks, container, bounds and child
        /// names. It runs once per scene and waits 30 s after its load.
        /// </summary>
        private void DumpGameProperties()
        {
            if (_propsDumped || Time.time - _sceneLoadedAt < 30f) return;
            // The flag is set before the work, so a failure or a null list is not retried.
            _propsDumped = true;
            try
            {
                var sb = new StringBuilder();
                var list = Il2CppScheduleOne.Property.Property.Properties;
                if (list == null) return;
                for (int i = 0; i < list.Count; i++) {
                var p = list[i]; if (p == null) continue;
                sb.Append($"\n  '{p.PropertyName}' code={p.PropertyCode} price={p.Price} owned={p.IsOwned} path='{FullPath(p.transform)}' type={p.GetIl2CppType().Name}");
                // Each optional section has its own try so one failing accessor drops only that
                // line from the dump.
                try { if (p.Grids != null) for (int g = 0; g < p.Grids.Count; g++) { var gr = p.Grids[g]; if (gr != null) sb.Append($"\n     grid '{FullPath(gr.transform)}' tiles={gr.Tiles?.Count} size={Il2CppScheduleOne.Tiles.Grid.TileSize}"); } } catch(Exception){}
                try { if (p.ListingPoster != null) sb.Append($"\n     poster '{FullPath(p.ListingPoster)}'"); } catch(Exception){}
                try { if (p.ForSaleSign != null) sb.Append($"\n     sign '{FullPath(p.ForSaleSign.transform)}'"); } catch(Exception){}
                try { if (p.LoadingDocks != null) foreach (var d in p.LoadingDocks) if (d != null) sb.Append($"\n     dock '{FullPath(d.transform)}'"); } catch(Exception){}
                try { if (p.Container != null) sb.Append($"\n     container '{FullPath(p.Container.transform)}'"); } catch(Exception){}
                try { if (p.BoundingBox != null) sb.Append($"\n     bounds '{FullPath(p.BoundingBox.transform)}'"); } catch(Exception){}
                for (int m = 0; m < p.transform.childCount; m++) sb.Append($"\n     child '{p.transform.GetChild(m).name}'"); }
                LoggerInstance.Msg("[House] Game properties:" + sb);
            }
            catch (Exception e) { LoggerInstance.Warning("[House] Couldn't list the game's properties: " + e.Message); }
        }
        private static bool GameLoaded() { try { var lm = UnityEngine.Object.FindObjectOfType<LoadManager>(); return lm != null && lm.IsGameLoaded; } catch (Exception) { return false; } }

        /// <summary>
        /// Projects the player's offset from the door centre onto the outward direction. Example:
        /// Out (0,0,1), centre z 10, player z 8 gives -2 &lt; 0, so the player is inside.
        /// </summary>
        private bool PlayerInsideDoor(DoorRt d) => Vector3.Dot(PlayerPos() - d.Center, d.Out) < 0f;

        /// <summary>
        /// Decides whether a door press is refused. It also shows the "Locked" notice with the
        /// price when it refuses. Non-lockable, open or ownerless doors and a player inside always
        /// pass.
        /// </summary>
        private bool HouseDoorLocked(DoorRt d)
        {
            if (!d.Lock || d.IsOpen || d.Owner == null) return false;
            if (PlayerInsideDoor(d)) return false;
            if (OwnsHouse(d.Owner.Id)) return false;
            var b = _buildings.Find(x => x.id == d.Owner.Id);
            Notify("Locked", "Buy it at Ray's Realty" + (b != null ? " (" + Money(b.price) + ")" : ""));
            return true;
        }

        private void HookRayChoice(BuildingData b, bool owned)
        {
            try
            {
                // The dialogue controller is looked up once and cached. If the NPC is not in the
                // scene yet, the method returns and the next 0.5 s tick tries again.
                if (_rayDc == null)
                {
                    // Choices belonged to any earlier controller, so the map is cleared before a
                    // new lookup.
                    _houseChoices.Clear();
                    var ray = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.NPCs.CharacterClasses.Ray>();
                    if (ray == null) return;
                    _rayDc = ray.GetComponentInChildren<DialogueController>(true);
                    if (_rayDc == null) return;
                }
                // One choice is created per building id. Later calls only update Enabled, so the
                // choice hides once the house is owned.
                if (!_houseChoices.TryGetValue(b.id, out var c) || c == null)
                {
                    c = new DialogueController.DialogueChoice();
                    c.ChoiceText = $"I'd like to buy the {b.name.ToLowerInvariant()} ({Money(b.price)})";
                    c.onChoosen = new UnityEvent();
                    // The listener only schedules the purchase; HousingUpdate runs BuyHouse after
                    // the 0.35 s delay.
                    c.onChoosen.AddListener((UnityEngine.Events.UnityAction)new Action(() => { _houseToBuy = b; _houseBuyAt = Time.time + 0.35f; }));
                    _rayDc.AddDialogueChoice(c, 9);
                    _houseChoices[b.id] = c;
                    LoggerInstance.Msg($"[House] '{b.name}' is for sale at Ray's Realty ({Money(b.price)}).");
                }
                c.Enabled = !owned;
            }
            catch (Exception e) { LoggerInstance.Warning("[House] Couldn't add the option to Ray's dialogue: " + e.Message); _rayDc = null; _housingNext = Time.time + 10f; }
        }

        private void BuyHouse(BuildingData b)
        {
            if (b == null) return;
            try
            {
                // Re-checks ownership at purchase time, since the choice may be picked again
                // before the next refresh disables it.
                if (OwnsHouse(b.id)) { Notify(b.name, "You already own it"); return; }
                var mm = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Money.MoneyManager>();
                if (mm == null) return;
                // Bank balance is tried first, then cash; the price is never split. Example: price
                // 50,000 with bank 30,000 and cash 60,000 pays cash, while cash 40,000 is refused.
                if (mm.onlineBalance >= b.price) mm.CreateOnlineTransaction(b.name, -b.price, 1f, "Ray's Realty");
                else if (mm.cashBalance >= b.price) mm.ChangeCashBalance(-b.price, true, true);
                else { Notify("Not enough money", "You need " + Money(b.price) + " (bank or cash)"); return; }
                // Ownership is written to the JSON before the game-side flag, so it persists even
                // if the game update throws.
                SetOwned(b.id);
                SetGameOwned(b);
                LoggerInstance.Msg($"[House] Bought '{b.name}' for {Money(b.price)}.");
                Notify("Property purchased", b.name + " is yours. The doors are open for you.");
            }
            catch (Exception e) { LoggerInstance.Warning("[House] Purchase failed: " + e); }
        }

        /// <summary>
        /// Finds a game door's "IntObj" to clone for interaction: a fixed scene path first, then
        /// any InteractableObject named "IntObj" under a door-named parent. A null result is not
        /// cached, so later calls search again.
        /// </summary>
        private GameObject DoorIntObjTemplate()
        {
            if (_ioTpl != null) return _ioTpl;
            var io = FindPath("Map/Hyland Point/Region_Westville/Corner Store/Industrial Metal Door (Static)/IntObj");
            if (io == null)
            {
                var all = UnityEngine.Object.FindObjectsOfType<InteractableObject>();
                foreach (var o in all)
                {
                    if (o == null || o.name != "IntObj" || o.transform.parent == null) continue;
                    if (IsDoorName(o.transform.parent.name)) { io = o.transform; break; }
                }
            }
            _ioTpl = io != null ? io.gameObject : null;
            return _ioTpl;
        }

        /// <summary>
        /// Builds one shared cream, untextured, non-metallic opaque copy of the lit base material.
        /// Returns null when no base exists, and callers copy it per door.
        /// </summary>
        private Material WoodDoorMat()
        {
            if (_woodDoor != null) return _woodDoor;
            var baseMat = LitBase(); if (baseMat == null) return null;
            _woodDoor = new Material(baseMat); _woodDoor.name = "CalvotiaWoodDoor";
            ForceOpaque(_woodDoor);
            var cream = new Color(0.93f, 0.92f, 0.89f, 1f);
            if (_woodDoor.HasProperty("_BaseColor")) _woodDoor.SetColor("_BaseColor", cream);
            if (_woodDoor.HasProperty("_Color")) _woodDoor.SetColor("_Color", cream);
            if (_woodDoor.HasProperty("_BaseMap")) _woodDoor.SetTexture("_BaseMap", null);
            if (_woodDoor.HasProperty("_MainTex")) _woodDoor.SetTexture("_MainTex", null);
            if (_woodDoor.HasProperty("_Smoothness")) _woodDoor.SetFloat("_Smoothness", 0.35f);
            if (_woodDoor.HasProperty("_Metallic")) _woodDoor.SetFloat("_Metallic", 0f);
            NoGlow(_woodDoor);
            return _woodDoor;
        }

        private void BuildFreeDoors(BuildingData b, InteriorState st, float floorY)
        {
            // A door that throws is logged and skipped so the rest are still built. Because n++
            // runs before the call, the logged number counts doors from 1.
            if (b.freeDoors == null) return;
            var tpl = DoorIntObjTemplate();
            // Missing template is only a warning: doors are still modelled but get no interaction
            // object.
            if (tpl == null) LoggerInstance.Warning("[House] " + b.id + ": no game door to copy the interaction from; doors won't open.");
            int n = 0;
            foreach (var fd in b.freeDoors)
            {
                try { BuildFreeDoor(b, st, fd, n++, floorY, tpl); }
                catch (Exception e) { LoggerInstance.Warning($"[House] {b.id}: door {n}: {e.Message}"); }
            }
            LoggerInstance.Msg($"[House] {b.id}: {st.Doors.Count} working doors ({b.freeDoors.FindAll(x => x.locked).Count} locked until bought).");
        }

        private void BuildFreeDoor(BuildingData b, InteriorState st, FreeDoorData fd, int idx, float floorY, GameObject tpl)
        {
            // Any axis value other than "z" means the doorway runs along world X.
            var axis = fd.axis == "z" ? Vector3.forward : Vector3.right;
            // Without a two-value outDir, outward defaults to Cross(axis, up): +Z for an X axis,
            // -X for a Z axis.
            var outDir = (fd.outDir != null && fd.outDir.Length == 2) ? new Vector3(fd.outDir[0], 0, fd.outDir[1]).normalized : Vector3.Cross(axis, Vector3.up);
            float w = fd.width, h = fd.height;
            var sill = new Vector3(fd.x, floorY, fd.z);
            // The hinge sits half a width back along the axis. Example: sill x 5 and width 1 put
            // the pivot at x 4.5.
            var pivot = sill - axis * (w * 0.5f);

            var pvGo = new GameObject($"CalvotiaDoor_{b.id}_{idx}"); pvGo.transform.SetParent(st.ShellT, true);
            pvGo.transform.position = pivot; pvGo.transform.rotation = Quaternion.identity;
            var leaf = new GameObject("Leaf"); leaf.transform.SetParent(pvGo.transform, false);
            // Turns the leaf so its local X runs along the door axis and local Z faces the default
            // outward side. The slabs and collider then span 0 to w from the hinge.
            leaf.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(axis, Vector3.up), Vector3.up);

            // With no lit base material the leaf's parts get none, and the door is built all the same.
            Material woodBase = WoodDoorMat(), metalBase = DoorMetal();
            var wood = woodBase != null ? new Material(woodBase) { name = "CalvotiaWoodDoor_" + idx } : null;
            var metal = metalBase != null ? new Material(metalBase) { name = "CalvotiaDoorMetal_" + idx } : null;

            float t = 0.045f;
            // One box of the leaf spanning x0..x1 and y0..y1 from the hinge, depth thick, centred at z;
            // small parts (the knobs) cast no shadow.
            void Slab(string name, Material m, float x0, float x1, float y0, float y1, float depth, float z, bool small = false)
            {
                var s = new GameObject(name); s.transform.SetParent(leaf.transform, false);
                s.transform.localPosition = new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, z);
                s.AddComponent<MeshFilter>().sharedMesh = SimpleBox(new Vector3(x1 - x0, y1 - y0, depth));
                var mr = s.AddComponent<MeshRenderer>(); mr.sharedMaterial = m;
                if (small) mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            Slab("Slab", wood, 0.005f, w - 0.005f, 0.010f, h, t, 0f);
            // Panels and knobs are built on both faces, offset just past half the 45 mm slab
            // thickness.
            foreach (float side in new[] { 1f, -1f })
            {
                Slab("PanelTop", wood, 0.140f, w - 0.14f, h * 0.55f, h - 0.14f, 0.012f, side * (t * 0.5f + 0.004f));
                Slab("PanelLow", wood, 0.140f, w - 0.14f, 0.160f, h * 0.47f, 0.012f, side * (t * 0.5f + 0.004f));
                Slab("Knob", metal, w - 0.13f, w - 0.07f, 0.97f, 1.03f, 0.06f, side * (t * 0.5f + 0.035f), true);
            }

            // Center is 1 m above the sill and is the reference point for the inside/outside test.
            var rt = new DoorRt { Name = $"{b.id}#{idx}", Pivot = pvGo.transform, Out = outDir, Wdir = axis, Width = w, Height = h, Bottom = floorY, BaseRot = Quaternion.identity, Owner = st, Lock = fd.locked, Center = sill + Vector3.up * 1f };
            // Records which side outward lies on relative to the axis. With an X axis, outward +Z
            // gives 1 and outward -Z gives -1.
            rt.Sign = (Vector3.Dot(Vector3.Cross(Vector3.up, axis), -outDir) > 0f) ? 1f : -1f;

            var col = new GameObject("LeafCol"); col.transform.SetParent(leaf.transform, false);
            col.transform.localPosition = new Vector3(w * 0.5f, h * 0.5f, 0f);
            var bc = col.AddComponent<BoxCollider>(); bc.size = new Vector3(w, h, 0.06f);
            rt.LeafColliders.Add(bc);
            // The trigger is a world-space copy centred in the doorway, covering w by h and 0.4 m
            // deep. It stays put whichever way the leaf swings.
            if (tpl != null)
            {
                var io = UnityEngine.Object.Instantiate(tpl);
                io.name = "IntObj"; io.SetActive(true); io.transform.SetParent(st.ShellT, true);
                io.transform.position = sill + Vector3.up * (h * 0.5f);
                io.transform.rotation = Quaternion.LookRotation(outDir, Vector3.up);
                io.transform.localScale = Vector3.one;
                foreach (var c in io.GetComponents<Collider>()) if (c != null) c.enabled = true;
                var bcol = io.GetComponent<BoxCollider>();
                if (bcol != null) { bcol.center = Vector3.zero; bcol.size = new Vector3(w, h, 0.4f); bcol.isTrigger = true; }
                var iot = io.GetComponent<InteractableObject>();
                if (iot != null)
                {
                    rt.Io = iot;
                    iot.onHovered.RemoveAllListeners(); iot.onInteractStart.RemoveAllListeners();
                    // The template's own listeners are removed first, and each press goes to
                    // ToggleDoor with this door's runtime data.
                    iot.onInteractStart.AddListener((UnityEngine.Events.UnityAction)new Action(() => ToggleDoor(rt)));
                    iot.SetInteractableState(InteractableObject.EInteractableState.Default);
                    iot.SetMessage("Open");
                }
            }
            CopyGameDoorFeel(rt);
            st.Doors.Add(rt);
        }

        private void ItemsUpdate()
        {
            // Model loading is started each frame until it reports loaded. Item registration then
            // retries every 3 s until _itemsReady is set, logging only the first failure.
            if (!_customLoaded) StartModelLoad();
            if (!_itemsReady && _customLoaded && Time.time >= _itemsNext)
            {
                _itemsNext = Time.time + 3f;
                try { RegisterItems(); } catch (Exception e) { if (!_itemsTried) LoggerInstance.Warning("[Items] Couldn't create the bottles: " + e); _itemsTried = true; }
            }
            if (_itemsReady && !_iconsDone) TryIcons();
            CheckGameShop();
            // A pending empty-bottle gift is handed out once when its time passes.
            if (_giveEmptyBottleAt > 0 && Time.time >= _giveEmptyBottleAt) { _giveEmptyBottleAt = -1f; GiveItem(_emptyBottleDef, 1); }
        }
        /// <summary>
        /// False when the definition is null, has no equippable, lacks a T component, or any access
        /// throws.
        /// </summary>
        private static bool IsEquippable<T>(ItemDefinition d) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            try { return d != null && d.Equippable != null && d.Equippable.GetComponent<T>() != null; } catch (Exception) { return false; }
        }

        private static bool IsDoorName(string n) => n != null && n.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Puts n of an item in the player's inventory.</summary>
        private void GiveItem(StorableItemDefinition def, int n)
        {
            if (def == null) return;
            if (_invCache == null) _invCache = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            if (_invCache == null) { LoggerInstance.Warning("[Items] No player inventory to give " + def.Name + " to."); return; }
            _invCache.AddItemToInventory(def.GetDefaultInstance(n));
        }

        /// <summary>Makes a held item for each drink whose bottle model loaded, and the empty bottle,
        /// and registers them with the game.</summary>
        private void RegisterItems()
        {
            StorableItemDefinition Make(string id, string name)
            {
                var def = ScriptableObject.CreateInstance<StorableItemDefinition>();
                def.ID = id; def.Name = name; def.StackLimit = 10;
                Il2CppScheduleOne.Registry.AddToRegistry(def);
                return def;
            }
            foreach (Drink d in Drinks)
                if (!_drinkDefs.ContainsKey(d.Id) && d.Model != null && _templates.ContainsKey(d.Model)) _drinkDefs[d.Id] = Make("welrorel_" + d.Id, d.Name);
            if (_emptyBottleDef == null) _emptyBottleDef = Make("welrorel_empty_bottle", "Empty bottle");
            _itemsReady = true;
            LoggerInstance.Msg($"[Items] {_drinkDefs.Count} bottle items registered.");
        }

        /// <summary>Gives each bottle item its model's thumbnail as icon; done once all have one.</summary>
        private void TryIcons()
        {
            bool all = true;
            foreach (Drink d in Drinks)
            {
                if (!_drinkDefs.TryGetValue(d.Id, out var def) || def == null || def.Icon != null) continue;
                var tex = DrinkThumb(d) as Texture2D;
                if (tex == null) { all = false; continue; }
                def.Icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            _iconsDone = all;
        }

        /// <summary>Holding a bottle bought at the store, a click drinks it: one is used up, drunkenness
        /// rises as from the bag and the empty bottle comes back a moment later.</summary>
        private void CheckGameShop()
        {
            if (_build || _shopMenu || _bagMenu || _tpMenu || !Input.GetMouseButtonDown(0)) return;
            if (_invCache == null) _invCache = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            ItemInstance held = _invCache != null ? _invCache.EquippedItem : null;
            if (held == null || held.Definition == null) return;
            foreach (Drink d in Drinks)
            {
                if (!_drinkDefs.TryGetValue(d.Id, out var def) || def == null || held.Definition.ID != def.ID) continue;
                held.ChangeQuantity(-1);
                _drunk = Mathf.Min(1.6f, _drunk + d.Strength);
                SaveBag();
                _giveEmptyBottleAt = Time.time + 1.5f;
                Notify(d.Name, _drunk >= 1.0f ? "You're wasted." : "Feels good.");
                return;
            }
        }
    }
}
