/*
 * Puts a test Joker into your Hand at the first turn of a seeded round, uses it, and answers the
 * choice it raises. Most choices are answered directly through Game's Resolve methods, some
 * through the AutoPlayer as autoplay does, and one by clicks through the booted view's picker.
 * Ready takes bot steps until it is your turn and adds the Joker. WithJoker also uses the Joker
 * and requires a choice to be left pending. Each test then checks the Hand, the piles, money or
 * card changes that the answer leaves.
 */
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using Xunit;
using Player = UnityPlayer.Player;

namespace LeastCount.Tests
{
    /// <summary>Use a Joker and answer its choice: each kind of choice through Game, then through the picker the view opens.</summary>
    public class JokerChoiceTests : Booted
    {
        /// <summary>A round at your first Turn, with the Joker `id` awake in your Hand.</summary>
        static (Game g, Card joker) WithJoker(string id, int seed = 3)
        {
            var (g, card) = Ready(id, seed);
            Assert.True(g.UseJoker(card, DrawChoice.None));
            Assert.NotNull(g.Pending);
            return (g, card);
        }

        static (Game g, Card joker) Ready(string id, int seed = 3)
        {
            var g = Game.NewRun(seed);
            g.StartRound();
            // Bots may act before you, so up to 50 bot steps are taken, finishing any split
            // replace, until IsPlayerTurn. BeginPlayerTurn is called once the loop exits.
            for (int guard = 0; guard < 50 && !g.IsPlayerTurn; guard++) {
                g.SplitBotReplaces = true;
                if (g.BotStep()?.ReplacePending == true) g.FinishBotStep();
            }
            g.BeginPlayerTurn();
            return (g, Add(g, id));
        }

        static Card Add(Game g, string id, int n = 0)
        {
            var def = Content.FindJoker(id);
            // The instance id joins the Joker id with n, so calling Add again for the same Joker
            // with another n gives distinct cards. UsesLeft starts at the definition's Uses.
            var card = Card.ForJoker("test_" + id + n, new Joker { InstanceId = "test_" + id + n, Def = def, UsesLeft = def.Uses }, 0);
            g.Hand.Add(card);
            return card;
        }

        static Card Highest(IEnumerable<Card> cards) => cards.OrderByDescending(c => c.Value).First();

        [Fact]
        public void ImpersonatorTurnsACardIntoTheRankOfAnother()
        {
            var (g, _) = WithJoker("sj_mimic");
            var m = Assert.IsType<MimicChoice>(g.Pending);
            // Mimicking a card into itself is refused. The rank to copy is therefore taken from
            // the first card of a different rank, and the first card must take on that rank.
            Assert.False(g.ResolveMimic(m.Cards[0], m.Cards[0]));
            var into = m.Cards.First(c => c.Rank != m.Cards[0].Rank);
            Assert.True(g.ResolveMimic(m.Cards[0], into));
            Assert.Equal(into.Rank, m.Cards[0].Rank);
        }

        [Fact]
        public void WhittleTakesOneOffTheChosenCard()
        {
            var (g, _) = WithJoker("sj_whittle");
            var w = Assert.IsType<WhittleChoice>(g.Pending);
            var card = Highest(w.Cards);
            int before = card.Value;
            Assert.True(g.ResolveWhittle(card));
            Assert.Equal(before - 1, card.Value);
        }

        [Fact]
        public void SwitcherooTradesTheChosenCardWithAnEnemy()
        {
            var (g, _) = WithJoker("sj_swap");
            var s = Assert.IsType<SwapChoice>(g.Pending);
            var card = Highest(s.Cards);
            int count = g.Hand.Count;
            // Hand size is recorded first. The chosen card must leave your Hand and turn up in
            // some bot's Hand, while your count stays the same because a card comes back in trade.
            Assert.True(g.ResolveSwap(card));
            Assert.DoesNotContain(card, g.Hand);
            Assert.Contains(g.S.Players.Where(p => p.IsBot), p => p.Hand.Contains(card));
            Assert.Equal(count, g.Hand.Count);
        }

