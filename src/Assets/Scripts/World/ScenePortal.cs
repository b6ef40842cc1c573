using UnityEngine;

namespace QuataZo.World
{
    /// <summary>Scene exits/entrances — walk into it to load another mapped area at a named spawn point.</summary>
    public class ScenePortal : MonoBehaviour
    {
        /// <summary>
        /// Scene and spawn are matched by plain name. Renaming either end breaks the link without
        /// any error here.
        /// </summary>
        [Tooltip("Scene to load when the hero steps here (must be in Build Settings).")]
        public string TargetScene;
        [Tooltip("Id of the SpawnPoint in the target scene to place the hero at.")]
        public string TargetSpawnId;
        [Tooltip("How close (world units) the hero must get to trigger the load.")]
        public float Radius = 0.6f;

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.6f);
            // This draws the trigger area at Radius for laying out maps.
            Gizmos.DrawWireSphere(transform.position, Radius);
        }
    }
}
