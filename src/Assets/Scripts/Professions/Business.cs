/*
 * Models owned properties that produce gold and material over real time. BusinessCatalog holds one
 * fixed definition per kind. A Business stores its kind, level, worker count and the UTC tick of
 * its last collection, and it derives its rates from its definition scaled by level and workers.
 * Pending output is computed from wall-clock time since the last collection, capped at six hours,
 * and Collect reads that output and then restarts the clock. Refiners name an Input material, but
 * Collect consumes none; it only returns output units.
 */
using System;
using UnityEngine;

namespace QuataZo.Professions
{
    public static class BusinessCatalog
    {
        // Output stops piling up after six hours uncollected
        public const double MaxAccrueHours = 6.0;
        
        /// <summary>
        /// Linear search by kind. A kind with no entry falls back to All[0], the Herb Garden,
        /// rather than failing.
        /// </summary>
        public static BusinessDef Get(BusinessKind k) { foreach (var d in All) if (d.Kind == k) return d; return All[0]; }

        /// <summary>
        /// Producers leave Input unset, and that is what IsRefiner tests. Refiners have GoldPerHour
        /// 0, so their only yield is material. The Trading Post gives gold only: an empty Material
        /// and a rate of 0.
        /// </summary>
        public static readonly BusinessDef[] All = new[]
        {
            new BusinessDef{ Kind= BusinessKind.HerbGarden,   Name="Herb Garden",   Desc="Grows Sunleaf for alchemy.",         BuyPrice=800,  Material="Sunleaf",      MatPerHour=3.0f, GoldPerHour=8,  MaxWorkersBase=3, WorkerCost=150 },
            new BusinessDef{ Kind= BusinessKind.IronMine,     Name="Iron Mine",     Desc="Digs Iron Ore for the forge.",       BuyPrice=1100, Material="Iron Ore",     MatPerHour=2.5f, GoldPerHour=12, MaxWorkersBase=3, WorkerCost=200 },
            new BusinessDef{ Kind= BusinessKind.TradingPost,  Name="Trading Post",  Desc="Pure profit — buys low, sells high.", BuyPrice=1800, Material="",             MatPerHour=0,    GoldPerHour=55, MaxWorkersBase=4, WorkerCost=260 },
            new BusinessDef{ Kind= BusinessKind.SilverVein,   Name="Silver Vein",   Desc="Mines rare Silver Ore.",              BuyPrice=3000, Material="Silver Ore",   MatPerHour=1.4f, GoldPerHour=22, MaxWorkersBase=2, WorkerCost=420 },
            new BusinessDef{ Kind= BusinessKind.MithrilDelve, Name="Mithril Delve", Desc="A deep mine for precious Mithril.",        BuyPrice=6500, Material="Mithril Ore",  MatPerHour=0.8f, GoldPerHour=40, MaxWorkersBase=2, WorkerCost=750 },
            // Refiners: turn ore into bars — the bars are what the Toolworks and Jeweller
            // grind into Tools/Jewelry (the market's richest non-weapon goods)
            new BusinessDef{ Kind= BusinessKind.Smeltery,     Name="Smeltery",     Desc="Smelts Iron Ore into valuable Iron Bars.",   BuyPrice=2400, Material="Iron Bar",   Input="Iron Ore",   InputCount=1, MatPerHour=2.5f, GoldPerHour=0, MaxWorkersBase=3, WorkerCost=320 },
            new BusinessDef{ Kind= BusinessKind.Silversmith,  Name="Silversmith",  Desc="Refines Silver Ore into Silver Bars.",       BuyPrice=4200, Material="Silver Bar", Input="Silver Ore", InputCount=1, MatPerHour=1.2f, GoldPerHour=0, MaxWorkersBase=2, WorkerCost=520 },
            new BusinessDef{ Kind= BusinessKind.Toolworks,    Name="Toolworks",    Desc="Forges 2 Iron Bars into a set of Tools.",    BuyPrice=5500, Material="Tools",      Input="Iron Bar",   InputCount=2, MatPerHour=1.6f, GoldPerHour=0, MaxWorkersBase=3, WorkerCost=600 },
            new BusinessDef{ Kind= BusinessKind.Jeweller,     Name="Jeweller",     Desc="Crafts 2 Silver Bars into Fine Jewelry.",     BuyPrice=9000, Material="Jewelry",    Input="Silver Bar", InputCount=2, MatPerHour=0.9f, GoldPerHour=0, MaxWorkersBase=2, WorkerCost=850 },
        };
    }

