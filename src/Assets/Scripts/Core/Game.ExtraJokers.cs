/*
 * Runs the Joker effects that change cards, piles, money and enemy health, along with round-level
 * keyword, relic and curse upkeep for the Game. An effect that needs a player choice builds a
 * PickChoice through Pick and parks it in Pending. ResolvePick then checks the chosen cards,
 * clears Pending, runs the stored Resolve callback, opens any deferred pick and, once nothing is
 * pending, schedules FinishJoker with the saved DrawChoice. Moves into and out of your hand go
 * through EffectDiscard and PutInHand so that events and discard or draw hooks fire, and value
 * changes build up in each card's ValueShift through Shift. The last element of a pile is treated
 * as its top and index 0 as its bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core {
    public sealed partial class Game {
        /// <summary>
        /// Discards one of your cards through an effect rather than a normal play, then runs the
        /// same follow-up hooks a discard needs.
        /// </summary>
        private void EffectDiscard(Card c) {
            // Does nothing for null or for a card not in your hand, so callers can pass cards that
            // earlier steps may already have removed.
            if (c == null || !Hand.Contains(c)) { return; }
            // GlutCount is read before the removal so NoteDiscards can compare the old count with
            // the new one.
            int before = GlutCount;
            Hand.Remove(c);
            c.Haunted = false;
            R.DiscardPile.Add(c);
            // Curse cards still reach the pile but raise no Discard event.
            if (!c.IsCurse) Emit(new GameEvent { Type = EventType.Discard, Card = c, Player = You, Source = "effect" });
            if (c.Contagious) SpreadContagion(c, You);
            NoteDiscards(1, before);
            AfterYourDiscard(c, false);
            // The hand-size check runs last, after every hook has had a chance to change the hand.
            CheckHandSize();
        }

        /// <summary>
        /// Adds a card to a player's hand and raises a Draw event tagged as coming from an effect.
        /// </summary>
        private void PutInHand(Card c, Player p) {
            // Only a human player's card is marked exchangeable and counted as drawn; bots skip
            // that bookkeeping.
            if (!p.IsBot) { MarkExchangeable(c); NoteDrawn(c); }
            p.Hand.Add(c);
            Emit(new GameEvent { Type = EventType.Draw, Card = c, Player = p, Source = "effect" });
        }

        /// <summary>
        /// Adds to the card's ValueShift. Null and zero are no-ops, so callers can pass a
        /// FirstOrDefault result straight in.
        /// </summary>
        private void Shift(Card c, int by) {
            if (c == null || by == 0) { return; }
            c.ValueShift += by;
        }

        /// <summary>
        /// Builds a PickChoice for zone A only and stores it in Pending, which holds at most one
        /// open choice.
        /// </summary>
        private PickChoice Pick(Joker joker, DrawChoice after, string title, List<Card> cards, string zoneA, int countA, PickZoneKind kindA,
            Action<List<Card>, List<Card>> resolve, string confirm = "Confirm") {
            var p = new PickChoice { Joker = joker, DrawFrom = after, Title = title, Cards = cards,
                ZoneA = zoneA, CountA = countA, KindA = kindA,
                Resolve = resolve, ConfirmText = confirm };
            Pending = p;
            // Returns the choice so the caller can set extra fields such as SourceText, Reveal,
            // SkipText or Note.
            return p;
        }

        /// <summary>
        /// Applies the player's answer to the pending pick. It returns false and leaves Pending in
        /// place when the answer is rejected, so the same pick stays open.
        /// </summary>
        public bool ResolvePick(List<Card> a, List<Card> b) {
            // The attempt is logged before any check, so rejected answers are recorded too.
            Act(a == null && b == null ? "Pick: skip" : "Pick: " + CardList(a) + " | " + CardList(b));
            var p = Pending as PickChoice;
            if (p == null) return false;
            // Passing null for both lists means skip, and a skip is accepted only when the pick
            // has SkipText.
            bool skipped = a == null && b == null;
            if (skipped && p.SkipText == null) return false;
            if (p.Options != null) return false;
            if (!skipped) {
                // Once the answer is not a skip, a single null list counts as an empty selection.
                a = a ?? new List<Card>(); b = b ?? new List<Card>();
                // Each zone's count must fall between its minimum and maximum. For example, with
                // CountA 1 and MinCountA 0, either zero or one card in a is accepted.
                if (a.Count > p.CountA || a.Count < p.MinCountA || b.Count > p.CountB || b.Count < p.MinCountB) return false;
                // A PlaceAll pick needs every offered card placed across the two zones.
                if (p.PlaceAll && a.Count + b.Count != p.Cards.Count) return false;
                // Every chosen card must come from the offered cards, and no card may sit in both
                // zones.
                if (a.Concat(b).Any(c => !p.Cards.Contains(c)) || a.Intersect(b).Any()) return false;
            }
            // Pending is cleared before Resolve runs, so the callback can open a new pick of its
            // own.
            Pending = null;
            Entry(() => {
                p.Resolve(skipped ? null : a, skipped ? null : b);
                OpenDeferredPick();
                // FinishJoker is scheduled only when no further pick is open and the pick belongs
                // to a Joker. A pick flagged NotJoker ends without finishing a Joker.
                if (Pending == null && !p.NotJoker) { var after = p.DrawFrom; Later(() => FinishJoker(after)); }
            });
            return true;
        }

        // ---- Joker effects

        /// <summary>Joker effect switch.</summary>
        private void ApplyExtraJoker(Joker joker, DrawChoice after) {
            // Amount is the effect's size, and each case reads it in its own way: as a count, a
            // value shift, a damage figure or a value cap.
            var def = joker.Def;
            int amt = def.Amount;
            // Cases that open a Pick only stage the choice; the card changes happen later in the
            // Resolve callback.
            switch (def.Effect) {
                case JokerEffect.Shrink: {   // Watered Down: your 3 highest playing Cards are worth less
                    // Only plain cards worth more than zero qualify. Ties on Value are broken by
                    // rank, then by suit, so the choice of victims is fixed.
                    var victims = Hand.Where(c => c.IsPlain && c.Value > 0).OrderByDescending(c => c.Value)
                        .ThenByDescending(TieRank).ThenBy(TieSuit).Take(3).ToList();
                    foreach (var v in victims) Shift(v, -amt);
                    AddLog(victims.Count > 0 ? "  Watered Down: " + string.Join(", ", victims) + " are worth 1 less" : "  Watered Down: nothing to shrink");
                    break;
                }
                case JokerEffect.Gravity: {   // Heavy Pour: each Enemy's highest Card is worth more
                    foreach (var bot in Bots) {
                        // Each bot's top plain card is chosen with the same tie-break. A bot
                        // without plain cards yields null, which Shift ignores.
                        var hi = bot.Hand.Where(c => c.IsPlain).OrderByDescending(c => c.Value)
                            .ThenByDescending(TieRank).ThenBy(TieSuit).FirstOrDefault();
                        Shift(hi, amt);
                    }
                    AddLog($"  Heavy Pour: each Enemy's highest Card is worth {amt} more");
                    break;
                }
                case JokerEffect.Bolster: {   // Bolster: your highest playing Card is worth less
                    // Has no rank or suit tie-break, so among equal values the first one in hand
                    // order is taken.
                    var hi = Hand.Where(x => x.IsPlain && x.Value > 0).OrderByDescending(x => x.Value).FirstOrDefault();
                    Shift(hi, -amt);
                    AddLog(hi != null ? $"  Bolster: your {hi} is now worth {hi.Value}" : "  Bolster: nothing to bolster");
                    break;
                }
                case JokerEffect.GildingWax: {// Half Price: pick a playing Card, it is worth half as much
                    var cards = Hand.Where(c => c.IsPlain && c.Value > 0).ToList();
                    if (cards.Count == 0) { AddLog("  Half Price: nothing to gild", important: false); break; }
                    Pick(joker, after, "Half Price", cards, "Worth Half", 1, PickZoneKind.Plain,
                        (a, _) => { var c = a[0]; Shift(c, Card.DisplayValue(c.Value / 2) - c.Value); AddLog(c + " is now worth " + Card.DisplayValue(c.Value)); },
                        "Gild");
                    break;
                }
                case JokerEffect.Leveller: {  // House Rules: every player's lowest Card is worth the value of their highest
                    foreach (var pl in S.Players) {
                        var plain = pl.Hand.Where(c => c.IsPlain).ToList();
                        // A player with fewer than two plain cards is left unchanged.
                        if (plain.Count < 2) continue;
                        var lo = plain.OrderBy(c => c.Value).ThenBy(TieRank).ThenBy(TieSuit).First();
                        var hi = plain.OrderByDescending(c => c.Value).ThenByDescending(TieRank).ThenBy(TieSuit).First();
                        // The lowest card is shifted up by the gap. For example, lowest 2 and
                        // highest 9 gives a shift of +7.
                        Shift(lo, hi.Value - lo.Value);
                    }
                    AddLog("  House Rules: every player's lowest Card now Matches their highest");
                    break;
                }
                case JokerEffect.Scry: { // Open House: look at the top of the Draw pile and Arrange it
                    // Takes no more cards than there are players, even when Amount is larger.
                    var top = PopDraw(Math.Min(amt, S.Players.Count));
                    if (top.Count == 0) { AddLog("  Scry: Draw pile is empty", important: false); break; }
                    Pick(joker, after, "Scry", top, "Draw Pile", top.Count, PickZoneKind.DrawTop,
                        (a, _) => ScryFor(You, null, top.Except(a).Concat(a).ToList()), "Put Back").SourceText = "Top Of The Draw Pile";
                    break;
                }
                case JokerEffect.Surveil: { // Eavesdrop: look at the top Cards of the Discard pile.
                    // Curses are skipped rather than counted.
                    var top = new List<Card>();
                    // Walks down from the pile's top and keeps going past curses, which stay in
                    // the pile, until Amount non-curse cards have been lifted.
                    for (int i = R.DiscardPile.Count - 1; i >= 0 && top.Count < amt; i--)
                        if (!R.DiscardPile[i].IsCurse) { top.Add(R.DiscardPile[i]); R.DiscardPile.RemoveAt(i); }
                    if (top.Count == 0) { AddLog("  Eavesdrop: nothing in the Discard pile", important: false); break; }
                    Pick(joker, after, "Eavesdrop", top, "Discard Pile", 1, PickZoneKind.Discard, (a, _) => {
                            R.DiscardPile.AddRange(a);
                            // The picked card goes back onto the Discard pile. The rest are
                            // shuffled by random keys and added to the end of the Draw pile, which
                            // is its top.
                            R.DrawPile.AddRange(top.Except(a).OrderBy(_ => Rng.Next()));
                            AddLog($"  Eavesdrop: {string.Join(", ", a)} back, {top.Count - a.Count} on top of the Draw pile"); }, "Confirm")
                        .SourceText = "Top Of The Discard Pile";
                    break;
                }
                case JokerEffect.Brainstorm: { // Napkin Notes: draw, then put as many back
                    // Draws Amount cards first; the number you may put back is then capped by how
                    // many cards are movable.
                    for (int d = 0; d < amt; d++) DrawFor(You, "effect");
                    var drawable = Movable(Hand);
                    int keep = Math.Min(amt, drawable.Count);
                    AddLog($"  Napkin Notes: Drew {amt}", important: false);
                    if (keep > 0) Pick(joker, after, "Napkin Notes", drawable, "Draw Pile", keep, PickZoneKind.DrawTop, (a, _) => {
                            // Returned cards are added at the end of the Draw pile, which is its
                            // top.
                            foreach (var c in a) { Hand.Remove(c); R.DrawPile.Add(c); }
                            AddLog($"  Napkin Notes: {a.Count} put back on the Draw pile"); }, "Put Back");
                    break;
                }
                case JokerEffect.Dredge: { // Lost and Found: Discard your highest Card, take the lowest of the most recent Discards
                    // Looks only at the last Amount discards and skips curses among them.
                    var tail = R.DiscardPile.Skip(Math.Max(0, R.DiscardPile.Count - amt)).Where(c => !c.IsCurse).ToList();
                    var high = HighestMovable;
                    if (tail.Count == 0 || high == null) { AddLog("  Lost and Found: nothing to dredge", important: false); break; }
                    var pick = tail.OrderBy(c => c.Value).ThenBy(TieRank).ThenBy(TieSuit).First();
                    // The picked card is removed before your card is discarded, so the card you
                    // just discarded can never be the one taken back.
                    R.DiscardPile.Remove(pick);
                    EffectDiscard(high);
                    PutInHand(pick, You);
                    AddLog($"  Lost and Found: took {pick}, Discarded {high}");
                    break;
                }
                case JokerEffect.Explore: { // Keyhole: peek the top Card of the Draw pile; swap it for your highest or send it to the bottom
                    if (R.DrawPile.Count == 0) { AddLog("  Keyhole: Draw pile is empty", important: false); break; }
                    // The last element is the pile's top. The card stays in the pile until the
                    // pick resolves.
                    var card = R.DrawPile[R.DrawPile.Count - 1];
                    Emit(new GameEvent { Type = EventType.Peek, Card = card, Player = You, Source = "explore" });
                    var mine = HighestMovable;
                    // A swap is offered only if the card is worth at most Amount and your highest
                    // movable card is worth more than it. For example, with Amount 4, a 3 against
                    // your 10 can be swapped.
                    bool swappable = card.Value <= amt && mine != null && EffectiveValue(mine) > card.Value;
                    // The pick offers no cards. Confirming sends an empty, non-null list, which
                    // means swap; skipping sends null, which sends the card to the bottom.
                    var pick = Pick(joker, after, "Keyhole", new List<Card>(), null, 0, PickZoneKind.Plain, (a, _) => {
                            R.DrawPile.Remove(card);
                            if (swappable && a != null) { Hand.Remove(mine); R.DrawPile.Add(mine); PutInHand(card, You); AddLog($"  Keyhole: {card} swapped for your {mine}"); }
                            else { R.DrawPile.Insert(0, card); AddLog($"  Keyhole: {card} goes to the bottom"); } }, swappable ? "Swap" : "Bottom");
                    pick.Reveal = new List<Card> { card };
                    pick.SourceText = "";     // the peeked card already shows; no "From..." line needed
                    // SkipText is set only when a swap is possible. Otherwise ResolvePick refuses
                    // a skip, and confirming sends the card to the bottom.
                    if (swappable) { pick.SkipText = "Bottom"; pick.Note = $"{amt} or less: swap it for your {mine}?"; }
                    else { pick.Note = card.Value > amt ? $"Over {amt}: it goes to the bottom"
                            : "None of your Cards is higher: it goes to the bottom"; }
                    break;
                }
                case JokerEffect.Seek: { // Sommelier: swap your highest Card for a Card from the Draw pile
                    // Searches the whole Draw pile for cards worth at most Amount and takes one of
                    // them at random.
                    var lowCards = R.DrawPile.Where(c => c.Value <= amt).ToList();
                    var high = HighestMovable;
                    if (lowCards.Count == 0 || high == null) { AddLog("  Sommelier: nothing found", important: false); break; }
                    var pick = Rng.Pick(lowCards);
                    R.DrawPile.Remove(pick);
                    Hand.Remove(high);
                    high.Haunted = false;
                    // Your card goes to a random index from 0 to Count inclusive, so it can land
                    // anywhere from the bottom to the top.
                    R.DrawPile.Insert((int)Math.Floor(Rng.Next() * (R.DrawPile.Count + 1)), high);
                    PutInHand(pick, You);
                    AddLog($"  Sommelier: your {high} for {pick}");
                    break;
                }
                case JokerEffect.Storm: { // Toast: damage per Joker used this turn
                    // Damage grows with the number of Jokers used this turn. For example, Amount 2
                    // with 3 Jokers used deals 6.
                    int dmg = amt * jokersUsedThisTurn;
                    DealDamageToBots(dmg);
                    AddLog($"  Toast: {dmg} damage to Enemies ({jokersUsedThisTurn} Joker{(jokersUsedThisTurn == 1 ? "" : "s")} this Turn)");
                    break;
                }
                case JokerEffect.Stun: { // Knockout Drops: one Enemy misses their next Turn.
                    var bots = Bots.ToList(); if (bots.Count == 0) break;
                    // Prefers bots that are not already stunned. If every bot is stunned, any bot
                    // may be picked again.
                    var target = Rng.Pick(bots.Where(b => !stunned.Contains(b.Id)).ToList() is var free && free.Count > 0 ? free : bots);
                    stunned.Add(target.Id);
                    AddLog($"  Knockout Drops: {target.Name} skips their next Turn");
                    break;
                }
                case JokerEffect.QuietHour: {   // Quiet Hour: no Enemy can call Show until your next Turn
                    // The counter stacks, so each further use adds one more of your turns.
                    quietHour += 1;
                    AddLog(quietHour == 1
                        ? "  Quiet Hour: no Enemy can call Show until your next Turn"
                        : $"  Quiet Hour: no Enemy can call Show for your next {quietHour} Turns");
                    break;
                }
                case JokerEffect.Ephemerate: { // Powder Room: send 1 card away for the rest of the round
                    var cards = Movable(Hand);
                    if (cards.Count == 0) { AddLog("  Powder Room: nothing to send away", important: false); break; }
                    Pick(joker, after, "Powder Room", cards, "Ghost", 1, PickZoneKind.Plain,
                        (a, _) => { Hand.Remove(a[0]); phased.Add(a[0]); AddLog($"  Powder Room: {a[0]} fades away for the rest of the round"); },
                        "Powder Room");
                    break;
                }
                case JokerEffect.Cannonball: { // Bouncer: deal damage to one Enemy
                    var target = Rng.Pick(Bots.ToList());
                    int dealt = DealDamageToBot(target, amt);
                    AddLog($"  Bouncer: {dealt} damage to {target.Name}");
                    break;
                }
                case JokerEffect.Rampage: { // Bar Brawl: growing damage to Enemies; a Fleeting copy joins the Joker pile
                    // Counts uses per Joker definition, so copies of the same definition share one
                    // counter.
                    rampageUses.TryGetValue(def.Id, out var prev);
                    // Damage rises with each use. With Amount 2, the first, second and third uses
                    // deal 2, 4 and 6.
                    int dmg = amt * (prev + 1);
                    rampageUses[def.Id] = prev + 1;
                    DealDamageToBots(dmg);
                    var copy = new Joker { InstanceId = $"rampage{S.NextId++}", Def = def, RoundOnly = true };
                    // Picks a slot from pileIndex up to the end of the pile, so the copy lands
                    // among the Jokers not yet reached. For a fraction in [0,1) with pileIndex 2
                    // and 5 Jokers, the slot runs from 2 to 5.
                    int slot = pileIndex + (int)Math.Floor(Rng.Next() * (roundPile.Count - pileIndex + 1));
                    // Math.Min keeps the index within the range that Insert accepts.
                    roundPile.Insert(Math.Min(slot, roundPile.Count), copy);
                    AddLog($"  Bar Brawl: {dmg} damage to Enemies, a Fleeting copy joins the Joker pile");
                    break;
                }
                case JokerEffect.Seismograph: { // Broken Glass: damage to Enemies, scaled to the discarded Cards
                    // A quarter of the Discard pile, rounded down, and clamped between 1 and
                    // Amount. With Amount 3, 10 discards give 2, 20 discards give 3, and 0
                    // discards give 1.
                    int dmg = Math.Max(1, Math.Min(amt, R.DiscardPile.Count / 4));
                    DealDamageToBots(dmg);
                    AddLog($"  Broken Glass: {dmg} damage to Enemies");
                    break;
                }
                case JokerEffect.FiendFire: { // Flambé: draw a card into your Hand; damage to Enemies = that card's value
                    var drawn = DrawFor(You, "effect");
                    if (drawn == null) { AddLog("  Flambé: Draw pile is empty", important: false); break; }
                    // A non-plain draw counts as zero, and no damage call is made.
                    int dmg = drawn.IsPlain ? EffectiveValue(drawn) : 0;
                    if (dmg > 0) DealDamageToBots(dmg);
                    AddLog($"  Flambé: Drew {drawn}, {dmg} damage to Enemies");
                    break;
                }
                case JokerEffect.Prism: { // Mixed Company: heal per distinct Suit among your playing Cards
                    // Counts distinct suits among plain cards, so two hearts and a spade give 2
                    // times Amount in healing.
                    int suits = Hand.Where(c => c.IsPlain).Select(c => c.Suit).Distinct().Count();
                    HealPlayer(suits * amt);
                    AddLog($"  Mixed Company: {suits} Suit{(suits == 1 ? "" : "s")}, Healed {suits * amt}");
                    break;
                }
                case JokerEffect.BlackHole: { // Eighty-Six: 1 card goes back into the Draw pile
                    var cands = Hand.Where(c => IsDiscardable(c)).ToList();
                    if (cands.Count == 0) { AddLog("  Eighty-Six: nothing to swallow", important: false); break; }
                    Pick(joker, after, "Eighty-Six", cands, "Swallow", 1, PickZoneKind.Discard,
                        (a, _) => { var r = EffectiveRank(a[0].Rank);
                            // Every plain card of that rank is removed from every hand. ToList
                            // copies each match list first so the hands can change during the
                            // loop.
                            foreach (var p in S.Players) foreach (var c in p.Hand.Where(c => c.IsPlain && EffectiveRank(c.Rank) == r).ToList()) {
                                // Bot cards go straight to the Discard pile, while your cards go
                                // through EffectDiscard so your discard hooks run.
                                if (p.IsBot) { p.Hand.Remove(c); R.DiscardPile.Add(c); } else EffectDiscard(c); }
                            AddLog($"  Eighty-Six: every {Card.RankLabel(r)} in each Hand is Discarded"); },
                        "Swallow");
                    break;
                }
                case JokerEffect.Loot: { // Mix and Mingle: Discard Cards, then Draw as many
                    var cands = Hand.Where(c => IsDiscardable(c)).ToList();
                    int n = Math.Min(amt, cands.Count);
                    if (n == 0) { AddLog("  Mix and Mingle: nothing to Discard", important: false); break; }
                    Pick(joker, after, "Mix and Mingle", cands, "Discard Pile", n, PickZoneKind.Discard,
                        (a, _) => { foreach (var c in a) EffectDiscard(c); for (int d = 0; d < a.Count; d++) DrawFor(You, "effect"); AddLog($"  Mix and Mingle: Drew {a.Count}"); },
                        "Discard");
                    break;
                }
                case JokerEffect.Tremor: { // Musical Chairs: every player passes 1 card in the turn direction
                    int n = S.Players.Count;
                    // Every player's card is chosen before any card moves, so a card received in
                    // this pass is never passed on again.
                    var move = S.Players.Select(p => PickCard(p.Hand)).ToList();
                    for (int i = 0; i < n; i++)
                        if (move[i] != null) GiveCard(move[i], S.Players[i].Hand, S.Players[(i + 1) % n]);
                    AddLog("  Musical Chairs: everyone passed a Card on (you gave " + (move[0]?.ToString() ?? "nothing") + ")");
                    break;
                }
                case JokerEffect.Sweep: { // Bus the Table: discard 1 card, 1 player may discard to replace it
                    var cands = Hand.Where(c => IsDiscardable(c)).ToList();
                    if (cands.Count == 0) { AddLog("  Bus the Table: nothing to sweep", important: false); break; }
                    Pick(joker, after, "Bus the Table", cands, "Sweep", 1, PickZoneKind.Discard,
                        (a, _) => { var gone = Hand.Where(c => c.IsPlain && c.Suit == a[0].Suit && IsDiscardable(c)).ToList();
                            foreach (var c in gone) EffectDiscard(c);
                            // Draws one fewer than the number swept. For example, 4 cards swept
                            // means 3 drawn.
                            for (int i = 1; i < gone.Count; i++) DrawFor(You, "effect");
                            AddLog($"  Bus the Table: {gone.Count} Discarded, Drew {Math.Max(0, gone.Count - 1)}"); },
                        "Sweep");
                    return;
                }
                case JokerEffect.Devour:
                case JokerEffect.Feral:
                case JokerEffect.Midas:
                case JokerEffect.Hedge:
                case JokerEffect.Inkblot:
                case JokerEffect.GoldLeaf:
                case JokerEffect.ChainGang:
                    // These effects are handled in ApplyKeywordJoker, which opens any pick they
                    // need.
                    ApplyKeywordJoker(joker, after);
                    return;
                case JokerEffect.Exsanguinate:
                    Exsanguinate();
                    break;
                case JokerEffect.LuckySix: { // Lucky Six: a 6 pays Money and heals, anything else pays $1
                    // Rolls a whole number from 1 to 6.
                    int roll = 1 + (int)Math.Floor(Rng.Next() * 6);
                    if (roll == 6) { EarnMoney(amt); HealPlayer(amt); AddLog($"  Lucky Six: rolled a 6! +${amt} and Healed {amt}"); }
                    else { EarnMoney(1); AddLog($"  Lucky Six: rolled a {roll}, +$1"); }
                    break;
                }
                default: return;
            }
        }

        /// <summary>A random Card the hand can pass on, or null.</summary>
        private Card PickCard(List<Card> hand) {
            // Returns null when no card is movable; otherwise it picks one at random.
            var m = Movable(hand);
            return m.Count == 0 ? null : Rng.Pick(m);
        }

        /// <summary>The keyword Jokers: a Card you choose (or your Middle Card, or your low Cards, or your highest pair) gains a keyword.</summary>
        private void ApplyKeywordJoker(Joker joker, DrawChoice after) {
            // Plain cards are captured once, before any change, and that list serves as the pick
            // list for every case.
            int amt = joker.Def.Amount;
            var plain = Hand.Where(c => c.IsPlain).ToList();
            // A shared helper for keywords that apply to a single chosen card. It logs and stops
            // when there are no plain cards.
            void One(string verb, Action<Card> apply) {
                if (plain.Count == 0) { AddLog($"  {joker.Name}: no playing Cards", important: false); return; }
                Pick(joker, after, joker.Name, plain, verb, 1, PickZoneKind.Plain, (a, _) => { apply(a[0]); AddLog($"  {joker.Name}: your {a[0]}"); }, verb);
            }
            switch (joker.Def.Effect) {
                case JokerEffect.Devour:   // Second Helping: the left one Devours the right one
                    if (plain.Count < 2) { AddLog("  Second Helping: not enough Cards", important: false); return; }
                    // The first card chosen devours the second, so the order of selection matters.
                    Pick(joker, after, joker.Name, plain, "Devour", 2, PickZoneKind.Plain, (a, _) => Devour(a[0], a[1]), "Devour");
                    return;
                // Exchangeable is cleared before MarkExchangeable is called on the card.
                case JokerEffect.Feral: One("Wild", c => { c.Wild = true; c.Exchangeable = false; MarkExchangeable(c); }); return;
                case JokerEffect.Midas: One("Gilded", c => c.Gilded = true); return;
                case JokerEffect.Hedge: One("Split", c => c.Split += amt); return;
                case JokerEffect.Inkblot:
                    WithMiddleCard(joker.Name, joker, after, false, c => { c.Negative = true; Shift(c, -amt); AddLog($"  {joker.Name}: your {c} is Negative"); });
                    return;
                case JokerEffect.GoldLeaf: {
                    // Gilds every plain card worth at most Amount, with no pick.
                    var low = plain.Where(c => EffectiveValue(c) <= amt).ToList();
                    foreach (var c in low) c.Gilded = true;
                    AddLog(low.Count > 0 ? $"  Gold Leaf: {string.Join(", ", low)} become Gilded" : "  Gold Leaf: nothing worth so little");
                    return;
                }
                case JokerEffect.ChainGang: {
                    // Takes the highest effective rank that has at least two plain cards, and only
                    // its first two cards.
                    var pair = plain.GroupBy(c => EffectiveRank(c.Rank)).Where(g => g.Count() >= 2).OrderByDescending(g => g.Key).FirstOrDefault()?.Take(2).ToList();
                    if (pair == null) { AddLog("  Dance Partners: no pair", important: false); return; }
                    // Shifts each card by Amount minus its effective value. For example, an
                    // effective 10 with Amount 3 is shifted by -7.
                    foreach (var c in pair) { Shift(c, amt - EffectiveValue(c)); c.Anchored = true; }
                    AddLog($"  Dance Partners: {string.Join(", ", pair)} are worth {amt} and Anchored");
                    return;
                }
            }
        }

        /// <summary>Fleeting Cards made this round.</summary>
        public int FleetingMadeThisRound { get; private set; }

        /// <summary>The middle Card of the hand, with any ties to it.</summary>
        private void WithMiddleCard(string title, Joker joker, DrawChoice after, bool notJoker, Action<Card> apply) {
            // Sorts plain cards by effective value, with rank and suit as tie-breaks.
            var plain = Hand.Where(c => c.IsPlain).OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit).ToList();
            if (plain.Count == 0) { AddLog($"  {title}: no playing Cards", important: false); return; }
            // For an even count this takes the lower of the two middle cards. Values 1, 3, 5, 8
            // use index 1, which is 3.
            int middle = EffectiveValue(plain[(plain.Count - 1) / 2]);
            var tied = plain.Where(c => EffectiveValue(c) == middle).ToList();
            // A single card at the middle value is changed at once, with no pick.
            if (tied.Count == 1) { apply(tied[0]); return; }
            // If a pick is already open, this pick is stored in deferredPick and opened later by
            // OpenDeferredPick.
            if (Pending != null) deferredPick = () => Pick(joker, after, title, tied, "Keyword", 1, PickZoneKind.Plain, (a, _) => apply(a[0]), joker?.Def.ActionVerb ?? "Confirm").NotJoker = notJoker;
            else Pick(joker, after, title, tied, "Keyword", 1, PickZoneKind.Plain, (a, _) => apply(a[0]), joker?.Def.ActionVerb ?? "Confirm").NotJoker = notJoker;
        }

        /// <summary>
        /// Runs the deferred pick only when no other pick is open.
        /// </summary>
        internal void OpenDeferredPick() {
            if (Pending != null || deferredPick == null) return;
            // The slot is cleared before the call so the deferred action can store a new one.
            var run = deferredPick; deferredPick = null;
            run();
        }

        /// <summary>
        /// Clears the per-round counters and any deferred pick at the start of a round.
        /// </summary>
        private void ResetKeywordRound() {
            deferredPick = null;  FleetingMadeThisRound = 0;  CardsDrawnThisRound = 0;  fragileUses.Clear();
        }
        /// <summary>
        /// Each Fleeting copy gets an id from S.NextId and raises the round's Fleeting count.
        /// </summary>
        private Card NewFleetingCopy(Card src) { FleetingMadeThisRound++; return Card.FleetingCopy(src, $"fleet_{S.NextId++}"); }
        private void RoundStartKeywords() {
            // Runs once for each copy of the relic owned, and stops early once every plain card is
            // already Contagious.
            foreach (var _ in Enumerable.Range(0, RelicCount("relic_epidemic"))) {   // Rumour Mill: one random plain Card is Contagious each Round.
                var pool = Hand.Where(c => c.IsPlain && !c.Contagious).ToList();
                if (pool.Count == 0) break;
                var pick = Rng.Pick(pool);  pick.Contagious = true;  AddLog($"Rumour Mill: your {pick} is Contagious");  Pulse("relic_epidemic");
            }
            foreach (var _ in Enumerable.Range(0, RelicCount("relic_lodestone"))) {  // Paperweight: a Fleeting, Negative copy of a 4 joins your Hand.
                // The source 4 is drawn from the full deck, not from your hand, and natural Jokers
                // are left out.
                var pool = BuildDeck().Where(c => !c.IsNaturalJoker && c.BaseRank == Rank.Four).ToList();
                if (pool.Count == 0) { AddLog("Paperweight: no 4 in your deck", important: false); break; }
                var copy = NewFleetingCopy(Rng.Pick(pool));  copy.Negative = true;  copy.Lodestone = true;
                Hand.Add(copy);  MarkExchangeable(copy);  AddLog($"Paperweight: a Fleeting, Negative {copy} joins your Hand");  Pulse("relic_lodestone");
            }
        }
        private void LodestoneSinks(Card drawn) {
            bool any = false;
            // Every Lodestone card in hand except the one just drawn loses 1, and the relic pulses
            // once however many cards sank.
            foreach (var c in Hand.Where(c => c.Lodestone && c != drawn)) { c.ValueShift -= 1; any = true; }
            if (any) Pulse("relic_lodestone");
        }
        private void SpreadContagion(Card c, Player from) {
            // Each bot receives at least one Fleeting copy, or ContagiousCopies copies when that
            // is higher.
            int sent = 0, copies = Math.Max(1, c.ContagiousCopies);
            foreach (var bot in Bots) { for (int _ = 0; _ < copies; _++) bot.Hand.Add(NewFleetingCopy(c)); sent++; }
            // With no bots, nothing is logged or pulsed.
            if (sent == 0) return;
            AddLog($"Contagious: {(from.IsBot ? from.Name + "'s" : "your")} {c} spreads to every Enemy");  Pulse("relic_epidemic");
        }
        private bool CouldDiscardGroup() {
            var pl = Hand.Where(c => c.IsPlain && IsDiscardable(c)).ToList();
            // Returns true as soon as any pair of discardable plain cards forms a valid group
            // according to Options.
            for (int i = 0; i < pl.Count; i++)
                for (int j = i + 1; j < pl.Count; j++)
                    if (Options(new List<Card> { pl[i], pl[j] }).Valid) return true;
            return HasRelic("relic_flush") && !HasCurse(CurseKind.Sloth) && pl.GroupBy(c => c.Suit).Any(g => g.Count() >= 3);  // Flush Run: three of a Suit also Discards.
        }

        /// <summary>Returns true once the Fragile curse has spent this Joker: it is Exiled until the next Round.</summary>
        private bool FragileSpent(Joker j) {
            // Temporary Jokers are exempt, and no use is counted without the Fragile curse.
            if (!HasCurse(CurseKind.Fragile) || j.Temporary) return false;
            fragileUses.TryGetValue(j.InstanceId, out var used);
            // Uses are counted per Joker instance. The first use returns false, and the second and
            // every later use return true.
            fragileUses[j.InstanceId] = ++used;
            if (used < 2) { return false; }
            AddLog($"Fragile: {j.Name} is Exiled until next Round");  PulseCurse(CurseKind.Fragile);  return true;
        }

        private void Overload() {                                    // Overloaded: each upkeep a Fleeting 11–13 joins your Hand.
            // Adds one card for each copy of the curse.
            for (int k = 0; k < CurseCount(CurseKind.Overloaded); k++) {
                // The rank is 11, 12 or 13, and the suit is one of the first four Suit values,
                // both chosen at random.
                var c = Card.FleetingCard((Rank)(11 + (int)Math.Floor(Rng.Next() * 3)), (Suit)(int)Math.Floor(Rng.Next() * 4), $"fleet_{S.NextId++}");  FleetingMadeThisRound++;
                Hand.Add(c);  MarkExchangeable(c);  AddLog($"Overloaded: a Fleeting {c} joins your Hand");  PulseCurse(CurseKind.Overloaded);
            }
        }
        // The Volatile curse marks plain cards, then the card upkeep runs
        private void VolatileTurn() { VolatileCurse(); CardUpkeep(); }
        private void VolatileCurse() {
            // Marks one more card for each copy of the curse, choosing only among plain cards not
            // yet Volatile.
            for (int k = 0; k < CurseCount(CurseKind.Volatile); k++) {
                var pool = Hand.Where(c => c.IsPlain && !c.Volatile).ToList();
                if (pool.Count == 0) break;                        // nothing left to roll
                // VolatileFresh is set together with Volatile on each newly marked card.
                var roll = Rng.Pick(pool);  roll.Volatile = true;  roll.VolatileFresh = true;
                AddLog($"Volatile: your {roll} is Volatile");  PulseCurse(CurseKind.Volatile);
            }
        }
    }
}
