using UnityEngine;

namespace QuataZo.World
{
    // A door/warp zone pointing at the SpawnPoint whose id == targetSpawnId (in the same scene).
    // Doors point at spawn ids instead of coordinates, so a shop's entrance position is one
    // source of truth (the SpawnPoint). Optional requiresGate ties a door to a gatekeeper victory.
    public class DoorWarp : MonoBehaviour
    {
        [Tooltip("Id of the SpawnPoint (in this same scene) to move the hero to.")]
        public string targetSpawnId;
        [Tooltip("Prompt shown when the hero is close, e.g. 'Enter the Smithy' or 'Leave'.")]
        public string prompt = "Enter";
        [Tooltip("How close the hero must get to use the door.")]
        public float radius = 0.9f;
        /// <summary>
        /// 0 means keep the default zoom. Any positive value overrides it only at the destination.
        /// </summary>
        [Tooltip("Camera orthographic size at the destination. 0 = default town zoom (Pixel Perfect). " +
            "Use a small value (~3.5) for tight interior rooms so you don't see the surrounding void.")]
        public float cameraSize = 0f;
        /// <summary>
        /// Empty means the door always works.
        /// </summary>
        [Tooltip("Optional: this door only works once the gatekeeper with this gate id is beaten " +
            "(saved in DefeatedGates). Locked doors show a hint instead — used for Diablo-style " +
            "depth shortcuts at dungeon entrances.")]
        public string requiresGate = "";

        /// <summary>
        /// Editor-only gizmo. The sphere shows the use radius, and the short upward line still
        /// marks the door when the radius is tiny.
        /// </summary>
        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.5f, 1f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, radius);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 0.5f);
        }
    }
}
