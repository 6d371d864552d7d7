/*
 * Tracks timed Berserker specialization states (bloodlust, slaughter, mountainform, Jotunn form)
 * for one bound player in static fields, turns them into damage, stagger and push multipliers,
 * registers the matching status effects, and defines the three level-50 specialization spells.
 * Every Begin call and Update first runs EnsureState, which clears all timers when a different
 * player reference arrives. The Is* queries compare Time.time against those expiry times. The
 * spell casts aim and face the player, then hand the timing-dependent work to coroutines started
 * on Plugin.Instance, which recheck the caster at each step before moving it or dealing damage.
 */
using System.Collections;
using BepInEx;
using UnityEngine;

namespace Norns;

/// <summary>
/// Holds state for a single player at a time; any Is* query for a player other than the bound one
/// returns false.
/// </summary>
public static class BerserkerSpecializationEffects
{
    public const string RendName = "SE_Norns_Rend";
    public const string MaimName = "SE_Norns_Maim";
    public const string MountainSlowName = "SE_Norns_Mountainform";
    /// <summary>
    /// Turned into a 1.30 damage multiplier by RendMultiplier when the target carries Rend.
    /// </summary>
    public const float RendVulnerability = 0.30f;
    public const float MaimSlow = 0.40f;
    public const float BloodlustDuration = 12f;
    public const float BloodlustLifeSteal = 0.25f;
    public const float SlaughterDuration = 12f;
    public const float SlaughterSpreadRadius = 6f;
    public const string GraspName = "SE_Norns_TitansGrasp";
    public const float GraspSlow = 0.35f;
    public const float BedrockDamageReduction = 0.12f;
    /// <summary>
    /// Gives a 0.60 incoming stagger multiplier outside mountainform.
    /// </summary>
    public const float BedrockStaggerResistance = 0.40f;
    public const float BedrockPushResistance = 0.40f;
    public const string RallyName = "SE_Norns_RallyStandard";
    public const string WardingName = "SE_Norns_WardingStandard";
    public const string WarbandStandsName = "SE_Norns_WarbandStands";
    public const string SunderedName = "SE_Norns_Sundered";
    /// <summary>
    /// Stored as a multiplier rather than a fraction; the Rally tooltip shows (1.15 - 1) * 100 =
    /// 15.
    /// </summary>
    public const float RallyDamageBonus = 1.15f;
    public const float WardingArmor = 30f;
    public const float WarbandStandsArmor = 18f;
    public const float WarbandStandsRegenPerTick = 3f;
    public const float SunderedSlow = 0.30f;
    public const float CommandDamageBonus = 0.12f;
    public const float CommandDamageReduction = 0.12f;
    public const string WarlordAuraName = "SE_Norns_WarlordAura";
    public const float WarlordAuraRadius = 15f;
    /// <summary>
    /// The maximum bonus is split evenly across the tiers: tier 1 gives 0.025 and tier 4 gives the
    /// full 0.10.
    /// </summary>
    public const float WarlordAuraMaxBonus = 0.10f;
    public const int WarlordAuraTiers = 4;

    /// <summary>
    /// The timers below belong only to this player; EnsureState rebinds and clears them when
    /// another player is passed in.
    /// </summary>
    private static Player _statePlayer;
    /// <summary>
    /// Expiry timestamps in Time.time seconds; 0 means inactive.
    /// </summary>
    private static float _bloodlustUntil;
    private static float _slaughterUntil;
    private static float _mountainUntil;
    private static float _jotunnFormUntil;

    /// <summary>
    /// Binds and zeroes the timers without comparing references, and unlike EnsureState it leaves
    /// Ravager wounds in place.
    /// </summary>
    public static void ResetState(Player player)
    {
        _statePlayer = player;
        _bloodlustUntil = 0f;
        _slaughterUntil = 0f;
        _mountainUntil = 0f;
        _jotunnFormUntil = 0f;
    }

    public static void Update(Player player)
    {
        // Runs before the null check, so a null player that differs from the bound one still
        // clears state and binds null.
        EnsureState(player);
        if (player == null) return;
        // Death zeroes the timers but keeps the binding, so ApplyMountainSlow below sees
        // mountainform as over and strips its slow in the same call.
        if (player.IsDead())
        {
            _bloodlustUntil = 0f;
            _slaughterUntil = 0f;
            _mountainUntil = 0f;
            _jotunnFormUntil = 0f;
        }
        RavagerClass.UpdateWounds(player);
        ApplyMountainSlow(player);
        WarlordClass.UpdateLocalStandards(player);
        WarlordClass.UpdateLocalAura(player);
        WarlordClass.UpdateAura(player);
    }

