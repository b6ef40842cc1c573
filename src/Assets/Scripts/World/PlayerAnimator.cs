/*
 * Picks the down, up or side sprite from whichever axis dominates the vector last passed to
 * SetMove. While moving, it bobs and squashes this transform; at rest it resets both. Setup must
 * run before Update, since it sets the renderer and records the base scale. The local position is
 * overwritten every frame, so any offset set elsewhere is lost.
 */
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>Walk animation: swaps the down/up/side sprite by direction and adds a bob and squash while moving.</summary>
    public class PlayerAnimator : MonoBehaviour, IWalkAnimator
    {
        SpriteRenderer _sr;
        Sprite _down, _up, _side;
        Vector2 _move;
        float _t;
        Vector3 _baseScale = Vector3.one;

        public void Setup(SpriteRenderer sr, Sprite down, Sprite up, Sprite side)
        {
            _sr = sr;
            _down = down; _up = up; _side = side;
            // The scale at Setup is the rest scale; squash multiplies its y and idling restores
            // it.
            _baseScale = transform.localScale;
            _sr.sprite = _down;
        }

        public void SetMove(Vector2 v) => _move = v;

        void Update()
        {
            // 0.01 squared magnitude means a move vector longer than 0.1.
            if (_move.sqrMagnitude > 0.01f)
            {
                // Ties go to the side sprite, so a diagonal (1, 1) shows side facing right.
                if (Mathf.Abs(_move.x) >= Mathf.Abs(_move.y))
                { _sr.sprite = _side; _sr.flipX = _move.x < 0; }
                else
                { _sr.sprite = _move.y > 0 ? _up : _down; _sr.flipX = false; }

                _t += Time.deltaTime * 10f;
                // abs(sin) repeats every π of _t, about 0.31 s at 10 per second, and rises up to
                // 0.10. The squash uses sin(2t), so it keeps that same period and varies by ±6%.
                float bob = Mathf.Abs(Mathf.Sin(_t)) * 0.10f;
                float squash = 1f + Mathf.Sin(_t * 2f) * 0.06f;
                transform.localPosition = new Vector3(0, bob, 0);
                transform.localScale = new Vector3(_baseScale.x, _baseScale.y * squash, _baseScale.z);
            }
            else
            {
                _t = 0f;
                transform.localPosition = Vector3.zero;
                transform.localScale = _baseScale;
            }
        }
    }
}
