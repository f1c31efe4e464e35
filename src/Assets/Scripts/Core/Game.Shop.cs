using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    public sealed partial class Game
    {
        /// What a Relic costs at a table before the deal: 5 / 8 / 12 / 18 by rarity, plus the
        /// relic's own price step.
        public static int RelicPrice(RelicDef d) => d.Rarity switch
        {
            Rarity.Common => 5,
            Rarity.Uncommon => 8,
            Rarity.Rare => 12,
            _ => 18,
        } + d.PriceStep;

        /// Relic slots: 5, +1 once four Patrons have been toppled.
        public int RelicSlots => BaseRelicSlots + (S.ToppledEver.Count >= 4 ? 1 : 0);
        /// <summary>
        /// Full at capacity, so a holder at or over its count takes no more drinks.
        /// </summary>
        public bool DrinkHolderFull => S.Drinks.Count >= DrinkCapacity;

        // -- The Patrons' tables --------------------------------------------

        /// Which deal each bot's table uses.
        public static Deal DealFor(int botId) => botId switch
        {
            1 => Deal.Standard,
            2 => Deal.FlatRate,
            3 => Deal.Blood,
            _ => Deal.Temptation,
        };

        public static string DealName(Deal d) => d switch
        {
            Deal.FlatRate => "Flat Rate",
            Deal.Blood => "Blood",
            Deal.Temptation => "Temptation",
            _ => "Standard",
        };

        /// The flat rate: the average list price on the tables, rounded up, plus 1 ($5 with no wares).
        public int FlatRatePrice
        {
            get
            {
                var wares = Shop?.Tables.SelectMany(t => t.Wares).ToList();
                // Example: list prices 5, 8 and 12 average 8.33, which rounds up to 9, so every
                // ware costs $10. With no shop or no wares the price is $5.
                return wares == null || wares.Count == 0 ? 5 : 1 + (int)Math.Ceiling(wares.Average(w => w.ListPrice));
            }
        }

        /// A deal's rule, for the tooltip.
        public string DealRule(Deal d) => d switch
        {
            Deal.FlatRate => $"Every ware costs ${FlatRatePrice}: the average price on the tables, plus $1",
            Deal.Blood => "Half the price in money, plus the price in HP",
            Deal.Temptation => "Prices follow his HP: half price near death, 1.5× at full",
            _ => "The list price",
        };

        // -- Shop ------------------------------------------------------------

        /// Enter the Lounge from the results or the shop itself: stock is generated only when
        /// there is none yet.
        public void EnterShop()
        {
            // Re-entering from the shop keeps the current stock. Only a fresh Lounge fires
            // StockLounge and logs its stock.
            if (S.Phase is not (Phase.Results or Phase.Shop)) return;
            var fresh = Shop == null;
            if (fresh)
            {
                Shop = GenerateShop();
                // Invoked after Shop is set, so subscribers see the new tables.
                StockLounge?.Invoke(this);
            }
            S.Phase = Phase.Shop;
            if (fresh) { Act("Lounge: " + LoungeStock()); RecLounge(); }
        }

        /// Leave the Lounge and start the next round. A you-moment round drink is taken from
        /// the holder here; any other drink, or one not held, is dropped.
        public void LeaveShop(DrinkDef roundDrink = null)
        {
            // Logged before the phase check, so refused attempts are recorded too.
            Act("Next Round · Round Drink: " + (roundDrink?.Name ?? "none"));
            if (S.Phase != Phase.Shop) return;
            // Clearing the shop makes the next EnterShop generate fresh stock.
            Shop = null;
            S.ToppledLastRound.Clear();
            S.PiggyFresh = false;
            // The drink counts only when it is a Round-moment drink and is actually held. Remove
            // both checks it and uses it up, and anything else starts the round without a drink.
            if (roundDrink != null && (roundDrink.Moment != DrinkMoment.Round || !S.Drinks.Remove(roundDrink)))
                roundDrink = null;
            StartRound(roundDrink);
        }

        /// A fresh Lounge: one table per bot on its own deal (looted when that bot was toppled
        /// last round), stocked, plus the House offers.
        private ShopState GenerateShop()
        {
            // Round is at most 2 only for the first Lounge, which alone gets a free reroll.
            var shop = new ShopState { FreeReroll = S.Round <= 2 }; // the first Lounge comes after round 1

            foreach (var bot in S.Players.Where(p => p.IsBot))
                shop.Tables.Add(new PatronTable
                {
                    BotId = bot.Id,
                    Deal = DealFor(bot.Id),
                    Loot = S.ToppledLastRound.Contains(bot.Id),
                });

            StockTables(shop);
            shop.HouseOffers.AddRange(RollHouseOffers());
            return shop;
        }

        /// Re-stock every table with two wares, each by its bot's quirk.
        private void StockTables(ShopState shop)
        {
            // Seeding with owned Relics keeps them off the tables. The set is shared by every
            // table, so no ware repeats across the whole stocking.
            var seen = new HashSet<string>(S.Relics.Select(r => r.Id));
            foreach (var table in shop.Tables)
            {
                table.Wares.Clear();
                switch (table.BotId)
                {
                    case 2: // rarity up
                        for (int i = 0; i < 2; i++) table.Wares.Add(RollWare(seen, odds: RarerOdds));
                        break;
                    case 3: // Heal table
                        for (int i = 0; i < 2; i++) table.Wares.Add(RollWare(seen, Rng.Next() < 0.5 ? (Func<string, bool>)ShopTags.IsHeal : null));
                        break;
                    case 4: // an Engine and a Payoff, in either order
                        foreach (var role in Rng.Next() < 0.5 ? new[] { ItemRole.Engine, ItemRole.Payoff } : new[] { ItemRole.Payoff, ItemRole.Engine })
                            table.Wares.Add(RollWare(seen, id => ShopTags.RoleOf(id) == role));
                        break;
                    default:
                        for (int i = 0; i < 2; i++) table.Wares.Add(RollWare(seen));
                        break;
                }
            }
        }

        /// One ware: a Relic 65% of the time (or whenever no Joker fits), else a Joker; the
        /// `seen` set blocks repeats within this stocking. A wish no Joker meets falls back to
        /// the full catalog.
        private Ware RollWare(HashSet<string> seen,
            Func<string, bool> want = null, int[] odds = null)
        {
            odds ??= UsualOdds;
            bool relicRoll = Rng.Next() < 0.65;
            bool wanted(string id) => !seen.Contains(id) && (want == null || want(id));
            var relics = Content.ShopRelics.Where(x => wanted(x.Id)).ToList();
            var jokers = Content.ShopJokers.Where(x => wanted(x.Id)).ToList();
            JokerDef j;
            // && binds tighter than ||. A Relic comes out when the 65% roll hits and one fits, or
            // when no Joker fits but a Relic does.
            if (relicRoll && relics.Count > 0 || jokers.Count == 0 && relics.Count > 0)
            {
                var r = PickByRarity(relics, x => x.Rarity, odds);
                seen.Add(r.Id);
                return new Ware { Kind = WareKind.Relic, Relic = r, ListPrice = RelicPrice(r) };
            }
            if (jokers.Count == 0)
            {
                // A wish that fits nothing is retried once without it. The retry rolls
                // Relic-or-Joker afresh but still honours `seen`.
                if (want != null) return RollWare(seen, odds: odds); // fall back to the full catalog
                // This catalog ignores `seen`, so a Joker already put out in this stocking can
                // come up again.
                jokers = Content.ShopJokers.ToList();
            }
            j = PickByRarity(jokers, x => x.Rarity, odds);
            seen.Add(j.Id);
            return new Ware { Kind = WareKind.Joker, Joker = j, ListPrice = JokerPrice(j) };
        }

        /// Roll a rarity tier, then one card of that tier — a missing tier falls back to the whole
        /// pool, so nothing's unreachable.
        private T PickByRarity<T>(List<T> pool, Func<T, Rarity> rarity, int[] odds = null)
        {
            odds ??= UsualOdds;
            double roll = Rng.Next() * 100;
            // odds[0] and odds[1] are percentages for Common and Uncommon; the rest of 0..100 is
            // Rare. With 70/25, a roll of 80 is Uncommon and 96 is Rare. Other rarities can only
            // come out through the whole-pool fallback.
            var tier = roll < odds[0] ? Rarity.Common : roll < odds[0] + odds[1] ? Rarity.Uncommon : Rarity.Rare;
            var ofTier = pool.Where(x => rarity(x) == tier).ToList();
            return Rng.Pick(ofTier.Count > 0 ? ofTier : pool);
        }

        private Joker NewJoker(JokerDef def) =>
            new Joker { InstanceId = $"j{S.NextId++}", Def = def, UsesLeft = def.Uses };

        /// The bot a table belongs to.
        public Player BotAt(PatronTable t) => S.Players[t.BotId];

        /// What a ware costs at this table right now, under the table's deal.
        public WarePrice PriceOf(PatronTable t, Ware w)
        {
            // A looted table prices everything free until its one freebie is spent.
            if (t.Loot) return new WarePrice { Free = true };
            switch (t.Deal)
            {
                case Deal.FlatRate: // everything costs the same
                    return new WarePrice { Money = FlatRatePrice };
                case Deal.Blood:    // half the price, plus the price in HP
                    // (ListPrice + 1) / 2 rounds the money half up: a $9 ware costs $5 plus 9 HP.
                    return new WarePrice { Money = (w.ListPrice + 1) / 2, Hp = w.ListPrice };
                case Deal.Temptation:
                    var boss = BotAt(t);
                    double share = boss.MaxHp > 0 ? (double)Math.Max(0, Math.Min(boss.Hp, boss.MaxHp)) / boss.MaxHp : 1;
                    // Share is the patron's HP fraction clamped to 0..1, with zero MaxHp read as
                    // full. Example: list $10 costs $5 at 0 HP, $10 at half HP and $15 at full HP.
                    return new WarePrice { Money = Math.Max(1, (int)Math.Round(w.ListPrice * (0.5 + share), MidpointRounding.AwayFromZero)) }; // half at death, 1.5× at full
                default:
                    return new WarePrice { Money = w.ListPrice };
            }
        }

        /// Why a ware can't be bought right now, or null if it can.
        public string WhyNotBuy(PatronTable t, Ware w)
        {
            if (S.Phase != Phase.Shop || Shop == null) return "Closed";
            if (w.Bought) return "Sold";
            // Owning a Relic blocks buying it even if slots are free.
            if (w.Kind == WareKind.Relic && S.Relics.Contains(w.Relic)) return "You own it";
            if (w.Kind == WareKind.Relic && S.Relics.Count >= RelicSlots) return "Relic slots full";
            if (w.Kind == WareKind.Drink && DrinkHolderFull) return "No room for another Drink";
            var price = PriceOf(t, w);
            if (S.Money < price.Money) return "Not enough money";
            // HP must stay above the HP price, so a purchase always leaves at least 1 HP. With 9
            // HP, a 9-HP price is refused.
            if (price.Hp > 0 && S.PlayerHp <= price.Hp) return "Not enough HP";
            return null;
        }

        /// Why a Joker can't be bought as a replacement for one in your pile ($2 extra), or null.
        public string WhyNotReplace(PatronTable t, Ware w)
        {
            var why = WhyNotBuy(t, w);
            if (why != null) return why;
            if (w.Kind != WareKind.Joker) return "Not a Joker";
            if (S.JokerPile.Count == 0) return "No Jokers in your pile";
            // The replace fee comes on top of the ware's price, so a $6 ware needs $8.
            if (S.Money < PriceOf(t, w).Money + JokerReplaceFee) return "Not enough money"; // the chip fee
            return null;
        }

        /// Buy a ware from table `tableIndex`, optionally replacing a Joker in your pile
        /// ($2 fee added).
        public bool BuyWare(int tableIndex, int wareIndex, Joker replace = null)
        {
            var actTable = Shop?.Tables.ElementAtOrDefault(tableIndex);
            // This lookup only feeds the log line, so even refused buys are recorded.
            Act($"Buy {actTable?.Wares.ElementAtOrDefault(wareIndex)?.Name ?? "?"} from {(actTable != null ? S.Players[actTable.BotId].Name : "?")}"
                + (replace != null ? $", replacing {replace.Name}" : ""));
            var table = Shop?.Tables.ElementAtOrDefault(tableIndex);
            var w = table?.Wares.ElementAtOrDefault(wareIndex);
            if (w == null || WhyNotBuy(table, w) != null) return false;
            // The Joker to replace must still be in the pile when the purchase goes through.
            if (replace != null && (WhyNotReplace(table, w) != null || !S.JokerPile.Contains(replace))) return false;
            var price = PriceOf(table, w);
            var seller = BotAt(table);
            int fee = replace != null ? JokerReplaceFee : 0;
            SpendInLounge(price.Money + fee);
            S.PlayerHp -= price.Hp;
            // Loot pays for one ware only. Once it is spent, the table's other ware is priced
            // under its deal.
            if (price.Free) table.Loot = false; // the looted table's one freebie, spent
            switch (w.Kind)
            {
                case WareKind.Relic: S.Relics.Add(w.Relic); OnRelicGained(w.Relic); RebuildPipeline(); break;
                case WareKind.Joker:
                    // The new Joker takes the replaced one's slot, so pile order is kept.
                    if (replace != null) S.JokerPile[S.JokerPile.IndexOf(replace)] = NewJoker(w.Joker);
                    else S.JokerPile.Add(NewJoker(w.Joker));
                    break;
                default: S.Drinks.Add(w.Drink); break;
            }
            w.Bought = true;
            // "free (loot)" only when no replace fee was charged. A looted Joker bought as a
            // replacement shows the $2 fee.
            string how = price.Free && fee == 0 ? "free (loot)"
                : price.Hp > 0 ? $"${price.Money + fee} and {price.Hp} HP" : $"${price.Money + fee}";
            AddLog($"Bought {w.Name} from {seller.Name} for {how}"
                + (replace != null ? $"; {replace.Name} leaves your Joker pile" : ""), true);
            return true;
        }

        /// Re-stock the tables: free once if the shop allows it, else paid. Each reroll heals
        /// every living Enemy by the shop's reroll heal, unless you hold Short Change.
        public bool Reroll()
        {
            Act("Reroll");
            if (S.Phase != Phase.Shop || Shop == null || !Shop.CanReroll || S.Money < Shop.RerollCost)
                return false;
            int cost = Shop.RerollCost;
            // Short Change cancels the heal for this reroll.
            int heal = HasRelic("relic_short_change") ? 0 : Shop.RerollHeal;
            // A free reroll is not counted in RerollsUsed.
            if (Shop.FreeReroll) Shop.FreeReroll = false; else { SpendInLounge(cost); Shop.RerollsUsed++; }
            StockTables(Shop);
            if (heal > 0)
                foreach (var b in S.Players.Where(p => p.IsBot && p.Hp > 0))
                    b.Hp = Math.Min(b.MaxHp, b.Hp + heal);
            AddLog((cost == 0 ? "Rerolled the tables for free" : $"Rerolled the tables for ${cost}")
                + (heal > 0 ? $"; every Enemy Heals {heal}" : ""), true);
            return true;
        }

        // -- Deck changes: House wares that edit the deck --

        /// What a deck change costs.
        public int DeckChangePrice => 4;

        /// A rank's card value after Lighten changes, floored at 0.
        public int LightenedValue(Rank r) => Math.Max(0, Card.RankValue(r) - (S.Lightens.TryGetValue(r, out int off) ? off : 0));

        /// Up to three House offers, each a drink or a deck change that can apply to the
        /// current deck.
        private List<HouseOffer> RollHouseOffers()
        {
            var counts = DeckCounts(out int jokers);
            int total = counts.Values.Sum() + jokers;
            int ranks = counts.Count(kv => kv.Value > 0);
            var present = counts.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
            var pool = new List<DeckChangeKind> { DeckChangeKind.Flood };
            // Cull needs more than MinDeckRanks ranks present, and some rank whose removal still
            // leaves at least MinDeckCards cards. The total includes Jokers.
            if (ranks > MinDeckRanks && present.Any(r => total - counts[r] >= MinDeckCards)) pool.Add(DeckChangeKind.Cull);
            if (present.Any(r => LightenedValue(r) > 0)) pool.Add(DeckChangeKind.Lighten);
            // Wild Jokers adds two, so it is offered only while the deck stays at or under
            // MaxNaturalJokers.
            if (jokers + 2 <= MaxNaturalJokers) pool.Add(DeckChangeKind.WildJokers);
            pool.Add(DeckChangeKind.Paint);
            if (S.JokerPile.Count > 0) pool.Add(DeckChangeKind.Retire);
            var drinks = Drinks.All.ToList();
            var offers = new List<HouseOffer>();
            // Drinks and change kinds are removed once picked, so the offers never repeat. The
            // loop ends early only when both run out.
            for (int i = 0; i < HouseOfferCount && (pool.Count > 0 || drinks.Count > 0); i++)
            {
                // Drinks are forced once the change pool is empty. Otherwise it is a coin flip.
                if (drinks.Count > 0 && (pool.Count == 0 || Rng.Next() < 0.5))
                {
                    var d = Rng.Pick(drinks);
                    drinks.Remove(d);
                    offers.Add(new HouseOffer { Drink = d });
                }
                else
                {
                    var kind = Rng.Pick(pool);
                    pool.Remove(kind);
                    var o = new HouseOffer { Kind = kind };
                    switch (kind)
                    {
                        // Picks only from ranks that passed the MinDeckCards test above.
                        case DeckChangeKind.Cull: o.Rank = Rng.Pick(present.Where(r => total - counts[r] >= MinDeckCards).ToList()); break;
                        case DeckChangeKind.Lighten: o.Rank = Rng.Pick(present.Where(r => LightenedValue(r) > 0).ToList()); break;
                        case DeckChangeKind.Flood: o.Rank = Rng.Pick(AllRanks); break;
                        case DeckChangeKind.Paint:
                            o.Rank = Rng.Pick(present);
                            // The new suit always differs from the rank's current paint.
                            o.Suit = Rng.Pick(AllSuits.Where(s => !S.Paints.TryGetValue(o.Rank, out var cur) || cur != s).ToList());
                            break;
                        default: break;
                    }
                    offers.Add(o);
                }
            }
            return offers;
        }

        private static string SuitName(Suit s) => s switch
        {
            Suit.Clubs => "Club",
            Suit.Diamonds => "Diamond",
            Suit.Hearts => "Heart",
            _ => "Spade",
        };

        public static string DeckChangeName(DeckChangeKind k) => k == DeckChangeKind.WildJokers ? "Wild Jokers" : k.ToString();

        /// Buy a Retire offer: the chosen Joker (a random one when none is given) leaves your
        /// pile for good.
        public bool BuyRetire(int index, Joker j)
        {
            if (Shop?.HouseOffers.ElementAtOrDefault(index) is not { } o ||
                o.Drink != null || o.Kind != DeckChangeKind.Retire || WhyNotBuyHouse(o) != null)
                return false;
            // With no Joker chosen, a random one from the pile is retired.
            if (j == null && S.JokerPile.Count > 0) j = Rng.Pick(S.JokerPile);
            if (j == null || !S.JokerPile.Contains(j)) return false;
            Act($"Retire {j.Name}");
            SpendInLounge(DeckChangePrice);
            S.JokerPile.Remove(j);
            o.Bought = true;
            o.JokerId = j.InstanceId;
            AddLog($"Retire: {j.Name} leaves your Joker pile for good", true);
            return true;
        }

        public string DeckChangeText(HouseOffer o) => o.Kind switch
        {
            DeckChangeKind.Cull => $"Every {Card.RankLabel(o.Rank)} leaves the deck",
            DeckChangeKind.Flood => $"4 more {Card.RankLabel(o.Rank)}s join the deck, 1 of each Suit",
            DeckChangeKind.Paint => $"Every {Card.RankLabel(o.Rank)} in the deck becomes a {SuitName(o.Suit)}",
            DeckChangeKind.Lighten => $"Every {Card.RankLabel(o.Rank)} in the deck is worth {LightenedValue(o.Rank) - 1} instead of {LightenedValue(o.Rank)}, for everyone",
            DeckChangeKind.Retire => "A Joker you choose leaves your Joker pile for good",
            _ => "2 more Natural Jokers join the deck",
        };

        /// A House offer's price: the drink's price, or the deck change price.
        public int HousePrice(HouseOffer o) => o.Drink?.Price ?? DeckChangePrice;
        public string HouseName(HouseOffer o) => o.Drink?.Name ?? DeckChangeName(o.Kind);

        public string WhyNotBuyHouse(HouseOffer o)
        {
            if (S.Phase != Phase.Shop || Shop == null) return "Closed";
            if (o.Bought) return "Sold";
            if (o.Drink != null && DrinkHolderFull) return "No room for another Drink";
            if (o.Drink == null && o.Kind == DeckChangeKind.Retire && S.JokerPile.Count == 0) return "No Jokers in your pile";
            if (S.Money < HousePrice(o)) return "Not enough money";
            return null;
        }

        /// Buy a House offer: a drink goes to the holder, a deck change edits the deck.
        public bool BuyHouse(int index)
        {
            var offer = Shop?.HouseOffers.ElementAtOrDefault(index);
            Act("Buy from the House: " + (offer != null
                ? (offer.Drink != null ? offer.Drink.Name : DeckChangeName(offer.Kind) + " " + Card.RankLabel(offer.Rank)) : "?"));
            if (Shop?.HouseOffers.ElementAtOrDefault(index) is not { } o ||
                WhyNotBuyHouse(o) != null)
                return false;
            // A Retire bought this way retires a random Joker.
            if (o.Drink == null && o.Kind == DeckChangeKind.Retire) return BuyRetire(index, null);
            if (o.Drink != null)
            {
                SpendInLounge(o.Drink.Price);
                S.Drinks.Add(o.Drink);
                o.Bought = true;
                AddLog($"Bought {o.Drink.Name} from the House for ${o.Drink.Price}", true);
                return true;
            }
            // Captured before the change applies, so the log shows the before and after values,
            // e.g. "worth 2 instead of 3".
            string described = DeckChangeText(o);
            SpendInLounge(DeckChangePrice);
            switch (o.Kind)
            {
                case DeckChangeKind.Cull:
                    // One removal mod per card of that rank currently in the deck.
                    int n = DeckCounts(out _)[o.Rank];
                    for (int j = 0; j < n; j++) S.DeckMods.Add(new DeckMod { Add = false, Rank = o.Rank });
                    break;
                case DeckChangeKind.Flood:
                    // NextId keeps every added card's Id unique.
                    foreach (var s in AllSuits) S.DeckMods.Add(new DeckMod { Id = $"added_{S.NextId++}", Add = true, Rank = o.Rank, Suit = s });
                    break;
                case DeckChangeKind.Lighten:
                    S.Lightens.TryGetValue(o.Rank, out int off);
                    S.Lightens[o.Rank] = off + 1;
                    break;
                case DeckChangeKind.Paint:
                    S.Paints[o.Rank] = o.Suit;
                    break;
                default: // WildJokers
                    for (int j = 0; j < 2; j++) S.DeckMods.Add(new DeckMod { Id = $"wild_{S.NextId++}", Add = true, NaturalJoker = true });
                    break;
            }
            S.DeckChangesBought++;
            o.Bought = true;
            AddLog($"{DeckChangeName(o.Kind)}: {described}", true);
            return true;
        }

        /// What a Relic or a Drink sells for: half its price.
        public static int SellValue(RelicDef r) => r == null ? 0 : RelicPrice(r) / 2;
        /// <summary>
        /// A $3 Drink sells for $1.
        /// </summary>
        public static int SellValue(DrinkDef d) => d == null ? 0 : d.Price / 2;

        public bool SellDrink(DrinkDef drink)
        {
            Act("Sell " + drink?.Name);
            // Remove both checks the Drink is held and takes it away.
            if (S.Phase != Phase.Shop || drink == null || !S.Drinks.Remove(drink))
                return false;
            int price = SellValue(drink);
            EarnMoney(price);
            AddLog($"Sold {drink.Name} for ${price}", true);
            return true;
        }

        public bool SellRelic(RelicDef relic)
        {
            Act("Sell " + relic?.Name);
            // Remove fails for a Relic not held, and selling is refused.
            if (S.Phase != Phase.Shop || !S.Relics.Remove(relic))
                return false;
            // The Relic's hooks and the pipeline are updated before any money is paid.
            OnRelicLost(relic);
            RebuildPipeline();
            int price = SellValue(relic);
            EarnMoney(price);
            AddLog($"Sold {relic.Name} for ${price}", true);
            return true;
        }

        /// A debuff can be cleansed in the shop when the knockout bank covers its cost.
        public bool CanCleanse(ActiveDebuff d) =>
            S.Phase == Phase.Shop && d != null && S.Debuffs.Contains(d) && S.KnockoutBank >= CleanseCost(d);

        /// Some debuff can be cleansed right now.
        public bool CanClearDebuff => S.Debuffs.Any(CanCleanse);

        public bool ClearDebuff(ActiveDebuff debuff)
        {
            Act("Cleanse " + debuff?.Def.Name);
            if (!CanCleanse(debuff) || !S.Debuffs.Remove(debuff))
                return false;
            // The cost is taken from the knockout bank, not from money.
            S.KnockoutBank -= CleanseCost(debuff);
            RebuildPipeline();
            AddLog($"Cleared {debuff.Def.Name}!", true);
            // every cleanse heals every Enemy by 20% of its max HP
            foreach (var b in S.Players.Where(p => p.IsBot))
                b.Hp = Math.Min(b.MaxHp, b.Hp + (int)Math.Ceiling(b.MaxHp * 0.2));
            AddLog("Every Enemy Heals 20%", true);
            Emit(new GameEvent { Type = EventType.DebuffCleared, DebuffId = debuff.Def.Id, DebuffName = debuff.Def.Name });
            return true;
        }

        // -- Extra-joker state & plumbing ---------------------

        /// The Joker the copier currently becomes.
        public JokerDef KickerBecomes => lastJokerDef;
        /// Cards held back this round.
        public int PhasedCount => phased.Count;
        public System.Collections.Generic.IReadOnlyList<Card> PhasedCards => phased;

        private void ResetExtraJokerState()
        {
            stunned.Clear();
            phased.Clear();
            rampageUses.Clear();
            ResetKeywordRound();
            quietHour = 0;
            lastJokerDef = null;
        }

        /// HOOK: a turn begins — Quiet Hour counts down.
        private void OnPlayerTurnStartExtra()
        {
            if (quietHour > 0) quietHour--;
        }

        private static bool IsCopier(JokerDef d) => d.Effect == JokerEffect.Kicker;

        /// HOOK: the value a Bot's hand must be at or under to show (int.MinValue = never):
        /// none in Quiet Hour or early turns under Black Coffee, 10 under Absinthe, else 5.
        private int BotShowThresholdFor(Player p)
        {
            // int.MinValue means no hand value qualifies, so the bot never shows.
            if (quietHour > 0) return int.MinValue;
            // Black Coffee holds bots back only before turn 8.
            if (Drinking(DrinkKind.BlackCoffee) && R.TurnNumber < 8) return int.MinValue;
            if (Drinking(DrinkKind.Absinthe)) return 10;
            return BotShowThreshold;
        }

        /// HOOK: adjusts the damage a Bot takes.
        private int ModifyBotDamageExtra(Player bot, int amount, bool isShow) => amount;

        // -- The Bot AI --------------

        private System.Collections.Generic.IEnumerable<Player> Bots => S.Players.Where(p => p.IsBot);
        /// <summary>
        /// Only plain cards and Natural Jokers that are not anchored count as movable.
        /// </summary>
        private List<Card> Movable(List<Card> hand) => hand.Where(c => (c.IsPlain || c.IsNaturalJoker) && !c.Anchored).ToList();
        private Card HighestMovable =>
            Movable(Hand).OrderByDescending(EffectiveValue).ThenByDescending(TieRank).ThenBy(TieSuit).FirstOrDefault();

        private Card PopDraw()
        {
            // The top of the draw pile is the list's end. An empty pile gives null.
            if (R.DrawPile.Count == 0) return null;
            var card = R.DrawPile[R.DrawPile.Count - 1];
            R.DrawPile.RemoveAt(R.DrawPile.Count - 1);
            return card;
        }

        private System.Collections.Generic.List<Card> PopDraw(int n)
        {
            var got = new System.Collections.Generic.List<Card>();
            // Stops when the pile runs out, so fewer than n cards may come back.
            for (int k = 0; k < n && R.DrawPile.Count > 0; k++) got.Add(PopDraw());
            return got;
        }
    }
}