        [Fact]
        public void SidePotOffersUseOrRaise()
        {
            var (g, _) = WithJoker("sj_side_pot");
            var p = Assert.IsType<PickChoice>(g.Pending);
            Assert.Equal(new[] { "Use", "Raise 2" }, p.Options);
            // For Side Pot, ResolvePick with no cards is refused because this choice is answered
            // through ResolveOption. Option 0, "Use", must clear Pending and add exactly 2 to
            // money.
            Assert.False(g.ResolvePick(new List<Card>(), new List<Card>()));
            int money = g.S.Money;
            Assert.True(g.ResolveOption(0));
            Assert.Null(g.Pending);
            Assert.Equal(money + 2, g.S.Money);
        }

        [Fact]
        public void MixAndMingleDiscardsTwoChosenCardsThenDrawsTwo()
        {
            var (g, _) = WithJoker("sj_loot");
            var p = Assert.IsType<PickChoice>(g.Pending);
            // The two highest-valued offered cards are the ones picked. A pick of only one of them
            // must be refused and leave the same choice object pending.
            var two = p.Cards.OrderByDescending(c => c.Value).Take(2).ToList();
            int count = g.Hand.Count, money = g.S.Money;
            Assert.False(g.ResolvePick(two.Take(1).ToList(), new List<Card>()));   // too few: refused, still open
            Assert.Same(p, g.Pending);
            Assert.True(g.ResolvePick(two, new List<Card>()));
            Assert.All(two, c => Assert.Contains(c, g.R.DiscardPile));
            Assert.Equal(count, g.Hand.Count);
            Assert.Equal(money, g.S.Money);

            // For the second use, every other discardable card is removed so only one can be
            // picked. A second Mix and Mingle, added with n = 1 for a distinct id, then accepts
            // that single card and keeps the Hand size unchanged.
            var one = g.Hand.First(g.IsDiscardable);         // one Card to Discard: Draws one
            g.Hand.RemoveAll(c => g.IsDiscardable(c) && c != one);
            count = g.Hand.Count;
            Assert.True(g.UseJoker(Add(g, "sj_loot", 1), DrawChoice.None));
            Assert.True(g.ResolvePick(new List<Card> { one }, new List<Card>()));
            Assert.Equal(count, g.Hand.Count);
        }

        [Fact]
        public void GoldDiggerGildsTheFifthCardDrawnAndDeepPocketsPaysForEachTwo()
        {
            var (g, joker) = Ready("sj_loot");
            g.GrantRelic(Content.FindRelic("relic_prospector"));
            g.GrantRelic(Content.FindRelic("relic_deep_pockets"));
            int money = g.S.Money;
            Card fifth = null;
            for (int i = 0; i < 3; i++)            // each Mix and Mingle Draws 2 in one step
            {
                if (i > 0) joker = Add(g, "sj_loot", i);
                // The last card of DrawPile is taken as the next one drawn. Three uses draw two
                // cards each, so this card, drawn first in the third use, is the fifth draw
                // overall.
                if (i == 2) fifth = g.R.DrawPile[^1];
                Assert.True(g.UseJoker(joker, DrawChoice.None));
                var p = Assert.IsType<PickChoice>(g.Pending);
                Assert.True(g.ResolvePick(p.Cards.OrderByDescending(c => c.Value).Take(2).ToList(), new List<Card>()));
            }
            // Worked: 3 uses × 2 cards gives 6 drawn. Exactly one card in the Hand must be gilded,
            // and it must be the fifth. Deep Pockets pays one per two drawn, so 6 / 2 adds 3 to
            // money.
            Assert.Equal(6, g.CardsDrawnThisRound);
            Assert.Same(fifth, Assert.Single(g.Hand, c => c.Gilded));
            Assert.Equal(money + 3, g.S.Money);
        }

