/*
 * Builds walk frames for an outfit: a prebaked sheet if one exists, otherwise the listed layers
 * drawn over each other. Frames are cached per outfit for all villagers and handed to an added
 * SpriteWalkAnimator. Each frame the villager turns to a nearby "Player" object. Failing that, it
 * walks its route or wanders around where it started. Steps are checked against tilemaps named
 * Ground and Solid under the first Grid found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace QuataZo.World
{
    /// <summary>
    /// A wandering LPC NPC — no combat, just lives in the world and strolls around. Place one
    /// anywhere with just the Villager component (a SpriteRenderer is added automatically).
    /// Walks its patrol route if one is set, otherwise wanders around its home spot.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class Villager : MonoBehaviour
    {
        /// <summary>
        /// Compose clamps this to 0 through 9, the rows of Variants.
        /// </summary>
        [Tooltip("Which outfit/look (0..N). Each is a different combination of LPC parts.")]
        public int variant = 0;
        [Tooltip("How far it strolls from its home spot.")]
        public float wanderRadius = 3f;
        [Tooltip("Walk speed (world units / sec).")]
        public float moveSpeed = 1.1f;
        [Tooltip("Optional patrol route (world points). If set, the NPC walks these in order, looping, pausing at each — instead of random wandering.")]
        public Vector2[] route;
        /// <summary>
        /// Index of the next waypoint; it moves on when one is reached or the way to it is blocked.
        /// </summary>
        int _routeIdx;

        /// <summary>
        /// Resources path prefix for every part name below.
        /// </summary>
        const string WC = "LPC/lpc_entry/png/walkcycle/";
        /// <summary>
        /// Each row lists its layers bottom first; later parts are painted over earlier ones. The
        /// row index is the variant.
        /// </summary>
        static readonly string[][] Variants = new string[][]
        {
            new[]{ "BODY_male","LEGS_pants_greenish","TORSO_robe_shirt_brown","HEAD_hair_blonde" },
            new[]{ "BODY_male","LEGS_robe_skirt","TORSO_leather_armor_torso","HEAD_robe_hood" },              // robe hooded
            new[]{ "BODY_male","LEGS_plate_armor_pants","TORSO_plate_armor_torso","HEAD_plate_armor_helmet" }, // full plate
            new[]{ "BODY_male","LEGS_pants_greenish","TORSO_leather_armor_shirt_white","HEAD_leather_armor_hat" },
            new[]{ "BODY_male","LEGS_robe_skirt","TORSO_chain_armor_jacket_purple","HEAD_robe_hood" },        // chain jacket hood
            new[]{ "BODY_male","LEGS_plate_armor_pants","TORSO_chain_armor_torso","HEAD_chain_armor_helmet" }, // plate/chain helm
            new[]{ "BODY_male","LEGS_pants_greenish","TORSO_chain_armor_torso","HEAD_chain_armor_hood" },     // chain hood
            new[]{ "BODY_male","LEGS_robe_skirt","TORSO_robe_shirt_brown","HEAD_leather_armor_hat" },         // robe hat
            new[]{ "BODY_male","LEGS_plate_armor_pants","TORSO_leather_armor_torso","HEAD_hair_blonde" },     // leather torso blonde
            new[]{ "BODY_male","LEGS_pants_greenish","TORSO_leather_armor_shirt_white","HEAD_chain_armor_hood" },
        };
        /// <summary>
        /// Static, so every Villager shares it: keyed by clamped variant, holding the up, left,
        /// down and right frame arrays.
        /// </summary>
        static readonly Dictionary<int, Sprite[][]> _cache = new Dictionary<int, Sprite[][]>();

        SpriteRenderer _sr;
        SpriteWalkAnimator _anim;
        Tilemap _ground, _solid;
        /// <summary>
        /// _home is fixed at Start and is both the wander centre and the fallback target when
        /// blocked.
        /// </summary>
        Vector2 _home, _target;
        /// <summary>
        /// Time.time before which the villager stands still.
        /// </summary>
        float _pauseUntil;
        Transform _player;

        void Start()
        {
            _home = transform.position;
            _target = _home;
            _sr = GetComponent<SpriteRenderer>();
            _sr.sortingOrder = 8;
            // Hand-placed without a scale? give a sensible default so it's not a speck.
            if (transform.localScale == Vector3.one) transform.localScale = Vector3.one * 1.3f;

            // Only the first Grid found is searched, and tilemaps must be named exactly Ground or
            // Solid.
            Grid grid = FindObjectOfType<Grid>();
            if (grid != null)
                foreach (Tilemap tm in grid.GetComponentsInChildren<Tilemap>())
                {
                    if (tm.name == "Ground") _ground = tm;
                    else if (tm.name == "Solid") _solid = tm;
                }

            // If no parts load, no animator is added and Update returns at once, so the villager
            // never moves.
            if (Compose(variant, out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right))
            {
                _anim = gameObject.AddComponent<SpriteWalkAnimator>();
                _anim.Setup(_sr, up, left, down, right, 8f);
            }
            // The random first pause keeps villagers from all setting off together.
            _pauseUntil = Time.time + Random.Range(0f, 2.5f);
        }

        void Update()
        {
            if (_anim == null) return;
            // Turn to face the player when they come near.
            if (_player == null) { GameObject pg = GameObject.Find("Player"); if (pg != null) _player = pg.transform; }
            // 3.24 is 1.8 squared. Facing the player returns early, so patrol and wandering halt
            // while the player is near.
            if (_player != null && ((Vector2)_player.position - (Vector2)transform.position).sqrMagnitude < 3.24f) // ~1.8 units
            {
                _anim.Face((Vector2)_player.position - (Vector2)transform.position);
                return;
            }
            // Patrol (route) mode: walk the authored waypoints with brief pauses.
            if (route != null && route.Length > 0)
            {
                if (Time.time < _pauseUntil) { _anim.SetMove(Vector2.zero); return; }
                // The modulo keeps the index in range if the route array is shortened at runtime.
                Vector2 dest = route[_routeIdx % route.Length];
                Vector2 cur = transform.position;
                // 0.06 squared is about 0.245 units: close enough to count as arrived, then pause
                // 1.5 to 3.5 s.
                if ((dest - cur).sqrMagnitude < 0.06f)
                { _anim.SetMove(Vector2.zero); _pauseUntil = Time.time + Random.Range(1.5f, 3.5f); _routeIdx = (_routeIdx + 1) % route.Length; return; }
                Vector2 dirP = (dest - cur).normalized;
                Vector2 nsP = cur + dirP * moveSpeed * Time.deltaTime;
                // A blocked step skips to the next waypoint after a 0.3 s pause rather than
                // retrying the same one.
                if (Walkable(nsP)) { transform.position = new Vector3(nsP.x, nsP.y, 0f); _anim.SetMove(dirP); }
                else { _routeIdx = (_routeIdx + 1) % route.Length; _pauseUntil = Time.time + 0.3f; _anim.SetMove(Vector2.zero); }
                return;
            }
            // Random wandering around home; a wanderRadius near zero keeps it standing.
            if (wanderRadius <= 0.05f) { _anim.SetMove(Vector2.zero); return; }
            // While paused, a zero move keeps the animator on its idle frame.
            if (Time.time < _pauseUntil) { _anim.SetMove(Vector2.zero); return; }
            Vector2 pos = transform.position;
            // Within about 0.22 units of the target, it pauses and picks a new one.
            if ((_target - pos).sqrMagnitude < 0.05f)
            {
                _anim.SetMove(Vector2.zero);
                _pauseUntil = Time.time + Random.Range(1.2f, 3.5f);
                // The new target is random within wanderRadius of home and may fall on an
                // unwalkable tile. A blocked step then turns it back toward home.
                _target = _home + Random.insideUnitCircle * wanderRadius;
                return;
            }
            Vector2 dir = (_target - pos).normalized;
            Vector2 ns = pos + dir * moveSpeed * Time.deltaTime;
            // Only a walkable step is taken; otherwise the target resets to home after a 0.4 s
            // pause.
            if (Walkable(ns)) { transform.position = new Vector3(ns.x, ns.y, 0f); _anim.SetMove(dir); }
            else { _target = _home; _pauseUntil = Time.time + 0.4f; _anim.SetMove(Vector2.zero); }
        }

        bool Walkable(Vector2 p)
        {
            // With no Ground tilemap every point is walkable.
            if (_ground == null) return true;
            Vector3Int c = _ground.WorldToCell(new Vector3(p.x, p.y, 0f));
            // The Solid check uses the Ground map's cell coordinates for the same point.
            return _ground.HasTile(c) && (_solid == null || !_solid.HasTile(c));
        }

        bool Compose(int v, out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right)
        {
            up = left = down = right = null;
            // Variant 15 becomes 9 and -1 becomes 0, so the cache key and row index are always
            // valid.
            v = Mathf.Clamp(v, 0, Variants.Length - 1);
            if (_cache.TryGetValue(v, out Sprite[][] hit)) { up = hit[0]; left = hit[1]; down = hit[2]; right = hit[3]; return true; }

            // Prebaked combo PNG → one sprite sheet. Else compose the parts, then sheet-ize.
            Texture2D preTex = Resources.Load<Texture2D>("NPC/villager_" + v);
            // A prebaked sheet at NPC/villager_<v> skips compositing entirely.
            if (preTex != null)
            {
                up = Slice(preTex, 0); left = Slice(preTex, 1); down = Slice(preTex, 2); right = Slice(preTex, 3);
                _cache[v] = new[] { up, left, down, right };
                return true;
            }

            // 576 × 256 holds 9 columns and 4 rows of 64-pixel frames.
            Color[] acc = new Color[576 * 256];
            bool any = false;
            foreach (string part in Variants[v])
            {
                Color[] px = ReadPart(WC + part, 576, 256);
                // A missing part is skipped; only if all are missing does Compose fail.
                if (px == null) continue;
                any = true;
                for (int i = 0; i < acc.Length; i++) // source-over composite
                {
                    // Fully transparent source pixels leave the accumulated colour untouched.
                    Color s = px[i]; if (s.a <= 0.001f) continue;
                    Color d = acc[i];
                    // Source-over: a half-transparent part over an opaque pixel gives alpha 1 and
                    // an even blend of the two colours.
                    float a = s.a + d.a * (1f - s.a);
                    if (a <= 0.001f) acc[i] = new Color(0, 0, 0, 0);
                    else acc[i] = new Color((s.r * s.a + d.r * d.a * (1f - s.a)) / a,
                                            (s.g * s.a + d.g * d.a * (1f - s.a)) / a,
                                            (s.b * s.a + d.b * d.a * (1f - s.a)) / a, a);
                }
            }
            if (!any) return false;

            // Point filtering keeps the pixel art unblurred when scaled.
            Texture2D tex = new Texture2D(576, 256, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels(acc);
            tex.Apply();
            up = Slice(tex, 0); left = Slice(tex, 1); down = Slice(tex, 2); right = Slice(tex, 3);
            _cache[v] = new[] { up, left, down, right };
            return true;
        }

        static Sprite[] Slice(Texture2D tex, int rowFromTop)
        {
            Sprite[] frames = new Sprite[9];
            // Rows count from the top while texture y counts from the bottom. For row 2 (down) on
            // a 256-tall sheet, y = 256 − 192 = 64.
            float y = tex.height - (rowFromTop + 1) * 64f;
            for (int f = 0; f < 9; f++)
                frames[f] = Sprite.Create(tex, new Rect(f * 64f, y, 64f, 64f), new Vector2(0.5f, 0.5f), 64f, 0u, SpriteMeshType.FullRect);
            return frames;
        }

        // Reads a part's pixels via a GPU blit + ReadPixels.
        static Color[] ReadPart(string resPath, int w, int h)
        {
            Texture2D src = Resources.Load<Texture2D>(resPath);
            if (src == null) { Debug.LogWarning("Villager: missing part " + resPath); return null; }
            // The source is blitted to a temporary render texture so its pixels can be copied back
            // with ReadPixels.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D read = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            read.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // The array has the source's own size, with rows from the bottom; the composite
            // indexes it as 576 × 256.
            Color[] px = read.GetPixels();
            // The readback texture is only needed for GetPixels, so it is destroyed once the
            // colours are copied out.
            Object.Destroy(read);
            return px;
        }
    }
}
