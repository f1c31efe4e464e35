using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LeastCount.View
{
    // One shared tooltip for the whole table, shown for the element under the mouse.
    // The panel sits above the hovered element, or below it when there is no room,
    // and is clamped inside the table.
    public static class Tooltip
    {
        // Two sizes; a call site can ask for the small one.
        static RectTransform panel;
        static RectTransform bigPanel, smallPanel;
        static Image bigTrim, smallTrim;
        static readonly Color DefaultTrim = new Color(1f, 0.8f, 0.3f, 0.7f);
        static MixedText text, bigText, smallText;
        static RectTransform root;

        const float BigWidth = 690f, Pad = 30f, FontSize = 26f;
        const float SmallWidth = 300f, SmallFont = 20f;
        static float Width => panel == smallPanel ? SmallWidth : BigWidth;

        // Markup sizes are written for the small panel; this scales them to the panel shown.
        static float SizeScale => (panel == smallPanel ? SmallFont : FontSize) / SmallFont;

        // The last tip shown, so a change of Alt can show it again with its terms folded open or shut.
        static (string, RectTransform, bool, Color?) last;
        /// <summary>
        /// Kept in step by ShowTerms too, so a Show does not trigger a second one from Tick.
        /// </summary>
        static bool altWas;

        public static void Init(RectTransform tableRoot)
        {
            // Must be set before MakePanel, which parents both panels to it.
            root = tableRoot;
            (bigPanel, bigText, bigTrim) = MakePanel("Tooltip", BigWidth, FontSize);
            (smallPanel, smallText, smallTrim) = MakePanel("SmallTooltip", SmallWidth, SmallFont);
            panel = bigPanel;
            text = bigText;
        }

        // Built once and kept hidden until Show places it.
        static (RectTransform, MixedText, Image) MakePanel(string name, float width, float font)
        {
            var trim = UI.MakeImage(name, root, new Vector2(width, 90), Vector2.zero,
                new Color(0.06f, 0.06f, 0.09f, 0.97f), 10, false);
            var border = UI.Dress(trim, DefaultTrim, false, 10, true);
            var panel = trim.rectTransform;
            // Pivot at the bottom centre, so anchoredPosition is the panel's bottom edge and it
            // grows upward.
            panel.pivot = new Vector2(0.5f, 0f);
            var text = MixedText.Make("Text", panel, (int)font, Color.white, width - Pad, Vector2.zero,
                MixedText.Align.Center);
            // The panel never catches the pointer meant for the element beneath it.
            trim.raycastTarget = false;
            panel.gameObject.SetActive(false);
            // The trim returned here is the image Show tints.
            return (panel, text, border);
        }

        // border: tints the panel's trim in place of the default colour.
        public static void Show(string content, RectTransform target, bool small = false, Color? border = null)
        {
            // Before Init or with no content, nothing is shown and the last tip is left as it was.
            if (bigPanel == null || string.IsNullOrEmpty(content)) return;
            // Recorded unscaled, so Tick can replay it exactly.
            last = (content, target, small, border);
            var other = small ? bigPanel : smallPanel;
            // Only one of the two panels is ever open at a time.
            if (other.gameObject.activeSelf) other.gameObject.SetActive(false);
            panel = small ? smallPanel : bigPanel;
            text = small ? smallText : bigText;
            var trim = small ? smallTrim : bigTrim;
            // The given colour's own alpha is ignored; the trim is always drawn at 0.85.
            if (trim != null) { var c = border ?? DefaultTrim; trim.color = new Color(c.r, c.g, c.b, 0.85f); }

            // A panel that is already open is not faded in again.
            bool wasOpen = panel.gameObject.activeSelf;
            // wasOpen has to be read before this line, which always makes it true.
            panel.gameObject.SetActive(true);
            // Markup sizes are scaled to the font of the panel being shown.
            string shown = Regex.Replace(content, @"<size=(\d+)>",
                m => $"<size={Mathf.RoundToInt(int.Parse(m.Groups[1].Value) * SizeScale)}>");
            // Fit starts at Width minus Pad (660 on the big panel) but may widen by up to 144 to
            // avoid an orphan, so w can reach 834.
            float w = Fit(text, shown, Width - Pad) + Pad;
            // Never shorter than 36 + 30 = 66.
            float h = Mathf.Max(36f, text.Height) + Pad;
            panel.sizeDelta = new Vector2(w, h);
            ((RectTransform)text.transform).anchoredPosition = new Vector2(0, h / 2f - 15f);

            // Centered on the target, floating just above it — or below when there is no
            // room above, so a tooltip over the opponent row never runs off the screen.
            Vector3 world = target.TransformPoint(new Vector3(0, target.rect.yMax, 0));
            Vector2 pos = root.InverseTransformPoint(world);
            pos.y += 8f;
            // 530 is the top limit in table space. Below the target, the panel's top sits 8 under
            // the target's bottom edge.
            if (pos.y + h > 530f)
            {
                Vector3 below = target.TransformPoint(new Vector3(0, target.rect.yMin, 0));
                pos.y = root.InverseTransformPoint(below).y - h - 8f;
            }
            // The whole width is kept within ±940. For example, w = 400 keeps the centre between
            // -740 and 740.
            pos.x = Mathf.Clamp(pos.x, -940f + w / 2f, 940f - w / 2f);
            panel.anchoredPosition = pos;
            panel.SetAsLastSibling();
            // Given the raw content; ShowTerms strips the markup itself.
            ShowTerms(content, pos, w, h);
            // Fades in only on first opening, not on a refresh or when Alt changes.
            if (!wasOpen) UiFade.Play(panel.gameObject, 0.12f);
        }

        // Lays the text out at the widest allowed width, then shrinks the panel to the
        // width the text actually uses.
        static float Fit(MixedText t, string s, float max)
        {
            t.Width = max;
            t.Set(s);

            // Widen a little while a word is left alone on the last line.
            for (int g = 0; g < 6 && t.Orphan; g++) { t.Width += 24f; t.Set(s); }

            // Shrink to the used width, unless that adds a line or leaves a word alone.
            float width = t.Width;
            int lines = t.LineCount;
            // Rounded up, plus 6 of slack so the last glyph is not clipped into a new line.
            float used = Mathf.Min(width, Mathf.Ceil(t.UsedWidth) + 6f);
            // Only worth a second layout when it saves more than one unit.
            if (used < width - 1f)
            {
                t.Width = used;
                t.Set(s);
                if (t.LineCount > lines || t.Orphan) { t.Width = width; t.Set(s); }
            }
            return t.Width;
        }

        static bool AltHeld()
        {
            var k = Keyboard.current;
            // With no keyboard present, Alt always counts as released.
            return k != null && k.altKey.isPressed;
        }

        // Shows the open tip again when Alt changes, so its sub-terms fold open or shut.
        public static void Tick()
        {
            bool alt = AltHeld();
            if (alt == altWas) return;
            altWas = alt;
            // Replayed only while a panel is open and its target still exists and is active.
            if ((bigPanel != null && bigPanel.gameObject.activeSelf
                || smallPanel != null && smallPanel.gameObject.activeSelf)
                && last.Item2 != null && last.Item2.gameObject.activeInHierarchy)
                Show(last.Item1, last.Item2, last.Item3, last.Item4);
        }

        // Whether the plain tip text mentions a term, allowing for its inflections and
        // leaving out phrases that merely contain its word.
        static bool Mentions(string plain, string name)
        {
            // Lookbehinds and lookaheads drop names that sit inside longer phrases. Any other name
            // must match as a whole word.
            string pat = name == "Wild" ? @"(?<!Joker's )\bWild\b(?! Card| Jokers)"
                : name == "Gilded" ? @"(?<!the )\bGilded\b"
                : name == "Natural Joker" ? @"\bNatural Jokers?\b"
                : name == "Stand-in" ? @"\bStand-ins?\b"
                : name == "Clung" ? @"\bClung\b"
                : name == "Clinging" ? @"\b(Clinging|Clings?)\b"
                : name == "Exiled" ? @"\bExile[sd]?\b"
                : name == "Heal" ? @"\bHeal(s|ed|ing)?\b"
                : name == "Face" ? @"\bFace Cards?\b"
                : name == "Match" ? @"\bMatch(es|ed|ing)?\b"
                : name == "Drink" ? @"(?<!Round |Show )\bDrinks?\b"
                : name is "Round Drink" or "Show Drink" ? $@"\b{name}s?\b"
                : name == "Hearts" ? @"(?<!Bleeding |\bof )\bHearts?\b"
                : name == "Diamonds" ? @"(?<!\bof )\bDiamonds?\b(?! Mine)"
                : name == "Clubs" ? @"(?<!\bof )\bClubs?\b"
                : name == "Spades" ? @"(?<!\bof )\bSpades?\b(?! Edge)"
                : name is "Raise" or "Replace" or "Devour" or "Manifest" or "Trap"
                    ? $@"\b{name}(s|d|ed)?\b"
                : $@"\b{Regex.Escape(name)}\b";
            // These are matched regardless of letter case.
            return Regex.IsMatch(plain, pat, name is "Gate Rank" or "Multi-Discard"
                or "Middle Card" or "Face" ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        // The terms the text mentions. Shifted carries an amount, so it becomes one entry
        // per amount found, each saying what that amount means.
        static List<(string, string)> Named(string plain, List<(string, string)> terms)
        {
            var list = new List<(string, string)>();
            foreach (var t in terms)
            {
                if (!Mentions(plain, t.Item1)) continue;
                if (t.Item1 != "Shifted") { list.Add(t); continue; }
                // "Shifted +2 … Shifted -1" gives two entries, "Worth 2 more" and "Worth 1 less".
                // Duplicates are dropped and first-seen order is kept. Zero prints as "+0".
                var vals = Regex.Matches(plain, @"\bShifted ([+-]\d+)")
                    .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
                // A Shifted mention with no amount keeps the general entry.
                if (vals.Count == 0) list.Add(t);
                foreach (int v in vals)
                    list.Add(($"Shifted {v:+0;-0}", v >= 0
                        ? $"Worth {v} more this Round" : $"Worth {-v} less this Round"));
            }
            return list;
        }

        // Shifted entries share one base name whatever their amount.
        static string BaseName(string name) => name.StartsWith("Shifted") ? "Shifted" : name;

        // Terms that belong to another: a mention of the key shows the term it comes from,
        // with the key listed beneath it.
        static readonly Dictionary<string, string> Source = new Dictionary<string, string>
        {
            ["Stand-in"] = "Replace", ["Leeched"] = "Clinging", ["Drag"] = "Avalanche",
            ["Clung"] = "Clinging", ["Risen"] = "Raise", ["Fed"] = "Devour",
        };

        static void ShowTerms(string content, Vector2 mainPos, float mainW, float mainH)
        {
            var terms = Keywords.Terms.ToList();
            // Markup is stripped so tags cannot split or fake a match.
            var plain = Regex.Replace(content, @"<[^>]*>", "");
            var seen = new HashSet<string>();
            var picked = new List<(string, string)>();
            foreach (var t in Named(plain, terms))
            {
                string source = Source.GetValueOrDefault(t.Item1, t.Item1);
                // Deduplicated by source, so a term and one that comes from it appear once.
                if (!seen.Add(source)) continue;
                picked.Add(source == t.Item1 ? t
                    : terms.First(x => x.Item1 == source));
            }

            // Each term lists its sub-terms: the terms that come from it and the terms its
            // own definition mentions. One already shown at the top level is not repeated.
            var sublists = new List<List<(string, string)>>();
            foreach (var p in picked)
            {
                var sub = new List<(string, string)>();
                // A fresh copy per term: top-level terms are never repeated, and duplicates are
                // dropped within one term's list only.
                var have = new HashSet<string>(seen);
                foreach (var kv in Source)
                    if (kv.Value == BaseName(p.Item1) && have.Add(kv.Key))
                        sub.Add(terms.First(x => x.Item1 == kv.Key));
                foreach (var t in Named(p.Item2, terms))
                    if (BaseName(t.Item1) != BaseName(p.Item1) && have.Add(t.Item1)) sub.Add(t);
                sublists.Add(sub);
            }
            // Sub-terms show only while Alt is held; a hint tells when some are folded away.
            bool open = altWas = AltHeld();
            // When folded, the lists are emptied but kept, since their counts still decide the
            // hint.
            var shownSubs = sublists.Select(l => open ? l : new List<(string, string)>()).ToList();

            // Side panels are made as needed and reused.
            int count = picked.Count + shownSubs.Sum(s => s.Count);
            // The pool only grows; spare panels are hidden at the end.
            while (sides.Count < count)
            {
                var panel = UI.MakeImage("Term", root, new Vector2(SideWidth, 60), Vector2.zero,
                    new Color(0.08f, 0.07f, 0.11f, 0.97f), 10, false);
                UI.Dress(panel, new Color(0.75f, 0.58f, 1f, 0.6f), false, 10, false);
                panel.raycastTarget = false;
                panel.rectTransform.pivot = new Vector2(0.5f, 1f);
                // A hint in the bottom-right corner, shown on a term whose sub-terms are folded away.
                var hint = MixedText.Make("Hint", panel.transform, 14, new Color(1f, 1f, 1f, 0.45f),
                    400f, Vector2.zero, MixedText.Align.Left);
                hint.Set("Hold <b>Alt</b> for more information");
                var hintRect = hint.transform as RectTransform;
                // The hint is measured, then laid out again at exactly its used width.
                hint.Width = Mathf.Ceil(hint.UsedWidth) + 4f;
                hint.Set("Hold <b>Alt</b> for more information");
                hintRect.anchorMin = hintRect.anchorMax = new Vector2(1f, 0f);
                hintRect.pivot = new Vector2(1f, 0f);
                hintRect.anchoredPosition = new Vector2(-10f, 6f);
                sides.Add(new Side
                {
                    Panel = panel.rectTransform, Hint = hintRect,
                    Text = MixedText.Make("Text", panel.transform, (int)SideFont,
                        Color.white, 394f, Vector2.zero, MixedText.Align.Center),
                });
            }

            // Every column is measured before any is placed, so the stack as a whole can be
            // kept inside the screen.
            int i = 0;
            var cols = new List<(int, float, float, List<(int, float)>)>();
            // Pool indices run term, its sub-terms, next term, and so on, matching count.
            foreach (var (t, gi) in picked.Select((d, k) => (d, k)))
            {
                int n = i++;
                float termH = SideHeight(n, t, SideFont, !open && sublists[gi].Count > 0);
                var subs = new List<(int, float)>();
                foreach (var s in shownSubs[gi]) { int m = i++; subs.Add((m, SideHeight(m, s, SubFont, false))); }
                float subsH = subs.Sum(x => x.Item2) + SideGap * Mathf.Max(0, subs.Count - 1);
                // A column is as tall as the taller of its term and its sub-term stack.
                cols.Add((n, Mathf.Max(termH, subsH), termH, subs));
            }

            bool stacked = cols.Any(c => c.Item4.Count > 0);
            // 430 for one column; 860 when any sub-terms are shown.
            float sideW = SideWidth + SideGap + (stacked ? SideWidth + SideGap : 0f);
            bool right = mainPos.x + mainW / 2f + sideW <= 950f;
            bool left = mainPos.x - mainW / 2f - sideW >= -950f;
            // Right is preferred. When neither side fits, the stack goes on the side toward the
            // screen centre.
            bool onRight = right || (!left && mainPos.x < 0);
            float sign = onRight ? 1f : -1f;
            // Example: a main panel at x 0, 400 wide, on the right gives x1 = 200 + 10 + 210 = 420
            // and x2 = 850.
            float x1 = (onRight ? mainPos.x + mainW / 2f : mainPos.x - mainW / 2f) + sign * (SideWidth / 2f + SideGap);
            float x2 = x1 + sign * (SideWidth + SideGap);
            float totalH = cols.Sum(c => c.Item2) + SideGap * Mathf.Max(0, cols.Count - 1);
            // Side panels hang from their tops. The stack starts level with the main panel's top,
            // raised if needed to keep its bottom above -530. Example: top -100, totalH 500 gives
            // -30.
            float pos = Mathf.Max(mainPos.y + mainH, -530f + totalH);
            void Put(int j, float x, float top, float height, float ownH)
            {
                var p = sides[j];
                p.Panel.sizeDelta = new Vector2(SideWidth, height);
                ((RectTransform)p.Text.transform).anchoredPosition = new Vector2(0, height / 2f - 11f - (height - ownH) / 2f);
                p.Panel.anchoredPosition = new Vector2(x, top);
                p.Panel.SetAsLastSibling();
            }
            foreach (var (n, h, termH, subs) in cols)
            {
                Put(n, x1, pos, h, termH);
                // Sub-terms stack beside their term, from its top down.
                float y = pos;
                foreach (var (m, sh) in subs) { Put(m, x2, y, sh, sh); y -= sh + SideGap; }
                // The next column starts below this one.
                pos -= h + SideGap;
            }
            // Every panel SideHeight activated is used; any beyond count are left over from
            // earlier tips.
            for (int j = count; j < sides.Count; j++) sides[j].Panel.gameObject.SetActive(false);
        }

        // Side panels for the terms a tip mentions.
        const float SideWidth = 420f, SideFont = 22f, SideGap = 10f, HintH = 20f;
        // Sub-terms are drawn a little smaller.
        const float SubFont = 19f;
        static readonly List<Side> sides = new List<Side>();

        public static void Hide()
        {
            if (bigPanel != null) bigPanel.gameObject.SetActive(false);
            if (smallPanel != null) smallPanel.gameObject.SetActive(false);
            foreach (var p in sides) if (p.Panel != null) p.Panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// i must already exist in the pool. This call also activates the panel.
        /// </summary>
        internal static float SideHeight(int i, (string, string) term, float font, bool hint)
        {
            var p = sides[i];
            p.Panel.gameObject.SetActive(true);
            p.Hint.gameObject.SetActive(hint);
            // Every side panel lays out at the same width.
            p.Text.Width = 394f;
            // Measured at the font it will be drawn at.
            p.Text.Set($"<size={Mathf.RoundToInt(font)}><color=#e8c070>{term.Item1}</color>\n{term.Item2}</size>");
            // Example: text 80 high gives 80 + 22 = 102, plus 20 when the hint shows.
            return Mathf.Max(Pad, p.Text.Height) + SideFont + (hint ? HintH : 0f);
        }

        sealed class Side { public RectTransform Panel; public MixedText Text; public RectTransform Hint; }
    }
}
