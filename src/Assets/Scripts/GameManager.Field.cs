/*
 * Runs the field side of a painted scene. BuildEnemiesFromMarkers turns each EnemySpawn marker
 * into an OverworldEnemy holding a factory that builds a freshly scaled combatant; a gatekeeper
 * also writes its cells into the Solid tilemap under a barrier sprite. A contact calls
 * OnEnemyContact, which freezes the field and starts _battle; its callback OnFieldBattleFinished
 * settles a win, a defeat or an escape, releases the field, and on a win takes the foe off
 * _enemies to respawn or destroy it. _enemies is the shared list FreezeField walks, so a foe is
 * out of it while dead and back on respawn. Small sprites are painted from per-pixel functions,
 * and a minimap is built from the Ground and Solid layers.
 */
using System;
using System.Collections;
using QuataZo.Combat;
using QuataZo.Professions;
using QuataZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

namespace QuataZo
{
    /// <summary>Field enemies of a painted scene, the battles they start, and the minimap.</summary>
    public partial class GameManager : MonoBehaviour
    {
        // ===== FIELD BATTLES — walk into a foe, fight it, live with the outcome =====

        /// <summary>A field enemy reached the hero: freeze the world and fight it.</summary>
        private void OnEnemyContact(OverworldEnemy e)
        {
            // A contact during a running battle is ignored, so two foes touching at once start
            // only one fight.
            if (_battle.enabled) return;
            // Kept for OnFieldBattleFinished, which has no argument to learn the foe from.
            _activeEnemy = e;
            _menu = Menu.None;
            // The encounter flash lasts 0.25 s of unscaled time.
            _encounterFlashUntil = Time.unscaledTime + 0.25f;
            FreezeField(true);
            _battle.enabled = true;
            // The companion is set before Begin so the fight starts with it.
            _battle.SetPet(Pets.BuildCompanion(_party));
            // CreateCombatant builds a new combatant on each contact, so a foe met again after an
            // escape comes back at full strength.
            _battle.Begin(_party, e.CreateCombatant(), OnFieldBattleFinished);
        }

        /// <summary>The battle screen's Continue: spoils and quests on a win, the entrance
        /// on a defeat, the foe back home after an escape.</summary>
        private void OnFieldBattleFinished()
        {
            _battle.enabled = false;
            var e = _activeEnemy;
            // Cleared first; the rest uses the local copy.
            _activeEnemy = null;
            FreezeField(false);
            if (_battle.LastBattleWon)
            {
                // Each line Quests.OnKill returns is shown as its own toast.
                foreach (var line in Quests.OnKill(_party, e.Kind)) Toast("◈ " + line, 4.5f);
                if (!string.IsNullOrEmpty(e.GateId))
                {
                    // Recorded in the session so BuildEnemiesFromMarkers skips this gatekeeper on
                    // later loads.
                    GameSession.Instance.DefeatedGates.Add(e.GateId);
                    if (e.GateBarrier != null) Destroy(e.GateBarrier);
                    // Clearing the gate's Solid cells reopens the path; a gate without cells has
                    // an empty rectangle and the loops run zero times.
                    if (_solid != null)
                        for (int x = e.GateCells.xMin; x < e.GateCells.xMax; x++)
                            for (int y = e.GateCells.yMin; y < e.GateCells.yMax; y++)
                                _solid.SetTile(new Vector3Int(x, y, 0), null);
                    AudioManager.Instance.PlaySfx("levelup");
                    Toast("◆ The gatekeeper falls — the way beyond lies open!", 5f);
                }
                if (_party.HasPet) _party.ActivePetRecord.Kills++;
                // TryTame returns the new companion's name, or null when the beast doesn't join.
                string tamed = Pets.TryTame(_party, e.Kind);
                if (tamed != null)
                {
                    Toast("♥ The beast yields — " + tamed + " joins you!  (Esc → Companions)", 5f);
                    SpawnPetFollower();
                }
                // Off the list first, so FreezeField no longer touches it while it is gone.
                _enemies.Remove(e);
                // Only ordinary foes respawn, and only with a positive delay; gatekeepers and
                // infestation members are destroyed.
                if (enemyRespawnSeconds > 0f && string.IsNullOrEmpty(e.GateId) && !IsInfestMember(e)) StartCoroutine(RespawnEnemy(e));
                else Destroy(e.gameObject);
                PhaseOutClearedInfestations();
                GameSession.Instance.SaveGame();
            }
            else if (!_party.Hero.IsAlive)
            {
                // Defeat: the hero is fully healed and put back at the scene's entrance.
                _party.Hero.Heal(_party.Hero.Stats.maxHP);
                _player.position = _entrancePos;
                Toast("Everything goes dark… you wake at the way in, patched up.", 4f);
            }
            else
            {
                // Not won with the hero still standing, such as fleeing: the foe goes home and
                // can't trigger again for 3 s.
                e.ResetToHome();
                e.SetGrace(3f);
            }
        }

