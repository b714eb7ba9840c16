/*
 * Stand-in for Unity's immediate-mode GUI. Each call is recorded in GUI.Drawn, so the host can
 * print what a frame drew, and GUI.Button returns true for the button that the host asked, with
 * GUI.Click, to click in the next frame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static string? s_clickText;
        private static int s_clickIndex, s_clickFrame = -1, s_seenFrame = -1, s_seen;

        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static string tooltip { get; set; } = "";

        /// <summary>Clicks the index-th button (from 1) drawn with this text in the next frame.</summary>
        public static void Click(string text, int index)
        {
            s_clickText = text;
            s_clickIndex = index;
            s_clickFrame = Time.frameCount + 1;
        }

        public static void Box(Rect position, string text) => Record("Box", text);

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content.text);

        public static bool Button(Rect position, GUIContent content)
        {
            Record("Button", content.text + (enabled ? "" : " (disabled)"));
            if (s_clickFrame != Time.frameCount || content.text != s_clickText) return false;
            if (s_seenFrame != Time.frameCount) { s_seenFrame = Time.frameCount; s_seen = 0; }
            return ++s_seen == s_clickIndex && enabled;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) =>
            Record("Texture", image.name);

        private static void Record(string kind, string text) => Drawn.Add($"{kind}: {text}");
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; }
        public string tooltip { get; }
    }
}
