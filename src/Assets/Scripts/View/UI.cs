using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>
/// Builds the UI in code: named rects, images, texts and bars under a parent, the effects and
/// trims laid on them, and the generated sprites they wear (baked and cached by
/// <see cref="Gothic"/>).
/// </summary>
public static class UI
{
    /// <summary>A child rect of <paramref name="size"/> at <paramref name="pos"/>, centre-anchored.</summary>
    public static RectTransform MakeRect(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        // Creating the object with a RectTransform makes its transform one, so the cast holds.
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // Parenting before sizing keeps the later size and position in the parent's local space.
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    /// <summary>A child rect stretched over the whole of its parent.</summary>
    public static RectTransform MakeStretch(string name, Transform parent)
    {
        var rt = MakeRect(name, parent, Vector2.zero, Vector2.zero);
        // With anchors at the parent's corners and a zero sizeDelta, the rect matches the parent
        // exactly.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        return rt;
    }

    /// <summary>A child image; a radius rounds its corners, and only a raycast one takes clicks.</summary>
    public static Image MakeImage(string name, Transform parent, Vector2 size, Vector2 pos, Color color,
        int radius = 0, bool raycast = false)
    {
        var img = MakeRect(name, parent, size, pos).gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = raycast;
        // Slicing relies on the border Box sets, so the corners keep their radius at any size.
        if (radius > 0) { img.sprite = Rounded(radius); img.type = Image.Type.Sliced; }
        return img;
    }

    /// <summary>A child text with rich text on, set in its face by <see cref="Fonts.Apply"/>.</summary>
    public static Text MakeText(string name, Transform parent, string text, int size, Color color, Vector2 rectSize,
        Vector2 pos = default, TextAnchor anchor = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
    {
        var t = MakeRect(name, parent, rectSize, pos).gameObject.AddComponent<Text>();
        t.text = text; t.fontSize = size; t.color = color;
        t.alignment = anchor; t.fontStyle = style;
        t.supportRichText = true;
        t.verticalOverflow = VerticalWrapMode.Overflow;   // the face sets larger than the nominal size
        Fonts.Apply(t, Fonts.IsDisplay(size, style));
        return t;
    }

    /// <summary>A bar: its dark track is the parent of the fill returned, which grows from the left.</summary>
    public static Image MakeBar(string name, Transform parent, Vector2 size, Vector2 pos, Color color)
    {
        var track = MakeImage(name, parent, size, pos, new Color(0, 0, 0, 0.5f), 4);
        var fill = MakeImage("Fill", track.transform, size, Vector2.zero, color, 4);
        // Anchor and pivot at the left middle, so SetBar changing the width grows the fill
        // rightward from the track's left edge.
        fill.rectTransform.anchorMin = fill.rectTransform.anchorMax = fill.rectTransform.pivot = new Vector2(0, 0.5f);
        return fill;
    }

    /// <summary>Sizes a bar's fill to <paramref name="fraction"/> of <paramref name="width"/>.</summary>
    public static void SetBar(Image fill, float fraction, float width) =>
        fill.rectTransform.sizeDelta = new Vector2(width * Mathf.Clamp01(fraction), fill.rectTransform.sizeDelta.y);

    /// <summary>Dresses a panel in gothic stone (<see cref="Gothic.DressPanel"/>): a shadowed one takes the
    /// grain and filigree, a glowing one of those the crest. Returns the trim for recolouring.</summary>
    public static Image Dress(Image target, Color trim, bool shadow = false, int radius = 12, bool glow = true) =>
        Gothic.DressPanel(target, trim, shadow, radius, glow);

    public static void AddOutline(Graphic g, Color color, float distance)
    {
        var o = g.gameObject.AddComponent<Outline>();
        o.effectColor = color;
        o.effectDistance = new Vector2(distance, -distance);
    }

    public static void AddShadow(Graphic g, Color color, Vector2 offset)
    {
        var s = g.gameObject.AddComponent<Shadow>();
        s.effectColor = color;
        s.effectDistance = offset;
    }

    /// <summary>A hollow frame inset inside <paramref name="target"/>, returned for recolouring.</summary>
    public static Image AddFrame(Image target, Color color, float inset, int radius, int thickness) =>
        Gothic.Stretch(target, "Frame", Frame(radius, thickness), color, inset);

    // ---- Sprites ----------------------------------------------------------

    /// <summary>A soft radial glow.</summary>
    public static Sprite Radial() => Gothic.Make("radial", 64, 64, (x, y) =>
    {
        // The value falls from 1 at the centre to 0 at radius 32, the sprite's half width.
        // Squaring softens the edge, so at 16 px alpha is 63.
        float k = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) / 32f);
        return ((byte)255, (byte)(k * k * 255f));
    }, Vector4.zero);

    /// <summary>A ring, for a radially filled image.</summary>
    public static Sprite Ring() => Gothic.Make("ring", 128, 128, (x, y) =>
        ((byte)255, Gothic.Band(Mathf.Sqrt(x * x + y * y) - 63f, 12f)), Vector4.zero);

    /// <summary>A filled rounded rectangle, sliced so its corners keep their size.</summary>
    public static Sprite Rounded(int radius) => Box("round" + radius, radius, 0, false);

    /// <summary>A hollow rounded frame <paramref name="thickness"/> wide, sliced.</summary>
    public static Sprite Frame(int radius, int thickness) => Box("frame" + radius + "_" + thickness, radius, thickness, false);

    /// <summary>A rounded rectangle shaded light at the top to dark at the bottom: a button body.</summary>
    public static Sprite Gradient(int radius) => Box("grad" + radius, radius, 0, true);

    static Sprite Box(string key, int r, int thickness, bool shade)
    {
        // The width fits two corners plus 8 px of middle. A shaded sprite is at least 64 tall so
        // its gradient has rows to spread over. For r=12, w=32 and h is 32, or 64 if shaded.
        int w = 2 * r + 8, h = shade ? Mathf.Max(64, w) : w;
        float hw = w / 2f - 1, hh = h / 2f - 1;
        return Gothic.Make(key, w, h, (x, y) =>
        {
            // Signed distance to a rounded box, 1 px inside the sprite's edge: negative inside,
            // zero on the outline.
            float qx = Mathf.Abs(x) - hw + r, qy = Mathf.Abs(y) - hh + r;
            float ox = Mathf.Max(qx, 0), oy = Mathf.Max(qy, 0);
            float d = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0) - r;
            // Runs from 0 at the bottom row to 1 at the top, so the grey goes from 153 up to 255
            // and tints the image colour.
            byte g = shade ? (byte)(Mathf.Lerp(0.6f, 1f, (y + h / 2f) / h) * 255f) : (byte)255;
            // A positive thickness keeps only a band along the outline, giving a hollow frame.
            // Zero fills the shape.
            return (g, thickness > 0 ? Gothic.Band(d, thickness) : Gothic.A(d));
        }, new Vector4(r + 3, r + 3, r + 3, r + 3));
    }
}
