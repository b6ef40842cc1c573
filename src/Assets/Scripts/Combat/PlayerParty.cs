using System;
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Professions;

namespace QuataZo.Combat
{
    /// <summary>
    /// The hero's whole state: the fighter, the purse, the trades, the bag and the worn
    /// gear, the guild, the businesses, the quest ledger, trained skills and camp animals.
    /// GameSession builds it and flattens it into the save.
    /// </summary>
    public class PlayerParty
    {
        public Combatant Hero;
        public int Gold;
        public int Potions, GreaterPotions, ManaPotions, PassageScrolls;

        // ---- trades: a level every 100 xp ----
        public int SmithXP, AlchemyXP;
        /// <summary>
        /// Integer division: 0–99 XP is level 1, and 250 XP is level 3.
        /// </summary>
        public int SmithLevel => 1 + SmithXP / 100;
        public int AlchemyLevel => 1 + AlchemyXP / 100;

        // ---- gathered materials ----
        public Dictionary<string, int> Materials = new Dictionary<string, int>();
        /// <summary>
        /// A material never added reads as 0 without creating an entry.
        /// </summary>
        public int MaterialCount(string mat) { return Materials.TryGetValue(mat, out int n) ? n : 0; }
        public void AddMaterial(string mat, int n) { Materials[mat] = MaterialCount(mat) + n; }

        /// <summary>Spends n of a material; false, and nothing spent, when short.</summary>
        public bool SpendMaterial(string mat, int n)
        {
            if (MaterialCount(mat) < n) return false;
            // A count spent to 0 keeps its key in Materials.
            Materials[mat] -= n;
            return true;
        }

        // ---- the bag ----
        public List<Ware> Wares = new List<Ware>();
        public int BagCapacity = 12;
        /// <summary>
        /// Uses &gt;= so that a bag holding more than its capacity also reads as full.
        /// </summary>
        public bool BagFull => Wares.Count >= BagCapacity;
        /// <summary>The Outfitter's backpack upgrades, smallest first.</summary>
        public static readonly (int slots, int cost)[] BackpackTiers = { (16, 600), (20, 1500), (25, 3500), (30, 7000) };

        /// <summary>Puts a ware in the bag; false when the bag is full.</summary>
        public bool TryAddWare(Ware w)
        {
            if (BagFull) return false;
            Wares.Add(w);
            return true;
        }

        // ---- worn gear: the bonus lives in Hero.Stats while worn ----
        public enum EquipPos { Weapon, Shield, Helmet, Amulet, Chest, Legs, Boots, Gloves, Ring1, Ring2 }
        /// <summary>
        /// Indexed by (int)EquipPos. The array length must match the ten positions, so a new
        /// position needs a longer array.
        /// </summary>
        public Ware?[] Equipped = new Ware?[10];
        public event Action EquipmentChanged;

        /// <summary>
        /// Every slot not listed, weapons included, maps to Weapon. Rings always map to Ring1, and
        /// Equip moves a second ring to Ring2.
        /// </summary>
        public static EquipPos PosFor(GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Shield: return EquipPos.Shield;
                case GearSlot.Helmet: return EquipPos.Helmet;
                case GearSlot.Amulet: return EquipPos.Amulet;
                case GearSlot.Chest:  return EquipPos.Chest;
                case GearSlot.Legs:   return EquipPos.Legs;
                case GearSlot.Boots:  return EquipPos.Boots;
                case GearSlot.Gloves: return EquipPos.Gloves;
                case GearSlot.Ring:   return EquipPos.Ring1;
                default:              return EquipPos.Weapon;
            }
        }

        /// <summary>
        /// Equip does not call this; the level check belongs to the caller.
        /// </summary>
        public bool CanEquip(Ware w) { return Hero.Level >= w.ReqLevel; }

