using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// A bit of debris blown along by the wind, such as a tumbleweed. Moves on a straight
    /// drift with a little bob, tumbles, and removes itself once its lifetime runs out.
    /// </summary>
    public class WindDebris : MonoBehaviour
    {
        public float velocityX = 4f;
        public float bob = 0.15f;
        public float lifetime = 9f;

        /// <summary>
        /// Bobbing is around the height at Start, so y changes made after Start are overwritten
        /// each frame.
        /// </summary>
        float _t, _baseY;
        void Start() { _baseY = transform.position.y; }
        void Update()
        {
            _t += Time.deltaTime;
            var p = transform.position;
            p.x += velocityX * Time.deltaTime;
            p.y = _baseY + Mathf.Sin(_t * 6f) * bob;
            transform.position = p;
            // The spin rate follows velocityX, so debris moving right turns clockwise and faster
            // debris spins faster.
            transform.Rotate(0f, 0f, -velocityX * 80f * Time.deltaTime);   // it tumbles in the wind
            // Lifetime counts down in place, so set it before the first Update.
            if ((lifetime -= Time.deltaTime) <= 0f) Destroy(gameObject);
        }
    }
}
