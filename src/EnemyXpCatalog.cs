/*
 * Decides whether a killed creature grants experience and how much. A character's prefab name,
 * with any trailing "(Clone)" removed and compared case-insensitively, is checked against an
 * exclusion list, blocked factions, a TrainingDummy substring and a _Summoned suffix. It is then
 * mapped to a native biome through a table built once when the type is initialized, or to a
 * caller-given fallback. The reward is either a fixed base value or the square root of per-level
 * health times a biome coefficient. The base is clamped, multiplied by level and capped at
 * MaximumKillReward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public static class EnemyXpCatalog
    {
        private static readonly Dictionary<string, Heightmap.Biome> NativeBiomes = BuildNativeBiomes();
        private static readonly HashSet<string> ExcludedPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Mistile",
            "Hive",
            "TheHive",
            "TentaRoot",
            "TrainingDummy",
            "piece_TrainingDummy",
            "Troll_Summoned",
            "Charred_Archer_Fader",
            "Charred_Melee_Fader",
            "Charred_Twitcher_Summoned",
            "BogWitchKvastur",
            "DvergerTest",
            "Dverger",
            "DvergerAshlands",
            "DvergerMage",
            "DvergerMageFire",
            "DvergerMageIce",
            "DvergerMageSupport",
            "Boar_piggy",
            "Wolf_cub",
            "Chicken",
            "Hen",
            "Lox_Calf",
            "Asksvin_hatchling"
        };

        // These prefabs use a fixed base reward instead of the sqrt(health) * biome coefficient curve.
        private static readonly Dictionary<string, int> FixedBaseRewards = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", 2 },
            { "Deer", 2 },
            { "Neck", 3 },
            { "Hare", 5 },
            { "Bat", 18 },
            { "Deathsquito", 60 },
            { "SeekerBrood", 55 }
        };

        /// <summary>
        /// Upper bound of any single reward. Without the cap the largest possible value is 600 × 4
        /// = 2400.
        /// </summary>
        public const int MaximumKillReward = 1500;
        public const int FadeLevels = 5;
        /// <summary>
        /// Meadows, and any biome not listed, give 10. Ashlands and DeepNorth share 50.
        /// </summary>
        public static int FullXpLevel(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 10;
                case Heightmap.Biome.BlackForest: return 20;
                case Heightmap.Biome.Swamp: return 30;
                case Heightmap.Biome.Mountain: return 40;
                case Heightmap.Biome.Plains: return 45;
                case Heightmap.Biome.Mistlands: return 48;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: return 50;
                case Heightmap.Biome.Ocean: return 35;
                default: return 10;
            }
        }

        public static bool IsEligible(Character character)
        {
            if (character == null || character.IsPlayer() || character.IsTamed()) return false;
            // With no ZNetView the GameObject name is used, which may end in "(Clone)". The string
            // overload strips that suffix.
            string prefab = character.m_nview != null ? character.m_nview.GetPrefabName() : character.gameObject.name;
            // Tamed characters are already rejected above, so false is passed for isTamed.
            return IsEligible(prefab, character.m_faction.ToString(), false);
        }

        internal static bool IsEligible(string prefab, string faction, bool isTamed)
        {
            if (isTamed || string.IsNullOrEmpty(prefab)) return false;

            // Exclusion checks run in this order: the exact-name list, faction names compared as
            // strings, then any name containing TrainingDummy or ending in _Summoned.
            prefab = Normalize(prefab);
            if (ExcludedPrefabs.Contains(prefab)) return false;
            if (string.Equals(faction, "Players", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(faction, "PlayerSpawned", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(faction, "TrainingDummy", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(faction, "Dverger", StringComparison.OrdinalIgnoreCase))
                return false;
            if (prefab.IndexOf("TrainingDummy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                prefab.EndsWith("_Summoned", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        public static Heightmap.Biome NativeBiome(string prefab, Heightmap.Biome fallback)
        {
            if (string.IsNullOrEmpty(prefab)) return fallback;
            // Prefabs missing from the table get the fallback, which also decides their biome
            // coefficient in Reward.
            return NativeBiomes.TryGetValue(Normalize(prefab), out Heightmap.Biome biome) ? biome : fallback;
        }

        public static int Reward(Character character, Heightmap.Biome fallback)
        {
            // Ineligible characters give 0.
            if (!IsEligible(character)) return 0;
            string prefab = character.m_nview != null ? character.m_nview.GetPrefabName() : character.gameObject.name;
            return Reward(
                prefab,
                character.GetMaxHealth(),
                character.GetLevel(),
                character.IsBoss(),
                NativeBiome(prefab, fallback));
        }

        /// <summary>
        /// Worked example for a non-fixed prefab: a Black Forest creature at level 1 with 600 max
        /// health has displayLevel 0. sqrt(600) × 2.7 ≈ 66.1, which rounds up to 67 and is returned
        /// as 67. At level 3 with 1800 health, 1800 / 3 = 600 gives the same base 67, and the
        /// multiplier 2.5 gives 167.5, which rounds to 168.
        /// </summary>
        internal static int Reward(string prefab, float maxHealth, int creatureLevel, bool boss, Heightmap.Biome biome)
        {
            prefab = Normalize(prefab);
            // Creature level 1 maps to 0 and level 5 or above maps to 4. Levels below 1 also
            // become 0.
            int displayLevel = Mathf.Clamp(creatureLevel - 1, 0, 4);
            // Health is divided by displayLevel + 1 and floored at 1, so the square root below is
            // at least 1.
            float healthContribution = Mathf.Max(1f, maxHealth / (displayLevel + 1));
            int baseReward;
            if (!FixedBaseRewards.TryGetValue(prefab, out baseReward))
            {
                baseReward = Mathf.CeilToInt(Mathf.Sqrt(healthContribution) * BiomeCoefficient(biome));
            }
            // Bosses get a base of at least 100. Example: a boss with 500 health in a biome with
            // coefficient 1.2 computes 27 and is raised to 100. Other creatures are held between 2
            // and 600, fixed rewards included.
            baseReward = boss ? Mathf.Clamp(baseReward, 100, 600)
                     : Mathf.Clamp(baseReward, 2, 600);

            // Each display level adds 75%, so the multiplier runs from 1.0 to 4.0.
            float levelMultiplier = 1f + 0.75f * displayLevel;
            return Mathf.Clamp(Mathf.RoundToInt(baseReward * levelMultiplier), 0, MaximumKillReward);
        }

        private static float BiomeCoefficient(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 2.7f;
                case Heightmap.Biome.Swamp: return 4.5f;
                case Heightmap.Biome.Mountain: return 5.5f;
                case Heightmap.Biome.Plains: return 6.5f;
                case Heightmap.Biome.Mistlands: return 8f;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: return 10f;
                case Heightmap.Biome.Ocean: return 6f;
                // Meadows uses this default along with any biome not listed.
                default: return 1.2f;
            }
        }

        private static Dictionary<string, Heightmap.Biome> BuildNativeBiomes()
        {
            // The table is case-insensitive, like the other name sets, so lookups match regardless
            // of letter case.
            Dictionary<string, Heightmap.Biome> map = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase);
            Add(map, Heightmap.Biome.Meadows,
                "Boar", "Boar_piggy", "Chicken", "Deer", "Eikthyr", "Greyling", "Hen", "Neck");
            Add(map, Heightmap.Biome.BlackForest,
                "Bjorn", "gd_king", "Ghost", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman",
                "Skeleton", "Skeleton_Hildir", "Skeleton_Hildir_nochest", "Skeleton_NoArcher",
                "Skeleton_Poison", "Troll");
            Add(map, Heightmap.Biome.Swamp,
                "Abomination", "Blob", "BlobElite", "Bonemass", "BogWitchKvastur", "Draugr",
                "Draugr_Elite", "Draugr_Ranged", "Leech", "Leech_cave", "Surtling",
                "TentaRoot", "Wraith");
            Add(map, Heightmap.Biome.Mountain,
                "Bat", "BlobFrost", "Dragon", "Fenring", "Fenring_Cultist", "Fenring_Cultist_Hildir",
                "Fenring_Cultist_Hildir_nochest", "Hatchling", "StoneGolem", "Ulv", "Wolf", "Wolf_cub");
            Add(map, Heightmap.Biome.Plains,
                "BlobTar", "Deathsquito", "Goblin", "Goblin_Gem", "GoblinArcher", "GoblinBrute",
                "GoblinBrute_Hildir", "GoblinBruteBros", "GoblinKing", "GoblinBruteBros_nochest",
                "GoblinShaman", "GoblinShaman_Hildir", "GoblinShaman_Hildir_nochest", "Lox",
                "Lox_Calf", "Unbjorn");
            Add(map, Heightmap.Biome.Mistlands,
                "Dverger", "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "DvergerTest",
                "Gjall", "Hare", "Hive", "Mistile", "Seeker", "SeekerBrood", "SeekerBrute", "SeekerQueen", "TheHive", "Tick");
            Add(map, Heightmap.Biome.AshLands,
                "Asksvin", "Asksvin_hatchling", "BlobLava", "BonemawSerpent", "Charred_Archer",
                "Charred_Archer_Fader", "Charred_Mage", "Charred_Melee", "Charred_Melee_Dyrnwyn",
                "Charred_Melee_Fader", "Charred_Twitcher", "Charred_Twitcher_Summoned", "DvergerAshlands",
                "Fader", "FallenValkyrie", "Morgen", "Morgen_NonSleeping", "Volture");
            Add(map, Heightmap.Biome.Ocean, "Serpent");
            return map;
        }

        private static void Add(Dictionary<string, Heightmap.Biome> map, Heightmap.Biome biome, params string[] prefabs)
        {
            // The indexer overwrites, so a name listed under two biomes keeps the later one
            // instead of throwing.
            foreach (string prefab in prefabs) map[prefab] = biome;
        }

        private static string Normalize(string prefab)
        {
            // Null becomes an empty string. Only one trailing "(Clone)" is removed, in any letter
            // case.
            prefab = prefab ?? string.Empty;
            const string clone = "(Clone)";
            return prefab.EndsWith(clone, StringComparison.OrdinalIgnoreCase)
                ? prefab.Substring(0, prefab.Length - clone.Length)
                : prefab;
        }
    }
}
