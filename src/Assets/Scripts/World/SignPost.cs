using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// A world sign / NPC dialogue point. Blank <see cref="speaker"/> = a plain sign
    /// ("[V] Read"); set = an NPC with a speaker name ("[V] Talk"). The overworld shows the
    /// prompt and the modal displays <see cref="text"/>. Gives the player direction instead of
    /// mystery walls.
    /// </summary>
    public class SignPost : MonoBehaviour
    {
        [TextArea(2, 5), Tooltip("What the sign reads / the person says.")]
        public string text = "Beware the dark forest to the east.";
        /// <summary>
        /// An empty speaker, the default, makes this a sign. Filling it in turns it into an NPC.
        /// </summary>
        [Tooltip("Optional speaker name. Blank = a sign (Read); set = an NPC (Talk).")]
        public string speaker = "";
        [Tooltip("How close the hero must stand to read/talk (world units).")]
        public float radius = 1.0f;

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.95f, 0.9f, 0.45f, 0.9f);
            // The gizmo matches the interaction radius.
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
