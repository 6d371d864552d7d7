/*
 * Declares the mod's BepInEx configuration entries and binds them into the Balance, General,
 * Input, Hud and Audio sections of one config file. Every field is null until Bind runs, so Bind
 * has to come before any entry is read. Bind takes each ability slot's default from
 * DefaultAbilityShortcut. ShortcutLabel later reads those same bound entries to build short
 * captions. Only the Balance entries get the admin-only attribute from Admin().
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Norns
{
    public static class NornsConfig
    {
        public static ConfigEntry<float> KillXpMultiplier;
        public static ConfigEntry<float> MilestoneXpMultiplier;
        public static ConfigEntry<float> DamageMultiplier;
        public static ConfigEntry<bool> MilestoneXpEnabled;
        public static ConfigEntry<float> RunePowerMultiplier;
        public static ConfigEntry<NornsLanguage> Language;

        /// <summary>Codex key.</summary>
        public static ConfigEntry<KeyCode> CodexKey;

        public static ConfigEntry<KeyboardShortcut> HudEditShortcut;
        /// <summary>
        /// Sized from Spell.SlotCount when the type initialises. Bind fills the elements later, so
        /// every element is null before that, which is the case ShortcutLabel checks for.
        /// </summary>
        public static readonly ConfigEntry<KeyboardShortcut>[] AbilityShortcuts = new ConfigEntry<KeyboardShortcut>[Spell.SlotCount];

        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<float> HudAnchorX;
        public static ConfigEntry<float> HudAnchorY;
        public static ConfigEntry<float> SpellVolume;

        /// <summary>
        /// Registers each entry on the given file and stores the returned handle in its field.
        /// Where an AcceptableValueRange is given, BepInEx keeps the value inside that range.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Default 1 sits inside the 0.1 to 10 range, so an untouched setting leaves kill
            // experience unscaled.
            KillXpMultiplier = cfg.Bind("Balance", "KillXpMultiplier", 1f,
                new ConfigDescription("Multiplier for experience gained from kills.",
                    new AcceptableValueRange<float>(0.1f, 10f), Admin()));

            MilestoneXpMultiplier = cfg.Bind("Balance", "MilestoneXpMultiplier", 1f,
                new ConfigDescription("Multiplier for experience gained from bosses and biomes.",
                    new AcceptableValueRange<float>(0.1f, 10f), Admin()));

            DamageMultiplier = cfg.Bind("Balance", "DamageMultiplier", 1f,
                new ConfigDescription("Global multiplier for ability damage.",
                    new AcceptableValueRange<float>(0.1f, 5f), Admin()));

            // No acceptable-value list is passed because a bool has only two values. Admin() is
            // still passed so the attribute applies.
            MilestoneXpEnabled = cfg.Bind("Balance", "MilestoneXpEnabled", true,
                new ConfigDescription("If false, experience comes from kills only: no boss or biome milestones.",
                    null, Admin()));

            // The floor here is 0, while the other Balance multipliers stop at 0.1. A value of 0
            // is therefore accepted for rune bonuses.
            RunePowerMultiplier = cfg.Bind("Balance", "RunePowerMultiplier", 1f,
                new ConfigDescription("Multiplier for the numeric bonuses of set runes (damage, costs, cooldowns, armor, regeneration). Major rune behaviours are not scaled: \"every fourth hit\" has no percentage to reduce.",
                    new AcceptableValueRange<float>(0f, 3f), Admin()));

            // Client-side: it only affects how Norns texts are shown.
            Language = cfg.Bind("General", "Language", NornsLanguage.Auto,
                new ConfigDescription("Language of the Norns texts: abilities, runes, items, panels and messages. " +
                    "Auto follows the language selected in Valheim. This setting only affects Norns, " +
                    "never the rest of the game, and it is per player: it is not synchronised to the server."));

            CodexKey = cfg.Bind("Input", "CodexKey", KeyCode.K, "Key that opens and closes the class codex.");
            HudEditShortcut = cfg.Bind("Input", "HudEditShortcut",
                new KeyboardShortcut(KeyCode.F7), "Opens the ability bar editor (drag, mouse wheel and rebinding).");

            // Spell.SlotCount must match the length of AbilityShortcuts. Keys are one-based: slot 0 is
            // stored as Ability1Shortcut, slot 5 as Ability6Shortcut.
            for (int i = 0; i < Spell.SlotCount; i++)
                AbilityShortcuts[i] = cfg.Bind("Input", string.Format("Ability{0}Shortcut", i + 1),
                    DefaultAbilityShortcut(i), string.Format("Full key combination for ability {0}.", i + 1));

            ShowHud = cfg.Bind("Hud", "ShowHud", true, "Show the ability bar and the level readout.");
            HudScale = cfg.Bind("Hud", "HudScale", 1f,
                new ConfigDescription("Scale of the ability bar.", new AcceptableValueRange<float>(0.55f, 1.8f)));
            HudAnchorX = cfg.Bind("Hud", "HudAnchorX", 0.5f,
                new ConfigDescription("Normalised horizontal position of the bar.", new AcceptableValueRange<float>(0.04f, 0.96f)));
            HudAnchorY = cfg.Bind("Hud", "HudAnchorY", 0.82f,
                new ConfigDescription("Normalised vertical position of the bar.", new AcceptableValueRange<float>(0.08f, 0.94f)));

            SpellVolume = cfg.Bind("Audio", "SpellVolume", 0.75f,
                new ConfigDescription("Volume of the Norns sound effects.", new AcceptableValueRange<float>(0f, 1f)));
        }

        public static KeyboardShortcut DefaultAbilityShortcut(int slot)
        {
            // Slot is clamped to 0..5 and added to Alpha1, which relies on Alpha1 to Alpha6 being
            // consecutive KeyCode values. Slot 2 gives Alpha3 with LeftAlt as modifier. Slot 9 is
            // clamped to 5 and gives Alpha6.
            return new KeyboardShortcut((KeyCode)((int)KeyCode.Alpha1 + Mathf.Clamp(slot, 0, 5)), KeyCode.LeftAlt);
        }

        /// <summary>Short caption of a shortcut, for badges and tooltips.</summary>
        public static string ShortcutLabel(int slot)
        {
            // Covers a slot outside the array and a slot that Bind has not filled yet. Both show a
            // dash instead of throwing.
            if (slot < 0 || slot >= AbilityShortcuts.Length || AbilityShortcuts[slot] == null) return "—";
            // Shrinks the shortcut text piece by piece: "LeftAlt" becomes "LAlt", "Alpha1" becomes
            // "1", "Keypad5" becomes "K5", and " + " becomes "+".
            return AbilityShortcuts[slot].Value.ToString()
                .Replace("Left", "L").Replace("Right", "R")
                .Replace("Alpha", "").Replace("Keypad", "K")
                .Replace(" + ", "+");
        }

        /// <summary>
        /// Builds a new one-element attribute array on each call. It marks the entry as admin-only
        /// for the configuration manager and is used only by the Balance entries.
        /// </summary>
        private static ConfigurationManagerAttributes[] Admin()
        {
            return new[] { new ConfigurationManagerAttributes { IsAdminOnly = true } };
        }
    }
}
