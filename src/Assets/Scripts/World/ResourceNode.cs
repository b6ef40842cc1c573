using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// A gatherable resource node dropped on the overworld (iron ore, herb, wood...).
    /// Standing within <see cref="radius"/> lets the hero mine it (prompt in Overworld);
    /// it yields <c>min..max</c> of the named material, can be depleted to a fixed number of
    /// charges, and can respawn. Drives the crafting supply economy.
    /// </summary>
    public class ResourceNode : MonoBehaviour
    {
        [Tooltip("Material this node yields (must match a recipe's input, e.g. 'Iron Ore' or 'Sunleaf').")]
        public string resourceName = "Iron Ore";
        [Tooltip("Action word shown in the prompt: 'Mine' for ore, 'Gather' for herbs, 'Chop' for wood, etc.")]
        public string verb = "Mine";
        [Tooltip("Material gained per mine (random between min and max)."), Min(1)]
        public int minYield = 1;
        [Min(1)] public int maxYield = 2;
        [Tooltip("How close the hero must stand to mine it (world units).")]
        public float radius = 1.0f;
        [Tooltip("Times it can be mined before depleting (0 = unlimited)."), Min(0)]
        public int charges = 3;
        [Tooltip("Seconds to respawn after it is mined out (0 = never respawns).")]
        public float respawnSeconds = 20f;
        [Tooltip("Hero level required to mine this node (0 = none). Higher-tier ores sit behind higher requirements — and are usually guarded by tougher enemies."), Min(0f)]
        public int requiredLevel = 0;

        /// <summary>
        /// This is runtime-only state, not saved with the scene.
        /// </summary>
        [System.NonSerialized] public int remaining;
        [System.NonSerialized] public float respawnAt;

        /// <summary>
        /// Charges refill every time the component is enabled.
        /// </summary>
        void OnEnable() => remaining = charges;

        /// <summary>
        /// A charges value of 0 or below means unlimited, and then Depleted is never true.
        /// </summary>
        public bool Unlimited => charges <= 0;
        public bool Depleted => !Unlimited && remaining <= 0;

        void OnDrawGizmos()
        {
            // The gizmo turns grey only while playing and mined out. In the editor it always shows
            // the normal colour.
            Gizmos.color = Application.isPlaying && Depleted ? new Color(0.4f, 0.4f, 0.4f, 0.6f) : new Color(0.75f, 0.62f, 0.3f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
