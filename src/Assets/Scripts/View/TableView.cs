using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LeastCount.Core;

namespace LeastCount.View
{
    /// <summary>The table: piles, the player's fanned hand, and the four seat panels.</summary>
    public sealed class TableView : MonoBehaviour
    {
        public const float PileScale = 0.85f;
        /// <summary>
        /// The same size as `PileScale`; the discard and gate spots are sized with it.
        /// </summary>
        public const float CornerPileScale = 0.85f;   // the throw pile is as big as the rest again

        /// <summary>
        /// The sort key is stored as 1 for suit and 0 for rank. Each key's direction lives under
        /// its own key.
        /// </summary>
        private const string SortKeyPref = "sort2.by";

        public struct Seat
        {
            public Vector2 Anchor;
            public float Angle;       // direction from the anchor toward the centre
            public float Scale;
            public float Spacing;     // gap between neighbouring cards, before the width cap
            public float MaxWidth;    // the hand never widens past this
            public float FanAngle;    // how steeply the ends lean inward
            public float FanHeight;   // how far the middle cards arc above the ends
        }

        // Seat 0 is the player's own hand; seats 1–4 run from the left side across the top to the right.
        public static readonly Seat[] Seats =
        {
            new Seat { Anchor = new Vector2(0, -392), Angle = 0,    Scale = 1.00f, Spacing = 112, MaxWidth = 780, FanAngle = 10, FanHeight = 26 },
            new Seat { Anchor = new Vector2(-835, 40), Angle = -90, Scale = 0.52f, Spacing = 50,  MaxWidth = 330, FanAngle = 8,  FanHeight = 12 },
            new Seat { Anchor = new Vector2(-300, 430), Angle = 180, Scale = 0.52f, Spacing = 50,  MaxWidth = 330, FanAngle = 8,  FanHeight = 12 },
            new Seat { Anchor = new Vector2(300, 430), Angle = 180, Scale = 0.52f, Spacing = 50,  MaxWidth = 330, FanAngle = 8,  FanHeight = 12 },
            new Seat { Anchor = new Vector2(835, 40), Angle = 90,  Scale = 0.52f, Spacing = 50,  MaxWidth = 330, FanAngle = 8,  FanHeight = 12 },
        };

        /// <summary>
        /// Indexed by seat like `Seats`. Entry 0 is unused because the player has no seat panel.
        /// </summary>
        private static readonly Vector2[] PanelPositions =
        {
            Vector2.zero,
            new Vector2(-835, -205),
            new Vector2(-300, 305),
            new Vector2(300, 305),
            new Vector2(835, -205),
        };

        // Parked on the same baseline as the other throw spots (0/15).
        public static readonly Vector2 DrawPos = new Vector2(-185, 15);
        public static readonly Vector2 DiscardPos = new Vector2(10, 15);
        public static readonly Vector2 GatePos = new Vector2(215, 15);
        public static readonly Vector2 JokerPilePos = new Vector2(850, -440);

        private GameController controller;
        private Camera cam;
        private RectTransform pileLayer;
        private RectTransform cardLayer;
        private RectTransform panelLayer;
        /// <summary>Everything that is just the table — mat, piles, seats, money, HP — and nothing of
        /// a menu that happens to be drawn on top of it. Hidden and shown as a whole, so a pop-up,
        /// which is a sibling of this, is never swept up in either.</summary>
        private RectTransform tableBits;
        private Game game;
        private bool reveal;
        private UnityEngine.UI.Text drawCount;
        private UnityEngine.UI.Text gateLabel;
        private UnityEngine.UI.Text featured;
        public RectTransform Root { get; private set; }

        public readonly List<Card> PlayerOrder = new List<Card>();
        private readonly Dictionary<string, CardView> views = new Dictionary<string, CardView>();
        private readonly SeatPanel[] panels = new SeatPanel[5];
        private int activeSeat = -1;
        private readonly HashSet<string> lastHand = new HashSet<string>();
        private readonly HashSet<string> lastDiscard = new HashSet<string>();
        private readonly Dictionary<string, float> raisedUntil = new Dictionary<string, float>();
        private readonly List<CardView> leaving = new List<CardView>();
        private readonly Dictionary<string, float> asideAt = new Dictionary<string, float>();

        /// <summary>How the player's hand is ordered.</summary>
        public enum SortMode { Ascending, Descending, Manual }
        public enum SortKey { Rank, Suit }

        public SortMode Sort { get; private set; }
        public SortKey SortBy { get; private set; }

