using System.Collections.Generic;
using System.IO;
using UnityEngine;
using QuataZo.Data;

namespace QuataZo
{
    // ---- Save data ------------------------------------------------------------
    // Everything persisted outside the live scene: the party, the town armory,
    // the world gates, the guild, pets and quests.
    // Plain serializable types only (JsonUtility can't do Dictionary/tuple/ScriptableObject).

    [System.Serializable]
    public class SaveData
    {
        // party
        public int gold, potions, greaterPotions, manaPotions, level, xp, hp, mp;
        /// <summary>
        /// JsonUtility writes only plain serializable data. Every Dictionary or list of pairs is
        /// therefore flattened into index-aligned arrays below.
        /// </summary>
        public Stats stats;
        public int smithXP, alchemyXP, bagCapacity;
        /// <summary>
        /// Element i of materialCounts belongs to materialNames[i], so both arrays must have the
        /// same length.
        /// </summary>
        public string[] materialNames; public int[] materialCounts;
        // town armory — one entry per ware as flat arrays
        public string[] wareNames;
        /// <summary>
        /// Each index across the ware arrays, including wareArt and wareSlot, describes one ware,
        /// so they must be filled and read together.
        /// </summary>
        public int[] wareTypes, wareValues, wareAtk, wareDef, wareHp, wareMag, wareSpd, wareReq, wareSlotKind;
        public string[] wareArt;
        public int[] wareSlot;
        // world state
        public string[] defeatedGates, visitedScenes;
        // the guild's businesses
        public int[] bizKinds;
        /// <summary>
        /// bizLevels, bizWorkers and bizTicks run parallel to bizKinds.
        /// </summary>
        public int[] bizLevels, bizWorkers;
        public string[] bizTicks;     // last collect/tend tick time, "yyyy-MM-dd HH:mm:ss"
        // guild standing + rival establishments
        public int guildStanding;
        public string[] rivalsGone;
        public string lastRivalTick;   // "yyyy-MM-dd HH:mm:ss"
        public string[] rivalStrIds;
        public int[] rivalStrVals;     // aligned to rivalStrIds
        public string[] rivalSabIds;
        public string[] rivalSabTicks; // "yyyy-MM-dd HH:mm:ss", aligned to rivalSabIds
        public string[] rivalWrathIds;
        public string[] rivalWrathTicks; // "yyyy-MM-dd HH:mm:ss", aligned to rivalWrathIds
        public string petKind, petName;
        public int petKills;
        // every pet owned, kept alongside the single-pet fields above
        public string[] petKinds;
        public string[] petNames;
        public int[] petKillsAll;
        // quest board
        public string[] questsActive, questsDone;
        /// <summary>
        /// QuestProgress flattened: questProgCounts[i] is the progress of questProgIds[i].
        /// </summary>
        public string[] questProgIds; public int[] questProgCounts;
        /// <summary>
        /// skillRankVals[i] is the rank of skillIds[i].
        /// </summary>
        public string[] skillIds;       // learned abilities + their ranks
        public int[] skillRankVals;
        public string trackedQuest;
        public int passageScrolls;   // Scrolls of Passage in the bag
        public int activePet = -1;     // which pet is active (-1 = not saved)
    }

    /// <summary>
    /// Texture CUTTING for packed terrain sheets. Pure sprite-rect work.
    /// </summary>
    public static class TerrainArt
    {
        /// <summary>One size×size block from a packed sheet at a pixel coordinate, counted
        /// from the sheet's top-left (x right, tileYFromTop down). Returns a fresh
        /// point-filtered sprite with pixels-per-unit = size, or null.</summary>
        public static Sprite LoadTile(string resourcePath, int tileX, int tileYFromTop, int size = 32)
        {
            // Resources.Load returns null for a missing asset, which this method passes on as a
            // null sprite.
            var tex = Resources.Load<Texture2D>(resourcePath);
            if (tex == null) return null;
            Color[] px;
            try
            {
                // GetPixels counts rows from the bottom, so the top-based row is flipped. For
                // example, on a 256-high sheet with tileYFromTop 32 and size 32, fromBottom is
                // 192.
                int fromBottom = tex.height - tileYFromTop - size;
                // Throws when the block leaves the sheet or the texture isn't CPU-readable. Both
                // end in the null return.
                px = tex.GetPixels(tileX, fromBottom, size, size);
            }
            catch { return null; } // outside the sheet / not readable
            // Every call builds a new texture and sprite, so repeated loads of the same tile make
            // repeated copies.
            var outTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            outTex.wrapMode = TextureWrapMode.Repeat;
            outTex.filterMode = FilterMode.Point;
            outTex.SetPixels(px);
            outTex.Apply();
            // Pixels-per-unit equal to size makes one tile exactly one world unit, pivoted at its
            // centre.
            return Sprite.Create(outTex, new Rect(0, 0, size, size),
                                 new Vector2(0.5f, 0.5f), size);
        }
    }

