using UnityEngine;

namespace QuataZo.World
{
    /// <summary>Drop a Stamp asset into the scene; its footprint is outlined in the editor.</summary>
    public class StampPlacer : MonoBehaviour
    {
        [Tooltip("The Stamp asset to drop here.")]
        public Stamp stamp;

        void OnDrawGizmos()
        {
            if (stamp == null) return;
            // This uses the same floored origin and minimum size as StampCapture, so outlines line
            // up.
            Vector3 origin = new Vector3(Mathf.Floor(transform.position.x), Mathf.Floor(transform.position.y), 0f);
            Vector3 s = new Vector3(Mathf.Max(1, stamp.size.x), Mathf.Max(1, stamp.size.y), 0f);
            Gizmos.color = new Color(0.4f, 1f, 0.4f, 0.9f);
            Gizmos.DrawWireCube(origin + s * 0.5f, s);
        }
    }
}
