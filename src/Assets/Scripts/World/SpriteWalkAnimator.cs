/*
 * Plays four-direction walk cycles from frame arrays. Index 0 is the idle frame and 1 to 8 are the
 * walk cycle, so each array needs nine entries. Update picks the facing from the dominant axis of
 * the SetMove vector. Face snaps the facing without walking, and SwapFrames replaces the arrays
 * while keeping the facing. Setup must run before Update.
 */
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>LPC-style 4-dir walk animation from frame arrays.</summary>
    public class SpriteWalkAnimator : MonoBehaviour, IWalkAnimator
    {
        SpriteRenderer _sr;
        Sprite[] _up, _left, _down, _right;
        Sprite[] _cur;
        float _fps = 8f;
        float _t;
        Vector2 _move;

        public void Setup(SpriteRenderer sr, Sprite[] up, Sprite[] left, Sprite[] down, Sprite[] right, float fps = 8f)
        {
            _sr = sr; _up = up; _left = left; _down = down; _right = right; _fps = fps;
            _cur = down;
            _sr.sprite = down[0];
        }

        /// <summary>Swap the direction frame sets mid-life, keeping the current facing.</summary>
        public void SwapFrames(Sprite[] up, Sprite[] left, Sprite[] down, Sprite[] right)
        {
            int dir = 0; // 0 up,1 left,2 down,3 right
            // Facing is found by comparing array references. If no set matches, down is used; if
            // two sets share one array, the earlier test wins.
            if (_cur == _up) dir = 0; else if (_cur == _left) dir = 1; else if (_cur == _right) dir = 3; else dir = 2;
            _up = up; _left = left; _down = down; _right = right;
            _cur = dir == 0 ? up : dir == 1 ? left : dir == 3 ? right : down;
            // Shows frame 1 if currently walking, else the idle frame; Update then carries on the
            // cycle.
            if (_sr != null && _cur != null) _sr.sprite = _cur[_move.sqrMagnitude > 0.01f ? 1 : 0];
        }

        public void SetMove(Vector2 move)
        {
            _move = move;
        }

        void Update()
        {
            if (_move.sqrMagnitude > 0.01f)
            {
                if (Mathf.Abs(_move.x) >= Mathf.Abs(_move.y)) _cur = _move.x < 0 ? _left : _right;
                else _cur = _move.y > 0 ? _up : _down;
                _t += Time.deltaTime * _fps;
                // At 8 fps, _t = 10.5 gives floor 10 % 8 = 2, so frame 3 is shown.
                int frame = 1 + (Mathf.FloorToInt(_t) % 8); // frames[1..8]
                _sr.sprite = _cur[frame];
            }
            else
            {
                // Resetting _t makes the next walk start at frame 1.
                _t = 0;
                if (_cur != null) _sr.sprite = _cur[0]; // idle frame
            }
        }

        /// <summary>Snap the idle facing toward a direction (so an NPC faces the player).</summary>
        public void Face(Vector2 dir)
        {
            // A near-zero direction would pick no clear facing, so the current one is kept.
            if (dir.sqrMagnitude < 0.0001f) return;
            if (Mathf.Abs(dir.x) >= Mathf.Abs(dir.y)) _cur = dir.x < 0 ? _left : _right;
            else _cur = dir.y > 0 ? _up : _down;
            // Clearing the move keeps Update on the idle frame until SetMove is called again.
            _move = Vector2.zero;
            _t = 0f;
            if (_cur != null && _sr != null) _sr.sprite = _cur[0];
        }
    }
}
