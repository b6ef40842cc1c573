using UnityEngine;

namespace QuataZo.World
{
    /// <summary>Where the hero appears when arriving in a scene — by portal Id.</summary>
    public class SpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Ids are matched as plain strings. "Default" is what a portal must name to reach an
        /// unchanged point.
        /// </summary>
        [Tooltip("Matches a portal's Target Spawn Id. The hero arrives here.")]
        public string Id = "Default";

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 1f, 0.4f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.35f);
            // The line marks the standing spot, from 0.35 below to 0.6 above.
            Gizmos.DrawLine(transform.position + Vector3.down * 0.35f, transform.position + Vector3.up * 0.6f);
        }
    }
}
