/*
 * Plays a round through the booted game's real buttons and Player.Run commands, checking the
 * shared Game G and Controller.Table after each step. Number maps a Card to the element Number of
 * its rect on the table, so that ClickCard and drag can address cards. UntilYourTurn polls until
 * the player may act, the round ends or a Show is waiting. Most tests boot with -seed so the hands
 * are known, and some edit G's hands and piles directly to reach a case, such as a wrong Show or a
 * hand with nothing it can play.
 */
using System.IO;
using System.Linq;
using LeastCount.Core;
using LeastCount.View;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>A round at the table through the real buttons: the deal, your turn, the bots', the Show, the results and the run's end.</summary>
    public class RoundTableTests : Booted
    {
        /// <summary>
        /// Finds the element whose GameObject is the card's rect on the table; First throws if no
        /// element holds that rect.
        /// </summary>
        static int Number(Card c) => PlayerLoopHost.Elements().First(e => e.Object == Controller.Table.CardRect(c).gameObject).Number;

        static void ClickCard(Card c, string verb = "click")
        {
            // verb is a Player command such as click or rclick; each card action is followed by a
            // 0.3 s wait.
            Player.Run($"{verb} {Number(c)}");
            Player.Wait(0.3f);
        }

        /// <summary>
        /// Only elements of kind "button" whose text equals the label count, so a plain label with
        /// the same words does not.
        /// </summary>
        static bool Live(string label) => PlayerLoopHost.Elements().Any(e => e.Kind == "button" && e.Text == label);

        static void UntilYourTurn()
        {
            // Stops once it is your turn with no turn start, beat or pending action outstanding,
            // or once the phase leaves Round or a Show is waiting. It waits at most 120 times for
            // 0.5 s each, so about 60 s of game time.
            for (int i = 0; i < 120 && !(G.IsPlayerTurn && !G.TurnStartPending && !G.AwaitingBeat && G.Pending == null) && G.S.Phase == Phase.Round && !G.ShowWaiting; i++)
                Player.Wait(0.5f);
        }

        static Card InHand(string name) => G.Hand.First(c => c.ToString() == name);

        [Fact]
        public void NewRunDealsTheTable()
        {
            Boot();
            Click("New Run", 3f);
            Assert.Equal(Phase.Round, G.S.Phase);
            Assert.Equal(7, G.Hand.Count);
            // Ordering both sides by Id checks that the table shows exactly the hand's cards,
            // whatever order it draws them in.
            Assert.Equal(G.Hand.OrderBy(c => c.Id), Controller.Table.PlayerOrder.OrderBy(c => c.Id));
            foreach (var t in new[] { "Abel", "Balthazar", "Cain", "Damian  Dealer", "Your Total" })
                Assert.True(OnScreen(t), t);
            Assert.Contains(PlayerLoopHost.Elements(), e => e.Name == "GateLabel" && e.Text.StartsWith("Gate Rank"));
            // The take button's label names the current top discard.
            Assert.Contains(PlayerLoopHost.Elements(), e => e.Text.StartsWith("Discard → Take " + G.R.TopDiscard));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ASeededRunDealsTheRoundOfItsSeed(bool fromTitle)
        {
            // Both paths, typing 4242 into the title's seed box or passing -seed 4242, must deal
            // the same hand and Gate Rank as a bare Game.NewRun(4242).
            if (fromTitle)
            {
                Boot();
                Assert.StartsWith("typed", Player.Run("type " + PlayerLoopHost.Elements().First(e => e.Name == "SeedBox").Number + " 4242"));
                Click("Seeded Run", 3f);
            }
            else Boot("-seed", "4242");
            var core = Game.NewRun(4242);
            core.StartRound();
            Assert.Equal(core.Hand.Select(c => c.ToString()), G.Hand.Select(c => c.ToString()));
            Assert.Equal(core.R.GateRank, G.R.GateRank);
        }

        [Fact]
        public void YourTurnSelectSortDragDiscardMatchTakeAndPass()
        {
            Boot("-seed", "1");
            UntilYourTurn();
            Assert.Equal("3♥ K♠ J♠ 5♣ 10♥ 8♦ 6♠", string.Join(" ", G.Hand));
            // harmless mistakes: a discard with nothing selected, a Show over the limit
            Press("Discard → Draw");
            Press("Call Show");
            Assert.True(G.IsPlayerTurn && G.Hand.Count == 7 && G.S.Phase == Phase.Round);

            // A left click selects the card, and a right click on it deselects it.
            var k = InHand("K♠");
            ClickCard(k);
            Assert.Equal(new[] { k }, Controller.Table.SelectedCards());
            ClickCard(k, "rclick");
            Assert.Empty(Controller.Table.SelectedCards());
            ClickCard(k);
            Player.Run("rclick Your Total");         // right-click anywhere deselects too
            Player.Wait(0.3f);
            Assert.Empty(Controller.Table.SelectedCards());

            Press("Sort by Rank");
            // Sorting by rank must leave the effective values monotone, in either direction.
            var values = Controller.Table.PlayerOrder.Select(G.EffectiveValue).ToList();
            Assert.True(values.SequenceEqual(values.OrderBy(v => v)) || values.SequenceEqual(values.OrderByDescending(v => v)));
            Press("Sort by Suit");
            Assert.Equal(TableView.SortKey.Suit, Controller.Table.SortBy);
            var first = Controller.Table.PlayerOrder[0];
            // Dragging the first card onto the seventh switches the sort to Manual and moves that
            // card out of first place.
            Player.Run($"drag {Number(first)} {Number(Controller.Table.PlayerOrder[6])}");
            Player.Wait(0.5f);
            Assert.Equal(TableView.SortMode.Manual, Controller.Table.Sort);
            Assert.NotEqual(first, Controller.Table.PlayerOrder[0]);

            // Draws come from the end of DrawPile, so its last card is captured before the
            // discard.
            var drawTop = G.R.DrawPile.Last();
            ClickCard(k);
            Press("Discard → Draw");
            Assert.Equal(7, G.Hand.Count);
            Assert.Contains(drawTop, G.Hand);
            Assert.DoesNotContain(k, G.Hand);

            UntilYourTurn();
            var j = InHand("J♠");               // the bots left J♣ on top
            ClickCard(j);
            // Match is offered for the selected card and draws nothing, so the hand drops to 6.
            Assert.True(Live("Match"));
            Press("Match");
            Assert.Equal(j, G.R.DiscardPile.Last());
            Assert.Equal(6, G.Hand.Count);

            UntilYourTurn();
            var whittle = G.Hand.Single(c => c.IsSpecial);   // the Joker pile's turn: Whittle arrives
            var ten = InHand("10♥");
            ClickCard(ten);
            // Clicking the joker after the 10 replaces the selection instead of adding to it, and
            // clicking the 10 again swaps back.
            ClickCard(whittle);
            Assert.Equal(new[] { whittle }, Controller.Table.SelectedCards());
            ClickCard(ten);
            Assert.Equal(new[] { ten }, Controller.Table.SelectedCards());
            var taken = G.R.TopDiscard;
            Press("Discard → Take");
            Assert.Contains(taken, G.Hand);
            Assert.Equal(ten, G.R.DiscardPile.Last());

            UntilYourTurn();
            // With the special cards removed and every card Anchored, Draw & Pass adds one card
            // and ends the turn.
            G.Hand.RemoveAll(c => c.IsSpecial);
            foreach (var c in G.Hand) c.Anchored = true;   // nothing can be played
            ClickCard(G.Hand[0]);
            Assert.True(Live("Draw & Pass"));
            int n = G.Hand.Count;
            Press("Draw & Pass");
            Assert.Equal(n + 1, G.Hand.Count);
            Assert.False(G.IsPlayerTurn);
        }

        [Fact]
        public void ToBottomAndPickLockWithTheirRelics()
        {
            // The two relic ids passed with -relics are the ones the To Bottom and Pick Lock
            // buttons below rely on.
            Boot("-seed", "1", "-relics", "relic_marble_eye,relic_lockpick");
            UntilYourTurn();
            var top = G.R.DrawPile.Last();
            // To Bottom moves the top draw card, the list's end, to index 0.
            Press("To Bottom");
            Assert.Equal(top, G.R.DrawPile[0]);
            Assert.False(Live("To Bottom"));          // once each Turn
            Press("Pick Lock");
            Assert.True(Controller.Picker.IsOpen);
            // The picker's test hooks fill it and confirm it; here the Gate Rank becomes Three,
            // and its label shows it.
            Controller.Picker.FillForTest();
            Controller.Picker.ConfirmForTest();
            Player.Wait(1f);
            Assert.Equal(Rank.Three, G.R.GateRank);
            Assert.True(OnScreen("Gate Rank  3"));
        }

        /// <summary>Your hand down to a 3, Abel's emptied: your Show is a wrong one.</summary>
        static void CallAWrongShow()
        {
            UntilYourTurn();
            // Only 3♥ is kept, and Abel's emptied hand is lower than yours, so the Show that
            // follows is a wrong one.
            G.Hand.RemoveAll(c => c.ToString() != "3♥");
            G.S.Players[1].Hand.Clear();
            ClickCard(G.Hand[0]);
            ClickCard(G.Hand[0]);
            Press("Call Show", 4f);
        }

        [Fact]
        public void CallShowPourPayResultsAndLounge()
        {
            // -drinks puts Champagne into the run, so the Show stops at AwaitingShowDrink.
            Boot("-seed", "1", "-relics", "relic_silver_tongue", "-drinks", "drink_champagne");
            CallAWrongShow();
            Assert.True(G.AwaitingShowDrink);
            Assert.True(Live("Pour") && Live("No Thanks"));
            // After the pour, Silver Tongue offers to pay money in place of the wrong-Show HP
            // loss, and paying leaves HP unchanged.
            Press("Pour", 3f);
            Assert.True(G.AwaitingSilverTongue);
            int hp = G.S.PlayerHp;
            Press("Pay $", 8f);
            Assert.Equal(hp, G.S.PlayerHp);
            Assert.True(Controller.HudView.ResultsOpen);
            var you = G.Summary.Lines.Single(l => l.Player.Id == 0);
            Assert.True(you.CalledShow && you.Penalty);
            foreach (var t in new[] { "Round 1", "Called Show", "Round End", "+$7", "Lounge" })
                Assert.True(OnScreen(t), t);
            // By the time the results are showing, the save file exists in DataPath.
            Assert.True(File.Exists(Path.Combine(DataPath, "least_count_save.json")));
            Press("Lounge", 3f);
            Assert.Equal(Phase.Shop, G.S.Phase);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheRunEndsAtZeroHpOrAfterTheFinalRound(bool survive)
        {
            Boot("-seed", "1", "-drinks", "drink_champagne");
            CallAWrongShow();
            // Setting Round to FinalRound makes this round the last, which ends in Victory; HP 1
            // lets the wrong-Show penalty end the run in GameOver.
            if (survive) G.S.Round = Game.FinalRound; else G.S.PlayerHp = 1;
            Press("No Thanks");
            Player.Wait(8f);
            Assert.Equal(survive ? Phase.Victory : Phase.GameOver, G.S.Phase);
            Assert.True(OnScreen(survive ? "You Survived!" : "Run Over"));
            Assert.Contains(PlayerLoopHost.Elements(), e => e.Text.Contains("Seed 1"));
            // Copy puts the seed on the system clipboard, and an ended run's save file is gone.
            Press("Copy");
            Assert.Equal("1", GUIUtility.systemCopyBuffer);
            Assert.False(File.Exists(Path.Combine(DataPath, "least_count_save.json")));
            // Main Menu drops the game, leaving G null with the title showing.
            Press("Main Menu", 3f);
            Assert.Null(G);
            Assert.True(OnScreen("New Run"));
        }
    }
}
