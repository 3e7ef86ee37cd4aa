// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIUtility, Texture2D): it draws nothing, but
// records each frame's draws in screen coordinates (the rect through GUI.matrix) with colour and text,
// and a Button returns true for a click that the host placed inside its rect.
using System.Collections.Generic;

namespace UnityEngine {
	public enum FontStyle { Normal, Bold }
	public enum TextAnchor { UpperLeft, MiddleCenter, LowerRight }
	public enum TextClipping { Overflow, Clip }
	public class Texture { }
	public sealed class Texture2D : Texture { public static readonly Texture2D whiteTexture = new Texture2D(); }
	public sealed class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
	public sealed class GUIStyleState { public Color textColor = Color.white; }

	public sealed class GUIStyle {
		public int fontSize = 14;
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public TextClipping clipping;
		public RectOffset padding = new RectOffset(0, 0, 0, 0);
		public bool richText = true, wordWrap;
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) {
			fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
			padding = other.padding; richText = other.richText; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor;
		}
	}

	public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

	public static class GUIUtility { public static int keyboardControl; }

	public static class GUI {
		/// <summary>One recorded draw: kind is texture, label, box or button; rect and font size in screen pixels.</summary>
		public sealed record Draw(string Kind, Rect Rect, Color Color, string Text, int FontSize);
		public static Matrix4x4 matrix = Matrix4x4.identity;
		public static Color color = Color.white, contentColor = Color.white;
		public static int depth;
		public static GUISkin skin = new GUISkin();
		/// <summary>The draws of the last finished frame.</summary>
		public static List<Draw> LastFrame { get; private set; } = new List<Draw>();
		/// <summary>A click, in screen pixels, that the host placed for the next frame.</summary>
		public static (float x, float y)? Click;
		static List<Draw> drawing = new List<Draw>();

		internal static void BeginFrame() { drawing = new List<Draw>(); matrix = Matrix4x4.identity; color = contentColor = Color.white; }
		internal static void EndFrame() { LastFrame = drawing; Click = null; }

		static Rect Record(string kind, Rect r, Color c, string text, int fontSize = 0) {
			Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f)), b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
			Rect screen = new Rect(System.MathF.Min(a.x, b.x), System.MathF.Min(a.y, b.y), System.MathF.Abs(b.x - a.x), System.MathF.Abs(b.y - a.y));
			float scale = (matrix.MultiplyPoint3x4(Vector3.up) - matrix.MultiplyPoint3x4(Vector3.zero)).magnitude;
			drawing.Add(new Draw(kind, screen, c, text, Mathf.RoundToInt(fontSize * scale)));
			return screen;
		}
		public static void DrawTexture(Rect position, Texture image) => Record("texture", position, color, null);
		public static void Label(Rect position, string text, GUIStyle style = null) {
			style ??= skin.label; Color t = style.normal.textColor;
			Record("label", position, new Color(t.r * contentColor.r, t.g * contentColor.g, t.b * contentColor.b, t.a * contentColor.a), text, style.fontSize);
		}
		public static void Box(Rect position, string text) => Record("box", position, color, text);
		public static bool Button(Rect position, string text) {
			Rect screen = Record("button", position, color, text);
			return Click is { } c && screen.Contains(c.x, c.y);
		}
	}
}
