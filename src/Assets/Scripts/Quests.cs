using System;
using System.Collections.Generic;
using System.Linq;
using QuataZo.Combat;
using QuataZo.World;

namespace QuataZo
{
    /// <summary>
    /// The quest board. Quests are static DATA; a character's quest STATE lives in
    /// PlayerParty (QuestsActive / QuestsDone / QuestProgress / GuildStanding) so it
    /// persists in saves.
    ///
    /// Four goal types:
    ///   Kill   → OnKill       (each battle victory, keyed by creature kind)
    ///   Deliver→ checked live (bag count), consumed at turn-in
    ///   Gate   → reading GameSession.DefeatedGates
    ///   Visit  → OnVisitScene
    /// An OPTIONAL Prereq chains quests into a CAMPAIGN: accepting requires the
    /// prereq's turn-in. A Repeatable quest reposts after each turn-in (a standing hunt).
    /// </summary>
    public static class Quests
    {
        /// <summary>
        /// Quest ids are plain strings compared by value, so every Id in All must be unique and
        /// every Prereq must match one exactly.
        /// </summary>
        public static bool IsDone(PlayerParty p, string id) { return p.QuestsDone.Contains(id); }
        public static bool IsActive(PlayerParty p, string id) { return p.QuestsActive.Contains(id); }

        /// <summary>Eligible at the board: not done, not active, and (campaign) the prereq's done.</summary>
        public static bool CanAccept(PlayerParty p, QuestDef q)
        {
            // A null or empty Prereq means no chain. A Repeatable quest never enters QuestsDone,
            // so it passes this check again once it is turned in.
            return !IsDone(p, q.Id) && !IsActive(p, q.Id)
                && (string.IsNullOrEmpty(q.Prereq) || IsDone(p, q.Prereq));
        }

        /// <summary>
        /// Does nothing when the quest isn't eligible, so a repeated click can't reset progress on
        /// a quest already running.
        /// </summary>
        public static void Accept(PlayerParty p, QuestDef q)
        {
            if (!CanAccept(p, q)) return;
            p.QuestsActive.Add(q.Id);
            // Progress starts at 0 for every goal type. Only Kill and Visit ever read it back,
            // because Deliver and Gate are computed live in Progress.
            p.QuestProgress[q.Id] = 0;
            p.TrackedQuest = q.Id;   // a fresh commitment takes the waypoint
        }

        /// <summary>
        /// Linear scan over All, first match wins. An unknown id yields default, which TargetFor
        /// turns away through its empty-Id check.
        /// </summary>
        public static QuestDef Get(string id)
        {
            foreach (var q in All) if (q.Id == id) return q;
            return default;
        }

        // ---- Quest WAYPOINTS --------------------------------------------------

        /// <summary>Where the quest's happening. scene==null → no waypoint.
        /// hasPos → pos is only meaningful in `scene`.</summary>
        public static bool TargetFor(PlayerParty p, QuestDef q,
                                     out string scene, out UnityEngine.Vector2 pos, out bool hasPos)
        {
            // Clear every out value first, so each false return leaves no waypoint data behind.
            scene = null; pos = default; hasPos = false;
            if (string.IsNullOrEmpty(q.Id)) return false;
            // This check must come before the infestation and goal branches. Otherwise a finished
            // infestation quest would keep pointing at its camp instead of sending the player home
            // to collect.
            if (CanTurnIn(p, q)) { scene = "Town"; return true; }     // the chit is banked — come in and collect
            // An infestation is the only case with an exact spot. The other branches give only a
            // scene, with hasPos left false.
            if (q.IsInfestation) { scene = q.InfestScene; pos = new UnityEngine.Vector2(q.InfestX, q.InfestY); hasPos = true; return true; }
            switch (q.Goal)
            {
                case QuestGoal.Visit: scene = q.Scene; break;
                // Only these two gate ids have a region of their own. Any other GateId falls
                // through to NewWorld.
                case QuestGoal.Gate:  scene = q.GateId == "sunscour_tomb" ? "Sunscour"
                                             : q.GateId == "frostreach_ruin" ? "Frostreach" : "NewWorld"; break;
                case QuestGoal.Kill:  scene = HuntingGrounds(q.Kind); break;   // kept for campaign/standing quests
                case QuestGoal.Deliver: scene = GatherScene(q.Material); break;
            }
            // A Visit quest with no Scene leaves scene null, and so reports no waypoint.
            return scene != null;
        }

