/*
 * Builds every enemy Combatant the game fights. Each base preset constructs a new Combatant with
 * fixed stats, level and XP reward. It then sets gold, loads its art through LpcArt and picks its
 * trophy and drop chance. The elemental and dusk creatures pass a freshly built base preset
 * through Variant, which scales it in place. Some of them then replace the ailment or trophy.
 * RandomEncounter draws only from five of the base presets, using weighted thresholds.
 */
using UnityEngine;

namespace QuataZo.Combat
{
    // Enemy stat presets.
    public static class EnemyFactory
    {
        /// <summary>
        /// Sprite-sheet row and column passed to LpcArt.LoadFrame for the goblin, orc and troll
        /// portraits.
        /// </summary>
        const int FaceRow = 10;
        const int IdleCol = 0;

        public static Combatant Skeleton()
        {
            // The constructor fills HP and MP from these maxima, so each preset starts at full
            // health.
            var c = new Combatant("Skeleton", new Data.Stats { maxHP = 22, maxMP = 0, attack = 7, defense = 3, magic = 0, speed = 6 }, level: 1, xpReward: 16);
            c.GoldReward = 11;
            c.Portrait = LpcArt.LoadFrame("LPC/lpc_entry/png/walkcycle/BODY_skeleton", 2, 0, 9, rows: 4);
            c.Trophy = "Bone Dust"; c.TrophyChance = 0.35f;
            return c;
        }

        public static Combatant Goblin()
        {
            var c = new Combatant("Goblin", new Data.Stats { maxHP = 18, maxMP = 0, attack = 6, defense = 2, magic = 0, speed = 7 }, level: 1, xpReward: 11);
            c.GoldReward = 8;
            // Uses LpcArt's default column and row counts for this sheet.
            c.Portrait = LpcArt.LoadFrame("LPC/enemies/goblin", FaceRow, IdleCol, LpcArt.DefaultCols, rows: LpcArt.DefaultRows);
            c.Trophy = "Goblin Trinket"; c.TrophyChance = 0.30f;
            return c;
        }

        public static Combatant Orc()
        {
            var c = new Combatant("Orc", new Data.Stats { maxHP = 30, maxMP = 0, attack = 8, defense = 4, magic = 0, speed = 5 }, level: 2, xpReward: 19);
            c.GoldReward = 16;
            // Passes explicit column and row counts instead of LpcArt.DefaultCols and DefaultRows.
            c.Portrait = LpcArt.LoadFrame("LPC/enemies/orc", FaceRow, IdleCol, 18, rows: 66);
            c.Trophy = "Goblin Trinket"; c.TrophyChance = 0.25f; // a raider's baubles
            return c;
        }

        public static Combatant Troll()
        {
            var c = new Combatant("Troll", new Data.Stats { maxHP = 45, maxMP = 0, attack = 9, defense = 6, magic = 0, speed = 3 }, level: 2, xpReward: 27);
            c.GoldReward = 29;
            c.Portrait = LpcArt.LoadFrame("LPC/enemies/troll", FaceRow, IdleCol, LpcArt.DefaultCols, rows: LpcArt.DefaultRows);
            c.Trophy = "Troll Tusk"; c.TrophyChance = 0.40f;
            return c;
        }

        public static Combatant Dragon()
        {
            var c = new Combatant("Dragon", new Data.Stats { maxHP = 120, maxMP = 0, attack = 16, defense = 8, magic = 0, speed = 6 }, level: 5, xpReward: 100);
            c.GoldReward = 96;
            // Red dragon fly cycle.
            c.PortraitFrames = LpcArt.LoadRow("LPC/enemies/flying_dragon-1.1/PNG/191x161/flying_dragon-red-RGB", 2, 3, 4);
            c.PortraitFps = 6.7f;
            // The still portrait is the second frame of the loaded row. If the load returns null,
            // Portrait stays null as well.
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[1] : null;
            c.Trophy = "Dragon Scale"; c.TrophyChance = 1f;        // the dragon's hide, guaranteed on the killing blow
            return c;
        }

        public static Combatant Rat()
        {
            var c = new Combatant("Giant Rat", new Data.Stats { maxHP = 14, maxMP = 0, attack = 5, defense = 1, magic = 0, speed = 8 }, level: 1, xpReward: 8);
            c.GoldReward = 5;
            // Idle, attack and death strips of the rat sheet.
            c.PortraitFrames = LpcArt.LoadFrames("LPC/enemies/giant_rat", 0, 0, 4, 12, 4);
            c.PortraitFps = 7f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[0] : null;
            c.AttackFrames = LpcArt.LoadFrames("LPC/enemies/giant_rat", 0, 4, 4, 12, 4);
            c.DeathFrames = LpcArt.LoadFrames("LPC/enemies/giant_rat", 0, 8, 4, 12, 4);
            c.Trophy = "Rat Tail"; c.TrophyChance = 0.35f;
            return c;
        }

