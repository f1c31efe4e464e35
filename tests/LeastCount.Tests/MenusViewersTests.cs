/*
 * Drives the booted game through PlayerLoopHost's element list and Player.Run commands to check
 * the pause menu, the persistence of Options, Compendium paging and search, the three pile viewers
 * and hover tooltips. Each test boots afresh, finds buttons by their text or by the Number the
 * host gives each element, clicks, types or hovers them, then asserts on OnScreen and on the live
 * game. Text, Num and AreaOf are lookups into that list, and they differ on repeated names: Text
 * takes the last match, while Num and AreaOf take the first.
 */
using System.Collections;
using System.Linq;
using LeastCount.View;
using UnityEngine;
using UnityEngine.InputSystem;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>The pause menu, Options, the Compendium, the pile viewers and the tooltips, opened from their real buttons.</summary>
    public class MenusViewersTests : Booted
    {
        /// <summary>
        /// Last picks the final element with this name, so when a name repeats, the latest one
        /// listed wins; it throws when no element has the name.
        /// </summary>
        static string Text(string name) => PlayerLoopHost.Elements().Last(e => e.Name == name).Text;

        /// <summary>
        /// Number is the handle that Player.Run commands such as type and hover address; First
        /// throws when the name is absent.
        /// </summary>
        static int Num(string name) => PlayerLoopHost.Elements().First(e => e.Name == name).Number;

        /// <summary>The click area whose parent is named `parent` (the piles have no text of their own).</summary>
        static string AreaOf(string parent) => PlayerLoopHost.Elements()
            .First(e => e.Name == "ClickArea" && e.Object.transform.parent.name == parent).Number.ToString();

        [Fact]
        public void EscapePausesClosesTheTopWindowFirstAndThePauseMenuQuitsOrExits()
        {
            Boot();
            Click("New Run", 3f);
            // Escape on the table opens the pause menu, which must list all seven buttons and stop
            // time with a timeScale of 0.
            Player.Run("key escape");
            foreach (var b in new[] { "Resume", "Options", "Compendium", "Send Feedback", "Report Bug", "Quit To Menu", "Exit Game" })
                Assert.True(OnScreen(b), b);
            Assert.Equal(0f, Time.timeScale);
            // With the Compendium open over the pause menu, one Escape closes only the Compendium:
            // its Curses tab goes while Resume stays.
            Click("Compendium");
            Player.Run("key escape");
            Player.Wait(1f);
            Assert.False(OnScreen("Curses"));
            Assert.True(OnScreen("Resume"));
            // Resume closes the menu and sets timeScale back to 1.
            Click("Resume");
            Assert.False(OnScreen("Resume"));
            Assert.Equal(1f, Time.timeScale);

            Player.Run("key escape");
            Click("Quit To Menu", 2f);
            Assert.True(OnScreen("Continue (dimmed)"));   // mid-round nothing is saved
            // A second run is started so that Exit Game can be tried from the pause menu;
            // Player.HasQuit records the quit request.
            Click("New Run", 3f);
            Player.Run("key escape");
            Click("Exit Game");
            Assert.True(Player.HasQuit);
        }

        [Fact]
        public void OptionsAreKeptAcrossStartsAndFastModeDoublesTheSpeed()
        {
            Boot();
            Click("Options");
            // Both toggles are clicked by their Off labels, and turning Fast Mode on sets
            // GameSpeed to twice Settings.NormalSpeed.
            Click("Fast Mode: Off");
            Click("Double-Click Jokers: Off");
            Assert.Equal(2 * Settings.NormalSpeed, GameSpeed.Value);
            // GameSpeed is reset by hand, so after the second Boot double speed can only come from
            // the stored option being read back, not from the static value surviving.
            GameSpeed.Value = 1f;

            Boot();
            Assert.Equal(2 * Settings.NormalSpeed, GameSpeed.Value);
            Click("Options");
            Assert.True(OnScreen("Fast Mode: On") && OnScreen("Double-Click Jokers: On"));
        }

        [Fact]
        public void TheCompendiumPagesItsTabsAndSearches()
        {
            Boot();
            Click("Compendium");
            // The first page holds 30 entries. The Page label reads "current / total" and moves to
            // 2 after the next-page arrow.
            Assert.Equal(30, PlayerLoopHost.Elements().Count(e => e.Name == "Entry"));
            Assert.StartsWith("1 / ", Text("Page"));
            Click("▸");
            Assert.StartsWith("2 / ", Text("Page"));
            // Switching tab resets paging to page 1, and Curses fits on a single page.
            Click("Curses");
            Assert.StartsWith("1 / 1", Text("Page"));
            Assert.True(OnScreen("Bound"));
            // type addresses the search box by its element Number. The query stays in force across
            // the tab switch, so Relics shows one match, which the trailing count on the Page
            // label reports.
            Player.Run("type " + Num("Search") + " ballroom");
            Click("Relics");
            Assert.EndsWith("·  1", Text("Page"));
            Assert.True(OnScreen("Ballroom"));
            Player.Run("type " + Num("Search") + " zzqx");
            Assert.EndsWith("·  0", Text("Page"));   // nothing found: an empty page
            Click("Close");
            Assert.False(OnScreen("Relics"));
        }

        [Fact]
        public void ThePileViewersOpenFromTheirPilesAndClose()
        {
            Boot();
            Click("New Run", 3f);
            // The draw pile has no text, so its click area is found through its parent's name;
            // clicking it opens the whole deck.
            Click(AreaOf("DrawPile"), 0.5f);
            Assert.True(OnScreen("Your Deck") && OnScreen($"{G.DeckList().Count} Cards in your deck."));
            // Each Count element reads like "×3". Stripping the × and summing must give the deck
            // size, so the rows together account for every card in the deck.
            Assert.Equal(G.DeckList().Count, PlayerLoopHost.Elements().Where(e => e.Name == "Count").Sum(e => int.Parse(e.Text.TrimStart('×'))));
            Click("Close", 0.5f);
            Assert.False(OnScreen("Your Deck"));
            // The click area under "Piles" opens the discard viewer.
            Click(AreaOf("Piles"), 0.5f);
            Assert.True(OnScreen("Discard Pile"));
            Click(Num("PileViewer").ToString(), 0.5f);   // the backdrop
            Assert.False(OnScreen("Discard Pile"));
            // The joker pile's area opens its own viewer.
            Click(AreaOf("JokerPile"), 0.5f);
            Assert.True(OnScreen("Your Jokers"));
        }

        [Fact]
        public void HoveringShowsATipAndHoldingAltUnfoldsItsTerms()
        {
            // The side panels are kept in a static list, which outlives an earlier test's scene.
            ((IList)typeof(Tooltip).GetField("sides", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            Boot();
            Click("New Run", 3f);
            // A plain card is picked, and its tip must include a line ending in " of " and the
            // card's suit.
            var card = G.Hand.First(c => c.IsPlain);
            // The card's element is found through its CardView component; ?. skips elements that
            // have none.
            Player.Run("hover " + PlayerLoopHost.Elements().First(e => e.Object.GetComponent<CardView>()?.Card == card).Number);
            Assert.Contains(PlayerLoopHost.Elements(), e => e.Text.EndsWith(" of " + card.Suit));
            // The next curse's name shows only after its own hover target is hovered.
            Assert.False(OnScreen(G.NextCurse.Name));
            Player.Run("hover " + Num("NextCurseHover"));
            Assert.True(OnScreen(G.NextCurse.Name));

            Player.Run("key escape");
            Click("Compendium");
            Click("Relics");
            Player.Run("type " + Num("Search") + " ballroom");
            // Num takes the first Entry, which after the search is Ballroom. Its tip shows the
            // Disguised term and an Alt hint, but not the longer "The gate" text.
            Player.Run("hover " + Num("Entry"));
            Assert.True(OnScreen("Disguised") && OnScreen("Alt"));
            Assert.False(OnScreen("The gate"));
            // Alt is set straight on the Input System keyboard, and a short wait lets a frame run
            // before the unfolded text is checked. Releasing Alt folds it away again.
            Keyboard.current.altKey.isPressed = true;
            Player.Wait(0.1f);
            Assert.True(OnScreen("The gate"));
            Keyboard.current.altKey.isPressed = false;
            Player.Wait(0.1f);
            Assert.False(OnScreen("The gate"));
        }
    }
}
