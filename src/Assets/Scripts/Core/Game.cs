/*
 * Manages one round of play for the human player. It deals each round: building the deck from
 * stored deck mods, paints and lightens, landing a curse every third round, and resetting
 * per-round state. It drives each player turn's upkeep, applies curse effects by turn number, and
 * checks which discards and match kinds the player's selection allows. It adjusts HP when relics
 * are gained or lost, and queues card ids for the UI to flash. Run state lives in S and round
 * state in R. StartRound must run before BeginPlayerTurn, which runs Upkeep at most once per turn.
 * Gaining a relic or a curse rebuilds the event pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// Copies the queue before clearing it, so each pulse is handed out once. Returning the
        /// live list and then clearing it would give the caller an empty list.
        /// </summary>
        public List<string> TakePulses()
        {
            var r = new List<string>(pulses);
            pulses.Clear();
            return r;
        }
        /// <summary>
        /// Null or empty ids are dropped. Each accepted id is queued, counted, and recorded through
        /// RecProc.
        /// </summary>
        public void Pulse(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            pulses.Add(id);
            pulseCount++;
            RecProc(id);
        }
        /// <summary>
        /// One pulse per matching debuff, so a curse kind carried twice pulses its id twice.
        /// </summary>
        void PulseCurse(CurseKind k)
        {
            // Pulse every active curse of this kind.
            foreach (var d in S.Debuffs) if (d.Def.Kind == k) Pulse(d.Def.Id);
        }

        /// <summary>Pulse the card that carries a trigger's effect. "#copy" ids mark a
        /// trigger that was copied, so the copying card reacts as well as the original.</summary>
        public void PulseTrigger(string triggerId)
        {
            if (triggerId == null) return;
            // Example: "relic_x_trigger#copy1" pulses relic_copycat, is cut to "relic_x_trigger",
            // and then pulses "relic_x".
            int i = triggerId.IndexOf("#copy", StringComparison.Ordinal);
            if (i >= 0) { Pulse("relic_copycat"); triggerId = triggerId.Substring(0, i); }
            // A trigger id may end in "_trigger"; the card that earns it is the bare id.
            Pulse(triggerId.EndsWith("_trigger")
                ? triggerId.Substring(0, triggerId.Length - "_trigger".Length) : triggerId);
        }
        /// <summary>
        /// A missing id is looked up as "". EnsureNextCurse treats a null result as having no curse
        /// on deck.
        /// </summary>
        public DebuffDef NextCurse => Content.FindDebuff(S.NextCurseId ?? "");

        /// <summary>Which round the on-deck curse lands in — for the UI's countdown.</summary>
        public int NextCurseRound
        {
            get
            {
                // Curses land in rounds divisible by 3 (see StartRound). Round 6 before play gives
                // 6. Round 6 during play gives 9, because that curse has already landed. Round 4
                // gives (1+1)*3 = 6.
                bool landingNow = S.Round % 3 == 0 && S.Phase == Phase.Round;
                return S.Round % 3 == 0 && !landingNow
                    ? S.Round
                    : (S.Round / 3 + 1) * 3;
            }
        }

        /// <summary>The on-deck curse is dealt ahead of time, so the table can show it plainly.</summary>
        public void EnsureNextCurse()
        {
            // Rolls only when nothing is on deck, so repeated calls keep the same curse.
            if (NextCurse == null) RollNextCurse();
        }

        /// <summary>
        /// Compares definitions by reference. Once every curse is carried, the pool falls back to
        /// the full list, so a held curse can be rolled again.
        /// </summary>
        void RollNextCurse()
        {
            // Roll the next curse from those the player does not already carry.
            var pool = Content.Debuffs.Where(d => S.Debuffs.All(a => a.Def != d)).ToList();
            S.NextCurseId = Rng.Pick(pool.Count > 0 ? pool : Content.Debuffs).Id;
        }

        /// <summary>
        /// Bots are totalled by the plain rule sum; the human is totalled by PlayerHandSum.
        /// </summary>
        public int TotalFor(Player p) => p.IsBot ? Rules.HandSum(p.Hand) : PlayerHandSum();
        /// <summary>With Court Fusion, Jacks and Kings count as Queens.</summary>
        public Rank EffectiveRank(Rank r) =>
            HasRelic("relic_court_fusion") && (r == Rank.J || r == Rank.K) ? Rank.Q : r;

        /// <summary>Whether a rank counts as this round's Gate Rank.</summary>
        bool IsGateRank(Rank r) => R != null && EffectiveRank(r) == EffectiveRank(R.GateRank);

        /// <summary>
        /// Null or non-plain cards never count. A wild counts as any rank except the Gate Rank. A
        /// fixed card compares effective ranks, so with Court Fusion a Jack counts as a King.
        /// </summary>
        public bool CountsAs(Card c, Rank r)
        {
            if (c == null || !c.IsPlain) return false;
            return c.Wild
                ? !IsGateRank(r)
                : EffectiveRank(c.Rank) == EffectiveRank(r);
        }

        /// <summary>The effective rank of every fixed (non-joker, non-wild) card in a group.</summary>
        IEnumerable<Rank> FixedRanks(IEnumerable<Card> cards)
            => cards.Where(c => !c.IsNaturalJoker && !c.Wild).Select(c => EffectiveRank(c.Rank));

        /// <summary>Marks the cards the player may exchange.</summary>
        void MarkExchangeable(Card c)
        {
            // The flag is only ever set to true, never cleared. Special, curse and anchored cards
            // are left as they were. The first test reads as Joker OR (fixed AND Gate Rank).
            if (c.IsSpecial || c.IsCurse || c.Anchored) return;
            // Natural Jokers and fixed cards of the Gate Rank.
            if (c.IsNaturalJoker || !c.Wild && IsGateRank(c.Rank)) c.Exchangeable = true;
            // Doggy Bag: fed cards.
            if (c.Fed > 0 && HasRelic("relic_doggy_bag")) c.Exchangeable = true;
        }

        /// <summary>Three or more cards without a natural Joker whose fixed cards form a run.</summary>
        bool IsStraight(IReadOnlyList<Card> cards)
        {
            // Compares BaseRank, not EffectiveRank, so Court Fusion does not bend straights.
            if (cards.Count < 3 || cards.Any(c => c.IsNaturalJoker || c.IsSpecial)) return false;
            var fixed_ = cards.Where(c => !c.Wild).ToList();
            // With zero or one fixed card, the wilds can always complete a run of three or more.
            if (fixed_.Count <= 1) return true;
            // The run is tried with the Ace high and then low. Q, K, A scores 12, 13, 14 and
            // passes.
            if (FitsRun(fixed_.Select(c => c.BaseRank == Rank.A ? 14 : (int)c.BaseRank).ToList())   // Ace high
                || FitsRun(fixed_.Select(c => (int)c.BaseRank).ToList())) return true;
            return false;
            bool FitsRun(List<int> vals)
            {
                // Duplicate ranks fail. Otherwise every fixed rank must lie within Count of the
                // lowest, and the wilds fill the gaps. Example: 5, wild, 7 has a span of 2, which
                // is below 3, so it passes. 2, wild, 9 has a span of 7 and fails.
                if (vals.Distinct().Count() != vals.Count) return false;
                int lo = vals.Min();
                return vals.All(v => v - lo < cards.Count);          // ranks within reach
            }
        }

        bool IsValidPlayerDiscard(IReadOnlyList<Card> cards)
        {
            // Fifteen, flush and Joker permissions are checked before the Gate Rank rule, so they
            // can pass a group that rule would reject.
            if (cards.Count == 0 || cards.Any(c => c.IsSpecial)) return false;
            if (IsFifteen(cards) || IsFlush(cards)) return true;
            if (JokerAllowsDiscard(cards)) return true;
            var fixedRanks = FixedRanks(cards).ToList();
            // A group made only of wilds is always allowed.
            if (fixedRanks.Count == 0) return true; // only wild cards
            // Wilds may not be discarded alongside fixed Gate Rank cards.
            if (cards.Any(c => c.Wild) && fixedRanks.Any(r => IsGateRank(r))) return false;
            // Encore N allows N+1 distinct fixed ranks. With encore 1, a 4 and a 9 may go
            // together.
            if (encore > 0 && fixedRanks.Distinct().Count() <= 1 + encore) return true;    // Encore: N+1 ranks
            if (!HasRelic("relic_straights")) return Rules.IsValidDiscard(cards, EffectiveRank);
            // With Straights, a multi-card group that is not a straight passes only if it holds a
            // Haunted card and also meets the ordinary rule.
            if (cards.Count == 1 || IsStraight(cards)) return true;
            return cards.Any(c => c.Haunted) && Rules.IsValidDiscard(cards, EffectiveRank);
        }

        bool PlayerMatchesTop(IReadOnlyList<Card> cards)
        {
            if (CannotMatch) return false;
            // More than one distinct fixed rank can never match the top discard.
            if (FixedRanks(cards).Distinct().Count() > 1) return false;
            return Rules.Matches(cards, R.TopDiscard, EffectiveRank, R.GateRank);
        }

        /// <summary>Soft Shoe: cards one rank below the top discard soft-match it.</summary>
        bool PlayerSoftMatchesTop(IReadOnlyList<Card> cards)
        {
            // A missing or non-plain top discard never soft-matches. Non-plain selected cards are
            // ignored, and at least one plain card is required.
            if (!HasRelic("relic_soft_shoe")) return false;
            var top = R.TopDiscard;
            if (top == null || !top.IsPlain) return false;
            int topRank = (int)EffectiveRank(top.Rank);
            var plain = cards.Where(c => c.IsPlain).ToList();
            // Example: with the top at 8, fixed 7s soft-match. A wild soft-matches unless 7 is the
            // Gate Rank. A top with value 1 has no rank below it.
            return plain.Count > 0 && plain.All(c => c.Wild
                ? !IsGateRank((Rank)(topRank - 1)) && topRank > 1
                : (int)EffectiveRank(c.Rank) - topRank == -1);
        }

        /// <summary>
        /// Each rejection returns the default options, which are not Valid. The checks run in
        /// order, so an earlier rule wins over a later one.
        /// </summary>
        public DiscardOptions Options(IReadOnlyList<Card> sel)
        {
            var o = new DiscardOptions();
            // Any selection made outside the player's own unblocked turn is rejected.
            if (!IsPlayerTurn || Pending != null || AwaitingBeat || sel == null || sel.Count == 0) return o;
            // Special cards are used on their own. A multi-card selection holding one only gets a
            // hint.
            if (sel.Any(c => c.IsSpecial))
            {
                if (sel.Count == 1)
                {
                    o.IsJoker = true;
                    o.Sleeping = IsSleeping(sel[0]);
                    o.Valid = CanUseJoker(sel[0]);
                    if (o.Sleeping)
                    {
                        int left = SleepTurnsLeft(sel[0]);
                        o.Hint = left > 1
                            ? $"This Joker is sleeping — it wakes in {left} Turns"
                            : "This Joker is sleeping — it wakes next Turn";
                    }
                }
                else o.Hint = "Jokers are used on their own";
                return o;
            }
            if (sel.Any(c => !IsDiscardable(c))) return o;
            // While an Enthralled card is held, only that card alone may be discarded.
            if (HoldingEnthralled && (sel.Count != 1 || !sel[0].Enthralled)) return o;
            if (sel.Count > 1 && sel.Any(c => c.IsCurse)) return o;
            bool sloth = HasCurse(CurseKind.Sloth);
            bool haunted = sel.Any(c => c.Haunted);
            // Sloth caps a discard at two cards unless a Haunted card is in it.
            if (sloth && sel.Count > 2 && !haunted) return o;
            // A lone curse card is always valid and never matches.
            if (sel.Count == 1 && sel[0].IsCurse)
            {
                o.Valid = true;
                return o;
            }
            // Tally: every third discard of the round is a match.
            bool tally = HasRelic("relic_tally") && (discardsThisRound + 1) % 3 == 0;
            if (!IsValidPlayerDiscard(sel))
            {
                o.Hint = encore > 0 ? $"Encore: up to {1 + encore} Ranks"
                    : HasRelic("relic_straights") ? "Discard one Card or a straight of 3+"
                    : "Cards must share a Rank";
                return o;
            }
            o.Valid = true;
            // A straight skips the match checks entirely.
            o.Straight = HasRelic("relic_straights") && IsStraight(sel);
            if (!o.Straight)
            {
                o.Match = PlayerMatchesTop(sel);
                o.SoftMatch = !o.Match && PlayerSoftMatchesTop(sel);
            }
            // Tally, Shed Shell and Belly Up turn a non-match into a full match and clear any soft
            // match.
            if (!o.Match && tally)
            {
                o.Match = true;
                o.SoftMatch = false;
            }
            if (!o.Match && HasRelic("relic_shed_shell") && sel.Any(c => c.Clinging && c.Clung >= 1))
            {
                o.Match = true;
                o.SoftMatch = false;
            }
            if (!o.Match && HasRelic("relic_belly_up") && sel.Any(c => c.Fed >= 2))
            {
                o.Match = true;
                o.SoftMatch = false;
            }
            // Reverse Turn marks only discards that do not match.
            if (HasRelic("relic_reverse_turn") && !o.Match) o.Tempo = true;
            return o;
        }

        /// <summary>
        /// Needs the player's own turn with nothing pending and no action taken yet, then every
        /// relic and drink restriction must pass and the call sum must be within the threshold.
        /// </summary>
        public bool CanCallShow => IsPlayerTurn && Pending == null && !TurnActed && !AwaitingBeat
            ? !S.Relics.Any(r => r.Mods.CannotCallShow)
                && !(Drinking(DrinkKind.BlackCoffee) && R.TurnNumber < 8)
                && !TooEarlyToShow
                && PlayerCallSum() <= ShowThreshold
            : false;

        /// <summary>
        /// Any single relic with the mod locks HP.
        /// </summary>
        bool HpLocked => S.Relics.Any(r => r.Mods.CannotLoseHp);

        /// <summary>How many cards of each rank, and how many natural Jokers, the deck holds.</summary>
        public Dictionary<Rank, int> DeckCounts(out int naturalJokers)
        {
            var counts = new Dictionary<Rank, int>();
            for (var r = Rank.A; r <= Rank.K; r++) counts[r] = 8;
            naturalJokers = 8;
            foreach (var d in S.DeckMods)
            {
                if (d.Add && d.NaturalJoker) naturalJokers++;
                else if (d.Add) counts[d.Rank]++;
                else if (counts[d.Rank] > 0) counts[d.Rank]--;
            }
            return counts;
        }

        public void AddLog(string text, bool important = false)
        {
            // The line is recorded before trimming. The list keeps only the newest 200 entries.
            Log.Add(new LogLine { Text = text, Important = important });
            RecLog(text, important);
            if (Log.Count > 200) Log.RemoveRange(0, Log.Count - 200);
        }

        /// <summary>
        /// Only cards whose id maps to this player's id are returned. Cards without an owner entry
        /// are skipped.
        /// </summary>
        public IEnumerable<Card> SetAsideOf(Player p)
            => SetAside.Where(c => setAsideBy.TryGetValue(c.Id, out int owner) && owner == p.Id);

        public bool CursedThisRound { get; private set; }

        /// <summary>
        /// Order matters. The curse and pipeline rebuild come before dealing. Per-round state is
        /// reset after dealing, and the phase is set before the round is announced.
        /// </summary>
        public void StartRound(DrinkDef roundDrink = null)
        {
            CursedThisRound = false;
            // Curse rounds are multiples of 3. The pipeline is rebuilt so the new curse's triggers
            // register.
            if (S.Round % 3 == 0)
            {
                SpawnCurse();
                CursedThisRound = true;
                RebuildPipeline();
            }
            RoundDrink = roundDrink;
            ShowDrink = null;
            AwaitingShowDrink = false;
            SetAside.Clear();
            setAsideBy.Clear();
            int extraDealt = roundDrink != null && roundDrink.Kind == DrinkKind.Gin ? 2 : 0;
            int dealShift = extraDealt;
            // Grog replaces Gin's shift. For example, a hand size of 9 gives a shift of 2.
            if (roundDrink != null && roundDrink.Kind == DrinkKind.Grog) dealShift = PlayerHandSize - 7;
            var deck = BuildDeck();
            var stacked = StackedDealFor?.Invoke(S.Round);
            bool isStacked = stacked != null;
            // A stacked deal orders the deck, and CreateRound then receives false as its last
            // argument.
            if (isStacked) deck = Tutorial.Stack(deck, stacked, Rng);
            R = Rules.CreateRound(S.Players, PlayerHandSize + extraDealt, S.DealerIndex, deck, Rng, dealShift, !isStacked);
            wellspringThisRound = 0;
            PlayerDrawsLastTurn = 0;
            if (roundDrink != null)
            {
                AddLog("You pour " + roundDrink.Name + ": " + roundDrink.Description, true);
                Poured();
            }
            // Runs after dealing, so hands exist to set cards aside from.
            if (roundDrink != null && roundDrink.Kind == DrinkKind.SodaWater) SodaWaterSetAside();
            // Holds the round when no drink was poured but Barfly and a round-moment drink are
            // held. BeginPlayerTurn refuses to start while this is set.
            AwaitingRoundDrink = roundDrink == null && HoldShowForDrink && HasRelic("relic_barfly")
                && S.Drinks.Any(d => d.Moment == DrinkMoment.Round);
            roundPile.Clear();
            // Copies the Joker pile so Upkeep can consume it by pileIndex without altering the
            // stored pile. The tutorial keeps its order.
            roundPile.AddRange(S.JokerPile);
            if (!IsTutorial) Rng.Shuffle(roundPile);
            pileIndex = 0;
            sleeping.Clear();
            ResetExtraJokerState();
            ResetPressureRound();
            showHits.Clear();
            playerTurnBegun = false;
            playerTurnsThisRound = 0;
            JokerArrivedThisTurn = false;
            PlayerDrawsThisTurn = 0;
            TurnActed = false;
            ExchangedThisRound = false;
            ExchangedGateThisRound = false;
            ExiledThisRound = 0;
            FeaturedRank = null;
            Pending = null;
            Summary = null;
            Shop = null;
            // Runs after dealing so the fresh hand gets its exchange marks.
            foreach (var c in Hand) MarkExchangeable(c);
            jokersUsedThisTurn = 0;
            drawnOnTurn.Clear();
            discardsThisRound = 0;
            encore = 0;
            hazed.Clear();
            ResetRelicRoundState();
            // Captured before ResetRoundState, so the rebuild depends on the round that just
            // ended.
            bool hadConfirmed = confirmedThisRound.Count > 0;
            ResetRoundState();
            if (hadConfirmed) RebuildPipeline();
            DealRoundCurses();
            RoundStartKeywords();
            RoundUpkeepRelics();
            pipeline.ResetRoundFlags();
            S.Phase = Phase.Round;
            // Under Court Fusion, a Jack or King Gate becomes a Queen, so later comparisons see
            // one rank.
            R.GateRank = EffectiveRank(R.GateRank);
            AddLog($"— Round {S.Round} · Gate Rank {Card.RankLabel(R.GateRank)} · {S.Players[S.DealerIndex].Name} deals —", true);
            VultureDeal();
            Act($"Deal: Gate Card {R.GateCard}, Discard {R.TopDiscard}, {S.Players[S.DealerIndex].Name} deals"
                + (roundDrink != null ? ", " + roundDrink.Name + " poured" : ""));
            RecRoundStart(roundDrink);
            Emit(new GameEvent { Type = EventType.RoundStart });
        }

        /// <summary>Soda Water: everyone with two or more cards sets aside their highest plain card.</summary>
        void SodaWaterSetAside()
        {
            foreach (var p in S.Players)
            {
                var plain = p.Hand.Where(c => c.IsPlain).ToList();
                // Players holding fewer than two cards, or no plain card, keep their hands.
                if (p.Hand.Count < 2 || plain.Count == 0) continue;
                // Bots rank cards by Value and the human by EffectiveValue. A tie keeps the
                // earliest card in the hand.
                var highest = plain.OrderByDescending(c => p.IsBot ? c.Value : EffectiveValue(c)).First();
                p.Hand.Remove(highest);
                SetAside.Add(highest);
                // The owner is recorded so SetAsideOf can return the card later.
                setAsideBy[highest.Id] = p.Id;
            }
        }

        List<Card> BuildDeck()
        {
            var deck = Deck.Create();
            foreach (var m in S.DeckMods)
            {
                if (m.Add)
                {
                    deck.Add(m.NaturalJoker ? Card.NaturalJokerWithId(m.Id) : Card.WithId(m.Rank, m.Suit, m.Id));
                }
                else
                {
                    // Each removal takes the first non-Joker card of that rank, of any suit. If
                    // none is left, it does nothing.
                    int i = deck.FindIndex(c => !c.IsNaturalJoker && c.Rank == m.Rank);
                    if (i >= 0) deck.RemoveAt(i);
                }
            }
            if (S.Paints.Count > 0)
            {
                for (int i = 0; i < deck.Count; i++)
                {
                    // Paints recreate the card in the new suit, keeping its id.
                    if (!deck[i].IsNaturalJoker && S.Paints.TryGetValue(deck[i].Rank, out var suit) && deck[i].Suit != suit)
                        deck[i] = Card.WithId(deck[i].Rank, suit, deck[i].Id);
                }
            }
            // Lightens are applied last, so the shift lands on the repainted cards. The stored
            // value is negated.
            foreach (var c in deck)
            {
                if (!c.IsNaturalJoker && S.Lightens.TryGetValue(c.BaseRank, out int shift)) c.BaseShift = -shift;
            }
            return deck;
        }

        void SpawnCurse()
        {
            // Guarantees a curse is on deck. Rolling after adding it excludes the curse that just
            // landed.
            EnsureNextCurse();
            var curse = NextCurse;
            S.Debuffs.Add(new ActiveDebuff { Def = curse, Round = S.Round });
            RollNextCurse();
            AddLog("A curse falls: " + curse.Name + " — " + curse.Description, true);
            for (int i = 0; i < RelicCount("relic_darkstone"); i++)
            {
                // Each copy compounds on the new maximum. A max of 50 gains 5 to reach 55, then
                // the next copy gains 6 (5.5 rounded up).
                int gain = (int)Math.Ceiling(S.PlayerMaxHp * 0.1);
                S.PlayerMaxHp += gain;
                S.PlayerHp += gain;
                AddLog($"Black Pearl: +{gain} Max HP", true);
                Pulse("relic_darkstone");
            }
        }

        /// <summary>
        /// S.NextId is incremented so every curse card gets a distinct id.
        /// </summary>
        Card CurseCardFor(CurseCard kind) => Card.ForCurse($"curse_{kind}_{S.NextId++}", kind);

        void GiveCard(Card card, List<Card> from, Player to)
        {
            from.Remove(card);
            // A card handed over loses its haunt. Only the human's new cards get exchange marks.
            card.Haunted = false;
            if (!to.IsBot) MarkExchangeable(card);
            to.Hand.Add(card);
        }

        void DealRoundCurses()
        {
            // With no Dead Weight curse, both the loop and the pulse do nothing.
            for (int i = 0; i < CurseCount(CurseKind.DeadWeight); i++) Hand.Add(CurseCardFor(CurseCard.DeadWeight));
            PulseCurse(CurseKind.DeadWeight);
            if (HasCurse(CurseKind.Haunt))
            {
                // Targets the highest-value plain card. Ties go to TieRank descending, then
                // TieSuit ascending.
                var target = Hand.Where(c => c.IsPlain)
                    .OrderByDescending(c => c.Value).ThenByDescending(TieRank).ThenBy(TieSuit)
                    .FirstOrDefault();
                if (target != null)
                {
                    target.Haunted = true;
                    AddLog($"Haunt: your {target} is haunted", true);
                    PulseCurse(CurseKind.Haunt);
                }
            }
        }

        /// <summary>Runs each active curse's Turn upkeep; true when the Turn is skipped.</summary>
        bool TurnCurses(int turn)
        {
            bool skipped = false;
            // Each kind runs once, because CurseUpkeep scales by CurseCount itself. Using |= lets
            // every kind run even after one has skipped the turn.
            foreach (var kind in S.Debuffs.Select(d => d.Def.Kind).Distinct().ToList())
                skipped |= CurseUpkeep(kind, turn);
            return skipped;
        }

        bool CurseUpkeep(CurseKind kind, int turn)
        {
            // The turn is the player's 1-based turn count this round. Burn adds two cards per copy
            // on turns 3, 6 and so on.
            if (kind == CurseKind.Burn && turn % 3 == 0)
            {
                for (int i = 0; i < 2 * CurseCount(CurseKind.Burn); i++) Hand.Add(CurseCardFor(CurseCard.Burn));
                PulseCurse(CurseKind.Burn);
            }
            if (kind == CurseKind.Volatile) VolatileCurse();
            if (kind == CurseKind.LoadedDeck && turn % 3 == 0)
            {
                foreach (var bot in S.Players.Where(p => p.IsBot)) bot.Hand.Add(CurseCardFor(CurseCard.MinusOne));
                AddLog("Loaded Deck: every Enemy is dealt a −1", true);
                PulseCurse(CurseKind.LoadedDeck);
            }
            if (kind == CurseKind.HandMeDown && turn % 2 == 0)
            {
                // Every other turn, a random bot holding a non-curse card passes its highest-value
                // non-curse card.
                var givers = S.Players.Where(p => p.IsBot && p.Hand.Any(c => !c.IsCurse)).ToList();
                if (givers.Count > 0)
                {
                    var giver = Rng.Pick(givers);
                    var card = giver.Hand.Where(c => !c.IsCurse)
                        .OrderByDescending(c => c.Value).ThenByDescending(TieRank).ThenBy(TieSuit)
                        .First();
                    GiveCard(card, giver.Hand, You);
                    AddLog($"Hand-Me-Down: {giver.Name} passes you {card}", true);
                    PulseCurse(CurseKind.HandMeDown);
                }
            }
            if (kind == CurseKind.Enthralled && turn % 3 == 0)
            {
                Hand.Add(CurseCardFor(CurseCard.Enthralled));
                AddLog("Siren Song: a Siren, Enthralled — Discard it next", true);
                PulseCurse(CurseKind.Enthralled);
            }
            // Snip is the only upkeep that skips the turn, on turns 3, 6 and so on.
            if (kind == CurseKind.Snip && turn % 3 == 0)
            {
                AddLog("Snip: your Turn is skipped", true);
                PulseCurse(CurseKind.Snip);
                return true;
            }
            return false;
        }

        public void GrantRelic(RelicDef r)
        {
            // A null or already-held relic is ignored. The pipeline is rebuilt after the gain
            // effects so the relic's triggers register.
            if (r == null || S.Relics.Contains(r)) return;
            S.Relics.Add(r);
            OnRelicGained(r);
            RebuildPipeline();
        }

        void OnRelicGained(RelicDef r)
        {
            if (r.Mods.MaxHpBonus != 0)
            {
                S.PlayerMaxHp += r.Mods.MaxHpBonus;
                S.PlayerHp += r.Mods.MaxHpBonus;
            }
            if (r.Id == "relic_favourite")
            {
                // The rank value is 1 plus the floor of Rng.Next() times 13. The choice is then
                // flagged for the player.
                S.FavouriteRank = (Rank)(1 + (int)Math.Floor(Rng.Next() * 13d));
                FavouriteChoicePending = true;
            }
            if (r.Id == "relic_piggy_bank" && S.Phase == Phase.Shop) S.PiggyFresh = true;
            if (r.Id == "relic_nest_egg") S.NestEggWins = 0;
            if (r.Id == "relic_glass_cannon")
            {
                // Saves the current HP and max before setting both to 1. Overheal is cleared too.
                S.GlassCannonMaxHp = S.PlayerMaxHp;
                S.GlassCannonHp = S.PlayerHp;
                S.PlayerMaxHp = 1;
                S.PlayerHp = 1;
                S.Overheal = 0;
            }
        }

        void OnRelicLost(RelicDef r)
        {
            if (r.Mods.MaxHpBonus != 0)
            {
                S.PlayerMaxHp -= r.Mods.MaxHpBonus;
                // HP is clamped to the lowered maximum.
                S.PlayerHp = Math.Min(S.PlayerHp, S.PlayerMaxHp);
            }
            if (r.Id == "relic_glass_cannon" && S.GlassCannonMaxHp > 0)
            {
                // Max HP gained while holding the relic carries over. Saved 40 max and 30 HP with
                // a current max of 4 gives gained 3, max 43 and HP 33, with HP kept at least 1.
                // Zeroing marks that nothing is saved.
                int gained = S.PlayerMaxHp - 1;
                S.PlayerMaxHp = S.GlassCannonMaxHp + gained;
                S.PlayerHp = Math.Max(1, Math.Min(S.PlayerMaxHp, S.GlassCannonHp + gained));
                S.GlassCannonMaxHp = S.GlassCannonHp = 0;
            }
        }

        void RebuildPipeline()
        {
            // A fresh pipeline is built. Relic triggers register first, then copied triggers, then
            // curse triggers.
            pipeline = new EventPipeline();
            foreach (var r in S.Relics) pipeline.RegisterMany(r.Triggers);
            pipeline.RegisterMany(CopiedTriggers());
            foreach (var d in S.Debuffs) pipeline.RegisterMany(d.Def.Triggers);
        }

        public void BeginPlayerTurn()
        {
            // Upkeep sets playerTurnBegun, so repeated calls in one turn do nothing.
            if (!IsPlayerTurn || playerTurnBegun || AwaitingRoundDrink) return;
            if (NightcapShow()) return;
            Entry(Upkeep);
        }

        void Upkeep()
        {
            playerTurnBegun = true;
            // Last turn's draw count is saved before the counter resets.
            PlayerDrawsLastTurn = PlayerDrawsThisTurn;
            PlayerDrawsThisTurn = 0;
            discardedThisTurn = 0;
            TurnActed = false;
            ResetTurnState();
            glutAtTurnStart = GlutCount;
            playerTurnsThisRound++;
            bool jokerDue = AdvanceJokerRing(playerTurnsThisRound == 1, pileIndex < roundPile.Count);
            JokerArrivedThisTurn = false;
            OnPlayerTurnStartExtra();
            if (HasRelic("relic_shale")) shaleTurn = true;
            // On the first turn only, each copy heals the round number. Round 4 with two copies
            // heals 8.
            if (playerTurnsThisRound == 1 && RelicCount("relic_night_nurse") > 0)
            {
                int heal = S.Round * RelicCount("relic_night_nurse");
                HealPlayer(heal);
                AddLog($"Night Porter: Heal {heal}", true);
                Pulse("relic_night_nurse");
            }
            if (jokerDue && pileIndex < roundPile.Count)
            {
                JokerArrivedThisTurn = true;
                var joker = roundPile[pileIndex++];
                var card = MakeJokerCard(joker);
                Hand.Add(card);
                bool awake = AlarmWakes(joker);
                if (!awake)
                    sleeping[card.Id] = playerTurnsThisRound + (joker.Def.Sleep ?? AutoDrawSleep) + PressureSleep;
                // Value format: positive with +, negative with −, zero as 0.
                AddLog(string.Format("Drew {0} (worth {1:+0;-0;0}){2}", joker.Name, joker.Def.Value, awake ? "" : " [sleeping]"));
            }
            jokersUsedThisTurn = 0;
            encore = 0;
            marbleUses = 0;
            // A skipped turn ends at once, without relic upkeep or the deferred steps.
            if (S.Phase == Phase.Round && TurnCurses(playerTurnsThisRound))
            {
                EndPlayerTurn(true);
                return;
            }
            RelicUpkeep();
            // The three deferred steps are queued in this order.
            Later(DelayedJokerUpkeep);
            Later(CardUpkeep);
            Later(CheckHandSize);
        }

        Card MakeJokerCard(Joker j)
        {
            // The id combines the instance id with S.NextId, so repeat draws of one Joker get
            // distinct ids.
            var card = Card.ForJoker(string.Format("special_{0}_{1}", j.InstanceId, S.NextId++), j, j.Def.Value);
            card.Fleeting = j.RoundOnly;
            return card;
        }
    }
}
