/*
 * Reads command-line flags into a harness and, when a screenshot directory is given, starts one of
 * three scripted coroutines that step through screens and save numbered PNGs. The public
 * coroutines take the controller and game at each point of play (player turn, results, shop,
 * choice and drink prompts) and either act through the AutoPlayer or answer the prompt. All of
 * them share the once-only sets and the `shots` counter, so each named still is taken at most once
 * and files are numbered in capture order. Setup applies the requested start state to a fresh
 * game.
 */
using System.Collections;
using System.IO;
using System.Linq;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View
{
    /// <summary>
    /// A command-line test harness: with no arguments nothing happens.
    /// With <c>-autoplay</c> the bots play the player's turns; with
    /// <c>-autoshot DIR</c> the game, <c>-tutorial</c> or <c>-title</c>
    /// screens are walked and a numbered PNG of each is written.
    /// </summary>
    internal sealed class AutoTest
    {
        public bool Autoplay, Tutorial, Title;
        public string ShotDir;
        /// <summary>
        /// Left null when no valid -seed follows; the AutoPlayer then gets seed 1, so runs repeat
        /// by default.
        /// </summary>
        public int? Seed;
        // Rounds a capture run stops after; -rounds overrides it.
        int roundsToPlay = 2;
        // Start state for the dev window: named jokers go into the joker
        // pile, curses onto the debuff row, relics are granted, drinks go
        // into the holder, and a starting purse.
        string[] startJokers = new string[0];
        string[] startCurses = new string[0];
        string[] startRelics = new string[0];
        string[] startDrinks = new string[0];
        int? startMoney;
        /// <summary>
        /// Counts every OnResults call, even without screenshots, and is compared with
        /// roundsToPlay.
        /// </summary>
        int roundsPlayed;
        // Named shots that are taken at most once per run.
        readonly System.Collections.Generic.HashSet<string> onceShots = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Bumped before each capture, so the first file is "01_name.png"; past 99 the number
        /// simply grows to three digits.
        /// </summary>
        int shots;
        bool jokerShot;
        bool blareShot, sodaShot;
        bool shopShot;
        /// <summary>
        /// Holds both pending-type names and the same names with "_after", which mark that the
        /// post-resolve still was taken.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> pickerShots = new System.Collections.Generic.HashSet<string>();
        readonly System.Collections.Generic.HashSet<string> drinkShots = new System.Collections.Generic.HashSet<string>();
        AutoPlayer ai;

        public void Setup(Game g)
        {
            // Bounded by both lengths, so extra names are ignored. For example, "-jokers a,b" on a
            // pile of five replaces only slots 0 and 1. An unknown name leaves that slot's joker
            // in place, and the InstanceId is kept so only the definition and uses change.
            for (int i = 0; i < startJokers.Length && i < g.S.JokerPile.Count; i++)
            {
                var def = Content.FindJoker(startJokers[i]);
                if (def == null) continue;
                var old = g.S.JokerPile[i];
                g.S.JokerPile[i] = new Joker { InstanceId = old.InstanceId, Def = def, UsesLeft = def.Uses };
            }
            foreach (var id in startRelics) g.GrantRelic(Content.FindRelic(id));
            foreach (var id in startDrinks)
            {
                var d = Drinks.Find(id);
                // Drinks are added in order until the holder is full; the rest are dropped.
                if (d != null && !g.DrinkHolderFull) g.S.Drinks.Add(d);
            }
            // Replaces the purse rather than adding to it.
            if (startMoney != null) g.S.Money = startMoney.Value;
            foreach (var id in startCurses)
            {
                var def = Content.FindDebuff(id);
                if (def != null) g.S.Debuffs.Add(new ActiveDebuff { Def = def });
            }
        }

        public static AutoTest FromCommandLine(MonoBehaviour host)
        {
            var a = System.Environment.GetCommandLineArgs();
            var t = new AutoTest();
            // Only -autoplay, -tutorial, -title, -autoshot and a valid -seed set this. The
            // start-state and -rounds flags alone leave the harness off and return null.
            bool any = false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == "-autoplay") { t.Autoplay = true; any = true; }
                if (a[i] == "-tutorial") { t.Tutorial = true; any = true; }
                if (a[i] == "-title") { t.Title = true; any = true; }
                // A value flag in last position has no argument after it and is ignored.
                if (a[i] == "-autoshot" && i + 1 < a.Length) { t.ShotDir = a[i + 1]; any = true; }
                if (a[i] == "-seed" && i + 1 < a.Length && int.TryParse(a[i + 1], out int s)) { t.Seed = s; any = true; }
                if (a[i] == "-rounds" && i + 1 < a.Length && int.TryParse(a[i + 1], out int r)) t.roundsToPlay = r;
                // Names are split on commas only, with no trimming, so a space after a comma stays
                // in the name.
                if (a[i] == "-jokers" && i + 1 < a.Length) t.startJokers = a[i + 1].Split(',');
                if (a[i] == "-curses" && i + 1 < a.Length) t.startCurses = a[i + 1].Split(',');
                if (a[i] == "-relics" && i + 1 < a.Length) t.startRelics = a[i + 1].Split(',');
                if (a[i] == "-drinks" && i + 1 < a.Length) t.startDrinks = a[i + 1].Split(',');
                if (a[i] == "-money" && i + 1 < a.Length && int.TryParse(a[i + 1], out int m)) t.startMoney = m;
            }
            if (!any) return null;
            // Made for every enabled run, so PlayTurn and the shop can use it with or without
            // screenshots.
            t.ai = new AutoPlayer(t.Seed ?? 1);
            if (t.ShotDir != null)
            {
                Directory.CreateDirectory(t.ShotDir);
                // Title takes precedence over tutorial, which takes precedence over the game walk.
                // Without -autoshot no coroutine starts, and only the per-phase hooks act.
                host.StartCoroutine(t.Title ? t.TitleTimeline() : t.Tutorial ? t.TutorialTimeline(host) : t.Timeline(host));
            }
            return t;
        }

        IEnumerator Timeline(MonoBehaviour host)
        {
            yield return new WaitForSeconds(0.6f);
            yield return Shot("deal");
            yield return new WaitForSeconds(2.2f);
            yield return Shot("dealt");
            // The deck, discard and joker viewers, then the menus, one
            // still each.
            if (host is GameController gc && gc.CurrentGame != null)
            {
                gc.ViewDeck();
                yield return new WaitForSeconds(0.5f);
                yield return Shot("view_deck");
                gc.ViewDiscard();
                yield return new WaitForSeconds(0.5f);
                yield return Shot("view_discard");
                gc.ViewJokers();
                yield return new WaitForSeconds(0.5f);
                yield return Shot("view_jokers");
                gc.Viewer.Close();
                yield return new WaitForSeconds(0.4f);
                var m = gc.MenusView;
                // Tabs 0 to 3 are opened in turn, and each is closed at once before the next
                // opens.
                for (int tab = 0; tab < 4; tab++)
                {
                    m.OpenCompendium(tab);
                    // Menu waits use WaitForSecondsRealtime, which ignores Time.timeScale, so they
                    // still end if a menu stops game time.
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return Shot("compendium" + tab);
                    m.CloseAllNow();
                }
                m.OpenOptions();
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("options");
                m.CloseAllNow();
                m.Pause();
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Shot("pause");
                m.CloseAllNow();
            }
            // A ceiling for the run: OnResults normally quits sooner, once roundsToPlay results
            // have been shot.
            yield return new WaitForSeconds(240f);
            Application.Quit();
        }

        IEnumerator TitleTimeline()
        {
            yield return new WaitForSeconds(2f);
            yield return Shot("title");
            Application.Quit();
        }

        /// <summary>
        /// Walks the tutorial from where it opens. Each step is shot once
        /// its text shows, then the harness presses through.
        /// </summary>
        IEnumerator TutorialTimeline(MonoBehaviour host)
        {
            var gc = (GameController)host;
            float start = Time.realtimeSinceStartup;
            yield return new WaitForSeconds(0.5f);
            // Polls each frame until the tutorial script exists, measured in real time against a
            // limit that passes through GameSpeed.Time like the waits.
            while (gc.TutorialScript == null && Time.realtimeSinceStartup - start < GameSpeed.Time(10f))
                yield return null;
            int last = -1;
            // Ends when the script goes away or the long limit passes, then takes the final still.
            while (gc.TutorialScript != null && Time.realtimeSinceStartup - start < GameSpeed.Time(1200f))
            {
                var run = gc.TutorialScript;
                var g = gc.CurrentGame;
                // A called show on the results - one still of it.
                if (!blareShot && g?.R?.ShowCaller != null && g.S.Phase == Phase.Results)
                {
                    blareShot = true;
                    yield return new WaitForSeconds(GameSpeed.Time(0.3f));
                    yield return Shot("show_blare");
                }
                // Fires on the first frame of round 2 in the Round phase that has set-aside cards,
                // after a pause for the deal to play out.
                if (!sodaShot && g != null && g.S.Round == 2 && g.S.Phase == Phase.Round && g.SetAside.Count > 0)
                {
                    sodaShot = true;
                    yield return new WaitForSeconds(GameSpeed.Time(2.2f));
                    yield return Shot("soda_deal");
                }
                // `last` holds the step already shot, so each step is captured once before
                // AutoStep moves on; otherwise the loop yields one frame.
                if (run.Showing && run.StepIndex != last)
                {
                    last = run.StepIndex;
                    yield return new WaitForSeconds(GameSpeed.Time(0.9f));
                    // Step 3, for example, gives "tutorial03".
                    yield return Shot($"tutorial{run.StepIndex:00}");
                    run.AutoStep();
                    yield return new WaitForSeconds(GameSpeed.Time(0.3f));
                }
                else yield return null;
            }
            yield return new WaitForSeconds(GameSpeed.Time(1.5f));
            yield return Shot("tutorial_end");
            Application.Quit();
        }

        public IEnumerator PlayTurn(GameController gc, Game g)
        {
            // Each pass waits 0.6 s and then does one thing: resumes a beat, resolves a pending
            // choice, or takes one AI step. `continue` re-checks whose turn it is.
            while (g.IsPlayerTurn)
            {
                yield return new WaitForSeconds(0.6f);
                if (g.AwaitingBeat) { g.ResumeBeat(); gc.AfterAutoAction(); continue; }
                if (g.Pending != null)
                {
                    gc.OpenPickerForTest();
                    yield return new WaitForSeconds(1.0f);
                    // The runtime type name of the pending action, so stills are taken once per
                    // kind of picker, not once per occurrence.
                    string kind = g.Pending.GetType().Name;
                    // First appearance of each picker: shoot it, peek once,
                    // and fill it for a still of the placed cards.
                    if (ShotDir != null && pickerShots.Add(kind))
                    {
                        yield return Shot("picker_" + kind);
                        if (onceShots.Add("peek"))
                        {
                            gc.Picker.PeekForTest(true);
                            yield return new WaitForSeconds(0.3f);
                            yield return Shot("picker_peek");
                            gc.Picker.PeekForTest(false);
                        }
                        if (gc.Picker.FillForTest())
                        {
                            yield return new WaitForSeconds(0.9f);
                            yield return Shot("picker_" + kind + "_placed");
                        }
                    }
                    bool wantsAfter = ShotDir != null && pickerShots.Contains(kind) && !pickerShots.Contains(kind + "_after");
                    ai.ResolvePending(g);
                    gc.AfterAutoAction();
                    if (wantsAfter)
                    {
                        pickerShots.Add(kind + "_after");
                        yield return new WaitForSeconds(1.2f);
                        yield return Shot("picker_" + kind + "_after");
                    }
                    continue;
                }
                if (ShotDir != null && g.Hand.Any(g.IsSleeping) && onceShots.Add("sleeping"))
                {
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("sleeping");
                }
                // The first special card in hand, if any, is selected for the one-time still and
                // then cleared before the AI acts.
                var jokerHint = g.Hand.FirstOrDefault(c => c.IsSpecial);
                if (!jokerShot && jokerHint != null && ShotDir != null)
                {
                    // A special card selected, for one still.
                    gc.Table.SetSelected(new[] { jokerHint });
                    yield return new WaitForSeconds(0.8f);
                    yield return Shot("joker_selected");
                    jokerShot = true;
                    gc.Table.SetSelected(System.Linq.Enumerable.Empty<Card>());
                }
                ai.Step(g);
                gc.AfterAutoAction();
            }
        }

        public IEnumerator OnResults(Hud hud, Game g)
        {
            roundsPlayed++;
            yield return new WaitForSeconds(0.8f);
            hud.SkipResultsAnimation();
            yield return new WaitForSeconds(0.2f);
            yield return Shot("results");
            // Quits only in capture runs outside the tutorial. With the default of 2, the second
            // results screen is the last. Other runs go on, and only autoplay presses past the
            // results.
            if (ShotDir != null && !Tutorial && (g.IsOver || roundsPlayed >= roundsToPlay))
            {
                yield return new WaitForSeconds(0.3f);
                Application.Quit();
                yield break;
            }
            if (Autoplay) hud.ContinueResults();
        }

        public IEnumerator ShopRoutine(GameController gc, Game g)
        {
            yield return new WaitForSeconds(1.6f);
            if (!shopShot)
            {
                shopShot = true;
                yield return Shot("shop");
                // Up to four long hover tips from the live scene, each
                // shown for one still.
                int shown = 0;
                foreach (var tip in UnityEngine.Object.FindObjectsByType<HoverTip>(FindObjectsSortMode.None))
                {
                    // The loop keeps running after four tips but skips the rest. Only active tips
                    // with text of at least 90 characters count.
                    if (string.IsNullOrEmpty(tip.Text) || tip.Text.Length < 90 || !tip.isActiveAndEnabled || shown >= 4) continue;
                    Tooltip.Show(tip.Text, (RectTransform)tip.transform, false);
                    yield return new WaitForSeconds(0.6f);
                    // The post-increment names the files tooltip0 to tooltip3.
                    yield return Shot("tooltip" + shown++);
                }
                Tooltip.Hide();
            }
            // The purchase goes through ShopAction with a delegate that always reports true.
            gc.ShopAction(delegate { ai.Shop(g, false); return true; });
            // A prompt opened by the purchase - shoot and answer it.
            if (ChoicePrompt.IsOpen)
            {
                yield return new WaitForSeconds(0.8f);
                yield return Shot("choice_favourite");
                ChoicePrompt.Answer(6);
            }
            yield return new WaitForSeconds(0.8f);
            yield return Shot("shop_after");
            gc.LeaveShop();
            // Leaving the shop can open a drink prompt, which is answered as a round-time offer.
            if (gc.DrinkPromptOpen) yield return AnswerDrink(gc, g, false);
        }

        // A choice prompt: one still the first time, then the given answer.
        public IEnumerator AnswerChoice(int index)
        {
            yield return new WaitForSeconds(0.9f);
            // The choice still is taken once per run, but the answer is given every time.
            if (drinkShots.Add("choice")) yield return Shot("choice");
            ChoicePrompt.Answer(index);
        }

        // One still of each kind of drink offer, then answers with the
        // first drink that fits the moment.
        public IEnumerator AnswerDrink(GameController gc, Game g, bool show)
        {
            yield return new WaitForSeconds(0.9f);
            // A show offer is "drink_show"; otherwise AwaitingRoundDrink picks "drink_barfly" over
            // "drink_round".
            string name = show ? "drink_show" : g.AwaitingRoundDrink ? "drink_barfly" : "drink_round";
            if (drinkShots.Add(name)) yield return Shot(name);
            // For a round offer the candidates are held drinks whose moment is Round,
            // deduplicated. When the list is empty, FirstOrDefault passes the default value.
            var holds = show ? g.ShowDrinksNow
                : g.S.Drinks.Where(d => d.Moment == DrinkMoment.Round).Distinct().ToList();
            gc.AnswerDrinkPrompt(holds.FirstOrDefault());
        }

        /// <summary>One still of a later screen, taken at most once per run.</summary>
        public IEnumerator ShotLater(string name, float delay)
        {
            // The name is claimed before the delay, so a second call made while waiting is skipped
            // too.
            if (ShotDir == null || !onceShots.Add(name)) yield break;
            yield return new WaitForSeconds(delay);
            yield return Shot(name);
        }

        IEnumerator Shot(string name)
        {
            // Without a directory nothing is captured and the counter is not advanced.
            if (ShotDir == null) yield break;
            ScreenCapture.CaptureScreenshot(Path.Combine(ShotDir, $"{++shots:00}_{name}.png"));
            // CaptureScreenshot writes at the end of the frame, so two frames pass before the
            // caller changes the scene.
            yield return null;
            yield return null;
        }
    }
}
