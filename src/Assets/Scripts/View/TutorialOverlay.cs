using System;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UI = LeastCount.View.UI;

namespace LeastCount.View
{
    /// <summary>
    /// The tour runner: a stack of flat overlay images over the whole screen. It points
    /// at things by copying their screen rect, so it works against whatever anchoring
    /// the background has.
    ///
    /// It sits on top of the entire UI while a lesson runs and can block everything
    /// beneath it; a hover pass carries the mouse to the tooltips that live underneath.
    /// </summary>
    public sealed class TutorialOverlay : MonoBehaviour
    {
        /// <summary>The bubble's width: wide enough that a lesson doesn't read as a scroll.</summary>
        public const float DefaultWidth = 640;
        const float Gap = 24;
        const float RingPad = 10;
        const float Margin = 14;

        static readonly Color BubbleColor = new Color(0.07f, 0.065f, 0.08f, 0.97f);
        static readonly Color RingColor = new Color(1f, 0.82f, 0.35f);

        readonly Image[] dim = new Image[4];
        readonly List<(Target target, Image ring, Image halo)> rings =
            new List<(Target, Image, Image)>();
        readonly Dictionary<Image, Rect> shown = new Dictionary<Image, Rect>();
        bool pointerOn = true;

        RectTransform layer, bubble, body, pointer;
        Image blocker, bubbleBg;
        MixedText text;
        ButtonView nextBtn;

        Target bubbleAt, focus;
        Side side;
        Vector2 bubbleSize;
        Rect focusRect;
        bool snap, hasFocusRect, wanted;

        public bool IsShowing => layer != null && layer.gameObject.activeSelf;

        HoverTip passTip; // whatever the last hover pass found under the parked pointer

        public void Init(RectTransform parent)
        {
            layer = UI.MakeStretch("Tutorial", parent);

            // The blocker is far larger than the screen, so it covers it at any resolution.
            blocker = UI.MakeImage("Blocker", layer, new Vector2(8000, 8000), Vector2.zero,
                new Color(0, 0, 0, 0), raycast: true);

            // The dim strips start hidden and appear only while a focus target has bounds.
            for (int i = 0; i < dim.Length; i++)
            {
                dim[i] = UI.MakeImage($"Dim{i}", layer, Vector2.zero, Vector2.zero,
                    new Color(0, 0, 0, 0.5f), raycast: true);
                dim[i].gameObject.SetActive(false);
            }

            bubble = UI.MakeRect("Bubble", layer, new Vector2(DefaultWidth, 100), Vector2.zero);
            body = UI.MakeRect("Body", bubble, new Vector2(DefaultWidth, 100), Vector2.zero);

            // The pointer is the panel's own color, with only the ring trim over it, so it
            // reads as part of the panel instead of a shape on top of it.
            pointer = UI.MakeImage("Pointer", body, new Vector2(26, 26), Vector2.zero,
                BubbleColor).rectTransform;
            // Turned 45 degrees, the square becomes a diamond. The half inside the bubble is
            // hidden by the panel drawn after it.
            pointer.localRotation = Quaternion.Euler(0, 0, 45);
            var trim = UI.MakeImage("Trim", pointer, new Vector2(26, 26), Vector2.zero,
                new Color(RingColor.r, RingColor.g, RingColor.b, 0.6f));
            trim.sprite = UI.Frame(2, 2);
            trim.type = Image.Type.Sliced;
            bubbleBg = UI.MakeImage("Panel", body, new Vector2(DefaultWidth, 100), Vector2.zero,
                BubbleColor, radius: 14, raycast: true);

            // Dressed after the pointer, so the panel's border stays the top thing and the
            // pointer meets it from the side instead of poking out above the border.
            UI.Dress(bubbleBg, new Color(RingColor.r, RingColor.g, RingColor.b, 0.75f),
                shadow: false, radius: 14, glow: false);

            text = MixedText.Make("Text", bubbleBg.transform, 26, new Color(0.97f, 0.93f, 0.84f),
                580, Vector2.zero, MixedText.Align.Center);

            nextBtn = ButtonView.Create(bubbleBg.transform, "Next", new Vector2(160, 50),
                Vector2.zero, Palette.Gold, null, 22);

            layer.gameObject.SetActive(false);
        }