        /// <summary>Wears the bag's ware at bagIndex; what was worn there goes back to its place
        /// in the bag. A second ring takes the free ring slot.</summary>
        public void Equip(int bagIndex)
        {
            Ware w = Wares[bagIndex];
            EquipPos pos = PosFor(w.Slot);
            // With both ring slots filled, the new ring replaces Ring1.
            if (pos == EquipPos.Ring1 && Equipped[(int)pos] != null && Equipped[(int)EquipPos.Ring2] == null) pos = EquipPos.Ring2;
            Ware? old = Equipped[(int)pos];
            // The old bonus is removed before the new one is added. The old ware takes the new
            // one's bag index, so a swap never needs a free bag slot and keeps the bag order.
            if (old.HasValue) { Wear(old.Value, -1); Wares[bagIndex] = old.Value; }
            else Wares.RemoveAt(bagIndex);
            Equipped[(int)pos] = w;
            Wear(w, 1);
            EquipmentChanged?.Invoke();
        }

        /// <summary>Takes off what is worn at pos and returns it to the bag.</summary>
        public void Unequip(EquipPos pos)
        {
            Ware? w = Equipped[(int)pos];
            if (!w.HasValue) return;
            Equipped[(int)pos] = null;
            Wear(w.Value, -1);
            Wares.Add(w.Value);
            EquipmentChanged?.Invoke();
        }

        // Adds (sign 1) or removes (sign -1) a ware's bonus on the hero; HP never tops the cap.
        void Wear(Ware w, int sign)
        {
            // Worn bonuses live inside Hero.Stats, so the base value is Hero.Stats minus the
            // matching Equip* sum.
            Hero.Stats.attack += sign * w.Atk;
            Hero.Stats.defense += sign * w.Def;
            Hero.Stats.maxHP += sign * w.Hp;
            Hero.Stats.magic += sign * w.Mag;
            Hero.Stats.speed += sign * w.Spd;
            // Taking off an Hp item can lower the cap below current HP. Putting one on raises the
            // cap but not current HP.
            Hero.HP = Mathf.Min(Hero.HP, Hero.Stats.maxHP);
        }

        /// <summary>
        /// With nothing worn, every sum is 0.
        /// </summary>
        int EquipSum(Func<Ware, int> f)
        {
            int s = 0;
            foreach (Ware? w in Equipped) if (w.HasValue) s += f(w.Value);
            return s;
        }
        public int EquipAtk => EquipSum(w => w.Atk);
        public int EquipDef => EquipSum(w => w.Def);
        public int EquipHp => EquipSum(w => w.Hp);
        public int EquipMag => EquipSum(w => w.Mag);
        public int EquipSpd => EquipSum(w => w.Spd);

        // ---- the market: each lot sold floods its good by a point, which drains away by the hour ----
        const float PressurePerSale = 1f, MarketRecoveryPerHour = 8f;
        /// <summary>
        /// Each lot sold adds 1 pressure and 8 drain away per hour, so 8 lots sold at once recover
        /// in an hour.
        /// </summary>
        public Dictionary<string, float> MarketPressure = new Dictionary<string, float>();
        public long LastMarketTick;   // UTC ticks of the last DecayMarket
        public float Pressure(string mat) { return MarketPressure.TryGetValue(mat, out float v) ? v : 0f; }

        /// <summary>Sells up to n of a good, one lot at a time at the falling price. Returns the gold paid.</summary>
        public int SellToMarket(string mat, int n)
        {
            // Clamped to stock. A zero or negative request, or an unsellable good, changes nothing
            // and returns 0.
            n = Mathf.Min(n, MaterialCount(mat));
            if (n <= 0 || !Market.Sellable(mat)) return 0;
            float bonus = Guild.MarketBonus(GuildStanding);
            int earned = 0;
            for (int i = 0; i < n; i++)
            {
                // Each lot is priced before its pressure rises. Three lots sold from 0 pressure
                // are priced at 0, 1 and 2, and pressure ends at 3.
                earned += Market.Price(mat, Pressure(mat), bonus);
                MarketPressure[mat] = Pressure(mat) + PressurePerSale;
            }
            // Cannot fail, because n was clamped to the stock above.
            SpendMaterial(mat, n);
            Gold += earned;
            return earned;
        }

