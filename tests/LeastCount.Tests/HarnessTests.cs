/*
 * Boots the player with its command-line flags and checks what each produces. An autoplayed seeded
 * run should return to the title. Autoshot should write numbered screenshot files and then quit.
 * The start-state flags should seed money, Jokers, relics, drinks and curses, with unknown ids
 * dropped.
 */
using System;
using System.IO;
using System.Linq;
using LeastCount.Core;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>Jobs 22 to 24: the command-line harness, AutoTest.FromCommandLine with the player's flags.</summary>
    public class HarnessTests : Booted
    {
        [Fact]
        public void AutoplayPlaysTheSeededRunToItsEndThenTheTitle()
        {
            Boot("-autoplay", "-seed", "3");
            Game run = null;
            // Once G appears it is kept in run, and the loop then waits for G to go null again, so
            // run still holds the finished game after the title returns. The loop is bounded at
            // 300 waits of 5 seconds.
            for (int i = 0; i < 300 && (run == null || G != null); i++) { run ??= G; Player.Wait(5f); }
            Assert.Equal(3, run.Rng.Seed);
            Assert.True(run.IsOver && run.S.Round > 1);
            Assert.True(OnScreen("New Run"));
        }

        [Theory]
        [InlineData("-title", "01_title", "New Run")]
        [InlineData("-autoplay -rounds 1", "_results", "Round 1")]
        [InlineData("-tutorial", "_tutorial_end", "New Run")]
        public void AutoshotWritesItsNumberedShotsThenQuits(string flags, string lastShot, string shows)
        {
            var dir = Path.Combine(Path.GetTempPath(), "lc-shots-" + Guid.NewGuid().ToString("N"));
            Boot(new[] { "-autoshot", dir }.Concat(flags.Split(' ')).ToArray());
            for (int i = 0; i < 300 && !Player.HasQuit; i++) Player.Wait(5f);
            Assert.True(Player.HasQuit);
            // Shots are ordered by the number before the first underscore, so "10_x" sorts after
            // "2_x" numerically rather than as text. last[..^4] strips ".txt" to find the image
            // beside it.
            var last = Directory.GetFiles(dir, "*.png.txt").OrderBy(f => int.Parse(Path.GetFileName(f).Split('_')[0])).Last();
            Assert.EndsWith(lastShot + ".png.txt", last);
            Assert.True(File.Exists(last[..^4]));
            Assert.Contains(": " + shows + "\n", File.ReadAllText(last));
        }

        [Fact]
        public void TheStartStateFlagsSetTheNewRunAndSkipAnUnknownId()
        {
            Boot("-seed", "5", "-jokers", "sj_rose", "-relics", "relic_hp,relic_nope", "-curses", "curse_dead_weight",
                "-drinks", "drink_nope,drink_jager", "-money", "99");
            Assert.Equal(99, G.S.Money);
            Assert.Equal("sj_rose", G.S.JokerPile[0].Def.Id);
            Assert.Equal(new[] { "relic_hp" }, G.S.Relics.Select(r => r.Id));
            Assert.Equal(new[] { "drink_jager" }, G.S.Drinks.Select(d => d.Id));
            Assert.Equal(new[] { "curse_dead_weight" }, G.S.Debuffs.Select(d => d.Def.Id));
            Assert.True(OnScreen("Cushion"));
        }
    }
}
