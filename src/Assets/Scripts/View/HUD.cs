/*
 * Builds the heads-up display over the card table and keeps it in step with the current Game. Init
 * creates every widget once, and SetGame binds a game and clears every cached signature. Refresh
 * and the per-frame Update then read that game and rebuild a row (drinks, pressures, curses,
 * relics, joker ring) only when a signature string of what the row shows has changed. Buttons
 * forward to the GameController, and RefreshControls turns them on or off from the selected cards,
 * the round's discard options and an optional tutorial Gate. ShowResults fills a modal recap and
 * runs a coroutine that reveals it beat by beat, releasing each player's held health as its damage
 * appears; a click on the dim backdrop jumps to the finished state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LeastCount.Core;

namespace LeastCount.View {
    /// <summary>
    /// Init must run before SetGame, Refresh or Update, because Update reads the blare and toast
    /// objects and Refresh writes into widgets that only Init creates.
    /// </summary>
    public sealed class Hud : MonoBehaviour {
        /// <summary>
        /// Pixel width of the full health bar; Refresh passes hp/max and this width to the bar.
        /// </summary>
        const float HpBarWidth = 360f;
        /// <summary>
        /// Most log rows kept on screen; PumpLog destroys the oldest rows once the count passes
        /// this.
        /// </summary>
        const int LogMax = 200;
        /// <summary>
        /// Vertical pixels added after each log line's own height when PumpLog stacks the lines.
        /// </summary>
        const float LogGap = 1f;
        GameController controller;
        Game game;
        GameObject playUi, layerGo;
        /// <summary>
        /// One MixedText per displayed log line, oldest first, matching the tail of game.Log up to
        /// lastLogged.
        /// </summary>
        readonly List<MixedText> logRows = new List<MixedText>();
        /// <summary>
        /// True while the log view sits at its bottom; PumpLog scrolls new lines into view only
        /// then. The scroll listener in Init updates it and SetGame resets it to true.
        /// </summary>
        bool logPinned = true;
        Image playerRing;
        Image playerPanel;
        Text cardsText, roundText, roundDrinkText, hpText, totalText, statusText, toastText;
        ScrollRect logScroll;
        RectTransform logContent;
        Image info;
        Image nextCurseHover;
        /// <summary>
        /// Set after Refresh first fills the five fixed ledger values and never cleared, so from
        /// then on those five stay unchanged for as long as the phase is Results.
        /// </summary>
        bool ledgerShown;
        /// <summary>
        /// Ledger panel size; its pivot is at the top, so extra height extends downward.
        /// </summary>
        const float LedgerWidth = 380f, LedgerHeight = 232f;
        /// <summary>
        /// Size of the log viewport; the log content is never shorter than this, and each line is
        /// laid out 6 pixels narrower than its width.
        /// </summary>
        static readonly Vector2 LogBox = new Vector2(376f, 170f);
        Image hpFill;
        RectTransform chipRow;
        /// <summary>
        /// Last curse id list RebuildChips drew; an equal string returns early. SetGame nulls it to
        /// force the next rebuild.
        /// </summary>
        string chipSignature;
        ButtonView drawBtn, takeBtn, matchBtn, jokerBtn, exchangeBtn, showBtn, sortBtn, suitBtn, marbleBtn, lockBtn;
        /// <summary>
        /// The newest LogLine already turned into a row; PumpLog resumes just after it by searching
        /// the log for it.
        /// </summary>
        LogLine lastLogged;
        RectTransform toast;
        /// <summary>
        /// Player panel position during a round; the sort buttons are placed relative to it, and
        /// SetPlayMode swaps between this and PlayerPanelLounge.
        /// </summary>
        static readonly Vector2 PlayerPanelRound = new Vector2(0f, -236f);
        public static readonly Vector2 PlayerPanelLounge = new Vector2(430f, 130f);   // in the lounge's gutter below the Exchange card
        /// <summary>
        /// Ledger positions for a round and for the lounge, swapped by SetPlayMode along with the
        /// player panel.
        /// </summary>
        static readonly Vector2 LedgerRound = new Vector2(-755f, 535f), LedgerLounge = new Vector2(-430f, 205f);
        static readonly Vector2 RelicPanelPos = new Vector2(-715f, -470f);
        static readonly Color SortIdle = new Color(0.3f, 0.32f, 0.36f), SortActive = new Color(0.42f, 0.38f, 0.56f);
        /// <summary>
        /// Scale spring and seconds remaining for the toast; Toast sets both and Update steps them.
        /// </summary>
        Spring toastScale;
        float toastTime;
        RectTransform blare;
        Text blareText;
        Spring blareScale;
        /// <summary>
        /// Seconds left on the current blare; Blare starts it at 1.5 and Update hides the blare at
        /// zero.
        /// </summary>
        float blareTime;
        GameObject results;
        Text resultsTitle;
        RectTransform resultsBody;
        ButtonView resultsBtn;
        static readonly Color BlareGold = new Color(1f, 0.8f, 0.3f);
        static readonly Vector2 BlarePos = new Vector2(0f, 30f);

        /// <summary>
        /// Handles one results row needs for the reveal. Row, Tag and Damage are CanvasGroups that
        /// start at alpha 0; Frame and Tag exist only for the player who called Show; PlayerId is
        /// the index of the line's player in g.S.Players and is passed to ReleaseHp.
        /// </summary>
        sealed class ResultRow {
            public CanvasGroup Row, Tag, Damage;
            public Image Bg, Frame;
            public bool Lowest, Caller;
            public int PlayerId;
        }
        /// <summary>
        /// Optional tutorial check, given the act, the selected cards and the draw choice. When
        /// set, RefreshControls disables every button for which it returns false, after the normal
        /// rules have run.
        /// </summary>
        public Func<TutorialAct, IReadOnlyList<Card>, DrawChoice, bool> Gate;
        /// <summary>
        /// Six value texts in the same order as the labels built in Init: Turn, Purse, Show Limit,
        /// Hand Size, Joker Tempo, Next Curse.
        /// </summary>
        readonly Text[] ledgerValues = new Text[6];
        /// <summary>
        /// Callback handed to ShowResults; the results button invokes it if it is not null.
        /// </summary>
        Action onResultsContinue;
        /// <summary>
        /// Relic armed by a first right-click in the Lounge; a second right-click on the same relic
        /// before sellArmedUntil sells it.
        /// </summary>
        RelicDef sellArmed;
        float sellArmedUntil;
        Text relicTitle;
        RectTransform relicGrid;
        string relicSignature;
        /// <summary>
        /// The hover wobble of each drawn relic, keyed by relic id, so pulses read in Update can
        /// kick the matching bubble. Cleared and refilled on each rebuild.
        /// </summary>
        readonly Dictionary<string, HoverWobble> relicWobbles = new Dictionary<string, HoverWobble>();
        RectTransform drinkRow;
        const float DrinkRowWidth = 350f;
        string drinkSignature;
        /// <summary>
        /// Index of the Drink armed for sale, or -1 when none is armed; drinkSellUntil holds its
        /// deadline.
        /// </summary>
        int drinkSellArmed = -1;
        RectTransform pressureRow;
        string pressureSignature;
        float drinkSellUntil;
        Text jokerTitle, jokerCount;
        RectTransform jokerStack, ringRoot;
        HoverWobble jokerWobble;
        /// <summary>
        /// RebuildRelics makes a fresh list on every rebuild and hands it to each RelicDrag in that
        /// row, so drags from an earlier row keep the list they were built with.
        /// </summary>
        List<RelicDrag> relicRow = new List<RelicDrag>();
        /// <summary>
        /// Animated joker-ring fill measured in sectors, from 0 to the Joker interval, eased toward
        /// the target fill in RefreshJokerPile.
        /// </summary>
        float ringShown;
        /// <summary>
        /// Set once the ring has emptied after a Joker arrived on the player's turn; cleared on any
        /// frame where no Joker has just arrived.
        /// </summary>
        bool ringResetDone;
        Spring ringPop;
        /// <summary>
        /// Running phase of the sine pulse used when the next Joker is one turn away.
        /// </summary>
        float jokerPulse;
        /// <summary>
        /// RingSize is the ring's side in pixels. RingGap is the angle in degrees between ring
        /// sectors in RingSector, and other code also reuses it as a 10-pixel offset.
        /// </summary>
        const float RingSize = 58, RingGap = 10f;
        /// <summary>
        /// The gold fill sectors, one per turn of the interval; sector i fills as the animated
        /// value passes from i to i+1.
        /// </summary>
        readonly List<Image> ringFill = new List<Image>();
        /// <summary>
        /// Interval the ring sectors were built for, or -1 when none are built; any difference from
        /// the current value makes RefreshJokerPile rebuild the ring.
        /// </summary>
        int ringBuiltFor = -1;

        /// <summary>
        /// Update scales this shake down as blareTime runs out.
        /// </summary>
        float blareShake;    // set per shot by the caller of Blare
        /// <summary>
        /// Curse chip wobbles keyed by debuff definition id, rebuilt with the chips.
        /// </summary>
        readonly Dictionary<string, HoverWobble> curseWobbles = new Dictionary<string, HoverWobble>();
        WindowFx resultsFx;
        /// <summary>
        /// The running reveal coroutine, or null once it ends or is stopped.
        /// </summary>
        Coroutine resultsAnim;
        /// <summary>
        /// When true, Wait and Appear leave their loops at once; set by SkipResultsAnimation and
        /// cleared by ShowResults.
        /// </summary>
        bool resultsSkip;
        /// <summary>
        /// The row and income lists of the latest ShowResults, kept so SkipResultsAnimation can set
        /// them to their final look.
        /// </summary>
        List<ResultRow> shownRows;
        List<CanvasGroup> shownIncome;

        /// <summary>
        /// Anchors a graphic to its parent's top-centre, so a negative y in anchoredPosition
        /// measures down from the parent's top edge, as the ledger rows rely on.
        /// </summary>
        static void TopAnchor(Graphic t) { t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 1f); }
        /// <summary>
        /// Builds every widget once, in this order: ledger, player panel, play controls, log,
        /// toast, blare, relics and drinks, joker pile, results. Later siblings render above
        /// earlier ones in Unity UI, so the results window, built last, covers the rest.
        /// </summary>
        public void Init(GameController controller, RectTransform root) {
            this.controller = controller;
            RectTransform layer = UI.MakeStretch("HUD", root);
            this.layerGo = layer.gameObject;

            // The ledger panel, which holds six label and value rows.
            info = UI.MakeImage("Info", layer, new Vector2(LedgerWidth, LedgerHeight), LedgerRound, new Color(0.07f, 0.07f, 0.08f, 0.85f), 16);
            info.rectTransform.pivot = new Vector2(0.5f, 1f);   // grows down so the top edge stays put
            UiAnchors.Tag(info, "ledger");
            UI.Dress(info, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.6f), false, 16, true);
            TopAnchor(UI.MakeText("Title", info.transform, "Ledger", 26, Palette.Gold, new Vector2(360f, 32f), new Vector2(0, -24), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold));
            // This label order fixes the ledgerValues indices that Refresh writes to.
            string[] rowLabels = { "Turn", "Purse", "Show Limit", "Hand Size", "Joker Tempo", "Next Curse" };
            for (int i = 0; i < rowLabels.Length; i++) {
                // Rows are 27 pixels apart from -60: row 0 at -60 and row 5, Next Curse, at -60 -
                // 5*27 = -195, the height of nextCurseHover below.
                float y = -60 - i * 27;
                var lab = UI.MakeText("L" + i, info.transform, rowLabels[i], 19, new Color(0.97f, 0.91f, 0.78f, 0.7f), new Vector2(330, 26), new Vector2(0, y), anchor: TextAnchor.MiddleLeft);
                TopAnchor(lab);
                UiAnchors.Tag(lab, UiAnchors.LedgerRow(i));
                // Label and value share a size and position; left and right alignment split them
                // to the two ends of the row.
                ledgerValues[i] = UI.MakeText("V" + i, info.transform, "", 19, Color.white, new Vector2(330, 26), new Vector2(0, y), anchor: TextAnchor.MiddleRight);
                TopAnchor(ledgerValues[i]);
            }
            // A transparent hit area over the Next Curse row that carries its tooltip; Refresh
            // makes it hit-testable only while a next curse exists.
            nextCurseHover = UI.MakeImage("NextCurseHover", info.transform, new Vector2(350, 27), new Vector2(0, -195), new Color(0, 0, 0, 0));
            TopAnchor(nextCurseHover);

            // ---- YOU -----------------------------------------------------------
            // The ring shines behind the panel only while it is the player's turn.
            playerRing = UI.MakeImage("YouRing", layer, new Vector2(394, 98), PlayerPanelRound, new Color(1f, 0.8f, 0.3f, 0), 16, raycast: false);
            // The ring is the parent of the panel and of the pressure row, so moving it in
            // SetPlayMode moves all three together.
            UiAnchors.Tag(playerRing, "you");

            // The frame is the dark rounded rect inside the ring.
            playerPanel = UI.MakeImage("You", playerRing.transform, new Vector2(382, 86), Vector2.zero,
                new Color(0.07f, 0.07f, 0.08f, 0.85f), 12);
            UI.Dress(playerPanel, new Color(1f, 1f, 1f, 0.25f), false, 12, true);
            UI.MakeText("Name", playerPanel.transform, "You", 24, Palette.Gold, new Vector2(360, 28), new Vector2(0, 25), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // The health bar; Refresh sets its fill from hp/max.
            hpFill = UI.MakeBar("Hp", playerPanel.transform, new Vector2(HpBarWidth, 22), new Vector2(0, -2), Palette.HpGood);
            // The health label sits at the same spot as the bar, over it, with an outline.
            hpText = UI.MakeText("HpText", playerPanel.transform, "", 17, Color.white, new Vector2(360, 22), new Vector2(0, -2), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            cardsText = UI.MakeText("Cards", playerPanel.transform, "", 16, new Color(1f, 1f, 1f, 0.8f), new Vector2(360, 20), new Vector2(0, -27), anchor: TextAnchor.MiddleCenter);
            UI.AddOutline(hpText, new Color(0f, 0, 0, 0.85f), 1.5f);
            // Everything parented under playUi is shown or hidden together by SetPlayMode; the
            // ledger, player panel, log, toast, blare, relics, joker pile and results hang off the
            // layer and stay visible.
            playUi = UI.MakeStretch("PlayUI", layer).gameObject;
            Transform table = playUi.transform;
            Image counter = UI.MakeImage("Total", table, new Vector2(180, 124), new Vector2(-600, -300), new Color(0.07f, 0.07f, 0.08f, 0.82f), 16);
            UI.Dress(counter, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.45f), false, 16, true);
            UiAnchors.Tag(counter, "total");
            UI.MakeText("Label", counter.transform, "Your Total", 17, new Color(1f, 1f, 1f, 0.7f), new Vector2(170, 24), new Vector2(0, 36), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            totalText = UI.MakeText("Value", counter.transform, "", 56, Color.white, new Vector2(170, 70), new Vector2(0, -12), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);

            // The two sort buttons sit 300 pixels right of the round panel position, 25 pixels
            // above and below its centre line.
            sortBtn = ButtonView.Create(table, "Sort by Rank", new Vector2(170, 44), PlayerPanelRound + new Vector2(300, 25), SortIdle, () => controller.SortHand(TableView.SortKey.Rank), 19);
            suitBtn = ButtonView.Create(table, "Sort by Suit", new Vector2(170, 44), PlayerPanelRound + new Vector2(300, -25), SortIdle, () => controller.SortHand(TableView.SortKey.Suit), 19);

            // The six action buttons stack 57 pixels apart, from y -170 down to -455.
            Vector2 actionSize = new Vector2(214f, 50f);
            // This label and action are only defaults; RefreshControls rewrites both on every
            // call.
            drawBtn = ButtonView.Create(table, "Discard → Draw", actionSize, new Vector2(572, -170), Palette.Red, () => controller.Discard(DrawChoice.DrawPile), 19);
            takeBtn = ButtonView.Create(table, "Discard → Take", actionSize, new Vector2(572, -227), Palette.Orange, () => controller.Discard(DrawChoice.DiscardPile), 19);
            matchBtn = ButtonView.Create(table, "Match", actionSize, new Vector2(572, -284), Palette.Gold, () => controller.Discard(DrawChoice.None), 19);
            jokerBtn = ButtonView.Create(table, "Use Joker", actionSize, new Vector2(572, -341), Palette.Purple, () => controller.UseJoker(DrawChoice.None), 19);
            // The Exchange button uses the Exchange palette colour darkened to 75 percent.
            exchangeBtn = ButtonView.Create(table, "Exchange Gate Card", actionSize, new Vector2(572, -398), Palette.Exchange * new Color(0.75f, 0.75f, 0.75f), controller.Exchange, 19);
            showBtn = ButtonView.Create(table, "Call Show", actionSize, new Vector2(572, -455), Palette.Green, controller.Show, 19);
            UiAnchors.Tag(drawBtn, "btn.draw"); UiAnchors.Tag(takeBtn, "btn.take");
            UiAnchors.Tag(matchBtn, "btn.match"); UiAnchors.Tag(jokerBtn, "btn.joker");
            UiAnchors.Tag(exchangeBtn, "btn.exchange"); UiAnchors.Tag(showBtn, "btn.show");

            // The two relic-only buttons sit left of the draw pile; RefreshControls shows each
            // only in a round with its relic worn.
            marbleBtn = ButtonView.Create(table, "To Bottom", new Vector2(150, 44),
                TableView.DrawPos + new Vector2(-195, 0), new Color(0.55f, 0.45f, 0.75f),
                () => controller.MarbleEye(), 18);
            lockBtn = ButtonView.Create(table, "Pick Lock", new Vector2(150, 44),
                TableView.DrawPos + new Vector2(-195, -56), new Color(0.45f, 0.7f, 0.8f),
                () => controller.PickLock(), 18);

            roundText = UI.MakeText("Round", table, "", 46, Color.white, new Vector2(600, 60), new Vector2(0, 212), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            UiAnchors.Tag(roundText, "round.title");
            // The pivot on its left edge makes it grow rightward from the x that SetRoundTitle
            // computes from the title's width.
            roundDrinkText = UI.MakeText("RoundDrink", table, "", 28, Color.white, new Vector2(300, 40), new Vector2(0, 208), anchor: TextAnchor.MiddleLeft, style: FontStyle.Bold);
            roundDrinkText.rectTransform.pivot = new Vector2(0f, 0.5f);
            UiAnchors.Tag(roundDrinkText, "round.drink");
            UI.AddOutline(roundDrinkText, new Color(0f, 0, 0, 0.75f), 2f);
            // Hidden until SetRoundTitle finds a round Drink.
            roundDrinkText.gameObject.SetActive(false);
            // Container for curse chips; RebuildChips centres up to eight chips per row in it.
            chipRow = UI.MakeRect("Curses", table, new Vector2(1000f, 30), new Vector2(0, 170));
            UiAnchors.Tag(chipRow, "round.curses");
            UI.AddOutline(roundText, new Color(0f, 0f, 0f, 0.75f), 2f);
            // Status line below the table, cleared by RefreshControls whenever the player can act.
            statusText = UI.MakeText("Status", table, "", 25, Color.white, new Vector2(1000, 34), new Vector2(0, -160), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            UI.AddShadow(statusText, new Color(0f, 0, 0, 0.5f), new Vector2(0f, -2f));

            // ---- the log -------------------------------------------------------
            // A clipped view with a real ScrollRect. The wheel scrolls, the bar drags,
            // and the content is one column of MixedText lines.
            Image logFrame = UI.MakeImage("Log", layer, new Vector2(420f, 190f), new Vector2(735, 425), new Color(0.07f, 0.07f, 0.08f, 0.82f), 16);
            // The log frame; its ScrollRect uses the clipped View as viewport and Lines as
            // content.
            UI.Dress(logFrame, new Color(1f, 1f, 1f, 0.2f), false, 16, true);
            UiAnchors.Tag(logFrame, "log");
            // The view is transparent but hit-testable, so wheel and drag input over its empty
            // parts still reaches the ScrollRect; the RectMask2D clips lines outside it.
            RectTransform view = UI.MakeImage("View", logFrame.transform, LogBox, new Vector2(-2f, 0), new Color(0f, 0f, 0f, 0f), 0, raycast: true).rectTransform;
            view.gameObject.AddComponent<RectMask2D>();

            // Lines is anchored and pivoted at the top; PumpLog sets its height and places each
            // line in it.
            logContent = UI.MakeRect("Lines", view, new Vector2(LogBox.x, LogBox.y), Vector2.zero);
            logContent.pivot = new Vector2(0.5f, 1f); logContent.anchorMin = logContent.anchorMax = new Vector2(0.5f, 1f);

            logScroll = logFrame.gameObject.AddComponent<ScrollRect>();
            logScroll.viewport = view; logScroll.content = logContent;
            // Vertical only, and Clamped so the content cannot be dragged past its ends.
            logScroll.horizontal = false; logScroll.movementType = ScrollRect.MovementType.Clamped;
            logScroll.scrollSensitivity = 24f;

            // A thin track 5 pixels wide at the frame's right side, made into a bottom-to-top
            // scrollbar.
            Image track = UI.MakeImage("Bar", logFrame.transform, new Vector2(5, LogBox.y), new Vector2(192, 0), new Color(1, 1, 1, 0.06f), 2, raycast: true);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            Image grip = UI.MakeImage("Handle", UI.MakeStretch("Area", track.transform), Vector2.zero, Vector2.zero, new Color(1, 1, 1, 0.35f), 2, raycast: true);
            // Zero offsets make the handle fill its stretched area; the Scrollbar then sizes and
            // moves it.
            grip.rectTransform.offsetMin = grip.rectTransform.offsetMax = Vector2.zero;
            bar.handleRect = grip.rectTransform; bar.targetGraphic = grip;
            logScroll.verticalScrollbar = bar;
            // AutoHide hides the bar whenever the content fits inside the view.
            logScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // A normalized position of 0 is the bottom; the 0.01 tolerance keeps tiny drift from
            // unpinning the log.
            logScroll.onValueChanged.AddListener(_ => {
                // Scrolled away from the bottom means the player is reading: that unpins.
                logPinned = logScroll.verticalNormalizedPosition <= 0.01f;
            });
            // ---- toast ---------------------------------------------------------
            // One for the whole run.
            toast = UI.MakeRect("Toast", layer, new Vector2(1200, 100), new Vector2(0, 185));
            // Toast starts hidden; Toast shows it and Update hides it when its time runs out.
            toastText = UI.MakeText("Text", toast, "", 64, Palette.Gold, new Vector2(1200, 100), Vector2.zero, anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            UI.AddOutline(toastText, new Color(0f, 0, 0, 0.7f), 3f);
            toast.gameObject.SetActive(false);

            // ---- the blare -----------------------------------------------------
            // The shot across the table, above the play field and above the toast.
            blare = UI.MakeRect("Blare", layer, new Vector2(1400, 240), BlarePos);
            // The blare text is the largest on the HUD, 150 points, and starts hidden.
            blareText = UI.MakeText("Text", blare, "", 150, BlareGold,
                new Vector2(1400, 240), Vector2.zero, anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            UI.AddOutline(blareText, new Color(0.3f, 0.02f, 0.02f, 0.95f), 5f);
            UI.AddShadow(blareText, new Color(0, 0, 0, 0.6f), new Vector2(0, -9));
            // With raycasting off the blare never swallows clicks meant for widgets under it.
            blareText.raycastTarget = false;
            blare.gameObject.SetActive(false);

            // These three build the relic and drink strip, the joker pile and ring, and the hidden
            // results window.
            BuildRelicSlots(layer);
            BuildJokerPile(layer);
            BuildResults(layer);
            gameObject.SetActive(true);
        }

        // The relics worn for the whole run, each with its tooltip.
        void BuildRelicSlots(Transform layer) {
            // Relic panel at the bottom left; RebuildRelics fills relicGrid and relicTitle.
            Image panel = UI.MakeImage("Relics", layer, new Vector2(450, 120), RelicPanelPos, new Color(0.07f, 0.07f, 0.08f, 0.82f));
            UiAnchors.Tag(panel, "relics");
            UI.Dress(panel, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.45f), false, 16, true);
            relicTitle = UI.MakeText("Title", panel.transform, "", 16, Palette.Gold,
                new Vector2(430, 22), new Vector2(0, 42), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // Relic tiles are placed around this grid's centre.
            relicGrid = UI.MakeRect("Grid", panel.transform, new Vector2(440, 80), new Vector2(0, -12));

            // The Drinks sit in a strip just above the relics.
            Image strip = UI.MakeImage("Drinks", layer, new Vector2(450, 46), RelicPanelPos + new Vector2(0, 92), new Color(0.07f, 0.07f, 0.08f, 0.82f), 12);
            // The drink strip sits 92 pixels above the relic panel, matching its width.
            UiAnchors.Tag(strip, "drinks");
            UI.Dress(strip, new Color(0.96f, 0.68f, 0.32f, 0.4f), false, 12, true);
            UI.MakeText("Title", strip.transform, "Drinks", 15, new Color(0.96f, 0.68f, 0.32f), new Vector2(60, 40), new Vector2(-180, 0), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // The row is offset 35 pixels right to clear the Drinks title at x -180.
            drinkRow = UI.MakeRect("Row", strip.transform, new Vector2(DrinkRowWidth, 40), new Vector2(35, 0));
        }

        /// <summary>
        /// Rebuilds the drink strip only when the capacity, the worn Drink ids or the armed index
        /// change; an unchanged signature returns at once. It runs from Refresh, from a right-click
        /// that arms a sale, and from Update once an armed sale expires.
        /// </summary>
        void RebuildDrinks() {
            GameState s = game.S; int cap = game.DrinkCapacity;
            // An armed sale is dropped when its three seconds have passed or its index no longer
            // names a worn Drink, for example after the Drink was sold.
            if (drinkSellArmed >= 0 && (UnityEngine.Time.time > drinkSellUntil ||
                drinkSellArmed >= s.Drinks.Count)) drinkSellArmed = -1;
            // The armed index is part of the signature, so arming or disarming a Drink redraws the
            // strip to swap its name for its price and back.
            string sig = cap + ":" + String.Join(",", s.Drinks.Select(d => d.Id)) + "|" + drinkSellArmed;
            if (sig == drinkSignature) return;
            drinkSignature = sig;
            foreach (Transform child in drinkRow) Destroy(child.gameObject);
            // One entry per worn Drink and then the EMPTY chairs up to the cap, so the
            // count reads without having to COUNT anything.
            float slot = Mathf.Min(110f, (DrinkRowWidth - 6f * (cap - 1)) / cap);
            // slot is the cell width: for cap 4, (350 - 6*3)/4 = 83; for cap 3 the formula gives
            // 112.7, capped to 110. The loop runs to the larger of cap and the Drink count, so
            // worn Drinks past the cap are still drawn.
            for (int i = 0; i < Mathf.Max(cap, s.Drinks.Count); i++) {
                // Cells are centred on the cap: with cap 3 and slot 110 they land at -116, 0 and
                // 116, and any Drink past the cap continues to the right of that set.
                Vector2 at = new Vector2((i - (cap - 1) / 2f) * (slot + 6f), 0);
                if (i >= s.Drinks.Count) {
                    Image hole = UI.MakeImage("Empty", drinkRow, new Vector2(slot, 30), at, new Color(1f, 1f, 1f, 0.05f), 8);
                    UI.Dress(hole, new Color(1f, 1f, 1f, 0.12f), false, 8, true);
                    continue;
                }
                DrinkDef d = s.Drinks[i];
                Color rim = DrinkPrompt.ColorFor(d);
                // The cell fill is the Drink's colour at 30 percent brightness, with the full
                // colour as its rim.
                Image cell = UI.MakeImage("Drink", drinkRow, new Vector2(slot, 30), at, new Color(rim.r * 0.3f, rim.g * 0.3f, rim.b * 0.3f, 0.95f), 8);
                UiAnchors.Tag(cell, UiAnchors.Drink(i));
                UI.Dress(cell, rim, false, 8, true);
                bool armed = i == drinkSellArmed;
                // An armed cell shows "Sell $" and the sell value in the low-health colour instead
                // of the Drink's name.
                var lt = UI.MakeText("T", cell.transform, armed ? "Sell $" + Game.SellValue(d) : d.Name, 13,
                    armed ? Palette.HpLow : rim, new Vector2(slot - 4, 28), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                lt.horizontalOverflow = HorizontalWrapMode.Wrap;
                HoverTip.Attach(cell, "<b>" + d.Name + "</b>  <size=13><color=#aaaaaa>" +
                    (d.Moment == DrinkMoment.Round ? "Round Drink" : "Show Drink") + "</color></size>\n" +
                    d.Description + "\n<size=13><color=#aaaaaa>Right-click in the Lounge to sell (no refund)</color></size>");
                // slot2 copies i on each pass: a for loop's variable is one variable shared by
                // every closure, so capturing i itself would give every cell the loop's final
                // value.
                int slot2 = i; cell.raycastTarget = true;   // before ClickArea, which reads it while it Awakes
                cell.gameObject.AddComponent<ClickArea>().OnRightClick = () => RightClickDrink(slot2);
                HoverWobble.Add(cell, 1f);
            }
        }

        // The pressures and traps the player can work around, above the panel.
        void RebuildPressures() {
            // Created once, as a child of the player ring 69 pixels above its centre, so it
            // follows the panel between round and lounge positions.
            if (pressureRow == null) {
                pressureRow = UI.MakeRect("Pressures", playerRing.transform, new Vector2(394, 30), new Vector2(0, 69));
                UiAnchors.Tag(pressureRow, "pressures");
            }
            var coming = game.ActivePressures.ToList();
            var next = game.NextPressure;
            // Traps only show while a round is being played.
            var armed = game.S.Phase == Phase.Round ? game.Traps.ToList() : new List<Trap>();
            // Traps are listed only in the Round phase. The signature holds the round number, the
            // count of active pressures and the trap names; any change there clears the row and
            // rebuilds it.
            string sig = game.S.Round + ":" + coming.Count + ":" + String.Join(",", armed.Select(t => t.Name));
            if (sig == pressureSignature) return;
            pressureSignature = sig;
            foreach (Transform child in pressureRow) Destroy(child.gameObject);

            // Pressures and Traps pool into rows of three.
            var items = new List<(string text, string tip, int kind)>();   // 0 coming, 1 Next, 2 armed
            // Each pressure and the Next one carry a tooltip with their starting round; a trap's
            // tooltip shows its Joker's description when Content finds that Joker, and the card
            // under it when Under is set.
            foreach (var p in coming) items.Add((p.Name, "<b>" + p.Name + "</b>  <size=13><color=#aaaaaa>From Round " + p.Round+ "</color></size>\n" + p.Description, 0));
            if (next != null) items.Add((next.Name, "<b>" + next.Name + "</b>  <size=13><color=#aaaaaa>From Round " + next.Round + "</color></size>\n" + next.Description, 1));
            foreach (Trap t in armed) { var jo = Content.FindJoker(t.JokerId);
                items.Add((t.Name, "<b>Trap: " + t.Name + "</b>\n" + (jo != null ? jo.Description : null) + (t.Under != null ? "\n<color=#aaaaaa>Under it: your " + t.Under + "</color>" : ""), 2)); }

            // per is items per row, from 1 to 3, so the width divides by at least 1. Two items
            // give (394 - 6)/2 = 194, capped to 170; three give (394 - 12)/3 = 127.3.
            int per = Mathf.Min(3, Mathf.Max(1, items.Count));
            float tickerW = Mathf.Min(170f, (394 - 6 * (per - 1)) / per);
            for (int idx = 0; idx < items.Count; idx++) {
                var (text, tip, kind) = items[idx];
                // soon is true for coming pressures and traps and false for the Next one, which is
                // drawn dim, with a faint rim and without a wobble.
                bool soon = kind != 1;
                // Rows stack upward, 34 pixels apart, and each row is centred on its own count:
                // with four items, row 0 holds three at columns -1, 0 and 1, and row 1 holds one
                // centred at y 34.
                int row = idx/3, inRow = Mathf.Min(3, items.Count - row*3), col = idx % 3;
                Vector2 at = new Vector2((col - (inRow - 1) / 2f) * (tickerW + 6f), row * 34f);
                Color rim = kind == 2 ? new Color(0.78f, 0.6f, 1f) : new Color(0.95f, 0.72f, 0.35f);
                Color fill = kind == 2 ? new Color(0.17f, 0.09f, 0.27f, 0.95f) : soon ? new Color(0.28f, 0.18f, 0.06f, 0.95f) : new Color(0.1f, 0.09f, 0.08f, 0.8f);
                Image cell = UI.MakeImage(kind == 2 ? "Trap" : "Pressure", pressureRow, new Vector2(tickerW, 30), at, fill, 7);
                UI.Dress(cell, soon ? rim : new Color(1f, 1f, 1f, 0.2f), false, 7, true);
                var tr = UI.MakeText("T", cell.transform, text, 16, soon ? rim : new Color(1f, 1f, 1f, 0.45f), new Vector2(tickerW - 6, 28),
                    anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                tr.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Best fit shrinks a long name down to 9 points so it stays inside the 30-pixel
                // cell.
                tr.verticalOverflow = VerticalWrapMode.Truncate; tr.resizeTextForBestFit = true; tr.resizeTextMinSize = 9; tr.resizeTextMaxSize = tr.fontSize;
                HoverTip.Attach(cell, tip);
                if (soon) HoverWobble.Add(cell, 1f);
            }
        }

        /// <summary>
        /// Runs from Refresh and every Update, so the signature keeps it cheap. It covers every
        /// input to the row's text and look: relic ids, the armed relic, whether selling is
        /// possible, every bot ever knocked out, the Pendulum count, the favourite rank, Nest Egg
        /// wins and the trump suit.
        /// </summary>
        void RebuildRelics() {
            GameState s = game.S;
            // An armed relic is dropped when its three seconds pass or it is no longer worn.
            if (sellArmed != null && (UnityEngine.Time.time > sellArmedUntil || !s.Relics.Contains(sellArmed))) sellArmed = null;
            bool canSell = s.Phase == Phase.Shop;
            string sig = String.Join(",", s.Relics.Select(r => r.Id)) + "|" + sellArmed?.Id + "|" + canSell + "|" +
                         String.Join(",", s.ToppledEver.OrderBy(x => x)) + "|" + PendulumShown() + "|" +
                         s.FavouriteRank + s.NestEggWins + game.TrumpSuit;   // the row's text is part of WHAT it shows
            if (sig == relicSignature) return;
            relicSignature = sig;
            foreach (Transform child in relicGrid) Destroy(child.gameObject);
            relicWobbles.Clear();
            // A fresh list, not a cleared one, so RelicDrags from the destroyed row keep their
            // own.
            relicRow = new List<RelicDrag>();
            int maxSlots = game.RelicSlots;
            relicTitle.text = "Relics  " + s.Relics.Count + "/" + maxSlots;

            // A LOCKED slot, drawn, whenever there's room: the player has to be able to
            // see the sixth one EXISTS and what unlocks it.
            bool locked = maxSlots < 6;
            // At least six tiles are drawn. With six, size = min(86, 430/6) = 71.7, so tiles are
            // 65.7 by 66 and centred at offsets from -179 to 179; a seventh relic shrinks size to
            // 61.4.
            int n = Mathf.Max(6, s.Relics.Count);
            float size = Mathf.Min(86f, 430f / n);
            Vector2 tile = new Vector2(size - 6f, 66f);
            for (int i = 0; i < n; i++) {
                var at = new Vector2((i - (n - 1) / 2f) * size, 0);
                // Only the last tile becomes the locked slot, and only when it is empty and fewer
                // than six slots are open: with five slots and three relics, tiles 3 and 4 are
                // empty and tile 5 is locked.
                if (i >= s.Relics.Count && locked && i == n - 1) { LockedSlot(tile, at); continue; }
                if (i >= s.Relics.Count) {
                    Image empty = UI.MakeImage("Empty", relicGrid, tile, at, new Color(1f, 1f, 1f, 0.05f), 10);
                    UI.Dress(empty, new Color(1f, 1f, 1f, 0.15f), false, 10, true);
                    continue;
                }
                var r = s.Relics[i];
                bool armed = r == sellArmed;
                Color tint = armed ? Palette.HpLow : Palette.ForRarity(r.Rarity);
                // A relic with art gets a transparent cell and no rim; one without art gets a
                // half-bright rarity fill and a rim.
                bool art = RelicArt.For(r.Id) != null;
                Image cell = UI.MakeImage("Relic", relicGrid, tile, at,
                    art ? new Color(0f, 0f, 0f, 0f) : tint * new Color(0.5f, 0.5f, 0.5f), 10);
                UiAnchors.Tag(cell, UiAnchors.Relic(i));
                if (!art) UI.Dress(cell, tint, false, 10, true);
                Image pic = RelicArt.Add(cell.transform, r.Id, new Vector2(tile.y + 4f, tile.y + 4f));
                if (pic != null && armed) pic.color = new Color(1f, 1f, 1f, 0.3f);   // we're about to SELL it; keep it readable but recede it
                // Words cover an unart'd relic; an armed one ALWAYS says "Sell $n", because
                // that IS its state and a bare portrait would hide it.
                if (pic == null || armed) {
                    // The text gets an outline only when it is drawn over a portrait; an armed
                    // relic's price text is 16 points, a name is 13.
                    Text t = UI.MakeText("T", cell.transform, armed ? "Sell $" + Game.SellValue(r) : r.Name,
                                         armed ? 16 : 13, Color.white, tile - new Vector2(6, 4),
                                         anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                    if (pic != null) UI.AddOutline(t, new Color(0f, 0f, 0f, 0.9f), 1.5f);
                }
                // The charge lives ON the bubble, top-right, because the player's eye is
                // on the relic at that moment.
                string charge = ""; int pend = r.Id == "relic_pendulum" ? PendulumShown() : -1;
                // pend is the Pendulum's count, or -1 for any other relic or outside a round. At 4
                // of 4 the badge and tooltip turn gold.
                if (pend >= 0) {
                    bool primed = pend == 4;
                    Image badge = UI.MakeImage("Count", cell.transform, new Vector2(40, 22), new Vector2(tile.x / 2f - 16, -tile.y / 2f + RingGap),
                                               new Color(0.05f, 0.05f, 0.07f, 0.95f), 8);
                    UI.Dress(badge, primed ? Palette.Gold : new Color(1f, 1f, 1f, 0.4f), false, 8, true);
                    // The badge and its text do not take raycasts, so hovering them still reaches
                    // the cell's tooltip and click handler.
                    badge.raycastTarget = false; UI.MakeText("T", badge.transform, pend + "/4", 14, primed ? Palette.Gold : Color.white, new Vector2(40, 22), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold).raycastTarget = false;
                    charge = primed ? "\n<color=#ffd27f>This Turn Ends with an extra Turn</color>" : "\n<color=#ffd27f>Turn " + pend + " of 4 toward the extra Turn</color>";
                }
                // The live status line from RelicStatus goes after the charge text in the tooltip.
                charge += RelicStatus(r, i);
                // A dead Copycat is DIM: it does nothing this Round.
                if (r.Id == "relic_copycat" && game.CopycatTarget(i) == null) { cell.color = new Color(cell.color.r, cell.color.g, cell.color.b, cell.color.a * 0.5f); if (pic != null) pic.color = new Color(1, 1, 1, 0.4f); }
                // Each RelicDrag gets its index, home position and the shared row list; dragging
                // is allowed only while game.CanReorderRelics holds, and a drop is passed to
                // controller.MoveRelic.
                var drag = cell.gameObject.AddComponent<RelicDrag>();
                drag.Index = i; drag.Place(at); drag.Row = relicRow;
                relicRow.Add(drag);
                drag.CanDrag = () => game != null && game.CanReorderRelics;
                drag.OnMove = controller.MoveRelic;
                HoverTip.Attach(cell, "<b>" + r.Name + "</b>  <size=13><color=#aaaaaa>" +
                    Content.RarityName(r.Rarity) + "</color></size>\n" + r.Description + charge +
                    "\n<size=13><color=#aaaaaa>Right-click in the Lounge to sell (no refund)</color></size>");
                // r is declared inside the loop, so each right-click closure keeps its own relic.
                cell.gameObject.AddComponent<ClickArea>().OnRightClick = () => RightClickRelic(r);
                // If two worn relics share an id, only the later one's wobble stays in the
                // dictionary.
                relicWobbles[r.Id] = HoverWobble.Add(cell, 1f);
            }
        }

        // The dynamic half of a worn relic's tooltip, or "": what it is charged
        // against RIGHT NOW. Rebuilt on every relic refresh.
        string RelicStatus(RelicDef r, int index) {
            // The Copycat's line names the relic game.CopycatTarget finds for this slot index, or
            // asks for one to the right when it finds none.
            if (r.Id == "relic_copycat") {
                RelicDef t = game.CopycatTarget(index);
                return Line(t == null ? "Copying nothing: put a relic it can copy to its right" : "Copying " + t.Name);
            }
            // The favourite relic's line appears only once a favourite rank exists.
            if (r.Id == "relic_favourite") return game.S.FavouriteRank.HasValue
                ? Line("The Usual: " + Card.RankLabel(game.S.FavouriteRank.Value) + "s") : "";
            if (r.Id == "relic_nest_egg") return Line(game.S.NestEggWins + " of 3 Shows won");
            // The trumps line appears only when a trump suit is set and the phase is Round.
            if (r.Id == "relic_trumps") return game.TrumpSuit.HasValue && game.S.Phase == Phase.Round
                ? Line("Trumps this Round: " + game.TrumpSuit.Value) : "";
            return "";
        }
        /// <summary>
        /// Wraps a status line in the gold tooltip colour on a new line.
        /// </summary>
        static string Line(string t) => "\n<color=#ffd27f>" + t + "</color>";

        /// <summary>
        /// -1 unless the phase is Round, game.R exists and the Pendulum is worn; callers treat -1
        /// as no badge, and the relic signature includes it so each change in the count redraws the
        /// row.
        /// </summary>
        int PendulumShown() =>
            game != null && game.S.Phase == Phase.Round && game.R != null && game.HasRelic("relic_pendulum")
            ? game.PendulumProgress : -1;

        // The sixth slot, locked: it opens once every Enemy has been knocked out.
        void LockedSlot(Vector2 size, Vector2 pos) {
            // The locked tile shows "+1" and one coloured mark per bot, bright once that bot is in
            // ToppledEver and faint otherwise.
            Image slot = UI.MakeImage("Locked", relicGrid, size, pos, new Color(0f, 0f, 0f, 0.35f), 10);
            UiAnchors.Tag(slot, "relic.locked");
            UI.Dress(slot, new Color(1f, 1f, 1f, 0.12f), false, 10, true);
            UI.MakeText("Plus", slot.transform, "+1", 20, new Color(1f, 1f, 1f, 0.35f), new Vector2(size.x, 26), new Vector2(0, RingGap), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            List<Player> bots = game.S.Players.Where(p => p.IsBot).ToList();
            string tip = "<b>Sixth Slot</b>\nKnock out every Enemy once:";
            for (int i = 0; i < bots.Count; i++) {
                bool done = game.S.ToppledEver.Contains(bots[i].Id);
                Color c = BotStyle.Color(bots[i].Name);
                // Marks are 13 pixels apart around -1.5 steps, so four bots sit at -19.5, -6.5,
                // 6.5 and 19.5.
                UI.MakeImage("Mark", slot.transform, new Vector2(9, 9), new Vector2((i - 1.5f) * 13f, -16), done ? c : new Color(c.r, c.g, c.b, 0.18f), 4);
                // Each bot gets a tooltip line in its own colour with a check or a dash.
                tip += "\n<color=" + BotStyle.Hex(bots[i].Name) + ">" + bots[i].Name + "</color>  " + (done ? "✓" : "–");
            }
            HoverTip.Attach(slot, tip);
        }

        // Selling takes two right-clicks within three seconds, and only in the Lounge.
        void RightClickDrink(int index) {
            // A stale index, left from a row drawn before a Drink was removed, is ignored.
            if (game == null || index >= game.S.Drinks.Count) return;
            if (game.S.Phase != Phase.Shop) { Toast("Sell Drinks in the Lounge", Palette.HpLow); return; }
            // A second right-click on the same armed Drink before its deadline sells it; the armed
            // index is cleared first.
            if (drinkSellArmed == index && UnityEngine.Time.time <= drinkSellUntil) {
                drinkSellArmed = -1;
                controller.SellDrink(game.S.Drinks[index]);
                return;
            }
            // Any other click arms this index for three seconds and redraws the strip: armed at
            // t=10, a click at 12.5 sells, and a click at 13.2 only arms it again.
            drinkSellArmed = index; drinkSellUntil = UnityEngine.Time.time + 3f;
            RebuildDrinks();
        }

        /// <summary>
        /// The same two-click sale as for Drinks, but compared by RelicDef reference.
        /// </summary>
        void RightClickRelic(RelicDef r) {
            if (game == null) return;
            if (game.S.Phase != Phase.Shop) { Toast("Sell relics in the Lounge", Palette.HpLow); return; }
            if (sellArmed == r && UnityEngine.Time.time <= sellArmedUntil) {
                sellArmed = null;
                controller.SellRelic(r);
                return;
            }
            sellArmed = r; sellArmedUntil = UnityEngine.Time.time + 3f;
            RebuildRelics();
        }

        /// <summary>
        /// Resets position, colour and shake, moves the blare above its siblings and starts its
        /// scale at 2.4; Update springs it back to 1 over 1.5 seconds.
        /// </summary>
        public void Blare(string text, Color? color = null, float shake = 0f) {
            blareText.text = text;
            blareText.color = color ?? BlareGold;
            blareShake = shake;
            blare.anchoredPosition = BlarePos;
            blare.gameObject.SetActive(true); blare.SetAsLastSibling();
            blareScale.Value = 2.4f; blareScale.Velocity = 0f; blareTime = 1.5f;
        }

        // One line, front and center, with a pop-in.
        public void Toast(string text, Color color) {
            // The toast pops from scale 0.4 toward 1 and fades over its last 0.35 of 1.5 seconds.
            toastText.text = text; toastText.color = color;
            toast.gameObject.SetActive(true);
            toastScale.Value = 0.4f; toastScale.Velocity = 0f; toastTime = 1.5f;
        }

        /// <summary>
        /// True from ShowResults until the window is hidden.
        /// </summary>
        public bool ResultsOpen => results.activeSelf;

        // The transition into a new round hides the previous round's recap, so it never
        // stacks a second window under the one the player has not dismissed.
        public void HideResults() { if (results.activeSelf) resultsFx.HideNow(); }
        /// <summary>
        /// Goes through resultsBtn.Press rather than calling onResultsContinue directly.
        /// </summary>
        public void ContinueResults() => resultsBtn.Press();

        // Any tap on the results shows the finished summary at once.
        public void SkipResultsAnimation() {
            // resultsSkip is set before the early return, so a reveal that had not started yet
            // also ends at once; nothing else is done when no reveal is running or no rows exist.
            resultsSkip = true;
            if (resultsAnim == null || shownRows == null) return;
            // After stopping the coroutine, every row is set to the look RevealResults would end
            // on.
            StopCoroutine(resultsAnim); resultsAnim = null;
            foreach (ResultRow row in shownRows) {
                row.Row.alpha = 1f; row.Row.transform.localScale = Vector3.one;
                row.Damage.alpha = 1f; row.Damage.transform.localScale = Vector3.one;
                if (row.Caller) {
                    if (row.Frame != null) row.Frame.color = new Color(0.62f, 0.85f, 1f, 1f);
                    row.Bg.color = new Color(0.62f, 0.85f, 1f, 0.14f);
                    if (row.Tag != null) { row.Tag.alpha = 1f; row.Tag.transform.localScale = Vector3.one; }
                }
                // Lowest is applied after Caller, so a row that is both ends gold, as it does in
                // the reveal, where the gold comes in the later damage pass.
                if (row.Lowest) row.Bg.color = new Color(1f, 0.8f, 0.3f, 0.2f);
            }
            foreach (CanvasGroup c in shownIncome) { c.alpha = 1f; c.transform.localScale = Vector3.one; }
            // The button appears and every held health value is released at once.
            resultsBtn.Visible = true; ReleaseHp(-1);
        }

        // Lets the held health of one player (or all, for -1) move to its new value.
        void ReleaseHp(int player) {
            // After releasing, the table's health and this HUD are refreshed so bars and labels
            // show the new values.
            if (player < 0) HpHold.ReleaseAll(); else HpHold.Release(player);
            controller?.Table?.RefreshHp();
            Refresh();
        }
        /// <summary>
        /// Adds a CanvasGroup at alpha 0 so Appear can fade the component in later.
        /// </summary>
        static CanvasGroup Hidden(Component c) { CanvasGroup g = c.gameObject.AddComponent<CanvasGroup>(); g.alpha = 0f; return g; }
        /// <summary>
        /// Clears the body and lays out its content from y 245 downward, each block subtracting its
        /// own height from y. It then shows the window, above its siblings, with the button hidden,
        /// and starts the reveal.
        /// </summary>
        public void ShowResults(Game g, Action onContinue) {
            onResultsContinue = onContinue;
            foreach (Transform child in resultsBody) Destroy(child.gameObject);
            // With no summary a bare one carrying only the round number is used, so the title
            // still reads "Round n".
            RoundSummary sum = g.Summary ?? new RoundSummary { RoundNumber = g.S.Round };
            bool over = g.IsOver;
            // The title is "Run Over" on GameOver, "You Survived!" on Victory and the round number
            // otherwise.
            resultsTitle.text = g.S.Phase == Phase.GameOver ? "Run Over"
                : g.S.Phase == Phase.Victory ? "You Survived!" : "Round " + sum.RoundNumber;
            resultsTitle.color = g.S.Phase == Phase.GameOver ? Palette.HpLow : Palette.Gold;

            float y = 245;
            if (sum.EndReason != null) {
                UI.MakeText("Reason", resultsBody, sum.EndReason, 24, new Color(1f, 0.6f, 0.55f),
                            new Vector2(680, 34), new Vector2(0, y), anchor: TextAnchor.MiddleCenter);
                y -= 44;
            }
            // The consequence of the win just scored, announced here.
            if (g.ShowDrink != null) {
                // Text longer than 62 characters gets a two-line box 10 pixels lower and uses 62
                // pixels of height instead of 40.
                Color dc = DrinkPrompt.ColorFor(g.ShowDrink);
                bool two = g.ShowDrink.Name.Length + g.ShowDrink.Description.Length > 62;
                UI.MakeText("Drink", resultsBody, "<b>" + g.ShowDrink.Name + "</b>  <color=#cccccc>" +
                    g.ShowDrink.Description + "</color>", 19, dc, new Vector2(680, two ? 52 : 30),
                    new Vector2(0, two ? y - 10 : y), anchor: TextAnchor.MiddleCenter).horizontalOverflow = HorizontalWrapMode.Wrap;
                y -= two ? 62 : 40;
            }
            var rowAnim = new List<ResultRow>();
            foreach (var line in sum.Lines) {
                // Bot names are wrapped in their own colour; the player's name stays plain.
                string name = line.Player.IsBot ? "<color=" + BotStyle.Hex(line.Player.Name) + ">" + line.Player.Name + "</color>" : line.Player.Name;
                Image row = UI.MakeImage("Row", resultsBody, new Vector2(680, 54), new Vector2(0, y), new Color(1, 1, 1, 0.05f), 10);
                UiAnchors.Tag(row, UiAnchors.ResultRow(line.Player.Id));
                var ro = new ResultRow { Bg = row, Lowest = line.Lowest, Caller = line.CalledShow,
                                         Row = Hidden(row), PlayerId = g.S.Players.IndexOf(line.Player) };
                UI.MakeText("Name", row.transform, name, 23, Color.white, new Vector2(200, 40),
                            new Vector2(-230, 0), anchor: TextAnchor.MiddleLeft, style: FontStyle.Bold);
                UI.MakeText("Total", row.transform, "Total " + line.Sum, 21, new Color(1, 1, 1, 0.75f),
                            new Vector2(120, 40), new Vector2(-10, 0), anchor: TextAnchor.MiddleCenter);
                if (line.CalledShow) {
                    // The Show caller's frame starts fully transparent and the reveal turns it
                    // light blue.
                    ro.Frame = UI.AddFrame(row, new Color(0.62f, 0.85f, 1f, 0f), 0f, 8, 2);
                    ro.Tag = Hidden(UI.MakeText(
                        "Tag", row.transform, "Called Show", 16, new Color(0.62f, 0.85f, 1f), new Vector2(110, 30),
                        new Vector2(-95, 0), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold));
                }
                // The lowest row shows no HP change, a spared row shows "Spared", and any other
                // row shows its damage. Costs, burns, hits and healing follow: damage 5, paid 3
                // and ante 2 read "−5 HP  −$3  −2 Ante".
                string dmg = line.Lowest ? "" : line.Spared ? "<color=#9fd8ff>Spared</color>" : "<color=#ff8a7a>−" + line.Damage + " HP</color>";
                if (line.Paid > 0) dmg += "  <color=#ffd27f>−$" + line.Paid + "</color>";
                if (line.Ante > 0) dmg += (dmg.Length > 0 ? "  " : "") + "<color=#ff8a7a>−" + line.Ante + " Ante</color>";
                if (line.Burn > 0) dmg += (dmg.Length > 0 ? "  " : "") + "<color=#ffa04a>−" + line.Burn + " Burn</color>";
                foreach (var (src, hit) in line.Hits) if (hit > 0) dmg += (dmg.Length > 0 ? "  " : "") + "<color=#ff8a7a>−" + hit + " " + src + "</color>";
                if (line.Healed > 0) dmg += (dmg.Length > 0 ? "  " : "") + "<color=#8fe08f>+" + line.Healed + " HP</color>";
                if (line.Killed) dmg += " <size=14><color=#9fd8ff>Knocked Out → " + line.NewMaxHp + " HP</color></size>";
                ro.Damage = Hidden(UI.MakeText("Damage", row.transform, dmg, 19, Color.white, new Vector2(340, 40), new Vector2(165, 0), anchor: TextAnchor.MiddleRight));
                // Rows are 60 pixels apart.
                rowAnim.Add(ro); y -= 60;
            }

            // On the final screen the ledger BECOMES the review of the run, with its seed.
            List<CanvasGroup> incomeAnim = new List<CanvasGroup>();
            // When the run is over the body ends with a run review and its seed; otherwise it ends
            // with income lines when there are any.
            if (over) {
                GameState r = g.S;
                y -= 10;
                int seed = g.Rng.Seed;
                // The title is shifted 44 pixels left, and the Copy button is placed half the
                // title's preferred width plus 52 to the right of that, beside the text.
                Text runTitle = UI.MakeText("RunTitle", resultsBody, "The Run  <size=18><color=#bbbbbb>·  Seed " + seed + "</color></size>", 24, new Color(1, 1, 1, 0.6f), new Vector2(680, 30), new Vector2(-44, y), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                incomeAnim.Add(Hidden(runTitle));
                ButtonView copy = null;   // declared before the closure: the initializer cannot name the variable it is assigning
                copy = ButtonView.Create(resultsBody, "Copy", new Vector2(84, 30), new Vector2(-44 + runTitle.preferredWidth / 2 + 52, y), new Color(0.35f, 0.36f, 0.4f),
                                         () => { GUIUtility.systemCopyBuffer = seed.ToString(); copy.Label = "Copied"; }, 16);
                incomeAnim.Add(Hidden(copy));
                y -= 32f;
                var lines = new List<(string, string)> {
                    ((r.Phase == Phase.Victory) ? "Won On Round" : "Reached Round", r.Round.ToString()),
                    ("Rounds Won", r.RoundsWon + " of " + r.Round),
                    ("Shows Called", r.ShowsCalled > 0 ? r.ShowsCalled + "  (" + r.ShowsWon + " won)" : "0"),
                    ("Knockouts", r.BotKills.ToString()),
                    ("Money Earned", "$" + r.MoneyEarned),
                    ("Relics", r.Relics.Count.ToString()),
                    ("Jokers", r.JokerPile.Count.ToString()),
                    ("Curses", r.Debuffs.Count.ToString()),
                };
                for (int li = 0; li < lines.Count; li++) {
                    var (label, value) = lines[li];
                    // Eight stats in two columns of four: indices 0 to 3 at x -172 and 4 to 7 at x
                    // 172, each 30 pixels lower by index mod 4, so index 5 lands at x 172, y - 30.
                    float x = li < 4 ? -172f : 172f, yy = y - (li % 4) * 30;
                    var row = UI.MakeRect("Line", resultsBody, new Vector2(330, 30), new Vector2(x, yy));
                    UI.MakeText("L", row, label, 20, new Color(1, 1, 1, 0.75f), new Vector2(330, 30), anchor: TextAnchor.MiddleLeft);
                    UI.MakeText("V", row, value, 20, Palette.Gold, new Vector2(330, 30), anchor: TextAnchor.MiddleRight);
                    incomeAnim.Add(Hidden(row));
                }
            } else if (sum.IncomeLines.Count > 0) {
                y -= 10;
                Text title = UI.MakeText("IncomeTitle", resultsBody, "Income", 24, new Color(1, 1, 1, 0.6f), new Vector2(680, 30), new Vector2(0, y), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                incomeAnim.Add(Hidden(title));
                y -= 32;
                foreach (var line in sum.IncomeLines) {
                    var row = UI.MakeRect("Line", resultsBody, new Vector2(680, 30), new Vector2(0, y));
                    UI.MakeText("L", row, line.Label, 22, new Color(1, 1, 1, 0.75f), new Vector2(340, 30), new Vector2(-110, 0), anchor: TextAnchor.MiddleLeft);
                    // An amount of -7 is written "−$7" in the low-health colour; zero or more gets
                    // "+$" in gold.
                    UI.MakeText("A", row, (line.Amount >= 0 ? "+$" : "−$") + Math.Abs(line.Amount), 22, line.Amount >= 0 ? Palette.Gold : Palette.HpLow, new Vector2(120, 30), new Vector2(170, 0), anchor: TextAnchor.MiddleRight);
                    incomeAnim.Add(Hidden(row)); y -= 30;
                }
                y -= 8f;
                incomeAnim.Add(Hidden(UI.MakeText("Earned", resultsBody, "Earned  <b>$" + sum.Income + "</b>", 26, Palette.Gold, new Vector2(680, 34), new Vector2(0, y), anchor: TextAnchor.MiddleCenter)));
                y -= 34f;
                incomeAnim.Add(Hidden(UI.MakeText("Have", resultsBody, "You Have  <b>$" + g.S.Money + "</b>", 26, Palette.Gold, new Vector2(680, 34), new Vector2(0, y), anchor: TextAnchor.MiddleCenter)));
            }
            resultsBtn.Label = over ? "Main Menu" : "Lounge";

            // The button stays hidden until the reveal ends or is skipped.
            resultsBtn.Visible = false;
            results.SetActive(true);
            results.transform.SetAsLastSibling();
            // Clearing resultsSkip and stopping an earlier reveal keeps two reveals from running
            // over the same window.
            resultsSkip = false;
            if (resultsAnim != null) StopCoroutine(resultsAnim);
            // Kept so a later skip can finish exactly these rows and lines.
            shownRows = rowAnim; shownIncome = incomeAnim;
            resultsAnim = StartCoroutine(RevealResults(rowAnim, incomeAnim));
        }

        /// <summary>
        /// Four beats: each row fades in, then the Show caller is marked, then damage appears row
        /// by row with that player's health released, then the run or income lines. Each pause goes
        /// through Wait, so a skip cuts every remaining pause short.
        /// </summary>
        IEnumerator RevealResults(List<ResultRow> rows, List<CanvasGroup> income) {
            foreach (ResultRow row in rows) { yield return Appear(row.Row, 0.22f); yield return Wait(0.1f); }
            yield return Wait(0.3f);   // now WHO called arrives as its own beat
            // The caller row turns light blue before its tag fades in.
            foreach (ResultRow row in rows.Where(r => r.Caller)) {
                if (row.Frame != null) row.Frame.color = new Color(0.62f, 0.85f, 1f, 1f);
                row.Bg.color = new Color(0.62f, 0.85f, 1f, 0.14f);
                if (row.Tag != null) yield return Appear(row.Tag, 0.25f);
            }
            yield return Wait(0.45f);
            foreach (ResultRow row in rows) {
                if (row.Lowest) row.Bg.color = new Color(1f, 0.8f, 0.3f, 0.2f);
                yield return Appear(row.Damage, 0.2f);
                ReleaseHp(row.PlayerId); // this player's pause ENDS here, with its own damage number
                yield return Wait(0.12f);
            }
            yield return Wait(0.35f);
            foreach (CanvasGroup line in income) {
                yield return Appear(line, 0.18f); yield return Wait(0.08f);
            }
            // Clearing resultsAnim marks the reveal finished, so a later skip returns early.
            resultsBtn.Visible = true; resultsAnim = null;
        }

        /// <summary>
        /// Counts frame time up to GameSpeed.Time(seconds) and stops early once resultsSkip is set.
        /// </summary>
        IEnumerator Wait(float seconds) {
            float t = 0f, end = GameSpeed.Time(seconds);
            while (t < end && !resultsSkip) {
                t += Time.deltaTime;
                yield return null;
            }
        }

        // Fades a group in while it shrinks from a slight overscale to its size.
        IEnumerator Appear(CanvasGroup cg, float seconds) {
            // A null group ends at once, so callers can pass a missing tag.
            if (cg == null) yield break;
            Transform tr = cg.transform;
            float t = 0f, end = GameSpeed.Time(seconds);
            while (t < end && !resultsSkip) {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / end);
                cg.alpha = a;
                // Scale runs from 1.08 down to 1: halfway through, alpha is 0.5 and scale 1.04.
                tr.localScale = Vector3.one * (1.08f - 0.08f * a);
                yield return null;
            }
            // The final alpha and scale are set even when the loop ends early from a skip.
            cg.alpha = 1f; tr.localScale = Vector3.one;
        }

        /// <summary>
        /// Destroys the old log rows and rebuilds the whole log from the new game, since lastLogged
        /// is null; every signature and the ring's built interval are cleared so the next Refresh
        /// redraws each row.
        /// </summary>
        public void SetGame(Game g) {
            game = g;
            foreach (MixedText t in logRows) if (t != null) Destroy(t.gameObject);
            logRows.Clear(); logPinned = true;   // a new game cannot still be parked wherever the last one left it
            lastLogged = null; PumpLog();
            chipSignature = null; pressureSignature = relicSignature = drinkSignature = null;
            ringBuiltFor = -1;   // the ring rebuilds for this game's interval
            Refresh();
        }

        /// <summary>
        /// Shows or hides the play controls and moves the player ring, and with it the pressure
        /// row, to its round or lounge position.
        /// </summary>
        public void SetPlayMode(bool on) { playUi.SetActive(on);
            // The bubble sits mid-screen out here but tucks under the panel for a run.
            playerRing.rectTransform.anchoredPosition = on ? PlayerPanelRound : PlayerPanelLounge;
            // The ledger moves with the same switch.
            info.rectTransform.anchoredPosition = on ? LedgerRound : LedgerLounge;
        }

        public void SetVisible(bool on) {
            layerGo.SetActive(on);
        }

        /// <summary>
        /// Sets the title from the round number, red while any curse is active, and shows the round
        /// Drink beside it when there is one.
        /// </summary>
        public void SetRoundTitle(Game g) {
            roundText.text = $"Round {g.S.Round}";
            // Red is BAD NEWS: a curse landed and the round says so before the player reads a word.
            roundText.color = g.S.Debuffs.Count > 0 ? new Color(0.72f, 0.04f, 0.05f) : new Color(0.97f, 0.91f, 0.78f);
            // With no round Drink the label is hidden and nothing else changes.
            DrinkDef d = g.RoundDrink;
            roundDrinkText.gameObject.SetActive(d != null);
            if (d == null) return;
            // The round's Drink sits just right of the title.
            roundDrinkText.text = "· " + d.Name;
            // The label's width is its preferred width plus 8, and its x is half the title's
            // preferred width plus 14, so it starts just past the centred title's right edge.
            roundDrinkText.color = DrinkPrompt.ColorFor(d);
            roundDrinkText.rectTransform.sizeDelta = new Vector2(roundDrinkText.preferredWidth + 8, 40);
            roundDrinkText.rectTransform.anchoredPosition = new Vector2(roundText.preferredWidth / 2 + 14, 208);
            HoverTip.Attach(roundDrinkText, "<b>" + d.Name + "</b>  <size=15><color=#aaaaaa>Round Drink</color></size>\n" + d.Description);
        }

        /// <summary>
        /// Redraws the health panel and the ledger, then runs each row rebuild; the rebuilds return
        /// early when their signatures are unchanged.
        /// </summary>
        public void Refresh() {
            if (game == null) return;
            GameState s = game.S;
            HpHold.Track(game);
            // A held number wins the LABEL for as long as the bar's bounce is in
            // its pause, so the bar and the text never disagree about the life.
            (int hp, int max, int oh) = HpHold.TryGet(0, out int ph, out int pm, out int po) ? (ph, pm, po) : (s.PlayerHp, s.PlayerMaxHp, s.Overheal);
            // HpHold.Track runs first, then index 0, the player as in RefreshPlayerRing's dealer
            // check, is read. A held 18 of 30 gives a fill of 0.6.
            UI.SetBar(hpFill, (float)hp / max, HpBarWidth);
            // A negative hp is shown as 0, and overheal is appended in blue: 12 of 30 with 4
            // overheal reads "12 / 30  +4".
            hpText.text = Math.Max(0, hp) + " / " + max +
                (oh > 0 ? "  <color=#9fd8ff>+" + oh + "</color>" : "");
            // Outside the Results phase, or before the first fill, the five fixed values are
            // rewritten; during Results they keep the numbers from before it.
            if (!(s.Phase == Phase.Results && ledgerShown)) {
                // Fixed slots, bound to what they MEAN.
                ledgerValues[0].text = s.Phase == Phase.Round && game.R != null ? game.R.TurnNumber.ToString() : "–";
                // Turn shows a dash outside a round or when game.R is null.
                ledgerValues[1].text = $"<color=#ffd27f>${s.Money}</color>";
                ledgerValues[2].text = game.ShowThreshold.ToString();
                ledgerValues[3].text = game.PlayerHandSize.ToString();
                ledgerValues[4].text = game.JokerInterval.ToString();
                ledgerShown = true;
            }
            // The NEXT curse and the round it lands on.
            DebuffDef nextCurse = game.NextCurse;
            // The Next Curse value is rewritten on every call and is empty when no curse is
            // coming.
            ledgerValues[5].text = nextCurse != null
                ? "<color=#ff8a7a>" + nextCurse.Name + "</color>  <size=15>· Round " + game.NextCurseRound + "</size>" : "";
            if (nextCurse != null) HoverTip.Attach(nextCurseHover,
                "<b><color=#ff8a7a>" + nextCurse.Name + "</color></b>  <size=14><color=#aaaaaa>Round " +
                game.NextCurseRound + "</color></size>\n" + nextCurse.Description);
            // With no curse coming, the hover area stops taking raycasts, so any earlier tooltip
            // on it cannot show.
            nextCurseHover.raycastTarget = nextCurse != null;
            RebuildDrinks();
            RebuildPressures();
            RebuildChips();
            RebuildRelics();
            RefreshJokerPile();
            RefreshPlayerRing();
        }

        // The gold bubble means YOUR TURN and only that; being the dealer gets its own
        // word ("Dealer") under the panel.
        void RefreshPlayerRing() {
            // The ring glows only on the player's turn in a round; the card count shows only when
            // a round is in progress.
            bool turn = game.S.Phase == Phase.Round && game.IsPlayerTurn, show = game.S.Phase == Phase.Round && game.R != null;
            int n = show ? game.Hand.Count : 0;
            // In a round the dealer test uses game.R.DealerIndex; in the Shop it uses the stored
            // index and reads "You Deal Next". Index 0 is the player.
            bool dealer = show ? game.R.DealerIndex == 0 : game.S.Phase == Phase.Shop && game.S.DealerIndex == 0;
            string badge = dealer ? "<color=#ffd27f>" + (show ? "Dealer" : "You Deal Next") + "</color>" : "";
            // Four cards while dealing read "4 Cards  ·  Dealer"; one card reads "1 Card".
            cardsText.text = show ? (n + " Card" + (n == 1 ? "" : "s") + (dealer ? "  ·  " + badge : "")) : badge;
            playerRing.color = new Color(1f, 0.8f, 0.3f, turn ? 0.9f : 0f);
        }

        /// <summary>
        /// Redraws the curse chips only when the list of active curse ids changes, and rebuilds the
        /// wobble map with them.
        /// </summary>
        void RebuildChips() {
            GameState s = game.S;
            string sig = String.Join(",", s.Debuffs.Select(d => d.Def.Id));
            if (sig == chipSignature) return;
            chipSignature = sig;
            foreach (Transform child in chipRow) Destroy(child.gameObject);
            curseWobbles.Clear();
            int debuffs = s.Debuffs.Count;
            // Up to eight chips per row, each row centered.
            for (int d = 0; d < debuffs; d++) {
                // With ten curses, row 0 holds eight chips from x -462 to 462, 132 apart, and row
                // 1 holds two at x ±66 and y -32.
                ActiveDebuff debuff = s.Debuffs[d];
                int row = d / 8, inRow = Mathf.Min(8, debuffs - row * 8), col = d % 8;
                Vector2 at = new Vector2((col - (inRow - 1) / 2f) * 132f, -row * 32f);
                Image chip = UI.MakeImage("Curse", chipRow, new Vector2(124f, 28f), at,
                                          new Color(0.42f, 0.06f, 0.07f, 0.92f), 8);
                UI.Dress(chip, new Color(0.95f, 0.35f, 0.3f, 0.8f), false, 8, true);
                UI.MakeText("T", chip.transform, debuff.Def.Name, 14, new Color(1f, 0.85f, 0.8f), new Vector2(116, 26),
                            anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
                HoverTip.Attach(chip, "<b><color=#ff8a7a>" + debuff.Def.Name + "</color></b>\n" + debuff.Def.Description);
                curseWobbles[debuff.Def.Id] = HoverWobble.Add(chip, 1f);
            }
        }

        /// <summary>
        /// Sets visibility and enablement of every table button from the phase, the worn relics,
        /// the selection and the current discard options. It does nothing without a game or while
        /// game.R is null.
        /// </summary>
        public void RefreshControls(List<Card> selected, bool acceptingInput) {
            if (game == null || game.R == null) return;

            // Acting needs input accepted, the player's turn and no pending choice.
            bool canAct = acceptingInput && game.IsPlayerTurn && game.Pending == null;
            sortBtn.Visible = suitBtn.Visible = game.S.Phase == Phase.Round;
            marbleBtn.Visible = game.S.Phase == Phase.Round && game.HasRelic("relic_marble_eye");
            marbleBtn.Interactable = canAct && game.CanMarbleEye;
            lockBtn.Visible = game.S.Phase == Phase.Round && game.HasRelic("relic_lockpick");
            lockBtn.Interactable = canAct && game.CanPickLock;
            // The discard button is ONE button that changes meaning with the selection,
            // so you can always see what it does.
            drawBtn.Label = "Discard → Draw";
            // The draw button is reset to its plain label and action, the take label shows the top
            // discard when one exists, and all six action buttons start disabled. Without canAct
            // it returns here, leaving them all disabled.
            Card top = game.R.TopDiscard;
            takeBtn.Label = top != null ? $"Discard → Take {top}" : "Discard → Take";
            drawBtn.SetAction(() => controller.Discard(DrawChoice.DrawPile));
            foreach (var b in new[] { drawBtn, takeBtn, matchBtn, jokerBtn, exchangeBtn, showBtn }) b.Interactable = false;
            if (!canAct) return;

            showBtn.Interactable = game.CanCallShow;
            // Exchange also needs at least one selected card that is exchangeable and not special.
            exchangeBtn.Interactable = game.CanExchange && selected.Any(c => c.Exchangeable && !c.IsSpecial);

            DiscardOptions opt = game.Options(selected);
            // The cases are checked in order: passing, then a Joker selection, then the options
            // for a non-empty selection. Only the first that matches runs, so a pass turns off the
            // Joker and discard paths for this refresh.
            if (game.CanPass) {
                drawBtn.Label = "Draw & Pass";
                drawBtn.SetAction(controller.Pass);
                drawBtn.Interactable = true;
            } else if (opt.IsJoker) {
                jokerBtn.Interactable = opt.Valid;
            } else if (selected.Count > 0) {
                // A tempo discard turns the draw button into a plain "Discard" with no draw.
                if (opt.Tempo) {
                    drawBtn.Label = "Discard";
                    drawBtn.SetAction(() => controller.Discard(DrawChoice.None));
                    drawBtn.Interactable = opt.Valid;
                } else if (opt.Straight) {
                    drawBtn.Interactable = true;   // the straight is the prize; the draw is a consequence, not a second fork
                } else if (opt.Match) {
                    matchBtn.Interactable = true;
                } else {
                    drawBtn.Interactable = opt.Valid;
                    takeBtn.Interactable = opt.Valid && game.CanTakeDiscard;
                    matchBtn.Interactable = opt.SoftMatch;
                }
            }
            // Teaching: the tutorial gate may veto any of the buttons.
            if (Gate != null) {
                // The draw button is checked as a Pass or a Discard to match what the code above
                // made it do.
                if (!Gate(game.CanPass ? TutorialAct.Pass : TutorialAct.Discard, selected, DrawChoice.DrawPile)) drawBtn.Interactable = false;
                if (!Gate(TutorialAct.Discard, selected, DrawChoice.DiscardPile)) takeBtn.Interactable = false;
                if (!Gate(TutorialAct.Discard, selected, DrawChoice.None)) matchBtn.Interactable = false;
                if (!Gate(TutorialAct.Joker, selected, DrawChoice.None)) jokerBtn.Interactable = false;
                if (!Gate(TutorialAct.Exchange, selected, DrawChoice.None)) exchangeBtn.Interactable = false;
                if (!Gate(TutorialAct.Show, selected, DrawChoice.None)) showBtn.Interactable = false;
            }
            // Reached only when the player can act, so the status line clears on each of those
            // refreshes.
            SetStatus("");
        }

        public void SetStatus(string text) {
            statusText.text = text;
        }

        // Both sort buttons show which order the hand is in, so there's no state to guess.
        public void SetSortLabel(TableView t) {
            // Manual order lights neither button; otherwise the button for the active key is lit.
            bool sorted = t.Sort != TableView.SortMode.Manual;
            sortBtn.Color = sorted && t.SortBy == TableView.SortKey.Rank ? SortActive : SortIdle;
            suitBtn.Color = sorted && t.SortBy == TableView.SortKey.Suit ? SortActive : SortIdle;
        }

        // Every line since the last time we looked, in order. Old lines are destroyed
        // past a hard cap purely so a long session doesn't grow the UI without bound.
        void PumpLog() {
            // Adds a row for every log line after lastLogged, trims to LogMax, lays all rows out
            // again and scrolls to the bottom while pinned.
            if (game == null) return;
            int from = lastLogged == null ? 0 : game.Log.LastIndexOf(lastLogged) + 1;
            // With no new lines the pass returns before any layout work.
            if (from >= game.Log.Count) return;
            for (int i = from; i < game.Log.Count; i++) {
                LogLine line = game.Log[i];
                string txt = line.Text;
                // Every occurrence of a bot's name is wrapped in that bot's colour.
                foreach (Player p in game.S.Players)
                    if (p.IsBot) txt = txt.Replace(p.Name, "<color=" + BotStyle.Hex(p.Name) + ">" + p.Name + "</color>");
                MixedText row = MixedText.Make("Line", logContent, 16, new Color(1, 1, 1, 0.85f),
                                               LogBox.x - 6, Vector2.zero, MixedText.Align.Left);
                row.rectTransform.anchorMin = row.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                // Important lines are wrapped in gold.
                row.Set(line.Important ? "<color=#ffd27f>" + txt + "</color>" : txt);
                logRows.Add(row); lastLogged = line;
            }
            while (logRows.Count > LogMax) {
                Destroy(logRows[0].gameObject); logRows.RemoveAt(0);
            }
            // Lay every line out from scratch; a log shorter than the view sits at its bottom.
            float total = 0f;
            foreach (MixedText r in logRows) total += r.Height + LogGap;
            float bottom = -Mathf.Max(0f, LogBox.y - total);
            foreach (MixedText r in logRows) {
                r.rectTransform.anchoredPosition = new Vector2(0f, bottom);
                bottom -= r.Height + LogGap;
            }
            // The content is at least the view's height; once the lines are taller it grows and
            // the view scrolls.
            logContent.sizeDelta = new Vector2(LogBox.x, Mathf.Max(LogBox.y, total));
            // Follow the bottom only while the player is already there. Reading never blocks.
            if (logPinned) {
                // Velocity is zeroed so leftover scroll momentum does not move the view off the
                // bottom, which is position 0.
                logScroll.velocity = Vector2.zero; logScroll.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Each frame: new log lines, the running total, pulses and flashes, the live rows, then
        /// the blare and toast animations.
        /// </summary>
        void Update() {
            PumpLog();
            // While a trick is settling, leave the running tally alone: writing the partial
            // number under each card is what made the redistribution read as a glitch.
            if (game?.R != null && playUi.activeSelf && controller.HandSettled) {
                // A Joker can make the Call lower than the hand sum: a call of 4 against a sum of
                // 14 shows "4,14".
                int sum = game.PlayerHandSum();
                int lowBid = game.PlayerCallSum();   // a joker collapses the Call below the sum it displays
                totalText.text = lowBid != sum ? $"{lowBid},{sum}" : sum.ToString();
                // Gold means the hand is at or under the Show limit.
                totalText.color = lowBid <= game.ShowThreshold ? Palette.Gold : Color.white;
            }
            // Pulses and flashes are read once per frame; each id is read only here.
            if (game != null) {
                // Pulses kick the matching relic or curse bubble; relic pulses and flashes are toasted.
                var events = new List<string>();
                // An id starting with "card:" pulses that table card, the five-character prefix
                // dropped. Other ids kick the matching relic or curse wobble, and ids that name a
                // relic add its name to the toast.
                foreach (string id in game.TakePulses()) {
                    if (id.StartsWith("card:")) { controller.Table.PulseCard(id.Substring(5)); continue; }
                    if (relicWobbles.TryGetValue(id, out HoverWobble w) && w != null) w.Kick();
                    if (curseWobbles.TryGetValue(id, out HoverWobble c) && c != null) c.Kick();
                    RelicDef rd = Content.FindRelic(id);
                    if (rd != null) events.Add(rd.Name);
                }
                events.AddRange(game.TakeFlashes());
                // Repeated names are merged and joined with dots into one toast; no toast appears
                // when nothing arrived.
                if (events.Count > 0) Toast(String.Join("  ·  ", events.Distinct()), new Color(0.85f, 0.78f, 1f, 0.75f));
                // These run each frame; RebuildRelics returns early unless its signature changed.
                RefreshPlayerRing();
                RefreshJokerPile();
                RebuildRelics();
                if (drinkSellArmed >= 0 && UnityEngine.Time.time > drinkSellUntil) RebuildDrinks();   // a sell armed three seconds ago reads as disarmed again
            }
            float dt = Time.deltaTime;
            // Skipped on a zero-time frame. The blare's scale springs toward 1 from the 2.4 that
            // Blare set.
            if (dt > 0 && blare.gameObject.activeSelf) {
                blareScale.Step(1f, 320f, 15f, dt);
                blare.localScale = Vector3.one * blareScale.Value;
                blareTime -= dt;
                Color c = blareText.color;
                // Alpha is min(1, time/0.35) times min(1, (2.4 - scale)/0.6 + 0.2): at scale 2.4
                // it is 0.2, and from scale 1.92 down it is 1, until the last 0.35 seconds fade
                // it.
                blareText.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(blareTime / 0.35f) * Mathf.Clamp01((2.4f - blareScale.Value) / 0.6f + 0.2f));
                // The shake eases out too, or it snaps off a frame early
                if (blareShake > 0)
                    blare.anchoredPosition = BlarePos + new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * blareShake * Mathf.Clamp01(blareTime / 1.5f);
                // Once time runs out the blare hides and this block stops running.
                if (blareTime <= 0) blare.gameObject.SetActive(false);
            }
            // The toast animates only on frames with time passing and while it is shown.
            if (dt <= 0 || !toast.gameObject.activeSelf) return;
            toastScale.Step(1f, 260f, 14f, dt);
            toast.localScale = Vector3.one * toastScale.Value;
            toastTime -= dt;
            Color col = toastText.color;
            // Alpha stays 1 until the last 0.35 seconds, then falls to 0.
            toastText.color = new Color(col.r, col.g, col.b, Mathf.Clamp01(toastTime / 0.35f));
            if (toastTime <= 0) toast.gameObject.SetActive(false);
        }

        /// <summary>
        /// Four card backs offset up to (4.5, 7.5), each moved to first sibling so later backs draw
        /// behind earlier ones; the pile is scaled to 0.85 and a click opens the Joker view.
        /// </summary>
        void BuildJokerPile(Transform layer) {
            Vector2 p = TableView.JokerPilePos;
            Vector2 stackSize = new Vector2(CardView.Width, CardView.Height);
            jokerStack = UI.MakeRect("JokerPile", layer, stackSize, p);
            UiAnchors.Tag(jokerStack, "jokerpile");
            for (int i = 0; i < 4; i++) {
                RectTransform card = UI.MakeRect("Back", jokerStack, stackSize, new Vector2(-i * 1.5f, -i * 2.5f) + new Vector2(4.5f, 7.5f));
                card.SetAsFirstSibling();
                CardView.BuildBack(card, true);
            }
            jokerStack.localScale = Vector3.one * 0.85f;
            ClickArea.Create(jokerStack, stackSize + new Vector2(16, 16), Vector2.zero, new Color(0.8f, 0.6f, 1f), () => controller.ViewJokers());
            jokerWobble = HoverWobble.Add(jokerStack, 0.85f);
            jokerTitle = UI.MakeText("Title", layer, "Jokers", 26, new Color(0.85f, 0.75f, 1f), new Vector2(220, 30), p + new Vector2(0, 172), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // Above the pile, a ring that fills as turns pass toward the next Joker,
            // with the count of Jokers left in its middle.
            ringRoot = UI.MakeRect("Ring", layer, new Vector2(RingSize, RingSize), p + new Vector2(0, 118));
            // The ring sits 118 pixels above the pile and holds the count of Jokers left in its
            // middle.
            UiAnchors.Tag(ringRoot, "jokerring");
            jokerCount = UI.MakeText("Left", ringRoot, "", 20, new Color(0.85f, 0.75f, 1f), new Vector2(RingSize, RingSize), anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);

        }

        // One segment of the joker ring: a Radial360 filled sector, one per turn,
        // with a gap between neighbours.
        Image RingSector(int i, int n, Color color) {
            // Each sector is a clockwise radial fill from the top of the ring sprite.
            Image seg = UI.MakeImage("Sector", ringRoot, new Vector2(RingSize, RingSize), Vector2.zero, color);
            seg.sprite = UI.Ring(); seg.type = Image.Type.Filled; seg.fillMethod = Image.FillMethod.Radial360;
            seg.fillOrigin = (int)Image.Origin360.Top; seg.fillClockwise = true;
            // The gap comes from the angular pitch, not a percentage of the ring.
            seg.fillAmount = (360f / n - RingGap) / 360f;
            // With four turns a sector fills (90 - 10)/360 = 0.222 and is turned by i*90 + 5
            // degrees, so sector i spans i*90+5 to i*90+85 and leaves a 10 degree gap centred on
            // each quarter.
            seg.rectTransform.localEulerAngles = new Vector3(0f, 0f, -(i * 360f / n + 5f));
            return seg;
        }

        // The ring FILLS as turns pass, from empty. Rebuilt only when the Joker's
        // interval or the game changes.
        void RefreshJokerPile() {
    // In a round the count is JokersLeftInPile plus the table's adjustment, never below 0; outside
    // a round it is the stored pile size. The ring shows only in a round.
    if (game == null) return;
            bool playing = game.S.Phase == Phase.Round && game.R != null;
            int every = game.JokerInterval;
            int remaining = playing ? Mathf.Max(0, game.JokersLeftInPile + (controller != null && controller.Table != null ? controller.Table.JokerPileAdjust() : 0)) : game.S.JokerPile.Count;
            int turns = game.TurnsUntilJoker;
            bool hot = playing && game.IsPlayerTurn && game.JokerArrivedThisTurn;
            jokerCount.text = remaining.ToString();
            ringRoot.gameObject.SetActive(playing);
            jokerTitle.rectTransform.anchoredPosition = TableView.JokerPilePos + new Vector2(0, playing ? 172f : 104f);
            // Filled = turns survived since the last Joker.
            float fill = hot ? (ringResetDone ? 0f : every)
                             : (game.PlayerTurnsThisRound == 0 ? 0f : Mathf.Clamp(every - turns, 0, every));
            // The target is turns passed, every - turns clamped to 0..every, and 0 on the round's
            // first turn: interval 4 with 1 turn left gives 3. While a Joker has just arrived it
            // is full until the reset runs, then 0.
            if (!hot) ringResetDone = false;
            int builtFor = playing ? every : -1;
            // Sectors are rebuilt when the interval changes or play starts or stops, since outside
            // play builtFor is -1.
            if (builtFor != ringBuiltFor) {
                ringBuiltFor = builtFor;
                foreach (Transform child in ringRoot)
                    if (child != jokerCount.transform) Destroy(child.gameObject);
                ringFill.Clear();
                for (int i = 0; playing && i < every; i++) {
                    // Each grey track sector is sent behind and each gold fill sector is added
                    // above it.
                    RingSector(i, every, new Color(1f, 1f, 1f, 0.2f)).transform.SetAsFirstSibling();
                    ringFill.Add(RingSector(i, every, Palette.Gold));
                }
                jokerCount.transform.SetAsLastSibling();   // the number sits ON the track
                // A rebuild snaps the shown fill to the target instead of animating from an old
                // value.
                ringShown = fill;
            }
            float dt = Time.deltaTime;
            if (playing) {
                // The shown fill moves 1.6 sectors per second, scaled by game speed.
                ringShown = Mathf.MoveTowards(ringShown, fill, dt * 1.6f * GameSpeed.Value);
                // When a just-arrived Joker's ring reaches full, it snaps to empty and ringPop
                // gets a kick.
                if (hot && !ringResetDone && ringShown >= every - 0.001f) {
                    ringResetDone = true; ringShown = 0f;
                    ringPop.Velocity += 6f;   // the ARRIVING wobble: the ring overshoots and settles where it emptied
                }
                float chunk = (360f / every - RingGap) / 360f;
                for (int i = 0; i < ringFill.Count; i++) {
                    // The shown fill is spread over sectors: 2.5 fills sectors 0 and 1, half of 2
                    // and none of 3. An empty pile hides every fill sector and leaves only the
                    // track.
                    ringFill[i].fillAmount = chunk * Mathf.Clamp01(ringShown - i);
                    ringFill[i].enabled = remaining > 0;   // an empty pile shows only the track
                }
            }
            // Wobble: spring only around arrival; a light sine pulse when the Joker is one turn away.
            ringPop.Step(0f, 220f, 12f, Mathf.Max(dt, 0.0001f));
            // The spring is always stepped with a positive time, even on zero-time frames.
            // Imminent means a round, Jokers left, none just arrived and one turn to go.
            bool imminent = playing && remaining > 0 && !hot && turns == 1;
            jokerPulse += dt * 4f;
            float pulse = imminent ? 1f + Mathf.Sin(jokerPulse) * 0.04f : 1f;
            jokerWobble.BaseScale = 0.85f * pulse;
            // The ring scale adds a ±6 percent sine pulse while imminent and a tenth of the pop
            // spring.
            ringRoot.localScale = Vector3.one * ((imminent ? 1f + Mathf.Sin(jokerPulse) * 0.06f : 1f) + ringPop.Value * 0.1f);
        }

        // ---- results broadcast --------------------------------------------------
        // The rows assemble first, then who called Show, then the damage line by
        // line; a tap anywhere finishes it.
        void BuildResults(Transform layer) {
            // A full-screen dim layer that takes raycasts, so clicks do not reach widgets under it
            // and any click on it calls SkipResultsAnimation.
            Image dim = UI.MakeImage("Results", layer, new Vector2(8000, 8000), Vector2.zero,
                                     new Color(0f, 0f, 0f, 0.62f), raycast: true);
            dim.gameObject.AddComponent<ClickArea>().OnClick = SkipResultsAnimation;
            results = dim.gameObject;
            Image panel = UI.MakeImage("Panel", dim.transform, new Vector2(760, 900), Vector2.zero,
                                       new Color(0.1f, 0.09f, 0.09f, 0.98f), 22);
            UI.Dress(panel, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.8f), true, 22, true);
            resultsTitle = UI.MakeText("Title", panel.transform, "", 40, Palette.Gold,
                                       new Vector2(720, 60), new Vector2(0, 400),
                                       anchor: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // The body is centred 80 pixels above the panel's centre; ShowResults places content
            // from y 245 downward within it.
            resultsBody = UI.MakeRect("Body", panel.transform, new Vector2(700, 560), new Vector2(0, 80));
            resultsBtn = ButtonView.Create(panel.transform, "Continue", new Vector2(320, 64),
                                           new Vector2(0, -395), Palette.Green, () => onResultsContinue?.Invoke(), 24);
            UiAnchors.Tag(panel, "results");
            UiAnchors.Tag(resultsBtn, "results.continue");
            // HideResults uses this WindowFx to close the window.
            resultsFx = WindowFx.Attach(results, panel.rectTransform, 0.9f);
            // The window starts hidden, so ResultsOpen is false until ShowResults.
            results.SetActive(false);
        }
    }
}
