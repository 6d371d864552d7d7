using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Character profiles, classes, level progression and class-scoped spell milestones.
    /// Progress and specializations are class-specific now, so a Berserker can
    /// never inherit hidden Mage bonuses from legacy character-level data.
    /// </summary>
    public static class ClassSystem
    {
        // ---------- Progression ----------

        public const int MaxLevel = 50;

        // Legacy keys kept so old worlds / backups remain loadable. Retired Archer keys
        // stay declared so that data can still be identified.
        public const string KeyClass = "norns_class";
        public const string KeyXp = "norns_xp";
        public const string KeyMilestones = "norns_milestones";
        public const string KeyMageXp = "norns_mage_xp";
        public const string KeyMageMilestones = "norns_mage_milestones";
        public const string KeyBerserkerXp = "norns_berserker_xp";
        public const string KeyBerserkerMilestones = "norns_berserker_milestones";
        public const string KeyRetiredArcherXp = "norns_archer_xp";
        public const string KeyRetiredArcherMilestones = "norns_archer_milestones";
        public const string KeyProgressMigrated = "norns_progress_migrated";
        public const string KeyMageSpecialization = "norns_mage_specialization";
        public const string KeyBerserkerSpecialization = "norns_berserker_specialization";
        public const string KeyRetiredArcherSpecialization = "norns_archer_specialization";
        public const string KeyCooldownPrefix = "norns_cooldown_";

        // Cumulative XP needed to REACH a given level. Level 1 is where you start.
        // The curve runs out toward the cap so the last levels are the long haul.
        private static readonly int[] CumulativeXp = BuildCurve();

        /// <summary>
        /// Index 0 mirrors level 1 and is never read as a level. With XpToNext(1)=10 and
        /// XpToNext(2)=30, t[2]=10 and t[3]=40.
        /// </summary>
        private static int[] BuildCurve()
        {
            int[] t = new int[MaxLevel + 1];
            t[0] = 0;
            t[1] = 0;
            // This fills up to t[MaxLevel]. XpToNext(MaxLevel) is never added because no level
            // follows it.
            for (int lvl = 1; lvl < MaxLevel; lvl++)
                t[lvl + 1] = t[lvl] + XpToNext(lvl);
            return t;
        }

        /// <summary>XP needed to go from <paramref name="level"/> to the next one.</summary>
        public static int XpToNext(int level)
        {
            if (level < 1) level = 1;
            // Reaching the cap needs nothing more, and GetLevelProgress relies on that.
            if (level >= MaxLevel) return 0;

            // Steeper as you climb.
            return Mathf.RoundToInt(10f * Mathf.Pow(level, 1.6f));
        }

        /// <summary>Total cumulative XP required to be at <paramref name="level"/>.</summary>
        public static int TotalXpForLevel(int level)
        {
            level = Mathf.Clamp(level, 1, MaxLevel);
            return CumulativeXp[level];
        }

        public static PlayerClass GetClass(Player player)
        {
            if (!TryGet(player, KeyClass, out string value))
                return PlayerClass.None;
            // A non-numeric stored value reads as no class, so the selection menu shows again.
            if (!int.TryParse(value, out int id))
                return PlayerClass.None;
            // Any parsed number other than the retired value counts as having a class.
            PlayerClass mapped = (PlayerClass)id;
            // Existing worlds can still carry an old Archer value. Treat the class as no
            // longer active; its data is left in its own keys.
            if (IsRetired(mapped))
                return PlayerClass.None;
            return mapped;
        }

        public static bool IsRetired(PlayerClass cls)
        {
            return cls == PlayerClass.RetiredArcher;
        }

        public static bool HasClass(Player player)
        {
            return GetClass(player) != PlayerClass.None;
        }

        public static string NameOf(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Mage: return Loc.T("class_mage_name");
                case PlayerClass.Berserker: return Loc.T("class_berserker_name");
                default: return Loc.T("class_none_name");
            }
        }

        public static void SetClass(Player player, PlayerClass cls)
        {
            if (player == null)
                return;

            // None, retired and unknown numeric classes are rejected.
            if (cls == PlayerClass.None || IsRetired(cls) || !System.Enum.IsDefined(typeof(PlayerClass), cls))
                return;

            // Read before KeyClass is overwritten, so this is the class being left.
            PlayerClass previous = GetClass(player);
            // Runs whenever the previous class was Mage, including re-picking Mage.
            if (previous == PlayerClass.Mage)
            {
                SanguineFamiliar.DismissOwned(player);
                RisenThrall.DismissOwned(player);
            }

            // Before the active class changes, preserve any old unmigrated legacy
            // progression for the selected class. This prevents the first class choice
            // from destroying what used to be the character's single shared totals.
            EnsureProgressMigrated(player, previous);
            Set(player, KeyClass, ((int)cls).ToString());
            EnsureProgressMigrated(player, cls);

            // These resets run after the new class is written, so they observe it.
            BerserkerClass.ResetState(player);
            BerserkerSpecializations.ResetState(player);
            BerserkerSpecializationEffects.ResetState(player);
            RavagerClass.ClearWounds();
            BerserkerFury.Reset(player);
            PassiveEffects.ClearTemporary(player);
            RuneEffects.ResetState(player);
            // Rebuilt after the temporary effects are cleared, so only the new class's passives
            // remain.
            PassiveEffects.RefreshForClass(player);
            Plugin.Log.LogInfo($"Classe impostata: {previous} -> {cls} per {player.GetPlayerName()}");
        }

        // ---------- Mage specialization ----------

        public static MageSpecialization GetMageSpecialization(Player player)
        {
            if (GetClass(player) != PlayerClass.Mage)
                return MageSpecialization.None;
            if (!TryGet(player, KeyMageSpecialization, out string value))
                return MageSpecialization.None;
            if (!int.TryParse(value, out int id))
                return MageSpecialization.None;
            if (!System.Enum.IsDefined(typeof(MageSpecialization), id))
                return MageSpecialization.None;
            return (MageSpecialization)id;
        }

        public static bool SetMageSpecialization(Player player, MageSpecialization specialization)
        {
            if (player == null || GetClass(player) != PlayerClass.Mage)
                return false;
            // Specializations unlock only at MaxLevel on the active class.
            if (GetLevel(player) < MaxLevel)
                return false;
            // Returns false when nothing changes, so callers can tell a real switch from a repeat.
            if (GetMageSpecialization(player) == specialization)
                return false;

            // Leaving the Blood branch dismisses the familiar.
            if (GetMageSpecialization(player) == MageSpecialization.Blood && specialization != MageSpecialization.Blood)
                SanguineFamiliar.DismissOwned(player);
            // Leaving the Dark branch dismisses the thralls.
            if (GetMageSpecialization(player) == MageSpecialization.Dark && specialization != MageSpecialization.Dark)
                RisenThrall.DismissOwned(player);

            PassiveEffects.ClearTemporary(player);
            Set(player, KeyMageSpecialization, ((int)specialization).ToString());
            Plugin.Log.LogInfo($"Specializzazione del Mago impostata: {specialization} per {player.GetPlayerName()}");
            return true;
        }

        // ---------- Berserker specialization ----------

        public static BerserkerSpecialization GetBerserkerSpecialization(Player player)
        {
            if (GetClass(player) != PlayerClass.Berserker)
                return BerserkerSpecialization.None;
            if (!TryGet(player, KeyBerserkerSpecialization, out string value))
                return BerserkerSpecialization.None;
            if (!int.TryParse(value, out int id))
                return BerserkerSpecialization.None;
            if (!System.Enum.IsDefined(typeof(BerserkerSpecialization), id))
                return BerserkerSpecialization.None;
            return (BerserkerSpecialization)id;
        }

        public static bool SetBerserkerSpecialization(Player player, BerserkerSpecialization specialization)
        {
            if (player == null || GetClass(player) != PlayerClass.Berserker)
                return false;
            if (GetLevel(player) < MaxLevel)
                return false;
            if (GetBerserkerSpecialization(player) == specialization)
                return false;

            // Written before the resets so they read the new specialization.
            Set(player, KeyBerserkerSpecialization, ((int)specialization).ToString());
            BerserkerSpecializationEffects.ResetState(player);
            RavagerClass.ClearWounds();
            BerserkerSpecializations.ResetState(player);
            PassiveEffects.ClearTemporary(player);
            Plugin.Log.LogInfo($"Specializzazione del Berserker impostata: {specialization} per {player.GetPlayerName()}");
            return true;
        }

        // ---------- XP / level ---------- 
        // Accessors below operate on the player's ACTIVE class bucket only. Changing
        // class switches which bucket is read and written; nothing is ever merged or lost.

        /// <summary>Total accumulated XP on the player's <b>current</b> class.</summary>
        public static int GetXp(Player player)
        {
            return GetXpForClass(player, GetClass(player));
        }

        /// <summary>
        /// Total XP on a specific class bucket, regardless of which class is active.
        /// </summary>
        public static int GetXpForClass(Player player, PlayerClass cls)
        {
            // Migration is keyed to the active class, not cls. Any read first lets the active
            // class claim legacy data.
            EnsureProgressMigrated(player, GetClass(player));
            string key = XpKey(cls);
            if (key == null || !TryGet(player, key, out string value))
                return 0;
            if (!int.TryParse(value, out int xp))
                return 0;
            // Negative stored values read as 0.
            return Mathf.Max(0, xp);
        }

        public static void SetXp(Player player, int xp)
        {
            PlayerClass cls = GetClass(player);
            EnsureProgressMigrated(player, cls);
            string key = XpKey(cls);
            if (key == null)
                return;
            Set(player, key, Mathf.Max(0, xp).ToString());
        }

        public static long GetCooldownUntilUtc(Player player, int slot)
        {
            // Slots 0-5 only. Out-of-range slots, missing values and unparsable values all read as
            // 0.
            if (slot < 0 || slot >= Spell.SlotCount)
                return 0L;

            if (!TryGet(player, KeyCooldownPrefix + slot, out string value))
                return 0L;
            if (!long.TryParse(value, out long unixMilliseconds))
                return 0L;
            // The expiry time in Unix milliseconds, UTC.
            return unixMilliseconds;
        }

        public static void SetCooldownUntilUtc(Player player, int slot, long unixMilliseconds)
        {
            if (player == null || slot < 0 || slot >= Spell.SlotCount)
                return;

            Set(player, KeyCooldownPrefix + slot, unixMilliseconds.ToString());
        }

        /// <summary>Current level, 1..<see cref="MaxLevel"/>, on the player's active class.</summary>
        public static int GetLevel(Player player)
        {
            return LevelForXp(GetXp(player));
        }

        /// <summary>Level on a specific class bucket, regardless of which class is active.</summary>
        public static int GetLevelForClass(Player player, PlayerClass cls)
        {
            return LevelForXp(GetXpForClass(player, cls));
        }

        public static int LevelForXp(int xp)
        {
            // Scans from the cap down and returns the first level whose threshold is met. For
            // example, 39 XP is level 2 because level 3 needs 40. Negative XP gives 1.
            for (int lvl = MaxLevel; lvl >= 1; lvl--)
            {
                if (xp >= CumulativeXp[lvl])
                    return lvl;
            }
            return 1;
        }

        /// <summary>
        /// XP progress toward the next level on the player's active class. Returns the
        /// XP already put into the current level and what that level needs in total.
        /// At the cap both are zero.
        /// </summary>
        public static void GetLevelProgress(Player player, out int intoLevel, out int needed)
        {
            int xp = GetXp(player);
            int level = LevelForXp(xp);
            if (level >= MaxLevel)
            {
                intoLevel = 0;
                needed = 0;
                return;
            }
            // For example, 25 XP is level 2, with 15 into the level and 30 needed.
            intoLevel = xp - CumulativeXp[level];
            needed = XpToNext(level);
        }

        // ---------- Milestones (spells learned on the ACTIVE class) ----------

        /// <summary>The set of milestone ids already granted on the player's current class.</summary>
        public static HashSet<string> GetMilestones(Player player)
        {
            HashSet<string> set = new HashSet<string>();
            PlayerClass cls = GetClass(player);
            EnsureProgressMigrated(player, cls);
            string key = MilestonesKey(cls);
            if (key == null || !TryGet(player, key, out string value) || string.IsNullOrEmpty(value))
                return set;
            // Stored comma-joined, so ids must not contain commas. Empty pieces are skipped.
            foreach (string id in value.Split(','))
            {
                if (!string.IsNullOrEmpty(id))
                    set.Add(id);
            }
            return set;
        }

        public static void SaveMilestones(Player player, HashSet<string> set)
        {
            PlayerClass cls = GetClass(player);
            EnsureProgressMigrated(player, cls);
            string key = MilestonesKey(cls);
            if (key == null)
                return;
            // HashSet order is not defined, so the stored order can vary between saves.
            Set(player, key, string.Join(",", new List<string>(set).ToArray()));
        }

        /// <summary>
        /// Copies the pre-class-split shared progress exactly once. Later stale/newly
        /// chosen saves may contain only one piece of the old pair because Milestones
        /// and XP are saved independently; the missing half must not be reset to zero.
        ///
        /// This also adopts an unmigrated legacy save when the player finally chooses a
        /// class for the first time (for example after a no-class character respawn).
        /// Once a class claims the old data, a later profile on another class starts
        /// independently and never splits the same spell/XP state across both classes.
        /// </summary>
        private static void EnsureProgressMigrated(Player player, PlayerClass activeClass)
        {
            if (player == null || activeClass == PlayerClass.None)
                return;
            // The flag's presence alone, with any value, ends migration for the whole character
            // and not per class.
            if (TryGet(player, KeyProgressMigrated, out string migratedValue))
                return;

            string newXpKey = XpKey(activeClass);
            string newMilestonesKey = MilestonesKey(activeClass);

            // Legacy data is copied only into a missing bucket, so existing class progress is
            // never overwritten. XP and milestones are checked separately because either half may
            // already exist. migratedValue is only a discard here.
            if (newXpKey != null && !TryGet(player, newXpKey, out migratedValue) &&
                TryGet(player, KeyXp, out string legacyXp))
                Set(player, newXpKey, legacyXp);
            if (newMilestonesKey != null && !TryGet(player, newMilestonesKey, out migratedValue) &&
                TryGet(player, KeyMilestones, out string legacyMilestones))
                Set(player, newMilestonesKey, legacyMilestones);

            // The flag is set even when nothing was copied, so legacy totals are claimed at most
            // once.
            Set(player, KeyProgressMigrated, "1");
            Plugin.Log.LogInfo($"Progresso legacy assegnato alla classe {activeClass} per {player.GetPlayerName()}");
        }

        // ---------- Per-class key routing ----------

        private static string XpKey(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Mage: return KeyMageXp;
                case PlayerClass.Berserker: return KeyBerserkerXp;
                default: return null;
            }
        }

        private static string MilestonesKey(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Mage: return KeyMageMilestones;
                case PlayerClass.Berserker: return KeyBerserkerMilestones;
                default: return null;
            }
        }

        // ---------- Low level helpers ----------

        private static bool TryGet(Player player, string key, out string value)
        {
            value = null;
            if (player == null || player.m_customData == null)
                return false;
            return player.m_customData.TryGetValue(key, out value);
        }

        private static void Set(Player player, string key, string value)
        {
            if (player == null)
                return;
            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();
            player.m_customData[key] = value;
        }

        /// <summary>Low-level CustomData read for collaborators that store their own keys.</summary>
        internal static bool TryGetCustom(Player player, string key, out string value)
        {
            return TryGet(player, key, out value);
        }

        /// <summary>Low-level CustomData write for collaborators that store their own keys.</summary>
        internal static void SetCustom(Player player, string key, string value)
        {
            Set(player, key, value);
        }
    }
}