    /// <summary>
    /// Does nothing for the already bound player; a new reference clears every timer and the
    /// Ravager wounds.
    /// </summary>
    private static void EnsureState(Player player)
    {
        if (ReferenceEquals(player, _statePlayer)) return;
        _statePlayer = player;
        _bloodlustUntil = 0f;
        _slaughterUntil = 0f;
        _mountainUntil = 0f;
        RavagerClass.ClearWounds();
        _jotunnFormUntil = 0f;
    }

    /// <summary>
    /// Requires all three: Berserker class, the maximum level, and the matching specialization.
    /// </summary>
    public static bool IsSpecialized(Player player, BerserkerSpecialization thread) =>
        player != null &&
        ClassSystem.GetClass(player) == PlayerClass.Berserker &&
        ClassSystem.GetLevel(player) >= ClassSystem.MaxLevel &&
        ClassSystem.GetBerserkerSpecialization(player) == thread;

    /// <summary>
    /// Strict less-than: after BeginBloodlust at t=100 the state holds while Time.time &lt; 112 and
    /// is off at exactly 112.
    /// </summary>
    public static bool IsBloodlust(Player player) => player != null && ReferenceEquals(player, _statePlayer) && Time.time < _bloodlustUntil;
    public static bool IsSlaughter(Player player) => player != null && ReferenceEquals(player, _statePlayer) && Time.time < _slaughterUntil;
    /// <summary>
    /// Restarts the full duration from now instead of extending a running one.
    /// </summary>
    public static void BeginBloodlust(Player player)
    {
        EnsureState(player);
        _bloodlustUntil = Time.time + BloodlustDuration;
    }

    public static void BeginSlaughter(Player player)
    {
        EnsureState(player);
        _slaughterUntil = Time.time + SlaughterDuration;
    }

    public static bool IsMountainform(Player player) =>
        player != null && ReferenceEquals(player, _statePlayer) && Time.time < _mountainUntil;

    public static bool IsJotunnForm(Player player) =>
        player != null && ReferenceEquals(player, _statePlayer) && Time.time < _jotunnFormUntil;

    public static void BeginMountainform(Player player)
    {
        EnsureState(player);
        _mountainUntil = Time.time + JotunnClass.MountainDuration;
    }

    public static void BeginJotunnForm(Player player)
    {
        EnsureState(player);
        _jotunnFormUntil = Time.time + JotunnClass.FormDuration;
    }

    /// <summary>
    /// Keeps the mountainform slow status in step with the timer, adding it while the timer runs
    /// and removing it once the timer lapses.
    /// </summary>
    private static void ApplyMountainSlow(Player player)
    {
        if (player.m_seman == null) return;
        int hash = MountainSlowName.GetStableHashCode();
        if (IsMountainform(player))
        {
            // The presence check stops the status from being re-added on every call.
            if (!player.m_seman.HaveStatusEffect(hash)) player.m_seman.AddStatusEffect(hash, true);
        }
        else if (player.m_seman.HaveStatusEffect(hash))
        {
            player.m_seman.RemoveStatusEffect(hash, true);
        }
    }

    /// <summary>
    /// Scales only the health lost since previousHealth. Example: previous 100, new 60, Jotunn in
    /// mountainform gives 0.88 * 0.5 = 0.44, so 40 becomes 17.6 and health ends at 82.4. A Warlord
    /// under command keeps 0.88 of the loss.
    /// </summary>
    public static void ReduceIncomingDamage(Player player, float previousHealth, ref float health)
    {
        if (health >= previousHealth) return;
        float multiplier = 1f;
        // The two branches exclude each other, because IsUnderCommand also requires the Warlord
        // specialization.
        if (IsSpecialized(player, BerserkerSpecialization.Jotunn))
        {
            multiplier *= 0.88f;
            if (IsMountainform(player)) multiplier *= 0.5f;
        }
        else if (IsUnderCommand(player))
        {
            multiplier *= 1f - CommandDamageReduction;
        }
        // With no reduction, health is left exactly as the caller passed it.
        if (multiplier >= 1f) return;
        float incoming = previousHealth - health;
        health = previousHealth - (incoming * multiplier);
    }

