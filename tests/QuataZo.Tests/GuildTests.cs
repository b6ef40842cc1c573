/*
 * Drives the town's service screens and scene changes through the GameTest helpers to check trade
 * and quests end to end. Most tests paint without floor and put one ServicePoint at the origin, so
 * pressing E at the hero's start opens it. Each test then asserts on both the drawn screen text
 * and the party's gold, materials, standing and quest state. The rival test moves the player onto
 * a plot sign instead. The quest and infestation tests reload scenes with SceneManager to show
 * that progress and clearings carry over.
 */
using System.Linq;
using QuataZo.Professions;
using QuataZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>Trade and quests through their screens: the Steward, the Market, the Job Board,
    /// a rival house, the Quest Board and an infestation.</summary>
    public class GuildTests : GameTest
    {
        [Fact]
        public void TheStewardSellsASmelteryThatRefinesOreAndGrowsFromMyBusinesses()
        {
            // floor: false leaves out the Ground and Solid layers, so only the Steward point is
            // placed.
            Painted(_ => Put<ServicePoint>(0f, 0f).kind = ServiceKind.Steward, floor: false);
            Party.Gold = 2000;
            Play("Town");
            Press("e");
            Assert.Contains("S T E W A R D", Host.Screen());
            // At 2000 gold the button cannot be clicked, so Click returns false; once gold is
            // raised, one frame redraws it before the purchase.
            Assert.False(Host.Click("Buy (2400g)"));                 // beyond the purse
            Party.Gold = 5000;
            Host.Frame();
            Click("Buy (2400g)");
            var smeltery = Assert.Single(Party.Businesses);
            Assert.Equal(BusinessKind.Smeltery, smeltery.Kind);
            // 5000 less the 2400 price leaves 2600.
            Assert.Equal(2600, Party.Gold);
            Assert.Contains("Iron Ore → 2.5 Iron Bar/h", Host.Screen());

            // 0.9 hours at 2.5 bars an hour comes to 2.25.
            smeltery.LastCollectTicks = System.DateTime.UtcNow.AddHours(-0.9).Ticks;   // two bars' worth...
            Party.AddMaterial("Iron Ore", 1);                                          // ...but ore for one
            Press("escape");                                         // away from the Steward...
            Press("escape");                                         // ...to the pause menu
            Click("My Businesses");
            // With one ore in stock, the ready count is held to one bar.
            Assert.Contains("+1 Iron Bar ready   (stock 1 Iron Ore)", Host.Screen());
            Click("Collect");
            Assert.Equal(1, Party.MaterialCount("Iron Bar"));
            Assert.Equal(0, Party.MaterialCount("Iron Ore"));

            Click("Hire staff (320g)");
            Click("Upgrade (1920g)");
            // 2600 - 320 - 1920 = 360; hiring brings workers to 2 and the upgrade brings the level
            // to 2.
            Assert.Equal((2, 2, 360), (smeltery.Workers, smeltery.Level, Party.Gold));
            Assert.Contains("Lv 2   ·   staff 2/4", Host.Screen());
            Assert.False(Host.Click("Upgrade"));                     // 3840g now
            Assert.False(Host.Click("Hire staff"));
        }

        [Fact]
        public void TheMarketSellsOneAllAndEveryTrophyAtTheGuildsBonus()
        {
            Painted(_ => Put<ServicePoint>(0f, 0f).kind = ServiceKind.Market, floor: false);
            Party.GuildStanding = 450;                               // Craftsman: +8%
            Play("Town");
            Press("e");
            Assert.Contains("You have no raw goods to sell", Host.Screen());
            Party.AddMaterial("Iron Ore", 5);
            Party.AddMaterial("Rat Tail", 3);
            Party.AddMaterial("Wolf Pelt", 1);
            Host.Frame();
            Assert.Contains("Guild bonus  +8%", Host.Screen());
            Assert.Contains("@ 9g", Host.Screen());                 // Iron Ore's 8g, and 8% more

            Click("Sell 1");
            // One ore sold at 9g gives 9 gold and leaves 4.
            Assert.Equal((9, 4), (Party.Gold, Party.MaterialCount("Iron Ore")));
            // At a flat 9g the four would bring 36; the asserted 32 shows the price falling as
            // units are sold.
            Click("Sell all");
            Assert.Equal(0, Party.MaterialCount("Iron Ore"));
            Assert.Equal(9 + 32, Party.Gold);                        // four more, the price sagging
            // Three tails and one pelt make the ×4.
            Click("Sell every trophy   (×4)");
            Assert.Equal(0, Party.MaterialCount("Rat Tail") + Party.MaterialCount("Wolf Pelt"));
            // The 41 already held, plus 12 and 13 from the two trophy kinds.
            Assert.Equal(41 + 12 + 13, Party.Gold);
            Assert.Contains("You have no raw goods to sell", Host.Screen());
        }

        [Fact]
        public void TheJobBoardPaysAContractAndARankPostsAnother()
        {
            Painted(_ => Put<ServicePoint>(0f, 0f).kind = ServiceKind.JobBoard, floor: false);
            // 140 standing is 10 short of the next rank at 150, so fulfilling the contract crosses
            // into Journeyman.
            Party.GuildStanding = 140;
            Play("Town");
            Press("e");
            Assert.Contains("Apprentice   ·   140 standing   (next rank at 150)", Host.Screen());
            Assert.Equal(2, Party.Contracts.Count);
            var c = Party.Contracts[0];
            Assert.Contains($"have 0/{c.Count}", Host.Screen());
            Assert.False(Host.Click("Fulfill"));                    // nothing to deliver yet

            // Delivering exactly the asked count enables Fulfill and leaves none behind.
            Party.AddMaterial(c.Material, c.Count);
            Host.Frame();
            Click("Fulfill");
            Assert.Equal(c.RewardGold, Party.Gold);
            Assert.Equal(140 + c.RewardStanding, Party.GuildStanding);
            Assert.Equal(0, Party.MaterialCount(c.Material));
            Assert.Contains("Journeyman", Host.Screen());
            // Reaching the new rank posts a third contract, and each contract shows its own Need
            // more button.
            Assert.Equal(3, Party.Contracts.Count);
            Assert.Equal(3, Host.Drawn.Count(d => d.Kind == "button" && d.Text == "Need more"));
        }

        [Fact]
        public void ARivalHouseCanBeSabotagedThenBoughtOut()
        {
            Painted(null, floor: false);
            // 300 gold and 20 standing fall short of both the 367g saboteurs and the buyout.
            Party.Gold = 300;
            Party.GuildStanding = 20;
            Play("Town");
            GameObject.Find("Player").transform.position = new Vector3(3f, -7.8f, 0f);   // the first plot's sign
            Host.Frame();
            Assert.Contains("◆ Iron Mine — run by Aldric's Consortium  (E)", Host.Screen());
            Press("e");
            Assert.Contains("House strength  100%", Host.Screen());
            Assert.False(Host.Click("Hire saboteurs"));              // 367g
            Assert.False(Host.Click("Buy out"));

            Party.Gold = 3000;
            Host.Frame();
            Click("Hire saboteurs");
            // Sabotage can be caught, which costs 5 standing (20 to 15) and leaves strength at
            // 100; if not caught, strength falls to 75 and the buyout from 2200g to 1842g. Either
            // way gold is 3000 - 367 = 2633.
            bool caught = Party.GuildStanding == 15;
            Assert.Equal(2633, Party.Gold);
            Assert.Equal(caught ? 100 : 75, Rivals.Strength(Party, "aldric"));
            Assert.Contains("Saboteurs regrouping", Host.Screen());
            Assert.Contains(caught ? "—  2200g" : "—  1842g  (was 2200g)", Host.Screen());

            int standing = Party.GuildStanding;
            // A buyout adds 15 standing, records the rival as gone and hands the plot to another
            // house.
            Click("Buy out Aldric's Consortium");
            Assert.Equal(2633 - (caught ? 2200 : 1842), Party.Gold);
            Assert.Equal(standing + 15, Party.GuildStanding);
            Assert.Contains("aldric", Party.RivalsGone);
            Assert.Contains("◆ Trading Post — run by The Vance Brothers  (E)", Host.Screen());   // the plot changes hands
        }

        [Fact]
        public void QuestsAreAcceptedTrackedProgressedAndTurnedIn()
        {
            // A quest board at the origin and a far portal to Greenwood give the tracked quest a
            // road to point along.
            Painted(_ =>
            {
                Put<ServicePoint>(0f, 0f).kind = ServiceKind.QuestBoard;
                Put<ScenePortal>(30f, 0f).TargetScene = "Greenwood";
            }, floor: false);
            Party.QuestsDone.Add("rats_meadow");
            Party.Hero.Level = 5;
            Play("Town");
            Press("e");
            Click("Scout the Greenwood");
            Click("Accept");
            Click("Bread for the Widow");
            Click("Accept");
            Press("escape");
            Assert.DoesNotContain("◆ QUEST", Host.Screen());         // the bread is tracked: no road to it here
            Press("e");
            Click("Track this quest");
            // Tracking switches to the scouting quest, and back on the field the route to
            // Greenwood is shown.
            Assert.Equal("scout_greenwood", Party.TrackedQuest);
            Press("escape");
            Assert.Contains("→ ◆ QUEST → — GREENWOOD FOREST —", Host.Screen());

            Party.AddMaterial("Wheat", 4);
            Press("e");
            // Progress counts the wheat held: 4 of 6; turning in takes all six.
            Assert.Contains("IN PROGRESS   4/6", Host.Screen());
            Party.AddMaterial("Wheat", 2);
            Host.Frame();
            Click("Turn in  —  +70g  +35 XP  +5 standing");
            Assert.Equal(0, Party.MaterialCount("Wheat"));

            // Arriving in Greenwood completes the scouting quest; back in Town its turn-in pays
            // the second reward.
            SceneManager.LoadScene("Greenwood");
            Host.Run(0.2f);
            Assert.Contains("Scout the Greenwood — complete! Return to a quest board.", Host.Screen());
            SceneManager.LoadScene("Town");
            Host.Run(0.2f);
            Press("e");
            Click("Turn in  —  +30g  +25 XP  +2 standing");
            // Both rewards summed: 70+30 gold, 35+25 XP, 5+2 standing.
            Assert.Equal((100, 60, 7), (Party.Gold, Party.Hero.XP, Party.GuildStanding));
            Assert.Contains("scout_greenwood", Party.QuestsDone);
            Assert.Contains("wheat_for_widow", Party.QuestsDone);
            Assert.Empty(Party.QuestsActive);
        }

        [Fact]
        public void AClearedInfestationStaysCleared()
        {
            Painted(null, floor: false);
            var hunt = Quests.Get("rats_meadow");
            Quests.Accept(Party, hunt);
            // Two kills are already counted toward the hunt.
            Party.QuestProgress[hunt.Id] = 2;
            Play("Sunmeadow");
            Assert.Equal(5, RatPack().Length);                       // the kill count and two more
            Party.Hero.Stats.attack = 400;
            // Putting the player on the first rat starts the battle on the next frame, and attack
            // 400 wins it.
            GameObject.Find("Player").transform.position = RatPack()[0].transform.position;
            Host.Frame();
            Fight("Attack");
            // One win here clears the whole pack, as the message and the empty RatPack show.
            Assert.Contains("The area is cleared — it will stay that way.", Host.Screen());
            Assert.Empty(RatPack());

            SceneManager.LoadScene("Sunmeadow");
            Host.Run(0.2f);
            Assert.Empty(RatPack());
            Assert.NotEmpty(Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None));   // the mushrooms' own still come
        }

        /// <summary>
        /// Picks out infestation enemies by their name prefix, leaving the scene's other field
        /// enemies out.
        /// </summary>
        static OverworldEnemy[] RatPack() => Object.FindObjectsByType<OverworldEnemy>(FindObjectsSortMode.None)
            .Where(e => e.name.StartsWith("Infest_rats_meadow")).ToArray();
    }
}
