/*
 * Describes smithed gear and the forge recipes that make it. Ware is one piece of gear: its stats,
 * its value in gp and the sprite layer drawn when it is worn. CraftRecipe ties an ore cost to the
 * ware's stats, slot and art, plus the smithing XP and level it needs. A Ware's slot is stored
 * offset by one, so a zero-filled Ware works out its slot from its Type instead of reading an
 * explicit one.
 */
namespace QuataZo.Professions
{
    /// <summary>
    /// The Slot property reads SlotRaw when it is above zero. Otherwise a Weapon type gives the
    /// Weapon slot and every other type gives Chest. Setting Slot stores the enum value plus one,
    /// so an explicitly chosen slot is never mistaken for "derive".
    /// </summary>
    public struct Ware
    {
        public string Name;
        public WareType Type;
        public int Value;     // gp
        public int Atk, Def, Hp, Mag, Spd;
        public int ReqLevel;
        public string Art;    // body sprite layer shown when worn
        public int SlotRaw;   // GearSlot + 1, 0 = derive from Type

        // Which kind of gear this is — wins over the kind of trade. Forge shields are
        // still armour in Type
        public GearSlot Slot { get => SlotRaw > 0 ? (GearSlot)(SlotRaw - 1) : (Type == WareType.Weapon ? GearSlot.Weapon : GearSlot.Chest); set => SlotRaw = (int)value + 1; }
    }

    public struct CraftRecipe
    {
        public string Name;
        public string Input;     // ore
        public int InputCount;
        public WareType Type;
        public int Value;        // gp
        public int SmithXP;
        public int ReqLevel;
        public int Atk, Def, Hp;
        public GearSlot Slot;
        /// <summary>
        /// Null for every weapon in the table; shields and body armour name a torso or shield
        /// sprite layer.
        /// </summary>
        public string Art;
        public int WareReq;

        public CraftRecipe(string name, string input, int inputCount, WareType type, int value, int smithXP, int reqLevel, int atk, int def, int hp, GearSlot slot, string art, int wareReq)
        { Name = name; Input = input; InputCount = inputCount; Type = type; Value = value; SmithXP = smithXP; ReqLevel = reqLevel; Atk = atk; Def = def; Hp = hp; Slot = slot; Art = art; WareReq = wareReq; }
    }

    /// <summary>
    /// Recipes rise in ReqLevel by ore tier: Iron, then Silver, Mithril and Froststeel. In every
    /// row WareReq is at least ReqLevel. Weapons carry only Atk, and armour carries only Def and
    /// Hp. For example, an Iron Sword costs 4 Iron Ore, is worth 40 gp and gives 45 smithing XP at
    /// level 2.
    /// </summary>
    public static class Blacksmith
    {
        // Weapons, shields and body armour, tiered by ore
        public static readonly CraftRecipe[] Recipes = new[]
        {
            new CraftRecipe("Iron Knife",         "Iron Ore",    1, WareType.Weapon,  8,  12,  1,  3, 0, 0,   GearSlot.Weapon, null, 1),
            new CraftRecipe("Iron Sword",         "Iron Ore",    4, WareType.Weapon, 40,  45,  2,  7, 0, 0,   GearSlot.Weapon, null, 3),
            new CraftRecipe("Iron Shield",        "Iron Ore",    3, WareType.Armor,   30, 35,  2,  0, 4, 6,   GearSlot.Shield, "WEAPON_shield_cutout_body", 3),
            new CraftRecipe("Iron Armor",         "Iron Ore",    8, WareType.Armor,   90,  110, 3,  0, 7, 14,  GearSlot.Chest,  "TORSO_chain_armor_torso", 4),
            new CraftRecipe("Silver Blade",       "Silver Ore",  5, WareType.Weapon, 160, 190, 5, 14, 0, 0,   GearSlot.Weapon, null, 7),
            new CraftRecipe("Silver Plate",       "Silver Ore",  9, WareType.Armor,  260, 330, 6,  0, 12, 26, GearSlot.Chest,  "TORSO_plate_armor_torso", 8),
            new CraftRecipe("Mithril Edge",       "Mithril Ore", 6, WareType.Weapon, 420, 540, 8, 24, 0, 0,   GearSlot.Weapon, null, 10),
            new CraftRecipe("Mithril Aegis",      "Mithril Ore", 12, WareType.Armor, 700, 920, 10, 0, 20, 44, GearSlot.Shield, "WEAPON_shield_cutout_body", 11),
            new CraftRecipe("Froststeel Greatblade", "Froststeel Ore", 6, WareType.Weapon, 1000, 1300, 12, 38, 0, 0, GearSlot.Weapon, null, 13),
            new CraftRecipe("Froststeel Cuirass",    "Froststeel Ore", 14, WareType.Armor, 1200, 1600, 13, 0, 28, 70, GearSlot.Chest, "TORSO_plate_armor_torso", 13),
        };
    }
}
