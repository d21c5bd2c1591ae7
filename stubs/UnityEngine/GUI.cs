// A plain stand-in for the Unity engine's immediate-mode GUI and input codes: nothing is drawn,
// and the labels and textures of this frame are kept so the host can show what the HUD holds.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1, Mouse2, JoystickButton0 = 330, JoystickButton1,
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable and fixed at 1920 by 1080 here, while Unity's Screen.width and height are
        /// read-only and give the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0, 0, 0);
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size, style, alignment and normal text colour; Unity's copy constructor
        /// takes every property of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    /// <summary>What one GUI call of this frame drew: a label's text or a texture, where and in which colour.</summary>
    public struct GUIDrawn
    {
        public Rect rect;
        public string text;
        public Color color;
        public Matrix4x4 matrix;
    }

    public static class GUI
    {
        public static readonly List<GUIDrawn> Drawn = new List<GUIDrawn>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect r, string text, GUIStyle style) =>
            Drawn.Add(new GUIDrawn { rect = r, text = text, color = style.normal.textColor, matrix = matrix });

        /// <summary>
        /// The texture is ignored and only rect, GUI.color and matrix are kept, where Unity draws
        /// the texture.
        /// </summary>
        public static void DrawTexture(Rect r, Texture tex) => Drawn.Add(new GUIDrawn { rect = r, color = color, matrix = matrix });
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
    }
}
