using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.SceneManagement;
using QuataZo.Combat;
using QuataZo.World;
using QuataZo.Professions;

namespace QuataZo
{
    /// <summary>Sets up the scene it sits in: the painted or procedural world, the
    /// hero and camera, services, enemies, portals and ambience.</summary>
    public partial class GameManager : MonoBehaviour
    {
        PlayerParty _party;
        [Tooltip("Use a hand-painted Tilemap world (Ground/Solid) instead of the procedural one.")]
        public bool usePaintedWorld;

        [Tooltip("Seconds before a defeated enemy respawns at its marker (0 = never respawn).")]
        public float enemyRespawnSeconds;

        [Tooltip("Save the game when this scene loads. Tick on the safe Town hub.")]
        public bool autosaveOnEnter;

        Overworld _overworld;
        BattleSystem _battle;
        bool _inCoopBattle;
        bool _coopResultApplied;
        Vector2 _coopLogScroll;
        Transform _player; IWalkAnimator _playerAnim; SpriteRenderer _heroSpriteR;
        List<Vector3> _obstacles;
        Sprite[] _rockSprites;
        List<OverworldEnemy> _enemies;
        OverworldEnemy _activeEnemy;

        // ---- Painted-world scenes (read hand-painted Ground/Solid Tilemaps) ----
        Tilemap _ground;
        Tilemap _solid;
        List<ScenePortal> _portals;
        bool _loadingScene;
        List<DoorWarp> _doorWarps;     // thresholds that TP between floors of a building
        float _warpGraceUntil;         // no step-on warps for a moment after arriving
        WareType _vendorType;
        string _vendorTitle;
        List<Interactable> _interactables;
        List<ResourceNode> _nodes;     // gathering nodes — mine / harvest
        Menu _menu = Menu.None;
        string _promptLabel;
        /// <summary>Hides world labels + the HUD + minimap while a panel is open, so the
        /// modal stands on its own instead of fighting the scene.</summary>
        public static bool HudHidden;

        string _dialogueText;
        string _dialogueSpeaker;

        GUIStyle _menuStyle;
        float _toastUntil;

        // ---------- Forge timing minigame ---------- //
        /// <summary>The forge takes ForgeStrikes hammer beats; quality is the average
        /// of the strikes.</summary>
        const int ForgeStrikes = 3;
        CraftRecipe _forgeRecipe;
        BrewRecipe _brewRecipe;
        float _hammerPos;
        int _strikesLeft;
        float _qualitySum;
        string _strikeFlash;
        float _strikeFlashUntil;

        // ---------- Scene fade ---------- //
        /// <summary>Fade in on every scene entry, fade out before a scene change, so
        /// floor-to-floor travel doesn't pop.</summary>
        const float FadeSeconds = 0.35f;
        Texture2D _fadeTex;

        // ---------- Inn / shop prices ---------- //
        const int PotionPrice = 12;
        const int InnPrice = 8;

        AmbientLife _ambient;
        WeatherController _weather;
        Vector3 _entrancePos;
        static bool _welcomeShown;
        float _nextTipAt;

        GUIStyle _doorBeaconStyle;

        List<Shrine> _shrines;
        List<Container> _containers;
        System.Random _uniqueRoll;
        TileBase _solidMarker;      // a blank tile in the Solid layer = "force solid"
        /// <summary>
        /// These are static, so the generated sprites are built once and reused across scene loads.
        /// </summary>
        static Sprite _barrierSprite;
        static Sprite _waymarkerSprite;
        static Sprite _goldPileSprite;

        // Minimap texture and the tile bounds it covers.
        Texture2D _mmTex;
        BoundsInt _mmBounds;
        bool _mmOn;

        // Menu gets a guard after opening so the same E/click that opens it can't
        // immediately close it.
        float _menuOpenedAt;

        GUIStyle _hudStyle;
        GUIStyle _badgeStyle;

