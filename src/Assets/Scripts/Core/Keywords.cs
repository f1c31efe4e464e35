/*
 * Supplies the glossary text for card keywords and rule terms, and works out which keywords a
 * given card shows. Two static tables hold the definitions, and Terms joins them, appending live
 * text from optional callbacks to two of the terms. Define looks a name up through Terms. Of reads
 * a card's flags and returns the matching keyword names, spelled exactly as in the first table, so
 * each one can be passed to Define.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    // Keyword definitions: from the rule book and per-card effect text.
    public static class Keywords
    {
        // Built-in keywords: per-card flags and state.
        public static readonly (string Keyword, string Def)[] All =
        {
            ("Fleeting",   "Gone when the Round Ends"),
            ("Anchored",   "Can't be Discarded, exchanged or given away"),
            ("Negative",   "Its Value can go below 0"),
            ("Wild",       "Counts as any Rank but the Gate Rank"),
            ("Volatile",   "Worth 1 more at the Start of each of your Turns"),
            ("Contagious", "When Discarded, each Enemy gets a Fleeting copy"),
            ("Gilded",     "Gain $5 if it's in your Hand when the Round Ends"),
            ("Enthralled", "Must be your next Discard, alone"),
            ("Split",      "2 Values, equally below and above its own. Low when its holder calls Show"),
            ("Haunted",    "Comes back when Discarded, unless in a Match or a Multi-Discard"),
            ("Shifted",    "Its Value changes by X this Round"),
            ("Disguised",  "Counts as another Rank this Round, never the Gate Rank"),
            ("Clinging",   "At the End of your Turn, you may let it Draw you a Card. That Card gains Shifted -5"),
            ("Replace",    "At the End of your Turn, it's Discarded and you Draw a Stand-in, unless it Matches"),
            ("Avalanche",  "When Discarded, your next-highest Card is Dragged too"),
        };

        // Game rules and phase terms: from the rule book, not from cards.
        public static readonly (string Term, string Def)[] Rules =
        {
            ("Gate Rank",     "The gate Card's Rank. Cards of it can be exchanged for Jokers"),
            ("Natural Joker", "A Joker from the deck: worth 0, goes with any Rank, can be exchanged"),
            ("Exiled",        "Out of play until the Round Ends"),
            ("Ghost",         "Out of play until your next Turn. Doesn't count toward your Total"),
            ("Multi-Discard", "Discarding 2 or more Cards at once. Mixed Ranks can't Match"),

            ("Clung",         "Times it has triggered Clinging this Round"),
            ("Leeched",       "The Card a Cling Draws. It gains Shifted -5"),
            ("Raise",         "Draw that many Cards for the stronger effect"),
            ("Risen",         "A Card Drawn for a Raise"),
            ("Stand-in",      "The Card a Replace Draws"),
            ("Drag",          "A Card Discarded as a result of an Avalanche"),
            ("Glut",          "You hold at least that many Cards, Jokers included. Curse Cards don't count"),
            ("Limit",         "After that many uses, it's Exiled for the Round"),
            ("Manifest",      "Put a Card from the Draw pile on top. Not the Gate Rank or a Natural Joker"),
            ("Middle Card",   "The median of your playing Cards by Value"),
            ("Scry",          "Look at the top Cards of a pile. Put any on the bottom, the rest back in any order"),
            ("Trap",          "Springs once this Round, when an Enemy does what it names"),
            ("Devour",        "Eats another Card: adds its Value and takes its keywords. The eaten Card is Exiled"),
            ("Fed",           "Cards it has Devoured"),
            ("Value",         "What a Card adds to your Total"),
            ("Playing Card",  "A Card from the deck: not a Joker or a curse Card"),
            ("Face",          "A Jack, Queen or King"),
            ("Match",         "Discarding Cards of the top Discard's Rank. You don't Draw"),
            ("Trade",         "The part of your Turn where you Discard and Draw"),
            ("Drink",         "Bought at the House: a Round Drink or a Show Drink"),
            ("Round Drink",   "Poured before the deal. It lasts the Round"),
            ("Show Drink",    "Poured when Show is called. It lasts that Show"),
            ("Hearts",        "A red Suit"),
            ("Diamonds",      "A red Suit"),
            ("Clubs",         "A black Suit"),
            ("Spades",        "A black Suit"),
        };

        /// <summary>
        /// Yields the built-in keywords first, then the rule terms, as one sequence of
        /// name/definition pairs. Because this is an iterator, nothing is built up front and the
        /// callbacks run again on every enumeration, so any extra text reflects the game at the
        /// moment of reading.
        /// </summary>
        public static IEnumerable<(string Term, string Def)> Terms
        {
            get
            {
                foreach ((string Term, string Def) t in All.Concat(Rules))
                {
                    string n = t.Term;
                    // Names the status bar writes at play time: lazy, so Keywords stays low in
                    // the dependency order instead of reaching up into State and Game.
                    if (n == "Middle Card" && MiddleNow != null && MiddleNow() is string middle)
                    { yield return (n, t.Def + ". " + middle); continue; }
                    // Same rule as for Middle Card: only a non-null callback returning non-null
                    // text T extends the entry, giving Def + ". " + T; otherwise the plain entry
                    // falls through to the yield below.
                    if (n == "Glut" && GlutNow != null && GlutNow() is string glut)
                    { yield return (n, t.Def + ". " + glut); continue; }
                    // Every other term, and these two when no live text is available, passes
                    // through unchanged.
                    yield return t;
                }
            }
        }
        /// <summary>
        /// Optional hook returning live text for Middle Card; if it is null, or returns null, the
        /// definition shows without it.
        /// </summary>
        public static System.Func<string> MiddleNow;
        /// <summary>
        /// The same kind of hook, for Glut.
        /// </summary>
        public static System.Func<string> GlutNow;
        /// <summary>
        /// Walks Terms until the first exact, case-sensitive name match, so a hook runs only if its
        /// term is reached. An unknown name makes FirstOrDefault return the default tuple, whose
        /// Def is null.
        /// </summary>
        public static string Define(string name) =>
            System.Linq.Enumerable.FirstOrDefault(Terms, k => k.Term == name).Def;

        /// <summary>
        /// Returns a new list of the keyword names that apply to the card, in the same order as the
        /// All table. A null card gives an empty list, not null.
        /// </summary>
        public static List<string> Of(Card c)
        {
            var o = new List<string>();
            if (c == null) return o;
            if (c.Fleeting) o.Add("Fleeting");
            if (c.Anchored) o.Add("Anchored");
            if (c.Negative) o.Add("Negative");
            if (c.Wild) o.Add("Wild");
            if (c.Volatile) o.Add("Volatile");
            if (c.Contagious) o.Add("Contagious");
            if (c.Gilded) o.Add("Gilded");
            if (c.Enthralled) o.Add("Enthralled");
            // Split counts as present only when it is positive; zero or a negative value adds
            // nothing.
            if (c.Split > 0) o.Add("Split");
            if (c.Haunted) o.Add("Haunted");
            // Shifted and Disguised are listed only for plain cards, so a non-plain card with a
            // nonzero shift reports neither. Any nonzero shift, positive or negative, qualifies.
            if (c.IsPlain && c.ValueShift != 0) o.Add("Shifted");
            if (c.IsPlain && c.RankShift != 0) o.Add("Disguised");
            if (c.Clinging) o.Add("Clinging");
            if (c.Replace) o.Add("Replace");
            if (c.Avalanche) o.Add("Avalanche");
            return o;
        }
    }
}
