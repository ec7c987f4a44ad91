/*
 * Matches the game's stay-in-building schedule events to the mod's active interiors, takes over
 * the NPCs those events send inside, and moves them through a door and between route points.
 * NpcStep is the per-frame entry point. It refreshes an NPC list and door states every 5 s and
 * lets PullInsideStep claim new NPCs every 2 s. Every 0.3 s it advances each controlled NPC:
 * DoorPhase handles phases 0/1 going in and 10/11 going out, and NextPoint, drawing on PointsFor,
 * picks the route points once the NPC is inside (phase 2). Controlled NPCs live in _npcs, keyed by
 * NPC instance ID, with the interior and route edits coming from _states and _edits.buildings. An
 * interior only takes part after BakeNav has set NavReady and filled each door's LinkOut and
 * LinkIn.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        // ------------------------- state -------------------------
        /// <summary>One interior of ours (a building's room) with everything it changed, keyed by building id in _states.</summary>
        public class InteriorState
        {
            public string Id;
            public bool Active, Built, Failed;
            // Set by BakeNav once the navmesh and the door links exist.
            public bool NavReady;
            public string ShopOwner;
            public bool OwnerOnly;
            // The room envelope; point and box coordinates are in ShellT's local space.
            public GameObject Shell;
            public Transform ShellT;
            public Material Mat;
            // Half extents of the room in x and z, and its floor and ceiling heights (shell local).
            public float HX, HZ, YMin, YMax;
            public GameObject NavGo;
            public List<DoorRt> Doors = new List<DoorRt>();
            // Records of what opening the interior changed, so it can be switched back.
            public List<GameObject> Enabled = new List<GameObject>();
            public List<Renderer> HiddenRenderers = new List<Renderer>();
            public List<Collider> Colliders = new List<Collider>();
            public List<(Renderer R, Material[] Orig, Material[] Glass)> GlassSwaps = new List<(Renderer R, Material[] Orig, Material[] Glass)>();
            // Automatic walls (tunnels, faces) and the user's placed objects.
            public List<GameObject> Auto = new List<GameObject>();
            public List<GameObject> User = new List<GameObject>();
        }

        /// <summary>A working door of ours: a pivot that turns between 0 (shut) and Target degrees.</summary>
        public class DoorRt
        {
            public string Name;
            public InteriorState Owner;
            public Transform Pivot;
            public Quaternion BaseRot = Quaternion.identity;
            // Turning direction: Sign is the door's own side, a nonzero Swing overrides it.
            public float Sign = 1f, Swing;
            public float Angle, Target;
            // Degrees per second.
            public float Speed = 90f;
            public bool IsOpen;
            // Out points from the room to the street; Wdir runs along the leaf.
            public Vector3 Out, Wdir, Center;
            public float Width, Height, Bottom;
            public List<Collider> LeafColliders = new List<Collider>();
            public Il2CppScheduleOne.Interaction.InteractableObject Io;
            public int StaticDoorId;
            // Locked until the house is bought.
            public bool Lock;
            // Opened for an NPC: closed again after NpcUntil.
            public bool NpcOpened;
            public float NpcUntil;
            // Navmesh link ends outside and inside the threshold (BakeNav).
            public Vector3 LinkOut, LinkIn;
        }

        /// <summary>An NPC under mod control: its interior, route point and door phase.</summary>
        public class NpcCtl
        {
            public NPC Npc;
            public Il2CppScheduleOne.NPCs.NPCMovement Mv;
            public InteriorState St;
            // 0/1 going in, 2 inside on the route, 10/11 going out.
            public int Phase;
            public float PhaseT;
            // Current point index (-1 none), position in the own-point order, visit start (int.MinValue = not looked up).
            public int Point = -1, Seq = -1, Visit = int.MinValue;
            public bool Walking;
            public float WalkStart, Until;
            // Stuck detection.
            public Vector3 LastPos;
            public float LastMove;
            // Slide (NpcCrossFrame).
            public bool Sliding, KeepAgentOff;
            public Vector3 SlideFrom, SlideTo;
            public float SlideT0, SlideDur;
        }

        private readonly Dictionary<string, InteriorState> _states = new Dictionary<string, InteriorState>();
        // Controlled NPCs by instance id.
        private readonly Dictionary<int, NpcCtl> _npcs = new Dictionary<int, NpcCtl>();
        private readonly List<NPC> _npcList = new List<NPC>();
        private readonly List<NPCEvent_StayInBuilding> _stayEvents = new List<NPCEvent_StayInBuilding>();
        private readonly Dictionary<long, bool> _evMatch = new Dictionary<long, bool>();
        private float _stayEventsNext, _pullNext, _npcDiagNext, _npcListNext, _npcNext;
        private int _agentType = int.MinValue;

        /// <summary>The active interior one of whose doors is this game door, or failing that, the one with a door within 4 m of the NPC.</summary>
        private InteriorState InteriorForDoor(Il2CppScheduleOne.Doors.StaticDoor door, Vector3 npcPos)
        {
            // A null door gives id 0, and doors with StaticDoorId 0 are skipped, so a null door
            // can only match through the distance pass below.
            int id = door != null ? door.GetInstanceID() : 0;
            foreach (InteriorState st in _states.Values)
            {
                if (st.Active && st.NavReady)
                {
                    foreach (DoorRt d in st.Doors) { if (d.StaticDoorId != 0 && d.StaticDoorId == id) return st; }
                }
            }

            // Runs only when no interior matched by door id, so an exact door match anywhere beats
            // proximity; among close doors, the first interior in dictionary order wins.
            foreach (InteriorState st in _states.Values)
            {
                if (st.Active && st.NavReady)
                {
                    foreach (DoorRt d in st.Doors) { if (Vector3.Distance(d.Center, npcPos) < 4f) return st; }
                }
            }

            return null;
        }

        /// <summary>
        /// The stay events, from a cache refreshed every minute.
        /// </summary>
        private List<NPCEvent_StayInBuilding> StayEvents()
        {
            if (Time.time >= _stayEventsNext)
            {
                // Refreshed at most once per 60 s; FindObjectsOfType(true) also returns inactive
                // objects, and the scene check drops objects that do not belong to a valid scene.
                _stayEventsNext = Time.time + 60f;
                _stayEvents.Clear();
                // If the search throws, the list stays empty until the next refresh a minute
                // later.
                try { foreach (NPCEvent_StayInBuilding e in GameObject.FindObjectsOfType<NPCEvent_StayInBuilding>(true)) if (e != null && e.gameObject.scene.IsValid()) _stayEvents.Add(e); }
                catch (Exception) { }
            }
            return _stayEvents;
        }

        private bool EventMatches(InteriorState st, NPCEvent_StayInBuilding ev)
        {
            if (ev == null) return false;
            // Cache key: event id shifted up 20 bits, XOR the low 20 bits of the interior id's
            // hash, XOR the door count shifted up 50 bits, so a change in door count forces a
            // fresh check; e.g. id 5, hash bits 0xABC, 2 doors gives (5<<20)^0xABC^(2<<50).
            long key = ((long)ev.GetInstanceID() << 20) ^ (st.Id.GetHashCode() & 0xFFFFF) ^ ((long)st.Doors.Count << 50);
            bool hit;
            if (_evMatch.TryGetValue(key, out hit)) return hit;
            bool raw = EventMatchesRaw(st, ev);
            _evMatch[key] = raw;
            return raw;
        }

        private bool EventMatchesRaw(InteriorState st, NPCEvent_StayInBuilding ev)
        {
            // The event's own door first, then the doors and the position of its building.
            bool DoorMatch(Il2CppScheduleOne.Doors.StaticDoor door)
            {
                if (door == null) return false;
                int did = door.GetInstanceID();
                foreach (DoorRt d in st.Doors) if (d.StaticDoorId != 0 && d.StaticDoorId == did) return true;
                return false;
            }
            // An exception from the event's own door is swallowed so the building doors and
            // position checks still get their chance.
            try { if (DoorMatch(ev.Door)) return true; } catch (Exception) { }
            try
            {
                var gb = ev.Building;
                if (gb == null) return false;
                var bd = gb.Doors;
                if (bd != null) for (int k = 0; k < bd.Length; k++) if (DoorMatch(bd[k])) return true;
                if (st.ShellT != null)
                {
                    Vector3 bp = gb.transform.position, sp = st.ShellT.position;
                    bp.y = sp.y = 0f;
                    // Horizontal distance only; the limit is the larger of 8 m and the shell's
                    // bigger half-extent plus 4 m, e.g. HX 5, HZ 3 gives 9 m, HX 2, HZ 1 gives 8
                    // m.
                    if (Vector3.Distance(bp, sp) < Mathf.Max(8f, Mathf.Max(st.HX, st.HZ) + 4f)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>Finds active stay events that put an NPC into one of ours and takes control of that NPC (bringing it out of the game's building first). Every 30 s the matching schedules are logged.</summary>
        private void PullInsideStep()
        {
            // Throttled to one pass every 2 s.
            if (Time.time < _pullNext) return;
            _pullNext = Time.time + 2f;
            // The schedule log is collected only on passes at least 30 s apart.
            bool diag = Time.time >= _npcDiagNext;
            if (diag) _npcDiagNext = Time.time + 30f;

            foreach (InteriorState st in _states.Values)
            {
                if (!st.Active || !st.NavReady) continue;
                // e may stay null; the event is then still logged but nobody is routed.
                _edits.buildings.TryGetValue(st.Id, out BuildingEdits e);
                var diagSb = diag ? new StringBuilder() : null;
                foreach (NPCEvent_StayInBuilding ev in StayEvents())
                {
                    try
                    {
                        if (ev.npc == null || !EventMatches(st, ev)) continue;

                        NPC npc = ev.npc;
                        string nm = SafeNpcName(npc) ?? npc.name;
                        bool ours = _npcs.ContainsKey(npc.GetInstanceID());
                        bool active = ev.IsActive;
                        bool ingame = ev.InBuilding;

                        if (diagSb != null)
                        {
                            // StartTime is read as hours*100+minutes: 1430 becomes 870 minutes,
                            // and with Duration 90 the end is 960, printed 16:00; an end past
                            // midnight wraps, e.g. 2330 plus 60 prints 0:30.
                            int st0 = ev.StartTime, a0 = st0 / 100 * 60 + st0 % 100, a1 = a0 + ev.Duration;
                            float dist = st.ShellT != null ? Vector3.Distance(npc.transform.position, st.ShellT.position) : -1f;
                            diagSb.Append($"\n   {nm}: {a0/60}:{a0%60:00}-{a1/60%24}:{a1%60:00} active={active} in_game_building={ingame} ours={ours} at {dist:0} m");
                        }

                        // Skips NPCs already under control, events not running now, and buildings
                        // without edits or points.
                        if (ours || !active || e == null || e.points.Count == 0) continue;
                        // An NPC with neither own points nor loose points in this building is left
                        // to the game.
                        if (PointsFor(e, SafeNpcName(npc)).Count == 0) continue;

                        string how = "on the way";
                        if (ingame)
                        {
                            // The NPC is invisible in the game's own building.
                            LoggerInstance.Msg($"[NPC] {nm} was inside '{st.Id}' (invisible): comes out and walks in.");
                            // The event's exit brings the NPC out of the game's hidden building
                            // before the mod walks it to the real door.
                            ev.ExitBuilding();
                            how = "leaves the game building";
                        }
                        else
                        {
                            bool other = false;
                            // Reading isInBuilding is guarded so a throw counts as not being in a
                            // building.
                            try { other = npc.isInBuilding; } catch (Exception) { }
                            if (other) { try { npc.ExitBuilding(npc.CurrentBuilding); } catch (Exception) { } how = "leaves another building to come"; }
                        }
                        TakeControl(st, e, npc, how);
                    }
                    catch (Exception x) { LoggerInstance.Warning("[NPC] Couldn't route an NPC: " + x.Message); }
                }
                if (diagSb != null) LoggerInstance.Msg($"[NPC] Schedules for '{st.Id}' ({GameMinutes() / 60}:{GameMinutes() % 60:00}):{(diagSb.Length > 0 ? diagSb.ToString() : " NOBODY")}");
            }
        }

        /// <summary>Puts an NPC under mod control and starts it on the building's route.</summary>
        private void TakeControl(InteriorState st, BuildingEdits e, NPC npc, string why)
        {
            // Until 0 means an idle NPC would pick its next point at once.
            var c = new NpcCtl { Npc = npc, Mv = npc.Movement, St = st, Until = 0 };
            // Without a Movement component nothing is registered.
            if (c.Mv == null) return;

            // When both the door and the player are far away, the NPC
            // appears on the sidewalk in front of the door.
            try
            {
                if (st.Doors.Count > 0)
                {
                    var d0 = st.Doors[0];
                    float distNpc = Vector3.Distance(npc.transform.position, d0.Center);
                    float distPlayer = Vector3.Distance(PlayerPos(), d0.Center);
                    // Only when both the NPC and the player are over 30 m from the first door: the
                    // NPC is warped 4 m out from the door at its bottom height, snapped to navmesh
                    // within 3 m, or left unsnapped if sampling finds nothing.
                    if (distNpc > 30 && distPlayer > 30)
                    {
                        Vector3 start = d0.Center + d0.Out * 4f;
                        start.y = d0.Bottom;
                        if (NavMesh.SamplePosition(start, out NavMeshHit sh, 3f, NavMesh.AllAreas))
                            start = sh.position;
                        c.Mv.Warp(start);
                        why += $", was {distNpc:0} m away: appears on the sidewalk";
                    }
                }
            } catch (Exception x) { LoggerInstance.Warning("[NPC] Couldn't bring them closer: " + x.Message); }

            // Resets the stuck detection that DoorPhase uses.
            c.LastPos = npc.transform.position;
            c.LastMove = Time.time;
            // The phase matches his position: one inside continues in the building, one outside goes through the door.
            c.Phase = InsideShell(st, npc.transform.position) ? 2 : 0;
            // Keyed by NPC instance id, so a second takeover replaces the earlier controller.
            _npcs[npc.GetInstanceID()] = c;
            NextPoint(c, e);
            LoggerInstance.Msg($"[NPC] {SafeNpcName(npc) ?? npc.name} -> route of '{st.Id}' ({why}).");
        }

        /// <summary>Schedule helper: a stay event that put the NPC inside one of ours. On a miss, names the situation for the log.</summary>
        private bool TryTakeNpc(NPCEvent_StayInBuilding ev)
        {
            NPC npc = ev.npc;
            if (npc == null) return false;

            InteriorState st = null;
            foreach (InteriorState x in _states.Values)
            {
                if (x.Active && x.NavReady && EventMatches(x, ev)) { st = x; break; }
            }
            // Falls back to the event door's id, then to any interior door within 4 m of the NPC.
            if (st == null) st = InteriorForDoor(ev.Door, npc.transform.position);
            if (st == null)
            {
                // Near an interior that could not be matched: log the situation instead of just nothing.
                foreach (InteriorState x in _states.Values)
                    if (x.Active && x.ShellT != null && Vector3.Distance(x.ShellT.position, npc.transform.position) < 20f)
                        LoggerInstance.Msg($"[NPC] {SafeNpcName(npc) ?? npc.name} enters a building next to '{x.Id}' but not this one (navmesh ready: {x.NavReady}).");
                // The nearby-interior scan only logs; no NPC is taken in that case.
                return false;
            }
            if (!_edits.buildings.TryGetValue(st.Id, out BuildingEdits e) || e.points.Count == 0)
            {
                LoggerInstance.Msg($"[NPC] {SafeNpcName(npc)}: '{st.Id}' has no route points."); return false;
            }
            if (PointsFor(e, SafeNpcName(npc)).Count == 0)
            {
                LoggerInstance.Msg($"[NPC] {SafeNpcName(npc)}: no own route or loose points in '{st.Id}'."); return false;
            }

            // Same registration as TakeControl but without the warp toward the door.
            var c = new NpcCtl { Npc = npc, Mv = npc.Movement, St = st, Until = 0 };
            if (c.Mv == null) return false;
            c.LastPos = npc.transform.position;
            c.LastMove = Time.time;
            c.Phase = InsideShell(st, npc.transform.position) ? 2 : 0;
            _npcs[npc.GetInstanceID()] = c;
            NextPoint(c, e);
            LoggerInstance.Msg($"[NPC] {SafeNpcName(npc) ?? npc.name} walks into '{st.Id}'.");
            return true;
        }

        /// <summary>
        /// Route point indices for one NPC: own points of this visit (visit = start
        /// time in minutes from midnight, or -1), else own points without a visit,
        /// else own points of any visit, else the loose points of the building.
        /// Own marked points always win over loose ones.
        /// </summary>
        private static List<int> PointsFor(BuildingEdits e, string npcName, int visit = -1)
        {
            // Ownership is a case-insensitive name match; a point with an empty npc is never
            // owned.
            bool Mine(PointData p) { return !string.IsNullOrEmpty(p.npc) && string.Equals(p.npc, npcName, StringComparison.OrdinalIgnoreCase); }

            var own = new List<int>();
            // The visit pass runs only for a real visit; -1 skips straight to visit-less points.
            if (visit >= 0)
                for (int i = 0; i < e.points.Count; i++)
                    if (Mine(e.points[i]) && e.points[i].visit == visit) own.Add(i);

            if (own.Count == 0)
                for (int i = 0; i < e.points.Count; i++)
                    if (Mine(e.points[i]) && e.points[i].visit < 0) own.Add(i);

            // Any owned point still wins over the loose pool.
            if (own.Count == 0)
                for (int i = 0; i < e.points.Count; i++)
                    if (Mine(e.points[i])) own.Add(i);

            // No owned point on the route at all: the loose points in the building.
            if (own.Count > 0) return own;

            // Example: points 0 (Bob, visit 600), 1 (Bob, visit -1), 2 and 3 loose: Bob at visit
            // 600 gets [0], at 720 gets [1], an unnamed NPC gets [2, 3]; if every point belongs to
            // others, the result is empty.
            var loose = new List<int>();
            for (int i = 0; i < e.points.Count; i++)
                if (string.IsNullOrEmpty(e.points[i].npc)) loose.Add(i);
            return loose;
        }

        /// <summary>Start time (minutes after midnight) of this NPC's stay event in this building that is running now or starts within 30 minutes; -1 if there is none.</summary>
        private int VisitNow(InteriorState st, string name)
        {
            int gm = GameMinutes();
            // A negative game time means no visit can be found.
            if (gm < 0) return -1;
            foreach (NPCEvent_StayInBuilding ev in StayEvents())
            {
                try
                {
                    // Events on inactive GameObjects are ignored here, unlike in the cached list
                    // itself.
                    if (ev == null || ev.npc == null || !ev.gameObject.activeSelf) continue;
                    if (!string.Equals(SafeNpcName(ev.npc), name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!EventMatches(st, ev)) continue;
                    int s = ev.StartTime, a0 = s / 100 * 60 + s % 100;
                    // Checks the event's own span and a 30-minute span ending at its start,
                    // wrapped past midnight: start 00:10 (a0 10) gives a lead span starting at
                    // 1420, i.e. 23:40.
                    if (InWindow(gm, a0, ev.Duration) || InWindow(gm, (a0 - 30 + 1440) % 1440, 30)) return a0;
                }
                catch (Exception) { }
            }
            return -1;
        }

        /// <summary>Next target for NPC: for routes with own points the next own point in order, otherwise a random loose point other than the current one.</summary>
        private void NextPoint(NpcCtl c, BuildingEdits e)
        {
            // int.MinValue marks a visit not yet looked up, so the lookup happens once per
            // controller.
            if (c.Visit == int.MinValue) c.Visit = VisitNow(c.St, SafeNpcName(c.Npc));
            var own = PointsFor(e, SafeNpcName(c.Npc), c.Visit);
            if (own.Count == 0) return;
            bool outside = c.Phase < 2 && c.St.Doors.Count > 0;

            // PointsFor returns either only owned points or only loose ones, so the first entry
            // decides the mode.
            if (!string.IsNullOrEmpty(e.points[own[0]].npc))
            {
                // Owned points are walked in list order and wrap around, e.g. with 3 points Seq 2
                // goes back to 0. Outside, the order moves on only once the NPC is in.
                int next = (c.Seq + 1) % own.Count;
                if (!outside) c.Seq = next;
                c.Point = own[next];
            }
            else
            {
                // Not the current point and not taken by anyone else, if possible.
                var cand = new List<int>();
                // The current point is allowed only when it is the sole option.
                foreach (int i in own)
                    if (i != c.Point || own.Count <= 1)
                    {
                        bool reserved = false;
                        foreach (NpcCtl o in _npcs.Values)
                            if (!ReferenceEquals(o, c) && ReferenceEquals(o.St, c.St) && o.Point == i) { reserved = true; break; }
                        if (!reserved) cand.Add(i);
                    }
                // If every point is reserved, any point may be chosen, even a shared one.
                if (cand.Count == 0) cand.AddRange(own);
                c.Point = cand[UnityEngine.Random.Range(0, cand.Count)];
            }

            // Outside, the NPC first walks to the doorstep; inside, it slides to the point.
            var p = e.points[c.Point];
            // Point coordinates are stored in the shell's local space.
            Vector3 wp = c.St.ShellT.TransformPoint(new Vector3(p.p[0], p.p[1], p.p[2]));
            // Outside the shell the NPC is walked by the game agent to the outer link end; the
            // real point is picked again when DoorPhase reaches phase 2.
            if (outside)
            {
                wp = c.St.Doors[0].LinkOut;
                c.Mv.SetDestination(wp);
            }
            else
            {
                StartSlide(c, wp, true);
            }
            // WalkStart drives both the 3 s re-issue in DoorPhase and the 25 s give-up in NpcStep.
            c.Walking = true;
            c.WalkStart = Time.time;
        }

        /// <summary>Takes an NPC through its building's first door: in (phases 0 and 1) or out (phases 10 and 11). Returns true when the NPC has left (control released).</summary>
        private bool DoorPhase(NpcCtl c, BuildingEdits e)
        {
            float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

            // Only the first door is ever used for entering and leaving.
            DoorRt dr = c.St.Doors[0];
            Vector3 pos = c.Npc.transform.position;
            // Any move whose squared length exceeds 0.25 counts as progress; 6 s without one
            // counts as stuck.
            if ((pos - c.LastPos).sqrMagnitude > 0.25f) { c.LastPos = pos; c.LastMove = Time.time; }
            bool stuck = Time.time - c.LastMove > 6f;

            switch (c.Phase)
            {
                case 0: // going to the doorstep
                    // An NPC already inside the shell skips the door and starts its route.
                    if (InsideShell(c.St, pos)) { c.Phase = 2; NextPoint(c, e); break; } // came inside by another way
                    // The door is used within 1.1 m of the outer link end horizontally, or within
                    // 4 m if the NPC has stopped moving.
                    if (Flat(pos, dr.LinkOut) < 1.1f || (stuck && Flat(pos, dr.LinkOut) < 4f))
                    {
                        // The door swings away from the NPC; NpcOpened and NpcUntil let
                        // AutoDoorsForNpcs close it later but not within the next 3 s.
                        SwingAwayFrom(dr, pos);
                        if (!dr.IsOpen) SetDoorTarget(dr, true);
                        dr.NpcOpened = true; dr.NpcUntil = Time.time + 3f;
                        StartSlide(c, dr.LinkIn, true);
                        c.Phase = 1; c.PhaseT = Time.time;
                    }
                    else if (stuck)
                    {
                        LoggerInstance.Msg($"[NPC] {SafeNpcName(c.Npc)} lost {Flat(pos, dr.LinkOut):0} m from the door: placing them on the sidewalk.");
                        // Stuck farther than 4 m: the NPC is placed on the outer link end and its
                        // stuck timer restarted.
                        c.Mv.Warp(dr.LinkOut);
                        c.LastMove = Time.time;
                        c.Mv.SetDestination(dr.LinkOut);
                    }
                    else if (Time.time - c.WalkStart > 3f && !c.Mv.IsMoving) c.Mv.SetDestination(dr.LinkOut);
                    break;

                case 1: // crossing: the slide through the door ends the phase
                    // Each tick of the crossing keeps the door open for 2 s more.
                    dr.NpcUntil = Time.time + 2f;
                    if (!c.Sliding) { c.Phase = 2; NextPoint(c, e); }
                    break;

                case 10: // leaving: first to the doorstep on the inside
                    if (!c.Sliding)
                    {
                        // The NPC must first be within 0.4 m of the inner link end before the door
                        // opens.
                        if (Flat(pos, dr.LinkIn) > 0.4f) StartSlide(c, dr.LinkIn, true); // still inside: doorstep first
                        else
                        {
                            SwingAwayFrom(dr, pos);
                            if (!dr.IsOpen) SetDoorTarget(dr, true);
                            dr.NpcOpened = true; dr.NpcUntil = Time.time + 3f;
                            StartSlide(c, dr.LinkOut, false);
                            c.Phase = 11; c.PhaseT = Time.time;
                        }
                    }
                    break;

                case 11: // crossing back to the sidewalk
                    dr.NpcUntil = Time.time + 2f;
                    if (!c.Sliding)
                    {
                        // NPC off the mod's control: agent back on.
                        try { c.Mv.SetAgentEnabled(true); } catch (Exception) { }
                        LoggerInstance.Msg($"[NPC] {SafeNpcName(c.Npc)} has left '{c.St.Id}'.");
                        // True tells NpcStep to drop this controller.
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>NPC loop: refreshes the NPC list every 5 s, pulls NPCs in, and every 0.3 s moves the NPCs under mod control along their routes.</summary>
        private void NpcStep()
        {
            if (Time.time >= _npcListNext)
            {
                // The NPC list and automatic doors are refreshed every 5 s.
                _npcListNext = Time.time + 5f;
                _npcList.Clear();
                try { foreach (NPC n in GameObject.FindObjectsOfType<NPC>()) if (n != null) _npcList.Add(n); }
                catch (Exception) { }
                AutoDoorsForNpcs();
            }
            // Called every frame; PullInsideStep throttles itself to 2 s.
            PullInsideStep();
            NpcCrossFrame();
            // Route handling runs at most every 0.3 s and only while some NPC is controlled.
            if (Time.time < _npcNext || _npcs.Count == 0) return;
            _npcNext = Time.time + 0.3f;

            // Removals are collected and done after the loop because the dictionary cannot change
            // while it is enumerated.
            var remove = new List<int>();
            foreach (KeyValuePair<int, NpcCtl> kv in _npcs)
            {
                NpcCtl c = kv.Value;
                try
                {
                    // A controller is dropped when its NPC, movement, interior or shell is gone,
                    // or the interior became inactive.
                    if (c.Npc == null || c.Mv == null || c.St == null || !c.St.Active || c.St.ShellT == null) { remove.Add(kv.Key); continue; }
                    if (!_edits.buildings.TryGetValue(c.St.Id, out BuildingEdits e) || e.points.Count == 0) { remove.Add(kv.Key); continue; }
                    // A point index beyond the list after edits becomes -1, so the defaults below
                    // apply.
                    if (c.Point >= e.points.Count) c.Point = -1;

                    // Any phase other than 2 goes through the door logic; interiors without doors
                    // skip it entirely.
                    if (c.Phase != 2 && c.St.Doors.Count > 0)
                    {
                        if (DoorPhase(c, e)) remove.Add(kv.Key);
                        continue;
                    }

                    if (c.Walking)
                    {
                        PointData p = c.Point >= 0 ? e.points[c.Point] : null;
                        Vector3 pos = c.Npc.transform.position;
                        if ((pos - c.LastPos).sqrMagnitude > 0.25f) { c.LastPos = pos; c.LastMove = Time.time; }
                        // Arrival is detected when the slide ends.
                        if (!c.Sliding)
                        {
                            // Arrived: linger for a while, facing the point's direction.
                            c.Walking = false;
                            float wmin = p != null ? p.wmin : 5f;
                            // Linger time is random between wmin and the larger of wmin and wmax,
                            // e.g. wmin 10 with wmax 4 gives exactly 10 s; without a point it is 5
                            // s to 10 s.
                            float wmax = p != null ? Mathf.Max(p.wmin, p.wmax) : 10f;
                            c.Until = Time.time + UnityEngine.Random.Range(wmin, wmax);
                            if (p != null)
                            {
                                // The point's yaw is turned into world space by the shell's
                                // rotation.
                                Vector3 face = c.St.ShellT.rotation * Quaternion.Euler(0f, p.yaw, 0f) * Vector3.forward;
                                c.Mv.FaceDirection(face, 0.5f);
                            }
                        }
                        else if (Time.time - c.WalkStart > 25f) NextPoint(c, e);
                    }
                    else if (Time.time >= c.Until) NextPoint(c, e);
                }
                catch (Exception x)
                {
                    // Any exception releases the NPC instead of retrying it every tick.
                    remove.Add(kv.Key);
                    LoggerInstance.Warning("[NPC] " + SafeNpcName(c.Npc) + " released due to an error: " + x.Message);
                }
            }
            foreach (int id in remove)
            {
                // Removed NPCs get their game agent turned back on.
                if (_npcs.TryGetValue(id, out NpcCtl gone) && gone.Mv != null) { try { gone.Mv.SetAgentEnabled(true); } catch (Exception) { } }
                _npcs.Remove(id);
            }
        }

        /// <summary>Opens doors for our NPCs near them, and closes the ones they opened once they are gone and the player is not standing in the doorway.</summary>
        private void AutoDoorsForNpcs()
        {
            foreach (InteriorState st in _states.Values)
            {
                if (!st.Active) continue;
                foreach (DoorRt d in st.Doors)
                {
                    bool near = false; Vector3 from = d.Center;
                    foreach (NpcCtl o in _npcs.Values)
                    {
                        // An NPC counts as near within 2.4 m of the door centre, compared squared.
                        if (o.Npc != null && ReferenceEquals(o.St, st) && (o.Npc.transform.position - d.Center).sqrMagnitude < 2.4f * 2.4f)
                        { near = true; from = o.Npc.transform.position; break; }
                    }
                    // Each check while an NPC is near keeps the door open for 2.5 s more and opens
                    // it away from that NPC.
                    if (near) { d.NpcUntil = Time.time + 2.5f; if (!d.IsOpen) { SwingAwayFrom(d, from); SetDoorTarget(d, true); d.NpcOpened = true; } }
                    else if (d.NpcOpened && d.IsOpen && Time.time > d.NpcUntil && (PlayerPos() - d.Center).sqrMagnitude > 4f)
                    { SetDoorTarget(d, false); d.NpcOpened = false; }
                }
            }
        }

        /// <summary>Sets where a door turns to: open (90 degrees) or shut. AnimateDoors moves it there at the door's Speed.</summary>
        private void SetDoorTarget(DoorRt d, bool open)
        {
            if (d == null) return;
            d.IsOpen = open;
            d.Target = open ? 90f : 0f;
            // The prompt names what a press would do next.
            if (d.Io != null) d.Io.SetMessage(open ? "Close" : "Open");
        }

        /// <summary>Picks the turning direction so that the leaf swings away from a position (the NPC's side of the door). Only a shut door changes direction.</summary>
        private static void SwingAwayFrom(DoorRt d, Vector3 from)
        {
            if (d == null || d.Angle > 1f) return;
            Vector3 o = d.Out; o.y = 0f;
            Vector3 w = d.Wdir; w.y = 0f;
            if (o.sqrMagnitude < 1e-6f || w.sqrMagnitude < 1e-6f) return;
            // Outside the door the free edge has to move inwards, inside it has to move outwards.
            Vector3 want = Vector3.Dot(from - d.Center, o) >= 0f ? -o : o;
            // A positive turn about up moves the free edge along Cross(up, Wdir).
            d.Swing = Vector3.Dot(Vector3.Cross(Vector3.up, w), want) >= 0f ? 1f : -1f;
        }

        /// <summary>Releases mod NPCs from one interior (map change): they are placed 1.3 m outside the first door and carry on with the game's own schedule.</summary>
        private void ReleaseNpcs(InteriorState st)
        {
            var remove = new List<int>();
            foreach (KeyValuePair<int, NpcCtl> kv in _npcs)
                if (ReferenceEquals(kv.Value.St, st))
                {
                    remove.Add(kv.Key);
                    try
                    {
                        // Each NPC gets its game agent back on and is warped 1.3 m outward from the
                        // first door's centre; interiors without doors are not warped.
                        if (kv.Value.Mv != null) kv.Value.Mv.SetAgentEnabled(true);
                        if (st.Doors.Count > 0 && kv.Value.Mv != null) { var dr = st.Doors[0]; kv.Value.Mv.Warp(dr.Center + dr.Out * 1.3f); }
                    }
                    catch (Exception) { }
                }
            foreach (int id in remove) _npcs.Remove(id);
        }

        private int AgentType()
        {
            // int.MinValue marks the agent type as not yet looked up.
            if (_agentType != int.MinValue) return _agentType;
            try
            {
                // The first NPC with a NavMeshAgent anywhere under it, inactive ones included,
                // sets the type.
                foreach (NPC any in GameObject.FindObjectsOfType<NPC>())
                {
                    NavMeshAgent ag = any.GetComponentInChildren<NavMeshAgent>(true);
                    if (ag != null) { _agentType = ag.agentTypeID; break; }
                }
            }
            catch (Exception) { }
            // If no agent is found or the search throws, 0 is used and cached.
            if (_agentType == int.MinValue) _agentType = 0;
            return _agentType;
        }

        /// <summary>
        /// Builds a NavMesh for this interior in its local space and links every
        /// door threshold (outside<->inside over the gap), so an agent can walk the
        /// whole way and the game's own arrows run through the door.
        /// </summary>
        private void BakeNav(InteriorState st)
        {
            try
            {
                if (st.ShellT == null) return;
                // Rebaking replaces the previous nav object with its mesh and links.
                if (st.NavGo != null) UnityEngine.Object.Destroy(st.NavGo);

                st.NavGo = new GameObject("CalvotiaNav_" + st.Id);
                // The nav object takes the shell's pose, so the collection box and link points are
                // in shell-local terms.
                st.NavGo.transform.SetPositionAndRotation(st.ShellT.position, st.ShellT.rotation);

                var surf = st.NavGo.AddComponent<NavMeshSurface>();
                surf.agentTypeID = AgentType();
                // Only physics colliders inside the box below feed the bake.
                surf.collectObjects = CollectObjects.Volume;
                surf.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                // The collection box spans the shell from YMin to YMax and is made slightly smaller than the shell (see WallInset).
                float height = st.YMax - st.YMin;
                // Example: YMin 0, YMax 3, HX 5 gives a box centred 1.5 m up, 3.4 m tall and 10 -
                // WallInset wide in x.
                surf.center = new Vector3(0f, st.YMin + height * 0.5f, 0f);
                surf.size = new Vector3(st.HX * 2f - WallInset, height + 0.4f, st.HZ * 2f - WallInset);
                surf.BuildNavMesh();

                foreach (DoorRt dr in st.Doors)
                {
                    // Link ends: the first floor found outside and inside the threshold.
                    Vector3 sill = new Vector3(dr.Center.x, dr.Bottom + 0.1f, dr.Center.z);
                    // These fallback ends are kept when no floor is found; the log then says NO
                    // FLOOR.
                    Vector3 outside = sill + dr.Out * 1.3f;
                    Vector3 inside = sill - dr.Out * 1f;
                    bool outFloor = false, inFloor = false;
                    // Tries 1.3 to 3 m outward, each within 1.2 m, accepting a hit only when its
                    // dot product with Out exceeds 0.6, so a hit snapped back inside is rejected.
                    foreach (float dist in new float[] { 1.3f, 1.8f, 2.4f, 3f })
                    {
                        if (NavMesh.SamplePosition(sill + dr.Out * dist, out NavMeshHit oh, 1.2f, NavMesh.AllAreas) && Vector3.Dot(oh.position - sill, dr.Out) > 0.6f)
                        { outside = oh.position; outFloor = true; break; }
                    }
                    // Tries 0.8 to 1.7 m inward, each within 0.8 m, accepting a hit only when its
                    // dot product with Out is below -0.4.
                    foreach (float dist in new float[] { 0.8f, 1.2f, 1.7f })
                    {
                        if (NavMesh.SamplePosition(sill - dr.Out * dist, out NavMeshHit ih, 0.8f, NavMesh.AllAreas) && Vector3.Dot(ih.position - sill, dr.Out) < -0.4f)
                        { inside = ih.position; inFloor = true; break; }
                    }
                    // DoorPhase and NextPoint steer NPCs to these two ends.
                    dr.LinkOut = outside;
                    dr.LinkIn = inside;
                    LoggerInstance.Msg($"[NPC] link of {dr.Name}: outside ({Fmt(outside)}){(outFloor ? "" : " NO FLOOR")} <-> inside ({Fmt(inside)}){(inFloor ? "" : " NO FLOOR")}");

                    var linkGo = new GameObject("Link");
                    // Built while inactive so the link is registered only once its final settings
                    // are in place.
                    linkGo.SetActive(false);
                    linkGo.transform.SetParent(st.NavGo.transform, false);
                    var link = linkGo.AddComponent<NavMeshLink>();
                    link.agentTypeID = surf.agentTypeID;
                    // NavMeshLink endpoints are in the link object's local space, so the world
                    // ends are converted.
                    link.startPoint = linkGo.transform.InverseTransformPoint(outside);
                    link.endPoint = linkGo.transform.InverseTransformPoint(inside);
                    link.width = 0.9f;
                    // One link serves both entering and leaving.
                    link.bidirectional = true;
                    linkGo.SetActive(true);
                }

                // NavReady gates every routing path in this class.
                st.NavReady = true;
                LoggerInstance.Msg($"[NPC] Navmesh for '{st.Id}' built ({st.Doors.Count} door(s) linked).");
            }
            catch (Exception x)
            {
                // On failure the interior is left out of all NPC routing.
                st.NavReady = false;
                LoggerInstance.Warning("[NPC] Couldn't build the navmesh for '" + st.Id + "': " + x.Message);
            }
        }
    }
}
