namespace QuataZo.World
{
    /// <summary>Every creature EnemyFactory makes, named as its factory method.</summary>
    public enum EnemyKind
    {
        Skeleton, Goblin, Orc, Troll, Dragon, Rat, Bat, Myconid, Wolf, Spider, Bear,
        // Frostreach
        FrostWolf, PolarBear, IceBat, Revenant, RimeTroll,
        // Sunscour
        DuneWolf, FireBat, DustGoblin, Scarab, SandWraith,
        // Mirefen
        BogRat, MireSpider, MarshTroll, BogRevenant, FenMyconid,
        // Ashfall
        AshWolf, CinderBat, MagmaTroll, CharredRevenant, EmberScarab,
        // Duskmoor
        DuskWolf, NightBat, GloomSpider, MoorWraith, HollowTroll,
    }
}
