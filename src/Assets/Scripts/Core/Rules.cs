using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    /// <summary>The outcome of a Show: every player's score and who won.</summary>
    public sealed class RoundResult
    {
        public int LowestPlayerId;
        public bool CallerWasLowest;
        public bool CallerPenalty;
        public readonly List<(int playerId, int sum)> Scores = new List<(int, int)>();
        /// <summary>The players who win the showdown.</summary>
        public readonly List<int> Winners = new List<int>();
    }

    public sealed class DiscardResult
    {
        public bool Matched;
        public Card Drawn;
        public DrawSource Source;
    }

    public sealed class RoundState
    {
        public List<Card> DrawPile;
        public List<Card> DiscardPile;
        public Rank GateRank;
        public Card GateCard;
        public List<Player> Players;
        public int CurrentPlayerIndex;
        /// <summary>
        /// The seat that goes first: the dealer's left-hand neighbour. The
        /// turn count goes up each time play comes back to it.
        /// </summary>
        public int StartingPlayerIndex;
        public int DealerIndex;
        public bool RoundOver;
        public int TurnNumber = 1;
        public int? ShowCaller;
        public RoundResult Result;

        public Player Current => Players[CurrentPlayerIndex];
        public Card TopDiscard => DiscardPile.Count > 0 ? DiscardPile[DiscardPile.Count - 1] : null;
    }

    /// <summary>Pure Core: deterministic round logic, no Unity dependencies.</summary>
    public static class Rules
    {
        public const int ShowThreshold = 5;
        public const int WrongShowPenalty = 25;
        public const int BaseHandSize = 7;
        public const int BotHandSize = 7;

        /// <summary>
        /// Deal a round. Caller passes the deck (standard for a cold deal, or the
        /// run's banked deck across rounds). The first card is the round's face-up Gate.
        /// </summary>
        public static RoundState CreateRound(List<Player> players, int playerHandSize, int dealerIndex,
            List<Card> deck, SeededRng rng, int botExtra = 0, bool shuffle = true)
        {
            // Copies the list, so shuffling and dealing never change the caller's deck; the Card
            // objects themselves are shared.
            var drawPile = new List<Card>(deck);
            if (shuffle) rng.Shuffle(drawPile);

            var gate = Pop(drawPile);
            // A natural joker can't be the Gate. It goes back under the pile, since Pop takes from
            // the end, and the next top card is tried.
            while (gate.IsNaturalJoker) { drawPile.Insert(0, gate); gate = Pop(drawPile); }

            foreach (var p in players)
            {
                p.Hand.Clear();
                int size = p.IsBot ? BotHandSize + botExtra : playerHandSize;
                // Dealing stops once only 10 cards are left, so a short deck leaves hands short
                // instead of emptying the draw pile. Bots get BotHandSize plus botExtra; everyone
                // else gets playerHandSize.
                for (int i = 0; i < size && drawPile.Count > 10; i++) p.Hand.Add(Pop(drawPile));
            }

            var first = Pop(drawPile);
            // The dealer's left: with 4 players and dealer 3, seat 0 starts.
            int starting = (dealerIndex + 1) % players.Count;
            return new RoundState
            {
                DrawPile = drawPile,
                DiscardPile = new List<Card> { first },
                GateRank = gate.Rank,
                GateCard = gate,
                Players = players,
                CurrentPlayerIndex = starting,
                StartingPlayerIndex = starting,
                DealerIndex = dealerIndex,
            };
        }

        /// <summary>
        /// A negative total scores 0.
        /// </summary>
        public static int HandSum(IEnumerable<Card> hand)
            => Math.Max(0, hand.Sum(c => c.Value));

        /// <summary>
        /// The hand summed at each card's low value. What a Show caller is
        /// judged on.
        /// </summary>
        public static int CallerSum(IEnumerable<Card> hand)
            => Math.Max(0, hand.Sum(c => c.LowValue));

        /// <summary>
        /// Whether the selection can be discarded as a group: every card that
        /// is neither a natural joker nor wild shares one rank, as read
        /// through <paramref name="rankOf"/> when given.
        /// </summary>
        public static bool IsValidDiscard(IReadOnlyList<Card> cards, Func<Rank, Rank> rankOf = null)
        {
            // Null or empty is never valid. Natural jokers and wild cards fit any group, so a
            // selection made only of them is valid.
            if (cards == null || cards.Count == 0) return false;
            Rank? rank = null;
            foreach (var c in cards)
            {
                if (c.IsNaturalJoker || c.Wild) continue;
                var r = rankOf != null ? rankOf(c.Rank) : c.Rank;
                if (rank == null) rank = r;
                else if (r != rank.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether any plain card matches a plain top discard: equal rank, two
        /// wild cards, or a wild card against any rank but the gate's.
        /// </summary>
        public static bool Matches(IEnumerable<Card> cards, Card top,
            Func<Rank, Rank> rankOf = null, Rank? gate = null)
        {
            // Only plain cards take part, on either side. With no gate given, a wild card matches
            // every plain rank.
            if (top == null || !top.IsPlain) return false;
            return cards.Any(c =>
            {
                if (!c.IsPlain) return false;
                if (c.Wild && top.Wild) return true;
                if (c.Wild) return (rankOf != null ? rankOf(top.Rank) : top.Rank) != gate;
                if (top.Wild) return (rankOf != null ? rankOf(c.Rank) : c.Rank) != gate;
                return (rankOf != null ? rankOf(c.Rank) : c.Rank) == (rankOf != null ? rankOf(top.Rank) : top.Rank);
            });
        }

        /// <summary>Apply a discard: remove the cards, check the match, then draw.</summary>
        public static DiscardResult ExecuteDiscard(RoundState s, IReadOnlyList<Card> cards, DrawSource from)
        {
            var p = s.Current;
            foreach (var c in cards) p.Hand.Remove(c);

            // Must run before AddRange, so the top compared is the card from before this discard.
            // Ranks are read raw here, with no rankOf. A match draws nothing and leaves Drawn
            // null.
            bool matched = Matches(cards, s.TopDiscard, null, s.GateRank);
            s.DiscardPile.AddRange(cards);

            var result = new DiscardResult { Matched = matched, Source = from };
            if (matched) return result;

            // Drawing from the discard takes the card that was on top before
            // this discard, which now lies just under the discarded cards.
            if (from == DrawSource.DiscardPile && s.DiscardPile.Count > cards.Count)
            {
                // Example: a pile of 5 with 2 cards discarded holds 7, so idx is 4, the old top.
                // With nothing under the discarded cards, the draw falls back to the draw pile.
                int idx = s.DiscardPile.Count - 1 - cards.Count;
                result.Drawn = s.DiscardPile[idx];
                s.DiscardPile.RemoveAt(idx);
            }
            else if (s.DrawPile.Count > 0)
            {
                // Source is rewritten so it reports the draw pile even when the discard pile was
                // asked for. If both piles are empty, Drawn stays null.
                result.Drawn = Pop(s.DrawPile);
                result.Source = DrawSource.DrawPile;
            }
            if (result.Drawn != null) p.Hand.Add(result.Drawn);
            return result;
        }

        /// <summary>
        /// Decide the showdown's winners from the recorded scores.
        ///
        /// A caller tied with others on a lowest score of 0 shares the win
        /// with everyone tied and pays no penalty. Otherwise the caller wins
        /// only as the sole lowest; in every other case the caller is
        /// penalised and the lowest other players win.
        /// </summary>
        public static void ScoreShow(RoundResult result, int? callerId)
        {
            // Scores must hold at least one entry; Min throws on an empty list.
            int lowestSum = result.Scores.Min(x => x.sum);
            var lowest = result.Scores.Where(x => x.sum == lowestSum).Select(x => x.playerId).ToList();

            // Sums from ExecuteShow are never negative, so with them this branch means a tie on
            // exactly 0 that includes the caller.
            if (callerId != null && lowestSum <= 0 && lowest.Count > 1 && lowest.Contains(callerId.Value))
            {
                result.CallerWasLowest = true;
                result.CallerPenalty = false;
                result.LowestPlayerId = callerId.Value;
                result.Winners.Clear();
                result.Winners.AddRange(lowest);
                return;
            }

            bool callerWon = callerId != null && lowest.Count == 1 && lowest[0] == callerId.Value;
            result.CallerWasLowest = callerWon;
            result.CallerPenalty = callerId != null && !callerWon;
            // The First call always finds an id: when the caller is not the sole lowest, the
            // lowest list holds at least one other player.
            result.LowestPlayerId = callerWon
                ? callerId.Value
                : lowest.First(id => id != callerId);
            result.Winners.Clear();
            // With no caller, nobody is penalised and every lowest player wins.
            if (callerWon) result.Winners.Add(callerId.Value);
            else result.Winners.AddRange(lowest.Where(id => id != callerId));
        }

        /// <summary>
        /// Reveal everyone's hand and run showdown scoring, with the current
        /// player as the caller.
        /// </summary>
        public static void ExecuteShow(RoundState s) => ExecuteShow(s, s.Current.Id);

        /// <summary>
        /// Reveal and score as <paramref name="callerId"/>. The caller scores
        /// <see cref="CallerSum"/>; everyone else scores <see cref="HandSum"/>.
        /// See <see cref="ScoreShow"/> for who wins.
        /// </summary>
        public static void ExecuteShow(RoundState s, int? callerId)
        {
            // A null caller is allowed: everyone is then scored by HandSum and nobody is
            // penalised.
            s.ShowCaller = callerId;
            s.RoundOver = true;
            var result = new RoundResult();
            foreach (var p in s.Players)
            {
                bool low = p.Id == callerId;
                result.Scores.Add((p.Id, low ? CallerSum(p.Hand) : HandSum(p.Hand)));
            }
            ScoreShow(result, callerId);
            s.Result = result;
        }

        public static void AdvanceTurn(RoundState s)
        {
            s.CurrentPlayerIndex = (s.CurrentPlayerIndex + 1) % s.Players.Count;
            // Example: 4 players starting at seat 1 play turn 1 as seats 1, 2, 3, 0; turn 2 begins
            // back at seat 1.
            if (s.CurrentPlayerIndex == s.StartingPlayerIndex) s.TurnNumber++;
        }

        /// <summary>
        /// Takes from the end of the list, which is the top of the pile. The list must not be
        /// empty.
        /// </summary>
        private static Card Pop(List<Card> list)
        {
            var c = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return c;
        }
    }
}
