using System;

namespace QuataZo
{
    /// <summary>One hero's line on the realm leaderboard, as the co-op server sends and takes it.</summary>
    [Serializable]
    public class CoopEntry
    {
        public string id, name, realm;
        public int level, gold, businesses, standing, bosses;
    }

    /// <summary>The leaderboard as the server returns it.</summary>
    [Serializable]
    public class CoopBoard
    {
        public CoopEntry[] players;
    }
}
