/*
 * Runs screen-space weather for one biome. It picks a weather spell, either fixed or randomly by
 * biome, and rebuilds a particle array for that spell. Update moves and recycles the particles,
 * schedules lightning during rain, and spawns tumbleweeds in desert wind. DrawWeather paints the
 * particles and flashes with immediate-mode GUI and depends on the white texture Start creates.
 * Tumbleweeds are world-space sprite objects handed to WindDebris, which moves and destroys them.
 */
using System;
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// The weather. Drifts between spells — rain through the forest, wind and tumbleweeds
    /// in the desert, snow up north. Builds its own particles from solid textures, so there
    /// is nothing to import.
    /// </summary>
    public class WeatherController : MonoBehaviour
    {
        /// <summary>
        /// In AutoCycle a new spell is picked each time the spell timer runs out. In Fixed,
        /// fixedWeather is applied once at Start and Update never changes it.
        /// </summary>
        public enum Mode { AutoCycle, Fixed }

        [Header("Setup")]
        public Biome biome = Biome.Plains;
        public Mode mode = Mode.AutoCycle;
        public Weather fixedWeather = Weather.Clear;

        [Header("Auto-cycle (seconds per spell)")]
        public float minDuration = 25f;
        public float maxDuration = 70f;
        /// <summary>
        /// Scales only the particle count, clamped to 0–1.
        /// </summary>
        [Range(0f, 1f)] public float intensity = 1f;

        /// <summary>
        /// Position and velocity are in screen pixels and pixels per second, with y growing
        /// downward as in GUI coordinates. Phase offsets the snow sway per flake.
        /// </summary>
        struct P { public float x, y, vx, vy, sz, phase; }

        Weather _current;
        /// <summary>
        /// _nextStrike at -1 means no strike is scheduled. _strikeAt at -999 puts the flash age far
        /// outside its 0.42-second window. _nextTumble starting at 0 makes the first desert wind
        /// frame spawn a tumbleweed.
        /// </summary>
        float _changeAt, _nextStrike = -1f, _strikeAt = -999f, _nextTumble;
        P[] _parts;
        Texture2D _white, _tumble;

        void Start()
        {
            // DrawWeather uses _white for every quad, so it must exist before any drawing.
            _white = Solid(Color.white);
            SetWeather(mode == Mode.Fixed ? fixedWeather : PickForBiome());
        }

        public void SetWeather(Weather w)
        {
            _current = w;
            _changeAt = Time.time + UnityEngine.Random.Range(minDuration, maxDuration);
            // Clear gets 0 particles. At intensity 0.5, rain gets 320 × 0.5 = 160.
            int count = w == Weather.Rain ? 320 : w == Weather.Wind ? 110 : w == Weather.Snow ? 220 : 0;
            count = Mathf.RoundToInt(count * Mathf.Clamp01(intensity));
            _parts = new P[count];
            // Scattering the first set across the whole screen keeps a new spell from appearing as
            // one band at the top edge.
            for (int i = 0; i < count; i++) _parts[i] = NewParticle(true);
        }

        /// <summary>
        /// Moves the flash start to now without touching the schedule; the flash only shows while
        /// Rain is being drawn.
        /// </summary>
        public void TestStrike() { _strikeAt = Time.time; }

        void Update()
        {
            float dt = Time.deltaTime;
            if (mode == Mode.AutoCycle && Time.time >= _changeAt) SetWeather(PickForBiome());

            if (_current == Weather.Rain)
            {
                // The first rain frame schedules a strike 9 to 26 seconds out, and each strike
                // schedules the next.
                if (_nextStrike < 0f) _nextStrike = Time.time + UnityEngine.Random.Range(9f, 26f);
                if (Time.time >= _nextStrike)
                { _strikeAt = Time.time; _nextStrike = Time.time + UnityEngine.Random.Range(9f, 26f); }
            }
            else _nextStrike = -1f;

            if (_parts != null)
            {
                // The screen size is read every frame, so resizing changes the recycle bounds
                // right away.
                int W = Screen.width, H = Screen.height;
                for (int i = 0; i < _parts.Length; i++)
                {
                    P q = _parts[i];
                    q.x += q.vx * dt; q.y += q.vy * dt;
                    // Snowflakes sway sideways along a sine wave of 22 px/s, offset by each
                    // flake's phase.
                    if (_current == Weather.Snow) q.x += Mathf.Sin(Time.time * 1.5f + q.phase) * 22f * dt;
                    // Only the bottom and side margins are checked. Rain drifts left and leaves by
                    // the left side or the bottom, wind leaves by the right, and snow falls out of
                    // the bottom.
                    if (q.y > H + 24 || q.x < -70f || q.x > W + 70)
                        q = NewParticle(false);
                    _parts[i] = q;
                }
            }

            // The countdown only runs during desert wind; at other times it is held where it is.
            if (_current == Weather.Wind && biome == Biome.Desert && (_nextTumble -= dt) <= 0f)
            { SpawnTumbleweed(); _nextTumble = UnityEngine.Random.Range(1.6f, 4.5f); }
        }

        Weather PickForBiome()
        {
            // Desert: 55% wind, otherwise clear. Snow: 25% clear, 60% snow, 15% wind. Forest: 40%
            // clear, 45% rain, 15% wind. Every other biome: 50% clear, 35% rain, 15% wind.
            float r = UnityEngine.Random.value;
            switch (biome)
            {
                case Biome.Desert: return r < 0.55f ? Weather.Wind : Weather.Clear;
                case Biome.Snow:   return r < 0.25f ? Weather.Clear : r < 0.85f ? Weather.Snow : Weather.Wind;
                case Biome.Forest: return r < 0.4f ? Weather.Clear : r < 0.85f ? Weather.Rain : Weather.Wind;
                default:           return r < 0.5f ? Weather.Clear : r < 0.85f ? Weather.Rain : Weather.Wind;
            }
        }

        P NewParticle(bool anywhere)
        {
            int W = Screen.width, H = Screen.height;
            P q = new P();
            switch (_current)
            {
                case Weather.Rain:
                    // With int arguments Random.Range excludes the upper bound.
                    q.x = UnityEngine.Random.Range(-50, W + 50);
                    q.y = anywhere ? UnityEngine.Random.Range(0, H) : -20f;
                    // Every drop shares one fixed slanted velocity; only the streak length varies.
                    q.vx = -130f; q.vy = 1500f; q.sz = UnityEngine.Random.Range(9f, 17f);
                    break;
                case Weather.Snow:
                    q.x = UnityEngine.Random.Range(0, W);
                    q.y = anywhere ? UnityEngine.Random.Range(0, H) : -10f;
                    q.vy = UnityEngine.Random.Range(55f, 120f);
                    q.sz = UnityEngine.Random.Range(2.5f, 5.5f);
                    q.phase = UnityEngine.Random.Range(0f, 6.28f);
                    break;
                case Weather.Wind:
                    // Respawned gusts enter just left of the screen and blow rightward.
                    q.x = anywhere ? UnityEngine.Random.Range(0, W) : -40f;
                    q.y = UnityEngine.Random.Range(0, H);
                    q.vx = UnityEngine.Random.Range(520f, 950f);
                    q.vy = UnityEngine.Random.Range(-30f, 30f);
                    q.sz = UnityEngine.Random.Range(10f, 24f);
                    break;
            }
            return q;
        }

        /// <summary>Draws the current weather over the screen; call from an OnGUI pass.</summary>
        public void DrawWeather()
        {
            // Returns before GUI.color is saved or changed.
            if (_current == Weather.Clear || _parts == null) return;
            Color prev = GUI.color;
            if (_current == Weather.Rain)
            {
                // A faint dark-blue wash dims the whole screen under the rain.
                GUI.color = new Color(0.10f, 0.13f, 0.22f, 0.12f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
                GUI.color = new Color(0.62f, 0.72f, 0.92f, 0.45f);
                foreach (var q in _parts) GUI.DrawTexture(new Rect(q.x, q.y, 1.6f, q.sz), _white);

                // lightning: a hard white flash, a dim gap, a second flash, then a fade
                float age = Time.time - _strikeAt;
                if (age >= 0f && age < 0.42f)
                {
                    // Flash timeline: alpha 0.55 until 0.07 s, 0.12 until 0.13 s, 0.45 until 0.2
                    // s, then a fade from 0.35 to 0 over 0.22 s. At age 0.31 the alpha is 0.175.
                    float a = age < 0.07f ? 0.55f : age < 0.13f ? 0.12f : age < 0.2f ? 0.45f : Mathf.Lerp(0.35f, 0f, (age - 0.2f) / 0.22f);
                    GUI.color = new Color(0.92f, 0.95f, 1f, a);
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
                }
            }
            else if (_current == Weather.Snow)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.85f);
                foreach (var q in _parts) GUI.DrawTexture(new Rect(q.x, q.y, q.sz, q.sz), _white);
            }
            else if (_current == Weather.Wind) // streaks of dust, snow or leaves
            {
                // Dust for desert, white for snow, and green leaves for every other biome.
                GUI.color = biome == Biome.Desert ? new Color(0.85f, 0.72f, 0.45f, 0.4f)
                          : biome == Biome.Snow   ? new Color(1f, 1f, 1f, 0.4f)
                          :                          new Color(0.45f, 0.65f, 0.3f, 0.4f);
                foreach (var q in _parts) GUI.DrawTexture(new Rect(q.x, q.y, q.sz, 2f), _white);
            }
            // Restores the caller's tint so later OnGUI drawing is unaffected.
            GUI.color = prev;
        }

        // ---------------- tumbleweed ----------------

        void SpawnTumbleweed()
        {
            var cam = Camera.main;
            // View extents come from orthographicSize, so spawning is skipped without a main
            // orthographic camera.
            if (cam == null || !cam.orthographic) return;
            // Built once and reused for every tumbleweed.
            if (_tumble == null) _tumble = BuildTumbleweed();

            float halfH = cam.orthographicSize;
            float halfW = halfH * cam.aspect;
            Vector3 c = cam.transform.position;
            bool fromLeft = UnityEngine.Random.value < 0.5f;
            // Starts one world unit beyond the left or right edge of the view.
            float x = c.x + (fromLeft ? -halfW - 1f : halfW + 1f);
            // Spawns between 0.4 units above the bottom of the view and 1.4 half-heights above it,
            // the lower 70% of the view.
            float y = c.y - halfH + UnityEngine.Random.Range(0.4f, halfH * 1.4f);

            var go = new GameObject("Tumbleweed");
            go.transform.position = new Vector3(x, y, 0f);
            var sr = go.AddComponent<SpriteRenderer>();
            // At 24 pixels per unit, the 24-pixel texture is one world unit across.
            sr.sprite = Sprite.Create(_tumble, new Rect(0, 0, _tumble.width, _tumble.height), new Vector2(0.5f, 0.5f), 24f);
            sr.sortingOrder = 9000;
            var deb = go.AddComponent<WindDebris>();
            deb.velocityX = (fromLeft ? 1f : -1f) * UnityEngine.Random.Range(3.5f, 6.5f);
            // Covers the full view width plus 4 units at the tumbleweed's speed, plus a second.
            // With halfW 8 and speed 5 that is (16 + 4) / 5 + 1 = 5 s.
            deb.lifetime = ((halfW * 2f) + 4f) / Mathf.Abs(deb.velocityX) + 1f;
        }

        static Texture2D BuildTumbleweed()
        {
            // a wind-bent ball of twigs: a ring with straw sticking off it
            int s = 24;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new Color32[s * s];
            var tan = new Color32(150, 110, 60, 255);
            var dark = new Color32(110, 78, 40, 255);
            float cx = (s - 1) / 2f, cy = (s - 1) / 2f, R = 10.5f, r = 4f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x - cx, dy = y - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = Mathf.Atan2(dy, dx);
                    // The ring is an annulus between radii 4 and 10.5 with nine gaps where
                    // sin(9·angle) drops to -0.2 or below. Twigs are twelve narrow spokes where
                    // |sin(6·angle)| exceeds 0.78. The ring is tested first, so tan covers dark
                    // where they overlap, and everything else is transparent.
                    bool ring = d > r && d < R && Mathf.Sin(ang * 9f) > -0.2f;   // the bowl of it
                    bool twig = d < R && Mathf.Abs(Mathf.Sin(ang * 6f)) > 0.78f;  // bristling out
                    // Row-major index, the layout SetPixels32 expects, with row 0 at the bottom.
                    px[y * s + x] = ring ? tan : twig ? dark : new Color32(0, 0, 0, 0);
                }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A 1×1 texture that DrawTexture stretches across any rectangle and GUI.color tints.
        /// </summary>
        static Texture2D Solid(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }
    }
}