        /// <summary>Stops the hero and every field enemy for a battle (battle music on), or lets
        /// them go again with a moment's grace (scene music back).</summary>
        private void FreezeField(bool frozen)
        {
            // Disabling the components stops their updates, so neither the hero nor the foes move
            // during a battle.
            _overworld.enabled = !frozen;
            // Null entries, such as destroyed foes, are skipped.
            foreach (var f in _enemies)
                if (f != null)
                {
                    f.enabled = !frozen;
                    // On release each foe gets 1.2 s of grace before it can start another fight.
                    if (!frozen) f.SetGrace(1.2f);
                }
            // With no battle track set, the music is left alone both ways.
            if (string.IsNullOrEmpty(battleMusicTrack)) return;
            if (frozen) AudioManager.Instance.PlayMusic(battleMusicTrack);
            else if (!string.IsNullOrEmpty(musicTrack)) AudioManager.Instance.PlayMusic(musicTrack);
        }

        /// <summary>A beaten foe comes back to its marker after enemyRespawnSeconds.</summary>
        private IEnumerator RespawnEnemy(OverworldEnemy e)
        {
            var sr = e.GetComponent<SpriteRenderer>();
            // Hidden and inactive while waiting; it is already off _enemies.
            e.enabled = sr.enabled = false;
            yield return new WaitForSeconds(enemyRespawnSeconds);
            // The object may have been destroyed during the wait, for example by a scene change.
            if (e == null) yield break;
            e.ResetToHome();
            sr.enabled = true;
            // A foe returning mid-battle stays frozen like the rest until the battle ends.
            e.enabled = !_battle.enabled;
            // Back on the list so the next FreezeField covers it.
            _enemies.Add(e);
        }

        // ===== ENEMY MARKERS — EnemySpawn objects placed on a painted scene =====

