using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Experience gains on the active class: kills (through XpPatches), boss and biome milestones,
    /// level-up feedback, and the player-facing message line every subsystem uses.
    /// </summary>
    public static class XpSystem
    {
        /// <summary>
        /// One row per content tier, in the order a world is played. The boss keys are the seven
        /// defeated_* global keys Progression counts; the milestone id stored per class is the
        /// global key for a boss and "biome_" plus the enum name for a biome.
        /// </summary>
        private struct Tier
        {
            public Heightmap.Biome Biome;
            public string BiomeText;
            public string BossKey;
            public string BossText;
        }

        private static readonly Tier[] Tiers =
        {
            new Tier { Biome = Heightmap.Biome.Meadows, BiomeText = "biome_meadows", BossKey = "defeated_eikthyr", BossText = "boss_eikthyr" },
            new Tier { Biome = Heightmap.Biome.BlackForest, BiomeText = "biome_blackforest", BossKey = "defeated_gdking", BossText = "boss_elder" },
            new Tier { Biome = Heightmap.Biome.Swamp, BiomeText = "biome_swamp", BossKey = "defeated_bonemass", BossText = "boss_bonemass" },
            new Tier { Biome = Heightmap.Biome.Mountain, BiomeText = "biome_mountain", BossKey = "defeated_dragon", BossText = "boss_moder" },
            new Tier { Biome = Heightmap.Biome.Plains, BiomeText = "biome_plains", BossKey = "defeated_goblinking", BossText = "boss_yagluth" },
            new Tier { Biome = Heightmap.Biome.Mistlands, BiomeText = "biome_mistlands", BossKey = "defeated_queen", BossText = "boss_queen" },
            new Tier { Biome = Heightmap.Biome.AshLands, BiomeText = "biome_ashlands", BossKey = "defeated_fader", BossText = "boss_fader" }
        };

        /// <summary>A null or dead player, or empty text, shows nothing.</summary>
        public static void Message(Player player, string text)
        {
            if (player == null || player.IsDead() || string.IsNullOrEmpty(text))
                return;
            player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Grants every boss and biome milestone not yet recorded on the active class. Each is
        /// saved before its XP is given, so a milestone is never granted twice.
        /// </summary>
        public static void CheckMilestones(Player player)
        {
            if (player == null || player.IsDead() || !ClassSystem.HasClass(player))
                return;
            if (NornsConfig.MilestoneXpEnabled == null || !NornsConfig.MilestoneXpEnabled.Value)
                return;

            HashSet<string> done = ClassSystem.GetMilestones(player);
            for (int i = 0; i < Tiers.Length; i++)
            {
                Tier tier = Tiers[i];
                string biomeId = "biome_" + tier.Biome;
                if (player.m_knownBiome != null && player.m_knownBiome.Contains(tier.Biome) && done.Add(biomeId))
                    Grant(player, done, BiomeMilestoneXp(i), "msg_milestone_biome", tier.BiomeText);

                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(tier.BossKey) && done.Add(tier.BossKey))
                    Grant(player, done, BossMilestoneXp(tier.Biome), "msg_milestone_boss", tier.BossText);
            }
        }

        /// <summary>
        /// A boss is worth one whole level at the level where its biome stops paying full kill XP.
        /// The Ashlands sit at the cap, which needs nothing more, so the last real level is used.
        /// </summary>
        private static int BossMilestoneXp(Heightmap.Biome biome)
        {
            return ClassSystem.XpToNext(Mathf.Min(EnemyXpCatalog.FullXpLevel(biome), ClassSystem.MaxLevel - 1));
        }

        /// <summary>
        /// Reaching a biome is worth half a level at the level a player arrives there: the
        /// full-XP level of the tier before it, or level 1 for the Meadows.
        /// </summary>
        private static int BiomeMilestoneXp(int tier)
        {
            int arrival = tier == 0 ? 1 : EnemyXpCatalog.FullXpLevel(Tiers[tier - 1].Biome);
            return Mathf.Max(1, ClassSystem.XpToNext(arrival) / 2);
        }

        private static void Grant(Player player, HashSet<string> done, int baseXp, string messageKey, string nameKey)
        {
            ClassSystem.SaveMilestones(player, done);
            int xp = Mathf.Max(1, Mathf.RoundToInt(baseXp * NornsConfig.MilestoneXpMultiplier.Value));
            // Only what the level cap lets in is announced and given.
            xp = Mathf.Min(xp, RoomBelowCap(player));
            if (xp <= 0)
                return;
            Message(player, Loc.F(messageKey, Loc.T(nameKey), xp));
            Gain(player, xp);
        }

        // XP the active class can still take before the level cap.
        private static int RoomBelowCap(Player player) =>
            ClassSystem.TotalXpForLevel(ClassSystem.MaxLevel) - ClassSystem.GetXp(player);

        /// <summary>
        /// Adds XP to the active class, up to what the cap needs. Every level crossed is announced
        /// with its spell, if one unlocks there, and its level-up effect.
        /// </summary>
        internal static void Gain(Player player, int amount)
        {
            if (player == null || amount <= 0 || !ClassSystem.HasClass(player))
                return;
            int room = RoomBelowCap(player);
            if (room <= 0)
                return;

            int xp = ClassSystem.GetXp(player);
            int before = ClassSystem.LevelForXp(xp);
            int gained = Mathf.Min(amount, room);
            ClassSystem.SetXp(player, xp + gained);
            int after = ClassSystem.LevelForXp(xp + gained);
            XpPopup.Add(Loc.F("ui_xp_popup_gain", gained), false);
            if (after == before)
                return;

            PlayerClass cls = ClassSystem.GetClass(player);
            for (int level = before + 1; level <= after; level++)
            {
                Spell spell = Spell.UnlockedAt(cls, level);
                Message(player, spell != null
                    ? Loc.F("msg_level_up_spell", level, spell.Name)
                    : Loc.F("msg_level_up", level));
                SpellFx.Play(FxKind.LevelUp, player.transform.position, player.transform.position);
            }
            if (after >= ClassSystem.MaxLevel)
                Message(player, Loc.T("msg_specializations_unlocked"));
            XpPopup.Add(Loc.F("ui_xp_popup_level", after), true);
            Plugin.Log.LogInfo($"Livello {before} -> {after} ({cls}) per {player.GetPlayerName()}");
        }
    }
}
