/*
 * Holds the editor-set setup for one enemy spawn point: its kind, tier, optional gatekeeper
 * barrier, level override, wander range and trigger distance. Within this class, only the kind and
 * the wander radius are read, to draw the spawn in the Scene view. KindColor picks a hue for the
 * kind, and OnDrawGizmos draws a small marker plus a faint circle for the wander area.
 */
using UnityEngine;

namespace QuataZo.World
{
    // A fixed enemy spawn placed on a scene. Optionally a gatekeeper (boss with a non-empty
    // gateId + a barrier cell region) that seals an area until it is beaten.
    public class EnemySpawn : MonoBehaviour
    {
        [Tooltip("Which enemy spawns here.")]
        public EnemyKind kind;
        [Tooltip("Mark as a boss: extra-tough, named, bigger, and drops a guaranteed rare reward.")]
        public bool boss;
        [Tooltip("Difficulty tier: 1 = normal, 2 = Elite (~1.6x stats/rewards), 3 = Champion (~2.2x). " +
            "Use tougher tiers to guard high-level resource nodes / later areas.")]
        [Min(1)] public int tier = 1;

        [Header("Gatekeeper (optional)")]
        [Tooltip("Non-empty turns this boss into a GATEKEEPER that seals an area. Beating it opens " +
            "the barrier permanently (saved). Must be unique across all scenes.")]
        public string gateId = "";
        [Tooltip("Recommended hero level — shown as a warning at the barrier so the player knows to grind.")]
        public int recommendedLevel;
        [Tooltip("Optional override name for the gatekeeper (else it uses the boss name).")]
        public string bossName = "";
        [Tooltip("Force this enemy's level (0 = use the kind's default). Higher level = tougher " +
            "stats AND better loot tier — use for endgame-zone packs past a gatekeeper.")]
        [Min(0)] public int levelOverride;
        [Tooltip("Barrier region on the Solid tilemap, in CELL coords, that blocks passage while " +
            "locked (bottom-left cell + size). Leave size 0 for a guard with no physical wall.")]
        public int gateCellX, gateCellY, gateCellW, gateCellH;

        [Tooltip("How far it wanders from this spot (world units).")]
        public float wanderRadius = 2.5f;
        [Tooltip("How close the hero must get to start the fight (world units).")]
        public float triggerDistance = 0.85f;

        /// <summary>
        /// Used only for editor gizmos. Each listed kind gets a fixed hue, and any kind not listed
        /// falls to the default green.
        /// </summary>
        Color KindColor()
        {
            switch (kind)
            {
                case EnemyKind.Skeleton: return new Color(0.85f, 0.85f, 0.9f);
                case EnemyKind.Orc:      return new Color(0.4f, 0.8f, 0.3f);
                case EnemyKind.Troll:    return new Color(0.5f, 0.4f, 0.7f);
                case EnemyKind.Dragon:   return new Color(1f, 0.3f, 0.2f);
                case EnemyKind.Rat:      return new Color(0.55f, 0.5f, 0.4f);
                case EnemyKind.Bat:      return new Color(0.6f, 0.3f, 0.8f);
                case EnemyKind.Myconid:  return new Color(0.9f, 0.45f, 0.3f);
                case EnemyKind.Wolf:     return new Color(0.45f, 0.35f, 0.3f);
                case EnemyKind.Spider:   return new Color(0.25f, 0.25f, 0.3f);
                case EnemyKind.Bear:     return new Color(0.55f, 0.35f, 0.12f);
                default:                 return new Color(0.6f, 1f, 0.3f);
            }
        }

        void OnDrawGizmos()
        {
            var c = KindColor();
            Gizmos.color = c;
            Gizmos.DrawWireSphere(transform.position, 0.3f);
            // Uses the same hue at 30% alpha, so the wide wander circle stays faint next to the
            // 0.3-unit spawn marker.
            Gizmos.color = new Color(c.r, c.g, c.b, 0.3f);
            Gizmos.DrawWireSphere(transform.position, wanderRadius);
        }
    }
}
