/*
 * Builds the editor's in-scene tools and its immediate-mode interface. PreviewHole and CutHole
 * place a rectangular opening on a wall block. ComputeGizmo projects move, scale and rotate
 * handles to screen space into _handles; PickHandle reads that list, and CaptureDrag snapshots the
 * selection so UpdateHandleDrag can rebuild its transform from that snapshot each frame. A
 * separate rig of hidden cameras renders catalogue thumbnails and a turning preview into render
 * textures. Box, Label, Picture, Btn and Line hand out pooled widgets in call order through Next
 * and _uiN, and cache each widget's last values so unchanged properties are not written again.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using UImage = UnityEngine.UI.Image;
using Il2CppInterop.Runtime;

namespace WelroRel
{
    public partial class Core : MelonMod
    {
        /// <summary>A transform handle drawn on screen: kind, axis and sign, world direction, screen tip and base, ring.</summary>
        public class Handle
        {
            public const Handle None = null;
            public HKind K; public int Axis; public float Sign; public Vector3 Dir; public Vector2 Scr, From; public Color Col;
            public List<Vector2> Ring;
        }

        // ---------- handles, drags, thumbnails, UI pool state ----------
        public enum HKind { Move, Scale, Rotate }
        static readonly Color CX = new Color(0.95f, 0.3f, 0.3f, 1f), CY = new Color(0.4f, 0.9f, 0.35f, 1f), CZ = new Color(0.3f, 0.55f, 1f, 1f);
        readonly List<Handle> _handles = new List<Handle>();
        float _dAngLast, _dAngTotal, _dRotSign, _dT0; Vector3 _dAx, _dCenter0, _dDims0, _dP0; Quaternion _dRot0; float[] _dS0; bool _dFine;
        GameObject _holeAuto; PlacedRec _holeTarget; HoleData _holePreview;
        ThumbSlot _pv; CatEntry _pvEntry; RenderTexture _pvRT; GameObject _thumbRig;
        readonly List<ThumbSlot> _slots = new List<ThumbSlot>();
        readonly List<CatEntry> _thumbWanted = new List<CatEntry>();
        Il2CppTMPro.TMP_FontAsset _uiFont; Transform _uiT;

        // One pooled overlay widget plus the last values written to it, so unchanged
        // properties are not written again.
        public class UiW
        {
            public GameObject Go;
            public RectTransform Rt;
            public UImage Img;
            public RawImage Raw;
            public Il2CppTMPro.TextMeshProUGUI Txt;
            public bool LinePivot;
            public Color LIC = Color.white;
            public string LT = "";
            public Color LTC = Color.white;
            public float LTS = -1f;
            public int LTA = -1;
            public int LTB = -1;
            public bool RawOn;
            public int LRT;
        }

        // One render slot of the thumbnail rig: stage, camera, two lights, and the job in flight.
        public class ThumbSlot
        {
            public Transform Stage;
            public Camera Cam;
            public Light L1, L2;
            public GameObject Model;
            public CatEntry Busy;
        }

        /// <summary>
        /// Works out a hole preview from a raycast hit. The three target fields are cleared first,
        /// so any early return leaves no target. Only hits under Shell count, and then only a
        /// placed record whose entry is a cube or a piece that AutoIndex finds.
        /// </summary>
        private void PreviewHole(RaycastHit hit)
        {
            _holeTarget = null;
            _holeAuto = null;
            _holeData = null;
            var col = hit.collider;
            if (!col.transform.IsChildOf(Shell))
                return;
            var root = TopOfShell(col.transform);
            ObjData od;
            var pr = RecOf(root);
            if (pr != null)
            {
                if (!pr.E.IsCube)
                    return;
                od = pr.D;
                _holeTarget = pr;
            }
            else if (AutoIndex(root) >= 0)
            {
                od = AutoToObj(root);
                _holeAuto = root;
            }
            else
                return;

            // The opening is capped to the object's length minus 0.1 and its height minus
            // WallInset. For example, _holeW 1.2 on a 1.0 long wall gives lenMax 0.9.
            float lenMax = Mathf.Min(_holeW, od.s[0] - 0.1f);
            float hMax = Mathf.Min(_holeH, od.s[1] - WallInset);
            if (lenMax < 0.1f || hMax < 0.1f)
                return;
            // Moves the hit point into the object's own frame, taking off the pivot and undoing
            // the rotation, so lp.x runs along the length and lp.y runs up from the pivot.
            var worldRot = Shell.rotation * LocalRot(od);
            var pivot = Shell.TransformPoint(V(od.p));
            var lp = Quaternion.Inverse(worldRot) * (hit.point - pivot);
            float g = GridNow;
            float x = Snap(lp.x, g);
            // In from-floor mode the centre sits at half the height, so the opening's bottom edge
            // lands on y = 0.
            float y = _holeFromFloor ? hMax * 0.5f : Snap(lp.y, g);
            // Keeps the opening WallInset away from each end. For a wall 4 long with lenMax 1, x
            // stays within ±(1.5 - WallInset).
            x = Mathf.Clamp(x, -od.s[0] * 0.5f + lenMax * 0.5f + WallInset, od.s[0] * 0.5f - lenMax * 0.5f - WallInset);
            // Keeps the bottom edge at or above 0 and the top edge at least 0.02 below the
            // object's top.
            y = Mathf.Clamp(y, hMax * 0.5f, od.s[1] - hMax * 0.5f - 0.02f);
            _holeData = od;
            _holePreview = new HoleData { x = x, y = y, w = lenMax, h = hMax };
            _holeValid = true;
        }

        /// <summary>
        /// PushUndo runs before any change, so undo brings back the wall without the hole. The
        /// stored hole is built fresh from the preview values.
        /// </summary>
        private void CutHole()
        {
            PushUndo();
            var h = new HoleData { x = _holePreview.x, y = _holePreview.y, w = _holePreview.w, h = _holePreview.h };
            // An automatic piece is converted to a placed object whose data already carries the
            // new hole, and the result is selected only if the conversion returned one.
            if (_holeAuto != null)
            {
                var d = AutoToObj(_holeAuto);
                d.holes.Add(h);
                var nr = ConvertAuto(_holeAuto, d);
                if (nr != null)
                    SelectPlaced(nr);
            }
            else if (_holeTarget != null)
            {
                _holeTarget.D.holes.Add(h);
                ApplyObj(_holeTarget);
                SelectPlaced(_holeTarget);
            }
            Toast($"Hole {h.w:0.##} x {h.h:0.##} m");
        }

        /// <summary>
        /// The pivot is the object's base point, from shell-local p into world space.
        /// </summary>
        private Vector3 PivotWorld(PlacedRec r) => Shell.TransformPoint(V(r.D.p));

        private Quaternion RotWorld(PlacedRec r) => Shell.rotation * LocalRot(r.D);

        /// <summary>
        /// Raises the pivot by half the height along the object's rotated up. A piece 2 high has
        /// its centre 1 unit above the pivot.
        /// </summary>
        private Vector3 CenterWorld(PlacedRec r)
        {
            var d = Dims(r);
            return PivotWorld(r) + RotWorld(r) * new Vector3(0f, d.y * 0.5f, 0f);
        }

        /// <summary>
        /// Flips y so the GUI origin is at the top left. The result is false when the depth is not
        /// beyond 0.05, which covers points behind or very near the camera, but g is filled in
        /// either way.
        /// </summary>
        private bool ToGui(Vector3 w, out Vector2 g)
        {
            var sp = _fcCam.WorldToScreenPoint(w);
            g = new Vector2(sp.x, Screen.height - sp.y);
            return sp.z > 0.05f;
        }

        /// <summary>
        /// Axis 0 maps to CX and 1 to CY; any other value maps to CZ.
        /// </summary>
        private static Color AxisColor(int a) => a == 0 ? CX : a == 1 ? CY : CZ;

        /// <summary>
        /// Clears and rebuilds the handles for the current tool. Nothing is added unless a placed
        /// object with a live GameObject is selected, a transform tool is active and its centre
        /// projects in front of the camera.
        /// </summary>
        private void ComputeGizmo()
        {
            _handles.Clear();
            if (_sel == null || _selKind != SelKind.Placed || _sel.Go == null)
                return;
            if (_tool != Tool.Move && _tool != Tool.Scale && _tool != Tool.Rotate)
                return;
            var dims = Dims(_sel);
            var cw = CenterWorld(_sel);
            var rot = RotWorld(_sel);
            var axes = new Vector3[]{ rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            // World-space move directions follow the shell's horizontal axes and world up, not the
            // object's rotation.
            var worldAxes = new Vector3[]{ Shell.right, Vector3.up, Shell.forward };
            float size = Mathf.Max(dims.x, Mathf.Max(dims.y, dims.z));
            if (!ToGui(cw, out var cg))
                return;
            if (_tool == Tool.Move)
            {
                var dirs = _worldSpace ? worldAxes : axes;
                // Tips sit beyond half the largest dimension, plus 0.7, on both sides of each
                // axis. With size 2 they are 1.7 from the centre, which gives up to six handles.
                float offs = size * 0.5f + 0.7f;
                for (int a = 0; a < 3; a++)
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var tip = cw + dirs[a] * offs * s;
                        if (ToGui(tip, out var tg))
                            _handles.Add(new Handle { K = HKind.Move, Axis = a, Sign = s, Dir = dirs[a], Scr = tg, From = cg, Col = AxisColor(a) });
                    }
                }
            }
            else if (_tool == Tool.Scale)
            {
                var pivot = PivotWorld(_sel);
                for (int a = 0; a < 3; a++)
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 lp;
                        // Each handle's base lies on a face. X and Z use mid-height side faces; Y
                        // uses the pivot for its minus handle and the top for its plus handle,
                        // because the pivot is at the base. Tips stick out 0.35 along the axis.
                        if (a == 0) lp = new Vector3(dims.x * 0.5f * s, dims.y * 0.5f, 0f);
                        else if (a == 1) lp = new Vector3(0f, s > 0 ? dims.y : 0f, 0f);
                        else lp = new Vector3(0f, dims.y * 0.5f, dims.z * 0.5f * s);
                        var pw = pivot + rot * lp;
                        var tip = pw + axes[a] * s * 0.35f;
                        if (ToGui(tip, out var tg) && ToGui(pw, out var pg))
                            _handles.Add(new Handle { K = HKind.Scale, Axis = a, Sign = s, Dir = axes[a], Scr = tg, From = pg, Col = AxisColor(a) });
                    }
                }
            }
            else
            {
                // The ring radius grows with the largest dimension. The basis perp and perp2 spans
                // the plane normal to the axis, using right instead of up when the axis is almost
                // vertical so the cross product does not vanish.
                float gr = size * 0.6f + 0.35f;
                for (int a = 0; a < 3; a++)
                {
                    var d = axes[a];
                    var perp = Vector3.Cross(d, Mathf.Abs(Vector3.Dot(d, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    var perp2 = Vector3.Cross(d, perp);
                    var ring = new List<Vector2>();
                    bool ok = true;
                    // Samples the ring for k from 0 to 48. If any sample fails to project, that
                    // axis gets no ring at all.
                    for (int k = 0; k <= 48; k++)
                    {
                        float an = k / 44f * Mathf.PI * 2f;
                        var wpt = cw + (perp * Mathf.Cos(an) + perp2 * Mathf.Sin(an)) * gr;
                        if (!ToGui(wpt, out var gp))
                        { ok = false; break; }
                        ring.Add(gp);
                    }
                    if (ok)
                        _handles.Add(new Handle { K = HKind.Rotate, Axis = a, Sign = 1f, Dir = d, Scr = cg, From = cg, Col = AxisColor(a), Ring = ring });
                }
            }
        }

        /// <summary>
        /// Gives the distance from p to segment ab. The projection factor is clamped to [0,1], and
        /// a segment of near-zero length falls back to point a. For p=(5,5), a=(0,0), b=(10,0):
        /// t=0.5 and the distance is 5.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (a + ab * t - p).magnitude;
        }

        /// <summary>
        /// Picks the nearest handle within HandlePickRadius pixels. On a tie the earlier handle in
        /// _handles wins.
        /// </summary>
        private Handle PickHandle(Vector2 m)
        {
            Handle best = null;
            float bestDist = HandlePickRadius;
            foreach (var h in _handles)
            {
                float d;
                if (h.K == HKind.Rotate)
                {
                    // A ring is scored by its nearest segment plus a 2 pixel penalty.
                    d = float.MaxValue;
                    for (int i = 0; i < h.Ring.Count - 1; i++)
                        d = Mathf.Min(d, SegDist(m, h.Ring[i], h.Ring[i + 1]));
                    d += 2f;
                }
                else
                {
                    // A linear handle scores the smaller of the tip distance and the shaft
                    // distance plus 4. Near the base, this favours whichever handle's tip is
                    // closest.
                    d = Mathf.Min((m - h.Scr).magnitude, SegDist(m, h.From, h.Scr) + 4f);
                }
                if (d < bestDist)
                {
                    bestDist = d;
                    best = h;
                }
            }
            return best;
        }

        /// <summary>
        /// Finds t so that c + a*t is the point on the axis line closest to the ray; a is assumed
        /// to be of unit length. Example: c at the origin, a=(1,0,0), ray origin (2,0,-5) pointing
        /// along +z gives b=0, d=-2, e=5, so t=2. When the ray is nearly parallel to the axis, den
        /// goes toward zero and false is returned.
        /// </summary>
        private static bool ClosestOnAxis(Ray ray, Vector3 c, Vector3 a, out float t)
        {
            var u = ray.direction.normalized;
            var w = c - ray.origin;
            float b = Vector3.Dot(a, u), d = Vector3.Dot(a, w), e = Vector3.Dot(u, w);
            float den = 1f - b * b;
            t = 0f;
            if (Mathf.Abs(den) < 0.0004f)
                return false;
            t = (b * e - d) / den;
            return true;
        }

        /// <summary>
        /// y is negated because GUI y grows downward. The result is therefore a counter-clockwise
        /// screen angle in degrees.
        /// </summary>
        private float MouseAngle(Vector2 centerGui)
        {
            var m = (MouseGui() - centerGui);
            return Mathf.Atan2(-m.y, m.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// PushUndo comes before the snapshot so undo returns to the pre-drag state. GroupCapture
        /// runs after, with _drag already set.
        /// </summary>
        private void BeginHandleDrag(Handle h, Ray ray)
        {
            PushUndo();
            CaptureDrag(h, ray);
            GroupCapture();
        }

        /// <summary>
        /// Takes a snapshot of the selection. Every drag update works from this start state instead
        /// of adding to the last frame, so rounding does not pile up.
        /// </summary>
        private void CaptureDrag(Handle h, Ray ray)
        {
            _drag = h;
            _dFine = Fine;
            _dP0 = PivotWorld(_sel);
            _dRot0 = RotWorld(_sel);
            _dCenter0 = CenterWorld(_sel);
            _dS0 = new[] { _sel.D.s[0], _sel.D.s[1], _sel.D.s[2] };
            _dDims0 = Dims(_sel);
            _dAx = h.Dir;
            if (h.K == HKind.Rotate)
            {
                _dAngLast = MouseAngle(h.Scr);
                _dAngTotal = 0f;
                // Projects a vector perpendicular to the axis, and that vector turned by
                // 10 degrees about the axis, to see which way a positive turn moves on
                // screen. _dRotSign then makes the mouse turning match whether the axis faces
                // toward or away from the camera.
                var p1 = Vector3.Cross(_dAx, Mathf.Abs(Vector3.Dot(_dAx, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
                ToGui(_dCenter0, out var c0);
                ToGui(_dCenter0 + p1, out var c1);
                ToGui(_dCenter0 + Quaternion.AngleAxis(10f, _dAx) * p1, out var c2);
                float a1 = Mathf.Atan2(-(c1.y - c0.y), c1.x - c0.x) * Mathf.Rad2Deg;
                float a2 = Mathf.Atan2(-(c2.y - c0.y), c2.x - c0.x) * Mathf.Rad2Deg;
                _dRotSign = Mathf.DeltaAngle(a1, a2) >= 0f ? 1f : -1f;
            }
            else if (!ClosestOnAxis(ray, _dCenter0, _dAx, out _dT0))
                _drag = null;
        }

        private void UpdateHandleDrag(Ray ray)
        {
            var h = _drag;
            var d = _sel.D;
            // When Fine toggles mid-drag, the snapshot is rebased to the current state so the new
            // factor does not make the object jump.
            if (Fine != _dFine)
            {
				if (h.K == HKind.Rotate)
				{
					_dRot0 = RotWorld(_sel);
					_dP0 = PivotWorld(_sel);
					_dCenter0 = CenterWorld(_sel);
					_dAngTotal = 0f;
					_dFine = Fine;
				}
				else
				{
					_dDims0 = Dims(_sel);
					_dS0 = new[] { d.s[0], d.s[1], d.s[2] };
					_dP0 = PivotWorld(_sel);
					_dFine = Fine;
					// _dT0 is re-read from the current ray against the original centre. If that
					// fails, the update stops before anything is applied.
					if (!ClosestOnAxis(ray, _dCenter0, _dAx, out _dT0))
						return;
				}
            }
            // In Fine mode, mouse travel is scaled by FineFactor.
            float f = Fine ? FineFactor : 1f;
            switch (h.K)
            {
                case HKind.Move:
                    if (!ClosestOnAxis(ray, _dCenter0, _dAx, out var tm))
                        return;
                    // The distance along the axis is scaled, snapped to the grid and added to the
                    // start pivot, then stored in shell-local space.
                    float dt = Snap((tm - _dT0) * f, GridNow);
                    var lp = Shell.InverseTransformPoint(_dP0 + _dAx * dt);
                    d.p = new[] { lp.x, lp.y, lp.z };
                    break;
                case HKind.Scale:
                    if (!ClosestOnAxis(ray, _dCenter0, _dAx, out var ts))
                        return;
                    // Sign is folded in so pulling either handle outward grows the object.
                    float delta = (ts - _dT0) * h.Sign * f;
                    int a = h.Axis;
                    float size0 = a switch { 0 => _dDims0.x, 1 => _dDims0.y, _ => _dDims0.z };
                    float g = GridNow;
                    // The size never goes below one grid step, or 0.01 with no grid. Example
                    // without a grid: size0 1 and delta -1.5 give 0.01.
                    float size = Mathf.Max(g > 0 ? g : 0.01f, size0 + delta);
                    if (g > 0)
                        size = Mathf.Max(g, Snap(size, g));
                    float dApplied = size - size0;
                    var b = BaseSize(_sel);
                    float bsel = a switch { 0 => b.x, 1 => b.y, _ => b.z };
                    d.s = new[] { _dS0[0], _dS0[1], _dS0[2] };
                    // The stored scale is the world size divided by BaseSize on that axis, guarded
                    // against zero. A base of 2 and a size of 3 store 1.5.
                    d.s[a] = size / Mathf.Max(0.0001f, bsel);
                    // The opposite face stays put; height grows from the object's own base.
                    Vector3 centerShift;
                    // Dragging the minus Y handle lowers the pivot by the applied change, so the
                    // top stays put. For X and Z, the pivot moves half the change toward the
                    // dragged side: growing 1 shifts it by 0.5.
                    if (a == 1)
                        centerShift = h.Sign > 0f ? Vector3.zero : -_dAx * dApplied;
                    else
                        centerShift = _dAx * (dApplied * 0.5f * h.Sign);
                    var lpScale = Shell.InverseTransformPoint(_dP0 + centerShift);
                    d.p = new[] { lpScale.x, lpScale.y, lpScale.z };
                    break;
                default:
                    float ma = MouseAngle(h.Scr);
                    // Angles are added frame by frame with DeltaAngle, so passing ±180° does not
                    // jump by a full turn.
                    _dAngTotal += Mathf.DeltaAngle(_dAngLast, ma);
                    _dAngLast = ma;
                    float deg = _dAngTotal * _dRotSign * f;
                    if (RotNow > 0f)
                        deg = Snap(deg, RotNow);
                    var qStep = Quaternion.AngleAxis(deg, _dAx);
                    var qNew = qStep * _dRot0;
						// The turn happens about the start centre. The pivot swings around it, and
						// the new rotation is stored as Euler angles relative to the shell.
						var cNew = _dCenter0 + qStep * (_dP0 - _dCenter0);
						var le = (Quaternion.Inverse(Shell.rotation) * qNew).eulerAngles;
						d.rx = le.x; d.yaw = le.y; d.rz = le.z;
						var lcN = Shell.InverseTransformPoint(cNew);
						d.p = new[] { lcN.x, lcN.y, lcN.z };
                    break;
            }
            // ApplyObj pushes the new data to the object before GroupFollow runs.
            ApplyObj(_sel);
            GroupFollow();
        }

        /// <summary>
        /// Builds one render slot under the rig: a stage, a disabled camera with a solid clear
        /// colour, and two point lights without shadows. The camera stays off until a caller
        /// enables it with a target texture.
        /// </summary>
        private ThumbSlot MakeSlot(Vector3 pos)
        {
            var s = new ThumbSlot();
            var stage = new GameObject("Stage");
            stage.transform.SetParent(_thumbRig.transform, false);
            stage.transform.position = pos;
            s.Stage = stage.transform;
            var camGo = new GameObject("Cam");
            camGo.transform.SetParent(_thumbRig.transform, false);
            s.Cam = camGo.AddComponent<Camera>();
            s.Cam.enabled = false;
            s.Cam.clearFlags = CameraClearFlags.Color;
            s.Cam.backgroundColor = new Color(0.15f, 0.16f, 0.19f, 1f);
            s.Cam.fieldOfView = 30f;
            s.Cam.allowHDR = false;
            var l1 = new GameObject("L1"); l1.transform.SetParent(_thumbRig.transform, false);
            s.L1 = l1.AddComponent<Light>(); s.L1.type = LightType.Point; s.L1.intensity = 2.2f; s.L1.shadows = LightShadows.None;
            var l2 = new GameObject("L2"); l2.transform.SetParent(_thumbRig.transform, false);
            s.L2 = l2.AddComponent<Light>(); s.L2.type = LightType.Point; s.L2.intensity = 1.2f; s.L2.color = new Color(0.75f, 0.85f, 1f); s.L2.shadows = LightShadows.None;
            return s;
        }

        /// <summary>
        /// Runs only once per rig. It makes four thumbnail slots 60 units apart at height 6000,
        /// plus a preview slot at x 400 whose camera keeps its own 512 square texture with a 24-bit
        /// depth buffer.
        /// </summary>
        private void EnsureThumbRig()
        {
            if (_thumbRig != null)
                return;
            _thumbRig = new GameObject("CalvotiaThumbRig");
            _slots.Clear();
            for (int i = 0; i < 4; i++)
                _slots.Add(MakeSlot(new Vector3(i * 60f, 6000f, 0f)));
            _pv = MakeSlot(new Vector3(400f, 6000f, 0f));
            _pvRT = new RenderTexture(512, 512, 24);
            _pvRT.Create();
            _pv.Cam.targetTexture = _pvRT;
        }

        /// <summary>
        /// Aims the slot's camera at the model's bounding sphere, or at a unit box on the stage if
        /// there are no bounds. The distance fits the sphere in half the vertical field of view:
        /// with radius 1 and 30° it is 1/sin 15° × 1.02, about 3.94.
        /// </summary>
        private static void FrameSlot(ThumbSlot s, GameObject model)
        {
            if (!ModelBounds(model.transform, out var b))
                b = new Bounds(s.Stage.position, Vector3.one);
            float rad = Mathf.Max(0.05f, b.extents.magnitude);
            var rot = Quaternion.Euler(22f, -35f, 0f);
            float dist = rad / Mathf.Sin(s.Cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            s.Cam.transform.SetPositionAndRotation(b.center - rot * Vector3.forward * dist, rot);
            // Near and far planes hug the sphere. The near plane never drops below 0.01.
            s.Cam.nearClipPlane = Mathf.Max(0.01f, dist - rad * 1.5f);
            s.Cam.farClipPlane = dist + rad * 2f;
            s.L1.transform.position = s.Cam.transform.position + Vector3.up * rad * 1.5f;
            s.L1.range = dist * 4f;
            s.L2.transform.position = b.center + rot * Vector3.forward * rad * 2.5f + Vector3.up * rad;
            s.L2.range = rad * 6f;
        }

        /// <summary>
        /// Each call first finishes the job a slot started on the previous call. It marks the entry
        /// ready and deactivates the model before Destroy, which Unity defers to the end of the
        /// frame.
        /// </summary>
        private void ThumbStep()
        {
            EnsureThumbRig();
            int next = 0;
            foreach (var s in _slots)
            {
                if (s.Busy != null)
                {
                    s.Busy.ThumbReady = true;
                    s.Busy = null;
                    if (s.Model != null) { s.Model.SetActive(false); Object.Destroy(s.Model); }
                    s.Model = null;
                }
                CatEntry want = null;
                // The cursor next is shared by all slots, so each wanted entry is looked at only
                // once per call. Entries that are already ready or already have a thumbnail are
                // skipped.
                while (next < _thumbWanted.Count)
                {
                    var c = _thumbWanted[next++];
                    if (!c.ThumbReady && c.Thumb == null) { want = c; break; }
                }
                if (want == null)
                {
                    s.Cam.enabled = false;
                    s.Cam.targetTexture = null;
                    continue;
                }
                var model = BuildModel(want, s.Stage, _bst != null ? _bst.Mat : null, true);
                if (model == null)
                {
                    // If the build fails, the entry is still marked ready so it is not tried
                    // again.
                    want.ThumbReady = true;
                    s.Cam.enabled = false;
                    s.Cam.targetTexture = null;
                    continue;
                }
                if (want.IsCube) model.transform.localScale = new Vector3(1.6f, 1.2f, 0.25f);
                want.Thumb = new RenderTexture(128, 128, 16);
                want.Thumb.Create();
                s.Model = model; s.Busy = want;
                FrameSlot(s, model);
                s.Cam.targetTexture = want.Thumb;
                s.Cam.enabled = true;
            }
            // Entries that found no free slot are dropped and must be asked for again.
            _thumbWanted.Clear();
        }

        /// <summary>
        /// Rebuilds the preview model only when the entry changes, compared by reference. A null
        /// entry just removes the model.
        /// </summary>
        private void PreviewStep(CatEntry want)
        {
            EnsureThumbRig();
            if (!ReferenceEquals(want, _pvEntry))
            {
                if (_pv.Model != null) { _pv.Model.SetActive(false); Object.Destroy(_pv.Model); }
                _pv.Model = null;
                _pvEntry = want;
                if (want != null)
                {
                    // The stage is reset to no rotation before building. The bounds offset then
                    // recentres the model on the stage, so the spin turns it about its middle.
                    _pv.Stage.rotation = Quaternion.identity;
                    _pv.Model = BuildModel(want, _pv.Stage, _bst != null ? _bst.Mat : null, true);
                    if (_pv.Model != null)
                    {
                        if (want.IsCube) _pv.Model.transform.localScale = new Vector3(1.6f, 1.2f, 0.25f);
                        if (ModelBounds(_pv.Model.transform, out var b))
                            _pv.Model.transform.position += _pv.Stage.position - b.center;
                        FrameSlot(_pv, _pv.Model);
                    }
                }
            }
            _pv.Cam.enabled = _pv.Model != null;
            if (_pv.Model != null)
                _pv.Stage.rotation = Quaternion.Euler(0f, Time.unscaledTime * 35f, 0f);
        }

        /// <summary>
        /// The checks run in priority order. For a plain mesh name such as
        /// SM_Prop_KitchenTable_Built, the prefix and suffix are stripped and a space goes in at
        /// each lower-to-upper boundary, giving Kitchen Table.
        /// </summary>
        private static string DisplayName(CatEntry e)
        {
            if (e == null) return "";
            if (e.IsCube) return "Block / wall";
            if (e.Name != null && e.Name.StartsWith("tex:")) return e.Name.Substring(4);
            if (e.MatRef != null || e.Custom) return e.Name;
            // Functional entries only lose the _Built suffix and have underscores turned into
            // spaces before the (works) tag is added.
            if (e.Functional != null) return Regex.Replace(e.Name, "_Built$", "").Replace('_', ' ') + " (works)";
            var n = Regex.Replace(e.Name, "_Built$|^SM_Prop_|^SM_", "").Replace('_', ' ');
            return Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ").Trim();
        }

        private bool Typing => _fieldFocus || _numEdit != null;

        /// <summary>
        /// Creates the overlay canvas once. The pool is cleared because any older widgets belonged
        /// to an earlier root.
        /// </summary>
        private void EnsureUi()
        {
            if (_uiRoot != null)
                return;
            _uiPool.Clear();
            try
            {
                // Borrows the font of any TextMeshPro text already in the scene. On failure a
                // warning is logged and the default TMP font stays.
                var anyTmp = Object.FindObjectOfType<Il2CppTMPro.TextMeshProUGUI>();
                if (anyTmp != null)
                    _uiFont = anyTmp.font;
            }
            catch (Exception ex) { LoggerInstance.Warning("[UI] Couldn't find the game's TMP font: " + ex.Message); }
            _uiRoot = new GameObject("CalvotiaUI");
            var cvs = _uiRoot.AddComponent<Canvas>();
            cvs.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases are drawn in sorting order, so this one sits above any canvas with
            // a lower order.
            cvs.sortingOrder = 32000;
            _uiT = _uiRoot.transform;
        }

        /// <summary>
        /// Returns the widget at index _uiN and moves the index on, reactivating a pooled one if
        /// needed. Otherwise it builds a new one: a top-left anchored Image, a hidden full-size
        /// RawImage child, and a text child inset 7 pixels each side with no wrapping and an
        /// ellipsis on overflow. None of these receives UI raycasts.
        /// </summary>
        private UiW Next()
        {
            if (_uiN < _uiPool.Count)
            {
                var r = _uiPool[_uiN++];
                if (!r.Go.activeSelf) r.Go.SetActive(true);
                return r;
            }
            var w = new UiW();
            w.Go = new GameObject("w");
            w.Go.transform.SetParent(_uiT, false);
            w.Rt = w.Go.AddComponent<RectTransform>();
            w.Rt.anchorMin = new Vector2(0f, 1f);
            w.Rt.anchorMax = new Vector2(0f, 1f);
            w.Rt.pivot = new Vector2(0f, 1f);
            w.Img = w.Go.AddComponent<UImage>();
            w.Img.raycastTarget = false;
            var rgo = new GameObject("r"); rgo.transform.SetParent(w.Go.transform, false);
            var rrt = rgo.AddComponent<RectTransform>();
            rrt.anchorMin = Vector2.zero; rrt.anchorMax = Vector2.one; rrt.offsetMin = Vector2.zero; rrt.offsetMax = Vector2.zero;
            w.Raw = rgo.AddComponent<RawImage>();
            w.Raw.raycastTarget = false;
            rgo.SetActive(false);
            var tgo = new GameObject("t"); tgo.transform.SetParent(w.Go.transform, false);
            var trt = tgo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.offsetMin = new Vector2(7f, 0f); trt.offsetMax = new Vector2(-7f, 0f);
            w.Txt = tgo.AddComponent<Il2CppTMPro.TextMeshProUGUI>();
            if (_uiFont != null) w.Txt.font = _uiFont;
            w.Txt.enableWordWrapping = false;
            w.Txt.overflowMode = Il2CppTMPro.TextOverflowModes.Ellipsis;
            w.Txt.raycastTarget = false;
            w.Txt.text = "";
            _uiPool.Add(w);
            _uiN++;
            return w;
        }

        /// <summary>
        /// Undoes the pivot and rotation left by Line, then converts GUI y (downward) into the
        /// negative anchored y used by a top-anchored rect.
        /// </summary>
        private static void Place(UiW w, Rect r)
        {
            if (w.LinePivot)
            {
                w.Rt.pivot = new Vector2(0f, 1f);
                w.Rt.localRotation = Quaternion.identity;
                w.LinePivot = false;
            }
            w.Rt.anchoredPosition = new Vector2(r.x, -r.y);
            w.Rt.sizeDelta = new Vector2(r.width, r.height);
        }

        private static void SetImg(UiW w, Color c)
        {
            // Writes the colour only when it differs from the cached one.
            if (w.LIC != c) { w.Img.color = c; w.LIC = c; }
        }

        /// <summary>
        /// Empty text still clears the label, but returns before any style property is touched.
        /// </summary>
        private static void SetTxt(UiW w, string s, Color c, float size, Il2CppTMPro.TextAlignmentOptions a, bool bold)
        {
            if (s == null) s = "";
            if (w.LT != s) { w.Txt.text = s; w.LT = s; }
            if (s.Length == 0)
                return;
            if (w.LTC != c) { w.Txt.color = c; w.LTC = c; }
            if (w.LTS != size) { w.Txt.fontSize = size; w.LTS = size; }
            if (w.LTA != (int)a) { w.Txt.alignment = a; w.LTA = (int)a; }
            int bi = bold ? 1 : 0;
            if (w.LTB != bi) { w.Txt.fontStyle = bold ? Il2CppTMPro.FontStyles.Bold : Il2CppTMPro.FontStyles.Normal; w.LTB = bi; }
        }

        /// <summary>
        /// The texture is compared by instance ID, and the RawImage child is toggled only when its
        /// visibility changes.
        /// </summary>
        private static void SetRaw(UiW w, Texture t)
        {
            bool want = t != null;
            if (w.RawOn != want) { w.Raw.gameObject.SetActive(want); w.RawOn = want; }
            if (want)
            {
                int id = t.GetInstanceID();
                if (w.LRT != id) { w.Raw.texture = t; w.LRT = id; }
            }
        }

        /// <summary>
        /// Each drawer resets the image, text and picture layers, so a reused widget carries
        /// nothing over from what it drew before.
        /// </summary>
        private void Box(Rect r, Color c)
        {
            var w = Next();
            Place(w, r);
            SetImg(w, c);
            SetTxt(w, "", c, 0f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            SetRaw(w, null);
        }

        private void Label(Rect r, string s, Color c, float size = 14f, Il2CppTMPro.TextAlignmentOptions a = Il2CppTMPro.TextAlignmentOptions.Left, bool bold = false)
        {
            var w = Next();
            Place(w, r);
            SetImg(w, CClear);
            SetTxt(w, s, c, size, a, bold);
            SetRaw(w, null);
        }

        private void Picture(Rect r, Texture t, Color bg)
        {
            var w = Next();
            Place(w, r);
            SetImg(w, bg);
            SetTxt(w, "", bg, 0f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            SetRaw(w, t);
        }

        /// <summary>
        /// Hover counts only when the button is enabled. A click clears _uiClick, so only one
        /// button per click returns true. Colour priority goes active, then hover, then normal, and
        /// active buttons get bold text.
        /// </summary>
        private bool Btn(Rect r, string s, bool active = false, float size = 13f, bool enabled = true)
        {
            bool hov = enabled && r.Contains(MouseGui());
            var w = Next();
            Place(w, r);
            SetImg(w, active ? CAccentDim : hov ? CBtnHover : CBtn);
            SetTxt(w, s, enabled ? (active ? Color.white : CText) : CMuted, size, Il2CppTMPro.TextAlignmentOptions.Center, active);
            SetRaw(w, null);
            if (hov && _uiClick)
            {
                _uiClick = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses a left-middle pivot so the rect starts at a, centred on its thickness, and sets
        /// LinePivot so Place knows to undo it. From a=(0,0) to b=(0,10), the angle is atan2(-10,0)
        /// = -90°, so the line points down the screen.
        /// </summary>
        private void Line(Vector2 a, Vector2 b, float thick, Color c)
        {
            var w = Next();
            if (!w.LinePivot)
            {
                w.Rt.pivot = new Vector2(0f, 0.5f);
                w.LinePivot = true;
            }
            var d = b - a;
            w.Rt.anchoredPosition = new Vector2(a.x, -a.y);
            w.Rt.sizeDelta = new Vector2(d.magnitude, thick);
            w.Rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-d.y, d.x) * Mathf.Rad2Deg);
            SetImg(w, c);
            SetTxt(w, "", c, 0f, Il2CppTMPro.TextAlignmentOptions.Left, false);
            SetRaw(w, null);
        }
    }
}