        int _onlineCount;
        float _onlineLineNext;
        bool _quickChat;
        GUIStyle _promptStyle;
        float _objNext;
        Vector2 _questScroll;
        bool _qmAvail;
        bool _qmReady;
        float _qmNext;
        bool _questsRemote;
        int _riftAvatarHP;
        static bool _bossRallied;
        const float AutosaveSeconds = 180f;
        float _nextAutosave;
        string _petNameEdit;
        Vector2 _stableScroll;
        Vector2 _lbScroll;
        GUIStyle _floatStyleCoop;
        Vector2 _lobbyScroll;
        float _bannerUntil;
        string _bannerText;
        float _encounterFlashUntil;
        int _rivalSel;
        Vector2 _empireScroll;
        Vector2 _trainScroll;
        GUIStyle _toastStyle;
        GUIStyle _qmStyle;
        GUIStyle _pcStyle;
        GUIStyle _pcShadow;
        GUIStyle _onlineStyle;
        GUIStyle _bannerStyle;
        GUIStyle _bannerShadow;
        Texture2D _uiTex;
        Sprite _heroPortrait;
        GUIStyle _invTitle;
        GUIStyle _invHead;
        GUIStyle _invText;
        GUIStyle _invSmall;
        GUIStyle _invGold;
        GUIStyle _invBtn;
        GUIStyle _invCard;
        Texture2D _cardTex;
        Vector2 _invBagScroll;
        Vector2 _invMatScroll;
        Vector2 _invBuybackScroll;
        Vector2 _marketScroll;
        Vector2 _bizScroll;

        void Start()
        {
            _party = GameSession.Instance.Party;
            GameSession.Instance.VisitedScenes.Add(SceneManager.GetActiveScene().name);
            // Saving happens before any of this scene's setup, so the save reflects the state on
            // arrival.
            if (autosaveOnEnter) GameSession.Instance.SaveGame();
            if (!string.IsNullOrEmpty(musicTrack)) AudioManager.Instance.PlayMusic(musicTrack);
            _bannerText = RegionDisplayName(SceneManager.GetActiveScene().name);
            // Unscaled time keeps the 4-second region banner counting down even while the game is
            // paused with timeScale 0.
            if (_bannerText != null) _bannerUntil = Time.unscaledTime + 4f;
            var marketNews = Rivals.TickPressure(_party);
            if (marketNews != null) Toast(marketNews, 5f);
            foreach (var q in Quests.OnVisitScene(_party, SceneManager.GetActiveScene().name))
                Toast("◈ " + q, 4.5f);
            // Tell the hero about the world boss: spoils waiting to be claimed, or a
            // fight in progress (once per session).
            CoopSession.Instance.EnsureWorld();
            // The callback may arrive after Start has returned, and a null result means nothing is
            // shown. Spoils are only announced to a hero who dealt damage and has not claimed yet.
            CoopClient.Instance.FetchWorldBoss(b =>
            {
                if (b == null) return;
                if (b.defeated && b.yourDamage > 0 && !b.yourClaimed)
                    Toast("★ The realm has slain " + b.name + "! Claim your spoils at the Rift in Town.", 6f);
                else if (!b.defeated && b.pct < 100f && !_bossRallied)
                {
                    _bossRallied = true;
                    Toast($"★ {b.name} bleeds at {b.pct:0.#}% — the realm needs you at the Rift in Town!", 6f);
                }
            });
            // A first-time player gets one pointer to the Quest Board.
            if (_party.QuestsDone.Count == 0 && _party.QuestsActive.Count == 0
                && !PlayerPrefs.HasKey("tip_quests"))
            {
                PlayerPrefs.SetInt("tip_quests", 1);
                _tips.Enqueue("The QUEST BOARD in the Town plaza has work for a hero — look for the ! marker.");
            }
            ApplyDisplayPrefs();
            // _welcomeShown is static, so the earnings summary is checked once per session, on the
            // first scene with businesses. Nothing is shown when nothing is pending.
            if (!_welcomeShown && _party.Businesses.Count > 0)
            {
                _welcomeShown = true;
                int gold = 0, mats = 0;
                foreach (var b in _party.Businesses) { gold += b.PendingGold; mats += b.PendingMaterial; }
                if (gold > 0 || mats > 0)
                    Toast($"While you were away your businesses earned ~{gold}g" + (mats > 0 ? $" and {mats} materials" : "") + " — collect at the Steward.");
            }
            if (!PlayerPrefs.HasKey("tips_seen"))
            {
                _tips.Enqueue("Welcome to QuataZo! Move with W A S D.");
                _tips.Enqueue("Walk up to people and signs, then press E to talk.");
                _tips.Enqueue("Follow the GOLD waymarkers (◆ / arrows) to travel to other regions!");
                _tips.Enqueue("Press M for the world map — roads lead to every region.");
                _tips.Enqueue("Esc = menu · I = inventory · G = gear. Good luck, hero!");
            }
            LpcArt.HalfRes = false;
            // This is set before the painted-world steps because the gate, rift and waymarker
            // visuals built later read it to pick their sorting order.
            Overworld.CustomAxisSort = usePaintedWorld;
            if (usePaintedWorld)
            {
                // The painted world has no procedural props, but the list must exist before
                // SetObstacles is handed it below.
                _obstacles = new List<Vector3>();
                StartCoroutine(FadeIn());
                // Each of these talks to the scene's art — if one fails, the rest
                // still have to run.
                Safe(BuildPlayer, "hero");
                Safe(EnsureCamera, "camera");
                // Overworld handles movement; random encounters are switched off.
                _overworld = gameObject.AddComponent<Overworld>();
                _overworld.Init(_player, _playerAnim, null);
                _overworld.SetObstacles(_obstacles);
                _overworld.encounterChancePerTile = 0f;
                _overworld.worldBound = 9999f;   // bounded by painted Solid collision instead

                Safe(SetupPaintedWorld, "map layout");
                // The battle system stays disabled until a fight begins.
                _battle = gameObject.AddComponent<BattleSystem>();
                _battle.enabled = false;
                // The list is created outside Safe, so it stays non-null even when the enemy-spawn
                // step throws or spawnEnemies is off.
                _enemies = new List<OverworldEnemy>();
                Safe(ShuffleDungeonContents, "dungeon shuffle");
                if (spawnEnemies) Safe(BuildEnemiesFromMarkers, "enemy spawns");
                Safe(BuildPaintedInteractables, "interactables");
                Safe(RebuildBusinessPlots, "business plots");
                Safe(SpawnPetFollower, "pet follower");
                Safe(GatherPortals, "portals");
                Safe(BuildMinimap, "minimap");
                // Ambience runs last because SetupAmbient reads _doorWarps and _interactables,
                // which GatherPortals and BuildPaintedInteractables fill in. Moving it earlier
                // would leave the glow spots empty.
                Safe(SetupAmbient, "ambience");
                Safe(SpawnInfestations, "infestations");
                // Returning here skips the procedural builders below.
                return;
            }

            StartCoroutine(FadeIn());
            BuildGround();
            BuildProps();
            BuildTown();
            BuildDecorations();
            BuildPlayer();
            EnsureCamera();

            _overworld = gameObject.AddComponent<Overworld>();
            _overworld.Init(_player, _playerAnim, null);
            _overworld.SetObstacles(_obstacles);
            // Enemies on the map start fights, so random encounters are off here too.
            _overworld.encounterChancePerTile = 0f;

            _battle = gameObject.AddComponent<BattleSystem>();
            _battle.enabled = false;

            _enemies = new List<OverworldEnemy>();
            if (spawnEnemies) BuildEnemies();

            GatherPortals();
            Safe(SetupAmbient, "ambience");
        }