    /// <summary>
    /// Mountainform makes the Jotunn immune to stagger (0); otherwise it takes 0.60. Jotunn form
    /// does not change stagger.
    /// </summary>
    public static float IncomingStaggerMultiplier(Player player)
    {
        if (!IsSpecialized(player, BerserkerSpecialization.Jotunn)) return 1f;
        return IsMountainform(player) ? 0f : 1f - BedrockStaggerResistance;
    }

    public static float IncomingPushMultiplier(Player player)
    {
        if (!IsSpecialized(player, BerserkerSpecialization.Jotunn)) return 1f;
        // Either form removes pushback entirely; otherwise 0.60 applies.
        return IsMountainform(player) || IsJotunnForm(player) ? 0f : 1f - BedrockPushResistance;
    }

    public static float OutgoingStaggerMultiplier(Player player)
    {
        return IsJotunnForm(player) ? JotunnClass.FormStaggerMultiplier : 1f;
    }

    /// <summary>
    /// Ceiling then clamp: 0 gives tier 0, 0.01 and 0.25 give 1, 0.26 gives 2, and 1.0 or more
    /// gives 4. Negative input clamps to 0.
    /// </summary>
    public static int WarlordAuraTierFor(float furyNormalized) =>
        Mathf.Clamp(Mathf.CeilToInt(furyNormalized * WarlordAuraTiers), 0, WarlordAuraTiers);

    /// <summary>
    /// Tier 0 yields null, meaning no aura; tier 3 yields the name with suffix 3, matching the
    /// names registered in RegisterStatusEffects.
    /// </summary>
    public static string WarlordAuraStatus(int tier) =>
        tier <= 0 ? null : WarlordAuraName + tier;

    /// <summary>
    /// Unknown kinds map to null.
    /// </summary>
    public static string StandardStatusFor(WarlordClass.StandardKind kind) => kind switch
    {
        WarlordClass.StandardKind.Rally => RallyName,
        WarlordClass.StandardKind.Warding => WardingName,
        WarlordClass.StandardKind.WarbandStands => WarbandStandsName,
        _ => null
    };

    /// <summary>
    /// True when a Warlord-specialized player carries any of the three standard statuses.
    /// </summary>
    public static bool IsUnderCommand(Player player)
    {
        if (!IsSpecialized(player, BerserkerSpecialization.Warlord)) return false;
        if (player.m_seman == null) return false;
        return player.m_seman.HaveStatusEffect(RallyName.GetStableHashCode()) ||
               player.m_seman.HaveStatusEffect(WardingName.GetStableHashCode()) ||
               player.m_seman.HaveStatusEffect(WarbandStandsName.GetStableHashCode());
    }
    /// <summary>
    /// Gives 1.12 under command, otherwise 1.
    /// </summary>
    public static float CommandMultiplier(Player caster) => 1f + CommandDamageBonus * (IsUnderCommand(caster) ? 1f : 0f);

    /// <summary>
    /// Returns 1 while RavagerClass.IsResolvingWound is set, so damage dealt during that resolution
    /// is not scaled by Rend.
    /// </summary>
    public static float RendMultiplier(Player caster, Character target)
    {
        if (caster == null || target == null || target.m_seman == null) return 1f;
        if (RavagerClass.IsResolvingWound) return 1f;
        if (!IsSpecialized(caster, BerserkerSpecialization.Ravager)) return 1f;
        return target.m_seman.HaveStatusEffect(RendName.GetStableHashCode()) ? 1f + RendVulnerability : 1f;
    }

