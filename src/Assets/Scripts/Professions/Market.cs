using System.Collections.Generic;
using UnityEngine;

namespace QuataZo.Professions
{
    /// <summary>
    /// The shared market: every known good has a base price. Market pressure lowers the
    /// price by 3% a point, down to 40% of base, and the guild rank bonus scales the result.
    /// </summary>
    public static class Market
    {
        /// <summary>
        /// Keys must match material names used elsewhere exactly. A name missing here is unsellable
        /// and prices at 0.
        /// </summary>
        public static readonly Dictionary<string, int> Base = new Dictionary<string, int>
        {
            // raw goods
            { "Sunleaf", 5 }, { "Iron Ore", 8 }, { "Bloodroot", 12 },
            { "Silver Ore", 20 }, { "Mithril Ore", 38 }, { "Froststeel Ore", 55 },
            { "Oak Wood", 4 }, { "Wheat", 6 },
            // refined and crafted
            { "Iron Bar", 22 }, { "Silver Bar", 52 }, { "Tools", 70 }, { "Jewelry", 165 },
            // monster trophies
            { "Rat Tail", 4 }, { "Bat Wing", 6 }, { "Bone Dust", 7 },
            { "Spore Cap", 8 }, { "Goblin Trinket", 9 }, { "Venom Sac", 11 },
            { "Wolf Pelt", 12 }, { "Troll Tusk", 18 }, { "Bear Hide", 22 },
            { "Sun Amber", 26 }, { "Frost Crystal", 30 },
            { "Dragon Scale", 60 },
            { "Dusk Pearl", 28 }, { "Ember Core", 34 },
        };

        /// <summary>
        /// Every trophy named here also needs an entry in Base, or it prices at 0.
        /// </summary>
        public static readonly string[] TrophyNames =
        {
            "Rat Tail", "Bat Wing", "Bone Dust", "Spore Cap", "Goblin Trinket",
            "Venom Sac", "Wolf Pelt", "Troll Tusk", "Bear Hide", "Sun Amber", "Frost Crystal",
            "Dragon Scale",
            "Dusk Pearl",
            "Ember Core",
        };

        public static bool Sellable(string mat) => Base.ContainsKey(mat);

        public static int Price(string mat, float pressure, float rankBonus)
        {
            if (!Base.TryGetValue(mat, out int basePrice)) return 0;
            // For example, pressure 10 gives 0.7, and pressure 20 or more bottoms out at 0.4.
            // Negative pressure clamps to 1, so pressure never raises a price.
            float glut = Mathf.Clamp(1f - 0.03f * pressure, 0.4f, 1f);
            // A known good never sells for less than 1 gp. For example, Sunleaf at 5 under full
            // glut gives 2.
            return Mathf.Max(1, Mathf.RoundToInt(basePrice * glut * rankBonus));
        }
    }
}
