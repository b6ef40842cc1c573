/*
 * Moves this sprite toward Target, stopping followDistance short, and jumps it straight to that
 * spot when the gap tops 12 units. While it walks it cycles its frames; at rest it shows frame 0.
 * It also flips to face its horizontal motion and sets a sorting order. Init must run first: it
 * adds the SpriteRenderer, and Update does nothing until it exists.
 */
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>A pet that trails its owner, cycling its animation frames while it moves.</summary>
    public class PetFollower : MonoBehaviour
    {
        public Transform Target;
        public float followDistance = 0.9f;
        public float speed = 3.4f;
        Sprite[] _frames;
        SpriteRenderer _sr;
        float _fps = 6f;
        Vector3 _lastPos;
        bool _moving;

        public void Init(Transform target, Sprite[] frames, float fps, float scale)
        {
            // A zero or negative fps falls back to 6, so the frame index below keeps advancing.
            Target = target; _frames = frames; _fps = fps > 0 ? fps : 6f;
            _sr = gameObject.AddComponent<SpriteRenderer>();
            if (_frames != null && _frames.Length > 0) _sr.sprite = _frames[0];
            transform.localScale = Vector3.one * scale;
            _lastPos = transform.position;
        }

        void Update()
        {
            if (Target == null || _sr == null) return;
            Vector3 pos = transform.position;
            Vector3 to = Target.position - pos;
            // If the target is 20 units away, the pet lands 0.9 units short of it on the same
            // line. The gap is then recomputed so the moving check below measures from the new
            // spot.
            if (to.magnitude > 12f) { pos = Target.position - to.normalized * followDistance; transform.position = pos; to = Target.position - pos; }

            _moving = to.magnitude > followDistance;
            if (_moving)
            {
                Vector3 goal = Target.position - to.normalized * followDistance;
                // The step is capped at speed × deltaTime, about 0.054 units at 3.4 speed and 60
                // fps.
                pos = Vector3.MoveTowards(pos, goal, speed * Time.deltaTime);
                transform.position = pos;
            }
            if (_frames != null && _frames.Length > 0)
                _sr.sprite = _moving ? _frames[Mathf.FloorToInt(Time.time * _fps) % _frames.Length] : _frames[0];
            float dx = pos.x - _lastPos.x;
            // The 0.001 threshold keeps the last facing when the pet is still or moving almost
            // straight up or down.
            if (Mathf.Abs(dx) > 0.001f) _sr.flipX = dx < 0f;
            _lastPos = pos;
            // Sort like the player: opt-in axis-sort, else by Y.
            _sr.sortingOrder = Overworld.CustomAxisSort ? 0 : Mathf.RoundToInt(-pos.y * 100);
        }
    }
}
