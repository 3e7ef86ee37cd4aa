// Stand-in for UnityEngine's value types (Vector3, Quaternion, Matrix4x4, Mathf, Color, Rect, Bounds,
// KeyCode): real math, only the members that the project, the host and the tests call.
using System;

namespace UnityEngine {
	/// <summary>
	/// Vector3's indexer here sends any index other than 0 or 1 to z and has no setter; Unity's
	/// indexer throws IndexOutOfRangeException for an index outside 0 to 2.
	/// </summary>
	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => default;
		public static Vector3 one => new Vector3(1f, 1f, 1f);
		public static Vector3 up => new Vector3(0f, 1f, 0f);
		public static Vector3 right => new Vector3(1f, 0f, 0f);
		public static Vector3 forward => new Vector3(0f, 0f, 1f);
		public float sqrMagnitude => x * x + y * y + z * z;
		public float magnitude => MathF.Sqrt(sqrMagnitude);
		public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
		public static Vector3 operator *(float f, Vector3 a) => a * f;
		public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
		public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
		public float this[int i] => i == 0 ? x : i == 1 ? y : z;
		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
	}

	public struct Quaternion {
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
			a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		public static Vector3 operator *(Quaternion q, Vector3 v) {
			Vector3 u = new Vector3(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v);
			return v + q.w * t + Vector3.Cross(u, t);
		}
		public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
		public static Quaternion AngleAxis(float degrees, Vector3 axis) {
			float half = degrees * Mathf.Deg2Rad / 2f; Vector3 a = axis.normalized * MathF.Sin(half);
			return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
		}
		/// <summary>Yaw about the up axis, then pitch, so that forward points along the given direction.</summary>
		public static Quaternion LookRotation(Vector3 forward) {
			Vector3 f = forward.normalized;
			return AngleAxis(MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, Vector3.up) * AngleAxis(-MathF.Asin(f.y) * Mathf.Rad2Deg, Vector3.right);
		}
		public static float Angle(Quaternion a, Quaternion b) =>
			2f * MathF.Acos(MathF.Min(1f, MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;
		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
	}

	/// <summary>Row-major 4 × 4 matrix for affine transforms.</summary>
	public struct Matrix4x4 {
		/// <summary>
		/// A default Matrix4x4 has no array here, so multiplying or transforming with it throws
		/// NullReferenceException; a default Unity Matrix4x4 is all zeros and usable.
		/// </summary>
		float[] m;
		public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
		public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s) {
			Vector3 X = q * new Vector3(s.x, 0f, 0f), Y = q * new Vector3(0f, s.y, 0f), Z = q * new Vector3(0f, 0f, s.z);
			return new Matrix4x4 { m = new[] { X.x, Y.x, Z.x, p.x, X.y, Y.y, Z.y, p.y, X.z, Y.z, Z.z, p.z, 0f, 0f, 0f, 1f } };
		}
		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
			float[] r = new float[16];
			for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a.m[i * 4 + k] * b.m[k * 4 + j];
			return new Matrix4x4 { m = r };
		}
		public Vector3 MultiplyPoint3x4(Vector3 v) => new Vector3(
			m[0] * v.x + m[1] * v.y + m[2] * v.z + m[3], m[4] * v.x + m[5] * v.y + m[6] * v.z + m[7], m[8] * v.x + m[9] * v.y + m[10] * v.z + m[11]);
	}

	public static class Mathf {
		public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
		public static float Clamp01(float v) => Clamp(v, 0f, 1f);
		public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
		public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
		public static int RoundToInt(float v) => (int)MathF.Round(v);
		public static int FloorToInt(float v) => (int)MathF.Floor(v);
		public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
		public static float Max(float a, float b) => MathF.Max(a, b);
		public static float Abs(float v) => MathF.Abs(v);
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white => new Color(1f, 1f, 1f);
		public static Color green => new Color(0f, 1f, 0f);
	}

	public struct Rect {
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		/// <summary>
		/// Takes the point as two floats, whereas Unity's Rect.Contains takes a Vector2 or Vector3.
		/// </summary>
		public bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;
	}

	/// <summary>
	/// Stored as min and max corners; Unity's Bounds keeps center and extents and has a
	/// center-and-size constructor, which this stub lacks.
	/// </summary>
	public struct Bounds {
		public Vector3 min, max;
		public Vector3 center => (min + max) * 0.5f;
		public bool Intersects(Bounds o) =>
			min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
		/// <summary>The axis-aligned box around the unit cube (centred on the origin) carried through a matrix.</summary>
		public static Bounds Of(Matrix4x4 m) {
			Bounds b = new Bounds { min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue };
			for (int i = 0; i < 8; i++) {
				Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f));
				b.min = Vector3.Min(b.min, p); b.max = Vector3.Max(b.max, p);
			}
			return b;
		}
	}

	/// <summary>
	/// Members are numbered from zero in order, unlike Unity, whose KeyCode values follow fixed
	/// codes, so casts to int differ.
	/// </summary>
	public enum KeyCode {
		None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		Space, Return, Escape, Tab, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
	}
}
