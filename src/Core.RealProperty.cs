/*
 * Turns a house from the mod's data into a real game property and lists it for sale.
 * CreateRealProperty clones a stock property under an inactive holder, strips its building down to
 * the parts the property logic uses, moves those parts to the house's coordinates and adds the
 * copy to the game's property lists. ListAtRay inserts a choice for the house into the estate
 * agent's dialogue beside the bungalow choice, retrying at most every two seconds until some node
 * carries it. SetGameOwned and GameOwns look the house up in _realProps by id, and AddKitchenTap
 * gives kitchen pieces a tap that fills the watering can found through EquippedWater.
 */
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>Where a bought house's real game property puts its parts (positions as x, y, z[, yaw]).</summary>
        public class RealPropertyData
        {
            public string code { get; set; }
            public float[] box { get; set; }
            public float[] spawnOutside { get; set; }
            public float[] spawnInside { get; set; }
            public float[] npcSpawn { get; set; }
            public float[] disposal { get; set; }
            public float[] sign { get; set; }
            public float[] savePoint { get; set; }
            public List<float[]> idlePoints { get; set; }
            public float[] dock { get; set; }
            public string dockGuid { get; set; }
            public string parkingGuid { get; set; }
            public float[] photoCam { get; set; }
        }

        // ------------------------- estate agent state -------------------------
        readonly HashSet<string> _rayListed = new HashSet<string>();
        float _rayNextTry;
        Il2CppScheduleOne.Tiles.Grid _realGridTpl;
        PlayerInventory _invCache;

        // Ray's property list: every dialogue node that offers the stock
        // bungalow gets a copy of that line for the house, placed right after
        // it and linked to the same targets.
        private bool ListAtRay(BuildingData b)
        {
            string code = b.realProperty.code;
            // Codes in _rayListed were already inserted, so later calls return true without
            // searching the dialogue again.
            if (_rayListed.Contains(code)) return true;
            if (Time.time < _rayNextTry) return false;
            // The next attempt is pushed two seconds ahead before searching, so a call at time
            // 10.3 blocks retries until 12.3, whether this pass succeeds or not.
            _rayNextTry = Time.time + 2f;
            var eagent = UnityEngine.Object.FindObjectOfType
                <Il2CppScheduleOne.Dialogue.DialogueHandler_EstateAgent>();
            // When the agent is not in the scene yet, false is returned and the caller may retry
            // after the wait.
            if (eagent == null || eagent.dialogueContainers == null) return false;
            int added = 0;
            foreach (var conv in eagent.dialogueContainers)
            {
                if (conv == null || conv.DialogueNodeData == null) continue;
                foreach (var node in conv.DialogueNodeData)
                {
                    if (node == null || node.choices == null) continue;
                    // the bungalow line with its own price glyph is the one copied
                    Il2CppScheduleOne.Dialogue.DialogueChoiceData stock = null;
                    bool have = false;
                    foreach (var ch in node.choices)
                    {
                        if (ch == null) continue;
                        // A node that already has a choice labelled with the house code is left
                        // alone but still counted, so a repeated pass over patched nodes marks the
                        // house listed instead of adding duplicates.
                        if (ch.ChoiceLabel == code) have = true;
                        // The first choice labelled "bungalow" (any case), or whose text holds
                        // both "Bungalow" and "<PRICE>", is taken as the line to copy.
                        if (stock == null
                            && (string.Equals(ch.ChoiceLabel, "bungalow", StringComparison.OrdinalIgnoreCase)
                                || ((ch.ChoiceText ?? "").Contains("Bungalow")
                                    && (ch.ChoiceText ?? "").Contains("<PRICE>"))))
                            stock = ch;
                    }
                    if (have) { added++; continue; }
                    if (stock == null) continue;
                    var houseChoice = stock.GetCopy();
                    // A fresh Guid lets node links point at the copy separately from the bungalow
                    // choice.
                    houseChoice.Guid = Guid.NewGuid().ToString();
                    houseChoice.ChoiceLabel = code;
                    // A "<PRICE>" placeholder is kept so the price is filled in the same way as
                    // for the bungalow; otherwise the price is written into the text through
                    // Money, e.g. "Casa (" + Money(b.price) + ")".
                    houseChoice.ChoiceText = (stock.ChoiceText ?? "").Contains("<PRICE>")
                        ? b.name + " (<PRICE>)"
                        : b.name + " (" + Money(b.price) + ")";
                    if (conv.NodeLinks != null)
                    {
                        // Matching links are gathered first so the links appended below are not
                        // visited by the same scan.
                        var copies = new List<Il2CppScheduleOne.Dialogue.NodeLinkData>();
                        foreach (var l in conv.NodeLinks)
                            if (l != null && l.BaseChoiceOrOptionGUID == stock.Guid)
                                copies.Add(l);
                        foreach (var l in copies)
                        {
                            // Each duplicate starts from the same base node and leads to the same
                            // target, with the copy's Guid as its choice, so picking the house
                            // goes where picking the bungalow goes.
                            var link = new Il2CppScheduleOne.Dialogue.NodeLinkData();
                            link.BaseDialogueOrBranchNodeGuid = l.BaseDialogueOrBranchNodeGuid;
                            link.BaseChoiceOrOptionGUID = houseChoice.Guid;
                            link.TargetNodeGuid = l.TargetNodeGuid;
                            conv.NodeLinks.Add(link);
                        }
                    }
                    // right where the bungalow line is
                    var newChoices = new Il2CppReferenceArray<Il2CppScheduleOne.Dialogue.DialogueChoiceData>
                        (node.choices.Length + 1);
                    int k = 0;
                    for (int i = 0; i < node.choices.Length; i++)
                    {
                        newChoices[k++] = node.choices[i];
                        // Reference comparison matches the very choice found above, not just one
                        // with equal content.
                        if ((object)node.choices[i] == (object)stock)
                            newChoices[k++] = houseChoice;
                    }
                    node.choices = newChoices;
                    added++;
                }
            }
            // With no node patched, the code is not recorded, so the next call after the wait
            // searches again.
            if (added == 0)
            {
                LoggerInstance.Warning("[House] Ray's property list has no 'bungalow' line"
                    + " to copy - using the extra dialogue choice.");
                return false;
            }
            _rayListed.Add(code);
            LoggerInstance.Msg($"[House] '{b.name}' added to Ray's property list ({added} list(s)).");
            return true;
        }

        /// <summary>
        /// P3 reads the first three entries as a world position; callers must pass at least three.
        /// </summary>
        static Vector3 P3(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        /// <summary>
        /// A fourth entry, if present, is a yaw in degrees: {1, 2, 3, 90} gives position (1, 2, 3)
        /// turned 90 degrees about Y.
        /// </summary>
        static Quaternion Yaw(float[] a) { return Quaternion.Euler(0f, a.Length > 3 ? a[3] : 0f, 0f); }

        private Property CreateRealProperty(BuildingData b)
        {
            void Put(Transform t, float[] sp)
            {
                // Null transforms, null arrays and arrays shorter than three are skipped, so
                // missing data leaves the copied position unchanged.
                if (t != null && sp != null && sp.Length >= 3) t.SetPositionAndRotation(P3(sp), Yaw(sp));
            }

            var d = b.realProperty;
            FixRenamedSave(b);
            var props = Property.Properties;
            // Before the game has loaded any properties there is nothing to copy, and null is
            // returned.
            if (props == null || props.Count == 0) return null;
            Property tpl = null, dockSrc = null;
            for (int i = 0; i < props.Count; i++)
            {
                var op = props[i];
                if (op == null) continue;
                // A property with the house code already present is returned as is, so repeated
                // calls never make a second copy.
                if (op.PropertyCode == d.code)
                {
                    LoggerInstance.Msg("[House] " + b.id + ": the property already exists.");
                    return op;
                }
                // The preferred template is a stock Bungalow whose code is "bungalow".
                if (tpl == null && op.TryCast<Bungalow>() != null && IsStockProperty(op)
                    && string.Equals(op.PropertyCode, "bungalow", StringComparison.OrdinalIgnoreCase))
                    tpl = op;
                try
                {
                    // The first property with a non-null first loading dock is remembered as the
                    // source for cloning a dock; access is wrapped so a failure here skips that
                    // property.
                    if (dockSrc == null && op.LoadingDocks != null && op.LoadingDocks.Length > 0
                        && op.LoadingDocks[0] != null) dockSrc = op;
                }
                catch (Exception) { }
            }
            if (tpl == null)
            {
                // Fallback template: the first stock property not owned by default that has at
                // least one grid.
                for (int i = 0; i < props.Count; i++)
                    if (props[i] != null && IsStockProperty(props[i]) && !props[i].OwnedByDefault
                        && props[i].Grids != null && props[i].Grids.Count > 0)
                    { tpl = props[i]; break; }
            }
            if (tpl == null) { LoggerInstance.Warning("[House] " + b.id + ": no game property to copy."); return null; }
            // _realGridTpl gets the template's first grid, or null when it has none.
            _realGridTpl = (tpl.Grids != null && tpl.Grids.Count > 0) ? tpl.Grids[0] : null;
            // the copy is built detached under an inactive holder, so no Awake
            // or Start of the original's behaviours runs before the parts
            // below are removed
            var holder = new GameObject("CalvotiaPropHolder");
            holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(tpl.gameObject, holder.transform);
            go.name = "CalvotiaProperty_" + b.id;
            var p = go.GetComponent<Property>();
            int removedMod = StripModComponents(go);

            // --- strip the stock building out, keeping what we dress ----------
            var keep = new List<Transform>();
            // Keep accepts only transforms inside the copy other than its root; kept transforms
            // survive stripping along with their ancestors and descendants.
            void Keep(Transform t) { if (t != null && t.IsChildOf(go.transform) && t != go.transform) keep.Add(t); }
            Transform furnRoot = null;
            // The container is kept as a transform, but its children are destroyed after
            // stripping.
            try { if (p.Container != null) { furnRoot = p.Container.transform; Keep(furnRoot); } } catch (Exception) { }
            Keep(p.SpawnPoint); Keep(p.InteriorSpawnPoint); Keep(p.NPCSpawnPoint);
            try { if (p.BoundingBox != null) Keep(p.BoundingBox.transform); } catch (Exception) { }
            try { if (p.DisposalArea != null) Keep(p.DisposalArea.transform); } catch (Exception) { }
            try { if (p.ForSaleSign != null) Keep(p.ForSaleSign.transform); } catch (Exception) { }
            try { if (p.PoI != null) Keep(p.PoI.transform); } catch (Exception) { }
            LoadingDock dock = null;
            try { if (p.LoadingDocks != null && p.LoadingDocks.Length > 0)
              { dock = p.LoadingDocks[0]; if (dock != null) Keep(dock.transform); } } catch (Exception) { }
            // Idle points are also remembered in order so they can be repositioned below.
            var idleKeep = new List<Transform>();
            try { if (p.EmployeeIdlePoints != null) foreach (var ip in p.EmployeeIdlePoints)
              { if (ip != null) { Keep(ip); idleKeep.Add(ip); } } } catch (Exception) { }
            Transform saveKeep = null;
            // the stock building's save button (its name carries "Save Point")
            // is moved out to the root and kept
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            {
                if (tr == null || tr == go.transform) continue;
                var nm = tr.name.ToLowerInvariant();
                // Only the first match is taken; reparenting it to the root with world position
                // kept means it is no longer under the building parts destroyed next.
                if (nm.Contains("save point") || nm.Contains("savepoint"))
                {
                    saveKeep = tr;
                    tr.SetParent(go.transform, true);
                    Keep(tr);
                    break;
                }
            }
            // everything not kept above goes; collected first, then destroyed
            var all = new List<Transform>();
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                if (tr != null && tr != go.transform) all.Add(tr);
            var roots = new List<GameObject>();
            foreach (var t in all)
            {
                bool kept = false;
                // A transform stays when it is kept, an ancestor of a kept transform or inside
                // one.
                foreach (var x in keep) if (t == x || x.IsChildOf(t) || t.IsChildOf(x)) { kept = true; break; }
                // A removable transform becomes a deletion root when it hangs directly under the
                // copy or lies under no root listed so far, so a removed subtree is mostly
                // destroyed through its top object.
                if (!kept && (t.parent == go.transform
                           || !roots.Exists(g => g != null && t.IsChildOf(g.transform))))
                    roots.Add(t.gameObject);
            }
            int removed = 0;
            foreach (var root in roots)
                if (root != null && root.transform.parent != null)
                { UnityEngine.Object.DestroyImmediate(root); removed++; }
            Transform signKeep = null;
            try { if (p.ForSaleSign != null) signKeep = p.ForSaleSign.transform; } catch (Exception) { }
            // the copied furniture goes too
            if (furnRoot != null)
                for (int i = furnRoot.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(furnRoot.GetChild(i).gameObject);
            // The copy takes the house's name, code and price, and is not owned by default.
            p.propertyName = b.name;
            p.propertyCode = d.code;
            p.Price = b.price;
            p.OwnedByDefault = false;
            try { p.AvailableInDemo = true; }
            catch (Exception) { }
            try { p.ContentCullingEnabled = false; }
            catch (Exception) { }
            try { p.ListingPoster = null; }
            catch (Exception) { }
            try { p.ObjectsToCull = new Il2CppReferenceArray<GameObject>(0); }
            catch (Exception) { }
            // Grids from the template are emptied from the copy's list.
            try { p.Grids.Clear(); } catch (Exception) { }
            // The root is placed at the box centre first; the parts below are then set in world
            // coordinates, so moving the root afterwards would shift them all.
            go.transform.SetPositionAndRotation(P3(d.box), Quaternion.identity);
            go.transform.localScale = Vector3.one;
            Put(p.SpawnPoint, d.spawnOutside);
            Put(p.InteriorSpawnPoint, d.spawnInside);
            Put(p.NPCSpawnPoint, d.npcSpawn);
            try { if (p.DisposalArea != null) Put(p.DisposalArea.transform, d.disposal); } catch (Exception) { }
            Put(signKeep, d.sign);
            // the save button, set into its own panel (made from the wood-door
            // material)
            if (saveKeep != null && d.savePoint != null)
            {
                Put(saveKeep, d.savePoint);
                var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plate.name = "CalvotiaSavePanel";
                // Only the collider is removed from the plate, leaving the cube as a flat visual
                // panel.
                UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
                plate.transform.SetParent(go.transform, true);
                plate.transform.SetPositionAndRotation(P3(d.savePoint), Yaw(d.savePoint));
                // The plate is 0.13 wide, 0.2 tall and 0.025 deep in world units.
                plate.transform.localScale = new Vector3(0.13f, 0.2f, 0.025f);
                var pr = plate.GetComponent<MeshRenderer>();
                var woodBase = WoodDoorMat();
                if (woodBase != null) { var pm = new Material(woodBase); pm.name = "CalvotiaPlate"; pr.sharedMaterial = pm; }
                var screen = GameObject.CreatePrimitive(PrimitiveType.Cube);
                screen.name = "CalvotiaSaveScreen";
                UnityEngine.Object.Destroy(screen.GetComponent<Collider>());
                screen.transform.SetParent(plate.transform, false);
                // Local values scale with the plate: the screen sits 0.55 × 0.025 ≈ 0.014 forward
                // of the plate centre, just past its 0.0125 half depth, and measures about 0.091 ×
                // 0.07.
                screen.transform.localPosition = new Vector3(0f, 0.18f, 0.55f);
                screen.transform.localScale = new Vector3(0.7f, 0.35f, 0.2f);
                screen.GetComponent<MeshRenderer>().sharedMaterial = DoorMetal();
                LoggerInstance.Msg($"[House] {b.id}: save button '{saveKeep.name}' placed by the front door.");
            }
            else if (d.savePoint != null) LoggerInstance.Warning("[House] " + b.id + ": the copied property has no save button.");
            // The sign's fourth entry also goes to FaceSign as its facing.
            if (signKeep != null && d.sign != null && d.sign.Length > 3)
                FaceSign(signKeep, d.sign[3]);
            try { if (p.PoI != null) p.PoI.transform.position = P3(d.box); } catch (Exception) { }
            // Idle points cycle through the given positions: five points with two positions get
            // positions 0, 1, 0, 1, 0.
            if (d.idlePoints != null && d.idlePoints.Count > 0)
                for (int i = 0; i < idleKeep.Count; i++)
                    Put(idleKeep[i], d.idlePoints[i % d.idlePoints.Count]);

            // --- dress it -------------------------------------------------
            // its own bounds, so the house is never taken for some other
            // property
            try
            {
                // box holds centre x, y, z then size x, y, z; with fewer than six entries the
                // exception is caught and logged below.
                if (p.BoundingBox != null)
                {
                    var bb = p.BoundingBox.transform;
                    bb.SetPositionAndRotation(P3(d.box), Quaternion.identity); bb.localScale = Vector3.one;
                    var col = p.BoundingBox.GetComponent<BoxCollider>();
                    // The collider is centred on the box and sized to it; without a BoxCollider
                    // the transform's scale carries the size instead.
                    if (col != null) { col.center = Vector3.zero; col.size = new Vector3(d.box[3], d.box[4], d.box[5]); }
                    else bb.localScale = new Vector3(d.box[3], d.box[4], d.box[5]);
                }
            }
            catch (Exception e) { LoggerInstance.Warning("[House] " + b.id + ": bounds: " + e.Message); }

            // the delivery bay: the copy's own, or one cloned from a property
            // that has one
            try
            {
                // With no dock of its own, the copy clones the first dock of the remembered
                // property as a child.
                if (dock == null && dockSrc != null)
                    dock = UnityEngine.Object.Instantiate(dockSrc.LoadingDocks[0].gameObject, go.transform).GetComponent<LoadingDock>();
                // The dock is placed, tied to the copy and given the stored GUIDs only when dock
                // coordinates exist; otherwise the property lists no docks.
                if (dock != null && d.dock != null)
                {
                    Put(dock.transform, d.dock);
                    dock.ParentProperty = p;
                    if (!string.IsNullOrEmpty(d.dockGuid)) dock.BakedGUID = d.dockGuid;
                    if (dock.Parking != null && !string.IsNullOrEmpty(d.parkingGuid))
                        dock.Parking.BakedGUID = d.parkingGuid;
                    var docks = new Il2CppReferenceArray<LoadingDock>(1);
                    docks[0] = dock;
                    p.LoadingDocks = docks;
                }
                else p.LoadingDocks = new Il2CppReferenceArray<LoadingDock>(0);
            }
            catch (Exception e) { LoggerInstance.Warning("[House] " + b.id + ": loading dock: " + e.Message); }

            // the clone kept the source property's network object; it goes
            try
            {
                var netObj = go.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                if (netObj != null) UnityEngine.Object.DestroyImmediate(netObj);
            }
            catch (Exception e) { LoggerInstance.Warning("[House] " + b.id + ": network object: " + e.Message); }
            // Moving the copy out of the inactive holder, with world position kept, lets it become
            // active and keeps it from being destroyed with the holder.
            go.transform.SetParent(null, true);

            // --- register as a real game property ------------------------
            if (!_rayProps.Contains(p)) _rayProps.Add(p);

            UnityEngine.Object.Destroy(holder);
            try
            {
                // Both list additions check for the property first, so a copy is never listed
                // twice.
                if (!Property.Properties.Contains(p)) Property.Properties.Add(p);
                if (!p.IsOwned && !Property.UnownedProperties.Contains(p)) Property.UnownedProperties.Add(p);
            }
            catch (Exception e) { LoggerInstance.Warning("[House] " + b.id + ": property lists: " + e.Message); }
            LoggerInstance.Msg($"[House] {b.id}: now a game property ('{b.name}', code '{d.code}', {b.price:N0}) copied from '{tpl.PropertyName}' " +
                $"({removed} parts of the original building removed, {removedMod} other mods' parts removed, dock: {(dock != null ? "yes" : "no")}).");
            return p;
        }

        void SetGameOwned(BuildingData b)
        {
            // Ids with no stored property, or a null one, are ignored.
            Property p;
            if (!_realProps.TryGetValue(b.id, out p) || p == null) return;
            // SetOwned is called only when not already owned; if it throws, RecieveOwned is tried
            // and its own failure is only logged.
            try { if (!p.IsOwned) p.SetOwned(); }
            catch (Exception e)
            {
                LoggerInstance.Warning($"[House] {b.id}: SetOwned: {e.Message}; trying locally.");
                try { p.RecieveOwned(); } catch (Exception e2) { LoggerInstance.Warning("[House] " + b.id + ": " + e2.Message); }
            }
        }

        bool GameOwns(string id)
        {
            Property p;
            // An unknown id or a null property counts as not owned.
            return _realProps.TryGetValue(id, out p) && p != null && p.IsOwned;
        }

        // the watering can the local player holds, if any
        private WaterContainerInstance EquippedWater()
        {
            // The inventory is found once and cached; while none exists the search repeats on each
            // call.
            if (_invCache == null) _invCache = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            if (_invCache == null) return null;
            var item = _invCache.EquippedItem;
            // TryCast gives null when the held item is not a water container.
            if (item != null) return item.TryCast<WaterContainerInstance>();
            return null;
        }

        // --- kitchen water tap --------------------------------------------
        // A house kitchen gets a tap: hovering it says what the click does
        // ("Fill watering can" with one held, otherwise "Hold a watering can
        // to fill it"), and clicking it fills the equipped watering can to
        // its capacity.
        void AddKitchenTap(CatEntry e, GameObject w)
        {
            // Only custom catalogue entries whose name starts with "Casa Cocina" get a tap.
            if (e == null || w == null || !e.Custom || e.Name == null || !e.Name.StartsWith("Casa Cocina")) return;
            // a low solid body for the counter and a second box up at the tap
            var solid = w.GetComponent<BoxCollider>();
            if (solid != null && !solid.isTrigger)
            {
                // The solid collider becomes a counter body from the floor to 0.9 high.
                solid.center = new Vector3(0f, 0.45f, 0f);
                solid.size = new Vector3(e.Size.x, 0.9f, e.Size.z);
                var hit = w.AddComponent<BoxCollider>();
                // The second box spans heights 1.45 to 2.15, set back 0.1425 along z.
                hit.center = new Vector3(0f, 1.8f, -0.1425f);
                hit.size = new Vector3(e.Size.x, 0.7f, 0.35f);
            }
            // our own interactable, copied from a game door, on a child of
            // our wrapper
            var donor = DoorIntObjTemplate();
            if (donor == null)
            { LoggerInstance.Warning("[House] kitchen tap: no game door to copy the interaction from."); return; }
            var io = UnityEngine.Object.Instantiate(donor);
            io.name = "IntObj_Fregadero";
            io.SetActive(true);
            io.transform.SetParent(w.transform, false);
            // The interaction trigger sits at local (0.55, 1.0, -0.0175) and is 0.8 × 0.3 × 0.45.
            io.transform.localPosition = new Vector3(0.55f, 1.0f, -0.0175f);
            io.transform.localRotation = Quaternion.identity;
            io.transform.localScale = Vector3.one;
            var iot = io.GetComponent<BoxCollider>();
            if (iot != null)
            {
                iot.center = Vector3.zero;
                iot.size = new Vector3(0.8f, 0.3f, 0.45f);
                iot.isTrigger = true;
            }
            var interactable = io.GetComponent<InteractableObject>();
            if (interactable == null) return;
            // Clearing the copied listeners stops the door's own behaviour from running on hover
            // or click.
            interactable.onHovered.RemoveAllListeners();
            interactable.onInteractStart.RemoveAllListeners();
            interactable.SetMessage("Fill watering can");
            interactable.onHovered.AddListener((Action)(() => {
                var can = EquippedWater();
                if (can == null) { interactable.SetMessage("Hold a watering can to fill it");
                    interactable.SetInteractableState(InteractableObject.EInteractableState.Invalid); return; }
                // A can within 0.01 of capacity counts as full: with capacity 1.0, a fill of 0.995
                // shows "It's already full".
                if (can.CurrentFillAmount >= can.WaterContainerDefinition.Capacity - 0.01f)
                    { interactable.SetMessage("It's already full");
                      interactable.SetInteractableState(InteractableObject.EInteractableState.Invalid); return; }
                interactable.SetMessage("Fill watering can");
                interactable.SetInteractableState(InteractableObject.EInteractableState.Default); }));
            // The click fills the can to capacity and marks the tap invalid until the next hover
            // checks again.
            interactable.onInteractStart.AddListener((Action)(() => {
                var can = EquippedWater();
                if (can == null) return;
                can.SetFillAmount(can.WaterContainerDefinition.Capacity);
                interactable.SetMessage("It's already full");
                interactable.SetInteractableState(InteractableObject.EInteractableState.Invalid); }));
        }

    }
}
