using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        // Relics that act when one of your Cards Clings
        void ClingPayoffs(Card c, Card leeched)
        {
            // Tumbler heals each time a Card Clings
            Trigger(() =>
            {
                // Does nothing while cuppingHeal is zero or below, so the heal amount comes wholly
                // from that field.
                if (cuppingHeal > 0) { HealPlayer(cuppingHeal); AddLog($"Tumbler: Heal {cuppingHeal}", true); }
            });
            // Coin Purse: each purse pays out up to $2 at a time
            Trigger(() =>
            {
                // Each purse entry pays min(2, what it holds) and is reduced by that much; a purse
                // holding 5 pays 2, then 2, then 1 on later Clings, and an empty one pays and logs
                // nothing.
                for (int t = 0; t < purses.Count; t++)
                {
                    // Math.Min keeps a payout from taking a purse below zero.
                    int pay = Math.Min(2, purses[t]);
                    if (pay > 0) { purses[t] -= pay; EarnMoney(pay); AddLog($"Coin Purse: +${pay}", true); }
                }
            });
            // Deathwatch Beetle: each Cling brings the extra Blind nearer
            int beetle = RelicCount("relic_deathwatch_beetle");
            // beetle is counted once, outside the closure, so the closure uses the count taken
            // when ClingPayoffs ran.
            Trigger(() =>
            {
                if (beetle > 0)
                {
                    // The ring advances by one per Beetle copy and is capped at JokerInterval;
                    // with an interval of 6, a ring of 5 and two Beetles, it becomes min(6, 7) =
                    // 6.
                    jokerRing = Math.Min(JokerInterval, jokerRing + beetle);
                    Pulse("relic_deathwatch_beetle");
                }
            });
            // Freeloader: the first Cling each Turn makes the Bot with the fewest Cards Draw
            Trigger(() =>
            {
                // Fires only when clingsThisTurn is exactly 1, and the number of Draws equals the
                // relic count.
                if (clingsThisTurn == 1 && HasRelic("relic_hookworm"))
                {
                    // The Bot is chosen once, so every Draw in the loop goes to the same Bot even
                    // if its Card count changes while drawing.
                    Player sink = FewestCardsBot;
                    for (int dn = 0; dn < RelicCount("relic_hookworm"); dn++) DrawFor(sink, "effect");
                    AddLog($"Freeloader: {sink.Name} Draws {RelicCount("relic_hookworm")}", true);
                    Pulse("relic_hookworm");
                }
            });
            // Cigar Humidor: past 5 Clustered, every Enemy takes the excess
            int athanor = RelicCount("relic_athanor");
            Trigger(() =>
            {
                // The damage is the excess over 5 times the relic count: GlutCount 8 with two
                // copies gives (8 - 5) * 2 = 6 to every Enemy, and the amt > 0 check skips a count
                // of exactly 5.
                if (athanor > 0 && Glut(5))
                {
                    int amt = (GlutCount - 5) * athanor;
                    if (amt > 0) { DealDamageToBots(amt, false); AddLog($"Cigar Humidor: every Enemy takes {amt}", true); Pulse("relic_athanor"); }
                }
            });
            // Tapped: when it Clings, Shifts -6
            if (tapped.Contains(c) && Hand.Contains(c)) Shift(c, -6);
            // Clung sting: riders of your Cards
            int sting = c.RiderTotal(RiderKind.ClungDamage) + c.RiderTotal(RiderKind.ClungDamageStack) * c.Clung;
            // sting is the flat ClungDamage plus ClungDamageStack scaled by c.Clung, worked out
            // before queuing; flat 2, stack 1 and Clung 3 give 2 + 3 = 5.
            Trigger(() =>
            {
                if (sting > 0) { PulseCard(c); DealDamageToBots(sting, false); AddLog($"Your {c} Clung — every Enemy takes {sting}", true); }
            });
            Trigger(() =>
            {
                // The Hand check runs when the Trigger fires, so the zero and Shift riders only
                // touch c if it is still held at that moment.
                if (Hand.Contains(c))
                {
                    if (c.RiderTotal(RiderKind.ClungZero) > 0) { MakeZero(c); AddLog($"Your {c} Clung — worth 0 this Round", true); }
                    int by = c.RiderTotal(RiderKind.ClungShift);
                    if (by > 0) { Shift(c, -by); AddLog($"Your {c} Clung — Shifted -{by}", true); }
                }
            });
            // Smelling Salts scales the same way: a heal stack of 2 with Clung 3 heals 6.
            int mend = c.RiderTotal(RiderKind.ClungHealStack) * c.Clung;
            Trigger(() =>
            {
                if (mend > 0) { PulseCard(c); HealPlayer(mend); AddLog($"Smelling Salts: your {c} Clung — Heal {mend}", true); }
            });
            // Open Tab pays a flat amount that does not grow with c.Clung.
            int money = c.RiderTotal(RiderKind.ClungMoney);
            Trigger(() =>
            {
                if (money > 0) { PulseCard(c); EarnMoney(money); AddLog($"Open Tab: your {c} Clung — +${money}", true); }
            });
            Trigger(() =>
            {
                // Runs once per point of the ClungDiscardHighest rider, re-querying Highest on
                // each pass so that later passes take the next-highest discardable Card; it stops
                // early once nothing discardable is left.
                for (int n = 0; n < c.RiderTotal(RiderKind.ClungDiscardHighest); n++)
                {
                    var top = Highest(1, IsDiscardable).FirstOrDefault();
                    if (top == null) break;
                    PulseCard(c);
                    EffectDiscard(top);
                    AddLog($"Plus-One: your {c} Clung — your {top} is Discarded", true);
                }
            });
            // This runs immediately rather than inside a Trigger, so any ClungDiscardHighest rider
            // clears c.Clinging as soon as ClingPayoffs is called.
            if (c.RiderTotal(RiderKind.ClungDiscardHighest) > 0) c.Clinging = false;
        }

        /// <summary>
        /// Only a plain Card or a natural Joker still in Hand reacts. A plain Card is first Shifted
        /// and may be discarded outright; then Velvet Rope may exchange either kind; Climbing Ivy
        /// and Domino Mask then act on plain Cards alone.
        /// </summary>
        void OnLeeched(Card l)
        {
            if (!(l.IsPlain || l.IsNaturalJoker) || !Hand.Contains(l)) return;
            if (l.IsPlain)
            {
                // Cockaigne only flips a Card that is not already Negative, so it pulses at most
                // once per Card.
                if (RelicCount("relic_cockaigne") > 0 && !l.Negative)
                {
                    l.Negative = true;
                    Pulse("relic_cockaigne");
                }
                // Miser's Scales replaces the normal LeechedShift with -7, however many copies are
                // held.
                bool worse = RelicCount("relic_misers_scales") > 0;
                Shift(l, worse ? -7 : -LeechedShift);
                if (worse) Pulse("relic_misers_scales");
                // The value is read after the Shift, so the Card must be worth exactly 5 once
                // Shifted; the return keeps a discarded Card from reaching the later relics.
                if (HasRelic("relic_dragons_gullet") && EffectiveValue(l) == 5 && IsDiscardable(l))
                {
                    EffectDiscard(l);
                    AddLog($"Bottoms Up: your {l} is Discarded at once", true);
                    Pulse("relic_dragons_gullet");
                    return;
                }
            }
            // If Velvet Rope exchanged the Card it has left play, so nothing further applies.
            if (LychgateTakes(l)) return;
            // Natural Jokers stop here, so Climbing Ivy and Domino Mask only see plain Cards.
            if (!l.IsPlain) return;
            if (HasRelic("relic_climbing_ivy"))
            {
                // Climbing Ivy takes the highest-ranked plain Card ranked below l that lacks
                // Avalanche, with ties going to the higher EffectiveValue and then to TieSuit; if
                // l is rank 9 and the others are 4, 7 and 7, one of the 7s gains Avalanche.
                int lowerRank = (int)EffectiveRank(l.Rank);
                List<Card> lesser = PlainCards.Where(c => c != l && !c.Avalanche && (int)EffectiveRank(c.Rank) < lowerRank).ToList();
                Card top = lesser.Count == 0 ? null : lesser.OrderByDescending(c => (int)EffectiveRank(c.Rank)).ThenByDescending(EffectiveValue).ThenBy(TieSuit).First();
                if (top != null)
                {
                    GainAvalanche(top, "Climbing Ivy");
                    Pulse("relic_climbing_ivy");
                }
            }
            // ivyMaskTurn is set before the offer is queued, so further leeches while it is set
            // queue no second offer.
            if (HasRelic("relic_ivy_mask") && !ivyMaskTurn)
            {
                ivyMaskTurn = true;
                Later(() =>
                {
                    // l may have left Hand before this deferred step runs.
                    if (!Hand.Contains(l)) return;
                    // The candidates exclude l, Gate ranks and Cards already counting as l's rank,
                    // and GroupBy keeps one Card per printed Rank so each Rank is offered once.
                    var ranks = PlainCards.Where(c => c != l && !IsGateRank(c.Rank) && EffectiveRank(c.Rank) != EffectiveRank(l.Rank)).GroupBy(c => c.Rank).Select(g => g.First()).ToList();
                    if (ranks.Count == 0) return;
                    // Offers one pick; the chosen Card's Rank is handed to Disguise, and l is
                    // checked again for being in Hand, since the choice resolves later.
                    ChooseCards("Domino Mask", $"Your {l} may take the Rank of a Card you hold", ranks, 1, true, picked =>
                    {
                        if (Hand.Contains(l) && Disguise(l, (int)picked[0].Rank))
                        {
                            AddLog($"Domino Mask: your {l.Suit} Card counts as {Card.RankLabel(l.Rank)}", true);
                            Pulse("relic_ivy_mask");
                        }
                    }, "Take Its Rank", PickZoneKind.Plain, -1, "Keep It", false);
                });
            }
        }

        // Velvet Rope: a Joker or a Gate-Rank Card is Exchanged at once, while the pile lasts
        bool LychgateTakes(Card c)
        {
            // Applies only with the relic, and only to a natural Joker or to a plain, non-Wild
            // Card of a Gate rank.
            if (!HasRelic("relic_lychgate") || (!c.IsNaturalJoker && !(c.IsPlain && !c.Wild && IsGateRank(c.Rank)))) return false;
            // When pileIndex has reached roundPile.Count the pile is used up, and nothing is
            // exchanged.
            if (pileIndex >= roundPile.Count) return false;
            // Returns true only on a successful exchange; callers use that to stop handling a Card
            // that has left.
            if (!ExchangeNow(c, true, "Velvet Rope")) return false;
            Pulse("relic_lychgate");
            return true;
        }

        /// <summary>
        /// Both tie-breakers map null to 0; TieSuit sorts by position in EndSuitOrder, where a suit
        /// not listed gets -1 and sorts first.
        /// </summary>
        int TieRank(Card x) => x == null ? 0 : (int)EffectiveRank(x.Rank);
        static int TieSuit(Card x) => x == null ? 0 : Array.IndexOf(EndSuitOrder, x.Suit);

        void ReplaceCard(Card c)
        {
            if (!Hand.Contains(c) || !c.Replace || !IsDiscardable(c) || !FlowLive) return;
            // The count is taken before anything leaves, so later tests subtract set.Count to get
            // the count after the Replace.
            int clustered = GlutCount;
            List<Card> set = new List<Card> { c };
            // With Sweetmeat Tray and 7 or more Clustered, one more Replace Card of the same
            // effective Rank is pulled in, so a pair leaves together.
            if (HasRelic("relic_sweetmeat_tray") && clustered >= 7)
            {
                var pair = Hand.FirstOrDefault(o => o != c && o.Replace && IsDiscardable(o) && EffectiveRank(o.Rank) == EffectiveRank(c.Rank));
                if (pair != null) set.Add(pair);
            }
            // a Match draws no Stand-in
            bool matched = !CannotMatch && Rules.Matches(set, R.TopDiscard, EffectiveRank, R.GateRank);
            // Only a lone plain Card records how far it sits below its printed value: printed 8
            // and effective 5 give 3, while a value at or above printed gives 0.
            int lessThanPrinted = set.Count == 1 && c.IsPlain ? Math.Max(0, c.PrintedValue - EffectiveValue(c)) : 0;
            // matched was tested before this loop adds to R.DiscardPile, so the set is compared
            // with the Card that was on top before it.
            foreach (Card sc in set)
            {
                Hand.Remove(sc);
                // Haunted is cleared as the Card leaves Hand.
                sc.Haunted = false;
                R.DiscardPile.Add(sc);
                Emit(new GameEvent { Type = EventType.Discard, Card = sc, Player = You, Source = "replace" });
                if (sc.Contagious) SpreadContagion(sc, You);
                ReplacedThisRound += 1;
            }
            // NoteDiscards gets the Clustered count from before the removal.
            NoteDiscards(set.Count, clustered);
            AddLog($"Replace: your {string.Join(" ", set)} {(set.Count == 1 ? "leaves" : "leave")}{(matched ? " — a Match, no Stand-in" : "")}", true);
            // A pair only pulses the tray; a single Replace with the tray heals 2 per copy.
            if (set.Count > 1) Pulse("relic_sweetmeat_tray");
            else if (HasRelic("relic_sweetmeat_tray")) { HealPlayer(2 * RelicCount("relic_sweetmeat_tray")); Pulse("relic_sweetmeat_tray"); }
            int fence = RelicCount("relic_fence");
            foreach (Card sc in set)
                if (fence > 0 && sc.IsPlain && (int)sc.Rank < 11) { EarnMoney(5 * fence); AddLog($"Fence: +${5 * fence}", true); Pulse("relic_fence"); }
            // Quicksilver gains one per Card that leaves and is capped at 2.
            if (HasRelic("relic_quicksilver")) { quickSaved = Math.Min(2, quickSaved + set.Count); Pulse("relic_quicksilver"); }
            foreach (Card sc in set) AfterYourDiscard(sc, false);
            if (matched) return;
            // Last Set works once while finalBowUsed is 0 and at least 5 stay Clustered: 7
            // Clustered minus one Card leaves 6, which qualifies.
            if (HasRelic("relic_final_bow") && finalBowUsed == 0 && clustered - set.Count >= 5)
            {
                finalBowUsed++;
                AddLog("Last Set: no Stand-in", true);
                Pulse("relic_final_bow");
                return;
            }
            if (HasRelic("relic_proxy") && !proxyTurn && clustered - set.Count >= 5)
            {
                proxyTurn = true;
                Player sink = FewestCardsBot;
                if (sink != null && R.DrawPile.Count > 0)
                {
                    DrawFor(sink, "effect");
                    AddLog($"Body Double: {sink.Name} Draws the Stand-in", true);
                    Pulse("relic_proxy");
                    return;
                }
            }
            Card keywords = c; // the Stand-in inherits what the Discard had
            // Shift Change needs at least 2 Cards in the draw pile and takes up to 3 off it.
            if (HasRelic("relic_casting_call") && R.DrawPile.Count > 1)
            {
                // Shift Change: three dealt, one kept
                var top = PopDraw(Math.Min(3, R.DrawPile.Count));
                void KeepStandIn(Card kept)   // the kept one is Drawn as the Stand-in, the others go to the bottom
                {
                    // The unkept Cards go back at index 0; the Contains check skips any that the
                    // caller already put back, so none is inserted twice, and adding kept at the
                    // end is how DrawFor comes to draw it.
                    R.DrawPile.InsertRange(0, top.Where(o => o != kept && !R.DrawPile.Contains(o)));
                    R.DrawPile.Add(kept);
                    Card k = DrawFor(You, "standin");
                    AddLog($"  Stand-in: {k}", false);
                    OnStandIn(k, keywords, lessThanPrinted);
                }
                // Off your Turn there is no choice: the Card with the lowest Value is kept.
                if (!IsPlayerTurn) { KeepStandIn(top.OrderBy(x => x.Value).First()); return; }
                // The choice resolves later, so this method returns right after setting it up; a
                // null or empty pick keeps the lowest Value.
                var pick = RulePick("Shift Change", "Choose the Stand-in; the others go to the bottom", top, "Stand-in", 1, PickZoneKind.Plain, keep =>
                {
                    if (keep == null || keep.Count == 0) KeepStandIn(top.OrderBy(x => x.Value).First());
                    else { R.DrawPile.InsertRange(0, top.Where(o => o != keep[0])); KeepStandIn(keep[0]); }
                }, "Cast", null, -1);
                pick.SourceText = "Top Of The Draw Pile";
                pick.AiPrefersHigh = false;
                return;
            }
            Card s = DrawFor(You, "standin");
            if (s != null)
            {
                AddLog($"  Stand-in: {s}", false);
                OnStandIn(s, keywords, lessThanPrinted);
            }
        }

        // Relics that act on a Stand-in
        void OnStandIn(Card s, Card replaced, int lessThanPrinted)
        {
            if (!Hand.Contains(s) || LychgateTakes(s)) return;
            if (!s.IsPlain) return;
            int silver = RelicCount("relic_silver_lining");
            // Silver Lining Shifts -2 per copy, so three copies Shift -6.
            if (silver > 0) { Shift(s, -2 * silver); Pulse("relic_silver_lining"); }
            if (lessThanPrinted > 0 && HasRelic("relic_palimpsest"))
            {
                Shift(s, -lessThanPrinted);
                AddLog($"Torn Receipt: your {s} is worth {lessThanPrinted} less", true);
                Pulse("relic_palimpsest");
            }
            // Understudy only ever adds flags, never clears them; Wild also makes the Card not
            // Exchangeable, Split keeps the larger value, and riders are appended.
            if (HasRelic("relic_understudy") && replaced != null)
            {
                if (replaced.Avalanche) s.Avalanche = true;
                if (replaced.Clinging) s.Clinging = true;
                if (replaced.Gilded) s.Gilded = true;
                if (replaced.Negative) s.Negative = true;
                if (replaced.Contagious) s.Contagious = true;
                if (replaced.Wild) { s.Wild = true; s.Exchangeable = false; }
                if (replaced.Split > 0) s.Split = Math.Max(s.Split, replaced.Split);
                if (replaced.Riders != null) foreach (var r in replaced.Riders) s.AddRider(r.Kind, r.Amount);
                Pulse("relic_understudy");
            }
            if (HasRelic("relic_golden_mask") && EffectiveValue(s) <= 3)
            {
                s.Gilded = true;
                AddLog($"Masquerade: your {s} is Gilded", true);
                Pulse("relic_golden_mask");
            }
            if (HasRelic("relic_second_chance") && EffectiveValue(s) >= 7)
            {
                GainReplace(s, "Second Chance");
                Pulse("relic_second_chance");
            }
        }

        // A Bot's plain Cards with Replace leave at once
        void BotReplaces(Player bot)
        {
            // The list is a snapshot, because Hand changes inside the loop; the Contains check
            // skips a Card that has left since the snapshot.
            foreach (Card c in bot.Hand.Where(c => c.Replace && c.IsPlain).ToList())
            {
                if (!bot.Hand.Contains(c)) continue;
                // The Match is tested before c reaches R.DiscardPile, with null where ReplaceCard
                // passes EffectiveRank.
                bool matched = Rules.Matches(new[] { c }, R.TopDiscard, null, R.GateRank);
                bot.Hand.Remove(c);
                // Replace is cleared as the Card moves to the discard pile.
                c.Replace = false;
                R.DiscardPile.Add(c);
                ReplacedThisRound += 1;
                Emit(new GameEvent { Type = EventType.Discard, Card = c, Player = bot });
                // A Match draws nothing; otherwise the Bot draws one Card in its place.
                if (!matched) DrawFor(bot, "draw");
                AddLog($"{bot.Name}'s {c} is Replaced{(matched ? " (a Match)" : "")}", false);
                Flash("Replace");
            }
        }

        /// <summary>
        /// A Trap stores the Joker's Id, which CheckTraps switches on, its amount and an optional
        /// Card staked under it.
        /// </summary>
        void SetTrap(Joker j, int amount, Card under = null)
        {
            Traps.Add(new Trap { JokerId = j.Def.Id, Name = j.Name, Amount = amount, Under = under });
            AddLog($"{j.Name}: a Trap is set", true);
        }

        /// <summary>
        /// handBefore is the Bot's Card count before its step, and res is that step's result. The
        /// loop runs over a copy so sprung Traps can be removed, and a Trap that does not spring
        /// stays set.
        /// </summary>
        void CheckTraps(Player bot, int handBefore, BotStepResult res)
        {
            foreach (Trap t in Traps.ToList())
            {
                bool sprung = false;
                switch (t.JokerId)
                {
                    case "sj_trousseau":
                        // Garter Trap: when the Bot goes down to 3 Cards or fewer it takes the Damage,
                        // and gets the Card staked under the Trap, if there was one
                        if (handBefore > 3 && bot.Hand.Count <= 3)
                        {
                            // It springs only when the Bot crosses the line: 5 Cards before and 3
                            // after springs it, while 3 before does not.
                            sprung = true;
                            DealDamageToBot(bot, t.Amount, false, false);
                            // The staked Card joins the Bot's Hand and ExiledThisRound drops by
                            // one.
                            if (t.Under != null) { bot.Hand.Add(t.Under); ExiledThisRound--; }
                            AddLog($"Trap — Garter: {bot.Name} is down to {bot.Hand.Count} and takes {t.Amount}{(t.Under != null ? $", and gets your {t.Under}" : "")}", true);
                        }
                        break;
                    case "sj_gargoyle":
                        // Doorman Trap: fires when the Bot Matches
                        if (res.Matched)
                        {
                            sprung = true;
                            // Doorman's damage equals your own Hand count when it springs: holding
                            // 6 deals 6.
                            int dmg = Hand.Count;
                            DealDamageToBot(bot, dmg, false, false);
                            AddLog($"Trap — Doorman: {bot.Name} Matched and takes {dmg}", true);
                        }
                        break;
                    case "sj_sympathy":
                        // Same Again Trap: the Bot put a Card down; meet it one Rank higher
                        if (res.Cards != null)
                            foreach (Card top in res.Cards.Where(x => x.IsPlain))
                            {
                                // The target Rank is one above the thrown Card; anything past 13
                                // is skipped, so a rank-13 throw cannot be met.
                                int want = (int)top.Rank + 1;
                                if (want > 13) continue;
                                var block = Hand.Where(c => c.IsPlain && IsDiscardable(c) && CountsAs(c, (Rank)want)).ToList();
                                if (block.Count == 0) continue;
                                sprung = true;
                                // One match is chosen at random and dragged, and the break limits
                                // each Trap to one Card per check.
                                Card pick = Rng.Pick(block);
                                AddLog($"Trap — Same Again: {bot.Name} threw {top}", true);
                                RunBlock(() => Drag(pick, top, 0));
                                Pump();
                                break;
                            }
                        break;
                }
                if (sprung) { Traps.Remove(t); Flash("Trap"); }
            }
        }

        // A Joker with a Limit is Exiled once it has been used that many times in a Round
        bool LimitSpent(Joker j)
        {
            // Only non-temporary Jokers with a Limit are counted, per InstanceId; with Limit 2,
            // the first use stores 1 and returns false, and the second stores 2 and returns true.
            if (!j.Def.Limit.HasValue || j.Temporary) return false;
            limitUses.TryGetValue(j.InstanceId, out int used);
            limitUses[j.InstanceId] = ++used;
            if (used < j.Def.Limit.Value) return false;
            AddLog($"Limit {j.Def.Limit.Value}: {j.Name} is Exiled until next Round", true);
            return true;
        }

        // Start-of-Turn relics
        void RelicUpkeep()
        {
            // The HashSet lets each relic Id run its case once however many copies are held; cases
            // that scale use RelicCount inside.
            var harvested = new HashSet<string>();
            foreach (RelicDef rd in ActiveRelics.ToList()) // fixed at the start: a relic bought hereafter acts next Turn
            {
                if (!harvested.Add(rd.Id)) continue;
                switch (rd.Id)
                {
                    case "relic_reverse_turn":
                        // Backwards Waltz draws 2 whatever the copy count, then calls CheckDeath.
                        Later(() => { for (int n = 0; n < 2; n++) DrawFor(You, "effect"); AddLog("Backwards Waltz: Drew 2 Cards", true); CheckDeath(); });
                        break;
                    case "relic_pick_of_the_pile":
                        // Pick of the Pile is offered only on the first player Turn of the Round.
                        if (playerTurnsThisRound != 1) break;
                        Later(OfferPickOfThePile);
                        break;
                    case "relic_bloodletters_bowl":
                        Later(BloodletterTurn);
                        break;
                    case "relic_cornice":
                        // Stacked Glasses - 7 Clustered: your lowest Card worth 7 or more gains Avalanche
                        Later(() =>
                        {
                            if (!Glut(7)) return;
                            // Takes the lowest-valued Card worth 7 or more that lacks Avalanche,
                            // with ties going to Rank and then suit.
                            Card pick = PlainCards.Where(x => EffectiveValue(x) >= 7 && !x.Avalanche)
                                .OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit).FirstOrDefault();
                            if (pick != null) { GainAvalanche(pick, "Stacked Glasses"); Pulse("relic_cornice"); }
                        });
                        break;
                    case "relic_lazy_susan":
                        // Lazy Susan - 4 Clustered: trade one of yours for one of the 3 on top
                        Later(LazySusan);
                        break;
                }
            }
        }

        void LazySusan()
        {
            // Needs 4 Clustered and a non-empty discard pile.
            if (!Glut(4) || R.DiscardPile.Count == 0) return;
            // Curses are not offered
            var top = new List<Card>();
            // Walks down from the end of the pile, skipping Curses, until 3 are found, so it can
            // reach below the top 3 Cards.
            for (int t = R.DiscardPile.Count - 1; t >= 0 && top.Count < 3; t--)
                if (!R.DiscardPile[t].IsCurse) top.Add(R.DiscardPile[t]);
            var mine = Hand.Where(c => (c.IsPlain || c.IsNaturalJoker) && IsDiscardable(c)).ToList();
            // Only offered on your Turn, and the AI skips it.
            if (top.Count == 0 || mine.Count == 0 || !IsPlayerTurn) return;
            Pending = new PickChoice
            {
                Title = "Lazy Susan",
                Note = "Swap a Card of yours with 1 of the top 3 Discards, or skip",
                Cards = mine.Concat(top).ToList(),
                SourceText = "Your Hand And The Top Discards",
                ZoneA = "Into The Discard Pile", CountA = 1, KindA = PickZoneKind.Plain,
                ZoneB = "Into Your Hand", CountB = 1, KindB = PickZoneKind.Plain,
                SkipText = "Skip", NotJoker = true, DrawFrom = DrawChoice.None, AiSkips = true, InPile = true, ConfirmText = "Swap",
                Resolve = (a, b) =>
                {
                    // The picks must come from the offered lists and still be in place, since Hand
                    // or the pile may have changed before Resolve runs.
                    if (a == null || b == null || a.Count == 0 || b.Count == 0) return;
                    Card mineC = a[0], topC = b[0];
                    if (!mine.Contains(mineC) || !top.Contains(topC) || !Hand.Contains(mineC) || !R.DiscardPile.Contains(topC)) return;
                    R.DiscardPile.Remove(topC);
                    Hand.Remove(mineC);
                    mineC.Haunted = false;
                    R.DiscardPile.Add(mineC);
                    PutInHand(topC, You);
                    AddLog($"Lazy Susan: your {mineC} for the {topC} on the Discard pile", true);
                    Pulse("relic_lazy_susan");
                },
            };
        }

        // Ghosted Cards return to your Hand
        void DelayedJokerUpkeep()
        {
            // Ghosted Cards are added straight back to Hand and the list is cleared, so each
            // returns once.
            if (phased.Count > 0)
            {
                foreach (Card c in phased) Hand.Add(c);
                AddLog($"{string.Join(", ", phased)} {(phased.Count == 1 ? "returns" : "return")} to your Hand", true);
                phased.Clear();
            }
        }

        // Each Volatile Card Shifts up by 1 at the Start of each Turn,
        // unless it was only just placed.
        void CardUpkeep()
        {
            // Within each Hand, Volatile Cards are handled in Rank order; a Card placed this Turn
            // only has VolatileFresh cleared, and gains +1 from the next upkeep on.
            foreach (Player pl in S.Players)
                foreach (Card c in pl.Hand.Where(c => c.Volatile).OrderBy(c => c.Rank).ToList())
                {
                    if (c.VolatileFresh) { c.VolatileFresh = false; continue; }
                    c.ValueShift += 1;
                }
        }

        // The Turn's close: End-of-Turn relics, then the End riders of your Cards.
        void EndPhase()
        {
            // As in RelicUpkeep, each relic Id runs its case once.
            var seen = new HashSet<string>();
            foreach (RelicDef rd in ActiveRelics.ToList()) // fixed at the start of the Turn
            {
                if (!seen.Add(rd.Id)) continue;
                switch (rd.Id)
                {
                    case "relic_unbuckled":
                        Later(() =>
                        {
                            // Pays 4 per copy only if the Turn began with 7 or more Clustered and
                            // now has 6 or fewer.
                            if (glutAtTurnStart >= 7 && GlutCount <= 6)
                            {
                                int gain = 4 * RelicCount("relic_unbuckled");
                                EarnMoney(gain);
                                AddLog($"Unbuckled: +${gain}", true);
                                Pulse("relic_unbuckled");
                            }
                        });
                        break;
                    case "relic_cloche":
                        // Cloche - 8 Clustered: your highest Card is a Ghost until your next Turn
                        Later(() =>
                        {
                            if (!Glut(8)) return;
                            // The highest non-Anchored Card leaves Hand for phased, and
                            // DelayedJokerUpkeep brings it back.
                            Card c = Highest(1, x => !x.Anchored).FirstOrDefault();
                            if (c == null) return;
                            Hand.Remove(c);
                            c.Haunted = false;
                            phased.Add(c);
                            AddLog($"Cloche: your {c} is a Ghost until your next Turn", true);
                            Pulse("relic_cloche");
                        });
                        break;
                    case "relic_hunger_pangs":
                        // Late Supper - once per Relic: your highest plain Card devours your lowest
                        Later(() =>
                        {
                            // Runs once per copy, picking hi and lo afresh each pass; lo excludes
                            // hi and Anchored Cards, and the loop stops once no pair remains.
                            for (int j = 0; j < RelicCount("relic_hunger_pangs"); j++)
                            {
                                Card hi = HighestPlain, lo = PlainCards.Where(c => c != hi && !c.Anchored).OrderBy(EffectiveValue).ThenBy(c => c.Rank).FirstOrDefault();
                                if (hi == null || lo == null) break;
                                Pulse("relic_hunger_pangs");
                                DevourCard(hi, lo, "Late Supper");
                            }
                        });
                        break;
                    case "relic_hieros_gamos":
                        // Private Booth - two or more Clinging Cards: Scry one more than their count
                        Later(() =>
                        {
                            // Three Clinging Cards Scry 4; fewer than 2 does nothing.
                            int clung = Hand.Count(c => c.Clinging);
                            if (clung < 2) return;
                            Pulse("relic_hieros_gamos");
                            Scry(clung + 1, "Private Booth");
                        });
                        break;
                }
            }
            // CardsEnd is queued after the relic cases above.
            Later(CardsEnd);
        }

        // Your Cards' End-of-Turn riders, in Rank and Suit order
        void CardsEnd()
        {
            // Plain Cards by Rank, then by EndSuitOrder position.
            var order = Hand.Where(c => c.IsPlain).OrderBy(c => (int)c.Rank).ThenBy(c => Array.IndexOf(EndSuitOrder, c.Suit)).ToList();
            var replacing = new HashSet<Card>(order.Where(c => c.Replace));
            // Cards with a MustCling rider Cling without being asked.
            var clinging = new HashSet<Card>(order.Where(c => c.Clinging && c.RiderTotal(RiderKind.MustCling) > 0));
            // The optional list holds the Clinging Cards not already in the must-Cling set.
            var optional = order.Where(c => c.Clinging && (c.RiderTotal(RiderKind.MustCling) == 0 || c.RiderTotal(RiderKind.ForceNoCling) > 0) && !clinging.Contains(c)).ToList();
            // quiet is only used to word the prompt; FinishCardsEnd reads loveKnots again.
            int quiet = loveKnots;

            // You choose only on your Turn with AutoCling off; otherwise every optional Card
            // Clings.
            if (optional.Count > 0 && !AutoCling && IsPlayerTurn)
            {
                string note = "Drag in the Cards that Cling: each Draws a Card";
                if (quiet > 0) note += ". Love Knot: the first " + (quiet == 1 ? "1 doesn't Draw" : quiet + " don't Draw");
                // Any number from 0 to all of them may be picked, and a null result counts as
                // none.
                var pick = RulePick("Cling", note, optional, "Cling", optional.Count, PickZoneKind.Plain, mine =>
                {
                    foreach (Card c in mine ?? new List<Card>()) clinging.Add(c);
                    FinishCardsEnd(replacing, clinging);
                }, "Confirm", null, 0);
                pick.AiPrefersHigh = false;
                pick.StartA = optional.Where(c => c.RiderTotal(RiderKind.MustCling) > 0).ToList();
            }
            else
            {
                foreach (Card c in optional) clinging.Add(c);
                FinishCardsEnd(replacing, clinging);
            }
        }

        // The Cards that Cling do so in Rank and Suit order (Love Knot: the first ones without a Draw), each followed by its End riders; a Devourer then eats
        void FinishCardsEnd(HashSet<Card> replacing, HashSet<Card> clinging)
        {
            // quiet-- only runs for Clinging Cards, because of the &&; with 2 Love Knots the first
            // two Clinging Cards in order do not Draw.
            int quiet = loveKnots;
            foreach (Card c in Hand.Where(c => c.IsPlain).OrderBy(c => (int)c.Rank).ThenBy(TieSuit).ToList())
            {
                bool noDraw = clinging.Contains(c) && quiet-- > 0;
                // For each Card in Rank and suit order, Cling, CardEnd and TapewormEat are queued
                // in that order.
                if (clinging.Contains(c)) Later(() => Cling(c, noDraw));
                Later(() => CardEnd(c, replacing));
                Later(() => TapewormEat(c));
            }
        }

        void CardEnd(Card c, HashSet<Card> replacing)
        {
            // The Card may have left Hand before its End step runs.
            if (!Hand.Contains(c)) return;
            // End damage to every Enemy comes before the Replace
            int hots = c.RiderTotal(RiderKind.EndDamage);
            if (hots > 0) { PulseCard(c); DealDamageToBots(hots, false); AddLog($"Your {c} — every Enemy takes {hots}", true); }
            if (replacing.Contains(c))
            {
                // A 0.45 pause comes first, then the Replace is queued, with a fresh Hand check
                // because the Card may leave during the pause.
                Beat(0.45f);
                Later(() =>
                {
                    if (!Hand.Contains(c)) return;
                    Flash("Replace");
                    PulseCard(c);
                    ReplaceCard(c);
                });
            }
        }
    }
}