        // The choice persists in PlayerPrefs: the key, and a direction for each key. The key
        // defaults to rank.
        private void LoadSort()
        {
            // Any stored value other than 1 reads as rank.
            SortBy = PlayerPrefs.GetInt(SortKeyPref, 0) == 1 ? SortKey.Suit : SortKey.Rank;
            bool desc = PlayerPrefs.GetInt(
                SortBy == SortKey.Suit ? "sort2.suit.desc" : "sort2.rank.desc", 0) == 1;
            Sort = desc ? SortMode.Descending : SortMode.Ascending;
        }

        public void PulseCard(string id)
        {
            // A destroyed view still compares equal to null, hence the second check.
            if (views.TryGetValue(id, out var v) && v != null) { v.Pop(2.2f); v.Flare(); }
        }

        public void Init(GameController controller, RectTransform root, Camera cam)
        {
            this.controller = controller;
            this.cam = cam;
            Root = root;
            LoadSort();
            // Piles and seat panels live under `tableBits`, but `cardLayer` hangs off the root.
            // Hiding the table therefore leaves cards alone, and cards, made last, draw above
            // piles and panels.
            tableBits = UI.MakeStretch("TableBits", root);
            pileLayer = UI.MakeStretch("Piles", tableBits);
            panelLayer = UI.MakeStretch("Seats", tableBits);
            cardLayer = UI.MakeStretch("Cards", root);

            BuildPiles();
            for (int i = 1; i < panels.Length; i++)
            {
                panels[i] = new SeatPanel(panelLayer, PanelPositions[i]);
                UiAnchors.Tag(panels[i].Rect, UiAnchors.Seat(i));
            }
            // The table stays hidden until `BeginRound`.
            SetVisible(false);
        }

        private void BuildPiles()
        {
            UI.MakeImage("Mat", pileLayer, new Vector2(640, 250), new Vector2(15, 15), new Color(0, 0, 0, 0.18f), 28);

            Vector2 small = new Vector2(CardView.Width, CardView.Height);

            // The deck out, face down: overlapping backs, with a slight stepped offset.
            var drawParent = UI.MakeRect("DrawPile", pileLayer, small, DrawPos);
            for (int i = 0; i < 4; i++)
            {
                // The four backs step from (4.5, 7.5) down to (0, 0). First-sibling insertion puts
                // each later back behind, so the top back is the most offset.
                var r = UI.MakeRect("Stack", drawParent, small, new Vector2(-i * 1.5f, -i * 2.5f) + new Vector2(4.5f, 7.5f));
                r.SetAsFirstSibling();
                CardView.BuildBack(r);
            }

            // The whole deck can be read — nothing about it is hidden from the player.
            ClickArea.Create(drawParent, small + new Vector2(16f, 16f), Vector2.zero, Color.white,
                () => controller.ViewDeck());

            // Hover wobble on the draw pile.
            HoverWobble.Add(drawParent, 0.85f);

            UiAnchors.Tag(drawParent, "pile.draw");
            // Empty rects, tagged so other code can find the discard and gate spots.
            UiAnchors.Tag(UI.MakeRect("DiscardSpot", pileLayer, small * CornerPileScale, DiscardPos), "pile.discard");
            UiAnchors.Tag(UI.MakeRect("GateSpot", pileLayer, small * CornerPileScale, GatePos), "pile.gate");

            drawCount = UI.MakeText("DrawLabel", pileLayer, "", 20, new Color(1, 1, 1, .7f),
                new Vector2(200, 30), DrawPos + new Vector2(0, -100), TextAnchor.MiddleCenter, FontStyle.Bold);
            UI.MakeText("DiscardLabel", pileLayer, "Discard", 20, new Color(1, 1, 1, .7f),
                new Vector2(200, 30), DiscardPos + new Vector2(0, -100), TextAnchor.MiddleCenter, FontStyle.Bold);
            gateLabel = UI.MakeText("GateLabel", pileLayer, "Gate Rank", 20, Palette.Gold,
                new Vector2(200, 30), GatePos + new Vector2(0, -100), TextAnchor.MiddleCenter, FontStyle.Bold);

            featured = UI.MakeText("Featured", pileLayer, "", 16, Palette.Gold,
                new Vector2(300, 24), new Vector2(15, -120), TextAnchor.MiddleCenter, FontStyle.Normal);

            // The discard pile can be read too.
            ClickArea.Create(pileLayer, new Vector2(150, 180), DiscardPos, Color.white,
                () => controller.ViewDiscard());
        }

        public void SetVisible(bool on) => tableBits.gameObject.SetActive(on);

        // Waits until the card really has been dealt away, then ghosts it with a pop.
        private System.Collections.IEnumerator GhostLater(CardView v, string id)
        {
            while (v != null && asideAt.TryGetValue(id, out float at) && Time.time < at) yield return null;
            if (v == null) yield break;
            v.SetGhost(true);
            v.Pop(0.8f);
        }

