/*
 * Boots the game, checks that the title screen shows each expected button and label plus a dimmed
 * Continue, then clicks Exit and confirms the player reports quitting.
 */
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    public class TitleTests : Booted
    {
        [Fact]
        public void TheTitleOffersItsButtonsAndExitEndsTheProgram()
        {
            Boot();
            foreach (var b in new[] { "New Run", "Seeded Run", "Tutorial", "Compendium", "Options", "Exit", "Send Feedback", "Patch Notes", "v0.0.4b" })
                Assert.True(OnScreen(b), b);
            Assert.True(OnScreen("Continue (dimmed)"));
            Assert.False(Player.HasQuit);
            Click("Exit");
            Assert.True(Player.HasQuit);
        }
    }
}
