/*
 * Walks the hero up to town services and works their menus with key presses and clicks on drawn
 * buttons. After each step it checks gold, the bag, potions, materials, craft XP and the screen
 * text. Open paints a town with chosen services in a row and opens the first one, and Stand moves
 * the player and runs one frame so the prompts update. StrikeOn times the space presses of the
 * forge and brew minigames by frame, and that timing decides the grade of what is made.
 */
using System.Linq;
using QuataZo.Professions;
using QuataZo.World;
using UnityEngine;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>The town's trades through their menus: apothecary, inn, forge, merchants, outfitter,
    /// mystic, alchemist, and the gear and inventory screens.</summary>
    public class TradeTests : GameTest
    {
        /// <summary>
        /// Each read builds a new ware. The Blade's Value of 10 is what a weaponsmith pays, and the
        /// Helm's level 5 requirement is above a new hero's level 1.
        /// </summary>
        static Ware Blade => new Ware { Name = "Test Blade", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 1, Value = 10, Atk = 5 };
        static Ware Helm => new Ware { Name = "Test Helm", Type = WareType.Armor, Slot = GearSlot.Helmet, ReqLevel = 5, Value = 20, Def = 3 };

        [Fact]
        public void TheApothecarySellsPotionsFiveAtOnceAndScrollsWhileTheGoldLasts()
        {
            Play();
            Stand(-5.5f, 3.5f);                                  // before the shop's door
            Assert.Contains("Press E:  Shop", Host.Screen());
            Press("e");
            Party.Gold = 130;
            Click("Buy Potion ");
            Click("Buy 5 Potions");
            Click("Buy Scroll of Passage");
            // Three purchases take 130g down to 8g and bring the potions to 9; the failed buy
            // below leaves all three values unchanged.
            Assert.Contains("Gold  8        Potions  9", Host.Screen());
            Assert.Contains("Scrolls of Passage owned:  1", Host.Screen());
            Click("Buy Potion ");                                // 8g is not enough
            Assert.Equal((8, 9, 1), (Party.Gold, Party.Potions, Party.PassageScrolls));
            Press("escape");
            Assert.DoesNotContain("A P O T H E C A R Y", Host.Screen());
        }

        [Fact]
        public void RestingAtTheInnHealsAndSavesWhenPaidFor()
        {
            Play();
            Stand(5.5f, 3.5f);
            var hero = Party.Hero;
            Party.Gold = 10; hero.HP = 5; hero.MP = 0;
            Press("e");
            Assert.Contains("HP 5/40     MP 0/15", Host.Screen());
            Click("Rest");
            // A rest costs 8g (10 down to 2), fills HP and MP to 40 and 15, and writes the save,
            // as the file read back confirms.
            Assert.Equal((2, 40, 15), (Party.Gold, hero.HP, hero.MP));
            var save = SaveSystem.Load();
            Assert.Equal((2, 40), (save.gold, save.hp));
            hero.HP = 5;
            Click("Rest");                                       // 2g will not buy a bed
            Assert.Equal((2, 5), (Party.Gold, hero.HP));
            Press("escape");
            Assert.Contains("Rested — HP & MP restored, game saved.", Host.Screen());
        }

        [Fact]
        public void TheForgeGradesAWareByThreeStrikes()
        {
            Open(ServiceKind.Blacksmith);
            Assert.False(Host.Click("Forge Iron Knife"));        // no ore: greyed out
            Party.AddMaterial("Iron Ore", 3);
            Host.Frame();
            // Each knife uses one of the three Iron Ore, which leaves one ore for the full-bag
            // check below.
            Click("Forge Iron Knife");
            Assert.Contains("Strikes left: 3", Host.Screen());
            StrikeOn(9, 27, 45);                                 // the hammer crosses the centre
            Click("Forge Iron Knife");
            StrikeOn(2, 3, 4);                                   // too hasty
            // Timing sets the grade: the centred strikes give a Masterwork knife at 4 attack, the
            // hasty ones a Crude knife at 3.
            Assert.Equal(new[] { "Masterwork Iron Knife", "Crude Iron Knife" }, Party.Wares.Select(w => w.Name));
            Assert.Equal(new[] { 4, 3 }, Party.Wares.Select(w => w.Atk));
            Assert.Contains($"Smith Lv 1    ({Party.SmithXP}/100 to next)", Host.Screen());
            // Two forges give 20 to 30 smith XP in all, still short of the 100 for the next level.
            Assert.InRange(Party.SmithXP, 20, 30);

            Party.BagCapacity = 2;                               // a full bag keeps the ore
            // With two wares in a two-slot bag the forge does not start: the menu stays up and the
            // last ore is kept.
            Click("Forge Iron Knife");
            Assert.Contains("B L A C K S M I T H", Host.Screen());
            Assert.Equal(1, Party.MaterialCount("Iron Ore"));
        }

        [Fact]
        public void MerchantsBuyTheirOwnKindOneAtATimeOrAll()
        {
            Open(ServiceKind.Weaponsmith, ServiceKind.Armoursmith);
            Party.Wares.AddRange(new[] { Blade, Helm, Blade, Blade });
            Host.Frame();
            // The weaponsmith lists only weapons, at their full Value: three blades for 30g, and
            // no helm.
            Assert.Contains("Sell all weapons  (3 for 30g)", Host.Screen());
            Assert.DoesNotContain("Test Helm", Host.Screen());
            Click("Sell Test Blade");
            Assert.Equal((10, 3), (Party.Gold, Party.Wares.Count));
            // One blade already went for 10g, so selling the other two brings the gold to 30.
            Click("Sell all weapons");
            Assert.Equal(30, Party.Gold);
            Assert.Contains("You have no weapons to sell.", Host.Screen());

            Press("escape");
            // The second service stands 4 units along x, where Open placed the armoursmith.
            Stand(4f, 0f);
            Press("e");
            Assert.Contains("ARMOURSMITH", Host.Screen());
            // The helm's Value of 20 is paid in full, and the bag is left empty.
            Click("Sell all armour  (1 for 20g)");
            Assert.Equal(50, Party.Gold);
            Assert.Empty(Party.Wares);
        }

        [Fact]
        public void TheOutfitterSellsGearAndABiggerBackpack()
        {
            Open(ServiceKind.Outfitter);
            Assert.False(Host.Click("Buy Bronze Dagger"));       // no gold
            Assert.Contains("Soldier's Sword   (needs Level 3)", Host.Screen());
            Party.Gold = 700;
            Host.Frame();
            Click("Buy Bronze Dagger");
            Assert.Equal("Bronze Dagger", Party.Wares.Single().Name);
            // With the dagger already filling a one-slot bag, the cap cannot be bought.
            Party.BagCapacity = 1;
            Host.Frame();
            Assert.False(Host.Click("Buy Leather Cap"));         // the bag is full
            Assert.Contains("Bag full!", Host.Screen());
            Click("Bigger Backpack — 16 slots  —  600g");
            // 700g less the 600g backpack leaves 45g, so the dagger cost 55g; the 20-slot backpack
            // that follows cannot be clicked with 45g.
            Assert.Equal((45, 16), (Party.Gold, Party.BagCapacity));
            Assert.False(Host.Click("Bigger Backpack — 20 slots"));
            Assert.False(Host.Click("Buy Leather Cap"));         // 45g of 80g
        }

        [Fact]
        public void TheMysticSellsRareWaresToTheSeasonedAndBuysCrystals()
        {
            Open(ServiceKind.Mystic);
            Assert.Contains("Stormcaller Edge   (needs Level 6)", Host.Screen());
            // Level 6 meets the Edge's requirement, and 1000g falls short of the cloak's 1150g.
            Party.Hero.Level = 6;
            Party.Gold = 1000;
            Party.AddMaterial("Crystal Shard", 4);
            Host.Frame();
            Assert.False(Host.Click("Buy Phoenix Cloak"));       // 1150g
            Click("Buy Stormcaller Edge");
            // The Edge cost 950g; selling the four crystals adds 100g, and with none left the
            // button no longer clicks.
            Assert.Equal((50, "Stormcaller Edge"), (Party.Gold, Party.Wares.Single().Name));
            Click("Sell all crystals  (+100g)");
            Assert.Equal((150, 0), (Party.Gold, Party.MaterialCount("Crystal Shard")));
            Assert.False(Host.Click("Sell all crystals"));
        }

        [Fact]
        public void TheAlchemistsBrewPaysAnExtraPotionForAMasterwork()
        {
            Open(ServiceKind.Alchemist);
            Assert.False(Host.Click("Brew Healing Potion"));     // no Sunleaf
            Party.AddMaterial("Sunleaf", 4);
            Host.Frame();
            // Each brew uses two of the four Sunleaf.
            Click("Brew Healing Potion");
            Assert.Contains("Stirs left: 3", Host.Screen());
            StrikeOn(9, 27, 45);
            Assert.Contains("Potions — Heal 5   Greater 0   Mana 0", Host.Screen());
            Click("Brew Healing Potion");
            StrikeOn(2, 3, 4);
            // The crude brew adds a single potion, 5 to 6, and uses up the last Sunleaf.
            Assert.Equal((6, 0), (Party.Potions, Party.MaterialCount("Sunleaf")));
            Assert.Contains($"Alchemy Lv 1    ({Party.AlchemyXP}/100 to next)", Host.Screen());
        }

        [Fact]
        public void GearAndInventoryEquipUnequipSellAndBuyBack()
        {
            Play();
            Party.Wares.AddRange(new[] { Helm, Blade });
            // G opens the gear screen; the helm's Equip is greyed by its level, so the first
            // clickable Equip is the blade's, and ATK goes from 10 to 15.
            Press("g");
            Assert.Contains("Test Helm  [Helmet]  +3 def  (needs Lv 5)", Host.Screen());
            Click("Equip");                                      // the helm's is greyed: the blade
            Assert.Contains("ATK 15   DEF 5   Max HP 40", Host.Screen());
            Assert.Contains("Weapon:  Test Blade  (+5 atk)", Host.Screen());
            Click("Unequip");
            Assert.Contains("ATK 10   DEF 5", Host.Screen());
            Press("g");

            Press("i");
            Click("Equip");
            Assert.Contains("ATK  15  (+5)", Host.Screen());
            Click("✕");
            Assert.Contains("ATK  10", Host.Screen());
            // The inventory pays 7g for the blade whose Value is 10, and buying it back costs the
            // same 7g: it fails at 6g and at 7g empties the purse.
            Click("Sell 7g");
            Assert.Equal(7, Party.Gold);
            Party.Gold = 6;
            Host.Frame();
            Assert.False(Host.Click("Return 7g"));              // too poor to buy it back
            Party.Gold = 7;
            Host.Frame();
            Click("Return 7g");
            Assert.Equal(0, Party.Gold);
            Assert.Contains(Party.Wares, w => w.Name == "Test Blade");
            // The buyback section goes away once nothing is left to buy back.
            Assert.DoesNotContain("BUYBACK", Host.Screen());
        }

        // ---- helpers ----

        /// <summary>Town as a painted scene with these services in a row from where the hero stands; E opens the first.</summary>
        void Open(params ServiceKind[] kinds)
        {
            Painted(_ =>
            {
                // Services sit 4 units apart along x, each given its kind in argument order.
                for (int i = 0; i < kinds.Length; i++) Put<ServicePoint>(4f * i, 0f).kind = kinds[i];
            }, floor: false);
            Play();
            // The prompt shows only when the hero stands within reach of the first service.
            Assert.Contains("Press E — ", Host.Screen());
            Press("e");
        }

        static void Stand(float x, float y)
        {
            // The frame after the move lets the prompts follow the new position.
            GameObject.Find("Player").transform.position = new Vector3(x, y, 0f);
            Host.Frame();
        }

        /// <summary>Strikes (space) on these frames of a forge or brew, counted from the click that began it
        /// (the hammer sweeps 1.7 bars a second, at 30 frames a second).</summary>
        static void StrikeOn(params int[] frames)
        {
            int k = 1;                                           // Click ran the start and one sweep
            foreach (int f in frames)
            {
                // Frames run until f - 1 have passed, so the press lands on frame f: for 9, 27, 45
                // the loop runs 7, 17, 17 frames, and the 18-frame gap is 0.6 s, about 1.02 bars,
                // so each strike falls close to the one before. When f is the very next frame, as
                // with 2, 3, 4, the presses come on consecutive frames.
                for (; k < f - 1; k++) Host.Frame();
                Host.Press("space");
                Host.Frame();
                k++;
            }
            // One more frame lets the last strike's result reach the screen.
            Host.Frame();
        }
    }
}