        /// <summary>A field enemy for every EnemySpawn marker: its kind, tier, boss name and
        /// drop, level, wander and trigger reach; a gatekeeper bars its cells until it falls.</summary>
        private void BuildEnemiesFromMarkers()
        {
            // Unseeded, so rolled boss names differ from one load to the next.
            _uniqueRoll = new System.Random();
            foreach (var s in FindObjectsByType<EnemySpawn>(FindObjectsSortMode.None))
            {
                string gateId = s.gateId;
                bool gate = !string.IsNullOrEmpty(gateId);
                if (gate && GameSession.Instance.DefeatedGates.Contains(gateId)) continue;
                // A gatekeeper is always treated as a boss.
                bool boss = s.boss || gate;
                // Tier is clamped to 1..3; a levelOverride of zero or less keeps the factory's
                // level.
                int tier = Mathf.Clamp(s.tier, 1, 3), level = s.levelOverride;
                // A named boss keeps its marker's name; other bosses get a rolled name and
                // epithet; ordinary foes keep the factory name.
                string name = !string.IsNullOrEmpty(s.bossName) ? s.bossName
                    : boss ? UniqueNames[_uniqueRoll.Next(UniqueNames.Length)] + " the " + UniqueEpithets[_uniqueRoll.Next(UniqueEpithets.Length)] : null;
                var kind = s.kind;
                var factory = FactoryFor(kind);
                // The closure captures this marker's values, so every call builds a new, scaled
                // combatant.
                Func<Combatant> create = () =>
                {
                    var c = factory();
                    // Each level of difference scales by 18%: factory level 3 set to 5 gives 1.36;
                    // level 5 set to 1 gives 0.28, raised to the 0.5 floor.
                    if (level > 0 && level != c.Level) { Toughen(c, Mathf.Max(0.5f, 1f + 0.18f * (level - c.Level))); c.Level = level; }
                    // Tier 2 multiplies by 1.6 and tier 3 by 2.2, adding an "Elite" or "Champion"
                    // prefix.
                    if (tier > 1) { Toughen(c, tier == 2 ? 1.6f : 2.2f); c.Name = (tier == 2 ? "Elite " : "Champion ") + c.Name; }
                    if (boss)
                    {
                        Toughen(c, 1.6f);
                        // A boss's health is doubled on top of the 1.6 toughening and refilled; a
                        // tier 3 boss ends with 2.2 × 1.6 × 2 ≈ 7 times the factory health.
                        c.Stats.maxHP *= 2; c.HP = c.Stats.maxHP;
                        c.GuaranteedDrop = Loot.GuaranteedDropFor(gateId);
                    }
                    // A boss name replaces the tier prefix.
                    if (name != null) c.Name = name;
                    return c;
                };
                // One sample supplies art, tint and level for the field object; each fight builds
                // its own combatant.
                var sample = create();
                var frames = sample.PortraitFrames;
                var sprite = sample.Portrait != null ? sample.Portrait : (frames != null && frames.Length > 0 ? frames[0] : null);
                // A marker whose creature has no portrait or frame makes no field enemy.
                if (sprite == null) continue;

                var go = new GameObject(boss ? "Boss_" + kind : "Enemy_" + kind);
                go.AddComponent<SpriteRenderer>().color = sample.Tint;
                // Bosses stand 1.35 times larger: a dragon boss is 2.2 × 1.35 = 2.97.
                go.transform.localScale = Vector3.one * FieldScale(kind) * (boss ? 1.35f : 1f);
                var e = go.AddComponent<OverworldEnemy>();
                e.CreateCombatant = create;
                e.Kind = kind;
                e.DisplayLevel = sample.Level;
                e.BossLike = boss;
                // The badge shows ★ for bosses, ◆ for elite tiers, plain otherwise.
                e.BadgeText = (boss ? "★ Lv " : tier > 1 ? "◆ Lv " : "Lv ") + sample.Level;
                e.wanderRadius = s.wanderRadius;
                e.triggerDistance = s.triggerDistance;
                e.IsWalkable = IsWalkablePainted;
                e.GateId = gateId;
                e.RecommendedLevel = s.recommendedLevel;
                e.Init(s.transform.position, sprite, _player, OnEnemyContact);
                // Frames play at the creature's own rate, or 6 a second when it gives none.
                if (frames != null && frames.Length > 0) e.SetAnimation(frames, sample.PortraitFps > 0f ? sample.PortraitFps : 6f);
                // Only a gatekeeper with a positive cell size on a scene with a Solid layer gets a
                // barrier.
                if (gate && s.gateCellW > 0 && s.gateCellH > 0 && _solid != null)
                {
                    e.GateCells = new RectInt(s.gateCellX, s.gateCellY, s.gateCellW, s.gateCellH);
                    // Every gate cell gets the shared marker tile, so IsWalkablePainted reports it
                    // blocked.
                    for (int x = e.GateCells.xMin; x < e.GateCells.xMax; x++)
                        for (int y = e.GateCells.yMin; y < e.GateCells.yMax; y++)
                            _solid.SetTile(new Vector3Int(x, y, 0), SolidMarker());
                    // The barrier spans from the lower corner of the first cell to the far corner
                    // past the last.
                    var lo = _solid.CellToWorld(new Vector3Int(e.GateCells.xMin, e.GateCells.yMin, 0));
                    var hi = _solid.CellToWorld(new Vector3Int(e.GateCells.xMax, e.GateCells.yMax, 0));
                    // BarrierSprite is one unit square, so scaling by the world size covers the
                    // cells exactly: two by three one-unit cells give a 2×3 barrier centred
                    // between the corners.
                    var bar = new GameObject("GateBarrier_" + gateId) { transform = { position = (lo + hi) * 0.5f, localScale = new Vector3(hi.x - lo.x, hi.y - lo.y, 1f) } };
                    var bsr = bar.AddComponent<SpriteRenderer>();
                    bsr.sprite = BarrierSprite();
                    bsr.color = new Color(0.55f, 0.2f, 0.95f, 0.6f);
                    // Sorting order is 0 when Overworld.CustomAxisSort is set and 400 otherwise.
                    bsr.sortingOrder = Overworld.CustomAxisSort ? 0 : 400;
                    bar.AddComponent<GatePulse>();
                    e.GateBarrier = bar;
                }
                _enemies.Add(e);
            }
        }

