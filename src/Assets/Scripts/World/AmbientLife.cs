using UnityEngine;
using UnityEngine.Tilemaps;

namespace QuataZo.World
{
    /// <summary>
    /// Atmosfera viva para cada escenario: nubes que derivan, hojas cayendo, luciérnagas,
    /// polvillo que se levanta al correr, viñeta; o en cuevas/minas: brillo cálido alrededor
    /// del héroe y teselas de lava vibrando. Solo overlay 2D sobre la cámara (no toca el
    /// mundo, los vecinos, el guardado ni las recompensas).
    /// </summary>
    public class AmbientLife : MonoBehaviour
    {
        /// <summary>
        /// Shared particle record. Leaves, fireflies and butterflies use x/y in screen pixels with
        /// the origin at the top left. Puffs, footprints, glints and smoke use world instead. Every
        /// list holds copies, so any change must be written back.
        /// </summary>
        private struct P { public float x, y, vx, vy, sz, phase, life; public Vector3 world; }
        /// <summary>
        /// Fixed pool sizes. Setup fills every slot, and Update recycles them in place instead of
        /// allocating.
        /// </summary>
        private P[] _leaves = new P[22];
        private P[] _flies = new P[16];
        private P[] _butterflies = new P[5];
        private readonly System.Collections.Generic.List<P> _smoke = new System.Collections.Generic.List<P>();
        private readonly System.Collections.Generic.List<Vector3> _smokeSpots = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> _lavaCells = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<P> _puffs = new System.Collections.Generic.List<P>();
        private readonly System.Collections.Generic.List<P> _steps = new System.Collections.Generic.List<P>();
        private readonly System.Collections.Generic.List<P> _glints = new System.Collections.Generic.List<P>();
        private readonly System.Collections.Generic.List<Vector3> _glowSpots = new System.Collections.Generic.List<Vector3>();

        /// <summary>Fuentes de humo (chimeneas) en cadena: uno a la vez, sube, se estira y se disipa. Las pone cada escena al construir.</summary>
        public void SetSmokeSpots(System.Collections.Generic.IEnumerable<Vector3> spots)
        {
            _smokeSpots.Clear();
            _smokeSpots.AddRange(spots);
        }

        /// <summary>Fuentes de luz cálida adicionales (linternas, braseros) que iluminan su casco de noche. Las pone cada escena.</summary>
        public void SetGlowSpots(System.Collections.Generic.IEnumerable<Vector3> spots)
        {
            _glowSpots.Clear();
            _glowSpots.AddRange(spots);
        }

        private Biome _biome;
        private bool _indoor;
        private Color _grade;
        private float _gradeA;
        private Texture2D _px, _blob, _glow, _veilHole, _vignette;
        private Transform _player;
        private Vector3 _lastPlayerPos;
        private float _nextPuff, _nextStep, _nextGlintScan, _lastSpeed;
        private bool _stepLeft;
        private Tilemap _overlayMap, _groundMap;
        private float _nextSmoke, _nextLavaScan;
        private Vector2[] _cloudPos;
        private float[] _cloudSize;

        // Ciclo día→noche por escenario. Cada escena empieza en el día y el ciclo corre todo
        // a la vez (mismo reloj de tiempo no escalado), disolviéndose a la vez de un capítulo a
        // otro. La noche da encanto cálido a los pueblos y el mantón azul-tinta a los páramos
        // fríos. Las mazmorras se quedan fijas a oscuras (su aura de antorcha es su luz). Es puro
        // cosmético: no toca el reloj de juego de GameManager, ni el mundo, ni el guardado.
        public const float DayLengthSec = 1200f; // 20 min por día completo
        // Desfase por capítulo: cada escenario arranca en un punto distinto del ciclo.
        public static float PhaseOffset;

