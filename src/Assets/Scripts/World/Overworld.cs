using UnityEngine;
using UnityEngine.InputSystem;
using Tm = UnityEngine.Tilemaps;

namespace QuataZo.World
{
    /// <summary>
    /// Free real-time movement over the world map. WASD / arrow keys move the
    /// player at constant speed, and the camera follows them. Every tile of travel
    /// rolls a random encounter, which the host turns into combat.
    /// </summary>
    public class Overworld : MonoBehaviour
    {
        [Tooltip("World units per second.")]
        public float moveSpeed = 4f;
        [Tooltip("Distance that counts as one 'tile' for encounter rolls.")]
        public float tileSize = 1f;
        [Tooltip("Chance (0..1) of an ambush per tile walked.")]
        public float encounterChancePerTile = 0.08f;

        [Tooltip("Player's own collision radius (world units).")]
        public float playerRadius = 0.3f;
        [Tooltip("Half-size of the walkable world; the player can't go past this.")]
        public float worldBound = 34f;

        /// <summary>
        /// When set, walkers keep sorting order 0 instead of being sorted by y.
        /// </summary>
        public static bool CustomAxisSort;

        private System.Action _onEncounter;
        private Transform _player;
        private SpriteRenderer _playerSr;
        private IWalkAnimator _animator;
        private float _distanceAccum;
        private System.Collections.Generic.List<Vector3> _obstacles; // x,y + radius

        // World map tilemaps: ground cells are walkable, cells on the solid layer block.
        private Tm.Tilemap _ground, _solid;
        /// <summary>
        /// Cleared when the tilemaps change, so FollowCamera recomputes the map rect on its next
        /// call.
        /// </summary>
        private bool _boundsValid;
        private Vector3 _wMin, _wMax;

        public void SetTilemaps(Tm.Tilemap ground, Tm.Tilemap solid)
        {
            _ground = ground;
            _solid = solid;
            _boundsValid = false;
        }

        public void Init(Transform player, IWalkAnimator animator, System.Action onEncounter)
        {
            _player = player;
            _animator = animator;
            _onEncounter = onEncounter;
        }

        public void SetObstacles(System.Collections.Generic.List<Vector3> obstacles)
        {
            _obstacles = obstacles;
        }

        private void Update()
        {
            if (_player == null) return;

            // Y-sorted order, so walkers lower on the screen draw in front.
            if (_playerSr == null) _playerSr = _player.GetComponentInChildren<SpriteRenderer>();
            if (_playerSr != null)
                _playerSr.sortingOrder = CustomAxisSort ? 0 : Mathf.RoundToInt(-_player.position.y * 100f);
            Vector2 move = ReadMovement();

            if (_animator != null)
                _animator.SetMove(move);

            if (move == Vector2.zero) { FollowCamera(); return; }

            var kb = Keyboard.current;
            bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            // Shift inverts the always-run setting. Running multiplies speed by 1.55: 4 becomes
            // 6.2 units per second.
            float speed = moveSpeed * ((AlwaysRun ? !shift : shift) ? 1.55f : 1f);

            // Normalizing keeps diagonal input (1,1) from moving faster than a single axis.
            Vector2 delta = move.normalized * speed * Time.deltaTime;
            Vector2 from = _player.position;

            // Sweep axis by axis so the player slides along walls instead of sticking.
            Vector2 next = from;
            var tryX = new Vector2(from.x + delta.x, from.y);
            if (!Blocked(tryX)) next.x = tryX.x;
            // The Y test starts from the X already accepted, so a blocked X does not also cancel
            // Y.
            var tryY = new Vector2(next.x, next.y + delta.y);
            if (!Blocked(tryY)) next.y = tryY.y;

            // The bound clamp runs after the collision checks and is not re-tested against them.
            next.x = Mathf.Clamp(next.x, -worldBound, worldBound);
            next.y = Mathf.Clamp(next.y, -worldBound, worldBound);
            _player.position = next;
            FollowCamera();

            // Counts the distance actually moved, so pushing into a wall rolls no encounters.
            _distanceAccum += (next - from).magnitude;
            // A long frame can cross several tiles, and each one gets its own roll.
            while (_distanceAccum >= tileSize)
            {
                _distanceAccum -= tileSize;
                if (Random.value < encounterChancePerTile)
                {
                    // Leftover distance is dropped, so travel after a fight starts from zero.
                    _distanceAccum = 0f;
                    _onEncounter?.Invoke();
                    return;
                }
            }
        }

