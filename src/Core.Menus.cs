/*
 * Draws the liquor store and drinks bag menus, sways the camera and nudges the player while drunk,
 * moves residents' schedule destinations and meeting points out of a building's area, and runs a
 * teleport menu. A purchase either gives a held item, when a carryable definition exists, or
 * raises a saved bag counter. Drinking from the bag raises _drunk, which DrunkLate reads every
 * frame. SiteNpcStep decides when MoveSiteNpcs runs, using the time since the scene loaded and a
 * retry timer that is set when a supplier point is occupied. GoTo either jumps straight into an
 * active shell or lands at the door and leaves a pending request, which TeleportUpdate completes
 * if the interior becomes active within eight seconds.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>A drink the liquor store sells.</summary>
        public class Drink { public string Id, Name, Model; public int Price; public float Strength; }
        /// <summary>A schedule destination in a building's area: its transform, whose it is and what they do there.</summary>
        public class SitePoint { public Transform T; public string Who, What; }

        // ------------------------- drinks, teleport and site NPC state -------------------------
        // The drinks the liquor store sells; Model names the custom bottle model shown as the thumbnail.
        private static readonly Drink[] Drinks =
        {
            new Drink { Id = "cerveza", Name = "Beer", Price = 5, Strength = 0.6f, Model = "BotellaCerveza" },
            new Drink { Id = "vino", Name = "Wine", Price = 12, Strength = 1.2f, Model = "BotellaVino" },
            new Drink { Id = "whisky", Name = "Whisky", Price = 25, Strength = 2f, Model = "BotellaWhisky" },
        };
        private readonly Dictionary<string, StorableItemDefinition> _drinkDefs = new Dictionary<string, StorableItemDefinition>();
        private Camera _drunkCam; private Quaternion _drunkOff = Quaternion.identity, _drunkWritten; private float _drunkFovBase;
        private bool _tpMenu; private string _tpPendingInside; private float _tpPendingUntil;
        private readonly HashSet<int> _npcMoved = new HashSet<int>();
        private int _npcPass; private float _npcRetryAt = -1f;

        /// <summary>
        /// Lays out one 52-pixel row per drink below the panel header; MenuPanel supplies the first
        /// row's y and whether the close control was used.
        /// </summary>
        private void DrawShopMenu()
        {
            Rect panel = MenuPanel($"LIQUOR STORE  ·  {(_shopState != null ? _shopState.ShopOwner : "")}", out float y, out bool closed);
            if (closed) { SetShopMenu(false); return; }

            foreach (var d in Drinks)
            {
                Rect row = new Rect(panel.x + 12, y, panel.width - 24f, 52f);
                Box(row, CSection);

                var tex = DrinkThumb(d);
                if (tex != null) Picture(new Rect(row.x + 4f, row.y + 4f, 44f, 44f), tex, new Color(0f, 0f, 0f, 0.2f));
                else             Box(new Rect(row.x + 4f, row.y + 4f, 44f, 44f),
                                     new Color(0.85f, 0.65f, 0.15f, 0.6f));

                Label(new Rect(row.x + 56f, row.y + 4f, 220f, LaneH), d.Name,
                      CText, 14f, TextAlignmentOptions.Left, true);
                // Shows how many drinks of this kind bring _drunk to 1.0. Strength 0.3 gives 1/0.3
                // = 3.33, rounded up to 4; strength 2 gives 0.5, which rounds up to 1.
                int needed = Mathf.Max(1, Mathf.CeilToInt(1f / d.Strength));
                Label(new Rect(row.x + 56f, row.y + 26f, 260f, 20f),
                      $"{needed} to get drunk  ·  you have {Count(d.Id)}/6",
                      CMuted, 11.5f, TextAlignmentOptions.Left, false);
                // Drinks with a carryable definition skip the six-bottle cap because they become
                // inventory items; bag-counter drinks are capped at six. Every drink also needs
                // enough cash.
                bool can = (_drinkDefs.ContainsKey(d.Id) || Count(d.Id) < 6) && Cash() >= d.Price;
                if (Btn(new Rect(row.xMax - 120f, row.y + 10f, 110f, 32f), $"Buy ${d.Price}", false, 12.5f, can))
                {
                    // The same checks run again on click, and the cap is checked before payment so
                    // a refused purchase never takes cash.
                    if (!_drinkDefs.ContainsKey(d.Id) && Count(d.Id) >= 6)
                        Msg($"You already carry 6 bottles of {d.Name}.");
                    else if (!Pay(d.Price))
                        Msg("Not enough cash.");
                    else
                    {
                        // A carryable drink is a real held item (hold it, click to drink).
                        // Anything else keeps the old bag counter, drunk from the Bag menu.
                        StorableItemDefinition def;
                        // A key mapped to a null definition falls through to the bag counter
                        // rather than giving an item.
                        if (_drinkDefs.TryGetValue(d.Id, out def) && def != null)
                        { GiveItem(def, 1); Msg($"Bought {d.Name}. Hold it and click to drink."); }
                        else
                        {
                            // The counter is saved straight away so the purchase persists.
                            _bag[d.Id] = Count(d.Id) + 1; SaveBag();
                            Msg($"Bought {d.Name}.");
                        }
                    }
                }
                // Rows stack with a 6-pixel gap.
                y += row.height + 6f;
            }
        }

        /// <summary>
        /// Lists every drink with its bag count; drinking lowers the counter and raises _drunk.
        /// </summary>
        private void DrawBagMenu()
        {
            Rect panel = MenuPanel("YOUR DRINKS  (B to close)", out float y, out bool closed);
            if (closed) { SetBagMenu(false); return; }

            foreach (var d in Drinks)
            {
                Rect row = new Rect(panel.x + 12, y, panel.width - 24f, 52f);
                Box(row, CSection);
                var tex = DrinkThumb(d);
                if (tex != null) Picture(new Rect(row.x + 4f, row.y + 4f, 44f, 44f), tex, new Color(0f, 0f, 0f, 0.2f));
                else             Box(new Rect(row.x + 4f, row.y + 4f, 44f, 44f),
                                     new Color(0.85f, 0.65f, 0.15f, 0.6f));
                Label(new Rect(row.x + 56f, row.y + 4f, 220f, LaneH), d.Name,
                      CText, 14f, TextAlignmentOptions.Left, true);
                Label(new Rect(row.x + 56f, row.y + 26f, 220f, 20f), $"x{Count(d.Id)}",
                      CMuted, 12f, TextAlignmentOptions.Left, false);
                // The button is disabled at zero, so this path never takes the counter below zero.
                if (Btn(new Rect(row.xMax - 120f, row.y + 10f, 110f, 32f), "Drink", false, 12.5f, Count(d.Id) > 0))
                {
                    _bag[d.Id] = Count(d.Id) - 1;
                    // Capped at 1.6, the same ceiling DrunkLate clamps to; at 1.5 a drink of
                    // strength 0.3 gives 1.6, not 1.8.
                    _drunk = Mathf.Min(1.6f, _drunk + d.Strength);
                    SaveBag();
                    // Message thresholds: 1.0 or more is wasted, above 0.5 is tipsy, anything
                    // lower is mild.
                    Msg(_drunk >= 1.0f ? "You're wasted."
                      : _drunk > 0.5f ? "You're getting pretty tipsy."
                      : "Feels good.");
                }
                y += row.height + 6f;
            }
        }

        private void DrawDrunkHud() { }

        /// <summary>
        /// Runs at the end of the frame so the sway is applied on top of the camera pose the game
        /// set earlier in the frame.
        /// </summary>
        private void DrunkLate()
        {
            if (_build) return;                 // Build Mode owns the camera pose

            Camera cam = Camera.main;
            if (cam == null) return;
            // A new camera starts with no stored offset, so the undo step below never removes an
            // offset that belonged to the old camera.
            if (cam != _drunkCam) { _drunkCam = cam; _drunkOff = Quaternion.identity; _drunkFovBase = cam.fieldOfView; }
            Transform t = cam.transform;

            // Undo our previous drift first, so this end-of-frame write doesn't
            // ACCUMULATE on top of whatever we wrote last frame. Only if the game
            // hasn't re-posed the camera (e.g. camera-lock) since.
            if (t.localRotation == _drunkWritten) t.localRotation = t.localRotation * Quaternion.Inverse(_drunkOff);

            // Same 0 to 1.6 range the bag menu caps _drunk to.
            float k = Mathf.Clamp(_drunk, 0f, 1.6f);
            // When sober, the offset is reset and the current pose is recorded, so next frame's
            // undo check compares against an identity offset.
            if (k < 0.01f) { _drunkOff = Quaternion.identity; _drunkWritten = t.localRotation; return; }

            float tt = Time.time;
            // Each angle mixes a slow sine with centred Perlin noise (noise minus 0.5, so ±0.5).
            // At k = 1, roll can reach about 9 + 5 = 14 degrees; at k = 1.6, about 22.
            float roll = (Mathf.Sin(tt * 0.8f)  * 9f + (Mathf.PerlinNoise(tt*0.3f, 3.1f)-0.5f) * 10f) * k;
            float pitch= (Mathf.Sin(tt * 1.27f) * 2.5f + (Mathf.PerlinNoise(tt*0.45f,7.7f)-0.5f) * 4f) * k;
            float yaw  = (Mathf.Sin(tt * 0.53f) * 3.5f + (Mathf.PerlinNoise(tt*0.25f,1.3f)-0.5f) * 6f) * k;
            // Euler takes x, y, z, so pitch turns about local X, yaw about local Y, and roll about
            // local Z.
            _drunkOff = Quaternion.Euler(pitch, yaw, roll);
            t.localRotation = t.localRotation * _drunkOff;
            // Stored so next frame can tell whether the game re-posed the camera before undoing
            // the offset.
            _drunkWritten = t.localRotation;

            // Body drift: only while walking free (never during menus / build)
            if (!_tpMenu && !_shopMenu && !_bagMenu)
            {
                // Player lookup or movement can throw; the exception is swallowed so the camera
                // sway above still stands for this frame.
                try
                {
                    // Looked up every frame, not cached.
                    PlayerMovement mv = UnityEngine.Object.FindObjectOfType<PlayerMovement>();
                    // The controller may sit on a parent or a child of the movement component, so
                    // both are searched.
                    var cc = mv != null ? mv.GetComponentInParent<CharacterController>() : null;
                    if (cc == null && mv != null) cc = mv.GetComponentInChildren<CharacterController>();
                    if (cc != null && cc.enabled)
                    {
                        // Camera axes are flattened to the ground plane so the drift never moves
                        // the player up or down.
                        Vector3 right = t.right; right.y = 0f; right.Normalize();
                        Vector3 fwd   = t.forward; fwd.y = 0f; fwd.Normalize();
                        // Sideways sway spans ±1 and forward push ±0.4, both before scaling.
                        float sway = (Mathf.PerlinNoise(tt*0.35f,11.1f)-0.5f) * 2f;
                        float push = (Mathf.PerlinNoise(tt*0.27f, 5.5f)-0.5f) * 0.8f;
                        // Speed is 1.7 × k metres per second times the noise factors, scaled by
                        // frame time. At k = 1 with full sway, that is 1.7 m/s sideways.
                        cc.Move((right*sway + fwd*push) * (1.7f*k) * Time.deltaTime);
                    }
                }
                catch (Exception) {}
            }
        }
        // ================= SITE RESIDENTS =================
        static bool InArea(float[] a, Vector3 p)
        {
            // The area holds two corners as x, z, x, z in any order; Min and Max make the test
            // order-free. Edges count as inside, and height is ignored.
            return p.x >= Mathf.Min(a[0], a[2]) && p.x <= Mathf.Max(a[0], a[2])
                && p.z >= Mathf.Min(a[1], a[3]) && p.z <= Mathf.Max(a[1], a[3]);
        }

        // Move the residents once, around twelve seconds after the site lot has loaded, and again
        // after forty-five in case one was still loading; later only when a retry is due.
        private void SiteNpcStep()
        {
            // The first two passes are timed from scene load; after that, a pass only runs when a
            // retry time has been set.
            float now = Time.time;
            if (_npcPass >= 2)
            {
                // A negative _npcRetryAt means no retry is pending; it is cleared before running
                // so one retry produces one pass.
                if (_npcRetryAt < 0f || now < _npcRetryAt) return;
                _npcRetryAt = -1f;
            }
            else
            {
                // The first pass waits 12 seconds after load, the second 45.
                if (now - _sceneLoadedAt < (_npcPass == 0 ? 12f : 45f)) return;
                _npcPass++;
            }

            foreach (BuildingData b in _buildings)
            {
                // Buildings without a four-number area or at least one spot are skipped.
                if (b.npcArea == null || b.npcArea.Length < 4 || b.npcSpots == null || b.npcSpots.Count == 0) continue;
                // Each building has its own try, so one failure does not stop the rest.
                try { MoveSiteNpcs(b); }
                catch (Exception ex) { LoggerInstance.Warning($"[NPC] {b.id}: couldn't move the characters' spots: {ex.Message}"); }
            }
        }

        // Scan the scene for the schedule actions that send characters into this house's area:
        //   1. every spot a character walks to, works, talks, chats or sits at, collected as site points.
        //   2. every stay in a building that stands inside the area.
        // Spots close together move as one group, so everybody at them stays in line.
        private void MoveSiteNpcs(BuildingData b)
        {
            // Collects action destinations inside the area into points, groups them, and moves
            // each group to one of the building's spots. It then moves meeting points in the area
            // and redirects stays in buildings inside the area.
            float[] area = b.npcArea;
            var points = new List<SitePoint>();
            var foreignIn = new List<NPCEvent_StayInBuilding>();
            // A destination inside the area that wasn't moved before becomes a site point, once.
            void takePoint(Transform t, NPCAction a, string what)
            {
                if (t == null || !InArea(area, t.position) || _npcMoved.Contains(t.GetInstanceID()) || points.Exists(q => q.T == t)) return;
                points.Add(new SitePoint { T = t, Who = NpcName(a), What = what });
            }

            // Passing true includes inactive objects, so schedules that are not running yet are
            // also found.
            foreach (NPCAction act in UnityEngine.Object.FindObjectsOfType<NPCAction>(true))
            {
                if (act == null) continue;
                // Where it walks to or stays: a walk, work, talk, sit, etc. at a stop
                NPCSignal_WalkToLocation walk = act.TryCast<NPCSignal_WalkToLocation>();
                // Types are tried in order, and continue ends the check at the first match; each
                // destination goes to takePoint with the verb used in the log.
                if (walk != null) { takePoint(walk.Destination, act, "walks to"); continue; }
                NPCEvent_LocationBasedAction place = act.TryCast<NPCEvent_LocationBasedAction>();
                if (place != null) { takePoint(place.Destination, act, "does something at"); continue; }
                NPCEvent_LocationDialogue talk = act.TryCast<NPCEvent_LocationDialogue>();
                if (talk != null) { takePoint(talk.Destination, act, "waits to talk at"); continue; }
                NPCEvent_Conversate chat = act.TryCast<NPCEvent_Conversate>();
                // A chat with no location is skipped.
                if (chat != null) { if (chat.Location != null) takePoint(chat.Location.transform, act, "chats at"); continue; }
                NPCEvent_Sit sit = act.TryCast<NPCEvent_Sit>();
                // Sit actions pass the largest small parent of the seat set, so the bench or chair
                // moves with its seat.
                if (sit != null)
                { if (sit.SeatSet != null) takePoint(SeatRoot(sit.SeatSet.transform, area), act, "sits at"); continue; }
                // A stay in a building that stands inside this area
                NPCEvent_StayInBuilding stay = act.TryCast<NPCEvent_StayInBuilding>();
                // Stays are only collected here; they are redirected after the meeting points are
                // handled.
                if (stay != null && stay.Building != null && InArea(area, stay.Building.transform.position))
                    foreignIn.Add(stay);
            }

            // ---- Meet up: take everybody who's going to the same spot as one group and move that group
            //      to one of the house's spots; everybody keeps their own relative position ----
            var groups = new List<List<SitePoint>>();
            // Each point joins the first group whose first member is within 4 metres (16 is 4
            // squared). Only the first member is compared, so a group can spread wider than 4
            // metres.
            foreach (SitePoint sp in points)
            {
                List<SitePoint> c = groups.Find(x => (x[0].T.position - sp.T.position).sqrMagnitude < 16f);
                if (c != null) c.Add(sp);
                else { groups.Add(new List<SitePoint> { sp }); }
            }
            // One spot counter is shared by groups and meeting points and wraps by modulo; with 3
            // spots and 5 moves, the spots used are 0, 1, 2, 0, 1.
            int spot = 0;
            foreach (List<SitePoint> c in groups)
            {
                Vector3 center = Vector3.zero;
                foreach (SitePoint p in c) center += p.T.position;
                // Average position of the group, used as the anchor that is placed on the spot.
                center /= c.Count;
                float[] s = b.npcSpots[spot++ % b.npcSpots.Count];
                Vector3 headAt = new Vector3(s[0], s[1], s[2]);
                foreach (SitePoint p in c)
                {
                    // Each member keeps its offset from the group centre, so people at a table
                    // stay arranged around it.
                    Vector3 t2 = headAt + (p.T.position - center);
                    NavMeshHit nh;
                    // Snaps to the nearest nav mesh point within 6 metres on any area mask; if
                    // none is found, the raw position is used.
                    if (NavMesh.SamplePosition(t2, out nh, 6f, -1)) t2 = nh.position;
                    Vector3 was = p.T.position;
                    p.T.position = t2;
                    // Recorded by instance id so later passes can recognise what was already
                    // moved.
                    _npcMoved.Add(p.T.GetInstanceID());
                    // Seats may have been hidden, so they are made visible and solid again after
                    // the move.
                    if (p.What == "sits at") ShowAgain(p.T);
                    LoggerInstance.Msg($"[NPC] {b.id}: {p.Who} {p.What} '{p.T.name}' - moved from ({was.x:F1}, {was.z:F1}) to ({t2.x:F1}, {t2.y:F1}, {t2.z:F1}).");
                }
            }

            // ---- Customer and supplier meeting points in this area move whole, with their stand point
            //      and whatever else the characters read from them (teleport point, containers, delivery
            //      bays). An occupied supplier point is tried again later ----
            foreach (DeliveryLocation del in UnityEngine.Object.FindObjectsOfType<DeliveryLocation>(true))
            {
                if (del == null) continue;
                // Falls back to the location's own transform when there is no stand point.
                Transform stand = del.CustomerStandPoint != null ? del.CustomerStandPoint : del.transform;
                // Skips meeting points already moved, whether by this building or an earlier pass.
                if (_npcMoved.Contains(del.GetInstanceID())) continue;
                // Either the stand point or the root inside the area is enough.
                if (!InArea(area, stand.position) && !InArea(area, del.transform.position)) continue;
                // The teleport point is moved along with the stand point, by the same offset.
                MoveMeeting(b, del.transform, stand,
                    new Transform[] { del.TeleportPoint }, "customer meeting point '" + del.LocationName + "'", ref spot);
                _npcMoved.Add(del.GetInstanceID());
            }
            foreach (SupplierLocation sup in UnityEngine.Object.FindObjectsOfType<SupplierLocation>(true))
            {
                if (sup == null) continue;
                Transform stand = sup.SupplierStandPoint != null ? sup.SupplierStandPoint : sup.transform;
                if (_npcMoved.Contains(sup.GetInstanceID())) continue;
                if (!InArea(area, stand.position) && !InArea(area, sup.transform.position)) continue;
                // An occupied supplier point is left alone, and a pass is scheduled 30 seconds
                // later.
                if (sup.IsOccupied) { _npcRetryAt = Time.time + 30f; continue; }
                List<Transform> extra = new List<Transform>();
                // Each optional part has its own try, so one failing read does not drop the
                // others.
                try { if (sup.PoI != null) extra.Add(sup.PoI.transform); } catch (Exception) {}
                try { if (sup.GenericContainer != null) extra.Add(sup.GenericContainer.transform); } catch (Exception) {}
                try { if (sup.DeliveryBays != null) foreach (var bay in sup.DeliveryBays) if (bay != null) extra.Add(bay.transform); }
                    catch (Exception) {}
                MoveMeeting(b, sup.transform, stand, extra.ToArray(),
                    "supplier meeting point '" + sup.LocationName + "'", ref spot);
                _npcMoved.Add(sup.GetInstanceID());
            }


            // ---- A stay in a building inside this area goes to the nearest enterable building
            //      outside it instead ----
            if (foreignIn.Count > 0)
            {
                // Without the true flag, only active buildings are candidates.
                Il2CppArrayBase<NPCEnterableBuilding> all = UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>();
                foreach (NPCEvent_StayInBuilding ev in foreignIn)
                {
                    Vector3 from = ev.Building.transform.position;
                    NPCEnterableBuilding near = null;
                    float nearDist = float.MaxValue;
                    // Picks the closest building outside the area by squared distance; buildings
                    // inside the area are never chosen.
                    foreach (NPCEnterableBuilding eb in all)
                    {
                        if (eb == null || InArea(area, eb.transform.position)) continue;
                        float d = (eb.transform.position - from).sqrMagnitude;
                        if (d < nearDist) { nearDist = d; near = eb; }
                    }
                    // If every building lies inside the area, the stay is left as it was.
                    if (near == null) continue;
                    string was = ev.Building.BuildingName;
                    ev.Building = near;
                    // The door is cleared because it belonged to the old building.
                    ev.Door = null;
                    // The square root turns the squared distance into metres for the log.
                    LoggerInstance.Msg($"[NPC] {b.id}: {NpcName(ev)} went into '{was}' - now goes into '{near.BuildingName}' ({Mathf.Sqrt(nearDist):F0} m away).");
                }
            }

            // The pass counter was already raised before this call, so 1 means the first pass;
            // later passes do not repeat this note.
            if (points.Count == 0 && foreignIn.Count == 0 && spot == 0 && _npcPass == 1)
                LoggerInstance.Msg($"[NPC] {b.id}: no character goes into this area.");
        }

        // Put the whole meeting point (root) at its spot and move the stand point and anything else the
        // characters read from it along by the same offset, keeping everything relative to everything else.
        private void MoveMeeting(BuildingData b, Transform root, Transform stand, Transform[] extra, string what, ref int spot)
        {
            // Uses the next shared spot and advances the caller's counter through ref.
            float[] p = b.npcSpots[spot++ % b.npcSpots.Count];
            Vector3 at = new Vector3(p[0], p[1], p[2]);
            NavMeshHit nh;
            if (NavMesh.SamplePosition(at, out nh, 6f, -1)) at = nh.position;
            Vector3 was = stand.position;
            // The offset is measured from the stand point, so the stand point lands on the spot
            // and everything else keeps its position relative to it.
            Vector3 d = at - was;
            // Moving the root also moves its children, including the stand point when it is a
            // child.
            root.position += d;
            // A stand point under the root already moved with it; moving it again would double the
            // offset.
            if (stand != null && !stand.IsChildOf(root)) stand.position += d;
            if (extra != null)
                foreach (Transform t in extra)
                    if (t != null && !t.IsChildOf(root) && !(stand != null && t.IsChildOf(stand)))
                        t.position += d;
            LoggerInstance.Msg($"[NPC] {b.id}: {what} moved from ({was.x:F1}, {was.z:F1}) to ({at.x:F1}, {at.y:F1}, {at.z:F1}).");
        }

        /// <summary>
        /// Falls back to the action object's name when the character cannot be read.
        /// </summary>
        private static string NpcName(NPCAction a)
        {
            // So the log says which character it is rather than which action object.
            try { if (a.npc != null) return a.npc.gameObject.name; } catch (Exception) {}
            return a.gameObject.name;
        }

        // Where to stand: the highest small parent of the seat inside the area, so moving the root moves everything
        private static Transform SeatRoot(Transform seat, float[] area)
        {
            // Climbs while the parent is inside the area, small, and not named with
            // "Construction", so large structures are never lifted.
            Transform root = seat;
            while (root.parent != null && InArea(area, root.parent.position) &&
                   SmallThing(root.parent) && !root.parent.name.Contains("Construction")) root = root.parent;
            return root;
        }

        // Something under three metres across in every direction (or with no renderers): a chair or bench that moves WITH the seat
        private static bool SmallThing(Transform t)
        {
            // Joins the bounds of every renderer below t, inactive ones included.
            bool any = false; Bounds b = new Bounds();
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // No renderers counts as small. Bounds of 2.5 × 1 × 0.8 are small; any side of 3
            // metres or more is not.
            return !any || Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) < 3f;
        }

        // Show again anything we hid, switching colliders back too, so it can be moved and seen
        private void ShowAgain(Transform root)
        {
            // Each renderer is also removed from _ourHidden, so it is no longer tracked as hidden.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r != null) { r.enabled = true; _ourHidden.Remove(r.GetInstanceID()); }
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
                if (c != null) c.enabled = true;
        }

        // ================= TELEPORT =================
        private void TeleportUpdate()
        {
            // F5 toggles the menu except in build mode; Escape closes it, and entering build mode
            // closes it too.
            if (Input.GetKeyDown(KeyCode.F5) && !_build) SetTpMenu(!_tpMenu);
            if (_tpMenu && Input.GetKeyDown(KeyCode.Escape)) SetTpMenu(false);
            if (_tpMenu && _build) SetTpMenu(false);

            // "Inside" was requested for a spot whose interior wasn't built yet:
            // once it's up, go in.
            if (_tpPendingInside != null)
            {
                // The pending request expires at its deadline.
                if (Time.time > _tpPendingUntil) { _tpPendingInside = null; return; }
                InteriorState st;
                // Waits for an active interior with a shell before moving the player in.
                if (_states.TryGetValue(_tpPendingInside, out st) && st.Active && st.ShellT != null)
                {
                    TeleportPlayer(InsideSpot(st));
                    LoggerInstance.Msg($"[TP] Inside '{_tpPendingInside}'.");
                    _tpPendingInside = null;
                }
            }
        }

        private void SetTpMenu(bool on)
        {
            // Repeated calls do nothing, so the saved cursor state is never overwritten by the
            // menu's own unlocked cursor.
            if (on == _tpMenu) return;
            _tpMenu = on;
            // With the shop or bag menu open, that menu holds the cursor and the frozen player.
            if (_shopMenu || _bagMenu) return;
            if (on)
            {
                // Cursor state is saved before the cursor is freed for clicking, then restored
                // after RestorePlayer when the menu closes.
                _tpCursorVis = Cursor.visible;
                _tpCursorLock = Cursor.lockState;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                FreezePlayer();
            }
            else
            {
                RestorePlayer();
                Cursor.visible = _tpCursorVis;
                Cursor.lockState = _tpCursorLock;
            }
        }

        /// <summary>
        /// Counts as having an interior if any one holds: a six-number free box, a root path, or a
        /// root with at least one blocker.
        /// </summary>
        private static bool HasInterior(BuildingData b)
        {
            return (b.freeBox != null && b.freeBox.Length == 6)
                || !string.IsNullOrEmpty(b.rootPath)
                || (!string.IsNullOrEmpty(b.root) && b.blockers != null && b.blockers.Length > 0);
        }

        // A floor point indoors, pulled onto the floor via the nav mesh.
        private Vector3 InsideSpot(InteriorState st)
        {
            // The shell's local x/z origin, at floor height plus 0.15 m, converted to
            // world space.
            Vector3 c = st.ShellT.TransformPoint(new Vector3(0f, st.YMin + 0.15f, 0f));
            NavMeshHit h;
            // Snaps to nav mesh within 3 metres and lifts 0.1 metres so the player does not start
            // inside the floor.
            if (NavMesh.SamplePosition(c, out h, 3f, -1)) c = h.position;
            return c + Vector3.up * 0.1f;
        }

        // Moves the real, shared player - not a copy - to a world position. Used for
        // both OUTSIDE and INSIDE destinations.
        private void TeleportPlayer(Vector3 p)
        {
            try
            {
                // The game's own teleport is tried first; if it succeeds, the method returns.
                PlayerMovement m = UnityEngine.Object.FindObjectOfType<PlayerMovement>();
                if (m != null) { m.Teleport(p, false); return; }
            }
            catch (Exception ex) { LoggerInstance.Warning("[TP] Game teleport failed: " + ex.Message); }

            try
            {
                // Reached when no movement component is found or the teleport threw; the player's
                // transform is set directly.
                Player pl = UnityEngine.Object.FindObjectOfType<Player>();
                if (pl != null) pl.transform.position = p;
            }
            catch (Exception ex) { LoggerInstance.Warning("[TP] Couldn't move you: " + ex.Message); }
        }

        private void GoTo(BuildingData b, bool inside)
        {
            // The building's stored position is used as its door and snapped to nav mesh within 4
            // metres.
            Vector3 door = new Vector3(b.pos[0], b.pos[1], b.pos[2]);
            NavMeshHit hit;
            if (NavMesh.SamplePosition(door, out hit, 4f, -1)) door = hit.position;

            // If the shell is already built, spawn from the same computed floor
            // position the enter trigger uses - a direct jump is inside at once.
            InteriorState st;
            // An active shell means the player can be put inside at once.
            if (inside && _states.TryGetValue(b.id, out st) && st.Active && st.ShellT != null)
            {
                TeleportPlayer(InsideSpot(st));
            }
            else
            {
                TeleportPlayer(door + Vector3.up * 0.1f);
                // Otherwise the player lands at the door, and TeleportUpdate has 8 seconds to
                // finish the move inside once the shell is up.
                if (inside) { _tpPendingInside = b.id; _tpPendingUntil = Time.time + 8f; _nextCheck = 0f; }
            }

            // Logs the id when the building has no name.
            LoggerInstance.Msg($"[TP] -> {b.name ?? b.id} ({(inside ? "inside" : "outside")})");
            // Closing the menu also restores the player and the cursor.
            SetTpMenu(false);
        }
    }
}
