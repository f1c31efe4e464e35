using System;
using System.Collections.Generic;

namespace LeastCount.Core
{
    // The build you are depending on, and where to find its server. One file so the text and the
    // image cannot drift apart.
    public static class GameInfo
    {
        public const string Version = "0.0.4.1";
        // Letters, not counters: a fourth number is how a version string stops being readable.
        public static string DisplayVersion => Display(Version);
        public const string ServerUrl = "https://lounge.example";
        public static string Display(string v)
        {
            var parts = (v ?? "").Split('.');
            if (parts.Length == 4 && int.TryParse(parts[3], out var n) && n > 0 && n < 26)
                return $"{parts[0]}.{parts[1]}.{parts[2]}{(char)('a' + n)}";
            return v;
        }
        // -server <base> overrides for testing a build against a local server. A dedicated build
        // points straight at the lounge; pass -server "" to run against yourself.
        public static string Server
        {
            get
            {
                var a = Environment.GetCommandLineArgs();
                // Only the first "-server" counts. If it is the last argument, with no value after
                // it, the default URL is used.
                int i = Array.IndexOf(a, "-server");
                var s = (i >= 0 && i + 1 < a.Length) ? a[i + 1] : ServerUrl;
                // An empty value gives null, meaning no remote server. All trailing slashes are
                // trimmed so callers can append a path.
                return string.IsNullOrEmpty(s) ? null : s.TrimEnd('/');
            }
        }
    }

    // A single line of the Round chat.
    public sealed class LogLine
    {
        public string Text;
        public bool Important;
    }

    // A change to the deck, applied when the deck is built.
    public sealed class DeckMod
    {
        public bool Add;          // false = remove
        public Rank Rank;
        public Suit Suit;
        public string Id;         // a card to add, by content id
        public bool NaturalJoker;
    }

    public sealed class GameState
    {
        public const int StartingHp = 100;
        public const int StartingMoney = 10;

        // Round progression
        public int Round = 1;
        public Phase Phase = Phase.MainMenu;
        public bool PlayerWonLastRound;
        public bool CalledShowAndWonLastRound;
        public string NextCurseId;

        // Player
        public int PlayerHp = StartingHp;
        public int PlayerMaxHp = StartingHp;
        public int Overheal;
        public int Money = StartingMoney;
        public readonly List<RelicDef> Relics = new();
        public int GlassCannonMaxHp;
        public int GlassCannonHp;
        public int BotKills;
        public int HandSizeBonus;

        // Jokers
        public readonly List<Joker> JokerPile = new();

        // Debuffs
        public readonly List<ActiveDebuff> Debuffs = new();
        public bool DebuffClearUsed;
        public int CleanseCredits;
        public int KnockoutBank;
        public int KnockoutsToCleanse;

        // Deck changes, bought at the House.
        public readonly List<DeckMod> DeckMods = new();
        public int DeckChangesBought;

        // Players
        public readonly List<Player> Players = new();
        public int DealerIndex;

        public int NextId;

        public readonly List<DrinkDef> Drinks = new();
        public readonly HashSet<int> ToppledEver = new();
        public readonly List<int> ToppledLastRound = new();
        public readonly Dictionary<Rank, int> Lightens = new();
        public readonly Dictionary<Rank, Suit> Paints = new();
        public readonly List<string> Confirmed = new();
        public Rank? FavouriteRank;
        public bool PiggyFresh;
        public int NestEggWins;
        public int RoundsWon, ShowsCalled, ShowsWon, MoneyEarned;
        public int GlutBonus;
        public int OathStacks;

        public static GameState CreateNew()
        {
            var s = new GameState();
            // The human is always Id 0 and the bots get 1 to 4, so each Id equals the player's
            // index in Players.
            s.Players.Add(new Player { Id = 0, Name = "You", IsBot = false, Hp = StartingHp, MaxHp = StartingHp });
            var names = new[] { "Abel", "Balthazar", "Cain", "Damian" };
            for (int i = 0; i < names.Length; i++)
                s.Players.Add(new Player { Id = i + 1, Name = names[i], IsBot = true, Hp = StartingHp, MaxHp = StartingHp });
            // NextId is post-incremented, so this first joker is "j0" and later instances get
            // distinct ids.
            s.JokerPile.Add(new Joker { InstanceId = $"j{s.NextId++}", Def = Content.Whittle });
            // Index 4 is the last of the five players.
            s.DealerIndex = 4;
            return s;
        }
    }
}