        /// <summary>Wire up the ambient effects. The Biome on the scene's
        /// WeatherController decides what they look like.</summary>
        void SetupAmbient()
        {
            var weather = FindFirstObjectByType<WeatherController>();
            _ambient = gameObject.AddComponent<AmbientLife>();
            // Without a WeatherController in the scene, the ambience falls back to the
            // VeridianField biome.
            _ambient.Setup(SceneManager.GetActiveScene().name, weather != null ? weather.biome : Biome.VeridianField);

            // Tiny warm glows for architectural details — portals, services,
            // interactables. Adds the "magical world" feel without per-scene art.
            var glowSpots = new List<Vector3>();
            // Either list may still be null if its setup step failed or never ran. A door warp may
            // also have been destroyed since it was gathered.
            if (_doorWarps != null)
                foreach (var w in _doorWarps)
                    if (w != null) glowSpots.Add(w.transform.position);
            if (_interactables != null)
                foreach (var i in _interactables)
                    glowSpots.Add(new Vector3(i.pos.x, i.pos.y, 0f));
            _ambient.SetGlowSpots(glowSpots);

            // Chimney smoke only in Town, over the shop, inn, smithy and alchemist.
            if (SceneManager.GetActiveScene().name == "Town" && _interactables != null)
            {
                var smokeSpots = new List<Vector3>();
                foreach (var i in _interactables)
                {
                    if (i.kind == Menu.Shop || i.kind == Menu.Inn ||
                        i.kind == Menu.Blacksmith || i.kind == Menu.Alchemy)
                        smokeSpots.Add(new Vector3(i.pos.x + 0.8f, i.pos.y + 2.6f, 0f));
                }
                _ambient.SetSmokeSpots(smokeSpots);
            }
        }

