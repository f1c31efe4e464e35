/*
 * Turns a run into a flat SaveData blob and back, and records telemetry as a list of compact JSON
 * strings. ToSave copies the run state, bot health, content ids, the open shop, the log and the
 * action list. FromSave starts from a fresh GameState, resolves ids through Content and Drinks,
 * drops ids it cannot resolve, restores the RNG position and then forces the run into the shop.
 * Rec stamps every telemetry record with a running index, the time, the round and the phase, and
 * appends it to Tel. TelemetryTick adds phase, round-end and run-end records when the phase or
 * round has changed since it last ran, and TakeTelemetry drains Tel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LeastCount.Core
{
    /// <summary>
    /// Drives one full run.
    /// </summary>
    public sealed partial class Game
    {
        // ── Telemetry ──────────────────────────────────────

        // Everything that constitutes a run, in one blob: run state, relics, jokers,
        // debuffs, deck changes, the shop if it is open, the log and the actions.
        public SaveData ToSave()
        {
            // An unset FavouriteRank is written as 0, which FromSave reads back as null. Paint
            // keys and values go out as two separate lists that are read back by position, so they
            // must stay paired.
            var sav = new SaveData
            {
                seed = Rng.Seed, rngState = Rng.State, phase = S.Phase.ToString(),
                round = S.Round, playerHp = S.PlayerHp,
                playerMaxHp = S.PlayerMaxHp, overheal = S.Overheal,
                glassCannonMaxHp = S.GlassCannonMaxHp, glassCannonHp = S.GlassCannonHp,
                money = S.Money, botKills = S.BotKills,
                handSizeBonus = S.HandSizeBonus, dealerIndex = S.DealerIndex,
                roundsWon = S.RoundsWon, showsCalled = S.ShowsCalled, showsWon = S.ShowsWon,
                moneyEarned = S.MoneyEarned,
                favouriteRank = S.FavouriteRank.HasValue ? (int)S.FavouriteRank.Value : 0,
                piggyFresh = S.PiggyFresh,
                nestEggWins = S.NestEggWins,
                paintRanks = S.Paints.Keys.Select(k => (int)k).ToList(),
                paintSuits = S.Paints.Values.Select(v => (int)v).ToList(),
                nextId = S.NextId,
                playerWonLastRound = S.PlayerWonLastRound, debuffClearUsed = S.DebuffClearUsed,
                calledShowAndWonLastRound = S.CalledShowAndWonLastRound, nextCurseId = S.NextCurseId,
                deckChangesBought = S.DeckChangesBought,
                cleanseCredits = 0,              // migrated away: an old save's cleanse credits fold into knockoutBank on load
                knockoutsToCleanse = 0,          // migrated away: knockout progress folds into knockoutBank on load
                knockoutBank = S.KnockoutBank, glutBonus = S.GlutBonus, oathStacks = S.OathStacks,
            };
            sav.confirmed.AddRange(S.Confirmed);
            // Bot HP is written in the order bots appear in Players, and FromSave assigns it back
            // by that same position, so the bot order must match between saving and loading.
            foreach (var bot in S.Players.Where(p => p.IsBot))
            {
                sav.botHp.Add(bot.Hp);
                sav.botMaxHp.Add(bot.MaxHp);
            }
            sav.relics.AddRange(S.Relics.Select(r => r.Id));
            // A null UsesLeft is stored as -1, and FromSave maps any negative value back to null.
            sav.jokers.AddRange(S.JokerPile.Select(j => new SavedJoker
            { instanceId = j.InstanceId, defId = j.Def.Id, usesLeft = j.UsesLeft ?? -1 }));
            sav.debuffs.AddRange(S.Debuffs.Select(x => new SavedDebuff
            { defId = x.Def.Id, sourceBot = x.SourceBot, round = x.Round }));
            sav.deckMods.AddRange(S.DeckMods.Select(m => new SavedDeckMod
            {
                add = m.Add, rank = (int)m.Rank, suit = (int)m.Suit,
                id = m.Id, naturalJoker = m.NaturalJoker,
            }));
            sav.drinks.AddRange(S.Drinks.Select(x => x.Id));   // shelf order
            // Sorted so that the same set of toppled bots always serializes the same way.
            sav.toppledEver.AddRange(S.ToppledEver.OrderBy(x => x));
            sav.toppledLastRound.AddRange(S.ToppledLastRound);
            // Lightens become two parallel lists, ranks and counts, sorted by rank so the output
            // is stable.
            foreach (var kv in S.Lightens.OrderBy(kv => kv.Key))
            { sav.lightenRanks.Add((int)kv.Key); sav.lightenCounts.Add(kv.Value); }
            // Shop data is written only while a shop exists, and hasShop tells FromSave whether to
            // read it back.
            if (Shop != null)
            {
                sav.hasShop = true;
                sav.shop.rerollsUsed = Shop.RerollsUsed;
                sav.shop.freeReroll = Shop.FreeReroll;
                foreach (var t in Shop.Tables)
                {
                    var st = new SavedTable { botId = t.BotId, deal = (int)t.Deal,
                                              loot = t.Loot };
                    st.wares.AddRange(t.Wares.Select(w => new SavedWare
                    { kind = (int)w.Kind, defId = w.Id,
                      listPrice = w.ListPrice, bought = w.Bought }));
                    sav.shop.tables.Add(st);
                }
                sav.shop.houseOffers.AddRange(Shop.HouseOffers.Select(o => new SavedHouseOffer
                { kind = (int)o.Kind, rank = (int)o.Rank, suit = (int)o.Suit,
                  bought = o.Bought, drinkId = o.Drink?.Id, jokerId = o.JokerId }));
            }
            // Each log line is prefixed by one flag character: '!' when important, a space
            // otherwise. FromSave strips it again, so an important "Boss down" is stored as "!Boss
            // down" and reads back as important "Boss down".
            sav.log.AddRange(Log.Select(l => (l.Important ? "!" : " ") + l.Text));
            sav.actions.AddRange(Actions);
            sav.runId = RunId;
            return sav;
        }

        // Rebuilds a run from a blob. The log and actions are restored but NOT logged
        // as new events — they belong to the run that's being continued.
        public static Game FromSave(SaveData d)
        {
            // Start from a fresh state, then override it from the blob.
            var state = GameState.CreateNew();
            state.JokerPile.Clear();                 // everything comes from the blob
            state.Round = d.round;
            state.PlayerHp = d.playerHp;
            state.PlayerMaxHp = d.playerMaxHp;
            state.Overheal = d.overheal;
            state.GlassCannonMaxHp = d.glassCannonMaxHp;
            state.GlassCannonHp = d.glassCannonHp;
            state.Money = d.money;
            state.BotKills = d.botKills;
            state.HandSizeBonus = d.handSizeBonus;
            state.DealerIndex = d.dealerIndex;
            state.NextId = d.nextId;
            state.PlayerWonLastRound = d.playerWonLastRound;
            state.DebuffClearUsed = d.debuffClearUsed;
            state.CalledShowAndWonLastRound = d.calledShowAndWonLastRound;
            state.NextCurseId = d.nextCurseId;
            state.DeckChangesBought = d.deckChangesBought;
            // Older saves carry cleanseCredits (worth 2 each) or knockoutsToCleanse;
            // both fold into the knockout bank.
            state.KnockoutBank = d.knockoutBank + 2 * d.cleanseCredits + d.knockoutsToCleanse;
            state.RoundsWon = d.roundsWon; state.ShowsCalled = d.showsCalled;
            state.ShowsWon = d.showsWon; state.MoneyEarned = d.moneyEarned;
            // 0 is the unset marker written by ToSave, so only positive values become a rank.
            state.FavouriteRank = d.favouriteRank > 0 ? (Rank?)d.favouriteRank : null;
            state.PiggyFresh = d.piggyFresh;
            state.NestEggWins = d.nestEggWins;
            state.GlutBonus = d.glutBonus;
            state.OathStacks = d.oathStacks;
            state.Confirmed.AddRange(d.confirmed ?? new List<string>());
            // Paints pair ranks and suits by index and stop at the shorter list; ranks [5, 12]
            // with suits [2] restore only rank 5.
            if (d.paintRanks != null)
                for (var i = 0; i < d.paintRanks.Count && i < d.paintSuits.Count; i++)
                    state.Paints[(Rank)d.paintRanks[i]] = (Suit)d.paintSuits[i];
            // Bot HP and max HP, in bot order.
            var bots = state.Players.Where(p => p.IsBot).ToList();
            // Extra saved entries or extra bots are ignored, and a bot without a saved entry keeps
            // its fresh-state HP.
            for (var i = 0; i < bots.Count && i < d.botHp.Count; i++)
            { bots[i].Hp = d.botHp[i]; bots[i].MaxHp = d.botMaxHp[i]; }
            // Relic ids that Content no longer resolves are skipped, with no replacement.
            foreach (var id in d.relics)
            {
                var r = Content.FindRelic(id);
                if (r != null) state.Relics.Add(r);
            }
            // A saved Natural Joker is not restored as such; it becomes a Whittle,
            // unless one is already held.
            var sawNaturalCard = false;
            foreach (var sj in d.jokers)
            {
                var def = Content.FindJoker(sj.defId);
                // The Natural Joker is recognised by reference against the Content instance and is
                // never added to the pile.
                if (ReferenceEquals(def, Content.NaturalJoker)) { sawNaturalCard = true; continue; }
                if (def != null)
                    state.JokerPile.Add(new Joker
                    {
                        InstanceId = sj.instanceId,
                        Def = def,
                        UsesLeft = sj.usesLeft >= 0 ? (int?)sj.usesLeft : null,
                    });
            }
            // The replacement Whittle takes its instance id from the already restored NextId and
            // advances it; NextId 40 gives "j40" and leaves 41, so the counter stays ahead of the
            // new id.
            if (sawNaturalCard && state.JokerPile.All(j => j.Def != Content.Whittle))
                state.JokerPile.Add(new Joker { InstanceId = $"j{state.NextId++}", Def = Content.Whittle });
            foreach (var sd in d.debuffs)
            {
                var def = Content.FindDebuff(sd.defId);
                if (def != null)
                    state.Debuffs.Add(new ActiveDebuff
                    { Def = def, SourceBot = sd.sourceBot, Round = sd.round });
            }
            // Deck mods are copied without any lookup, so none are dropped.
            foreach (var m in d.deckMods)
                state.DeckMods.Add(new DeckMod
                {
                    Add = m.add, Rank = (Rank)m.rank, Suit = (Suit)m.suit,
                    Id = m.id, NaturalJoker = m.naturalJoker,
                });
            // Shelf order; an unknown id (pruned content) is skipped, never reshuffled.
            foreach (var id in d.drinks ?? new List<string>())
            {
                var dr = Drinks.Find(id);
                if (dr != null) state.Drinks.Add(dr);
            }
            // A null list in the blob loads as empty.
            foreach (var b in d.toppledEver ?? new List<int>()) state.ToppledEver.Add(b);
            state.ToppledLastRound.AddRange(d.toppledLastRound ?? new List<int>());
            if (d.lightenRanks != null)
                for (var i = 0; i < d.lightenRanks.Count && i < d.lightenCounts.Count; i++)
                    state.Lightens[(Rank)d.lightenRanks[i]] = d.lightenCounts[i];

            // Both the seed and the saved generator state are restored, so random draws after
            // loading continue from the saved position rather than restarting from the seed.
            var rng = new SeededRng(d.seed) { State = (uint)d.rngState };
            var g = new Game(state, rng);
            // Without a saved id, the new Game keeps the RunId its constructor gave it.
            if (!string.IsNullOrEmpty(d.runId)) g.RunId = d.runId;   // same run: telemetry appends
            // Empty lines are skipped because the first character is the flag. Restored lines go
            // straight into Log, while the "Run loaded." line below goes through AddLog.
            foreach (var l in d.log)
                if (l.Length > 0) g.Log.Add(new LogLine { Important = l[0] == '!', Text = l.Substring(1) });
            g.AddLog("Run loaded.", true);

            // The shop, if the save was made in it (save version 2 and later);
            // wares and offers with unknown ids are dropped.
            if (d.hasShop && d.version >= 2)
            {
                // A saved shop with no tables is treated as no saved shop, so g.Shop stays as the
                // constructor left it.
                if (d.shop?.tables != null && d.shop.tables.Count > 0)
                {
                    g.Shop = new ShopState { RerollsUsed = d.shop.rerollsUsed,
                                             FreeReroll = d.shop.freeReroll };
                    foreach (var st in d.shop.tables)
                    {
                        var t = new PatronTable { BotId = st.botId, Deal = (Deal)st.deal,
                                                  Loot = st.loot };
                        foreach (var sw in st.wares)
                        {
                            // The kind decides the lookup: Relic and Joker go through Content, and
                            // every other kind is looked up as a drink.
                            var w = new Ware { Kind = (WareKind)sw.kind, ListPrice = sw.listPrice,
                                               Bought = sw.bought };
                            if (w.Kind == WareKind.Relic) w.Relic = Content.FindRelic(sw.defId);
                            else if (w.Kind == WareKind.Joker) w.Joker = Content.FindJoker(sw.defId);
                            else w.Drink = Drinks.Find(sw.defId);
                            // A ware is kept only if its id resolved for its kind.
                            if (w.Relic != null || w.Joker != null || w.Drink != null)
                                t.Wares.Add(w);
                        }
                        g.Shop.Tables.Add(t);
                    }
                    foreach (var so in d.shop.houseOffers)
                    {
                        // An empty drinkId marks an offer that is not a drink. A named drink that
                        // no longer resolves drops the whole offer.
                        var dr = string.IsNullOrEmpty(so.drinkId) ? null : Drinks.Find(so.drinkId);
                        if (!string.IsNullOrEmpty(so.drinkId) && dr == null) continue;
                        g.Shop.HouseOffers.Add(new HouseOffer
                        { Drink = dr, Kind = (DeckChangeKind)so.kind, Rank = (Rank)so.rank,
                          Suit = (Suit)so.suit, Bought = so.bought, JokerId = so.jokerId });
                    }
                }
            }

            // Restore the actions; a loaded run always resumes at the shop.
            g.Actions.AddRange(d.actions ?? new List<string>());
            // The saved phase string is never read; the phase is forced to Results before
            // EnterShop is called.
            state.Phase = Phase.Results;
            g.EnterShop();
            g.EnsureNextCurse();
            g.Act("Continue (save loaded)");  // first state change in the new run's telemetry
            return g;
        }

        /// <summary>
        /// Ticks first so that a pending phase, round-end or run-end record is included, then hands
        /// back a copy and empties Tel, so each record is returned once.
        /// </summary>
        public List<string> TakeTelemetry()
        {
            TelemetryTick();
            var all = new List<string>(Tel);
            Tel.Clear();
            return all;
        }

        // Compact, field-order-stable JSON objects, built inline.
        public sealed class Json
        {
            /// <summary>
            /// The opening brace is written up front, and Close supplies the closing one.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder("{");
            /// <summary>
            /// Suppresses the comma before the first key.
            /// </summary>
            private bool first = true;
            public Json()
            {
            }

            private Json Key(string k)
            {
                if (!first) sb.Append(',');
                first = false;
                Esc(k);
                sb.Append(':');
                return this;
            }
            /// <summary>
            /// A null value omits the key entirely, which is how optional fields drop out of
            /// records.
            /// </summary>
            public Json Str(string k, string v)
            { if (v == null) return this; Key(k); Esc(v); return this; }
            public Json Num(string k, long v) { Key(k); sb.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }
            public Json Bool(string k, bool v) { Key(k); sb.Append(v ? "true" : "false"); return this; }
            /// <summary>
            /// Appends json unescaped and unchecked, so callers pass text that is already valid
            /// JSON, such as another Json's Close output.
            /// </summary>
            public Json Raw(string k, string json) { Key(k); sb.Append(json); return this; }
            public Json Arr(string k, IEnumerable<string> items)
            {
                Key(k); sb.Append('[');
                var f = true;
                foreach (var it in items)
                {
                    if (!f) sb.Append(',');
                    f = false;
                    // Null items become JSON null, unlike Str, which omits the whole field.
                    if (it == null) sb.Append("null"); else Esc(it);
                }
                sb.Append(']');
                return this;
            }
            /// <summary>
            /// Returns the text with a closing brace without changing the builder, so calling it
            /// twice gives the same string.
            /// </summary>
            public string Close() => sb + "}";

            private void Esc(string s)
            {
                sb.Append('"');
                foreach (var c in s)
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                            break;
                    }
                sb.Append('"');
            }
        }

        /// <summary>
        /// Writes one telemetry record: first any pending tick records, then the common header,
        /// then the fields body adds, closed and appended to Tel.
        /// </summary>
        private void Rec(string type, System.Action<Json> body = null)
        {
            // Once Tel holds more than 200000 records, new records are dropped until TakeTelemetry
            // empties it.
            if (Tel.Count > 200000) return;   // runaway guard
            // ticking stops recursion: TelemetryTick calls Rec, and that nested Rec must not tick
            // again.
            if (!ticking)
            {
                ticking = true;
                TelemetryTick();   // phase/round-end/run-end first, so ordering is truthful
                ticking = false;
            }
            // telIndex rises with every stored record, so records keep a strict order even when
            // timestamps are equal.
            var j = new Json().Num("i", ++telIndex)
                .Num("t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                .Str("type", type)
                .Num("r", S.Round).Str("ph", S.Phase.ToString());
            // turn and cur are added only while a round is in progress and R is set.
            if (S.Phase == Phase.Round && R != null)
                j.Num("turn", R.TurnNumber).Num("cur", R.CurrentPlayerIndex);
            body?.Invoke(j);
            Tel.Add(j.Close());
        }

        private void RecAct(string what, string line) =>
            Rec("act", j => j.Str("what", what).Str("line", line));

        private void RecLog(string text, bool important) =>
            Rec("log", j => j.Str("text", text).Bool("imp", important));

        private void RecProc(string id) => Rec("proc", j => j.Str("id", id));

        /// <summary>
        /// Zero counts, zero amounts and null or empty fields are left out to keep records short.
        /// won is written only for RoundEnd, even when it is false.
        /// </summary>
        private void RecEvent(GameEvent e) => Rec("ev", j =>
        {
            j.Str("e", e.Type.ToString());
            if (e.Player != null) j.Num("p", e.Player.Id);
            if (e.Card != null) j.Str("card", Named(e.Card));
            if (e.Cards != null && e.Cards.Count > 0)
                j.Arr("cards", e.Cards.Where(c => c != null).Select(Named));
            if (e.Count != 0) j.Num("n", e.Count);
            if (e.Amount != 0) j.Num("amt", e.Amount);
            if (!string.IsNullOrEmpty(e.Source)) j.Str("src", e.Source);
            if (e.IsShow) j.Bool("show", true);
            if (e.Type == EventType.RoundEnd) j.Bool("won", e.PlayerWon);
            if (e.DrawsThisTurn != 0) j.Num("draw", e.DrawsThisTurn);
            if (!string.IsNullOrEmpty(e.DebuffId)) j.Str("curse", e.DebuffId);
        });

        /// <summary>
        /// Reads R and its gate, discard and draw pile without a null check on R, so it is only
        /// usable once round state exists.
        /// </summary>
        private void RecRoundStart(DrinkDef roundDrink) => Rec("round_start", j => j
            .Str("gate", R.GateCard?.ToString())
            .Str("gateRank", Card.RankLabel(R.GateRank))
            .Str("top", R.TopDiscard?.ToString()).Num("dealer", S.DealerIndex)
            .Arr("hand", Hand.Select(Named)).Num("total", PlayerHandSum())
            .Num("hp", S.PlayerHp).Num("maxHp", S.PlayerMaxHp).Num("overheal", S.Overheal)
            .Num("money", S.Money).Num("handSize", PlayerHandSize)
            .Num("showLimit", ShowThreshold).Num("ante", Ante).Num("botKills", S.BotKills)
            .Str("roundDrink", roundDrink?.Id)
            .Arr("relics", S.Relics.Select(r => r.Id))
            .Arr("jokers", S.JokerPile.Select(x => x.Def.Id))
            .Arr("drinks", S.Drinks.Select(x => x.Id))
            .Arr("curses", S.Debuffs.Select(x => x.Def.Id))
            .Arr("pressures", ActivePressures.Select(p => p.Name))
            .Raw("players", "[" + string.Join(",", S.Players.Select(p => new Json()
                .Num("id", p.Id).Str("name", p.Name).Num("hp", p.Hp).Num("maxHp", p.MaxHp)
                .Num("cards", p.Hand.Count).Close())) + "]")
            .Num("drawPile", R.DrawPile.Count));
        /// <summary>
        /// With no shop open, the record carries only the common header fields. Each table's BotId
        /// is used as an index into S.Players to get the name.
        /// </summary>
        private void RecLounge() => Rec("lounge", j =>
        {
            if (Shop == null) return;
            j.Num("money", S.Money).Num("hp", S.PlayerHp).Num("maxHp", S.PlayerMaxHp);
            j.Raw("tables", "[" + string.Join(",", Shop.Tables.Select(t => new Json()
                .Num("bot", t.BotId).Str("name", S.Players[t.BotId].Name)
                .Str("deal", t.Deal.ToString())
                .Bool("loot", t.Loot)
                .Raw("wares", "[" + string.Join(",", t.Wares.Select(w => new Json()
                    .Str("kind", w.Kind.ToString()).Str("id", w.Id)
                    .Str("rarity", w.Rarity.ToString()).Num("price", w.ListPrice).Close())) + "]")
                .Close())) + "]");
            // Drink offers report kind Drink and their id; other offers report their kind and a
            // rank label. Str drops whichever of id or rank is null.
            j.Raw("house", "[" + string.Join(",", Shop.HouseOffers.Select(o => new Json()
                .Str("kind", o.Drink != null ? "Drink" : o.Kind.ToString())
                .Str("id", o.Drink?.Id)
                .Str("rank", o.Drink == null ? Card.RankLabel(o.Rank) : null)
                .Num("price", o.Price).Close())) + "]");
        });
        /// <summary>
        /// caller is -1 when there is no round state R.
        /// </summary>
        private void RecRoundEnd(RoundSummary s) => Rec("round_end", j => j
            .Num("round", s.RoundNumber).Bool("won", s.PlayerWon).Num("income", s.Income)
            .Str("endReason", s.EndReason).Num("caller", R?.ShowCaller ?? -1)
            .Num("hp", S.PlayerHp).Num("maxHp", S.PlayerMaxHp)
            .Num("money", S.Money)
            .Raw("lines", "[" + string.Join(",", s.Lines.Select(l => new Json()
                .Num("p", l.Player.Id).Num("sum", l.Sum).Num("dmg", l.Damage)
                .Bool("lowest", l.Lowest).Bool("called", l.CalledShow).Bool("penalty", l.Penalty)
                .Bool("killed", l.Killed).Num("newMax", l.NewMaxHp).Num("burn", l.Burn).Num("ante", l.Ante)
                .Num("paid", l.Paid)
                .Bool("spared", l.Spared).Num("healed", l.Healed)
                .Raw("hits", "[" + string.Join(",", l.Hits.Select(h => new Json().Str("n", h.Item1).Num("a", h.Item2).Close())) + "]")
                .Close())) + "]")
            .Raw("income", "[" + string.Join(",", s.IncomeLines.Select(l => new Json().Str("n", l.Label).Num("a", l.Amount).Close())) + "]"));
        // Phase changes, round ends and run ends are derived here. Called from Rec;
        // the ticking flag keeps Rec from calling back into it.
        public void TelemetryTick()
        {
            // Nothing is recorded unless the phase or round has changed since the last tick.
            if (S.Phase == telPhase && S.Round == telRound) return;
            var was = telPhase;
            // telPhase and telRound are updated before the phase record is written. That Rec calls
            // TelemetryTick again when ticking is false, as it is when called from TakeTelemetry,
            // and the check above then returns at once.
            telPhase = S.Phase;
            telRound = S.Round;
            Rec("phase", j => j.Str("from", was.ToString()));
            // A round-end record needs the previous phase to be Round, so Round to Results writes
            // one while Results to GameOver does not.
            if ((S.Phase == Phase.Results || S.Phase == Phase.GameOver || S.Phase == Phase.Victory)
                && Summary != null && was == Phase.Round)
                RecRoundEnd(Summary);
            // GameOver and Victory also close the run with a run_end record holding the run
            // totals, with won true only for Victory.
            if (S.Phase == Phase.GameOver || S.Phase == Phase.Victory)
                Rec("run_end", j => j
                    .Bool("won", S.Phase == Phase.Victory).Num("round", S.Round)
                    .Str("reason", Summary?.EndReason)
                    .Num("roundsWon", S.RoundsWon).Num("showsCalled", S.ShowsCalled)
                    .Num("showsWon", S.ShowsWon).Num("moneyEarned", S.MoneyEarned)
                    .Num("botKills", S.BotKills)
                    .Bool("tutorial", IsTutorial));
        }
    }
}
