using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// The longest unbroken run of Ranks among the plain, non-wild Cards, one Card per Rank; empty when shorter
        /// than two.
        /// </summary>
        private List<Card> LongestRun()
        {
            // Each Rank keeps one Card: the highest EffectiveValue, then the higher TieRank, then
            // the lower TieSuit. Wild Cards never take part.
            Dictionary<int, Card> byRank = PlainCards
                .Where(c => !c.Wild && c.Rank >= Rank.A)
                .GroupBy(c => (int)EffectiveRank(c.Rank))
                .ToDictionary(g => g.Key, g => g.OrderByDescending(EffectiveValue).ThenByDescending(TieRank).ThenBy(TieSuit).First());
            List<Card> best = new List<Card>();
            // A run is scanned only from its lowest Rank, where start - 1 is absent, so each run
            // is walked once.
            for (int start = 1; start <= 13; start++)
            {
                if (!byRank.ContainsKey(start) || byRank.ContainsKey(start - 1)) continue;
                List<Card> run = new List<Card>();
                for (int r = start; byRank.ContainsKey(r); r++) run.Add(byRank[r]);
                // With >=, a later start wins a tie. For runs 2-4 and 9-11, the run 9-11 is kept.
                if (run.Count >= best.Count) best = run;
            }
            // A lone Card is not a run, so a best length of 0 or 1 gives an empty list.
            return best.Count < 2 ? new List<Card>() : best;
        }

        // ------------------------------------------------------------------
        // Pressures: rules that switch on from a given Round onwards.
        // ------------------------------------------------------------------

        public IEnumerable<PressureDef> ActivePressures => Pressures.All.Where(p => S.Round >= p.Round);

        /// <summary>
        /// This is the first entry in Pressures.All order that has not yet started. It is null once
        /// every Pressure is active.
        /// </summary>
        public PressureDef NextPressure => Pressures.All.FirstOrDefault(p => S.Round < p.Round);

        /// <summary>
        /// An unknown id maps to int.MaxValue, so it never reads as on.
        /// </summary>
        public bool PressureOn(string id) => S.Round >= (Pressures.Find(id)?.Round ?? int.MaxValue);

        public int ExchangesThisRound { get; private set; }

        /// <summary>
        /// int.MaxValue means no cap while the Pressure is off. The Math.Max keeps the result at 0
        /// even if exchanges exceed GateCapPerRound.
        /// </summary>
        public int ExchangesLeft => !PressureOn("pressure_gate_cap") ? int.MaxValue : Math.Max(0, GateCapPerRound - ExchangesThisRound);

        private int PressureSleep => PressureOn("pressure_heavy_eyes") ? 1 : 0;

        /// <summary>
        /// This is always false between Rounds, when R is null.
        /// </summary>
        private bool TooEarlyToShow => PressureOn("pressure_late_show") && R != null && R.TurnNumber < LateShowTurn;

        /// <summary>
        /// The counter advances for every Card even while the Pressure is off. The hit starts at
        /// the second discard of the turn, using Fibonacci of one less. Discarding 4 Cards costs 0
        /// + 1 + 1 + 2 = 4 HP.
        /// </summary>
        private void BloodTax(int count)
        {
            for (int i = 0; i < count; i++)
            {
                discardedThisTurn++;
                if (PressureOn("pressure_blood_tax") && discardedThisTurn >= 2)
                {
                    int hit = Fibonacci(discardedThisTurn - 1);
                    DamagePlayer(hit);
                    AddLog($"Corkage: −{hit} HP", important: true);
                }
            }
        }

        /// <summary>
        /// This gives 1, 1, 2, 3, 5 for n = 1 to 5, and 1 for n of 0 or below. The loop stops at
        /// 40, so any n of 40 or more returns the value for 40 (102334155), which keeps the sum
        /// inside int.
        /// </summary>
        private static int Fibonacci(int n)
        {
            int prev = 1, cur = 1;
            for (int i = 2; i < Math.Min(n, 40); i++)
            {
                int next = prev + cur;
                prev = cur;
                cur = next;
            }
            return n > 2 ? cur : 1;
        }

        /// <summary>
        /// Both counters restart with the Round. ExchangesLeft and the Corkage cost read them.
        /// </summary>
        private void ResetPressureRound()
        {
            ExchangesThisRound = 0;
            discardedThisTurn = 0;
        }

        /// <summary>
        /// Which Suit is Trumping this Round, if any.
        /// </summary>
        public Suit? TrumpSuit { get; private set; }

        private void ResetRelicRoundState()
        {
            alarmsUsed = 0; lockpicksUsed = 0;
            grimoireUsed = false; grimoireQueued = null;
            jokerRing = 0;
            kingsAtShow = 0; moonShot = false; showPrepared = false;
            silverPay = false;
            marbleUses = 0;
            AwaitingSilverTongue = false;
            // The Trump roll draws from Rng only when the Relic is held, so holding it shifts
            // every later roll from the same seed. The index stays inside AllSuits only while
            // Rng.Next() is below 1.
            TrumpSuit = HasRelic("relic_trumps")
                ? AllSuits[(int)Math.Floor(Rng.Next() * AllSuits.Length)]
                : (Suit?)null;
            if (TrumpSuit != null) AddLog($"Trumps: {TrumpSuit.Value} this Round", important: true);
        }

        // ------------------------------------------------------------------
        // Copy-Cat rule (relic_copycat): which target it imitates,
        // if any.
        // ------------------------------------------------------------------

        /// <returns>
        /// The Relic the Copy-Cat at this <paramref name="index"/> copies, or <c>null</c> when that slot holds
        /// something else or its neighbour cannot be copied.
        /// </returns>
        public RelicDef CopycatTarget(int index)
        {
            // A Copy-Cat copies only its right-hand neighbour. In the last slot it copies nothing,
            // and only Ids in Copyable can be copied.
            if (index < 0 || index + 1 >= S.Relics.Count || S.Relics[index].Id != "relic_copycat") return null;
            RelicDef target = S.Relics[index + 1];
            return Copyable.Contains(target.Id) ? target : null;
        }

        /// <summary>
        /// Every Relic currently in play, counting a Copy-Cat's copy of its neighbour and a confirmed Relic twice.
        /// </summary>
        private IEnumerable<RelicDef> ActiveRelics
        {
            get
            {
                for (int i = 0; i < S.Relics.Count; i++)
                {
                    // A slot can count up to three times. In [Copy-Cat, Lockpick] with Lockpick
                    // confirmed, Lockpick counts 3: the copy, the original and the confirmation.
                    yield return S.Relics[i];
                    RelicDef copied = CopycatTarget(i);
                    if (copied != null) yield return copied;
                    if (IsConfirmed(S.Relics[i])) yield return S.Relics[i];
                }
            }
        }

        /// <summary>
        /// A Relic counts as confirmed for this Round by the instance, or for the whole run by its
        /// Id.
        /// </summary>
        private bool IsConfirmed(RelicDef r) => r != null && (confirmedThisRound.Contains(r) || S.Confirmed.Contains(r.Id));

        /// <summary>How many of this Relic are in play, counting copies.</summary>
        public int RelicCount(string id) => ActiveRelics.Count(r => r.Id == id);

        /// <summary>
        /// The extra Triggers of confirmed and copied Relics, with the same predicates as the originals.
        /// </summary>
        private IEnumerable<Trigger> CopiedTriggers()
        {
            for (int i = 0; i < S.Relics.Count; i++)
            {
                if (IsConfirmed(S.Relics[i]))
                    foreach (Trigger t in S.Relics[i].Triggers)
                        yield return new Trigger { Id = $"{t.Id}#confirm{i}", Phase = t.Phase, Event = t.Event, Condition = t.Condition, Execute = t.Execute, OncePer = t.OncePer };
                RelicDef target = CopycatTarget(i);
                if (target == null) continue;
                foreach (Trigger t in target.Triggers)
                    yield return new Trigger { Id = $"{t.Id}#copy{i}", Phase = t.Phase, Event = t.Event, Condition = t.Condition, Execute = t.Execute, OncePer = t.OncePer };
            }
        }

        /// <summary>
        /// Whether the Relics may be reordered: in the Shop, or on the player's turn with nothing pending.
        /// </summary>
        public bool CanReorderRelics => S.Phase == Phase.Shop || IsPlayerTurn && Pending == null;

        /// <summary>
        /// Act records the attempt before any check, so refused moves still appear in the action
        /// log.
        /// </summary>
        public bool MoveRelic(int from, int to)
        {
            Act($"Move relic from slot {from + 1} to {to + 1}");
            if (!CanReorderRelics || from < 0 || from >= S.Relics.Count) return false;
            // A target past either end is clamped to the first or last slot. A clamp that lands on
            // from is a no-op and returns false.
            to = Math.Max(0, Math.Min(S.Relics.Count - 1, to));
            if (from == to) return false;
            RelicDef item = S.Relics[from]; S.Relics.RemoveAt(from); S.Relics.Insert(to, item);
            // Copy-Cat targets and the extra Triggers depend on slot order, so the pipeline is
            // rebuilt after every move.
            RebuildPipeline();
            return true;
        }

        /// <summary>
        /// Money that comes from play, as opposed to money changing hands between players.
        /// </summary>
        private void EarnMoney(int amount)
        {
            // Zero and negative amounts change nothing.
            if (amount <= 0) return;
            S.Money += amount;
            int n = RelicCount("relic_blood_money");
            if (n > 0 && S.Phase == Phase.Round && R != null)
            {
                // Each copy burns half the amount, rounded up. Earning 5 with two copies deals 2 ×
                // 3 = 6 to every Enemy. This happens only during a Round.
                int burn = n * (int)Math.Ceiling(amount / 2.0);
                DealDamageToBots(burn, false);
                AddLog($"Blood Money: {burn} damage to every Enemy", important: true);
                Pulse("relic_blood_money");
            }
        }

        /// <summary>Spending money in the Shop; it breaks the Piggy Bank unless the Bank is fresh.</summary>
        private void SpendInLounge(int amount)
        {
            if (amount <= 0) return;
            S.Money -= amount;
            // Only the first Piggy Bank found is removed.
            RelicDef piggy = S.Relics.FirstOrDefault(r => r.Id == "relic_piggy_bank");
            if (piggy != null && !S.PiggyFresh)
            {
                S.Relics.Remove(piggy);
                OnRelicLost(piggy);
                RebuildPipeline();
                AddLog("Piggy Bank: you spent money, and it breaks", important: true);
            }
        }

        public int DrinkCapacity => Drinks.Capacity + (HasRelic("relic_hip_flask") ? 1 : 0);

        /// <summary>
        /// Any Suit other than Hearts or Diamonds counts as black.
        /// </summary>
        private static bool IsRed(Suit s) => s == Suit.Hearts || s == Suit.Diamonds;

        /// <returns>
        /// Whether a Card of Suit <paramref name="card"/> counts as <paramref name="wanted"/>. Smudged Ink widens
        /// it to both Suits of the same colour.
        /// </returns>
        public bool SuitCounts(Suit card, Suit wanted)
            => card == wanted || HasRelic("relic_smudged_ink") && IsRed(card) == IsRed(wanted);

        /// <summary>
        /// Flush: at least three plain Cards, all counting as the first Card's Suit.
        /// </summary>
        private bool IsFlush(IReadOnlyList<Card> cards) => HasRelic("relic_flush") && cards.Count >= 3 && cards.All(c => c.IsPlain) && cards.All(c => SuitCounts(c.Suit, cards[0].Suit));

        /// <summary>
        /// Fifteen-Two: at least two plain Cards or natural Jokers whose values add up to 15.
        /// </summary>
        private bool IsFifteen(IReadOnlyList<Card> cards) => HasRelic("relic_fifteen_two") && cards.Count >= 2 && cards.All(c => c.IsPlain || c.IsNaturalJoker) && cards.Sum(c => c.Value) == 15;

        /// <summary>
        /// The ring does not advance on the first turn and never exceeds JokerInterval. When
        /// drawing is not possible it stays full and fires at the next turn that can draw, then
        /// drops back to 0.
        /// </summary>
        private bool AdvanceJokerRing(bool firstTurn, bool canDraw)
        {
            if (!firstTurn) jokerRing = Math.Min(JokerInterval, jokerRing + 1);
            if (jokerRing < JokerInterval || !canDraw) return false;
            jokerRing -= JokerInterval;
            return true;
        }

        private void OverclockMatch()
        {
            int n = RelicCount("relic_overclock");
            if (n == 0) return;
            // Each copy adds one step, under the same cap, so Overclock can fill the ring but
            // never carry it over.
            jokerRing = Math.Min(JokerInterval, jokerRing + n);
            Pulse("relic_overclock");
        }

        /// <summary>Wake-Up Call</summary>
        /// <returns>
        /// Whether the drawn Joker <paramref name="j"/> arrives awake. Temporary Jokers never do, and each copy of
        /// the Relic wakes one Joker per Round.
        /// </returns>
        private bool AlarmWakes(Joker j)
        {
            // The limit is read from RelicCount on each call, so it includes Copy-Cat and
            // confirmed copies.
            if (j.Temporary || alarmsUsed >= RelicCount("relic_alarm_clock")) return false;
            alarmsUsed++;
            AddLog($"Wake-Up Call: {j.Name} arrives awake", important: true);
            Pulse("relic_alarm_clock");
            return true;
        }

        // ------------------------------------------------------------------
        // First Pick (relic_pick_of_the_pile): choose which Joker in the
        // pile comes next.
        // ------------------------------------------------------------------

        private void OfferPickOfThePile()
        {
            // A choice needs at least two Jokers left to order, and it never replaces a choice
            // already pending.
            if (!HasRelic("relic_pick_of_the_pile") || JokersLeftInPile < 2 || Pending != null) return;
            var byCard = new Dictionary<Card, Joker>();
            for (int i = pileIndex; i < roundPile.Count; i++)
            {
                Joker j = roundPile[i];
                // Each offer mints new Card Ids from S.NextId, and the map ties each Card back to
                // its Joker.
                byCard[Card.ForJoker($"pile_{j.InstanceId}_{S.NextId++}", j, j.Def.Value)] = j;
            }
            Pending = new PickChoice
            {
                Title = "First Pick", SourceText = "Your Joker Pile", Cards = byCard.Keys.ToList(),
                ZoneA = "Top Of The Pile", CountA = 1, KindA = PickZoneKind.Plain,
                ConfirmText = "Put On Top", SkipText = "Keep Order", NotJoker = true, DrawFrom = DrawChoice.None,
                Resolve = (a, _) =>
                {
                    // A null answer is Keep Order, and the pile stays as it was.
                    if (a == null) return;
                    Joker j = byCard[a[0]];
                    // The chosen Joker sits at or after pileIndex, so removing it first leaves
                    // pileIndex pointing at the next draw.
                    roundPile.Remove(j);
                    roundPile.Insert(pileIndex, j);
                    AddLog($"First Pick: {j.Name} is on top of your pile", important: true);
                    Pulse("relic_pick_of_the_pile");
                }
            };
        }

        // ------------------------------------------------------------------
        // Recipe Book (relic_grimoire): once per Round a played Joker
        // fires a second time.
        // ------------------------------------------------------------------

        /// <summary>Recipe Book</summary>
        private void GrimoireQueue(Joker joker)
        {
            // Only the first eligible Joker in a Round is queued. Temporary Jokers and copiers
            // never are.
            if (grimoireUsed || joker.Temporary || IsCopier(joker.Def) || !HasRelic("relic_grimoire")) return;
            grimoireUsed = true;
            // Only Def carries over to the new instance, under a fresh InstanceId.
            grimoireQueued = new Joker { InstanceId = $"grimoire{S.NextId++}", Def = joker.Def };
        }

        /// <summary>Recipe Book</summary>
        private bool GrimoireFire(DrawChoice after)
        {
            // Outside a Round the queued Joker is kept, not fired, until ResetRelicRoundState
            // clears it.
            if (grimoireQueued == null || S.Phase != Phase.Round) return true;
            Joker j = grimoireQueued;
            // The queue is cleared before the effect runs, so a nested call cannot fire it a
            // second time.
            grimoireQueued = null;
            AddLog($"Recipe Book: {j.Name} fires again", important: true);
            Pulse("relic_grimoire");
            ApplyJokerEffect(j, after);
            // False means the replay opened a choice, and the caller has to wait for it.
            return Pending == null;
        }

        // ------------------------------------------------------------------
        // Lockpick (relic_lockpick): set the Gate Rank from a plain Card
        // in hand.
        // ------------------------------------------------------------------

        public bool CanPickLock => IsPlayerTurn && Pending == null && !TurnActed && lockpicksUsed < RelicCount("relic_lockpick")
                                   && !ExchangedGateThisRound
                                   && Hand.Any(c => c.IsPlain);

        /// <summary>
        /// Lockpick. Only plain Cards can be picked; cancelling spends nothing.
        /// </summary>
        public bool StartPickLock()
        {
            Act("Pick Lock");
            if (!CanPickLock) return false;
            Pending = new PickChoice
            {
                Title = "Pick Lock", Cards = Hand.Where(c => c.IsPlain).ToList(),
                ZoneA = "Gate Rank", CountA = 1, KindA = PickZoneKind.Plain,
                ConfirmText = "Pick Lock", SkipText = "Cancel", NotJoker = true, DrawFrom = DrawChoice.None,
                Resolve = (a, _) =>
                {
                    // Cancelling returns before the use is counted, so a Lockpick is spent only
                    // when a Card is picked.
                    if (a == null) return;
                    lockpicksUsed++;
                    R.GateRank = EffectiveRank(a[0].Rank);
                    // The Gate Rank just changed, so every Card in hand is marked again.
                    foreach (Card c in Hand) MarkExchangeable(c);
                    AddLog("Lockpick: the Gate Rank is now " + Card.RankLabel(R.GateRank), important: true);
                    Pulse("relic_lockpick");
                }
            };
            return true;
        }

        // ------------------------------------------------------------------
        // Vulture (relic_vulture): the Bot with the least HP is dealt an
        // extra Card per copy.
        // ------------------------------------------------------------------

        private void VultureDeal()
        {
            for (int n = RelicCount("relic_vulture"), i = 0; i < n; i++)
            {
                // The target is chosen again for each copy, so two copies can go to different
                // Bots. A tie goes to the earliest Bot in order.
                Player target = Bots.OrderBy(b => b.Hp).FirstOrDefault();
                if (target == null) return;
                DrawFor(target, "effect");
                AddLog($"Hustler: {target.Name} is dealt an extra Card", important: true);
                Pulse("relic_vulture");
            }
        }

        /// <summary>A Round Drink may still be poured after the deal.</summary>
        public bool AwaitingRoundDrink { get; private set; }

        public bool PourRoundDrinkLate(DrinkDef d)
        {
            Act($"Round Drink (after the deal): {d?.Name ?? "none"}");
            if (!AwaitingRoundDrink) return false;
            // The window closes on any call, including one with no Drink, one of the wrong moment,
            // or one not on the shelf. Those calls still return true.
            AwaitingRoundDrink = false;
            if (d == null || d.Moment != DrinkMoment.Round || !S.Drinks.Remove(d)) return true; // Nothing was poured.
            RoundDrink = d;
            AddLog($"You pour {d.Name}: {d.Description}", important: true);
            Pulse("relic_barfly");
            Poured();
            switch (d.Kind)
            {
                case DrinkKind.Gin:
                    foreach (Player p in S.Players) for (int i = 0; i < 2; i++) DrawFor(p, "effect");
                    break;
                case DrinkKind.Grog:
                    // Each Bot draws up to the player's hand size, but only while the draw pile
                    // holds more than MinDeckRanks.
                    foreach (Player b in Bots) while (b.Hand.Count < Hand.Count && R.DrawPile.Count > MinDeckRanks) DrawFor(b, "effect");
                    break;
                case DrinkKind.SodaWater:
                    SodaWaterSetAside();
                    break;
            }
            return true;
        }

        /// <summary>Silver Tongue is waiting for the player to pay or take the hit.</summary>
        public bool AwaitingSilverTongue { get; private set; }

        /// <summary>
        /// The HP and money the Show would cost the player without Silver Tongue.
        /// </summary>
        public int SilverTongueLoss { get; private set; }

        /// <summary>
        /// What Silver Tongue charges instead: a third of the loss, rounded up.
        /// </summary>
        public int SilverTongueCost => (SilverTongueLoss + 2) / 3;

        /// <summary>
        /// A Show is waiting on the player: either the Showdown Drink needs its answer, or Silver Tongue does.
        /// </summary>
        public bool ShowWaiting => AwaitingShowDrink || AwaitingSilverTongue;

        public bool AnswerSilverTongue(bool pay)
        {
            Act("Silver Tongue: " + (pay ? "pay" : "take the hit"));
            if (!AwaitingSilverTongue) return false;
            AwaitingSilverTongue = false;
            silverPay = pay;
            ResolveRound();
            return true;
        }

        /// <summary>
        /// Scores the Show, then asks Silver Tongue (if held) before the Round is resolved.
        /// </summary>
        private void ScoreTheShow()
        {
            // Scores are final before the loss is measured. Player 0 is the player.
            PrepareShow();
            // There is no offer when HP is locked or the player has no money.
            if (HasRelic("relic_silver_tongue") && !HpLocked && S.Money > 0)
            {
                int own = R.Result.Scores.FindIndex(x => x.Item1 == 0);
                var loss = ShowLoss(0, R.Result.Scores[own].Item2);
                if (loss.hp + loss.money > 0)
                {
                    SilverTongueLoss = loss.hp + loss.money;
                    // With HoldShowForDrink the Round waits for AnswerSilverTongue. Otherwise the
                    // answer comes from AutoSilverTongue, or by default it pays when the loss is
                    // 15 or more.
                    if (HoldShowForDrink) { AwaitingSilverTongue = true; return; }
                    silverPay = AutoSilverTongue?.Invoke(this) ?? SilverTongueLoss >= 15;
                }
            }
            ResolveRound();
        }

        /// <summary>Adds to one player's count at the Show.</summary>
        private void ShowDelta(int playerId, int delta)
        {
            // An id that is not in Scores is ignored.
            int n = R.Result.Scores.FindIndex(x => x.Item1 == playerId);
            if (n >= 0) R.Result.Scores[n] = (R.Result.Scores[n].Item1, R.Result.Scores[n].Item2 + delta);
        }

        /// <summary>
        /// Applies the Drinks, Relics and Curses that change the counts at the Show, clamps them at 0 and scores it.
        /// Runs once per Round.
        /// </summary>
        private void PrepareShow()
        {
            // The guard makes repeat calls harmless. ResetRelicRoundState clears it for the next
            // Round.
            if (showPrepared) return;
            showPrepared = true;
            RoundResult res = R.Result;
            if (ShowDrink?.Kind == DrinkKind.Bourbon)
                foreach (Player p in S.Players) ShowDelta(p.Id, 10 * p.Hand.Count(c => c.IsPlain && c.Rank == Rank.A));
            if (TotalReduction > 0)
            {
                int own = res.Scores.First(x => x.Item1 == 0).Item2;
                // The reduction can take the player's count down to 0 but not below.
                ShowDelta(0, -Math.Min(TotalReduction, Math.Max(0, own)));
            }
            int tripled = PerPaleGorgedShowDelta(R.ShowCaller == 0);
            if (tripled != 0) ShowDelta(0, tripled);
            int petty = PettinessPerCard * Hand.Count(c => c.IsPlain);
            if (petty > 0) { ShowDelta(0, petty); PulseCurse(CurseKind.Pettiness); }
            if (HasRelic("relic_kings_favour"))
            {
                List<Card> kings = Hand.Where(c => c.IsPlain && c.Rank == Rank.K).ToList();
                kingsAtShow = kings.Count;
                if (kings.Count > 0)
                {
                    // A count of 0 for the Kings is made by subtracting their EffectiveValue.
                    ShowDelta(0, -kings.Sum(EffectiveValue));
                    AddLog($"King's Favour: your {kings.Count} King{(kings.Count == 1 ? "" : "s")} count 0", important: true);
                    Pulse("relic_kings_favour");
                }
            }
            // Not So Fast! (rule): when another player calls the Show, your highest Rank counts 0.
            if (HasRelic("relic_not_so_fast") && R.ShowCaller != null && R.ShowCaller != 0)
            {
                List<Card> mine = Hand.Where(c => c.IsPlain).ToList();
                if (mine.Count > 0)
                {
                    // If every plain Card is wild the Rank is taken as K. Wild Cards whose Rank
                    // matches top are also zeroed.
                    Rank top = mine.Any(c => !c.Wild) ? mine.Where(c => !c.Wild).Max(c => c.Rank) : Rank.K;
                    int hit = mine.Where(c => c.Rank == top).Sum(EffectiveValue);
                    if (hit > 0)
                    {
                        ShowDelta(0, -hit);
                        AddLog($"Not So Fast: your {Card.RankLabel(top)}s count 0 (−{hit})", important: true);
                        Pulse("relic_not_so_fast");
                    }
                }
            }
            // Moonshine doubles the caller's count after every other change. It runs before the
            // clamp, so a negative count stays at 0.
            if (ShowDrink?.Kind == DrinkKind.Moonshine && R.ShowCaller != null)
            {
                int n = res.Scores.FindIndex(x => x.Item1 == R.ShowCaller);
                res.Scores[n] = (res.Scores[n].Item1, res.Scores[n].Item2 * 2);
            }
            // No count goes below 0 before Rules.ScoreShow runs.
            for (int i = 0; i < res.Scores.Count; i++) res.Scores[i] = (res.Scores[i].Item1, Math.Max(0, res.Scores[i].Item2));
            Rules.ScoreShow(res, R.ShowCaller);
        }

        /// <summary>
        /// Port spares the runner-up: the lowest count among the losers, when there are at least two of them.
        /// </summary>
        private bool Spared(int id)
        {
            if (ShowDrink?.Kind != DrinkKind.Port) return false;
            RoundResult res = R.Result;
            List<(int, int)> losers = res.Scores.Where(x => !res.Winners.Contains(x.Item1)).ToList();
            if (losers.Count < 2) return false;
            // Every loser tied at the lowest losing count is spared. With losers at 12, 12 and 20,
            // both 12s pay nothing.
            int runnerUp = losers.Min(x => x.Item2);
            return losers.Any(x => x.Item1 == id && x.Item2 == runnerUp);
        }

        // ------------------------------------------------------------------
        // Confessional + Shakedown (rule): the show resolution.
        // ------------------------------------------------------------------

        private (int hp, int money) ShowLoss(int id, int sum)
        {
            RoundResult res = R.Result;
            bool winner = res.Winners.Contains(id), spared = Spared(id);
            if (winner || spared) return (0, 0);
            int double_ = ShowDrink?.Kind == DrinkKind.Whiskey ? 2 : 1;
            int caller = ShowDrink?.Kind == DrinkKind.HolyWater ? 50 : Rules.WrongShowPenalty;
            int lowest = res.Scores.Min(x => x.Item2);
            int highest = res.Scores.Max(x => x.Item2);
            // Close Call: within 7 of the lowest count costs no HP.
            int hpLoss = sum;
            // Close Call removes only the count part. Lowest 5 and sum 12 costs 0 HP, but a caller
            // penalty is still added after it.
            if (id == 0 && HasRelic("relic_close_call") && sum - lowest <= 7) hpLoss = 0;
            if (R.ShowCaller == id && res.CallerPenalty) hpLoss += caller;
            // Whiskey doubles the HP after the caller penalty, and it also doubles the money.
            hpLoss *= double_;
            // Every player tied at the highest count is doubled.
            if (ShowDrink?.Kind == DrinkKind.JagerBomb && sum == highest) hpLoss *= 2;
            if (id == 0)
            {
                // Damage reduction never takes a real loss below 1. A loss of 3 against a
                // reduction of 5 still costs 1 HP.
                if (hpLoss > 0) hpLoss = Math.Max(1, hpLoss - DamageReduction);
                return (hpLoss, insured ? 0 : Ante * double_);
            }
            // Brotherhood and moonShot are reached only by Bots, because the player returns above.
            if (HasCurse(CurseKind.Brotherhood) && R.ShowCaller != null && R.ShowCaller != 0 && R.ShowCaller != id)
                hpLoss = (int)Math.Ceiling(hpLoss * 0.25);
            if (moonShot) hpLoss *= 2;
            // Shakedown: one Ante per copy.
            return (hpLoss, RelicCount("relic_shakedown") * Ante * double_);
        }

        // ------------------------------------------------------------------
        // Nest Egg (rule): three won Shows, then it hatches into a random
        // Rare Relic not already held, in its own slot.
        // ------------------------------------------------------------------

        private void NestEggWin()
        {
            // Wins count only while a Nest Egg is held.
            int n = S.Relics.FindIndex(r => r.Id == "relic_nest_egg");
            if (n < 0) return;
            S.NestEggWins++;
            Pulse("relic_nest_egg");
            if (S.NestEggWins < 3) { AddLog($"Nest Egg: {S.NestEggWins} Show{(S.NestEggWins == 1 ? "" : "s")} won, {3 - S.NestEggWins} to go", important: true); return; }
            List<RelicDef> pool = Content.ShopRelics.Where(r => r.Rarity == Rarity.Rare && !S.Relics.Contains(r)).ToList();
            // With no Rare left to give, the counter stays at 3 or more, and each later win tries
            // again.
            if (pool.Count == 0) return;
            RelicDef old = S.Relics[n], fresh = Rng.Pick(pool);
            // The new Relic takes the Egg's slot, so the slot order is kept.
            S.Relics[n] = fresh; S.NestEggWins = 0;
            OnRelicLost(old); OnRelicGained(fresh); RebuildPipeline();
            AddLog($"Nest Egg hatches: {fresh.Name}!", important: true);
        }

        // ------------------------------------------------------------------
        // The Usual (relic_favourite): pick a favourite Rank.
        // ------------------------------------------------------------------

        /// <summary>The favourite Rank is waiting to be chosen.</summary>
        public bool FavouriteChoicePending { get; private set; }

        public bool ChooseFavourite(Rank r)
        {
            Act("The Usual: " + Card.RankLabel(r));
            // The action is recorded even when the Relic is missing.
            if (!HasRelic("relic_favourite")) return false;
            S.FavouriteRank = r;
            FavouriteChoicePending = false;
            AddLog("The Usual: " + Card.RankLabel(r) + "s", important: true);
            return true;
        }

        public bool CanSave => !IsTutorial && (S.Phase == Phase.Results || S.Phase == Phase.Shop);
    }
}