        /// <summary>Lets every good's pressure fall back for the time since the last call.</summary>
        public void DecayMarket()
        {
            long now = DateTime.UtcNow.Ticks;
            // 10,000,000 ticks per second × 3600 = 36,000,000,000 per hour. The first call only
            // stamps the time. Elapsed time of zero or less restamps and returns.
            double hours = LastMarketTick == 0 ? 0 : (now - LastMarketTick) / 36000000000.0; // ticks to hours
            LastMarketTick = now;
            if (hours <= 0) return;
            // Iterates a copy of the keys because writing to the dictionary during a Keys
            // enumeration would invalidate the enumerator.
            foreach (string mat in new List<string>(MarketPressure.Keys))
                MarketPressure[mat] = Mathf.Max(0f, MarketPressure[mat] - (float)(MarketRecoveryPerHour * hours));
        }

        // ---- the guild ----
        public int GuildStanding;
        public List<Contract> Contracts = new List<Contract>();

        /// <summary>Posts new contracts up to the rank's limit, from goods up to the rank's tier.</summary>
        public void RefillContracts()
        {
            // Only adds contracts. If the limit drops below the current count, nothing is removed.
            // Contract tier is rank index + 1, so the lowest rank posts tier 1.
            while (Contracts.Count < Guild.MaxContracts(GuildStanding))
                Contracts.Add(ContractGen.Make(UnityEngine.Random.Range(0, 100000), Guild.RankIndex(GuildStanding) + 1));
        }

        public bool CanFulfill(Contract c) { return MaterialCount(c.Material) >= c.Count; }

        /// <summary>Delivers a contract: spends the goods, pays gold and standing. False when short.</summary>
        public bool Fulfill(Contract c)
        {
            // SpendMaterial checks and spends in one step; when short, nothing changes and the
            // contract stays posted.
            if (!SpendMaterial(c.Material, c.Count)) return false;
            Gold += c.RewardGold;
            GuildStanding += c.RewardStanding;
            Contracts.Remove(c);
            return true;
        }

        // ---- businesses and rivals ----
        public List<Business> Businesses = new List<Business>();
        public bool OwnsBusiness(BusinessKind kind) { return Businesses.Exists(b => b.Kind == kind); }
        public List<string> RivalsGone = new List<string>();
        public Dictionary<string, int> RivalStrength = new Dictionary<string, int>();
        public Dictionary<string, long> RivalSabTicks = new Dictionary<string, long>();
        public Dictionary<string, long> RivalWrathUntil = new Dictionary<string, long>();
        public long LastRivalTick;

        // ---- quests ----
        public List<string> QuestsActive = new List<string>();
        public List<string> QuestsDone = new List<string>();
        public Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
        public string TrackedQuest = "";

        // ---- trained skills: every hero starts with Fireball ----
        public Dictionary<string, int> SkillRanks = new Dictionary<string, int> { { "fire", 1 } };
        /// <summary>
        /// 0 means not learned. Fireball starts at 1 through the SkillRanks initialiser.
        /// </summary>
        public int SkillRank(string id) { return SkillRanks.TryGetValue(id, out int r) ? r : 0; }

        // ---- camp animals ----
        public class PetRecord
        {
            public string Kind;   // an EnemyKind name
            public string Name;
            public int Kills;
        }
        public List<PetRecord> Pets = new List<PetRecord>();
        public int ActivePet = -1;   // index into Pets, -1 = none out
        /// <summary>
        /// An ActivePet past the end of Pets reads as no pet, just like -1.
        /// </summary>
        public bool HasPet => ActivePet >= 0 && ActivePet < Pets.Count;
        public PetRecord ActivePetRecord => HasPet ? Pets[ActivePet] : null;
        /// <summary>
        /// With no pet out, these read as empty strings and 0 kills.
        /// </summary>
        public string PetKind => HasPet ? ActivePetRecord.Kind : "";
        public string PetName => HasPet ? ActivePetRecord.Name : "";
        public int PetKills => HasPet ? ActivePetRecord.Kills : 0;
        public bool OwnsPetKind(string kind) { return Pets.Exists(r => r.Kind == kind); }
    }
}
