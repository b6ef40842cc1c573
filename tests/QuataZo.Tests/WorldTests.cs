/*
 * Loads the Field scene and checks what it spawns, then places loot props beside the hero. Each
 * prop must pay exactly what its toast announces. Tally takes a snapshot of gold, potions of every
 * kind, scrolls and total materials. Promised turns a toast's text into the tally it should lead
 * to, and the two are compared after each E press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuataZo.World;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuataZo.Tests
{
    /// <summary>The procedural world built from code art and placeholder sheets, and its loot props.</summary>
    public class WorldTests : GameTest
    {
        [Fact]
        public void TheProceduralWorldSpawnsPlaceholderEnemiesThePaperDollHeroAndCodeArtTrees()
        {
            Play("Field");
            var enemies = Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None);
            Assert.Equal(10, enemies.Length);                           // nine roamers and the dragon
            Assert.Single(enemies, e => e.name == "Dragon");
            // Texture names are deduplicated and sorted ordinally, so the check holds in any spawn
            // order.
            var sheets = enemies.Select(e => e.GetComponent<SpriteRenderer>().sprite.texture.name).Distinct().OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(new[] { "BODY_skeleton", "flying_dragon-red-RGB", "goblin", "orc" }, sheets);   // the placeholder sheets

            var doll = Object.FindFirstObjectByType<HeroPaperdoll>();
            Assert.NotNull(doll);
            Assert.NotNull(doll.GetComponent<SpriteWalkAnimator>());
            var trees = Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Tree").ToList();
            Assert.NotEmpty(trees);                                     // no LPC tree sheet: code art
            // Every tree uses the one sprite that Art returns for the name tree.
            Assert.All(trees, t => Assert.Same(Art.GetSprite("tree"), t.sprite));

            var hunt = Quests.Get("orcs_at_the_gates");              // an orc felled here counts as an orc
            // The prerequisite is marked done before accepting. The high attack and the move onto
            // an orc start a fight that one Attack settles, after which progress reads 1.
            Party.QuestsDone.Add(hunt.Prereq);
            Quests.Accept(Party, hunt);
            Party.Hero.Stats.attack = 400;
            GameObject.Find("Player").transform.position = enemies.First(e => e.GetComponent<SpriteRenderer>().sprite.texture.name == "orc").transform.position;
            Host.Frame();
            Fight("Attack");
            Assert.Equal(1, Quests.Progress(Party, hunt));
        }

        [Fact]
        public void TouchedShrinesPayWhatTheySayAndStaySpent()
        {
            var shrines = new List<Shrine>();
            SceneExtras = _ => { for (int i = 0; i < 6; i++) shrines.Add(Prop<Shrine>(0.6f, 0f)); };
            Play("Field");
            // All six shrines sit on one spot, so each E press uses a shrine still unspent, and
            // after the sixth none offers a touch.
            for (int i = 1; i <= shrines.Count; i++)
            {
                Assert.Contains("Touch the shrine", Host.Screen());
                var before = Tally();
                Press("e");
                Assert.Equal(Promised(before, NewestToast("SHRINE")), Tally());
                // Spent shrines stay marked used, so the used count equals the presses so far.
                Assert.Equal(i, shrines.Count(s => s.used));
            }
            Assert.DoesNotContain("Touch the shrine", Host.Screen());
        }

        [Fact]
        public void OpenedContainersAndGoldPilesPayWhatTheySayAndVanish()
        {
            SceneExtras = _ =>
            {
                // Only the three containers are opened by E; the gold pile at 1.6 is the one
                // Container left afterwards.
                foreach (var k in new[] { Container.Kind.Crate, Container.Kind.Barrel, Container.Kind.Sarcophagus })
                    Prop<Container>(-0.6f, 0f).kind = k;
                Prop<Container>(1.6f, 0f).kind = Container.Kind.GoldPile;
            };
            Play("Field");
            for (int i = 0; i < 3; i++)
            {
                var before = Tally();
                Press("e");
                Assert.Equal(Promised(before, NewestToast("◆")), Tally());
            }
            Assert.Single(Object.FindObjectsByType<Container>(FindObjectsSortMode.None));

            int gold = Party.Gold;                                      // walk right over the pile
            // Holding d for 0.6 s carries the hero right across the pile, which pays on contact
            // and disappears.
            Host.Hold("d", true);
            Host.Run(0.6f);
            Host.Hold("d", false);
            Assert.InRange(Party.Gold - gold, 6, 10);                   // 4 × depth 1, + 2..6
            Assert.Empty(Object.FindObjectsByType<Container>(FindObjectsSortMode.None));
        }

        /// <summary>Put, with a SpriteRenderer beside it.</summary>
        static T Prop<T>(float x, float y) where T : Component
        {
            var c = Put<T>(x, y);
            c.gameObject.AddComponent<SpriteRenderer>();
            return c;
        }

        // Toasts are drawn newest first.
        static string NewestToast(string mark) => Host.Drawn.First(d => d.Kind == "label" && d.Text.Contains(mark)).Text;

        // Gold, potions of any kind, scrolls of passage, materials.
        static int[] Tally() =>
            new[] { Party.Gold, Party.Potions + Party.GreaterPotions + Party.ManaPotions, Party.PassageScrolls, Party.Materials.Values.Sum() };

        // The tally after what the toast announces.
        static int[] Promised(int[] before, string toast)
        {
            // Gold is the number in a +Ng token, so +15g adds 15. Each of the other slots rises by
            // one when its phrase appears, so a toast counts as at most one potion, scroll or
            // material.
            var gold = Regex.Match(toast, @"\+(\d+)g\b");
            return new[]
            {
                before[0] + (gold.Success ? int.Parse(gold.Groups[1].Value) : 0),
                before[1] + (toast.IndexOf("potion", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0),
                before[2] + (toast.Contains("Scroll of Passage") ? 1 : 0),
                before[3] + (toast.Contains("1 × ") ? 1 : 0),
            };
        }
    }
}