        // Where each creature kind actually ROAMS — so a "hunt" waypoint points at ground
        // with that enemy, not a coin-flip.
        static string HuntingGrounds(EnemyKind k)
        {
            // A creature kind with no case here falls to the default, so a new kind's hunt
            // waypoint lands in NewWorld until a case is added.
            switch (k)
            {
                case EnemyKind.Rat: case EnemyKind.Myconid: return "Sunmeadow";
                case EnemyKind.Wolf: case EnemyKind.Spider: case EnemyKind.Bear: return "Greenwood";
                case EnemyKind.Bat: return "Ironpeak";
                case EnemyKind.DustGoblin: case EnemyKind.Scarab: case EnemyKind.SandWraith: return "Sunscour";
                case EnemyKind.FrostWolf: case EnemyKind.Revenant: case EnemyKind.RimeTroll: return "Frostreach";
                case EnemyKind.BogRat: case EnemyKind.MireSpider: case EnemyKind.MarshTroll: case EnemyKind.BogRevenant: case EnemyKind.FenMyconid: return "Mirefen";
                case EnemyKind.AshWolf: case EnemyKind.CinderBat: case EnemyKind.MagmaTroll: case EnemyKind.CharredRevenant: case EnemyKind.EmberScarab: return "Ashfall";
                case EnemyKind.DuskWolf: case EnemyKind.NightBat: case EnemyKind.GloomSpider: case EnemyKind.MoorWraith: case EnemyKind.HollowTroll: return "Duskmoor";
                default: return "NewWorld"; // everything else, Orc included
            }
        }
        /// <summary>
        /// Iron Bar is smelted in Town, and any material not listed also points to Town.
        /// </summary>
        static string GatherScene(string material)
        {
            switch (material)
            {
                case "Wheat": return "Sunmeadow"; case "Iron Ore": return "Ironpeak"; case "Iron Bar": return "Town"; default: return "Town";
            }
        }

        /// <summary>Live progress toward a quest (for the tracker + the board readouts).</summary>
        public static int Progress(PlayerParty p, QuestDef q)
        {
            // Deliver progress is the live bag count, capped at Count, so it can drop again if the
            // material is spent elsewhere. For example, Wheat with Count 6 and 9 in the bag shows
            // 6/6; after selling 4 it shows 5/6.
            if (q.Goal == QuestGoal.Deliver) return Math.Min(q.Count, p.MaterialCount(q.Material));
            // Gate progress is all-or-nothing: Count once the gate is in DefeatedGates, otherwise
            // 0. This branch needs GameSession.Instance to exist.
            if (q.Goal == QuestGoal.Gate)
                return GameSession.Instance.DefeatedGates.Contains(q.GateId) ? q.Count : 0;
            // Kill and Visit progress comes from the stored counter. A missing entry reads as 0,
            // and an overshoot is capped at Count.
            int v;
            return p.QuestProgress.TryGetValue(q.Id, out v) ? Math.Min(v, q.Count) : 0;
        }

        /// <summary>Done-enough to hand in (Deliver counts your live bag).</summary>
        public static bool CanTurnIn(PlayerParty p, QuestDef q)
        {
            // An inactive quest is never ready, even if the bag or a defeated gate already meets
            // the count.
            if (!IsActive(p, q.Id)) return false;
            return Progress(p, q) >= q.Count;
        }

        // ---- Infestation clearing ------------------------------------------

        /// <summary>The infestation counts as CLEARED once its quest is done, or while
        /// it's active and has met its count.</summary>
        public static bool InfestCleared(PlayerParty p, QuestDef q)
        {
            // A quest that has been turned in stays cleared for good. One never accepted counts as
            // not cleared.
            if (IsDone(p, q.Id)) return true;
            return IsActive(p, q.Id) && Progress(p, q) >= q.Count;
        }

        // ---- Live hooks (all string feedback returned for transient popups) --------

        public static List<string> OnKill(PlayerParty p, EnemyKind kind)
        {
            // Messages are collected rather than shown, so one kill can report on several quests
            // at once, in the order of All.
            var msg = new List<string>();
            foreach (var q in All)
            {
                // Every active Kill quest for this kind advances on the same kill. Nothing decides
                // a single winner.
                if (q.Goal != QuestGoal.Kill || q.Kind != kind || !IsActive(p, q.Id)) continue;
                int cur = p.QuestProgress.TryGetValue(q.Id, out var v) ? v : 0;
                // Progress stops at Count, so extra kills neither overshoot nor repeat the
                // "complete" message.
                if (cur >= q.Count) continue;
                // Each call counts exactly one kill.
                p.QuestProgress[q.Id] = ++cur;
                msg.Add(cur >= q.Count
                    ? $"{q.Title} — complete! Return to a quest board."
                    : $"{q.Title}:  {cur}/{q.Count}");
            }
            return msg;
        }

