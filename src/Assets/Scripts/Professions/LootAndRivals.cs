/*
 * Builds random and fixed gear for drops and shops, and runs rival traders who push down market
 * prices over time. RollDrop first checks whether a drop happens at all. It then picks a tier from
 * the enemy level, builds a weapon or a piece of armour with jittered stats, sometimes adds an
 * affix, and sets a coin value. The tier index feeds both TierReqLevel and ArmorArt. Rivals keeps
 * all of its state on a PlayerParty: per-rival strength, the gone set, sabotage timestamps, wrath
 * expiry times, the last pressure tick and accumulated market pressure. TickPressure must be
 * called repeatedly, because its first call only records a starting time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Combat;

namespace QuataZo.Professions
{
    public static class Loot
    {
        // ---- the loot model: canonical gear, LPC art, coined value ----

        static readonly string[] Tiers = { "Worn", "Iron", "Steel", "Silver", "Mithril" };

        /// <summary>
        /// Maps a tier index to a required level: 0→1, 1→4, 2→7, 3→10, 4→13. It uses the same
        /// three-levels-per-tier step as RollDrop, so a rolled drop's ReqLevel never exceeds the
        /// level it was rolled for.
        /// </summary>
        public static int TierReqLevel(int tier) { return tier * 3 + 1; }

        /// Which LPC sprite a slot+tier can wear (null = no canon art; falls back to UI icon).
        public static string ArmorArt(GearSlot slot, int tier)
        {
            // Tiers 0–1 use leather art, 2–3 chain and 4 and above plate. Legs and boots have only
            // two looks, so the chain band reuses their plate art.
            int band = tier <= 1 ? 0 : tier <= 3 ? 1 : 2; // leather / chain / plate
            switch (slot)
            {
                case GearSlot.Helmet: return band == 0 ? "HEAD_leather_armor_hat" : band == 1 ? "HEAD_chain_armor_helmet" : "HEAD_plate_armor_helmet";
                case GearSlot.Chest:  return band == 0 ? "TORSO_leather_armor_torso" : band == 1 ? "TORSO_chain_armor_torso" : "TORSO_plate_armor_torso";
                case GearSlot.Legs:   return band == 0 ? "LEGS_pants_greenish" : "LEGS_plate_armor_pants";
                case GearSlot.Boots:  return band == 0 ? "FEET_shoes_brown" : "FEET_plate_armor_shoes";
                // Gloves and shields have one sprite whatever the tier.
                case GearSlot.Gloves: return "HANDS_plate_armor_gloves";
                case GearSlot.Shield: return "WEAPON_shield_cutout_body";
            }
            return null; // weapons / rings / amulets ride on the UI icons
        }

        /// Roll a dropped piece for an enemy level.
        public static Ware? RollDrop(int enemyLevel, float chanceMult = 1f)
        {
            // The base chance is 33%, scaled by chanceMult and clamped to 0–1. A multiplier of 2
            // gives 66%, and about 3.03 or more makes the drop certain.
            if (UnityEngine.Random.value > Mathf.Clamp01(0.33f * chanceMult))
                return null;
            // Levels below 1 are treated as 1, so the tier index and stat formulas never go
            // negative.
            int lvl = Mathf.Max(1, enemyLevel);
            // Three levels per tier: 1–3 Worn, 4–6 Iron, 7–9 Steel, 10–12 Silver, and 13 or more
            // clamps to Mithril.
            int tIdx = Mathf.Clamp((lvl - 1) / 3, 0, Tiers.Length - 1);
            string tier = Tiers[tIdx];
            bool weapon = UnityEngine.Random.value < 0.5f;
            // One jitter factor (0.8–1.2) scales every base stat of this drop, so all of a piece's
            // stats lean high or low together.
            float jit = UnityEngine.Random.Range(0.8f, 1.2f);
            string name;
            WareType wt;
            GearSlot gs;
            string art = null;
            // Random drops never set mag, so it stays 0.
            int atk = 0, def = 0, hp = 0, mag = 0, spd = 0;

            if (weapon)
            {
                // At level 5 with jitter 1, attack is round(2 + 4) = 6. The floor of 1 only
                // matters for very low jitter.
                atk = Mathf.Max(1, Mathf.RoundToInt((2f + lvl * 0.8f) * jit));
                string[] kinds = { "Dagger", "Sword", "Axe", "Blade" };
                name = tier + " " + kinds[UnityEngine.Random.Range(0, kinds.Length)];
                wt = WareType.Weapon;
                gs = GearSlot.Weapon;
            }
            else
            {
                GearSlot[] slots = { GearSlot.Helmet, GearSlot.Chest, GearSlot.Legs, GearSlot.Boots, GearSlot.Gloves, GearSlot.Shield };
                gs = slots[UnityEngine.Random.Range(0, slots.Length)];
                wt = WareType.Armor;
                // Art follows the tier index, not the exact level, so the sprite changes at the
                // same levels as the name prefix.
                art = ArmorArt(gs, tIdx);
                float slotMul, hpMul;
                string piece;
                switch (gs)
                {
                    case GearSlot.Helmet: slotMul = 0.6f; hpMul = 0.7f; piece = "Helm"; break;
                    case GearSlot.Chest:  slotMul = 1.0f; hpMul = 1.2f; piece = "Mail"; break;
                    case GearSlot.Legs:   slotMul = 0.7f; hpMul = 0.9f; piece = "Greaves"; break;
                    // Boots have a 40% chance of +1 speed, which later adds 8 to the value.
                    case GearSlot.Boots:  slotMul = 0.4f; hpMul = 0.5f; piece = "Boots"; spd = UnityEngine.Random.value < 0.4f ? 1 : 0; break;
                    case GearSlot.Gloves: slotMul = 0.4f; hpMul = 0.5f; piece = "Gauntlets"; break;
                    default:              slotMul = 0.9f; hpMul = 1.0f; piece = "Shield"; break; // shield
                }
                // Example for a level 5 chest piece with jitter 1: def is round(3.5 × 1.0) = 4 and
                // hp is round(9 × 1.2) = 11. The Max(1, …) keeps small-slot stats at 1 or more.
                def = Mathf.Max(1, Mathf.RoundToInt((1f + lvl * 0.5f) * jit * slotMul));
                hp = Mathf.Max(1, Mathf.RoundToInt((3f + lvl * 1.2f) * jit * hpMul));
                name = tier + " " + piece;
            }

            // affix: sometimes a random quality tag
            if (UnityEngine.Random.value < 0.4f)
            {
                // About 40% of drops get an affix. Weapon tags add a flat 2, 4 or 7 attack plus
                // level/3 in integer division, so a Brutal level 9 weapon gains 10.
                if (wt == WareType.Weapon)
                {
                    int v = UnityEngine.Random.Range(0, 3);
                    string[] tag = { "Sharp", "Keen", "Brutal" };
                    atk += (new[] { 2, 4, 7 })[v] + lvl / 3;
                    name = tag[v] + " " + name;
                }
                else
                {
                    int v = UnityEngine.Random.Range(0, 3);
                    string[] tag = { "Sturdy", "Heavy", "Guardian's" };
                    // Sturdy adds no defence but +12 hp. Heavy adds 3 + level/4 defence and no
                    // flat hp. Guardian's adds 2 + level/4 defence and +14 hp. Every armour affix
                    // also adds level/2 hp.
                    def += (new[] { 0, 3, 2 })[v] + (v == 0 ? 0 : lvl / 4);
                    hp  += (new[] { 12, 0, 14 })[v] + lvl / 2;
                    name = tag[v] + " " + name;
                }
            }

            // Value is computed after affixes, so tagged pieces sell higher. A 6-attack weapon is
            // worth 36. The level 5 chest with def 4, hp 11 and no speed is worth 6 + 16 + 22 =
            // 44.
            int val = wt == WareType.Weapon
                ? 6 + atk * 5
                : 6 + def * 4 + hp * 2 + spd * 8;

            // A null result means no drop. A rolled piece always carries the tier's required level
            // and, for weapons, no art.
            return new Ware
            {
                Name = name, Type = wt, Slot = gs, Art = art,
                ReqLevel = TierReqLevel(tIdx), Value = val,
                Atk = atk, Def = def, Hp = hp, Mag = mag, Spd = spd
            };
        }

        /// Set-boss signature pieces for named gate clears.
        public static Ware GuaranteedDropFor(string gateId)
        {
            // Each call builds a new piece. Any gate id not listed falls to the default spoils, so
            // the method never returns null.
            switch (gateId)
            {
                case "cave_deep_vault":     return new Ware { Name = "Wyrmfang Greatblade", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 10, Value = 1800, Atk = 36, Mag = 6 };
                case "overworld_river_pass":return new Ware { Name = "Warden's Bulwark", Type = WareType.Armor, Slot = GearSlot.Shield, Art = "WEAPON_shield_cutout_body", ReqLevel = 6, Value = 760, Def = 18, Hp = 60 };
                case "overworld_frost_pass":return new Ware { Name = "Rimefang Greatsword", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 14, Value = 2600, Atk = 50, Mag = 8 };
                default:                    return new Ware { Name = "Champion's Spoils", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 5, Value = 520, Atk = 18 };
            }
        }

        // ---- fixed shop stock ----
        public static readonly ShopItem[] Stock = new[]
        {
            new ShopItem { Price = 55, ReqLevel = 1, Ware = new Ware { Name = "Bronze Dagger", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 1, Value = 35, Atk = 4 } },
            new ShopItem { Price = 220, ReqLevel = 3, Ware = new Ware { Name = "Soldier's Sword", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 3, Value = 130, Atk = 9 } },
            new ShopItem { Price = 640, ReqLevel = 6, Ware = new Ware { Name = "Knight's Blade", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 6, Value = 450, Atk = 16 } },
            new ShopItem { Price = 80, ReqLevel = 1, Ware = new Ware { Name = "Leather Cap", Type = WareType.Armor, Slot = GearSlot.Helmet, Art = "HEAD_leather_armor_hat", ReqLevel = 1, Value = 55, Def = 2, Hp = 5 } },
            new ShopItem { Price = 110, ReqLevel = 1, Ware = new Ware { Name = "Leather Vest", Type = WareType.Armor, Slot = GearSlot.Chest, Art = "TORSO_leather_armor_torso", ReqLevel = 1, Value = 70, Def = 5, Hp = 8 } },
            new ShopItem { Price = 70, ReqLevel = 1, Ware = new Ware { Name = "Leather Boots", Type = WareType.Armor, Slot = GearSlot.Boots, Art = "FEET_shoes_brown", ReqLevel = 1, Value = 50, Def = 1, Hp = 3, Spd = 1 } },
            new ShopItem { Price = 390, ReqLevel = 3, Ware = new Ware { Name = "Chainmail", Type = WareType.Armor, Slot = GearSlot.Chest, Art = "TORSO_chain_armor_torso", ReqLevel = 3, Value = 230, Def = 9, Hp = 18 } },
            new ShopItem { Price = 260, ReqLevel = 3, Ware = new Ware { Name = "Chain Coif", Type = WareType.Armor, Slot = GearSlot.Helmet, Art = "HEAD_chain_armor_helmet", ReqLevel = 3, Value = 150, Def = 4, Hp = 10 } },
            new ShopItem { Price = 200, ReqLevel = 3, Ware = new Ware { Name = "Ring of Vigor", Type = WareType.Armor, Slot = GearSlot.Ring, ReqLevel = 3, Value = 120, Hp = 20 } },
            new ShopItem { Price = 820, ReqLevel = 6, Ware = new Ware { Name = "Plate Armor", Type = WareType.Armor, Slot = GearSlot.Chest, Art = "TORSO_plate_armor_torso", ReqLevel = 6, Value = 600, Def = 14, Hp = 30 } },
            new ShopItem { Price = 480, ReqLevel = 6, Ware = new Ware { Name = "Plate Helm", Type = WareType.Armor, Slot = GearSlot.Helmet, Art = "HEAD_plate_armor_helmet", ReqLevel = 6, Value = 350, Def = 7, Hp = 16 } },
            new ShopItem { Price = 430, ReqLevel = 6, Ware = new Ware { Name = "Plate Greaves", Type = WareType.Armor, Slot = GearSlot.Legs, Art = "LEGS_plate_armor_pants", ReqLevel = 6, Value = 310, Def = 6, Hp = 14 } },
            new ShopItem { Price = 390, ReqLevel = 6, Ware = new Ware { Name = "Plate Gauntlets", Type = WareType.Armor, Slot = GearSlot.Gloves, Art = "HANDS_plate_armor_gloves", ReqLevel = 6, Value = 280, Def = 5, Hp = 10 } },
            new ShopItem { Price = 400, ReqLevel = 6, Ware = new Ware { Name = "Plated Sabatons", Type = WareType.Armor, Slot = GearSlot.Boots, Art = "FEET_plate_armor_shoes", ReqLevel = 6, Value = 290, Def = 4, Hp = 8, Spd = 1 } },
            new ShopItem { Price = 420, ReqLevel = 6, Ware = new Ware { Name = "Amulet of Power", Type = WareType.Armor, Slot = GearSlot.Amulet, ReqLevel = 6, Value = 260, Atk = 4, Mag = 4 } },
        };

        /// <summary>
        /// Both shop lists are fixed arrays. Each entry's ReqLevel matches its ware's ReqLevel, and
        /// each Price is above the ware's Value.
        /// </summary>
        public static readonly ShopItem[] MysticStock = new[]
        {
            new ShopItem { Price = 950, ReqLevel = 6, Ware = new Ware { Name = "Stormcaller Edge", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 6, Value = 550, Atk = 21, Mag = 6 } },
            new ShopItem { Price = 1150, ReqLevel = 6, Ware = new Ware { Name = "Phoenix Cloak", Type = WareType.Armor, Slot = GearSlot.Chest, Art = "TORSO_chain_armor_jacket_purple", ReqLevel = 6, Value = 650, Def = 12, Hp = 80 } },
            new ShopItem { Price = 2000, ReqLevel = 9, Ware = new Ware { Name = "Dragonfang Blade", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 9, Value = 1000, Atk = 30 } },
            new ShopItem { Price = 2400, ReqLevel = 9, Ware = new Ware { Name = "Aegis of the Deep", Type = WareType.Armor, Slot = GearSlot.Shield, Art = "WEAPON_shield_cutout_body", ReqLevel = 9, Value = 1200, Def = 26, Hp = 120 } },
            new ShopItem { Price = 2800, ReqLevel = 10, Ware = new Ware { Name = "Dragonscale Helm", Type = WareType.Armor, Slot = GearSlot.Helmet, Art = "HEAD_plate_armor_helmet", ReqLevel = 10, Value = 1400, Def = 18, Hp = 70 } },
            new ShopItem { Price = 3200, ReqLevel = 12, Ware = new Ware { Name = "Starforged Greatblade", Type = WareType.Weapon, Slot = GearSlot.Weapon, ReqLevel = 12, Value = 1600, Atk = 42 } },
            new ShopItem { Price = 4200, ReqLevel = 12, Ware = new Ware { Name = "Crown of Kings", Type = WareType.Armor, Slot = GearSlot.Amulet, ReqLevel = 12, Value = 2100, Atk = 10, Mag = 10, Hp = 40 } },
        };
    }

    // ======================================================================
    // RIVALS: named operators that flood a patch's market.
    // Buy them out for GOLD or sabotage them to cut their strength.
    // ======================================================================
    public static class Rivals
    {
        /// <summary>
        /// Read by SabotageCooldownLeft; Sabotage itself does not consult it.
        /// </summary>
        public const int SabotageCooldownMinutes = 90;
        public const float SabotageSuccessChance = 0.7f;

        public static bool IsGone(PlayerParty p, string id) { return p.RivalsGone.Contains(id); }
        /// <summary>
        /// A rival with no recorded strength counts as full strength, 100.
        /// </summary>
        public static int Strength(PlayerParty p, string id)
        { int s; return p.RivalStrength.TryGetValue(id, out s) ? s : 100; }

        /// <summary>
        /// The price scales linearly from 35% of BuyoutCost at strength 0 to 100% at strength 100.
        /// For Aldric at strength 25: 2200 × 0.5125 = 1127.5, which Math.Round takes to 1128. At
        /// full strength the price is 2200.
        /// </summary>
        public static int BuyoutPrice(PlayerParty p, RivalDef r)
        { return (int)Math.Round(r.BuyoutCost * (0.35 + 0.65 * (Strength(p, r.Id) / 100.0))); }

        /// <summary>
        /// One sixth of the base buyout, rounded: 367 for Aldric, 233 for Vance, 600 for Rook.
        /// </summary>
        public static int SabotageCost(RivalDef r) { return (int)Math.Round(r.BuyoutCost / 6.0); }

        public static double SabotageCooldownLeft(PlayerParty p, string id)
        {
            long t;
            // A missing entry or a stored 0 means no cooldown is running.
            if (!p.RivalSabTicks.TryGetValue(id, out t) || t == 0) return 0;
            // There are 600,000,000 ticks in a minute. A sabotage 30 minutes ago leaves 60
            // minutes; after 90 minutes the result stays at 0.
            double m = (DateTime.UtcNow.Ticks - t) / 600000000.0;
            return Math.Max(0, SabotageCooldownMinutes - m);
        }

        public static string Sabotage(PlayerParty p, RivalDef r)
        {
            // Gold and the timestamp are written before the roll, so the cost and the cooldown
            // apply whether the sabotage succeeds or fails.
            p.Gold -= SabotageCost(r);
            p.RivalSabTicks[r.Id] = DateTime.UtcNow.Ticks;
            if (UnityEngine.Random.value < SabotageSuccessChance)
            {
                // Each success removes 25 strength, with a floor of 25: 100→75→50→25→25. At 25,
                // the buyout price bottoms out at 51.25% of the base cost.
                int s = Math.Max(25, Strength(p, r.Id) - 25);
                p.RivalStrength[r.Id] = s;
                return string.Format("Your saboteurs strike true — {0} reels at {1}% strength. Their price crumbles.", r.Name, s);
            }
            // On failure, standing drops by 5 without going below 0. The wrath expiry is stored as
            // ticks two hours ahead, and TickPressure reads it.
            p.GuildStanding = Math.Max(0, p.GuildStanding - 5);
            p.RivalWrathUntil[r.Id] = DateTime.UtcNow.AddHours(2).Ticks;
            return "Your saboteurs were CAUGHT. " + r.Name + " retaliates — expect the market flooded double for 2 hours (−5 standing).";
        }

        public static List<RivalDef> Active(PlayerParty p)
        {
            // Keeps the order of All and leaves out any rival whose id is in the party's gone set.
            var list = new List<RivalDef>();
            foreach (var r in All) if (!IsGone(p, r.Id)) list.Add(r);
            return list;
        }

        /// Background market drift from live rivals (capped at 12h).
        public static string TickPressure(PlayerParty p)
        {
            long now = DateTime.UtcNow.Ticks;
            // The first call only seeds the clock, so no pressure can be applied before a baseline
            // exists.
            if (p.LastRivalTick == 0) { p.LastRivalTick = now; return null; }
            // There are 36,000,000,000 ticks in an hour.
            double hours = (now - p.LastRivalTick) / 36000000000.0; // ticks to hours
            // Returns before updating LastRivalTick, so short gaps accumulate until a call finds
            // at least 15 minutes have passed.
            if (hours < 0.25) return null;
            p.LastRivalTick = now;
            // Time beyond 12 hours is dropped, because LastRivalTick has already moved to now.
            hours = Math.Min(hours, 12);
            var act = Active(p);
            // With no active rivals, the clock has still advanced, so elapsed time is consumed
            // without any effect.
            if (act.Count == 0) return null;
            var hit = new List<string>();
            var wrath = new List<string>();
            foreach (var r in act)
            {
                // Wrath applies while now is before the stored expiry. It doubles that rival's
                // push on each of its goods.
                bool wr = p.RivalWrathUntil.ContainsKey(r.Id) && now < p.RivalWrathUntil[r.Id];
                if (wr && !wrath.Contains(r.Name)) wrath.Add(r.Name);
                float amt = (Strength(p, r.Id) / 100f) * (wr ? 2f : 1f);
                foreach (var good in r.Goods)
                {
                    // Pressure added per good = PressurePerHour × hours × strength/100, doubled
                    // under wrath. Aldric at strength 50 over 2 hours adds 3 to both Iron Ore and
                    // Iron Bar. Pressure only grows here.
                    float add = (float)(r.PressurePerHour * hours) * amt;
                    p.MarketPressure[good] = (p.MarketPressure.TryGetValue(good, out var c) ? c : 0) + add;
                    // Names each good once in the message, even if several rivals push it.
                    if (!hit.Contains(good)) hit.Add(good);
                }
            }
            string msg = "Market news: rivals flooded " + string.Join(", ", hit) + " — prices dipped.";
            if (wrath.Count > 0) msg += "  (" + string.Join(", ", wrath) + " floods DOUBLE in retaliation!)";
            return msg;
        }

        /// <summary>
        /// Each Id is the key used in the party's strength, sabotage, wrath and gone collections,
        /// so ids must stay unique and stable.
        /// </summary>
        public static readonly RivalDef[] All =
        {
            new RivalDef { Id="aldric", Name="Aldric's Consortium",
                Blurb="Old money and older grudges. Aldric undercuts every ore contract in the valley.",
                Kinds=new[]{BusinessKind.IronMine, BusinessKind.Smeltery}, Goods=new[]{"Iron Ore","Iron Bar"},
                PressurePerHour=3f, BuyoutCost=2200 },
            new RivalDef { Id="vance", Name="The Vance Brothers",
                Blurb="Three brothers, one cart, no scruples. They'll sell anything that grows.",
                Kinds=new[]{BusinessKind.TradingPost, BusinessKind.HerbGarden}, Goods=new[]{"Sunleaf","Wheat"},
                PressurePerHour=2.5f, BuyoutCost=1400 },
            new RivalDef { Id="rook", Name="Mistress Rook",
                Blurb="Nobody has seen her twice. Her silver moves through town like water.",
                Kinds=new[]{BusinessKind.Silversmith, BusinessKind.Jeweller}, Goods=new[]{"Silver Bar","Jewelry"},
                PressurePerHour=2f, BuyoutCost=3600 }
        };
    }
}
