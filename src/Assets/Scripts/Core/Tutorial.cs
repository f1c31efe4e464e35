using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    /// <summary>The curated walkthrough run. A <see cref="Game"/> flagged as the tutorial, dealt from seat 4 with a fixed starting purse, a
    /// joker already on hand and a curse queued. Rounds 1 to 3 deal <b>authored, not seeded</b> stacked decks, and the lounge is scripted.</summary>
    public static class Tutorial
    {
        /// <summary>
        /// A fixed seed makes every rng-driven step that isn't authored, such as the shuffle
        /// beneath the stacked cards, repeat on each play.
        /// </summary>
        public const int Seed = 1;
        public const int StartMoney = 30;
        public const string Curse = "curse_dead_weight";

        // The round decks, as space-separated stacking entries: each entry deals off the top of the built round deck, leftmost first.
        static readonly string[] Round1 =
        {
            "7h", "7c Ks Kh 9d 9c 6h 5c", "Qc Jd 10s 8h 6d 5s 4h", "Kd Qh Jc 8s 7s 5h 4d", "Qs Qd Qh Js Jh Ac Ah",
            "2s 2d 2c 2h 7d 6s 5h", "8d", "5d 9h 9d 4d As", "7h 7d 4s Ad", "4h 10c 6c 4c Ac", "10d 8d 3d Ah", "Jh Kc",
        };

        static readonly string[] Round2 =
        {
            "8s", "Qs 8c 8d 8h 6c 5s 2c Ac", "Js Kh 10d 9c 7d 5c 4s", "Qd Jd Kc 9s 7c 6d 5s", "Jc 10c 8h 8s 6s 4c 7s",
            "Kd 9c 9d 9h 7h Ad As", "Qh", "Qc 9h Kh 3d 5d", "Jh Qh Ks 8d 3c", "4h Jc 10h 3h Ad", "6h 5h Ah",
        };

        static readonly string[] Round3 =
        {
            "6d", "Ks Kh Kc Qs Qh 6c 6h Ac 2c", "Kd Kc Js Jh 10h 10s 9c", "Qc 9h 8h 7h 6s 5c 4c", "10c 8s 7d 5s 4d 3h 2h",
            "Jd Qd 9s 8c 7c 5d 4h", "9d", "2s 3c 5h Ad 9d", "3d 2d 4s 9h", "Ah As 7s",
        };

        public static Game NewGame()
        {
            Game g = Game.NewRun(Seed);
            g.IsTutorial = true;
            g.S.DealerIndex = 4;                                           // seat 4 deals round one
            g.S.Money = StartMoney;
            // NextId++ reserves the id, so later instances never reuse it.
            g.S.JokerPile.Add(new Joker { InstanceId = $"j{g.S.NextId++}", Def = Content.FindJoker("sj_rose") });   // on hand from round one
            g.S.NextCurseId = Curse;
            g.StackedDealFor = DealFor;
            g.StockLounge = Stock;
            return g;
        }

        /// <summary>
        /// Rounds other than 1 to 3 return null. Each call parses a fresh list.
        /// </summary>
        static System.Collections.Generic.IList<(Rank Rank, Suit Suit)> DealFor(int round) =>
            round switch
            {
                1 => Parse(Round1),
                2 => Parse(Round2),
                3 => Parse(Round3),
                _ => null,
            };

        /// <summary>The scripted lounge, built over the live shop tables and house offers.</summary>
        static void Stock(Game g)
        {
            ShopState shop = g.Shop;
            // First throws if no table has that bot id. The wares are cleared first, so each
            // scripted table ends with exactly these two.
            void Table(int botId, Ware a, Ware b)
            {
                PatronTable t = shop.Tables.First(x => x.BotId == botId);
                t.Wares.Clear(); t.Wares.Add(a); t.Wares.Add(b);
            }
            void House(HouseOffer[] offers) { shop.HouseOffers.Clear(); shop.HouseOffers.AddRange(offers); }
            // Rounds without a case keep the live stock. Round 4 rewrites only table 1 and leaves
            // the house offers alone.
            switch (g.S.Round)
            {
                case 2:
                    Table(1, Relic("relic_hp"), JokerWare("sj_bolster"));
                    Table(2, Relic("relic_hearts"), JokerWare("sj_salve"));
                    Table(3, Relic("relic_piggy_bank"), JokerWare("sj_cannonball"));
                    Table(4, Relic("relic_diamonds"), JokerWare("sj_cash"));
                    House(new[] { Change(DeckChangeKind.Lighten, Rank.K), Drink("drink_soda"), Change(DeckChangeKind.WildJokers, Rank.A) });
                    break;
                case 3:
                    Table(1, Relic("relic_hearts"), JokerWare("sj_salve"));
                    Table(2, Relic("relic_diamonds"), JokerWare("sj_tempt"));
                    Table(3, JokerWare("sj_spite"), Relic("relic_piggy_bank"));
                    Table(4, Relic("relic_income"), JokerWare("sj_cash"));
                    House(new[] { Drink("drink_jager"), Drink("drink_champagne"), Change(DeckChangeKind.Flood, Rank.Three) });
                    break;
                case 4:
                    Table(1, Relic("relic_hearts"), JokerWare("sj_cash"));
                    break;
            }
        }

        /// <summary>
        /// List prices come from Game's pricing rather than being fixed here.
        /// </summary>
        static Ware Relic(string id) { var d = Content.FindRelic(id); return new Ware { Kind = WareKind.Relic, Relic = d, ListPrice = Game.RelicPrice(d) }; }
        static Ware JokerWare(string id) { var d = Content.FindJoker(id); return new Ware { Kind = WareKind.Joker, Joker = d, ListPrice = Game.JokerPrice(d) }; }
        static HouseOffer Drink(string id) => new HouseOffer { Drink = Drinks.Find(id) };
        static HouseOffer Change(DeckChangeKind k, Rank r) => new HouseOffer { Kind = k, Rank = r };

        /// <summary>A specific plain card of the current hand.</summary>
        public static Card InHand(Game g, Rank r, Suit s) => g.Hand.FirstOrDefault(c => c.IsPlain && c.Rank == r && c.Suit == s);

        /// <summary>A plain card of the current hand by code — a rank and a d/c/h/s suit letter, no glyphs to type.</summary>
        public static Card InHand(Game g, string card)
        {
            (Rank r, Suit s) = ParseCard(card);
            return InHand(g, r, s);
        }

        /// <summary>Space-separated cards of the current hand, as <see cref="InHand(Game, string)"/> spells them.</summary>
        public static List<Card> Cards(Game g, string cards) => cards.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(c => InHand(g, c)).ToList();

        /// <summary>True when the selection is exactly the taught cards: the same ones, no more, no fewer (a taught card no longer in hand never matches).</summary>
        public static bool Exactly(IReadOnlyList<Card> selected, IEnumerable<Card> wanted)
        {
            var w = wanted.ToList();
            // The null check makes a taught card that has left the hand fail the match, even when
            // the counts agree.
            return !w.Contains(null) && selected.Count == w.Count && w.All(selected.Contains);
        }

        /// <summary>Every plain card of the current hand of a rank, any suit.</summary>
        public static List<Card> RankInHand(Game g, Rank r) => g.Hand.Where(c => c.IsPlain && c.Rank == r).ToList();

        /// <summary>The special card of the current hand, optionally picked by name.</summary>
        public static Card Joker(Game g, string name = null) => g.Hand.FirstOrDefault(c => c.IsSpecial && (name is null || c.Special.Def.Name == name));

        /// <summary>A scripted deal stacking: the <paramref name="top"/> cards deal first, weaving in top-down (the head of the list onto the
        /// pile's top), and the rest of the built pile is shuffled beneath them.</summary>
        internal static List<Card> Stack(List<Card> deck, IList<(Rank Rank, Suit Suit)> top, SeededRng rng)
        {
            // Each entry consumes one matching card, so a card listed more often than the deck
            // holds it throws. Natural jokers are never taken, whatever their Rank and Suit hold.
            var taken = new List<Card>();
            foreach ((Rank r, Suit s) in top)
            {
                int i = deck.FindIndex(c => !c.IsNaturalJoker && c.Rank == r && c.Suit == s);
                if (i < 0) throw new System.InvalidOperationException($"Stacked deal: no {r} of {s} left in the deck");
                taken.Add(deck[i]);
                deck.RemoveAt(i);
            }
            // Shuffling before the taken cards are appended randomizes only the rest of the pile.
            rng.Shuffle(deck);
            taken.Reverse();                                                      // deal weaves in head-first
            // The end of the list is the pile's top. With top [7h, 7c] the deck ends "…, 7c, 7h",
            // so 7h deals first.
            deck.AddRange(taken);
            return deck;
        }

        /// <summary>
        /// Grouping into strings is only for reading: every entry flattens into one top-down list.
        /// </summary>
        static List<(Rank Rank, Suit Suit)> Parse(System.Collections.Generic.IEnumerable<string> lines) =>
            lines.SelectMany(l => l.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)).Select(ParseCard).ToList();

        public static (Rank, Suit) ParseCard(string c)
        {
            // The last character is the suit, and any letter but d, c or h reads as Spades. A
            // non-numeric rank other than A/J/Q/K makes int.Parse throw, and an empty string
            // throws too. For example "10s" gives Rank 10 of Spades.
            string rank = c[..^1];
            Suit s = c[^1] switch { 'd' => Suit.Diamonds, 'c' => Suit.Clubs, 'h' => Suit.Hearts, _ => Suit.Spades };
            Rank r = rank switch { "A" => Rank.A, "J" => Rank.J, "Q" => Rank.Q, "K" => Rank.K, _ => (Rank)int.Parse(rank) };
            return (r, s);
        }
    }
}
