using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuataZo.Professions
{
    /// <summary>
    /// The Tradesmen's Guild: one standing number per character, five ranks, a market bonus
    /// per rank, and contracts — deliver so much of one material for gp and standing.
    /// </summary>
    public static class Guild
    {
        /// <summary>
        /// Thresholds must stay in ascending order. RankName and RankIndex keep the last threshold
        /// reached.
        /// </summary>
        static readonly (int, string)[] Ranks =
        {
            (0, "Apprentice"), (150, "Journeyman"), (450, "Craftsman"),
            (1000, "Master"), (2200, "Guildmaster"),
        };

        /// <summary>
        /// Negative standing still yields Apprentice.
        /// </summary>
        public static string RankName(int standing)
        {
            string n = Ranks[0].Item2;
            foreach (var r in Ranks) if (standing >= r.Item1) n = r.Item2;
            return n;
        }

        /// <summary>
        /// This runs from 0 for Apprentice to 4 for Guildmaster. Negative standing gives 0.
        /// </summary>
        public static int RankIndex(int standing)
        {
            int i = 0;
            for (int k = 0; k < Ranks.Length; k++) if (standing >= Ranks[k].Item1) i = k;
            return i;
        }

        /// <summary>
        /// At Guildmaster this returns 2200, the current threshold, not a higher one.
        /// </summary>
        public static int NextThreshold(int standing)
        {
            foreach (var r in Ranks) if (standing < r.Item1) return r.Item1;
            return Ranks[Ranks.Length - 1].Item1;
        }

        // +4% per rank
        public static float MarketBonus(int standing) => 1f + 0.04f * RankIndex(standing);

        /// <summary>
        /// This allows 2 contracts at Apprentice, up to 6 at Guildmaster.
        /// </summary>
        public static int MaxContracts(int standing) => 2 + RankIndex(standing);
    }

    public struct Contract
    {
        public string Material;     // what to bring
        public int Count;
        public int RewardGold;
        public int RewardStanding;
        public string Title => $"Deliver {Count}× {Material}";
    }

    public static class ContractGen
    {
        // A contract's material is picked from the goods up to the given tier
        static readonly (string, int, int)[] Goods =
        {
            ("Sunleaf", 6, 1), ("Iron Ore", 9, 1), ("Bloodroot", 13, 2),
            ("Iron Bar", 24, 2), ("Tools", 78, 3), ("Silver Ore", 22, 3), ("Silver Bar", 56, 3),
            ("Jewelry", 180, 4), ("Mithril Ore", 40, 4), ("Froststeel Ore", 60, 5),
        };

        /// <summary>
        /// Only goods with a tier up to maxTier are eligible. With maxTier below 1 the pool falls
        /// back to Sunleaf. The gp values here are this table's own and are separate from
        /// Market.Base.
        /// </summary>
        public static Contract Make(int seed, int maxTier)
        {
            var pool = new List<(string, int, int)>();
            foreach (var g in Goods) if (g.Item3 <= maxTier) pool.Add(g);
            if (pool.Count == 0) pool.Add(Goods[0]);
            // The double modulo keeps the index non-negative when seed is negative.
            var pick = pool[((seed % pool.Count) + pool.Count) % pool.Count];
            // The count is 4..12 plus twice the tier. For example, seed 3 with maxTier 1 picks
            // Iron Ore: count 4 + 3 + 2 = 9, gold 9 × 9 × 1.6 = 130, standing 15 + 12 + 9 = 36.
            int count = 4 + ((seed * 7) % 9 + 9) % 9 + pick.Item3 * 2;    // bigger asks for rarer goods
            int gold = Mathf.RoundToInt(pick.Item2 * count * 1.6f);       // priced above the market
            int standing = 15 + pick.Item3 * 12 + count;
            return new Contract { Material = pick.Item1, Count = count, RewardGold = gold, RewardStanding = standing };
        }
    }
}
