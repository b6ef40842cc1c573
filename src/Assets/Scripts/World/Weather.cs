namespace QuataZo.World
{
    /// <summary>What the sky is doing over a scene.</summary>
    public enum Weather { Clear, Rain, Snow, Wind }
}
