/*
 * Checks Game's turn rules with no view attached. Each test builds a seeded Game, starts the round
 * and the player's turn, calls the same methods the table's buttons call, and asserts on the hand,
 * the piles, the phase and the round summary. YourTurn and Cards set up the state. Show walks the
 * Show and the drink in the order Game needs: PlayerShow, then AwaitingShowDrink, then
 * PourShowDrink. The fixed seeds make the hands known, as YourTurn's summary lists them.
 */
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>The rules a round at the table rests on, through Game as the view calls it.</summary>
    public class RoundRulesTests
    {
        /// <summary>Seed 1 deals you 3♥ K♠ J♠ 5♣ 10♥ 8♦ 6♠; seed 3 deals Q♠ 9♥ 2♣ K♠ Joker 5♦ 2♣ under a Gate Rank of 5, with 7♠ on the discard pile.</summary>
        static Game YourTurn(int seed, string relic = null)
        {
            // A relic granted here is in place before StartRound deals.
            var g = Game.NewRun(seed);
            if (relic != null) g.GrantRelic(Content.FindRelic(relic));
            g.StartRound();
            g.BeginPlayerTurn();
            Assert.True(g.IsPlayerTurn);
            return g;
        }

        static List<Card> Cards(Game g, string names)
        {
            // Names are matched against a copy that loses each match, so a name listed twice, such
            // as "2♣ 2♣", picks two distinct cards; an unknown name makes First throw.
            var left = g.Hand.ToList();
            // An empty string splits into no names and gives an empty selection.
            return names.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(n => { var c = left.First(x => x.ToString() == n); left.Remove(c); return c; }).ToList();
        }

        /// <summary>
        /// A refused discard must return false, leave the hand equal in content and order, and keep
        /// the turn.
        /// </summary>
        [Theory]
        [InlineData("", DrawChoice.DrawPile)]          // nothing selected
        [InlineData("Q♠ 9♥", DrawChoice.DrawPile)]     // two Ranks
        [InlineData("Q♠", DrawChoice.None)]            // a single Card must draw or take
        [InlineData("9♥ 5♦ 2♣", DrawChoice.DrawPile, "relic_straights")]   // three Suits in a row are no straight
        public void ADiscardTheRulesRefuseChangesNothing(string names, DrawChoice choice, string relic = null)
        {
            var g = YourTurn(3, relic);
            var before = g.Hand.ToList();
            Assert.False(g.PlayerDiscard(Cards(g, names), choice));
            Assert.Equal(before, g.Hand);
            Assert.True(g.IsPlayerTurn);
        }

        /// <summary>
        /// handAfter: one card out and one drawn keeps 7; a pair out and one drawn leaves 6; a
        /// Match removes one card and draws none, which also leaves 6.
        /// </summary>
        [Theory]
        [InlineData("Q♠", DrawChoice.DrawPile, 7)]
        [InlineData("Q♠", DrawChoice.DiscardPile, 7)]
        [InlineData("2♣ 2♣", DrawChoice.DrawPile, 6)]
        [InlineData("K♠", DrawChoice.None, 6)]        // a Match on the top discard draws nothing
        public void ADiscardEndsYourTurn(string names, DrawChoice choice, int handAfter)
        {
            var g = YourTurn(3);
            // For the Match case a K is moved from the draw pile onto the discard pile, so that K♠
            // matches the top discard.
            if (choice == DrawChoice.None)
            {
                var king = g.R.DrawPile.First(c => c.Rank == Rank.K);
                g.R.DrawPile.Remove(king);
                g.R.DiscardPile.Add(king);
            }
            var cards = Cards(g, names);
            // The card expected in hand is captured before the discard: the top discard when
            // taking, otherwise the last card of the draw pile.
            var drawn = choice == DrawChoice.DiscardPile ? g.R.TopDiscard : g.R.DrawPile.Last();
            Assert.Equal(choice == DrawChoice.None, g.Options(cards).Match);
            Assert.True(g.PlayerDiscard(cards, choice));
            Assert.Equal(handAfter, g.Hand.Count);
            // With None nothing is drawn, so the captured card must stay out of the hand.
            Assert.Equal(choice != DrawChoice.None, g.Hand.Contains(drawn));
            // The last selected card ends up on top of the discard pile.
            Assert.Equal(cards.Last(), g.R.DiscardPile.Last());
            Assert.False(g.IsPlayerTurn);
        }

        [Fact]
        public void ExchangeTakesOnlyGateRankCardsForTheNextJoker()
        {
            // Seed 3's Gate Rank is 5, so 9♥ is refused with 0 exchanged and 5♦ gives 1.
            var g = YourTurn(3, "relic_lockpick");
            Assert.True(g.CanPickLock);
            Assert.Equal(0, g.Exchange(Cards(g, "9♥")));
            var five = Cards(g, "5♦");
            Assert.Equal(1, g.Exchange(five));
            Assert.DoesNotContain(five[0], g.Hand);
            Assert.Contains(g.Hand, c => c.IsSpecial && c.Special.Name == "Whittle");
            // Exchanging leaves the turn with you, but uses up the chance to pick the lock.
            Assert.True(g.IsPlayerTurn);
            Assert.False(g.CanPickLock);      // "before you exchange"
        }

        /// <summary>You Show on a 3 (a wrong Show when Abel's hand is empty), then pour `pour`, or decline Champagne.</summary>
        static Game Show(bool wrong, string pour = null)
        {
            // HoldShowForDrink stops the Show at AwaitingShowDrink until PourShowDrink answers,
            // and the drink has to be among the run's Drinks for that.
            var g = YourTurn(1);
            g.HoldShowForDrink = true;
            var drink = Drinks.Find(pour ?? "drink_champagne");
            g.S.Drinks.Add(drink);
            Assert.False(g.PlayerShow());             // 52 is over the Show Limit
            // Keeping only 3♥ brings the hand under the limit. Clearing Abel's hand (Players[1])
            // puts his 0 below your 3, which makes the Show wrong.
            g.Hand.RemoveAll(c => c.ToString() != "3♥");
            if (wrong) g.S.Players[1].Hand.Clear();
            Assert.True(g.PlayerShow());
            Assert.True(g.AwaitingShowDrink);
            // Passing null declines the drink; otherwise the drink itself is poured.
            Assert.True(g.PourShowDrink(pour == null ? null : drink));
            return g;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheShowScoresDamageAndIncome(bool wrong)
        {
            var g = Show(wrong);
            Assert.Equal(Phase.Results, g.S.Phase);
            var you = g.Summary.Lines.Single(l => l.Player.Id == 0);
            Assert.True(you.CalledShow);
            Assert.Equal(wrong, you.Penalty);
            Assert.Equal(!wrong, g.Summary.PlayerWon);
            // From the starting 100 HP, a right Show leaves at least 99, and a wrong one costs at
            // least WrongShowPenalty.
            Assert.True(wrong ? g.S.PlayerHp <= 100 - Rules.WrongShowPenalty : g.S.PlayerHp >= 99);
            // Each player with an Id above 1, meaning neither you nor Abel, who was not lowest
            // takes damage of at least their hand sum, counted from 100 HP.
            foreach (var l in g.Summary.Lines.Where(l => l.Player.Id > 1 && !l.Lowest))
                Assert.True(l.Damage >= l.Sum && l.Player.Hp == 100 - l.Damage, l.Player.Name);
            // Income lines must add up to Income. Money is the starting 10 plus Income, and Round
            // has moved on to 2.
            Assert.Contains(g.Summary.IncomeLines, i => i.Label == "Round End" && i.Amount == 7);
            Assert.Equal(g.Summary.IncomeLines.Sum(i => i.Amount), g.Summary.Income);
            Assert.Equal(10 + g.Summary.Income, g.S.Money);
            Assert.Equal(2, g.S.Round);
        }

        [Fact]
        public void PortSparesTheRunnerUpAmongTheLosers()
        {
            var g = Show(wrong: false, "drink_port");
            // Sorted by sum, losers[0] is the runner-up. Port spares only that player, left at 100
            // HP, while every other loser is hurt.
            var losers = g.Summary.Lines.Where(l => !l.Lowest).OrderBy(l => l.Sum).ToList();
            Assert.True(losers.Count >= 2 && losers[0].Spared && losers[0].Player.Hp == 100);
            Assert.All(losers.Skip(1), l => Assert.True(!l.Spared && l.Player.Hp < 100, l.Player.Name));
        }
    }
}
