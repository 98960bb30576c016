// Stand-in for the engine's immediate-mode GUI. Nothing is rendered: GUI.Label records the text
// drawn this frame in GUI.Labels, so that a host can print what the screen shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public static class GUI
    {
        public static readonly List<string> Labels = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);

        /// <summary>
        /// An empty body. Unity's GUI.DrawTexture draws the image stretched into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image)
        {
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }
}
