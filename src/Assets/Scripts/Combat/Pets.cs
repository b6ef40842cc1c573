using UnityEngine;
using QuataZo.World;

namespace QuataZo.Combat
{
    // Pets ride the save. A wild animal sometimes joins after a fight; the active
    // pet fights alongside the hero, growing stronger with its kills.
    public static class Pets
    {
        public const float TameChance = 0.22f;

        /// <summary>
        /// Keep this list in step with DefaultName and WildBase; an unlisted kind falls to their
        /// default cases.
        /// </summary>
        public static bool Tameable(EnemyKind k)
        {
            return k == EnemyKind.Rat || k == EnemyKind.Bat || k == EnemyKind.Myconid
                || k == EnemyKind.Wolf || k == EnemyKind.Spider || k == EnemyKind.Bear;
        }

        public static string DefaultName(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.Rat: return "Squeak";
                case EnemyKind.Bat: return "Flit";
                case EnemyKind.Myconid: return "Spore";
                case EnemyKind.Wolf: return "Fang";
                case EnemyKind.Spider: return "Skitter";
                case EnemyKind.Bear: return "Bruno";
                default: return "Beast";
            }
        }

        public static Combatant WildBase(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.Rat: return EnemyFactory.Rat();
                case EnemyKind.Bat: return EnemyFactory.Bat();
                case EnemyKind.Myconid: return EnemyFactory.Myconid();
                case EnemyKind.Wolf: return EnemyFactory.Wolf();
                case EnemyKind.Spider: return EnemyFactory.Spider();
                case EnemyKind.Bear: return EnemyFactory.Bear();
                default: return EnemyFactory.Wolf();
            }
        }

        // Kills add attack; capped so a pet stays trailing the hero.
        public static float LoyaltyBonus(PlayerParty p)
        {
            // Adds 1% per kill, reaching the 0.4 cap at 40 kills.
            return Mathf.Min(0.4f, p.PetKills * 0.01f);
        }

        public static float LoyaltyOf(PlayerParty.PetRecord r)
        {
            return Mathf.Min(0.4f, r.Kills * 0.01f);
        }

        // One pet per kind; max 6. Returns the tamed animal's name, or null.
        public static string TryTame(PlayerParty p, EnemyKind kind)
        {
            if (!Tameable(kind)) return null;
            if (p.Pets.Count >= 6) return null;
            // Kind is saved as the enum member's name. BuildCompanion parses it back, so renaming
            // a member makes that pet fail to build.
            if (p.OwnsPetKind(kind.ToString())) return null; // one per kind, ever
            // The random roll happens only after every eligibility check passes.
            if (Random.value >= TameChance) return null;
            var rec = new PlayerParty.PetRecord
                { Kind = kind.ToString(), Name = DefaultName(kind), Kills = 0 };
            p.Pets.Add(rec);
            // A negative ActivePet means no pet is active, so the first tamed pet becomes active.
            if (p.ActivePet < 0) p.ActivePet = p.Pets.Count - 1;
            return rec.Name;
        }

        // Build the active pet as a hero-level companion; null if none.
        public static Combatant BuildCompanion(PlayerParty p)
        {
            if (!p.HasPet) return null;
            EnemyKind kind;
            try { kind = (EnemyKind)System.Enum.Parse(typeof(EnemyKind), p.PetKind); }
            catch { return null; }

            var c = WildBase(kind);
            c.Name = string.IsNullOrEmpty(p.PetName) ? DefaultName(kind) : p.PetName;
            // Scale the animal up toward the hero's level, then loyalty on top.
            float scale = (0.9f + 0.12f * (p.Hero != null ? p.Hero.Level : 1)) * (1f + LoyaltyBonus(p));
            // Only attack is scaled. HP and the other stats stay at their wild values.
            c.Stats.attack = Mathf.Max(2, Mathf.RoundToInt(c.Stats.attack * scale));
            c.Level = p.Hero != null ? p.Hero.Level : 1;
            return c;
        }
    }
}
