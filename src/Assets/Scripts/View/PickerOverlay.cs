/*
 * A modal picker lets the player move Cards from a source row into at most two capacity-limited
 * zones, by dragging or clicking, and then confirm. Init builds the lasting frame once: the dim
 * backdrop, the panel, the texts and the buttons. Each Open rebuilds the zones and Card views
 * under one per-opening "Dynamic" rect. Zone.Cards lists are the only record of where each Card
 * sits: Place edits them, Layout turns them into target positions, and Missing/RefreshConfirm
 * decide whether Confirm is allowed. Close, or Confirm, hands off to ClearContent, which destroys
 * the per-opening content.
 */
namespace LeastCount.View
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LeastCount.Core;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.InputSystem;

    public sealed class PickerOverlay : MonoBehaviour
    {
        /// <summary>
        /// Layout constants in panel-local units; HandStep is the widest spacing allowed between
        /// neighbouring seats, and ZonePad is also reused as a text height.
        /// </summary>
        private const float ZoneWidth = 600f, ZonePad = 26f, ZoneHeight = 290f, ZoneGap = 80f, SourceY = 165f, HandStep = 112f;
        private static readonly Vector2 PanelSize = new Vector2(1560, 880);
        /// <summary>
        /// One pile on screen: its spec, its visuals, and the Cards it holds, kept in seat order
        /// from left to right.
        /// </summary>
        private sealed class Zone
        {
            public PileSpec Spec;
            public RectTransform Rect;
            public Image Bg;
            public Outline Edge;
            public Color Tint;
            public Vector2 Center;
            public float Width;
            public Text Header;
            public readonly List<Card> Cards = new List<Card>();
            /// <summary>
            /// Panel position of the leftmost slot, where BuildZone puts the under-pile preview; it
            /// matches the first seat of a plain zone.
            /// </summary>
            public Vector2 Stub { get { return Center + new Vector2(-Width / 2f + ZonePad + 60f, 0f); } }
            /// <summary>
            /// The rightmost seat's x relative to the zone center, the mirror of Stub.
            /// </summary>
            public float EastX { get { return Width / 2f - ZonePad - 60f; } }
            /// <summary>
            /// Seats are centered on the midpoint of startX..endX, and the step shrinks only when n
            /// Cards would not fit. Example: width 600, not plain, gives startX -54 and endX 214;
            /// for n=3 the step is min(112,134)=112, so seats fall at x -32, 80, 192, and the two
            /// end seats drop about 4.7.
            /// </summary>
            public Vector2 At(int i, int n)
            {
                float startX = Spec.Plain ? -Width / 2f + ZonePad + 60f : -Width / 2f + ZonePad + 180f + 40f;
                float endX = EastX;
                float step = n > 1 ? Mathf.Min(HandStep, (endX - startX) / (n - 1)) : 0f;
                return Center + new Vector2((startX + endX) / 2f + (i - (n - 1) / 2f) * step, -FanDrop(i, n));
            }
            /// <summary>
            /// True once the count reaches Capacity; Place swaps instead of inserting when the
            /// target is Full.
            /// </summary>
            public bool Full { get { return Cards.Count >= Spec.Capacity; } }
            /// <summary>
            /// A negative Min means the zone must be filled to Capacity; Missing applies the same
            /// rule.
            /// </summary>
            public bool Enough { get { return Cards.Count >= (Spec.Min >= 0 ? Spec.Min : Spec.Capacity); } }
        }
        /// <summary>
        /// Built in spec order, so the discard spec comes first when both specs are present.
        /// </summary>
        readonly List<Zone> zones = new List<Zone>();
        /// <summary>
        /// Source Cards in hand order, fixed for one opening; a Card counts as "in the source"
        /// whenever no zone contains it.
        /// </summary>
        readonly List<Card> sourceOrder = new List<Card>();
        /// <summary>
        /// One view per shown Card, including locked ones; the showcase Card is left out.
        /// </summary>
        readonly Dictionary<Card, CardView> views = new Dictionary<Card, CardView>();
        /// <summary>
        /// Cards seeded from Spec.Locked: clicks ignore them and Place refuses to displace them.
        /// </summary>
        readonly HashSet<Card> locked = new HashSet<Card>();
        /// <summary>
        /// Present only when Open got a caption function; Layout shows a caption only while its
        /// Card is unseated.
        /// </summary>
        readonly Dictionary<Card, GameObject> captions = new Dictionary<Card, GameObject>();
        TableView table;
        GameObject root;
        RectTransform panel;
        RectTransform dynamic;
        RectTransform cardLayer;
        Text title, subtitle, sourceLabel, hint;
        ButtonView confirmBtn;
        ButtonView extraBtn;
        string sourceText;
        Action<System.Collections.Generic.List<Card>, System.Collections.Generic.List<Card>> onConfirm;
        string confirmLabel;
        /// <summary>
        /// The zone and gap index under a dragged Card; Layout opens an empty seat there, and -1
        /// with a null zone means none.
        /// </summary>
        Zone hoverZone;
        int hoverIndex;
        Image dimImage;
        CanvasGroup panelGroup;
        CanvasGroup peekGroup;
        ButtonView peekBtn;
        bool peeking;
        WindowFx fx;
        /// <summary>
        /// When set, a Card that returns false cannot be dragged, and clicking it only nudges it.
        /// </summary>
        public Func<Card, bool> Movable;
        /// <summary>
        /// When true, Confirm needs every source Card seated, and the zone minimums stop mattering.
        /// </summary>
        public bool PlaceAll;
        /// <summary>
        /// Keeps a peek started by a test from being ended by Update's mouse check.
        /// </summary>
        bool peekTest;
        /// <summary>
        /// Maps seat i to -1..1 across the row; for n=5 this gives -1, -0.5, 0, 0.5, 1.
        /// </summary>
        static float FanC(int i, int n) { return n > 1 ? (float)i / (n - 1) * 2f - 1f : 0f; }
        /// <summary>
        /// Ramps from 0 for one Card to full strength at seven or more Cards.
        /// </summary>
        static float FanAmount(int n) { return Mathf.Clamp01((n - 1) / 6f); }
        /// <summary>
        /// A parabolic drop; with n=4 the amount is 0.5, so the end Cards sit 7 lower and the
        /// middle ones about 0.8 lower.
        /// </summary>
        static float FanDrop(int i, int n) { float c = FanC(i, n); return c * c * 14f * FanAmount(n); }
        /// <summary>
        /// The left end tilts positive and the right end negative, up to 7 each way at full fan.
        /// </summary>
        static float FanTilt(int i, int n) { return -FanC(i, n) * 7f * FanAmount(n); }
        /// <summary>
        /// Reads false during the close animation, even though root is still active.
        /// </summary>
        public bool IsOpen { get { return root.activeSelf && !fx.Closing; } }
        /// <summary>
        /// Panel alpha 0 hides everything under the panel, but ignoreParentGroups keeps the peek
        /// button itself visible. Clearing the dim lets the table show through.
        /// </summary>
        void SetPeek(bool on)
        {
            peeking = on;
            panelGroup.alpha = on ? 0f : 1f;
            peekGroup.ignoreParentGroups = on;
            peekBtn.Label = on ? "Peeking" : "Peek";
            dimImage.color = new Color(0f, 0f, 0f, on ? 0f : 0.6f);
        }
        /// <summary>
        /// Polled each frame, so a peek ends as soon as the left button is not held or no mouse
        /// exists, except during a test peek.
        /// </summary>
        void Update()
        {
            var mouse = Mouse.current;
            if (peeking && !peekTest && (mouse == null || !mouse.leftButton.isPressed)) SetPeek(false);
        }

        /// <summary>
        /// Must run before Open or Close do any work. The objects it builds outlive every opening,
        /// and root starts inactive.
        /// </summary>
        public void Init(TableView table, RectTransform parent)
        {
            this.table = table;
            // The oversized dim image covers the whole screen and serves as root, the object shown
            // and hidden.
            var dim = UI.MakeImage("Picker", parent, new Vector2(8000f, 8000f), Vector2.zero, new Color(0f, 0f, 0f, 0.6f), 0, true);
            root = dim.gameObject;

            var panelImg = UI.MakeImage("Panel", dim.transform, PanelSize, Vector2.zero,
                new Color(0.08f, 0.07f, 0.12f, 0.97f), 22, false);
            UI.Dress(panelImg, new Color(0.75f, 0.58f, 1f, 0.8f), true, 22, true);
            panel = panelImg.rectTransform;
            title = UI.MakeText("Title", panel, "", 40, Palette.Gold, new Vector2(1500f, 50f), new Vector2(0f, 398f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            subtitle = UI.MakeText("Sub", panel, "", 20, new Color(1f, 1f, 1f, 0.78f), new Vector2(1400f, 56f),
                new Vector2(0f, 345f), TextAnchor.MiddleCenter, FontStyle.Normal);
            subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            sourceLabel = UI.MakeText("SourceLabel", panel, "", 17, new Color(1f, 1f, 1f, 0.55f), new Vector2(1400f, ZonePad),
                new Vector2(0f, 283f), TextAnchor.MiddleCenter, FontStyle.Bold);
            hint = UI.MakeText("Hint", panel, "", 17, new Color(1f, 1f, 1f, 0.55f), new Vector2(1400f, ZonePad),
                new Vector2(0f, -285f), TextAnchor.MiddleCenter, FontStyle.Normal);
            confirmBtn = ButtonView.Create(panel, "Confirm", new Vector2(320f, 62f), new Vector2(0f, -370f),
                Palette.Green, Confirm, 24);
            extraBtn = ButtonView.Create(panel, "Skip", new Vector2(220f, 52f), new Vector2(330f, -370f),
                new Color(0.35f, 0.36f, 0.4f), null, 20);
            UiAnchors.Tag(panel, "picker");
            dimImage = dim;
            // Lets SetPeek fade the whole panel at once.
            panelGroup = panelImg.gameObject.AddComponent<CanvasGroup>();
            peekBtn = ButtonView.Create(panel, "Peek", new Vector2(220f, 52f), new Vector2(-330f, -370f),
                new Color(0.35f, 0.36f, 0.4f), null, 20);
            peekGroup = peekBtn.gameObject.AddComponent<CanvasGroup>();
            peekBtn.gameObject.AddComponent<HoldButton>().Held = SetPeek;
            UiAnchors.Tag(peekBtn, "picker.peek");
            UiAnchors.Tag(confirmBtn, "picker.confirm");
            fx = WindowFx.Attach(root, panel, 0.9f);
            root.SetActive(false);
        }

        /// <summary>
        /// Clears the previous content, then builds zones, the optional art and showcase, the
        /// source Cards, the locked Cards, and the Start Cards. Start Cards are placed in source
        /// order, appended after any locked Cards, until the zone is Full.
        /// </summary>
        public void Open(string titleText, string sub, string sourceText, IList<Card> source,
            PileSpec discard, PileSpec draw, Action<System.Collections.Generic.List<Card>, System.Collections.Generic.List<Card>> confirm,
            string confirmText = "Confirm", Func<Card, string> caption = null, string extraLabel = null, Action extra = null,
            string hintText = "Drag Cards into the piles  ·  click a Card to send it to a pile or back", string art = null,
            Card showcase = null, string showcaseLabel = null)
        {
            ClearContent();
            Tooltip.Hide();
            // With a table present, the source is reordered to match the hand; sourceOrder below
            // keeps that order.
            source = table != null ? table.InHandOrder(source) : source;
            onConfirm = confirm;
            confirmLabel = confirmText;
            title.text = titleText;
            subtitle.text = sub ?? "";
            this.sourceText = sourceText;
            hint.text = "";
            extraBtn.Visible = extraLabel != null;
            // The extra button closes without calling onConfirm; its action runs after Close
            // starts.
            if (extraLabel != null) { extraBtn.Label = extraLabel; extraBtn.SetAction(() => { Close(); extra?.Invoke(); }); }

            // Holding all per-opening objects under one rect lets ClearContent destroy them in a
            // single call.
            dynamic = UI.MakeRect("Dynamic", panel, PanelSize, Vector2.zero);

            // Lay the zones out side by side, card boxes wider than plain ones.
            var specs = new PileSpec[] { discard, draw }.Where(s => s != null && s.Capacity > 0).ToList();
            // Zones sit lower when source Cards occupy the row above them.
            float cy = source.Count > 0 ? -90f : 60f;
            // Natural width gives each seat HandStep plus margins, with a floor of 340 or 600.
            // Example: capacity 5 with card boxes gives 332+448=780.
            var widths = specs.Select(s => s.Plain
                ? Mathf.Max(340f, 172f + (s.Capacity - 1) * HandStep)
                : Mathf.Max(ZoneWidth, 332f + (s.Capacity - 1) * HandStep)).ToList();
            bool artBetween = art != null && specs.Count == 2;
            float gap = artBetween ? 420f : ZoneGap; // the art fills the gap between two zones
            // Example: two zones with the normal gap give 1560-60-80=1420 to share.
            float avail = PanelSize.x - 60f - gap * (specs.Count - 1);
            float natural = widths.Sum();
            // Scales widths in proportion when they overflow. Two 780-wide zones become 710 each.
            // The 212/392 floors can still push the total past avail.
            if (natural > avail) for (int k = 0; k < widths.Count; k++)
                widths[k] = Mathf.Max(specs[k].Plain ? 212f : 392f, widths[k] * avail / natural);
            // The left edge of the first zone, chosen so the row of zones and gaps is centered.
            float zx = -(widths.Sum() + gap * (specs.Count - 1)) / 2f;
            for (int i = 0; i < specs.Count; i++)
            {
                zones.Add(BuildZone(specs[i], new Vector2(zx + widths[i] / 2f, cy), widths[i]));
                zx += widths[i] + gap;
            }
            // The art is centered halfway between the two zone centers, inside the widened gap.
            if (artBetween && art == "jaws") Jaws.Build(dynamic, new Vector2((zones[0].Center.x + zones[1].Center.x) / 2f, cy));

            // The showcase is display only: it is not in views, it cannot be dragged, and clicking
            // it does nothing.
            if (showcase != null)
            {
                var pos = new Vector2(-PanelSize.x / 2f + 170f, cy);
                if (showcaseLabel != null) UI.MakeText("ShowcaseLabel", dynamic, showcaseLabel, 20, Palette.Gold,
                    new Vector2(240f, 30f), pos + new Vector2(0f, 110f), TextAnchor.MiddleCenter, FontStyle.Bold);
                var full = CardView.Create(showcase, table, dynamic, pos, true);
                full.TargetPos = pos;
                full.TargetScale = 1f;
                full.SnapScale(1f);
                full.IdleAmount = 0.5f;
                full.Draggable = false;
                full.Clicked = _ => { };
                full.SetInteractive(true);
            }

            // Created after the zones and the showcase, so the Cards render above them; it is also
            // each Card's drag space.
            cardLayer = UI.MakeRect("Cards", dynamic, PanelSize, Vector2.zero);

            sourceOrder.AddRange(source);
            int j = 0;
            // Every source Card spawns at one point above the row with a 0.06 stagger per Card;
            // Layout then sets where each one settles.
            foreach (var c in source) AddCard(c, new Vector2(0f, 225f), j++ * 0.06f, caption);

            // Locked cards appear from the start, already holding their seats.
            foreach (var z in zones)
                if (z.Spec.Locked != null)
                    foreach (var c in z.Spec.Locked)
                    {
                        // Seated before AddCard so ZoneOf finds them at once. The spawn seat uses
                        // the locked count as n, and the Card spawns 60 above it.
                        z.Cards.Add(c);
                        locked.Add(c);
                        AddCard(c, z.At(z.Cards.Count - 1, z.Spec.Locked.Count) + new Vector2(0f, 60f), 0f, caption).Draggable = false;
                    }

            // Forced starting cards take their zone seats in source order.
            foreach (var z in zones)
                if (z.Spec.Start != null)
                    foreach (var c in sourceOrder.Where(c => z.Spec.Start.Contains(c)).ToList())
                        if (!z.Full) Place(c, z, z.Cards.Count);

            // Starts the open animation; the fixed line order keeps layout and the button label
            // current on the first frame.
            fx.Open();
            // Draws the overlay above its sibling UI.
            root.transform.SetAsLastSibling();
            Layout(null);
            RefreshConfirm();
        }

        /// <summary>
        /// The tint defaults to red for discard and blue otherwise. Plain zones stop after the
        /// background and header; card-box zones add the under-pile preview, a line, and the "Top
        /// ▸" marker.
        /// </summary>
        Zone BuildZone(PileSpec spec, Vector2 center, float width)
        {
            var z = new Zone { Spec = spec, Center = center, Width = width };
            z.Tint = spec.Tint ?? (spec.IsDiscard ? Palette.Red : Palette.Blue);
            z.Bg = UI.MakeImage(spec.Name, dynamic, new Vector2(width, ZoneHeight), center,
                new Color(z.Tint.r, z.Tint.g, z.Tint.b, 0.1f), 18, false);
            z.Edge = z.Bg.gameObject.AddComponent<Outline>();
            z.Edge.effectDistance = new Vector2(2f, -2f);
            z.Rect = z.Bg.rectTransform;
            var zr = z.Rect;
            float headerY = 145f;
            z.Header = UI.MakeText("Name", zr, spec.Name, 20, z.Tint, new Vector2(width - 20f, 30f), new Vector2(0f, headerY - 22f),
                TextAnchor.MiddleCenter, FontStyle.Bold);

            if (spec.Plain) return z;

            // The stub relative to the zone center; for width 600 this is -214.
            var anchor = z.Stub - center;
            // The current top (discard) or the count of what is left (draw) sits where the next Card arrives,
            // so the pile reads as one object from one side to the other.
            var under = UI.MakeRect("Under", zr, new Vector2(CardView.Width, CardView.Height), anchor);
            under.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            string underLabel;
            if (spec.IsDiscard && spec.UnderTop != null)
            {
                var top = CardView.Create(spec.UnderTop, table, under, Vector2.zero, true);
                top.IdleAmount = 0.3f;
                top.TargetScale = 0.92f;
                underLabel = "Current Top";
            }
            else if (!spec.IsDiscard && spec.UnderCount > 0)
            {
                CardView.BuildBack(under, false);
                UI.MakeText("Count", under, string.Format("+{0}", spec.UnderCount), 30, Color.white,
                    new Vector2(120f, 40f), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
                underLabel = "Rest Of Pile";
            }
            else underLabel = "empty";
            // A faint placeholder so an empty pile still shows a Card outline.
            if (underLabel == "empty") UI.MakeImage("Empty", under, new Vector2(CardView.Width, CardView.Height), Vector2.zero,
                new Color(1f, 1f, 1f, 0.05f), 12, false);

            float y = -104f;
            UI.MakeText("Under", zr, "◂ " + underLabel, 15, new Color(1f, 1f, 1f, 0.5f), new Vector2(140f, 24f),
                new Vector2(anchor.x, y), TextAnchor.MiddleCenter, FontStyle.Normal);
            float east = z.EastX;
            // The line runs between the two labels: for width 600 it spans 214+214-140=288 and is
            // centered at 0, and the 140 leaves room for the label halves.
            UI.MakeImage("Line", zr, new Vector2(east - anchor.x - 140f, 2f), new Vector2((east + anchor.x) / 2f, y),
                new Color(1f, 1f, 1f, 0.15f), 0, false);
            UI.AddOutline(UI.MakeText("Top", zr, "Top ▸", 18, Palette.Gold, new Vector2(140f, 24f), new Vector2(east, y),
                TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0f, 0f, 0f, 0.6f), 1.5f);
            return z;
        }

        /// <summary>
        /// Wires every Card's drag and click into this overlay; the caption sits below the Card and
        /// follows its view.
        /// </summary>
        CardView AddCard(Card card, Vector2 startPos, float hold, Func<Card, string> caption)
        {
            var v = CardView.Create(card, table, cardLayer, startPos, false);
            v.TargetScale = 1f;
            v.Hold = hold;
            v.SetFaceUp(true, false);
            v.SetInteractive(true);
            // Open overrides this with false for locked Cards after the call returns.
            v.Draggable = Movable == null || Movable(card);
            v.DragSpace = cardLayer;
            v.DragMoved = OnDragMoved;
            v.DragEnded = OnDragEnded;
            v.Clicked = OnCardClicked;
            if (caption != null)
                captions[card] = UI.MakeText("Caption", v.transform, caption(card), 18,
                    new Color(1f, 0.6f, 0.55f), new Vector2(140f, ZonePad), new Vector2(0f, -102f),
                    TextAnchor.MiddleCenter, FontStyle.Bold).gameObject;
            views[card] = v;
            return v;
        }

        /// <summary>
        /// A null result means the Card is in the source row.
        /// </summary>
        Zone ZoneOf(Card c) { return zones.FirstOrDefault(z => z.Cards.Contains(c)); }

        /// <summary>
        /// The hit area is the zone width plus 30 slack on each side, and 185 above and below; a
        /// miss returns null, which sends a dropped Card back to the source.
        /// </summary>
        Zone ZoneAt(Vector2 p)
        {
            return zones.FirstOrDefault(z => Mathf.Abs(p.x - z.Center.x) <= z.Width / 2f + 30f &&
                                             Mathf.Abs(p.y - z.Center.y) <= 185f);
        }

        /// <summary>The gap index a dragged Card lands in, judged by its center against the real Card positions.</summary>
        int IndexAt(Zone z, Card dragged, Vector2 p)
        {
            // If the zone has room, one more seat is counted for the dragged Card; if the zone is
            // full, the result points at an existing seat, which Place treats as a swap. Example:
            // capacity 3 holding 3 others gives n=3.
            int others = z.Cards.Count(c => c != dragged);
            int n = others < z.Spec.Capacity ? others + 1 : z.Spec.Capacity;
            int best = 0;
            for (int i = 1; i < n; i++)
                if (Mathf.Abs(z.At(i, n).x - p.x) < Mathf.Abs(z.At(best, n).x - p.x)) best = i;
            return best;
        }

        /// <summary>
        /// Relays out only when the hovered zone or gap changes, not on every pointer move.
        /// </summary>
        void OnDragMoved(CardView v)
        {
            var zn = ZoneAt(v.DragPosition);
            int idx = zn != null ? IndexAt(zn, v.Card, v.DragPosition) : -1;
            if (zn == hoverZone && idx == hoverIndex) return;
            hoverZone = zn;
            hoverIndex = idx;
            Layout(v.Card);
        }

        /// <summary>
        /// A drop outside every zone places to null, which returns the Card to the source.
        /// </summary>
        void OnDragEnded(CardView v)
        {
            var zn = ZoneAt(v.DragPosition);
            Place(v.Card, zn, zn != null ? IndexAt(zn, v.Card, v.DragPosition) : 0);
            hoverZone = null;
            hoverIndex = -1;
            v.Pop(0.6f);
            Layout(null);
            RefreshConfirm();
        }

        /// <summary>
        /// A seated Card goes back to the source. A source Card goes to the first zone with room:
        /// appended in plain zones, put at seat 0 in card-box zones. A nudge signals that no move
        /// is possible.
        /// </summary>
        void OnCardClicked(CardView v)
        {
            if (locked.Contains(v.Card)) return;
            if (Movable != null && !Movable(v.Card)) { v.Nudge(1); return; }
            if (ZoneOf(v.Card) != null)
                Place(v.Card, null, 0);
            else
            {
                var target = zones.FirstOrDefault(z => !z.Full);
                if (target == null) { v.Nudge(1); return; }
                Place(v.Card, target, target.Spec.Plain ? target.Cards.Count : 0);
            }
            v.Pop(0.8f);
            Layout(null);
            RefreshConfirm();
        }

        /// <summary>Move a Card to a spot, taking that spot's Card back to where the Card came from. When the
        /// Card comes from the source, the displaced Card returns to the source.</summary>
        void Place(Card card, Zone to, int index)
        {
            // Cases: a null target removes the Card; the same zone, or a target with room, removes
            // and inserts at a clamped index; otherwise the Card swaps with the occupant at the
            // clamped index. Example: full [A,B,C], X dropped from the source at 1 gives [A,X,C],
            // and B is left in no zone, so it is back in the source.
            var from = ZoneOf(card);
            int fromIdx = from != null ? from.Cards.IndexOf(card) : -1;
            if (to == null) { if (from != null) from.Cards.Remove(card); return; }
            if (to == from || !to.Full)
            {
                if (from != null) from.Cards.Remove(card);
                to.Cards.Insert(Mathf.Clamp(index, 0, to.Cards.Count), card);
                return;
            }

            index = Mathf.Clamp(index, 0, to.Cards.Count - 1);
            var prev = to.Cards[index];
            // A locked occupant blocks the swap, and the dragged Card stays where it was.
            if (locked.Contains(prev)) return;
            to.Cards[index] = card;
            if (from != null)
            {
                from.Cards.RemoveAt(fromIdx);
                from.Cards.Insert(fromIdx, prev);
            }
            views[prev].Pop(0.6f);
        }

        /// <summary>
        /// The dragged Card is left out of every row so it follows the pointer.
        /// </summary>
        void Layout(Card dragging)
        {
            var src = sourceOrder.Where(c => c != dragging && ZoneOf(c) == null).ToList();
            // Spacing is capped at 130 and squeezed to fit 1300; for example, 13 Cards get 100.
            float step = Mathf.Min(130f, 1300f / Mathf.Max(1, src.Count));
            for (int i = 0; i < src.Count; i++)
            {
                views[src[i]].TargetPos = new Vector2((i - (src.Count - 1) / 2f) * step, SourceY - FanDrop(i, src.Count));
                views[src[i]].TargetRot = FanTilt(i, src.Count);
            }
            // The label stays while the source has Cards, or while the dragged Card came from the
            // source.
            sourceLabel.text = src.Count > 0 || (dragging != null && ZoneOf(dragging) == null) ? sourceText : "";
            foreach (var kv in captions) kv.Value.SetActive(ZoneOf(kv.Key) == null);

            foreach (var z in zones)
            {
                var others = z.Cards.Where(c => c != dragging).ToList();
                // A null placeholder opens the hovered gap; hoverIndex never exceeds others.Count
                // because IndexAt counts that extra seat only when there is room.
                if (z == hoverZone && others.Count < z.Spec.Capacity) others.Insert(hoverIndex, null);
                for (int i = 0; i < others.Count; i++)
                    if (others[i] != null)
                    {
                        views[others[i]].TargetPos = z.At(i, others.Count);
                        views[others[i]].TargetRot = FanTilt(i, others.Count);
                    }

                // The count includes a Card being dragged out of this zone.
                z.Header.text = string.Format("{0}  ·  {1}/{2}", z.Spec.Name, z.Cards.Count, z.Spec.Capacity);
                bool hot = z == hoverZone;
                z.Bg.color = new Color(z.Tint.r, z.Tint.g, z.Tint.b, hot ? 0.22f : 0.1f);
                z.Edge.effectColor = new Color(z.Tint.r, z.Tint.g, z.Tint.b, hot ? 0.9f : 0.35f);
            }
        }

        /// <summary>
        /// Example without PlaceAll: capacities 2 and 3, Min -1 and 1, holding 1 and 0, give 1+1=2,
        /// shown as "Place 2 more".
        /// </summary>
        int Missing()
        {
            if (PlaceAll)
                return sourceOrder.Count(c => ZoneOf(c) == null);
            return zones.Sum(z => Math.Max(0, (z.Spec.Min >= 0 ? z.Spec.Min : z.Spec.Capacity) - z.Cards.Count));
        }

        void RefreshConfirm()
        {
            int miss = Missing();
            confirmBtn.Interactable = miss == 0;
            confirmBtn.Label = miss == 0 ? confirmLabel : string.Format("Place {0} more", miss);
        }

        /// <summary>
        /// The callback and the list copies are taken before Close, and the callback runs
        /// afterwards; a missing discard or draw zone yields an empty list.
        /// </summary>
        void Confirm()
        {
            if (Missing() > 0) return;
            var act = onConfirm;
            var discard = zones.FirstOrDefault(z => z.Spec.IsDiscard)?.Cards.ToList() ?? new List<Card>();
            var draw = zones.FirstOrDefault(z => !z.Spec.IsDiscard)?.Cards.ToList() ?? new List<Card>();
            Close();
            if (act != null) act(discard, draw);
        }

        internal void ConfirmForTest() { Confirm(); }
        /// <summary>
        /// Setting peekTest first keeps Update from cancelling this peek.
        /// </summary>
        internal void PeekForTest(bool on) { peekTest = on; SetPeek(on); }

        /// <summary>Fold every movable Card of the source into the zone seats by their own clicks, then swap the
        /// second zone's first Card into the first zone's last seat, so the Confirm path can be rehearsed without touching the screen.</summary>
        internal bool FillForTest()
        {
            // A snapshot taken first, because each click changes ZoneOf; Cards that find no free
            // zone are only nudged.
            var movable = sourceOrder.Where(c => ZoneOf(c) == null && (Movable == null || Movable(c))).ToList();
            if (movable.Count == 0) return false;
            foreach (var c in movable) OnCardClicked(views[c]);
            // The swap exercises Place's cross-zone path, putting the displaced Card into the
            // second zone's first seat.
            if (zones.Count == 2 && zones[0].Full && zones[1].Cards.Count > 0)
                Place(zones[1].Cards[0], zones[0], zones[0].Cards.Count - 1);
            Layout(null);
            RefreshConfirm();
            return true;
        }

        /// <summary>
        /// Before Init, root is null and nothing happens. An active overlay animates out and then
        /// clears; an inactive one clears immediately.
        /// </summary>
        public void Close()
        {
            Tooltip.Hide();
            if (root == null) return;
            if (root.activeSelf) fx.Close(ClearContent);
            else ClearContent();
        }

        /// <summary>
        /// Ends any peek first so the panel alpha and dim are restored. The frame built by Init is
        /// kept, and onConfirm is left until the next Open.
        /// </summary>
        void ClearContent()
        {
            if (peeking) SetPeek(false);
            if (dynamic != null) Destroy(dynamic.gameObject);
            dynamic = cardLayer = null;
            zones.Clear();
            sourceOrder.Clear();
            views.Clear();
            locked.Clear();
            captions.Clear();
            hoverZone = null;
            hoverIndex = -1;
        }
    }
}