        public static Combatant Bat()
        {
            var c = new Combatant("Cave Bat", new Data.Stats { maxHP = 15, maxMP = 0, attack = 6, defense = 1, magic = 0, speed = 10 }, level: 1, xpReward: 12);
            c.GoldReward = 8;
            // Flap cycle; mid-flap frame as the still portrait.
            c.PortraitFrames = LpcArt.LoadRow("LPC/enemies/bat", 2, 3, 4);
            c.PortraitFps = 8f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[1] : null;
            c.Trophy = "Bat Wing"; c.TrophyChance = 0.35f;
            return c;
        }

        public static Combatant Myconid()
        {
            var c = new Combatant("Myconid", new Data.Stats { maxHP = 16, maxMP = 0, attack = 5, defense = 3, magic = 0, speed = 4 }, level: 1, xpReward: 10);
            c.GoldReward = 7;
            c.PortraitFrames = LpcArt.LoadFrames("LPC/enemies/mushroom", 0, 0, 4, 4, 4);
            c.PortraitFps = 5f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[0] : null;
            c.Trophy = "Spore Cap"; c.TrophyChance = 0.40f;
            return c;
        }

        public static Combatant Wolf()
        {
            var c = new Combatant("Wolf", new Data.Stats { maxHP = 26, maxMP = 0, attack = 8, defense = 2, magic = 0, speed = 9 }, level: 2, xpReward: 18);
            c.GoldReward = 12;
            // The wolf gets only its looping frames, with no attack or death strips, unlike the
            // rat and bear.
            c.PortraitFrames = LpcArt.LoadFrames("LPC/enemies/wolf", 0, 0, 5, 20, 6);
            c.PortraitFps = 7f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[0] : null;
            c.Trophy = "Wolf Pelt"; c.TrophyChance = 0.35f;
            return c;
        }

        public static Combatant Spider()
        {
            var c = new Combatant("Giant Spider", new Data.Stats { maxHP = 24, maxMP = 0, attack = 7, defense = 3, magic = 0, speed = 8 }, level: 2, xpReward: 17);
            c.GoldReward = 13;
            c.PortraitFrames = LpcArt.LoadFrames("LPC/enemies/spider", 0, 0, 3, 7, 4);
            c.PortraitFps = 6f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[0] : null;
            // The spider has an attack strip but no death strip.
            c.AttackFrames = LpcArt.LoadFrames("LPC/enemies/spider", 0, 3, 3, 7, 4);
            c.Trophy = "Venom Sac"; c.TrophyChance = 0.35f;
            return c;
        }

        public static Combatant Bear()
        {
            var c = new Combatant("Grizzled Bear", new Data.Stats { maxHP = 60, maxMP = 0, attack = 11, defense = 5, magic = 0, speed = 5 }, level: 3, xpReward: 40);
            c.GoldReward = 35;
            // Idle, attack and death strips of the bear sheet.
            c.PortraitFrames = LpcArt.LoadFrames("LPC/enemies/bear", 3, 0, 4, 5, 12);
            c.PortraitFps = 6f;
            c.Portrait = c.PortraitFrames != null ? c.PortraitFrames[0] : null;
            c.AttackFrames = LpcArt.LoadFrames("LPC/enemies/bear", 7, 0, 4, 5, 12);
            c.DeathFrames = LpcArt.LoadFrames("LPC/enemies/bear", 11, 0, 4, 5, 12);
            c.Trophy = "Bear Hide"; c.TrophyChance = 0.45f;
            return c;
        }

        // ----- Elemental variants: a stat-clone with a tint, a level, and often a
        // native bite-ailment. No new animation.
        static Combatant Variant(Combatant c, string name, Color tint, int level,
                                 float hpMul, float atkMul, int spd = 0)
        {
            // Variant mutates and returns the same object it was given, so callers always pass a
            // freshly built preset.
            c.Name = name;
            c.Tint = tint;
            // Level is assigned directly rather than through LevelUp, so no per-level stat gains
            // apply. The stats come only from the multipliers below.
            c.Level = level;
            c.Stats.maxHP = Mathf.RoundToInt(c.Stats.maxHP * hpMul);
            // The constructor set HP to the base maximum, so HP must be reset here or the variant
            // would start at the unscaled value.
            c.HP = c.Stats.maxHP;
            // Only maxHP, attack and optionally speed change. Defense, magic, MP and the art carry
            // over from the base.
            c.Stats.attack = Mathf.RoundToInt(c.Stats.attack * atkMul);
            // The default spd of 0 keeps the base creature's speed.
            if (spd > 0) c.Stats.speed = spd;
            // Tougher and higher-tier pays proportionally more.
            c.XPReward = Mathf.RoundToInt(c.XPReward * (0.8f + 0.25f * level));
            c.GoldReward = Mathf.RoundToInt(c.GoldReward * (0.8f + 0.22f * level));
            return c;
        }

