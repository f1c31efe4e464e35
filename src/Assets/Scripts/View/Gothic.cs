/*
 * Draws the gothic UI pieces in code: small signed-distance functions describe concave-cornered
 * panels, hexagonal plaques, pointed arches and trefoils, and per-pixel lambdas turn those
 * distances into grey-and-alpha textures. Make runs each lambda over a texture once and caches the
 * sprite by key; Grain builds its noise tile the same way by hand. DressPanel and DressButton then
 * hang these sprites onto existing Images as sliced, stretched or tiled children. HoverTip
 * attaches pointer-driven tooltips to any Graphic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    // =============================================================
    // GOTHIC HERALDRY
    //
    // A small signed-distance etcher that draws each piece once,
    // caches it, and hands back programmer art with the faint gravity
    // of a cathedral window — trefoil roses, pointed arches, plaque
    // shields with inset borders. Everything is a sprite, so
    // everything stretches.
    // =============================================================
    public static class Gothic
    {
        /// <summary>
        /// Box distance with a quarter circle of radius r cut out of each corner; the second term
        /// is positive inside a circle centred on the nearest corner, so those points read as
        /// outside.
        /// </summary>
        static float Concave(float x, float y, float hw, float hh, float r)
        {
            float d = Mathf.Max(Mathf.Abs(x) - hw, Mathf.Abs(y) - hh);
            float a = Mathf.Abs(x) - hw;
            float b = Mathf.Abs(y) - hh;
            return Mathf.Max(d, r - Mathf.Sqrt(a * a + b * b));
        }

        // The pointed-arch-with-shoulders shield.
        static float Plaque(float x, float y, float hw, float hh)
        {
            // A hexagon: the diagonal |x|+|y| = hw cuts the box at 45°. Dividing by √2 keeps b a
            // true distance. With hw 43 and hh 31, a is 12, so the flat top spans |x| ≤ 12 and the
            // sides meet in points at x = ±43, y = 0.
            float a = hw - hh;
            float c = Mathf.Abs(y) - hh;
            float b = (Mathf.Abs(y) + Mathf.Abs(x) - a - hh) / 1.41421f;
            return Mathf.Max(c, b);
        }

        static float Circle(float x, float y, float cx, float cy, float r)
        {
            float a = x - cx, b = y - cy;
            return Mathf.Sqrt(a * a + b * b) - r;
        }

        /// <summary>
        /// The two circles meet in a lens, and -y clips it to y ≥ 0. Choosing k this way puts the
        /// apex at height ht: for hw 68 and ht 80, k = 11024/136 ≈ 81.06.
        /// </summary>
        static float Arch(float x, float y, float hw, float ht)
        {
            float k = (ht * ht + hw * hw) / (2f * hw);
            return Mathf.Max(Mathf.Max(Circle(x, y, hw - k, 0, k),
                                       Circle(x, y, k - hw, 0, k)), -y);
        }

        /// <summary>
        /// Union of three circles of radius 0.42s: one above the centre and two at the lower left
        /// and lower right.
        /// </summary>
        static float Trefoil(float x, float y, float s)
        {
            return Mathf.Min(Mathf.Min(Circle(x, y, 0, s * 0.55f, s * 0.42f),
                                       Circle(x, y, -s * 0.5f, -s * 0.3f, s * 0.42f)),
                                       Circle(x, y, s * 0.5f, -s * 0.3f, s * 0.42f));
        }

        /// <summary>
        /// Turns signed distance into coverage with a one-pixel ramp: d ≤ -0.5 gives 255, d ≥ 0.5
        /// gives 0, and d = 0 gives 127.
        /// </summary>
        internal static byte A(float d) { return (byte)(Mathf.Clamp01(0.5f - d) * 255f); }

        /// <summary>
        /// A stroke t wide lying just inside the edge, covering -t ≤ d ≤ 0. With t = 2, d = -1
        /// gives full alpha.
        /// </summary>
        internal static byte Band(float d, float t)
        { return A(Mathf.Abs(d + t / 2f) - t / 2f); }

        /// <summary>
        /// Keyed by sprite name only, so every caller must build the key from every parameter that
        /// changes the pixels.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Sprite> cache
            = new System.Collections.Generic.Dictionary<string, Sprite>();

        internal static Sprite Make(string key, int w, int h,
                           System.Func<float, float, (byte, byte)> pixel,
                           Vector4 border)
        {
            // On a hit, w, h, pixel and border are ignored.
            if (cache.TryGetValue(key, out Sprite s)) return s;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = key;
            var buf = new Color32[w * h];
            for (int i = 0; i < h; i++)
                for (int j = 0; j < w; j++)
                {
                    // Passes pixel-centre coordinates relative to the texture's middle, with y up
                    // because row 0 is the bottom row. For w 88, column 0 maps to x = -43.5.
                    var (g, a) = pixel(j + 0.5f - w / 2f, i + 0.5f - h / 2f);
                    buf[i * w + j] = new Color32(g, g, g, a);
                }
            tex.SetPixels32(buf);
            tex.Apply();
            // The border fixes the nine-slice margins, so shapes must keep their curved parts
            // inside it.
            s = Sprite.Create(tex, new Rect(0, 0, w, h),
                              new Vector2(0.5f, 0.5f), 100f, 0,
                              SpriteMeshType.FullRect, border);
            cache[key] = s;
            return s;
        }

        // ---- Panels : classical concave corners -------------------

        public static Sprite PanelFill(int r)
        {
            // With r = 8 this gives w 32 and hw 15. The shape sits one pixel inside the texture so
            // the alpha ramp is not cut off.
            int w = 2 * (r + 4) + 8, h = 128;
            float hw = w / 2f - 1, hh = h / 2f - 1;
            return Make("gfill" + r, w, h, (x, y) =>
            {
                // t runs from about 0 at the bottom to about 1 at the top, so the panel brightens
                // upward from 0.62 to 1.
                float t = (y + h / 2f) / h;
                byte b = (byte)(Mathf.Lerp(0.62f, 1.00f, t) * 255f);
                return (b, A(Concave(x, y, hw, hh, r)));
            }, new Vector4(r + 5, r + 5, r + 5, r + 5));
        }

        /// <summary>
        /// Square, so the same corner cut-outs serve all four sides. The key holds both r and t.
        /// </summary>
        public static Sprite PanelLine(int r, int t)
        {
            int w = 2 * (r + 4) + 8;
            float hw = w / 2f - 1;
            return Make("gline" + r + "_" + t, w, w, (x, y) =>
            {
                return ((byte)255, Band(Concave(x, y, hw, hw, r), t));
            }, new Vector4(r + 5, r + 5, r + 5, r + 5));
        }

        // ---- Buttons : pointed-arch plaques -----------------------

        public static Sprite PlaqueFill()
        {
            return Make("pfill", 88, 64, (x, y) =>
            {
                // The border keeps the sloped sides unstretched: 36 px on the left and right,
                // while the middle 16 columns stretch. Those columns lie within the 24 px flat
                // top.
                float t = (y + 32f) / 64f;
                float b = Mathf.Lerp(0.60f, 1.00f, t);
                // A slightly brighter crown — a bezel reflection.
                if (32f - y < 4f) b = Mathf.Min(1f, b + 0.10f);
                return ((byte)(b * 255f), A(Plaque(x, y, 43f, 31f)));
            }, new Vector4(36, 0, 36, 0));
        }

        public static Sprite PlaqueLine(int t)
        {
            return Make("pline" + t, 88, 64, (x, y) =>
            {
                return ((byte)255, Band(Plaque(x, y, 43f, 31f), t));
            }, new Vector4(36, 0, 36, 0));
        }

        // ---- Ornament: trefoil star with a slender finial ---------

        public static Sprite Ornament()
        {
            return Make("orn", 64, 64, (x, y) =>
            {
                // The union of a raised trefoil, a diamond centred at y = -8, and a spike between
                // y = 14 and its tip at y = 30.
                float u = Trefoil(x, y - 4, 16);
                float s = Mathf.Max(Mathf.Abs(x) * 3.2f + (y - 30), -(y - 14));
                float v = (Mathf.Abs(x) + Mathf.Abs(y + 8)) / 1.41421f - 9;
                float t = Mathf.Min(Mathf.Min(u, v), s);
                // A pierced centre: the trefoil opens onto the sky.
                t = Mathf.Max(t, -Circle(x, y, 0, 2, 3.2f));
                return ((byte)255, A(t));
            }, Vector4.zero);
        }

        // ---- Crest: a pointed arch, shoulders to a gentle apex -----

        public static Sprite ArchFill()
        {
            return Make("archf", 140, 84, (x, y) =>
            {
                // Shifts y from the centre to the texture's bottom row, so the arch springs from
                // the bottom edge.
                float w = y + 42f - 1f;
                float t = w / 84f;
                return ((byte)(Mathf.Lerp(0.90f, 1.00f, t) * 255f),
                        A(Arch(x, w, 68, 80)));
            }, Vector4.zero);
        }

        public static Sprite ArchLine()
        {
            return Make("archl", 140, 84, (x, y) =>
            {
                float w = y + 42f - 1f;
                // An outer stroke inset from the fill's arch (63/74 against 68/80), so the line
                // sits inside the filled shape.
                float t = Band(Arch(x, w, 63, 74), 2.5f);
                // A second, inner arch and a tiny trefoil at the spring.
                float u = Band(Arch(x, w, 55, 65), 1.2f) * 0.6f;
                float v = Band(Trefoil(x, w - 34, 15), 2f);
                // The strokes overlap, so they are combined by maximum coverage rather than by
                // adding.
                float a = Mathf.Max(t, Mathf.Max(u, v));
                return ((byte)255, (byte)a);
            }, Vector4.zero);
        }

        // ---- Grain: parchment lifted off a flagstone ---------------

        public static Sprite Grain()
        {
            if (cache.TryGetValue("grain", out Sprite cached)) return cached;
            // The fixed seed gives the same noise on every run. Repeat wrap lets the tile be used
            // with Image.Type.Tiled.
            var r = new System.Random(77);
            int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "grain";
            var buf = new Color32[n * n];
            for (int i = 0; i < buf.Length; i++)
            {
                // Each texel is pure black or white with random alpha, so tinting the Image sets
                // the grain's strength.
                byte k = (byte)(r.NextDouble() < 0.5 ? 0 : 255);
                byte a = (byte)(r.NextDouble() * 255);
                buf[i] = new Color32(k, k, k, a);
            }
            tex.SetPixels32(buf);
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, n, n),
                                  new Vector2(0.5f, 0.5f), 100f);
            cache["grain"] = s;
            return s;
        }

        // ---- Assembly ----------------------------------------------

        internal static Image Stretch(Image parent, string name, Sprite sprite,
                             Color color, float inset)
        {
            // Anchors stretch to the parent and the offsets inset every side by the same amount.
            var img = UI.MakeImage(name, parent.transform, Vector2.zero,
                                   Vector2.zero, color);
            img.sprite = sprite; img.type = Image.Type.Sliced;
            var r = img.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
            return img;
        }

        // Dresses an existing rectangular panel in gothic stone and
        // returns the trim frame for further recolouring.
        public static Image DressPanel(Image panel, Color trim,
                                       bool ornate, int radius,
                                       bool crest = true)
        {
            // The clamp keeps r in 8 to 26, which bounds the sizes and the number of cached panel
            // sprites.
            int r = Mathf.Clamp(radius, 8, 26);
            panel.sprite = PanelFill(r); panel.type = Image.Type.Sliced;
            foreach (var o in panel.GetComponents<Outline>())
                Object.Destroy(o);           // the square old one

            // i counts sibling slots from zero, so each decoration goes before the panel's
            // existing children and draws beneath them.
            int i = 0;
            if (ornate)
            {
                var g = UI.MakeImage("Grain", panel.transform, Vector2.zero,
                                     Vector2.zero, new Color(1f, 1f, 1f, 0.05f));
                g.sprite = Grain(); g.type = Image.Type.Tiled;
                var r0 = g.rectTransform;
                r0.anchorMin = Vector2.zero; r0.anchorMax = Vector2.one;
                r0.offsetMin = new Vector2(r * 0.6f, r * 0.6f);
                r0.offsetMax = new Vector2(-r * 0.6f, -r * 0.6f);
                g.transform.SetSiblingIndex(i++);
            }

            var frame = Stretch(panel, "Trim", PanelLine(r, 2),
                                new Color(trim.r, trim.g, trim.b, trim.a * 0.9f), 4);
            frame.transform.SetSiblingIndex(i++);

            // A plain panel gets only the fill and the trim frame.
            if (!ornate) return frame;

            // A thinner, fainter inner line with a smaller corner radius, inset 11 units.
            var h = Stretch(panel, "Hairline", PanelLine(Mathf.Max(6, r - 6), 1),
                            new Color(trim.r, trim.g, trim.b, trim.a * 0.4f), 11);
            h.transform.SetSiblingIndex(i++);

            // Example: with sizeDelta 400×300 and r 12, each rose sits at (±180, ±130).
            var half = panel.rectTransform.sizeDelta / 2f;
            // Corner ornaments: small roses at the four corners.
            foreach (var (c, a) in new[] {
                (new Vector2(-1, 1), 45f), (new Vector2(1, 1), -45f),
                (new Vector2(-1, -1), 135f), (new Vector2(1, -1), -135f) })
            {
                var o = UI.MakeImage("Filigree", panel.transform,
                                     new Vector2(40, 40),
                                     Vector2.Scale(half - new Vector2(r + 8, r + 8), c),
                                     trim);
                o.sprite = Ornament();
                // The ornament's spike points up, so these angles turn each spike out toward its
                // own corner.
                o.rectTransform.localEulerAngles = new Vector3(0, 0, a);
                o.transform.SetSiblingIndex(i++);
            }

            if (!crest) return frame;

            // The gothic headpiece: a pointed arch over the panel's brow.
            var arch = UI.MakeImage("Crest", panel.transform,
                                    new Vector2(140, 84),
                                    new Vector2(0, half.y - 6),
                                    panel.color);
            arch.sprite = ArchFill();
            // A bottom-centre pivot makes the given position the arch's base, so it rises above
            // that point.
            arch.rectTransform.pivot = new Vector2(0.5f, 0f);
            arch.transform.SetSiblingIndex(i++);
            // A child of the crest with the same size, so the trim lines up with the fill.
            var line = UI.MakeImage("CrestLine", arch.transform, new Vector2(140, 84),
                                    Vector2.zero, trim);
            line.sprite = ArchLine();

            return frame;
        }

        // Buttons get the softer arched plaque.
        public static (Image bg, Image frame) DressButton(Image bg, Color color)
        {
            bg.sprite = PlaqueFill(); bg.type = Image.Type.Sliced;
            var frame = Stretch(bg, "Trim", PlaqueLine(2), color,
                                0);
            // The plaque's sides are straight, so the frame can follow the
            // whole footprint — but inset a touch to respect the bezel.
            var r = frame.rectTransform;
            // This replaces the zero inset passed to Stretch.
            r.offsetMin = new Vector2(5, 4);
            r.offsetMax = new Vector2(-5, -4);
            return (bg, frame);
        }
    }

    // Hover description for any control.
    public sealed class HoverTip : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        public string Text;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { Tooltip.Show(Text, (RectTransform)transform); }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        { Tooltip.Hide(); }

        /// <summary>
        /// Hides a tip this control showed if the control is disabled while hovered.
        /// </summary>
        void OnDisable() { Tooltip.Hide(); }

        public static void Attach(Graphic g, string text)
        {
            // Without raycastTarget the Graphic would not receive the pointer enter and exit
            // events.
            g.raycastTarget = true;
            var t = g.gameObject.GetComponent<HoverTip>();
            // Reuses an existing HoverTip, so repeated calls only replace the text.
            if (t == null) t = g.gameObject.AddComponent<HoverTip>();
            t.Text = text;
        }
    }
}
