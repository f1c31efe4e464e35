/*
 * Applies relic effects at set points of a round. Round upkeep adds Fleeting cards and rider
 * states. A Joker exchange wakes the Joker, heals or marks cards. A sacred window makes value-10
 * cards exchangeable for a limited number of uses. Your Match queues relic effects through
 * Trigger. A Joker-based check allows multi-card Discards that Rules rejects. Many effects scale
 * with RelicCount, so extra copies repeat or multiply them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// True only while currentRaise is above zero.
        /// </summary>
        private bool Raised => currentRaise > 0;

        // ——— round start shaping: temporary Cards and state riders ———

        private void RoundUpkeepRelics()
        {
            // Each copy gives Replace to the highest card still without it. The loop breaks once
            // no card qualifies, so any remaining copies do nothing.
            for (int i = 0; i < RelicCount("relic_fresh_start"); i++)
            {
                var c = Highest(1, c => !c.Replace).FirstOrDefault();
                if (c == null) break;
                GainReplace(c, "Fresh Start");
                Pulse("relic_fresh_start");
            }
            for (int i = 0; i < RelicCount("relic_tapeworm"); i++)
            {
                // S.NextId is incremented for every card made here, which keeps each Fleeting id
                // distinct. FleetingMadeThisRound counts them.
                var w = Card.FleetingZero("fleet_tw_" + S.NextId++);
                FleetingMadeThisRound++;
                w.Devourer = true;
                Hand.Add(w);
                AddLog("Endless Appetite: a Fleeting 0 joins your Hand", true);
                Pulse("relic_tapeworm");
            }
            for (int i = 0; i < RelicCount("relic_bindweed"); i++)
            {
                // Only cards with no ClungShift rider qualify, so each copy marks a different card
                // rather than stacking on one.
                var c = Highest(1, c => c.RiderTotal(RiderKind.ClungShift) == 0).FirstOrDefault();
                if (c == null) break;
                c.Clinging = true;
                c.AddRider(RiderKind.ClungShift, 3);
                AddLog($"Lingering Guest: your {c} is Clinging, and gains Shifted -3 each time it Clings", true);
                Pulse("relic_bindweed");
            }
            for (int i = 0; i < RelicCount("relic_extra_cover"); i++)
            {
                // Each copy needs Glut(9) to pass; the first failure stops all remaining copies.
                if (!Glut(9)) break;
                var nj = Card.NaturalJokerWithId("fleet_nj_" + S.NextId++);
                FleetingMadeThisRound++;
                nj.Fleeting = true;
                Hand.Add(nj);
                MarkExchangeable(nj);
                AddLog("Extra Chair: a Fleeting Natural Joker joins your Hand", true);
                Pulse("relic_extra_cover");
            }
            // Both snapshots are taken after the cards above are added, so they include them.
            glutSeen = GlutCount;
            plainSeen = HandForGlut;
        }

        /// <summary>
        /// glutBefore is the glut count from before the exchange; given is the card handed over and
        /// may be null.
        /// </summary>
        private void OnExchanged(Card jokerCard, int glutBefore, Card given = null)
        {
            // The Doggy Bag wakes the Joker only when the card given had a positive Fed.
            if (given != null && given.Fed > 0 && HasRelic("relic_doggy_bag"))
            {
                sleeping.Remove(jokerCard.Id);
                AddLog("Doggy Bag: the Joker arrives awake", true);
                Pulse("relic_doggy_bag");
            }
            int larder = RelicCount("relic_larder_key");
            if (larder > 0)
            {
                // With glutBefore at 7 or more the Joker wakes; otherwise the player heals 3 per
                // copy, e.g. 2 copies heal 6.
                if (glutBefore >= 7) { sleeping.Remove(jokerCard.Id); AddLog("Larder Key: the Joker arrives awake", true); }
                else { HealPlayer(3 * larder); AddLog($"Larder Key: Heal {3 * larder}", true); }
                Pulse("relic_larder_key");
            }
            if (HasRelic("relic_wardrobe"))
            {
                var c = Highest(1, c => !c.Replace).FirstOrDefault();
                if (c != null) { GainReplace(c, "Dressing Room"); Pulse("relic_wardrobe"); }
            }
            if (HasRelic("relic_buy_in")) buyInReady = true;
            if (HasRelic("relic_pawn_ticket"))
            {
                // The Joker wakes whatever the count. Each copy then makes the lowest non-Clinging
                // plain card Clinging, ordered by effective value, then tie rank, then suit.
                // Because Clinging cards are filtered out, copies land on different cards.
                sleeping.Remove(jokerCard.Id);
                for (int i = 0; i < RelicCount("relic_pawn_ticket"); i++)
                {
                    var c = PlainCards.Where(c => !c.Clinging)
                        .OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit)
                        .FirstOrDefault();
                    if (c != null) c.Clinging = true;
                }
                AddLog("Pawn Ticket: the Joker arrives awake; your lowest Card is Clinging", true);
                Pulse("relic_pawn_ticket");
            }
        }

        // ——— open sacred slots ———

        private void BeginSacred(int n)
        {
            // sacredLeft adds up across calls. Cards that are already Exchangeable or Anchored are
            // skipped, so EndSacred never resets a flag this window did not set.
            sacredLeft += n;
            foreach (var c in PlainCards.Where(c =>
                         EffectiveValue(c) == 10 && !c.Exchangeable && !c.Anchored))
            {
                c.Exchangeable = true;
                sacred.Add(c);
            }
        }

        private void UseSacred(Card c)
        {
            // Only cards the window opened count against sacredLeft; any other card returns
            // without using a slot.
            if (!sacred.Remove(c)) return;
            if (--sacredLeft <= 0) EndSacred();
        }

        private void EndSacred()
        {
            // Reset to zero so a negative count cannot carry into the next window.
            sacredLeft = 0;
            foreach (var c in sacred) { c.Exchangeable = false; MarkExchangeable(c); }
            sacred.Clear();
        }

        // ——— Match closers ———

        private void OnYourMatch(Card matchedOnto, int glutBefore)
        {
            matchedThisTurn = true;
            // salt and pearls are read when OnYourMatch runs, not inside the queued actions.
            int salt = RelicCount("relic_salt_cellar");
            Trigger(() =>
            {
                if (salt > 0)
                {
                    // With glutBefore at 5 or more, and the matched card still in the discard pile
                    // and not a Curse, the card moves to the bot with most HP. Otherwise that bot
                    // takes 3 damage per copy.
                    var target = MostHpBot;
                    // the Matched Card may go to the target instead
                    if (glutBefore >= 5 && matchedOnto != null && R.DiscardPile.Contains(matchedOnto)
                        && !matchedOnto.IsCurse)
                    {
                        R.DiscardPile.Remove(matchedOnto);
                        target.Hand.Add(matchedOnto);
                        AddLog($"Salt Cellar: the {matchedOnto} you Matched goes into {target.Name}'s Hand", true);
                    }
                    else
                    {
                        DealDamageToBot(target, 3 * salt, false, false);
                        AddLog($"Salt Cellar: {target.Name} takes {3 * salt}", true);
                    }
                    Pulse("relic_salt_cellar");
                }
            });
            Trigger(() =>
            {
                if (HasRelic("relic_restless_night"))
                {
                    var c = Highest(1, c => !c.Replace).FirstOrDefault();
                    if (c != null) { GainReplace(c, "Late Night"); Pulse("relic_restless_night"); }
                }
            });
            Trigger(() =>
            {
                if (HasRelic("relic_love_knot") && Hand.Any(c => c.Clinging))
                {
                    loveKnots += RelicCount("relic_love_knot");
                    Pulse("relic_love_knot");
                }
            });
            // Example: 2 copies and 3 Clinging cards with Clung above 0 give pearls = 6, so each
            // Enemy draws 6.
            int pearls = RelicCount("relic_pearl_diver") * Hand.Count(c => c.Clinging && c.Clung > 0);
            Trigger(() =>
            {
                if (pearls > 0)
                {
                    foreach (var bot in Bots.ToList())
                        for (int i = 0; i < pearls; i++)
                            DrawFor(bot, "effect");
                    AddLog($"Pearl Diver: every Enemy Draws {pearls}", true);
                    Pulse("relic_pearl_diver");
                }
            });
        }

        // ——— Mixed Grill combos: a single multi-Discard the Rules refuse ———

        private bool JokerAllowsDiscard(IReadOnlyList<Card> cards)
        {
            // Special or Curse cards block both relic routes.
            if (cards.Any(c => c.IsSpecial || c.IsCurse)) return false;
            // With mixedGrill 3, any 2 or 3 ordinary cards pass without checking Rules.
            if (mixedGrill > 0 && cards.Count >= 2 && cards.Count <= mixedGrill) return true;
            if (conjunction > 0)
            {
                // Tries dropping 1 up to min(conjunction, Replace count) Replace cards. It
                // succeeds if nothing remains or the rest is a valid Discard; with conjunction 1,
                // [5 Replace, 7, 7] passes by dropping the 5.
                var rs = cards.Where(c => c.Replace).ToList();
                for (int k = 1; k <= Math.Min(conjunction, rs.Count); k++)
                    foreach (var drop in Combos(rs, k))
                    {
                        var rest = cards.Where(c => !drop.Contains(c)).ToList();
                        if (rest.Count == 0 || Rules.IsValidDiscard(rest, EffectiveRank)) return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Yields every k-card subset in the original order; from [a,b,c] with k=2 it gives [a,b],
        /// [a,c], [b,c]. Each deeper call returns a fresh list, so inserting at the front builds
        /// the subset without altering the others.
        /// </summary>
        private static IEnumerable<List<Card>> Combos(List<Card> from, int k)
        {
            if (k == 0) { yield return new List<Card>(); yield break; }
            for (int i = 0; i <= from.Count - k; i++)
                foreach (var rest in Combos(from.Skip(i + 1).ToList(), k - 1))
                {
                    rest.Insert(0, from[i]);
                    yield return rest;
                }
        }
    }
}
