/*
 * Tests the battle screen by driving the game as a player would. Each test builds a scene with the
 * inherited GameTest helpers (PlayPainted, Play, Put), then sets the party's numbers directly. It
 * presses keys and clicks buttons by their labels through Host, advancing game time with Host.Run
 * or Host.Frame. It then checks the text Host.Screen returns and the party's counts. Host.Click
 * returns false when a button refuses the click, which is how the greyed-out choices are checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>The Battle Trainer, the battle screen's commands, companions, and the BattleTest scene.</summary>
    public class BattleTests : GameTest
    {
        [Fact]
        public void TheTrainerTeachesAndUpgradesAnAbilityTheBattleThenUses()
        {
            // The trainer is put at (0.5, 0.5), where the following Press("e") reaches it without
            // walking.
            PlayPainted(_ => Put<ServicePoint>(0.5f, 0.5f).kind = ServiceKind.Trainer);
            // Level 2 with 100 gold fails both of the first checks: too low for Heal and too poor
            // for Power Strike.
            Party.Hero.Level = 2;
            Party.Gold = 100;
            Press("e");
            Assert.Contains("requires Level 3", Host.Screen());              // Heal: a level too low
            Assert.False(Host.Click("Learn Power Strike"));                  // 120g: not enough gold
            Assert.Equal(0, Party.SkillRank("power"));

            // Traced: 600 − 120 to learn Power Strike − 400 to raise it to rank II leaves the 80
            // asserted below, which is short of Fireball's 300.
            Party.Gold = 600;
            // One frame lets the trainer's window be drawn again with the new gold before its
            // buttons are clicked.
            Host.Frame();
            Click("Learn Power Strike");
            Click("Upgrade Power Strike I → II");
            Assert.Equal(2, Party.SkillRank("power"));
            Assert.Equal(80, Party.Gold);
            Assert.False(Host.Click("Upgrade Fireball"));                    // 300g: can't afford it
            Press("escape");
            Assert.Contains("Power Strike is now rank II!  (-400g)", Host.Screen());
            WalkIntoFoe();
            Click("Skills");
            Assert.Contains("Power Strike II", Host.Screen());
            // Skills the hero lacks are still listed, with where and at what level they are
            // taught.
            Assert.Contains("Shield — trainer, Lv 7", Host.Screen());
            Click("Power Strike");
            // A second of game time lets the chosen skill resolve before its line is looked for.
            Host.Run(1f);
            Assert.Contains("POWER STRIKE hits the Giant Rat", Host.Screen());
        }

        [Fact]
        public void TheBattleCommandsDoWhatTheySay()
        {
            // Tier 3 is what gives the foe the "Champion" prefix checked below.
            PlayPainted(s => { s.kind = EnemyKind.Bear; s.tier = 3; s.transform.position = new Vector3(0.5f, 0.5f, 0f); });   // a Champion bear, on the hero
            var hero = Party.Hero;
            // A large pool keeps the hero alive through the many turns this test plays.
            hero.Stats.maxHP = hero.HP = 500;
            Host.Run(1f);

            Click("Magic");
            Click("Fireball");
            Host.Run(2f);
            Assert.Equal(10, hero.MP);
            Assert.Contains("You cast Fireball for", Host.Screen());
            // 3 MP is too little for Fireball, so its button is drawn but refuses the click.
            hero.MP = 3;
            Click("Magic");
            Assert.False(Host.Click("Fireball"));                            // too little MP: greyed out
            Click("Back");

            // 400 of 500 leaves room for the potion's full +25 to show.
            hero.HP = 400;
            Click("Item  (3)");
            Click("Healing Potion");
            Host.Run(2f);
            // The "(3)" in the Item button's label is the stock before drinking, so one potion
            // leaves 2.
            Assert.Equal(2, Party.Potions);
            Assert.Contains("You drink a Healing Potion (+25 HP)", Host.Screen());

            Click("Defend");
            Host.Run(2f);
            Assert.Contains("You raise your guard", Host.Screen());
            Click("Attack");
            Host.Run(2f);
            Assert.Contains("You strike the Champion Grizzled Bear", Host.Screen());

            hero.HP = 500;
            // The foe's bar text is read before auto-battle starts, so a later change proves turns
            // were fought without clicks.
            string foeHP = FoeHP();
            Click("Auto-battle: off");
            Host.Run(3f);                                                    // no clicks: auto fights on
            Assert.NotEqual(foeHP, FoeHP());
            // 150 of 500 is 30% of full health.
            hero.HP = 150;                                                   // badly hurt: auto stops
            Host.Run(3f);
            Assert.Contains("Auto-battle OFF", Host.Screen());
            Assert.Contains("Auto-battle: off", Host.Screen());
        }

        [Fact]
        public void TheStableKeepsCompanionsAndTheOneOutFightsBesideTheHero()
        {
            PlayPainted();
            Party.Pets.Add(new PlayerParty.PetRecord { Kind = "Rat", Name = "Squeak" });
            Party.Pets.Add(new PlayerParty.PetRecord { Kind = "Wolf", Name = "Fang" });
            Press("escape");
            Click("Companions — 2 stabled");
            Click("Summon");
            Assert.Equal(0, Party.ActivePet);
            Assert.NotNull(GameObject.Find("PetFollower"));
            Assert.True(Host.Type(1, "Nibbles"));
            Click("Rename");
            Assert.Equal("Nibbles", Party.PetName);
            Click("Stable it");
            Assert.False(Party.HasPet);
            Assert.Null(GameObject.Find("PetFollower"));
            Click("Summon");
            Host.Frame();                                                    // the stalls settle after the new row above
            // This is the last Release button drawn. Afterwards only Nibbles remains, still at
            // index 0, so this button belonged to Fang, the other stabled pet.
            var release = Host.Drawn.Where(d => d.Kind == "button" && d.Text == "Release").Last();
            // Clicking by position picks this one button out of several with the same text.
            Assert.True(Host.ClickAt(release.Rect.center.x, release.Rect.center.y));
            Host.Run(0.1f);
            Assert.Equal("Nibbles", Assert.Single(Party.Pets).Name);
            Assert.Equal(0, Party.ActivePet);
            // The renamed pet's name must reach the save file under persistentDataPath, not only
            // the live party.
            Assert.Contains("\"Nibbles\"", File.ReadAllText(Path.Combine(Application.persistentDataPath, "quatazo_save.json")));

            Click("Back");
            Click("Resume");
            WalkIntoFoe();
            Click("Defend");                                                 // the hero stands guard, the pet bites
            Host.Run(1f);
            Assert.Contains("Nibbles savages the Giant Rat", Host.Screen());
            Fight("Defend");
            // The pet lands the killing bite while the hero only defends, so the kill is counted
            // on its record.
            Assert.Equal(1, Party.Pets[0].Kills);
        }

        [Fact]
        public void BattleTestFightsItsBattleToTheEnd()
        {
            var log = new List<string>();
            // The handler gathers every logged message; it is removed in finally so later tests
            // don't keep writing into this list.
            Application.LogCallback keep = (text, stack, type) => log.Add(text);
            Application.logMessageReceived += keep;
            try
            {
                Play("BattleTest");
                // Twenty seconds of game time lets the scene's scripted fight run to its end with
                // no input.
                Host.Run(20f);
            }
            finally { Application.logMessageReceived -= keep; }
            // The ambush line must be the very first message, and the victory line the last.
            Assert.Equal("<b>A wild Goblin ambushes you!</b>", log[0]);
            Assert.Contains(log, l => l.StartsWith("Hero attacks Goblin for "));
            Assert.Contains("You defeated the Goblin and gained 8 XP.", log.Last());
        }

        /// <summary>The foe's health as its bar reads (the first bar drawn).</summary>
        static string FoeHP() => Host.Drawn.First(d => d.Kind == "label" && d.Text.StartsWith("HP  ")).Text;
    }
}