        /// <summary>Scales a foe's health, blows, hide and spoils alike.</summary>
        private static void Toughen(Combatant c, float mul)
        {
            // Each value is scaled and rounded: 30 max health × 1.6 gives 48, and current health
            // is refilled to it.
            c.Stats.maxHP = Mathf.RoundToInt(c.Stats.maxHP * mul);
            c.HP = c.Stats.maxHP;
            c.Stats.attack = Mathf.RoundToInt(c.Stats.attack * mul);
            c.Stats.defense = Mathf.RoundToInt(c.Stats.defense * mul);
            c.XPReward = Mathf.RoundToInt(c.XPReward * mul);
            c.GoldReward = Mathf.RoundToInt(c.GoldReward * mul);
        }

        /// <summary>The EnemyFactory maker for a creature kind.</summary>
        private static Func<Combatant> FactoryFor(EnemyKind kind)
        {
            // Kinds not listed, Goblin among them, get the goblin maker.
            switch (kind)
            {
                case EnemyKind.Skeleton: return EnemyFactory.Skeleton;
                case EnemyKind.Orc: return EnemyFactory.Orc;
                case EnemyKind.Troll: return EnemyFactory.Troll;
                case EnemyKind.Dragon: return EnemyFactory.Dragon;
                case EnemyKind.Rat: return EnemyFactory.Rat;
                case EnemyKind.Bat: return EnemyFactory.Bat;
                case EnemyKind.Myconid: return EnemyFactory.Myconid;
                case EnemyKind.Wolf: return EnemyFactory.Wolf;
                case EnemyKind.Spider: return EnemyFactory.Spider;
                case EnemyKind.Bear: return EnemyFactory.Bear;
                case EnemyKind.FrostWolf: return EnemyFactory.FrostWolf;
                case EnemyKind.PolarBear: return EnemyFactory.PolarBear;
                case EnemyKind.IceBat: return EnemyFactory.IceBat;
                case EnemyKind.Revenant: return EnemyFactory.Revenant;
                case EnemyKind.RimeTroll: return EnemyFactory.RimeTroll;
                case EnemyKind.DuneWolf: return EnemyFactory.DuneWolf;
                case EnemyKind.FireBat: return EnemyFactory.FireBat;
                case EnemyKind.DustGoblin: return EnemyFactory.DustGoblin;
                case EnemyKind.Scarab: return EnemyFactory.Scarab;
                case EnemyKind.SandWraith: return EnemyFactory.SandWraith;
                case EnemyKind.BogRat: return EnemyFactory.BogRat;
                case EnemyKind.MireSpider: return EnemyFactory.MireSpider;
                case EnemyKind.MarshTroll: return EnemyFactory.MarshTroll;
                case EnemyKind.BogRevenant: return EnemyFactory.BogRevenant;
                case EnemyKind.FenMyconid: return EnemyFactory.FenMyconid;
                case EnemyKind.AshWolf: return EnemyFactory.AshWolf;
                case EnemyKind.CinderBat: return EnemyFactory.CinderBat;
                case EnemyKind.MagmaTroll: return EnemyFactory.MagmaTroll;
                case EnemyKind.CharredRevenant: return EnemyFactory.CharredRevenant;
                case EnemyKind.EmberScarab: return EnemyFactory.EmberScarab;
                case EnemyKind.DuskWolf: return EnemyFactory.DuskWolf;
                case EnemyKind.NightBat: return EnemyFactory.NightBat;
                case EnemyKind.GloomSpider: return EnemyFactory.GloomSpider;
                case EnemyKind.MoorWraith: return EnemyFactory.MoorWraith;
                case EnemyKind.HollowTroll: return EnemyFactory.HollowTroll;
                default: return EnemyFactory.Goblin;
            }
        }

