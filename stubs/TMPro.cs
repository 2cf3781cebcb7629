// Stand-in for TextMesh Pro, the game's text renderer, which can't run here: the text fields the
// plug-in sets and reads, and text bounds worked out plainly from the text's length and font size.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        // The glyphs the font holds.
        public string characters = "";
        public bool HasCharacter(char character) => characters.IndexOf(character) >= 0;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { Left, Center, Right }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax, characterSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;

        // One line, each character half the font size wide, centred in the text's rect.
        public Bounds textBounds => new Bounds(rectTransform.rect.center, new Vector2((text ?? "").Length * fontSize * 0.5f, fontSize));
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
