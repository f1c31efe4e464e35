/*
 * Plays one seeded round through Game alone, with no view. PlayRound alternates the AutoPlayer's
 * steps on your turn with BotStep for the bots, and the test checks that the round ends in results
 * or game over with one summary line per player.
 */
using System.Linq;
using LeastCount.Core;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>Rounds played through Game alone, as the turn loop joins it: your turns by the AutoPlayer, the bots' by BotStep.</summary>
    public class CoreRoundTests
    {
        internal static void PlayRound(Game g, AutoPlayer ai)
        {
            // The loop stops once ShowWaiting is set or the phase leaves Round. The 5000-step
            // guard makes a round that never ends fail the assertions instead of hanging.
            for (int guard = 0; guard < 5000 && g.S.Phase == Phase.Round && !g.ShowWaiting; guard++)
            {
                if (g.IsPlayerTurn) { ai.Step(g); continue; }
                g.SplitBotReplaces = true;
                var step = g.BotStep();
                if (step == null || step.Show) break;
                // With SplitBotReplaces set, a step that reports ReplacePending is finished here
                // by FinishBotStep before the next BotStep.
                if (step.ReplacePending) g.FinishBotStep();
            }
            if (g.AwaitingShowDrink) g.PourShowDrink(null);
            if (g.AwaitingSilverTongue) g.AnswerSilverTongue(false);
        }

        [Fact]
        public void ARoundIsDealtPlayedAndScored()
        {
            const int seed = 1;
            var g = Game.NewRun(seed);
            g.StartRound();
            Assert.Equal(Phase.Round, g.S.Phase);
            Assert.NotEmpty(g.Hand);
            PlayRound(g, new AutoPlayer(seed));
            Assert.Contains(g.S.Phase, new[] { Phase.Results, Phase.GameOver });
            Assert.NotNull(g.Summary);
            Assert.Equal(g.S.Players.Count, g.Summary.Lines.Count);
        }
    }
}
