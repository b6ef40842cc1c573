using System;
using QuataZo.Combat;
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// Field enemy that roams near its home spot. On contact, <see cref="CreateCombatant"/>
    /// builds its combatant fresh; the host supplies that closure.
    /// </summary>
    public class OverworldEnemy : MonoBehaviour
    {
        /// <summary>
        /// Called by the host at contact time, so each fight gets a new combatant.
        /// </summary>
        public Func<Combatant> CreateCombatant;
        public EnemyKind Kind;
        public int DisplayLevel;
        public bool BossLike;
        public string BadgeText;
        public float wanderRadius = 3.5f;
        public float speed = 1.6f;          // a tad slower than the player
        public float triggerDistance = 0.85f;

        // Host-provided safety + progression gating:
        public Func<Vector2, bool> IsWalkable; // wander can't leave the map
        public string GateId;           // progression gate guarding this wing...
        public int RecommendedLevel;    // ...and the party level it expects
        public RectInt GateCells;       // the grid doorway it bars
        public GameObject GateBarrier;  // object blocking the doorway

        private Vector2 _home, _target;
        private Transform _player;
        private SpriteRenderer _sr;
        private Action<OverworldEnemy> _onContact;
        private float _repathTimer;
        private float _graceUntil;
        private Vector3 _baseScale;
        private Sprite[] _frames;
        private float _fps;

        public void Init(Vector2 home, Sprite sprite, Transform player, Action<OverworldEnemy> onContact)
        {
            _home = home; _target = home; _player = player; _onContact = onContact;
            transform.position = home;
            _sr = GetComponent<SpriteRenderer>();
            _sr.sprite = sprite;
            // The idle pulse scales relative to this captured scale, not the current one.
            _baseScale = transform.localScale;
        }

        /// <summary>Optional frame-cycling walk animation; otherwise the idle pulse.</summary>
        public void SetAnimation(Sprite[] frames, float fps) { _frames = frames; _fps = fps; }

        /// <summary>Pause contact triggering for a while.</summary>
        public void SetGrace(float seconds) { _graceUntil = Time.time + seconds; }

        /// <summary>Jump back to the home spot.</summary>
        public void ResetToHome()
        {
            transform.position = _home;
            _target = _home;
        }

        private void Update()
        {
            if (_player == null) return;

            _repathTimer -= Time.deltaTime;
            Vector2 pos = transform.position;
            // Retargets when the timer runs out or when within 0.2 units of the target (0.04
            // squared).
            if (_repathTimer <= 0f || (pos - _target).sqrMagnitude < 0.04f)
            {
                // Pick a walkable target near home; give up after a few tries.
                for (int tries = 0; tries < 6; tries++)
                {
                    Vector2 cand = _home + UnityEngine.Random.insideUnitCircle * wanderRadius;
                    _target = cand;
                    if (IsWalkable == null || IsWalkable(cand)) break;
                }
                _repathTimer = UnityEngine.Random.Range(1.5f, 3.5f);
            }

            Vector2 prev = pos;
            Vector2 next = Vector2.MoveTowards(pos, _target, speed * Time.deltaTime);
            // Only the end point of this frame's step is tested. A blocked step triggers a new
            // target next frame.
            if (IsWalkable == null || IsWalkable(next))
            {
                pos = next;
                transform.position = pos;
            }
            else
            {
                _repathTimer = 0f; // blocked: pick a fresh target next frame
            }

            if (_frames != null && _frames.Length > 0)
            {
                // Frame index from elapsed time: at 8 fps and 2.3 s, frame 18 modulo the frame
                // count.
                _sr.sprite = _frames[Mathf.FloorToInt(Time.time * _fps) % _frames.Length];
            }
            else
            {
                // Facing changes only when x actually moved, so a stationary enemy keeps its last
                // direction.
                if (!Mathf.Approximately(pos.x, prev.x)) _sr.flipX = pos.x < prev.x;
                // Vertical stretch of 0 to 6%, repeating every π/8 s (about 0.39 s).
                float pulse = Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.06f;
                transform.localScale = new Vector3(_baseScale.x, _baseScale.y * (1f + pulse), _baseScale.z);
            }

            // Same y-sort rule as the player in Overworld, so enemies and the player layer
            // consistently.
            _sr.sortingOrder = Overworld.CustomAxisSort ? 0 : Mathf.RoundToInt(-pos.y * 100f);

            if (Time.time < _graceUntil) return;
            // Fires every frame while the player stays in range, unless a grace period is running.
            if (((Vector2)_player.position - pos).sqrMagnitude < triggerDistance * triggerDistance)
                _onContact?.Invoke(this);
        }
    }
}