        [Fact]
        public void LoanSharkDiscardsFourAndTwoFleetingClinging3sJoin()
        {
            var (g, _) = WithJoker("sj_blood_debt");
            var p = Assert.IsType<PickChoice>(g.Pending);
            // Any four offered cards are picked. Afterwards all four must be out of the Hand, and
            // exactly two Fleeting Threes must be in it, each Clinging with a MustCling rider.
            var four = p.Cards.Take(4).ToList();
            Assert.True(g.ResolvePick(four, new List<Card>()));
            Assert.All(four, c => Assert.DoesNotContain(c, g.Hand));
            var threes = g.Hand.Where(c => c.Fleeting && c.Rank == Rank.Three).ToList();
            Assert.Equal(2, threes.Count);
            Assert.All(threes, c => Assert.True(c.Clinging && c.RiderTotal(RiderKind.MustCling) > 0));
        }

        [Fact]
        public void DinnerJacketDisguisesTheCardYouChooseAsTheRankYouChoose()
        {
            var (g, _) = WithJoker("sj_tabard");
            var p = Assert.IsType<PickChoice>(g.Pending);
            var card = p.Cards.First(c => c.Rank != Rank.Three);
            Assert.True(g.ResolvePick(new List<Card> { card }, new List<Card>()));
            // Dinner Jacket asks twice: first the card, then a second PickChoice whose options are
            // rank labels. The answer is found by the index of "3".
            var o = Assert.IsType<PickChoice>(g.Pending);
            Assert.True(g.ResolveOption(o.Options.IndexOf("3")));
            Assert.Equal(Rank.Three, card.Rank);
        }

        [Fact]
        public void CornerBoothRaisedGivesAvalancheToTheMiddleCardAndTheNextWorthMore()
        {
            var (g, _) = WithJoker("sj_base_camp");
            // Option 1 is the raised answer. Exactly two Avalanche cards must result, the higher
            // worth more than the lower.
            Assert.True(g.ResolveOption(1));
            var both = g.Hand.Where(c => c.Avalanche).OrderBy(c => c.Value).ToList();
            Assert.Equal(2, both.Count);
            Assert.True(both[1].Value > both[0].Value);
            Assert.Contains(g.Hand, c => c.IsPlain && c.Value < both[0].Value);   // the lower one is the Middle Card, not your lowest
        }

        /// <summary>The Jokers that lift cards off a pile put them where the text says: one lifted card on top of the Draw pile.</summary>
        [Theory]
        [InlineData("sj_surveil")]
        [InlineData("sj_brainstorm")]
        [InlineData("sj_explore")]
        public void PileJokersPutTheLiftedCardsWhereTheTextSays(string id)
        {
            // A card worth 4 or less is moved to the end of DrawPile, which these tests treat as
            // the pile's top. The first three DrawPile cards then go to the end of the Discard
            // pile, so each Joker has known cards to lift.
            var (g, joker) = Ready(id);
            var draw = g.R.DrawPile;
            var low = draw.First(c => c.Value <= 4);
            draw.Remove(low);
            draw.Add(low);
            g.R.DiscardPile.AddRange(draw.Take(3));
            draw.RemoveRange(0, 3);
            int count = g.Hand.Count(c => c.IsPlain);
            // lifted holds the cards the new top of the Draw pile may come from for each Joker.
            // After the Joker resolves, the top must be one of them and not in your Hand, and your
            // count of plain cards must be unchanged.
            var lifted = id switch
            {
                "sj_surveil" => g.R.DiscardPile.TakeLast(3).ToList(),        // 1 back, the rest on top of the Draw pile
                "sj_brainstorm" => g.Hand.Concat(draw.TakeLast(2)).ToList(),  // Draw 2, then put 2 from your Hand on top
                _ => g.Hand.Where(c => c.Value > 4).ToList(),                 // the top Card, 4 or less, swapped for your highest
            };
            Assert.True(g.UseJoker(joker, DrawChoice.None));
            // A seeded AutoPlayer answers the pending choice the way autoplay would.
            new AutoPlayer(1).ResolvePending(g);
            Assert.Null(g.Pending);
            Assert.Equal(count, g.Hand.Count(c => c.IsPlain));
            Assert.Contains(draw[^1], lifted);
            Assert.DoesNotContain(draw[^1], g.Hand);
        }

