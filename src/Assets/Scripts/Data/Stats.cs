using System;

namespace QuataZo.Data
{
    /// <summary>A fighter's numbers. A value: copied into each Combatant and saved whole.</summary>
    [Serializable]
    public struct Stats
    {
        /// <summary>
        /// A struct, so assigning a Stats copies it; change a combatant's own field to affect that
        /// combatant.
        /// </summary>
        public int maxHP, maxMP;
        public int attack, defense;
        public int magic, speed;
    }
}