    /// <summary>
    /// Local save profiles: one JSON file per slot, with a .bak copy of the previous
    /// save to recover from.
    /// </summary>

    public static class SaveSystem
    {
        public const int SlotCount = 3;
        /// <summary>The ACTIVE profile — everything below reads/writes this slot (1..3).
        /// Stored in PlayerPrefs.</summary>
        public static int Slot
        {
            // The clamp makes any stored value outside 1..SlotCount read as the nearest valid
            // slot.
            get { return Mathf.Clamp(PlayerPrefs.GetInt("save_slot", 1), 1, SlotCount); }
            set { PlayerPrefs.SetInt("save_slot", Mathf.Clamp(value, 1, SlotCount)); }
        }
        static string PathFor(int slot)
        {
            // Slot 1 keeps the ORIGINAL filename, so saves from before multi-slot
            // still load untouched as profile 1.
            return Path.Combine(Application.persistentDataPath,
                                slot <= 1 ? "quatazo_save.json" : $"quatazo_save{slot}.json");
        }
        public static bool HasSave() { return HasSave(Slot); }
        public static bool HasSave(int slot)
        {
            // A slot whose primary file is missing but whose backup survives still counts as
            // saved, matching Load's fallback.
            return File.Exists(PathFor(slot)) || File.Exists(PathFor(slot) + ".bak");
        }

        public static void Save(SaveData data)
        {
            // Always writes the active slot. Saving to another profile means setting Slot first.
            string path = PathFor(Slot);
            try
            {
                // Keep the previous file as a backup so a partial write or a
                // corrupted save never means losing the whole game — Load falls back to the .bak.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                // If this write throws, the .bak made just above still holds the previous save. A
                // failure is only logged, and the caller isn't told.
                File.WriteAllText(path, JsonUtility.ToJson(data, true));
            }
            catch (System.Exception e) { Debug.LogWarning("Save failed: " + e.Message); }
        }

        public static SaveData Load() { return Load(Slot); }
        public static SaveData Load(int slot)
        {
            string path = PathFor(slot);
            var data = TryRead(path);
            if (data != null) return data;
            // Primary unreadable → recover from the backup if there is one.
            data = TryRead(path + ".bak");
            // Null when neither file can be read, and that is also how an empty slot looks.
            if (data != null) Debug.LogWarning($"Save slot {slot} was unreadable — recovered from backup.");
            return data;
        }

        static SaveData TryRead(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // A missing file and malformed JSON both end as null. Callers never see an
                // exception.
                return JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
            }
            catch (System.Exception e) { Debug.LogWarning("Load failed (" + Path.GetFileName(path) + "): " + e.Message); return null; }
        }

        /// <summary>
        /// Removes the backup too. Otherwise HasSave would keep reporting the slot as saved, and
        /// Load would restore it.
        /// </summary>
        public static void Delete()
        {
            string path = PathFor(Slot);
            try
            {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            }
            catch (System.Exception e) { Debug.LogWarning("Delete save failed: " + e.Message); }
        }

        /// <summary>
        /// A one-line read for the slot menu — "Lv 12 · 4210g · 5 shops · 3 quests" —
        /// or null for an empty slot.
        /// </summary>
        public static string Summary(int slot)
        {
            // Reads the whole save, with the backup fallback, so a slot that only has a backup
            // still shows a summary.
            var d = Load(slot);
            if (d == null) return null;
            int shops = d.bizKinds != null ? d.bizKinds.Length : 0;
            // Counts only completed quests. Repeatable ones never enter questsDone, and missing
            // arrays count as 0.
            int quests = d.questsDone != null ? d.questsDone.Length : 0;
            return $"Lv {d.level}   ·   {d.gold}g   ·   {shops} shops   ·   {quests} quests";
        }
    }
}