        public void Show(string message, Target at, Side side,
            IEnumerable<Target> ringTargets, Target focus, float focusDim, bool block,
            Action onNext, float width = DefaultWidth, bool showPointer = true)
        {
            layer.gameObject.SetActive(true);
            layer.SetAsLastSibling();
            wanted = true;
            bubbleAt = at;
            this.side = side;
            this.focus = focus;
            hasFocusRect = false;
            foreach (var d in dim)
                d.color = new Color(0, 0, 0, focusDim);
            blocker.gameObject.SetActive(block);

            // Rings are rebuilt for every lesson. Clearing shown makes each new ring snap to its
            // target.
            foreach (var ring in rings)
            {
                Destroy(ring.ring.gameObject);
                Destroy(ring.halo.gameObject);
            }
            rings.Clear();
            shown.Clear();
            // A null list counts as no rings, and null entries are skipped.
            foreach (var t in ringTargets ?? Enumerable.Empty<Target>())
            {
                if (t == null)
                    continue;
                // The halo is created before its ring, so it draws underneath it.
                var halo = MakeRing(10, 10, 0.25f);
                var ring = MakeRing(14, 4, 1f);
                rings.Add((t, ring, halo));
            }
            // The bubble is moved after the new rings so it draws over them.
            bubble.SetAsLastSibling();

            pointerOn = showPointer;
            // This leaves 30 units of side padding inside the bubble for the text.
            text.Width = width - 60;
            text.Set(message);
            nextBtn.gameObject.SetActive(onNext != null);
            nextBtn.SetAction(onNext);

            // The height is 48 of padding around the text, plus 66 for the Next row when there is
            // one. Text 100 tall gives 214 with a button and 148 without.
            float height = text.Height + 48 + (onNext != null ? 66 : 0);
            bubbleSize = new Vector2(width, height);
            bubble.sizeDelta = bubbleSize;
            body.sizeDelta = bubbleSize;
            bubbleBg.rectTransform.sizeDelta = bubbleSize;
            // The text's anchor sits Gap below the bubble's top, and the button centre sits 40
            // above its bottom.
            text.transform.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(0, height / 2 - Gap);
            nextBtn.transform.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(0, -height / 2 + 40);

            snap = true;
            // LateUpdate runs right away with snap set, so the new bubble, rings and hole appear
            // in place this frame. LateUpdate clears snap.
            LateUpdate();
            UiPop.Play(body.gameObject, 0, 18, 0.28f);
        }

        public void Hide()
        {
            if (layer == null)
                return;
            foreach (var ring in rings)
            {
                Destroy(ring.ring.gameObject);
                Destroy(ring.halo.gameObject);
            }
            rings.Clear();
            shown.Clear();
            wanted = false;
            // The tooltip is hidden only if the hover pass showed it, so one owned by the normal
            // hover pass is left alone.
            if (passTip != null)
            {
                passTip = null;
                Tooltip.Hide();
            }
            layer.gameObject.SetActive(false);
        }

        /// <summary>
        /// The overlay's own visibility, applied late in the frame rather than the moment
        /// it is asked for. It also goes away while a menu is open.
        /// </summary>
        public void Tick(bool menuOpen)
        {
            if (layer == null)
                return;
            bool on = wanted && !menuOpen;
            // Visibility changes only when it differs. Reappearing sets snap, so nothing eases in
            // from where it was before the menu opened.
            if (layer.gameObject.activeSelf != on)
            {
                layer.gameObject.SetActive(on);
                if (on)
                    snap = true;
            }
            // The layer is re-raised whenever another sibling has been added above it, so it stays
            // on top of the whole UI.
            if (on && layer.GetSiblingIndex() != layer.parent.childCount - 1)
                layer.SetAsLastSibling();
        }

        /// <summary>Attention pulse: the bubble pops once.</summary>
        public void Nudge()
        {
            if (IsShowing)
                UiPop.Play(body.gameObject, 0, 10, 0.2f);
        }

