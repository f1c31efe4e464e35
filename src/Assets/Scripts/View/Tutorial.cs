/*
 * Runs a scripted tutorial over a live game as one linear list of steps with a cursor. The steps
 * are built once, and their closures capture this run, so targets and conditions read the game's
 * state when they are checked rather than when they were built. Update is polled: a hidden step
 * waits for its When gate, then shows through the overlay. A shown step ends on a Next click or on
 * its Done predicate; the run then moves on and tries the following step at once. Allows and
 * PickOnlyNow let the controller test the player's input against the current step, and AutoStep
 * plays that input itself for a test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View
{
    /// <summary>
    /// The guided first run. One step list, one cursor: a step appears when its condition is met,
    /// and the next one follows once it is done. A step waiting on a bot's Turn or a round's end
    /// says so rather than pointing at nothing.
    /// </summary>
    public sealed class TutorialRun
    {
        private readonly Game game;
        private readonly GameController ctrl;
        private readonly TableView table;
        private readonly TutorialOverlay overlay;
        /// <summary>
        /// The caller's signal that it is waiting for the player's action. YourTurn requires it as
        /// well as the right round and turn, so a turn-gated step also waits for the prompt.
        /// </summary>
        private readonly Func<bool> awaitingInput;
        private readonly Action refreshControls;
        private readonly Action finish;
        /// <summary>
        /// Built by Script in the constructor and never changed afterwards, so step order is fixed
        /// for the whole run.
        /// </summary>
        private readonly List<Step> steps;
        /// <summary>
        /// Cursor into steps. It equals steps.Count once the run is over, which makes Current null
        /// and Update do nothing.
        /// </summary>
        private int index;
        /// <summary>
        /// Tells the two phases of the current step apart: false while it waits for its When gate,
        /// true while its note is up and it waits for Next or Done.
        /// </summary>
        private bool showing;
        /// <summary>
        /// Set by the overlay's Next callback or by AutoStep. It is cleared each time a step is
        /// shown, so a click left over from the previous note cannot end the new one.
        /// </summary>
        private bool nextClicked;

        /// <summary>The width of the Lounge's notes.</summary>
        const float LoungeWidth = 460f;

        /// <summary>The width of the notes that sit over the Hand.</summary>
        const float HandWidth = 420f;

        /// <summary>
        /// Stores the collaborators and builds the script here, once. The step closures read game,
        /// table and ctrl through this instance, so those fields must be set before Script runs, as
        /// they are.
        /// </summary>
        public TutorialRun(Game game, GameController ctrl, TableView table, TutorialOverlay overlay,
            Func<bool> awaitingInput, Action refreshControls, Action finish)
        {
            this.game = game; this.ctrl = ctrl; this.table = table; this.overlay = overlay;
            this.awaitingInput = awaitingInput; this.refreshControls = refreshControls;
            this.finish = finish; steps = Script();
        }

        /// <summary>
        /// Null once the cursor has passed the last step; every public member checks for this.
        /// </summary>
        private Step Current => index < steps.Count ? steps[index] : null;

        /// <summary>Advances: when a step meets its condition, it appears; when it's met, the next one does.</summary>
        public void Update()
        {
            var current = Current;
            if (current == null) return;

            if (!showing)
            {
                // A null When shows the step straight away. Otherwise Update returns and checks
                // again on the next call, so gates are polled, not signalled.
                if (current.When != null && !current.When()) return;
                showing = true;
                nextClicked = false;
                // Dim is passed only when the step has a Focus, and 0 otherwise. A Next callback
                // is passed only for Next steps; it just raises nextClicked, and the actual
                // advance happens in a later Update.
                overlay.Show(current.Text, current.At, current.Side, current.Rings, current.Focus,
                    current.Focus != null ? current.Dim : 0f, current.Next,
                    current.Next ? new Action(() => nextClicked = true) : null,
                    current.Width, current.Pointer);
                // Called after showing becomes true, so controls the controller re-queries through
                // Allows see the new step.
                refreshControls();
                return;
            }

            // Next steps end only on a click and ignore Done. Other steps end when Done is null or
            // returns true. For example, a Watch step ends once YourTurn(1, 2) holds, meaning
            // round 1, the player's second turn, and the prompt is up.
            if (current.Next ? nextClicked : current.Done == null || current.Done())
            {
                // OnNext runs before the cursor moves. For example, the Kings note closes the deck
                // viewer here.
                if (current.Next) current.OnNext?.Invoke();
                index++;
                showing = false;
                overlay.Hide();
                refreshControls();
                // finish is called exactly once, when the last step completes; later Update calls
                // return early because Current is null. Otherwise Update recurses at once, so a
                // next step whose When already holds appears in the same frame.
                if (index >= steps.Count) finish();
                else Update();            // the next note may already be met
            }
        }

        /// <summary>
        /// Hides the note only. The cursor and showing are left as they are.
        /// </summary>
        public void Stop() => overlay.Hide();

        /// <summary>The player may press this, if the step is waiting for exactly this.</summary>
        public bool Allows(TutorialAct act, IReadOnlyList<Card> selected, DrawChoice choice)
        {
            // False while the step is hidden or has no Allow. Steps made by Note, Spot, Click,
            // Watch, Whittle and Continue set no Allow, so every gated press is refused during
            // them. A null selection is replaced by an empty list, so Allow closures never see
            // null.
            var current = Current;
            return showing && current != null && current.Allow != null &&
                   current.Allow(act, selected ?? new List<Card>(), choice);
        }

        /// <summary>The player pressed something the lesson forbids: the note catches their eye.</summary>
        public void Refused() => overlay.Nudge();

        /// <summary>While a step is up, which card in the picker the player may choose (null = any).</summary>
        public Func<Card, bool> PickOnlyNow => Current?.PickOnly;

        // ---- hooks for the render-level test ----

        internal bool Showing => showing && Current != null;
        /// <summary>
        /// Read-only view of the cursor for the test; it counts completed steps.
        /// </summary>
        internal int StepIndex => index;

        /// <summary>
        /// Plays the current step for the player once it is shown: a note's Next is clicked, and a
        /// waited step runs its own press.
        /// </summary>
        internal void AutoStep()
        {
            // Does nothing before the step is shown. A Next step only gets its click flagged; the
            // advance happens on the next Update. Any other step runs its Auto, and its Done is
            // checked on the next Update.
            var step = Current;
            if (step == null || !showing) return;
            if (step.Next) nextClicked = true;
            else step.Auto?.Invoke();           // a step without Auto does nothing — never a guess
        }

        /// <summary>
        /// Wraps a UI anchor id as a target for the overlay.
        /// </summary>
        Target A(string id) => Target.Anchor(id);
        /// <summary>
        /// The lambda is passed on rather than called, so the ringed cards are whatever the Hand
        /// holds each time the overlay asks.
        /// </summary>
        Target Cards(Func<IEnumerable<Card>> f) => Target.Cards(table, f);
        /// <summary>
        /// Single-card variant. The card lookup runs lazily inside the array, so it follows the
        /// card wherever it now sits.
        /// </summary>
        Target CardT(Func<Card> f) => Target.Cards(table, () => new[] { f() });

        /// <summary>The player's Hand, whatever it holds now.</summary>
        Target HandT => Target.Hand(table, () => game);

        /// <summary>
        /// C, Cs and Joker look up the taught cards by their code or Joker name through Tutorial.
        /// Builders call them on every check, so a card leaving the Hand changes the result.
        /// </summary>
        Card C(string card) => Tutorial.InHand(game, card);
        List<Card> Cs(string cards) => Tutorial.Cards(game, cards);
        Card Joker(string name = null) => Tutorial.Joker(game, name);
        /// <summary>
        /// The first Hand card carrying the Dead Weight curse, or null when there is none, as in
        /// rounds before the curse falls.
        /// </summary>
        Card DeadWeight => game.Hand.FirstOrDefault(c => c.Curse == CurseCard.DeadWeight);
        /// <summary>
        /// The first card set aside for the player, or null if nothing is set aside.
        /// </summary>
        Card MyAside => game.SetAsideOf(game.You).FirstOrDefault();

        /// <summary>Held back until the player's own Turn <i>and</i> its prompt.</summary>
        bool YourTurn(int round, int turn) =>
            game.S.Round == round && game.IsPlayerTurn && game.R.TurnNumber == turn && awaitingInput();

        /// <summary>
        /// The Lounge counts as ready only in the Shop phase, with the house anchor present and no
        /// screen fade running. This holds Lounge notes back until the scene is actually usable.
        /// </summary>
        bool InLounge => game.S.Phase == Phase.Shop && UiAnchors.Get("shop.house") != null
                         && !ScreenFade.Busy;

        /// <summary>
        /// True while the Results' continue control is on screen; round-end notes are gated on it.
        /// </summary>
        bool ResultsUp => UiAnchors.Get("results.continue") != null;

        // ---- helpers ----

        /// <summary>Select exactly <paramref name="cards"/>, then press <paramref name="button"/> — the human path, not a state poke.</summary>
        void Press(IEnumerable<Card> cards, Action button)
        {
            // Null cards are dropped because a lookup can return null once a card has left the
            // Hand. The selection is set first, then reported, so the controller sees it before
            // the button acts on it.
            table.SetSelected(cards.Where(c => c != null));
            ctrl.OnSelectionChanged();
            button();
        }

        /// <summary>
        /// The null-conditional chain means a missing anchor, or one without a ButtonView, makes
        /// the press a no-op.
        /// </summary>
        static void PressButton(string anchor) =>
            UiAnchors.Get(anchor)?.GetComponent<ButtonView>()?.Press();   // the human press, not a state poke

        /// <summary>A prose-only step: the note names no control and waits for Next.</summary>
        Step Note(string text, Target at = null, Side side = Side.Above, params Target[] rings) =>
            new Step { Text = text, At = at, Side = side, Rings = rings, Next = true };

        /// <summary>A Lounge note, framed by the Lounge's title.</summary>
        Step LNote(string text, params Target[] rings) => new Step
            { Text = text, At = A("shop.title"), Side = Side.Above, Rings = rings, Next = true, Width = LoungeWidth,
              Pointer = rings.Length == 0 };

        /// <summary>A Lounge step that waits for a click: same frame and width as its notes.</summary>
        Step LClick(string text, string anchor, Func<bool> done)
        {
            // Built from Click, then widened to the Lounge width and stripped of its pointer. The
            // note sits by the shop title while the ring and spotlight stay on the buy control.
            var step = Click(text, anchor, Side.Above, done, at: A("shop.title"));
            step.Width = LoungeWidth;
            step.Pointer = false;
            return step;
        }

        /// <summary>A nudge at the real control, with a spotlight on it — and nothing else to press.</summary>
        Step Spot(string text, Target focus, Side side = Side.Above) =>
            new Step { Text = text, At = focus, Side = side, Focus = focus, Next = true };

        /// <summary>A note beside the Results.</summary>
        Step ResultNote(string text, params Target[] rings) =>
            new Step { Text = text, At = A("results"), Side = Side.Left, Rings = rings, Next = true, Width = 520f };

        /// <summary>
        /// A step that waits for a button press, with the button spotlit and ringed. The note goes
        /// beside the button unless told where.
        /// </summary>
        Step Click(string text, string anchor, Side side, Func<bool> done,
            Action auto = null, Target at = null) => new Step
        {
            Text = text, At = at ?? A(anchor), Side = side, Rings = new[] { A(anchor) },
            Focus = A(anchor), Dim = 0.4f, Done = done,
            Auto = auto ?? (() => PressButton(anchor)),
        };

        /// <summary>
        /// The human's own gestures: select exactly the taught cards, press the taught button.
        /// Allow describes the gesture the player may make.
        /// </summary>
        Step Discard(string text, string cards, DrawChoice choice, string button) => new Step
        {
            Text = text, At = HandT, Width = HandWidth,
            Rings = new[] { Cards(() => Cs(cards)), A(button) },
            Allow = (a, sel, ch) => a == TutorialAct.Discard && ch == choice && Tutorial.Exactly(sel, Cs(cards)),
            Done = () => !game.IsPlayerTurn,
            Auto = () => Press(Cs(cards), () => ctrl.Discard(choice)),
        };

        /// <summary>
        /// Done when every taught card has gone from the Hand. For "7c", once the 7 of clubs is
        /// exchanged its lookup yields null, and All returns true.
        /// </summary>
        Step Exchange(string text, string cards) => new Step
        {
            Text = text, At = HandT, Width = HandWidth,
            Rings = new[] { Cards(() => Cs(cards)), A("btn.exchange") },
            Allow = (a, sel, _) => a == TutorialAct.Exchange && Tutorial.Exactly(sel, Cs(cards)),
            Done = () => Cs(cards).All(c => c == null),
            Auto = () => Press(Cs(cards), ctrl.Exchange),
        };

        /// <summary>
        /// Done as soon as the Joker is gone or an action is pending, for example the picker that
        /// Whittle opens. pickOnly limits that picker while this step is current; the Whittle step
        /// that follows supplies its own limit.
        /// </summary>
        Step Use(string text, string joker, Func<Card, bool> pickOnly = null) => new Step
        {
            Text = text, At = HandT, Width = HandWidth,
            Rings = new[] { CardT(() => Joker(joker)), A("btn.joker") },
            Allow = (a, sel, _) => a == TutorialAct.Joker && Tutorial.Exactly(sel, new[] { Joker(joker) }),
            PickOnly = pickOnly,
            Done = () => Joker(joker) == null || game.Pending != null,
            Auto = () => Press(new[] { Joker(joker) }, () => ctrl.UseJoker(DrawChoice.None)),
        };

        /// <summary>The human's Whittle: put the taught card into the slot, press Whittle.</summary>
        Step Whittle(string text, string card) => new Step
        {
            Text = text, At = A("picker.confirm"), Side = Side.Right, Rings = new[] { A("picker.confirm") },
            PickOnly = c => c == C(card),
            Done = () => game.Pending == null && Joker("Whittle") == null,
            Auto = () => { if (ctrl.Picker.FillForTest()) ctrl.Picker.ConfirmForTest(); },
        };

        /// <summary>A wait with no key to press: a Bot's Turn, or a round ending.</summary>
        Step Watch(string text, Func<bool> until) =>
            new Step { Text = text, At = A("pile.draw"), Side = Side.Left, Done = until, Width = 330f, Pointer = false };

        /// <summary>
        /// Allow accepts a Show whatever the selection. Done is supplied by the caller because the
        /// same press can end the Round or first open a Show Drink prompt.
        /// </summary>
        Step CallShow(string text, Func<bool> done) => new Step
        {
            Text = text, At = A("btn.show"), Side = Side.Left, Rings = new[] { A("total"), A("btn.show") },
            Allow = (a, _, __) => a == TutorialAct.Show,
            Done = done, Auto = ctrl.Show,
        };

        /// <summary>
        /// Done once the phase reaches Shop. Auto continues through the HUD directly instead of
        /// pressing the anchor.
        /// </summary>
        Step Continue(string text) => new Step
        {
            Text = text, At = A("results.continue"), Side = Side.Right, Rings = new[] { A("results.continue") },
            Done = () => game.S.Phase == Phase.Shop, Auto = () => ctrl.HudView.ContinueResults(),
        };

        // ---- the script ----

        static Step When(Step s, Func<bool> when) { s.When = when; return s; }

        /// <summary>
        /// Steps only end through Done or Next. Each point where the game moves on by itself (a
        /// turn, the results, the Lounge) is held back by the following step's When, through
        /// YourTurn, ResultsUp or InLounge. The notes name exact cards, so the script depends on
        /// the Hand holding them at each point.
        /// </summary>
        List<Step> Script()
        {
            var steps = new List<Step>();
            // One target shared by every note that rings the Joker-pile tempo ring.
            var jokerRing = A("jokerring");

            // The opening note waits for round 1, turn 1 and the input prompt before anything is
            // shown.
            steps.Add(When(Note("Welcome to the Bizarre Lounge. 5 players share 1 deck. When someone calls " +
                "<b>Show</b>, the lowest total wins the Round, and everyone else loses HP equal to their total."),
                () => YourTurn(1, 1)));
            // A Spot is a Next step with a focus, so it is dimmed at the Step default of 0.5.
            steps.Add(Spot("Your Hand. Each Card shows its Rank in the top-left corner and its Value in the " +
                "top-right. An A is worth 1, 2 to 10 their number, and J, Q and K 10.", HandT));
            steps.Add(Note("Your total. Get it as low as you can.", A("total"), Side.Right, A("total")));
            steps.Add(Note("You may call <b>Show</b> at the Start of your Turn, once your total is at or under " +
                "your <b>Show Limit</b>.", A("ledger"), Side.Right, A(UiAnchors.LedgerRow(2))));
            steps.Add(Spot("The Gate Card. Its Rank is this Round's <b>Gate Rank</b>: 7.", A("pile.gate"), Side.Right));
            // The first Exchange: done once the 7 of clubs has left the Hand.
            steps.Add(Exchange("You hold a 7. Select it and press <b>Exchange Gate Card</b> to swap it for " +
                "the first Joker in your Joker pile.", "7c"));
            steps.Add(Note("You got <b>Whittle</b>, a Joker. Jokers are worth 0, and each has a power. Whittle's: " +
                "a Card you choose gains Shifted -1.", CardT(() => Joker()), Side.Above, CardT(() => Joker())));
            steps.Add(Note("See the zZz? Whittle is asleep. A sleeping Joker can't be used yet.",
                CardT(() => Joker()), Side.Above, CardT(() => Joker())));
            steps.Add(Note("A Joker wakes on your next Turn, however it arrives.",
                CardT(() => Joker()), Side.Above, CardT(() => Joker())));
            // A Discard ends when the player's turn passes, which covers both the discard and the
            // draw.
            steps.Add(Discard("Now a normal Turn: Discard a Card, then Draw 1 from the Draw pile. Select the K♠ " +
                "and press <b>Discard → Draw</b>.", "Ks", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Note("You Drew the 5♦.", CardT(() => C("5d")), Side.Above, CardT(() => C("5d"))));
            // Holds until the player's second turn is prompted, so the bots' turns play out under
            // this note.
            steps.Add(Watch("The others take their Turns.", () => YourTurn(1, 2)));

            steps.Add(Note("Damian threw four 2s at once: Cards of the same Rank can go together. A 2 is on " +
                "top of the Discard pile.", A("pile.discard"), Side.Above, A("pile.discard"), A(UiAnchors.Seat(4))));

            steps.Add(Note("Whittle is awake now: no more zZz.",
                CardT(() => Joker()), Side.Above, CardT(() => Joker())));
            // Narrow sets the Hand width on this note, the same call the later Joker notes use.
            steps.Add(Note("The ring by your Joker pile fills a pip each Turn. When it's full, the next Joker " +
                "in your pile comes to you on its own. <b>Joker Tempo</b> in the Ledger says how many Turns that takes.",
                CardT(() => Joker()), Side.Above, jokerRing, A(UiAnchors.LedgerRow(4))).Narrow());
            // Restricts the picker opened by Whittle to the 5 of clubs.
            steps.Add(Use("Select Whittle and press <b>Use Joker</b>.", "Whittle", c => c == C("5c")));
            steps.Add(Whittle("Drag your 5♣ into the slot, then press <b>Whittle</b>. It's worth 4 for the rest of the Round.", "5c"));

            steps.Add(Discard("Instead of Drawing, you can take the top Card of the Discard pile. Select the K♥ " +
                "and press <b>Discard → Take</b> to take the 2♥.", "Kh", DrawChoice.DiscardPile, "btn.take"));
            steps.Add(Note("You took the 2♥.", CardT(() => C("2h")), Side.Above, CardT(() => C("2h"))));
            steps.Add(Watch("Their Turns again.", () => YourTurn(1, 3)));
            steps.Add(Note("The ring filled, so <b>Rose</b>, the next Joker in your pile, came to you on its own: " +
                "Heal 3. It sleeps until your next Turn.", CardT(() => Joker("Rose")), Side.Above, jokerRing, CardT(() => Joker("Rose"))).Narrow());
            steps.Add(Note("Whittle went back under your Joker pile when you used it. It will come Round again.",
                HandT, Side.Above, A("jokerpile")).Narrow());

            steps.Add(Discard("Cards of the same Rank can go together, and you still Draw just one. Select both " +
                "9s and press <b>Discard → Draw</b>.", "9d 9c", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Watch("Their Turns.", () => YourTurn(1, 4)));
            steps.Add(Discard("Damian threw a 6, and you hold 1. Discard the same Rank as the top of the Discard " +
                "pile and you don't Draw at all: a <b>Match</b>. Select your 6 and press <b>Match</b>.", "6h", DrawChoice.None, "btn.match"));
            steps.Add(Watch("Their Turns.", () => YourTurn(1, 5)));
            steps.Add(Discard("Now both together: Damian threw a 5, and you hold 2. Match with both and your Hand " +
                "drops by 2. Select both 5s and press <b>Match</b>.", "5c 5d", DrawChoice.None, "btn.match"));
            // Ends when the Round phase is left; the results note that follows waits separately
            // for ResultsUp.
            steps.Add(Watch("Watch the table.", () => game.S.Phase != Phase.Round));

            // Gated on ResultsUp, because the phase change alone does not mean the Results are on
            // screen.
            steps.Add(When(ResultNote("Cain called <b>Show</b> on 5, but Damian had 4. The caller needs the " +
                "lowest total, alone: this was a wrong Show, so Cain takes his total + 25.", A(UiAnchors.ResultRow(3))), () => ResultsUp));
            steps.Add(ResultNote("Damian, the lowest, takes nothing. Everyone else loses HP equal to their total.", A(UiAnchors.ResultRow(4))));
            steps.Add(ResultNote("You lost 6, plus the <b>Ante</b> of 1. In every Round you don't win, you also lose the Round number.", A(UiAnchors.ResultRow(0))));
            // Continue ends on the Shop phase, but the next note also waits for InLounge, covering
            // the fade and the Lounge anchors.
            steps.Add(Continue("On to the Lounge."));
            steps.Add(When(LNote("Between Rounds you visit the <b>Lounge</b>."), () => InLounge));
            steps.Add(LNote("Your HP carries over from Round to Round. At 0 the run Ends.", A("you")));
            steps.Add(LNote("The log keeps track of everything. It says your Hand grows by 1 for Round 2: it " +
                "grows before 2 of every 3 Rounds.", A("log")));
            steps.Add(Note("Your relics and Drinks live down here. Relics work all run; a Drink is poured once.",
                A("relics"), Side.Right, A("relics"), A("drinks")));
            // Rings the four Lounge tables, ids 1 to 4.
            steps.Add(LNote("Each Enemy sells 2 wares, relics and Jokers, each with their own deal.",
                Enumerable.Range(1, 4).Select(id => A(UiAnchors.LoungeTable(id))).ToArray()));
            steps.Add(LNote("<b>Abel</b> sells at the list price.", A(UiAnchors.LoungeTable(1))));
            // The first LClick: done once the Cushion relic is owned.
            steps.Add(LClick("Buy <b>Cushion</b>, a relic: Max HP +15.", UiAnchors.Buy(1, 0), () => game.HasRelic("relic_hp")));
            steps.Add(Note("Your relic. Hover it any time to read what it does. You can hold 5.",
                A(UiAnchors.Relic(0)), Side.Above, A(UiAnchors.Relic(0))));
            steps.Add(Click("Now a Joker: buy <b>Bolster</b>. Your highest Card gains Shifted -2.", UiAnchors.Buy(1, 1), Side.Right,
                () => game.S.JokerPile.Any(j => j.Def.Id == "sj_bolster")));
            steps.Add(Note("Jokers you buy join your Joker pile, after the ones already in it.", A("jokerpile"), Side.Left, A("jokerpile")));
            steps.Add(Spot("The House sells Drinks, and changes to the deck everyone plays with.", A("shop.house"), Side.Above));
            steps.Add(Click("Buy <b>Lighten</b>: every K in the deck is worth 9 instead of 10, for everyone.",
                UiAnchors.OfferBuy(0), Side.Above, () => game.S.Lightens.ContainsKey(Rank.K)));
            // Uses ctrl.ViewDeck as its Auto instead of pressing the anchor, and is done once the
            // viewer is open.
            steps.Add(Click("Click your deck to see it.", "shop.deck", Side.Left, () => ctrl.Viewer.IsOpen, ctrl.ViewDeck));
            // Four viewer anchors, one King per suit, grouped as one target.
            var kings = Target.Anchors(new[] { Suit.Spades, Suit.Hearts, Suit.Clubs, Suit.Diamonds }
                .Select(su => UiAnchors.ViewerCard(Rank.K, su)).ToArray());
            var kingsNote = Note("Your Kings now read 9 in the corner.", kings, Side.Below, kings).Narrow();
            // Closes the viewer when Next is pressed, before the following step shows.
            kingsNote.OnNext = () => ctrl.Viewer.Close();
            steps.Add(kingsNote);
            steps.Add(Click("A <b>Round Drink</b> is poured before a Round's deal. Buy <b>Soda Water</b>.",
                UiAnchors.OfferBuy(1), Side.Above, () => game.S.Drinks.Any(d => d.Id == "drink_soda")));
            steps.Add(Note("Your Drinks wait here until you pour them.", A(UiAnchors.Drink(0)), Side.Above, A(UiAnchors.Drink(0))));
            // Done when the drink prompt opens, which hands over to the pour step.
            steps.Add(Click("Ready. Press <b>Next Round</b>.", "shop.next", Side.Above, () => DrinkPrompt.IsOpen));
            // Done only once Round 2 is actually in play, after the pour and the deal.
            steps.Add(Click("Before the deal you may pour a Round Drink. Pour <b>Soda Water</b>: after the deal, " +
                "everyone sets their highest Card aside for the Round.", UiAnchors.Pour("drink_soda"), Side.Below,
                () => game.S.Phase == Phase.Round && game.S.Round == 2));
            // Gated on round 2, turn 1, when the Soda Water set-aside has happened.
            steps.Add(When(Note("Soda Water at work: everyone set their highest Card aside. Your Q is Exiled " +
                "until the Round Ends.", CardT(() => MyAside), Side.Above, CardT(() => MyAside), A("round.drink")),
                () => YourTurn(2, 1)));

            steps.Add(Exchange("Gate Rank 8, and you hold three 8s. Exchange the 8♣ for Whittle, the first " +
                "Joker in your pile.", "8c"));
            steps.Add(Note("Your Joker pile now holds Rose, then <b>Bolster</b>, the Joker you bought.",
                A("jokerpile"), Side.Left, A("jokerpile")));
            steps.Add(Note("Next Curse: every 3rd Round a curse falls on you. <b>Dead Weight</b> falls at the " +
                "Start of Round 3.", A("ledger"), Side.Right, A(UiAnchors.LedgerRow(5))));
            steps.Add(Discard("Discard the 6 and Draw.", "6c", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Watch("Their Turns.", () => YourTurn(2, 2)));
            steps.Add(Exchange("Exchange the 8♦: Rose comes next.", "8d"));
            steps.Add(Discard("Discard both 5s and Draw.", "5s 5d", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Watch("Their Turns.", () => YourTurn(2, 3)));
            steps.Add(Note("The ring filled again: <b>Bolster</b>, the Joker you bought, arrived on its own. Your " +
                "Joker pile is empty now.", CardT(() => Joker("Bolster")), Side.Above, A("jokerpile"), CardT(() => Joker("Bolster"))).Narrow());
            steps.Add(Exchange("Exchange your last 8. With no Jokers left in your pile, you get a temporary " +
                "Joker: worth 0, and gone at the End of this Turn.", "8h"));
            steps.Add(Use("Whittle is awake. Use it.", "Whittle", c => c == C("2c")));
            steps.Add(Whittle("Whittle your 2.", "2c"));
            steps.Add(Use("Rose is awake too. Use it: Heal 3.", "Rose"));
            steps.Add(Discard("Discard the 3 and Draw.", "3c", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Watch("Their Turns.", () => YourTurn(2, 4)));

            // A Show here ends the Round directly, so Done waits for the phase to leave Round.
            steps.Add(CallShow("Your total is 3. Call <b>Show</b>.", () => game.S.Phase != Phase.Round));
            steps.Add(When(ResultNote("Damian had 3 too. A tie counts against the caller: this was your wrong Show. " +
                "You take your total + 25, plus the Ante, and Damian takes nothing. Call Show only when you're sure you're lowest.",
                A(UiAnchors.ResultRow(0)), A(UiAnchors.ResultRow(4))), () => ResultsUp));
            steps.Add(Continue("On to the Lounge."));
            steps.Add(When(LNote("Each Enemy sells at their own deal. Hover a name to read it.",
                Enumerable.Range(1, 4).Select(id => A(UiAnchors.LoungeName(id))).ToArray()), () => InLounge));
            steps.Add(LClick("<b>Balthazar</b>'s Flat Rate: every ware costs the same, $1 over the average price " +
                "on the tables. Buy <b>Diamond Cufflinks</b>: each Diamond you Discard pays $2.", UiAnchors.Buy(2, 0),
                () => game.HasRelic("relic_diamonds")));
            steps.Add(LClick("<b>Cain</b> takes Blood: half the price in money, plus the full price in HP. Buy " +
                "<b>Cold Shoulder</b>, a Joker: each Enemy takes 3 damage.", UiAnchors.Buy(3, 0),
                () => game.S.JokerPile.Any(j => j.Def.Id == "sj_spite")));
            steps.Add(Click("<b>Damian</b>'s Temptation: his prices follow his HP, half price near death and 1.5× at " +
                "full. Buy <b>Lucky Coin</b>: +$2 every Round.", UiAnchors.Buy(4, 0), Side.Left,
                () => game.HasRelic("relic_income")));
            steps.Add(LNote("Next Round a curse falls: <b>Dead Weight</b>. Each Round you'll be dealt a Dead Weight " +
                "Card: worth 2, and it can't be Discarded, exchanged or given away. Hover Next Curse in the Ledger to read it any time.",
                A(UiAnchors.LedgerRow(5))));
            steps.Add(Click("A <b>Show Drink</b> is poured when someone calls Show, before the Hands are " +
                "revealed. Buy <b>Jäger Bomb</b>: the highest total at the Show takes double.", UiAnchors.OfferBuy(0), Side.Above,
                () => game.S.Drinks.Any(d => d.Id == "drink_jager")));
            steps.Add(Click("Press <b>Next Round</b>.", "shop.next", Side.Above,
                () => game.S.Phase == Phase.Round && game.S.Round == 3));

            steps.Add(When(Note("There's the curse: your Dead Weight, worth 2.", CardT(() => DeadWeight), Side.Above,
                CardT(() => DeadWeight), Target.Children("round.curses")), () => YourTurn(3, 1)));
            steps.Add(Note("Your Hand grew by 1 again: 9 Cards, plus the Dead Weight. It grows before 2 of every " +
                "3 Rounds.", A("ledger"), Side.Right, A(UiAnchors.LedgerRow(3))));
            steps.Add(Exchange("Gate Rank 6, and you hold 2. You can exchange several at once: select both 6s and " +
                "press <b>Exchange Gate Card</b>.", "6c 6h"));
            steps.Add(Discard("3 Kings: Discard them together and Draw.", "Ks Kh Kc", DrawChoice.DrawPile, "btn.draw"));
            steps.Add(Watch("Their Turns.", () => YourTurn(3, 2)));
            steps.Add(Use("Use Whittle on your 2.", "Whittle", c => c == C("2c")));
            steps.Add(Whittle("Put the 2 in the slot.", "2c"));
            steps.Add(Use("Use Rose: Heal 3.", "Rose"));
            steps.Add(Discard("Damian threw a Q. Match it with both of yours.", "Qs Qh", DrawChoice.None, "btn.match"));
            steps.Add(Watch("Their Turns.", () => YourTurn(3, 3)));
            steps.Add(Note("Bolster arrived from your pile, asleep. Your total is 5: the Dead Weight's 2, and 3 " +
                "Cards worth 1.", A("total"), Side.Right, A("total"), CardT(() => Joker("Bolster"))));
            // With the Show Drink owned, this Show opens the prompt first, so Done waits for that
            // instead.
            steps.Add(CallShow("Call <b>Show</b>.", () => DrinkPrompt.IsOpen));
            // Done only when the prompt is closed and the game no longer waits on a Show Drink, so
            // the reveal has been allowed to proceed.
            steps.Add(Click("A Show was called, so before the reveal you may pour a Show Drink. Pour <b>Jäger Bomb</b>.",
                UiAnchors.Pour("drink_jager"), Side.Below,
                () => !DrinkPrompt.IsOpen && !game.AwaitingShowDrink));
            steps.Add(When(ResultNote("You had the lowest total, alone, and you called Show: you win the Round.", A(UiAnchors.ResultRow(0))), () => ResultsUp));
            steps.Add(ResultNote("Abel had the highest total, so the Jäger Bomb doubled his damage, and he was " +
                "knocked out.", A(UiAnchors.ResultRow(1))));
            steps.Add(ResultNote("A knocked-out bot comes back stronger: Abel returns with 130 HP. Each knockout " +
                "shrinks your Hand by 1, and lets you cleanse a curse.", A(UiAnchors.ResultRow(1))));
            steps.Add(Continue("On to the Lounge."));

            // A Click gated on InLounge and anchored at the curse panel. Done once no curses
            // remain.
            steps.Add(When(Click("Abel's knockout lets you cleanse a curse. Cleanse <b>Dead Weight</b>.",
                UiAnchors.Cleanse(0), Side.Below, () => game.S.Debuffs.Count == 0, at: A("shop.curses")), () => InLounge));
            steps.Add(LNote("Cleansing a curse Heals each Enemy 20% of their Max HP.",
                Enumerable.Range(1, 4).Select(id => A(UiAnchors.LoungeHp(id))).ToArray()));
            steps.Add(LClick("Abel was knocked out last Round, so 1 ware at his table is free. Take " +
                "<b>Bleeding Heart</b>.", UiAnchors.Buy(1, 0), () => game.HasRelic("relic_hearts")));
            steps.Add(Note("This 6th relic slot opens once every bot has been knocked out at least once.",
                A("relic.locked"), Side.Above, A("relic.locked")));
            steps.Add(LNote("To win the run, survive Round 18. Curses don't stop a win, but every one makes the " +
                "Rounds harder. From Round 8 the table gets stricter too: the badges over your HP show its rules.",
                Target.Children("pressures")));
            // With no rings, LNote keeps its pointer on, so this closing note still points at the
            // Lounge title.
            steps.Add(LNote("That's everything. Good luck at the tables."));
            return steps;
        }

        /// <summary>One beat of the run: what to say, what it's about, and how it becomes true.</summary>
        sealed class Step
        {
            public string Text;
            /// <summary>
            /// Also the default focus for builders such as Spot, which pass the same target as At
            /// and Focus.
            /// </summary>
            public Target At;         // where the note sits
            public Side Side;         // which side of 'At' the note takes
            public Target Focus;      // spotlight
            /// <summary>
            /// Defaults to an empty array, so a step built without rings never hands the overlay a
            /// null.
            /// </summary>
            public Target[] Rings = new Target[0];
            /// <summary>
            /// The Step default of 0.5 applies to Spot. Click uses 0.4, and Update sends 0 when
            /// there is no Focus.
            /// </summary>
            public float Dim = 0.5f;
            /// <summary>
            /// LNote and LClick use LoungeWidth; Narrow and the Hand builders use HandWidth.
            /// </summary>
            public float Width = TutorialOverlay.DefaultWidth;
            public bool Pointer = true;   // false: the remark has no control to walk to
            public bool Next;         // true: a 'Next' button ends it
            /// <summary>
            /// Null means the step shows as soon as it becomes current.
            /// </summary>
            public Func<bool> When;
            /// <summary>
            /// Null on a non-Next step ends it on the first Update after it is shown.
            /// </summary>
            public Func<bool> Done;
            /// <summary>
            /// Receives the act, the current selection (never null) and the draw choice; the Hand
            /// builders demand an exact selection through Tutorial.Exactly.
            /// </summary>
            public Func<TutorialAct, IReadOnlyList<Card>, DrawChoice, bool> Allow;
            /// <summary>
            /// Read through PickOnlyNow. Null lets the picker take any card.
            /// </summary>
            public Func<Card, bool> PickOnly;
            public Action OnNext;
            /// <summary>
            /// Null makes AutoStep a no-op for a non-Next step.
            /// </summary>
            public Action Auto;       // the player's press, played for them
            /// <summary>Narrows the note to the Hand's width.</summary>
            public Step Narrow() { Width = HandWidth; return this; }
        }
    }
}
