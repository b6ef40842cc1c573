/*
 * Holds the fixed patch-note text the game shows to players. Each entry is one display line that
 * starts with a decorative glyph. The dungeon note runs across two entries, continuing one
 * sentence from the line ending in a comma.
 */
namespace QuataZo
{
    /// <summary>What changed — the patch note lines shown to the player.</summary>
    public static class PatchNotes
    {
        /// <summary>
        /// The readonly modifier only stops the field from being reassigned; the array elements
        /// themselves can still be changed by any caller.
        /// </summary>
        public static readonly string[] Lines = new string[]
        {
            "◈  REALMS: your hero now lives on the realm of OATHSTONE — one home, one community",
            "◆  Parties form by INVITE now: pick any hero in the realm, they accept from anywhere",
            "★  NEW — the BATTLE TRAINER in Town: learn, buy and UPGRADE your combat abilities",
            "♛  A redrawn WORLD MAP with fast travel, plus ◆ beacons so doors & lifts are never a guess",
            "♥  A living world: day & night, storms, new fonts — and whole trees again in the far realms",
            "◆  QoL: always-run · swift combat · sorted bag · sell buyback · bigger UI · battles unblocked",
            "◈  INFESTATIONS: quest packs now haunt real places — clear them and they're gone FOR GOOD",
            "★  FOUR new regions: RIVERMOOT (trade town) · the MIREFEN · the DUSKMOOR · the ASHFALL",
            "◈  15 new beasts to hunt, new trophies to sell, hermits to meet, and ruins that remember",
            "♛  THREE new dungeons — Bog Barrow, Hollow Halls, Cinder Depths — with SHRINES to touch,",
            "◆  sarcophagi to pry open, GOLD underfoot, floor wardens, and shortcut doors once they fall",
            "★  The dark now DEEPENS as you descend · named uniques stalk the floors · nothing rests",
            "✦  Scrolls of Passage: press T anywhere to warp home to Town (Apothecary sells them)",
            "◆  TRACK any quest in the log and gold waymarkers show the way · click the objectives panel",
            "▶  Rebalanced: a real climb to high levels — grey kills pay less, tough kills pay MORE",
            "➤  …plus every v1.0.x fix: named heroes, Elite/Champion badges, rebuilt roads & more",
        };
    }
}
