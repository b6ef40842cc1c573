/*
 * Defines potion recipes, each turning a batch of one herb into a number of potions of one kind,
 * with the alchemy XP it grants and the level it needs. Recipes is a fixed table of these, and
 * KindName turns a BrewKind into the name shown for that kind.
 */
namespace QuataZo.Professions
{
    public struct BrewRecipe
    {
        public string Name;
        public string Input;        // herb
        public int InputCount;      // herb per batch
        public BrewKind Kind;
        public int OutputCount;
        public int AlchemyXP;
        public int ReqLevel;

        public BrewRecipe(string name, string input, int inputCount, BrewKind kind, int outputCount, int alchemyXP, int reqLevel)
        { Name = name; Input = input; InputCount = inputCount; Kind = kind; OutputCount = outputCount; AlchemyXP = alchemyXP; ReqLevel = reqLevel; }

        /// <summary>
        /// Heal, Greater and Mana get their own names, and any other kind falls through to plain
        /// "Potion".
        /// </summary>
        public static string KindName(BrewKind k) => k == BrewKind.Heal ? "Healing Potion" : k == BrewKind.Greater ? "Greater Potion" : k == BrewKind.Mana ? "Mana Potion" : "Potion";
    }

    public static class Alchemy
    {
        /// <summary>
        /// Batch recipes need fewer herbs per potion. Healing Batch takes 5 Sunleaf for 3 potions,
        /// about 1.67 each, against 2 for the single Healing Potion. Greater Batch takes 9
        /// Bloodroot for 3, or 3 each, against 4.
        /// </summary>
        public static readonly BrewRecipe[] Recipes = new[]
        {
            new BrewRecipe("Healing Potion",  "Sunleaf",   2, BrewKind.Heal,    1, 12, 1),
            new BrewRecipe("Healing Batch",   "Sunleaf",   5, BrewKind.Heal,    3, 40, 2),
            new BrewRecipe("Mana Potion",     "Bloodroot", 2, BrewKind.Mana,    1, 35, 3),
            new BrewRecipe("Greater Potion",  "Bloodroot", 4, BrewKind.Greater, 1, 60, 4),
            new BrewRecipe("Greater Batch",   "Bloodroot", 9, BrewKind.Greater, 3, 150, 6),
        };
    }
}
