/*
 * Keeps one player session alive across scene loads and moves it to and from the save file. The
 * static Instance getter creates the session object on first use, and Awake destroys any
 * duplicate, so every caller shares one GameSession. Party is built lazily with level-1 defaults,
 * replaced by LoadGame, and dropped by NewGame so the next access starts fresh. SaveGame flattens
 * the party's dictionaries, lists and worn gear into index-paired arrays, and LoadGame rebuilds
 * them with per-array null and length checks. Hero stats are saved without the gear bonus and get
 * it added back after the equipped wares are restored.
 */
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Combat;
using QuataZo.Professions;

namespace QuataZo
{
    /// <summary>
    /// Persists through all scenes. Holds the player session across scenes.
    /// Access from anywhere with GameSession.Instance.
    /// </summary>
    public class GameSession : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the single shared session. It is set either by Awake or by the
        /// Instance getter, and a second copy that wakes up while it is set destroys itself.
        /// </summary>
        private static GameSession _instance;
        public static GameSession Instance
        {
            get
            {
                // Unity's overloaded equality also treats a destroyed component as null here, so a
                // fresh session object is created if the old one was torn down.
                if (_instance == null)
                {
                    var go = new GameObject("GameSession");
                    // AddComponent runs Awake on the new component, which already sets _instance;
                    // this assignment stores the same object again.
                    _instance = go.AddComponent<GameSession>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public string NextSpawnId;

        /// <summary>
        /// A null value means no party exists yet. The Party getter then builds a default one,
        /// NewGame sets it back to null, and LoadGame replaces it outright.
        /// </summary>
        private PlayerParty _party;

        // The hero's name — set during hero sheet / coop registration
        // Falls back to "Hero" if not yet set. Never hardcoded.
        public static string HeroName =>
            PlayerPrefs.GetString("coop_name", "") is string n && !string.IsNullOrEmpty(n) && n != "Player" ? n : "Hero";

        // The current player party — built on first access if not yet initialized
        public PlayerParty Party
        {
            get
            {
                if (_party == null)
                {
                    // The default party is only built when nothing has been loaded: a level-1 hero
                    // with 40 HP, 15 MP and three potions, whose name comes from HeroName.
                    _party = new PlayerParty
                    {
                        Hero = new Combatant(HeroName, new Data.Stats
                        {
                            maxHP = 40, maxMP = 15,
                            attack = 10, defense = 5,
                            magic = 8, speed = 8
                        }, level: 1, xpReward: 0, isPlayer: true),
                        Potions = 3
                    };
                }
                return _party;
            }
        }

        private void Awake()
        {
            // The check keeps the existing session, so a GameSession placed in a later scene
            // removes itself instead of replacing the live party.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>Save current session to disk.</summary>
        public void SaveGame()
        {
            // This goes through the Party getter, so saving before any load writes the default
            // level-1 party rather than failing.
            var p = Party;
            var h = p.Hero;

            // Flatten material dictionary into parallel arrays
            var matNames  = new string[p.Materials.Count];
            // Names and counts are paired by index: matNames[i] holds the material whose count is
            // in matCounts[i].
            var matCounts = new int[p.Materials.Count];
            int mi = 0;
            foreach (var kv in p.Materials)
            {
                matNames[mi]  = kv.Key;
                matCounts[mi] = kv.Value;
                mi++;
            }

            // Flatten wares: equipped six to the bag too, with a slot index per ware
            var waresAll = new List<Ware>(p.Wares);
            // Holds one slot value per entry in waresAll. Bag wares get -1 and worn wares get
            // their equip index, with empty slots skipped. With two bag wares and gear worn in
            // slots 0 and 3, the list is [-1, -1, 0, 3], and LoadGame uses it to send each ware
            // back where it came from.
            var wareSlot = new List<int>();
            for (int i = 0; i < p.Wares.Count; i++) wareSlot.Add(-1);
            for (int i = 0; i < p.Equipped.Length; i++)
                if (p.Equipped[i] is Ware w) { waresAll.Add(w); wareSlot.Add(i); }
            int wn = waresAll.Count;
            var wNames  = new string[wn];
            var wTypes  = new int[wn];
            var wValues = new int[wn];
            var wAtk    = new int[wn];
            var wDef    = new int[wn];
            var wHp     = new int[wn];
            var wSlots  = new int[wn];
            var wMag    = new int[wn];
            var wSpd    = new int[wn];
            var wReq    = new int[wn];
            var wSk     = new int[wn];
            var wArt    = new string[wn];
            // Each index i describes one ware across all eleven arrays. LoadGame reads the
            // optional stat arrays by the same index and falls back to 0 or null when an array is
            // missing or too short.
            for (int i = 0; i < wn; i++)
            {
                wNames[i]  = waresAll[i].Name;
                wTypes[i]  = (int)waresAll[i].Type;
                wValues[i] = waresAll[i].Value;
                wAtk[i]    = waresAll[i].Atk;
                wDef[i]    = waresAll[i].Def;
                wHp[i]     = waresAll[i].Hp;
                wSlots[i]  = wareSlot[i];
                wMag[i]    = waresAll[i].Mag;
                wSpd[i]    = waresAll[i].Spd;
                wReq[i]    = waresAll[i].ReqLevel;
                wSk[i]     = waresAll[i].SlotRaw;
                wArt[i]    = waresAll[i].Art;
            }

            // Flatten businesses
            int bn = p.Businesses.Count;
            // Businesses become parallel arrays by list position. The last-collect tick is written
            // as a string and parsed back with long.TryParse on load.
            var bKinds   = new int[bn];
            var bLevels  = new int[bn];
            var bWorkers = new int[bn];
            var bTicks   = new string[bn];
            for (int i = 0; i < bn; i++)
            {
                bKinds[i]   = (int)p.Businesses[i].Kind;
                bLevels[i]  = p.Businesses[i].Level;
                bWorkers[i] = p.Businesses[i].Workers;
                bTicks[i]   = p.Businesses[i].LastCollectTicks.ToString();
            }

            // Quest progress is flattened the same way as materials: the id and its count share an
            // index.
            var qpIds = new string[p.QuestProgress.Count];
            var qpCts = new int[p.QuestProgress.Count];
            int qpi = 0;
            foreach (var kv in p.QuestProgress) { qpIds[qpi]=kv.Key; qpCts[qpi]=kv.Value; qpi++; }

            // Skill ids and ranks are paired by index. LoadGame keeps only ranks above zero.
            var skIds = new string[p.SkillRanks.Count];
            var skRv = new int[p.SkillRanks.Count];
            int ski = 0;
            foreach (var kv in p.SkillRanks) { skIds[ski]=kv.Key; skRv[ski]=kv.Value; ski++; }

            // Rival strength and the two rival timers below are saved as separate id/value array
            // pairs. Both timers store their long tick values as strings.
            var rsIds = new string[p.RivalStrength.Count];
            var rsVals = new int[p.RivalStrength.Count];
            int ri = 0;
            foreach (var kv in p.RivalStrength) { rsIds[ri]=kv.Key; rsVals[ri]=kv.Value; ri++; }
            var sabIds = new string[p.RivalSabTicks.Count];
            var sabTicks = new string[p.RivalSabTicks.Count];
            int si = 0;
            foreach (var kv in p.RivalSabTicks) { sabIds[si]=kv.Key; sabTicks[si]=kv.Value.ToString(); si++; }
            var wrathIds = new string[p.RivalWrathUntil.Count];
            var wrathTicks = new string[p.RivalWrathUntil.Count];
            int wi = 0;
            foreach (var kv in p.RivalWrathUntil) { wrathIds[wi]=kv.Key; wrathTicks[wi]=kv.Value.ToString(); wi++; }

            // Camp animals: every owned creature, active index relative to this list
            var pKinds = new string[p.Pets.Count];
            // The whole pet roster is saved in list order, so ActivePet stays a valid index into
            // the arrays rebuilt on load.
            var pNames = new string[p.Pets.Count];
            var pKills = new int[p.Pets.Count];
            for (int i = 0; i < p.Pets.Count; i++)
            {
                pKinds[i] = p.Pets[i].Kind;
                pNames[i] = p.Pets[i].Name;
                pKills[i] = p.Pets[i].Kills;
            }

            // Save BASE stats — gear bonus is recomputed from the worn six on load.
            var baseSt = h.Stats;
            // Removes the worn-gear bonus so the save holds base stats only. With attack 14 and
            // EquipAtk 4, the file gets 10, and LoadGame adds the 4 back once the equipped wares
            // are restored. Without this, the bonus would stack again on every load.
            baseSt.attack -= p.EquipAtk; baseSt.defense -= p.EquipDef;
            baseSt.magic -= p.EquipMag; baseSt.speed -= p.EquipSpd; baseSt.maxHP -= p.EquipHp;
            // The single-pet fields are written next to the roster arrays, and LoadGame falls back
            // to them only when the roster arrays are missing. After writing, the save also
            // reports level, gold, business count, standing and gate count to the co-op client.
            SaveSystem.Save(new SaveData
            {
                gold           = p.Gold,
                potions        = p.Potions,
                greaterPotions = p.GreaterPotions,
                manaPotions    = p.ManaPotions,
                level          = h.Level,
                xp             = h.XP,
                hp             = h.HP,
                mp             = h.MP,
                stats          = baseSt,
                smithXP    = p.SmithXP,
                alchemyXP  = p.AlchemyXP,
                bagCapacity = p.BagCapacity,
                materialNames  = matNames,
                materialCounts = matCounts,
                wareNames   = wNames,
                wareTypes   = wTypes,
                wareValues  = wValues,
                wareAtk     = wAtk,
                wareDef     = wDef,
                wareHp      = wHp,
                wareMag     = wMag,
                wareSpd     = wSpd,
                wareReq     = wReq,
                wareSlotKind = wSk,
                wareArt     = wArt,
                wareSlot    = wSlots,
                defeatedGates  = new List<string>(DefeatedGates).ToArray(),
                visitedScenes  = new List<string>(VisitedScenes).ToArray(),
                bizKinds    = bKinds,
                bizLevels   = bLevels,
                bizWorkers  = bWorkers,
                bizTicks    = bTicks,
                guildStanding  = p.GuildStanding,
                rivalsGone     = new List<string>(p.RivalsGone).ToArray(),
                lastRivalTick  = p.LastRivalTick.ToString(),
                questsActive   = p.QuestsActive.ToArray(),
                questsDone     = p.QuestsDone.ToArray(),
                questProgIds   = qpIds,
                questProgCounts = qpCts,
                skillIds       = skIds,
                skillRankVals  = skRv,
                trackedQuest   = p.TrackedQuest,
                passageScrolls = p.PassageScrolls,
                rivalStrIds    = rsIds,
                rivalStrVals   = rsVals,
                rivalSabIds    = sabIds,
                rivalSabTicks  = sabTicks,
                rivalWrathIds  = wrathIds,
                rivalWrathTicks = wrathTicks,
                petKind  = p.PetKind,
                petName  = p.PetName,
                petKills = p.PetKills,
                petKinds  = pKinds,
                petNames  = pNames,
                petKillsAll = pKills,
                activePet = p.ActivePet
            });

            // Keep the realm-wide Leaderboard current for every save
            CoopClient.Instance.Report(h.Level, p.Gold, p.Businesses.Count,
                p.GuildStanding, DefeatedGates.Count);
        }

        /// <summary>Load save from disk and initialize party. Returns false if no save exists.</summary>
        public bool LoadGame()
        {
            // When there is no save, the method returns false before touching _party, so the
            // current session stays as it was.
            var data = SaveSystem.Load();
            if (data == null) return false;

            // Build hero from saved data
            var hero = new Combatant(HeroName, data.stats, data.level, 0, isPlayer: true);
            // XP and MP are set directly. HP is held back until the end, when the gear-modified
            // max HP is known.
            hero.XP = data.xp;
            hero.MP = data.mp;

            // A brand-new party replaces any existing one. A saved bag capacity of zero or below
            // becomes 12. Materials, wares, pets, rivals, quests, skills and businesses are filled
            // in below.
            _party = new PlayerParty
            {
                Hero            = hero,
                Gold            = data.gold,
                Potions         = data.potions,
                GreaterPotions  = data.greaterPotions,
                ManaPotions     = data.manaPotions,
                PassageScrolls  = data.passageScrolls,
                SmithXP         = data.smithXP,
                AlchemyXP       = data.alchemyXP,
                BagCapacity     = data.bagCapacity > 0 ? data.bagCapacity : 12
            };

            // A save without gate data starts with no gates defeated.
            DefeatedGates = data.defeatedGates != null
                ? new HashSet<string>(data.defeatedGates)
                : new HashSet<string>();
            // Old saves predate fast travel: grandfather a hero's towns and this realm
            // as discovered so a loaded character isn't dropped onto a blank map.
            VisitedScenes = (data.visitedScenes == null || data.visitedScenes.Length == 0)
                ? new HashSet<string> { "Town", "NewWorld" }
                : new HashSet<string>(data.visitedScenes);

            // Restore gathered materials
            if (data.materialNames != null && data.materialCounts != null)
                for (int i = 0; i < data.materialNames.Length && i < data.materialCounts.Length; i++)
                    _party.Materials[data.materialNames[i]] = data.materialCounts[i];

            // Restore crafted wares — equipped ones go back into their six, not the bag
            if (data.wareNames != null && data.wareTypes != null && data.wareValues != null)
                for (int i = 0; i < data.wareNames.Length; i++)
                {
                    var w = new Ware
                    {
                        Name     = data.wareNames[i],
                        Type     = (WareType)data.wareTypes[i],
                        Value    = data.wareValues[i],
                        Atk = data.wareAtk != null && i < data.wareAtk.Length ? data.wareAtk[i] : 0,
                        Def = data.wareDef != null && i < data.wareDef.Length ? data.wareDef[i] : 0,
                        Hp  = data.wareHp  != null && i < data.wareHp.Length  ? data.wareHp[i]  : 0,
                        Mag = data.wareMag != null && i < data.wareMag.Length ? data.wareMag[i] : 0,
                        Spd = data.wareSpd != null && i < data.wareSpd.Length ? data.wareSpd[i] : 0,
                        ReqLevel = data.wareReq != null && i < data.wareReq.Length ? data.wareReq[i] : 0,
                        SlotRaw  = data.wareSlotKind != null && i < data.wareSlotKind.Length ? data.wareSlotKind[i] : 0,
                        Art      = data.wareArt != null && i < data.wareArt.Length ? data.wareArt[i] : null
                    };
                    // A missing or out-of-range slot puts the ware in the bag. A ware saved with
                    // slot 2 goes into Equipped[2], and one saved with slot -1 is added to Wares.
                    int slot = data.wareSlot != null && i < data.wareSlot.Length ? data.wareSlot[i] : -1;
                    if (slot >= 0 && slot < _party.Equipped.Length)
                        _party.Equipped[slot] = w;
                    else
                        _party.Wares.Add(w);
                }
            // Standing is restored here, apart from the initializer, so it sits with the other
            // rival and guild data it is read alongside.
            _party.GuildStanding = data.guildStanding;
            // A null list leaves the party's default RivalsGone in place.
            if (data.rivalsGone != null) _party.RivalsGone = new List<string>(data.rivalsGone);
            // A missing or unparseable tick leaves LastRivalTick at the new party's default.
            if (!string.IsNullOrEmpty(data.lastRivalTick) && long.TryParse(data.lastRivalTick, out long rlt))
                _party.LastRivalTick = rlt;
            // Camp animals — the roster, with migration from the single-pet save
            if (data.petKinds != null && data.petNames != null && data.petKillsAll != null)
            {
                // The loop runs to the shortest of the three arrays, so an unpaired tail entry is
                // dropped.
                for (int i = 0; i < data.petKinds.Length && i < data.petNames.Length && i < data.petKillsAll.Length; i++)
                    _party.Pets.Add(new PlayerParty.PetRecord { Kind = data.petKinds[i], Name = data.petNames[i], Kills = data.petKillsAll[i] });
                // An active index outside the rebuilt roster becomes -1 (no active pet). For
                // example, a saved 3 with only two pets is cleared.
                _party.ActivePet = data.activePet >= 0 && data.activePet < _party.Pets.Count ? data.activePet : -1;
            }
            else if (!string.IsNullOrEmpty(data.petKind))
            {
                // Migration: one true companion → the roster
                _party.Pets.Add(new PlayerParty.PetRecord
                    { Kind = data.petKind, Name = string.IsNullOrEmpty(data.petName) ? "Beast" : data.petName, Kills = data.petKills });
                // The single migrated pet is at index 0, so it becomes the active one.
                _party.ActivePet = 0;
            }
            // Rivals
            if (data.rivalStrIds != null && data.rivalStrVals != null)
                for (int i = 0; i < data.rivalStrIds.Length && i < data.rivalStrVals.Length; i++)
                    _party.RivalStrength[data.rivalStrIds[i]] = data.rivalStrVals[i];
            // Sabotage and wrath entries whose tick string fails to parse are skipped; the other
            // entries still load.
            if (data.rivalSabIds != null && data.rivalSabTicks != null)
                for (int i = 0; i < data.rivalSabIds.Length && i < data.rivalSabTicks.Length; i++)
                    if (long.TryParse(data.rivalSabTicks[i], out long t)) _party.RivalSabTicks[data.rivalSabIds[i]] = t;
            // Same pairing and parse rule as the sabotage ticks, stored into RivalWrathUntil.
            if (data.rivalWrathIds != null && data.rivalWrathTicks != null)
                for (int i = 0; i < data.rivalWrathIds.Length && i < data.rivalWrathTicks.Length; i++)
                    if (long.TryParse(data.rivalWrathTicks[i], out long t)) _party.RivalWrathUntil[data.rivalWrathIds[i]] = t;

            // Quest ledger
            if (data.questsActive != null)
                _party.QuestsActive = new List<string>(data.questsActive);
            // A null array keeps the new party's default list, and the same holds for QuestsActive
            // above.
            if (data.questsDone != null)
                _party.QuestsDone = new List<string>(data.questsDone);
            // A missing tracked quest becomes an empty string, so readers never get null.
            _party.TrackedQuest = data.trackedQuest ?? "";
            if (data.questProgIds != null && data.questProgCounts != null)
                for (int i = 0; i < data.questProgIds.Length && i < data.questProgCounts.Length; i++)
                    _party.QuestProgress[data.questProgIds[i]] = data.questProgCounts[i];

            // Trained combat skills. Old saves predate the field: the hero keeps the
            // ranks he'd have had anyway (all he'd had by level).
            _party.SkillRanks.Clear();
            // Only a non-empty saved list counts as skill data. An empty array takes the
            // level-based path below, just like a missing one.
            if (data.skillIds != null && data.skillRankVals != null && data.skillIds.Length > 0)
            {
                // Zero-rank entries are dropped, so a key in SkillRanks always has a rank of at
                // least 1.
                for (int i = 0; i < data.skillIds.Length && i < data.skillRankVals.Length; i++)
                    if (data.skillRankVals[i] > 0) _party.SkillRanks[data.skillIds[i]] = data.skillRankVals[i];
                // A loaded list always ends up with "fire" present at rank 1 or higher.
                if (!_party.SkillRanks.ContainsKey("fire")) _party.SkillRanks["fire"] = 1; // grandfather: Fire was free
            }
            else
            {
                // Every skill unlocked at or below the hero's level gets rank 1. A level-5 hero
                // gets a skill that unlocks at 3 but not one that unlocks at 8.
                foreach (var s in Skills.All)
                    if (hero.Level >= s.UnlockLevel) _party.SkillRanks[s.Id] = 1;
            }

            // Restore businesses
            if (data.bizKinds != null)
                for (int i = 0; i < data.bizKinds.Length; i++)
                {
                    // A business with no parseable saved tick starts its collection timer from the
                    // moment of loading.
                    long tick = System.DateTime.UtcNow.Ticks;
                    if (data.bizTicks != null && i < data.bizTicks.Length
                        && long.TryParse(data.bizTicks[i], out long storedTick))
                        tick = storedTick;
                    // A missing level or worker count defaults to 1 for that business.
                    _party.Businesses.Add(new Business
                    {
                        Kind            = (BusinessKind)data.bizKinds[i],
                        Level           = data.bizLevels != null && i < data.bizLevels.Length
                                          ? data.bizLevels[i] : 1,
                        Workers         = data.bizWorkers != null && i < data.bizWorkers.Length
                                          ? data.bizWorkers[i] : 1,
                        LastCollectTicks = tick
                    });
                }

            // Derived gear bonus goes on top of the saved BASE stats (above)
            hero.Stats.attack  += _party.EquipAtk;
            // These run after the ware loop because the Equip totals come from the restored worn
            // gear; adding them earlier would leave the bonus off.
            hero.Stats.defense += _party.EquipDef;
            hero.Stats.magic   += _party.EquipMag;
            hero.Stats.speed   += _party.EquipSpd;
            hero.Stats.maxHP   += _party.EquipHp;
            // Clamp to the real (gear-modified) cap
            hero.HP = data.hp > hero.Stats.maxHP ? hero.Stats.maxHP : data.hp;

            // When it returns true, _party, DefeatedGates and VisitedScenes all reflect the save,
            // and hero HP is no higher than max HP.
            return true;
        }

        /// <summary>Start fresh — delete the save and reset the session.</summary>
        public void NewGame()
        {
            // The save file is removed first. Clearing _party makes the next Party access build
            // the default level-1 hero, and VisitedScenes goes back to the two starting scenes.
            SaveSystem.Delete();
            _party = null;
            DefeatedGates.Clear();
            VisitedScenes = new HashSet<string> { "Town", "NewWorld" };
        }

        /// <summary>
        /// Gates the player has defeated — recorded into the save, so once a Gatekeeper
        /// falls that door is open forever. Persists across scenes.
        /// </summary>
        public HashSet<string> DefeatedGates = new HashSet<string>();

        /// <summary>Scenes the hero has actually walked — the fast-travel map shows
        /// only these, so the player DISCOVERS the realm road by road instead of
        /// beelining it. Town and NewWorld are known from the start. Saved.</summary>
        public HashSet<string> VisitedScenes = new HashSet<string> { "Town", "NewWorld" };
    }
}
