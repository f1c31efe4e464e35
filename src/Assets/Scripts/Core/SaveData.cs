/*
 * Defines the plain serializable records a run is saved into, plus the seeded generator whose
 * state they can capture. SaveData is the root: scalar progress fields, lists of bot hit points
 * and collected items, and nested records for jokers, debuffs, deck changes and the shop, where
 * SavedShop holds SavedTable entries that each hold SavedWare entries. Every collection field
 * starts as an empty instance rather than null. SeededRng keeps all its randomness in one uint, so
 * reading State after some draws and assigning it to another generator continues the same sequence
 * from that point.
 */
using System;
using System.Collections.Generic;

namespace LeastCount.Core
{
    /// <summary>
    /// A saved run: the seed that makes a fresh run, the RNG's mid-run state,
    /// the list of player actions taken so far, and the run's progress.
    /// </summary>
    [Serializable]
    public sealed class SaveData
    {
        /// <summary>
        /// A freshly constructed SaveData starts at 2 unless the deserialized data sets another
        /// value.
        /// </summary>
        public int version = 2;
        public int seed;
        public long rngState;
        public string phase;
        public int round;
        public int playerHp;
        public int playerMaxHp;
        public int overheal;
        public int money;
        public int botKills;
        public int handSizeBonus;
        public int dealerIndex;
        public int nextId;
        public int glassCannonMaxHp;
        public int glassCannonHp;
        public bool playerWonLastRound;
        public bool debuffClearUsed;
        public bool calledShowAndWonLastRound;
        public string nextCurseId;
        public string runId;
        public int deckChangesBought;
        public int cleanseCredits;
        public int knockoutsToCleanse;
        public int knockoutBank;
        // Round history.
        public int roundsWon;
        public int showsCalled;
        public int showsWon;
        public int moneyEarned;
        public int favouriteRank;
        public bool piggyFresh;
        public int nestEggWins;
        public int glutBonus;
        public int oathStacks;
        public bool hasShop;

        /// <summary>
        /// Each list here starts empty, so a new save can be appended to without null checks.
        /// </summary>
        public List<string> actions = new List<string>();
        public List<int> botHp = new List<int>();
        public List<int> botMaxHp = new List<int>();
        public List<string> relics = new List<string>();
        public List<SavedJoker> jokers = new List<SavedJoker>();
        public List<SavedDebuff> debuffs = new List<SavedDebuff>();
        public List<SavedDeckMod> deckMods = new List<SavedDeckMod>();
        public List<string> drinks = new List<string>();
        public List<int> toppledEver = new List<int>();
        public List<int> toppledLastRound = new List<int>();
        public List<string> confirmed = new List<string>();
        public List<int> paintRanks = new List<int>();
        public List<int> paintSuits = new List<int>();
        public List<int> lightenRanks = new List<int>();
        public List<int> lightenCounts = new List<int>();
        public SavedShop shop = new SavedShop();
        public List<string> log = new List<string>();
    }

    [Serializable]
    public sealed class SavedJoker
    {
        public string instanceId;
        public string defId;
        public int usesLeft = -1;
    }

    [Serializable]
    public sealed class SavedDebuff
    {
        public string defId;
        public int sourceBot;
        public int round;
    }

    [Serializable]
    public sealed class SavedDeckMod
    {
        public bool add;
        public int rank;
        public int suit;
        public string id;
        public bool naturalJoker;
    }

    [Serializable]
    public sealed class SavedWare
    {
        public int kind;
        public string defId;
        public int listPrice;
        public bool bought;
    }

    [Serializable]
    public sealed class SavedTable
    {
        public int botId;
        public int deal;
        public bool loot;
        public List<SavedWare> wares = new List<SavedWare>();
    }

    [Serializable]
    public sealed class SavedHouseOffer
    {
        public int kind;   // a DeckChangeKind
        public int rank;
        public int suit;
        public bool bought;
        public string drinkId;
        public string jokerId;
    }

    [Serializable]
    public sealed class SavedShop
    {
        public int rerollsUsed;
        public bool freeReroll;
        public List<SavedTable> tables = new List<SavedTable>();
        public List<SavedHouseOffer> houseOffers = new List<SavedHouseOffer>();
    }

    /// <summary>Deterministic RNG (mulberry32) so a round can be replayed/seeded.</summary>
    public sealed class SeededRng
    {
        public int Seed { get; }
        /// <summary>
        /// The only mutable state; each Next call advances it once, so the sequence depends on the
        /// exact number and order of draws before it.
        /// </summary>
        private uint state;

        /// <summary>The raw generator state, so a save can capture and restore it.</summary>
        public uint State { get => state; set => state = value; }

        /// <summary>
        /// With no seed, Random.Next(1, int.MaxValue) excludes its upper bound, so the chosen seed
        /// lies in 1..int.MaxValue-1 and is never zero or negative. An explicit negative seed is
        /// cast to a large uint; for example, -1 becomes 4294967295.
        /// </summary>
        public SeededRng(int? seed = null)
        {
            Seed = seed ?? new Random().Next(1, int.MaxValue);
            state = (uint)Seed;
        }

        public double Next()
        {
            // The addition relies on uint wraparound, which happens in the default unchecked
            // context and would throw in a checked one.
            state += 0x6D2B79F5;
            uint t = (state ^ (state >> 15)) * (1U | state);
            t = (t + ((t ^ (t >> 7)) * (61U | t))) ^ t;
            // The mixed value is at most 4294967295, and dividing by 2^32 keeps the result in [0,
            // 1), so 1.0 is never returned.
            return (t ^ (t >> 14)) / 4294967296.0;
        }

        /// <summary>
        /// Both bounds are inclusive. With min 1 and max 6, Next()*6 floors to 0..5, and adding 1
        /// gives 1..6.
        /// </summary>
        public int NextInt(int min, int max) => min + (int)Math.Floor(Next() * (max - min + 1));

        /// <summary>
        /// The index floors into 0..Count-1, so an empty list has no valid index to return.
        /// </summary>
        public T Pick<T>(IList<T> list) => list[(int)Math.Floor(Next() * list.Count)];

        /// <summary>
        /// Fisher–Yates walks from the end, swapping each slot with a random slot at or below it.
        /// The same state therefore yields the same permutation.
        /// </summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j can equal i, so an element may stay put. For i = 4 and Next() = 0.9,
                // floor(4.5) = 4, which swaps the slot with itself.
                int j = (int)Math.Floor(Next() * (i + 1));
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
