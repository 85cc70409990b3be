// Stand-in for TextMeshPro's text components, font asset and settings: text and style held, sizes measured plainly.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; }
    }

    public static class ShaderUtilities
    {
        public static int ID_GlowColor { get; } = Shader.PropertyToID("_GlowColor");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Plain measure: an average glyph is half the font size wide, a line 1.2 font sizes high.
        private const float Advance = 0.5f, LineHeight = 1.2f;

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMax { get; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float alpha
        {
            set { Color c = color; c.a = value; color = c; }
        }

        // The unwrapped size of the text, rich-text tags left out, without the margins.
        public Vector2 GetPreferredValues(string text)
        {
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            string[] lines = plain.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.TrimEnd('\r').Length);
            float height = lines.Length * fontSize * LineHeight + (lines.Length - 1) * fontSize * lineSpacing / 100f;
            return new Vector2(longest * fontSize * Advance, height);
        }

        // Nothing is drawn, so there is no mesh to rebuild.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
