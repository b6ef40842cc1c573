using System;
using QuataZo;
using QuataZo.World;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>Field enemies of a painted scene: contact, the battle screen, and what each outcome leaves behind.</summary>
    public class FieldBattleTests : GameTest
    {
        Tilemap _solid;

        [Fact]
        public void WalkingIntoAFoeOpensTheBattleAndWinningItPaysAndCountsForTheHunt()
        {
            PlayPainted();
            var party = Party;
            var hunt = Quests.Get("rats_meadow");
            Quests.Accept(party, hunt);
            int gold = party.Gold, xp = party.Hero.XP;

            WalkIntoFoe();
            Assert.Contains("Giant Rat", Host.Screen());
            Fight("Attack");

            Assert.Equal(gold + 5, party.Gold);                   // the rat's purse
            Assert.Equal(xp + 8, party.Hero.XP);                  // its XP, at an even level
            Assert.Equal(1, Quests.Progress(party, hunt));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
            Assert.Contains(Host.Drawn, d => d.Kind == "label" && d.Text.Contains(hunt.Title + ":  1/3"));
        }

        [Fact]
        public void AGatekeepersDefeatRecordsItsGateAndOpensTheWayForGood()
        {
            PlayPainted(s => { s.gateId = "test_ford"; s.recommendedLevel = 3; s.gateCellX = 5; s.gateCellY = -1; s.gateCellW = 1; s.gateCellH = 3; });
            var party = Party;
            party.Hero.Stats.attack = 400;                        // one blow, whatever the boss rolls
            Assert.True(_solid.HasTile(new Vector3Int(5, 0, 0)));
            Assert.NotNull(GameObject.Find("GateBarrier_test_ford"));
            Assert.Contains("GATEKEEPER  —  recommended Level 3", Host.Screen());

            WalkIntoFoe();
            Assert.Contains(Host.Drawn, d => d.Text != null && d.Text.Contains(" the ") && d.Text.Contains("   ·   Lv "));   // "Gravemaw the Vile · Lv 1"
            Fight("Attack");

            Assert.Contains("test_ford", GameSession.Instance.DefeatedGates);
            Assert.False(_solid.HasTile(new Vector3Int(5, 0, 0)));
            Assert.Null(GameObject.Find("GateBarrier_test_ford"));
            Assert.Contains(party.Wares, w => w.Name == "Champion's Spoils");

            Play("Field");                                        // come back: the gatekeeper stays gone
            Assert.Empty(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
            Assert.False(_solid.HasTile(new Vector3Int(5, 0, 0)));
        }

        [Fact]
        public void LosingWakesTheHeroHealedAtTheEntrance()
        {
            PlayPainted();
            var hero = Party.Hero;
            var player = GameObject.Find("Player").transform;
            var entrance = player.position;
            hero.HP = 1;

            WalkIntoFoe();
            Assert.NotEqual(entrance, player.position);
            Fight("Defend");

            Assert.Equal(hero.Stats.maxHP, hero.HP);
            Assert.Equal(entrance, player.position);
            Assert.Single(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
        }

        // ---- helpers ----

        /// <summary>A painted scene: Ground cells x -10..9, y -6..5 (the hero starts at the middle cell,
        /// 0.5,0.5), an empty Solid layer, and a giant rat's marker three cells to the right.</summary>
        void PlayPainted(Action<EnemySpawn> marker = null)
        {
            var floor = ScriptableObject.CreateInstance<Tile>();
            SceneExtras = _ =>
            {
                var grid = new GameObject("Grid").AddComponent<Grid>();
                var ground = Layer("Ground", grid);
                for (int x = -10; x < 10; x++)
                    for (int y = -6; y < 6; y++)
                        ground.SetTile(new Vector3Int(x, y, 0), floor);
                _solid = Layer("Solid", grid);
                var spawn = new GameObject("RatSpawn").AddComponent<EnemySpawn>();
                spawn.transform.position = new Vector3(3.5f, 0.5f, 0f);
                spawn.kind = EnemyKind.Rat;
                spawn.wanderRadius = 0f;
                marker?.Invoke(spawn);
                UnityEngine.Object.FindFirstObjectByType<GameManager>().usePaintedWorld = true;
            };
            Play("Field");
        }

        static Tilemap Layer(string name, Grid grid)
        {
            var go = new GameObject(name);
            go.transform.SetParent(grid.transform);
            go.AddComponent<TilemapRenderer>();
            return go.AddComponent<Tilemap>();
        }

        /// <summary>Walks right until the foe's battle screen is up.</summary>
        static void WalkIntoFoe()
        {
            Host.Hold("d", true);
            for (int i = 0; i < 60 && !Host.Screen().Contains("Attack"); i++) Host.Frame();
            Host.Hold("d", false);
            Assert.Contains(Host.Drawn, d => d.Kind == "button" && d.Text.Contains("Attack"));
        }

        /// <summary>Takes the same action every turn until the battle is over, then Continue.</summary>
        static void Fight(string action)
        {
            for (int i = 0; i < 30 && !Host.Click("Continue"); i++)
            {
                Host.Click(action);
                Host.Run(1f);
            }
            Host.Run(2 * Host.FrameSeconds);                      // the click lands, then the field is drawn again
            Assert.DoesNotContain("Continue", Host.Screen());
        }
    }
}