        // ---------- Painted world mode ---------- //

        void SetupPaintedWorld()
        {
            var ground = GameObject.Find("Ground");
            var groundMap = ground != null ? ground.GetComponent<Tilemap>() : null;
            var solidGo = GameObject.Find("Solid");
            var solidMap = solidGo != null ? solidGo.GetComponent<Tilemap>() : null;

            if (groundMap != null)
            {
                // Pin the ground layer to be drawn first, behind everything else,
                // so it can never get sorted above a fence, a tower or a tree.
                var gr = groundMap.GetComponent<TilemapRenderer>();
                // -10000 sits well below the Objects layer at 0 and the Overhead layer at 30000,
                // leaving room for anything sorted in between.
                if (gr != null) gr.sortingOrder = -10000;

                // CompressBounds trims the tilemap's editor bounds down to just the
                // painted area, so the hero starts in the middle of what was drawn.
                groundMap.CompressBounds();
                var b = groundMap.cellBounds;
                // The midpoint uses integer division on cell coordinates, and cellBounds' max is
                // exclusive. For example, xMin 0 and xMax 20 give column 10, and xMin -21 and xMax
                // 0 give -10, because C# truncates toward zero.
                var mid = new Vector3Int((b.xMin + b.xMax) / 2, (b.yMin + b.yMax) / 2, 0);
                var centre = groundMap.GetCellCenterWorld(mid);
                PlaceHeroAtEntrance(new Vector3(centre.x, centre.y, 0f));
            }
            else
            {
                Debug.LogWarning("Painted world ON, but no Tilemap named 'Ground' was found.");
            }

            if (solidMap != null)
            {
                var sr = solidMap.GetComponent<TilemapRenderer>();
                if (sr != null) sr.enabled = false;   // collision layer only — don't draw it
                // Compress so a single “force-solid” tile near the world edge can't
                // balloon the walkable bounds.
                solidMap.CompressBounds();
                Debug.Log($"Painted world: Solid collision layer found ({solidMap.GetUsedTilesCount()} tiles paint = walls).");
            }
            else
            {
                Debug.Log("Painted world: no 'Solid' tilemap found — nothing will block movement. Add a Tilemap named 'Solid' and paint walls/water on it.");
            }

            _ground = groundMap;
            _solid = solidMap;
            _overworld.SetTilemaps(groundMap, solidMap);
            ConfigurePaintedSorting();
        }

        void ConfigurePaintedSorting()
        {
            var cam = Camera.main;
            if (cam != null)
            {
                cam.transparencySortMode = TransparencySortMode.CustomAxis;
                // With a (0, 1, 0) axis, sprites higher on screen are drawn behind lower ones.
                // This lets the hero pass in front of or behind objects by position alone.
                cam.transparencySortAxis = new Vector3(0f, 1f, 0f);
            }
            var objects = GameObject.Find("Objects");
            var objR = objects != null ? objects.GetComponent<TilemapRenderer>() : null;
            if (objR != null)
            {
                objR.mode = TilemapRenderer.Mode.Individual;   // per-tile Y-sort
                objR.sortingOrder = 0;
            }
            var overhead = GameObject.Find("Overhead");
            var ohR = overhead != null ? overhead.GetComponent<TilemapRenderer>() : null;
            if (ohR != null) ohR.sortingOrder = 30000;   // canopy/eaves always over the hero
        }

        /// <summary>Puts the hero at the requested spawn point, else at the "Start"
        /// marker, else at the spawn nearest the fallback, else at the fallback.</summary>
        void PlaceHeroAtEntrance(Vector3 fallback)
        {
            var spawnPoints = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);

            // Targeted travel: a door set a name, honour it (matching interior→exterior ids).
            string want = GameSession.Instance.NextSpawnId;
            if (!string.IsNullOrEmpty(want))
            {
                foreach (var s in spawnPoints)
                    if (s.Id == want) { _player.position = _entrancePos = new Vector3(s.transform.position.x, s.transform.position.y, 0f); GameSession.Instance.NextSpawnId = null; return; }
                Debug.LogWarning("No SpawnPoint with Id '" + want + "' in this scene — using the default spawn.");
            }

