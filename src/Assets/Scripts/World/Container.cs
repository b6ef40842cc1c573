using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// Loot placed in a scene: a gold pile is taken by walking over it; a crate, barrel or
    /// sarcophagus is broken open with E. What it holds scales with <see cref="depth"/>.
    /// </summary>
    public class Container : MonoBehaviour
    {
        public enum Kind { GoldPile, Crate, Barrel, Sarcophagus }

        [Tooltip("Gold pile = walk over it; the others open with E (a sarcophagus pays more).")]
        public Kind kind = Kind.Crate;
        [Tooltip("How deep it lies: deeper loot holds more gold."), Min(1)]
        public int depth = 1;
    }
}
