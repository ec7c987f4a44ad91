/*
 * Stand-in for UnityEngine's value types and static helpers (vectors, quaternions, matrices,
 * colours, rects, bounds, Mathf, Random, Time, Input, Screen, Cursor, LayerMask): only the members
 * the mod calls. Math follows Unity's conventions: left-handed, degrees, Euler order Z then X then Y.
 * Time and Input are driven by the host once per frame (Time.HostAdvance, Input.HostSetFrame).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine {
  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public float sqrMagnitude => x * x + y * y;
    public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    public override bool Equals(object o) => o is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x:F2}, {y:F2})";
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float this[int i] {
      get { return i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3 index!"); }
      set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException("Invalid Vector3 index!"); }
    }
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 left => new Vector3(-1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 back => new Vector3(0f, 0f, -1f);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public Vector3 normalized => Normalize(this);
    public void Normalize() { this = Normalize(this); }
    public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
    public static float Angle(Vector3 from, Vector3 to) {
      float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
      if (d < 1e-15f) return 0f;
      return MathF.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) {
      float a = Angle(from, to);
      return Dot(axis, Cross(from, to)) < 0f ? -a : a;
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
  }

  public struct Vector4 {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
  }

  public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
      a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
      a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
      a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v) {
      float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
      float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
      float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
      return new Vector3(
        (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
        (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
        (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
    }

    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion Inverse(Quaternion q) {
      float n = Dot(q, q);
      if (n < 1e-12f) return identity;
      return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static Quaternion Normalize(Quaternion q) {
      float m = MathF.Sqrt(Dot(q, q));
      return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }
    public Quaternion normalized => Normalize(this);

    public static Quaternion AngleAxis(float angle, Vector3 axis) {
      var n = axis.normalized;
      if (n.sqrMagnitude < 1e-10f) return identity;
      float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
      return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
    }

    // rotation about Z, then X, then Y (q = qy * qx * qz)
    public static Quaternion Euler(float x, float y, float z) {
      float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
      var qx = new Quaternion(MathF.Sin(hx), 0f, 0f, MathF.Cos(hx));
      var qy = new Quaternion(0f, MathF.Sin(hy), 0f, MathF.Cos(hy));
      var qz = new Quaternion(0f, 0f, MathF.Sin(hz), MathF.Cos(hz));
      return qy * qx * qz;
    }
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

    public Vector3 eulerAngles {
      get {
        var q = Normalize(this);
        float m12 = 2f * (q.y * q.z - q.w * q.x);
        float sx = Mathf.Clamp(-m12, -1f, 1f);
        float ex, ey, ez;
        ex = MathF.Asin(sx);
        if (MathF.Abs(sx) < 0.999999f) {
          float m02 = 2f * (q.x * q.z + q.w * q.y), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
          float m10 = 2f * (q.x * q.y + q.w * q.z), m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
          ey = MathF.Atan2(m02, m22);
          ez = MathF.Atan2(m10, m11);
        } else {
          float m20 = 2f * (q.x * q.z - q.w * q.y), m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
          ey = MathF.Atan2(-m20, m00);
          ez = 0f;
        }
        return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
      }
      set { this = Euler(value); }
    }
    static float Wrap(float a) { a %= 360f; if (a < 0f) a += 360f; return a >= 360f ? 0f : a; }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
      var f = forward.normalized;
      // A zero forward vector returns identity silently in this stub. Unity also returns identity
      // but logs a "Look rotation viewing vector is zero" message.
      if (f.sqrMagnitude < 1e-10f) return identity;
      var r = Vector3.Cross(upwards, f);
      if (r.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, f);
      r = r.normalized;
      var u = Vector3.Cross(f, r);
      return FromMatrix(r.x, u.x, f.x, r.y, u.y, f.y, r.z, u.z, f.z);
    }

    public static Quaternion FromToRotation(Vector3 from, Vector3 to) {
      var a = from.normalized; var b = to.normalized;
      if (a.sqrMagnitude < 1e-10f || b.sqrMagnitude < 1e-10f) return identity;
      float d = Vector3.Dot(a, b);
      if (d < -0.999999f) {
        var axis = Vector3.Cross(Vector3.right, a);
        if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
        return AngleAxis(180f, axis);
      }
      var c = Vector3.Cross(a, b);
      return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    // rotation matrix (row-major mRC) to quaternion
    internal static Quaternion FromMatrix(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22) {
      float t = m00 + m11 + m22;
      Quaternion q;
      if (t > 0f) { float s = MathF.Sqrt(t + 1f) * 2f; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
      else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
      else if (m11 > m22) { float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
      else { float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
      return Normalize(q);
    }

    public override bool Equals(object o) => o is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
  }

  public struct Matrix4x4 {
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public float this[int row, int col] {
      get { return this[row + col * 4]; }
      set { this[row + col * 4] = value; }
    }
    public float this[int i] {
      get {
        switch (i) {
          case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
          case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
          case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
          case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
      set {
        switch (i) {
          case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
          case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
          case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
          case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
    }
    public static Matrix4x4 identity { get { var m = default(Matrix4x4); m.m00 = m.m11 = m.m22 = m.m33 = 1f; return m; } }

    public static Matrix4x4 Translate(Vector3 v) { var m = identity; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
      var r = q * new Vector3(s.x, 0f, 0f); var u = q * new Vector3(0f, s.y, 0f); var f = q * new Vector3(0f, 0f, s.z);
      var m = default(Matrix4x4);
      m.m00 = r.x; m.m10 = r.y; m.m20 = r.z;
      m.m01 = u.x; m.m11 = u.y; m.m21 = u.z;
      m.m02 = f.x; m.m12 = f.y; m.m22 = f.z;
      m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z; m.m33 = 1f;
      return m;
    }

    public Vector4 GetColumn(int c) => new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
      var m = default(Matrix4x4);
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
      return m;
    }
    public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
      m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
      m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
      m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
      m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
      m00 * p.x + m01 * p.y + m02 * p.z + m03,
      m10 * p.x + m11 * p.y + m12 * p.z + m13,
      m20 * p.x + m21 * p.y + m22 * p.z + m23);
    public Vector3 MultiplyPoint(Vector3 p) {
      var v = MultiplyPoint3x4(p);
      float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
      // Unity's MultiplyPoint always divides by w, so a w of 0 gives infinite or NaN components
      // there. This stub divides only when w is neither 0 nor 1, and returns the undivided point
      // when w is 0.
      return w != 0f && w != 1f ? v / w : v;
    }
    public Vector3 MultiplyVector(Vector3 v) => new Vector3(
      m00 * v.x + m01 * v.y + m02 * v.z,
      m10 * v.x + m11 * v.y + m12 * v.z,
      m20 * v.x + m21 * v.y + m22 * v.z);

    public Vector3 lossyScale => new Vector3(new Vector3(m00, m10, m20).magnitude, new Vector3(m01, m11, m21).magnitude, new Vector3(m02, m12, m22).magnitude);
    public Quaternion rotation {
      get {
        var s = lossyScale;
        if (s.x < 1e-12f || s.y < 1e-12f || s.z < 1e-12f) return Quaternion.identity;
        return Quaternion.FromMatrix(m00 / s.x, m01 / s.y, m02 / s.z, m10 / s.x, m11 / s.y, m12 / s.z, m20 / s.x, m21 / s.y, m22 / s.z);
      }
    }

    // general inverse by cofactors; a singular matrix gives zero (as Unity does)
    public Matrix4x4 inverse {
      get {
        var a = new float[16]; for (int i = 0; i < 16; i++) a[i] = this[i];
        var inv = new float[16];
        inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
        inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
        inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
        inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
        inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
        inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
        inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
        inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
        inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
        inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
        inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
        inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
        inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
        inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
        inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
        inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
        double det = (double)a[0] * inv[0] + (double)a[1] * inv[4] + (double)a[2] * inv[8] + (double)a[3] * inv[12];
        var m = default(Matrix4x4);
        if (Math.Abs(det) < 1e-30) return m;
        for (int i = 0; i < 16; i++) m[i] = (float)(inv[i] / det);
        return m;
      }
    }
    public override string ToString() => $"{m00:F5}\t{m01:F5}\t{m02:F5}\t{m03:F5}\n{m10:F5}\t{m11:F5}\t{m12:F5}\t{m13:F5}\n{m20:F5}\t{m21:F5}\t{m22:F5}\t{m23:F5}\n{m30:F5}\t{m31:F5}\t{m32:F5}\t{m33:F5}\n";
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    /// <summary>
    /// This stub compares the four channels exactly. Unity compares the two colours as Vector4,
    /// whose == treats channels that differ only by a tiny amount as equal.
    /// </summary>
    public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public override bool Equals(object o) => o is Color c && c == this;
    public override int GetHashCode() => (r, g, b, a).GetHashCode();
    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);
    public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
    public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
  }

  public struct Color32 {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin { get => x; set { float m = xMax; x = value; width = m - x; } }
    public float yMin { get => y; set { float m = yMax; y = value; height = m - y; } }
    public float xMax { get => x + width; set => width = value - x; }
    public float yMax { get => y + height; set => height = value - y; }
    public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
    public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
    public Vector2 center { get => new Vector2(x + width / 2f, y + height / 2f); set { x = value.x - width / 2f; y = value.y - height / 2f; } }
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    public bool Contains(Vector3 p) => Contains(new Vector2(p.x, p.y));
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
  }

  public struct Bounds {
    public Vector3 center;
    public Vector3 extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
    public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
    public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * 0.5f;
    public void Expand(Vector3 amount) => extents += amount * 0.5f;
    public bool Contains(Vector3 p) {
      Vector3 mn = min, mx = max;
      return p.x >= mn.x && p.x <= mx.x && p.y >= mn.y && p.y <= mx.y && p.z >= mn.z && p.z <= mx.z;
    }
    public bool Intersects(Bounds b) {
      Vector3 mn = min, mx = max, bmn = b.min, bmx = b.max;
      return mn.x <= bmx.x && mx.x >= bmn.x && mn.y <= bmx.y && mx.y >= bmn.y && mn.z <= bmx.z && mx.z >= bmn.z;
    }
    public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
    // slab test; distance is 0 when the ray starts inside
    public bool IntersectRay(Ray ray, out float distance) {
      float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
      Vector3 o = ray.origin, d = ray.direction, mn = min, mx = max;
      for (int i = 0; i < 3; i++) {
        if (MathF.Abs(d[i]) < 1e-12f) { if (o[i] < mn[i] || o[i] > mx[i]) { distance = 0f; return false; } continue; }
        float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
        if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
        tmin = MathF.Max(tmin, t1); tmax = MathF.Min(tmax, t2);
        if (tmin > tmax) { distance = 0f; return false; }
      }
      if (tmax < 0f) { distance = 0f; return false; }
      distance = MathF.Max(tmin, 0f);
      return true;
    }
    public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
    public override string ToString() => $"Center: {center}, Extents: {extents}";
  }

  public struct Ray {
    Vector3 _o, _d;
    public Ray(Vector3 origin, Vector3 direction) { _o = origin; _d = direction.normalized; }
    public Vector3 origin { get => _o; set => _o = value; }
    public Vector3 direction { get => _d; set => _d = value.normalized; }
    public Vector3 GetPoint(float distance) => _o + _d * distance;
    public override string ToString() => $"Origin: {_o}, Dir: {_d}";
  }

  public static class Random {
    static System.Random _rng = new System.Random();
    /// <summary>
    /// Seeding builds a System.Random, so a given seed gives a different sequence than Unity's own
    /// generator does for that seed.
    /// </summary>
    public static void InitState(int seed) { _rng = new System.Random(seed); }
    /// <summary>
    /// NextDouble is below 1, so value never returns 1 and the float Range never returns max. Unity
    /// documents both as inclusive of their upper bound.
    /// </summary>
    public static float value => (float)_rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * (float)_rng.NextDouble();
    public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
  }

  public static class Mathf {
    public const float PI = MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Abs(float f) => MathF.Abs(f);
    public static int Abs(int v) => Math.Abs(v);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Min(params float[] v) { float m = v.Length > 0 ? v[0] : 0f; for (int i = 1; i < v.Length; i++) if (v[i] < m) m = v[i]; return m; }
    public static int Min(int a, int b) => a < b ? a : b;
    public static int Min(params int[] v) { int m = v.Length > 0 ? v[0] : 0; for (int i = 1; i < v.Length; i++) if (v[i] < m) m = v[i]; return m; }
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Max(params float[] v) { float m = v.Length > 0 ? v[0] : 0f; for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i]; return m; }
    public static int Max(int a, int b) => a > b ? a : b;
    public static int Max(params int[] v) { int m = v.Length > 0 ? v[0] : 0; for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i]; return m; }
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan(float f) => MathF.Atan(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Round(float f) => MathF.Round(f);
    public static float Floor(float f) => MathF.Floor(f);
    public static float Ceil(float f) => MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    public static float MoveTowards(float current, float target, float maxDelta) => MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); if (d > 180f) d -= 360f; return d; }

    // classic gradient noise on a 2D lattice, scaled into about 0..1
    static readonly int[] _perm = BuildPerm();
    static int[] BuildPerm() {
      var rng = new System.Random(0);
      var p = new int[256]; for (int i = 0; i < 256; i++) p[i] = i;
      for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); int t = p[i]; p[i] = p[j]; p[j] = t; }
      var pp = new int[512]; for (int i = 0; i < 512; i++) pp[i] = p[i & 255];
      return pp;
    }
    static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    static float Grad(int h, float x, float y) { switch (h & 7) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y; case 4: return x; case 5: return -x; case 6: return y; default: return -y; } }
    public static float PerlinNoise(float x, float y) {
      int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
      float xf = x - xi, yf = y - yi;
      xi &= 255; yi &= 255;
      float u = Fade(xf), v = Fade(yf);
      int aa = _perm[_perm[xi] + yi], ab = _perm[_perm[xi] + yi + 1], ba = _perm[_perm[xi + 1] + yi], bb = _perm[_perm[xi + 1] + yi + 1];
      float x1 = Grad(aa, xf, yf) + (Grad(ba, xf - 1f, yf) - Grad(aa, xf, yf)) * u;
      float x2 = Grad(ab, xf, yf - 1f) + (Grad(bb, xf - 1f, yf - 1f) - Grad(ab, xf, yf - 1f)) * u;
      // The output is clamped into 0..1 here, while Unity's PerlinNoise may fall slightly outside
      // that range. This lattice is a shuffle seeded with 0, so values at the same coordinates
      // will not match Unity's.
      return Clamp01((x1 + (x2 - x1) * v) * 0.5f + 0.5f);
    }
  }

  // game time advances only when the host calls HostAdvance once per frame
  public static class Time {
    static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    // host hook: start a new frame dt seconds after the previous one
    public static void HostAdvance(float dt) {
      frameCount++;
      unscaledDeltaTime = dt; unscaledTime += dt;
      // deltaTime is not capped here. Unity limits it by Time.maximumDeltaTime, a setting this
      // stub lacks, so a long host frame passes through in full.
      deltaTime = dt * timeScale; time += deltaTime;
    }
  }

  // input state is set by the host once per frame (HostSetFrame) and read by the mod during that frame
  public static class Input {
    static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>();
    static readonly bool[] _mDown = new bool[3], _mHeld = new bool[3];
    static Vector3 _mouse, _mouseDelta;
    static bool _mouseSet;
    public static Vector3 mousePosition => _mouse;
    public static Vector2 mouseScrollDelta { get; private set; }
    public static string inputString { get; private set; } = "";
    public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
    public static bool GetKey(KeyCode k) => _held.Contains(k);
    public static bool GetMouseButtonDown(int b) => b >= 0 && b < 3 && _mDown[b];
    public static bool GetMouseButton(int b) => b >= 0 && b < 3 && _mHeld[b];
    // "Mouse X"/"Mouse Y" are the mouse movement since the last frame (pixels / 10);
    // "Horizontal"/"Vertical" come from WASD and the arrow keys
    public static float GetAxisRaw(string axis) {
      switch (axis) {
        case "Mouse X": return _mouseDelta.x * 0.1f;
        case "Mouse Y": return _mouseDelta.y * 0.1f;
        case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
        case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
        case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
        default: throw new ArgumentException("Input Axis " + axis + " is not setup.");
      }
    }
    // host hook, once per frame: keysDown = keys pressed this frame (they also count as held);
    // keysHeld = keys still held from earlier frames; mouse = pointer in screen pixels (origin bottom-left);
    // mouseDownThisFrame / mouseHeld index 0 left, 1 right, 2 middle; typed = characters typed; scroll = wheel steps
    public static void HostSetFrame(IEnumerable<KeyCode> keysDown, Vector3 mouse, bool[] mouseDownThisFrame, bool[] mouseHeld,
                                    string typed, float scroll, IEnumerable<KeyCode> keysHeld = null) {
      _down.Clear(); _held.Clear();
      if (keysDown != null) { _down.UnionWith(keysDown); _held.UnionWith(_down); }
      if (keysHeld != null) _held.UnionWith(keysHeld);
      _mouseDelta = _mouseSet ? mouse - _mouse : Vector3.zero;
      _mouse = mouse; _mouseSet = true;
      for (int i = 0; i < 3; i++) {
        _mDown[i] = mouseDownThisFrame != null && i < mouseDownThisFrame.Length && mouseDownThisFrame[i];
        _mHeld[i] = _mDown[i] || (mouseHeld != null && i < mouseHeld.Length && mouseHeld[i]);
      }
      inputString = typed ?? "";
      mouseScrollDelta = new Vector2(0f, scroll);
    }
  }

  public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
    A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
    N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
    Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
    RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
  }

  public static class Screen {
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static bool fullScreen { get; set; } = true;
    /// <summary>
    /// This stub changes width, height and fullScreen at once. Unity applies a resolution change
    /// only after the current frame finishes.
    /// </summary>
    public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
  }

  public enum CursorLockMode { None, Locked, Confined }

  public static class Cursor {
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
  }

  public enum Space { World, Self }

  public struct LayerMask {
    static readonly string[] _names = new string[32];
    static LayerMask() { _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI"; }
    int _mask;
    public int value { get => _mask; set => _mask = value; }
    public static implicit operator int(LayerMask m) => m._mask;
    public static implicit operator LayerMask(int i) => new LayerMask { _mask = i };
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? _names[layer] ?? "" : "";
    public static int NameToLayer(string name) => Array.IndexOf(_names, name);
    public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    // host hook: name a user layer (8..31), as the project's tag manager would
    public static void HostSetLayerName(int layer, string name) { if (layer >= 0 && layer < 32) _names[layer] = name; }
  }
}
