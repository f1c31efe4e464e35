/*
 * Handles a discard paid for with money, each bot's turn, the relic event pipeline, healing and
 * damage for the player and bots, bot knockouts, and the end-of-round settlement. Discards, draws
 * and damage raise GameEvents through Emit, which passes them to the pipeline and applies the
 * TriggerEffects it returns through Apply. Those effects call back into HealPlayer, DamagePlayer
 * and DealDamageToBot(s). ResolveRound runs at the Show: it applies each seat's penalty, replays
 * the bot damage Apply banked in showHits, settles relic and drink effects and income, then ends
 * the run or moves to the next Round. BotStep can leave a turn half done in pendingBotStep; the
 * public FinishBotStep must then be called to advance play.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>Pay to throw a Card away, at a quarter of its value.</summary>
        public bool ResolveTender(Card card)
        {
            // Act is called before the checks, so it runs even when the tender is rejected below.
            Act($"Settle Up: {CardList(card)}");
            // The tender goes ahead only while a TenderChoice is pending, the card is one it
            // offered, and the card is still in the Hand. Otherwise it returns false with nothing
            // else changed.
            if (!(Pending is TenderChoice tc) || !tc.Cards.Contains(card)
                || !Hand.Contains(card)) return false;
            // Integer division: a card worth 10 costs $2, and one worth 3 costs nothing.
            var cost = card.Value / 4;
            // GlutCount is read before the card leaves the Hand, so NoteDiscards gets the count
            // from before the discard.
            int glut = GlutCount;
            Hand.Remove(card);
            R.DiscardPile.Add(card);
            // Money floors at zero, so a tender the player can't fully afford still goes through.
            S.Money = Math.Max(0, S.Money - cost);
            // Clearing Pending here means a second call with the same card fails the TenderChoice
            // check.
            Pending = null;

            // The event, contagion, log and turn-finishing steps are handed to Entry only after
            // the Hand, pile and money have already changed.
            Entry(() =>
            {
                Emit(new GameEvent { Type = EventType.Discard, Card = card, Player = You,
                    Source = "player_action" });
                if (card.Contagious) SpreadContagion(card, You);
                AddLog($"Settle Up: Discarded {card} — lost ${cost}", important: true);
                NoteDiscards(1, glut);
                AfterYourDiscard(card, false);
                // The turn finishes with the draw source that was stored on the TenderChoice.
                FinishJoker(tc.DrawFrom);
            });
            return true;
        }

        /// <summary>Runs one bot decision (must be that bot's turn). Returns null
        /// if it isn't a bot's turn or a round drink is still awaited.</summary>
        public BotStepResult BotStep()
        {
            // Returns null before touching any state, so callers can poll this safely outside a
            // bot's turn.
            if (!IsBotTurn || AwaitingRoundDrink) return null;
            CleanDiscards();
            var p = R.Current;

            // Nightcap: a bot at the threshold calls Show before acting.
            if (NightcapShow())
                return new BotStepResult { Bot = p, Show = true };

            // A bot stunned by Shots simply skips its Turn.
            if (stunned.Remove(p.Id))
            {
                AddLog($"{p.Name} is stunned and skips their Turn", important: true);
                Advance();
                // A skipped turn reports an empty card list rather than null.
                return new BotStepResult { Bot = p, Cards = new List<Card>() };
            }

            // Each bot gets its own Show threshold.
            var action = BotAI.Decide(p, R, BotShowThresholdFor(p));

            if (action.IsPass)
            {
                AddLog($"{p.Name} has no Cards and waits", important: true);
                Advance();
                return new BotStepResult { Bot = p, Cards = new List<Card>() };
            }

            if (action.IsShow)
            {
                AddLog($"{p.Name} called Show!", important: true);
                // Returns without calling Advance; the turn ends through CallShow.
                CallShow(p.Id);
                return new BotStepResult { Bot = p, Show = true };
            }

            // Discard (+ draw automatically if it didn't Match).
            int handBefore = p.Hand.Count;
            var r = Rules.ExecuteDiscard(R, action.Cards, action.DrawFrom);
            foreach (var c in action.Cards)
                if (!c.IsCurse) Emit(new GameEvent { Type = EventType.Discard, Card = c, Player = p });
            foreach (var c in action.Cards.Where(c => c.Contagious)) SpreadContagion(c, p);
            bool tookDiscard = r.Drawn != null && r.Source == DrawSource.DiscardPile;
            // A Draw event fires only for an unmatched discard that actually drew a card. A Match
            // event carries the first card and how many were discarded. If nothing matched and
            // nothing was drawn, neither event fires.
            if (!r.Matched && r.Drawn != null)
                Emit(new GameEvent { Type = EventType.Draw, Card = r.Drawn, Player = p,
                    Source = action.DrawFrom == DrawSource.DiscardPile ? "discard" : "draw" });
            else if (r.Matched)
                Emit(new GameEvent { Type = EventType.Match, Card = action.Cards[0],
                    Count = action.Cards.Count, Player = p });

            string s = $"{p.Name}: {string.Join(" ", action.Cards)}";
            if (r.Matched) s += " — Match";
            else if (r.Drawn != null) s += tookDiscard ? $" → took {r.Drawn}" : " → Drew";
            AddLog(s);

            var step = new BotStepResult
            {
                Bot = p,
                Matched = r.Matched,
                Cards = action.Cards,
                Drawn = r.Drawn,
                TookDiscard = tookDiscard,
            };

            // In the split flow the replace happens later, by hand (BotReplaces).
            if (SplitBotReplaces && p.Hand.Any(c => c.Replace && c.IsPlain))
            {
                pendingBotStep = (p, handBefore, step);
                step.ReplacePending = true;
                return step;
            }
            FinishBotStep(p, handBefore, step);
            return step;
        }

        /// <summary>The split flow calls this once a hand replace has been
        /// dragged. A no-op when no bot replace is pending.</summary>
        public void FinishBotStep()
        {
            if (pendingBotStep.HasValue)
            {
                // Clearing pendingBotStep before finishing means a repeated call does nothing.
                var (p, hand, step) = pendingBotStep.Value;
                if (p != null)
                {
                    pendingBotStep = null;
                    FinishBotStep(p, hand, step);
                }
            }
        }

        /// <summary>The rest of a bot's turn: replace, discard cleanup,
        /// traps, and advancing the cycle.</summary>
        void FinishBotStep(Player p, int handBefore, BotStepResult step)
        {
            // Order matters. Replace and cleanup happen before traps compare hand sizes. If
            // anything has moved the phase away from Round, the turn neither advances nor checks
            // for death.
            BotReplaces(p);
            CleanDiscards();
            if (Traps.Count > 0) CheckTraps(p, handBefore, step);
            if (S.Phase != Phase.Round) return;
            Advance();
            CheckDeath();
        }

        // ---- Relic Event pipeline -----------------------------------------

        void Emit(GameEvent e)
        {
            RecEvent(e);
            // Only the human player's draws count toward PlayerDrawsThisTurn. The count is stamped
            // on the event before the pipeline runs, so relics reading DrawsThisTurn see the
            // current draw included.
            if (e.Type == EventType.Draw && e.Player != null && !e.Player.IsBot)
            {
                PlayerDrawsThisTurn++;
                e.DrawsThisTurn = PlayerDrawsThisTurn;
                LodestoneSinks(e.Card);
                DrawRelics(e.Card);
            }
            // Effects with no Trigger apply at once. Triggered ones are queued through Trigger,
            // which pulses the trigger and then applies the effect.
            foreach (var fx in pipeline.Emit(e, this, 0))
            {
                var f = fx;
                if (f.Trigger == null) Apply(f);
                else Trigger(() => { PulseTrigger(f.Trigger); Apply(f); });
            }
            // The after-draw hooks run only after every pipeline effect for the draw has been
            // applied or queued.
            if (e.Type == EventType.Draw && e.Player != null)
            {
                if (e.Player.IsBot) AfterBotDraw(e.Player);
                else AfterYourDraw(e.Card);
            }
        }

        void Apply(TriggerEffect f)
        {
            // Bot damage timed for the Show is banked in showHits and replayed by ResolveRound.
            // The effect is then swapped for an empty one, so none of its other fields apply now
            // either.
            if (f.AtShow != null && f.DamageBots > 0)
            {
                showHits.Add((f.AtShow, f.DamageBots, f.ShowDamage, f.Log));
                f = new TriggerEffect();
            }
            if (f.Log != null) AddLog(f.Log, important: true);
            // Each default log line appears only when the effect has no log of its own.
            if (f.Heal > 0) { HealPlayer(f.Heal); if (f.Log == null) AddLog($"  Healed {f.Heal} HP"); }
            if (f.DamageSelf > 0) { DamagePlayer(f.DamageSelf); if (f.Log == null) AddLog($"  Took {f.DamageSelf} damage"); }
            if (f.GainMoney > 0) { EarnMoney(f.GainMoney); if (f.Log == null) AddLog($"  Gained ${f.GainMoney}"); }
            // Lost money floors at zero and writes no log line.
            if (f.LoseMoney > 0) S.Money = Math.Max(0, S.Money - f.LoseMoney);
            if (f.DamageBots > 0) DealDamageToBots(f.DamageBots, f.ShowDamage);
            if (f.DamageSpecificBot != null)
            {
                // A bot id that matches no player is ignored.
                var target = S.Players.FirstOrDefault(p => p.Id == f.DamageSpecificBot.BotId);
                if (target != null) DealDamageToBot(target, f.DamageSpecificBot.Amount, f.ShowDamage,
                    f.DamageSpecificBot.Propagation);
            }
            // Card draws and the jokers below need a live Round (R non-null); a draw that returns
            // null is not logged.
            if (f.DrawCards > 0 && R != null)
                for (int i = 0; i < f.DrawCards; i++)
                {
                    var c = DrawFor(You, "effect");
                    if (c != null) AddLog($"  → you Drew {c}");
                }
            if (f.RandomBotDraws > 0 && R != null)
            {
                var bots = S.Players.Where(p => p.IsBot).ToList();
                var target = Rng.Pick(bots);
                for (int i = 0; i < f.RandomBotDraws; i++) DrawFor(target, "effect");
                AddLog($"  {target.Name} Draws {f.RandomBotDraws}");
            }
            if (f.AddNaturalJoker > 0 && R != null)
                for (int i = 0; i < f.AddNaturalJoker; i++)
                    Hand.Add(Card.NaturalJokerWithId("bonus_joker_" + S.NextId++));
            if (f.FeatureRank && R != null)
            {
                // The featured Rank is a Card of the DEALT deck — drawing one
                // then Discarding it is the only way to earn from it.
                var counts = DeckCounts(out _);
                // Ranks still in the deck are preferred. If none has a card left, every rank in
                // the counts is eligible.
                var ranks = counts.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
                if (ranks.Count == 0) ranks = counts.Keys.ToList();
                // Rng.Next() is scaled by the list size and floored: with 4 ranks, 0.6 picks index
                // 2.
                FeaturedRank = ranks[(int)Math.Floor(Rng.Next() * ranks.Count)];
                AddLog($"Dedication: featured Rank this Round is {Card.RankLabel(FeaturedRank.Value)} — $5 per Discard!", important: true);
            }
        }

        // ---- Score auras --------------------------------------------------

        /// <summary>Heal, honoring max HP and the overflow relics.</summary>
        public void HealPlayer(int amount)
        {
            if (amount <= 0) return;
            // direct is the part that fits under max HP: at 45/50, a heal of 10 gives direct 5.
            int direct = Math.Min(amount, Math.Max(0, S.PlayerMaxHp - S.PlayerHp));
            int grow = 0;
            int wells = RelicCount("relic_wellspring");
            if (wells > 0 && amount > direct && !HpLocked)
            {
                // Overflow grows max HP, capped at 5 per Wellspring per Round minus what has
                // already grown. With 2 copies, 3 already used and 5 overflowing, grow is min(5,
                // 10−3) = 5. A locked HP blocks growth but not the direct heal.
                grow = Math.Min(amount - direct, Math.Max(0, 5 * wells - wellspringThisRound));
                if (grow > 0)
                {
                    wellspringThisRound += grow;
                    S.PlayerMaxHp += grow;
                    AddLog($"Overflowing Glass: Max HP +{grow}", true);
                    Pulse("relic_wellspring");
                }
            }
            S.PlayerHp += direct + grow;
            int healed = direct + grow;
            // The relic reactions below fire only during a Round with a live table.
            bool atTable = S.Phase == Phase.Round && R != null;

            int alms = RelicCount("relic_alms_bowl");
            if (alms > 0 && healed > 0 && atTable)
                Trigger(() => { EarnMoney(alms); Pulse("relic_alms_bowl"); });

            // Each Field Medic copy queues one replace when a single heal restores at least 3 HP.
            for (int i = 0; i < RelicCount("relic_field_medic") && healed >= 3 && atTable; i++)
                Trigger(() =>
                {
                    var worst = Highest(1, c => !c.Replace).FirstOrDefault();
                    if (worst == null) return;
                    GainReplace(worst, "Kind Stranger");
                    Pulse("relic_field_medic");
                });

            int bumps = 0;
            if (atTable && healed > 0 && HasRelic("relic_hot_spring"))
            {
                // Hot Spring tracks cumulative healing in steps of 4. At 3 healed so far, a heal
                // of 6 moves from step 0 to step 2, giving 2 bumps per copy.
                int before = hotTowelHealed / 4;
                hotTowelHealed += healed;
                bumps = (hotTowelHealed / 4 - before) * RelicCount("relic_hot_spring");
            }
            for (int i = 0; i < bumps; i++)
                Trigger(() =>
                {
                    var victim = MiddleLacking(c => c.Avalanche);
                    if (victim == null) return;
                    GainAvalanche(victim, "Hot Towel");
                    Pulse("relic_hot_spring");
                });

            // The lamp deals half the heal, rounded up, per copy: a heal of 5 with one lamp gives
            // 3 damage to every bot. lampLit is held true around that damage, so a lamp check
            // reached while it is being dealt is skipped.
            Trigger(() =>
            {
                int lamp = RelicCount("relic_sanctuary_lamp");
                if (lamp > 0 && direct + grow > 0 && !lampLit && R != null)
                {
                    lampLit = true;
                    int dmg = lamp * ((direct + grow + 1) / 2);
                    AddLog($"Candlelit Table: every Enemy takes {dmg}", true);
                    Pulse("relic_sanctuary_lamp");
                    DealDamageToBots(dmg, false);
                    lampLit = false;
                }
            });
        }

        /// <summary>A round was poured somewhere — Hair of the Dog.</summary>
        void Poured()
        {
            int h = RelicCount("relic_hair_of_the_dog");
            if (h <= 0) return;
            // Heals 6 per copy; the log reports the full amount even when max HP caps what is
            // actually restored.
            HealPlayer(6 * h);
            AddLog($"Hair of the Dog: Heal {6 * h}", important: true);
            Pulse("relic_hair_of_the_dog");
        }

        // ---- Damage to the player -----------------------------------------

        /// <summary>Damage to the player — overhealth absorbs first.</summary>
        public void DamagePlayer(int amount)
        {
            if (amount <= 0 || HpLocked) return;
            // Under the Tonic, HP plus overheal never drops below 1. At 10 HP with 3 overheal, a
            // hit of 20 becomes 12: overheal takes 3 and HP falls to 1.
            if (tonicActive) amount = Math.Min(amount, Math.Max(0, S.PlayerHp + S.Overheal - 1));
            int fromOverheal = Math.Min(S.Overheal, amount);
            S.Overheal -= fromOverheal;
            S.PlayerHp -= amount - fromOverheal;
            // BattleScars receives only the part that reached HP.
            BattleScars(amount - fromOverheal);
        }

        // ---- Damage to bots & the knockout estate -------------------------

        /// <summary>Deal damage to one bot. Returns the damage dealt.</summary>
        int DealDamageToBot(Player bot, int amount, bool isShow = false,
                            bool isPropagation = false)
        {
            var ev = new GameEvent
            {
                Type = EventType.BotDamage, Player = bot, Amount = amount,
                IsShow = isShow, Source = isPropagation ? "propagation" : "damage",
            };
            Emit(ev);
            // The extra modifier starts from ev.Amount rather than amount, so any change made to
            // the event during Emit is kept.
            ev.Amount = ModifyBotDamageExtra(bot, ev.Amount, isShow);
            // The Tonic also keeps bots at 1 HP or more.
            if (tonicActive) ev.Amount = Math.Min(ev.Amount, Math.Max(0, bot.Hp - 1));
            bot.Hp -= ev.Amount;
            // HandleBotKill revives the bot, so its HP never stays at or below zero.
            if (bot.Hp <= 0) HandleBotKill(bot);
            return ev.Amount;
        }

        void DealDamageToBots(int amount, bool isShow = false)
        {
            // The list is copied first, so knockouts during the loop can't disturb the
            // enumeration.
            foreach (var p in S.Players.Where(p => p.IsBot).ToList())
                DealDamageToBot(p, amount, isShow, false);
        }

        /// <summary>The Tonic: bots can't be knocked out before the Show.</summary>
        bool tonicActive => R != null && RoundDrink?.Kind == DrinkKind.Tonic;

        /// <summary>Cost in knockout balance to lift one debuff from your Flask.</summary>
        public static int CleanseCost(ActiveDebuff d) => 1;

        void HandleBotKill(Player bot)
        {
            S.BotKills++;
            int gain = HasRelic("relic_absolution") ? 2 : 1;
            // Each knockout banks 1, or 2 with Absolution.
            S.KnockoutBank += gain;
            AddLog($"Knockout banked: {S.KnockoutBank} toward cleansing curses in the Lounge", true);
            if (!S.ToppledLastRound.Contains(bot.Id)) S.ToppledLastRound.Add(bot.Id);
            // The sixth Relic slot opens once every Enemy has been knocked out
            // at least once.
            if (S.ToppledEver.Add(bot.Id) && S.ToppledEver.Count == 4)
                AddLog("Every Enemy has been knocked out: a 6th relic slot opens", true);
            // The revived max HP scales with the run's total knockouts, not this bot's own: 1 kill
            // gives 130, 2 give 160, 3 give 190.
            int newMax = (int)Math.Round(100 * (1 + S.BotKills * 0.3), MidpointRounding.AwayFromZero);
            bot.Hp = bot.MaxHp = newMax;
            AddLog($"{bot.Name} was knocked out! They come back with {newMax} HP.", true);
            // Every knockout shrinks the player's Hand by one.
            S.HandSizeBonus--;
            AddLog("Your Hand size shrinks by 1", true);
        }

        // ---- Round resolution ---------------------------------------------

        void ResolveRound()
        {
            var r = R.Result;
            var summary = new RoundSummary { RoundNumber = S.Round };
            // Seat 0 is the player and records overheal; bots record 0.
            for (var i = 0; i < S.Players.Count; i++)
                summary.HpBefore[i] = i == 0
                    ? (S.PlayerHp, S.PlayerMaxHp, S.Overheal)
                    : (S.Players[i].Hp, S.Players[i].MaxHp, 0);
            // The Burn count and the shown drink are read before PrepareShow runs.
            int curseCost = Hand.Count(c => c.Curse == CurseCard.Burn);
            var shownRoundDrink = ShowDrink?.Kind;
            PrepareShow();
            foreach (var (seat, sum) in r.Scores)
            {
                var p = S.Players[seat];
                var line = new RoundSummary.Line { Player = p, Sum = sum,
                    CalledShow = R.ShowCaller == seat };

                if (r.Winners.Contains(seat)) line.Lowest = true;
                else if (Spared(seat))
                {
                    line.Spared = true;
                    AddLog($"Port: {p.Name} {(p.IsBot ? "is" : "are")} spared", true);
                }
                else
                {
                    var (critical, noncritical) = ShowLoss(seat, sum);
                    // Penalty is marked only on the Show caller's line, and only when the result
                    // reports a caller penalty.
                    line.Penalty = R.ShowCaller == seat && r.CallerPenalty;

                    if (!p.IsBot)
                    {
                        // A locked HP waives a player's penalty; the
                        // Silver Tongue relic lets you pay $ per 3 to cut the rest.
                        bool waived = HpLocked;
                        if (silverPay && !waived && S.Money > 0)
                        {
                            int total = critical + noncritical;
                            // Each dollar covers 3 HP, rounded up. With critical 4, noncritical 6
                            // and $2: dollars = min(2, 4) = 2 and covered = 6. The critical 4 is
                            // cut first, then 2 noncritical, leaving 0 + 4 damage.
                            int dollars = Math.Min(S.Money, (total + 2) / 3);
                            int covered = Math.Min(total, dollars * 3);
                            S.Money -= dollars;
                            int cuts = Math.Min(critical, covered);
                            critical -= cuts;
                            noncritical -= covered - cuts;
                            line.Paid = dollars;
                            AddLog($"Silver Tongue: paid ${dollars} instead of {covered} HP", true);
                            Pulse("relic_silver_tongue");
                        }
                        // Close Call reads its sum against the best Hand
                        // of the Round, so only show the pulse on an actual hit.
                        if (HasRelic("relic_close_call"))
                        {
                            int best = r.Scores.Min(x => x.sum);
                            if (sum - best <= 7) Pulse("relic_close_call");
                        }
                        // DamagePlayer itself ignores damage while HP is locked; the line records
                        // 0 when waived.
                        DamagePlayer(critical + noncritical);
                        line.Damage = waived ? 0 : critical;
                        line.Ante = waived ? 0 : noncritical;
                        if (!waived && noncritical > 0) AddLog($"Ante: −{noncritical} HP", true);
                        // The DamageTaken event carries the full penalty, even if it was waived or
                        // absorbed by overheal.
                        Emit(new GameEvent { Type = EventType.DamageTaken, Player = p,
                            Amount = critical + noncritical });
                    }
                    else
                    {
                        // A losing bot takes the whole penalty as damage.
                        if (HasCurse(CurseKind.Brotherhood) && R.ShowCaller.HasValue
                            && R.ShowCaller != 0 && R.ShowCaller != seat)
                            PulseCurse(CurseKind.Brotherhood);
                        if (noncritical > 0) Pulse("relic_shakedown");
                        int beforeKills = S.BotKills;
                        int dealt = DealDamageToBot(p, critical + noncritical, isShow: true);
                        // The dealt amount counts as ante first. With critical 8, noncritical 6
                        // and 10 dealt, ante is 6 and damage 4.
                        line.Ante = Math.Min(noncritical, dealt);
                        line.Damage = dealt - line.Ante;
                        // A knockout is detected by S.BotKills rising during the hit.
                        line.Killed = S.BotKills > beforeKills;
                        line.NewMaxHp = p.MaxHp;
                    }
                }

                // Burn: each Burn Curse Card in the Hand costs 2 HP.
                if (!p.IsBot && curseCost > 0)
                {
                    // Burn hits the player once per Round, using the count taken before the loop;
                    // a locked HP records 0.
                    bool locked = HpLocked;
                    DamagePlayer(2 * curseCost);
                    line.Burn = locked ? 0 : 2 * curseCost;
                    AddLog($"Burn: −{2 * curseCost} HP", true);
                    PulseCurse(CurseKind.Burn);
                }
                summary.Lines.Add(line);
            }

            // Damage banked for the Show hits every bot.
            foreach (var (who, amt, isShow, log) in showHits)
            {
                if (log != null) AddLog(log, important: true);
                foreach (var line in summary.Lines.Where(l => l.Player.IsBot))
                {
                    int before = S.BotKills;
                    line.Hits.Add((who, DealDamageToBot(line.Player, amt, isShow, false)));
                    if (S.BotKills > before) { line.Killed = true; line.NewMaxHp = line.Player.MaxHp; }
                }
            }
            showHits.Clear();

            // Counter Punch: 10 damage to every opponent when you win.
            bool won = r.Winners.Contains(0);
            int counter = RelicCount("relic_counter_punch");
            // R.ShowCaller != 0 is also true when nobody called, so Counter Punch fires on any win
            // the player didn't call.
            if (counter > 0 && won && R.ShowCaller != 0)
            {
                AddLog($"Counter Punch: {10 * counter} damage to every Enemy", true);
                Pulse("relic_counter_punch");
                foreach (var line in summary.Lines.Where(l => l.Player.IsBot))
                {
                    int before = S.BotKills;
                    line.Hits.Add(("Counter Punch", DealDamageToBot(line.Player, 10 * counter, true, false)));
                    if (S.BotKills > before) { line.Killed = true; line.NewMaxHp = line.Player.MaxHp; }
                }
            }

            // First Aid Kit: Heal 10 when you win.
            int firstAid = RelicCount("relic_heal_win");
            if (firstAid > 0 && won)
            {
                int before = S.PlayerHp;
                HealPlayer(10 * firstAid);
                var pl = summary.Lines.FirstOrDefault(l => !l.Player.IsBot);
                // Healed records the HP actually gained, which can be less than the nominal 10.
                if (pl != null && S.PlayerHp > before) pl.Healed += S.PlayerHp - before;
                AddLog($"First Aid Kit: +{10 * firstAid} HP", true);
                Pulse("relic_heal_win");
            }

            if (kingsAtShow > 0)
            {
                // King's Favour deals 4 damage per kingsAtShow to every bot.
                DealDamageToBots(4 * kingsAtShow, true);
                AddLog($"King's Favour: {4 * kingsAtShow} damage to every Enemy", true);
            }

            int jokerBonus = RelicCount("relic_jokers_wild");
            int jokersInHand = Hand.Count(c => c.IsNaturalJoker || c.IsSpecial);
            // Deals 8 damage per joker or special card in the Hand per copy, only when the player
            // won.
            if (jokerBonus > 0 && jokersInHand > 0 && r.Winners.Contains(0))
            {
                DealDamageToBots(8 * jokersInHand * jokerBonus, true);
                AddLog($"Joker's Wild: {8 * jokersInHand * jokerBonus} damage to every Enemy", true);
                Pulse("relic_jokers_wild");
            }

            // Heckler's Monocle: opponents' failed Shows pay you.
            int heckler = RelicCount("relic_heckler");
            // Pays only when a bot called Show and drew the caller penalty.
            if (heckler > 0 && R.ShowCaller.HasValue && R.ShowCaller != 0 && r.CallerPenalty)
            {
                AddLog($"Heckler: {S.Players[R.ShowCaller.Value].Name}'s Show went wrong — +${10 * heckler}", true);
                Pulse("relic_heckler");
                EarnMoney(10 * heckler);
            }

            if (shownRoundDrink == DrinkKind.BloodyMary)
            {
                // Heals half the largest damage plus ante on any line, rounded up: 9 heals 5.
                int big = summary.Lines.Max(l => l.Damage + l.Ante);
                if (big > 0) { HealPlayer((big + 1) / 2); AddLog($"Bloody Mary: you Heal {(big + 1) / 2}", true); }
            }

            // A bot caller heals up to its MaxHp; the player goes through HealPlayer, so relic
            // reactions apply.
            if (shownRoundDrink == DrinkKind.HolyWater && R.ShowCaller.HasValue && r.CallerWasLowest)
            {
                var who = S.Players[R.ShowCaller.Value];
                if (who.IsBot) who.Hp = Math.Min(who.MaxHp, who.Hp + 15);
                else HealPlayer(15);
                AddLog($"Holy Water: {who.Name} {(who.IsBot ? "Heals" : "Heal")} 15", true);
            }

            // Bots at 15 HP or less not already down go straight through HandleBotKill, with no
            // damage event.
            if (shownRoundDrink == DrinkKind.MickeyFinn)
                foreach (var line in summary.Lines.Where(l =>
                    l.Player.IsBot && !l.Killed && l.Player.Hp <= 15))
                {
                    AddLog($"Mickey Finn: {line.Player.Name} goes down", true);
                    HandleBotKill(line.Player);
                    line.Killed = true;
                    line.NewMaxHp = line.Player.MaxHp;
                }

            // --- Wins / losses ---
            bool playerWon = r.Winners.Contains(0);
            if (playerWon) NestEggWin(); // pays first, so it outlives a penalty
            summary.PlayerWon = playerWon;
            S.PlayerWonLastRound = playerWon;
            S.CalledShowAndWonLastRound = playerWon && R.ShowCaller == 0;
            if (playerWon) S.RoundsWon++;
            if (R.ShowCaller == 0) { S.ShowsCalled++; if (playerWon) S.ShowsWon++; }

            S.DebuffClearUsed = false;
            Summary = summary;

            // Glass Cannon (curse): one Round lost ends the run.
            if (!playerWon && S.Relics.Any(rel => rel.Mods.LoseOnRoundLoss))
            {
                AddLog("Glass Cannon: you lost a Round — the run is over.", true);
                summary.EndReason = "Glass Cannon: you lost a Round";
                S.Phase = Phase.GameOver;
                return;
            }

            // Overheal decays: max-health ÷ 12 (ceiling) per Round.
            if (S.Overheal > 0)
            {
                // Decay is max HP ÷ 12 rounded up: 50 max HP loses 5 overheal.
                int decay = (int)Math.Ceiling(S.PlayerMaxHp / 12.0);
                S.Overheal = Math.Max(0, S.Overheal - decay);
            }
            Emit(new GameEvent { Type = EventType.RoundEnd, PlayerWon = playerWon });

            // --- Income ---
            void Line(string reason, int amount) => summary.IncomeLines.Add(
                new RoundSummary.IncomeLine { Label = reason, Amount = amount });
            Line("Round End", 7);
            // The place bonus is player count minus place: with 4 players a win pays 3 and 4th
            // place pays nothing, so no line is added.
            int place = playerWon ? 1 : PlaceAtShow(r);
            int bonus = Math.Max(0, S.Players.Count - place);
            if (bonus > 0) Line(playerWon ? "Won the Round"
                : $"Placed {Ordinal(place)}", bonus);
            if (R.ShowCaller == 0 && playerWon) Line("Called Show and won", 4);
            // At 23/50 HP, floor(4.6) = 4 gives 6. Full HP pays nothing, and the amount is capped
            // at 10.
            int lowHp = Math.Max(0, 10 - (int)Math.Floor(
                10.0 * S.PlayerHp / Math.Max(1, S.PlayerMaxHp)));
            if (lowHp > 0 && S.PlayerHp < S.PlayerMaxHp) Line("Low HP", Math.Min(10, lowHp));
            if (HasRelic("relic_interest"))
            {
                // Interest is $1 per $5 held, capped at 5 per copy: $37 with one copy gives 5.
                var interest = Math.Min(5 * RelicCount("relic_interest"), S.Money / 5);
                if (interest > 0) { Line("Interest", interest); Pulse("relic_interest"); }
            }
            int gilded = Hand.Count(IsGilded);
            if (gilded > 0) Line(gilded == 1 ? "Gilded Card" : $"Gilded Cards ×{gilded}", 5 * gilded);
            if (playerWon && wagerBank > 0) Line("Wager", wagerBank);
            int piggies = RelicCount("relic_piggy_bank");
            if (piggies > 0) { Line("Piggy Bank", 4 * piggies); Pulse("relic_piggy_bank"); }
            int modifier = IncomeModifier;
            if (modifier != 0) Line(modifier > 0 ? "Relics" : "Curses", modifier);
            if (shownRoundDrink == DrinkKind.Champagne)
                Line("Champagne", playerWon ? 15 : -5);
            // Whiskey adds the running total so far, after Champagne, which doubles it.
            if (shownRoundDrink == DrinkKind.Whiskey && playerWon)
                Line("Whiskey", Math.Max(0, summary.IncomeLines.Sum(l => l.Amount)));
            // Total income floors at zero even when Curses or Champagne are negative.
            summary.Income = Math.Max(0, summary.IncomeLines.Sum(l => l.Amount));
            EarnMoney(summary.Income);
            S.MoneyEarned += summary.Income;
            AddLog($"Earned ${summary.Income}");

            // --- Death checks ---
            if (S.PlayerHp <= 0) { summary.EndReason = "You ran out of HP"; S.Phase = Phase.GameOver; return; }
            if (S.Round >= FinalRound) { S.Phase = Phase.Victory; return; }

            S.DealerIndex = (S.DealerIndex + 1) % S.Players.Count;
            S.Round++;
            // The Hand grows every Round except every third one.
            int grow = S.Round % 3 == 1 ? 0 : 1;
            if (grow > 0)
            {
                S.HandSizeBonus += grow;
                AddLog($"Your Hand size grows by {grow} for Round {S.Round}", true);
            }
            S.Phase = Phase.Results;
        }

        /// <summary>
        /// Rare costs 8, Uncommon 5, and any other rarity 3, plus the def's PriceStep.
        /// </summary>
        public static int JokerPrice(JokerDef d) =>
            (d.Rarity == Rarity.Rare ? 8 : d.Rarity == Rarity.Uncommon ? 5 : 3) + d.PriceStep;
    }
}
