/*
 * Resolves one flipped joker by switching on its definition id. Each case reads the current hand,
 * table or round state and then changes cards, money, health, enemies or per-round counters, and
 * most cases write a log line. Cases that need a pick go through ChooseCards or AskOptions and do
 * their work in the callback. Several of those check IsPlayerTurn and apply a default instead of
 * asking. Deferred steps go through Later. AllInDraw re-prompts itself one draw at a time, and two
 * predicates at the end choose the cards for Trade-Up and Tiered Cake.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// Dispatches on joker.Def.Id, and any id without a case only logs that nothing happens.
        /// Many effects have a stronger branch when Raised is true or when Glut reaches a
        /// threshold. Those checks are read at the point each case evaluates them, so a check made
        /// before a discard or draw sees the hand as it stood before that change.
        /// </summary>
        private void ApplyFlippedJoker(Joker joker)
        {
            // The raise level is copied into a local once on entry, so later changes to
            // currentRaise don't reach the cases below or the callbacks that capture lv. For
            // example, with lv 2 a raised High Roller asks for 3 discards.
            int lv = currentRaise;
            // Holds the collection currentRisen referred to on entry. Fine Print, Open Tab, Ringer
            // and Matchmaker read it, and Ringer also reads it from inside its callback.
            var risen = currentRisen;
            switch (joker.Def.Id)
            {
                case "sj_side_pot":
                {
                    // Pays 10 when raised and 2 otherwise.
                    int gain = Raised ? 10 : 2;
                    EarnMoney(gain);
                    AddLog($"  Side Pot: +${gain}", true);
                    break;
                }
                case "sj_pare":
                {
                    // Only cards with a positive effective value are offered, since lowering a
                    // card already at 0 or below would be wasted. When raised, the callback sets
                    // the chosen card to 0; otherwise it shifts the value by −2, so a 7 becomes 5.
                    var picks = PlainCards.Where(c => EffectiveValue(c) > 0).ToList();
                    ChooseCards("Lemon Twist", Raised
                            ? "Drag a Card in: it's worth 0 this Round"
                            : "Drag a Card in: it's worth 2 less this Round",
                        picks, 1, true,
                        chosen =>
                        {
                            foreach (var c in chosen)
                            {
                                if (Raised) MakeZero(c);
                                else Shift(c, -2);
                            }
                        },
                        "Lemon Twist");
                    break;
                }
                case "sj_muck":
                {
                    // When raised, takes the two highest discardable cards. Otherwise it takes the
                    // middle plain card, but only if that card exists and is discardable, and else
                    // an empty list. An empty list makes the log report that nothing was
                    // discarded.
                    List<Card> dumped = Raised
                        ? Highest(2, IsDiscardable)
                        : (MiddlePlain != null && IsDiscardable(MiddlePlain) ? new List<Card> { MiddlePlain } : new List<Card>());
                    foreach (var c in dumped) EffectDiscard(c);
                    AddLog(dumped.Count > 0 ? $"  Muck: Discarded {string.Join(", ", dumped)}" : "  Muck: nothing to Discard", true);
                    break;
                }
                case "sj_wager":
                {
                    int bump = Raised ? 20 : 6;
                    // Adds to the bank rather than replacing it, so two Wagers in one round stack.
                    // For example, 6 followed by a raised 20 leaves 26 riding.
                    wagerBank += bump;
                    AddLog($"  Wager: ${bump} more if you win this Round (${wagerBank} riding)", true);
                    break;
                }
                case "sj_all_in":
                    // Starts the draw loop with zero cards drawn so far; AllInDraw below handles
                    // the prompt and each repeat.
                    AllInDraw(0);
                    break;
                case "sj_turnover":
                {
                    // Cards that already have Replace are left out of the choice, so the pick
                    // always adds the flag to a card that lacks it.
                    var picks = PlainCards.Where(c => !c.Replace).ToList();
                    ChooseCards("Table Turn", "Drag a Card in: it gains Replace", picks, 1, true,
                        chosen => { foreach (var c in chosen) c.Replace = true; }, "Replace");
                    break;
                }
                case "sj_trade_up":
                {
                    // The list is built before the flags are set, so the log names exactly the
                    // cards that matched IsTradeUpCard, meaning an effective value of exactly 10.
                    var gain = PlainCards.Where(IsTradeUpCard).ToList();
                    foreach (var c in gain) c.Replace = true;
                    AddLog(gain.Count > 0 ? $"  Trade-Up: {string.Join(", ", gain)} gain Replace" : "  Trade-Up: nothing worth 10", true);
                    break;
                }
                case "sj_swindle":
                {
                    // The target is the bot with the fewest cards, and a null bot falls back to an
                    // empty hand. The two lowest plain cards without Replace are ordered by raw
                    // Value, then TieRank, then TieSuit. The log reads shark.Name only when picks
                    // is non-empty, which can only happen when a bot was found.
                    var shark = FewestCardsBot;
                    var picks = (shark?.Hand ?? new List<Card>())
                        .Where(c => c.IsPlain && !c.Replace)
                        .OrderBy(c => c.Value).ThenBy(TieRank).ThenBy(TieSuit)
                        .Take(2).ToList();
                    foreach (var c in picks) c.Replace = true;
                    AddLog(picks.Count > 0 ? $"  Swindle: {picks.Count} of {shark.Name}'s lowest Cards gain Replace" : "  Swindle: nothing to swindle", true);
                    break;
                }
                case "sj_curtain_call":
                {
                    // Deals 3 per card replaced this round; for example, 4 replaced means 12 to
                    // every enemy. At 0, no damage call is made, but the log line is still
                    // written.
                    int dmg = 3 * ReplacedThisRound;
                    if (dmg > 0) DealDamageToBots(dmg, false);
                    AddLog($"  Curtain Call: {ReplacedThisRound} Replaced this Round — every Enemy takes {dmg}", true);
                    break;
                }
                case "sj_rockslide":
                {
                    // Targets the middle card that lacks Avalanche and passes it to GainAvalanche
                    // together with the display name.
                    GainAvalanche(MiddleLacking(c => c.Avalanche), "Spilled Drink");
                    break;
                }
                case "sj_stepping_stones":
                {
                    // Taking the top two and skipping the first leaves the second-highest card,
                    // which is any card since the filter accepts all. If that card already has
                    // Avalanche, or the hand has fewer than two cards, the list is empty and the
                    // fallback log is written.
                    var picks = Highest(2, c => true).Skip(1).Where(c => !c.Avalanche).ToList();
                    foreach (var c in picks) c.Avalanche = true;
                    AddLog(picks.Count > 0 ? $"  Bar Crawl: {string.Join(", ", picks)} gain Avalanche" : "  Bar Crawl: no 2nd-highest Card", true);
                    break;
                }
                case "sj_blood_debt":
                {
                    // Anchored cards are excluded. The count asked for is at most 4, so a hand
                    // with 3 unanchored cards asks for 3.
                    var pick = Hand.Where(c => !c.Anchored).ToList();
                    ChooseCards("Loan Shark", "Discard 4 Cards", pick, Math.Min(4, pick.Count), true,
                        chosen =>
                        {
                            foreach (var c in chosen) EffectDiscard(c);
                            // After the discards, two fleeting Threes are created. Each gets a
                            // fresh id from S.NextId, a random suit, Clinging and a MustCling
                            // rider, and each is counted in FleetingMadeThisRound and marked
                            // exchangeable. CheckHandSize runs only after both are in the hand.
                            for (int i = 0; i < 2; i++)
                            {
                                var three = Card.FleetingCard(Rank.Three, Rng.Pick(AllSuits), $"fleet_{S.NextId++}");
                                FleetingMadeThisRound++;
                                three.Clinging = true;
                                three.AddRider(RiderKind.MustCling, 1);
                                Hand.Add(three); MarkExchangeable(three);
                            }
                            AddLog("  Loan Shark: 2 Fleeting, Clinging 3s join your Hand", true);
                            CheckHandSize();
                        }, "Discard", PickZoneKind.Discard, -1, null, true);
                    break;
                }
                case "sj_bone_picker":
                {
                    // Takes the lowest plain card, which clings and carries a ClungDamage rider of
                    // 4; with no plain card the case only logs.
                    var c = LowestPlain;
                    if (c == null) { AddLog("  Sponger: no Card", false); break; }
                    c.Clinging = true;
                    c.AddRider(RiderKind.ClungDamage, 4);
                    AddLog($"  Sponger: your {c} is Clinging, and deals 4 to every Enemy each time it Clings", true);
                    break;
                }
                case "sj_misers_purse":
                {
                    EarnMoney(2);
                    // Adds 6 to purses, the same figure as the cap named in the log, while the
                    // immediate $2 is paid here.
                    purses.Add(6);
                    AddLog("  Coin Purse: +$2, and $2 for each Cling this Round (at most $6)", true);
                    break;
                }
                case "sj_cupping_glass":
                {
                    // Adds to the running heal rather than setting it, so a plain flip followed by
                    // a raised flip gives 6 per Cling.
                    cuppingHeal += Raised ? 4 : 2;
                    AddLog($"  Tumbler: each Cling this Round Heals {cuppingHeal}", true);
                    break;
                }
                case "sj_leech_frenzy":
                {
                    // The clinging plain cards are copied into a list first, and a Cling call is
                    // queued through Later for each. The Happy Hour check is queued after them.
                    // When it runs, it re-reads the hand: it needs at least one clinging card and
                    // Glut 8, and then asks for 2 discards from the discardable cards.
                    foreach (var c in Hand.Where(c => c.Clinging && c.IsPlain).ToList())
                        Later(() => Cling(c, false));
                    Later(() =>
                    {
                        if (!Hand.Any(c => c.Clinging) || !Glut(8)) return;
                        ChooseCards("Happy Hour", "Discard 2 Cards", Hand.Where(IsDiscardable).ToList(), 2, true,
                            chosen => { foreach (var c in chosen) EffectDiscard(c); }, "Discard", PickZoneKind.Discard);
                    });
                    break;
                }
                case "sj_dragons_bargain":
                {
                    // The 4 damage is dealt whether or not the case is raised. When raised, the
                    // first risen plain card outside Ten, J, Q, K and A also clings, with a
                    // ClungDamageStack rider of 4.
                    DealDamageToBots(4, false);
                    var pick = risen.FirstOrDefault(c => c.IsPlain && c.Rank != Rank.Ten && c.Rank != Rank.J && c.Rank != Rank.Q && c.Rank != Rank.K && c.Rank != Rank.A);
                    if (Raised && pick != null)
                    {
                        pick.Clinging = true;
                        pick.AddRider(RiderKind.ClungDamageStack, 4);
                        AddLog($"  Fine Print: every Enemy takes 4; your {pick} is Clinging, and deals 4 for each Clung each time it Clings", true);
                    }
                    else
                        AddLog("  Fine Print: every Enemy takes 4", true);
                    break;
                }
                case "sj_counting_house":
                {
                    // Pays the per-round cling count times 3, or times 5 at Glut 8. For example, 3
                    // clings at Glut 8 gives $15, and 0 clings pays nothing but still logs.
                    int cl = clingsThisRound;
                    int each = Glut(8) ? 5 : 3;   // Glut 8: $5 per Cling
                    EarnMoney(cl * each);
                    AddLog($"  Back Office: {cl} {(cl == 1 ? "Cling" : "Clings")} this Round — +${cl * each}", true);
                    break;
                }
                case "sj_tapped_vein":
                {
                    // Only clinging plain cards are offered. The shift is −6 for each time the
                    // card has clung, so a card that has clung twice drops by 12. Each tapped card
                    // is also recorded in tapped.
                    var keg = PlainCards.Where(c => c.Clinging);
                    ChooseCards("Tapped Keg", "Drag a Clinging Card in: 6 less for each time it has Clung", keg.ToList(), 1, true,
                        chosen =>
                        {
                            foreach (var c in chosen)
                            {
                                Shift(c, -6 * c.Clung);
                                tapped.Add(c);
                                AddLog($"  Tap: your {c} is now worth {EffectiveValue(c)}", true);
                            }
                        }, "Tap");
                    break;
                }
                case "sj_dragons_clutch":
                {
                    // At Glut 7 up to 4 cards may be chosen, otherwise up to 3. Each chosen card
                    // is set to 0 and made to cling.
                    int per = Glut(7) ? 4 : 3;   // Glut 7: 4 each
                    ChooseCards("Usual Crowd", $"Up to {per} Cards: worth 0 this Round, and Clinging", PlainCards.ToList(), per, true,
                        chosen => { foreach (var c in chosen) { MakeZero(c); c.Clinging = true; } }, "Clutch", PickZoneKind.Plain, 1);
                    break;
                }
                case "sj_breadcrumbs":
                {
                    // Glut 7 is read before the middle card is discarded, so that discard can't
                    // change which branch runs. In the Glut branch, the bot with the fewest cards
                    // draws 1.
                    bool hard = Glut(7);
                    var c = MiddlePlain;
                    if (c != null && IsDiscardable(c)) EffectDiscard(c);
                    if (hard)
                    {
                        var creep = FewestCardsBot;
                        DrawFor(creep, "effect");
                        AddLog($"  Breadcrumbs: Discarded {c}; {creep.Name} Draws 1", true);
                    }
                    else AddLog($"  Breadcrumbs: Discarded {Show(c)}", true);
                    break;
                }
                case "sj_tasting_spoon":
                {
                    // Glut 7 is read before Scry runs. When it holds, a Manifest of 1 is queued
                    // through Later.
                    bool manifestToo = Glut(7);
                    Scry(3, "Tasting Spoon");
                    if (manifestToo) Later(() => Manifest(1, "Tasting Spoon"));
                    break;
                }
                case "sj_suet_ball":
                {
                    // Does nothing beyond a log line below Glut 7. At Glut 7 it adds a fleeting,
                    // gilded natural joker with a fresh id to the hand, counts it as fleeting, and
                    // then checks hand size.
                    if (!Glut(7)) { AddLog("  Bar Snacks: not at Glut 7", false); break; }
                    var fat = Card.NaturalJokerWithId($"fleet_nj_{S.NextId++}");
                    FleetingMadeThisRound++;
                    fat.Fleeting = true; fat.Gilded = true;
                    Hand.Add(fat); MarkExchangeable(fat);
                    AddLog("  Bar Snacks: a Fleeting, Gilded Natural Joker joins your Hand", true);
                    CheckHandSize();
                    break;
                }
                case "sj_carving_knife":
                {
                    // The bot with the most HP takes 6. At Glut 7 every other bot takes 5, looping
                    // over a copied list rather than Bots itself while damage is dealt.
                    var top = MostHpBot;
                    DealDamageToBot(top, 6, false, false);
                    bool all = Glut(7);   // Glut 7: the others take 5
                    if (all) foreach (var o in Bots.Where(b => b != top).ToList()) DealDamageToBot(o, 5, false, false);
                    AddLog(all ? $"  Carving Knife: {top.Name} takes 6, the others 5" : $"  Carving Knife: {top.Name} takes 6", true);
                    break;
                }
                case "sj_loving_cup":
                {
                    // At Glut 7 the target is the highest card that isn't Contagious; otherwise it
                    // is the middle card lacking Contagious. When neither exists, the case ends
                    // without a log line.
                    var c = Glut(7)   // Glut 7: your highest Card that isn't already
                        ? Highest(1, x => !x.Contagious).FirstOrDefault()
                        : MiddleLacking(x => x.Contagious);
                    if (c == null) break;
                    c.Contagious = true;
                    AddLog($"  Loving Cup: your {c} is Contagious", true);
                    break;
                }
                case "sj_vomitorium":
                {
                    // The Glut 8 check is read before any damage or discard. Damage is capped so
                    // HP never drops below 1 here: at 3 HP the player takes 2, and at 1 HP the
                    // player takes 0. Then the 1 or 3 highest discardable cards are discarded.
                    bool threeCards = Glut(8);   // Glut 8: 3 Cards, not 1
                    DamagePlayer(Math.Min(4, Math.Max(0, S.PlayerHp - 1)));
                    var gone = Highest(threeCards ? 3 : 1, IsDiscardable);
                    foreach (var c in gone) EffectDiscard(c);
                    AddLog($"  Rough Night: −4 HP, Discarded {(gone.Count == 0 ? "nothing" : string.Join(", ", gone))}", true);
                    break;
                }
                case "sj_mixed_grill":
                {
                    // When no Mixed Grill is active this turn, the size starts at 2, or 3 at Glut
                    // 7. Each further flip adds 1, so a second flip after a Glut 7 start allows 4
                    // cards together.
                    mixedGrill = mixedGrill > 0              // Glut 7: of 3, not 2 —
                        ? mixedGrill + 1                     // or +1 more, on top of any this Turn
                        : (Glut(7) ? 3 : 2);                 // already has
                    AddLog($"  Mixed Grill: this Turn you may Discard any {mixedGrill} Cards together", true);
                    break;
                }
                case "sj_tiered_cake":
                {
                    // Matches plain cards by IsTieredCakeCard, effective rank Ten, plus Nine at
                    // Glut 7. Every match gains Avalanche.
                    var cakes = PlainCards.Where(IsTieredCakeCard).ToList();
                    foreach (var c in cakes) c.Avalanche = true;
                    AddLog(cakes.Count > 0 ? $"  Tiered Cake: {string.Join(", ", cakes)} gain Avalanche" : "  Tiered Cake: no 10s", true);
                    break;
                }
                case "sj_sacred_vessels":
                {
                    // Passes 2 to BeginSacred at Glut 8 and 1 otherwise.
                    BeginSacred(Glut(8) ? 2 : 1);   // Glut 8: 2 Cards a time
                    AddLog("  Crystal Decanters: Cards worth 10 can be exchanged this Turn", true);
                    break;
                }
                case "sj_wafer_thin_mint":
                {
                    // Both Raised and Glut 9 are needed for the discard branch, which removes up
                    // to the 3 highest discardable cards. Every other combination deals 5 to each
                    // enemy instead.
                    if (Raised && Glut(9))   // Glut 9: up to 3 Cards
                    {
                        var gone = Highest(3, IsDiscardable);
                        foreach (var c in gone) EffectDiscard(c);
                        AddLog($"  Wafer-Thin Mint: Discarded {string.Join(", ", gone)}", true);
                    }
                    else
                    {
                        DealDamageToBots(5, false);
                        AddLog("  Wafer-Thin Mint: every Enemy takes 5", true);
                    }
                    break;
                }
                case "sj_open_tab":
                {
                    EarnMoney(2);
                    // The $2 is paid in every case. The clinging part needs Raised and a risen
                    // plain card outside Ten, J, Q, K and A; that card gets a ClungMoney rider of
                    // 4.
                    var top = risen.FirstOrDefault(c => c.IsPlain && c.Rank != Rank.Ten && c.Rank != Rank.J && c.Rank != Rank.Q && c.Rank != Rank.K && c.Rank != Rank.A);
                    if (Raised && top != null)
                    {
                        top.Clinging = true;
                        top.AddRider(RiderKind.ClungMoney, 4);
                        AddLog($"  Open Tab: +$2; your {top} is Clinging and earns $4 each time it Clings", true);
                    }
                    else
                        AddLog("  Open Tab: +$2", true);
                    break;
                }
                case "sj_sweetener":
                {
                    // When raised, deals one damage per card drawn this round, capped at 8, so 11
                    // draws gives 8. When not raised, it deals a flat 2.
                    int x = Raised ? Math.Min(8, CardsDrawnThisRound) : 2;
                    DealDamageToBots(x, false);
                    AddLog($"  Sweetener: every Enemy takes {x}", true);
                    break;
                }
                case "sj_salve":
                {
                    int amt = Glut(7) ? 8 : 4;   // Glut 7: 8
                    HealPlayer(amt);
                    AddLog($"  Cold Compress: Heal {amt}", true);
                    break;
                }
                case "sj_bone_broth":
                {
                    // Heals 3 for each draw across this turn and the last; for example, 2 this
                    // turn and 1 last turn heals 9.
                    int amt = 3 * (PlayerDrawsThisTurn + PlayerDrawsLastTurn);
                    HealPlayer(amt);
                    AddLog($"  Bone Broth: Heal {amt}", true);
                    break;
                }
                case "sj_elixir":
                {
                    // Heals half the missing HP, rounded up: with 30 max and 21 current, 9 is
                    // missing and (9+1)/2 heals 5. The Max(0, …) keeps the amount at 0 when HP is
                    // at or above max.
                    int amt = (Math.Max(0, S.PlayerMaxHp - S.PlayerHp) + 1) / 2;
                    HealPlayer(amt);
                    AddLog($"  Hangover Cure: Heal {amt}", true);
                    break;
                }
                case "sj_leech_therapy":
                {
                    // Picks the lowest effective-value plain card without a ClungHealStack rider,
                    // breaking ties by rank, so a card never gets a second stack from this effect.
                    var pick = PlainCards.Where(c => c.RiderTotal(RiderKind.ClungHealStack) == 0).OrderBy(EffectiveValue).ThenBy(c => c.Rank).FirstOrDefault();
                    if (pick == null) { AddLog("  Smelling Salts: no Card to take it", false); break; }
                    pick.Clinging = true;
                    pick.AddRider(RiderKind.ClungHealStack, 1);
                    AddLog($"  Smelling Salts: your {pick} is Clinging and Heals as it Clings", true);
                    break;
                }
                case "sj_insurance":
                {
                    HealPlayer(4);
                    // The heal always happens. Only when raised is the insured flag set, which the
                    // log ties to skipping the Ante on a loss.
                    if (Raised) insured = true;
                    AddLog(Raised ? "  Insurance: Heal 4, and no Ante if you lose this Round" : "  Insurance: Heal 4", true);
                    break;
                }
                case "sj_ringer":
                {
                    var top = R.TopDiscard;
                    // The top discard must exist, be plain and not be a gate rank. Otherwise
                    // nothing is offered and the case ends early.
                    if (top == null || !top.IsPlain || IsGateRank(top.Rank))
                    {
                        AddLog("  Ringer: the top Discard can't be copied", false);
                        break;
                    }
                    int r = (int)top.Rank;
                    // Offers plain cards that aren't gate ranks and don't already have the target
                    // rank. When raised, the callback also disguises the first risen plain card
                    // still in the hand, so up to two cards take rank r.
                    var pool = PlainCards.Where(c => !IsGateRank(c.Rank) && (int)c.Rank != r).ToList();
                    ChooseCards("Ringer", $"Drag a Card in: it becomes a {Card.RankLabel(top.Rank)} this Round", pool, 1, true,
                        chosen => { foreach (var c in chosen.Concat(Raised ? risen.Where(x => x.IsPlain && Hand.Contains(x)).Take(1) : new List<Card>())) Disguise(c, r); }, "Disguise");
                    break;
                }
                case "sj_chip_leader":
                {
                    if (Glut(8))   // Glut 8: 4
                    {
                        // At Glut 8 every bot draws 4, iterating a copied list of bots. Below Glut
                        // 8 only the log line is written.
                        foreach (var b in Bots.ToList())
                            for (int i = 0; i < 4; i++) DrawFor(b, "effect");
                        AddLog("  Chip Leader: every Enemy Draws 4", true);
                    }
                    else
                        AddLog("  Chip Leader: not at Glut 8", true);
                    break;
                }
                case "sj_bad_beat":
                {
                    var top = MostHpBot;
                    // When raised, the damage equals the player's hand sum clamped to 0..50, so a
                    // sum of 63 deals 50 and a negative sum deals 0. When not raised, it deals a
                    // flat 8 to the bot with the most HP.
                    int dmg = Raised ? Math.Min(50, Math.Max(0, PlayerHandSum())) : 8;
                    DealDamageToBot(top, dmg, false, false);
                    AddLog($"  Bad Beat: {top.Name} takes {dmg}", true);
                    break;
                }
                case "sj_high_roller":
                {
                    // Asks for lv + 1 discards when raised and 1 otherwise, never more than the
                    // discardable cards available; for example, lv 3 with only 2 discardable asks
                    // for 2.
                    int n = Raised ? lv + 1 : 1;
                    var pool = Hand.Where(IsDiscardable).ToList();
                    ChooseCards("High Roller", $"Discard {Math.Min(n, pool.Count)}", pool, Math.Min(n, pool.Count), true,
                        chosen => { foreach (var c in chosen) EffectDiscard(c); }, "Discard", PickZoneKind.Discard);
                    break;
                }
                case "sj_sandbag":
                {
                    // Only plain cards with an effective value of 5 or less are offered. The
                    // chosen card gains both Replace and Avalanche.
                    var pool = PlainCards.Where(c => EffectiveValue(c) <= 5).ToList();
                    ChooseCards("Sandbag", "Drag a Card worth 5 or less in: it gains Replace and Avalanche", pool, 1, false,
                        chosen => { foreach (var c in chosen) { c.Replace = true; c.Avalanche = true; } }, "Sandbag");
                    break;
                }
                case "sj_deus_ex_machina":
                {
                    // The highest card without Replace is passed to GainReplace. deusManifests
                    // grows by 3 on each flip, so the count stacks.
                    GainReplace(Highest(1, c => !c.Replace).FirstOrDefault(), "Jukebox");
                    deusManifests += 3;
                    AddLog("  Jukebox: this Turn, each Draw from the Draw pile is Manifested first (3 at most)", true);
                    break;
                }
                case "sj_snowball":
                {
                    // Takes the lowest-ranked cards of the longest run that lack Avalanche, 2 at
                    // Glut 7 and 1 otherwise. An empty run leads to the no-run log.
                    var pick = LongestRun().Where(c => !c.Avalanche).OrderBy(c => c.Rank).Take(Glut(7) ? 2 : 1).ToList();
                    foreach (var c in pick) c.Avalanche = true;
                    AddLog(pick.Count > 0 ? $"  Another Round: {string.Join(", ", pick)} gain Avalanche" : "  Another Round: no run", true);
                    break;
                }
                case "sj_base_camp":
                {
                    // Gives Avalanche to the middle card lacking it. When raised and that card
                    // exists, it also gives Avalanche to the next plain card above it, the lowest
                    // card whose effective value is strictly greater, with ties broken by TieRank
                    // and TieSuit. Equal-valued cards are skipped.
                    var mid = MiddleLacking(c => c.Avalanche);
                    GainAvalanche(mid, "Corner Booth");
                    if (Raised && mid != null)
                    {
                        int v = EffectiveValue(mid);
                        var next = PlainCards.Where(c => c != mid && EffectiveValue(c) > v).OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit).FirstOrDefault();
                        GainAvalanche(next, "Corner Booth");
                    }
                    break;
                }
                case "sj_crevasse":
                {
                    var top = R.TopDiscard;
                    // With no top discard or a non-plain one, the list is empty. Otherwise every
                    // other plain card of the same rank gains Avalanche, and the top discard
                    // itself is excluded.
                    var pick = top == null || !top.IsPlain ? new List<Card>() : PlainCards.Where(c => c != top && c.Rank == top.Rank).ToList();
                    foreach (var c in pick) c.Avalanche = true;
                    AddLog(pick.Count > 0 ? $"  Wet Floor: {string.Join(", ", pick)} gain Avalanche" : "  Wet Floor: nothing of the top Discard's Rank", true);
                    break;
                }
                case "sj_whiteout":
                {
                    // The highest card becomes Contagious, and the next two, if present, gain
                    // Avalanche. With an empty hand the case ends before logging.
                    var pick = Highest(3, c => true).ToList();
                    if (pick.Count == 0) break;
                    var hi = pick[0];
                    hi.Contagious = true;
                    var rest = pick.Skip(1).ToList();
                    foreach (var c in rest) c.Avalanche = true;
                    AddLog($"  Lights Out: your {hi} is Contagious{(rest.Count > 0 ? $"; {string.Join(", ", rest)} gain Avalanche" : "")}", true);
                    break;
                }
                case "sj_catena_aurea":
                {
                    var pick = PlainCards.Where(c => !c.Avalanche).ToList();
                    // Asks for lv cards from plain cards lacking Avalanche, so the count follows
                    // the raise level captured at entry.
                    ChooseCards("Pearl Necklace", $"Choose {lv}: they gain Avalanche", pick, lv, true,
                        chosen => { foreach (var c in chosen) c.Avalanche = true; }, "Avalanche");
                    break;
                }
                case "sj_solve_et_coagula":
                {
                    // Each rank is offered through one representative card, the first of its
                    // group, with groups ordered by effective value, highest first. The callback
                    // re-reads the discardable plain cards and discards every card whose rank
                    // matches a chosen representative. The ToList copy keeps the loop independent
                    // of the discards it makes.
                    int take = Glut(10) ? 2 : 1;
                    var ranks = PlainCards.Where(IsDiscardable)
                        .GroupBy(c => c.Rank).Select(g => g.First()).ToList()
                        .OrderByDescending(EffectiveValue).ToList();
                    ChooseCards("Shaken Not Stirred", take == 1
                            ? "Choose a Rank: every Card of it is Discarded"
                            : "Choose 2 Ranks: every Card of them is Discarded",
                        ranks, Math.Min(take, ranks.Count), true,
                        chosen =>
                        {
                            foreach (var c in PlainCards.Where(IsDiscardable).ToList())
                                if (chosen.Any(g => g.Rank == c.Rank)) EffectDiscard(c);
                        }, "Dissolve", PickZoneKind.Discard);
                    break;
                }
                case "sj_trousseau":
                {
                    // When not raised, sets the trap with 5 and no card. When raised, it asks for
                    // an unanchored plain card or natural joker and sets the trap with 0 and that
                    // card.
                    if (!Raised) { SetTrap(joker, 5); break; }
                    var pool = Hand.Where(c => (c.IsPlain || c.IsNaturalJoker) && !c.Anchored).ToList();
                    ChooseCards("Garter", "Exile a Card under the trap: the Enemy who springs it gets it", pool, 1, true,
                        chosen => SetTrap(joker, 0, chosen[0]), "Exile");
                    break;
                }
                case "sj_matchmaker":
                    // Only reports the risen cards captured at entry; it changes no state.
                    AddLog($"  Matchmaker: {string.Join(", ", risen)} are Risen", true);
                    break;
                case "sj_succession":
                    // The highest cards without Replace each gain Replace, 2 at Glut 8 and 1
                    // otherwise.
                    foreach (var taker in Highest(Glut(8) ? 2 : 1, c => !c.Replace))   // Glut 8: 2
                        GainReplace(taker, "Relief Bartender");
                    break;
                case "sj_exchange_of_rings":
                {
                    // Offers unanchored plain cards that have Replace. The case stops early when
                    // there are none or no exchanges are left, and the chosen card goes to
                    // ExchangeCards.
                    var pick = Hand.Where(c => c.IsPlain && c.Replace && !c.Anchored).ToList();
                    if (pick.Count == 0 || ExchangesLeft <= 0) { AddLog("  Coat Check: no Card with Replace to exchange", false); break; }
                    ChooseCards("Coat Check", "Drag a Card with Replace in: it's exchanged for your next Joker", pick, 1, true,
                        chosen => ExchangeCards(chosen), "Exchange");
                    break;
                }
                case "sj_conjunction":
                    // Adds 2 each time, so two flips in one turn allow 4.
                    conjunction += 2;
                    AddLog($"  Double Date: up to {conjunction} Cards with Replace may join your Discard this Turn", true);
                    break;
                case "sj_magnum_opus":
                {
                    var run = LongestRun();
                    var ranks = run.Select(c => c.Rank).ToList();
                    // At Glut 11 every plain card gains Avalanche; otherwise only the cards of the
                    // longest run do.
                    var pick = Glut(11) ? PlainCards.ToList() : run;   // Glut 11: every Card
                    foreach (var c in pick) c.Avalanche = true;
                    AddLog(pick.Count > 0 ? $"  Magnum: {string.Join(", ", pick)} gain Avalanche" : "  Magnum: no straight", true);
                    break;
                }
                case "sj_quintessence":
                {
                    var pick = PlainCards.Where(c => !c.Avalanche).ToList();
                    ChooseCards("House Special", "Drag a Card in: it gains Avalanche", pick, 1, true,
                        chosen => { foreach (var c in chosen) c.Avalanche = true; }, "Pour");
                    break;
                }
                case "sj_sympathy":
                {
                    SetTrap(joker, 0);
                    break;
                }
                case "sj_annulment":
                {
                    // At Glut 7 every clinging plain card is set to 0 without a choice; otherwise
                    // the player picks one.
                    var pick = PlainCards.Where(c => c.Clinging).ToList();
                    if (pick.Count == 0) { AddLog("  Cancelled Tab: no Clinging Card", false); break; }
                    if (Glut(7))   // Glut 7: every Clinging Card
                    {
                        foreach (var c in pick) MakeZero(c);
                        AddLog($"  Cancelled Tab: {string.Join(", ", pick)} are worth 0", true);
                        break;
                    }
                    ChooseCards("Cancelled Tab", "Drag a Clinging Card in: it's worth 0 this Round", pick, 1, true,
                        chosen => { foreach (var c in chosen) MakeZero(c); }, "Annul");
                    break;
                }
                case "sj_ashen_thumb":
                {
                    // The lowest card, or the 2 lowest at Glut 7, becomes Negative and shifts by
                    // −3.
                    foreach (var c in Lowest(Glut(7) ? 2 : 1))   // Glut 7: 2
                    {
                        c.Negative = true;
                        Shift(c, -3);
                        AddLog($"  Ash Tray: your {c} is Negative and worth {c.Value}", true);
                    }
                    break;
                }
                case "sj_interdict":
                {
                    var bots = Bots.ToList();
                    // Bar marks the bot at index i in the copied list with 2 in interdicted, keyed
                    // by bot id. Off the player's turn it bars the bot with the most HP. On the
                    // player's turn the option index maps straight onto the same list, since the
                    // names are built from it in order.
                    void Bar(int i) { interdicted[bots[i].Id] = 2; AddLog($"  Barred: {bots[i].Name} takes 2 each time it Draws this Round", true); }
                    if (!IsPlayerTurn) { Bar(bots.IndexOf(MostHpBot)); break; }
                    AskOptions("Barred", "Choose an Enemy: it takes 2 each time it Draws this Round",
                        bots.Select(b => b.Name).ToList(), Bar, joker);
                    break;
                }
                case "sj_cantor":
                {
                    // Only plain cards with an effective value of 8 or less are offered. For the
                    // chosen card, Manifest is filtered to cards whose rank is one above that
                    // card's effective rank.
                    var pick = PlainCards.Where(c => EffectiveValue(c) <= 8).ToList();
                    ChooseCards("Lounge Singer", "Drag a Card worth 8 or less in: it gains Avalanche", pick, 1, false,
                        chosen => { foreach (var c in chosen) { c.Avalanche = true; Manifest(1, "Lounge Singer", x => (int)x.Rank == (int)EffectiveRank(c.Rank) + 1); } }, "Sing");
                    break;
                }
                case "sj_cilice":
                    // Adds two fleeting zero cards with fresh ids, counts each in
                    // FleetingMadeThisRound, and then runs CheckHandSize once.
                    for (int i = 0; i < 2; i++)
                    {
                        Hand.Add(Card.FleetingZero($"fleet_{S.NextId++}"));
                        FleetingMadeThisRound++;
                    }
                    AddLog("  Tight Collar: 2 Fleeting 0s join your Hand", true);
                    CheckHandSize();
                    break;
                case "sj_indulgence":
                {
                    // Costs 2 HP per clinging plain card, capped so HP stays at least 1; for
                    // example, 3 clinging cards at 4 HP cost 3. A Cling with true is then queued
                    // through Later for each of those cards.
                    var clung = Hand.Where(c => c.Clinging && c.IsPlain).ToList();
                    int cost = Math.Min(2 * clung.Count, Math.Max(0, S.PlayerHp - 1));
                    DamagePlayer(cost);
                    AddLog($"  Indulgence: −{cost} HP; your Clinging Cards Cling without Drawing", true);
                    foreach (var x in clung.ToList())
                        Later(() => Cling(x, true));
                    break;
                }
                case "sj_gargoyle":
                    SetTrap(joker, 0);
                    break;
                case "sj_lepers_bell":
                {
                    // Offers any plain card missing either Replace or Contagious. The chosen card
                    // gets both.
                    var pick = PlainCards.Where(c => !c.Replace || !c.Contagious).ToList();
                    ChooseCards("Service Bell", "Drag a Card in: it gains Replace and becomes Contagious", pick, 1, true,
                        chosen => { foreach (var c in chosen) { c.Replace = true; c.Contagious = true; } }, "Ring");
                    break;
                }
                case "sj_tabard":
                {
                    // The rank options are the values 1 through 13 cast to Rank, minus Ten, J, Q
                    // and K. The default option is the card's rank plus one, capped at 13. When
                    // that value is one of the removed ranks, IndexOf returns −1 and the default
                    // falls back to the first option. Off the player's turn the default is applied
                    // directly.
                    GainAvalanche(MiddleLacking(c => c.Avalanche), "Dinner Jacket");
                    var ranks = Enumerable.Range(1, 13).Where(r => (Rank)r != Rank.Ten && (Rank)r != Rank.J && (Rank)r != Rank.Q && (Rank)r != Rank.K).ToList();
                    ChooseCards("Dinner Jacket", "Drag a Card in: it becomes Disguised", PlainCards.ToList(), 1, true, chosen =>
                    {
                        var card = chosen[0];
                        int start = Math.Max(0, ranks.IndexOf(Math.Min(13, (int)card.Rank + 1)));
                        if (!IsPlayerTurn) { Disguise(card, ranks[start]); return; }
                        AskOptions("Dinner Jacket", "Choose a Rank to Disguise a Card as", ranks.Select(r => Card.RankLabel((Rank)r)).ToList(),
                            c => Disguise(card, ranks[c]), joker, start);
                    }, "Disguise");
                    break;
                }
                case "sj_chrism":
                    ScryJokers(3, "Inside Tip");
                    break;
                case "sj_confirmation":
                {
                    // Collects distinct Common relics. When raised, the chosen relic's Id goes
                    // into S.Confirmed; otherwise the relic goes into confirmedThisRound.
                    // RebuildPipeline runs after either. The first relic is taken without asking
                    // when it is not the player's turn or when only one is available.
                    var pool = S.Relics.Where(r => r.Rarity == Rarity.Common).Distinct().ToList();
                    if (pool.Count == 0) { AddLog("  Reservation: no Common relic it can copy", false); break; }
                    bool forever = Raised;
                    void Take(int c)
                    {
                        if (forever) S.Confirmed.Add(pool[c].Id);
                        else confirmedThisRound.Add(pool[c]);
                        RebuildPipeline();
                        AddLog($"  Reservation: your {pool[c].Name}{(forever ? "s" : "")} count twice" + (forever ? "" : " this Round"), true);
                    }
                    if (!IsPlayerTurn || pool.Count == 1) { Take(0); break; }
                    AskOptions("Reservation", forever ? "Choose a Common relic: it counts twice for the rest of the run" : "Choose a Common relic: it counts twice this Round",
                        pool.Select(r => r.Name).ToList(), Take, joker);
                    break;
                }
                case "sj_oath_of_fealty":
                    // Increments both the per-round oath count and the stored OathStacks.
                    oathThisRound++;
                    S.OathStacks++;
                    AddLog("  Members Only: your Ante is tripled this Round; from now on each Risen Card lowers that Round's Ante by 2", true);
                    break;
                case "sj_pardoner":
                {
                    // The count asked for is the smallest of 1, or 2 at Glut 8, the number of
                    // unanchored plain cards, and ExchangesLeft; for example, Glut 8 with 1
                    // exchange left asks for 1.
                    int few = Glut(8) ? 2 : 1;   // Glut 8: 2 Cards
                    var pick = Hand.Where(c => c.IsPlain && !c.Anchored).ToList();
                    if (ExchangesLeft <= 0 || pick.Count == 0) { AddLog("  Back Door: nothing to exchange", false); break; }
                    ChooseCards("Back Door", few == 1 ? "Drag a Card in: it's exchanged for your next Joker" : "Drag 2 Cards in: they're exchanged for your next Jokers",
                        pick, Math.Min(few, Math.Min(pick.Count, ExchangesLeft)), true, chosen => ExchangeCards(chosen), "Exchange");
                    break;
                }
                case "sj_marker":
                {
                    EarnMoney(3);
                    // Pays $3 in every case, and the lowest-valued plain card that isn't clinging,
                    // with ties broken by rank, starts clinging. When no such card exists, only
                    // the money is paid.
                    var pick = PlainCards.Where(c => !c.Clinging).OrderBy(EffectiveValue).ThenBy(c => c.Rank).FirstOrDefault();
                    if (pick != null)
                    {
                        pick.Clinging = true;
                    }
                    AddLog($"  Marker: +$3{(pick != null ? $"; your {pick} is Clinging" : "")}", true);
                    break;
                }
                case "sj_remora":
                {
                    // The middle plain card clings and gets a ClungDiscardHighest rider; with no
                    // plain card the case only logs.
                    var pick = MiddlePlain;
                    if (pick == null) { AddLog("  Plus-One: no Card", false); break; }
                    pick.Clinging = true;
                    pick.AddRider(RiderKind.ClungDiscardHighest, 1);
                    AddLog($"  Plus-One: your {pick} is Clinging, and throws out your highest Card each time it Clings", true);
                    break;
                }
                case "sj_bloodhound":
                {
                    // Plain cards that already carry a ClungManifest rider are excluded, so one
                    // card can't stack it twice.
                    ChooseCards("Maître d'", "Drag a Card in: it's Clinging, and you choose each Card it Draws",
                        PlainCards.Where(c => c.RiderTotal(RiderKind.ClungManifest) == 0).ToList(), 1, false,
                        chosen =>
                        {
                            AddLog($"  Track: your {chosen[0]} is Clinging — each Manifest flips the top card and puts it in your order", true);
                            chosen[0].Clinging = true;
                            chosen[0].AddRider(RiderKind.ClungManifest, 1);
                        }, "Track");
                    break;
                }
                case "sj_hermit_crab":
                {
                    var mid = MiddlePlain;
                    // The floor is read now from the middle card's effective rank, or 0 without
                    // one. Three steps are then queued in order: a Manifest limited to cards at or
                    // above that rank, a draw for the player, and a step that re-reads the highest
                    // plain card at that time and makes it cling with a ClungZero rider.
                    int floor = mid != null ? (int)EffectiveRank(mid.Rank) : 0;
                    Later(() => Manifest(1, "Coat Tails", c => (int)EffectiveRank(c.Rank) >= floor));
                    Later(() => DrawFor(You, "effect"));
                    Later(() =>
                    {
                        var hi = HighestPlain;
                        if (hi == null) return;
                        hi.Clinging = true;
                        hi.AddRider(RiderKind.ClungZero, 1);
                        AddLog($"  Coat Tails: your {hi} is Clinging", true);
                    });
                    break;
                }
                case "sj_nibble":
                {
                    var hi = HighestPlain;
                    // The eaten card must have a strictly lower effective value than the highest,
                    // so a hand of equal values finds no card to eat. After DevourCard, the
                    // highest card shifts by −2.
                    var lo = PlainCards.Where(c => c != hi && EffectiveValue(c) < EffectiveValue(hi)).OrderBy(EffectiveValue).ThenBy(c => c.Rank).FirstOrDefault();
                    if (hi == null || lo == null) { AddLog("  Amuse-Bouche: nothing to eat", false); break; }
                    DevourCard(hi, lo, "Amuse-Bouche");
                    Shift(hi, -2);
                    AddLog($"  Amuse-Bouche: your {hi} is worth {EffectiveValue(hi)}", true);
                    break;
                }
                default:
                    AddLog($"  {joker.Name}: nothing happens", false);
                    break;
            }
        }
    

        /// <summary>All In: Draw one Card at a time for as long as you say so; each Enemy takes 8 for each Card Drawn.</summary>
        private void AllInDraw(int drawnSoFar)
        {
            // Option 0 is Draw. The loop ends on any other answer, or when DrawFor returns null.
            // Each successful draw deals 8 to every enemy and queues the next prompt through Later
            // with the count raised by one.
            void Answer(int i)
            {
                if (i != 0 || DrawFor(You, "effect") == null) return;
                DealDamageToBots(8);
                AddLog($"  All In: Card {drawnSoFar + 1} Drawn, every Enemy takes 8", true);
                Later(() => AllInDraw(drawnSoFar + 1));
            }
            // Off the player's turn, the answer is 0 on the first call and 1 after that. So the
            // call with 0 drawn draws once and queues AllInDraw(1), which then answers Stop. The
            // same index is passed as the prompt's default.
            int ai = drawnSoFar == 0 ? 0 : 1;   // the AI Draws once
            if (!IsPlayerTurn) { Answer(ai); return; }
            AskOptions("All In", drawnSoFar == 0 ? "Draw a Card? Each Enemy takes 8" : $"{drawnSoFar} Drawn: Draw another? Each Enemy takes 8",
                new[] { "Draw", "Stop" }, Answer, null, ai);
        }

        // Trade-Up: a Card worth 10
        private bool IsTradeUpCard(Card c) => EffectiveValue(c) == 10;

        // Tiered Cake: a 10, or at Glut 7 a 9 or a 10
        private bool IsTieredCakeCard(Card c) => EffectiveRank(c.Rank) == Rank.Ten || (Glut(7) && EffectiveRank(c.Rank) == Rank.Nine);
    }
}
