/*
 * Builds the camera, canvas and every view in code, then drives one run of the card game through
 * the title screen, tutorial, rounds and shop. Awake points static CardView and Keywords hooks at
 * whichever Game is current, and Start fades in to the title, the tutorial or a seeded run
 * depending on the command-line AutoTest. At most one round coroutine runs through Run at a time:
 * TurnLoop walks seats until the player must act, then stops, and button handlers pass CanAct and
 * the tutorial gate, call Game, and hand off to AfterPlayerAction. AfterPlayerAction plays beats,
 * opens a picker, ends the round, returns input or resumes TurnLoop. Shop requests go through
 * ShopAction, which saves and redraws afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LeastCount.View
{
    /// <summary>
    /// Owns the shared state every handler reads: the current Game, whether the player's buttons
    /// are live, the one tracked coroutine and the tutorial script if one is running.
    /// </summary>
    public sealed class GameController : MonoBehaviour
    {
        /// <summary>
        /// AskFavourite shows one button per entry in this order and maps the chosen index straight
        /// back into this array, so the labels and the ranks stay aligned only while both use it.
        /// </summary>
        static readonly Rank[] Ranks = {Rank.A, Rank.Two, Rank.Three, Rank.Four, Rank.Five, Rank.Six, Rank.Seven, Rank.Eight, Rank.Nine, Rank.Ten, Rank.J, Rank.Q, Rank.K};

        /// <summary>
        /// Both pauses are passed through GameSpeed.Time before waiting, so the real delay follows
        /// the speed setting.
        /// </summary>
        const float BotThinkTime = 0.75f;
        const float AfterActionPause = 0.25f;

        TableView table;
        Hud hud;
        PickerOverlay picker;
        PileViewer viewer;
        ShopView shop;
        TitleView title;
        Menus menus;
        RectTransform promptLayer;

        Game game;
        /// <summary>
        /// True only while the human player's turn is waiting on buttons; CanAct and
        /// RefreshControls read it, and the tutorial receives a getter for it.
        /// </summary>
        bool awaitingInput;
        /// <summary>
        /// The coroutine started by Run; keeping it lets the next Run or ShowTitle stop it, so two
        /// turn loops never drive the table together.
        /// </summary>
        Coroutine loop;
        AutoTest autoTest;
        TutorialOverlay tutorialOverlay;
        /// <summary>
        /// Non-null only during the tutorial; TutorialAllows, BuyJoker and OpenPicker change
        /// behaviour while it is set.
        /// </summary>
        TutorialRun tutorial;

        /// <summary>
        /// The hooks are lambdas that read the game field when called, so they follow every new or
        /// loaded run and give null while no game exists.
        /// </summary>
        void Awake()
        {
            Application.targetFrameRate = 120;
            Settings.Apply();
            BugReport.Init();
            // The recorder gets a getter rather than a Game, so it sees each run that replaces the
            // last.
            gameObject.AddComponent<PlayRecorder>().Init(() => game);
            CardView.KickerBecomes = () => game?.KickerBecomes?.Name;
            CardView.LentKeywords = c => game?.LentKeywords(c);
            CardView.DragPreview = c => game?.DragPreview(c);
            Keywords.MiddleNow = () => game?.MiddleNow;
            Keywords.GlutNow = () => game?.GlutNow;
            BuildScene();
            // Null in normal play; each autoTest check below leaves ordinary behaviour untouched
            // when no command-line test was asked for.
            autoTest = AutoTest.FromCommandLine(this);
        }

        void Start()
        {
            // Title is checked before Tutorial, so a test that sets both opens the title screen.
            if (autoTest != null && autoTest.Title) {
                ScreenFade.FromBlack(ShowTitle);
            } else if (autoTest != null && autoTest.Tutorial) {
                ScreenFade.FromBlack(StartTutorial);
            } else if (autoTest != null) {
                ScreenFade.FromBlack(() => StartNew(autoTest.Seed));
            } else {
                ScreenFade.FromBlack(ShowTitle);
            }
        }

        /// <summary>
        /// The scene has no authored objects beyond this controller: the camera, canvas and all
        /// views are built here, and every view lives on the same "Table" rect.
        /// </summary>
        void BuildScene()
        {
            var camGo = new GameObject("Camera") {tag = "MainCamera"};
            var cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Palette.FeltDark;
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 5000f;

            var canvasGo = new GameObject("Canvas");
            var canvas = canvasGo.AddComponent<Canvas>();
            // Screen-space-camera at a 1000 plane distance keeps the UI inside the camera's 1 to
            // 5000 clip range set above.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 1000f;
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Expand keeps the whole 1920x1080 reference area on screen and grows the canvas along
            // whichever axis has spare room.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            canvasGo.AddComponent<GraphicRaycaster>();

            // An EventSystem is added only if none exists, so a second one is never created
            // alongside an existing one.
            if (FindAnyObjectByType<EventSystem>() == null) {
                var es = new GameObject("EventSystem", typeof(EventSystem));
                es.AddComponent<InputSystemUIInputModule>();
            }

            var bg = UI.MakeStretch("Background", canvas.transform).gameObject.AddComponent<Image>();
            bg.color = Palette.FeltDark;
            bg.raycastTarget = false;

            var light = UI.MakeImage("Light", canvas.transform, new Vector2(3400, 1900), new Vector2(0, 20), Palette.FeltLight);
            light.sprite = UI.Radial();

            // The table rect has the reference size, so views placed on it share one 1920x1080
            // coordinate space.
            var tableRect = UI.MakeRect("Table", canvas.transform, new Vector2(1920, 1080), Vector2.zero);
            table = tableRect.gameObject.AddComponent<TableView>();
            table.Init(this, tableRect, cam);

            // ShopView is given the TableView, so the table must be built first.
            shop = tableRect.gameObject.AddComponent<ShopView>();
            shop.Init(this, table, tableRect);
            hud = tableRect.gameObject.AddComponent<Hud>();
            hud.Init(this, tableRect);
            picker = tableRect.gameObject.AddComponent<PickerOverlay>();
            picker.Init(table, tableRect);
            viewer = tableRect.gameObject.AddComponent<PileViewer>();
            viewer.Init(table, tableRect);
            promptLayer = UI.MakeStretch("Prompts", tableRect);
            tutorialOverlay = tableRect.gameObject.AddComponent<TutorialOverlay>();
            tutorialOverlay.Init(tableRect);

            title = tableRect.gameObject.AddComponent<TitleView>();
            // These callbacks run only when a title button is pressed, which is why they can refer
            // to menus even though it is assigned a few lines later.
            title.Init(tableRect, table,
                () => ScreenFade.Run(() => StartNew()),
                () => ScreenFade.Run(ContinueRun),
                seed => ScreenFade.Run(() => StartNew(seed)),
                () => menus.OpenCompendium(),
                () => menus.OpenOptions(),
                ExitGame,
                () => ScreenFade.Run(StartTutorial),
                () => menus.OpenFeedback());
            menus = tableRect.gameObject.AddComponent<Menus>();
            // The first lambda allows saving only when a run exists and the Game reports CanSave;
            // the last hides the game from the menus while the title screen is up.
            menus.Init(tableRect, () => game != null && game.CanSave, QuitToMenu, ExitGame,
                () => title.IsOpen ? null : game);
            Tooltip.Init(tableRect);

            var ver = UI.MakeText("Version", canvas.transform, "v" + GameInfo.DisplayVersion, 16,
                new Color(1, 1, 1, 0.35f), new Vector2(240, 24), new Vector2(0, 0), TextAnchor.LowerRight);
            var verRect = ver.rectTransform;
            // Anchor, pivot and offset pin the version text 12 units in from the right and 8 up
            // from the bottom.
            verRect.pivot = verRect.anchorMin = verRect.anchorMax = new Vector2(1, 0);
            verRect.anchoredPosition = new Vector2(-12, 8);
            ver.raycastTarget = false;
            ScreenFade.Init(canvas.transform);
        }

        void Update()
        {
            // Escape is ignored during AutoTest; the flag tells the menus whether a run is in play
            // behind them rather than the title.
            if (autoTest == null && EscapePressed()) menus.HandleEscape(game != null && !title.IsOpen);
            Tooltip.Tick();
            tutorial?.Update();
            if (tutorial != null) tutorialOverlay.Tick(menus.AnyOpen);
            // Right-click clears the selection only during the player's round with no pending
            // choice, no menu open and at least one card selected.
            if (RightClicked() && game != null && game.S.Phase == Phase.Round
                && game.Pending == null && !menus.AnyOpen && table.SelectedCards().Count > 0)
                table.DeselectAll();
        }

        /// <summary>
        /// The property pattern returns false when no mouse is connected, since Mouse.current is
        /// then null.
        /// </summary>
        static bool RightClicked() => Mouse.current is {rightButton: var b} && b.wasPressedThisFrame;

        static bool EscapePressed() => Keyboard.current is {escapeKey: var k} && k.wasPressedThisFrame;

        /// <summary>
        /// The run is saved before fading, so Continue on the title can pick it up.
        /// </summary>
        void QuitToMenu()
        {
            SaveSystem.Save(game);
            ScreenFade.Run(ShowTitle);
        }

        void ExitGame()
        {
            SaveSystem.Save(game);
            Application.Quit();
        }

        /// <summary>
        /// Stops the previous tracked coroutine before starting the new one; coroutines started
        /// directly with StartCoroutine are not tracked here.
        /// </summary>
        void Run(IEnumerator routine)
        {
            if (loop != null) StopCoroutine(loop);
            loop = StartCoroutine(routine);
        }

        /// <summary>
        /// Resets everything a run left behind: stops the loop, ends any tutorial, restores time
        /// scale and hides table, shop, picker, viewer and HUD before showing the title.
        /// </summary>
        void ShowTitle()
        {
            if (loop != null) StopCoroutine(loop);
            EndTutorial();
            Time.timeScale = 1f;
            game = null;
            awaitingInput = false;
            hud.HideResults();
            table.Clear();
            table.SetVisible(false);
            shop.Hide();
            picker.Close();
            viewer.Close();
            hud.SetVisible(false);
            // Tells the title whether a save exists.
            title.Show(SaveSystem.HasSave);
        }

        /// <summary>
        /// The existing save is deleted first, so starting fresh gives up the saved run; a null
        /// seed is passed to Game.NewRun unchanged.
        /// </summary>
        void StartNew(int? seed = null)
        {
            EndTutorial();
            title.Hide();
            SaveSystem.Delete();
            game = Game.NewRun(seed);
            game.HoldShowForDrink = true;
            game.Paced = true;
            autoTest?.Setup(game);
            hud.SetVisible(true);
            hud.SetGame(game);
            // StartRound must run before BeginRoundView, which lays the table out from the round's
            // state.
            game.StartRound();
            BeginRoundView();
        }

        // ----- Tutorial ------------------------------------------------------

        void StartTutorial()
        {
            title.Hide();
            // The tutorial uses a scripted Game from Tutorial.NewGame rather than Game.NewRun and
            // leaves any save in place.
            game = Tutorial.NewGame();
            game.HoldShowForDrink = true;
            hud.SetVisible(true);
            hud.SetGame(game);
            game.StartRound();
            // The script reads awaitingInput through a getter and can redraw the controls or
            // finish the tutorial through the callbacks passed here.
            tutorial = new TutorialRun(game, this, table, tutorialOverlay,
                () => awaitingInput, RefreshControls, FinishTutorial);
            GameSpeed.Value = 0.7f;
            // The HUD asks the tutorial before allowing its own actions; EndTutorial clears this
            // gate.
            hud.Gate = tutorial.Allows;
            BeginRoundView();
        }

        void EndTutorial()
        {
            // Does nothing outside the tutorial, which lets each entry point call it
            // unconditionally.
            if (tutorial == null) return;
            tutorial.Stop();
            tutorial = null;
            hud.Gate = null;
            // The taster hurried the clock; put the player's own setting back.
            Settings.Apply();
        }

        void FinishTutorial()
        {
            EndTutorial();
            ScreenFade.Run(ShowTitle);
        }

        /// <summary>
        /// Outside the tutorial every action is allowed; inside it, a refused action is reported to
        /// the script so it can react, and the caller stops.
        /// </summary>
        bool TutorialAllows(TutorialAct act, IReadOnlyList<Card> selected, DrawChoice choice = DrawChoice.None)
        {
            if (tutorial == null || tutorial.Allows(act, selected, choice)) return true;
            tutorial.Refused();
            return false;
        }

        void ContinueRun()
        {
            EndTutorial();
            // A null load falls back to a fresh run; a loaded run always reopens through OpenShop,
            // whatever phase it was saved in.
            var resumed = SaveSystem.Load();
            if (resumed == null) {
                StartNew();
                return;
            }
            title.Hide();
            game = resumed;
            game.HoldShowForDrink = true;
            hud.SetVisible(true);
            hud.SetGame(game);
            OpenShop();
        }

        // ----- Rounds --------------------------------------------------------

        void BeginRoundView()
        {
            // Overlays from the shop or last round are closed before the table is rebuilt for the
            // new round.
            shop.Hide();
            picker.Close();
            viewer.Close();
            HpHold.ReleaseAll();
            table.BeginRound(game);
            hud.SetPlayMode(true);
            hud.SetRoundTitle(game);
            hud.SetSortLabel(table);
            hud.Refresh();
            // Input stays off until TurnLoop reaches a player turn that needs buttons.
            awaitingInput = false;
            RefreshControls();
            if (game.CursedThisRound) {
                hud.Blare("Cursed!!", new Color(0.95f, 0.18f, 0.15f), 14f);
                if (autoTest != null) StartCoroutine(autoTest.ShotLater("cursed", 0.35f));
            }
            // Opening delay: 2.5 s when cards were set aside (even if also cursed), otherwise 2 s
            // when cursed, otherwise 1.6 s.
            Run(TurnLoop(game.SetAside.Count > 0 ? 2.5f : game.CursedThisRound ? 2f : 1.6f));
        }

        void OpenShop()
        {
            // EnterShop runs before saving, so the save records the shop phase.
            game.EnterShop();
            SaveSystem.Save(game);
            viewer.Close();
            HpHold.ReleaseAll();   // the table is about to be cleared
            table.Clear();
            table.SetVisible(false);
            hud.SetPlayMode(false);
            hud.Refresh();
            shop.Show(game);
            // During autoplay the shop routine becomes the tracked coroutine.
            if (autoTest is {Autoplay: true}) Run(autoTest.ShopRoutine(this, game));
        }

        public void LeaveShop()
        {
            // Ignored unless a game is in the shop phase with no drink prompt already open.
            if (game == null || game.S.Phase != Phase.Shop || DrinkPrompt.IsOpen) return;
            // Only drinks for the Round moment are offered, and Distinct keeps a drink from
            // appearing twice as DrinkDef equality sees it.
            var choices = game.S.Drinks.Where(d => d.Moment == DrinkMoment.Round).Distinct().ToList();
            // With no such drink, or with the barfly relic, the round starts without a drink;
            // TurnLoop's "Barfly: after the deal" prompt opens only if the Game then sets
            // AwaitingRoundDrink.
            if (choices.Count == 0 || game.HasRelic("relic_barfly")) {
                GoToRound(null);
                return;
            }
            DrinkPrompt.Show(promptLayer, "Before the deal", choices, GoToRound);
        }

        void GoToRound(DrinkDef roundDrink)
        {
            // ScreenFade.Run takes a callback, so the phase is checked again inside it; a second
            // request arriving after the first has left the shop does nothing.
            ScreenFade.Run(() => {
                if (game == null || game.S.Phase != Phase.Shop) return;
                shop.Hide();
                game.LeaveShop(roundDrink);
                BeginRoundView();
            });
        }

        internal bool DrinkPromptOpen => DrinkPrompt.IsOpen;
        internal void AnswerDrinkPrompt(DrinkDef d) => DrinkPrompt.Answer(d);

        /// <summary>A purchase or such-like, then the shop is redrawn from what's now true.</summary>
        public void ShopAction(Func<bool> action)
        {
            // Nothing runs outside the shop; the action's bool result is ignored, and the save and
            // redraw happen whether it succeeded or not.
            if (game == null || game.S.Phase != Phase.Shop) return;
            action();
            SaveSystem.Save(game);
            hud.Refresh();
            shop.Rebuild();
            // The favourite-rank prompt opens after any action that leaves that choice pending,
            // unless a choice prompt is already up.
            if (game.FavouriteChoicePending && !ChoicePrompt.IsOpen) AskFavourite();
        }

        void AskFavourite()
        {
            // All 13 ranks become gold buttons; the 7 and 90f match the layout OpenPicker uses for
            // more than eight options.
            var ranks = Ranks.Select(r => (Card.RankLabel(r), Palette.Gold)).ToList();
            ChoicePrompt.Show(promptLayer, "The Usual",
                "Choose a Rank. Each Card of it you Discard deals 2 damage to every Enemy.",
                ranks, i => { game.ChooseFavourite(Ranks[i]); SaveSystem.Save(game); hud.Refresh(); shop.Rebuild(); }, 7, 90f);
        }

        // ----- Turn loop -----------------------------------------------------

        IEnumerator TurnLoop(float delay)
        {
            // Gives the deal animation time to finish before any seat acts.
            yield return new WaitForSeconds(GameSpeed.Time(delay));

            // A round drink still owed after the deal is asked for here, and the loop waits frame
            // by frame until the Game clears the flag.
            if (game.AwaitingRoundDrink) {
                var choices = game.S.Drinks.Where(d => d.Moment == DrinkMoment.Round).Distinct().ToList();
                DrinkPrompt.Show(promptLayer, "Barfly: after the deal", choices, d => {
                    game.PourRoundDrinkLate(d);
                    table.Sync(game);
                    hud.SetRoundTitle(game);
                    hud.Refresh();
                });
                // Autoplay answers the prompt itself; otherwise the player's pick in DrinkPrompt
                // clears the flag through PourRoundDrinkLate.
                if (autoTest is {Autoplay: true}) yield return autoTest.AnswerDrink(this, game, false);
                while (game.AwaitingRoundDrink) yield return null;
                yield return new WaitForSeconds(GameSpeed.Time(0.6f));
            }

            // Each pass handles the current seat; the loop ends when the phase leaves Round or a
            // Show is waiting.
            while (game.S.Phase == Phase.Round && !game.ShowWaiting) {
                table.SetActiveSeat(game.R.CurrentPlayerIndex);

                if (game.IsPlayerTurn) {
                    // BeginPlayerTurn may queue beats, a pending choice or a turn-start step, each
                    // handled below in that order.
                    game.BeginPlayerTurn();
                    table.Sync(game);
                    hud.Refresh();
                    if (game.AwaitingBeat) yield return Beats();
                    // Beats can end the round or set up a Show, so the loop exits to RoundEnded
                    // instead of giving input.
                    if (game.S.Phase != Phase.Round || game.ShowWaiting) break;
                    // If the beats moved the turn on or a turn-start step is still pending, wait
                    // half a second and re-check the seat.
                    if (!game.IsPlayerTurn || game.TurnStartPending) {
                        yield return new WaitForSeconds(GameSpeed.Time(0.5f));
                        continue;
                    }

                    if (autoTest is {Autoplay: true}) {
                        yield return autoTest.PlayTurn(this, game);
                        continue;
                    }
                    // A choice due at the start of the turn opens the picker and ends this
                    // coroutine; the answer comes back through AfterPickerChoice and
                    // AfterPlayerAction.
                    if (game.Pending != null) {
                        awaitingInput = false;
                        RefreshControls();
                        OpenPicker();
                        yield break;
                    }
                    // The coroutine ends while the player decides; AfterPlayerAction starts a new
                    // TurnLoop once the turn passes.
                    awaitingInput = true;
                    RefreshControls();
                    yield break;
                }

                // Bot seat: the controls are redrawn so they show as unavailable, then the bot
                // acts after a pause.
                RefreshControls();
                yield return new WaitForSeconds(GameSpeed.Time(BotThinkTime));
                // Set before each BotStep; a step can then come back with ReplacePending, which
                // FinishBotStep completes after its own pause so the two halves show separately.
                game.SplitBotReplaces = true;
                var step = game.BotStep();
                table.Sync(game);
                hud.Refresh();
                // A null step or one that called Show ends the loop and goes to RoundEnded.
                if (step == null || step.Show) break;
                table.PopDiscardTop();
                yield return new WaitForSeconds(GameSpeed.Time(AfterActionPause));
                if (step.ReplacePending) {
                    game.FinishBotStep();
                    table.Sync(game);
                    hud.Refresh();
                    table.PopDiscardTop();
                    yield return new WaitForSeconds(GameSpeed.Time(AfterActionPause));
                }
            }

            // Reached only when the loop ends by its condition or a break, never after the player
            // branch's yield break.
            yield return RoundEnded();
        }

        IEnumerator RoundEnded()
        {
            // Input and overlays are shut first so no player action can land while the round is
            // being settled.
            awaitingInput = false;
            picker.Close();
            table.SetActiveSeat(-1);
            hud.SetStatus("");
            RefreshControls();

            // R may be null here, so the null-conditional guards the Show banner.
            if (game.R?.ShowCaller != null) {
                hud.Blare("Show!!");
                yield return new WaitForSeconds(GameSpeed.Time(1.1f));
            }
            if (game.AwaitingShowDrink) {
                var caller = game.R.ShowCaller;
                // Seat 0 is the human player; a null caller reads "Last orders", and any other
                // seat uses that player's name, so caller 2 gives "<name of player 2> called
                // Show".
                string who = caller == null ? "Last orders"
                    : caller == 0 ? "You called Show" : game.S.Players[caller.Value].Name + " called Show";
                // With this relic the prompt also lists each player's total, bot names coloured by
                // BotStyle and the human shown as "You".
                if (game.HasRelic("relic_bartenders_eye")) {
                    who += "  ·  " + string.Join("  ", game.S.Players.Select(p =>
                        $"{(p.IsBot ? "<color=" + BotStyle.Hex(p.Name) + ">" + p.Name + "</color>" : "You")} {game.TotalFor(p)}"));
                }
                yield return new WaitForSeconds(GameSpeed.Time(0.5f));
                // The player's pick pours the drink, which clears AwaitingShowDrink and lets the
                // wait below finish.
                DrinkPrompt.Show(promptLayer, who, game.ShowDrinksNow, d => game.PourShowDrink(d));
                if (autoTest is {Autoplay: true}) yield return autoTest.AnswerDrink(this, game, true);
                while (game.AwaitingShowDrink) yield return null;
                hud.Refresh();
            }

            // All hands are revealed only after any Show drink has been poured.
            table.Sync(game, revealAll: true);
            hud.Refresh();
            yield return new WaitForSeconds(GameSpeed.Time(1.8f));

            if (game.AwaitingSilverTongue) {
                int loss = game.SilverTongueLoss;
                // The offer is capped at the player's money; the text counts 3 HP per dollar: loss
                // 10, cost 5, money 3 gives pay 3, 9 < 10, so "lose 1"; with money 5, 15 ≥ 10, so
                // "lose none".
                int pay = Mathf.Min(game.S.Money, game.SilverTongueCost);
                string text = pay * 3 >= loss
                    ? $"You're about to lose {loss} HP. Pay ${pay} to lose none."
                    : $"You're about to lose {loss} HP. Pay ${pay} to lose {loss - pay * 3}.";
                ChoicePrompt.Show(promptLayer, "Silver Tongue", text,
                    new List<(string, Color)> {($"Pay ${pay}", Palette.Gold), ("Take It", Palette.Red)},
                    i => game.AnswerSilverTongue(i == 0), 4, 240f);
                // Autoplay always answers with option 0, the payment.
                if (autoTest is {Autoplay: true}) yield return autoTest.AnswerChoice(0);
                while (game.AwaitingSilverTongue) yield return null;
                hud.Refresh();
            }

            // A finished run removes its save; otherwise the save lets Continue resume from the
            // shop.
            if (game.IsOver) {
                SaveSystem.Delete();
            } else {
                SaveSystem.Save(game);
            }
            // IsOver is read again when the results are dismissed, choosing between the title and
            // the shop.
            hud.ShowResults(game, () => ScreenFade.Run(() => {
                hud.HideResults();
                if (game.IsOver) {
                    ShowTitle();
                } else {
                    OpenShop();
                }
            }));
            if (autoTest != null) yield return autoTest.OnResults(hud, game);
        }

        // ----- Selection -----------------------------------------------------

        public void OnSelectionChanged() => RefreshControls();

        /// <summary>
        /// The HUD enables buttons from the current selection and whether input is live.
        /// </summary>
        void RefreshControls() => hud.RefreshControls(table.SelectedCards(), awaitingInput);

        public bool HandSettled => table.HandSettled();
        /// <summary>
        /// All four must hold: the player is waiting on buttons, a game exists, it is their turn
        /// and no choice is pending.
        /// </summary>
        bool CanAct => awaitingInput && game != null && game.IsPlayerTurn && game.Pending == null;

        // ----- Player actions ------------------------------------------------

        public void Discard(DrawChoice choice)
        {
            // Order for every action: CanAct, then the tutorial gate, then the Game; a false from
            // the Game leaves the turn as it was and the player can try again.
            if (!CanAct) return;
            var cards = table.SelectedCards();
            if (!TutorialAllows(TutorialAct.Discard, cards, choice)) return;
            if (!game.PlayerDiscard(cards, choice)) return;
            AfterPlayerAction();
        }

        public void UseJoker(DrawChoice choice)
        {
            if (!CanAct) return;
            var cards = table.SelectedCards();
            // A joker is played only with exactly one special card selected.
            if (cards.Count != 1 || !cards[0].IsSpecial) return;
            if (!TutorialAllows(TutorialAct.Joker, cards)) return;
            if (!game.UseJoker(cards[0], choice)) return;
            AfterPlayerAction();
        }

        public void Exchange()
        {
            if (!CanAct) return;
            if (!TutorialAllows(TutorialAct.Exchange, table.SelectedCards())) return;
            // Exchange returns a count; zero means nothing changed, so the turn does not advance.
            if (game.Exchange(table.SelectedCards()) == 0) return;
            AfterPlayerAction();
        }

        public void Show()
        {
            if (!CanAct) return;
            // Show and Pass send a null selection to the tutorial gate, since neither uses
            // selected cards.
            if (!TutorialAllows(TutorialAct.Show, null)) return;
            if (!game.PlayerShow()) return;
            AfterPlayerAction();
        }

        public void MarbleEye()
        {
            // The turn does not advance here: only the table, HUD and controls are redrawn, and
            // input stays live.
            if (!CanAct || !game.MarbleEyeBottom()) return;
            table.Sync(game);
            hud.Refresh();
            RefreshControls();
        }

        public void PickLock()
        {
            // If StartPickLock leaves a choice pending, AfterPlayerAction opens the "Pick Lock"
            // picker.
            if (!CanAct || !game.StartPickLock()) return;
            AfterPlayerAction();
        }

        public void MoveRelic(int from, int to)
        {
            // Allowed in any phase; only in the shop is the run saved and the shop redrawn.
            if (game == null || !game.MoveRelic(from, to)) return;
            if (game.S.Phase == Phase.Shop) {
                SaveSystem.Save(game);    // the shelf's order is part of the run
                shop.Rebuild();
            }
            hud.Refresh();
            RefreshControls();
        }

        public void Pass()
        {
            if (!CanAct) return;
            if (!TutorialAllows(TutorialAct.Pass, null)) return;
            // The turn advances only if the Game accepts the pass.
            if (game.Pass()) AfterPlayerAction();
        }

        public void SortHand(TableView.SortKey key)
        {
            // Sorting touches only the table view, not the Game, so it is allowed at any time.
            table.SortHandBy(key);
            hud.SetSortLabel(table);
        }

        public void OnSortChanged() => hud.SetSortLabel(table);

        // ----- Shop requests -------------------------------------------------

        public void SellRelic(RelicDef r) => ShopAction(() => game.SellRelic(r));
        public void SellDrink(DrinkDef d) => ShopAction(() => game.SellDrink(d));
        public void ClearDebuff(ActiveDebuff d) => ShopAction(() => game.ClearDebuff(d));

        public Menus MenusView => menus;

        public void ViewDeck()
        {
            // Pile viewers stay shut while the picker is open, so two overlays never stack.
            if (game != null && !picker.IsOpen) viewer.ShowDeck(game);
        }

        public void ViewDiscard()
        {
            // The discard pile needs a live round, so it is refused when R is null.
            if (game?.R == null || picker.IsOpen) return;
            viewer.ShowDiscard(game);
        }

        public void ViewJokers()
        {
            if (game != null && !picker.IsOpen) viewer.ShowJokers(game);
        }

        // ----- Joker Shop ----------------------------------------------------

        public void ChooseJokerToRetire(int offerIndex)
        {
            // Needs a game with at least one joker and no prompt or picker already open.
            if (game == null || game.S.JokerPile.Count == 0 || ChoicePrompt.IsOpen || picker.IsOpen) return;
            var byCard = new Dictionary<Card, Joker>();
            int n = 0;
            // Jokers are listed by name; the counter n makes each card id unique even if two
            // jokers share an InstanceId, and the map turns the picked card back into its Joker.
            foreach (var j in game.S.JokerPile.OrderBy(j => j.Name))
                byCard[Card.ForJoker($"retire_{j.InstanceId}_{n++}", j, j.Def.Value)] = j;
            // Movable and PlaceAll persist between openings, for example a tutorial restriction
            // from OpenPicker, so they are reset before reuse.
            picker.Movable = null;
            picker.PlaceAll = false;
            // Only the first card in the pile is retired, and only if one was placed; "Keep Them
            // All" closes without spending.
            picker.Open("Retire", $"${game.DeckChangePrice}: the Joker you choose leaves your pile for good",
                "Your Joker Pile", byCard.Keys.ToList(),
                new PileSpec {Name = "Retire", Capacity = 1, IsDiscard = true, Plain = true, Tint = Palette.Red},
                null, (pick, _) => { if (pick.Count > 0) ShopAction(() => game.BuyRetire(offerIndex, byCard[pick[0]])); },
                "Retire", null, "Keep Them All", () => { },
                "Drag Cards into the piles  ·  click a Card to send it to a pile or back");
        }

        public void BuyJoker(int tableIndex, int wareIndex)
        {
            // Same guards as retiring, plus a shop must exist; out-of-range indexes give null and
            // the request is dropped.
            if (game?.Shop == null || ChoicePrompt.IsOpen || picker.IsOpen) return;
            // This local shadows the table field, so the preview card below uses this.table.
            var table = game.Shop.Tables.ElementAtOrDefault(tableIndex);
            var w = table?.Wares.ElementAtOrDefault(wareIndex);
            if (w == null || game.WhyNotBuy(table, w) != null) return;

            // Nowhere to move one out, so there's nothing to ask.
            if (tutorial != null || game.WhyNotReplace(table, w) != null) {
                ShopAction(() => game.BuyWare(tableIndex, wareIndex));
                return;
            }

            var price = game.PriceOf(table, w);
            // With money 6 and 2 HP the label reads "$6 + 2 HP"; with no HP cost only the dollars
            // show, and Replace adds Game.JokerReplaceFee to the money.
            string sum(int fee) => price.Hp > 0 ? $"${price.Money + fee} + {price.Hp} HP" : $"${price.Money + fee}";
            ChoicePrompt.Show(promptLayer, w.Name, "",
                new List<(string, Color)> {
                    ("Add  " + sum(0), Palette.Gold),
                    ("Replace  " + sum(Game.JokerReplaceFee), Palette.Gold),
                    ("Cancel", new Color(0.5f, 0.5f, 0.5f))},
                i => { if (i == 0) ShopAction(() => game.BuyWare(tableIndex, wareIndex));
                       else if (i == 1) ChooseJokerToReplace(tableIndex, wareIndex); },
                4, 230f, contentHeight: 198f, content: area => {
                    // A preview card built on a fresh Joker with full uses; it is only shown,
                    // cannot be dragged, and its click does nothing.
                    var card = CardView.Create(Card.ForJoker($"buy_{tableIndex}_{wareIndex}",
                        new Joker {InstanceId = "buy", Def = w.Joker, UsesLeft = w.Joker.Uses},
                        w.Joker.Value), this.table, area);
                    card.TargetPos = Vector2.zero;
                    card.TargetScale = 1f;
                    card.SnapScale(1f);
                    card.IdleAmount = 0.5f;
                    card.Draggable = false;
                    card.Clicked = _ => { };
                    card.SetInteractive(true);
                });
        }

        void ChooseJokerToReplace(int tableIndex, int wareIndex)
        {
            // The prompt answer arrives later, so the ware is looked up and checked again before
            // the picker opens.
            var table = game.Shop?.Tables.ElementAtOrDefault(tableIndex);
            var w = table?.Wares.ElementAtOrDefault(wareIndex);
            if (w == null || game.WhyNotReplace(table, w) != null) return;

            var byCard = new Dictionary<Card, Joker>();
            int n = 0;
            foreach (var j in game.S.JokerPile.OrderBy(j => j.Name))
                byCard[Card.ForJoker($"replace_{j.InstanceId}_{n++}", j, j.Def.Value)] = j;
            var price = game.PriceOf(table, w);
            // Same price text as BuyJoker's Replace button, fee included.
            string cost = price.Hp > 0 ? $"${price.Money + Game.JokerReplaceFee} + {price.Hp} HP" : $"${price.Money + Game.JokerReplaceFee}";
            picker.Movable = null;
            picker.PlaceAll = false;
            // The incoming joker is passed to the picker so the player sees what takes the
            // replaced joker's place.
            var incoming = Card.ForJoker($"incoming_{tableIndex}_{wareIndex}",
                new Joker {InstanceId = "incoming", Def = w.Joker, UsesLeft = w.Joker.Uses}, w.Joker.Value);
            picker.Open("Replace", $"{cost}: {w.Name} takes the place of the Joker you drag down",
                "Your Joker Pile", byCard.Keys.ToList(),
                new PileSpec {Name = "Replaced", Capacity = 1, IsDiscard = true, Plain = true, Tint = Palette.Red},
                null, (pick, _) => { if (pick.Count > 0) ShopAction(() => game.BuyWare(tableIndex, wareIndex, byCard[pick[0]])); },
                "Replace", null, "Cancel", () => { },
                "Drag Cards into the piles  ·  click a Card to send it to a pile or back",
                null, incoming, "Incoming");
        }

        /// <summary>
        /// Central dispatch after any player action or picker answer; the branches are checked in
        /// this order and the first match returns.
        /// </summary>
        void AfterPlayerAction()
        {
            // The selection is cleared before the sync so cards that just left the hand are not
            // still marked selected.
            table.SetSelected(Enumerable.Empty<Card>());
            table.Sync(game);
            table.PopDiscardTop();   // land the card first, then let the turn change
            hud.Refresh();

            if (game.AwaitingBeat) {
                awaitingInput = false;
                RefreshControls();
                // Beats play out first, then this method runs again so the later branches see the
                // state the beats left.
                Run(BeatsThen(AfterPlayerAction));
                return;
            }

            // A choice triggered by the action opens the picker with buttons off; its answer
            // returns here through AfterPickerChoice.
            if (game.Pending != null) {
                awaitingInput = false;
                RefreshControls();
                OpenPicker();
                return;
            }

            // A phase change or a waiting Show ends the round immediately rather than passing the
            // turn.
            if (game.S.Phase != Phase.Round || game.ShowWaiting) {
                awaitingInput = false;
                Run(RoundEnded());
                return;
            }

            // Still the player's turn with no turn-start step pending: buttons come back and no
            // coroutine runs.
            if (game.IsPlayerTurn && !game.TurnStartPending) {
                awaitingInput = true;
                RefreshControls();
                return;
            }

            awaitingInput = false;
            RefreshControls();
            // Otherwise the turn has moved on, and TurnLoop resumes after a short pause to show
            // the next seats.
            Run(TurnLoop(AfterActionPause));
        }

        /// <summary>Run through what happened, one beat at a time.</summary>
        IEnumerator Beats()
        {
            // Each beat is drawn and held for BeatSeconds before the Game moves on; the game null
            // check stops the loop if the run is cleared meanwhile.
            while (game != null && game.AwaitingBeat) {
                table.Sync(game);
                table.PopDiscardTop();
                hud.Refresh();
                yield return new WaitForSeconds(GameSpeed.Time(game.BeatSeconds));
                game.ResumeBeat();
            }
            // A final sync shows the state after the last beat.
            table.Sync(game);
            hud.Refresh();
        }

        IEnumerator BeatsThen(System.Action then)
        {
            yield return Beats();
            then();
        }

        // ----- Choices ---------------------------------------------------------

        void OpenPicker()
        {
            // Outside the tutorial PickOnlyNow is not read and Movable is null; inside it, the
            // script's value is used.
            picker.Movable = tutorial?.PickOnlyNow;
            picker.PlaceAll = false;
            switch (game.Pending) {
                // Each case opens one kind of prompt, and its callback resolves the choice in the
                // Game and then goes through AfterPickerChoice.
                case TenderChoice t:
                    picker.Open("Settle Up", "Drag a Card onto the Discard pile. You lose $ equal to its Value ÷ 4.",
                        "Your Hand", t.Cards, new PileSpec {Name = "Discard Pile", Capacity = 1, IsDiscard = true, UnderTop = game.R.TopDiscard},
                        null, (discard, _) => { game.ResolveTender(discard[0]); AfterPickerChoice(); }, "Discard",
                        c => c.Value / 4 > 0 ? $"−${c.Value / 4}" : "free",
                        hintText: "Drag Cards into the piles  ·  click a Card to send it to a pile or back");
                    break;

                case MimicChoice mi:
                    // Two single-card piles: the card in Change takes the rank of the card in
                    // Into.
                    picker.Open("Impersonator", "Drag a Card into Change, and the Card whose Rank it takes into Into",
                        "Your Hand", mi.Cards, new PileSpec {Name = "Change", Capacity = 1, IsDiscard = true, Plain = true, Tint = new Color(0.45f, 0.9f, 1f)},
                        new PileSpec {Name = "Into", Capacity = 1, Plain = true, Tint = Palette.Gold},
                        (change, into) => { game.ResolveMimic(change[0], into[0]); AfterPickerChoice(); }, "Mimic",
                        hintText: "Drag Cards into the piles  ·  click a Card to send it to a pile or back");
                    break;

                case WhittleChoice w:
                    picker.Open("Whittle", "Drag a Card in: it's worth 1 less this Round",
                        "Your Hand", w.Cards, new PileSpec {Name = "Whittle", Capacity = 1, IsDiscard = true, Plain = true, Tint = new Color(0.45f, 0.9f, 1f)}, null,
                        (pick, _) => { game.ResolveWhittle(pick[0]); AfterPickerChoice(); }, "Whittle",
                        hintText: "Drag Cards into the piles  ·  click a Card to send it to a pile or back");
                    break;

                case SwapChoice s:
                    picker.Open("Switcheroo", "Drag a Card in to trade it for a random Card from a random Enemy",
                        "Your Hand", s.Cards, new PileSpec {Name = "Trade Away", Capacity = 1, IsDiscard = true, Plain = true, Tint = Palette.Orange}, null,
                        (give, _) => { game.ResolveSwap(give[0]); AfterPickerChoice(); }, "Swap",
                        hintText: "Drag Cards into the piles  ·  click a Card to send it to a pile or back");
                    break;

                case PickChoice p when p.Options != null:
                    // The first option "Use" and any other option are blue, and options starting
                    // "Raise" are gold.
                    var options = p.Options.Select((o, i) => (o, i == 0 && o == "Use" ? Palette.Blue
                        : o.StartsWith("Raise") ? Palette.Gold : Palette.Blue)).ToList();
                    ChoicePrompt.Show(promptLayer, p.Title, p.Note ?? "", options,
                        i => { game.ResolveOption(i); AfterPickerChoice(); },
                        options.Count > 8 ? 7 : Mathf.Min(4, options.Count),
                        options.Count > 8 ? 90f : options.Count > 4 ? 170f : 200f);
                    break;

                case PickChoice p:
                    var first = Spec(p, p.ZoneA, p.CountA, p.KindA, first: true);
                    var second = Spec(p, p.ZoneB, p.CountB, p.KindB, first: false);
                    // If the first zone is the deck, it takes the second pile's place and the second zone goes unused.
                    bool aIsDraw = p.KindA == PickZoneKind.DrawTop;
                    // PlaceAll comes from the choice here, after the reset above.
                    picker.PlaceAll = p.PlaceAll;
                    // Revealed cards are shown locked in a draw-pile spec with nothing to drag;
                    // with 20 cards in the draw pile and 3 revealed, UnderCount is 17.
                    if (p.Reveal != null && p.Reveal.Count > 0) {
                        picker.Open(p.Title, Instruction(p), "", new List<Card>(), null,
                            new PileSpec {Name = "Top Of The Draw Pile", Capacity = p.Reveal.Count,
                                UnderCount = Mathf.Max(0, game.R.DrawPile.Count - p.Reveal.Count), Locked = p.Reveal},
                            (_, __) => { game.ResolvePick(new List<Card>(), new List<Card>()); AfterPickerChoice(); },
                            p.ConfirmText, null, p.SkipText, p.SkipText != null ? () => { game.ResolvePick(null, null); AfterPickerChoice(); } : null,
                            "");
                        break;
                    }
                    picker.Open(p.Title, Instruction(p), p.SourceText, p.Cards,
                        aIsDraw ? null : first, aIsDraw ? first : second,
                        (a, b) => {
                            // When the first zone is the deck, its cards arrive in the picker's
                            // second pile, so b is passed as the Game's first list.
                            if (aIsDraw) game.ResolvePick(b, new List<Card>());
                            else game.ResolvePick(a, b);
                            AfterPickerChoice();
                        }, p.ConfirmText, null, p.SkipText,
                        p.SkipText != null ? () => { game.ResolvePick(null, null); AfterPickerChoice(); } : null,
                        p.Cards.Count == 0 ? "" : "Drag Cards into the piles  ·  click a Card to send it to a pile or back",
                        p.Art);
                    break;
            }
        }

        PileSpec Spec(PickChoice p, string name, int count, PickZoneKind kind, bool first)
        {
            // A zone with no name or a zero or negative count gives no pile, so the picker shows
            // one pile or none.
            if (name == null || count <= 0) return null;
            // Only the first zone counts as a discard, and not when it is the draw top; each zone
            // carries its own minimum, and only the first a start.
            var spec = new PileSpec {Name = name, Capacity = count, IsDiscard = first && kind != PickZoneKind.DrawTop,
                Min = first ? p.MinA : p.MinB};
            if (first) spec.Start = p.StartA;
            // Plain zones are tinted cyan first and gold second; discard zones show the current
            // top discard beneath; any other kind shows the draw-pile count beneath.
            if (kind == PickZoneKind.Plain) {
                spec.Plain = true;
                spec.Tint = first ? new Color(0.45f, 0.9f, 1f) : Palette.Gold;
            } else if (kind == PickZoneKind.Discard) {
                spec.UnderTop = game.R.TopDiscard;
            } else {
                spec.UnderCount = game.R.DrawPile.Count;
                if (first) spec.Tint = Palette.Blue;
            }
            return spec;
        }

        static string Instruction(PickChoice p)
        {
            // A Note from the choice wins; otherwise the text is looked up by exact title, and
            // unknown titles get an empty instruction.
            if (p.Note != null) return p.Note;
            return p.Title switch {
                "Half Price" => "Drag a Card in: it's worth half this Round, rounded down",
                "Scry" => "Set the order: the top Card is Drawn next, then the one under it",
                "Eavesdrop" => "Keep 1 on the Discard pile; the rest go on top of the Draw pile",
                "Napkin Notes" => $"Put {p.CountA} {(p.CountA == 1 ? "card" : "cards")} from your Hand on top of the Draw pile",
                "Powder Room" => "Drag a Card in: it becomes a Ghost",
                "Eighty-Six" => "Every Card of this Rank, in every Hand, is Discarded",
                "Mix and Mingle" => $"Discard {p.CountA} {(p.CountA == 1 ? "card" : "cards")}, then Draw as many",
                "Bus the Table" => "Every Card of this Suit leaves your Hand",
                "First Pick" => "Choose the Joker that goes on top of your pile",
                "Pick Lock" => "This Card's Rank becomes the Gate Rank",
                "Second Helping" => "The left Card eats the right one and adds its Value to its own",
                "Red Wine Stain" => "Your middle Cards are tied: choose the one that becomes Negative",
                "Cut Glass" => "Your middle Cards are tied: choose the one worth 2 less",
                "Loose Cannon" => "Drag a Card in: it counts as every Rank",
                "Gold Plate" => "Drag a Card in: it earns $5 if it's in your Hand when the Round Ends",
                "Manifest" => "Choose a Card to put on top of the Draw pile",
                _ => ""
            };
        }

        void AfterPickerChoice()
        {
            // Every picker and choice answer ends here, so it goes through the same dispatch as
            // the action buttons; AfterPlayerAction then sets awaitingInput again in each of its
            // branches.
            awaitingInput = true;
            AfterPlayerAction();
        }

        // ----- Test support --------------------------------------------------

        internal Game CurrentGame => game;
        internal TutorialRun TutorialScript => tutorial;
        internal TableView Table => table;
        internal Hud HudView => hud;
        internal PickerOverlay Picker => picker;
        internal PileViewer Viewer => viewer;
        internal ShopView ShopScreen => shop;

        /// <summary>
        /// Used after an automated action to tidy up as if a player had acted: the picker closes
        /// and the view and controls are redrawn.
        /// </summary>
        internal void AfterAutoAction()
        {
            picker.Close();
            // The choice prompt is left open when the pending choice is a PickChoice with options,
            // since that prompt is the one showing it.
            if (ChoicePrompt.IsOpen && game.Pending is not PickChoice {Options: not null}) ChoicePrompt.Close();
            table.Sync(game);
            table.PopDiscardTop();
            hud.Refresh();
            RefreshControls();
        }

        internal void OpenPickerForTest() => OpenPicker();
    }
}
