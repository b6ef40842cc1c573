/*
 * Makes a sprite throb by scaling its starting alpha with a sine wave every frame.
 */
using UnityEngine;

namespace QuataZo.World
{
    // Used by gatekeepers' barrier markers: alpha-pulses its SpriteRenderer.
    [RequireComponent(typeof(SpriteRenderer))]
    public class GatePulse : MonoBehaviour
    {
        SpriteRenderer _sr;
        float _baseA;
        void Start()
        {
            _sr = GetComponent<SpriteRenderer>();
            _baseA = _sr.color.a;
        }
        void Update()
        {
            if (_sr == null) return;
            var c = _sr.color;
            // Alpha swings between 40% and 100% of the starting value, with one cycle about every
            // 2.1 seconds.
            c.a = _baseA * (0.7f + 0.3f * Mathf.Sin(Time.time * 3f));
            _sr.color = c;
        }
    }
}