    /// <summary>
    /// Builds 12 effects: Rend, Maim, Grasp, Mountainform, three standards, four aura tiers and
    /// Sundered. Each one's name and m_nameHash come from the same constant, so the
    /// GetStableHashCode lookups in this class find them. A null callback registers nothing.
    /// </summary>
    public static void RegisterStatusEffects(System.Action<StatusEffect> register)
    {
        if (register == null) return;

        // Uses the custom subclass so a skill level passed to SetLevel can set the duration.
        var rend = ScriptableObject.CreateInstance<RendStatusEffect>();
        rend.name = RendName;
        rend.m_nameHash = RendName.GetStableHashCode();
        rend.m_name = Loc.Token("status_rend_name");
        rend.m_tooltip = Loc.Token("status_rend_tooltip");
        // A default that RendStatusEffect.SetLevel overrides when given a positive skill level.
        rend.m_ttl = 10f;
        register(rend);

        var maim = ScriptableObject.CreateInstance<SE_Stats>();
        maim.name = MaimName;
        maim.m_nameHash = MaimName.GetStableHashCode();
        maim.m_name = Loc.Token("status_maimed_name");
        maim.m_tooltip = Loc.Token("status_maimed_tooltip");
        maim.m_ttl = RavagerClass.MaimDuration;
        // Negated so the constant slows the target by 40%.
        maim.m_speedModifier = -MaimSlow;
        register(maim);

        var grasp = ScriptableObject.CreateInstance<SE_Stats>();
        grasp.name = GraspName;
        grasp.m_nameHash = GraspName.GetStableHashCode();
        grasp.m_name = Loc.Token("status_titans_grasp_name");
        grasp.m_tooltip = Loc.Token("status_titans_grasp_tooltip");
        grasp.m_ttl = JotunnClass.GraspSlowDuration;
        grasp.m_speedModifier = -GraspSlow;
        register(grasp);

        var mountain = ScriptableObject.CreateInstance<SE_Stats>();
        mountain.name = MountainSlowName;
        mountain.m_nameHash = MountainSlowName.GetStableHashCode();
        mountain.m_name = Loc.Token("status_mountainform_name");
        mountain.m_tooltip = Loc.Token("status_mountainform_tooltip");
        mountain.m_ttl = 0f;
        mountain.m_icon = SpellIcons.StatusFor(JotunnClass.Mountainform);
        mountain.m_speedModifier = -JotunnClass.MountainSlow;
        register(mountain);

        var rallyStatus = ScriptableObject.CreateInstance<SE_Stats>();
        rallyStatus.name = RallyName;
        rallyStatus.m_nameHash = RallyName.GetStableHashCode();
        rallyStatus.m_name = Loc.Token("status_rally_standard_name");
        rallyStatus.m_tooltip = Loc.Formatted("status_rally_standard_tooltip", (RallyDamageBonus - 1f) * 100f);
        rallyStatus.m_ttl = 0f;
        rallyStatus.m_icon = SpellIcons.StatusFor(WarlordClass.RallyStandard);
        rallyStatus.m_modifyAttackSkill = (Skills.SkillType)999;
        rallyStatus.m_damageModifier = RallyDamageBonus;
        register(rallyStatus);

        var wardingStatus = ScriptableObject.CreateInstance<SE_Stats>();
        wardingStatus.name = WardingName;
        wardingStatus.m_nameHash = WardingName.GetStableHashCode();
        wardingStatus.m_name = Loc.Token("status_warding_standard_name");
        wardingStatus.m_tooltip = Loc.Formatted("status_warding_standard_tooltip", WardingArmor);
        wardingStatus.m_ttl = 0f;
        wardingStatus.m_icon = SpellIcons.StatusFor(WarlordClass.WardingStandard);
        wardingStatus.m_addArmor = WardingArmor;
        register(wardingStatus);

        var standsStatus = ScriptableObject.CreateInstance<SE_Stats>();
        standsStatus.name = WarbandStandsName;
        standsStatus.m_nameHash = WarbandStandsName.GetStableHashCode();
        standsStatus.m_name = Loc.Token("status_warband_stands_name");
        standsStatus.m_tooltip = Loc.Formatted("status_warband_stands_tooltip", WarbandStandsArmor);
        standsStatus.m_ttl = 0f;
        standsStatus.m_icon = SpellIcons.StatusFor(WarlordClass.TheWarbandStands);
        standsStatus.m_addArmor = WarbandStandsArmor;
        standsStatus.m_tickInterval = 1f;
        standsStatus.m_healthPerTick = WarbandStandsRegenPerTick;
        register(standsStatus);

        // For tier 2, t = 0.5 and the bonus is 0.05, giving a damage modifier of 1.05, a +0.05
        // speed modifier and a tooltip value of 5.
        for (int tier = 1; tier <= WarlordAuraTiers; tier++)
        {
            float t = (float)tier / WarlordAuraTiers;
            string statusName = WarlordAuraName + tier;
            float damageBonus = WarlordAuraMaxBonus * t;
            var aura = ScriptableObject.CreateInstance<SE_Stats>();
            aura.name = statusName;
            aura.m_nameHash = statusName.GetStableHashCode();
            aura.m_name = Loc.Token("status_warlord_aura_name");
            aura.m_tooltip = Loc.Formatted("status_warlord_aura_tooltip", damageBonus * 100f);
            aura.m_ttl = 0f;
            aura.m_icon = SpellIcons.StatusFor(WarlordClass.RallyStandard);
            aura.m_modifyAttackSkill = (Skills.SkillType)999;
            aura.m_damageModifier = 1f + damageBonus;
            // The speed bonus equals the damage bonus for each tier.
            aura.m_speedModifier = damageBonus;
            register(aura);
        }

        var sundered = ScriptableObject.CreateInstance<SE_Stats>();
        sundered.name = SunderedName;
        sundered.m_nameHash = SunderedName.GetStableHashCode();
        sundered.m_name = Loc.Token("status_sundered_name");
        sundered.m_tooltip = Loc.Token("status_sundered_tooltip");
        sundered.m_ttl = 2.2f;
        sundered.m_speedModifier = -SunderedSlow;
        register(sundered);
    }
}

