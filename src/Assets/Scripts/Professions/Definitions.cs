namespace QuataZo.Professions
{
    /// <summary>The kind of trade a ware belongs to: which merchant buys it.</summary>
    public enum WareType { Weapon, Armor }

    /// <summary>Where a piece of gear is worn.</summary>
    public enum GearSlot { Weapon, Helmet, Chest, Legs, Boots, Gloves, Shield, Ring, Amulet }

    /// <summary>What an alchemist's brew fills.</summary>
    public enum BrewKind { Heal, Greater, Mana }

    /// <summary>The enterprises the Steward sells.</summary>
    public enum BusinessKind { HerbGarden, IronMine, TradingPost, SilverVein, MithrilDelve, Smeltery, Silversmith, Toolworks, Jeweller }

    /// <summary>A business for sale: its price, what it makes an hour and its staff.</summary>
    public class BusinessDef
    {
        public BusinessKind Kind;
        public string Name, Desc;
        public int BuyPrice;
        public string Material;     // what it yields ("" = gold only)
        public string Input;        // refiners: what they consume (null = not a refiner)
        public int InputCount;      // input units per unit made
        public float MatPerHour;
        public int GoldPerHour;
        public int MaxWorkersBase, WorkerCost;
    }

    /// <summary>A rival house: the businesses it runs and the goods it floods the market with.</summary>
    public class RivalDef
    {
        public string Id, Name, Blurb;
        public BusinessKind[] Kinds;
        public string[] Goods;
        public float PressurePerHour;   // market pressure added per hour at full strength
        public int BuyoutCost;
    }

    /// <summary>A ware on a shop's shelf.</summary>
    public class ShopItem
    {
        public int Price;
        public int ReqLevel;   // hero level before it is offered
        public Ware Ware;
    }
}
