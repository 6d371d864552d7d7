/*
 * Builds and tracks the status effects the classes show on a player: a permanent mage eitr
 * passive, a fury-gated berserker regen buff, a timed runic ward, and short timed markers for
 * spells and runes. Each effect is a ScriptableObject template built lazily on first use and
 * cached in a static field or in MarkerTemplates, then handed to the player's SEMan; lookups and
 * removals use the stable hash of the internal name. ClearTemporary strips every timed marker and
 * the regen buff but leaves the mage passive, which EnsureApplied and RefreshForClass manage. Two
 * Harmony patches add the mage eitr reserve whenever max eitr is set, including right after a
 * player loads.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    public static class PassiveEffects
    {
        private const string PassiveSeName = "SE_Norns_MagePassive";
        private static SE_Stats _passiveTemplate;
        private static SE_Stats _wardTemplate;
        private const string WardSeName = "SE_Norns_RunicWard";
        private const string RendingSeName = "SE_Norns_RendingBlow";
        private const string BearskinSeName = "SE_Norns_Bearskin";
        private const string RageSeName = "SE_Norns_RageUnbound";
        private const string WarbandSeName = "SE_Norns_WarbandsOath";
        private const string WrathboundSeName = "SE_Norns_Wrathbound";
        private const string FireRainSeName = "SE_Norns_FallOfRagnarok";
        private const string BlackHoleSeName = "SE_Norns_BlackHole";
        private const string BloodHarvestSeName = "SE_Norns_BloodHarvest";
        private const string SanguineChainsSeName = "SE_Norns_SanguineChains";
        private const string CrimsonBulwarkSeName = "SE_Norns_CrimsonBulwark";
        private const string BloodlustSeName = "SE_Norns_Bloodlust";
        private const string SlaughterSeName = "SE_Norns_Slaughter";
        private const string MountainSeName = "SE_Norns_MountainMarker";
        private const string JotunnFormSeName = "SE_Norns_JotunnForm";
        private const string MusterSeName = "SE_Norns_Muster";
        private const string ArmySeName = "SE_Norns_ArmyOfTheDead";
        /// <summary>
        /// Shared cache of marker templates keyed by internal name, filled by both ApplyMarker and
        /// ApplyRuneMarker; an entry keeps the tooltip and duration it was first created with.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> MarkerTemplates = new Dictionary<string, StatusEffect>();
        /// <summary>
        /// Names of rune markers created so far, so ClearTemporary can remove rune effects whose
        /// names are built at run time rather than listed as constants.
        /// </summary>
        private static readonly HashSet<string> RuneMarkerNames = new HashSet<string>();
        private static SE_Stats _wrathboundTemplate;

        /// <summary>
        /// Builds the mage passive once and returns the same instance afterwards; its name and
        /// tooltip are localized at creation, so they keep the language active at that moment.
        /// </summary>
        private static SE_Stats PassiveTemplate()
        {
            if (_passiveTemplate != null)
            {
                return _passiveTemplate;
            }

            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = PassiveSeName;
            status.m_nameHash = PassiveSeName.GetStableHashCode();
            status.m_name = Loc.Token("passive_seidr_blood_name");
            // A zero ttl gives the effect no countdown, so it stays until RefreshForClass removes
            // it.
            status.m_ttl = 0f;
            status.m_icon = SpellIcons.StatusNamed("seidr_blood");
            // The 25 shown in the tooltip is a literal and is not read from
            // MageClass.EitrRegenMultiplier below, so the text and the multiplier must be kept in
            // step by hand.
            status.m_tooltip = Loc.Formatted("passive_seidr_blood_tooltip", 25f);
            status.m_eitrRegenMultiplier = MageClass.EitrRegenMultiplier;
            _passiveTemplate = status;
            return status;
        }

        /// <summary>
        /// Same lazy pattern as PassiveTemplate: a permanent effect that heals
        /// BerserkerClass.WrathboundRegenPerTick each one-second tick and scales health and stamina
        /// regen until RefreshWrathbound removes it.
        /// </summary>
        private static SE_Stats WrathboundTemplate()
        {
            if (_wrathboundTemplate != null)
            {
                return _wrathboundTemplate;
            }

            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = WrathboundSeName;
            status.m_nameHash = WrathboundSeName.GetStableHashCode();
            status.m_name = Loc.Token("passive_wrathbound_name");
            status.m_ttl = 0f;
            status.m_icon = SpellIcons.StatusNamed("wrathbound");
            status.m_tooltip = Loc.Token("status_wrathbound_tooltip");
            status.m_tickInterval = 1f;
            status.m_healthPerTick = BerserkerClass.WrathboundRegenPerTick;
            status.m_healthRegenMultiplier = 1.6f;
            status.m_staminaRegenMultiplier = 1.4f;
            _wrathboundTemplate = status;
            return status;
        }

        /// <summary>
        /// Adds or removes the berserker regen buff based on current fury; it must be called
        /// repeatedly as fury changes for the effect to follow it.
        /// </summary>
        public static void RefreshWrathbound(Player player)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }

            int hash = WrathboundSeName.GetStableHashCode();
            bool active = player.m_seman.HaveStatusEffect(hash);
            // isteresi: s'attiva a 50 di furia, si spegne sotto 40
            float threshold = active ? BerserkerClass.RegenFuryThreshold - BerserkerClass.RegenFuryHysteresis : BerserkerClass.RegenFuryThreshold;
            // Class, death and fury are checked together, so switching class or dying also drops
            // an active buff through the else branch.
            if (ClassSystem.GetClass(player) == PlayerClass.Berserker && !player.IsDead() && BerserkerFury.Value >= threshold)
            {
                if (!active)
                {
                    player.m_seman.AddStatusEffect(WrathboundTemplate(), true);
                }
            }
            else if (active)
            {
                player.m_seman.RemoveStatusEffect(hash, true);
            }
        }

        /// <summary>
        /// Built once; its ttl is MageClass.WardDuration, so unlike the passive it expires on its
        /// own, and ApplyWard restarts that timer.
        /// </summary>
        private static SE_Stats WardTemplate()
        {
            if (_wardTemplate != null)
            {
                return _wardTemplate;
            }

            SE_Stats ward = ScriptableObject.CreateInstance<SE_Stats>();
            ward.name = WardSeName;
            ward.m_nameHash = WardSeName.GetStableHashCode();
            ward.m_name = Loc.Token("status_runic_ward_name");
            ward.m_ttl = MageClass.WardDuration;
            ward.m_icon = SpellIcons.StatusFor(MageClass.Spells[3]);
            // The 50 and 20 in the tooltip are literals, separate from WardArmor and the 3x eitr
            // regen set below.
            ward.m_tooltip = Loc.Formatted("status_runic_ward_tooltip", 50f, 20f);
            ward.m_addArmor = MageClass.WardArmor;
            ward.m_eitrRegenMultiplier = 3f;
            _wardTemplate = ward;
            return ward;
        }

        /// <summary>
        /// Tops up the mage passive and does nothing for a missing player, a non-mage, or a player
        /// who already has it, so Plugin.Update can call it every second.
        /// </summary>
        public static void EnsureApplied(Player player)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }

            if (ClassSystem.GetClass(player) != PlayerClass.Mage)
            {
                return;
            }

            int hash = PassiveSeName.GetStableHashCode();
            if (player.m_seman.HaveStatusEffect(hash))
            {
                return;
            }

            player.m_seman.AddStatusEffect(PassiveTemplate());
        }

        /// <summary>
        /// Called when the class may have changed: non-mages lose the passive and the ward, and
        /// mages get the passive back. Max eitr is then recomputed in both cases.
        /// </summary>
        public static void RefreshForClass(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (player.m_seman != null)
            {
                int passiveHash = PassiveSeName.GetStableHashCode();
                int wardHash = WardSeName.GetStableHashCode();
                if (ClassSystem.GetClass(player) != PlayerClass.Mage)
                {
                    player.m_seman.RemoveStatusEffect(passiveHash);
                    player.m_seman.RemoveStatusEffect(wardHash, false);
                }
                else
                {
                    EnsureApplied(player);
                }
            }

            // ricalcolo del massimo eitr
            player.GetTotalFoodValue(out _, out _, out float maxEitr);
            // SetMaxEitr passes through MageEitrPatch, so recomputing from food totals here adds
            // the mage reserve for a new mage or drops it for a former one; this runs even when
            // m_seman is null.
            player.SetMaxEitr(maxEitr, false);
        }

        /// <summary>
        /// Applies the runic ward or refreshes it; the true flag restarts its countdown if it is
        /// already active, and HasWard reports its presence.
        /// </summary>
        public static void ApplyWard(Player player)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }

            player.m_seman.AddStatusEffect(WardTemplate(), true);
        }

        /// <summary>
        /// The apply helpers below only choose an internal name, the spell whose name and icon the
        /// marker borrows, a duration and a tooltip, then pass them to ApplyMarker.
        /// </summary>
        public static void ApplyRending(Player player)
        {
            ApplyMarker(player, RendingSeName, BerserkerClass.Spells[0], BerserkerClass.RendingWindow, Loc.Token("marker_rending_blow"));
        }

        public static void RemoveRending(Player player)
        {
            RemoveMarker(player, RendingSeName);
        }

        public static void ApplyBearskin(Player player)
        {
            // The reduction is scaled by 100 for display, so a value of 0.3 appears as 30 in the
            // tooltip.
            ApplyMarker(player, BearskinSeName, BerserkerClass.Spells[3], BerserkerClass.BearskinDuration, Loc.Formatted("marker_bearskin", BerserkerClass.BearskinDamageReduction * 100f));
        }

        public static void ApplyRageUnbound(Player player)
        {
            ApplyMarker(player, RageSeName, BerserkerClass.Spells[4], BerserkerClass.RageDuration, Loc.Token("marker_rage_unbound"));
        }

        // «Warlord» Berserker specialization marker.
        // Re-applying while it's still active refreshes the duration (AddStatusEffect).
        public static void ApplyWarband(Player player)
        {
            ApplyMarker(
                player,
                WarbandSeName,
                BerserkerSpecializations.SpellFor(BerserkerSpecialization.Warlord),
                BerserkerSpecializations.WarbandDuration,
                Loc.Formatted("marker_warbands_oath", BerserkerSpecializations.WarbandSpiritCount));
        }

        public static void ApplyFireRain(Player player)
        {
            ApplyMarker(player, FireRainSeName, MageClass.Spells[4], MageClass.FireRainDuration, Loc.Token("marker_fall_of_ragnarok"));
        }

        public static void ApplyBlackHole(Player player)
        {
            ApplyMarker(player, BlackHoleSeName, MageSpecializations.SpellFor(MageSpecialization.Void), MageSpecializations.BlackHoleDuration, Loc.Token("marker_black_hole"));
        }

        // Blood spec implosion marker, lasting 2.9s.
        public static void ApplyBloodHarvest(Player player)
        {
            ApplyMarker(player, BloodHarvestSeName, MageSpecializations.SpellFor(MageSpecialization.Blood), MageSpecializations.BloodRiteDuration, Loc.Token("marker_blood_harvest"));
        }

        public static void ApplySanguineChains(Player player)
        {
            ApplyMarker(player, SanguineChainsSeName, BloodMageClass.SanguineChains, BloodMageClass.ChainDuration, Loc.Token("marker_sanguine_chains"));
        }

        public static void ApplyCrimsonBulwark(Player player)
        {
            ApplyMarker(player, CrimsonBulwarkSeName, BloodMageClass.CrimsonBulwark, BloodMageClass.BulwarkDuration, Loc.Formatted("marker_crimson_bulwark", BloodMageClass.BulwarkHealingBonus * 100f));
        }

        /// <summary>
        /// Lets the bulwark end before its duration runs out; ClearTemporary also removes it.
        /// </summary>
        public static void RemoveCrimsonBulwark(Player player)
        {
            RemoveMarker(player, CrimsonBulwarkSeName);
        }

        public static void ApplyBloodlust(Player player)
        {
            ApplyMarker(player, BloodlustSeName, RavagerClass.Bloodlust, BerserkerSpecializationEffects.BloodlustDuration, Loc.Formatted("marker_bloodlust", BerserkerSpecializationEffects.BloodlustLifeSteal * 100f));
        }

        public static void ApplySlaughter(Player player)
        {
            ApplyMarker(player, SlaughterSeName, RavagerClass.Slaughter, BerserkerSpecializationEffects.SlaughterDuration, Loc.Token("marker_slaughter"));
        }

        public static void ApplyMountainform(Player player)
        {
            ApplyMarker(player, MountainSeName, JotunnClass.Mountainform, JotunnClass.MountainDuration, Loc.Formatted("marker_mountainform", JotunnClass.MountainDamageReduction * 100f));
        }

        public static void ApplyJotunnForm(Player player)
        {
            ApplyMarker(player, JotunnFormSeName, JotunnClass.JotunnForm, JotunnClass.FormDuration, Loc.Token("marker_jotunn_form"));
        }

        public static void ApplyMuster(Player player)
        {
            ApplyMarker(player, MusterSeName, WarlordClass.Muster, WarlordClass.MusterDuration, Loc.Token("marker_muster"));
        }

        public static void ApplyArmyOfTheDead(Player player)
        {
            // The necromancer marker takes its name and icon from the Dark specialization spell
            // but its duration from NecromancerClass.
            ApplyMarker(player, ArmySeName, MageSpecializations.SpellFor(MageSpecialization.Dark), NecromancerClass.ArmyDuration, Loc.Token("marker_army_of_the_dead"));
        }

        /// <summary>
        /// Removes the ward, every timed marker and the regen buff, then every rune marker created
        /// so far, then hands off to BloodMageClass.Clear. The mage passive is not in the list and
        /// survives.
        /// </summary>
        public static void ClearTemporary(Player player)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }

            // A newly added marker constant must also be listed here, or that marker will outlive
            // a clear.
            string[] names =
            {
                WardSeName,
                RendingSeName,
                BearskinSeName,
                RageSeName,
                WarbandSeName,
                FireRainSeName,
                BlackHoleSeName,
                BloodHarvestSeName,
                ArmySeName,
                SanguineChainsSeName,
                CrimsonBulwarkSeName,
                BloodlustSeName,
                SlaughterSeName,
                MountainSeName,
                JotunnFormSeName,
                MusterSeName,
                WrathboundSeName
            };

            foreach (string name in names)
            {
                RemoveMarker(player, name);
            }

            // anche i rune marker vengono rimossi
            foreach (string runeMarker in RuneMarkerNames)
            {
                RemoveMarker(player, runeMarker);
            }

            BloodMageClass.Clear(player);
        }

        /// <summary>
        /// Builds rune markers like ApplyMarker does, but names them from the rune id, titles them
        /// from a rune token and takes the icon from RuneIcons; a null rune makes the call a no-op.
        /// </summary>
        public static void ApplyRuneMarker(Player player, RuneDefinition rune, float duration, string tooltip)
        {
            if (player == null || player.m_seman == null || rune == null)
            {
                return;
            }

            string name = "SE_Norns_Rune_" + rune.Id;
            // The cache key holds only the rune id, so the first call's duration and tooltip stick
            // for that rune; later calls with other values reuse the old template.
            if (!MarkerTemplates.TryGetValue(name, out StatusEffect template) || template == null)
            {
                template = ScriptableObject.CreateInstance<StatusEffect>();
                template.name = name;
                template.m_nameHash = name.GetStableHashCode();
                template.m_name = Loc.Token("rune_" + rune.Id + "_title");
                template.m_tooltip = tooltip;
                template.m_ttl = duration;
                template.m_icon = RuneIcons.SpriteFor(rune);
                MarkerTemplates[name] = template;
                // The name is recorded only when a template is created, because ClearTemporary has
                // no constant for these names.
                RuneMarkerNames.Add(name);
            }

            player.m_seman.AddStatusEffect(template, true);
        }

        // Marker status effects are instantiated once (stable m_nameHash per internal
        // name) and reapplied via AddStatusEffect with a time reset, so re-casting
        // refreshes the duration instead of creating duplicates. The marker's name and
        // icon are the spell's own (SpellIcons.StatusFor), so the buff in the status
        // bar reads like the button that cast it.
        private static void ApplyMarker(Player player, string internalName, Spell spell, float duration, string tooltip)
        {
            if (player == null || player.m_seman == null || spell == null)
            {
                return;
            }

            // A cached entry is reused even if this call passes a different duration or tooltip,
            // so text such as ApplyBearskin's formatted percentage is fixed at its first use.
            if (!MarkerTemplates.TryGetValue(internalName, out StatusEffect template) || template == null)
            {
                template = ScriptableObject.CreateInstance<StatusEffect>();
                template.name = internalName;
                template.m_nameHash = internalName.GetStableHashCode();
                template.m_name = Loc.Token("spell_" + spell.Id + "_name");
                template.m_tooltip = tooltip;
                template.m_ttl = duration;
                template.m_icon = SpellIcons.StatusFor(spell);
                MarkerTemplates[internalName] = template;
            }

            player.m_seman.AddStatusEffect(template, true);
        }

        /// <summary>
        /// Every removal goes through the stable hash of the internal name, which matches the
        /// m_nameHash the templates were given.
        /// </summary>
        private static void RemoveMarker(Player player, string internalName)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }

            player.m_seman.RemoveStatusEffect(internalName.GetStableHashCode());
        }

        public static bool HasWard(Player player)
        {
            return player != null && player.m_seman != null
                && player.m_seman.HaveStatusEffect(WardSeName.GetStableHashCode());
        }
    }

    // Mage: adds the class eitr reserve for the current level to the max eitr.
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetMaxEitr))]
    public static class MageEitrPatch
    {
        /// <summary>
        /// As a prefix with a ref parameter, it raises eitr before the original setter stores it.
        /// This happens on every SetMaxEitr call for a mage, including the calls from
        /// RefreshForClass and the load postfix.
        /// </summary>
        private static void Prefix(Player __instance, ref float eitr)
        {
            if (__instance == null)
            {
                return;
            }

            if (ClassSystem.GetClass(__instance) != PlayerClass.Mage)
            {
                return;
            }

            // The reserve is looked up from the current class level on each call, so a level-up
            // takes effect on the next SetMaxEitr.
            eitr += MageClass.EitrReserve(ClassSystem.GetLevel(__instance));
        }
    }

    // SetMaxEitr dopo il Load del giocatore.
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class MageEitrLoadPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (ClassSystem.GetClass(__instance) != PlayerClass.Mage)
            {
                return;
            }

            // Recomputing from food totals right after load makes the prefix add the reserve for
            // the loaded class and level.
            __instance.GetTotalFoodValue(out _, out _, out float maxEitr);
            __instance.SetMaxEitr(maxEitr, false);
        }
    }
}