/// <summary>
/// Uses skillLevel as the duration in seconds whenever it is above 0.01; for example, 6 gives a
/// 6-second Rend. Otherwise the registered 10-second default remains.
/// </summary>
public sealed class RendStatusEffect : StatusEffect
{
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        if (skillLevel > 0.01f) m_ttl = skillLevel;
    }
}

/// <summary>The three advanced berserker specialization paths.</summary>
public static class BerserkerSpecializations
{
    /// <summary>
    /// Ranges and radii are in metres; damage values are base amounts that Progression.Dmg scales
    /// by level.
    /// </summary>
    public const float ExecutionRange = 7f, ExecutionDamage = 70f, ExecutionLowHealthMultiplier = 2.2f,
        ExecutionThreshold = 0.50f, EarthshatterRadius = 10f, EarthshatterDamage = 75f,
        EarthshatterRange = 16f, EarthshatterMinRange = 6f, EarthshatterApexHeight = 15f,
        EarthshatterDiveVelocity = 28f, WarbandRadius = 15f,
        WarbandDuration = 12f;
    public const int WarbandSpiritCount = 3;
    public const float WarbandSpiritDamage = 6f;

    /// <summary>
    /// All lists only the real paths, while Choices puts None first so "no specialization" can be
    /// selected.
    /// </summary>
    public static readonly BerserkerSpecialization[] All = new BerserkerSpecialization[]
    {
        BerserkerSpecialization.Ravager,
        BerserkerSpecialization.Jotunn,
        BerserkerSpecialization.Warlord
    };

    public static readonly BerserkerSpecialization[] Choices = new BerserkerSpecialization[]
    {
        BerserkerSpecialization.None,
        BerserkerSpecialization.Ravager,
        BerserkerSpecialization.Jotunn,
        BerserkerSpecialization.Warlord
    };

    /// <summary>
    /// Each specialization spell unlocks at level 50 and spends Fury; Describe shows the damage
    /// scaled for the given level.
    /// </summary>
    private static readonly Spell RavagerSpell = new Spell
    {
        Id = "executioners_wake", UnlockLevel = 50, Cooldown = 60f,
        Resource = AbilityResource.Fury, ResourceCost = 70f, CastTime = 0f, BaseDamage = ExecutionDamage,
        CastTrigger = null,
        Describe = l => Loc.F("spell_executioners_wake_desc", Progression.Dmg(ExecutionDamage, l), 50f, ExecutionLowHealthMultiplier),
        Cast = CastExecutionersWake
    };
    private static readonly Spell JotunnSpell = new Spell
    {
        Id = "earthshatter", UnlockLevel = 50, Cooldown = 70f,
        Resource = AbilityResource.Fury, ResourceCost = 80f, CastTime = 0f, BaseDamage = EarthshatterDamage,
        CastTrigger = null,
        Describe = l => Loc.F("spell_earthshatter_desc", EarthshatterRange, Progression.Dmg(EarthshatterDamage, l), EarthshatterRadius),
        Cast = CastEarthshatter
    };
    private static readonly Spell WarlordSpell = new Spell
    {
        Id = "warbands_oath", UnlockLevel = 50, Cooldown = 120f,
        Resource = AbilityResource.Fury, ResourceCost = 60f, CastTime = 0f, BaseDamage = WarbandSpiritDamage,
        CastEmote = "roar", CastTrigger = "gpower",
        Describe = l => Loc.F("spell_warbands_oath_desc", WarbandSpiritCount, WarbandDuration),
        Cast = CastWarbandsOath
    };

