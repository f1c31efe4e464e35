/*
 * Builds the animated visual effects that mark a card's modifiers and packs those modifiers into a
 * signature. The caller compares Bits with a stored value and calls Build when it changes. Build
 * clears both containers, then adds one group of non-interactive child images for each active
 * flag. Body glows go into the back container and frames, particles and badges into the front.
 * Each animated image gets an FxAnim component. Within a container, later children draw on top, so
 * the order of the if-blocks is also the stacking order.
 */
using System;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>The look of a card: its FX children and a signature for telling when they need
/// rebuilding. The sizes match a face card, 120x168.</summary>
public static class CardFx
{
    /// <summary>
    /// Effect sizes come from the card view dimensions, so frames follow the card if those
    /// constants change.
    /// </summary>
    private const float W = CardView.Width, H = CardView.Height;

    /// <summary>A card's FX state packed into bits, so a card rebuilds its FX children
    /// exactly when this changes.</summary>
    public static int Bits(Card c) => (c.Fleeting ? 1 : 0) | (c.Anchored ? 2 : 0) | (c.Negative ? 4 : 0) | (c.Wild ? 8 : 0)
        | (c.Volatile ? 16 : 0) | (c.Contagious ? 32 : 0) | (c.Gilded ? 64 : 0) | (c.Enthralled ? 128 : 0)
        | (c.Clinging ? 256 : 0) | (c.Replace ? 512 : 0) | (c.Avalanche ? 1024 : 0) | Math.Min(c.Clung, 63) << 11
        | Math.Min(c.Fed, 31) << 17 | (c.Devourer ? 1 << 22 : 0);

