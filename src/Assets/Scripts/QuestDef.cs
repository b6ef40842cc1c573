using QuataZo.World;

namespace QuataZo
{
    /// <summary>What a patron asks for.</summary>
    public enum QuestGoal
    {
        Kill,           // defeat N of an EnemyKind in the world
        Defeat,         // beat one specific named foe (boss quests, gate champions)
        Harvest,        // secure N of a material on a gather node
        Deliver,        // carry N of a material back to the giver
        ClearNest,      // take one Overworld zone (the lair dissolves when the count is met)
        DefeatGatekeeper, // beat the wall guard in a Gateway, then step through the gate
        Gate,           // beat a gate's champion (by GateId)
        Visit,          // set foot in a scene
    }

    /// <summary>One quest. Static data — the ledger holds ids and counts only.</summary>
    public struct QuestDef
    {
        /// <summary>
        /// Other quests refer to this through Prereq, and the ledger stores it, so it must be
        /// unique.
        /// </summary>
        public string Id;
        public string Title;
        public string Giver;       // who
        public string Blurb;       // their ask, in their voice
        public QuestGoal Goal;
        public EnemyKind Kind;     // Kill
        public string Material;    // Harvest / Deliver
        public string Scene;       // where you hunt or where you go (Deliver)
        public string GateId;      // DefeatGatekeeper / ClearNest — the gate this quest concerns
        public int Count;
        public int Gold;
        public int Xp;
        public int Standing;       // +coffers on completion
        public string Prereq;      // id that must be DONE first (quest chains)
        /// <summary>
        /// The existing comment says a repeatable bounty is never marked done, so a Prereq naming
        /// it would wait forever.
        /// </summary>
        public bool Repeatable;    // a rotating board bounty — stays posted, never marked done

        // ── INFESTATIONS ──────────────────────────────────────────────────────
        // An infestation is a cleared PLACE, not a kill counter: the pack spawns
        // at a spot inside the named scene and the player clears it there.
        public string InfestScene;   // the hunting-ground scene id; non-empty = infestation quest
        public float InfestX;        // spot inside that scene
        public float InfestY;
        public float InfestRadius;   // world units a killed foe has to be within to count
        /// <summary>
        /// True only when InfestScene is non-null and non-empty. Otherwise InfestX, InfestY and
        /// InfestRadius are ignored here.
        /// </summary>
        public bool IsInfestation => !string.IsNullOrEmpty(InfestScene);
    }
}