        /// <summary>The keyword Jokers, All In and Coat Tails answered by the AutoPlayer as autoplay does, each to its text.</summary>
        [Theory]
        [InlineData("sj_devour")]
        [InlineData("sj_feral")]
        [InlineData("sj_hedge")]
        [InlineData("sj_all_in")]
        [InlineData("sj_hermit_crab")]
        public void TheAutoPlayerAnswersTheChoice(string id)
        {
            var (g, _) = WithJoker(id);
            int plain = g.Hand.Count(c => c.IsPlain);
            var ai = new AutoPlayer(1);
            // Up to 20 answers are given, since one Joker can raise several choices in a row. grew
            // is the net change in plain cards.
            for (int i = 0; i < 20 && g.Pending != null; i++) ai.ResolvePending(g);
            Assert.Null(g.Pending);
            int grew = g.Hand.Count(c => c.IsPlain) - plain;
            switch (id)
            {
                case "sj_devour": Assert.Equal(-1, grew); break;            // the left one Devours the right one
                case "sj_feral": Assert.Single(g.Hand, c => c.Wild); break;
                case "sj_hedge": Assert.Single(g.Hand, c => c.Split == 3); break;
                case "sj_all_in":                                            // the AI Draws once: each Enemy takes 8
                    Assert.Equal(1, grew);
                    Assert.All(g.S.Players.Where(p => p.IsBot), p => Assert.Equal(92, p.Hp));
                    break;
                case "sj_hermit_crab":                                       // Manifest, Draw it; your highest Clinging, Clung: Worth 0
                    Assert.Equal(1, grew);
                    var hi = Assert.Single(g.Hand, c => c.Clinging);
                    Assert.True(hi.RiderTotal(RiderKind.ClungZero) > 0 && hi.Value == g.Hand.Max(c => c.Value));
                    break;
            }
        }

        [Fact]
        public void SettleUpThroughThePicker()
        {
            // Boots seed 3 with Settle Up in the Joker pile. The first turn is played by clicks:
            // an exchange, then a discard of the highest plain card, with 20 seconds for the bots,
            // before the Joker is used on your next turn.
            Boot("-seed", "3", "-jokers", "sj_tender");
            Player.Wait(8f);
            Assert.True(G.IsPlayerTurn);
            ClickCard(G.Hand.First(c => G.ExchangeableCards().Contains(c)));
            Click("Exchange Gate Card");
            var joker = G.Hand.First(c => c.IsSpecial);
            ClickCard(G.Hand.Where(c => c.IsPlain).OrderByDescending(c => c.Value).First());
            Click("Discard → Draw", 20f);
            Assert.True(G.IsPlayerTurn);
            ClickCard(joker);
            Click("Use Joker", 2f);
            Assert.True(Controller.Picker.IsOpen);
            Assert.True(OnScreen("Settle Up"));
            Controller.Picker.PeekForTest(true);     // Peek is held
            Assert.True(OnScreen("Peeking"));
            Controller.Picker.PeekForTest(false);
            // ClickConfirm waits 2 seconds, and the picker must still be open afterwards.
            ClickConfirm();                         // nothing placed: refused, the choice stays open
            Assert.True(Controller.Picker.IsOpen);
            var card = G.Hand.Where(c => c.IsPlain).OrderByDescending(c => c.Value).First();
            int money = G.S.Money;
            ClickCard(card);
            ClickConfirm();
            Assert.False(Controller.Picker.IsOpen);
            // The placed card must be the top of the Discard pile, and money must drop by
            // card.Value / 4 with integer division. So a 10 costs 2, and a 3 costs nothing.
            Assert.Same(card, G.R.TopDiscard);
            Assert.Equal(money - card.Value / 4, G.S.Money);
        }

        /// <summary>
        /// Confirm is found by its element name. Single fails the test if no such element, or more
        /// than one, is listed.
        /// </summary>
        static void ClickConfirm() => Click(PlayerLoopHost.Elements().Single(x => x.Name == "Button Confirm").Number.ToString(), 2f);

        /// <summary>Clicks the last element showing `card` (the picker's copy when it is open).</summary>
        static void ClickCard(Card card)
        {
            // Elements without a CardView give null through ?., so they never match a card.
            var e = PlayerLoopHost.Elements().Last(x => x.Object.GetComponent<LeastCount.View.CardView>()?.Card == card);
            Click(e.Number.ToString());
        }
    }
}