        /// <summary>Persistent always-run setting; holding Shift inverts it.</summary>
        public static bool AlwaysRun
        {
            // Stored as 0/1 in PlayerPrefs. Any value other than 1 reads as off.
            get { return PlayerPrefs.GetInt("always_run", 0) == 1; }
            set { PlayerPrefs.SetInt("always_run", value ? 1 : 0); }
        }

        /// <summary>
        /// On the world map: walkable == has ground, minus solid cells.
        /// Off-map is blocked too. Static obstacles come through as circles.
        /// </summary>
        private bool Blocked(Vector2 p)
        {
            if (_ground != null)
            {
                var cell = _ground.WorldToCell(new Vector3(p.x, p.y, 0f));
                // Any point over a cell with no ground tile is blocked, so the painted map edge
                // acts as a wall.
                if (!_ground.HasTile(cell)) return true;
                if (_solid != null && _solid.HasTile(_solid.WorldToCell(new Vector3(p.x, p.y, 0f)))) return true;
            }

            if (_obstacles == null) return false;
            for (int i = 0; i < _obstacles.Count; i++)
            {
                var o = _obstacles[i];
                // z holds the obstacle radius. Overlap is tested with squared distances against
                // the summed radii, and exact contact does not block.
                float r = o.z + playerRadius;
                float dx = p.x - o.x;
                float dy = p.y - o.y;
                if (dx * dx + dy * dy < r * r) return true;
            }
            return false;
        }

        private void FollowCamera()
        {
            var cam = Camera.main;
            if (cam == null) return;
            float cx = _player.position.x, cy = _player.position.y;
            if (_ground != null && cam.orthographic)
            {
                // Clamp the follow to the map rect so the view never shows past the map edges.
                if (!_boundsValid)
                {
                    // CompressBounds trims cellBounds to painted cells. The exclusive max cell
                    // maps to the far corner of the map.
                    _ground.CompressBounds();
                    _wMin = _ground.CellToWorld(_ground.cellBounds.min);
                    _wMax = _ground.CellToWorld(_ground.cellBounds.max);
                    _boundsValid = true;
                }
                // Half the view width is orthographicSize * aspect: size 5 at 16:9 gives about
                // 8.89 units.
                float half = cam.orthographicSize, hw = half * cam.aspect;
                float lo = _wMin.x + hw, hi = _wMax.x - hw, lb = _wMin.y + half, ub = _wMax.y - half;
                // Region narrower than the view: center it instead of clamping.
                cx = lo <= hi ? Mathf.Clamp(cx, lo, hi) : (_wMin.x + _wMax.x) * 0.5f;
                cy = lb <= ub ? Mathf.Clamp(cy, lb, ub) : (_wMin.y + _wMax.y) * 0.5f;
            }
            cam.transform.position = new Vector3(cx, cy, cam.transform.position.z);
        }

        private static Vector2 ReadMovement()
        {
            // Arrow keys and WASD both move the player.
            var kb = Keyboard.current;
            if (kb == null) return Vector2.zero;

            float x = 0f, y = 0f;
            // Opposite keys held together cancel to 0 on that axis.
            if (kb.aKey.isPressed || kb.leftArrowKey.isPressed)  x -= 1f;
            if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) x += 1f;
            if (kb.wKey.isPressed || kb.upArrowKey.isPressed)    y += 1f;
            if (kb.sKey.isPressed || kb.downArrowKey.isPressed)  y -= 1f;
            return new Vector2(x, y);
        }
    }
}