        // Reloj con jornada desfasada: arranca de día y la noche empieza a caer unos 5 min
        // después, a un ritmo pausado. 0,44-0,56 = anochecer, 0,56-0,92 = noche plena,
        // 0,92-1 = amanecer.
        public static float Phase01 => (0.18f + PhaseOffset + Time.unscaledTime / DayLengthSec) % 1f;
        /// <summary>
        /// With PhaseOffset 0 a scene starts at 0.18. That gives about 312 s of day before dusk.
        /// Then come 144 s of dusk, 432 s of full night and 96 s of dawn. The clock uses unscaled
        /// time, so pausing does not stop it.
        /// </summary>
        public static float NightAmount
        {
            get
            {
                float p = Phase01;
                if (p < 0.44f) return 0f;                                          // de día, tras el amanecer
                // Linear ramp over dusk, for example phase 0.50 gives 0.5.
                if (p < 0.56f) return Mathf.InverseLerp(0.44f, 0.56f, p);          // al caer el día, sube hasta 100 %
                if (p < 0.92f) return 1f;                                          // noche plena larga
                // Dawn fades back out, for example phase 0.96 gives 0.5.
                return 1f - Mathf.InverseLerp(0.92f, 1f, p);                       // se disipa hasta el amanecer
            }
        }
        /// <summary>
        /// This has to run before drawing. DrawUnderUI returns early until the textures exist, and
        /// the particle pools stay empty until then.
        /// </summary>
        public void Setup(string sceneName, Biome biome)
        {
            _biome = biome;
            // These scenes get the dark veil around the hero and skip clouds and the day/night
            // cycle.
            _indoor = sceneName == "CryptDepths" || sceneName == "EmberdeepMine" || sceneName == "BogBarrow" || sceneName == "HollowHalls" || sceneName == "CinderDepths";
            switch (sceneName)
            {
                case "Frostreach": _grade = new Color(0.45f, 0.65f, 1f); _gradeA = 0.07f; break;
                case "Sunscour": _grade = new Color(1f, 0.72f, 0.35f); _gradeA = 0.08f; break;
                case "EmberdeepMine": _grade = new Color(1f, 0.45f, 0.2f); _gradeA = 0.07f; break;
                case "CryptDepths": _grade = new Color(0.5f, 0.75f, 0.6f); _gradeA = 0.06f; break;
                case "Ironpeak": _grade = new Color(0.8f, 0.85f, 1f); _gradeA = 0.03f; break;
                case "Mirefen": _grade = new Color(0.45f, 0.8f, 0.5f); _gradeA = 0.09f; break;
                case "Ashfall": _grade = new Color(1f, 0.38f, 0.22f); _gradeA = 0.10f; break;
                case "Duskmoor": _grade = new Color(0.6f, 0.45f, 0.95f); _gradeA = 0.10f; break;
                case "BogBarrow": _grade = new Color(0.4f, 0.85f, 0.5f); _gradeA = 0.08f; break;
                case "HollowHalls": _grade = new Color(0.55f, 0.4f, 1f); _gradeA = 0.09f; break;   // escarcha del Sillar Nevado (morado-azul)
                case "CinderDepths": _grade = new Color(1f, 0.42f, 0.18f); _gradeA = 0.09f; break; // ceniza / forja (naranja)
                // A scene not listed gets no full-screen tint.
                default: _gradeA = 0f; break;
            }
            // A 1x1 white pixel. Every flat rectangle is this texture stretched and coloured
            // through GUI.color.
            _px = new Texture2D(1, 1);
            _px.SetPixel(0, 0, Color.white);
            _px.Apply();
            _blob = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            // Cloud shape: the strongest of three soft discs of radius 20 px, with alpha squared.
            // A bump centre gives 1, and 10 px away gives 0.5² = 0.25.
            Vector2[] cloudBumps = { new Vector2(24f, 36f), new Vector2(38f, 30f), new Vector2(30f, 22f) };
            for (int yy = 0; yy < 64; yy++)
                for (int xx = 0; xx < 64; xx++)
                {
                    float best = 0f; foreach (Vector2 c in cloudBumps) best = Mathf.Max(best, 1f - Vector2.Distance(new Vector2(xx, yy), c) / 20f);
                    _blob.SetPixel(xx, yy, new Color(0, 0, 0, Mathf.Clamp01(best) * Mathf.Clamp01(best)));
                }
            _blob.Apply();
            _glow = new Texture2D(96, 96, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int yy = 0; yy < 96; yy++)
                for (int xx = 0; xx < 96; xx++)
                {
                    // Radial glow with alpha (1 - r)². Halfway out it is 0.25, and it is 0 at and
                    // beyond the edge, so the square corners are clear.
                    float r = Vector2.Distance(new Vector2(xx, yy), new Vector2(48, 48)) / 48f;
                    float a = Mathf.Clamp01(1f - r); a *= a;
                    _glow.SetPixel(xx, yy, new Color(1, 1, 1, a));
                }
            _glow.Apply();
            // Halo de luz del héroe tras el velo: opaco en los bordes y vacío en el centro.
            _veilHole = new Texture2D(160, 160, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int yy = 0; yy < 160; yy++)
                for (int xx = 0; xx < 160; xx++)
                {
                    // Alpha is 0 inside 30% of the radius and solid past 95%. The corners are
                    // solid too, so the tinted square blends into the flat veil rectangles drawn
                    // around it.
                    float r = Vector2.Distance(new Vector2(xx, yy), new Vector2(80f, 80f)) / 80f;
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.95f, r));
                    _veilHole.SetPixel(xx, yy, new Color(1, 1, 1, a));
                }
            _veilHole.Apply();
            _vignette = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int yy = 0; yy < 128; yy++)
                for (int xx = 0; xx < 128; xx++)
                {
                    float r = Vector2.Distance(new Vector2(xx, yy), new Vector2(64, 64)) / 64f;
                    // The darkening starts at 72% of the half-width and reaches its full 0.26 only
                    // near the corners.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1.25f, r)) * 0.26f;
                    _vignette.SetPixel(xx, yy, new Color(0, 0, 0, a));
                }
            _vignette.Apply();
            // Names are matched exactly. If nothing matches, the map stays null and glints and
            // lava are skipped. Because the find order is unsorted, duplicate names leave which
            // map is used unspecified.
            foreach (var t in FindObjectsByType<Tilemap>(FindObjectsSortMode.None))
            {
                if (t.name == "Overlay") _overlayMap = t;
                if (t.name == "Ground") _groundMap = t;
            }
            // Nubes fijas dispersas (sombra suave derivando despacio), reproducibles por escena.
            var rnd = new System.Random(sceneName.GetHashCode());
            // Four clouds, placed within ±80 by ±60 world units and sized 15-24 units.
            _cloudPos = new Vector2[4]; _cloudSize = new float[4];
            for (int i = 0; i < 4; i++)
            {
                _cloudPos[i] = new Vector2(rnd.Next(-80, 80), rnd.Next(-60, 60));
                _cloudSize[i] = 15f + (float)rnd.NextDouble() * 9f;
            }
            // The first fill scatters leaves over the whole screen height, so the first frame is
            // not empty. Later respawns enter just above the top edge.
            for (int i = 0; i < _leaves.Length; i++) _leaves[i] = NewLeaf(true);
            for (int i = 0; i < _flies.Length; i++) _flies[i] = NewFly();
            for (int i = 0; i < _butterflies.Length; i++) _butterflies[i] = NewFly();
        }

        /// <summary>
        /// The 60 px margin on both sides lets leaves drift in from off screen.
        /// </summary>
        private P NewLeaf(bool anywhere)
        {
            return new P
            {
                x = Random.Range(-60f, Screen.width + 60f),
                y = anywhere ? Random.Range(0f, Screen.height) : -14f,
                vx = Random.Range(8f, 26f), vy = Random.Range(24f, 55f),
                sz = Random.Range(3f, 5f), phase = Random.Range(0f, 6.28f)
            };
        }

        /// <summary>
        /// Shared by fireflies and butterflies, which are placed anywhere on screen.
        /// </summary>
        private P NewFly()
        {
            return new P
            {
                x = Random.Range(0f, Screen.width), y = Random.Range(0f, Screen.height),
                vx = Random.Range(-9f, 9f), vy = Random.Range(-6f, 6f),
                sz = Random.Range(2f, 3.2f), phase = Random.Range(0f, 6.28f)
            };
        }

        private void Update()
        {
            // Particles use scaled time and freeze at timeScale 0, while the day/night phase keeps
            // running.
            float dt = Time.deltaTime;
            if (_cloudPos != null)
            {
                // Clouds drift in world units per second. Their unbounded positions are wrapped
                // around the camera when drawn.
                for (int i = 0; i < _cloudPos.Length; i++) _cloudPos[i] += new Vector2(0.55f, -0.13f) * dt;
            }
            for (int i = 0; i < _leaves.Length; i++)
            {
                P l = _leaves[i];
                l.x += (l.vx + Mathf.Sin(Time.time * 1.7f + l.phase) * 14f) * dt;
                l.y += l.vy * dt;
                // Leaves are recycled only past the bottom or right edge, because their base drift
                // is always down and to the right.
                if (l.y > Screen.height + 16 || l.x > Screen.width + 80) l = NewLeaf(false);
                _leaves[i] = l;
            }
            for (int i = 0; i < _flies.Length; i++)
            {
                P f = _flies[i];
                f.x += (f.vx + Mathf.Sin(Time.time * 0.9f + f.phase) * 7f) * dt;
                f.y += (f.vy + Mathf.Cos(Time.time * 0.7f + f.phase) * 5f) * dt;
                if (f.x < -10 || f.x > Screen.width + 10 || f.y < -10 || f.y > Screen.height + 10) f = NewFly();
                _flies[i] = f;
            }
            // Searches by name only while no player is held. A destroyed player compares as null,
            // so the search starts again.
            if (_player == null)
            {
                var pg = GameObject.Find("Player");
                _player = pg != null ? pg.transform : null;
            }
            if (_player != null)
            {
                Vector3 moved = _player.position - _lastPlayerPos;
                // Speed is in world units per second. The dt floor avoids dividing by zero on a
                // frame where dt is 0.
                float speed = moved.magnitude / Mathf.Max(dt, 0.0001f);
                _lastPlayerPos = _player.position;
                _lastSpeed = speed;
                // While running above 3.4 units/s, the hero kicks up one puff every 0.16 s at foot
                // height.
                if (speed > 3.4f && Time.time >= _nextPuff)
                {
                    _nextPuff = Time.time + 0.16f;
                    _puffs.Add(new P { world = _player.position + new Vector3(Random.Range(-0.15f, 0.15f), -0.42f, 0), life = 0.45f, sz = 3f });
                }
            }
            // Reverse loops let RemoveAt run without skipping the next item.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                var p = _puffs[i]; p.life -= dt; p.sz += 9f * dt;
                if (p.life <= 0f) _puffs.RemoveAt(i);
                else _puffs[i] = p;
            }
            // Huellas en la nieve: cada cierto trecho de caminata, dos marcas azuladas al lado
            // de los pies que se desvanecen (puro cosmético, se pierden al cambiar de escena).
            if (_biome == Biome.Snow && _player != null && _lastSpeed > 0.6f && Time.time >= _nextStep)
            {
                // Prints alternate left and right of the feet every 0.24 s. With a 6 s life,
                // steady walking keeps about 25 alive.
                _nextStep = Time.time + 0.24f;
                _stepLeft = !_stepLeft;
                _steps.Add(new P { world = _player.position + new Vector3(_stepLeft ? -0.11f : 0.11f, -0.46f, 0), life = 6f, sz = 3.4f });
                // A hard cap of 60 prints. The oldest is dropped first.
                if (_steps.Count > 60) _steps.RemoveAt(0);
            }
            for (int i = _steps.Count - 1; i >= 0; i--)
            {
                var s = _steps[i]; s.life -= dt;
                if (s.life <= 0f) _steps.RemoveAt(i);
                else _steps[i] = s;
            }
            // Reflejos en agua quieta: cada poco, dentro de la vista de la cámara, destellos
            // que salen de baldosas de agua (conteo acotado y barato: a lo sumo 7 a la vez).
            if (_overlayMap != null && Time.time >= _nextGlintScan && Camera.main != null)
            {
                _nextGlintScan = Time.time + 0.9f;
                var cam = Camera.main;
                float hh = cam.orthographicSize, hw = hh * cam.aspect;
                // Seeded from the time, so each scan samples different spots.
                var rngG = new System.Random((int)(Time.time * 997f));
                // At most 14 random probes inside the view per scan and at most 7 glints alive.
                // Glints last 0.55 s against a 0.9 s scan, so most are gone before the next scan.
                for (int tries = 0; tries < 14 && _glints.Count < 7; tries++)
                {
                    Vector3 wp = new Vector3(cam.transform.position.x + ((float)rngG.NextDouble() * 2f - 1f) * hw,
                                             cam.transform.position.y + ((float)rngG.NextDouble() * 2f - 1f) * hh, 0f);
                    Vector3Int cell = _overlayMap.WorldToCell(wp);
                    TileBase tb = _overlayMap.GetTile(cell);
                    // Only Overlay tiles whose name starts with "Water" sparkle.
                    if (tb != null && tb.name.StartsWith("Water"))
                        _glints.Add(new P { world = _overlayMap.GetCellCenterWorld(cell), life = 0.55f, phase = (float)rngG.NextDouble() * 6f });
                }
            }
            for (int i = _glints.Count - 1; i >= 0; i--)
            {
                var gl = _glints[i]; gl.life -= dt;
                if (gl.life <= 0f) _glints.RemoveAt(i);
                else _glints[i] = gl;
            }
            // Humo de chimenea: levanta despacio desde la fuente elegida al azar y se disipa.
            if (_smokeSpots.Count > 0 && Time.time >= _nextSmoke)
            {
                // One puff from a random chimney every 0.55-1.1 s. With a 3.2 s life, only a
                // handful exist at a time, so the cap of 40 is a backstop.
                _nextSmoke = Time.time + Random.Range(0.55f, 1.1f);
                Vector3 src = _smokeSpots[Random.Range(0, _smokeSpots.Count)];
                _smoke.Add(new P { world = src, life = 3.2f, sz = 4f, phase = Random.Range(0f, 6.28f) });
                if (_smoke.Count > 40) _smoke.RemoveAt(0);
            }
            for (int i = _smoke.Count - 1; i >= 0; i--)
            {
                var sm = _smoke[i];
                sm.life -= dt;
                // Rises 0.85 units/s with a side-to-side sway of ±0.25 units/s.
                sm.world += new Vector3(Mathf.Sin(Time.time * 0.8f + sm.phase) * 0.25f, 0.85f, 0) * dt;
                sm.sz += 3.2f * dt;
                if (sm.life <= 0f) _smoke.RemoveAt(i);
                else _smoke[i] = sm;
            }
            // Mariposas: revolotean por la pantalla y reaparecen al salir de ella.
            for (int i = 0; i < _butterflies.Length; i++)
            {
                P b = _butterflies[i];
                b.x += (b.vx + Mathf.Sin(Time.time * 2.6f + b.phase) * 16f) * dt;
                b.y += (b.vy + Mathf.Cos(Time.time * 3.1f + b.phase * 1.3f) * 12f) * dt;
                if (b.x < -10 || b.x > Screen.width + 10 || b.y < -10 || b.y > Screen.height + 10) b = NewFly();
                _butterflies[i] = b;
            }
            // Zonas de lava visibles (overlay y suelo): barrido de teselas cada 1,4 s.
            if (_overlayMap != null || _groundMap != null)
            {
                if (Time.time >= _nextLavaScan && Camera.main != null)
                {
                    // Each scan rebuilds the list over the view plus a 2-unit margin, checking
                    // Overlay first.
                    _nextLavaScan = Time.time + 1.4f;
                    _lavaCells.Clear();
                    Camera cam = Camera.main;
                    float hh = cam.orthographicSize + 2f, hw = hh * cam.aspect + 2f;
                    foreach (var t in new[] { _overlayMap, _groundMap })
                    {
                        if (t == null) continue;
                        Vector3Int c0 = t.WorldToCell(cam.transform.position - new Vector3(hw, hh, 0));
                        Vector3Int c1 = t.WorldToCell(cam.transform.position + new Vector3(hw, hh, 0));
                        // The 40-cell cap is tested in both loops and shared by both maps, so a
                        // large lava field stops the scan early.
                        for (int y = c0.y; y <= c1.y && _lavaCells.Count < 40; y++)
                        for (int x = c0.x; x <= c1.x && _lavaCells.Count < 40; x++)
                        {
                            TileBase tb = t.GetTile(new Vector3Int(x, y, 0));
                            if (tb != null && tb.name.Contains("Lava")) _lavaCells.Add(t.GetCellCenterWorld(new Vector3Int(x, y, 0)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws with immediate-mode GUI calls, so it must be called during an OnGUI pass.
        /// </summary>
        public void DrawUnderUI()
        {
            Camera cam = Camera.main;
            if (cam == null || _px == null) return;
            // Drawing uses screen pixels divided by UiScale. ppu is GUI units per world unit: a
            // 1080 px screen at scale 1 with an orthographic size of 5 gives 108.
            float s = GameManager.UiScale, sw = Screen.width / s, sh = Screen.height / s;
            float ppu = Screen.height / s / (cam.orthographicSize * 2f);
            Color prev = GUI.color;
            // Indoor scenes stay fixed at night value 0. Their darkness comes from the veil below.
            float night = _indoor ? 0f : NightAmount;
            // Sombras de nubes arrastradas por el viento.
            if (!_indoor && night < 0.75f && _cloudPos != null)
            {
                Vector3 camP = cam.transform.position;
                float half = 85f;
                for (int i = 0; i < _cloudPos.Length; i++)
                {
                    // Wraps each cloud into a 170-unit square centred on the camera, so the four
                    // clouds keep coming back as the camera moves.
                    float wx = Mathf.Repeat(_cloudPos[i].x - camP.x + half, half * 2f) - half + camP.x;
                    float wy = Mathf.Repeat(_cloudPos[i].y - camP.y + half, half * 2f) - half + camP.y;
                    Vector3 sp = cam.WorldToScreenPoint(new Vector3(wx, wy, 0));
                    // Screen points have a bottom-left origin and GUI rects a top-left one, hence
                    // the flip.
                    float x = sp.x / s, y = (Screen.height - sp.y) / s;
                    float size = _cloudSize[i] * ppu;
                    GUI.color = new Color(0f, 0f, 0f, 0.10f * (1f - night));
                    GUI.DrawTexture(new Rect(x - size / 2, y - size / 2, size, size * 0.72f), _blob);
                }
            }
            // Leaves, butterflies and fireflies are shown only in open Meadow or Forest scenes,
            // although they are updated everywhere.
            bool outdoor = !_indoor && (_biome == Biome.Meadow || _biome == Biome.Forest);
            if (outdoor && night < 0.8f)
            {
                foreach (var l in _leaves)
                {
                    float tw = Mathf.Sin(Time.time * 3.1f + l.phase);
                    GUI.color = new Color(0.35f + 0.20f * tw, 0.50f, 0.18f, 0.8f * (1f - night));
                    GUI.DrawTexture(new Rect(l.x / s, l.y / s, l.sz * (0.6f + 0.4f * Mathf.Abs(tw)), l.sz), _px);
                }
            }
            // Huellas en la nieve (azuladas, se desvanecen).
            foreach (var st in _steps)
            {
                Vector3 sp = cam.WorldToScreenPoint(st.world);
                // Skips points behind the camera.
                if (sp.z < 0f) continue;
                // A print keeps full strength for its first 2 s and then fades over the last 4 s.
                GUI.color = new Color(0.35f, 0.42f, 0.55f, 0.22f * Mathf.Clamp01(st.life / 4f));
                GUI.DrawTexture(new Rect(sp.x / s - st.sz / 2f, (Screen.height - sp.y) / s - st.sz / 3f, st.sz, st.sz * 0.62f), _px);
            }
            // Reflejos en agua quieta: estrellita de luz que aparece y se apaga.
            foreach (var gl in _glints)
            {
                Vector3 sp = cam.WorldToScreenPoint(gl.world + new Vector3(Mathf.Sin(gl.phase) * 0.3f, Mathf.Cos(gl.phase * 1.7f) * 0.3f, 0));
                if (sp.z < 0f) continue;
                float x = sp.x / s, y = (Screen.height - sp.y) / s;
                // Half a sine over the glint's life: it fades in, peaks at about 0.28 s and fades
                // out.
                float a = Mathf.Sin(Mathf.Clamp01(gl.life / 0.55f) * Mathf.PI);
                GUI.color = new Color(1f, 1f, 1f, 0.85f * a);
                GUI.DrawTexture(new Rect(x - 2.5f, y - 0.5f, 5f, 1f), _px);
                GUI.DrawTexture(new Rect(x - 0.5f, y - 2.5f, 1f, 5f), _px);
            }
            // Humo de la chimenea: mancha gris suave, crece y se disipa al subir.
            foreach (var sm in _smoke)
            {
                Vector3 sp = cam.WorldToScreenPoint(sm.world);
                if (sp.z < 0f) continue;
                float a = Mathf.Clamp01(sm.life / 3.2f) * 0.3f;
                GUI.color = new Color(0.82f, 0.82f, 0.85f, a);
                GUI.DrawTexture(new Rect(sp.x / s - sm.sz / 2f, (Screen.height - sp.y) / s - sm.sz / 2f, sm.sz, sm.sz), _blob);
            }
            // Mariposas de día: alas de colores que aletean.
            if (outdoor && night < 0.4f)
            {
                var bcols = new[] { new Color(1f, 0.7f, 0.2f), new Color(0.95f, 0.95f, 1f), new Color(0.55f, 0.65f, 1f) };
                for (int i = 0; i < _butterflies.Length; i++)
                {
                    var b = _butterflies[i];
                    float flap = Mathf.Abs(Mathf.Sin(Time.time * 9f + b.phase * 4f));
                    GUI.color = new Color(bcols[i % 3].r, bcols[i % 3].g, bcols[i % 3].b, 0.9f * (1f - night));
                    GUI.DrawTexture(new Rect(b.x / s - 1.5f, b.y / s - 1f, 3f, 1f + 1.6f * flap), _px);
                }
            }
            if (_indoor)
            {
                // Oscuridad con UN hueco de linterna recortado sobre el héroe (más pequeño y
                // más oscuro cuanto más hondo).
                bool ember = _gradeA > 0f && _grade.r > _grade.b;
                // Depth goes from 0 at y = 20 to 1 at y = -105. At y = -42.5 it is 0.5, giving
                // veil alpha 0.58 and a hole radius of 4.4 units.
                float dpth = _player != null ? Mathf.InverseLerp(20f, -105f, _player.position.y) : 0f;
                float veilA = Mathf.Lerp(0.42f, 0.74f, dpth);
                Color veilC = ember ? new Color(0.10f, 0.03f, 0.01f, veilA) : new Color(0.02f, 0.04f, 0.07f, veilA);
                // The fallback has z = 1 so it passes the z test. The explicit player check is
                // what sends this case to the full-screen veil.
                Vector3 h = _player != null ? cam.WorldToScreenPoint(_player.position) : new Vector3(-9999f, -9999f, 1f);
                if (h.z >= 0f && _player != null)
                {
                    // Titileo del resplandor del héroe.
                    float breathe = 1f + 0.05f * Mathf.Sin(Time.time * 7.3f) + 0.04f * Mathf.Sin(Time.time * 12.7f + 1.7f);
                    // The flicker keeps the radius within about ±9%.
                    float hr = Mathf.Lerp(5.2f, 3.6f, dpth) * ppu * breathe;
                    float hx = h.x / s, hy = (Screen.height - h.y) / s;
                    Rect hole = new Rect(hx - hr, hy - hr, hr * 2f, hr * 2f);
                    GUI.color = veilC;
                    // The four strips surround the hole without overlapping it, so no area is
                    // darkened twice. The gradient square then fills the hole.
                    if (hole.y > 0f) GUI.DrawTexture(new Rect(0, 0, sw, hole.y), _px);
                    if (hole.yMax < sh) GUI.DrawTexture(new Rect(0, hole.yMax, sw, sh - hole.yMax), _px);
                    if (hole.x > 0f) GUI.DrawTexture(new Rect(0, hole.y, hole.x, hole.height), _px);
                    if (hole.xMax < sw) GUI.DrawTexture(new Rect(hole.xMax, hole.y, sw - hole.xMax, hole.height), _px);
                    GUI.DrawTexture(hole, _veilHole, ScaleMode.StretchToFill, true, 0f, veilC, 0f, 0f);
                    GUI.color = new Color(1f, 0.72f, 0.35f, 0.10f * breathe);
                    GUI.DrawTexture(new Rect(hx - hr * 0.65f, hy - hr * 0.65f, hr * 1.3f, hr * 1.3f), _glow);
                }
                else
                {
                    GUI.color = veilC;
                    GUI.DrawTexture(new Rect(0, 0, sw, sh), _px);
                }
                // Fuentes de luz cálida extra (antorchas de mazmorra): un casco ámbar pequeño.
                foreach (var spot in _glowSpots)
                {
                    Vector3 gp = cam.WorldToScreenPoint(spot);
                    if (gp.z < 0f) continue;
                    float gx = gp.x / s, gy = (Screen.height - gp.y) / s;
                    float gr = 3.0f * ppu;
                    GUI.color = new Color(1f, 0.75f, 0.35f, 0.16f);
                    GUI.DrawTexture(new Rect(gx - gr / 2, gy - gr / 2, gr, gr), _glow);
                }
                // Lava visible: resplandor que late.
                foreach (var lc in _lavaCells)
                {
                    Vector3 sp = cam.WorldToScreenPoint(lc);
                    if (sp.z < 0f) continue;
                    float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 2.1f + lc.x * 1.3f + lc.y * 0.7f);
                    float gr = 3.4f * ppu * pulse;
                    GUI.color = new Color(1f, 0.45f, 0.12f, 0.16f * pulse);
                    GUI.DrawTexture(new Rect(sp.x / s - gr / 2, (Screen.height - sp.y) / s - gr / 2, gr, gr), _glow);
                }
            }
            else
            {
                // --- Día → noche en escenarios abiertos (pueblos / páramos) ---
                // Un destello cálido fugaz en el alba y el crepúsculo.
                float phase = Phase01;
                // Two short warm flashes, one centred on phase 0.5 in mid dusk and one on phase
                // 0/1 at the end of dawn. Each is ±1/14 wide: 0.5 gives 1, and 0.55 gives 0.3.
                float dawn = Mathf.Max(1f - Mathf.Abs(phase - 0.5f) * 14f, 1f - Mathf.Min(phase, 1f - phase) * 14f);
                if (dawn > 0f) { GUI.color = new Color(1f, 0.45f, 0.2f, 0.10f * Mathf.Clamp01(dawn)); GUI.DrawTexture(new Rect(0, 0, sw, sh), _px); }
                if (night > 0f)
                {
                    // Noche: mantón frío inmersivo y, en un hueco recortado sobre el héroe, UNA
                    // linterna cálida que ilumina el terreno a su paso.
                    Color nightVeil = new Color(0.04f, 0.07f, 0.22f, 0.34f * night);
                    Vector3 h = _player != null ? cam.WorldToScreenPoint(_player.position) : new Vector3(-9999f, -9999f, 1f);
                    if (h.z >= 0f && _player != null)
                    {
                        // Outdoors the lantern has a fixed radius of 5.6 world units and does not
                        // shrink with depth.
                        float hr = 5.6f * ppu;
                        float hx = h.x / s, hy = (Screen.height - h.y) / s;
                        Rect hole = new Rect(hx - hr, hy - hr, hr * 2f, hr * 2f);
                        GUI.color = nightVeil;
                        if (hole.y > 0f) GUI.DrawTexture(new Rect(0, 0, sw, hole.y), _px);
                        if (hole.yMax < sh) GUI.DrawTexture(new Rect(0, hole.yMax, sw, sh - hole.yMax), _px);
                        if (hole.x > 0f) GUI.DrawTexture(new Rect(0, hole.y, hole.x, hole.height), _px);
                        if (hole.xMax < sw) GUI.DrawTexture(new Rect(hole.xMax, hole.y, sw - hole.xMax, hole.height), _px);
                        GUI.DrawTexture(hole, _veilHole, ScaleMode.StretchToFill, true, 0f, nightVeil, 0f, 0f);
                        GUI.color = new Color(1f, 0.8f, 0.45f, 0.08f * night);
                        GUI.DrawTexture(new Rect(hx - hr * 0.7f, hy - hr * 0.7f, hr * 1.4f, hr * 1.4f), _glow);
                    }
                    else
                    {
                        GUI.color = nightVeil;
                        GUI.DrawTexture(new Rect(0, 0, sw, sh), _px);
                    }
                    // Otras fuentes de luz (antorchas del pueblo, braseros): un casco cálido cada una.
                    foreach (var spot in _glowSpots)
                    {
                        // Lifted 0.2 units, presumably so the glow centres a little above the
                        // spot.
                        Vector3 gp = cam.WorldToScreenPoint(spot + new Vector3(0, 0.2f, 0));
                        if (gp.z < 0f) continue;
                        float gx = gp.x / s, gy = (Screen.height - gp.y) / s;
                        float gr = 4.2f * ppu;
                        GUI.color = new Color(1f, 0.72f, 0.32f, 0.14f * night);
                        GUI.DrawTexture(new Rect(gx - gr / 2, gy - gr / 2, gr, gr), _glow);
                        // Brasa viva en el centro.
                        float gc = 2.1f * ppu;
                        GUI.color = new Color(1f, 0.85f, 0.50f, 0.18f * night);
                        GUI.DrawTexture(new Rect(gx - gc / 2, gy - gc / 2, gc, gc), _glow);
                    }
                }
            }
            // Tinte de color del escenario a pantalla completa.
            if (_gradeA > 0f) { GUI.color = new Color(_grade.r, _grade.g, _grade.b, _gradeA); GUI.DrawTexture(new Rect(0, 0, sw, sh), _px); }
            // Luciérnagas: solo de noche, por encima del velo.
            if (outdoor && night > 0.45f)
            {
                // These are drawn after the veil and the tint, so fireflies stay bright at night.
                foreach (var f in _flies)
                {
                    float glow = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 2.3f + f.phase * 3f));
                    GUI.color = new Color(0.85f, 1.00f, 0.45f, glow * night);
                    GUI.DrawTexture(new Rect(f.x / s, f.y / s, f.sz, f.sz), _px);
                }
            }
            // Polvillo de los pasos.
            foreach (var p in _puffs)
            {
                Vector3 sp = cam.WorldToScreenPoint(p.world);
                if (sp.z < 0f) continue;
                float x = sp.x / s, y = (Screen.height - sp.y) / s;
                // Dust colour follows the biome: white on snow, sand in desert, brown elsewhere.
                Color c = _biome == Biome.Snow ? new Color(1f, 1f, 1f, 0.55f)
                       : _biome == Biome.Desert ? new Color(0.85f, 0.7f, 0.45f, 0.5f)
                       : new Color(0.62f, 0.52f, 0.40f, 0.45f);
                float a = Mathf.Clamp01(p.life / 0.45f);
                c.a *= a;
                GUI.color = c;
                GUI.DrawTexture(new Rect(x - p.sz / 2, y - p.sz / 2, p.sz, p.sz * 0.7f), _blob);
            }
            // Viñeta oscura de borde.
            GUI.color = Color.white;
            // Drawn with white, so only the texture's own alpha, at most 0.26, darkens the edges.
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _vignette);
            // Restores the caller's GUI colour so the UI drawn next is not tinted.
            GUI.color = prev;
        }
    }
}
