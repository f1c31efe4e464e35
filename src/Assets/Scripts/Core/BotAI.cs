/*
 * Chooses a bot's move from its hand and the round. It shows when the caller sum is low enough.
 * Otherwise it discards the highest card or a larger-totalling group of like cards, and picks a
 * draw source.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed class BotAction
    {
        public bool IsShow, IsPass;
        public List<Card> Cards;
        public DrawSource DrawFrom;
    }

    public static class BotAI
    {
        public static BotAction Decide(Player player, RoundState state, int showThreshold)
        {
            int callerSum = Rules.CallerSum(player.Hand);
            // Showing needs the sum at or below showThreshold and either a sum of 3 or less or
            // turn 3 onward.
            if (callerSum <= showThreshold && (callerSum <= 3 || state.TurnNumber >= 3))
                return new BotAction { IsShow = true };
            if (player.Hand.Count == 0) return new BotAction { IsPass = true };

            var sorted = player.Hand.OrderByDescending(c => c.Value).ToList();
            var best = new List<Card> { sorted[0] };
            int bestValue = sorted[0].Value;

            var groups = new List<List<Card>>();
            var byRank = new Dictionary<string, List<Card>>();
            foreach (var c in player.Hand)
            {
                // Curses group by curse kind and natural jokers together, so each set can be
                // discarded at once.
                string k = c.IsCurse ? "curse" + c.Curse : (c.IsNaturalJoker ? "joker" : c.Rank.ToString());
                if (!byRank.TryGetValue(k, out var list)) { list = new List<Card>(); byRank[k] = list; groups.Add(list); }
                list.Add(c);
            }
            foreach (var g in groups)
            {
                int sum = g.Sum(c => c.Value);
                // A group replaces the single card only with a strictly larger total, e.g. two 4s
                // (8) over a lone 7.
                if (sum > bestValue && g.Count > 1) { best = g; bestValue = sum; }
            }

            var top = state.TopDiscard;
            var draw = DrawSource.DrawPile;
            // Takes a non-curse top discard worth 3 or less that the chosen cards don't match.
            if (top is { IsCurse: false } && !Rules.Matches(best, top, null) && top.Value <= 3)
                draw = DrawSource.DiscardPile;

            return new BotAction { Cards = new List<Card>(best), DrawFrom = draw };
        }
    }
}