    // A property you own. Workers and level scale output.
    [Serializable]
    public class Business
    {
        public BusinessKind Kind;
        public int Level = 1;              // 1.. — each level +50% output
        public int Workers = 1;
        public long LastCollectTicks;      // UTC

        /// <summary>
        /// Leaves LastCollectTicks at 0. HoursAccrued then sees a huge gap, so such a business
        /// reads as full at the six-hour cap.
        /// </summary>
        public Business() { }
        /// <summary>
        /// Starts the clock at purchase, so a new business has nothing pending.
        /// </summary>
        public Business(BusinessKind kind) { Kind = kind; LastCollectTicks = DateTime.UtcNow.Ticks; }
        public BusinessDef Def => BusinessCatalog.Get(Kind);
        public bool IsRefiner => !string.IsNullOrEmpty(Def.Input);
        /// <summary>
        /// Never below 1, even for producers whose InputCount is 0.
        /// </summary>
        public int InputUnits => Mathf.Max(1, Def.InputCount);

        /// <summary>
        /// Each level above 1 adds half the base rate, and workers multiply the result. Level 3
        /// with 2 workers gives (1 + 1.0) × 2 = 4. A worker count below 1 counts as 1.
        /// </summary>
        float OutputMul => (1f + 0.5f * (Level - 1)) * Mathf.Max(1, Workers);
        public float MaterialPerHour => Def.MatPerHour * OutputMul;
        /// <summary>
        /// Example: an Iron Mine at multiplier 4 makes 12 × 4 = 48 gp per hour.
        /// </summary>
        public int GoldPerHour => Mathf.RoundToInt(Def.GoldPerHour * OutputMul);
        /// <summary>
        /// Each level adds one worker slot; a level-3 Herb Garden allows 3 + 2 = 5.
        /// </summary>
        public int MaxWorkers => Def.MaxWorkersBase + (Level - 1);
        public bool CanHire => Workers < MaxWorkers;
        /// <summary>
        /// Scales with the current head count: an Iron Mine with 2 workers charges 200 × 2 = 400
        /// for the third.
        /// </summary>
        public int NextWorkerCost => Def.WorkerCost * Workers;
        /// <summary>
        /// 80% of the purchase price times the current level; an Iron Mine at level 2 costs 1100 ×
        /// 0.8 × 2 = 1760.
        /// </summary>
        public int UpgradeCost => Mathf.RoundToInt(Def.BuyPrice * 0.8f * Level);

        public double HoursAccrued()
        {
            // An hour is 3600 s × 10,000,000 ticks = 36,000,000,000 ticks. If the clock goes
            // backwards, the negative result is clamped to 0 on the next line.
            double h = (DateTime.UtcNow.Ticks - LastCollectTicks) / 36000000000.0;   // ticks → hours
            return Math.Min(Math.Max(h, 0), BusinessCatalog.MaxAccrueHours);
        }
        /// <summary>
        /// Truncates to whole units. A level-1 Iron Mine with one worker holds at most 12 × 6 = 72
        /// gp and 2.5 × 6 = 15 ore.
        /// </summary>
        public int PendingGold => (int)(GoldPerHour * HoursAccrued());
        public int PendingMaterial => (int)(MaterialPerHour * HoursAccrued());
        /// <summary>
        /// The 0.01-hour tolerance (36 seconds) lets the cap count as reached before the exact
        /// limit.
        /// </summary>
        public bool IsFull => HoursAccrued() >= BusinessCatalog.MaxAccrueHours - 0.01;

        // Returns (gold, materialUnits) and resets the clock
        public (int gold, int material) Collect()
        {
            // Both amounts must be read before the reset below, or they would come out as zero.
            // Each property reads the clock again, so the two are measured a moment apart.
            int g = PendingGold, m = PendingMaterial;
            LastCollectTicks = DateTime.UtcNow.Ticks;
            return (g, m);
        }
    }
}
