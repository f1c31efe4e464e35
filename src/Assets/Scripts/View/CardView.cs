/*
 * Builds one card as a nested hierarchy of UI rects and animates it every frame. Create sets up
 * the hierarchy: a root holding a shadow and a tilt rect, with a punch rect under the tilt that
 * carries the rings, the face, the back, the overlays and the tags. Update reads the public
 * targets (TargetPos, TargetRot, TargetScale, Selected, Hold) and chases them with exponential
 * smoothing and two springs, while the flip swaps face and back halfway through its spin. The
 * pointer handlers set Hovering and Dragging, show tooltips, and send clicks and drags to the
 * caller's delegates when those are set, or to the TableView otherwise. The state setters only
 * record flags and call Overlays, which keeps each overlay hidden while the back is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LeastCount.View
{
    // One card: a flip container around a face and a back. Spring-based transforms: position
    // and rotation chase their targets, the face tilts toward the cursor, squash-and-stretch on
    // interactions, a Balatro-style wobble on hover, and a velocity sway while it travels.
    // Dragging follows the pointer directly.
    public sealed class CardView : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Card size in canvas units. Create sizes every layer from these two values, and the hover
        /// tilt in Update divides by their halves (60 and 84).
        /// </summary>
        public const float Width = 120f, Height = 168f;

        /// <summary>
        /// Set once by Create and never replaced, so each view draws a single card for its whole
        /// life.
        /// </summary>
        public Card Card { get; private set; }
        public bool Interactive { get; private set; }
        public bool Hovering { get; private set; }
        public bool Dragging { get; private set; }
        /// <summary>
        /// Starts as the root's position when a drag begins, then becomes pointer position minus
        /// the grab offset. Outside a drag it keeps its last value.
        /// </summary>
        public Vector2 DragPosition => dragPos;   // table space, while dragging
        public Vector2 Position => root.anchoredPosition;
        public bool FaceUp => faceUp;
        /// <summary>
        /// Multiplied by the hover or drag factor in Update and reached through the scale spring,
        /// never set on the transform directly.
        /// </summary>
        public float TargetScale = 1f;
        /// <summary>
        /// Scales IdleTilt in Update. At 0 the slow lean stops, but the hover tilt toward the
        /// pointer still applies.
        /// </summary>
        public float IdleAmount = 1f;         // how much idle lean it has
        public bool Draggable = true;         // whether it can be picked up
        public RectTransform Content => punch; // Flash effects anchor here

        /// <summary>
        /// Where Update steers the root's anchoredPosition. Selected adds SelectLift along the
        /// card's own rotated up axis, so the final target is not always this value.
        /// </summary>
        public Vector2 TargetPos;
        public float TargetRot;
        /// <summary>
        /// Counted down by deltaTime times GameSpeed.Value. While it is above zero, Update skips
        /// all motion: travel, springs, tilt, flip and shadow.
        /// </summary>
        public float Hold;                    // stagger delay before travelling
        public SpawnPile Origin;
        public bool Selected;
        /// <summary>
        /// Also suppresses the double-click Joker path in OnPointerClick, which only fires while
        /// this is null.
        /// </summary>
        public System.Action<CardView> Clicked;         // when set, a click goes here instead of toggling selection
        public RectTransform DragSpace;       // what drags are measured in when not the table ones
        public System.Action<CardView> DragMoved, DragEnded;   // when set, drags report here instead of to the table

        /// <summary>
        /// FollowSpeed is multiplied by GameSpeed, but DragFollowSpeed is not, so a dragged card
        /// keeps up with the pointer at any game speed. At 60 fps a speed of 13 closes 1−e^(−13/60)
        /// ≈ 19.5% of the remaining gap per frame; 30 closes about 39%.
        /// </summary>
        const float FollowSpeed = 13f, DragFollowSpeed = 30f;   // how eagerly targets are chased
        /// <summary>
        /// Lean in degrees per unit per second of horizontal velocity, clamped to ±MaxSway. A speed
        /// of 400 gives −10°, and anything past 1120 clamps to ∓28°.
        /// </summary>
        const float SwayAmount = 0.025f, MaxSway = 28f;
        const float IdleTilt = 7f, HoverTilt = 16f;
        const float HoverScale = 1.10f, DragScale = 1.16f, SelectLift = 34f;
        /// <summary>
        /// Seconds, converted by GameSpeed.Time before Update divides deltaTime by it.
        /// </summary>
        const float FlipTime = 0.30f;

        TableView table;
        RectTransform root, tilt, punch, shadow;
        Image glow, ring, faceImg, backImg;
        GameObject faceGo, backGo, sleepGo, boundGo, rankGo, deltaGo;
        MixedText sleepTurns;
        int shownSleep;
        Text rankText, valueTagText, deltaText;
        Image hauntRing;
        RectTransform fxBack, fxFront;   // effect layers behind and in front of the face
        /// <summary>
        /// Starts at −1, so the first RefreshFx builds the layers whenever CardFx.Bits returns any
        /// other value.
        /// </summary>
        int fxBits = -1;
        RectTransform dragRow;
        /// <summary>
        /// An empty signature means no preview. Because it starts empty, the row stays hidden until
        /// DragPreview first returns matches.
        /// </summary>
        string dragSig = "";
        /// <summary>
        /// Unscaled time before which RefreshDrags returns at once; moved 0.2 s ahead on each
        /// check.
        /// </summary>
        float dragCheck;

        /// <summary>
        /// faceUp is the side asked for; showingFace is the side drawn. They differ only during the
        /// first half of an animated flip.
        /// </summary>
        bool faceUp = true, showingFace = true;
        float flip = 1f;           // the flip's animation: 1 = settled, anything past half swaps the face
        public static Func<string> KickerBecomes;  // a Kicker's tooltip states what it'll be made into
        public static Func<Card, List<string>> LentKeywords;   // keywords a Kicker is lending right now
        public static Func<Card, List<(string text, Suit suit)>> DragPreview;   // matches a drop would make
        /// <summary>
        /// Each holds a Value and a Velocity. Update steps them toward their rest values, and Pop
        /// and Nudge disturb them by adding velocity.
        /// </summary>
        Spring scale, wobble;
        float sway;                // velocity lean, applied to the root's rotation
        float rot;                 // what's been applied to the container so far
        /// <summary>
        /// Phase offset for the idle lean, so cards in a row do not sway in step.
        /// </summary>
        float seed;
        Vector2 tiltNow;
        /// <summary>
        /// Offset from the card's position to where it was grabbed, so a picked-up card doesn't
        /// jump to centre on the pointer.
        /// </summary>
        Vector2 dragPos, grabOffset;
        /// <summary>
        /// Cached flags, so Overlays can recompute every overlay at any time, including when a flip
        /// swaps sides.
        /// </summary>
        bool exchangeableOn, hauntOn, sleepOn, boundOn;
        int shownHigh, shownLow;
        Rank? shownRank;

        /// <summary>
        /// Builds the whole hierarchy in a fixed order. Among siblings in a UI canvas, later ones
        /// draw on top, so the creation order here is the draw order: rings, then the back effect
        /// layer, face, back, overlays and tags.
        /// </summary>
        public static CardView Create(Card card, TableView table, Transform parent, Vector2 pos = default, bool faceUp = true)
        {
            var size = new Vector2(Width, Height);
            var root = UI.MakeRect("Card " + card, parent, size, pos);
            var v = root.gameObject.AddComponent<CardView>();
            v.Card = card;
            v.table = table;
            v.root = root;
            v.TargetPos = pos;
            // For a stable hash of 4321: 4321 % 1000 = 321, then / 100 = 3.21 radians of phase.
            v.seed = Hash.Stable(card.Id) % 1000 / 100f;
            // The scale spring starts at rest at 1, so a new card does not grow in from zero.
            v.scale.Value = 1f;

            // The shadow is a sibling of the tilt rect, so tilt, wobble and flip leave it alone.
            // The root's rotation still turns it, which Update offsets.
            v.shadow = UI.MakeImage("Shadow", root, size, new Vector2(0, -8), new Color(0, 0, 0, 0.35f), 12).rectTransform;
            v.tilt = UI.MakeRect("Tilt", root, size, Vector2.zero);
            // Three levels split the motion: the root takes position, rotation, sway and scale;
            // the tilt takes the 3D lean and the flip spin; the punch takes the wobble. Content
            // exposes the punch.
            v.punch = UI.MakeRect("Punch", v.tilt, size, Vector2.zero);

            // The rings are 14 to 18 units larger than the card and created before the face, so
            // only a border shows around its edge.
            v.glow = UI.MakeImage("Glow", v.punch, size + new Vector2(18, 18), Vector2.zero, Palette.Gold, 16); // selected corona
            v.glow.enabled = false;
            v.ring = UI.MakeImage("Ring", v.punch, size + new Vector2(14, 14), Vector2.zero, Palette.Exchange, 15); // exchangeable
            v.ring.enabled = false;
            v.hauntRing = UI.MakeImage("Haunt", v.punch, size + new Vector2(16, 16), Vector2.zero, new Color(0.62f, 0.35f, 0.95f, 0.9f), 16); // haunted
            v.hauntRing.enabled = false;

            // fxBack is a sibling behind the face and has to be hidden by hand in ApplySide.
            // fxFront is a child of the face, so it hides with it.
            v.fxBack = UI.MakeRect("FxBack", v.punch, size, Vector2.zero);
            v.faceGo = UI.MakeRect("Face", v.punch, size, Vector2.zero).gameObject;
            v.faceImg = BuildFace(card, v.faceGo.transform);
            v.fxFront = UI.MakeRect("FxFront", v.faceGo.transform, size, Vector2.zero);
            v.backGo = UI.MakeRect("Back", v.punch, size, Vector2.zero).gameObject;
            v.backImg = BuildBack(v.backGo.transform, card.IsSpecial);

            // Sleep and bound overlays come after both face and back, so they draw over whichever
            // side is active. Overlays toggles them.
            v.sleepGo = UI.MakeImage("Sleep", v.punch, size, Vector2.zero, new Color(0.05f, 0.05f, 0.12f, 0.45f), 12).gameObject;
            var z = UI.MakeText("Zzz", v.sleepGo.transform, "z<size=22>z</size><size=28>Z</size>", 17, new Color(0.8f, 0.87f, 1f), new Vector2(70, 40), new Vector2(-38, 88), TextAnchor.LowerCenter);
            Fonts.ApplyFace(z, true, false, 17);
            z.transform.localEulerAngles = new Vector3(0, 0, -12);
            UI.AddOutline(z, new Color(0.05f, 0.05f, 0.15f, 0.9f), 2f);
            v.sleepTurns = MixedText.Make("Turns", v.sleepGo.transform, 14, new Color(0.8f, 0.87f, 1f, 0.8f), 104f,
                new Vector2(0, -56), MixedText.Align.Center);
            v.sleepGo.SetActive(false);
            v.boundGo = UI.MakeImage("Bound", v.punch, size, Vector2.zero, new Color(0.08f, 0.08f, 0.1f, 0.5f), 12).gameObject;
            var ch = UI.MakeText("Chain", v.boundGo.transform, "⛓", 26, new Color(0.8f, 0.8f, 0.85f), new Vector2(50, 40), new Vector2(-40, -62));
            Fonts.ApplyPlain(ch);
            UI.AddOutline(ch, new Color(0, 0, 0, 0.8f), 1.5f);
            v.boundGo.SetActive(false);

            v.valueTagText = UI.MakeText("Value", v.faceGo.transform, "", 17, new Color(0.42f, 0.42f, 0.48f, 0.7f), new Vector2(30, 26), new Vector2(44, 67), TextAnchor.MiddleCenter, FontStyle.Bold);
            // Stays disabled for these cards for good. SetValueShown still writes its text, but it
            // never shows.
            v.valueTagText.enabled = !card.IsSpecial && !card.IsNaturalJoker;  // Jokers go without the tag
            v.deltaGo = UI.MakeRect("ValueChange", v.punch, new Vector2(80, 26), new Vector2(44, 92)).gameObject;
            v.deltaText = UI.MakeText("Text", v.deltaGo.transform, "", 18, Color.white, new Vector2(80, 26), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            v.deltaText.horizontalOverflow = HorizontalWrapMode.Overflow;
            UI.AddOutline(v.deltaText, new Color(0.05f, 0.03f, 0, 0.9f), 1.5f);
            v.deltaGo.SetActive(false);
            // Called only once valueTagText and deltaGo both exist, because it writes to both.
            v.SetValueShown(card.Value);

            // What a card is standing in for: a floating tag off the corner, like the value one,
            // or "?" on a Wild Card.
            v.rankGo = UI.MakeRect("RankAs", v.punch, new Vector2(52, 32), new Vector2(-44, 94)).gameObject;
            v.rankText = UI.MakeText("Text", v.rankGo.transform, "", 24, new Color(0.45f, 0.9f, 1f), new Vector2(52, 32), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            UI.AddOutline(v.rankText, new Color(0, 0.05f, 0.1f, 0.9f), 1.5f);
            v.rankGo.SetActive(false);

            v.dragRow = UI.MakeRect("Drags", v.punch, new Vector2(Width, 26), new Vector2(0, -62));
            v.dragRow.gameObject.SetActive(false);

            // Sets the starting side with no flip animation. SetInteractive(false) then makes
            // every new card ignore the pointer until enabled.
            v.faceUp = v.showingFace = faceUp;
            v.ApplySide();
            v.SetInteractive(false);
            return v;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Curses first, then temporary specials
        /// (a Natural Joker face faded to 45% through a CanvasGroup on the face), then other
        /// specials, Natural Jokers, and finally plain rank-and-suit cards. The returned image is
        /// the face's base image.
        /// </summary>
        static Image BuildFace(Card card, Transform face)
        {
            var size = new Vector2(Width, Height);
            var img = face.gameObject.AddComponent<Image>();
            img.sprite = UI.Rounded(12);
            img.type = Image.Type.Sliced;
            img.color = Palette.CardFace;
            UI.AddOutline(img, new Color(0, 0, 0, 0.25f), 1.5f);

            if (card.IsCurse) { BuildCurseFace(card, face, img); return img; }
            if (card.IsSpecial && card.Special.Temporary)
            {
                BuildNaturalFace(face);
                face.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
                return img;
            }
            if (card.IsSpecial) { BuildSpecialFace(card, face, img); return img; }
            if (card.IsNaturalJoker) { BuildNaturalFace(face); return img; }

            var color = card.IsRed ? Palette.CardRed : Palette.CardBlack;
            var rank = Card.RankLabel(card.Rank);
            var suit = Card.SuitSymbol(card.Suit);

            Corner(face, rank, suit, color, new Vector2(-42, 54), 0);
            Corner(face, rank, suit, color, new Vector2(42, -54), 180); // point-symmetric, like a real card
            // Ranks ordered at or above J in the Rank enum get a faint panel tinted in the card's
            // colour at 10% alpha.
            if (card.Rank >= Rank.J)
                UI.MakeImage("Court", face, new Vector2(74, 98), Vector2.zero, new Color(color.r, color.g, color.b, 0.1f), 10);
            // Two-character labels such as "10" drop from size 72 to 60 so they fit.
            UI.MakeText("Rank", face, rank, rank.Length > 1 ? 60 : 72, color, size, new Vector2(0, 2), TextAnchor.MiddleCenter, FontStyle.Bold);
            return img;
        }

        static void BuildNaturalFace(Transform face)
        {
            var size = new Vector2(Width, Height);
            UI.MakeImage("Band", face, new Vector2(104, 66), Vector2.zero, Palette.Joker, 10);
            UI.MakeText("Label", face, "Joker", 26, Color.white, size, Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            Corner(face, "0", "", Palette.Joker, new Vector2(-42, 60), 0);
            Corner(face, "0", "", Palette.Joker, new Vector2(42, -60), 180);
        }

        static void BuildSpecialFace(Card card, Transform face, Image img)
        {
            var j = card.Special.Def;
            // Natural and other specials get slightly different pale tints on the same base image.
            img.color = j.IsNatural ? new Color(0.93f, 0.9f, 0.97f) : new Color(0.95f, 0.91f, 1f);
            UI.MakeImage("Band", face, new Vector2(104, 66), Vector2.zero, Palette.Joker, 10);

            // Names longer than 9 characters drop from size 23 to 19 and wrap with tightened line
            // spacing inside the 98×62 box.
            var name = UI.MakeText("Name", face, j.Name, j.Name.Length > 9 ? 19 : 23, Color.white, new Vector2(98, 62), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.lineSpacing = 0.85f;

            // Only the top-left corner is drawn here, with the definition's value and no suit.
            var net = j.Value.ToString();
            Corner(face, net, "", Palette.Joker, new Vector2(-42, 60), 0);

            if (card.Special.KickerSource != null)
                UI.MakeText("Kicker", face, "Kicker", 14, Palette.Joker, new Vector2(100, 22), new Vector2(0, 48), TextAnchor.MiddleCenter, FontStyle.Bold);
            // Shown only when UsesLeft holds a value. A null count draws no tag.
            if (card.Special.UsesLeft is int n)
                UI.MakeText("Uses", face, $"×{n}", 16, Palette.Joker, new Vector2(50, 30), new Vector2(34, -60), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        /// <summary>
        /// Any value outside the three named cases, MinusOne included, falls to the default colour.
        /// </summary>
        public static Color CurseColor(CurseCard k) => k switch
        {
            CurseCard.DeadWeight => new Color(0.62f, 0.62f, 0.66f),   // iron
            CurseCard.Burn       => new Color(0.98f, 0.45f, 0.15f),   // ember
            CurseCard.Enthralled => new Color(0.75f, 0.5f, 1f),       // purple
            _                    => new Color(0.5f, 0.75f, 1f),       // −1's ice blue
        };

        /// <summary>
        /// Same fall-through as CurseColor: the default arm supplies MinusOne's mark.
        /// </summary>
        static string CurseGlyph(CurseCard k) => k switch
        {
            CurseCard.DeadWeight => "2",
            CurseCard.Burn       => "♨",
            CurseCard.Enthralled => "◉",
            _                    => "−1",
        };

        // A Curse never looks like a card: a dark ground framed in the Curse's own colour, a
        // large centre mark, and its value in a corner.
        static void BuildCurseFace(Card card, Transform face, Image img)
        {
            // Replaces the cream face colour with a dark ground and adds a frame in the Curse's
            // colour.
            var size = new Vector2(Width, Height);
            var col = CurseColor(card.Curse);
            img.color = new Color(0.10f, 0.07f, 0.08f);
            UI.AddFrame(img, col, 5f, 8, 2);

            // MinusOne gets no name band, since its centre mark is already its label.
            if (card.Curse != CurseCard.MinusOne)
            {
                var band = UI.MakeImage("Band", face, new Vector2(102, 32), new Vector2(0, 58), col * new Color(0.45f, 0.45f, 0.45f, 1f), 8);
                UI.MakeText("Name", band.transform, Card.CurseName(card.Curse),
                    15, Color.white, new Vector2(98, 30), Vector2.zero, TextAnchor.MiddleCenter, FontStyle.Bold);
            }

            // The mark sits in the middle, large enough to read at a glance.
            var mark = UI.MakeText("Sigil", face, CurseGlyph(card.Curse),
                card.Curse == CurseCard.MinusOne ? 60 : 56, col, size, new Vector2(0, -8), TextAnchor.MiddleCenter, FontStyle.Bold);
            // These two marks are symbols, so they switch to the plain font, as Corner does for
            // suit symbols.
            if (card.Curse == CurseCard.Burn || card.Curse == CurseCard.Enthralled)
                Fonts.ApplyPlain(mark);

            UI.MakeText("Value", face, card.Value.ToString(), 18, col,
                new Vector2(40, 26), new Vector2(-42, -66), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        /// <summary>
        /// An angle of 180 turns the whole corner block about its centre, so the bottom-right copy
        /// reads upside down.
        /// </summary>
        static void Corner(Transform parent, string rank, string suit, Color color, Vector2 pos, float angle)
        {
            var corner = UI.MakeRect("Corner", parent, new Vector2(40, 60), pos);
            corner.localEulerAngles = new Vector3(0, 0, angle);
            UI.MakeText("Rank", corner, rank, rank.Length > 1 ? 22 : 28, color, new Vector2(40, 30), new Vector2(0, 12), TextAnchor.MiddleCenter, FontStyle.Bold);
            if (suit.Length > 0) Fonts.ApplyPlain(UI.MakeText("Suit", corner, suit, 22, color, new Vector2(40, 26), new Vector2(0, -14)));
        }

        /// <summary>
        /// Sizes come from the rect passed in, so this works for backs of any size. Inner and Inlay
        /// sit 14 and 28 units smaller, giving a border, a dark band and a centre panel. On a
        /// 120-wide back the mark's font is round(57.6) = 58.
        /// </summary>
        public static Image BuildBack(Transform back, bool joker = false)
        {
            var size = ((RectTransform)back).sizeDelta;
            var main = joker ? Palette.Joker : Palette.BackRed;
            var inner = joker ? new Color(0.3f, 0.15f, 0.45f) : Palette.BackDark;
            var img = back.gameObject.AddComponent<Image>();
            img.sprite = UI.Rounded(12);
            img.type = Image.Type.Sliced;
            img.color = main;
            UI.AddOutline(img, new Color(0, 0, 0, 0.3f), 1.5f);
            UI.MakeImage("Inner", back, size - new Vector2(14, 14), Vector2.zero, inner, 9);
            UI.MakeImage("Inlay", back, size - new Vector2(28, 28), Vector2.zero, main, 7);
            Fonts.ApplyPlain(UI.MakeText("Mark", back, joker ? "★" : "♦", Mathf.RoundToInt(size.x * 0.48f), new Color(1, 0.85f, 0.6f, 0.35f), size, Vector2.zero));
            return img;
        }

        /// <summary>
        /// Called at creation, on an instant flip, and at the halfway point of an animated flip.
        /// </summary>
        void ApplySide()
        {
            faceGo.SetActive(showingFace);
            backGo.SetActive(!showingFace);
            if (fxBack != null) fxBack.gameObject.SetActive(showingFace);
            Overlays();
        }

        // Overlays follow the card's states, and show only while the face does.
        void Overlays()
        {
            if (ring == null || sleepGo == null || boundGo == null) return; // arriving overlay events while still building
            // The exchange ring hides while selected, because the gold glow in Update takes over
            // that border.
            ring.enabled = exchangeableOn && !Selected && showingFace;
            hauntRing.enabled = hauntOn && showingFace;
            // SetActive is called only when the state actually changes.
            if (sleepGo.activeSelf != (sleepOn && showingFace)) sleepGo.SetActive(sleepOn && showingFace);
            if (boundGo.activeSelf != (boundOn && showingFace)) boundGo.SetActive(boundOn && showingFace);
        }

        /// <summary>
        /// Does nothing when the card is already on the requested side. Otherwise, an animated flip
        /// restarts at 0 and Update swaps showingFace at the halfway point. If the side is reversed
        /// mid-flip before the swap, showingFace already matches, so the card spins edge-on and
        /// back without swapping.
        /// </summary>
        public void SetFaceUp(bool up, bool instant = false)
        {
            if (up == faceUp) return;
            faceUp = up;
            if (instant) { showingFace = up; flip = 1f; ApplySide(); }
            else flip = 0f; // Update animates the flip
        }

        /// <summary>
        /// Any count of 0 or less turns the overlay off. shownSleep drops to 0 when off, so turning
        /// it back on with the same count rewrites the text.
        /// </summary>
        public void SetSleeping(int turns) // 0: off
        {
            var on = turns > 0;
            sleepOn = on;
            Overlays();
            if (on && turns != shownSleep) sleepTurns.Set(turns == 1 ? "1 Turn" : $"{turns} Turns");
            shownSleep = on ? turns : 0;
        }
        public void SetExchangeable(bool on) { exchangeableOn = on; Overlays(); }
        public void SetBound(bool on) { boundOn = on; Overlays(); }
        public void SetHaunted(bool on) { hauntOn = on; Overlays(); }

        /// <summary>
        /// The CanvasGroup is added to the root only when first needed. Turning ghost off with no
        /// group is a no-op. While on, blocksRaycasts is false, so pointer events pass through the
        /// card.
        /// </summary>
        public void SetGhost(bool on)
        {
            var group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                if (!on) return;
                group = gameObject.AddComponent<CanvasGroup>();
            }
            group.alpha = on ? 0.35f : 1f;
            group.blocksRaycasts = !on;
        }

        // The value a card currently counts for, shown beside its printed one when they differ.
        public void SetValueShown(int shown) => SetValueShown(shown, shown - (Card.Value - Card.LowValue));

        /// <summary>
        /// The one-argument overload derives low by keeping the card's own gap between Value and
        /// LowValue: with Value 11 and LowValue 1, a shown 9 gives a low of −1. The tag always
        /// shows PrintedValue, and the change label appears only when high or low differs from it.
        /// For printed 5: high 7, low 7 shows "7" in red; high 3, low 3 shows "3" in gold; high 7,
        /// low 2 shows "2,7" in lavender.
        /// </summary>
        public void SetValueShown(int high, int low)
        {
            shownHigh = high;
            shownLow = low;
            int v = Card.PrintedValue;
            valueTagText.text = Num(v);
            bool more = high != v || low != v;
            if (deltaGo.activeSelf != more) deltaGo.SetActive(more);
            if (!more) return;
            deltaText.text = low != high ? Num(low) + "," + Num(high) : Num(high);
            deltaText.color = low != high ? new Color(0.88f, 0.8f, 1f)
                : high > v ? new Color(1f, 0.42f, 0.36f) : new Color(1f, 0.82f, 0.35f);
        }

        /// <summary>
        /// Negative numbers use the typographic minus sign, not a hyphen.
        /// </summary>
        static string Num(int v) => v >= 0 ? v.ToString() : "−" + -v;

        // What a card is standing in for this play, shown as a tag off its corner.
        public void SetRankAs(Rank? rank)
        {
            // A Wild card always shows "?" and returns before the hide check. Other cards show the
            // tag only when plain and standing in for a rank other than BaseRank.
            shownRank = rank;
            if (Card.Wild) { ShowRankAs("?"); return; }
            var on = rank is Rank r && Card.IsPlain && r != Card.BaseRank;
            if (rankGo.activeSelf != on) rankGo.SetActive(on);
            if (on) rankText.text = Card.RankLabel(rank.Value);
        }

        void ShowRankAs(string label)
        {
            if (!rankGo.activeSelf) rankGo.SetActive(true);
            rankText.text = label;
        }

        // Rebuilds the effect layers whenever the card's states change.
        void RefreshFx()
        {
            // Runs every frame from Update, but rebuilds only when the bitmask from CardFx.Bits
            // changes. A rebuild also re-shows the "?" on Wild cards.
            int bits = CardFx.Bits(Card);
            if (bits == fxBits) return;
            fxBits = bits;
            if (Card.Wild) ShowRankAs("?");
            CardFx.Build(Card, fxBack, fxFront);
        }

        /// <summary>
        /// Face ranks get names; every other rank prints its enum number.
        /// </summary>
        static string RankName(Rank r) => r switch
        {
            Rank.A => "Ace", Rank.J => "Jack", Rank.Q => "Queen", Rank.K => "King", _ => ((int)r).ToString(),
        };

        // A card's tooltip: its name, then each keyword and extra rule it carries.
        string CardTip()
        {
            // Returns null for every special. Together with JokerTip, which skips temporary and
            // natural specials, those two kinds show no tooltip.
            if (Card == null || Card.IsSpecial) return null; // Jokers keep their own tooltip
            var lines = new List<string>();
            if (Card.IsCurse) lines.Add("<b>" + Card.CurseName(Card.Curse) + "</b>");
            else if (Card.IsNaturalJoker) lines.Add("<b>Natural Joker</b>");
            else lines.Add(Card.Suit == Suit.None ? "<b>" + RankName(Card.BaseRank) + "</b>"
                : $"<b>{RankName(Card.BaseRank)} of {Card.Suit}</b>");
            var keys = Keywords.Of(Card);
            var lent = LentKeywords?.Invoke(Card); // keywords lent by a Kicker
            // Lent keywords go after the card's own ones, with duplicates skipped.
            if (lent != null) foreach (var k in lent) if (!keys.Contains(k)) keys.Add(k);
            // Split with no count set shows 3. Shifted uses the format "+0;-0", so 2 gives "+2",
            // −1 gives "-1" and 0 gives "+0". Contagious shows its count only above 1.
            if (keys.Count > 0) lines.Add(string.Join("  ·  ", keys.Select(k =>
                k switch { "Split" => "Split " + (Card.Split > 0 ? Card.Split : 3),
                    "Shifted" => "Shifted " + Card.ValueShift.ToString("+0;-0"),
                    "Contagious" => Card.ContagiousCopies > 1 ? $"Contagious {Card.ContagiousCopies}" : k,
                    _ => k })));
            if (Card.Clinging && Card.Clung > 0) lines.Add($"Clung {Card.Clung}");
            if (Card.Riders != null) foreach (var r in Card.Riders) lines.Add(r.Text);
            if (Card.Fed > 0) lines.Add($"Fed {Card.Fed}");
            if (Card.Devourer) lines.Add("Endless Appetite: at the End of your Turn it Devours a Card of Rank equal to its Value or 1 more, until it's worth more than every other Card you hold");
            if (Card.Lodestone) lines.Add("<color=#aaaaaa>Paperweight: worth 1 less each time you Draw a Card</color>");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Only the face and back images take raycasts, so toggling them switches pointer events
        /// for the whole card. Turning off clears Hovering and Dragging without calling any
        /// drag-end handler.
        /// </summary>
        public void SetInteractive(bool on)
        {
            Interactive = on;
            faceImg.raycastTarget = backImg.raycastTarget = on;
            if (!on) { Hovering = false; Dragging = false; }
        }

        /// <summary>
        /// Zeroing the velocity stops the spring from overshooting after the jump, and the
        /// transform is set at once instead of on the next Update.
        /// </summary>
        public void SnapScale(float s) { scale.Value = s; scale.Velocity = 0; root.localScale = new Vector3(s, s, 1); }

        // Gold flash over the card.
        public void Flare()
        {
            // Parented to the root, so it moves, rotates and scales with the card but ignores the
            // tilt and wobble. The radial sprite with alpha 0.9 is handed to FxAnim in Fade mode.
            var f = UI.MakeImage("Flare", root, new Vector2(Width + 40, Height + 40), Vector2.zero, new Color(1, 0.85f, 0.4f, 0.9f), 0);
            f.sprite = UI.Radial();
            f.raycastTarget = false;
            f.gameObject.AddComponent<FxAnim>().Init(f, FxAnim.Mode.Fade, 0f, 0.9f, 0.7f, 0f, default);
        }

        /// <summary>
        /// The sign of dir sets the direction of the kick. The wobble spring in Update then pulls
        /// it back toward 0.
        /// </summary>
        public void Nudge(int dir) => wobble.Velocity += 180 * dir; // a quick sideways tremor

        public void Pop(float strength = 1f)
        {
            // Kicks the scale spring upward and the wobble in a random direction. Strength scales
            // both, so 0.5 gives +2 scale velocity and ±80 wobble.
            scale.Velocity += 4f * strength;
            wobble.Velocity += 160f * strength * (UnityEngine.Random.value < 0.5f ? -1 : 1);
        }

        // A Joker's tooltip: its name tinted by rarity, its rules, and any uses left.
        string JokerTip()
        {
            // Covers only non-temporary, non-natural specials; every other card returns null so
            // CardTip can handle it.
            if (Card == null || !Card.IsSpecial || Card.Special.Temporary || Card.Special.Def.IsNatural) return null;
            var joker = Card.Special;
            var def = joker.Def;
            var name = RarityTint(def.Rarity) is Color c ? $"<color=#{ColorUtility.ToHtmlStringRGB(c)}>{def.Name}</color>" : def.Name;
            var tip = $"<b>{name}</b>  <size=13><color=#aaaaaa>{LeastCount.Core.Content.RarityName(def.Rarity)}</color></size>\n{def.Description}";
            if (joker.UsesLeft is int left)
                tip += $"\n<color=#aaaaaa>{left} {(left == 1 ? "use" : "uses")} left</color>";
            if (Card.Fleeting) tip += "\nFleeting";
            // A Kicker copy and a Kicker get different trailing lines. The "Becomes" line needs
            // KickerBecomes to be assigned, and falls back to "a temporary Joker" when it returns
            // null.
            if (joker.KickerSource != null)
                tip += "\n<color=#aaaaaa>A Kicker copy: once used, Kicker goes back to your pile</color>";
            else if (def.Effect == JokerEffect.Kicker && KickerBecomes != null)
                tip += "\n<color=#ffd27f>Becomes " + (KickerBecomes() ?? "a temporary Joker") + "</color>";
            return tip;
        }

        /// <summary>
        /// Only Uncommon and Rare return a colour. Other rarities give null, so the name and the
        /// tooltip border stay untinted.
        /// </summary>
        static Color? RarityTint(Rarity r) => r == Rarity.Uncommon || r == Rarity.Rare ? (Color?)Palette.ForRarity(r) : null;

        // What a drop would match, as a row of text under the card.
        // (Each text carries its match's suit, shown as its own symbol next to it.)
        void RefreshDrags()
        {
            // Five checks a second is plenty, without paying for it every frame of a drag.
            if (Time.unscaledTime < dragCheck) return;
            // Checked at most every 0.2 s of unscaled time, so it still runs while game time is
            // paused. Only a face-up card asks DragPreview.
            dragCheck = Time.unscaledTime + 0.2f;
            var extras = faceUp ? DragPreview?.Invoke(Card) : null;
            // The signature joins each match's text and suit number, so any change in text, suit
            // or order triggers a rebuild.
            var sig = extras == null || extras.Count == 0 ? "" : string.Join(",", extras.Select(e => e.text + (int)e.suit));
            if (sig == dragSig) return;
            dragSig = sig;
            // Destroy is deferred to the end of the frame, so iterating the children while
            // destroying them is fine, and the new pieces are added after.
            foreach (Transform t in dragRow) Destroy(t.gameObject);
            dragRow.gameObject.SetActive(sig.Length > 0);
            if (sig.Length == 0) return;
            // Created first so it draws behind the pieces. Its 10-unit width is a placeholder
            // replaced once the total is known.
            var bg = UI.MakeImage("Bg", dragRow, new Vector2(10, 24), Vector2.zero, new Color(0.07f, 0.1f, 0.2f, 0.9f), 10);
            bg.raycastTarget = false;
            // Each piece keeps its own font, measured first and then laid across the row.
            var pieces = new List<(Text t, float gap)>();
            // Each piece gets its own font before its preferred width is read, so the measurement
            // matches what is drawn.
            void Piece(string s, bool plain, Color col, float gap)
            {
                var t = UI.MakeText("Part", dragRow, s, 17, col, new Vector2(120, 24), Vector2.zero, TextAnchor.MiddleCenter);
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                if (plain) Fonts.ApplyPlain(t); else Fonts.ApplyFace(t, true, false, 17);
                pieces.Add((t, gap));
            }
            Piece("Drags", false, new Color(0.75f, 0.85f, 1f), 0);
            foreach (var e in extras)
            {
                Piece(e.text, false, Color.white, 6);
                if (e.suit != Suit.None)
                    Piece(Card.SuitSymbol(e.suit), true,
                        e.suit == Suit.Hearts || e.suit == Suit.Diamonds ? new Color(1f, 0.5f, 0.5f) : Color.white, 1);
            }
            // The row is centred on 0. With "Drags" 50 wide, a match text 30 wide after a gap of
            // 6, and a suit 12 wide after a gap of 1, the total is 99 and x starts at −49.5. The
            // centres land at −24.5, 21.5 and 43.5, ending at 49.5, and the background becomes 115
            // wide.
            float total = pieces.Sum(p => p.t.preferredWidth + p.gap), x = -total / 2;
            foreach (var (t, gap) in pieces)
            {
                x += gap;
                float w = t.preferredWidth;
                t.rectTransform.anchoredPosition = new Vector2(x + w / 2, 0);
                t.rectTransform.sizeDelta = new Vector2(w + 2, 24);
                x += w;
            }
            bg.rectTransform.sizeDelta = new Vector2(total + 16, 24);
        }

        /// <summary>
        /// tipShown makes sure the shared tooltip is hidden only when this card was the one that
        /// showed it.
        /// </summary>
        void HideTip() { if (!tipShown) return; tipShown = false; Tooltip.Hide(); }
        void OnDisable() => HideTip(); // a dropped or destroyed card mustn't leave its tooltip hanging
        bool tipShown;
        bool draggedSincePress;

        public void OnPointerEnter(PointerEventData e)
        {
            // Tooltips show for face-up cards even when not Interactive. Face-down cards and cards
            // mid-drag show none.
            if (faceUp && !Dragging)
            {
                var joker = JokerTip();
                var tip = joker ?? CardTip();
                // A Joker's tooltip carries its rarity's tint.
                if (tip != null) { Tooltip.Show(tip, root, small: joker == null, border: joker == null ? null : RarityTint(Card.Special.Def.Rarity)); tipShown = true; }
            }
            // The hover flag and the wobble kick apply only to interactive cards.
            if (!Interactive) return;
            Hovering = true;
            wobble.Velocity += 120f * (UnityEngine.Random.value < 0.5f ? -1 : 1); // quick Balatro-style tilt kick
        }

        public void OnPointerExit(PointerEventData e) { Hovering = false; HideTip(); }

        /// <summary>
        /// Reset on each press, so a drag during this press blocks the click that ends it.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { draggedSincePress = false; }

        public void OnPointerClick(PointerEventData e)
        {
            // Returns early for a non-interactive card, or for a press that turned into a drag
            // (recorded here or reported by the event system).
            if (!Interactive || draggedSincePress || e.dragging) return; // something just turned into this gesture
            if (e.button == PointerEventData.InputButton.Right) { table?.DeselectAll(); return; } // cancel from anywhere on a card too
            if (e.button != PointerEventData.InputButton.Left) return;
            // Two fast clicks on a Joker go to the table's double-click handling instead of
            // toggling its selection. A single click keeps doing the toggle.
            if (Clicked == null && e.clickCount >= 2 && Card.IsSpecial && Settings.DoubleClickJokers)
                table?.DoubleClickJoker(this);
            else if (Clicked != null) Clicked(this);   // cards given are chosen, not thrown: nothing toggles
            else table?.ToggleSelect(this);
        }

        /// <summary>
        /// Needs the pointer to map into drag space. grabOffset keeps the grabbed spot under the
        /// pointer, and SetAsLastSibling draws the card above its siblings while held.
        /// </summary>
        public void OnBeginDrag(PointerEventData e)
        {
            if (!Interactive || !Draggable || e.button != PointerEventData.InputButton.Left) return;
            if (!ToDragSpace(e.position, out var p)) return;
            HideTip();
            Dragging = true;
            draggedSincePress = true;
            grabOffset = p - root.anchoredPosition;
            dragPos = root.anchoredPosition;
            root.SetAsLastSibling();
        }

        /// <summary>
        /// Called per pointer move. A drag-space conversion that fails leaves dragPos where it was
        /// for that event.
        /// </summary>
        public void OnDrag(PointerEventData e)
        {
            if (Dragging && ToDragSpace(e.position, out var p))
            {
                dragPos = p - grabOffset;
                if (DragMoved != null) DragMoved(this);
                else table?.OnCardDragged(this);
            }
        }

        /// <summary>
        /// Ignores end events for drags that never started here, such as non-draggable cards or
        /// right-button drags.
        /// </summary>
        public void OnEndDrag(PointerEventData e)
        {
            if (!Dragging) return;
            Dragging = false;
            if (DragEnded != null) DragEnded(this);
            else table?.OnCardDragEnd(this);
        }

        // Pointer positions convert into the space this card is dragged in: DragSpace when set,
        // the table otherwise.
        bool ToDragSpace(Vector2 screen, out Vector2 p)
        {
            // With no table there is no conversion, so dragging cannot start.
            p = default;
            if (table == null) return false;
            return DragSpace != null ? table.ScreenToLocal(DragSpace, screen, out p) : table.ScreenToTable(screen, out p);
        }

        void Update()
        {
            // These run before the deltaTime check, so effects and the drag preview update even
            // when deltaTime is 0.
            RefreshFx();
            RefreshDrags();
            float dt = Time.deltaTime;
            if (dt <= 0) return;

            // Hold freezes everything below, including an animated flip in progress, until it runs
            // out.
            if (Hold > 0) { Hold -= dt * GameSpeed.Value; return; }

            // The card's up direction under TargetRot. At TargetRot 90 it is (−1, 0), so a
            // selected card lifts 34 units to the left.
            var axis = Quaternion.Euler(0, 0, TargetRot) * Vector2.up;
            var target = (Dragging ? dragPos : TargetPos + (Selected ? (Vector2)axis * SelectLift : Vector2.zero));
            var now = root.anchoredPosition;
            float follow = Dragging ? DragFollowSpeed : FollowSpeed * GameSpeed.Value;
            // Exponential smoothing gives the same feel at any frame rate. A dragged card chases
            // dragPos with no select lift.
            var next = Vector2.Lerp(now, target, 1f - Mathf.Exp(-follow * dt));
            // The velocity comes from the movement actually applied this frame and only feeds the
            // sway.
            var vel = (next - now) / dt;
            root.anchoredPosition = next;

            // Lean into the travel: the sway eases back once movement stops.
            float wantSway = Mathf.Clamp(-vel.x * SwayAmount, -MaxSway, MaxSway);
            // At a horizontal speed of 400 the sway target is −10°. When the card stops, the
            // target returns to 0 and the sway eases back.
            sway = Mathf.Lerp(sway, wantSway, 1f - Mathf.Exp(-10f * dt));
            // LerpAngle takes the short way around 360°. While dragging, the card straightens
            // toward 0° instead of TargetRot.
            rot = Mathf.LerpAngle(rot, Dragging ? 0f : TargetRot, 1f - Mathf.Exp(-11f * GameSpeed.Value * dt));
            root.localEulerAngles = new Vector3(0, 0, rot + sway);
            // The wobble spring is always stepped toward 0, so every Pop, Nudge or hover kick dies
            // away as a damped swing on the punch rect.
            wobble.Step(0, 260, 9, dt);
            punch.localEulerAngles = new Vector3(0, 0, wobble.Value);

            // Idle life: a slow circular lean that quiets while hovered.
            float t = Time.time * 1.3f + seed;
            // Hovering cuts the idle lean to a quarter, leaving room for the pointer tilt.
            float lean = IdleTilt * IdleAmount * (Hovering ? 0.25f : 1f);
            var idle = new Vector2(Mathf.Sin(t), Mathf.Cos(t * 0.9f)) * lean;
            // 3D tilt toward the pointer while hovering.
            if (Hovering && !Dragging && table != null && table.ScreenToLocal(root, PointerInput.Position, out var lp))
                idle += new Vector2(Mathf.Clamp(lp.y / 84f, -1, 1) * HoverTilt, -Mathf.Clamp(lp.x / 60f, -1, 1) * HoverTilt);
            // Before this smoothing, the hover tilt maps the pointer's local position over the
            // card's half-height (84) and half-width (60) into ±16°: a pointer at the top edge
            // adds +16° around x.
            tiltNow = Vector2.Lerp(tiltNow, idle, 1f - Mathf.Exp(-12f * dt));
            // The flip's spin: the card turns edge-on, swaps sides halfway, and turns back.
            float flipSpin = 0f;
            if (flip < 1f)
            {
                // flip runs from 0 to 1. The spin is sin(flip·π)·90, so it peaks at 90° (edge-on)
                // at exactly 0.5, which hides the swap of sides at that moment.
                flip = Mathf.Min(1f, flip + dt / GameSpeed.Time(FlipTime));
                flipSpin = Mathf.Sin(flip * Mathf.PI) * 90f;
                if (flip >= 0.5f && showingFace != faceUp) { showingFace = faceUp; ApplySide(); }
            }

            // The flip spin adds to the y tilt, so a flip turns about the card's vertical axis.
            tilt.localEulerAngles = new Vector3(tiltNow.x, tiltNow.y + flipSpin, 0);

            // Dragging takes precedence over hovering: with TargetScale 1, a dragged card aims for
            // 1.16, a hovered one for 1.10, an idle one for 1.
            float want = TargetScale * (Dragging ? DragScale : Hovering ? HoverScale : 1);
            scale.Step(want, 300, 18, dt);
            root.localScale = new Vector3(scale.Value, scale.Value, 1);

            // A larger lift moves the shadow further down, so held cards look higher than hovered
            // or selected ones, and those look higher than resting ones.
            float lift = Dragging ? 24 : Hovering || Selected ? 15 : 7;
            // The shadow drops straight down on screen, whatever the card's rotation.
            var wantShadow = (Vector2)(Quaternion.Euler(0, 0, -(rot + sway)) * new Vector2(0, -lift));
            // The offset is counter-rotated by the root's total rotation, because the shadow
            // inherits that rotation as the root's child. The shadow then stays straight below on
            // screen.
            shadow.anchoredPosition = Vector2.Lerp(shadow.anchoredPosition, wantShadow, 1f - Mathf.Exp(-14f * dt));

            // Re-applied every frame because Selected is a plain field with no setter to call
            // Overlays. The ring follows the same rule as in Overlays.
            glow.enabled = Selected;
            ring.enabled = exchangeableOn && !Selected && showingFace;
        }
    }
}
