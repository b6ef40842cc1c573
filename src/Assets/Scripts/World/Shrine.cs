using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// A shrine placed in a scene. The hero touches it with E for one random blessing
    /// (or curse) scaled by <see cref="depth"/>; once touched it stays, spent and dimmed.
    /// </summary>
    public class Shrine : MonoBehaviour
    {
        [Tooltip("How deep it lies: deeper shrines pay more gold and XP."), Min(1)]
        public int depth = 1;

        [System.NonSerialized] public bool used;

        /// <summary>Spends the shrine: no more prompts, and its stone goes grey.</summary>
        public void Consume()
        {
            used = true;
            var sr = GetComponent<SpriteRenderer>();
            if (sr != null) sr.color = new Color(0.45f, 0.45f, 0.5f, 1f);
        }
    }
}
