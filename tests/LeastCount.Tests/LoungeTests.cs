/*
 * Drives the between-round Lounge (Phase.Shop) through the booted game's buttons, and checks its
 * prices and rules directly on Game. ToLounge boots seed 1, waits for a settled turn, cuts your
 * Hand to the 3♥, calls Show, and goes from the results to the Lounge. Number and Buy find
 * elements by name and text in the order Elements lists them. The UI tests check money, HP,
 * relics, Jokers and drinks after buys, rerolls, sales and drags, and compare the saved game.
 * LoungeRuleTests builds a Lounge from Game.NewRun and EnterShop and edits wares and offers by
 * hand.
 */
using System.Linq;
using LeastCount.Core;
using LeastCount.View;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>The Lounge between rounds through its real buttons: the four tables, the House, reroll, cleanse, sell,
    /// reorder, a Joker's Add / Replace, The Usual; then Next Round with a Round Drink.</summary>
    public class LoungeTests : Booted
    {
        /// <summary>
        /// Last picks the latest listed match when several elements share a name, and text narrows
        /// the match only when it is given.
        /// </summary>
        static int Number(string name, string text = null) =>
            PlayerLoopHost.Elements().Last(e => e.Name == name && (text == null || e.Text == text)).Number;

        /// <summary>Presses the buy button on the ware or House tile named `tile`.</summary>
        static void Buy(string tile)
        {
            // The tile is the last element with that text named Tile or Name. The click goes to
            // the first later-listed element whose name starts with "Button", so a tile's buy
            // button must be listed after its title.
            int at = PlayerLoopHost.Elements().Last(e => e.Text == tile && e.Name is "Tile" or "Name").Number;
            Click(PlayerLoopHost.Elements().First(e => e.Number > at && e.Name.StartsWith("Button")).Number.ToString());
        }

        /// <summary>Seed 1 with `flags`: your hand cut to its 3♥, a right Show, the results, then the Lounge.</summary>
        void ToLounge(params string[] flags)
        {
            Boot(new[] { "-seed", "1" }.Concat(flags).ToArray());
            // Waits up to 120 half-seconds for your turn with no turn start, beat or pending
            // choice, declining any drink prompt on the way.
            for (int i = 0; i < 120 && !(G.IsPlayerTurn && !G.TurnStartPending && !G.AwaitingBeat && G.Pending == null); i++)
            {
                if (Controller.DrinkPromptOpen) Press("No Thanks");
                Player.Wait(0.5f);
            }
            // Every card but the 3♥ is removed. AfterAutoAction is called after this edit to the
            // Hand and before Call Show is pressed.
            G.Hand.RemoveAll(c => c.ToString() != "3♥");
            Controller.AfterAutoAction();
            Press("Call Show", 4f);
            // Waits up to 20 seconds for the results before pressing Lounge, which must leave the
            // phase at Shop.
            for (int i = 0; i < 20 && !Controller.HudView.ResultsOpen; i++) Player.Wait(1f);
            Press("Lounge", 3f);
            Assert.Equal(Phase.Shop, G.S.Phase);
        }

        [Fact]
        public void EachTableSellsAtItsDealAJokerIsAddedOrReplacedAndTheUsualAsksARank()
        {
            ToLounge("-money", "200");                 // $215 after the round
            Buy("Copycat");                            // Abel, Standard: the list price
            Buy("Chandelier");                         // Balthazar, Flat Rate: the average list price + 1
            Buy("Clink");                              // Cain, Blood: half the price, and the price in HP
            Buy("Carving Knife");                      // Damian, Temptation, at 60/100 HP: 1.1 × 3
            Press("Add  $3");
            Buy("Half Price");
            Press("Replace  $7");
            Click(Number("Card Whittle").ToString());
            Click(Number("Button Confirm").ToString());
            // Each subtracted term is one purchase in order: Copycat 12, Chandelier 9, Clink 3,
            // the Add of Carving Knife 3, and the Replace for Half Price 7. 215 − 34 = 181.
            Assert.Equal(215 - 12 - 9 - 3 - 3 - 7, G.S.Money);
            Assert.Equal(95, G.S.PlayerHp);
            Assert.Equal(new[] { "Copycat", "Chandelier", "Clink" }, G.S.Relics.Select(r => r.Name));
            // Replace swaps out the Whittle card chosen in the picker, so Half Price takes its
            // place ahead of Carving Knife.
            Assert.Equal(new[] { "Half Price", "Carving Knife" }, G.S.JokerPile.Select(j => j.Name));
            // The money saved on disk must match the live run.
            Assert.Equal(G.S.Money, SaveSystem.Load().S.Money);

            // A Favourite relic at $5 is forced into table 1 and the screen rebuilt so The Usual
            // can be bought. Its rank prompt is answered with the last button labelled "7".
            G.Shop.Tables[1].Wares[1] = new Ware { Kind = WareKind.Relic, Relic = Content.FindRelic("relic_favourite"), ListPrice = 5 };
            Controller.ShopScreen.Rebuild();
            Buy("The Usual");
            Assert.True(OnScreen("The Usual"));
            Click(PlayerLoopHost.Elements().Last(e => e.Kind == "button" && e.Text == "7").Number.ToString());
            Assert.Equal(Rank.Seven, G.S.FavouriteRank);
            Assert.False(G.FavouriteChoicePending);
        }

        [Fact]
        public void TheHouseRetiresAJokerAndSellsADrinkTillTheHolderIsFullAndTheRerollsRestock()
        {
            ToLounge("-money", "200", "-drinks", "drink_coffee,drink_coffee");
            // The stock is remembered so the test can check that the free reroll replaces every
            // ware and costs nothing.
            var stock = G.Shop.Tables.SelectMany(t => t.Wares).ToList();
            Press("Free Reroll");
            Assert.Equal(215, G.S.Money);
            Assert.Empty(G.Shop.Tables.SelectMany(t => t.Wares).Intersect(stock));
            int abel = G.S.Players[1].Hp;
            Press("Reroll  $5");
            Press("Reroll  $6");
            Assert.Equal(215 - 5 - 6, G.S.Money);
            // Worked: the $5 reroll heals 0, and the $6 reroll heals (6 + 2) / 3 = 2 with integer
            // division. The next reroll must then show $7.
            Assert.Equal(abel + 2, G.S.Players[1].Hp);   // the first paid reroll heals no one, the next (cost + 2) / 3
            Assert.True(OnScreen("Reroll  $7"));

            Buy("Retire");
            Click(Number("Card Whittle").ToString());
            Click(Number("Button Confirm").ToString());
            Assert.Empty(G.S.JokerPile);
            Buy("Grog");
            Assert.True(OnScreen("No Room (dimmed)"));
            Buy("Gin");                                        // the holder is full: nothing is bought
            Assert.Equal(new[] { "Black Coffee", "Black Coffee", "Grog" }, G.S.Drinks.Select(d => d.Name));
            // The two rerolls total 11. Retire and Grog, the two House buys that go through, cost
            // 4 each. Gin is refused and costs nothing.
            Assert.Equal(215 - 11 - 4 - 4, G.S.Money);
            Assert.True(OnScreen("Done") && OnScreen("Sold"));
        }

        [Fact]
        public void CleanseWithABankedKnockoutSellTwoRightClicksAndDragARelic()
        {
            ToLounge("-relics", "relic_barfly,relic_short_change,relic_marble_eye", "-drinks", "drink_gin", "-curses", "curse_haunt");
            // Cleanse is hidden with nothing banked. Setting KnockoutBank to 1 and rebuilding
            // brings it up. Cleansing must clear every debuff, spend the knockout, and raise
            // Abel's HP by 20.
            Assert.False(OnScreen("Cleanse"));                       // no knockout banked
            G.S.KnockoutBank = 1;
            Controller.ShopScreen.Rebuild();
            int abel = G.S.Players[1].Hp, money = G.S.Money;
            Press("Cleanse");
            Assert.Empty(G.S.Debuffs);
            Assert.Equal(0, G.S.KnockoutBank);
            Assert.Equal(abel + 20, G.S.Players[1].Hp);

            // Each sale takes two right-clicks: one on the item, then one on the same slot once it
            // reads "Sell $n". Both go straight to Player.Run, and the game catches up in the
            // single wait after them.
            Player.Run("rclick " + Number("Relic", "Short Change"));
            Player.Run("rclick " + Number("Relic", "Sell $4"));       // half its price
            Player.Run("rclick " + Number("Drink", "Gin"));
            Player.Run("rclick " + Number("Drink", "Sell $2"));
            Player.Wait(1f);
            Assert.Equal(money + 4 + 2, G.S.Money);
            // After the sales, the relics left are Barfly and the one shown as Peephole, and no
            // drinks remain.
            Assert.Equal(new[] { "Barfly", "Peephole" }, G.S.Relics.Select(r => r.Name));
            Assert.Empty(G.S.Drinks);

            // Dragging Barfly onto Peephole swaps their order, and the save must hold the new
            // order too.
            Player.Run($"drag {Number("Relic", "Barfly")} {Number("Relic", "Peephole")}");
            Player.Wait(1f);
            Assert.Equal(new[] { "Peephole", "Barfly" }, G.S.Relics.Select(r => r.Name));
            Assert.Equal(new[] { "Peephole", "Barfly" }, SaveSystem.Load().S.Relics.Select(r => r.Name));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NextRoundPoursTheRoundDrinkBeforeTheDealOrWithBarflyAfter(bool barfly)
        {
            ToLounge("-drinks", "drink_coffee", "-relics", barfly ? "relic_barfly" : "");
            G.S.Round = 3;                                            // a curse lands on every third round
            Press("Next Round");
            // Without Barfly, the drink is asked for while still in Shop, before the deal. With
            // Barfly the round is dealt and cursed first, and the prompt comes 3 seconds later.
            // Either way one Black Coffee is poured and the holder ends empty.
            if (!barfly)
            {
                Assert.Equal(Phase.Shop, G.S.Phase);
                Assert.True(OnScreen("Before the deal"));
                Press("Pour");
            }
            Assert.True(OnScreen("Cursed!!"));
            if (barfly)
            {
                Player.Wait(3f);
                Assert.True(G.AwaitingRoundDrink && OnScreen("Buy a Round"));
                Press("Pour");
            }
            Assert.Equal(Phase.Round, G.S.Phase);
            Assert.Equal("Black Coffee", G.RoundDrink.Name);
            Assert.Empty(G.S.Drinks);
            Assert.True(G.CursedThisRound);
            Assert.Single(G.S.Debuffs);
        }
    }

    /// <summary>The prices and rules the Lounge rests on, through Game.</summary>
    public class LoungeRuleTests
    {
        /// <summary>A run's first Lounge, as the results leave it.</summary>
        static Game InLounge()
        {
            // Phase Results and Round 2 are set before EnterShop, as the end of a first round
            // would leave them.
            var g = Game.NewRun(1);
            g.S.Phase = Phase.Results;
            g.S.Round = 2;
            g.EnterShop();
            return g;
        }

        static Ware Relic(string id, int price) => new Ware { Kind = WareKind.Relic, Relic = Content.FindRelic(id), ListPrice = price };

        [Fact]
        public void EachDealPricesItsWaresAndALootedTableGivesOneFree()
        {
            var g = InLounge();
            // With every ware at 10, the expected deals per table are 10, 11, 5 money plus 10 HP,
            // and 15. Table 3 traces as 10 × (0.5 + 1.0) at full HP, 10 × (0.5 + 0.3) = 8 at 30
            // HP, and 10 × 0.5 = 5 at 0 HP.
            foreach (var w in g.Shop.Tables.SelectMany(t => t.Wares)) w.ListPrice = 10;
            string price(int table) { var p = g.PriceOf(g.Shop.Tables[table], g.Shop.Tables[table].Wares[0]); return $"{p.Money}+{p.Hp}{(p.Free ? " free" : "")}"; }
            Assert.Equal(new[] { "10+0", "11+0", "5+10", "15+0" }, Enumerable.Range(0, 4).Select(price));
            g.S.Players[4].Hp = 30;
            Assert.Equal("8+0", price(3));       // Temptation: the price × (0.5 + his HP share)
            g.S.Players[4].Hp = 0;
            Assert.Equal("5+0", price(3));

            // A looted table gives its next ware free even with no money. After one buy the price
            // goes back to 10, and the next ware there is refused for money.
            g.Shop.Tables[0].Loot = true;
            g.S.Money = 0;
            Assert.Equal("0+0 free", price(0));
            Assert.True(g.BuyWare(0, 0));
            Assert.Equal("10+0", price(0));      // one free ware only
            Assert.Equal("Not enough money", g.WhyNotBuy(g.Shop.Tables[0], g.Shop.Tables[0].Wares[1]));
        }

        [Fact]
        public void WhatCannotBeBoughtSaysWhyAndSpendsNothing()
        {
            var g = InLounge();
            var (abel, cain) = (g.Shop.Tables[0], g.Shop.Tables[2]);
            abel.Wares[0] = Relic("relic_barfly", 10);
            cain.Wares[0] = Relic("relic_short_change", 10);
            g.S.Money = 4;
            g.Shop.FreeReroll = false;
            Assert.Equal("Not enough money", g.WhyNotBuy(abel, abel.Wares[0]));
            // With $4 and no free reroll, Reroll must fail.
            Assert.False(g.Reroll());
            g.S.Money = 100;
            g.S.PlayerHp = 10;
            Assert.Equal("Not enough HP", g.WhyNotBuy(cain, cain.Wares[0]));
            g.S.Relics.Add(abel.Wares[0].Relic);
            Assert.Equal("You own it", g.WhyNotBuy(abel, abel.Wares[0]));
            // Four more relics beside Barfly fill the slots. PlayerHp is still 10, yet Cain's ware
            // now reports "Relic slots full", so that reason is given ahead of the HP shortfall.
            foreach (var id in new[] { "relic_marble_eye", "relic_lockpick", "relic_silver_tongue", "relic_favourite" }) g.S.Relics.Add(Content.FindRelic(id));
            Assert.Equal("Relic slots full", g.WhyNotBuy(cain, cain.Wares[0]));
            Assert.False(g.BuyWare(0, 0) || g.BuyWare(2, 0));

            g.Shop.HouseOffers[0] = new HouseOffer { Drink = Drinks.Find("drink_gin") };
            g.Shop.HouseOffers[1] = new HouseOffer { Kind = DeckChangeKind.Retire };
            g.S.JokerPile.Clear();
            while (!g.DrinkHolderFull) g.S.Drinks.Add(Drinks.Find("drink_coffee"));
            Assert.Equal("No room for another Drink", g.WhyNotBuyHouse(g.Shop.HouseOffers[0]));
            Assert.Equal("No Jokers in your pile", g.WhyNotBuyHouse(g.Shop.HouseOffers[1]));
            Assert.False(g.BuyHouse(0) || g.BuyHouse(1));
            // Money and HP stay at their set values, which shows that no refused buy spent
            // anything.
            Assert.Equal(100, g.S.Money);
            Assert.Equal(10, g.S.PlayerHp);
        }

        [Theory]
        [InlineData(DeckChangeKind.Cull)]
        [InlineData(DeckChangeKind.Flood)]
        [InlineData(DeckChangeKind.Lighten)]
        [InlineData(DeckChangeKind.Paint)]
        [InlineData(DeckChangeKind.WildJokers)]
        public void EachHouseDeckChangeEditsTheDeck(DeckChangeKind kind)
        {
            var g = InLounge();
            // $4 is the offer's full price here, since a successful buy must leave exactly 0.
            g.S.Money = 4;
            g.Shop.HouseOffers[0] = new HouseOffer { Kind = kind, Rank = Rank.Five, Suit = Suit.Hearts };
            int fives = g.DeckList().Count(c => c.Rank == Rank.Five), jokers = g.DeckList().Count(c => c.IsNaturalJoker);
            Assert.True(g.BuyHouse(0));
            Assert.Equal(0, g.S.Money);
            var deck = g.DeckList();
            // Cull must remove every Five and Flood must add four, while the other kinds keep the
            // count. WildJokers must add two natural Jokers. Lighten must make a Five worth 4.
            Assert.Equal(kind switch { DeckChangeKind.Cull => 0, DeckChangeKind.Flood => fives + 4, _ => fives }, deck.Count(c => c.Rank == Rank.Five));
            Assert.Equal(kind == DeckChangeKind.WildJokers ? jokers + 2 : jokers, deck.Count(c => c.IsNaturalJoker));
            Assert.Equal(kind == DeckChangeKind.Lighten ? 4 : 5, g.LightenedValue(Rank.Five));
            // Without the check for Cull, Cull would pass vacuously, because All over no Fives is
            // true. So only Paint may leave every Five in Hearts.
            Assert.Equal(kind == DeckChangeKind.Paint, deck.Where(c => c.Rank == Rank.Five).All(c => c.Suit == Suit.Hearts) && kind != DeckChangeKind.Cull);
        }

        [Theory]
        [InlineData(2, false, "")]
        [InlineData(3, true, "")]
        [InlineData(8, false, "Late Hours")]
        public void ACurseLandsEveryThirdRoundAndPressuresStartAtRoundEight(int round, bool cursed, string pressures)
        {
            // Round 2 brings no curse and round 3 one curse. Round 8 is uncursed but must list
            // Late Hours as its only active pressure.
            var g = Game.NewRun(1);
            g.S.Round = round;
            g.StartRound();
            Assert.Equal(cursed, g.CursedThisRound);
            Assert.Equal(cursed ? 1 : 0, g.S.Debuffs.Count);
            Assert.Equal(pressures, string.Join(",", g.ActivePressures.Select(p => p.Name)));
        }
    }
}
