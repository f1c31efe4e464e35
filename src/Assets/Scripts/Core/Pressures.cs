using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    /// <summary>
    /// Milestone pressures: four levels that start at rounds 8/10/12/14. Each
    /// one makes the table play slightly differently.
    ///
    /// This file is pure data.
    /// </summary>
    public sealed class PressureDef
    {
        public string Id;
        public string Name;
        public int Round;          // the first round it is active
        public string Description; // the sentence the UI shows, player-facing
    }

    public static class Pressures
    {
        /// <summary>
        /// These ids are what Find matches against; keep each one unique, since Find returns the
        /// first match.
        /// </summary>
        public const string LateShow = "pressure_late_show";
        public const string GateCap = "pressure_gate_cap";
        public const string HeavyEyes = "pressure_heavy_eyes";
        public const string BloodTax = "pressure_blood_tax";

        /// <summary>
        /// Entries are listed in ascending Round order, matching the 8/10/12/14 schedule above.
        /// </summary>
        public static readonly List<PressureDef> All = new List<PressureDef>
        {
            new PressureDef { Id = LateShow, Name = "Late Hours", Round = 8,
                Description = "You can't call Show before your 4th Turn" },
            new PressureDef { Id = GateCap, Name = "Locked Gate", Round = 10,
                Description = "You can exchange at most 5 Cards a Round" },
            new PressureDef { Id = HeavyEyes, Name = "Heavy Eyelids", Round = 12,
                Description = "Your Jokers sleep 1 Turn longer" },
            new PressureDef { Id = BloodTax, Name = "Corkage", Round = 14,
                Description = "Each Card you Discard after the first in a Turn costs HP: 1, 1, 2, 3, 5, 8 …" },
        };

        /// <summary>
        /// Returns null when no pressure has the given id; the comparison is exact and
        /// case-sensitive.
        /// </summary>
        public static PressureDef Find(string id) => All.FirstOrDefault(p => p.Id == id);
    }
}
