using UnityEngine;
using QuataZo.Data;

namespace QuataZo.Combat
{
    // One thing that fights — the hero or an enemy. Holds its own runtime state
    // (HP/MP/level) so we can clone it per battle without touching ScriptableObjects.
    public class Combatant
    {
        public string Name;
        // Portrait for the combat arena (resolved by EnemyFactory).
        public Sprite Portrait;
        // Animated art. When PortraitFrames is set it plays at PortraitFps
        // (extra attack/death frames where provided).
        public Sprite[] PortraitFrames;
        public float PortraitFps;
        public Sprite[] AttackFrames, DeathFrames;
        // Ailment a melee bite inflicts, set by the elemental monster variants.
        public enum Bite { Venom, Burn, Frost }
        public Bite BiteAilment;
        // Monster body part dropped on a roll (null = none), and the chance.
        public string Trophy;
        public float TrophyChance = 0.35f;
        // Guaranteed ware drop on the kill (null = none).
        public QuataZo.Professions.Ware? GuaranteedDrop;
        // Elemental monster variants carry a colour identity.
        public Color Tint = Color.white;

        public Stats Stats;
        public int HP, MP;
        public int Level, XP, XPReward, GoldReward;
        public bool IsPlayer;

        public bool IsAlive => HP > 0;
        /// <summary>
        /// Level 1 needs 20 XP, level 2 needs 50, and level 3 needs 90.
        /// </summary>
        public int XPToNext => 15 * Level + 5 * Level * Level;

        // EQ-style weakening: foes a few levels below you pay less XP; several
        // levels below, almost nothing.
        public static float XPGapScale(int heroLevel, int enemyLevel)
        {
            int diff = heroLevel - enemyLevel;
            if (diff >= 12) return 0.10f;
            if (diff >= 8) return 0.25f;
            if (diff >= 5) return 0.5f;
            // Tougher foes pay more, capped at 1.5x.
            if (diff <= -2) return Mathf.Min(1.5f, 1f + 0.08f * -diff);
            // Gaps from one level above to four below pay full XP.
            return 1f;
        }

        public Combatant(string name, Stats stats, int level = 1, int xpReward = 0, bool isPlayer = false)
        {
            Name = name;
            Stats = stats;
            HP = stats.maxHP;
            MP = stats.maxMP;
            Level = level;
            XPReward = xpReward;
            IsPlayer = isPlayer;
        }

        /// <summary>
        /// Clamped so HP never drops below zero.
        /// </summary>
        public void TakeDamage(int amount) { HP = Mathf.Max(0, HP - amount); }
        public void Heal(int amount) { HP = Mathf.Min(Stats.maxHP, HP + amount); }
        /// <summary>
        /// When MP is short, nothing is spent.
        /// </summary>
        public bool TrySpendMP(int amount) { if (MP < amount) return false; MP -= amount; return true; }

        // Returns how many levels were gained.
        public int GainXP(int amount)
        {
            XP += amount;
            int gained = 0;
            while (XP >= XPToNext)
            {
                // Subtract the cost at the current level before LevelUp raises Level and with it
                // XPToNext. A large award can cross several thresholds in one call.
                XP -= XPToNext;
                LevelUp();
                gained++;
            }
            return gained;
        }

        void LevelUp()
        {
            Level++;
            Stats.maxHP += 6;
            Stats.maxMP += 2;
            Stats.attack += 2;
            Stats.defense += 1;
            Stats.magic += 2;
            Stats.speed += 1;
            // A level-up refills HP and MP to the new maximums.
            HP = Stats.maxHP;
            MP = Stats.maxMP;
        }
    }
}