    /// <summary>
    /// Dismisses this player's warband spirits and resets WarlordClass; the timers in
    /// BerserkerSpecializationEffects are not touched here.
    /// </summary>
    public static void ResetState(Player player)
    {
        WarbandSpirit.DismissOwned(player);
        WarlordClass.ResetState(player);
    }

    public static Spell SpellFor(BerserkerSpecialization specialization) => specialization switch
    {
        BerserkerSpecialization.Ravager => RavagerSpell,
        BerserkerSpecialization.Jotunn => JotunnSpell,
        BerserkerSpecialization.Warlord => WarlordSpell,
        _ => null
    };

    /// <summary>
    /// Below the maximum level, or with a null core, the base spell is kept. At the maximum level,
    /// the chosen path's spell at the same index replaces it. None or an out-of-range index also
    /// keeps core.
    /// </summary>
    public static Spell CoreSpellFor(Player player, int index, Spell core)
    {
        if (core == null || player == null || ClassSystem.GetLevel(player) < ClassSystem.MaxLevel)
            return core;
        return ClassSystem.GetBerserkerSpecialization(player) switch
        {
            BerserkerSpecialization.Ravager when index >= 0 && index < RavagerClass.Spells.Length =>
                RavagerClass.Spells[index],
            BerserkerSpecialization.Jotunn when index >= 0 && index < JotunnClass.Spells.Length =>
                JotunnClass.Spells[index],
            BerserkerSpecialization.Warlord when index >= 0 && index < WarlordClass.Spells.Length =>
                WarlordClass.Spells[index],
            _ => core
        };
    }

    public static string NameOf(BerserkerSpecialization specialization) =>
        Loc.T("spec_berserker_" + KeyOf(specialization) + "_name");

    /// <summary>
    /// None and any unknown value map to "none", so their localization keys use that fragment.
    /// </summary>
    private static string KeyOf(BerserkerSpecialization specialization) => specialization switch
    {
        BerserkerSpecialization.Ravager => "ravager",
        BerserkerSpecialization.Jotunn => "jotunn",
        BerserkerSpecialization.Warlord => "warlord",
        _ => "none"
    };

    public static string DescriptionOf(BerserkerSpecialization specialization) =>
        Loc.T("spec_berserker_" + KeyOf(specialization) + "_desc");

    /// <summary>
    /// Without a specialization, the base Berserker accent is used.
    /// </summary>
    public static Color AccentOf(BerserkerSpecialization specialization) => specialization switch
    {
        BerserkerSpecialization.Ravager => new Color(0.96f, 0.18f, 0.12f),
        BerserkerSpecialization.Jotunn => new Color(0.66f, 0.63f, 0.58f),
        BerserkerSpecialization.Warlord => new Color(0.94f, 0.68f, 0.24f),
        _ => ClassArt.AccentOf(PlayerClass.Berserker)
    };

    public static string ShortNameOf(BerserkerSpecialization specialization) =>
        Loc.T("spec_berserker_" + KeyOf(specialization) + "_short");

    /// <summary>
    /// Aim is flattened to horizontal and falls back to the body's forward when almost vertical
    /// (horizontal length under 0.1). The cast faces, swings and plays effects at once, but damage
    /// waits for the coroutine.
    /// </summary>
    private static void CastExecutionersWake(Player player, int level)
    {
        Vector3 start = player.transform.position;
        Vector3 forward = Effects.AimDirection(player);
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = player.transform.forward;
        forward.Normalize();
        Vector3 end = start + forward * ExecutionRange;
        player.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        BerserkerClass.TriggerWeaponSwing(player);
        SpellFx.PlayShared(FxKind.ExecutionersWake, start, end);
        Plugin.Instance.StartCoroutine(ExecutionersWakeDamage(player, level, forward));
    }