        /// <summary>How big a creature stands in the field: small vermin, big brutes.</summary>
        private static float FieldScale(EnemyKind kind)
        {
            // Unlisted kinds stand at 1.1.
            switch (kind)
            {
                case EnemyKind.Dragon: return 2.2f;
                case EnemyKind.Troll: case EnemyKind.RimeTroll: case EnemyKind.MarshTroll: case EnemyKind.MagmaTroll: case EnemyKind.HollowTroll:
                case EnemyKind.Bear: case EnemyKind.PolarBear: return 1.4f;
                case EnemyKind.Rat: case EnemyKind.BogRat: case EnemyKind.Bat: case EnemyKind.IceBat: case EnemyKind.FireBat:
                case EnemyKind.CinderBat: case EnemyKind.NightBat: return 0.9f;
                default: return 1.1f;
            }
        }

        /// <summary>Painted Ground underfoot and no Solid on it (anything goes without a painted floor).</summary>
        private bool IsWalkablePainted(Vector2 p)
        {
            // Without a Ground layer every point counts as walkable.
            if (_ground == null) return true;
            var c = _ground.WorldToCell(new Vector3(p.x, p.y, 0f));
            // A cell needs a Ground tile and, when there is a Solid layer, no Solid tile.
            return _ground.HasTile(c) && (_solid == null || !_solid.HasTile(c));
        }

        /// <summary>The blank tile that forces a Solid cell (the Solid layer isn't drawn).</summary>
        private TileBase SolidMarker()
        {
            // One tile instance, made on first use, serves every forced Solid cell.
            if (_solidMarker == null) _solidMarker = ScriptableObject.CreateInstance<Tile>();
            return _solidMarker;
        }

        // ===== GENERATED SPRITES — small art that needs no sheet =====

