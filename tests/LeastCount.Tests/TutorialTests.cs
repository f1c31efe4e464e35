/*
 * Drives the tutorial through the real title screen and checks two things: that it plays every
 * step to its end and hands back the title and the player's own speed, and that a gesture a step
 * forbids only nudges the bubble.
 */
using System.Linq;
using LeastCount.View;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>Job 21: the tutorial, from the title's Tutorial button to its end.</summary>
    public class TutorialTests : Booted
    {
        static TutorialRun Run => Controller.TutorialScript;

        /// <summary>Lets each shown step play its own press (TutorialRun.AutoStep) until `until` holds.</summary>
        static int WalkUntil(System.Func<bool> until)
        {
            int last = -1;
            // The 3000-pass cap with half-second waits ends a stuck walk instead of hanging; a
            // return of -1 means no step was ever shown.
            for (int i = 0; i < 3000 && !until(); i++)
            {
                // StepIndex is read before AutoStep, so last holds the step that was pressed, not
                // the one it advances to.
                if (Run.Showing) { last = Run.StepIndex; Run.AutoStep(); }
                Player.Wait(0.5f);
            }
            return last;
        }

        [Fact]
        public void TheTutorialWalksToItsEndThenTheTitleAndThePlayersSpeedComeBack()
        {
            Boot();
            // Toggling Fast Mode first lets the last assertion tell the player's own speed apart
            // from the tutorial's fixed 0.7.
            Click("Options"); Click("Fast Mode: Off"); Click("Back");
            Click("Tutorial", 3f);
            var run = Run;
            var g = G;
            Assert.True(g.IsTutorial);
            Assert.Equal(0.7f, GameSpeed.Value);
            int last = WalkUntil(() => Controller.TutorialScript == null);
            // run was captured before the controller dropped the script, and its StepIndex ends
            // one past the last step pressed.
            Assert.Equal(run.StepIndex - 1, last);          // it ended on its last step
            Assert.True(g.HasRelic("relic_hp") && g.HasRelic("relic_hearts") && g.S.Debuffs.Count == 0);
            Player.Wait(2f);
            Assert.True(OnScreen("New Run"));
            Assert.Equal(Settings.NormalSpeed * 2f, GameSpeed.Value);
        }

        [Fact]
        public void AGestureTheStepDoesNotAllowNudgesTheBubbleAndTheStepStays()
        {
            Boot();
            Click("Options"); Click("Double-Click Jokers: Off"); Click("Back");
            Click("Tutorial", 3f);
            WalkUntil(() => Run.StepIndex == 9 && Run.Showing);   // discard the K♠; Whittle sleeps in the hand
            Player.Wait(1f);
            var pop = Object.FindAnyObjectByType<TutorialOverlay>().transform.Find("Tutorial/Bubble/Body").GetComponent<UiPop>();
            Assert.False(pop.enabled);
            var whittle = PlayerLoopHost.Elements().First(e => e.Name == "Card Whittle").Number;
            Player.Run("click " + whittle);
            Player.Run("click " + whittle);                      // a double click uses a Joker
            // The double click doesn't advance step 9; it enables the bubble's UiPop, and Whittle
            // stays in the hand.
            Assert.True(pop.enabled);
            Player.Wait(1f);
            Assert.Equal(9, Run.StepIndex);
            Assert.NotNull(LeastCount.Core.Tutorial.Joker(G, "Whittle"));
        }
    }
}
