/*
 * Resolves one of your own discards in the card game. StraightCheck tests whether card values form
 * a straight, reading ranks through the game's effective rank and optionally counting an Ace as
 * 14. DiscardResolution holds the state of one discard: DrawAfterDiscard picks the first matching
 * branch to decide what, if anything, replaces the discarded cards, and AfterDiscard runs the
 * riders and relics that answer the discard. AfterDiscard then queues FinishDiscard through
 * game.Later, which counts the discard and ends your turn.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// Checks a set of cards for a straight: the values must be distinct and
        /// fit inside a span no wider than the number of cards.
        /// </summary>
        private sealed class StraightCheck
        {
            public IReadOnlyList<Card> cards;
            public Game game;

            /// <summary>
            /// Compares the span against cards.Count, not values.Count, so a shorter value list may
            /// leave gaps: values {3,5} with three cards give a span of 5-3+1=3, which passes,
            /// while {3,5,6} with three cards give a span of 4 and fail. Duplicates always fail. An
            /// empty list makes Max throw InvalidOperationException.
            /// </summary>
            internal bool IsConsecutive(List<int> values)
            {
                return values.Distinct().Count() == values.Count && values.Max() - values.Min() + 1 <= cards.Count;
            }

            internal int RankValue(Card c)
            {
                return (int)game.EffectiveRank(c.Rank);
            }

            /// <summary>
            /// Same as RankValue except that an Ace maps to 14, so it can sit above the other ranks
            /// when the values are tested by IsConsecutive.
            /// </summary>
            internal int AceHighValue(Card c)
            {
                return c.Rank == Rank.A ? 14 : (int)game.EffectiveRank(c.Rank);
            }
        }

        /// <summary>
        /// The state of one of your discards while it resolves: the draw that
        /// follows it, and the riders and relics that answer it afterwards.
        /// </summary>
        private sealed class DiscardResolution
        {
            public Game game;
            /// <summary>
            /// Discard options; Tempo, Match, SoftMatch and Straight steer the branch taken in
            /// DrawAfterDiscard, and Match or SoftMatch decide whether AfterDiscard treats the
            /// discard as matched.
            /// </summary>
            public DiscardOptions o;
            public string shown;
            public bool quickHands;
            public bool noDraw;
            public List<Card> cards;
            public bool tookDiscard;
            /// <summary>
            /// When above zero and a card is actually drawn, it is passed with that card to
            /// Palimpsest.
            /// </summary>
            public int lessThanPrinted;
            public DrawChoice choice;
            public bool patient;
            public bool tallyMatch;
            /// <summary>
            /// topBefore and glutBefore are the values captured before the discard; both go to
            /// OnYourMatch, and glutBefore of 5 or more also gates Quartering and lowers the
            /// Garnish threshold.
            /// </summary>
            public Card topBefore;
            public int glutBefore;
            public bool group;

            internal Rank EffectiveRankOf(Card c)
            {
                return game.EffectiveRank(c.Rank);
            }

            internal void SaintsFingerManifest()
            {
                game.Pulse("relic_saints_finger");
                game.Manifest(1, "Swizzle Stick", null);
            }

            internal void JukeboxManifest()
            {
                // Takes one off the game's deusManifests counter before manifesting one Jukebox.
                game.deusManifests = game.deusManifests - 1;
                game.Manifest(1, "Jukebox", null);
            }

            internal void DrawAfterDiscard()
            {
                Card drawn = null;
                // Only the first true branch runs, so Tempo without any match outranks Quick
                // Hands, no-draw, taking the discard, Buffet and the normal draw, and it only
                // logs.
                if (o.Tempo && !o.Match && !o.SoftMatch)
                {
                    game.AddLog("You Discarded " + shown, false);
                }
                else if (quickHands && !noDraw)
                {
                    game.AddLog("You Discarded " + shown + " — Quick Hands", true);
                    game.Pulse("relic_quick_hands");
                }
                else if (noDraw)
                {
                    // The Match event and the Rum Punch damage fire in this branch even when
                    // neither Match nor SoftMatch is set; only OverclockMatch needs one of them.
                    if (o.Match || o.SoftMatch)
                        game.OverclockMatch();
                    game.Emit(new GameEvent { Type = EventType.Match, Card = cards[0], Count = cards.Count, Player = game.You, Source = "player_action" });
                    game.AddLog("You Discarded " + shown + " — " + (o.Match ? "Match" : "soft Match"), false);
                    if (game.Drinking(DrinkKind.RumPunch))
                    {
                        game.DealDamageToBots(4, false);
                        game.AddLog("Rum Punch: every Enemy takes 4", true);
                    }
                }
                else if (tookDiscard)
                {
                    // The just-discarded cards sit at the end of the pile, so the card taken is
                    // the one beneath them: with 10 cards in the pile after discarding 2, the
                    // index is 10-1-2=7.
                    int index = game.R.DiscardPile.Count - 1 - cards.Count;
                    Card taken = game.R.DiscardPile[index];
                    game.R.DiscardPile.RemoveAt(index);
                    game.Hand.Add(taken);
                    game.NoteDrawn(taken);
                    drawn = taken;
                    game.Emit(new GameEvent { Type = EventType.Draw, Card = taken, Player = game.You, Source = "player_action" });
                    game.AddLog(string.Format("You Discarded {0} → took {1}", shown, taken), false);
                    // Pays 2 per Pickpocket relic held, so two copies give $4; with none the bonus
                    // is 0 and nothing is logged.
                    int bonus = 2 * game.RelicCount("relic_pickpocket");
                    if (bonus > 0)
                    {
                        game.EarnMoney(bonus);
                        game.AddLog(string.Format("Pickpocket: +${0}", bonus), true);
                        game.Pulse("relic_pickpocket");
                    }
                }
                else if (game.HasRelic("relic_buffet") && game.GlutCount >= 5 && game.R.DrawPile.Count >= 2)
                {
                    BuffetDraw buffet = new BuffetDraw();
                    buffet.resolution = this;
                    buffet.top = game.PopDraw(2);
                    if (!game.IsPlayerTurn)
                    {
                        // Off your turn there is no prompt: the card with the lowest Value is kept
                        // straight away.
                        buffet.Keep(buffet.top.OrderBy(x => x.Value).First());
                    }
                    else
                    {
                        // On your turn the choice goes to a pick prompt, and KeepPicked handles
                        // the result later, so drawn stays null for this branch.
                        PickChoice pick = game.RulePick("Buffet", "Keep 1; the other goes to the bottom of the Draw pile", buffet.top, "Keep", 1, PickZoneKind.Plain, buffet.KeepPicked, "Keep", null, -1);
                        pick.SourceText = "Top Of The Draw Pile";
                        pick.AiPrefersHigh = false;
                    }
                }
                else
                {
                    drawn = game.DrawFor(game.You, "player_action");
                    game.AddLog(o.Straight
                        ? "You Discarded " + shown + " (straight) → Drew " + Show(drawn)
                        : "You Discarded " + shown + " → Drew " + Show(drawn), false);
                    game.CupDraws();
                }
                // drawn is set only by the take-discard and normal-draw branches, so Palimpsest
                // never touches a card kept through Buffet here.
                if (drawn != null && lessThanPrinted > 0)
                    game.Palimpsest(drawn, lessThanPrinted);
            }

            internal void AfterDiscard()
            {
                // && binds tighter than ||, so this reads: two or more cards, or Match, or
                // SoftMatch with no draw choice. A single unmatched haunted card goes back to your
                // Hand instead of being freed.
                bool liftHaunt = cards.Count >= 2 || o.Match || o.SoftMatch && choice == DrawChoice.None;
                foreach (Card haunted in cards.Where(c => c.Haunted))
                {
                    if (liftHaunt)
                    {
                        haunted.Haunted = false;
                        game.AddLog(string.Format("The haunting on {0} is lifted", haunted), true);
                    }
                    else
                    {
                        game.R.DiscardPile.Remove(haunted);
                        game.Hand.Add(haunted);
                        game.AddLog(string.Format("Haunt: {0} returns to your Hand", haunted), true);
                        game.PulseCurse(CurseKind.Haunt);
                    }
                }

                if (game.HasRelic("relic_haze"))
                {
                    // Only bots holding 3 or fewer cards that are not already in hazed qualify,
                    // and adding the target's Id stops it being picked again.
                    List<Player> targets = game.S.Players.Where(CanBeHazed).ToList();
                    List<Card> hazeCards = cards.Where(IsHazeCandidate).ToList();
                    if (targets.Count > 0 && hazeCards.Count > 0)
                    {
                        Player target = game.Rng.Pick(targets);
                        Card card = game.Rng.Pick(hazeCards);
                        game.hazed.Add(target.Id);
                        game.GiveCard(card, game.R.DiscardPile, target);
                        game.AddLog(string.Format("Haze: {0} goes into {1}'s Hand", card, target.Name), true);
                        game.Pulse("relic_haze");
                    }
                }

                // Runs after Haze, and the pile check skips any card Haze has just moved into a
                // bot's Hand.
                foreach (Card contagious in cards.Where(IsContagiousInPile))
                    game.SpreadContagion(contagious, game.You);

                if (patient)
                {
                    int damage = 7 * game.RelicCount("relic_vow_of_patience");
                    game.DealDamageToBots(damage, false);
                    game.AddLog(string.Format("Waiting Game: {0} damage to every Enemy", damage), true);
                    game.Pulse("relic_vow_of_patience");
                }
                if (tallyMatch)
                    game.Pulse("relic_tally");

                // The same match rule as liftHaunt without the card-count clause.
                bool matched = o.Match || o.SoftMatch && choice == DrawChoice.None;
                if (game.shaleTurn && cards.Count >= 2)
                {
                    // Picks the plain card with the highest effective value, then the highest
                    // TieRank, then the lowest TieSuit; shaleTurn is cleared only when a plain
                    // card exists, so a discard with none leaves Shale armed.
                    Card heaviest = cards.Where(c => c.IsPlain)
                        .OrderByDescending(c => game.EffectiveValue(c))
                        .ThenByDescending(c => game.TieRank(c))
                        .ThenBy(c => TieSuit(c))
                        .FirstOrDefault();
                    if (heaviest != null)
                    {
                        heaviest.Avalanche = true;
                        game.shaleTurn = false;
                        game.Pulse("relic_shale");
                    }
                }
                if (matched && game.HasRelic("relic_marshalling"))
                {
                    foreach (Card plain in cards.Where(c => c.IsPlain))
                        plain.Avalanche = true;
                    game.Pulse("relic_marshalling");
                }
                if (matched)
                    game.OnYourMatch(topBefore, glutBefore);
                if (matched && game.HasRelic("relic_shed_shell"))
                {
                    if (cards.Any(c => c.Clinging && c.Clung >= 1))
                        game.Pulse("relic_shed_shell");
                }
                if (matched && game.HasRelic("relic_belly_up"))
                {
                    if (cards.Any(c => c.Fed >= 2))
                        game.Pulse("relic_belly_up");
                }

                // Cards no longer in the pile, such as one returned by Haunt or moved by Haze, get
                // no AfterYourDiscard call.
                foreach (Card discarded in cards.Where(IsInDiscardPile))
                    game.AfterYourDiscard(discarded, true);

                if (group && game.HasRelic("relic_quartering") && glutBefore >= 5)
                {
                    Player fewest = game.FewestCardsBot;
                    // The bot with the fewest cards draws once per Quartering relic held.
                    for (int i = 0; i < game.RelicCount("relic_quartering"); i++)
                        game.DrawFor(fewest, "effect");
                    game.AddLog(string.Format("Party of Four: {0} Draws {1}", fewest.Name, game.RelicCount("relic_quartering")), true);
                    game.Pulse("relic_quartering");
                }
                if (group && game.HasRelic("relic_garnish"))
                {
                    // Needs 2 cards when glutBefore is 5 or more, otherwise 3; the offer is
                    // deferred through Later, not shown immediately.
                    if (cards.Count >= (glutBefore >= 5 ? 2 : 3))
                        game.Later(OfferGarnish);
                }
                // Queued after Garnish within this method, so the turn-ending step is deferred
                // rather than run inline.
                game.Later(FinishDiscard);
            }

            internal bool CanBeHazed(Player p)
            {
                return p.IsBot && p.Hand.Count <= 3 && !game.hazed.Contains(p.Id);
            }

            internal bool IsHazeCandidate(Card c)
            {
                return !c.IsCurse && game.R.DiscardPile.Contains(c);
            }

            internal bool IsContagiousInPile(Card c)
            {
                return c.Contagious && game.R.DiscardPile.Contains(c);
            }

            internal bool IsInDiscardPile(Card c)
            {
                return game.R.DiscardPile.Contains(c);
            }

            internal void OfferGarnish()
            {
                // If no card in Hand is plain or a natural joker and also discardable, Garnish
                // quietly does nothing.
                List<Card> options = game.Hand.Where(IsGarnishable).ToList();
                if (options.Count == 0)
                    return;
                game.ChooseCards("Garnish", "1 more Card goes with it", options, 1, true, GarnishPicked, "Garnish", PickZoneKind.Discard, -1, null, false);
            }

            internal bool IsGarnishable(Card c)
            {
                return (c.IsPlain || c.IsNaturalJoker) && game.IsDiscardable(c);
            }

            internal void GarnishPicked(List<Card> picked)
            {
                // The prompt asks for exactly one card, so only picked[0] is discarded.
                game.EffectDiscard(picked[0]);
                game.AddLog(string.Format("Garnish: your {0} goes too", picked[0]), true);
                game.Pulse("relic_garnish");
            }

            internal void FinishDiscard()
            {
                // Counts the discard, resets encore to 0, checks hand size and then ends your turn
                // without the flag set.
                game.discardsThisRound = game.discardsThisRound + 1;
                game.encore = 0;
                game.CheckHandSize();
                game.EndPlayerTurn(false);
            }
        }

        /// <summary>
        /// The two cards Buffet lifts off the Draw pile, of which one is kept.
        /// </summary>
        private sealed partial class BuffetDraw
        {
            public List<Card> top;
            public DiscardResolution resolution;
        }
    }
}