        /// <summary>A white soft-edged square, tinted by its renderer: barriers, rift and dungeon glows, sigils.</summary>
        private static Sprite BarrierSprite()
        {
            if (_barrierSprite == null)
                _barrierSprite = PaintSprite(32, 32, 32f, (x, y) =>
                    new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01((Mathf.Min(Mathf.Min(x, y), Mathf.Min(31 - x, 31 - y)) + 1) / 8f))));
            return _barrierSprite;
        }

        /// <summary>A little heap of coins with a darker rim and glints.</summary>
        private static Sprite GoldPileSprite()
        {
            if (_goldPileSprite == null)
                _goldPileSprite = PaintSprite(16, 12, 20f, (x, y) =>
                {
                    // The heap's top is a parabola: at x 7 it sits near y 10, at x 0 near y 0.3,
                    // so the edges are low.
                    float dx = (x - 7.5f) / 8f, top = 11f * (1f - dx * dx) - 1f;
                    if (y > top) return new Color32(0, 0, 0, 0);
                    // One pixel below the top is the darker rim.
                    if (y > top - 1f) return new Color32(140, 90, 20, 255);
                    // Pixels where (3x + 5y) is a multiple of 7 become light glints in a diagonal
                    // pattern.
                    if ((x * 3 + y * 5) % 7 == 0) return new Color32(255, 242, 160, 255);
                    // The bottom two rows are darker than the body.
                    return y < 2 ? new Color32(180, 125, 30, 255) : new Color32(232, 182, 52, 255);
                });
            return _goldPileSprite;
        }

        /// <summary>A standing stone with a gold rune, set at every road out of a region.</summary>
        private static Sprite WaymarkerSprite()
        {
            if (_waymarkerSprite == null)
                _waymarkerSprite = PaintSprite(12, 20, 16f, (x, y) =>
                {
                    // The stone is a column x 3..8 up to y 15, a narrower cap at y 16, and a wide
                    // base on the bottom two rows.
                    bool post = (x >= 3 && x <= 8 && y <= 15) || (x >= 4 && x <= 7 && y == 16) || (y <= 1 && x >= 1 && x <= 10);
                    if (!post) return new Color32(0, 0, 0, 0);
                    // The rune is a diamond, Manhattan distance under 2.6 from (5.5, 10).
                    if (Mathf.Abs(x - 5.5f) + Mathf.Abs(y - 10f) < 2.6f) return new Color32(255, 210, 80, 255);
                    // The left edge and bottom row take the dark shade.
                    return x <= 3 || y == 0 ? new Color32(70, 66, 60, 255) : new Color32(150, 144, 132, 255);
                });
            return _waymarkerSprite;
        }

        private static Sprite PaintSprite(int w, int h, float pixelsPerUnit, Func<int, int, Color32> paint)
        {
            // Sprites made this way pivot on their centre.
            return Sprite.Create(Paint(w, h, paint), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }

        /// <summary>A point-filtered texture coloured pixel by pixel (row 0 at the bottom).</summary>
        private static Texture2D Paint(int w, int h, Func<int, int, Color32> paint)
        {
            // Row-major from the bottom row, the order SetPixels32 expects.
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = paint(x, y);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // ===== MINIMAP — the painted Ground/Solid layers in the bottom-right corner =====

        /// <summary>One pixel per painted cell: floor, wall, or nothing.</summary>
        private void BuildMinimap()
        {
            // No Ground layer means no minimap.
            if (_ground == null) return;
            _mmBounds = _ground.cellBounds;
            int w = _mmBounds.xMax - _mmBounds.xMin, h = _mmBounds.yMax - _mmBounds.yMin;
            // Empty bounds leave _mmTex null, and DrawMinimap then draws nothing.
            if (w <= 0 || h <= 0) return;
            _mmTex = Paint(w, h, (x, y) =>
            {
                var c = new Vector3Int(_mmBounds.xMin + x, _mmBounds.yMin + y, 0);
                // Solid wins over Ground; cells with neither stay transparent.
                return _solid != null && _solid.HasTile(c) ? new Color32(58, 50, 44, 255)
                     : _ground.HasTile(c) ? new Color32(96, 128, 74, 255) : new Color32(0, 0, 0, 0);
            });
            // The minimap is on unless the stored preference is set to something other than 1.
            _mmOn = PlayerPrefs.GetInt("minimap", 1) == 1;
        }

        /// <summary>The map card with the hero, allies in this scene and a live rally ping (N toggles).</summary>
        private void DrawMinimap()
        {
            if (!_mmOn || _mmTex == null || _player == null) return;
            var r = new Rect(SW - 240f, SH - 178f, 240f, 178f);
            DrawPanel(r, new Color(0.1f, 0.09f, 0.08f, 0.88f), new Color(0.6f, 0.45f, 0.2f, 0.85f));
            // The map keeps its aspect and fits inside an 8 px margin: 100×50 cells give a scale
            // of min(2.24, 3.24) = 2.24 px per cell.
            float s = Mathf.Min((r.width - 16f) / _mmTex.width, (r.height - 16f) / _mmTex.height);
            var map = new Rect(r.center.x - _mmTex.width * s / 2f, r.center.y - _mmTex.height * s / 2f, _mmTex.width * s, _mmTex.height * s);
            GUI.DrawTexture(map, _mmTex);

            Vector2 At(Vector3 world)
            {
                var c = _ground.WorldToCell(world);
                // GUI y grows downward while texture row 0 is at the bottom, so y is flipped; +0.5
                // puts the dot at the cell's centre.
                return new Vector2(map.x + (c.x - _mmBounds.xMin + 0.5f) * s, map.yMax - (c.y - _mmBounds.yMin + 0.5f) * s);
            }
            void Dot(Vector2 p, float size, Color col) => DrawRect(new Rect(p.x - size / 2f, p.y - size / 2f, size, size), col);

            var coop = CoopSession.Instance;
            // Refills the reused _mmAllies list rather than making a new one each frame.
            coop.AllyPositionsInScene(_mmAllies);
            foreach (var a in _mmAllies) Dot(At(a), 4f, new Color(0.45f, 0.7f, 1f));
            // The ping shows only when it belongs to this scene; its size pulses between 4 and 8
            // px.
            if (coop.PingActive(SceneManager.GetActiveScene().name))
                Dot(At(coop.ActivePing.pos), 6f + 2f * Mathf.Sin(Time.unscaledTime * 6f), new Color(1f, 0.35f, 0.25f));
            // The hero is drawn last, above allies and the ping.
            Dot(At(_player.position), 5f, new Color(1f, 0.85f, 0.35f));
        }
    }
}
