using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// One-time capture: build a structure by hand across the Ground / Overlay / Objects /
    /// Overhead / Solid tilemaps, then add this component and set its cell size; its footprint
    /// is sampled into a reusable <see cref="Stamp"/> asset.
    /// </summary>
    public class StampCapture : MonoBehaviour
    {
        [Tooltip("Footprint to capture, in tiles, from this object's cell up and to the right.")]
        public Vector2Int size = new Vector2Int(4, 5);
        [Tooltip("Name of the Stamp asset to create (in Assets/Stamps/).")]
        public string stampName = "House";
        [Tooltip("Also capture the Ground layer (grass/floor). Off = just the structure on Objects/Overhead/Solid.")]
        public bool includeGround = false;

        void OnDrawGizmos()
        {
            // The origin is floored to whole units, so the outline assumes one-unit cells.
            Vector3 origin = new Vector3(Mathf.Floor(transform.position.x), Mathf.Floor(transform.position.y), 0f);
            // Sizes below 1 are drawn as 1 so the footprint stays visible.
            Vector3 s = new Vector3(Mathf.Max(1, size.x), Mathf.Max(1, size.y), 0f);
            Gizmos.color = new Color(1f, 0.9f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(origin + s * 0.5f, s);
            // A faint fill (alpha 0.12) sits under the outline.
            Gizmos.color = new Color(1f, 0.9f, 0.2f, 0.12f);
            Gizmos.DrawCube(origin + s * 0.5f, s);
        }
    }
}
