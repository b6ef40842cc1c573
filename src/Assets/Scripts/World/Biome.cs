namespace QuataZo.World
{
    /// <summary>A scene's climate: picks its weather, its ambient life and the generator's ground and props.</summary>
    public enum Biome { Plains, VeridianField, Meadow, Grassland, Forest, Desert, Snow }
}