        public RectTransform CardRect(Card c)
        {
            if (c != null && views.TryGetValue(c.Id, out var v) && v != null) return (RectTransform)v.transform;
            return null;
        }

        public void Clear()
        {
            // `StopAllCoroutines` below ends `GhostLater`, `ReturnJoker` and `FadeAway`, so
            // leaving cards must be destroyed here or they would stay on screen.
            foreach (var v in views.Values) Destroy(v.gameObject);
            views.Clear();
            PlayerOrder.Clear();
            lastHand.Clear();
            lastDiscard.Clear();
            raisedUntil.Clear();
            StopAllCoroutines();
            foreach (var c in leaving) if (c != null) Destroy(c.gameObject);
            leaving.Clear();
            activeSeat = -1;
        }

        public void BeginRound(Game g)
        {
            // Clearing first means every card is created afresh at its pile, so the deal animates
            // from there.
            Clear();
            SetVisible(true);
            Sync(g, revealAll: false, deal: true);
        }

        public void Sync(Game g, bool revealAll = false, bool deal = false)
        {
            game = g;
            reveal = revealAll;
            RoundState r = g.R;
            // `game` is still stored, so `Resync` and the draw count see it even when no round is
            // running.
            if (r == null) return;

            var alive = new HashSet<string>();
            var order = new List<CardView>();
            // True when a discard appeared since the last pass. Cards newly in a hand then wait
            // `DrawAfterDiscard` so the draw follows the throw.
            bool dropping = !deal && r.DiscardPile.Any(c => !lastDiscard.Contains(c.Id));
            // The cards laid out in the seats during this pass.
            var inHand = new HashSet<string>();

            // The gate card lies face up and out to one side — it belongs to no player. It springs
            // up off the deck once when the round is dealt, and changes rank in place from then on.
            CardView gate = GetOrCreate(r.GateCard, deal ? DrawPos : GatePos, spawnFaceUp: !deal);
            Place(gate, GatePos, 8f, 0.72f, 0.5f);
            gate.SetFaceUp(true);
            // The override is cleared when the gate rank equals the card's own rank, and otherwise
            // shows the gate rank.
            gate.SetRankAs(r.GateRank == r.GateCard.Rank ? null as Rank? : r.GateRank);
            // Clicking it just pops it.
            Showpiece(gate, c => c.Pop(0.8f));
            if (deal) gate.Hold = 0.1f;
            alive.Add(gate.Card.Id);
            order.Add(gate);

            // The discard pile is spread across the throw spot — the top card plus a few beneath it.
            for (int i = Mathf.Max(0, r.DiscardPile.Count - VisibleDiscards); i < r.DiscardPile.Count; i++)
            {
                Card c = r.DiscardPile[i];
                CardView v = GetOrCreate(c, DrawPos, false);
                int h = Hash.Stable(c.Id);
                // For a non-negative hash, x is off by -8..8 and y by -6..6. The rotation below is
                // -12..12 degrees; 221 is 17 × 13, so it uses bits the offsets did not.
                Vector2 jitter = new Vector2(h % 17 - 8, (h / 17) % 13 - 6);   // a few px, the same every time
                Place(v, DiscardPos + jitter, (h / 221) % 25 - 12, 0.85f, 0.3f);
                v.SetFaceUp(true);
                v.Selected = false;
                // Only the top discard is clickable, and it opens the discard viewer.
                if (i == r.DiscardPile.Count - 1) Showpiece(v, _ => controller.ViewDiscard());
                else { v.Clicked = null; v.SetInteractive(false); }
                v.SetSleeping(0);
                v.SetBound(false);
                v.SetHaunted(false);
                v.SetRankAs(c.Rank);
                v.SetValueShown(c.Value);
                v.SetExchangeable(false);
                if (deal) v.Hold = 1.4f;
                else if (!lastDiscard.Contains(c.Id)) raisedUntil[c.Id] = Time.time + GameSpeed.Time(1.1f);

                alive.Add(c.Id);
                order.Add(v);
            }

            // The top card of the Marble drawing deck, face up, at rest and not clickable.
            Card marble = g.MarbleTop;
            // Not shown during the deal, so it does not compete with the deal animation.
            if (marble != null && !deal)
            {
                CardView v = GetOrCreate(marble, DrawPos, false);
                // The card rests on the stack of backs, nudged up-right by the pile scale.
                Place(v, DrawPos + new Vector2(4f, 6f) * PileScale, 0, PileScale, 0.2f);
                v.SetFaceUp(true);
                v.Selected = false;
                v.Clicked = null;
                v.SetInteractive(false);
                v.SetSleeping(0);
                v.SetBound(false);
                v.SetHaunted(false);
                v.SetRankAs(null);
                v.SetValueShown(marble.Value);
                v.SetExchangeable(false);
                alive.Add(marble.Id);
                order.Add(v);
            }

            // Keep the layout order current: drop cards that left the hand and append newly drawn ones.
            List<Card> hand = r.Players[0].Hand;
            // Manual order survives: cards that left are removed and new ones appended at the end.
            // `ApplySort` then reorders unless the mode is manual.
            PlayerOrder.RemoveAll(c => !hand.Contains(c));
            foreach (Card c in hand) if (!PlayerOrder.Contains(c)) PlayerOrder.Add(c);
            ApplySort();

            for (int s = 0; s < r.Players.Count; s++)
            {
                // With 5 players, s = 0..4 gives seats 1, 2, 3, 4, 0. The player's hand is laid
                // last and so sits on top in draw order.
                int seat = (s + 1) % r.Players.Count;   // 0 is the player; 1–4 map to panels 1–4
                Player p = r.Players[seat];
                // The player's fan is `PlayerOrder`, then phased cards, then set-aside cards.
                // `OnCardDragged` counts slots the same way and must stay in step.
                List<Card> dealt = (seat == 0 ? PlayerOrder.Concat(g.PhasedCards) : p.Hand)
                    .Concat(g.SetAsideOf(p)).ToList();
                Seat ss = Seats[seat];
                bool own = seat == 0;

                for (int j = 0; j < dealt.Count; j++)
                {
                    Card c = dealt[j];
                    // The spawn point only matters for a new view: specials fly in from the joker
                    // pile, everything else from the draw pile.
                    CardView v = GetOrCreate(c, c.IsSpecial ? JokerPilePos : DrawPos, false);

                    SlotPose(ss, j, dealt.Count, out Vector2 pos, out float rot);
                    Place(v, pos, rot, ss.Scale, own ? 1f : 0.6f);
                    // A card in a hand is no longer raised above the pack.
                    raisedUntil.Remove(c.Id);
                    v.SetFaceUp(own || revealAll);
                    v.Clicked = null;
                    v.Draggable = true;
                    v.SetInteractive(own && !revealAll);
                    v.SetSleeping(own ? g.SleepTurnsLeft(c) : 0);
                    v.SetBound(own && !revealAll && g.IsBound(c));
                    v.SetHaunted(own && c.Haunted);
                    // Only the player's own cards show rank and value after the game's effects;
                    // other seats show the printed ones.
                    v.SetRankAs(own ? g.EffectiveRank(c.Rank) : c.Rank);
                    if (own) v.SetValueShown(g.EffectiveValue(c), g.EffectiveLow(c));
                    else v.SetValueShown(c.Value);

                    // Set aside for the rest of the hand: placed already, and ghosted once its deal
                    // time has passed so it reads as dealt rather than vanishing.
                    bool aside = g.SetAside.Contains(c);
                    if (aside && deal)
                    {
                        // The deadline is the card's deal hold plus 0.6 s. For 5 players, j = 2
                        // and seat 3 give 0.15 + 13 × 0.035 = 0.605 s, so the ghost comes at 1.205
                        // s of game time.
                        asideAt[c.Id] = Time.time + GameSpeed.Time(0.15f + (j * r.Players.Count + seat) * 0.035f + 0.6f);
                        StartCoroutine(GhostLater(v, c.Id));
                    }
                    // Phased cards of the player are always faded. A set-aside card is faded only
                    // once its deal deadline has passed.
                    bool faded = (own && g.PhasedCards.Contains(c)) || (aside && !(asideAt.TryGetValue(c.Id, out float ga) && Time.time < ga));
                    v.SetGhost(faded);
                    // Faded and set-aside cards can never be picked, dragged or shown as sleeping.
                    if (faded || aside) { v.SetInteractive(false); v.Draggable = false; v.Selected = false; v.SetSleeping(0); }
                    v.SetExchangeable(own && !faded && c.Exchangeable && g.IsPlayerTurn);

                    if (!own) v.Selected = false;
                    // Cards are dealt round-robin in order j × players + seat. The player's first
                    // card leaves at 0.15 s and each following one 0.035 s later.
                    if (deal) v.Hold = 0.15f + (j * r.Players.Count + seat) * 0.035f;
                    else if (dropping && !lastHand.Contains(c.Id)) v.Hold = Mathf.Max(v.Hold, DrawAfterDiscard);

                    inHand.Add(c.Id);
                    alive.Add(c.Id);
                    order.Add(v);
                }
            }

            // Drop cards nobody holds any more: a temporary joker fades away, a player's joker goes
            // back to its pile, and anything else is destroyed.
            foreach (string id in views.Keys.Where(id => !alive.Contains(id)).ToList())
            {
                CardView gone = views[id];
                views.Remove(id);
                raisedUntil.Remove(id);
                // Only cards that sat in a hand on the last pass get an exit animation, and never
                // during a deal. Temporary jokers are checked first so they fade rather than
                // return.
                if (!deal && gone.Card.IsSpecial && gone.Card.Special.Temporary && lastHand.Contains(id))
                    StartCoroutine(FadeAway(gone));
                else if (!deal && gone.Card.IsSpecial && lastHand.Contains(id))   // a player's joker going back, flipping first
                    StartCoroutine(ReturnJoker(gone));
                else
                    Destroy(gone.gameObject);
            }

            // Draw order: cards laid in seat order, gate card behind everything.
            for (int i = 0; i < order.Count; i++)
                order[i].transform.SetSiblingIndex(i);
            // Anything that just came off the draw pile is on top of the pack — and stays there for as
            // long as it's on its way down.
            foreach (CardView v in order)
                if (raisedUntil.TryGetValue(v.Card.Id, out float raised) && raised > Time.time)
                    v.transform.SetAsLastSibling();
            foreach (CardView c in leaving) if (c != null) c.transform.SetAsLastSibling();   // a leaving joker sits on top while it flips
            // Applied last so nothing raised above can cover the card under the pointer.
            foreach (CardView v in order) if (v.Dragging) v.transform.SetAsLastSibling();   // a dragged card is never behind anything

            // These snapshots are what the next pass compares against to spot new draws and
            // discards.
            lastHand.Clear();
            lastHand.UnionWith(inHand);
            lastDiscard.Clear();
            lastDiscard.UnionWith(r.DiscardPile.Select(c => c.Id));
            drawCount.text = $"Draw  {ShownDrawCount()}";
            gateLabel.text = "Gate Rank  " + Card.RankLabel(r.GateRank);

            var notes = new List<string>();
            if (g.FeaturedRank is Rank f) notes.Add("Dedication: Discard " + Card.RankLabel(f) + " for $5");
            if (g.TrumpSuit is Suit t) notes.Add("Trumps " + Card.SuitSymbol(t));
            featured.text = string.Join("  ·  ", notes);

            RefreshPanels();
        }