    /// <summary>The card's visual flourishes as child images. The front frame is meant to sit
    /// over the back, so body-stuff goes below it and the frame-matched stuff above it.</summary>
    public static void Build(Card c, RectTransform back, RectTransform front)
    {
        // Destroy is deferred to the end of the frame, so the old children still exist while the
        // new ones are added.
        foreach (Transform t in back) UnityEngine.Object.Destroy(t.gameObject);
        foreach (Transform t in front) UnityEngine.Object.Destroy(t.gameObject);
        // body glow (drawn beneath the front frame)
        if (c.Enthralled)
            Anim(Img("Enthralled", back, new Vector2(210, 258), Vector2.zero,
                new Color(0.5f, 0.1f, 0.85f), UI.Radial()), FxAnim.Mode.Breathe, 0.75f, 1f, 1.1f);
        // front frames (matched to the card's rounded-corner layout)
        if (c.Fleeting)
        {
            // Fleeting is a full-card tinted rounded overlay that flickers, not a frame-only
            // outline.
            var img = Img("Fleeting", front, new Vector2(W, H), Vector2.zero,
                new Color(0.15f, 0.4f, 0.95f), UI.Rounded(12));
            img.type = Image.Type.Sliced;
            Anim(img, FxAnim.Mode.Flicker, 0.18f, 0.45f, 7);
        }
        if (c.Anchored)
        {
            Frame("Anchored", front, Vector2.zero, 0, radius: 12, thickness: 8,
                new Color(0.18f, 0.19f, 0.24f, 1f));
            Frame("AnchoredInner", front, Vector2.zero, 7, radius: 9, thickness: 2,
                new Color(0.16f, 0.16f, 0.19f, 0.8f));
        }
        if (c.Negative)
            Anim(Frame("Negative", front, Vector2.zero, 8, radius: 9, thickness: 7,
                new Color(0f, 0.55f, 0.6f, 1f)), FxAnim.Mode.Breathe, 0.6f, 1f, 0.7f);
        if (c.Wild)
            Anim(Frame("Wild", front, Vector2.zero, -8, radius: 16, thickness: 9,
                Color.white), FxAnim.Mode.Hue, 0.95f, 0.95f, 0.35f);
        if (c.Gilded)
        {
            Frame("Gilded", front, Vector2.zero, 2, radius: 11, thickness: 7, new Color(0.85f, 0.58f, 0.02f, 1f));
            for (int i = 0; i < 6; i++)
            {
                var tw = Img("Twinkle", front, new Vector2(15, 15), Vector2.zero, new Color(0.9f, 0.6f, 0f, 1), null);
                tw.transform.localEulerAngles = new Vector3(0, 0, 45);
                // Staggering phases by 0.43 keeps the six twinkles out of sync. Area limits where
                // they appear to the card minus a 12-unit margin on each side.
                Anim(tw, FxAnim.Mode.Twinkle, 0, 1, 1.7f, phase: i * 0.43f, area: new Vector2(W - 24, H - 24));
            }
        }
        if (c.Contagious)
            for (int i = 0; i < 6; i++)
                Anim(Img("Mote", front, new Vector2(20, 20), Vector2.zero,
                    new Color(0.2f, 0.6f, 0.05f, 1), UI.Radial()), FxAnim.Mode.Rise, 0, 1, 2.3f, phase: i / 6f, area: new Vector2(W - 30, H * 0.55f));
        if (c.Volatile)
            Anim(Img("Volatile", front, new Vector2(W + 20, 74), new Vector2(0, -76),
                new Color(0.9f, 0.22f, 0.02f, 1), UI.Radial()), FxAnim.Mode.Breathe, 0.5f, 1f, 1.9f);
        if (c.Clinging)
        {
            Anim(Frame("Clinging", front, Vector2.zero, 3, radius: 10, thickness: 8,
                new Color(0.1f, 0.5f, 0.08f, 1)), FxAnim.Mode.Breathe, 0.7f, 1f, 0.9f);
            Anim(Img("ClingingGlow", back, new Vector2(W + 40, H + 40), Vector2.zero,
                new Color(0.15f, 0.65f, 0.1f, 1), UI.Radial()), FxAnim.Mode.Breathe, 0.5f, 0.9f, 0.9f);
            if (c.Clung > 0)
            {
                // The clung count badge sits near the bottom-left corner and only appears when
                // Clung is above zero.
                var cc = Img("Clung", front, new Vector2(46, 46), new Vector2(-W / 2 + 6, -H / 2 + 6),
                    new Color(0.08f, 0.32f, 0.06f, 1f), UI.Radial());
                var ct = UI.MakeText("Count", cc.transform, c.Clung.ToString(), 26, new Color(0.8f, 1f, 0.65f),
                    new Vector2(40, 40), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
                ct.raycastTarget = false;
            }
        }
        if (c.Replace)
        {
            Anim(Img("Replace", front, new Vector2(W + 24, 70), new Vector2(0, H / 2 - 8),
                new Color(0.95f, 0.45f, 0f, 1), UI.Radial()), FxAnim.Mode.Breathe, 0.7f, 1f, 1.4f);
            Frame("ReplaceEdge", front, Vector2.zero, 1, radius: 12, thickness: 6, new Color(0.9f, 0.45f, 0f, 1));
        }
        // A Devourer always gets the badge, showing 0 until it has fed. It sits in the
        // bottom-right corner, opposite the clung badge.
        if (c.Fed > 0 || c.Devourer)
        {
            var fc = Img("Fed", front, new Vector2(46, 46), new Vector2(W / 2 - 6, -H / 2 + 6),
                new Color(0.45f, 0.04f, 0.06f, 1f), UI.Radial());
            var ft = UI.MakeText("Count", fc.transform, c.Fed.ToString(), 26, new Color(1f, 0.75f, 0.68f, 1),
                new Vector2(40, 40), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            ft.raycastTarget = false;
        }
        if (c.Avalanche)
        {
            for (int i = 0; i < 6; i++)
                Anim(Img("Stone", front, new Vector2(20, 20), Vector2.zero, new Color(0.25f, 0.33f, 0.5f, 1), UI.Radial()),
                    FxAnim.Mode.Fall, 0, 1, 1.9f, phase: i / 6f, area: new Vector2(W - 30, H * 0.6f));
            Frame("AvalancheEdge", front, Vector2.zero, -2, radius: 13, thickness: 6,
                new Color(0.22f, 0.35f, 0.62f, 1f));
        }
    }

    private static Image Img(string name, Transform parent, Vector2 size, Vector2 pos, Color color, Sprite sprite)
    {
        var img = UI.MakeImage(name, parent, size, pos, color);
        if (sprite != null) img.sprite = sprite;
        // Effect images never block pointer events, so clicks still reach the card beneath them.
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// The inset shrinks each side, giving a size of W−2·inset by H−2·inset. Sliced type keeps the
    /// corner radius and edge thickness fixed while the frame stretches.
    /// </summary>
    private static Image Frame(string name, Transform parent, Vector2 pos, float inset, int radius, int thickness, Color color)
    {
        var img = Img(name, parent, new Vector2(W - 2 * inset, H - 2 * inset), pos, color,
            UI.Frame(radius, thickness));
        img.type = Image.Type.Sliced;
        return img;
    }

    /// <summary>
    /// lo, hi, speed, phase and area are passed unchanged to FxAnim.Init, which decides what they
    /// mean for each mode.
    /// </summary>
    private static void Anim(Image img, FxAnim.Mode mode, float lo, float hi, float speed, float phase = 0, Vector2 area = default)
        => img.gameObject.AddComponent<FxAnim>().Init(img, mode, lo, hi, speed, phase, area);
}