        /// <summary>
        /// A focus ring is drawn as a hollow sliced frame, so its corners keep their size
        /// and its edges stretch only along their own side, however wide the target is.
        /// </summary>
        Image MakeRing(int radius, int thickness, float alpha)
        {
            var img = UI.MakeImage("Ring", layer, Vector2.zero, Vector2.zero,
                new Color(RingColor.r, RingColor.g, RingColor.b, alpha));
            img.sprite = UI.Frame(radius, thickness);
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// The hover tooltips live on the buttons and panels underneath the overlay, and
        /// the overlay's blocker eats the ray the normal hover pass casts. While the
        /// blocker or the dim is under the pointer, the overlay finds the world behind it
        /// (its own parts skipped) and drives their tooltips instead.
        /// </summary>
        readonly List<RaycastResult> hits = new List<RaycastResult>();

        void HoverThrough()
        {
            HoverTip found = null;
            var es = EventSystem.current;
            if (es != null)
            {
                var mouse = Mouse.current;
                // With no mouse, the ray is cast at the origin.
                var pos = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
                hits.Clear();
                es.RaycastAll(new PointerEventData(es) { position = pos }, hits);
                // Only when the blocker is what the pointer is over: a lesson that shows
                // its screen through (no blocker, no dim) lets the real hover pass run.
                if (hits.Count > 0 && (hits[0].gameObject == blocker.gameObject
                    || dim.Any(d => d.gameObject == hits[0].gameObject)))
                {
                    foreach (var h in hits)
                        if (!h.gameObject.transform.IsChildOf(layer))
                        {
                            found = h.gameObject.GetComponentInParent<HoverTip>();
                            break;
                        }
                }
            }
            // Tooltip is called only when the found tip changes, so it is not re-shown every
            // frame.
            if (found == passTip)
                return;
            passTip = found;
            if (found != null)
                Tooltip.Show(found.Text, found.transform as RectTransform);
            else
                Tooltip.Hide();
        }

        void LateUpdate()
        {
            if (!IsShowing)
                return;
            HoverThrough();

            // Everything that stays on screen eases toward its target instead of jumping,
            // so the window (and resolution) can change mid-lesson without a flash.
            float k = snap ? 1 : 1 - Mathf.Exp(-Time.unscaledDeltaTime * 16);
            // The pulse runs 0..1 with a period of 2π/4.2 ≈ 1.5 s and drives ring and halo scale
            // and alpha together.
            float s = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4.2f);

            foreach (var (ringTarget, ring, halo) in rings)
            {
                bool ok = Bounds(ringTarget, out var r);
                ring.gameObject.SetActive(ok);
                halo.gameObject.SetActive(ok);
                if (!ok)
                {
                    shown.Remove(ring); // so reappearing re-homes instead of sliding in
                    continue;
                }
                r = Smooth(ring, r.Expand(RingPad), k);
                Place(ring.rectTransform, r, 1 + 0.025f * s);
                Place(halo.rectTransform, r.Expand(8), 1 + 0.05f * s);
                var c = ring.color;
                c.a = 0.65f + 0.35f * s;
                ring.color = c;
                var h = halo.color;
                h.a = 0.12f + 0.2f * s;
                halo.color = h;
            }

            bool dimOn = focus != null && Bounds(focus, out var hole);
            if (dimOn)
            {
                Bounds(focus, out hole);
                hole = hole.Expand(16);
                // The hole eases like the rings, but it jumps on the first frame of a lesson or
                // after a snap, so it never slides in from the previous lesson's focus.
                focusRect = hasFocusRect && !snap ? Lerp(focusRect, hole, k) : hole;
                hasFocusRect = true;
                var h = focusRect;
                const float big = 8000;
                // The four strips frame the hole. Top and bottom span the full width, while left
                // and right cover only the hole's height, so no area is dimmed twice. With a hole
                // of (100..300, 50..150), the left strip is x -8000..100, y 50..150.
                SetDim(0, Rect.MinMaxRect(-big, h.yMax, big, big));
                SetDim(1, Rect.MinMaxRect(-big, -big, big, h.yMin));
                SetDim(2, Rect.MinMaxRect(-big, h.yMin, h.xMin, h.yMax));
                SetDim(3, Rect.MinMaxRect(h.xMax, h.yMin, big, h.yMax));
            }
            foreach (var d in dim)
                d.gameObject.SetActive(dimOn);

            bool pointOn = bubbleAt != null && Bounds(bubbleAt, out var pin);
            // The pointer is hidden by default each frame. It shows only for a pinned, non-centre
            // side with the pointer enabled.
            pointer.gameObject.SetActive(false);
            Vector2 target;
            if (!pointOn)
            {
                // With no pin, the bubble rests just above the centre and is not clamped.
                target = new Vector2(0, 60);
            }
            else
            {
                Bounds(bubbleAt, out pin);
                pin = pin.Expand(RingPad);
                Vector2 half = bubbleSize / 2;
                switch (side)
                {
                    case Side.Above: target = new Vector2(pin.center.x, pin.yMax + Gap + half.y); break;
                    case Side.Below: target = new Vector2(pin.center.x, pin.yMin - Gap - half.y); break;
                    case Side.Left: target = new Vector2(pin.xMin - Gap - half.x, pin.center.y); break;
                    case Side.Right: target = new Vector2(pin.xMax + Gap + half.x, pin.center.y); break;
                    default: target = pin.center; break;
                }
                // Clamping can move the bubble off its ideal spot next to the pin. The pointer
                // offset below is measured from this clamped position, so it still leans toward
                // the pin.
                target = Clamp(target);
                // The pointer sits on the bubble's edge facing the pin, slid along that
                // edge toward the pin but kept clear of the corners.
                if (side != Side.Center && pointerOn)
                {
                    pointer.gameObject.SetActive(true);
                    Vector2 toPin = pin.center - target;
                    Vector2 pos;
                    if (side == Side.Above || side == Side.Below)
                    {
                        // Above means the bubble sits over the pin, so the pointer goes on the
                        // bubble's bottom edge (-half.y). Below puts it on the top edge.
                        float sign = side == Side.Above ? -1 : 1;
                        // The pointer is kept 28 units from either corner. With the default width
                        // 640, x stays within -292..292 even when clamping has slid the bubble
                        // well past the pin.
                        pos = new Vector2(Mathf.Clamp(toPin.x, -half.x + 28, half.x - 28),
                            sign * half.y);
                    }
                    else
                    {
                        // Left means the bubble sits left of the pin, so the pointer goes on its
                        // right edge.
                        float sign = side == Side.Left ? 1 : -1;
                        pos = new Vector2(sign * half.x,
                            Mathf.Clamp(toPin.y, -half.y + Gap, half.y - Gap));
                    }
                    pointer.anchoredPosition = pos;
                }
            }
            bubble.anchoredPosition = snap ? target : Vector2.Lerp(bubble.anchoredPosition, target, k);
            snap = false;
        }

