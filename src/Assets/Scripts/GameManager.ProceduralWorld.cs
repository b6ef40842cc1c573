/*
 * Builds the overworld scene from sprites and draws the brewing and inn panels. BuildGround lays
 * one tiled ground sprite, then BuildProps places trees, rocks and big boulders from fixed seeds,
 * so the layout comes out the same every run. Each placed solid prop appends its centre and a size
 * to _obstacles, and TooClose checks new positions against that list, so later placements avoid
 * earlier ones. BuildProps assigns a fresh _obstacles list, so it has to run before BuildTown,
 * whose buildings append to that same list, or their entries would be lost. BuildPlayer and
 * EnsureCamera set up the hero's sprite and an orthographic camera.
 */
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Combat;
using QuataZo.World;
using QuataZo.Professions;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>Looping music for this scene (Resources/Audio/name). Blank = leave current.</summary>
        [Tooltip("Looping music for this scene (Resources/Audio/<name>). Blank = leave current.")]
        public string musicTrack = "";
        /// <summary>Music to switch to during battles, then back to the scene track. Blank = keep scene music.</summary>
        [Tooltip("Music to switch to during battles, then back to the scene track. Blank = keep scene music.")]
        public string battleMusicTrack = "music_battle";
        /// <summary>Spawn roaming enemies in this scene. Tick for the WorldMap, untick for the safe Town.</summary>
        [Tooltip("Spawn roaming enemies in this scene. Tick for the WorldMap, untick for the safe Town.")]
        public bool spawnEnemies = true;


        float _hammerDir = 1f, _hammerSpeed = 1.7f;

        float _fadeAlpha = 1f;
        readonly Queue<string> _tips = new Queue<string>();

        readonly List<(float, float, string)> _pcQueue = new List<(float, float, string)>();
        readonly Dictionary<string, PcLabel> _pcNames = new Dictionary<string, PcLabel>();
        class PcLabel { public string on; public string l, r, u, d; }
        readonly List<Vector3> _mmAllies = new List<Vector3>();
        /// <summary>
        /// None means no menu is open; PlaceBuilding also reads it as "this building has no
        /// interaction".
        /// </summary>
        enum Menu { None, Shop, Inn, Dialogue, Blacksmith, Forge, Vendor, Gear, Armory, Alchemy, Brew, Inventory, Mystic, Business, Market, Contracts, Pause, Settings, Leaderboard, Lobby, Epilogue, WorldMap, Feedback, Empire, Rival, Quests, Rift, Pet, Dungeon, Training }
        struct ToastMsg { public string text; public float until; }
        readonly List<ToastMsg> _toasts = new List<ToastMsg>();
        /// <summary>
        /// Each entry pairs a ware with the price attached to it for buying back.
        /// </summary>
        readonly List<(Ware Ware, int Price)> _buyback =
            new List<(Ware Ware, int Price)>();
        string _onlineLine = "◉ alone in the realm";
        readonly List<CoopSession.PartyFrame> _partyFrames = new List<CoopSession.PartyFrame>();
        readonly List<string> _objGoals = new List<string>();
        readonly HashSet<string> _questExpanded = new HashSet<string>();
        readonly List<(string, OverworldEnemy)> _infest = new List<(string, OverworldEnemy)>();
        string _joinCode = "";
        readonly List<RoomMember> _realmRoster = new List<RoomMember>();
        string _feedbackText = "";
        string _feedbackStatus = "";
        /// <summary>
        /// GUI styles are cached by colour so a style is made once per colour.
        /// </summary>
        readonly Dictionary<Color, GUIStyle> _styledCache = new Dictionary<Color, GUIStyle>();
        static readonly string[] UniqueNames = { "Gravemaw", "Rotfang", "Sallowjaw", "Marrowlick", "Duskhowl",
                                                 "Cinderjaw", "Bonegrief", "Wormtongue", "Palegrin", "Holloweye",
                                                 "Bleakclaw", "Mirescreech" };
        static readonly string[] UniqueEpithets = { "Vile", "Hungry", "Unblinking", "Forsworn", "Grave-Born",
                                                    "Smouldering", "Whispered", "Thrice-Buried", "Lightless", "Gluttonous" };
        static readonly Dictionary<string, Sprite[]> _coopFoeArt = new Dictionary<string, Sprite[]>();
        static readonly Vector2Int[] ResChoices = { new Vector2Int(0, 0), new Vector2Int(1920, 1080),
                                                    new Vector2Int(1600, 900), new Vector2Int(1366, 768),
                                                    new Vector2Int(1280, 720) };
        static readonly GUIContent _measure = new GUIContent();

        /// <summary>
        /// pos and radius describe a circle around a building; PlaceBuilding fills only pos,
        /// radius, kind and label, leaving the rest at defaults.
        /// </summary>
        struct Interactable
        {
            public Vector2 pos; public float radius;
            public Menu kind; public string label;
            public string text; public string speaker; public WareType vendor; public int index;
        }
        /// <summary>
        /// Draws the stirring minigame as a fixed 460×210 panel centred on the screen: a dark bar,
        /// a purple target zone in its middle and a white marker for _hammerPos.
        /// </summary>
        void DrawBrew()
        {
            Rect panel = new Rect(SW / 2 - 230, SH / 2 - 105, 460, 210);
            EnsureInvStyles();
            DrawPanel(panel, new Color(0.10f, 0.09f, 0.08f, 0.97f), new Color(0.78f, 0.60f, 0.26f));
            GUILayout.BeginArea(new Rect(panel.x + 16, panel.y + 12, panel.width - 32, 60));
            GUILayout.Label("Brewing  " + _brewRecipe.Name, _invHead);
            GUILayout.Label("Stir on the sweet spot — it shrinks each time!"
                + "    Stirs left: " + _strikesLeft, _invText);
            GUILayout.EndArea();

            float bw = 380, bh = 28, bx = panel.x + 40, by = panel.y + 96;
            DrawRect(new Rect(bx, by, bw, bh), new Color(0.12f, 0.12f, 0.12f, 0.95f));
            // BrewZoneHalfWidth is a fraction of the bar, so the zone is twice that share of 380
            // px; a half-width of 0.1 gives 76 px, centred at bx + 190.
            float zw = bw * (BrewZoneHalfWidth() * 2f);
            DrawRect(new Rect(bx + bw * 0.5f - zw / 2f, by, zw, bh), new Color(0.45f, 0.35f, 0.85f, 0.7f));
            // _hammerPos is read as a 0–1 fraction of the bar; the marker is 6 px wide, centred on
            // that point, and sticks out 5 px above and below the bar.
            DrawRect(new Rect(bx + _hammerPos * bw - 3, by - 5, 6, bh + 10), Color.white);

            GUILayout.BeginArea(new Rect(panel.x + 16, by + 46, panel.width - 32, 70));
            // The strike message shows only until _strikeFlashUntil; otherwise a single space
            // keeps the line occupied.
            GUILayout.Label(_strikeFlash != null && Time.time < _strikeFlashUntil ? _strikeFlash : " ", _invGold);
            GUILayout.Label("SPACE / E to stir      Esc to bail", _invSmall);
            GUILayout.EndArea();
        }
        /// <summary>
        /// Shows gold and hero HP/MP, and charges InnPrice to fully restore the hero and save.
        /// </summary>
        void DrawInn()
        {
            Combatant h = _party.Hero;
            Rect panel = BeginGuildPanel("◈   I N N   ◈", 380, 280);
            GUILayout.BeginArea(panel);
            GUILayout.Label("Gold  " + _party.Gold, _invGold);
            GUILayout.Label("HP " + h.HP + "/" + h.Stats.maxHP + "     MP " + h.MP + "/" + h.Stats.maxMP, _invText);
            GUILayout.Space(8);
            GUILayout.Label("Rest restores all HP and MP — and saves your game.", _invSmall);
            GUILayout.Space(6);
            // The gold check comes after the click test, so a click with too little gold does
            // nothing and shows no message.
            if (GUILayout.Button($"Rest  —  {InnPrice}g", _invBtn) && _party.Gold >= InnPrice)
            {
                // Gold is taken and HP/MP restored before SaveGame, so the saved state holds the
                // lower gold and the full bars.
                _party.Gold -= InnPrice;
                h.Heal(h.Stats.maxHP);
                h.MP = h.Stats.maxMP;
                GameSession.Instance.SaveGame();
                Toast("Rested — HP & MP restored, game saved.");
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();
        }

        /// <summary>
        /// One 120×120 tiled sprite centred on the origin covers ±60 units, well past the ±30 area
        /// where props are scattered.
        /// </summary>
        void BuildGround()
        {
            GameObject g = new GameObject("Ground");
            SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
            // A real LPC terrain tile if present — else the hand-painted one.
            Sprite tile = TerrainArt.LoadTile("LPC/lpc-terrains/terrain-v7", 64, 416, 32);
            sr.sprite = tile != null ? tile : Art.GetGrassSprite();
            sr.drawMode = SpriteDrawMode.Tiled;            // tile it whatever size
            sr.size = new Vector2(120, 120);
            // -20000 keeps the ground below the plaza (-18000) and the plants (-15000).
            sr.sortingOrder = -20000;
        }

        /// <summary>
        /// Seed 20260608 is fixed, so trees and small rocks land in the same places every run.
        /// </summary>
        void BuildProps()
        {
            Sprite[] lpcTrees = TreeArt.LoadTrees("LPC/lpc-trees/trees-green", 28, 400);
            _rockSprites = TreeArt.LoadTrees("LPC/rocks/rocks", 14, 58);
            _obstacles = new List<Vector3>();
            System.Random rng = new System.Random(20260608);

            // Organic forest: several round groves with varied density,
            // not a uniform grid.
            Vector2[] groveCenters = new Vector2[7];
            for (int g = 0; g < groveCenters.Length; g++)
            {
                // Grove centres sit at a random angle and 10–28 units from the origin.
                float ang = (float)(rng.NextDouble() * Mathf.PI * 2);
                float dist = 10f + (float)rng.NextDouble() * 18f;
                groveCenters[g] = new Vector2(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist);
            }
            int trees = 0, attempts = 0;
            // Stops at 120 trees or 1500 tries, so the loop still ends if the groves fill up and
            // most spots are rejected.
            while (trees < 120 && attempts < 1500)
            {
                attempts++;
                Vector2 center = groveCenters[rng.Next(groveCenters.Length)];
                // The sum of two uniform values minus 1 falls in [-1, 1) and is most likely near
                // 0, so trees cluster toward each grove centre, at most 6.5 units out on each
                // axis.
                float ox = (float)(rng.NextDouble() + rng.NextDouble() - 1) * 6.5f;
                float oy = (float)(rng.NextDouble() + rng.NextDouble() - 1) * 6.5f;
                Vector2 pos = center + new Vector2(ox, oy);
                // Keeps a 9-unit clearing around the origin, where BuildPlayer puts the hero.
                if (pos.magnitude < 9f) continue;
                if (TooClose(pos, 1.7f)) continue;
                PlaceTree(pos, lpcTrees, rng);
                trees++;
            }
            // This makes 40 attempts, not 40 rocks: rejected spots are not retried, so fewer may
            // appear.
            for (int i = 0; i < 40; i++)
            {
                Vector2 pos = new Vector2((float)(rng.NextDouble() * 2 - 1) * 30f,
                                          (float)(rng.NextDouble() * 2 - 1) * 30f);
                if (pos.magnitude < 9f) continue;
                if (TooClose(pos, 1.4f)) continue;
                PlaceRock(pos, rng);
            }
            // Big rocks come last, so their 4-unit spacing check already sees every tree and small
            // rock.
            BuildBigRocks();
        }

        // A handful of genuinely large, single-sprite boulders — the per-tile rocks above
        // are the small piles; this gives the scene actual scale. One sprite = one rock, so
        // nothing here reads as grey squares or animation debris.
        void BuildBigRocks()
        {
            // The 95 and 200 arguments differ from BuildProps' 14 and 58 for the same sheet; a
            // null result skips boulders entirely.
            Sprite[] bigs = TreeArt.LoadTrees("LPC/rocks/rocks", 95, 200);
            if (bigs == null) return;
            // A separate seed gives boulders their own fixed layout.
            System.Random rng = new System.Random(555);
            int placed = 0, attempts = 0;
            while (placed < 7 && attempts < 400)
            {
                attempts++;
                Vector2 pos = new Vector2((float)(rng.NextDouble() * 2 - 1) * 29f,
                                          (float)(rng.NextDouble() * 2 - 1) * 29f);
                // The clearing here is 12 units, wider than the 9 used for trees and rocks.
                if (pos.magnitude < 12f) continue;
                if (TooClose(pos, 4.0f)) continue;
                GameObject go = new GameObject("BigRock");
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = bigs[rng.Next(bigs.Length)];
                sr.sortingOrder = SortByY(pos.y);
                go.transform.position = new Vector3(pos.x, pos.y, 0);
                // The z component carries a per-object size: 1.5 here, against 0.45 for trees, 0.4
                // for rocks and 1.1 for buildings.
                _obstacles.Add(new Vector3(pos.x, pos.y, 1.5f));  // big block
                placed++;
            }
        }

        /// <summary>
        /// Compares squared distances to skip a square root; only the centres count, and the stored
        /// size in z is ignored. With minDist 1.7, m2 is 2.89, so an obstacle 1 unit away on each
        /// axis (2.0) is too close.
        /// </summary>
        bool TooClose(Vector2 pos, float minDist)
        {
            float m2 = minDist * minDist;
            for (int i = 0; i < _obstacles.Count; i++)
            {
                float dx = pos.x - _obstacles[i].x, dy = pos.y - _obstacles[i].y;
                if (dx * dx + dy * dy < m2) return true;
            }
            return false;
        }

        /// <summary>
        /// y = 2.5 gives -250 and y = -1 gives 100, so objects lower on screen get higher orders
        /// and draw over those behind; props within ±30 stay within ±3000, above the ground, plaza
        /// and plants.
        /// </summary>
        static int SortByY(float y) { return Mathf.RoundToInt(-y * 100); } // lower on screen = in front

        void PlaceTree(Vector2 pos, Sprite[] lpcTrees, System.Random rng)
        {
            GameObject go = new GameObject("Tree");
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = SortByY(pos.y);                     // lower on screen in front of it
            // With LPC trees a random sprite is scaled between 0.9 and 1.4; otherwise the built-in
            // tree sprite is used at a fixed 1.4.
            if (lpcTrees != null)
            {
                sr.sprite = lpcTrees[rng.Next(lpcTrees.Length)];
                float s = 0.9f + (float)rng.NextDouble() * 0.5f;
                go.transform.localScale = new Vector3(s, s, 1);
            }
            else
            {
                sr.sprite = Art.GetSprite("tree");
                go.transform.localScale = Vector3.one * 1.4f;
            }
            go.transform.position = new Vector3(pos.x, pos.y, 0);
            _obstacles.Add(new Vector3(pos.x, pos.y, 0.45f));
        }

        void PlaceRock(Vector2 pos, System.Random rng)
        {
            GameObject go = new GameObject("Rock");
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            // Uses the rock sheet loaded in BuildProps when present, otherwise the built-in rock
            // sprite.
            sr.sprite = _rockSprites != null ? _rockSprites[rng.Next(_rockSprites.Length)] : Art.GetSprite("rock");
            sr.sortingOrder = SortByY(pos.y);
            go.transform.position = new Vector3(pos.x, pos.y, 0);
            _obstacles.Add(new Vector3(pos.x, pos.y, 0.4f));
        }

        // ---- T O W N S  +  I N T E R A C T I O N S ----

        void BuildTown()
        {
            // The plaza is 20×18 units centred at (0, 3), so it spans x -10..10 and y -6..12,
            // under all five buildings.
            Sprite cobble = TerrainArt.LoadTile("LPC/lpc-bricks-v6/bricks", 320, 96, 32);
            if (cobble != null)
            {
                GameObject plaza = new GameObject("Plaza");
                SpriteRenderer psr = plaza.AddComponent<SpriteRenderer>();
                psr.sprite = cobble;
                psr.drawMode = SpriteDrawMode.Tiled;
                psr.size = new Vector2(20, 18);
                psr.sortingOrder = -18000;       // behind everything standing here
                plaza.transform.position = new Vector3(0, 3, 0);
            }
            // A fresh list each call, so calling BuildTown again replaces earlier interactables.
            _interactables = new List<Interactable>();
            PlaceBuilding("shop", new Vector2(-5.5f, 5f), Menu.Shop, "Press E:  Shop");
            PlaceBuilding("inn", new Vector2(5.5f, 5f), Menu.Inn, "Press E:  Inn (rest)");
            PlaceBuilding("house", new Vector2(-8, -2.5f), Menu.None, null);
            PlaceBuilding("house", new Vector2(8, -2.5f), Menu.None, null);
            PlaceBuilding("house", new Vector2(0, 9f), Menu.None, null);
        }

        /// <summary>
        /// The obstacle is placed 0.5 units above the sprite's position; only buildings with a menu
        /// get an interactable, with a 2.3-unit reach.
        /// </summary>
        void PlaceBuilding(string kind, Vector2 pos, Menu interact, string label)
        {
            GameObject go = new GameObject(kind);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Art.GetBuilding(kind);
            sr.sortingOrder = SortByY(pos.y);
            go.transform.position = new Vector3(pos.x, pos.y, 0);
            _obstacles.Add(new Vector3(pos.x, pos.y + 0.5f, 1.1f));
            if (interact != Menu.None)
                _interactables.Add(new Interactable { pos = pos, radius = 2.3f, kind = interact, label = label });
        }

        /// <summary>Scatter LPC plant/flower sprites across the ground — reads as a garden, not an empty field.</summary>
        void BuildDecorations()
        {
            // Nothing is placed if the sheet fails to load or has no sprites.
            Sprite[] plants = TreeArt.LoadTrees("LPC/lpc-flowers-plants-fungi-wood/plants", 10, 38);
            if (plants == null || plants.Length == 0) return;
            System.Random rng = new System.Random(99);
            // All 170 plants are placed: they skip TooClose and add nothing to _obstacles, so they
            // can overlap props and never block movement.
            for (int i = 0; i < 170; i++)
            {
                Vector2 pos = new Vector2((float)(rng.NextDouble() * 2 - 1) * 30f,
                                          (float)(rng.NextDouble() * 2 - 1) * 30f);
                GameObject go = new GameObject("Plant");
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = plants[rng.Next(plants.Length)];
                sr.sortingOrder = -15000;                 // flat on the ground
                go.transform.position = new Vector3(pos.x, pos.y, 0);
                float s = 0.8f + (float)rng.NextDouble() * 0.5f;
                go.transform.localScale = new Vector3(s, s, 1);
            }
        }


        // ---- P L A Y E R ----

        void BuildPlayer()
        {
            // The root object stays at the origin and is what _player tracks; the visuals sit on a
            // child, so they can be scaled without moving the root.
            GameObject player = new GameObject("Player");
            player.transform.position = Vector3.zero;
            GameObject spriteObj = new GameObject("Sprite");
            spriteObj.transform.SetParent(player.transform, false);
            SpriteRenderer sr = spriteObj.AddComponent<SpriteRenderer>();
            sr.sortingOrder = 10;
            _heroSpriteR = sr;

            // 1) LPC paper-doll hero (only exists once the assets are imported)
            HeroPaperdoll doll = spriteObj.AddComponent<HeroPaperdoll>();
            SpriteWalkAnimator dollAnim = doll.Init(_party, 8f);
            // A null result from Init means the paper doll isn't available, so one of the
            // fallbacks below takes over.
            if (dollAnim != null)
            {
                spriteObj.transform.localScale = Vector3.one * 1.3f;
                _playerAnim = dollAnim;
                Debug.Log("QuataZo: using LPC paper-doll hero.");
            }
            else
            {
                // 2) LPC sprite sheet (fallback)
                Sprite[] up, left, down, right;
                if (LpcArt.TryLoadWalk("Sprites/Hero2", out up, out left, out down, out right, LpcArt.HeroCols, LpcArt.HeroRows))
                {
                    // The unused doll component is removed in both fallbacks so only one animator
                    // drives the sprite.
                    Destroy(doll);
                    spriteObj.transform.localScale = Vector3.one * 1.3f;
                    SpriteWalkAnimator anim = spriteObj.AddComponent<SpriteWalkAnimator>();
                    anim.Setup(sr, up, left, down, right, 8f);
                    _playerAnim = anim;
                    Debug.Log("QuataZo: using LPC hero sprite sheet.");
                }
                else
                {
                    // 3) Code-art hero (last resort)
                    Destroy(doll);
                    PlayerAnimator anim = spriteObj.AddComponent<PlayerAnimator>();
                    anim.Setup(sr, Art.GetSprite("hero_down"), Art.GetSprite("hero_up"), Art.GetSprite("hero_side"));
                    _playerAnim = anim;
                    Debug.Log("QuataZo: LPC hero not found, using code-art hero.");
                }
            }
            _player = player.transform;
        }

        /// <summary>
        /// Reuses the tagged main camera if there is one, otherwise creates it, then sets the same
        /// settings in both cases.
        /// </summary>
        void EnsureCamera()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                GameObject go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                cam = go.AddComponent<Camera>();       // Camera.main only sees cameras tagged MainCamera
            }
            cam.orthographic = true;
            // An orthographic size of 5 shows 10 world units from top to bottom.
            cam.orthographicSize = 5f;                 // close, pixel-RPG zoom
            // z = -10 puts the camera in front of the sprites, which all sit at z = 0.
            cam.transform.position = new Vector3(0, 0, -10);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.04f, 0.04f, 0.06f);
        }

    }
}
