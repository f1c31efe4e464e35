/*
 * Holds the fixed catalogue of drinks that can be bought, as a list of DrinkDef records. Each
 * record is tagged with the moment it is poured (Round or Show), an effect kind and a price. Find
 * looks a drink up by Id in that list, so each drink's text and price come only from the table.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    // Content is data, not code. One file, one table. The drink table is source of truth.
    public sealed class DrinkDef
    {
        /// <summary>
        /// Id is the key Find compares with exact, case-sensitive string equality; Name and
        /// Description are display text.
        /// </summary>
        public string Id, Name, Description;
        public DrinkMoment Moment;
        public DrinkKind Kind;
        /// <summary>
        /// Purchase price, set per entry through D.
        /// </summary>
        public int Price;
    }

    public static class Drinks
    {
        /// <summary>
        /// A fixed count exposed beside the table; nothing in this class reads it.
        /// </summary>
        public const int Capacity = 3;

        /// <summary>
        /// A short positional builder so each table row fits on one line; arguments go id, name,
        /// moment, kind, price, description.
        /// </summary>
        static DrinkDef D(string id, string name, DrinkMoment m, DrinkKind k, int price, string desc)
            => new() { Id = id, Name = name, Moment = m, Kind = k, Price = price, Description = desc };

        /// <summary>
        /// Round Drinks come first and Show Drinks after, but each entry's Moment field, not its
        /// position, marks which it is. Ids need to be distinct, since Find returns only the first
        /// entry with a given Id.
        /// </summary>
        public static readonly List<DrinkDef> All = new()
        {
            // Round Drinks: poured at the start of a Round, applied before the deal.
            D("drink_gin",         "Gin",         DrinkMoment.Round, DrinkKind.Gin,         4, "Everyone is dealt 2 extra Cards this Round"),
            D("drink_soda",        "Soda Water",  DrinkMoment.Round, DrinkKind.SodaWater,   4, "After the deal, everyone's highest Card is Exiled"),
            D("drink_coffee",      "Black Coffee",DrinkMoment.Round, DrinkKind.BlackCoffee, 3, "No one can call Show before their 8th Turn this Round"),
            D("drink_absinthe",    "Absinthe",    DrinkMoment.Round, DrinkKind.Absinthe,    6, "The base Show Limit is 10 for everyone this Round"),
            D("drink_nightcap",    "Nightcap",    DrinkMoment.Round, DrinkKind.Nightcap,    5, "If no one has called Show by everyone's 6th Turn, the table Shows anyway, with no caller"),
            D("drink_grog",        "Grog",        DrinkMoment.Round, DrinkKind.Grog,        4, "Everyone is dealt as many Cards as you this Round"),
            D("drink_tonic",       "Tonic",       DrinkMoment.Round, DrinkKind.Tonic,       4, "Nobody drops below 1 HP this Round"),
            D("drink_rum_punch",   "Rum Punch",   DrinkMoment.Round, DrinkKind.RumPunch,    4, "Whenever you Match this Round, each Enemy takes 4 damage"),
            // Show Drinks: poured when Show is chosen, applied after the Ante.
            D("drink_whiskey",     "Whiskey",     DrinkMoment.Show, DrinkKind.Whiskey,      5, "All damage at this Show is doubled, your Ante too. Win it and this Round's income is doubled"),
            D("drink_champagne",   "Champagne",   DrinkMoment.Show, DrinkKind.Champagne,    4, "Win this Show: Gain $15. Lose it: Lose $5"),
            D("drink_holy_water",  "Holy Water",  DrinkMoment.Show, DrinkKind.HolyWater,    4, "The caller is judged: a right Show Heals them 15, a wrong one costs +50 instead of +25"),
            D("drink_mickey_finn", "Mickey Finn", DrinkMoment.Show, DrinkKind.MickeyFinn,   6, "After this Show's damage, each Enemy on 15 HP or less is knocked out"),
            D("drink_jager",       "Jäger Bomb",  DrinkMoment.Show, DrinkKind.JagerBomb,    4, "The highest Total at this Show takes double"),
            D("drink_bourbon",     "Bourbon",     DrinkMoment.Show, DrinkKind.Bourbon,      4, "Aces count 11 at this Show, for everyone"),
            D("drink_moonshine",   "Moonshine",   DrinkMoment.Show, DrinkKind.Moonshine,    5, "The caller's Total counts double"),
            D("drink_bloody_mary", "Bloody Mary", DrinkMoment.Show, DrinkKind.BloodyMary,   5, "Heal half the damage the biggest loser takes at this Show"),
            // Port's price: the plainest, its neighbours' $4.
            D("drink_port",        "Port",        DrinkMoment.Show, DrinkKind.Port,         4, "Spares the runner-up: the lowest Total among the losers, when at least two lose"),
        };

        /// <summary>
        /// Scans the list in order; an unknown or null id yields null, so callers must check before
        /// reading fields.
        /// </summary>
        public static DrinkDef Find(string id) => All.FirstOrDefault(d => d.Id == id);
    }
}
