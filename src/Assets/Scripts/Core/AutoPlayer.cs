/*
 * Plays the player's side of a Game automatically, with random choices drawn from a SeededRng
 * built from the constructor's seed. Step makes one decision per call: resuming a beat, answering
 * a pending choice, passing, showing, picking a lock, exchanging, using a joker or discarding. Its
 * return value tells the caller whether to call again in the same turn. ResolvePending answers the
 * choice object left in Pending, and Shop buys, cleanses, rerolls and sells before leaving with a
 * drink from PickRoundDrink.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed class AutoPlayer
    {
        private readonly SeededRng rng;
        public AutoPlayer(int seed) { rng = new SeededRng(seed); }

        /// <summary>
        /// Returns true only when the turn is still the player's and another Step should follow,
        /// such as after an exchange or a joker; false means the turn ended or waits on the game.
        /// </summary>
        public bool Step(Game g)
        {
            if (!g.IsPlayerTurn) return false;
            if (g.AwaitingBeat) { g.ResumeBeat(); return g.IsPlayerTurn; }
            g.BeginPlayerTurn();
            if (!g.IsPlayerTurn || g.TurnStartPending) return false;
            if (g.Pending != null) { ResolvePending(g); return g.IsPlayerTurn; }
            if (g.CanPass) { g.Pass(); return false; }
            // Shows when allowed and the call sum is at most 3, or from turn 3 on at any sum; a
            // sum of 5 on turn 2 keeps playing.
            if (g.CanCallShow && (g.PlayerCallSum() <= 3 || g.R.TurnNumber >= 3)) { g.PlayerShow(); return false; }
            if (g.CanPickLock && rng.Next() < 0.3) { g.StartPickLock(); ResolvePending(g); return true; }
            if (g.CanExchange && rng.Next() < 0.8) { g.Exchange(g.ExchangeableCards()); return true; }
            var joker = g.Hand.FirstOrDefault(c => g.CanUseJoker(c));
            if (joker != null && rng.Next() < 0.7) { g.UseJoker(joker, DrawChoice.None); return g.IsPlayerTurn; }
            var discardable = g.Hand.Where(c => g.IsDiscardable(c)).ToList();
            var enthralled = discardable.FirstOrDefault(c => c.Enthralled);
            // An enthralled discardable card becomes the sole candidate, and ChooseDiscard then
            // returns it alone, since a one-card list has no group.
            if (enthralled != null) discardable = new List<Card> { enthralled };
            if (!discardable.Any()) {
                if (joker != null) { g.UseJoker(joker, DrawChoice.None); return g.IsPlayerTurn; }
                if (g.CanCallShow) g.PlayerShow(); else g.Pass();
                return false;
            }

            var best = ChooseDiscard(g, discardable);
            // If the game rejects the chosen set, this falls back to the highest-value single card
            // it accepts; an empty result passes or shows below.
            if (!g.Options(best).Valid) best = discardable.Where(c => g.Options(new List<Card> { c }).Valid).OrderByDescending(c => c.Value).Take(1).ToList();
            if (!best.Any()) {
                if (g.CanPass) g.Pass(); else if (g.CanCallShow) g.PlayerShow();
                return false;
            }

            var opts = g.Options(best);
            // Draws from the draw pile on a match or tempo, and on a soft match when the draw is
            // below 0.5; otherwise it takes the discard pile below 0.15, else draws nothing.
            DrawChoice pile = opts.Match || opts.Tempo ? DrawChoice.DrawPile
                            : opts.SoftMatch && rng.Next() < 0.5 ? DrawChoice.DrawPile
                            : rng.Next() < 0.15 ? DrawChoice.DiscardPile : DrawChoice.None;
            // A refused discard is retried with the draw pile, then with no draw.
            if (!g.PlayerDiscard(best, pile))
                if (!g.PlayerDiscard(best, DrawChoice.DrawPile))
                    g.PlayerDiscard(best, DrawChoice.None);
            return false;
        }

        private List<Card> ChooseDiscard(Game g, List<Card> normal)
        {
            // Takes the plain-rank group of two or more with the highest total; it wins only
            // without the straights relic and when its total reaches the top single card, e.g. two
            // 6s (12) over a lone 10.
            var groupDump = normal.Where(c => c.IsPlain).GroupBy(c => c.Rank).OrderByDescending(x => x.Sum(c => c.Value)).FirstOrDefault(x => x.Count() > 1);
            if (groupDump != null && !g.HasRelic("relic_straights") && groupDump.Sum(c => c.Value) >= normal.Max(c => c.Value))
                return groupDump.ToList();
            return new List<Card> { normal.OrderByDescending(c => c.Value).First() };
        }

        /// <summary>
        /// Other Pending types fall through the switch unanswered.
        /// </summary>
        public void ResolvePending(Game g)
        {
            switch (g.Pending)
            {
                case TenderChoice tc: g.ResolveTender(tc.Cards.OrderByDescending(c => c.Value).First()); break;
                case MimicChoice mc:
                    var hi = mc.Cards.OrderByDescending(c => c.Value).First();
                    // Mimic pairs the highest card with the lowest of the rest, so it needs at
                    // least two cards or First throws.
                    g.ResolveMimic(hi, mc.Cards.Where(c => c != hi).OrderBy(c => c.Value).First());
                    break;
                case WhittleChoice wc: g.ResolveWhittle(wc.Cards.OrderByDescending(c => c.Value).First()); break;
                case SwapChoice sc: g.ResolveSwap(sc.Cards.OrderByDescending(c => c.Value).First()); break;
                case PickChoice pc:
                    // A preset AiOption wins; otherwise a random index below the option count is
                    // used.
                    if (pc.Options != null) { g.ResolveOption(pc.AiOption >= 0 ? pc.AiOption : (int)(rng.Next() * pc.Options.Count)); break; }
                    if (pc.AiSkips && pc.SkipText != null) { g.ResolvePick(null, null); break; }
                    if (pc.PlaceAll)
                    {
                        // PlaceAll sends up to CountA cards of value 7 or more to the first list
                        // and all others, highest first, to the second.
                        var highs = pc.Cards.Where(c => c.Value >= 7).Take(pc.CountA).ToList();
                        g.ResolvePick(highs, pc.Cards.Except(highs).OrderByDescending(c => c.Value).ToList()); break;
                    }
                    var ordered = pc.AiPrefersHigh ? pc.Cards.OrderByDescending(c => c.Value).ToList() : pc.Cards.OrderBy(c => c.Value).ToList();
                    g.ResolvePick(ordered.Take(pc.CountA).ToList(), ordered.Skip(pc.CountA).Take(pc.CountB).ToList());
                    break;
            }
        }

        public void Shop(Game g, bool leave = true)
        {
            if (g.S.Phase != Phase.Shop) return;
            // Looted tables are bought out first; the inner loop stops once a table loses Loot.
            for (int t = 0; t < g.Shop.Tables.Count; t++)
                if (g.Shop.Tables[t].Loot)
                    for (int i = 0; i < g.Shop.Tables[t].Wares.Count && g.Shop.Tables[t].Loot; i++)
                        g.BuyWare(t, i);
            // Twelve rounds of actions; clearing a debuff takes priority each time, otherwise act
            // 0 to 3 buys a ware from slot 0 or 1.
            for (int iter = 0; iter < 12; iter++)
            {
                if (g.CanClearDebuff) { g.ClearDebuff(g.S.Debuffs.First(g.CanCleanse)); continue; }
                int act = (int)(rng.Next() * 7);
                if (act < 4) g.BuyWare((int)(rng.Next() * g.Shop.Tables.Count), (int)(rng.Next() * 2));
                else if (act == 4) { if (rng.Next() < 0.7) g.BuyHouse((int)(rng.Next() * g.Shop.HouseOffers.Count)); }
                else if (act == 5) { if (rng.Next() < 0.2) g.Reroll(); }
                else if (act == 6 && g.S.Relics.Count > 0 && rng.Next() < 0.1) g.SellRelic(g.S.Relics[0]);
            }
            if (leave) g.LeaveShop(PickRoundDrink(g));
        }

        public DrinkDef PickRoundDrink(Game g)
        {
            var choices = g.S.Drinks.Where(d => d.Moment == DrinkMoment.Round).ToList();
            // Returns null, meaning no drink, when there are no round drinks or the draw is 0.5 or
            // more.
            return choices.Count > 0 && rng.Next() < 0.5 ? choices[(int)(rng.Next() * choices.Count)] : null;
        }

        public DrinkDef PickShowDrink(Game g)
        {
            var choices = g.ShowDrinksNow;
            return choices.Count > 0 && rng.Next() < 0.5 ? choices[(int)(rng.Next() * choices.Count)] : null;
        }
    }
}
