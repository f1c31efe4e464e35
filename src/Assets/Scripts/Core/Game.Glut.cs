using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        // === per-Round and per-Turn state ==================================================
        public int ReplacedThisRound { get; private set; }

        private void Devour(Card eater, Card eaten) => DevourCard(eater, eaten, "Second Helping");

        private void ResetRoundState()
        {
            ClearSteps();
            glutSeen = plainSeen = -1;
            clingsThisRound = clingsThisTurn = 0; raisesThisTurn = quickSaved = counterSaved = 0;
            buyInReady = false; ReplacedThisRound = 0; risenThisRound = 0;
            wagerBank = 0; insured = false; oathThisRound = 0; cuppingHeal = 0;
            purses.Clear(); tapped.Clear(); clingChoice.Clear(); interdicted.Clear();
            limitUses.Clear(); confirmedThisRound.Clear(); Traps.Clear();
            // Turn state is cleared too, so a new Round also begins a fresh Turn.
            ResetTurnState();
        }
        private void ResetTurnState()
        {
            clingsThisTurn = 0;
            ivyMaskTurn = goldVeinTurn = proxyTurn = matchedThisTurn = shaleTurn = indulgenceTurn = false;
            chandelierThisTurn = hotTowelHealed = 0; raisesThisTurn = 0; buyInReady = false; collectionTurn = false;
            mixedGrill = conjunction = deusManifests = loveKnots = finalBowUsed = moltingUsed = 0;
            EndSacred();
        }

        // === the Glut count: non-Curse Cards in Hand, plus a capped bonus (Liver Fluke on Clung
        // Cards) and Stomach Lining on Fed Cards ===================================================
        public int GlutCount => HandForGlut
            + Math.Min(3, S.GlutBonus + Hand.Where(c => c.Clinging).Sum(c => c.Clung)
                * RelicCount("relic_liver_fluke"))
            + RelicCount("relic_stomach_lining") * Hand.Where(c => c.Fed > 0 && !c.IsCurse)
                .Sum(c => 2 * c.Fed - 1);
        /// <summary>
        /// Curse Cards never add to the base. Example bonus: GlutBonus 1, Clinging Cards with Clung
        /// 1 and 2 and one Liver Fluke give min(3, 1 + 3) = 3; one Stomach Lining and a Card with
        /// Fed 2 add 3 more.
        /// </summary>
        private int HandForGlut => Hand.Count(c => !c.IsCurse);
        public bool Glut(int n) => GlutCount >= n;

        // === plain Cards in Hand, ordered by effective value, then rank =============================
        private List<Card> PlainCards => Hand.Where(c => c.IsPlain).ToList();
        /// <summary>
        /// Null when the Hand holds no plain Card.
        /// </summary>
        private Card HighestPlain => PlainCards.OrderByDescending(EffectiveValue).ThenByDescending(c => c.Rank).FirstOrDefault();
        private Card LowestPlain => PlainCards.OrderBy(EffectiveValue).ThenBy(c => c.Rank).FirstOrDefault();
        private List<Card> Highest(int n, Func<Card, bool> ok = null) =>
            PlainCards.Where(c => ok == null || ok(c)).OrderByDescending(EffectiveValue).ThenByDescending(c => c.Rank).Take(n).ToList();
        private List<Card> Lowest(int n) => PlainCards.OrderBy(EffectiveValue).ThenBy(c => c.Rank).Take(n).ToList();

        // The middle plain Card by value; an even count picks the lower of the middle pair.
        private Card MiddlePlain
        {
            get
            {
                var p = PlainCards.OrderBy(EffectiveValue).ThenBy(c => c.Rank).ToList();
                // Four Cards give index 1, five give index 2; no plain Cards gives null.
                return p.Count > 0 ? p[(p.Count - 1) / 2] : null;
            }
        }
        // The plain Card nearest the middle that lacks the given trait; the middle itself if all have it.
        private Card MiddleLacking(Func<Card, bool> has)
        {
            var p = PlainCards.OrderBy(EffectiveValue).ThenBy(c => c.Rank).ToList();
            if (p.Count == 0) return null;
            int mid = (p.Count - 1) / 2;
            // Searches outward from the middle; mid - d is tried before mid + d, so the lower side
            // wins at equal distance.
            for (int d = 0; d < p.Count; d++)
                foreach (int i in new[] { mid - d, mid + d })
                    if (i >= 0 && i < p.Count && !has(p[i])) return p[i];
            return p[mid];
        }

        /// <summary>
        /// Null with no Bots; on a tie the first in Bots order is taken.
        /// </summary>
        private Player FewestCardsBot => Bots.OrderBy(b => b.Hand.Count).FirstOrDefault();
        private Player MostHpBot => Bots.OrderByDescending(b => b.Hp).FirstOrDefault();

        // === Hand size checks: 67 fires when the Hand moves between 6 and 7 Cards; Burst Seams
        // Exiles the 2 highest when the Glut count first reaches 8. ================================
        private void CheckHandSize()
        {
            // While glutSeen is negative, as a Round reset leaves it, this does nothing and
            // records nothing.
            if (glutSeen < 0 || R == null || S.Phase != Phase.Round) return;
            int n = HandForGlut;
            // Compares against the last recorded count, so only a step between exactly 6 and 7
            // fires; going from 5 to 7 does not.
            if ((plainSeen == 6 && n == 7) || (plainSeen == 7 && n == 6))
                for (int i = 0; i < RelicCount("relic_notch"); i++)
                {
                    // Runs once per copy of the Relic.
                    DealDamageToBots(4, false); HealPlayer(4);
                    AddLog($"67: your Hand goes from {plainSeen} to {n} — every Enemy takes 4, you Heal 4", true); Pulse("relic_notch");
                }
            plainSeen = n;
            int g = GlutCount;
            // Fires each time the count rises from below 8 to 8 or more; staying at 8 or above
            // never fires it again, but a drop below 8 and a new rise does.
            if (g > glutSeen && glutSeen < 8 && g >= 8 && HasRelic("relic_burst_seams"))
            {
                // Anchored and Curse Cards are never Exiled, so fewer than 2 may go.
                var gone = Highest(2, c => !c.Anchored && !c.IsCurse);
                foreach (var c in gone) { Hand.Remove(c); c.Haunted = false; ExiledThisRound++; }
                if (gone.Count > 0) { AddLog("Burst Seams: your " + string.Join(", ", gone) + (gone.Count == 1 ? " is" : " are") + " Exiled", true); Pulse("relic_burst_seams"); }
                // Re-read after the Exile so the two lost Cards are not taken as a later Hand
                // change by the next check.
                g = GlutCount; plainSeen = HandForGlut;
            }
            glutSeen = g;
        }

        // === a Card's low or high value with Per Pale (Clinging) and Gorged (Fed) applied ==========
        private int PerPaleGorgedValue(Card c, bool low)
        {
            if (c == null) return 0;
            int baseV = low ? c.LowValue : c.Value;
            if (!c.IsPlain) return baseV;
            int per = c.Clinging ? RelicCount("relic_per_pale") : 0;
            int gorged = c.Fed > 0 ? RelicCount("relic_gorged") : 0;
            // With neither Relic applying, the Card's own value is returned unchanged.
            if (per == 0 && gorged == 0) return baseV;
            // Example: RawValue 9, Fed 2, one Gorged gives 5; with Split 1 the high value is 6 and
            // the low 4.
            int split = c.RawValue - 2 * c.Fed * gorged;
            int shifted = low ? split - c.Split : split + c.Split;
            // Clamped at 0 unless the Card is Negative or Per Pale applies.
            return (c.Negative || per > 0) ? shifted : Math.Max(0, shifted);
        }
        // A Card's middle value with Per Pale and Gorged applied, without its Split.
        private int PerPaleGorgedMid(Card c)
        {
            // A null Card gives 0; a non-plain Card gives its MidValue.
            if (c == null || !c.IsPlain) return c?.MidValue ?? 0;
            int per = c.Clinging ? RelicCount("relic_per_pale") : 0;
            int gorged = c.Fed > 0 ? RelicCount("relic_gorged") : 0;
            if (per == 0 && gorged == 0) return c.MidValue;
            int split = c.RawValue - 2 * c.Fed * gorged;
            return (c.Negative || per > 0) ? split : Math.Max(0, split);
        }

        // How far Per Pale and Gorged move the Hand's total, low (caller) or high.
        private int PerPaleGorgedShowDelta(bool caller) => Hand.Sum(c => PerPaleGorgedValue(c, caller) - (caller ? c.LowValue : c.Value));
        public bool IsGilded(Card c) => c != null && c.Gilded;

        // === Keywords a plain Card in Hand borrows from Relics ======================================
        public List<string> LentKeywords(Card c)
        {
            var r = new List<string>();
            // A Card not in Hand is lent nothing.
            if (c == null || !c.IsPlain || !Hand.Contains(c)) return r;
            if (c.Clinging && HasRelic("relic_per_pale") && !c.Negative) r.Add("Negative");
            if (c.Clinging && HasRelic("relic_jacobs_ladder") && !c.Avalanche) r.Add("Avalanche");
            // Only an unshifted J or K is lent Disguised.
            if (HasRelic("relic_court_fusion") && (c.Rank == Rank.J || c.Rank == Rank.K) && c.RankShift == 0) r.Add("Disguised");
            return r;
        }
        private bool HasAvalanche(Card c) => c != null && c.IsPlain && (c.Avalanche || (c.Clinging && HasRelic("relic_jacobs_ladder")));

        // Grant a keyword to a plain Card that lacks it, logging why when a reason is given.
        private void GainReplace(Card c, string why = null)
        {
            // A Card that already has the keyword is left alone and nothing is logged.
            if (c == null || !c.IsPlain || c.Replace) return;
            c.Replace = true;
            if (why != null) AddLog($"{why}: your {c} gains Replace", true);
        }
        private void GainAvalanche(Card c, string why = null)
        {
            if (c == null || !c.IsPlain || c.Avalanche) return;
            c.Avalanche = true;
            if (why != null) AddLog($"{why}: your {c} gains Avalanche", true);
        }
        private void GainClinging(Card c, string why = null)
        {
            if (c == null || !c.IsPlain || c.Clinging) return;
            c.Clinging = true;
            if (why != null) AddLog($"{why}: your {c} is Clinging", true);
        }
        // Disguise: shift a plain Card to another rank; ranks outside 1..13 and gate ranks are refused.
        private bool Disguise(Card c, int rank)
        {
            if (c == null || !c.IsPlain || rank < 1 || rank > 13 || IsGateRank((Rank)rank)) return false;
            // RankShift is relative to the base rank: a base 5 Disguised as 9 gets 4.
            c.RankShift = rank - (int)c.BaseRank;
            c.Exchangeable = false; MarkExchangeable(c);
            return true;
        }
        /// <summary>
        /// Only positive values are lowered; a Card at 0 or below is left as it is.
        /// </summary>
        private void MakeZero(Card c) { if (c != null && c.IsPlain && c.Value > 0) c.ValueShift -= c.Value; }

        // === once 3 Cards are Discarded in a Turn: Broken Bottles damages every Enemy, and Food Fight
        // (with a Glut of 7 or more before) makes every Enemy Draw 3 ================================
        private void NoteDiscards(int count, int glutBefore)
        {
            // Read before BloodTax, so the effects fire only on the call that takes the Turn's
            // count from below 3 to 3 or more.
            int before = discardedThisTurn;
            BloodTax(count);
            if (before < 3 && discardedThisTurn >= 3)
            {
                int n = RelicCount("relic_rockfall");
                // Two copies of the Relic deal 16.
                if (n > 0) { DealDamageToBots(8 * n, false); AddLog($"Broken Bottles: 3 Cards Discarded this Turn — every Enemy takes {8 * n}", true); Pulse("relic_rockfall"); }
                // glutBefore is the Glut before these Discards, so Discarding down below 7 still
                // counts.
                if (HasRelic("relic_food_fight") && glutBefore >= 7)
                {
                    foreach (var b in Bots.ToList()) for (int j = 0; j < 3; j++) DrawFor(b, "effect");
                    AddLog("Food Fight: every Enemy Draws 3", true); Pulse("relic_food_fight");
                }
            }
        }

        // === after you Discard a plain Card: its Avalanche follows (with Jacob's Ladder, a Clinging
        // Card's Clung count rides along), and a Clinging Card's effects fire =======================
        private void AfterYourDiscard(Card c, bool combat)
        {
            if (c == null || !c.IsPlain) return;
            if (HasAvalanche(c))
            {
                // Clung rides along only for a Clinging Card with Clung above 0 and Jacob's
                // Ladder.
                int jacob = c.Clinging && c.Clung > 0 && HasRelic("relic_jacobs_ladder") ? c.Clung : 0;
                Later(() => Avalanche(c, jacob));
            }
            if (c.Clinging) ClingingDiscarded(c, combat);
        }

        // A Clinging Card you let go of: Bloated Leech's damage, Divorce Settlement's Replace, and
        // Passing Bell (Discard as many Cards as its Clung, max 3).
        private void ClingingDiscarded(Card c, bool combat)
        {
            int clung = c.Clung;
            int leech = RelicCount("relic_bloated_leech");
            if (leech > 0 && clung > 0)
            {
                // Example: Clung 2 with one Bloated Leech deals 8.
                DealDamageToBots(4 * clung * leech, false);
                AddLog($"Overdue Tab: your {c} Clung {clung} {(clung == 1 ? "time" : "times")} — every Enemy takes {4 * clung * leech}", true);
                Pulse("relic_bloated_leech");
            }
            if (HasRelic("relic_divorce_settlement"))
            {
                // Clung 0 gives 1, Clung 1 gives 2, anything from 2 up gives 3.
                int n = Math.Min(3, 1 + clung);
                Later(() =>
                {
                    // The pool is built when the deferred step runs, not at the Discard.
                    var pool = PlainCards.Where(x => !x.Replace).ToList();
                    if (pool.Count == 0) return;
                    ChooseCards("Separate Checks", $"Choose {Math.Min(n, pool.Count)}: {(n == 1 ? "it gains" : "they gain")} Replace", pool, Math.Min(n, pool.Count), true, picked =>
                    {
                        foreach (var p in picked) GainReplace(p);
                        AddLog("Separate Checks: " + string.Join(", ", picked) + " gain Replace", true);
                        Pulse("relic_divorce_settlement");
                    }, "Replace");
                });
            }
            if (HasRelic("relic_passing_bell") && clung > 0)
            {
                int n = Math.Min(3, clung);
                Later(() =>
                {
                    // Haunted Cards cannot be chosen.
                    var pool = Hand.Where(x => x.IsPlain && IsDiscardable(x) && !x.Haunted).ToList();
                    if (pool.Count == 0) return;
                    ChooseCards("Last Call", $"Discard {Math.Min(n, pool.Count)}", pool, Math.Min(n, pool.Count), true,
                        picked => { foreach (var p in picked) EffectDiscard(p); AddLog("Last Call: " + string.Join(", ", picked) + " Discarded", true); Pulse("relic_passing_bell"); },
                        "Discard", PickZoneKind.Discard);
                });
            }
        }

        // Let the player choose Cards; when there's no real choice, or it isn't your Turn in play,
        // the highest (or lowest) are taken at once with no menu.
        private void ChooseCards(string title, string note, List<Card> pool, int count, bool high,
            Action<List<Card>> then, string confirm = "Confirm", PickZoneKind kind = PickZoneKind.Plain,
            int min = -1, string skip = null, bool emptyOk = false)
        {
            count = Math.Min(count, pool.Count);
            // An empty pool calls then only when emptyOk; otherwise then is never called.
            if (count <= 0) { if (emptyOk) then(new List<Card>()); else AddLog($"  {title}: nothing to choose", false); return; }
            // With nothing to decide, or outside your Turn in play, the Cards are taken by value
            // without a menu.
            if ((pool.Count == count && min < 0 && skip == null) || !IsPlayerTurn || S.Phase != Phase.Round)
            {
                var take = (high ? pool.OrderByDescending(EffectiveValue).ThenByDescending(TieRank).ThenBy(TieSuit)
                                 : pool.OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit)).Take(count).ToList();
                then(take); return;
            }
            var a = RulePick(title, note, pool, title, count, kind,
                picked => { if (picked != null) then(picked); }, confirm, skip, min);
            a.AiPrefersHigh = high;
        }

        // === Avalanche: the rank a Card Drags above (a Wild picks a random non-gate rank) ==========
        private int AvalancheRank(Card src)
        {
            if (!src.Wild) return (int)EffectiveRank(src.Rank);
            var ok = Enumerable.Range(1, 13).Where(r => !IsGateRank((Rank)r)).ToList();
            // Rng.Next() is scaled by the list size, so it must return a fraction below 1 to stay
            // in range.
            return ok[(int)Math.Floor(Rng.Next() * ok.Count)];
        }
        private List<Card> DragPool(Card src) => Hand.Where(c => c != src && c.IsPlain && IsDiscardable(c)).ToList();
        // Which Cards an Avalanche Drags: matches on the ranks above the source (with Coat of Arms,
        // only its Suit, from K down), 1 Card or 2 with Loose Rock, every match on each rank reached
        // with Glacier; a tie left to choose comes back as tied / pick.
        private void DragPlan(Card src, bool preview, out List<Card> sure, out List<Card> tied, out int pick, out int wanted)
        {
            var taken = new List<Card>(); var pending = new List<Card>(); int left = 0;
            sure = taken; tied = pending; pick = 0; wanted = 0;
            var pool = DragPool(src);
            bool sameSuit = HasRelic("relic_coat_of_arms") && src.Suit != Suit.None;
            if (sameSuit) pool = pool.Where(c => c.Suit == src.Suit).ToList();
            // A Wild's rank is random, so a preview of it returns empty lists with wanted 0.
            if (preview && src.Wild) return;
            int from = AvalancheRank(src);
            wanted = from + 1;
            int want = HasRelic("relic_loose_rock") ? 2 : 1;
            bool sweep = HasRelic("relic_glacier");
            int ranksTaken = 0;
            // With Coat of Arms every rank is scanned from K down to 1, not only those above the
            // source; otherwise only from+1 to 13 is scanned, so a source of 10 scans 11, 12, 13
            // and a source of 13 scans nothing.
            foreach (int r in sameSuit ? Enumerable.Range(1, 13).Reverse() : Enumerable.Range(from + 1, Math.Max(0, 13 - from)))
            {
                int rank = r;
                var cur = pool.Where(c => !taken.Contains(c) && CountsAs(c, (Rank)rank)).ToList();
                if (cur.Count == 0) continue;
                if (sweep) // Glacier: every match on each rank reached
                {
                    taken.AddRange(cur);
                    // Glacier counts ranks, not Cards, so with Loose Rock it sweeps every match on
                    // two ranks.
                    if (++ranksTaken >= want) break;
                    continue;
                }
                // When a rank has more matches than still wanted, the scan stops and the choice is
                // left open: wanting 2 with 1 taken and 3 matches gives tied = those 3 and pick =
                // 1.
                int more = want - taken.Count;
                if (cur.Count <= more) { taken.AddRange(cur); if (taken.Count < want) continue; break; }
                pending = cur; left = more; break;
            }
            tied = pending; pick = left;
            // A preview never pulses Relics.
            if (preview) return;
            // Includes the Cards still to be chosen from a tie.
            int drew = taken.Count + left;
            if (sameSuit && drew > 0) Pulse("relic_coat_of_arms");
            if (sweep && taken.Count > 1) Pulse("relic_glacier");
            if (want == 2 && drew > 1) Pulse("relic_loose_rock");
        }
        // A preview of the ranks a Card's Avalanche would Drag; none for a Wild or outside play.
        public List<(string rank, Suit suit)> DragPreview(Card c)
        {
            // Returns null, not an empty list, when no preview applies.
            if (c == null || !Hand.Contains(c) || !HasAvalanche(c) || c.Wild || S.Phase != Phase.Round) return null;
            DragPlan(c, true, out var sure, out var tied, out var pick, out var wanted);
            var r = sure.OrderBy(x => (int)EffectiveRank(x.Rank))
                .Select(x => (rank: Card.RankLabel(EffectiveRank(x.Rank)), suit: x.Suit)).ToList();
            if (pick > 0 && tied.Count > 0)
            {
                // Tied Cards all come from a single rank, so the first one's label stands for all.
                string label = Card.RankLabel(EffectiveRank(tied[0].Rank));
                r.Add((pick == 1 ? "a " + label : $"{pick} {label}s", Suit.None));
            }
            return r;
        }
        private void Avalanche(Card src, int jacob)
        {
            // Deferred, so it is dropped once the flow is no longer live.
            if (!FlowLive || src == null) return;
            // The plan is rebuilt when the deferred step runs, so it can differ from the preview.
            DragPlan(src, false, out var sure, out var tied, out var pick, out var wanted);
            // With nothing to Drag, the source is not Discarded here.
            if (sure.Count + pick > 0)
            {
                Flash("Avalanche"); PulseCard(src);
                if (pick > 0)
                    ChooseCards("Avalanche", $"Your {src} Drags {(pick == 1 ? "1 of these" : $"{pick} of these")}: choose which",
                        tied, pick, true, ok =>
                    {
                        // A null pick Drags nothing and leaves the source in Hand.
                        if (ok == null) return;
                        foreach (var c in sure.Concat(ok).ToList()) Drag(c, src, jacob);
                        EffectDiscard(src);
                    }, "Drag", PickZoneKind.Discard);
                else
                {
                    foreach (var c in sure) Drag(c, src, jacob);
                    EffectDiscard(src);
                }
            }
        }
    }
}
