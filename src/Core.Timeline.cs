/*
 * Draws a teleport list of buildings and a route-preview timeline for the current building.
 * DrawTpMenu lists buildings with interiors first and sends a click to GoTo. Visits are stored per
 * NPC in _routeVisits as (start, duration) pairs by AddVisit, and TimelineNpcs and TimelineRange
 * derive the lanes and the visible time window from them. Simulate turns one visit into walk and
 * wait segments measured from the visit start, and SimAt samples those segments at a given time.
 * SimGhostStep uses them to place pooled ghost copies, while DrawTimeline draws them as blocks,
 * flags overlaps, and turns clicks into a picked step or a new cursor time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppTMPro;

namespace WelroRel
{
	public partial class Core : MelonMod
	{
		/// <summary>One piece of a simulated visit: a walk from A to B or a stay at A, from T0 to T1.</summary>
		public class SimSeg { public float T0, T1; public bool Walk; public Vector3 A, B; public int Point = -1; public float Yaw; }

		// --- Timeline state ---
		private readonly Dictionary<string, List<(int start, int dur)>> _routeVisits = new Dictionary<string, List<(int start, int dur)>>();
		private readonly Dictionary<string, List<GameObject>> _simGhosts = new Dictionary<string, List<GameObject>>();
		private float _tlTime, _tlSpeed = 1f, _tpScroll;
		private bool _tlPlay, _tlDrag;
		private const float LaneName = 180f;

		// --- Teleport menu ---

		private void DrawTpMenu()
		{
			// Two passes put buildings with an interior first, keeping the original order within
			// each group.
			var ordered = new List<BuildingData>();
			foreach (BuildingData building in _buildings)
			{
				if (HasInterior(building))
					ordered.Add(building);
			}
			foreach (BuildingData building in _buildings)
			{
				if (!HasInterior(building))
					ordered.Add(building);
			}

			float width = 460f;
			float rowH = 40f;
			// Height fits every row plus 110 for the header and footer, capped at 120 below the
			// screen height; for example, 5 buildings give 110 + 5 * 46 = 340.
			float height = Mathf.Min(Screen.height - 120f, 110f + ordered.Count * (rowH + 6f));
			var panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

			Box(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.45f));
			Box(panel, CBg);
			Box(new Rect(panel.x, panel.y, width, 44f), CBar);
			Label(new Rect(panel.x + 16f, panel.y, width - 80f, 44f), "TELEPORT", CAccent, 16f, TextAlignmentOptions.Left, true);
			// Returning right after closing skips drawing the rest of the panel this frame.
			if (Btn(new Rect(panel.xMax - 44f, panel.y + 6f, 32f, 32f), "X", false, 13f, true))
			{
				SetTpMenu(false);
				return;
			}

			float listTop = panel.y + 54f;
			// The list area excludes the 54-pixel header and the 34-pixel footer hint.
			float listH = height - 54f - 34f;
			float contentH = ordered.Count * (rowH + 6f);
			Vector2 mouse = MouseGui();
			// The wheel only scrolls while the mouse is over the panel, and each notch moves 46,
			// which is one row pitch (40 + 6).
			if (panel.Contains(mouse))
				_tpScroll -= Input.mouseScrollDelta.y * 46f;
			// The upper bound is the overflow of content beyond the list area, so a list that fits
			// keeps the scroll pinned at zero.
			_tpScroll = Mathf.Clamp(_tpScroll, 0f, Mathf.Max(0f, contentH - listH));

			float y = listTop - _tpScroll;
			foreach (BuildingData building in ordered)
			{
				// Rows fully above the list still advance y, so the rows below keep their scrolled
				// positions.
				if (y + rowH < listTop)
				{
					y += rowH + 6f;
					continue;
				}
				if (y > listTop + listH - rowH)
					break;

				bool hasInterior = HasInterior(building);
				var row = new Rect(panel.x + 12f, y, width - 24f, rowH);
				Box(row, CSection);
				string status;
				if (hasInterior)
					status = _states.TryGetValue(building.id, out InteriorState state) && state.Active ? "interior open" : "has interior";
				else
					status = "no interior";
				// The id is shown when the building has no name.
				Label(new Rect(row.x + 10f, row.y + 2f, 230f, 20f), building.name ?? building.id, CText, 13.5f, TextAlignmentOptions.Left, true);
				Label(new Rect(row.x + 10f, row.y + 20f, 230f, 16f), status, hasInterior ? CAccent : CMuted, 11f, TextAlignmentOptions.Left, false);

				if (hasInterior)
				{
					if (Btn(new Rect(row.xMax - 186f, row.y + 6f, 84f, 28f), "Inside", true, 13f, true))
					{
						// Inside passes true to GoTo and Door passes false, and the menu stops
						// drawing once either is clicked.
						GoTo(building, true);
						return;
					}
					if (Btn(new Rect(row.xMax - 96f, row.y + 6f, 88f, 28f), "Door", false, 13f, true))
					{
						GoTo(building, false);
						return;
					}
				}
				else if (Btn(new Rect(row.xMax - 96f, row.y + 6f, 88f, 28f), "Go", false, 13f, true))
				{
					GoTo(building, false);
					return;
				}
				y += rowH + 6f;
			}

			Label(new Rect(panel.x + 12f, panel.yMax - 30f, width - 24f, 24f), "F5 / Esc = close   ·   Wheel = scroll", CMuted, 11.5f, TextAlignmentOptions.Center, false);
		}

		// --- Per-NPC routes ---

		private void AddVisit(string n, int start, int dur)
		{
			// The first visit for a name creates its list, and an exact repeat of a (start,
			// duration) pair is ignored so that it does not add a second block; the same start
			// with another duration is kept.
			if (!_routeVisits.TryGetValue(n, out List<(int, int)> visits))
			{
				visits = new List<(int, int)>();
				_routeVisits[n] = visits;
			}
			foreach ((int, int) visit in visits)
			{
				if (visit.Item1 == start && visit.Item2 == dur)
					return;
			}
			visits.Add((start, dur));
		}

		// --- Timeline ---

		private Rect TimelineRect
		{
			get
			{
				// A zero-size rect means hidden, and DrawTimeline skips any rect narrower than
				// 200.
				if (!_build || _tool != Tool.Route || !_tlOn)
					return new Rect(0f, 0f, 0f, 0f);
				// Lanes are clamped to 1..8, so an empty list still leaves room for its message; 3
				// NPCs give a height of 58 + 3 * 24 = 130, placed 30 above the screen bottom
				// between the side panels.
				int lanes = Mathf.Clamp(TimelineNpcs().Count, 1, 8);
				float height = 58f + lanes * 24f;
				return new Rect(LeftW, Screen.height - 30f - height, Screen.width - LeftW - RightW, height);
			}
		}

		private List<string> TimelineNpcs()
		{
			var npcs = new List<string>();
			// Only NPCs that have a recorded visit get a lane, in the order of _routeNpcs.
			foreach (string npc in _routeNpcs)
			{
				if (_routeVisits.ContainsKey(npc))
					npcs.Add(npc);
			}
			return npcs;
		}

		private void TimelineRange(out float from, out float to)
		{
			// The range starts inverted so that any visit replaces it, and with no visits it stays
			// inverted and the fixed default is used.
			from = float.MaxValue;
			to = float.MinValue;
			foreach (KeyValuePair<string, List<(int, int)>> entry in _routeVisits)
			{
				foreach ((int, int) visit in entry.Value)
				{
					from = Mathf.Min(from, visit.Item1);
					to = Mathf.Max(to, visit.Item1 + visit.Item2);
				}
			}
			if (from > to)
			{
				from = 360f;
				to = 1320f;
			}
			// Pads 30 before the earliest start and 45 after the latest end, then snaps to whole
			// hours within 0..1560; visits spanning 480..600 give floor(450/60)*60 = 420 and
			// ceil(645/60)*60 = 660, and a span shorter than 120 is widened to 120.
			from = Mathf.Max(0f, Mathf.Floor((from - 30f) / 60f) * 60f);
			to = Mathf.Min(1560f, Mathf.Ceil((to + 45f) / 60f) * 60f);
			if (to - from < 120f)
				to = from + 120f;
		}

		private void TimelineOpened()
		{
			_routeNpcsNext = 0f;
			RefreshRouteNpcs();
			// The range is computed after RefreshRouteNpcs, so it reflects whatever visits that
			// call leaves in place.
			TimelineRange(out float from, out float to);
			// A cursor outside the window jumps to the earliest visit start, or to the window
			// start when there are no visits.
			if (_tlTime < from || _tlTime > to)
			{
				float earliest = float.MaxValue;
				foreach (KeyValuePair<string, List<(int, int)>> entry in _routeVisits)
				{
					foreach ((int, int) visit in entry.Value)
						earliest = Mathf.Min(earliest, visit.Item1);
				}
				_tlTime = earliest < float.MaxValue ? earliest : from;
			}
		}

		private Vector3 DoorFloor()
		{
			// With no door, falls back to the shell position, or to the origin when there is no
			// shell either.
			if (_bst == null || _bst.Doors.Count == 0 || _bst.ShellT == null)
			{
				if (_bst == null || _bst.ShellT == null)
					return Vector3.zero;
				return _bst.ShellT.position;
			}
			DoorRt door = _bst.Doors[0];
			// Stands 0.6 inward from the first door's center at its bottom height.
			Vector3 pos = door.Center - door.Out * 0.6f;
			pos.y = door.Bottom;
			return pos;
		}

		private Vector3 DoorOutside()
		{
			// With no doors, both the inside and outside ends of a route resolve to the same
			// point.
			if (_bst == null || _bst.Doors.Count == 0)
				return DoorFloor();
			DoorRt door = _bst.Doors[0];
			Vector3 pos = door.Center + door.Out * 1.2f;
			pos.y = door.Bottom;
			return pos;
		}

		private List<SimSeg> Simulate(string npc, int dur, int laneIdx, int visit = -1)
		{
			var segs = new List<SimSeg>();
			List<PointData> points = EditsFor(_bst.Id).points;
			var picked = new List<int>();
			// Point choice has three tiers: this NPC's points tagged with this visit's start, then
			// the NPC's untagged points (visit < 0), then shared points that have no npc.
			for (int i = 0; i < points.Count; i++)
			{
				if (SameNpc(points[i].npc, npc) && points[i].visit == visit)
					picked.Add(i);
			}
			if (picked.Count == 0)
			{
				for (int i = 0; i < points.Count; i++)
				{
					if (SameNpc(points[i].npc, npc) && points[i].visit < 0)
						picked.Add(i);
				}
			}
			bool own = picked.Count > 0;
			if (!own)
			{
				for (int i = 0; i < points.Count; i++)
				{
					if (string.IsNullOrEmpty(points[i].npc))
						picked.Add(i);
				}
			}

			Vector3 outside = DoorOutside();
			Vector3 inside = DoorFloor();
			float t = 0f;
			// Times are relative to the visit start: every route begins by walking in from outside
			// the door.
			SimWalk(segs, ref t, outside, inside);
			Vector3 last = inside;
			if (picked.Count > 0)
			{
				// Shared points start at a different index for each lane, so NPCs sharing them
				// spread out; for example, 3 shared points in lane 4 start at index 1.
				int step = own ? 0 : laneIdx % picked.Count;
				// The loop stops after 300 steps even if the waits never fill the duration.
				int guard = 0;
				while (t < dur && guard++ < 300)
				{
					int index = picked[step % picked.Count];
					PointData point = points[index];
					Vector3 at = PointWorld(point);
					SimWalk(segs, ref t, last, at);
					// The NPC's own points wait wmin, shared points wait the midpoint of wmin and
					// wmax, and every wait lasts at least 0.5.
					float wait = Mathf.Max(0.5f, own ? point.wmin : (point.wmin + point.wmax) * 0.5f);
					// A wait is clipped to end at dur; for example, t = 50 with a wait of 20 and
					// dur = 60 gives end = 60, and a walk that already passed dur gives a
					// zero-length stay that ends the loop.
					float end = Mathf.Min(t + wait, Mathf.Max(t, dur));
					// The step's facing is the point's yaw added to the shell's world Y rotation.
					segs.Add(new SimSeg { T0 = t, T1 = end, Walk = false, A = at, Point = index, Yaw = _bst.ShellT.eulerAngles.y + point.yaw });
					t = end;
					last = at;
					step++;
				}
			}
			else
			{
				// With no usable points, the NPC simply stands just inside the door until dur.
				segs.Add(new SimSeg { T0 = t, T1 = Mathf.Max(t, dur), Walk = false, A = inside, Yaw = 0f });
				t = Mathf.Max(t, dur);
			}
			// The walk back out comes after dur, so a simulated visit can last longer than its
			// scheduled duration.
			SimWalk(segs, ref t, last, inside);
			SimWalk(segs, ref t, inside, outside);
			return segs;
		}

		private static bool SimAt(List<SimSeg> segs, float e, out Vector3 pos, out float yaw, out SimSeg seg)
		{
			pos = Vector3.zero;
			yaw = 0f;
			seg = null;
			foreach (SimSeg s in segs)
			{
				// The first segment whose closed interval holds e wins, so at a shared boundary
				// the earlier segment is used, and a time past the last segment returns false.
				if (e < s.T0 || e > s.T1)
					continue;
				seg = s;
				yaw = s.Yaw;
				// The 0.01 floor keeps a zero-length walk from dividing by zero.
				pos = s.Walk ? Vector3.Lerp(s.A, s.B, (e - s.T0) / Mathf.Max(0.01f, s.T1 - s.T0)) : s.A;
				return true;
			}
			return false;
		}

		private void SimGhostStep()
		{
			if (_tlPlay)
			{
				// Unscaled time times the speed is added, so at x60 one real second moves the
				// cursor 60; playback stops at the window end.
				_tlTime += Time.unscaledDeltaTime * _tlSpeed;
				TimelineRange(out float from, out float to);
				if (_tlTime > to)
				{
					_tlTime = to;
					_tlPlay = false;
				}
			}
			HideGhosts();

			List<string> npcs = TimelineNpcs();
			var shown = new HashSet<string>();
			for (int lane = 0; lane < npcs.Count; lane++)
			{
				string npc = npcs[lane];
				if (!_simGhosts.TryGetValue(npc, out List<GameObject> ghosts))
				{
					ghosts = new List<GameObject>();
					_simGhosts[npc] = ghosts;
				}
				// used counts the pooled ghosts given out this frame: each visit in progress at
				// the cursor gets one, and the pool grows only when it runs short.
				int used = 0;
				foreach ((int, int) visit in _routeVisits[npc])
				{
					// Visits that have not started are skipped, and finished ones fail SimAt after
					// walking out.
					float local = _tlTime - visit.Item1;
					if (local < 0f)
						continue;
					if (!SimAt(Simulate(npc, visit.Item2, lane, visit.Item1), local, out Vector3 pos, out float yaw, out SimSeg seg))
						continue;
					GameObject template = GhostTemplate(npc);
					if (template == null)
						continue;
					if (used >= ghosts.Count)
					{
						GameObject created = UnityEngine.Object.Instantiate(template);
						created.name = "CalvotiaNpcSim";
						ghosts.Add(created);
					}
					GameObject ghost = ghosts[used++];
					if (!ghost.activeSelf)
						ghost.SetActive(true);
					ghost.transform.position = pos;
					ghost.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
				}
				// Pool entries left over this frame are deactivated rather than destroyed.
				for (int i = used; i < ghosts.Count; i++)
				{
					if (ghosts[i] != null && ghosts[i].activeSelf)
						ghosts[i].SetActive(false);
				}
				shown.Add(npc);
			}

			// Ghosts of NPCs that no longer have a lane are all hidden.
			foreach (KeyValuePair<string, List<GameObject>> entry in _simGhosts)
			{
				if (shown.Contains(entry.Key))
					continue;
				foreach (GameObject ghost in entry.Value)
				{
					if (ghost != null && ghost.activeSelf)
						ghost.SetActive(false);
				}
			}
		}

		private void HideSimGhosts()
		{
			foreach (KeyValuePair<string, List<GameObject>> entry in _simGhosts)
			{
				foreach (GameObject ghost in entry.Value)
				{
					if (ghost != null && ghost.activeSelf)
						ghost.SetActive(false);
				}
			}
		}

		private void DrawTimeline()
		{
			Rect area = TimelineRect;
			if (area.width < 200f)
				return;
			Box(area, CBg);
			Box(new Rect(area.x, area.y, area.width, 1f), CSection);

			TimelineRange(out float from, out float to);
			float x0 = area.x + LaneName + 8f;
			float x1 = area.xMax - 10f;
			// Both mappings use the same from, to, x0 and x1, so a click position converts back to
			// the time drawn there.
			float TimeToX(float time) => x0 + (x1 - x0) * Mathf.InverseLerp(from, to, time);
			float XToTime(float px) => Mathf.Lerp(from, to, Mathf.InverseLerp(x0, x1, px));

			float y = area.y + 6f;
			if (Btn(new Rect(area.x + 8f, y, 34f, 24f), _tlPlay ? "||" : ">", _tlPlay, 13f, true))
				_tlPlay = !_tlPlay;
			float[] speeds = { 1f, 10f, 30f, 60f };
			string[] speedNames = { "x1", "x10", "x30", "x60" };
			for (int i = 0; i < speeds.Length; i++)
			{
				if (Btn(new Rect(area.x + 48f + i * 40f, y, 36f, 24f), speedNames[i], Mathf.Approximately(_tlSpeed, speeds[i]), 11.5f, true))
					_tlSpeed = speeds[i];
			}
			int minutes = Mathf.FloorToInt(_tlTime);
			// Hours wrap at 24, so 1500 shows as 1:00.
			Label(new Rect(area.x + 216f, y, 90f, 24f), $"{minutes / 60 % 24}:{minutes % 60:00}", CAccent, 15f, TextAlignmentOptions.Left, true);
			int insideCount = 0;
			var overlaps = new List<string>();
			Label(new Rect(area.x + 300f, y, area.width - 310f, 24f), "Click the bar = go to that time · click a block = pick that step to move it", CMuted, 11f, TextAlignmentOptions.Left, false);
			y += 28f;

			// Hour lines start at the first whole hour at or after from.
			for (float hour = Mathf.Ceil(from / 60f) * 60f; hour <= to; hour += 60f)
			{
				float hx = TimeToX(hour);
				Box(new Rect(hx, y, 1f, area.yMax - y - 4f), new Color(1f, 1f, 1f, 0.07f));
				Label(new Rect(hx - 20f, y, 40f, 16f), $"{(int)hour / 60 % 24}:00", CMuted, 10.5f, TextAlignmentOptions.Center, false);
			}
			y += 18f;

			List<string> npcs = TimelineNpcs();
			List<PointData> points = EditsFor(_bst.Id).points;
			// Every drawn stay at a point is collected here for the overlap check below.
			var stays = new List<(string npc, float t0, float t1, Vector3 pos, Rect rect)>();
			Vector2 mouse = MouseGui();
			// At most 8 lanes are drawn, matching the height TimelineRect reserves.
			for (int lane = 0; lane < npcs.Count && lane < 8; lane++)
			{
				string npc = npcs[lane];
				var laneRect = new Rect(area.x + 6f, y, area.width - 12f, LaneH);
				bool selected = SameNpc(npc, _routeNpc);
				Box(laneRect, selected ? new Color(0.98f, 0.73f, 0.2f, 0.1f) : new Color(1f, 1f, 1f, 0.03f));
				if (Btn(new Rect(laneRect.x, laneRect.y, LaneName, LaneH), npc, selected, 11.5f, true))
					SetRouteNpc(npc);

				foreach ((int, int) visit in _routeVisits[npc])
				{
					List<SimSeg> segs = Simulate(npc, visit.Item2, lane, visit.Item1);
					// A faint bar spans the whole scheduled visit, at least 2 pixels wide.
					Box(new Rect(TimeToX(visit.Item1), y + 3f, Mathf.Max(2f, TimeToX(visit.Item1 + visit.Item2) - TimeToX(visit.Item1)), 16f), new Color(1f, 1f, 1f, 0.1f));
					for (int k = 0; k < segs.Count; k++)
					{
						SimSeg seg = segs[k];
						float t0 = visit.Item1 + seg.T0;
						float t1 = visit.Item1 + seg.T1;
						float sx0 = TimeToX(t0);
						float sx1 = TimeToX(t1);
						// Segments entirely outside the window are neither drawn, checked for
						// overlaps, nor clickable.
						if (sx1 < x0 || sx0 > x1)
							continue;
						// Walks are drawn as a thin 4-pixel line and stays as 14-pixel blocks.
						var block = new Rect(sx0, y + (seg.Walk ? 9f : 4f), Mathf.Max(1.5f, sx1 - sx0 - 1f), seg.Walk ? 4f : 14f);
						Color color;
						if (seg.Walk)
							color = new Color(0.6f, 0.62f, 0.68f, 0.8f);
						else if (seg.Point >= 0 && seg.Point == _selPoint)
							color = CAccent;
						else
							color = k % 4 < 2 ? new Color(1f, 0.8f, 0.3f, 0.85f) : new Color(0.3f, 0.85f, 1f, 0.85f);
						Box(block, color);
						if (seg.Walk || seg.Point < 0)
							continue;
						stays.Add((npc, t0, t1, seg.A, block));
						if (block.width > 46f)
							Label(block, points[seg.Point].name, new Color(0.05f, 0.05f, 0.07f, 1f), 10f, TextAlignmentOptions.Center, false);
						// Clearing _uiClick stops the bar below from also treating this click as a
						// scrub.
						if (_uiClick && block.Contains(mouse))
						{
							_uiClick = false;
							// Picking a shared point clears _routeNpc, and the cursor moves to the
							// middle of that stay.
							_routeNpc = string.IsNullOrEmpty(points[seg.Point].npc) ? "" : npc;
							_selPoint = seg.Point;
							_tlTime = (t0 + t1) * 0.5f;
							Toast(npc + ": step '" + points[seg.Point].name + "' picked. Drag it in the world to move it.");
						}
					}
					// The visit counts as inside until its last segment ends, which includes the
					// walk out after the scheduled duration.
					if (_tlTime >= visit.Item1 && _tlTime <= visit.Item1 + segs[segs.Count - 1].T1)
						insideCount++;
				}
				y += 24f;
			}
			if (npcs.Count == 0)
				Label(new Rect(area.x + 10f, y, area.width - 20f, LaneH), "No one in the game has a schedule for this place.", CMuted, 12f, TextAlignmentOptions.Left, false);

			for (int i = 0; i < stays.Count; i++)
			{
				for (int k = i + 1; k < stays.Count; k++)
				{
					var first = stays[i];
					var second = stays[k];
					// Only stays of different NPCs whose times truly intersect count; ends that
					// merely touch do not.
					if (first.npc == second.npc || first.t1 <= second.t0 || second.t1 <= first.t0)
						continue;
					// 0.36 is 0.6 squared, so the two stays must be within 0.6 units of each
					// other.
					if ((first.pos - second.pos).sqrMagnitude > 0.36f)
						continue;
					foreach (Rect r in new[] { first.rect, second.rect })
					{
						Box(new Rect(r.x, r.y - 2f, r.width, 2f), new Color(1f, 0.3f, 0.3f, 1f));
						Box(new Rect(r.x, r.yMax, r.width, 2f), new Color(1f, 0.3f, 0.3f, 1f));
					}
					// Every overlap is outlined in red, but it is named in the summary only while
					// the cursor is inside the shared span.
					if (_tlTime >= Mathf.Max(first.t0, second.t0) && _tlTime <= Mathf.Min(first.t1, second.t1))
						overlaps.Add(first.npc + " and " + second.npc);
				}
			}

			float cursor = TimeToX(_tlTime);
			Box(new Rect(cursor - 1f, area.y + 34f, 2f, area.height - 38f), CAccent);
			string summary = $"{insideCount} inside";
			if (overlaps.Count > 0)
				summary = summary + "  ·  OVERLAP: " + string.Join(", ", overlaps);
			Label(new Rect(area.xMax - 330f, area.y + 6f, 320f, 24f), summary, overlaps.Count > 0 ? new Color(1f, 0.45f, 0.4f, 1f) : CMuted, 11.5f, TextAlignmentOptions.Right, overlaps.Count > 0);

			var bar = new Rect(x0, area.y + 34f, x1 - x0, area.height - 38f);
			if (_uiClick && bar.Contains(mouse))
			{
				// Once started, the drag follows the mouse even outside the bar until the button
				// is released.
				_tlDrag = true;
				_uiClick = false;
			}
			if (_tlDrag)
			{
				if (Input.GetMouseButton(0))
				{
					_tlTime = Mathf.Clamp(XToTime(mouse.x), from, to);
					return;
				}
				_tlDrag = false;
			}
		}

		/// <summary>Adds a walk from a to b at WalkSpeed, facing along it, and moves t to its end.</summary>
		private static void SimWalk(List<SimSeg> segs, ref float t, Vector3 a, Vector3 b)
		{
			float dur = Vector3.Distance(a, b) / WalkSpeed;
			Vector3 d = b - a; d.y = 0f;
			segs.Add(new SimSeg { T0 = t, T1 = t + dur, Walk = true, A = a, B = b, Yaw = d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d).eulerAngles.y : 0f });
			t += dur;
		}
	}
}
