/*
 * Drives the party model directly, without menus: selling to a market whose price falls as a good
 * floods it and recovers once time passes, filling and fulfilling guild contracts, and equipping
 * gear whose bonuses sit on top of base stats that the save keeps apart. Each test works on the
 * shared Party and checks gold, materials, stats and events after each call. Test parallelization
 * is off for the whole assembly, since the tests share one game session and its save files.
 */
using System;
using QuataZo.Combat;
using QuataZo.Professions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuataZo.Tests
{
    /// <summary>The hero's state under the game's own rules: market, guild, gear and saves, the bag.</summary>
    public class ModelTests : GameTest
    {
        [Fact]
        public void MarketPaysLessAsAGoodFloodsAndRecoversAfterDecay()
        {
            var p = Party;
            p.AddMaterial("Iron Ore", 30);
            // A single unit on an untouched market pays the base price that Market.Price gives at
            // zero flood with the standing-0 guild bonus, and later sales are measured against it.
            int fresh = p.SellToMarket("Iron Ore", 1);
            Assert.Equal(Market.Price("Iron Ore", 0f, Guild.MarketBonus(0)), fresh);
            int lot = p.SellToMarket("Iron Ore", 19);
            // After twenty units this one pays less than the first, and the lot of nineteen paid
            // less than nineteen fresh units, so the price already fell within that lot.
            int flooded = p.SellToMarket("Iron Ore", 1);
            Assert.True(flooded < fresh && lot < 19 * fresh);
            Assert.Equal(9, p.MaterialCount("Iron Ore"));
            Assert.Equal(fresh + lot + flooded, p.Gold);

            p.LastMarketTick = DateTime.UtcNow.AddHours(-12).Ticks;   // half a day passes
            // Backdating LastMarketTick is what lets DecayMarket bring back the fresh price
            // without the test waiting.
            p.DecayMarket();
            Assert.Equal(fresh, p.SellToMarket("Iron Ore", 1));
            Assert.Equal(0, p.SellToMarket("Iron Ore", 0));
        }

        [Fact]
        public void ContractIsRefilledFulfilledAndRefusedWhenShort()
        {
            var p = Party;
            // The board fills up to the standing-0 limit from Guild.MaxContracts.
            p.RefillContracts();
            Assert.Equal(Guild.MaxContracts(0), p.Contracts.Count);

            Contract c = p.Contracts[0];
            // One unit short, both checks refuse, and the material count stays as it was, so a
            // refused Fulfill takes nothing.
            p.AddMaterial(c.Material, c.Count - 1);
            Assert.False(p.CanFulfill(c));
            Assert.False(p.Fulfill(c));
            Assert.Equal(c.Count - 1, p.MaterialCount(c.Material));

            p.AddMaterial(c.Material, 1);
            int gold = p.Gold;
            // With exactly Count held, Fulfill takes all of it, pays RewardGold, adds
            // RewardStanding to a standing that starts at zero, and removes the contract from the
            // board.
            Assert.True(p.Fulfill(c));
            Assert.Equal(0, p.MaterialCount(c.Material));
            Assert.Equal(gold + c.RewardGold, p.Gold);
            Assert.Equal(c.RewardStanding, p.GuildStanding);
            Assert.Equal(Guild.MaxContracts(0) - 1, p.Contracts.Count);

            var low = ContractGen.Make(-1, 1);                       // a negative seed asks as much as any
            Assert.True(low.Count >= 6 && low.RewardGold > 0);
        }

        [Fact]
        public void EquippingRaisesStatsAndTheSaveKeepsBaseAndGearApart()
        {
            var p = Party;
            var baseStats = p.Hero.Stats;
            var mail = new Ware { Name = "Test Mail", Type = WareType.Armor, Slot = GearSlot.Chest, ReqLevel = 1, Def = 5, Hp = 8, Spd = 1 };
            var ring = new Ware { Name = "Test Ring", Type = WareType.Armor, Slot = GearSlot.Ring, ReqLevel = 1, Atk = 2 };
            int changed = 0;
            p.EquipmentChanged += () => changed++;
            // The ring is added twice, and each Equip(0) takes the first ware left in the bag, so
            // the calls equip mail, ring, ring; the second ring lands in Ring2 because Ring1 is
            // taken.
            p.TryAddWare(mail); p.TryAddWare(ring); p.TryAddWare(ring);
            p.Equip(0); p.Equip(0); p.Equip(0);
            // EquipmentChanged fires once per Equip.
            Assert.Equal(3, changed);
            Assert.Empty(p.Wares);
            Assert.Equal(mail.Name, p.Equipped[(int)PlayerParty.EquipPos.Chest].Value.Name);
            Assert.NotNull(p.Equipped[(int)PlayerParty.EquipPos.Ring2]);
            Assert.Equal(baseStats.defense + 5, p.Hero.Stats.defense);
            Assert.Equal(baseStats.maxHP + 8, p.Hero.Stats.maxHP);
            // Two rings at +2 each give +4 attack.
            Assert.Equal(baseStats.attack + 4, p.Hero.Stats.attack);

            // The file holds base stats only, and loading puts the gear's bonuses back on, as the
            // chest's defense and speed show.
            GameSession.Instance.SaveGame();
            Assert.Equal(baseStats, SaveSystem.Load().stats);
            Assert.True(GameSession.Instance.LoadGame());
            p = Party;
            Assert.Equal(baseStats.defense + 5, p.Hero.Stats.defense);
            Assert.Equal(baseStats.speed + 1, p.Hero.Stats.speed);
            Assert.Equal(mail.Name, p.Equipped[(int)PlayerParty.EquipPos.Chest].Value.Name);

            // Unequipping the three slots returns each ware to the bag and takes away exactly its
            // bonuses.
            p.Unequip(PlayerParty.EquipPos.Chest);
            p.Unequip(PlayerParty.EquipPos.Ring1);
            p.Unequip(PlayerParty.EquipPos.Ring2);
            Assert.Equal(baseStats, p.Hero.Stats);
            Assert.Equal(3, p.Wares.Count);
        }
    }
}