        private void Update()
        {
            // A card in flight stays counted: it reads as still on the pile until it lands on the hand.
            if (game?.R != null && tableBits.gameObject.activeSelf) drawCount.text = $"Draw  {ShownDrawCount()}";
        }

        public int ShownDrawCount()
        {
            RoundState r = game?.R;
            if (r == null) return 0;
            // A card still travelling from the pile to a hand is counted as if it were still on the pile.
            int inFlight = 0;
            foreach (CardView v in views.Values)
                if (v.Origin == SpawnPile.Draw && v.Hold > 0f && !r.DrawPile.Contains(v.Card)) inFlight++;
            return r.DrawPile.Count + inFlight;
        }

        /// <summary>Correction to the Jokers pile's shown count: jokers still waiting to leave the pile
        /// are counted as on it, and a joker leaving the table that the round already counts as back in
        /// the pile is taken off again.</summary>
        public int JokerPileAdjust()
        {
            if (game?.R == null) return 0;
            int n = 0;
            // Jokers still holding before leaving the joker pile count as on it.
            foreach (CardView v in views.Values) if (v.Origin == SpawnPile.Jokers && v.Hold > 0f) n++;
            if (leaving.Count > 0)
            {
                // A leaving joker that the round already lists as back in the pile would be
                // counted twice, so it is taken off.
                var counted = new HashSet<Joker>(game.JokersStillInPile);
                foreach (CardView lv in leaving)
                    if (lv != null && lv.Card.Special != null && counted.Contains(lv.Card.Special)) n--;
            }
            return n;
        }

