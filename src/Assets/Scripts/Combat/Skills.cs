/*
 * Holds the table of trainable abilities, with each one's unlock level, training cost per rank and
 * rank descriptions, along with a lookup by id and the formulas that turn a rank into combat
 * numbers. Callers find a definition with Get and pass a rank, counted from 1, to the per-rank
 * functions. RankCosts and RankBlurb count from 0.
 */
namespace QuataZo.Combat
{
    /// <summary>One trainable ability: when it unlocks, what each rank costs at the
    /// Battle Trainer, and what each rank brings (RankBlurb[r] describes rank r+1).</summary>
    public class SkillDef
    {
        /// <summary>
        /// Id is the key that Get matches exactly and case-sensitively. Name is the text shown to
        /// the player.
        /// </summary>
        public string Id, Name;
        public int UnlockLevel;
        public int MaxRank;
        public int[] RankCosts;      // RankCosts[r] buys rank r+1
        public string[] RankBlurb;
    }

    /// <summary>The hero's abilities and their numbers per rank. Rank I is the ability
    /// as every hero first learns it.</summary>
    public static class Skills
    {
        /// <summary>
        /// Every entry has MaxRank 3, with three costs and three blurbs. Fireball's first rank
        /// costs 0. Entries are ordered by UnlockLevel: 1 through 8, then 10.
        /// </summary>
        public static readonly SkillDef[] All =
        {
            new SkillDef { Id = "fire", Name = "Fireball", UnlockLevel = 1, MaxRank = 3,
                RankCosts = new[] { 0, 300, 900 }, RankBlurb = new[] { "a bolt of flame that may set foes ablaze", "hotter flames (+5 power)", "a roaring blaze (+5 power)" } },
            new SkillDef { Id = "power", Name = "Power Strike", UnlockLevel = 2, MaxRank = 3,
                RankCosts = new[] { 120, 400, 1000 }, RankBlurb = new[] { "one crushing 1.5× blow", "a 1.8× blow", "a 2.1× blow" } },
            new SkillDef { Id = "heal", Name = "Heal", UnlockLevel = 3, MaxRank = 3,
                RankCosts = new[] { 200, 500, 1200 }, RankBlurb = new[] { "mend wounds with magic", "+10 HP healed", "+10 more HP healed" } },
            new SkillDef { Id = "ice", Name = "Ice Lance", UnlockLevel = 4, MaxRank = 3,
                RankCosts = new[] { 300, 700, 1600 }, RankBlurb = new[] { "a shard of ice that may freeze a foe solid", "sharper ice (+6 power)", "a glacier's edge (+6 power)" } },
            new SkillDef { Id = "haste", Name = "Haste", UnlockLevel = 5, MaxRank = 3,
                RankCosts = new[] { 350, 800, 1800 }, RankBlurb = new[] { "act first for 3 rounds", "lasts 4 rounds", "lasts 5 rounds" } },
            new SkillDef { Id = "flurry", Name = "Flurry", UnlockLevel = 6, MaxRank = 3,
                RankCosts = new[] { 450, 1000, 2200 }, RankBlurb = new[] { "a rapid 3-hit combo", "4 hits, each harder", "5 hits, each harder" } },
            new SkillDef { Id = "shield", Name = "Shield", UnlockLevel = 7, MaxRank = 3,
                RankCosts = new[] { 500, 1100, 2400 }, RankBlurb = new[] { "a ward against 35% of all harm for 3 rounds", "lasts 4 rounds", "lasts 5 rounds" } },
            new SkillDef { Id = "emp", Name = "Empower", UnlockLevel = 8, MaxRank = 3,
                RankCosts = new[] { 600, 1300, 2800 }, RankBlurb = new[] { "+30% damage for 3 rounds", "lasts 4 rounds", "lasts 5 rounds" } },
            new SkillDef { Id = "meteor", Name = "Meteor", UnlockLevel = 10, MaxRank = 3,
                RankCosts = new[] { 1200, 2600, 5000 }, RankBlurb = new[] { "call a falling star down on a foe", "a heavier star (+10 power)", "a cataclysm (+10 power)" } },
        };

        public static SkillDef Get(string id)
        {
            // A linear scan that returns the first entry whose Id equals id.
            foreach (var s in All) if (s.Id == id) return s;
            // An unknown id or a null id reaches this line, so callers must check for null.
            return null;
        }

        /// <summary>
        /// Index 0 is the empty string, so an untrained rank 0 prints nothing. Ranks 1 to 5 get
        /// numerals.
        /// </summary>
        static readonly string[] Numerals = { "", "I", "II", "III", "IV", "V" };
        /// <summary>
        /// Negative values and values of 6 or more fall back to plain digits. For example, Roman(7)
        /// returns "7".
        /// </summary>
        public static string Roman(int n) { return n >= 0 && n < Numerals.Length ? Numerals[n] : n.ToString(); }

        // Per-rank numbers (rank 1 first)
        public static int FireballPower(int rank) { return 6 + 5 * (rank - 1); }
        /// <summary>
        /// Each power step matches the blurbs. For example, IcePower(3) = 12 + 6·2 = 24 and
        /// MeteorPower(2) = 34. A rank of 0 gives less than rank 1, since IcePower(0) = 6.
        /// </summary>
        public static int IcePower(int rank) { return 12 + 6 * (rank - 1); }
        public static int MeteorPower(int rank) { return 24 + 10 * (rank - 1); }
        /// <summary>
        /// HealBonus(3) = 12 + 10·2 = 32, which matches the "+10 HP" per rank in the blurb.
        /// </summary>
        public static int HealBonus(int rank) { return 12 + 10 * (rank - 1); }
        /// <summary>
        /// This gives 1.5, 1.8 and 2.1 for ranks 1 to 3, the multipliers named in the Power Strike
        /// blurbs.
        /// </summary>
        public static float PowerStrikeMul(int rank) { return 1.5f + 0.3f * (rank - 1); }
        /// <summary>
        /// Rank 1 gives 3 hits and rank 3 gives 5. Each hit is scaled by FlurryMul: 0.6 at rank 1
        /// and 0.7 at rank 3.
        /// </summary>
        public static int FlurryHits(int rank) { return 2 + rank; }
        public static float FlurryMul(int rank) { return 0.6f + 0.05f * (rank - 1); }
        /// <summary>
        /// Haste, Shield and Empower run 3, 4 or 5 rounds for ranks 1 to 3.
        /// </summary>
        public static int BuffTurns(int rank) { return 2 + rank; }
    }
}
