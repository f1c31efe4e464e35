/*
 * Builds a modal card viewer once in Init: a dimmed full-screen backdrop, a centred panel with
 * title, subtitle, an empty body container and a Close button, all hidden. Each Show method calls
 * Open, which empties the body, sets the texts, starts the WindowFx open animation and raises the
 * viewer above its siblings; the method then fills the body with read-only mini cards built by
 * MiniCard. Close either animates out and clears the body when that finishes, or clears it at once
 * if the viewer is already hidden. The body is the only state shared between showings, so every
 * Open must clear it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    /// <summary>
    /// A full-screen viewer for a pile of cards: the background dims out, a
    /// panel fades in over it with the title, the cards themselves, and a CLOSE
    /// button. A click on the backdrop closes it again.
    /// </summary>
    public sealed class PileViewer : MonoBehaviour
    {
        private static readonly Vector2 PanelSize = new Vector2(1400f, 900f);

        private TableView table;
        private GameObject root;
        private Text title;
        private Text subtitle;
        private RectTransform body;
        private WindowFx fx;

        /// <summary>
        /// False while the close animation runs, even though root is still active, so callers treat
        /// a closing viewer as already shut.
        /// </summary>
        public bool IsOpen => root.activeSelf && !fx.Closing;

        public void Init(TableView table, RectTransform parent)
        {
            this.table = table;
            // The 8000-unit backdrop takes the dimming colour and its click calls Close.
            Image panel = UI.MakeImage("PileViewer", parent, new Vector2(8000f, 8000f), Vector2.zero, new Color(0f, 0f, 0f, 0.62f), 0, true);
            panel.gameObject.AddComponent<ClickArea>().OnClick = Close;
            root = panel.gameObject;

            Image stage = UI.MakeImage("Panel", panel.transform, PanelSize, Vector2.zero, new Color(0.07f, 0.08f, 0.1f, 0.98f), 22, true);
            UiAnchors.Tag(stage, "viewer");
            UI.Dress(stage, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.75f), true, 22, true);
            stage.gameObject.AddComponent<ClickArea>();

            title = UI.MakeText("Title", stage.transform, "", 38, Palette.Gold, new Vector2(1300f, 50f), new Vector2(0f, 400f), TextAnchor.MiddleCenter, FontStyle.Bold);
            subtitle = UI.MakeText("Sub", stage.transform, "", 18, new Color(1f, 1f, 1f, 0.7f), new Vector2(1300f, 50f), new Vector2(0f, 352f), TextAnchor.MiddleCenter, FontStyle.Normal);
            subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;

            body = UI.MakeRect("Body", stage.transform, new Vector2(1340f, 660f), new Vector2(0f, -10f));
            ButtonView.Create(stage.transform, "Close", new Vector2(220f, 54f), new Vector2(0f, -400f), new Color(0.35f, 0.36f, 0.4f), Close, 22);
            fx = WindowFx.Attach(root, stage.rectTransform, 0.9f);
            // Starting hidden matters: Close reads root.activeSelf to choose between animating out
            // and clearing at once.
            root.SetActive(false);
        }

        private void Open(string titleText, string sub)
        {
            ClearBody();
            title.text = titleText;
            subtitle.text = sub;
            fx.Open();
            root.transform.SetAsLastSibling();
        }

        /// <summary>Closes the viewer with fade and zoom, then clears the body.</summary>
        public void Close()
        {
            // Close called before Init finds root null and does nothing.
            if (root == null)
            {
                return;
            }
            Tooltip.Hide();
            if (root.activeSelf)
            {
                fx.Close(ClearBody);
            }
            else
            {
                ClearBody();
            }
        }

        private void ClearBody()
        {
            // Unity's Destroy takes effect at the end of the frame, so removing children while
            // looping over the body's transform does not disturb the loop.
            foreach (Transform c in body)
            {
                Destroy(c.gameObject);
            }
        }

        public void ShowDeck(Game g)
        {
            // Natural jokers share one key and other cards group by suit and rank; the same
            // "Suit_Rank" format is rebuilt below to look up each cell's count.
            string Key(Card c) => c.IsNaturalJoker ? "joker" : $"{c.Suit}_{c.Rank}";
            List<Card> all = g.DeckList();
            Open("Your Deck", $"{all.Count} Cards in your deck.");
            Dictionary<string, int> total = all.GroupBy(Key).ToDictionary(x => x.Key, x => x.Count());
            Suit[] suits = { Suit.Spades, Suit.Hearts, Suit.Clubs, Suit.Diamonds };
            // Four suit rows and then one joker row, 124 units apart: row 0 sits at y = 250 and
            // the joker row at 250 − 4·124 = −246.
            for (int row = 0; row < 5; row++)
            {
                float y = 250f - row * 124f;
                if (row < 4)
                {
                    Suit s = suits[row];
                    for (Rank r = Rank.A; r <= Rank.K; r++)
                    {
                        string key = $"{s}_{r}";
                        Card sample = Card.WithId(r, s, "view_" + key);
                        // A rank with an entry in Lightens is shown with BaseShift set to minus
                        // that amount.
                        if (g.S.Lightens.TryGetValue(r, out int by))
                        {
                            sample.BaseShift = -by; // upgrades applied to this rank show at their new value
                        }
                        // Columns step 92 units per rank, with the rank whose integer value is 7
                        // at x = 0.
                        CardView card = Cell(sample, new Vector2(((int)r - 7) * 92f, y), 0.5f, total, key);
                        UiAnchors.Tag(card, UiAnchors.ViewerCard(r, s));
                    }
                }
                else
                {
                    Cell(Card.NaturalJokerWithId("view_joker"), new Vector2(0f, y), 0.5f, total, "joker");
                }
            }
        }

        /// <summary>One 0.5-scale card plus its "×N" count beneath it; absent cards dim.</summary>
        private CardView Cell(Card sample, Vector2 pos, float scale, Dictionary<string, int> total, string key)
        {
            // A missing key leaves have at 0, so absent cards fade to 0.25 alpha and their label
            // reads "none".
            total.TryGetValue(key, out int have);
            CardView card = MiniCard(sample, pos, scale);
            if (have == 0)
            {
                card.gameObject.AddComponent<CanvasGroup>().alpha = 0.25f;
            }
            // The label sits below the card: half the scaled card height plus 13 units.
            UI.MakeText("Count", body, have == 0 ? "none" : "×" + have, 17, have == 0 ? new Color(1f, 1f, 1f, 0.3f) : Color.white, new Vector2(90f, 22f), pos + new Vector2(0f, -CardView.Height * scale / 2f - 13f), TextAnchor.MiddleCenter, FontStyle.Bold);
            return card;
        }

        /// <summary>
        /// The discard pile, oldest card first, showing at most the latest 70.
        /// </summary>
        public void ShowDiscard(Game g)
        {
            // With no current round the pile is empty and the subtitle reports that nothing has
            // been discarded.
            List<Card> pile = g.R?.DiscardPile ?? new List<Card>();
            const int shown = 70;
            // For 100 cards this skips 30 and keeps the last 70; for 20 cards Max(0, −50) keeps
            // all.
            List<Card> tail = pile.Skip(Mathf.Max(0, pile.Count - shown)).ToList();
            Open("Discard Pile", pile.Count == 0
                ? "Nothing has been Discarded yet."
                : $"{pile.Count} Card{(pile.Count == 1 ? "" : "s")}, oldest first — the last Card is the top." + (pile.Count > shown ? $"  (showing the latest {shown})" : ""));
            for (int i = 0; i < tail.Count; i++)
            {
                const int cols = 14;
                int col = i % cols;
                int row = i / cols;
                // Rows are centred on their own card count: with 20 cards the second row holds 6,
                // so the offset is 2.5 and x runs from −215 to +215.
                int inRow = Mathf.Min(cols, tail.Count - row * cols);
                Vector2 at = new Vector2((col - (inRow - 1) / 2f) * 86f, 240f - row * 120f);
                MiniCard(tail[i], at, 0.55f);
                // The last card in the list is the top of the pile and gets the "Top" label.
                if (i == tail.Count - 1)
                {
                    UI.MakeText("Top", body, "Top", 17, Palette.Gold, new Vector2(80f, 20f), at + new Vector2(0f, -CardView.Height * 0.55f / 2f - 12f), TextAnchor.MiddleCenter, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Every Joker the player owns, up to 30, ordered by name and then by
        /// uses left.
        /// </summary>
        public void ShowJokers(Game g)
        {
            // Jokers without a use limit sort as 99 uses, after the limited copies of the same
            // name.
            List<Joker> owned = g.S.JokerPile.OrderBy(j => j.Def.Name).ThenBy(j => j.UsesLeft ?? 99).ToList();
            Open("Your Jokers", $"{owned.Count} Jokers, shuffled each Round. You get 1 every {g.JokerInterval} of your Turns.");
            // At most 30 are drawn, three rows of 10, though the subtitle counts every owned
            // Joker.
            for (int i = 0; i < owned.Count && i < 30; i++)
            {
                Joker j = owned[i];
                const int cols = 10;
                int col = i % cols;
                int row = i / cols;
                int inRow = Mathf.Min(cols, owned.Count - row * cols);
                Vector2 at = new Vector2((col - (inRow - 1) / 2f) * 128f, 200f - row * 205f);
                MiniCard(Card.ForJoker("view_" + j.InstanceId, j, j.Def.Value), at, 0.95f);
            }
        }

        /// <summary>Builds one read-only card at reduced scale: no drag, no click.</summary>
        private CardView MiniCard(Card card, Vector2 pos, float scale)
        {
            // The targets and SnapScale both get the scale, so the card is placed at its final
            // size rather than its default one.
            CardView c = CardView.Create(card, table, body, pos, true);
            c.TargetPos = pos;
            c.TargetScale = scale;
            c.SnapScale(scale);
            c.IdleAmount = 0.25f;
            c.Draggable = false;
            // The card stays interactive, but dragging is off and clicks go to an empty handler,
            // so nothing in the viewer can be played.
            c.Clicked = _ => { };
            c.SetInteractive(true);
            return c;
        }
    }
}