        public static List<string> OnVisitScene(PlayerParty p, string scene)
        {
            // Same pattern as OnKill, but one arrival completes the quest whatever its Count.
            var msg = new List<string>();
            foreach (var q in All)
            {
                if (q.Goal != QuestGoal.Visit || q.Scene != scene || !IsActive(p, q.Id)) continue;
                int cur = p.QuestProgress.TryGetValue(q.Id, out var v) ? v : 0;
                // Skipping quests already at Count keeps re-entering the scene from announcing
                // completion again.
                if (cur >= q.Count) continue;
                // Jumps straight to Count rather than adding one, so a Visit quest with Count
                // above 1 still completes in a single visit.
                p.QuestProgress[q.Id] = q.Count;
                msg.Add($"{q.Title} — complete! Return to a quest board.");
            }
            return msg;
        }

        /// <summary>Hand a complete quest in at a board: consume a delivery, bank the
        /// rewards, move it from Active to Done. Returns the summary line, or null.</summary>
        public static string TurnIn(PlayerParty p, QuestDef q)
        {
            // Returns null without touching any state when the quest isn't ready.
            if (!CanTurnIn(p, q)) return null;
            // The material is spent before any state changes. If the spend fails, the quest stays
            // active and no reward is paid.
            if (q.Goal == QuestGoal.Deliver && !p.SpendMaterial(q.Material, q.Count)) return null;
            // Active, progress and the tracker are all cleared. A Repeatable quest then looks
            // exactly like a quest never accepted, which is what lets it repost.
            p.QuestsActive.Remove(q.Id);
            p.QuestProgress.Remove(q.Id);
            // An empty TrackedQuest means no quest holds the waypoint.
            if (p.TrackedQuest == q.Id) p.TrackedQuest = ""; // pick a new waypoint
            if (!q.Repeatable) p.QuestsDone.Add(q.Id);      // standing hunts never stay done
            p.Gold += q.Gold;
            p.GuildStanding += q.Standing;
            // GainXP's return value is the number of levels gained. Anything above 0 adds the
            // level-up note with the hero's new level.
            int levels = p.Hero.GainXP(q.Xp);
            string msg = $"★ {q.Title} complete:  +{q.Gold}g  +{q.Xp} XP  +{q.Standing} standing";
            if (levels > 0) msg += $"  — LEVEL UP! Now Lv {p.Hero.Level}";
            if (q.Repeatable) msg += "   (the bounty reposts itself)";
            return msg;
        }

        /// <summary>Any quest worth walking up to a board for?</summary>
        public static bool AnyAvailable(PlayerParty p)
        {
            // True if any quest in All can be accepted right now.
            foreach (var q in All) if (CanAccept(p, q)) return true;
            return false;
        }
        public static bool AnyTurnIn(PlayerParty p)
        {
            // True if any quest is ready to turn in. For Deliver quests this follows the live bag,
            // so the answer can change without any quest event.
            foreach (var q in All) if (CanTurnIn(p, q)) return true;
            return false;
        }

        // ---- Quest records ---------------------------------------------------