    /// <summary>
    /// After 0.2 s the caster is checked again, then the cone is centred on the current position
    /// but keeps the forward vector captured at cast time.
    /// </summary>
    private static IEnumerator ExecutionersWakeDamage(Player player, int level, Vector3 forward)
    {
        yield return new WaitForSeconds(0.20f);
        if (player == null || player.IsDead() || ClassSystem.GetClass(player) != PlayerClass.Berserker) yield break;
        Vector3 start = player.transform.position;
        float damage = Progression.Dmg(ExecutionDamage, level);
        foreach (Character enemy in Effects.EnemiesInRange(start, ExecutionRange, player))
        {
            Vector3 toEnemy = enemy.transform.position - start; toEnemy.y = 0f;
            // A dot product under 0.57 is skipped, leaving a cone about 55 degrees either side of
            // forward; enemies within 0.1 m horizontally are always hit.
            if (toEnemy.sqrMagnitude > 0.01f && Vector3.Dot(forward, toEnemy.normalized) < 0.57f) continue;
            float maxHealth = enemy.GetMaxHealth();
            // The zero max-health guard avoids dividing by zero. If Progression.Dmg returns 70, an
            // enemy at 40% health takes 70 * 2.2 = 154.
            bool low = maxHealth > 0f && enemy.GetHealth() / maxHealth <= ExecutionThreshold;
            float strike = low ? damage * ExecutionLowHealthMultiplier : damage;
            Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_slash = strike }, null, 30f, 1f, 0f);
        }
    }

    /// <summary>
    /// Faces the computed landing point, then leaves the whole leap to the coroutine.
    /// </summary>
    private static void CastEarthshatter(Player player, int level)
    {
        Vector3 target = EarthshatterTarget(player);
        Vector3 toTarget = target - player.transform.position; toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 0.01f) toTarget = player.transform.forward;
        toTarget.Normalize();
        player.transform.rotation = Quaternion.LookRotation(toTarget, Vector3.up);
        Plugin.Instance.StartCoroutine(EarthshatterLeap(player, level, target));
    }

    /// <summary>
    /// After normalization horizontalAim is 1 for any non-zero direction, so the distance is
    /// Lerp(6, 16, 1 - downwardBias). Level or upward aim reaches 16 m, aim.y = -0.5 gives 11 m,
    /// and straight down gives 6 m, snapped to the surface.
    /// </summary>
    private static Vector3 EarthshatterTarget(Player player)
    {
        Vector3 start = player.transform.position;
        Vector3 aim = Effects.AimDirection(player);
        Vector3 direction = aim; direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f) direction = player.transform.forward;
        direction.Normalize();

        // Horizon aim reaches the full range; looking downward pulls the impact
        // back toward the player.
        float downwardBias = Mathf.Clamp01(-aim.y);
        float horizontalAim = direction.magnitude;
        float forwardDistance = Mathf.Lerp(EarthshatterMinRange, EarthshatterRange,
            Mathf.Clamp01(horizontalAim * (1f - downwardBias)));
        forwardDistance = Mathf.Clamp(forwardDistance, EarthshatterMinRange, EarthshatterRange);
        return Effects.SurfacePoint(start + direction * forwardDistance);
    }

    /// <summary>
    /// Rises for 0.9 s to the apex, holds 0.1 s, dives with acceleration, then hits everything near
    /// the impact. Each fixed step rechecks the caster, and an abort leaves the player where they
    /// are and deals no damage.
    /// </summary>
    private static IEnumerator EarthshatterLeap(Player player, int level, Vector3 targetSurface)
    {
        if (player == null || player.IsDead() || ClassSystem.GetClass(player) != PlayerClass.Berserker ||
            player.m_body == null) yield break;

        if (player.m_zanim != null) player.m_zanim.SetTrigger("jump");

        Vector3 start = player.m_body.position;
        // The body's offset above the ground, clamped to 0.05 to 0.8, is reapplied at the target
        // so the landing keeps the same clearance.
        float bodyHeight = Mathf.Clamp(start.y - Effects.SurfacePoint(start).y, 0.05f, 0.8f);
        Vector3 target = targetSurface + Vector3.up * bodyHeight;
        // The apex sits 44% of the way along the path and 15 m above the higher of the two ends.
        Vector3 apex = Vector3.Lerp(start, target, 0.44f);
        apex.y = Mathf.Max(start.y, target.y) + EarthshatterApexHeight;

        float elapsed = 0f;
        while (elapsed < 0.9f)
        {
            yield return new WaitForFixedUpdate();
            if (!CanContinueEarthshatter(player)) yield break;
            elapsed += Time.fixedDeltaTime;
            float progress = Mathf.Clamp01(elapsed / 0.9f);
            // Smoothstep (3p² - 2p³) eases the rise in and out.
            float eased = progress * progress * (3f - 2f * progress);
            MoveEarthshatterBody(player, Vector3.Lerp(start, apex, eased));
        }

        float holdUntil = Time.time + 0.1f;
        while (Time.time < holdUntil)
        {
            yield return new WaitForFixedUpdate();
            if (!CanContinueEarthshatter(player)) yield break;
            MoveEarthshatterBody(player, apex);
        }
        SpellFx.PlayShared(FxKind.EarthshatterDive, player.transform.position, targetSurface);
        BerserkerClass.SuppressAnimationAttacks(player, 1.6f);
        BerserkerClass.TriggerWeaponSwing(player);

        Vector3 diveStart = player.m_body.position;
        // Dive time is distance over 28 m/s, clamped to 0.46 to 0.82 s: 20 m gives about 0.71 s,
        // while 10 m would give 0.36 s and is raised to 0.46.
        float diveDuration = Mathf.Clamp(Vector3.Distance(diveStart, target) /
            EarthshatterDiveVelocity, 0.46f, 0.82f);
        elapsed = 0f;
        while (elapsed < diveDuration)
        {
            yield return new WaitForFixedUpdate();
            if (!CanContinueEarthshatter(player)) yield break;
            elapsed += Time.fixedDeltaTime;
            float progress = Mathf.Clamp01(elapsed / diveDuration);
            // Squared progress makes the body accelerate toward the ground.
            float accelerating = progress * progress;
            MoveEarthshatterBody(player, Vector3.Lerp(diveStart, target, accelerating));
        }
        if (!CanContinueEarthshatter(player)) yield break;
        // Snaps to the exact target and waits one physics step before resolving the impact.
        MoveEarthshatterBody(player, target);
        yield return new WaitForFixedUpdate();
        if (!CanContinueEarthshatter(player)) yield break;

        player.m_maxAirAltitude = player.transform.position.y;
        // Remove residual speed before the ground shockwave.
        player.m_body.linearVelocity = Vector3.zero;
        // The impact point is sampled from the surface again, and blunt damage hits every enemy
        // within 10 m.
        Vector3 impact = Effects.SurfacePoint(targetSurface);
        SpellFx.PlayShared(FxKind.Earthshatter, impact, impact);
        float damage = Progression.Dmg(EarthshatterDamage, level);
        foreach (Character enemy in Effects.EnemiesInRange(impact, EarthshatterRadius, player))
            Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = damage }, null, 75f, 1f, 0f);
    }

    /// <summary>
    /// Sets velocity to displacement over the step so physics agrees with the scripted motion; the
    /// 0.001 floor prevents division by zero.
    /// </summary>
    private static void MoveEarthshatterBody(Player player, Vector3 position)
    {
        float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
        player.m_body.linearVelocity = (position - player.m_body.position) / dt;
        player.m_body.MovePosition(position);
        // Prevent Valheim's fall-damage accounting from counting this scripted
        // hover/crash as a fall.
        player.m_maxAirAltitude = player.transform.position.y;
    }

    /// <summary>
    /// The leap stops if the caster is gone, dead, without a body, or no longer a Berserker.
    /// </summary>
    private static bool CanContinueEarthshatter(Player player) =>
        player != null && !player.IsDead() && player.m_body != null &&
        ClassSystem.GetClass(player) == PlayerClass.Berserker;

    /// <summary>
    /// The effect plays before the readiness check, so a failed summon still shows it and only
    /// sends a message.
    /// </summary>
    private static void CastWarbandsOath(Player player, int level)
    {
        Vector3 position = player.transform.position;
        SpellFx.PlayShared(FxKind.WarbandsOath, position, position);
        if (!WarbandSpirit.Ready)
        {
            XpSystem.Message(player, Loc.T("msg_warband_no_answer"));
            return;
        }
        // Existing spirits are dismissed first, so recasting replaces the warband instead of
        // adding three more.
        WarbandSpirit.DismissOwned(player);
        var attack = Progression.Dmg(WarbandSpiritDamage, level);
        WarbandSpirit.Summon(player, WarbandSpiritCount, attack, WarbandDuration);
        PassiveEffects.ApplyWarband(player);
        XpSystem.Message(player, "Warband's Oath — the fallen answer");
    }
}
