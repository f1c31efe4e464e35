/*
 * Builds four hidden overlay windows (pause, options, compendium, and a shared feedback/bug-report
 * message) once in Init, then shows and hides them through their WindowFx in response to buttons
 * and Escape. Pause sets Time.timeScale to 0, and Resume or CloseAllNow sets it back to 1.
 * HandleEscape closes the topmost open window in the order message, compendium, options, pause,
 * and pauses only when none is open. The compendium throws away and rebuilds its card grid on
 * every tab, search or page change, showing at most thirty filtered entries. The message window
 * sends through a BugReport coroutine, and msgBusy blocks repeat sends and closing until it
 * answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    /// <summary>The pause, options, compendium and feedback windows laid over the game.</summary>
    public sealed class Menus : MonoBehaviour
    {
        /// <summary>
        /// Overlay roots whose activeSelf is what Paused, AnyOpen, HandleEscape and CloseSoon test
        /// to decide whether a window is showing.
        /// </summary>
        private GameObject pauseRoot, optionsRoot, compRoot;
        private ButtonView quitBtn, exitBtn, fastBtn, dblBtn;
        private WindowFx pauseFx, optionsFx, compFx;

        private static readonly Color Grey = new Color(0.35f, 0.36f, 0.4f);
        /// <summary>
        /// Thirty cards fill the grid's ten columns by three rows; RefreshCompendium also uses it
        /// to count pages and to pick the slice that is shown.
        /// </summary>
        private const int PerPage = 30;

        // Search + pagination, so the Compendium doesn't have to be one long list.
        private InputField search;
        /// <summary>
        /// Current compendium tab and zero-based page. Tab clicks, search edits and OpenCompendium
        /// reset page to 0, and RefreshCompendium clamps it into range.
        /// </summary>
        private Tab tab;
        private int page;
        private RectTransform grid;
        /// <summary>
        /// Lets RefreshCompendium colour the selected tab's button purple and every other tab grey.
        /// </summary>
        private readonly Dictionary<Tab, ButtonView> tabBtns = new Dictionary<Tab, ButtonView>();
        private Text pageLabel;
        private ButtonView prevBtn, nextBtn;

        /// <summary>
        /// Asked each time Pause opens, so the quit and exit labels say "Save" only when a save is
        /// possible.
        /// </summary>
        private Func<bool> canSave;
        private Func<Core.Game> currentGame;     // for the report's run details
        private Action onQuitToMenu, onExit;

        // Feedback / bug report — one overlay, configured two ways.
        private GameObject msgRoot;
        private WindowFx msgFx;
        private Text msgTitle, msgStatus;
        private InputField msgInput;
        private ButtonView msgSend;
        /// <summary>
        /// msgBug picks bug report over feedback. msgBusy is true from a send until its callback,
        /// and blocks Send and Cancel meanwhile.
        /// </summary>
        private bool msgBug, msgBusy;
        private string msgReport;          // built once when a bug report opens

        /// <summary>
        /// True only for the pause window itself, even when options or the compendium are open on
        /// top of it.
        /// </summary>
        public bool Paused => pauseRoot.activeSelf;
        /// <summary>
        /// Pause returns early when this is true, so it never stacks over another window.
        /// </summary>
        public bool AnyOpen => pauseRoot.activeSelf || optionsRoot.activeSelf || compRoot.activeSelf || msgRoot.activeSelf;

        /// <summary>
        /// Stores the callbacks, then builds each window. Window leaves every overlay inactive, so
        /// nothing shows until Pause or an Open call. Every other public member reads fields set
        /// here, so Init must run first.
        /// </summary>
        public void Init(RectTransform parent, Func<bool> canSave, Action onQuitToMenu, Action onExit,
                         Func<Core.Game> currentGame)
        {
            this.canSave = canSave;
            this.currentGame = currentGame;
            this.onQuitToMenu = onQuitToMenu;
            this.onExit = onExit;

            BuildPause(parent);
            BuildOptions(parent);
            BuildCompendium(parent);
            BuildMessage(parent);
        }

        /// <summary>A centred, dimmed window over the game. Returns the gameObject; the
        /// caller attaches its content to the returned RectTransform.</summary>
        private static GameObject Window(RectTransform parent, string name, Vector2 size, string title,
                                         out RectTransform panel, out WindowFx fx)
        {
            // An 8000 by 8000 dimmed image, oversized so it covers the parent whatever the screen
            // size; the panel sits at its centre.
            Image overlay = UI.MakeImage(name, parent, new Vector2(8000, 8000), Vector2.zero, new Color(0, 0, 0, 0.62f));

            Image panelImg = UI.MakeImage("Panel", overlay.transform, size, Vector2.zero, new Color(0.07f, 0.06f, 0.1f, 0.98f), 22);
            UI.Dress(panelImg, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.75f), true, 22);
            panel = panelImg.rectTransform;

            // The text object named "Title" is found again by BuildMessage with panel.Find, so
            // this name must stay.
            UI.MakeText("Title", panel, title, 42, Palette.Gold,
                new Vector2(size.x - 80, 56), new Vector2(0, size.y / 2 - 52), TextAnchor.MiddleCenter, FontStyle.Bold);

            // The returned fx animates the overlay open and closed; the overlay is switched off
            // straight after so each window starts hidden.
            fx = WindowFx.Attach(overlay.gameObject, panel, 0.9f);
            overlay.gameObject.SetActive(false);
            return overlay.gameObject;
        }

        // ----------------------------------------------------------- pause

        private void BuildPause(RectTransform parent)
        {
            pauseRoot = Window(parent, "Pause", new Vector2(520, 640), "Paused", out RectTransform panel, out pauseFx);

            var size = new Vector2(380, 62);
            ButtonView.Create(panel, "Resume", size, new Vector2(0, 175), Palette.Green, Resume, 26);
            ButtonView.Create(panel, "Options", size, new Vector2(0, 95), Grey, OpenOptions, 24);
            // The pause menu always opens the compendium on the Jokers tab.
            ButtonView.Create(panel, "Compendium", size, new Vector2(0, 15), Grey, () => OpenCompendium((int)Tab.Jokers), 24);

            var half = new Vector2(186, 62);
            ButtonView.Create(panel, "Send Feedback", half, new Vector2(-97, -65), new Color(0.25f, 0.55f, 0.55f), OpenFeedback, 21);
            ButtonView.Create(panel, "Report Bug", half, new Vector2(97, -65), new Color(0.6f, 0.35f, 0.25f), OpenBugReport, 21);

            // CloseAllNow runs before the callback so time is running again and the compendium
            // grid is gone before the screen is swapped.
            quitBtn = ButtonView.Create(panel, "Quit To Menu", size, new Vector2(0, -165), Palette.Blue, () => { CloseAllNow(); onQuitToMenu(); }, 24);
            exitBtn = ButtonView.Create(panel, "Exit Game", size, new Vector2(0, -245), Palette.Red, () => { CloseAllNow(); onExit(); }, 24);
        }

        // --------------------------------------------------------- options

        private void BuildOptions(RectTransform parent)
        {
            optionsRoot = Window(parent, "Options", new Vector2(560, 380), "Options", out RectTransform panel, out optionsFx);

            var size = new Vector2(400, 62);
            // Each toggle writes the setting, which saves it at once, then RefreshOptions
            // relabels. The labels start empty and are filled by OpenOptions.
            fastBtn = ButtonView.Create(panel, "", size, new Vector2(0, 60), Grey, () => { Settings.FastMode = !Settings.FastMode; RefreshOptions(); }, 24);
            dblBtn = ButtonView.Create(panel, "", size, new Vector2(0, -15), Grey, () => { Settings.DoubleClickJokers = !Settings.DoubleClickJokers; RefreshOptions(); }, 24);
            ButtonView.Create(panel, "Back", new Vector2(220, 54), new Vector2(0, -125), Grey, CloseOptions, 22);
        }

        // ----------------------------------------------------- compendium

        private enum Tab { Jokers, Relics, Drinks, Curses }

        private void BuildCompendium(RectTransform parent)
        {
            var size = new Vector2(1640, 960);
            compRoot = Window(parent, "Compendium", size, "Compendium", out RectTransform panel, out compFx);

            // Tabs, then the search box, then the grid, then pagination.
            float x = -390f;
            foreach (Tab t in Enum.GetValues(typeof(Tab)))
            {
                Tab tt = t;
                // Each tab button selects its own tab and starts again at the first page.
                var b = ButtonView.Create(panel, t.ToString(), new Vector2(240, 54), new Vector2(x, 360), Grey,
                    () => { tab = tt; page = 0; RefreshCompendium(); }, 22);
                tabBtns[t] = b;
                x += 260f;
            }

            // A real InputField: a dim box that takes clicks and has a caret.
            var box = UI.MakeImage("Search", panel, new Vector2(250, 54), new Vector2(-660, 360), new Color(0, 0, 0, 0.55f), 12);
            search = box.gameObject.AddComponent<InputField>();

            var query = UI.MakeText("Text", box.transform, "", 22, Color.white,
                new Vector2(226, 48), Vector2.zero, TextAnchor.MiddleLeft, FontStyle.Normal);
            query.supportRichText = false;
            var placeholder = UI.MakeText("Placeholder", box.transform, "Search…", 22, new Color(1, 1, 1, 0.35f),
                new Vector2(226, 48), Vector2.zero, TextAnchor.MiddleLeft, FontStyle.Italic);
            search.textComponent = query;
            search.placeholder = placeholder;
            search.characterLimit = 30;
            // Every keystroke goes back to page 0 and rebuilds the grid with the new filter.
            search.onValueChanged.AddListener(_ => { page = 0; RefreshCompendium(); });

            // Fixed 30 cards per page, ten across and three rows down, so nothing scrolls.
            grid = UI.MakeRect("Grid", panel, new Vector2(1580, 760), new Vector2(0, -20));

            // The arrows only move page by one; RefreshCompendium clamps it and disables whichever
            // arrow is at an end.
            prevBtn = ButtonView.Create(panel, "◂", new Vector2(70, 54), new Vector2(-640, -430), Grey, () => { page--; RefreshCompendium(); }, 26);
            pageLabel = UI.MakeText("Page", panel, "", 20, new Color(1, 1, 1, 0.7f),
                new Vector2(200, 30), new Vector2(-525, -430), TextAnchor.MiddleCenter, FontStyle.Normal);
            nextBtn = ButtonView.Create(panel, "▸", new Vector2(70, 54), new Vector2(-410, -430), Grey, () => { page++; RefreshCompendium(); }, 26);

            ButtonView.Create(panel, "Close", new Vector2(220, 54), new Vector2(0, -430), Grey, CloseCompendium, 22);
        }

        /// <summary>
        /// Data for one compendium card. Jokers set Joker, relics set Relic and drinks set Drink;
        /// curses set none of them, and RefreshCompendium picks the card's icon by which one is
        /// non-null.
        /// </summary>
        private sealed class Entry
        {
            public string Name, Tag, Text;
            public Color Color;
            public Core.JokerDef Joker;
            public Core.RelicDef Relic;
            public Core.DrinkDef Drink;
        }

        // ------------------------------------------------------ message

        private void BuildMessage(RectTransform parent)
        {
            var size = new Vector2(900, 600);
            msgRoot = Window(parent, "Message", size, "Report Bug", out RectTransform panel, out msgFx);
            // Kept so OpenMessage can retitle the one window as "Report Bug" or "Send Feedback".
            msgTitle = panel.Find("Title").GetComponent<Text>();

            // A real text box: clicking it puts a caret there, and Enter makes a new line.
            var box = UI.MakeImage("Box", panel, new Vector2(800, 320), new Vector2(0, 30), new Color(0, 0, 0, 0.55f), 12);
            msgInput = box.gameObject.AddComponent<InputField>();
            var body = UI.MakeText("Text", box.transform, "", 22, Color.white, new Vector2(770, 296),
                Vector2.zero, TextAnchor.UpperLeft, FontStyle.Normal);
            body.supportRichText = false;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.verticalOverflow = VerticalWrapMode.Truncate;
            var hint = UI.MakeText("Placeholder", box.transform, "", 22, new Color(1, 1, 1, 0.35f),
                new Vector2(770, 296), Vector2.zero, TextAnchor.UpperLeft, FontStyle.Italic);
            msgInput.textComponent = body;
            msgInput.placeholder = hint;
            // Enter inserts a new line instead of ending the edit.
            msgInput.lineType = InputField.LineType.MultiLineNewline;
            msgInput.characterLimit = 4000;

            msgStatus = UI.MakeText("Status", panel, "", 19, new Color(1, 1, 1, 0.7f),
                new Vector2(800, 30), new Vector2(0, -158), TextAnchor.MiddleCenter, FontStyle.Normal);

            msgSend = ButtonView.Create(panel, "Send", new Vector2(220, 58), new Vector2(-120, -230), Palette.Green, SendMessage, 24);
            ButtonView.Create(panel, "Cancel", new Vector2(220, 58), new Vector2(120, -230), Grey, CloseMessage, 22);
        }

        /// <summary>
        /// Does nothing if any window is open. With timeScale at 0, scaled-time waits stop, which
        /// is why CloseSoon waits in real time.
        /// </summary>
        public void Pause()
        {
            if (AnyOpen) return;
            Time.timeScale = 0f;
            Tooltip.Hide();

            bool canWrite = canSave();
            quitBtn.Label = canWrite ? "Save And Quit To Menu" : "Quit To Menu";
            exitBtn.Label = canWrite ? "Save And Exit" : "Exit Game";

            pauseFx.Open();
            pauseRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Closes the pause window only if it is showing, but always sets timeScale back to 1.
        /// </summary>
        public void Resume()
        {
            if (pauseRoot.activeSelf) pauseFx.Close(null);
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Relabels before showing, and moves the window to the last sibling so it draws above the
        /// pause window it is opened from.
        /// </summary>
        public void OpenOptions() { RefreshOptions(); optionsFx.Open(); optionsRoot.transform.SetAsLastSibling(); }
        private void CloseOptions() => optionsFx.Close(null);

        public void OpenCompendium() => OpenCompendium((int)Tab.Jokers);

        public void OpenFeedback() => OpenMessage(false);
        public void OpenBugReport() => OpenMessage(true);

        /// <summary>
        /// Resets the shared window for this use. Only a bug report captures BugReport.Text at this
        /// moment; feedback leaves msgReport null.
        /// </summary>
        private void OpenMessage(bool bug)
        {
            msgBug = bug;
            msgBusy = false;
            // Built once, at the moment they open it — so what goes in is what was on screen.
            msgReport = bug ? BugReport.Text(currentGame?.Invoke()) : null;

            msgTitle.text = bug ? "Report Bug" : "Send Feedback";
            ((Text)msgInput.placeholder).text = bug ? "What went wrong?" : "What do you think?";
            msgInput.text = "";
            // With no server, Send only saves a bug report locally; feedback cannot go anywhere.
            msgStatus.text = Core.GameInfo.Server == null ? "Sending is off in this build" : "";
            msgSend.Label = "Send";
            msgSend.Interactable = true;

            msgFx.Open();
            msgRoot.transform.SetAsLastSibling();
            // Puts the caret in the box so typing can start at once.
            msgInput.ActivateInputField();
        }

        private void CloseMessage()
        {
            // Ignored while a send is in flight, so the result always lands in an open window.
            if (!msgBusy) msgFx.Close(null);
        }

        /// <summary>
        /// Feedback needs some text after trimming, but a bug report may be sent empty because
        /// msgReport already carries the run details. A bug report is saved locally before any
        /// send, and a non-null result is shown as where it was saved.
        /// </summary>
        private void SendMessage()
        {
            if (msgBusy) return;
            string message = msgInput.text.Trim();
            if (!msgBug && message.Length == 0) return;

            Core.Game game = currentGame?.Invoke();
            string saved = msgBug ? BugReport.SaveLocal(msgReport, message, game) : null;

            if (Core.GameInfo.Server == null)
            {
                // With no server, feedback always ends in "Couldn't Send", because saved is null
                // for feedback.
                msgStatus.text = saved != null ? "Saved to " + saved : "Couldn't Send";
                return;
            }

            // Locks the button and the Cancel path until the callback clears msgBusy.
            msgBusy = true;
            msgSend.Interactable = false;
            msgSend.Label = "Sending…";
            msgStatus.text = "";

            // The callback receives true on success. Success shows thanks and closes after a short
            // delay; failure re-enables Send and keeps the typed text.
            StartCoroutine(BugReport.Send(msgBug, message, msgReport, game, ok =>
            {
                msgBusy = false;
                if (ok)
                {
                    msgStatus.text = "Sent. Thank you!";
                    msgSend.Label = "Sent";
                    StartCoroutine(CloseSoon());
                }
                else
                {
                    // Keep what they wrote so they can try again.
                    msgSend.Label = "Try Again";
                    msgSend.Interactable = true;
                    msgStatus.text = "Couldn't reach the server" + (saved != null ? ". Saved to " + saved : "");
                }
            }));
        }

        /// <summary>
        /// Waits in real time because the game may be paused at timeScale 0. It then closes only if
        /// the window is still open and not already closing, since Cancel or Escape may have closed
        /// it during the wait.
        /// </summary>
        private IEnumerator CloseSoon()
        {
            yield return new WaitForSecondsRealtime(0.9f);
            if (msgRoot.activeSelf && !msgFx.Closing) msgFx.Close(null);
        }

        /// <summary>
        /// startTab follows Tab's declaration order: 0 is Jokers, 1 Relics, 2 Drinks and 3 Curses.
        /// Any other number falls to EntriesFor's default branch and shows curses.
        /// </summary>
        public void OpenCompendium(int startTab)
        {
            tab = (Tab)startTab;
            page = 0;
            RefreshCompendium();
            compFx.Open();
            compRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// The grid is cleared only after the close animation finishes, so the cards stay visible
        /// while the window fades.
        /// </summary>
        private void CloseCompendium() => compFx.Close(ClearGrid);

        // --------------------------------------------------------- escape

        /// <summary>Escape is back-one-level: close the topmost open window, and only when
        /// none is open does it pause (or un-pause).</summary>
        public void HandleEscape(bool inGame)
        {
            // Each check skips a window that is already closing, so repeated presses move down to
            // the next level instead of closing the same one twice.
            if (msgRoot.activeSelf && !msgFx.Closing) { CloseMessage(); return; }
            if (compRoot.activeSelf && !compFx.Closing) { CloseCompendium(); return; }
            if (optionsRoot.activeSelf && !optionsFx.Closing) { CloseOptions(); return; }
            if (pauseRoot.activeSelf && !pauseFx.Closing) { Resume(); return; }
            // Outside a game, Escape with nothing open does nothing.
            if (inGame) Pause();
        }

        /// <summary>Drop any window without animating, for when the screen underneath it is
        /// about to be thrown away (back to the menu).</summary>
        public void CloseAllNow()
        {
            // Hides every window without animation, clears the compendium cards and sets time
            // running again, whichever windows were open.
            pauseFx.HideNow();
            optionsFx.HideNow();
            compFx.HideNow();
            msgFx.HideNow();
            ClearGrid();
            Time.timeScale = 1f;
        }

        private void RefreshOptions()
        {
            bool fast = Settings.FastMode;
            fastBtn.Label = fast ? "Fast Mode: On" : "Fast Mode: Off";
            fastBtn.Color = fast ? Palette.Green : Grey;

            bool dbl = Settings.DoubleClickJokers;
            dblBtn.Label = dbl ? "Double-Click Jokers: On" : "Double-Click Jokers: Off";
            dblBtn.Color = dbl ? Palette.Green : Grey;
        }

        /// <summary>
        /// Builds a fresh, sorted list on every call. Jokers are the Whittle plus the shop jokers,
        /// sorted by rarity then name; drinks are sorted by Moment then name; curses take the
        /// default branch, with a fixed colour and no definition attached.
        /// </summary>
        private static List<Entry> EntriesFor(Tab t)
        {
            switch (t)
            {
                case Tab.Jokers:
                    // Tag example: a joker with Uses 3 gets RarityName's text followed by "  ·  3
                    // Uses". The Whittle also gets "  ·  Starter" after that.
                    return new[] { Core.Content.Whittle }.Concat(Core.Content.ShopJokers)
                        .OrderBy(j => j.Rarity).ThenBy(j => j.Name)
                        .Select(j => new Entry
                        {
                            Name = j.Name, Color = Palette.ForRarity(j.Rarity), Text = j.Description, Joker = j,
                            Tag = Core.Content.RarityName(j.Rarity)
                                + (j.Uses.HasValue ? $"  ·  {j.Uses} Uses" : "")
                                + (j == Core.Content.Whittle ? "  ·  Starter" : ""),
                        }).ToList();

                case Tab.Relics:
                    return Core.Content.ShopRelics.OrderBy(r => r.Rarity).ThenBy(r => r.Name)
                        .Select(r => new Entry
                        {
                            Name = r.Name, Color = Palette.ForRarity(r.Rarity), Text = r.Description,
                            Tag = Core.Content.RarityName(r.Rarity), Relic = r,
                        }).ToList();

                case Tab.Drinks:
                    return Core.Drinks.All.OrderBy(d => d.Moment).ThenBy(d => d.Name)
                        .Select(d => new Entry
                        {
                            Name = d.Name, Color = DrinkPrompt.ColorFor(d), Text = d.Description, Drink = d,
                            Tag = (d.Moment == Core.DrinkMoment.Round ? "Round Drink" : "Show Drink") + $"  ·  ${d.Price}",
                        }).ToList();

                default:
                    return Core.Content.Debuffs.OrderBy(d => d.Name)
                        .Select(d => new Entry { Name = d.Name, Color = new Color(1f, 0.54f, 0.48f), Text = d.Description, Tag = "Curse" })
                        .ToList();
            }
        }

        private void ClearGrid()
        {
            // Guards calls made before BuildCompendium has created the grid.
            if (grid == null) return;
            // Destroy only takes effect at the end of the frame, so the old cards stay counted as
            // children until then, next to any new cells made in the same frame.
            for (int i = grid.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(grid.GetChild(i).gameObject);
        }

        private void RefreshCompendium()
        {
            ClearGrid();

            // search is null only before the compendium is built, and an empty query matches every
            // entry.
            string q = search != null ? search.text.Trim() : "";
            // Case-insensitive substring match against name, description or tag. For example,
            // "uses" finds every joker whose tag has a uses count.
            var filtered = EntriesFor(tab).Where(e => q.Length == 0
                || e.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Tag.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // Rounds up. 61 entries give (61 + 29) / 30 = 3 pages; 0 entries still give 1 page, so
            // the label reads "1 / 1  ·  0".
            int pages = Mathf.Max(1, (filtered.Count + PerPage - 1) / PerPage);
            // Pulls page back into range when a search shrinks the list or an arrow steps past an
            // end.
            page = Mathf.Clamp(page, 0, pages - 1);

            foreach (var pair in tabBtns) pair.Value.Color = pair.Key == tab ? Palette.Purple : Grey;
            pageLabel.text = $"{page + 1} / {pages}  ·  {filtered.Count}";
            prevBtn.Interactable = page > 0;
            nextBtn.Interactable = page < pages - 1;

            // Page 2 of 61 entries skips 60 and shows the last one.
            var shown = filtered.Skip(page * PerPage).Take(PerPage).ToList();

            // A fixed grid, ten across.
            for (int i = 0; i < shown.Count; i++)
            {
                Entry e = shown[i];
                // Fills rows left to right. For example, i = 13 gives col 3 and row 1, so x = (3 -
                // 4.5) * 156 = -234 and y = 222 - 212 = 10. Columns 0 and 9 sit at -702 and 702.
                int col = i % 10, row = i / 10;
                // Ten 156px columns centred in the window, rows 212px apart.
                var pos = new Vector2((col - 4.5f) * 156f, 222 - row * 212f);

                // A card with a border in the entry's colour.
                var cell = UI.MakeImage("Entry", grid, new Vector2(148, 202), pos, new Color(1, 1, 1, 0.05f), 14, false);
                var outline = cell.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(e.Color.r, e.Color.g, e.Color.b, 0.45f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);

                var cellRt = cell.rectTransform;
                HoverTip.Attach(cell, $"<b><color=#{ColorUtility.ToHtmlStringRGB(e.Color)}>{e.Name}</color></b>  <size=15><color=#aaaaaa>{e.Tag}</color></size>\n{e.Text}");

                var iconPos = new Vector2(0f, 23f);
                if (e.Joker != null)
                {
                    // Builds a display-only card from a throwaway joker whose uses start full. It
                    // is scaled to 0.833 and snapped so it does not animate in, and cannot be
                    // dragged. Its click handler does nothing.
                    CardView card = CardView.Create(Core.Card.ForJoker("comp_" + e.Joker.Id, new Core.Joker { InstanceId = "comp", Def = e.Joker, UsesLeft = e.Joker.Uses }, e.Joker.Value), null, cellRt, iconPos, true);
                    // Sit in the cell, not draggable, with only a little idle motion.
                    card.TargetPos = iconPos;
                    card.TargetScale = 0.8333333f;
                    card.SnapScale(0.8333333f);
                    card.IdleAmount = 0.30f;
                    card.Draggable = false;
                    card.Clicked = _ => { };
                    card.SetInteractive(true);
                }
                else if (e.Relic != null)
                {
                    // Always 120.
                    float icon = Mathf.Min(120f, 124f);
                    Image portrait = RelicArt.Add(cellRt, e.Relic.Id, new Vector2(icon, icon), iconPos);
                    // A null portrait means the relic has no art, so a tinted gem drawn in the
                    // entry's colour stands in.
                    if (portrait == null)
                    {
                        var gem = UI.MakeImage("Gem", cellRt, new Vector2(icon * 0.7f, icon * 0.7f), iconPos,
                            e.Color * new Color(0.55f, 0.55f, 0.55f, 1f), (int)(icon * 0.35f), false);
                        UI.Dress(gem, e.Color, false, (int)(icon * 0.35f));
                        gem.raycastTarget = false;
                    }
                }
                else if (e.Drink != null)
                {
                    // The shop's wax-sealed bottle, exactly.
                    ShopView.Bottle(cellRt, iconPos, 110, e.Color);
                }
                else
                {
                    // A bare wax seal is a curse.
                    var seal = UI.MakeImage("Seal", cellRt, new Vector2(90, 90), iconPos, new Color(0.35f, 0.08f, 0.08f, 0.9f), 45, false);
                    UI.Dress(seal, e.Color, false, 45);
                    seal.raycastTarget = false;
                }

                // Nothing in here should swallow the pointer meant for the cell itself —
                // the HoverTip lives ON the cell.
                foreach (var g in cellRt.GetComponentsInChildren<Graphic>())
                    if (g != cell && g.GetComponentInParent<CardView>() == null) g.raycastTarget = false;

                var name = UI.MakeText("Name", cellRt, e.Name, 18, e.Color,
                    new Vector2(136, 24), new Vector2(0, -67), TextAnchor.MiddleCenter, FontStyle.Bold);
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Long names shrink from 18 down to 12 points to fit the 136-wide label.
                name.resizeTextForBestFit = true;
                name.resizeTextMinSize = 12;
                name.resizeTextMaxSize = 18;
                name.raycastTarget = false;

                UI.MakeText("Tag", cellRt, e.Tag, 13, new Color(1, 1, 1, 0.45f),
                    new Vector2(136, 18), new Vector2(0, -87), TextAnchor.MiddleCenter, FontStyle.Normal).raycastTarget = false;
            }
        }
    }
}