        /// <summary>Re-lays the table as it stood at the last ``Sync``, without dealing anything new.</summary>
        public void Resync() { if (game != null) Sync(game, reveal, deal: false); }

        private const float DrawAfterDiscard = 0.32f;
        private const int VisibleDiscards = 6;   // how many discards sit in the spread on the throw spot

        // A player's joker going back: it lies face up on the throw spot a moment, then flips face
        // down as it heads for the joker pile.
        private System.Collections.IEnumerator ReturnJoker(CardView v)
        {
            // While in `leaving`, `Sync` keeps the joker on top and `JokerPileAdjust` sees it.
            leaving.Add(v);
            v.Selected = false;
            v.Draggable = false;
            v.SetInteractive(false);
            v.SetSleeping(0);
            v.SetExchangeable(false);
            v.transform.SetAsLastSibling();
            // Back on the throw spot, spread like the rest of them.
            int h = Hash.Stable(v.Card.Id);
            // Uses the same jitter as the discard spread, so the joker lands where a discard of
            // that id would.
            Place(v, DiscardPos + new Vector2(h % 17 - 8, (h / 17) % 13 - 6), (h / 221) % 25 - 12, 0.85f, 0.3f);
            v.SetFaceUp(true);
            v.Pop(0.8f);
            // Scaled time, so the wait stops while the game is paused.
            yield return new WaitForSeconds(GameSpeed.Time(0.85f));
            if (v == null) yield break;
            v.SetFaceUp(false);
            Place(v, JokerPilePos, 0, 0.85f, 0f);   // flips as it heads back to its pile
            yield return new WaitForSeconds(GameSpeed.Time(0.75f));
            // Removed before destroying, so `leaving` never holds this card after it is gone.
            leaving.Remove(v);
            if (v != null) Destroy(v.gameObject);
        }

