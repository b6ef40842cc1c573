/*
 * Drives a painted Field scene through the GameTest helpers to follow a field foe from first
 * contact, through the battle screen, to each outcome. A win pays gold and XP and counts toward an
 * accepted hunt. A gatekeeper's win lifts its barrier and is remembered when the scene is loaded
 * again. A loss heals the hero and puts them back where they stood, while a flight sends the foe
 * back to its marker, where it waits before it can strike again. Each test places a rat marker
 * three cells right of the hero with PlayPainted and reaches it with WalkIntoFoe.
 */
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
        [Fact]
        public void WalkingIntoAFoeOpensTheBattleAndWinningItPaysAndCountsForTheHunt()
        {
            PlayPainted();
            var party = Party;
            // The hunt is accepted before contact so this kill counts toward it; the tracker label
            // then reads 1 of 3.
            var hunt = Quests.Get("rats_meadow");
            Quests.Accept(party, hunt);
            int gold = party.Gold, xp = party.Hero.XP;

            WalkIntoFoe();
            Assert.Contains("Giant Rat", Host.Screen());
            Fight("Attack");

            Assert.Equal(gold + 5, party.Gold);                   // the rat's purse
            Assert.Equal(xp + 8, party.Hero.XP);                  // its XP, at an even level
            Assert.Equal(1, Quests.Progress(party, hunt));
            // A won fight removes the foe from the scene, so no OverworldEnemy is left.
            Assert.Empty(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
            Assert.Contains(Host.Drawn, d => d.Kind == "label" && d.Text.Contains(hunt.Title + ":  1/3"));
        }

        [Fact]
        public void AGatekeepersDefeatRecordsItsGateAndOpensTheWayForGood()
        {
            // The marker becomes the gatekeeper of "test_ford", with gate cells at x 5 and y -1 to
            // 1 (width 1, height 3); the checks use the middle cell, (5,0).
            PlayPainted(s => { s.gateId = "test_ford"; s.recommendedLevel = 3; s.gateCellX = 5; s.gateCellY = -1; s.gateCellW = 1; s.gateCellH = 3; });
            var party = Party;
            party.Hero.Stats.attack = 400;                        // one blow, whatever the boss rolls
            Assert.True(Solid.HasTile(new Vector3Int(5, 0, 0)));
            Assert.NotNull(GameObject.Find("GateBarrier_test_ford"));
            Assert.Contains("GATEKEEPER  —  recommended Level 3", Host.Screen());

            WalkIntoFoe();
            // The label is matched by its shape, " the " and "   ·   Lv ", rather than by one
            // exact name.
            Assert.Contains(Host.Drawn, d => d.Text != null && d.Text.Contains(" the ") && d.Text.Contains("   ·   Lv "));   // "Gravemaw the Vile · Lv 1"
            Fight("Attack");

            // A win records the gate in the session, clears its Solid tile, removes the barrier
            // object and adds the spoils.
            Assert.Contains("test_ford", GameSession.Instance.DefeatedGates);
            Assert.False(Solid.HasTile(new Vector3Int(5, 0, 0)));
            Assert.Null(GameObject.Find("GateBarrier_test_ford"));
            Assert.Contains(party.Wares, w => w.Name == "Champion's Spoils");

            // SceneExtras still holds the painting, so the marker is placed again; only the
            // recorded gate keeps the boss and its tile away.
            Play("Field");                                        // come back: the gatekeeper stays gone
            Assert.Empty(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
            Assert.False(Solid.HasTile(new Vector3Int(5, 0, 0)));
        }

        [Fact]
        public void LosingWakesTheHeroHealedAtTheEntrance()
        {
            PlayPainted();
            var hero = Party.Hero;
            var player = GameObject.Find("Player").transform;
            var entrance = player.position;
            // With one HP and Defend every turn, the rat's blows end the battle in a loss.
            hero.HP = 1;

            WalkIntoFoe();
            // Contact has moved the player, so the equality after the loss shows a real return to
            // the entrance.
            Assert.NotEqual(entrance, player.position);
            Fight("Defend");

            Assert.Equal(hero.Stats.maxHP, hero.HP);
            Assert.Equal(entrance, player.position);
            // After a loss the rat stays on the field.
            Assert.Single(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));
        }

        [Fact]
        public void FleeingSendsTheFoeHomeAndItHoldsOffForItsFullGrace()
        {
            PlayPainted();
            var hero = Party.Hero;
            // At 500 HP, failed Run attempts cannot end in defeat; up to 20 tries are made, with
            // two seconds after each.
            hero.Stats.maxHP = hero.HP = 500;
            WalkIntoFoe();
            for (int i = 0; i < 20 && !Host.Screen().Contains("ESCAPED"); i++)
            {
                Host.Click("Run");
                Host.Run(2f);
            }
            Click("Continue");
            // 3.5,0.5 is where PlayPainted put the marker.
            Assert.Equal(new Vector3(3.5f, 0.5f, 0f), Assert.Single(UnityEngine.Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None)).transform.position);

            Host.Run(2f);                                         // the hero stands by it: no ambush yet
            Assert.DoesNotContain("Attack", Host.Screen());
            // At 3.5 seconds after Continue the foe strikes, so its grace ends between two and 3.5
            // seconds.
            Host.Run(1.5f);
            Assert.Contains("Attack", Host.Screen());
        }

        /// <summary>The scene's Solid layer.</summary>
        static Tilemap Solid => GameObject.Find("Solid").GetComponent<Tilemap>();
    }
}