        /// <summary>The rect an image should be at this frame: eased toward its target, snapped when new.</summary>
        Rect Smooth(Image key, Rect target, float k)
        {
            // There is no easing when the image has no previous rect or k is 1.
            var current = shown.TryGetValue(key, out var prev) && k < 1 ? Lerp(prev, target, k) : target;
            shown[key] = current;
            return current;
        }

        static Rect Lerp(Rect a, Rect b, float t) =>
            Rect.MinMaxRect(Mathf.Lerp(a.xMin, b.xMin, t), Mathf.Lerp(a.yMin, b.yMin, t),
                Mathf.Lerp(a.xMax, b.xMax, t), Mathf.Lerp(a.yMax, b.yMax, t));

        /// <summary>One object per graphic: the frame sprite and the halo must each keep
        /// the aspect they were sized for, and a shared parent's scale would have to pick one.</summary>
        static void Place(RectTransform rt, Rect r, float scale)
        {
            rt.anchoredPosition = r.center;
            rt.sizeDelta = r.size;
            rt.localScale = Vector3.one * scale;
        }

        void SetDim(int i, Rect r) => Place(dim[i].rectTransform, r, 1);

        /// <summary>Keeps the bubble on the canvas (so a slid bubble can't lose its tail off-screen).</summary>
        Vector2 Clamp(Vector2 pos)
        {
            var lyr = layer.rect;
            // The clamp keeps the whole bubble, plus Margin, inside the layer rect.
            Vector2 half = bubbleSize / 2;
            return new Vector2(
                Mathf.Clamp(pos.x, lyr.xMin + half.x + Margin, lyr.xMax - half.x - Margin),
                Mathf.Clamp(pos.y, lyr.yMin + half.y + Margin, lyr.yMax - half.y - Margin));
        }

        /// <summary>
        /// The target's rect in the overlay's local space, taken from its controls'
        /// *current* world corners, because the canvas can be dragged to any resolution
        /// and a point from the design size is not a location.
        /// </summary>
        bool Bounds(Target t, out Rect rect)
        {
            rect = default;
            if (t == null)
                return false;
            bool any = false;
            Vector2 min = default, max = default;
            foreach (var rt in t.Rects())
            {
                // The corners buffer is shared across calls to avoid allocating every frame.
                rt.GetWorldCorners(corners); // bl, tl, tr, br
                foreach (var world in corners)
                {
                    var p = (Vector2)layer.InverseTransformPoint(world);
                    // The first corner seeds min and max. A target with no rects returns false and
                    // leaves rect at its default.
                    if (!any) { min = max = p; any = true; }
                    else
                    {
                        min = Vector2.Min(min, p);
                        max = Vector2.Max(max, p);
                    }
                }
            }
            if (any)
                rect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return any;
        }

        readonly Vector3[] corners = new Vector3[4];
    }

    static class RectExt
    {
        public static Rect Expand(this Rect r, float by) =>
            Rect.MinMaxRect(r.xMin - by, r.yMin - by, r.xMax + by, r.yMax + by);
    }
}