        // A temporary joker leaving the table once its round is done: it lifts and fades away.
        private System.Collections.IEnumerator FadeAway(CardView v)
        {
            leaving.Add(v);
            v.Selected = false;
            v.Draggable = false;
            v.SetInteractive(false);
            v.TargetPos = v.Position + new Vector2(0f, 70f);
            v.TargetScale = v.TargetScale * 1.1f;
            CanvasGroup group = v.GetComponent<CanvasGroup>();
            if (group == null) group = v.gameObject.AddComponent<CanvasGroup>();
            float start = group.alpha;
            // `t` runs 0 to 1 over 0.5 s of game time. The loop stops early if the view is
            // destroyed, and the fade freezes while paused.
            for (float t = 0; t < 1f && v != null; t += Time.deltaTime / GameSpeed.Time(0.5f))
            {
                group.alpha = start * (1f - t);
                yield return null;
            }
            leaving.Remove(v);
            if (v != null) Destroy(v.gameObject);
        }

        // Makes a pile card clickable but never draggable.
        private static void Showpiece(CardView v, System.Action<CardView> onClick)
        {
            v.Draggable = false;                       // a pile card is never dragged
            v.Clicked = onClick;
            v.SetInteractive(true);
        }

        /// <summary>True once every card in the player's hand has settled on its fan position.</summary>
        public bool HandSettled()
        {
            foreach (Card c in PlayerOrder)
                if (views.TryGetValue(c.Id, out CardView v) && !v.Dragging && (v.Hold > 0f || (v.Position - v.TargetPos).magnitude > 45f))
                    return false;
            return true;
        }

        private CardView GetOrCreate(Card card, Vector2 spawnAt, bool spawnFaceUp)
        {
            // An existing view is returned as is; the spawn point and face are ignored.
            if (views.TryGetValue(card.Id, out CardView v)) return v;
            v = CardView.Create(card, this, cardLayer, spawnAt, spawnFaceUp);
            v.SnapScale(PileScale);
            // The origin comes from the spawn point alone: draw pile, joker pile, or otherwise
            // discard. The pile counts read it.
            v.Origin = spawnAt == DrawPos ? SpawnPile.Draw : spawnAt == JokerPilePos ? SpawnPile.Jokers : SpawnPile.Discard;
            views[card.Id] = v;
            return v;
        }

        private static void Place(CardView v, Vector2 pos, float rotation, float scale, float idle)
        {
            v.TargetPos = pos;
            v.TargetRot = rotation;
            v.TargetScale = scale;
            v.IdleAmount = idle;
        }

        /// <summary>The pose a card at slot i of n would have in a player's fan — used both to lay
        /// the hand out and to find the nearest slot while it is being dragged.</summary>
        public static void SlotPose(Seat seat, int i, int n, out Vector2 pos, out float rotation)
        {
            // Gaps shrink so the fan never exceeds `MaxWidth`. Player seat, n = 8: min(112, 780 /
            // 7) ≈ 111.4. A single card sits on the anchor.
            float spacing = n > 1 ? Mathf.Min(seat.Spacing, seat.MaxWidth / (n - 1)) : 0f;
            float offset = (i - (n - 1) / 2f) * spacing;
            float t = n > 1 ? i / (float)(n - 1) * 2f - 1f : 0f;              // -1 .. +1 across the fan
            // The arc and lean grow with hand size: n = 1 gives none, n = 4 gives half, and n = 7
            // or more gives all.
            float f = Mathf.Clamp01((n - 1) / 6f);                            // arc built up as the hand fills
            float arc = -t * t * seat.FanHeight * f;                          // higher in the middle
            float lean = -t * seat.FanAngle * f;                              // outer cards slanted inward
            // Rotating by the seat angle turns the fan for the side and top seats.
            pos = seat.Anchor + (Vector2)(Quaternion.Euler(0, 0, seat.Angle) * new Vector2(offset, arc));
            rotation = seat.Angle + lean;
        }

