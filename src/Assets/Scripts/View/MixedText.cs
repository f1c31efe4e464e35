/*
 * Lays out rich text inside a fixed width as child UI Text objects, doing its own tokenizing,
 * measuring, wrapping and alignment instead of letting Text wrap. Set runs in three passes: it
 * wraps keywords in control-character markers, turns tags, spaces, newlines and text into Words
 * made of styled Pieces, greedily wraps the Words into lines while noting which lines ended by
 * wrapping, then emits one Text per stretch of same-styled pieces, all sitting on the line's
 * shared baseline. Every measurement goes through one static TextGenerator, and the space,
 * line-height and ascent results are cached per style across all instances. Set uses the rect,
 * width, size, colour and alignment that Make assigns; rt is set nowhere else.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    /// <summary>
    /// Rich text wrapped into a fixed width, laid out as child UI.Text runs: one
    /// Text per run of same-styled words on a line, with the wrapping done here.
    ///
    /// Understands <color=#hex>, <size=N>, <b> and <i>; game keywords and numbers
    /// are drawn at display weight.
    /// </summary>
    public sealed class MixedText : MonoBehaviour
    {
        public enum Align { Left, Center, Justify }

        /// <summary>
        /// The capture group makes Regex.Split keep the matched numbers as their own elements, so
        /// "+$5x" splits into "", "+$5" and "x". The sign may be '+' or U+2212, and a currency sign
        /// may also stand alone.
        /// </summary>
        static readonly Regex NumberRx = new("([+−]?[$£]?\\d+(?:\\.\\d+)?|[$£])", RegexOptions.Compiled);
        /// <summary>
        /// Alternatives are tried in order: a known tag (group 1 is the slash, group 2 the name,
        /// group 3 the value), a keyword marker, a newline, a run of spaces, plain text, and
        /// finally a lone '&lt;'. An unknown tag such as "&lt;u&gt;" therefore becomes the text
        /// "&lt;" followed by "u&gt;".
        /// </summary>
        static readonly Regex TokenRx = new(@"<(/?)(b|i|color|size)(?:=([^>]*))?>|\u0001|\u0002|\n| +|[^<\u0001\u0002\n ]+|<", RegexOptions.Compiled);

        /// <summary>
        /// Child objects made by MakeRun; every Set destroys them before building new ones.
        /// </summary>
        readonly List<GameObject> runs = new();

        RectTransform rt;
        public RectTransform rectTransform => rt;
        float width;
        int size;
        Color color;
        Align align;

        /// <summary>
        /// Shared by all instances, so measuring and Ascent's Populate call reuse one generator.
        /// </summary>
        static readonly TextGenerator gen = new();

        /// <summary>
        /// Keyed by (display face, italic, pixel size); entries are never removed.
        /// </summary>
        static readonly Dictionary<(bool, bool, int), float> spaceCache = new();
        static readonly Dictionary<(bool, bool, int), float> lineCache = new();

        static readonly Dictionary<(bool, bool, int), float> ascentCache = new();

        public float Width
        {
            get => width;
            set => width = value;
        }
        public float Height { get; private set; }
        /// <summary>Width of the widest line after wrapping.</summary>
        public float UsedWidth { get; private set; }
        /// <summary>Lines after wrapping.</summary>
        public int LineCount { get; private set; }
        /// <summary>True when a wrapped paragraph ends in a line of a single word
        /// or of a few characters.</summary>
        public bool Orphan { get; private set; }

        /// <summary>
        /// The rect starts 10 high with a top-centre pivot, so pos marks the top edge and the
        /// height Set assigns grows downward.
        /// </summary>
        public static MixedText Make(string name, Transform parent, int size, Color color,
                                     float width, Vector2 pos, Align align = Align.Left)
        {
            var rt = UI.MakeRect(name, parent, new Vector2(width, 10f), pos);
            rt.pivot = new Vector2(0.5f, 1f);
            var x = rt.gameObject.AddComponent<MixedText>();
            x.rt = rt; x.width = width; x.size = size; x.color = color; x.align = align;
            return x;
        }

        // Names and game terms drawn at display weight.
        static Regex keywordRx;

        /// <summary>
        /// Built once, on first use, from the content lists as they are at that moment.
        /// Alternatives are sorted longest first because regex alternation takes the first one that
        /// matches, so "Natural Jokers" wins over "Joker".
        /// </summary>
        static Regex KeywordRx
        {
            get
            {
                if (keywordRx != null) return keywordRx;
                var kws = new HashSet<string>
                {
                    "Abel", "Balthazar", "Cain", "Damian",
                    "The House", "House", "Bizarre Lounge", "Bizarre", "Lounge",
                    "Ledger", "Show", "Shows", "Ante", "HP",
                    "Natural Joker", "Natural Jokers", "Joker", "Jokers",
                    "Curse", "Curses",
                    "Ace", "Aces", "King", "Kings", "Queen", "Queens", "Jack", "Jacks",
                    "Hearts", "Diamonds", "Clubs", "Spades",
                    "Common", "Uncommon", "Rare", "Legendary",
                    "Deck Change", "Round Drink", "Show Drink", "Show Limit", "Hand Size", "Joker Tempo",
                };
                // Item names.
                foreach (var jd in Core.Content.ShopJokers) kws.Add(jd.Name);
                kws.Add(Core.Content.Whittle.Name);
                foreach (var rd in Core.Content.ShopRelics) kws.Add(rd.Name);
                foreach (var cd in Core.Content.Debuffs) kws.Add(cd.Name);
                foreach (var dd in Core.Drinks.All) kws.Add(dd.Name);
                // Glossary terms with their plural and verb forms, so they come
                // out bolded without listing each by hand.
                foreach (var (term, _) in Core.Keywords.Terms)
                {
                    kws.Add(term);
                    // Multi-word terms only gain a plain "s" plural.
                    if (term.Contains(" "))
                    {
                        kws.Add(term + "s");
                    }
                    else
                    {
                        // A term ending in 'e' also gets its "-ing" form from the stem, so a term
                        // such as "Stake" yields both "Staking" and "Stakeing".
                        var stem = term.EndsWith("e") ? term[..^1] : term;
                        foreach (var w in new[] { term + "s", term + "es", term + "ed", term + "d", stem + "ing", term + "ing" })
                            kws.Add(w);
                    }
                }
                // Hyphenated form.
                kws.Add("Multi-Discard");
                // Verb forms the glossary doesn't cover.
                foreach (var w in new[] { "Cling", "Clings", "Raised", "Raises", "Replaced", "Replaces", "Devours", "Devoured", "Manifested", "Manifests", "Traps", "Stand-ins", "Exile", "Exiles", "Dragged", "Dragging", "Disguise", "Disguises" })
                    kws.Add(w);
                // Generic game-term words that appear across copy without being
                // specific Joker/Relic/Debuff names. Capitalised and lowercase
                // forms both so 'Start' and 'start' both bold.
                foreach (var w in new[] { "Start", "Starts", "End", "Ends", "Turn", "Turns", "Round", "Rounds",
                                           "Discard", "Discards", "Discarded", "Draw", "Draws", "Drawn", "Drew",
                                           "Card", "Cards", "Rank", "Ranks", "Suit", "Suits", "Value", "Values",
                                           "Total", "Totals", "Hand", "Hands", "Enemy", "Enemies", "Joker", "Jokers" })
                {
                    kws.Add(w);
                    // The lowercase copy lets mid-sentence uses match as well.
                    kws.Add(w.ToLowerInvariant());
                }
                // Deck change names.
                foreach (Core.DeckChangeKind kind in System.Enum.GetValues(typeof(Core.DeckChangeKind)))
                    kws.Add(Core.Game.DeckChangeName(kind));
                // Empty names are dropped because an empty alternative would match zero characters
                // almost everywhere and insert empty marker pairs.
                var alts = string.Join("|", kws.Where(w => !string.IsNullOrEmpty(w))
                    .OrderByDescending(w => w.Length).Select(Regex.Escape));
                // The lookarounds stop matches inside a longer word or straight after an
                // apostrophe. The extra alternatives catch rank plurals such as "7s", "10s" and
                // "As", and a lone J, Q or K.
                keywordRx = new Regex(@"(?<![\w'’])(?:" + alts + @"|(?:10|[2-9]|[AJQK])s|[JQK])(?![\w’])",
                    RegexOptions.Compiled);
                return keywordRx;
            }
        }

        /// <summary>
        /// These control characters bracket keywords. TokenRx reads each one as its own token and
        /// keeps them out of plain-text tokens.
        /// </summary>
        const char KwOn = '\u0001';
        const char KwOff = '\u0002';

        static string MarkKeywords(string s)
        {
            var sb = new StringBuilder();
            foreach (var part in Regex.Split(s, @"(<[^>]*>)"))
            {
            if (part.StartsWith("<") && part.EndsWith(">"))
            {
                sb.Append(part);
                continue;
            }
            sb.Append(KeywordRx.Replace(part, m => KwOn + m.Value + KwOff));
        }
            return sb.ToString();
        }

        /// <summary>
        /// Same compares every field, Num included, so a number run never merges with a bold or
        /// keyword run. Px passes false as the display flag for a number run, so it gets body
        /// sizing while ApplyFace still uses the display face.
        /// </summary>
        struct Style
        {
            public bool Display, Italic; public int Size; public Color Color;
            // Number run: display face, but sized as body text.
            public bool Num;
            public int Px => Fonts.FaceSize(Display && !Num, Size);
            public bool Same(Style o) => Display == o.Display && Num == o.Num && Italic == o.Italic && Size == o.Size && Color == o.Color;
        }
        sealed class Piece { public string Text; public Style Style; public float W; }
        /// <summary>
        /// W is the sum of piece widths. SpaceAfter is the measured gap before the next word.
        /// BreakAfter marks a newline.
        /// </summary>
        sealed class Word
        {
            public float W, SpaceAfter;
            public bool BreakAfter;
            public readonly List<Piece> Pieces = new();
        }

        public void Set(string rich)
        {
            foreach (var r in runs) if (r) Destroy(r);
            runs.Clear();
            // Empty input zeroes the metrics and collapses the rect to zero height.
            if (string.IsNullOrEmpty(rich)) { Height = 0; UsedWidth = 0; LineCount = 0; Orphan = false; rt.sizeDelta = new Vector2(width, 0); return; }

            // Pass 1: split into words at spaces and newlines; each word is a list
            // of pieces, one per style.
            var words = new List<Word>();
            var cur = new Word();
            var colors = new Stack<Color>();
            var sizes = new Stack<int>();
            // Counters rather than flags, so nested tags balance. A stray closing tag can push a
            // counter below zero, and bold then stays off until enough opening tags arrive.
            int bold = 0, italic = 0;
            bool kw = false;

            // A snapshot of the current style: the innermost colour and size come from the stack
            // tops, otherwise the component defaults.
            Style Now()
            {
                return new Style
                {
                    Display = bold > 0 || kw, Italic = italic > 0,
                    Size = sizes.Count > 0 ? sizes.Peek() : size,
                    Color = colors.Count > 0 ? colors.Peek() : color,
                };
            }

            // Closes the current word and records the gap after it. If the word is empty and this
            // is not a newline, the gap is added to the previous word, so spaces at the very start
            // are dropped and a space, tag, space sequence sums. A newline always adds a word,
            // even an empty one, so blank lines survive.
            void Next(float space, bool brk)
            {
                if (cur.Pieces.Count > 0 || brk)
                {
                    cur.SpaceAfter = space; cur.BreakAfter = brk;
                    words.Add(cur); cur = new Word();
                }
                else if (words.Count > 0) words[words.Count - 1].SpaceAfter += space;
            }

            foreach (Match m in TokenRx.Matches(MarkKeywords(rich)))
            {
                string t = m.Value;
                if (m.Groups[2].Success)
                {
                    bool close = m.Groups[1].Value == "/";
                    switch (m.Groups[2].Value)
                    {
                        case "b": bold += close ? -1 : 1; break;
                        case "i": italic += close ? -1 : 1; break;
                        case "color":
                            if (close) { if (colors.Count > 0) colors.Pop(); }
                            else colors.Push(ColorUtility.TryParseHtmlString(m.Groups[3].Value.Trim('"'), out var c) ? c : Now().Color);
                            break;
                        case "size":
                            if (close) { if (sizes.Count > 0) sizes.Pop(); }
                            else sizes.Push(int.TryParse(m.Groups[3].Value, out var v) ? v : Now().Size);
                            break;
                    }
                    continue;
                }
                if (t[0] == KwOn) { kw = true; continue; }
                if (t[0] == KwOff) { kw = false; continue; }
                if (t == "\n") { Next(0, true); continue; }
                // Measured in the style in force at the space, times the run length: three spaces
                // give 3 × SpaceWidth.
                if (t[0] == ' ') { Next(SpaceWidth(Now()) * t.Length, false); continue; }
                // Splits a text token around numbers, so "x2" yields the pieces "x" and "2".
                foreach (var seg in NumberRx.Split(t))
                {
                    if (seg.Length == 0) continue;
                    var s = Now();
                    // A segment that is a whole number (or a lone currency sign)
                    // becomes a number run.
                    if (!s.Display && NumberRx.IsMatch(seg) && NumberRx.Match(seg).Length == seg.Length)
                    { s.Display = true; s.Num = true; }
                    var lastPiece = cur.Pieces.Count > 0 ? cur.Pieces[^1] : null;
                    // Adjacent segments in the same style join one piece, for example across a tag
                    // that changes nothing.
                    if (lastPiece != null && lastPiece.Style.Same(s)) lastPiece.Text += seg;
                    else cur.Pieces.Add(new Piece { Text = seg, Style = s });
                }
            }
            // Flushes the final word; it is kept only if it has pieces.
            Next(0, false);

            foreach (var w in words)
            {
                // Each piece is measured on its own, so kerning across a style boundary is not
                // counted.
                foreach (var p in w.Pieces) p.W = Measure(p.Text, p.Style);
                w.W = w.Pieces.Sum(p => p.W);
            }

            // Pass 2: greedy wrap.
            var lines = new List<List<Word>> { new List<Word>() };
            // breaks[i] is true when line i ended because the next word did not fit, and false
            // when it ended at a newline or the end of the text.
            var breaks = new List<bool> { false };
            var lineW = 0f;
            foreach (var w in words)
            {
                var line = lines[lines.Count - 1];
                // lineW already includes the previous word's trailing gap. With width 100 and a
                // line holding a 40-wide word with a 5 gap, a 60-wide word gives 45 + 60 = 105 >
                // 100, so it wraps. A word wider than the box still goes onto an empty line and
                // overflows.
                if (line.Count > 0 && lineW + w.W > width)
                {
                    breaks[breaks.Count - 1] = true; // wrapped, not paragraph-final
                    line = new List<Word>(); lines.Add(line); breaks.Add(false); lineW = 0;
                }
                // A newline's empty word adds nothing, but its break below still opens a fresh
                // line.
                if (w.Pieces.Count > 0) { line.Add(w); lineW += w.W + w.SpaceAfter; }
                if (w.BreakAfter) { lines.Add(new List<Word>()); breaks.Add(false); lineW = 0; }
            }
            // Blank lines are not counted, though pass 3 still gives them height.
            LineCount = lines.Count(l => l.Count > 0);
            // The last line of a wrapped paragraph is an orphan when it holds a
            // single word, or several words of three characters in all.
            Orphan = false;
            for (int i = 1; i < lines.Count; i++)
            {
                // Line i must end its paragraph, while the line before it wrapped and is not
                // empty.
                if (breaks[i] || !breaks[i - 1] || lines[i].Count <= 0) continue;
                // Either a single word or at most three characters in all, so "a b" (2 characters)
                // counts.
                if (lines[i].Count != 1 && lines[i].Sum(w => w.Pieces.Sum(p => p.Text.Length)) > 3) continue;
                Orphan = true;
            }

            // Pass 3: one Text per run of same-styled words on a line.
            float y = 0;
            float widest = 0;
            for (int l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                // Centred text, and a justified paragraph that fits on one line.
                var centred = align == Align.Center || (align == Align.Justify && (l == 0 || !breaks[l - 1]) && !breaks[l]);
                float justifyGap = 0;
                var flat = line.SelectMany(w => w.Pieces).ToList();
                // Every run on a line shares the largest ascent as its baseline. An empty line
                // falls back to the body style.
                var lineAsc = flat.Count > 0 ? flat.Max(p => Ascent(p.Style)) : Ascent(new Style { Size = size });
                var maxDesc = flat.Count > 0 ? flat.Max(p => LineHeight(p.Style) - Ascent(p.Style)) : 0;
                // An empty line is 0.6 of a body line high, so blank lines are shorter than text
                // lines.
                var lineH = flat.Count > 0 ? lineAsc + maxDesc : LineHeight(new Style { Size = size }) * 0.6f;
                float used = 0;
                // Natural width of the line, without the last word's trailing gap.
                for (int i = 0; i < line.Count; i++) used += line[i].W + (i < line.Count - 1 ? line[i].SpaceAfter : 0);
                // Only wrapped lines with two or more words are stretched: width 300, used 240 and
                // 4 words give 20 extra per gap.
                if (align == Align.Justify && breaks[l] && line.Count > 1) justifyGap = (width - used) / (line.Count - 1);
                var centerX = centred ? (width - used) / 2 : 0;

                float x = centerX;
                var baseline = y + lineAsc;
                var sb = new StringBuilder();
                var open = null as Piece;
                float openX = 0;

                // Creates the open run with trailing spaces trimmed. It returns the run's right
                // edge from the created Text's preferredWidth, or x unchanged when no run is open.
                float flush()
                {
                    if (open == null) return x;
                    var s = sb.ToString().TrimEnd();
                    var end = openX + MakeRun(s, open.Style, openX, baseline).preferredWidth;
                    open = null; sb.Clear();
                    return end;
                }

                for (int w = 0; w < line.Count; w++)
                {
                    foreach (var p in line[w].Pieces)
                    {
                        // A style change closes the previous run, and the new run starts at that
                        // run's right edge.
                        if (open == null || !open.Style.Same(p.Style))
                        {
                            x = flush();
                            open = p;
                            openX = x;
                        }
                        sb.Append(p.Text);
                    }
                    if (w < line.Count - 1)
                    {
                        // A space between two words of the same style stays in the
                        // run unless the line is justified.
                        var nextPiece = line[w + 1].Pieces[0];
                        // Between same-style words on an unjustified line, one literal space joins
                        // the run and the font sets its width, so wider gaps collapse to one
                        // space. Otherwise the run closes and x moves on by the measured gap plus
                        // any justify share.
                        if (open != null && open.Style.Same(nextPiece.Style) && justifyGap <= 0) sb.Append(' ');
                        else { x = flush() + line[w].SpaceAfter + justifyGap; }
                    }
                }
                var e = flush();
                // Removes the centring offset and the justify padding, so the width is the line's
                // natural width.
                var rowW = e - centerX - justifyGap * Mathf.Max(0, line.Count - 1);
                widest = Mathf.Max(widest, rowW);
                y += lineH;
            }
            Height = y;
            // Clamped because an overlong word can run past the box.
            UsedWidth = Mathf.Min(width, widest);
            rt.sizeDelta = new Vector2(width, y);
        }

        UnityEngine.UI.Text MakeRun(string s, Style st, float x, float baselineFromTop)
        {
            var h = LineHeight(st);
            // Width is the measured width plus 4 of slack, and height is the style's line height.
            var r = UI.MakeRect("Run", transform, new Vector2(Measure(s, st) + 4, h), Vector2.zero);
            // Pivot/anchor at the run's own top-left, so x counts from the
            // parent's left edge.
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1);
            // The run's top sits one ascent above the shared baseline: with the baseline 30 down
            // and an ascent of 20, the top is 10 down.
            r.anchoredPosition = new Vector2(x, -(baselineFromTop - Ascent(st)));
            var t = r.gameObject.AddComponent<Text>();
            // The tags were already parsed, so the Text shows the string as it is and does no
            // wrapping of its own.
            t.supportRichText = false; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.alignment = TextAnchor.UpperLeft;
            t.color = st.Color;
            t.text = s;
            Fonts.ApplyFace(t, st.Display, st.Italic, st.Size);
            // Set after ApplyFace, so Px is the final size whatever ApplyFace assigned.
            t.fontSize = st.Px;
            runs.Add(t.gameObject);
            return t;
        }

        /// <summary>
        /// Huge extents and overflow modes keep measuring on a single unwrapped line. Rich text is
        /// off here just as it is in the runs.
        /// </summary>
        static TextGenerationSettings Settings(Style st) => new()
        {
            font = Fonts.Face(st.Display, st.Italic),
            fontSize = st.Px,
            fontStyle = st.Italic ? FontStyle.Italic : FontStyle.Normal,
            richText = false,
            scaleFactor = 1f,
            lineSpacing = 1f,
            color = Color.white,
            generationExtents = new Vector2(10000, 1000),
            pivot = Vector2.zero,
            textAnchor = TextAnchor.UpperLeft,
            horizontalOverflow = HorizontalWrapMode.Overflow,
            verticalOverflow = VerticalWrapMode.Overflow,
            generateOutOfBounds = true,
            updateBounds = false,
            resizeTextForBestFit = false,
        };

        static float Measure(string s, Style st) =>
            string.IsNullOrEmpty(s) ? 0 : gen.GetPreferredWidth(s, Settings(st));

        // Inter-word advance: "n n" minus "nn" leaves the space.
        static float SpaceWidth(Style st)
        {
            var k = (st.Display, st.Italic, st.Px);
            if (!spaceCache.TryGetValue(k, out var w))
                spaceCache[k] = w = Mathf.Max(1, Measure("n n", st) - Measure("nn", st));
            return w;
        }

        // Distance from the top of a run to its baseline, from the generated
        // vertices of an 'x' and the glyph's own minY.
        static float Ascent(Style st)
        {
            var k = (st.Display, st.Italic, st.Px);
            if (ascentCache.TryGetValue(k, out var a)) return a;
            var set = Settings(st);
            set.pivot = new Vector2(0, 1);
            // With a top-left pivot, vertex y values are measured downward from the top, so the
            // lowest one is the bottom of the 'x'.
            gen.Populate("x", set);
            var minY = float.MaxValue;
            var v = gen.verts;
            for (int i = 0; i < v.Count; i++) minY = Mathf.Min(minY, v[i].position.y);
            var font = Fonts.Face(st.Display, st.Italic);
            // Unity only reports character info for glyphs already in the font texture, so the 'x'
            // is requested first.
            font.RequestCharactersInTexture("x", st.Px, FontStyle.Normal);
            // Removing the glyph's own minY moves from the bottom of the 'x' to the baseline. A
            // bottom at -22 with minY 0 gives an ascent of 22. Without vertices the result falls
            // back to 0.8 of the line height.
            if (v.Count > 0 && font.GetCharacterInfo('x', out var ci, st.Px, FontStyle.Normal)) minY -= ci.minY;
            return ascentCache[k] = v.Count > 0 ? -minY : LineHeight(st) * 0.8f;
        }

        // Preferred height of "Ag", with a little extra so descenders clear.
        static float LineHeight(Style st)
        {
            var k = (st.Display, st.Italic, st.Px);
            if (!lineCache.TryGetValue(k, out var h))
                lineCache[k] = h = gen.GetPreferredHeight("Ag", Settings(st)) * 1.04f;
            return h;
        }
    }
}
