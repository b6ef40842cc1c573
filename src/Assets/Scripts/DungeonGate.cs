using UnityEngine;

namespace QuataZo.World
{
    // A dungeon entrance on the world map, leading into one of the server's dungeons.
    public class DungeonGate : MonoBehaviour
    {
        /// <summary>
        /// This is a position in a list kept on the server, so reordering that list retargets every
        /// gate using it.
        /// </summary>
        [Tooltip("Which server dungeon this entrance leads into (index into dungeon.js DUNGEONS).")]
        public int dungeonIndex;
        [Tooltip("Name shown on the prompt (should match the server dungeon's name).")]
        public string displayName = "The Sunken Crypt";
        [Tooltip("How close the hero must stand to enter (world units).")]
        public float radius = 1.4f;

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.7f, 0.3f, 1f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