        public void SetActiveSeat(int seat)
        {
            activeSeat = seat;
            RefreshPanels();
        }

        public void RefreshHp() => RefreshPanels();

        private void RefreshPanels()
        {
            if (game?.R == null) return;
            RoundState r = game.R;
            // Seat panels start at 1, and the bound also covers a round with fewer than five
            // players.
            for (int i = 1; i < panels.Length && i < r.Players.Count; i++)
            {
                Player p = r.Players[i];
                // Tracked before the panel reads HP, so a round-end change starts its hold before
                // it would be shown.
                HpHold.Track(game);
                panels[i].Set(p, i, p.Hand.Count, i == r.DealerIndex, i == activeSeat,
                    reveal ? (int?)Rules.HandSum(p.Hand) : null);
            }
        }

        public void PopDiscardTop()
        {
            Card top = game?.R?.TopDiscard;
            if (top != null && views.TryGetValue(top.Id, out CardView v)) v.Pop(1.2f);
        }

        // Selection ---------------------------------------------------------

        public List<Card> SelectedCards() => PlayerOrder.Where(c => views.TryGetValue(c.Id, out var v) && v.Selected).ToList();

        public void ToggleSelect(CardView v)
        {
            bool was = v.Selected;
            // A joker is never selected together with other cards: picking one clears the rest.
            if (!was)
            {
                var current = SelectedCards();
                // A joker clears every other pick, and picking a plain card clears a joker that
                // was picked.
                if (v.Card.IsSpecial || current.Any(c => c.IsSpecial))
                    foreach (Card c in current) views[c.Id].Selected = false;
            }
            v.Selected = !was;
            v.Pop(0.8f);
            Resync();
            controller.OnSelectionChanged();
        }

        /// <summary>The given cards in the order they sit in the player's hand, when all of them are
        /// in it; otherwise as they came.</summary>
        public List<Card> InHandOrder(IEnumerable<Card> cards)
        {
            var ordered = cards.ToList();
            // Fewer than two cards, or any card not in the hand, come back in the order given.
            if (ordered.Count < 2 || !ordered.All(c => PlayerOrder.Contains(c))) return ordered;
            return ordered.OrderBy(c => PlayerOrder.IndexOf(c)).ToList();
        }

        /// <summary>A double click selects the joker if it isn't already and uses it at once.</summary>
        public void DoubleClickJoker(CardView v)
        {
            if (!v.Selected) ToggleSelect(v);
            controller.UseJoker(DrawChoice.None);
        }

        public void SetSelected(IEnumerable<Card> cards)
        {
            var set = new HashSet<Card>(cards);
            foreach (Card c in PlayerOrder)
                if (views.TryGetValue(c.Id, out CardView v)) v.Selected = set.Contains(c);
            Resync();
            controller.OnSelectionChanged();
        }

        public void DeselectAll()
        {
            foreach (Card c in PlayerOrder)
                if (views.TryGetValue(c.Id, out CardView v)) v.Selected = false;
            Resync();
            controller.OnSelectionChanged();
        }

        // Reordering ---------------------------------------------------------

        // While a card is dragged it takes the slot nearest the pointer; this switches the hand to
        // manual order.
        public void OnCardDragged(CardView v)
        {
            int from = PlayerOrder.IndexOf(v.Card);
            if (from < 0 || game == null) return;

            int n = PlayerOrder.Count;
            // Slot poses use the full fan count so they match `Sync`. Only the first n slots are
            // candidates, because phased and set-aside cards follow the hand.
            int laid = n + game.PhasedCards.Count + game.SetAsideOf(game.R.Players[0]).Count();   // the fan also holds phased and set-aside cards
            int target = from;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                SlotPose(Seats[0], i, laid, out Vector2 pos, out _);
                // Only horizontal distance counts, and the first slot found wins ties.
                float d = Mathf.Abs(pos.x - v.DragPosition.x);
                if (d < best) { best = d; target = i; }
            }
            if (target == from) return;

            PlayerOrder.RemoveAt(from);
            PlayerOrder.Insert(target, v.Card);
            // The first real move switches to manual order, and the controller is told once.
            if (Sort != SortMode.Manual) { Sort = SortMode.Manual; controller.OnSortChanged(); }

            // Everyone in between slides one slot the other way, so the move reads as a shuffle
            // down the fan rather than the card teleporting past them.
            int shift = target > from ? -1 : 1;
            // Covers every slot from `from` to `target` inclusive; the dragged card itself is
            // skipped.
            for (int i = Mathf.Min(from, target); i <= Mathf.Max(from, target); i++)
            {
                Card c = PlayerOrder[i];
                if (c != v.Card && views.TryGetValue(c.Id, out CardView o)) o.Nudge(shift);
            }
            Resync();
        }

