/*
 * Carries out the human player's actions in a round: drawing, discarding, using Jokers, passing,
 * calling the Show and resolving Joker effects. Public entry points check the state first and
 * return false with nothing changed; when a check passes they log through Act and hand the real
 * work to Entry, and later steps are chained with Later. The round (R, with its draw and discard
 * piles), the session (S, with phase, players and drinks) and Pending are shared by every method
 * here. Pending holds a Joker choice that stops the flow until the matching Resolve method answers
 * it. A turn ends through EndPlayerTurn, then EndPhase, then FinishTurn, which advances the turn
 * and checks for death.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        // ---------- actions ----------
        private Card DrawFor(Player p, string source)
        {
            // The top of the stock is the end of DrawPile, so a draw takes the last element. An
            // empty stock gives null, and Show turns that null into "nothing (pile empty)" in the
            // log.
            if (R.DrawPile.Count == 0) return null;   // stock exhausted
            var c = R.DrawPile[R.DrawPile.Count - 1];
            R.DrawPile.RemoveAt(R.DrawPile.Count - 1);
            // Only the human's draws are marked exchangeable and noted as drawn; a bot's card just
            // goes into its hand.
            if (!p.IsBot) { MarkExchangeable(c); NoteDrawn(c); }
            p.Hand.Add(c);
            Emit(new GameEvent { Type = EventType.Draw, Card = c, Player = p, Source = source });
            return c;
        }
        /// <summary>
        /// Moving to the next player also clears the per-turn Joker arrival and turn-begun flags,
        /// so the next turn starts fresh.
        /// </summary>
        private void Advance() { Rules.AdvanceTurn(R); JokerArrivedThisTurn = false; playerTurnBegun = false; }

        /// <summary>
        /// Queues the end-of-turn work instead of running it now. With skipped false, a 0.7 beat
        /// and EndPhase are queued ahead of FinishTurn, so end-phase effects resolve before the
        /// turn passes on.
        /// </summary>
        private void EndPlayerTurn(bool skipped = false)    // once per turn, as the turn ends
        {
            TurnActed = true;
            EndSacred();
            if (!skipped) { Beat(0.7f); Later(EndPhase); }
            Later(FinishTurn);
        }

        private void FinishTurn()
        {
            // A queued FinishTurn may run after the round or the whole game has ended; in that
            // case it does nothing.
            if (S.Phase != Phase.Round || R == null || R.RoundOver) return;
            if (Hand.RemoveAll(c => c.IsSpecial && c.Special.Temporary) > 0)
                AddLog("The temporary Joker fades away");
            pipeline.ResetTurnFlags();
            // Grandfather Clock: when the count of player turns this round is a multiple of 4, the
            // turn flags are reset but Advance is skipped, so the same player moves again. Death
            // is still checked.
            if (HasRelic("relic_pendulum") && playerTurnsThisRound % 4 == 0
                && S.Phase == Phase.Round && !R.RoundOver)
            {
                JokerArrivedThisTurn = false; playerTurnBegun = false;
                AddLog("Grandfather Clock: you take an extra Turn", true);
                Pulse("relic_pendulum"); CheckDeath();
                return;
            }
            Advance();
            CheckDeath();
        }
        private void CheckDeath()
        {
            // Applies only while a round is in play and HP is 0 or below. It then ends the round,
            // records why and moves the game to GameOver.
            if (S.PlayerHp > 0 || S.Phase != Phase.Round) return;
            R.RoundOver = true;
            AddLog("You ran out of HP.", true);
            Summary = new RoundSummary { RoundNumber = S.Round, EndReason = "You ran out of HP" };
            S.Phase = Phase.GameOver;
        }

        /// <summary> Discard one or more Cards: a single plain Card (take from the pile or the
        /// draw pile), or a matching group of plain Cards (six-for-six: no draw). </summary>
        public bool PlayerDiscard(IReadOnlyList<Card> selected, DrawChoice choice)
        {
            // Validation order: the selection must be a valid, non-Joker discard. A Tempo or Match
            // discard never draws, and a SoftMatch skips the draw only when DrawChoice.None is
            // chosen. A discard that needs a draw rejects None, and taking from the discard pile
            // needs CanTakeDiscard unless the play is a Straight. A Straight that is also a Match
            // is forced to None.
            Act($"Discard {CardList(selected)} · {choice}");
            var o = Options(selected);
            if (!o.Valid || o.IsJoker) return false;
            bool noDraw = o.Tempo || o.Match || (choice == DrawChoice.None && o.SoftMatch);
            if (choice == DrawChoice.None && !noDraw) return false;
            if (choice == DrawChoice.DiscardPile && !noDraw && !o.Straight && !CanTakeDiscard) return false;
            if (o.Straight && o.Match) choice = DrawChoice.None;
            var pick = choice;
            // The selection is copied to a new list, so later changes to the caller's list cannot
            // change the queued discard.
            Entry(() => CombatDiscard(selected.ToList(), pick, o, noDraw));
            return true;
        }
        /// <summary>
        /// Turns a checked discard into events, pile moves and queued follow-ups. The counters and
        /// the top of the discard pile are captured before the cards leave the hand, because the
        /// DiscardResolution steps need the state from before this discard.
        /// </summary>
        private void CombatDiscard(List<Card> cards, DrawChoice choice, DiscardOptions o, bool noDraw)
        {
            // Charter Tally: every third Match block is bare
            bool tallyMatch = o.Match && HasRelic("relic_tally") && discardsThisRound % 3 == 2
                              && !PlayerMatchesTop(cards);
            // Quick Hands applies only to the first discard of the round. Vow of Patience applies
            // only to a single plain card thrown while a group discard was possible.
            bool quickHands = discardsThisRound == 0 && RelicCount("relic_quick_hands") > 0;
            bool patient = cards.Count == 1 && cards[0].IsPlain && RelicCount("relic_vow_of_patience") > 0 && CouldDiscardGroup();
            int glutBefore = GlutCount;
            var topBefore = R.TopDiscard;
            // Torn Receipt: how much less than printed a single plain Card is worth
            int lessThanPrinted = cards.Count == 1 && cards[0].IsPlain
                ? Math.Max(0, cards[0].PrintedValue - EffectiveValue(cards[0])) : 0;
            // group marks a same-rank discard. It stays false for a Straight, for a single card
            // and for the two-rank split below.
            bool group = false;
            foreach (var c in cards.Where(c => !c.IsCurse))
                Emit(new GameEvent { Type = EventType.Discard, Card = c, Player = You, Source = "player_action" });
            NoteDiscards(cards.Count, glutBefore);
            // A non-Straight discard of two or more cards counts as one duplicate group when all
            // its fixed ranks agree, wild cards filling in. With exactly two distinct fixed ranks,
            // one DuplicateDiscard is raised per rank that has at least two cards; 7,7,9,9 raises
            // two events of two cards each.
            if (cards.Count >= 2 && !o.Straight)
            {
                var fixedRanks = FixedRanks(cards).ToList();
                if (fixedRanks.Count > 0 || cards.Any(c => c.Wild))
                    if (fixedRanks.Distinct().Count() <= 1)
                    {
                        group = true;
                        Emit(new GameEvent { Type = EventType.DuplicateDiscard, Cards = cards, Player = You, Count = cards.Count, Source = "player_action" });
                    }
                if (fixedRanks.Distinct().Count() == 2)        // the four-for-four: two identical twins
                    foreach (var g in cards.Where(c => !c.IsNaturalJoker).GroupBy(c => EffectiveRank(c.Rank)).Where(g => g.Count() >= 2))
                    {
                        var half = g.ToList();
                        Emit(new GameEvent { Type = EventType.DuplicateDiscard, Cards = half, Player = You, Count = half.Count, Source = "player_action" });
                    }
            }
            // The text for the log is built before the cards leave the hand.
            string shown = string.Join(" ", cards);
            foreach (var c in cards) Hand.Remove(c);
            R.DiscardPile.AddRange(cards);
            CheckHandSize();
            // A card is taken from the discard pile only when a draw is owed and DiscardPile was
            // chosen. There must also be at least one card under the ones just added: a pile of 3
            // after discarding 2 passes this test.
            bool tookDiscard = (!o.Tempo || o.Match) && (!quickHands || noDraw)
                              && (!o.Straight || o.Match)
                              && !noDraw && choice == DrawChoice.DiscardPile
                              && R.DiscardPile.Count > cards.Count;  // there had to be one to take
            // go is true when a draw is owed and it will not come from the discard pile.
            bool go = (!o.Tempo || o.Match) && (!quickHands || noDraw) && !noDraw && !tookDiscard;
            var d = new DiscardResolution { game = this, o = o, shown = shown, quickHands = quickHands, noDraw = noDraw, cards = cards, tookDiscard = tookDiscard,
                lessThanPrinted = lessThanPrinted, choice = choice, patient = patient, tallyMatch = tallyMatch, topBefore = topBefore, glutBefore = glutBefore, group = group };
            // The Saint's Finger and Jukebox steps are queued ahead of the draw and AfterDiscard,
            // so they happen before the player draws.
            if (go && HasRelic("relic_saints_finger") && cards.Any(c => c.Clinging && c.Clung >= 2))
                Later(d.SaintsFingerManifest);
            if (go && deusManifests > 0) Later(d.JukeboxManifest);
            Later(d.DrawAfterDiscard);
            Later(d.AfterDiscard);
        }

        /// <summary>Buffet's choice: the kept Card is Drawn, the other goes to the bottom of the Draw pile.</summary>
        private sealed partial class BuffetDraw
        {
            /// <summary>
            /// Index 0 is the bottom of the stock, so the cards not chosen go under it. The kept
            /// card is placed on top and then drawn at once through DrawFor, which runs the usual
            /// draw marking and event.
            /// </summary>
            internal void Keep(Card keep)
            {
                var game = resolution.game;
                game.R.DrawPile.InsertRange(0, top.Where(c => c != keep));
                game.R.DrawPile.Add(keep);
                var drawn = game.DrawFor(game.You, "player_action");
                game.AddLog("You Discarded " + resolution.shown + " → Drew " + Show(drawn) + " (Buffet)", false);
                game.Pulse("relic_buffet");
                if (resolution.lessThanPrinted > 0) game.Palimpsest(drawn, resolution.lessThanPrinted);
            }

            /// <summary>
            /// With nothing picked, the card of lowest Value among top is kept.
            /// </summary>
            internal void KeepPicked(List<Card> picked) => Keep(picked != null && picked.Count > 0 ? picked[0] : top.OrderBy(x => x.Value).First());
        }
        // Torn Receipt: the drawn Card is worth that much less.
        private void Palimpsest(Card drawn, int less)
        {
            // The discount applies only to a plain card that is still in the hand and only when
            // the amount is positive. With printed 9 and effective 6, the new card loses 3.
            if (!HasRelic("relic_palimpsest") || drawn == null || !drawn.IsPlain || less <= 0
                || !Hand.Contains(drawn)) return;
            Shift(drawn, -less);
            AddLog($"Torn Receipt: your {drawn} is worth {less} less", true);
            Pulse("relic_palimpsest");
        }
        static string Show(Card c) => c?.ToString() ?? "nothing (pile empty)";

        /// <summary>
        /// Anchored cards are left out of this list, but CanExchange does not check them.
        /// </summary>
        public List<Card> ExchangeableCards() =>
            Hand.Where(c => c.Exchangeable && !c.IsSpecial && !c.Anchored).ToList();
        public bool CanExchange => IsPlayerTurn && Pending == null && !AwaitingBeat
                                   && ExchangesLeft > 0 && Hand.Any(c => c.Exchangeable && !c.IsSpecial);
        /// <summary> Joker cards may be played for their free effect at any time in your Turn. </summary>
        public bool UseJoker(Card card, DrawChoice choice)
        {
            Act("Use Joker " + CardList(card));
            // A Joker can be used only on the player's own turn, with no choice pending, and the
            // card must be a Joker held in the hand.
            if (!IsPlayerTurn || Pending != null || card == null || !card.IsSpecial || !Hand.Contains(card)) return false;
            if (!CanUseJoker(card)) return false;
            Entry(() => UseJokerNow(card, choice));
            return true;
        }
        /// <summary>
        /// The Joker card leaves the hand first, so the card-count effects below do not count it.
        /// after stays None on every path here, so the Joker itself does not end the turn unless
        /// Borrowed Time does.
        /// </summary>
        void UseJokerNow(Card card, DrawChoice choice)
        {
            jokersUsedThisTurn++;
            var joker = card.Special;
            Hand.Remove(card);
            Overload();

            if (joker.Temporary)
            {
                AddLog("The temporary Joker fades away");
                FinishJoker(DrawChoice.None);
                return;
            }

            DrawChoice after = DrawChoice.None;
            // The ARRGH! Gift (Kicker) copies lastJokerDef. With no Joker played yet this round it
            // gives a temporary natural Joker instead, which FinishTurn removes at the end of the
            // turn.
            if (joker.Def.Effect == JokerEffect.Kicker && lastJokerDef == null)
            {
                // The ARRGH! Gift copies this round's Joker; with none played yet it becomes
                // a temporary Joker Card.
                Hand.Add(MakeJokerCard(new Joker { InstanceId = "temp" + (S.NextId++), Def = Content.NaturalJoker, Temporary = true }));
                if (!FragileSpent(joker)) roundPile.Add(joker);
                AddLog("You used " + joker.Name + ": it becomes a temporary Joker", true);
                Emit(new GameEvent { Type = EventType.Discard, Card = card, Player = You, Source = "player_action" });
                FinishJoker(after);
                return;
            }
            if (joker.Def.Effect == JokerEffect.Kicker)
            {
                // The ARRGH! Gift acts as the previous Joker
                var kickCopy = new Joker { InstanceId = "kick" + (S.NextId++), Def = lastJokerDef, KickerSource = joker };
                Hand.Add(MakeJokerCard(kickCopy));
                AddLog("You used " + joker.Name + ": it becomes " + lastJokerDef.Name, true);
                Emit(new GameEvent { Type = EventType.Discard, Card = card, Player = You, Source = "player_action" });
                FinishJoker(after);
                return;
            }

            AddLog("You used " + joker.Name + " (free)", true);
            var def = joker.Def;
            if (def.HasRaise)
            {
                // The player is asked for a raise when the raise is optional or its range is wider
                // than one value. Without a required raise the list starts with "Use" for no
                // raise: with a range of 1 to 3 the options are Use, Raise 1, Raise 2, Raise 3,
                // and choice 2 gives (1 - 1) + 2 = 2.
                if (!def.RaiseRequired || def.RaiseMin != def.RaiseMax)
                {
                    var o = new List<string>();
                    if (!def.RaiseRequired) o.Add("Use");
                    for (int i = def.RaiseMin; i <= def.RaiseMax; i++) o.Add($"Raise {i}");
                    int first = def.RaiseRequired ? def.RaiseMin : def.RaiseMin - 1;
                    AskOptions(joker.Name, def.Description, o,
                               i => { FireJoker(card, joker, after,
                                   def.RaiseRequired ? first + i : (i == 0 ? 0 : first + i)); }, joker);
                    return;
                }
            }
            // No choice is needed here: a required raise is fixed at RaiseMin, and otherwise there
            // is no raise.
            FireJoker(card, joker, after, def.RaiseRequired ? def.RaiseMin : 0);
        }

        void FireJoker(Card card, Joker joker, DrawChoice after, int raise)
        {
            var risen = new List<Card>();
            // The raise is queued before the effect is scheduled. The Matchmaker Joker also passes
            // its raise as the third argument.
            if (raise > 0) QueueRaise(raise, risen, joker.Def.Id == "sj_matchmaker" ? raise : 0);
            Later(() => {
                // currentRaise and currentRisen are set only while the effect runs, so
                // ApplyJokerEffect can read the raise. grimoireRaise keeps it for a Recipe Book
                // repeat.
                currentRaise = raise; currentRisen = risen;
                ApplyJokerEffect(joker, after);
                currentRaise = 0;
                grimoireRaise = raise;
                JokerTail(card, joker);
                // When the effect opened a choice, FinishJoker waits for the Resolve method to
                // call it. A PickChoice marked NotJoker is the one case that still lets the Joker
                // finish here.
                if (Pending == null || (Pending is PickChoice pc && pc.NotJoker))
                    Later(() => FinishJoker(after));
            });
        }
        void JokerTail(Card card, Joker joker)
        {
            GrimoireQueue(joker);
            // Copier Jokers do not become the last Joker, so a Kicker always copies a Joker that
            // is not a copier.
            if (!IsCopier(joker.Def)) lastJokerDef = joker.Def;
            bool used = false;
            if (joker.UsesLeft.HasValue && --joker.UsesLeft <= 0)
            { S.JokerPile.Remove(joker); used = true; AddLog(joker.Name + " is used up!", true); }
            if (joker.Def.Consume)
            { S.JokerPile.Remove(joker); used = true; AddLog(joker.Name + " is Consumed", true); }
            Emit(new GameEvent { Type = EventType.Discard, Card = card, Player = You, Source = "player_action" });
            // A Kicker copy hands back its source Kicker to the round pile. A normal Joker goes
            // back only if it was not used up or Consumed, and only if LimitSpent and FragileSpent
            // allow it. card is null when the Recipe Book fires a Joker again.
            var host = joker.KickerSource ?? (used ? null : joker);
            bool spent = host != null && host == joker && LimitSpent(joker);
            if (host != null && !spent && !FragileSpent(host)) roundPile.Add(host);
        }
        void FinishJoker(DrawChoice after)
        {
            if (S.Phase != Phase.Round) return;
            // The repeat runs through FireJoker, which calls FinishJoker again, so the draw and
            // turn-end logic below runs once, after the last firing.
            if (grimoireQueued != null)            // the Recipe Book: a second effect, through the same hold
            {
                var j2 = grimoireQueued; grimoireQueued = null;
                AddLog("Recipe Book: " + j2.Name + " fires again", true); Pulse("relic_grimoire");
                int raise = grimoireRaise;
                Later(() => FireJoker(null, j2, after, raise));
                return;
            }
            // With no draw owed, the turn goes on unless Borrowed Time is held, which ends it at
            // once.
            if (after == DrawChoice.None) { CheckDeath(); if (S.Phase == Phase.Round && IsPlayerTurn && HasCurse(CurseKind.BorrowedTime))
                { AddLog("Borrowed Time: your Turn Ends", true); PulseCurse(CurseKind.BorrowedTime); EndPlayerTurn(); } return; }
            Card c;
            // A discard-pile draw takes the top card. When that pile is empty it falls back to the
            // stock. Either draw ends the turn.
            if (after == DrawChoice.DiscardPile && R.DiscardPile.Count > 0)
            {
                c = R.DiscardPile[R.DiscardPile.Count - 1]; R.DiscardPile.RemoveAt(R.DiscardPile.Count - 1); Hand.Add(c);
                NoteDrawn(c);
                Emit(new GameEvent { Type = EventType.Draw, Card = c, Player = You, Source = "player_action" });
                AddLog($"  → took {c}");
            }
            else
            {
                c = DrawFor(You, "player_action");
                AddLog("  → Drew " + Show(c));
            }
            EndPlayerTurn();
        }

        /// <summary>
        /// Passing is allowed only when the player cannot call Show and has no legal move.
        /// </summary>
        public bool CanPass => IsPlayerTurn && Pending == null && !CanCallShow && !HasLegalMove;

        // a Card you can play leaves nothing to pass for — the two-Card Discard counts each Card too
        public bool HasLegalMove
        {
            get
            {
                // Checked in order: any usable Joker, then any single card that is a valid
                // discard, then the first two discardable cards as a pair. Only that first pair is
                // tried, not every pair.
                if (Hand.Any(CanUseJoker)) return true;
                if (Hand.Any(c => Options(new List<Card> { c }).Valid)) return true;
                return Hand.Where(IsDiscardable).Take(2).ToList() is var pair && pair.Count == 2 && Options(pair).Valid;
            }
        }

        public bool Pass()
        {
            Act("Draw and pass");
            if (!CanPass) return false;
            // A pass is one draw from the stock, which may be empty, followed by a normal turn
            // end.
            Entry(() => { var c = DrawFor(You, "player_action"); AddLog("You had no Cards to play → Drew " + Show(c)); EndPlayerTurn(); });
            return true;
        }

        public bool PlayerShow()
        {
            Act("Call Show");
            if (!CanCallShow) return false;
            AddLog("You called Show!", true);
            // Shoot the Moon is decided before the Show resolves. It needs the relic and a called
            // total of exactly 0.
            moonShot = HasRelic("relic_shoot_the_moon") && PlayerCallSum() == 0;
            if (moonShot) { AddLog("Shoot the Moon: a Total of 0 — double Show damage!", true); Pulse("relic_shoot_the_moon"); }
            Emit(new GameEvent { Type = EventType.ShowCalled, Player = You });
            // The player passes 0 as the caller; the Nightcap passes null.
            CallShow(0);
            return true;
        }

        /// <summary> Show-moment drinks held that can be poured at the Show. </summary>
        public List<DrinkDef> ShowDrinksNow => R == null ? new List<DrinkDef>()
            : S.Drinks.Where(d => d.Moment == DrinkMoment.Show).Distinct().ToList();
        void CallShow(int? callerId)
        {
            // The Show is carried out first. If the player holds Show drinks and HoldShowForDrink
            // is set, scoring waits for PourShowDrink. Otherwise AutoShowDrink picks a drink, and
            // null means none.
            Rules.ExecuteShow(R, callerId);
            var owned = ShowDrinksNow;
            if (owned.Count > 0 && HoldShowForDrink) { AwaitingShowDrink = true; return; }
            FinishShow(owned.Count > 0 ? AutoShowDrink?.Invoke(this) : null);
        }
        /// <summary> The player's choice to spend one held Show-moment drink, or none, after
        /// seeing the revealed damage. Calling Show without pouring is a decision too. </summary>
        public bool PourShowDrink(DrinkDef drink)
        {
            Act("Show Drink: " + (drink?.Name ?? "none"));
            // Accepted only while a Show is waiting on a drink choice. A null drink scores the
            // Show with nothing poured.
            if (!AwaitingShowDrink) return false;
            AwaitingShowDrink = false;
            FinishShow(drink);
            return true;
        }
        void FinishShow(DrinkDef drink)
        {
            // The drink is used only if it is a Show-moment drink, is still held and is actually
            // removed from S.Drinks. The Show is scored in every case.
            if (drink != null && drink.Moment == DrinkMoment.Show && ShowDrinksNow.Contains(drink)
                && S.Drinks.Remove(drink)) { ShowDrink = drink; AddLog("You pour " + drink.Name + ": " + drink.Description, true); Poured(); }
            ScoreTheShow();
        }
        /// <summary> The Nightcap calls the Show for you once the round runs past its sixth Turn. </summary>
        bool NightcapShow()
        {
            // Triggers from turn 7 onward while the Nightcap is being drunk and the round is still
            // going.
            if (!Drinking(DrinkKind.Nightcap) || R == null || R.RoundOver || R.TurnNumber <= 6) return false;
            AddLog("Last orders: Nightcap calls the Show", true);
            CallShow(null);
            return true;
        }

        // ---------- Joker effects ----------
        void ApplyJokerEffect(Joker joker, DrawChoice after)
        {
            // Instant effects happen at once. Tender, Mimic, Whittle and Swap may set Pending
            // instead, which stops the Joker until a Resolve method or the player answers.
            var def = joker.Def;
            switch (def.Effect)
            {
                case JokerEffect.Heal:
                    HealPlayer(def.Amount);
                    AddLog($"  Healed {def.Amount} HP");
                    break;
                case JokerEffect.Flood:                 // each Enemy Draws N, you Draw 1
                    foreach (var e in S.Players.Where(p => p.IsBot))
                        for (int i = 0; i < def.Amount; i++) DrawFor(e, "effect");
                    DrawFor(You, "effect");
                    AddLog($"  Every Enemy Drew {def.Amount}, you Drew 1");
                    break;
                case JokerEffect.AllDraw:
                    // Draws go in turn order starting with the current player, so with 3 players
                    // and current index 2 the order is 2, 0, 1. When the stock runs out, the
                    // players later in the order get nothing.
                    for (int i = 0; i < S.Players.Count; i++)
                    {
                        var p = S.Players[(R.CurrentPlayerIndex + i) % S.Players.Count];
                        for (int n = 0; n < def.Amount; n++) DrawFor(p, "effect");
                    }
                    AddLog($"  Everyone Drew {def.Amount}");
                    break;
                case JokerEffect.DamageBots:
                    DealDamageToBots(def.Amount);
                    AddLog($"  {def.Amount} damage to every Enemy");
                    break;
                case JokerEffect.GainMoney:
                    EarnMoney(def.Amount);
                    AddLog($"  Gained ${def.Amount}");
                    break;
                case JokerEffect.DrawAndMoney:
                    {
                        var c = DrawFor(You, "effect"); EarnMoney(def.Amount);
                        AddLog($"  Drew {Show(c)}, gained ${def.Amount}");
                        break;
                    }
                case JokerEffect.HealPerCard:
                    {
                        // Healing is capped by Amount: with 5 cards in hand and Amount 3, the
                        // player heals 3.
                        int heal = Math.Min(Hand.Count, def.Amount);
                        HealPlayer(heal);
                        AddLog($"  Healed {heal} HP ({Hand.Count} Cards in Hand)");
                        break;
                    }
                case JokerEffect.LowestSumDraws:
                    {
                        // Every player tied for the lowest total draws, the human included.
                        int minS = S.Players.Min(TotalFor);
                        var lows = S.Players.Where(p => TotalFor(p) == minS).ToList();
                        foreach (var p in lows) for (int i = 0; i < def.Amount; i++) DrawFor(p, "effect");
                        AddLog($"  {string.Join(", ", lows.Select(p => p.Name))} had the lowest total ({minS}) — Drew {def.Amount}", true);
                        break;
                    }
                case JokerEffect.FewestCardsDraws:
                    {
                        int fewest = S.Players.Min(p => p.Hand.Count);
                        var low = S.Players.Where(p => p.Hand.Count == fewest).ToList();
                        foreach (var p in low) for (int i = 0; i < def.Amount; i++) DrawFor(p, "effect");
                        AddLog($"  {string.Join(", ", low.Select(p => p.Name))} had the fewest Cards ({fewest}) — Drew {def.Amount}", true);
                        break;
                    }
                case JokerEffect.Tender:
                    {
                        var opts = Hand.Where(c => !c.IsCurse).ToList();      // a Curse can't be thrown away
                        if (opts.Count == 0) { AddLog("  Settle Up: no Cards to Discard"); break; }
                        Pending = new TenderChoice { Joker = joker, DrawFrom = after, Cards = opts };
                        break;
                    }
                case JokerEffect.Encore:
                    encore++;
                    AddLog($"  Your Discard this Turn may hold {1 + encore} Ranks");
                    break;
                case JokerEffect.Mulligan:
                    {
                        var throwaway = Hand.Where(IsDiscardable).ToList();   // not the free Joker, no Curses
                        foreach (var c in throwaway) EffectDiscard(c);
                        // The redraw is the number of cards thrown minus Amount, never below zero:
                        // throwing 5 with Amount 2 draws 3.
                        int redraw = Math.Max(0, throwaway.Count - def.Amount);
                        for (int i = 0; i < redraw; i++) DrawFor(You, "effect");
                        AddLog($"  Fresh Deck: threw {throwaway.Count}, Drew {redraw}", true);
                        break;
                    }
                case JokerEffect.Mimic:
                    {
                        var opts = Hand.Where(c => !c.IsSpecial).ToList();    // no Joker, no Curse
                        if (opts.Count >= 2) Pending = new MimicChoice { Joker = joker, DrawFrom = after, Cards = opts };
                        else AddLog("  Impersonator: not enough Cards");
                        break;
                    }
                case JokerEffect.Gift:
                    {
                        var card = HighestMovable;
                        // The card goes to the Enemy with the lowest total.
                        var lowest = S.Players.Where(p => p.IsBot).OrderBy(TotalFor).FirstOrDefault();
                        if (card == null || lowest == null) { AddLog("  Party Favour: nothing to give"); break; }
                        GiveCard(card, Hand, lowest);
                        AddLog($"  Party Favour: {card} goes to {lowest.Name}", true);
                        break;
                    }
                case JokerEffect.Whittle:
                    {
                        var opts = Hand.Where(c => c.IsPlain).ToList();
                        if (opts.Count > 0) Pending = new WhittleChoice { Joker = joker, DrawFrom = after, Cards = opts };
                        else AddLog("  Whittle: nothing to whittle");
                        break;
                    }
                case JokerEffect.Swap:
                    {
                        var mine = Movable(Hand);
                        // A trade needs a movable card of the player's and at least one Enemy
                        // holding a card that is not a Curse.
                        if (mine.Count > 0 && S.Players.Any(p => p.IsBot && p.Hand.Any(c => !c.IsCurse)))
                            Pending = new SwapChoice { Joker = joker, DrawFrom = after, Cards = mine };
                        else AddLog("  Switcheroo: nothing to trade");
                        break;
                    }
                case JokerEffect.Flipped:
                    ApplyFlippedJoker(joker);
                    break;
                case JokerEffect.None: break;
                default: ApplyExtraJoker(joker, after); break;
            }
        }
        /// <summary> Impersonator: a chosen Card takes on the Rank of another Card. </summary>
        public bool ResolveMimic(Card source, Card target)
        {
            Act($"Impersonator: {CardList(source)} into {CardList(target)}");
            // Both cards must be different, must be among the offered cards and must still be in
            // the hand.
            if (!(Pending is MimicChoice m) || source == null || target == null || source == target) return false;
            if (!m.Cards.Contains(source) || !m.Cards.Contains(target) || !Hand.Contains(source) || !Hand.Contains(target)) return false;
            // The shift is measured from the source's base rank to the target's current rank. A
            // base of 3 and a target of 9 gives a shift of 6. Exchangeable is cleared before
            // MarkExchangeable runs on the card.
            source.RankShift = (int)target.Rank - (int)source.BaseRank;
            source.Exchangeable = false;
            MarkExchangeable(source);
            Pending = null;
            AddLog($"Impersonator: {Card.RankLabel(source.BaseRank)}{Card.SuitSymbol(source.Suit)} now counts as {Card.RankLabel(source.Rank)}", true);
            Entry(() => FinishJoker(m.DrawFrom));
            return true;
        }
        /// <summary> Whittle: one Card is worth less. </summary>
        public bool ResolveWhittle(Card card)
        {
            Act("Whittle: " + CardList(card));
            if (!(Pending is WhittleChoice w) || !w.Cards.Contains(card) || !Hand.Contains(card)) return false;
            Pending = null;
            // The shift adds to any earlier shift, so whittling the same card twice lowers it by
            // twice Amount.
            card.ValueShift -= w.Joker.Def.Amount;
            AddLog($"Whittle: your {card} is now worth {card.Value}", true);
            Entry(() => FinishJoker(w.DrawFrom));
            return true;
        }
        /// <summary> Switcheroo: your Card for a random Card of a random Enemy. </summary>
        public bool ResolveSwap(Card card)
        {
            Act("Switcheroo: " + CardList(card));
            if (!(Pending is SwapChoice sw) || !sw.Cards.Contains(card) || !Hand.Contains(card)) return false;
            // Enemies are checked again at this point. If none has a card that is not a Curse, no
            // trade happens, but the Joker still finishes.
            var enemies = S.Players.Where(p => p.IsBot && p.Hand.Any(c => !c.IsCurse)).ToList();   // Curses are untradeable
            Pending = null;
            if (enemies.Count > 0)
            {
                var enemy = Rng.Pick(enemies);
                var take = Rng.Pick(enemy.Hand.Where(c => !c.IsCurse).ToList());
                GiveCard(card, Hand, enemy); GiveCard(take, enemy.Hand, You);
                AddLog($"Switcheroo: your {card} for {enemy.Name}'s {take}", true);
            }
            Entry(() => FinishJoker(sw.DrawFrom));
            return true;
        }
    }
}
