using UnityEngine;

namespace QuataZo.Combat
{
    // Pure damage math — easy to reason about and tune.
    public static class DamageCalculator
    {
        const float MinVariance = 0.85f;
        const float CritChance = 0.05f;
        const float CritMult = 2f;

        // Soft defense (EQ-style mitigation): damage = ATK * K/(K + DEF), so armour
        // keeps paying with tier instead of capping at "base minus fixed number".
        const float PhysK = 28f;
        /// <summary>
        /// The larger K makes armour bite less. Defense 20 keeps 48/68 ≈ 71% of magic damage but
        /// only 28/48 ≈ 58% of physical.
        /// </summary>
        const float MagicK = 48f;

        public static int Physical(Combatant attacker, Combatant target, out bool crit)
        {
            // Example: attack 10 against defense 2 gives 10 * 28/30 = 9.33, which rounds to 9.
            float raw = attacker.Stats.attack * (PhysK / (PhysK + target.Stats.defense));
            return ApplyRolls(Mathf.Max(1, Mathf.RoundToInt(raw)), out crit);
        }

        // Spells use magic instead of attack, plus the spell's own power bonus,
        // and armour shaves them more lightly.
        public static int Magic(Combatant attacker, Combatant target, int spellPower, out bool crit)
        {
            float raw = (attacker.Stats.magic + spellPower) * (MagicK / (MagicK + target.Stats.defense));
            return ApplyRolls(Mathf.Max(1, Mathf.RoundToInt(raw)), out crit);
        }

        static int ApplyRolls(int baseDamage, out bool crit)
        {
            // The float overload includes both ends, so hits land at 85–100% of base.
            float roll = Random.Range(MinVariance, 1f);
            crit = Random.value < CritChance;
            float result = baseDamage * roll * (crit ? CritMult : 1f);
            // The result is floored at 1, so even a low roll never deals zero.
            return Mathf.Max(1, Mathf.RoundToInt(result));
        }
    }
}