        // For a card dropped back without being moved: snap back to its own slot.
        public void OnCardDragEnd(CardView v) => Resync();

        /// <summary>Order the hand by the given rule. Choosing the rule already in force flips its
        /// direction — each key remembers its own — and choosing a different key just uses that
        /// key's own remembered direction. The key and each direction all persist in PlayerPrefs.</summary>
        public void SortHandBy(SortKey key)
        {
            string pref = key == SortKey.Suit ? "sort2.suit.desc" : "sort2.rank.desc";
            bool desc = PlayerPrefs.GetInt(pref, 0) == 1;
            // The same key flips direction, unless the hand is in manual order. In that case the
            // first press restores the stored direction.
            if (Sort != SortMode.Manual && SortBy == key) desc = !desc;
            SortBy = key;
            Sort = desc ? SortMode.Descending : SortMode.Ascending;
            PlayerPrefs.SetInt(pref, desc ? 1 : 0);
            PlayerPrefs.SetInt(SortKeyPref, key == SortKey.Suit ? 1 : 0);
            // Written out now, so the choice survives a crash.
            PlayerPrefs.Save();
            foreach (Card c in PlayerOrder)
                if (views.TryGetValue(c.Id, out CardView v)) v.Pop(0.4f);
            Resync();
        }

        // Suit group order for the suit sort: hearts, clubs, diamonds, then spades and anything else.
        internal static int SuitSortGroup(Suit s) => s switch
        {
            Suit.Clubs => 1,
            Suit.Hearts => 0,
            Suit.Diamonds => 2,
            _ => 3,
        };

        // Special cards first, then natural jokers, plain cards, and curses last.
        internal static int KindGroup(Card c) => c.IsSpecial ? 0 : (c.IsNaturalJoker ? 1 : (c.IsCurse ? 3 : 2));

        // Suit tie-break for the rank sort: spades, diamonds, clubs, hearts, then anything else.
        internal static int RankSortSuitGroup(Suit s) => s switch
        {
            Suit.Spades => 0,
            Suit.Clubs => 2,
            Suit.Hearts => 3,
            Suit.Diamonds => 1,
            _ => 4,
        };

        private void ApplySort()
        {
            // Manual order is never touched, and a hand of 0 or 1 cards has nothing to sort.
            if (Sort == SortMode.Manual || PlayerOrder.Count < 2) return;
            bool desc = Sort == SortMode.Descending;
            if (SortBy == SortKey.Suit)
            {
                // Suit groups in the chosen direction; within a group by rank, then value, ascending.
                var bySuit = PlayerOrder
                    .OrderBy(c => c.IsSpecial ? 0 : (c.IsNaturalJoker ? 1 : (c.IsCurse ? 3 : 2)))
                    // a special card (curse or joker, if any) is listed apart, whatever its own suit
                    .ThenBy(c => c.IsPlain ? (desc ? -SuitSortGroup(c.Suit) : SuitSortGroup(c.Suit)) : 0)
                    .ThenBy(rank)
                    .ThenBy(c => c.Value)
                    .ThenBy(c => c.Id)
                    .ToList();
                PlayerOrder.Clear();
                PlayerOrder.AddRange(bySuit);
                return;
            }
            int rank(Card c) => c.IsPlain ? (int)game.EffectiveRank(c.Rank) : 0;
            // Descending negates the kind group as well, so curses lead and specials trail.
            int v(int x) => desc ? -x : x;
            var ordered = PlayerOrder
                .OrderBy(c => v(KindGroup(c)))
                .ThenBy(c => c.IsPlain ? v(game.EffectiveValue(c)) : 0)
                .ThenBy(c => c.IsPlain ? v((int)game.EffectiveRank(c.Rank)) : 0)
                .ThenBy(c => c.IsPlain ? RankSortSuitGroup(c.Suit) : 0)
                .ThenBy(c => c.Id)
                .ToList();
            PlayerOrder.Clear();
            PlayerOrder.AddRange(ordered);
        }

        // Card coordinates are in the TableView root's space.
        public bool ScreenToTable(Vector2 screen, out Vector2 local)
            => RectTransformUtility.ScreenPointToLocalPointInRectangle(Root, screen, cam, out local);

        /// <summary>
        /// The camera may be null for a screen-space overlay canvas, which `RectTransformUtility`
        /// accepts.
        /// </summary>
        public bool ScreenToLocal(RectTransform rt, Vector2 screen, out Vector2 local)
            => RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, cam, out local);
    }
}
