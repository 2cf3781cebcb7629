/*
 * Builds the UI pieces PreviewUI is made of: plain rects, tinted boxes, text, layout groups and
 * layout elements, each added as a child or component of what the caller passes in. Text takes
 * Font or BoldFont at the moment it is made, so the caller has to set both fields before building
 * any text. Boxes with a radius share one generated sprite per radius, which Rounded paints pixel
 * by pixel and keeps in the rounded dictionary for later calls.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CardStatPreview
{
    // Small builders for the UI objects PreviewUI makes.
    internal static class UIKit
    {
        /// <summary>
        /// Used for any text whose style lacks the Bold flag; it is copied into each text when it
        /// is built, so a later change leaves existing text alone.
        /// </summary>
        internal static TMP_FontAsset Font;
        internal static TMP_FontAsset BoldFont;

        /// <summary>
        /// One rounded sprite per corner radius, made here and never loaded from disk.
        /// </summary>
        private static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();

        internal static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local position and scale, so it sits relative
            // to its parent instead of keeping a world placement.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // Not a raycast target unless the caller sets it; rounded when radius is above zero.
        internal static Image Box(Transform parent, Color color, int radius, string name)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            if (radius > 0)
            {
                img.sprite = Rounded(radius);
                // Sliced draws the border that Rounded sets at a fixed size, so the corners stay
                // round while only the middle stretches.
                img.type = Image.Type.Sliced;
            }
            return img;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, FontStyles style, TextAlignmentOptions align, string name)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            // The Bold bit picks the font asset, and the same style is still written to fontStyle
            // below.
            t.font = (style & FontStyles.Bold) != 0 ? BoldFont : Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.fontStyle = style;
            t.alignment = align;
            t.raycastTarget = false;
            return t;
        }

        // Fills the parent, inset by the given edges.
        internal static void Stretch(RectTransform rt, float left, float right, float top, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // offsetMax counts from the top-right corner, hence the negated right and top;
            // Stretch(rt, 4, 4, 8, 8) gives offsetMin (4, 8) and offsetMax (-4, -8).
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        internal static HorizontalLayoutGroup HL(Component target, float spacing, int left, int right, int top, int bottom, TextAnchor childAlignment, bool expandWidth, bool expandHeight)
            => Layout<HorizontalLayoutGroup>(target, spacing, left, right, top, bottom, childAlignment, expandWidth, expandHeight);

        internal static VerticalLayoutGroup VL(Component target, float spacing, int left, int right, int top, int bottom, TextAnchor childAlignment, bool expandWidth, bool expandHeight)
            => Layout<VerticalLayoutGroup>(target, spacing, left, right, top, bottom, childAlignment, expandWidth, expandHeight);

        // The group always sizes its children, so rows get their columns' widths; the two flags
        // only force-expand them.
        private static T Layout<T>(Component target, float spacing, int left, int right, int top, int bottom, TextAnchor childAlignment, bool expandWidth, bool expandHeight)
            where T : HorizontalOrVerticalLayoutGroup
        {
            var g = target.gameObject.AddComponent<T>();
            g.spacing = spacing;
            g.padding = new RectOffset(left, right, top, bottom);
            g.childAlignment = childAlignment;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = expandWidth;
            g.childForceExpandHeight = expandHeight;
            return g;
        }

        // -1 leaves a size unset.
        internal static LayoutElement LE(Component target, float minW, float prefW, float flexW, float minH, float prefH, float flexH = -1f)
        {
            var e = target.gameObject.AddComponent<LayoutElement>();
            e.minWidth = minW;
            e.preferredWidth = prefW;
            e.flexibleWidth = flexW;
            e.minHeight = minH;
            e.preferredHeight = prefH;
            e.flexibleHeight = flexH;
            return e;
        }

        // A white square with corners rounded by radius pixels, sliced so only the corners keep
        // their size.
        private static Sprite Rounded(int radius)
        {
            // A destroyed Unity sprite compares equal to null, so a cached sprite that has since
            // been destroyed is painted again and replaced.
            if (rounded.TryGetValue(radius, out var sprite) && sprite != null) return sprite;
            // For radius 4 the texture is 10 by 10 pixels: two 4-pixel corners plus a 2-pixel
            // middle, which is the part that stretches.
            var size = radius * 2 + 2;
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Distance from the nearest corner circle's centre, zero along the straight edges.
                    var dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - size * 0.5f) - (size * 0.5f - radius));
                    // With size 10 and radius 4, size * 0.5 - radius is 1: column 0 gives |0.5 -
                    // 5| - 1 = 3.5, while columns 4 and 5 give 0 and so lie on the straight edge.
                    var dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - size * 0.5f) - (size * 0.5f - radius));
                    // Alpha is 1 up to radius - 0.5 from the circle's centre and 0 from radius +
                    // 0.5 out, which leaves a one-pixel soft edge; the corner pixel at radius 4
                    // has a distance of about 4.95, so its alpha is 0.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy)));
                }
            var tex = new Texture2D(size, size);
            tex.SetPixels(pixels);
            tex.Apply();
            // The border equals the radius on all four sides, which matches the corners painted
            // above; 100 is the pixels-per-unit value.
            sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            rounded[radius] = sprite;
            return sprite;
        }
    }
}