            // Prefer the "Start" marker, else the spawn nearest the fallback. "In_"
            // and "Out_" markers belong to door travel and are skipped.
            SpawnPoint best = null;
            float bestDist = float.MaxValue;
            foreach (var s in spawnPoints)
            {
                // A spawn with a null Id is not skipped here. It can never match "Start", so it
                // only competes on distance.
                if (s.Id != null && (s.Id.StartsWith("In_") || s.Id.StartsWith("Out_"))) continue;
                // A "Start" marker wins over any nearer spawn already seen. If several markers are
                // named "Start", the first one returned wins, and FindObjectsSortMode.None gives
                // no fixed order.
                if (s.Id == "Start") { best = s; break; }
                Vector3 d = s.transform.position - fallback;
                // The squared distance is enough for picking the nearest spawn, since squaring
                // keeps the order and avoids a square root.
                float dist = d.sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = s; }
            }
            if (best != null) _player.position = _entrancePos = new Vector3(best.transform.position.x, best.transform.position.y, 0f);
            else _player.position = _entrancePos = fallback;
        }

        /// <summary>
        /// Runs one setup step and swallows any exception after logging it and showing a 5-second
        /// toast. The remaining steps still run, so the scene can end up partly built.
        /// </summary>
        void Safe(Action step, string what)
        {
            try { step(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Toast("⚠ Part of this area failed to load (" + what + ") — it was reported automatically.", 5f);
            }
        }

        void BuildPaintedInteractables()
        {
            _interactables = new List<Interactable>();
            foreach (var s in FindObjectsByType<ServicePoint>(FindObjectsSortMode.None))
            {
                // ServicePoint is open to designers; anything unrecognized is treated
                // as the shop rather than silently doing nothing on approach.
                Menu menu; string verb; var vendor = WareType.Weapon;
                switch (s.kind)
                {
                    case ServiceKind.Inn:        menu = Menu.Inn;        verb = "Press E — Rest at the Inn"; break;
                    case ServiceKind.Blacksmith: menu = Menu.Blacksmith; verb = "Press E — Blacksmith (forge)"; break;
                    case ServiceKind.Weaponsmith:  menu = Menu.Vendor; verb = "Press E — Weaponsmith (sell weapons)"; vendor = WareType.Weapon; break;
                    case ServiceKind.Armoursmith:  menu = Menu.Vendor; verb = "Press E — Armoursmith (sell armour)"; vendor = WareType.Armor; break;
                    case ServiceKind.Outfitter:    menu = Menu.Armory; verb = "Press E — Outfitter (buy gear)"; break;
                    case ServiceKind.Alchemist:  menu = Menu.Alchemy;    verb = "Press E — Alchemist (brew potions)"; break;
                    case ServiceKind.Mystic:     menu = Menu.Mystic;     verb = "Press E — Mysterious Trader"; break;
                    case ServiceKind.Steward:    menu = Menu.Business;   verb = "Press E — Steward (manage businesses)"; break;
                    case ServiceKind.Market:     menu = Menu.Market;     verb = "Press E — Market (sell goods)"; break;
                    case ServiceKind.JobBoard:   menu = Menu.Contracts;  verb = "Press E — Job Board (guild contracts)"; break;
                    case ServiceKind.QuestBoard: menu = Menu.Quests;     verb = "Press E — Quest Board"; break;
                    // The board and a quest giver both open the same Quests menu. Only the prompt
                    // differs.
                    case ServiceKind.QuestGiver: menu = Menu.Quests;     verb = "Press E — Talk (quests)"; break;
                    case ServiceKind.Rift:       menu = Menu.Rift;       verb = "Press E — World Boss Rift"; break;
                    case ServiceKind.Trainer:    menu = Menu.Training;   verb = "Press E — Battle Trainer (learn abilities)"; break;
                    default:                     menu = Menu.Shop;       verb = "Press E — Shop"; break;
                }
                _interactables.Add(new Interactable { pos = s.transform.position, radius = s.radius, kind = menu, label = verb, vendor = vendor });
                if (s.kind == ServiceKind.Rift)
                {
                    // The place reads as a thing, not a legend on a map.
                    var vis = new GameObject("RiftVisual") { transform = { position = s.transform.position, localScale = new Vector3(1.4f, 2.0f, 1f) } };
                    var rsr = vis.AddComponent<SpriteRenderer>();
                    rsr.sprite = BarrierSprite();
                    rsr.color = new Color(0.6f, 0.15f, 0.95f, 0.55f);
                    // The value 0 in the painted world lets the Y-sort place the rift. The value
                    // 400 in the procedural world draws it above most scenery.
                    rsr.sortingOrder = Overworld.CustomAxisSort ? 0 : 400;
                    vis.AddComponent<GatePulse>();
                }
            }
            _nodes = new List<ResourceNode>(FindObjectsByType<ResourceNode>(FindObjectsSortMode.None));
            foreach (var g in FindObjectsByType<DungeonGate>(FindObjectsSortMode.None))
            {
                // The gate's dungeonIndex rides along in index, so the Dungeon menu knows which
                // dungeon to enter.
                _interactables.Add(new Interactable { pos = g.transform.position, radius = g.radius, kind = Menu.Dungeon,
                    label = "Press E — Enter " + g.displayName + "  (dungeon)", index = g.dungeonIndex });
                // A visible purple glow around each gate so it reads as a portal.
                var portal = new GameObject("DungeonMaw") { transform = {
                    position = g.transform.position, localScale = new Vector3(1.6f, 1.2f, 1f) } };
                var gsr = portal.AddComponent<SpriteRenderer>();
                gsr.sprite = BarrierSprite();
                gsr.color = new Color(0.15f, 0.05f, 0.3f, 0.6f);
                gsr.sortingOrder = Overworld.CustomAxisSort ? 0 : 350;
                portal.AddComponent<GatePulse>();
            }
            foreach (var p in FindObjectsByType<SignPost>(FindObjectsSortMode.None))
                _interactables.Add(new Interactable { pos = p.transform.position, radius = p.radius, kind = Menu.Dialogue, label = string.IsNullOrEmpty(p.speaker) ? "Press E — Read" : "Press E — Talk", text = p.text, speaker = p.speaker });
        }

        void GatherPortals()
        {
            _portals = new List<ScenePortal>(FindObjectsByType<ScenePortal>(FindObjectsSortMode.None));
            _doorWarps = new List<DoorWarp>(FindObjectsByType<DoorWarp>(FindObjectsSortMode.None));
            _shrines = new List<Shrine>(FindObjectsByType<Shrine>(FindObjectsSortMode.None));
            _containers = new List<Container>(FindObjectsByType<Container>(FindObjectsSortMode.None));
            // Gold piles placed without art get the generated gold-pile sprite.
            foreach (var c in _containers)
                if (c.kind == Container.Kind.GoldPile)
                {
                    var pileR = c.GetComponent<SpriteRenderer>();
                    // Only a pile with no sprite is given one, so painted pile art is never
                    // replaced.
                    if (pileR != null && pileR.sprite == null) pileR.sprite = GoldPileSprite();
                }
            foreach (var p in _portals)
            {
                // A portal with no target scene gets no waymarker.
                if (p == null || string.IsNullOrEmpty(p.TargetScene)) continue;
                var marker = new GameObject("Waymarker_" + p.TargetScene);
                marker.transform.position = p.transform.position + new Vector3(0f, -0.45f, 0f);
                marker.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
                var msr = marker.AddComponent<SpriteRenderer>();
                msr.sprite = WaymarkerSprite();
                // Y-sorted in the painted world, drawn high in the procedural one.
                msr.sortingOrder = Overworld.CustomAxisSort ? 0 : 380;
                // A gold sigil floating a head above the step: scene signage,
                // not a character thing.
                var glow = new GameObject("WaymarkerGlow");
                glow.transform.SetParent(marker.transform, false);
                glow.transform.localPosition = new Vector3(0f, 0.88f, 0f);
                glow.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                // The parent marker is scaled 1.5, so the glow ends up 0.16 × 1.5 = 0.24 in world
                // scale. It floats 0.88 × 1.5 = 1.32 units above the marker.
                glow.transform.localScale = new Vector3(0.16f, 0.16f, 1f);
                var gsr = glow.AddComponent<SpriteRenderer>();
                gsr.sprite = BarrierSprite();
                gsr.color = new Color(1f, 0.82f, 0.3f, 0.85f);
                // One order above the marker keeps the glow in front of it when both share a Y
                // position.
                gsr.sortingOrder = msr.sortingOrder + 1;
                glow.AddComponent<GatePulse>();
            }
        }
    }
}
