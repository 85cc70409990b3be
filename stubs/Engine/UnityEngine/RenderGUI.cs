// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUISkin, GUIStyle): styles and colours held, nothing drawn or clicked.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only the name, font, alignment, wrapping, rich text and normal state; Unity's
        /// copy constructor also copies the other states, margins and padding.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; } = new GUIStyle { name = "label", wordWrap = true };
    }

    public static class GUI
    {
        static GUISkin _skin;
        public static GUISkin skin { get => _skin != null ? _skin : _skin = new GUISkin { name = "GameSkin" }; }
        public static Color backgroundColor { get; set; } = Color.white;
        // Nothing is drawn.
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