        public static readonly QuestDef[] All = new[]
        {
            // ========== TIER I — Sunmeadow ==========
            new QuestDef { Id="rats_meadow", Title="Rat Trouble", Giver="Farmer Hilde — Sunmeadow",
                Blurb="Giant rats are gnawing through my grain sacks faster than I can sew them shut. Thin them out, would you?",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Rat, Count=3, Gold=40, Xp=20, Standing=3, Prereq="",
                InfestScene="Sunmeadow", InfestX=2f, InfestY=-32f, InfestRadius=7f },
            // Visit — a walk-the-land errand.
            new QuestDef { Id="scout_greenwood", Title="Scout the Greenwood", Giver="Town notice board",
                Blurb="The Watch wants fresh eyes on the Greenwood Forest. Walk its paths and report back.",
                Goal=QuestGoal.Visit, Scene="Greenwood", Count=1, Gold=30, Xp=25, Standing=2, Prereq="rats_meadow" },
            // Kill — an Infestation of walking mushrooms.
            new QuestDef { Id="myconid_curiosity", Title="Odd Mushrooms", Giver="Farmer Hilde — Sunmeadow",
                Blurb="Some of the mushrooms out there have taken to WALKING. I don't care for that one bit.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Myconid, Count=2, Gold=55, Xp=30, Standing=3, Prereq="rats_meadow",
                InfestScene="Sunmeadow", InfestX=14f, InfestY=-18f, InfestRadius=8f },
            // Deliver — the first RESOURCE errand: bring back gathered goods.
            new QuestDef { Id="wheat_for_widow", Title="Bread for the Widow", Giver="Farmer Hilde — Sunmeadow",
                Blurb="Widow Anselma's larder is bare. Bring me wheat and I'll see her fed through the month.",
                Goal=QuestGoal.Deliver, Material="Wheat", Count=6, Gold=70, Xp=35, Standing=5, Prereq="rats_meadow" },
            // Kill — the Greenwood wolf hunt.
            new QuestDef { Id="wolves_greenwood", Title="Cull the Pack", Giver="Town notice board",
                Blurb="A wolf pack has claimed the Greenwood paths. Merchants won't travel until it's culled.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Wolf, Count=4, Gold=90, Xp=60, Standing=6, Prereq="scout_greenwood",
                InfestScene="Greenwood", InfestX=16f, InfestY=-16f, InfestRadius=10f },
            // Kill — spider, the wolves' Greenwood neighbour.
            new QuestDef { Id="spider_silk", Title="Silk for the Seamstress", Giver="Town notice board",
                Blurb="The seamstress pays well for giant spider silk — and better still if the spiders stop eating her couriers.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Spider, Count=3, Gold=100, Xp=70, Standing=6, Prereq="wolves_greenwood",
                InfestScene="Greenwood", InfestX=-18f, InfestY=6f, InfestRadius=9f },
            // Visit — walk the forest road to Rivermoot. The Orc camp (Orcs at the Gates)
            // is the next leg.
            new QuestDef { Id="the_river_road", Title="The River Road", Giver="Town notice board",
                Blurb="Word has it a trade town thrives beyond the Greenwood — Rivermoot, where the river meets the eastern road. Walk the forest road east and see it with your own eyes.",
                Goal=QuestGoal.Visit, Scene="Rivermoot", Count=1, Gold=90, Xp=65, Standing=5, Prereq="wolves_greenwood" },
            // Kill — the first ORC hunt, an INFESTATION: a warband camped east of Rivermoot.
            new QuestDef { Id="orcs_at_the_gates", Title="Orcs at the Gates", Giver="Market Trader — Rivermoot",
                Blurb="An orc warband is camped east of town, and my caravans won't roll past them. Break the camp and Rivermoot's roads breathe again.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Orc, Count=4, Gold=160, Xp=110, Standing=8, Prereq="the_river_road",
                InfestScene="Rivermoot", InfestX=30f, InfestY=-10f, InfestRadius=10f },
            // Kill — deep Greenwood apex (bear).
            new QuestDef { Id="bear_terror", Title="The Terror of Greenwood", Giver="Town notice board",
                Blurb="Something big has been mauling the deep-forest camps. Hunters describe a bear the size of a cart.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Bear, Count=1, Gold=150, Xp=110, Standing=8, Prereq="spider_silk" },

            // ========== TIER II — Ironpeak / Town ==========
            // Kill — the Ironpeak opener (bats fill the shafts).
            new QuestDef { Id="bats_mine", Title="Clear the Shafts", Giver="Foreman Bram — Ironpeak",
                Blurb="My miners won't go below — the shafts are thick with bats. Clear them out and the ore flows again.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Bat, Count=3, Gold=80, Xp=55, Standing=5, Prereq="rats_meadow",
                InfestScene="Ironpeak", InfestX=34f, InfestY=24f, InfestRadius=8f },
            // Deliver — raw iron ore.
            new QuestDef { Id="iron_shipment", Title="The Iron Shipment", Giver="Foreman Bram — Ironpeak",
                Blurb="The forge is waiting on ore we can't dig. Bring me raw iron and I'll square the ledger.",
                Goal=QuestGoal.Deliver, Material="Iron Ore", Count=4, Gold=110, Xp=60, Standing=8, Prereq="bats_mine" },
            // Deliver — iron bars.
            new QuestDef { Id="arms_for_watch", Title="Arms for the Watch", Giver="Foreman Bram — Ironpeak",
                Blurb="The Town Watch marches on the river gate soon. Smelted iron bars, as many as you can spare — this one matters.",
                Goal=QuestGoal.Deliver, Material="Iron Bar", Count=2, Gold=160, Xp=90, Standing=10, Prereq="iron_shipment" },
            // Visit — the Sunscour's first errand.
            new QuestDef { Id="sands_stirring", Title="The Sands Are Stirring", Giver="Town notice board",
                Blurb="Caravaneers speak of a scoured land east of the valley where something old digs beneath the dunes. The Watch wants a scout's eyes on it.",
                Goal=QuestGoal.Visit, Scene="Sunscour", Count=1, Gold=120, Xp=80, Standing=5, Prereq="arms_for_watch" },
            // Kill — the Sunscour's native Infestation.
            new QuestDef { Id="dust_devils", Title="Dust Devils", Giver="Town notice board",
                Blurb="Dust goblins strip every caravan that dares the wastes. Thin the packs and the trade road east may live again.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.DustGoblin, Count=4, Gold=140, Xp=95, Standing=6, Prereq="sands_stirring",
                InfestScene="Sunscour", InfestX=8f, InfestY=-4f, InfestRadius=12f },

            // ========== TIER II (north) — Sunscour + Frostreach ==========
            // Kill — the Sunscour's scarabs.
            new QuestDef { Id="carapace_cargo", Title="Carapace Cargo", Giver="Foreman Bram — Ironpeak",
                Blurb="Scarab shell turns a forge-hammer better than any iron. Crack me a few of the big ones and I'll make it worth the sand in your boots.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Scarab, Count=3, Gold=150, Xp=100, Standing=6, Prereq="sands_stirring" },
            // Gate bounty — the tomb's keeper, and the way north.
            new QuestDef { Id="the_sun_sealed", Title="Bounty: The Sun-Sealed", Giver="Town notice board",
                Blurb="Khepri-Ka stirs in the eastern tombs, and the dunes move when it dreams. The realm posts its richest bounty yet: put the Sun-Sealed back to sleep — forever.",
                Goal=QuestGoal.Gate, GateId="sunscour_tomb", Material="Khepri-Ka, the Sun-Sealed", Count=1, Gold=400, Xp=250, Standing=15, Prereq="dust_devils" },

            // ===== The Frostreach (north) =====
            // Visit — a scout's errand to the frozen north.
            new QuestDef { Id="beyond_the_frost", Title="Beyond the Frostmelt", Giver="Town notice board",
                Blurb="With the pass open, the Watch charts the frozen north at last. Walk the Frostreach and come back with your fingers.",
                Goal=QuestGoal.Visit, Scene="Frostreach", Count=1, Gold=160, Xp=110, Standing=6, Prereq="the_sun_sealed" },
            // Kill — the Frostreach Infestation.
            new QuestDef { Id="wolves_of_winter", Title="Wolves of Winter", Giver="Town notice board",
                Blurb="The frost wolves' eyes glow like lanterns in the whiteout, and the outpost has lost two sledges to them already.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.FrostWolf, Count=4, Gold=200, Xp=140, Standing=8, Prereq="beyond_the_frost",
                InfestScene="Frostreach", InfestX=-6f, InfestY=-12f, InfestRadius=12f },
            // Kill — the Frostreach's second creature: the frozen dead.
            new QuestDef { Id="the_frozen_dead", Title="The Frozen Dead", Giver="Town notice board",
                Blurb="The ice preserves what it takes — and lately, what it takes walks. Lay the frozen revenants down again.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.Revenant, Count=4, Gold=210, Xp=150, Standing=8, Prereq="beyond_the_frost",
                InfestScene="Frostreach", InfestX=-48f, InfestY=16f, InfestRadius=10f },
            // Gate bounty — the frozen ruin's keeper.
            new QuestDef { Id="the_sleeping_storm", Title="Bounty: The Sleeping Storm", Giver="Town notice board",
                Blurb="Rimewing coils over the deep ruin where the Word froze mid-oath. Slay the Sleeping Storm and the north is truly won.",
                Goal=QuestGoal.Gate, GateId="frostreach_ruin", Material="Rimewing, the Sleeping Storm", Count=1, Gold=600, Xp=400, Standing=20, Prereq="wolves_of_winter" },

            // ========== TIER III — THE MIREFEN ==========
            // Visit — opens the fen.
            new QuestDef { Id="the_drowning_fen", Title="The Drowning Fen", Giver="Farmer Hilde — Sunmeadow",
                Blurb="South of my fields the ground goes soft, then wet, then WRONG. Old Marla still lives down there in the Mirefen, stubborn as moss. See that she's alive, would you?",
                Goal=QuestGoal.Visit, Scene="Mirefen", Count=1, Gold=130, Xp=85, Standing=5, Prereq="arms_for_watch" },
            // Kill — the Mirefen's fen myconids.
            new QuestDef { Id="spores_in_the_dark", Title="Spores in the Dark", Giver="Old Marla — the Mirefen",
                Blurb="The walking mushrooms have found the drowned shrine, and I don't like what they're growing on it. Stamp the patch out before it spreads to my doorstep.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.FenMyconid, Count=4, Gold=170, Xp=120, Standing=7, Prereq="the_drowning_fen",
                InfestScene="Mirefen", InfestX=24f, InfestY=-12f, InfestRadius=10f },

            // ========== TIER III — THE DUSKMOOR ==========
            // Visit — opens the Duskmoor, east of Rivermoot.
            new QuestDef { Id="beyond_the_river_road", Title="Beyond the River Road", Giver="Ferryman Aldo — Rivermoot",
                Blurb="East of town the daylight just… gives up. They call it the Duskmoor. A keeper named Sylla watches the road — walk it and bring back word that it still ends somewhere.",
                Goal=QuestGoal.Visit, Scene="Duskmoor", Count=1, Gold=150, Xp=100, Standing=6, Prereq="orcs_at_the_gates" },
            // Kill — the Duskmoor's moor wraiths.
            new QuestDef { Id="lanterns_in_the_mist", Title="Lanterns in the Mist", Giver="Wisp-Keeper Sylla — the Duskmoor",
                Blurb="Those aren't lanterns drifting by the stone circle — they're wraiths, and each one carries a pearl of hardened dusk. Thin them and keep what they drop.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.MoorWraith, Count=4, Gold=210, Xp=150, Standing=8, Prereq="beyond_the_river_road",
                InfestScene="Duskmoor", InfestX=-14f, InfestY=24f, InfestRadius=10f },

            // ========== TIER III — THE ASHFALL ==========
            // Visit — opens the Ashfall, after the Frostreach.
            new QuestDef { Id="the_burning_north", Title="The Burning North", Giver="Foreman Bram — Ironpeak",
                Blurb="Past my north ridge the sky goes red and the snow turns to ash. Nothing that walks out of there is friendly. The Watch wants a map; I want to know what burned.",
                Goal=QuestGoal.Visit, Scene="Ashfall", Count=1, Gold=200, Xp=140, Standing=7, Prereq="beyond_the_frost" },
            // Kill — ASH WOLVES: the Ashfall's first native hunt.
            new QuestDef { Id="wolves_of_cinder", Title="Wolves of Cinder", Giver="Brandt the Charred — the Ashfall",
                Blurb="The pack that runs the ash line breathes embers and hunts by the light of their own throats. Break the pack by the old watchtower and the road north is yours.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.AshWolf, Count=4, Gold=280, Xp=200, Standing=10, Prereq="the_burning_north",
                InfestScene="Ashfall", InfestX=20f, InfestY=10f, InfestRadius=10f },

            // ========== REPEATABLE — standing hunts ==========
            new QuestDef { Id="hunt_rime_trolls", Title="Standing Hunt: Rime Trolls",
                Giver="Town notice board",
                Blurb="A standing contract from the Watch: the deep snows breed rime trolls faster than the outpost can burn pitch. This bounty never closes.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.RimeTroll, Count=3, Gold=260, Xp=180, Standing=6,
                Prereq="the_sleeping_storm", Repeatable=true },
            new QuestDef { Id="hunt_sand_wraiths", Title="Standing Hunt: Sand Wraiths",
                Giver="Town notice board",
                Blurb="The caravans pay a rolling bounty on the wastes' walking dead. As long as the sand whispers, the coin flows.",
                Goal=QuestGoal.Kill, Kind=EnemyKind.SandWraith, Count=3, Gold=230, Xp=160, Standing=6,
                Prereq="the_sun_sealed", Repeatable=true },
        };
    }
}