        /// <summary>
        /// Starting from the Wolf: HP 26 * 3.2 = 83.2 → 83, attack 8 * 2.6 = 20.8 → 21, and speed
        /// is set to 10.
        /// </summary>
        public static Combatant FrostWolf() { var c = Variant(Wolf(), "Frost Wolf", new Color(0.62f, 0.80f, 1.00f), 12, 3.2f, 2.6f, 10); c.BiteAilment = Combatant.Bite.Frost; return c; }
        public static Combatant PolarBear() { var c = Variant(Bear(), "Polar Bear", new Color(0.95f, 0.97f, 1.05f), 13, 2.6f, 2.4f); c.BiteAilment = Combatant.Bite.Frost; return c; }
        /// <summary>
        /// The trophy is set after Variant, because Variant keeps the base creature's trophy and
        /// chance.
        /// </summary>
        public static Combatant IceBat() { var c = Variant(Bat(), "Ice Bat", new Color(0.60f, 0.90f, 1.00f), 12, 4.0f, 2.8f, 11); c.BiteAilment = Combatant.Bite.Frost; c.Trophy = "Frost Crystal"; c.TrophyChance = 0.25f; return c; }
        public static Combatant Revenant() { var c = Variant(Skeleton(), "Frozen Revenant", new Color(0.62f, 0.75f, 1.00f), 13, 3.4f, 2.7f); c.BiteAilment = Combatant.Bite.Frost; return c; }
        public static Combatant RimeTroll() { var c = Variant(Troll(), "Rime Troll", new Color(0.6f, 0.8f, 1.0f), 14, 2.6f, 2.4f); c.BiteAilment = Combatant.Bite.Frost; c.Trophy = "Frost Crystal"; c.TrophyChance = 0.35f; return c; }

        /// <summary>
        /// No ailment or trophy is assigned, so both stay as the base Wolf left them.
        /// </summary>
        public static Combatant DuneWolf() => Variant(Wolf(), "Dune Wolf", new Color(1.00f, 0.85f, 0.60f), 9, 2.4f, 2.0f, 10);
        /// <summary>
        /// Tinted white because the red bat sheet supplies the colour. If that sheet fails to load,
        /// the plain bat frames remain untinted.
        /// </summary>
        public static Combatant FireBat()
        {
            var c = Variant(Bat(), "Fire Bat", Color.white, 9, 2.8f, 2.2f, 11);
            var sheet = LpcArt.LoadRow("LPC/enemies/bat_red", 2, 3, 4);
            // Index 1 matches the base bat's still frame.
            if (sheet != null) { c.PortraitFrames = sheet; c.Portrait = sheet[1]; }
            c.BiteAilment = Combatant.Bite.Burn;
            return c;
        }
        /// <summary>
        /// The goblin has only a static portrait, so this variant has no animation either.
        /// </summary>
        public static Combatant DustGoblin() => Variant(Goblin(), "Dust Goblin", new Color(0.95f, 0.80f, 0.55f), 9, 2.6f, 2.1f);
        /// <summary>
        /// Built from the Spider, so it keeps the spider's frames and attack strip.
        /// </summary>
        public static Combatant Scarab() { var c = Variant(Spider(), "Giant Scarab", new Color(1.00f, 0.78f, 0.40f), 10, 2.6f, 2.2f); c.Trophy = "Sun Amber"; c.TrophyChance = 0.25f; return c; }
        public static Combatant SandWraith() { var c = Variant(Skeleton(), "Sand Wraith", new Color(1.00f, 0.9f, 0.6f), 11, 3.0f, 2.4f); c.Trophy = "Sun Amber"; c.TrophyChance = 0.30f; return c; }

        /// <summary>
        /// The rat's attack and death strips carry over; speed rises from 8 to 9.
        /// </summary>
        public static Combatant BogRat() { var c = Variant(Rat(), "Bog Rat", new Color(0.55f, 0.62f, 0.42f), 8, 2.6f, 2.1f, 9); c.BiteAilment = Combatant.Bite.Venom; return c; }
        public static Combatant MireSpider() { var c = Variant(Spider(), "Mire Spider", new Color(0.55f, 0.75f, 0.45f), 9, 2.5f, 2.2f); c.BiteAilment = Combatant.Bite.Venom; c.Trophy = "Venom Sac"; c.TrophyChance = 0.40f; return c; }
        public static Combatant MarshTroll() { var c = Variant(Troll(), "Marsh Troll", new Color(0.50f, 0.70f, 0.45f), 10, 2.4f, 2.2f); c.BiteAilment = Combatant.Bite.Venom; c.Trophy = "Troll Tusk"; c.TrophyChance = 0.40f; return c; }
        public static Combatant BogRevenant() { var c = Variant(Skeleton(), "Bog Revenant", new Color(0.6f, 0.75f, 0.55f), 9, 2.8f, 2.2f); c.BiteAilment = Combatant.Bite.Venom; return c; }
        public static Combatant FenMyconid() { var c = Variant(Myconid(), "Fen Myconid", new Color(0.7f, 0.6f, 0.85f), 8, 2.8f, 2.2f); c.BiteAilment = Combatant.Bite.Venom; c.Trophy = "Spore Cap"; c.TrophyChance = 0.45f; return c; }

