// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI and its styles). Nothing is rendered: each
// label and texture drawn in the frame's Repaint pass is recorded in GUI.Recorded for the host to print.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public bool wordWrap, richText;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
        }

        /// <summary>Line height from the font size; a wrapped line takes as many lines as its width needs
        /// at an average glyph of 0.55 em.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int lines = 0;
            foreach (var line in content.text.Split('\n'))
                lines += wordWrap && width > 0f ? Math.Max(1, (int)Math.Ceiling(line.Length * size * 0.55f / width)) : 1;
            return lines * Mathf.RoundToInt(size * 1.3f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
    }

    /// <summary>One label (Text set) or texture (Texture set) drawn this frame, with the GUI colour and the
    /// rotation in degrees that GUI.matrix held.</summary>
    public struct GUIRecord
    {
        public string Text;
        public Texture Texture;
        public Rect Rect;
        public Color Color;
        public float Rotation;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        public static readonly List<GUIRecord> Recorded = new List<GUIRecord>();

        internal static void BeginRepaint()
        {
            Recorded.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
            Event.current.type = EventType.Repaint;
        }

        static void Record(string text, Texture texture, Rect r) => Recorded.Add(new GUIRecord
        {
            Text = text, Texture = texture, Rect = r, Color = color,
            Rotation = Mathf.Atan2(matrix.m10, matrix.m00) * Mathf.Rad2Deg,
        });

        public static void Label(Rect position, string text, GUIStyle style) => Record(text, null, position);
        public static void DrawTexture(Rect position, Texture image) => Record(null, image, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record(null, image, position);
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            var turn = new Matrix4x4
            {
                m00 = cos, m01 = -sin, m03 = pivot.x - cos * pivot.x + sin * pivot.y,
                m10 = sin, m11 = cos, m13 = pivot.y - sin * pivot.x - cos * pivot.y,
            };
            GUI.matrix = turn * GUI.matrix;
        }
    }
}
