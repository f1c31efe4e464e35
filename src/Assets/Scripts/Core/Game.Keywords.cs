/*
 * Runs the player's card-keyword actions during a round: Drag (Avalanche), Raise, Exchange for
 * Jokers, Devour, Manifest, Scry and Cling, along with the relic payoffs each one sets off. Many
 * follow-up steps are handed to Later, Trigger or Entry instead of being run inline. So a payoff
 * or chained Avalanche may resolve apart from the action that caused it, and the deferred checks
 * re-read Hand when they run. Per-turn and per-round counters on the Game decide whether a relic
 * may fire again. These include chandelierThisTurn, raisesThisTurn, quickSaved, counterSaved,
 * goldVeinTurn, collectionTurn and moltingUsed. Jokers come from roundPile, read from pileIndex
 * onward, and both Exchange and Scry move or consume entries there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// <summary>
        /// Drags t out of Hand. With relic_entail and a Glut count of 7 or more before the drag, t
        /// goes to the highest-HP bot's hand; otherwise it is Discarded. jacob is the Jacob's
        /// Ladder chain still owed. When it is positive, the Discarded card is re-marked Avalanche
        /// and the chain continues with jacob - 1 (jacob 3 queues Avalanche(t, 2)).
        /// </summary>
        private void Drag(Card t, Card src, int jacob)
        {
            // A stale call, where the card has already left Hand or the flow is not live, does
            // nothing.
            if (!Hand.Contains(t) || !FlowLive)
                return;
            // Glut is read before the card leaves Hand, so both the entail test and NoteDiscards
            // see the count from before the drag.
            int glutBefore = GlutCount;
            bool entail = HasRelic("relic_entail") && !(glutBefore < 7);
            Hand.Remove(t);
            t.Haunted = false;
            if (entail)
            {
                var heir = MostHpBot;
                // The card reaches the bot without its Avalanche flag, and the re-chaining block
                // below is skipped for this branch.
                t.Avalanche = false;
                heir.Hand.Add(t);
                AddLog($"Avalanche: your {src} drags your {t} — Leftovers sends it to {heir.Name}", true);
                Pulse("relic_entail");
            }
            else
            {
                // Only a real Discard emits a Discard event with Source "avalanche" and can spread
                // Contagion.
                R.DiscardPile.Add(t);
                Emit(new GameEvent { Type = EventType.Discard, Card = t, Player = You, Source = "avalanche" });
                AddLog($"Avalanche: your {src} drags your {t}", true);
                if (t.Contagious)
                    SpreadContagion(t, You);
            }
            // NoteDiscards and the payoffs run in both branches, so a card handed to a bot still
            // counts as one Discard.
            NoteDiscards(1, glutBefore);
            DragPayoffs(t);
            if (!entail)
            {
                // Clamped at zero; it is only used when jacob > 0.
                int remaining = Math.Max(0, jacob - 1);
                if (jacob > 0)
                {
                    t.Avalanche = true;
                    Pulse("relic_jacobs_ladder");
                }
                else if (HasRelic("relic_steeple") && chandelierThisTurn < 2 && !t.Avalanche)
                {
                    // Steeple re-arms at most twice per turn and never for a card already carrying
                    // Avalanche. Setting the flag is what lets HasAvalanche below start a chain of
                    // 0.
                    chandelierThisTurn++;
                    t.Avalanche = true;
                    Pulse("relic_steeple");
                }
                if (HasAvalanche(t))
                {
                    // The chain length comes from one of three cases. On the Jacob path it is the
                    // remaining count. Otherwise a Clinging card with Jacob's Ladder chains by its
                    // Clung (jacob 0, Clung 2 gives 2). In all other cases it is 0.
                    int chain = jacob > 0 ? remaining
                                : t.Clinging && HasRelic("relic_jacobs_ladder") ? t.Clung : 0;
                    // Queued through Later rather than called inline, so the next Avalanche step
                    // does not nest inside this Drag.
                    Later(() => Avalanche(t, chain));
                }

                // Clinging cleanup runs only for a card that actually reached the discard pile.
                if (t.Clinging)
                    ClingingDiscarded(t, false);
            }
            // The hand-size check runs for both the bot hand-off and the Discard.
            CheckHandSize();
        }

        /// <summary>Relics that pay off a Drag.</summary>
        private void DragPayoffs(Card t)
        {
            // A face card here means a plain card of rank J or higher. The flag is fixed now,
            // before the queued triggers run.
            bool face = t.IsPlain && t.Rank >= Rank.J;
            // Boulder and Poultice counts are read when the trigger is queued, while the later
            // triggers test HasRelic when they run.
            int boulder = RelicCount("relic_boulder");
            Trigger(() =>
            {
                if (face && boulder > 0)
                {
                    // Each Toppled Tray copy adds 4 damage: two copies deal 8 to every Enemy.
                    DealDamageToBots(4 * boulder, false);
                    AddLog($"Toppled Tray: a Face Card dragged — every Enemy takes {4 * boulder}", true);
                    Pulse("relic_boulder");
                }
            });
            int poultice = RelicCount("relic_poultice");
            Trigger(() =>
            {
                if (poultice > 0)
                {
                    // Each Ice Pack copy heals 2.
                    HealPlayer(2 * poultice);
                    AddLog($"Ice Pack: Heal {2 * poultice}", true);
                    Pulse("relic_poultice");
                }
            });

            // a dragged King forces another Discard of one of your plain Cards
            Trigger(() =>
            {
                // Top Shelf reacts only to a plain King, and only while relic_peak is held.
                if (!t.IsPlain || t.Rank != Rank.K || !HasRelic("relic_peak"))
                    return;
                // The candidate list is built inside Later, so it reflects Hand at the moment the
                // choice is offered, not at the drag.
                Later(() =>
                {
                    var others = Hand.Where(c => c.IsPlain && IsDiscardable(c)).ToList();
                    // With no plain discardable card left, the extra Discard is silently skipped.
                    if (others.Count == 0)
                        return;
                    // This is a one-card choice. Its callback Discards the picked card through
                    // EffectDiscard and then logs it.
                    ChooseCards("Top Shelf", "A King was dragged: Discard another Card", others, 1,
                        true, picked =>
                        {
                            EffectDiscard(picked[0]);
                            AddLog($"Top Shelf: your {picked[0]} goes too", true);
                            Pulse("relic_peak");
                        }, "Discard", PickZoneKind.Discard, -1);
                });
            });

            Trigger(() =>
            {
                if (!HasRelic("relic_quick_change"))
                    return;
                // Quick Change gives Replace to the single highest card that does not already have
                // it; nothing happens when every card has Replace.
                var c = Highest(1, x => !x.Replace).FirstOrDefault();
                if (c != null)
                {
                    GainReplace(c, "Quick Change");
                    Pulse("relic_quick_change");
                }
            });
            Trigger(() =>
            {
                // Gold Rush fires while goldVeinTurn is false. It takes the lowest plain,
                // un-Gilded card by EffectiveValue, with ties broken by TieRank and then TieSuit.
                if (HasRelic("relic_gold_vein") && !goldVeinTurn)
                {
                    var c = PlainCards.Where(x => !IsGilded(x))
                        .OrderBy(EffectiveValue).ThenBy(TieRank).ThenBy(TieSuit).FirstOrDefault();
                    if (c != null)
                    {
                        // The flag is set only when a card is actually Gilded, so a hand with
                        // nothing to gild does not use up the charge.
                        goldVeinTurn = true;
                        c.Gilded = true;
                        AddLog($"Gold Rush: your {c} is Gilded", true);
                        Pulse("relic_gold_vein");
                    }
                }
            });
            Trigger(() =>
            {
                // Counterpoise banks at most 2 points. QueueRaise spends them to lower a Raise's
                // draw count.
                if (HasRelic("relic_counterpoise") && counterSaved < 2)
                {
                    counterSaved++;
                    Pulse("relic_counterpoise");
                }
            });
        }

        /// <summary>
        /// Queues, in this order, an optional Matchmaker Manifest, a Cold Deck Manifest, a Jukebox
        /// Manifest and then the Raise itself, so the Manifested cards sit on top before the Raise
        /// draws. Drawn cards are appended to the caller's risen list, which RaisePayoffs then
        /// reads.
        /// </summary>
        private void QueueRaise(int n, List<Card> risen, int preManifest = 0)
        {
            if (preManifest > 0)
            {
                Later(() =>
                {
                    Manifest(preManifest, "Matchmaker");
                });
            }
            if (HasRelic("relic_cold_deck"))
            {
                Later(() =>
                {
                    Pulse("relic_cold_deck");
                    Manifest(1, "Cold Deck");
                });
            }
            if (deusManifests > 0)
            {
                Later(() =>
                {
                    // The Jukebox charge is spent when the queued step runs, not when it is
                    // queued.
                    deusManifests--;
                    Manifest(1, "Jukebox");
                });
            }
            Later(() =>
            {
                Flash("Raise");
                int cost = n;
                // raisesThisTurn is incremented only after this test, so Chip Stack discounts the
                // Turn's first Raise alone.
                if (raisesThisTurn == 0 && HasRelic("relic_chip_stack"))   // Chip Stack: only the Turn's first Raise
                {
                    cost -= RelicCount("relic_chip_stack");
                    Pulse("relic_chip_stack");
                }
                if (HasRelic("relic_whale"))
                {
                    cost -= RelicCount("relic_whale");
                    Pulse("relic_whale");
                }
                // Buy In is a one-shot: clearing buyInReady stops it from applying again until
                // something re-arms it.
                if (buyInReady && HasRelic("relic_buy_in"))
                {
                    cost -= RelicCount("relic_buy_in");
                    buyInReady = false;
                    Pulse("relic_buy_in");
                }
                // Banked points are spent only up to the remaining cost, Quick first and then
                // Counterpoise. Example: n=3 with Chip Stack 1 and Whale 1 leaves 1. With
                // quickSaved 2, one point is spent, cost becomes 0, and counterSaved is untouched.
                int spent = Math.Min(Math.Max(0, cost), quickSaved);
                quickSaved -= spent; cost -= spent;
                int snuck = Math.Min(Math.Max(0, cost), counterSaved);
                counterSaved -= snuck; cost -= snuck;
                // Discounts can push the cost below zero, so it is floored here.
                cost = Math.Max(0, cost);
                raisesThisTurn++;

                // Drawing stops early when DrawFor returns null, so risen may hold fewer cards
                // than cost.
                for (int i = 0; i < cost; i++)
                {
                    var c = DrawFor(You, "raise");
                    if (c == null)
                        break;
                    risen.Add(c);
                    // first is true only for the card that makes risen's count 1.
                    OnRisen(c, first: risen.Count == 1);
                }
                // When discounts changed the cost, the log shows how many cards were actually
                // drawn next to the requested n.
                AddLog(cost == n
                    ? $"Raise {n}: Drew {(risen.Count == 0 ? "nothing" : string.Join(", ", risen))}"
                    : $"Raise {n}: Drew {risen.Count} ({(risen.Count == 0 ? "nothing" : string.Join(", ", risen))})",
                    true);
                // The payoffs get the requested n, while their per-card amounts come from the
                // risen list.
                RaisePayoffs(n, risen);
            });
        }

        /// <summary>
        /// Every risen card counts toward risenThisRound. The relic effects below apply only to a
        /// plain card that is still in Hand.
        /// </summary>
        private void OnRisen(Card c, bool first)
        {
            risenThisRound++;
            if (!c.IsPlain || !Hand.Contains(c))
                return;
            int croupier = RelicCount("relic_croupier");
            if (croupier > 0)
            {
                // Croupier lowers the card's value by 2 per copy.
                Shift(c, -2 * croupier);
                Pulse("relic_croupier");
            }
            // Let It Ride reads the value after Croupier's shift. With one Croupier, a 10 drops to
            // 8 and gets no Replace.
            if (HasRelic("relic_let_it_ride") && EffectiveValue(c) >= 9)
            {
                GainReplace(c, "Let It Ride");
                Pulse("relic_let_it_ride");
            }
            if (HasRelic("relic_runner_runner"))
            {
                GainAvalanche(c, null);
                Pulse("relic_runner_runner");
            }
            // Tip Tray gilds one card while collectionTurn is false, then sets the flag.
            if (!collectionTurn && HasRelic("relic_collection_plate"))
            {
                collectionTurn = true;
                c.Gilded = true;
                AddLog($"Tip Tray: your {c} is Gilded", true);
                Pulse("relic_collection_plate");
            }
        }

        private void RaisePayoffs(int n, List<Card> risen)
        {
            // k is the number of cards actually drawn, which most of these payoffs scale by.
            int k = risen.Count;
            int button = RelicCount("relic_dealers_button");
            Trigger(() =>
            {
                if (button > 0 && k > 0)
                {
                    // Example: 2 cards drawn with one Dealer's Button heals 4.
                    HealPlayer(2 * k * button);
                    AddLog($"Dealer's Button: Heal {2 * k * button}", true);
                    Pulse("relic_dealers_button");
                }
            });
            Trigger(() =>
            {
                if (HasRelic("relic_table_talk") && k > 0)
                {
                    // The bot holding the fewest cards draws k times the Table Talk count.
                    var bot = FewestCardsBot;
                    for (int i = 0; i < k * RelicCount("relic_table_talk"); i++)
                        DrawFor(bot, "effect");
                    AddLog($"Table Talk: {bot.Name} Draws {k * RelicCount("relic_table_talk")}", true);
                    Pulse("relic_table_talk");
                }
            });
            int rake = RelicCount("relic_rake");
            Trigger(() =>
            {
                if (rake > 0 && k > 0)
                {
                    DealDamageToBots(3 * k * rake, false);
                    AddLog($"Rake: every Enemy takes {3 * k * rake}", true);
                    Pulse("relic_rake");
                }
            });
            int stomach = RelicCount("relic_second_stomach");
            Trigger(() =>
            {
                if (stomach > 0)
                {
                    // Second Stomach pays 3 per drawn card, capped at 9, when Glut(6) holds, and a
                    // flat 3 otherwise. Example: k=4 with Glut gives min(9, 12) = 9 per copy. With
                    // k=0 it still pays 3 when Glut(6) is false.
                    int amt = Glut(6) ? Math.Min(9, 3 * k) : 3;
                    EarnMoney(amt * stomach);
                    AddLog($"Second Stomach: +${amt * stomach}", true);
                    Pulse("relic_second_stomach");
                }
            });
            Trigger(() =>
            {
                if (n >= 2 && HasRelic("relic_parlay"))
                {
                    // Parlay looks only at the second of the top two cards. If that card already
                    // has Avalanche, nothing is chosen; the search does not fall back to the first
                    // card.
                    var c = Highest(2, x => true).Skip(1).FirstOrDefault(x => !x.Avalanche);
                    if (c != null)
                    {
                        GainAvalanche(c, "Parlay");
                        Pulse("relic_parlay");
                    }
                }
            });
            Trigger(() =>
            {
                if (HasRelic("relic_alembic") && Glut(9))
                {
                    // Cocktail Shaker Discards the single highest discardable card.
                    var c = Highest(1, IsDiscardable).FirstOrDefault();
                    if (c != null)
                    {
                        EffectDiscard(c);
                        AddLog($"Cocktail Shaker: your {c} is Discarded", true);
                        Pulse("relic_alembic");
                    }
                }
            });
            int conclave = RelicCount("relic_conclave");
            Trigger(() =>
            {
                if (conclave > 0 && k >= 2)
                {
                    // One Joker comes per two drawn cards, per copy (k=5 with one copy fetches 2).
                    // The loop stops once the pile runs out, yet Pulse still fires.
                    for (int i = 0; i < (k / 2) * conclave; i++)
                        if (!FetchJoker(true, "Back Room"))
                            break;
                    Pulse("relic_conclave");
                }
            });
        }

        /// <summary>
        /// Takes the next Joker at pileIndex and advances the index; it returns false once the pile
        /// is spent. A Joker that is not awake sleeps until playerTurnsThisRound + Sleep (default
        /// 1) + PressureSleep. On turn 3 with no Sleep and PressureSleep 0, that is 4.
        /// </summary>
        private bool FetchJoker(bool awake, string why)
        {
            if (pileIndex >= roundPile.Count)
                return false;
            var j = roundPile[pileIndex++];
            var card = MakeJokerCard(j);
            Hand.Add(card);
            if (!awake)
                sleeping[card.Id] = playerTurnsThisRound + (j.Def.Sleep ?? 1) + PressureSleep;
            AddLog($"{why}: {j.Name} comes to your Hand{(awake ? " awake" : "")}", true);
            return true;
        }

        /// <summary>Swap one exchangeable Card from Hand for the next Joker in the round's pile (or a temporary Joker once it's run out). Returns false if the Card can't be exchanged or no Exchanges are left.</summary>
        private bool ExchangeNow(Card c, bool awake, string why)
        {
            // A card is rejected if it is null, not in Hand, Anchored, Special or a Curse, or if
            // no Exchanges are left.
            if (c == null || !Hand.Contains(c) || c.Anchored || c.IsSpecial || c.IsCurse || ExchangesLeft <= 0)
                return false;
            // Once the round's pile is spent, a temporary Natural Joker with a fresh id from
            // S.NextId takes its place.
            var j = pileIndex < roundPile.Count ? roundPile[pileIndex++] : new Joker { InstanceId = $"temp{S.NextId++}", Def = Content.NaturalJoker, Temporary = true };
            Hand.Remove(c);
            c.Haunted = false;
            ExiledThisRound++;
            ExchangesThisRound++;
            ExchangedThisRound = true;
            // Glut is read after c leaves Hand but before the Joker joins it. That value is what
            // OnExchanged receives.
            int glutBefore = GlutCount;
            var card = MakeJokerCard(j);
            Hand.Add(card);
            if (!awake)
                sleeping[card.Id] = playerTurnsThisRound + (j.Def.Sleep ?? ExchangeSleep) + PressureSleep;
            AddLog($"{why}: {c} exchanged for {(j.Temporary ? "a temporary Joker" : j.Name)}{(awake ? ", awake" : "")}", true);
            Emit(new GameEvent { Type = EventType.Exchange, Player = You, Card = c });
            OnExchanged(card, glutBefore, c);
            return true;
        }

        /// <summary>The player's Exchange: each chosen exchangeable Card goes for the next Joker of the pile, as far as Exchanges last. Returns how many went.</summary>
        public int Exchange(List<Card> cards)
        {
            Act("Exchange " + CardList(cards));
            if (!CanExchange || cards == null) return 0;
            // Keeps the order of ExchangeableCards and caps the list at ExchangesLeft. Chosen
            // cards that are not exchangeable are silently dropped from the count returned.
            var ok = ExchangeableCards().Where(cards.Contains).Take(ExchangesLeft).ToList();
            if (ok.Count > 0) Entry(() => ExchangeCards(ok));
            return ok.Count;
        }

        private void ExchangeCards(List<Card> cards)
        {
            foreach (var c in cards)
            {
                // The gate rank is read before the card is exchanged away. ExchangedGateThisRound
                // and UseSacred apply only to cards whose exchange succeeded.
                bool gate = IsGateRank(c.Rank);
                if (!ExchangeNow(c, false, "Exchange")) continue;
                if (gate) ExchangedGateThisRound = true;
                UseSacred(c);
            }
        }

        /// <summary>
        /// Folds eaten into eater. The value from PerPaleGorgedMid is added to ValueShift, Split
        /// and Clung are summed, keyword flags are carried over, and riders are copied. Fed grows
        /// by 1 plus the eaten card's Fed, so an eater at Fed 0 eating a Fed 2 card reaches 3.
        /// </summary>
        internal void DevourCard(Card eater, Card eaten, string why)
        {
            // Both cards must be distinct members of Hand, and only a plain card can be eaten.
            if (eater == null || eaten == null || ReferenceEquals(eater, eaten) || !Hand.Contains(eater) || !Hand.Contains(eaten) || !eaten.IsPlain)
                return;
            Flash("Devour");
            PulseCard(eater);
            int eatenValue = PerPaleGorgedMid(eaten);
            eater.ValueShift += eatenValue;
            eater.Split += eaten.Split;
            // A negative value, or a card already Negative, makes the eater Negative.
            if (eaten.Negative || eatenValue < 0)
                eater.Negative = true;
            if (eaten.Wild)
            {
                eater.Wild = true;
                eater.Exchangeable = false;
            }
            if (eaten.Fleeting) eater.Fleeting = true;
            if (eaten.Volatile) eater.Volatile = true;
            if (eaten.Contagious) eater.Contagious = true;
            if (eaten.Gilded) eater.Gilded = true;
            if (eaten.Haunted) eater.Haunted = true;
            if (eaten.Clinging) eater.Clinging = true;
            eater.Clung += eaten.Clung;
            if (eaten.Replace) eater.Replace = true;
            if (eaten.Avalanche) eater.Avalanche = true;
            if (eaten.Riders != null)
                foreach (var r in eaten.Riders)
                    eater.AddRider(r.Kind, r.Amount);
            eater.Fed += 1 + eaten.Fed;
            // The eaten card leaves Hand as an exile, not a Discard, so no Discard event is
            // emitted.
            Hand.Remove(eaten);
            eaten.Haunted = false;
            ExiledThisRound++;
            MarkExchangeable(eater);
            AddLog($"{why}: your {eater} Devours your {eaten} and is now worth {EffectiveValue(eater)} (Fed {eater.Fed})", true);
            // Carving Station and Bone Marrow run immediately, not through Trigger: 4 damage or 4
            // heal per copy.
            int carving = RelicCount("relic_charnel_house");
            if (carving > 0)
            {
                DealDamageToBots(4 * carving, false);
                AddLog($"Carving Station: every Enemy takes {4 * carving}", true);
                Pulse("relic_charnel_house");
            }
            int marrow = RelicCount("relic_bone_marrow");
            if (marrow > 0)
            {
                HealPlayer(4 * marrow);
                AddLog($"Bone Marrow: Heal {4 * marrow}", true);
                Pulse("relic_bone_marrow");
            }
            CheckHandSize();
        }

        internal void TapewormEat(Card t)
        {
            if (t == null || !t.Devourer || !Hand.Contains(t))
                return;
            // Looks for another plain, non-Anchored card that counts as its value plus one, and
            // failing that as its exact value.
            int myV = EffectiveValue(t);
            var others = Hand.Where(c => !ReferenceEquals(c, t) && c.IsPlain && !c.Anchored).ToList();
            Card eaten = null;
            int[] targets = { myV + 1, myV }; // your value plus one, then your exact value
            for (int i = 0; i < targets.Length; i++)
            {
                int target = targets[i];
                // Targets outside 0..13 are skipped. At value 13 only 13 is tried, and at value -1
                // only 0 is.
                if (target < 0 || target > 13)
                    continue; // can't go past 13.
                // Target 0 matches Rank.Zero directly. Among matches, the highest EffectiveValue
                // wins, then the higher TieRank, then the lower TieSuit.
                eaten = others.Where(c => target == 0 ? c.Rank == Rank.Zero : CountsAs(c, (Rank)target))
                    .OrderByDescending(EffectiveValue).ThenByDescending(TieRank).ThenBy(TieSuit).FirstOrDefault();
                if (eaten != null)
                    break;
            }
            if (eaten != null)
            {
                Pulse("relic_tapeworm");
                DevourCard(t, eaten, "Endless Appetite");
            }

            // This runs whether or not anything was eaten. Once t is worth strictly more than
            // every other plain card, it stops being a Devourer and turns Wild. With no other
            // plain cards, All is true, so it turns Wild at once.
            int now = EffectiveValue(t);
            if (PlainCards.Where(c => !ReferenceEquals(c, t)).All(c => EffectiveValue(c) < now))
            {
                t.Devourer = false;
                t.Wild = true;
                t.Exchangeable = false;
                MarkExchangeable(t);
                AddLog($"Endless Appetite: your {t} is worth {now}, more than anything else you hold — it's Wild and free to go", true);
                Pulse("relic_tapeworm");
            }
        }

        private void MawEats(Card clinging, Card leeched)
        {
            // Maw needs a drawn plain card, and both cards still in Hand. A null leeched card,
            // meaning no Draw happened, ends it here.
            if (leeched == null || !HasRelic("relic_maw") || !leeched.IsPlain || !Hand.Contains(leeched) || !Hand.Contains(clinging))
                return;
            Pulse("relic_maw");
            DevourCard(clinging, leeched, "Hungry Patron");
        }

        /// <summary>Cards from the Draw pile matching the filter are chosen to go onto its top.</summary>
        private void Manifest(int n, string title, Func<Card, bool> filter = null)
        {
            if (R == null || n <= 0)
                return;
            var fresh = R.DrawPile.Where(c => filter == null || filter(c)).ToList();
            if (fresh.Count == 0)
            {
                AddLog($"{title}: nothing to Manifest", false);
                return;
            }
            // Copies of a card are the same card, so the choice collapses to one per distinct card.
            var byValue = fresh.GroupBy(c => (c.Rank, c.Suit, c.Value, c.Wild)).Select(g => g.First())
                .OrderBy(c => c.Rank).ThenBy(c => c.Suit).ToList();

            // The choice is made among distinct cards (same Rank, Suit, Value and Wild), sorted by
            // Rank and then Suit, and is limited to as many as exist.
            int count = Math.Min(n, byValue.Count);
            if (!IsPlayerTurn)
            {
                // On a bot's turn, the lowest-value cards are taken and reversed, so the lowest
                // ends last and goes on top. With values 2, 5 and 9 and count 2, the order is [5,
                // 2], leaving 2 on top.
                ManifestFor(R.Current, byValue.OrderBy(c => c.Value).ThenBy(TieRank).ThenBy(TieSuit).Take(count).Reverse().ToList());
                return;
            }
            var ma = RulePick("Manifest", $"{SourceLabel(title)}: {(count == 1 ? "choose a Card to put on top of the Draw pile" : $"choose {count} Cards; the last one goes on top")}", byValue, "Top Of The Draw Pile",
                count, PickZoneKind.DrawTop, v => ManifestFor(You, v), "Manifest");
            // The returned pick is flagged as coming from the pile, and its AI prefers low cards.
            ma.InPile = true;
            ma.SourceText = "Your Draw Pile";
            ma.AiPrefersHigh = false;
        }

        /// <summary>The chosen Cards of the Draw pile go onto its top, in order: the last one ends on top.</summary>
        private void ManifestFor(Player who, List<Card> cards)
        {
            if (cards == null || cards.Count == 0) return;
            // Remove and then Add moves each card to the list's end, which is the top. Cards are
            // moved in order, so the last one listed ends on top.
            foreach (var c in cards) { R.DrawPile.Remove(c); R.DrawPile.Add(c); }
            AddLog($"Manifest: {string.Join(", ", cards)} {(cards.Count == 1 ? "goes" : "go")} on top of the Draw pile", who == You);
        }

        /// <summary>A Scry's answer: the bottom Cards go under the pile, the top ones back on top in order (the last one on top). Joker cards stand for the Jokers of your pile.</summary>
        private void ScryFor(Player who, List<Card> bottom, List<Card> top)
        {
            bottom ??= new List<Card>(); top ??= new List<Card>();
            // When any Joker card is involved, roundPile is reordered from pileIndex onward
            // instead of the Draw pile. The new order is the kept Jokers, then the unmentioned
            // rest, then the ones sent under.
            if (bottom.Concat(top).Any(c => c.IsSpecial))
            {
                // Reversing top puts its last card first at pileIndex, so it is the next Joker
                // taken. For top [A, B], B comes next.
                var keep = top.AsEnumerable().Reverse().Select(c => c.Special).ToList();
                var under = bottom.Select(c => c.Special).ToList();
                var rest = roundPile.Skip(pileIndex).Where(j => !keep.Contains(j) && !under.Contains(j)).ToList();
                roundPile.RemoveRange(pileIndex, roundPile.Count - pileIndex);
                roundPile.AddRange(keep.Concat(rest).Concat(under));
            }
            else
            {
                // Index 0 is the Draw pile's bottom and the end is its top, so bottom goes in at
                // the front and top is appended in order.
                R.DrawPile.InsertRange(0, bottom);
                R.DrawPile.AddRange(top);
            }
            AddLog($"Scry: {top.Count} back on top, {bottom.Count} to the bottom", who == You);
        }

        /// <summary>Scry n: look at the top n Cards of the Draw pile, put any on the bottom, and the rest go back on top in the order you choose.</summary>
        private void Scry(int n, string title)
        {
            if (R == null || R.DrawPile.Count == 0)
                return;
            // The popped cards return to the pile only through ScryFor, from the bot branch or the
            // player's Resolve.
            var top = PopDraw(Math.Min(n, R.DrawPile.Count));
            if (!IsPlayerTurn)
            {
                // A bot sends cards of value 7 or more to the bottom and returns the rest high to
                // low, leaving the lowest on top. With 3, 8 and 5, the 8 goes under and the top
                // becomes [5, 3], with 3 on top.
                var keepTop = top.Where(c => c.Value >= 7).ToList();
                ScryFor(R.Current, keepTop, top.Except(keepTop).OrderByDescending(c => c.Value)
                    .ThenByDescending(TieRank).ThenBy(TieSuit).ToList());
                return;
            }
            // Both zones can take every card with a minimum of 0, and PlaceAll requires each card
            // to be placed somewhere.
            Pending = new PickChoice
            {
                Title = "Scry",
                Note = $"{SourceLabel(title)}: put any on the bottom; the rest go back on top in the order you set",
                Cards = top,
                SourceText = "Top Of The Draw Pile",
                ZoneA = "Bottom", CountA = top.Count, MinA = 0, KindA = PickZoneKind.Plain,
                ZoneB = "Top Of The Draw Pile", CountB = top.Count, MinB = 0, KindB = PickZoneKind.DrawTop,
                PlaceAll = true,
                NotJoker = true,
                DrawFrom = DrawChoice.None,
                ConfirmText = "Scry",
                Resolve = (bottomOrder, topOrder) => ScryFor(You, bottomOrder, topOrder),
            };
        }

        private static string SourceLabel(string name)
        {
            // The name is checked among shop Jokers first, then shop relics. An unknown name comes
            // back unchanged.
            var jd = Content.ShopJokers.FirstOrDefault(x => x.Name == name);
            if (jd != null) return $"{name} ({Content.RarityName(jd.Rarity)} Joker)";
            var rc = Content.ShopRelics.FirstOrDefault(x => x.Name == name);
            return rc == null ? name : $"{name} ({Content.RarityName(rc.Rarity)} relic)";
        }

        /// <summary>
        /// Both labels are null outside an active Round.
        /// </summary>
        public string GlutNow => S.Phase != Phase.Round || R == null ? null : $"Now: Glut {GlutCount}";
        public string MiddleNow => S.Phase == Phase.Round && R != null && MiddlePlain is Card c ? $"Now: {c}" : null;

        /// <summary>Scry n for jokers: look at the top n jokers of your Joker pile, keep any of them (back on top in the order you set), send the rest to the bottom.</summary>
        private void ScryJokers(int n, string title)
        {
            if (roundPile.Count - pileIndex <= 0)
            {
                AddLog($"{title}: your Joker pile is empty");
                return;
            }
            var byCard = new Dictionary<Card, Joker>();
            // Up to n Jokers from pileIndex are wrapped as cards with ids made unique through
            // S.NextId. The dictionary's keys supply the cards to show.
            for (int i = pileIndex; i < Math.Min(roundPile.Count, pileIndex + n); i++)
                byCard[Card.ForJoker($"pile_{roundPile[i].InstanceId}_{S.NextId++}", roundPile[i], roundPile[i].Def.Value)] = roundPile[i];
            var cards = byCard.Keys.ToList();
            if (!IsPlayerTurn)
            {
                // A bot keeps every Joker in its current order: this reversal is undone by
                // ScryFor's own reversal of top.
                ScryFor(R.Current, new(), cards.AsEnumerable().Reverse().ToList());
                return;
            }
            Pending = new PickChoice
            {
                Title = title,
                Note = $"Put any on the bottom; the rest go back on top in the order you set",
                Cards = cards,
                SourceText = "Your Joker Pile",
                ZoneA = "Bottom", CountA = cards.Count, MinA = 0, KindA = PickZoneKind.Plain,
                ZoneB = "Top Of The Pile", CountB = cards.Count, MinB = 0, KindB = PickZoneKind.DrawTop,
                PlaceAll = true,
                NotJoker = true,
                DrawFrom = DrawChoice.None,
                ConfirmText = "Scry",
                InPile = true,
                Resolve = (bottomOrder, topOrder) => ScryFor(You, bottomOrder, topOrder),
            };
        }

        private void AfterYourDraw(Card c)
        {
            // Fine Print adds up the DrawDamage riders of every card in Hand except the card just
            // drawn.
            int total = Hand.Where(x => !ReferenceEquals(x, c)).Sum(x => x.RiderTotal(RiderKind.DrawDamage));
            if (total > 0)
            {
                DealDamageToBots(total, false);
                AddLog($"Fine Print: your Draw deals {total} to every Enemy", true);
            }
            CheckHandSize();
        }

        private void AfterBotDraw(Player bot)
        {
            // Bots with no positive interdicted amount take no damage on their Draw.
            if (bot == null || !interdicted.TryGetValue(bot.Id, out int i) || i <= 0)
                return;
            DealDamageToBot(bot, i);
        }

        private void Cling(Card c, bool noDraw)
        {
            if (!Hand.Contains(c) || !FlowLive)
                return;
            Flash("Clung");
            PulseCard(c);
            // Clung grows by one each Cling. Drag can later use it as a chain length.
            c.Clung++;
            clingsThisRound++;
            clingsThisTurn++;
            int perPale = RelicCount("relic_per_pale");
            if (perPale > 0)
            {
                // Per Pale adds 3 Split per copy on every Cling.
                c.Split += 3 * perPale;
                Pulse("relic_per_pale");
            }
            Card leeched = null;
            if (!noDraw)
            {
                // Smoking Jacket: at Glut 7+ a Discard replaces the Cling's Draw
                if (moltingUsed < RelicCount("relic_molting_dragon") && Glut(7))
                {
                    // Smoking Jacket has as many uses as copies held, and it needs Glut(7). A use
                    // is spent even when nothing is discardable, in which case the Cling neither
                    // draws nor Discards.
                    moltingUsed++;
                    var traded = Highest(1, IsDiscardable).FirstOrDefault();
                    if (traded != null)
                    {
                        EffectDiscard(traded);
                        AddLog($"Smoking Jacket: your {c} Clings — your {traded} is Discarded instead of a Draw", true);
                        Pulse("relic_molting_dragon");
                    }
                }
                else
                {
                // A Maître d' rider, or a spare Jukebox charge, makes the Cling Manifest first and
                // then draw, both queued. The rider takes priority, and only the Jukebox path
                // spends a charge.
                bool rider = c.RiderTotal(RiderKind.ClungManifest) > 0;
                if (rider || deusManifests > 0)
                {
                    if (!rider) deusManifests--;
                    string who = rider ? "Maître d'" : "Jukebox";
                    Later(() => Manifest(1, who));
                    Later(() => ClingPayoffs(c, ClingDraw(c)));
                    // The early return keeps the inline payoffs below from running a second time;
                    // ClingDraw handles the drawn card itself.
                    return;
                }
                    leeched = DrawFor(You, "cling");
                    AddLog($"Your {c} Clings: Drew {Show(leeched)}");
                }
            }
            else
                AddLog($"Your {c} Clings without a Draw", true);
            if (leeched != null)
                OnLeeched(leeched);
            // Maw is queued, while ClingPayoffs runs now with the drawn card. That card is null
            // after Smoking Jacket or a Cling without a Draw.
            Later(() => MawEats(c, leeched));
            ClingPayoffs(c, leeched);
        }

        /// <summary>
        /// Does the same as the inline draw path, except MawEats runs directly, since this already
        /// executes inside a deferred step. Returns the drawn card, or null, for ClingPayoffs.
        /// </summary>
        private Card ClingDraw(Card c)
        {
            Card leeched = DrawFor(You, "cling");
            AddLog($"Your {c} Clings: Drew {Show(leeched)}");
            if (leeched != null)
                OnLeeched(leeched);
            MawEats(c, leeched);
            return leeched;
        }
    }
}