        /// <summary>
        /// Ash Wolf at level 14: HP 26 * 3.6 = 93.6 → 94, attack 8 * 3.0 = 24, XP 18 * 4.3 = 77.4 →
        /// 77, gold 12 * 3.88 = 46.56 → 47.
        /// </summary>
        public static Combatant AshWolf() { var c = Variant(Wolf(), "Ash Wolf", new Color(0.40f, 0.36f, 0.36f), 14, 3.6f, 3.0f, 11); c.BiteAilment = Combatant.Bite.Burn; return c; }
        public static Combatant CinderBat() { var c = Variant(Bat(), "Cinder Bat", new Color(0.90f, 0.45f, 0.30f), 14, 4.4f, 3.1f, 12); c.BiteAilment = Combatant.Bite.Burn; c.Trophy = "Ember Core"; c.TrophyChance = 0.25f; return c; }
        /// <summary>
        /// The highest level here, 16: HP 45 * 3 = 135, attack 9 * 2.8 = 25.2 → 25, XP 27 * 4.8 =
        /// 129.6 → 130, gold 29 * 4.32 = 125.28 → 125.
        /// </summary>
        public static Combatant MagmaTroll() { var c = Variant(Troll(), "Magma Troll", new Color(0.95f, 0.50f, 0.35f), 16, 3.0f, 2.8f); c.BiteAilment = Combatant.Bite.Burn; c.Trophy = "Ember Core"; c.TrophyChance = 0.40f; return c; }
        public static Combatant CharredRevenant() { var c = Variant(Skeleton(), "Charred Revenant", new Color(0.5f, 0.45f, 0.45f), 15, 3.8f, 3.0f); c.BiteAilment = Combatant.Bite.Burn; return c; }
        public static Combatant EmberScarab() { var c = Variant(Spider(), "Ember Scarab", new Color(1.00f, 0.55f, 0.25f), 15, 3.0f, 2.6f); c.BiteAilment = Combatant.Bite.Burn; c.Trophy = "Ember Core"; c.TrophyChance = 0.30f; return c; }

        // ----- Dusk creatures: stat-clone + tint, no new art/animation.
        public static Combatant DuskWolf() => Variant(Wolf(), "Dusk Wolf", new Color(0.55f, 0.50f, 0.70f), 11, 3.0f, 2.5f, 10);
        /// <summary>
        /// With no ailment or trophy set, this keeps the bat's Bat Wing at 0.35.
        /// </summary>
        public static Combatant NightBat() => Variant(Bat(), "Night Bat", new Color(0.50f, 0.40f, 0.75f), 12, 3.8f, 2.6f, 11);
        public static Combatant GloomSpider() { var c = Variant(Spider(), "Gloom Spider", new Color(0.45f, 0.40f, 0.65f), 11, 2.8f, 2.4f); c.BiteAilment = Combatant.Bite.Venom; c.Trophy = "Dusk Pearl"; c.TrophyChance = 0.25f; return c; }
        public static Combatant MoorWraith() { var c = Variant(Skeleton(), "Moor Wraith", new Color(0.7f, 0.6f, 0.9f), 12, 3.2f, 2.6f); c.Trophy = "Dusk Pearl"; c.TrophyChance = 0.30f; return c; }
        public static Combatant HollowTroll() { var c = Variant(Troll(), "Hollow Troll", new Color(0.6f, 0.58f, 0.7f), 13, 2.7f, 2.5f); c.Trophy = "Troll Tusk"; c.TrophyChance = 0.40f; return c; }

        /// <summary>
        /// Never returns a variant, rat, bat, myconid, wolf, spider or bear; only these five base
        /// presets.
        /// </summary>
        public static Combatant RandomEncounter()
        {
            // Cumulative thresholds give Goblin 40%, Skeleton 22%, Orc 20%, Troll 13% and Dragon
            // 5%. For example, r = 0.70 passes the first two checks and returns an Orc.
            float r = Random.value;
            if (r < 0.40f) return Goblin();
            if (r < 0.62f) return Skeleton();
            if (r < 0.82f) return Orc();
            if (r < 0.95f) return Troll();
            return Dragon(); // 5% rare
        }
    }
}
