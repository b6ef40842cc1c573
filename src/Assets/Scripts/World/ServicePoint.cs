using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// Unity stores enum fields by number. Inserting or reordering members changes the kind of
    /// every saved ServicePoint.
    /// </summary>
    public enum ServiceKind { Shop, Inn, Blacksmith, Weaponsmith, Armoursmith, Outfitter, Alchemist, Mystic, Steward, Market, JobBoard, QuestBoard, QuestGiver, Rift, Trainer }

    /// <summary>
    /// A service in the world — a Shop (buy potions with gold) or an Inn (pay to rest to
    /// full HP/MP). Standing in radius shows "[V] Buy" / "[V] Rest"; the overworld opens the
    /// matching modal.
    /// </summary>
    public class ServicePoint : MonoBehaviour
    {
        [Tooltip("Shop (buy potions) or Inn (rest to full HP/MP).")]
        public ServiceKind kind;
        [Tooltip("How close the hero must stand to use it (world units).")]
        public float radius = 1.2f;

        void OnDrawGizmos()
        {
            // Only Shop draws gold. Every other kind draws the same blue.
            Gizmos.color = kind == ServiceKind.Shop ? new Color(1f, 0.85f, 0.2f, 0.9f) : new Color(0.4f, 0.7f, 1f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
