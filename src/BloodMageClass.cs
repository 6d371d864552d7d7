/*
 * Implements the four active Blood Mage spells as Spell records whose Cast delegates run here,
 * plus the shared damage and heal math. Hemorrhage and Sanguine Chains start coroutines on the
 * plugin instance. Each tick they deal damage, wait ResolveDelay, then heal the caster from the
 * health the targets actually lost. Both pass status names that Rupture later checks, boosts and
 * removes. Crimson Bulwark keeps one static shield (owner, amount, expiry) that
 * AbsorbIncomingDamage drains, and while it is up, heals routed through Heal are multiplied by
 * 1.5.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Norns;

/// <summary>
/// Incantesimi della specializzazione Mage/Sangue.
///
/// Il Blood Bolt è l'attacco base; qui si aggiungono i quattro attivi.
///
///   Hemorrhage            Lv 20, CD 10s, cono 9m/48°, 30 + sanguinamento 8/s per 6s, cura 30% del drenato
///   Sanguine Chains       Lv 30, CD 18s, 4 target, r=11m, 13 ogni 0.75s per 4.5s, si spezza oltre 15m
///   Crimson Bulwark       Lv 40, CD 45s, sacrifica 22% vita max, scudo x2.6 per 20s, +50% cure ricevute
///   Rupture (Finale)      Lv 50, CD 50s, area r=5m, 90, x1.65 sui bersagli feriti, cura 18 per bersaglio (max 5)
/// </summary>
public static class BloodMageClass
{
    public const float HemorrhageRange = 9f;
    public const float HemorrhageAngle = 48f;
    public const float BleedDuration = 6f;
    public const float BleedInterval = 1f;

    public const float ChainRange = 11f;
    public const int ChainTargets = 4;
    public const float ChainDuration = 4.5f;
    public const float ChainInterval = 0.75f;
    public const float ChainBreakRange = 15f;

    public const float BulwarkDuration = 20f;
    public const float BulwarkHealthFraction = 0.22f;
    public const float BulwarkShieldRatio = 2.6f;
    public const float BulwarkHealingBonus = 0.5f;

    public const float RuptureRange = 30f;
    public const float RuptureRadius = 5f;
    public const float RuptureBonus = 0.65f;

    // --- valori base ---
    private const float HemorrhageImpactDamage = 30f;
    private const float BleedTickDamage = 8f;
    private const float BleedHealFraction = 0.30f;
    private const float BleedHealCapPerTick = 12f;

    private const float ChainTickDamage = 13f;
    private const float ChainHealFraction = 0.30f;
    private const float ChainHealCapPerTick = 10f;

    private const float RuptureDamage = 90f;
    private const float RuptureHealPerTarget = 18f;
    private const int RuptureHealTargetCap = 5;

    private const float ResolveDelay = 0.18f; // attesa prima di leggere la salute persa

    // Stato runtime del Crimson Bulwark.
    private static float _bulwarkShield;
    /// <summary>
    /// Only one shield exists at a time. A later cast replaces owner, amount and expiry, whichever
    /// player casts it.
    /// </summary>
    private static float _bulwarkUntil;
    private static Player _bulwarkPlayer;

    /// <summary>
    /// Only the spell descriptions use this, to show tooltip numbers for the local player. The
    /// casts scale damage with the caster instead.
    /// </summary>
    private static float Damage(float baseDamage, int level) =>
        MageSpecializationEffects.ModifyDamage(Player.m_localPlayer, Progression.Dmg(baseDamage, level));

    // ------------------------------------------------------------------ Hemorrhage

    private static void CastHemorrhage(Player player, int level)
    {
        var origin = Effects.CastOrigin(player);
        var direction = Effects.AimDirection(player);
        // Aim is flattened so that looking up or down does not tilt the cone. If the flattened
        // vector is almost zero, as when aiming straight up, the player's facing is used instead.
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f) direction = player.transform.forward;
        direction.Normalize();
        SpellFx.PlayShared(FxKind.Hemorrhage, origin, origin + direction * HemorrhageRange);

        var impact = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(HemorrhageImpactDamage, level));
        var wounded = new List<Character>();
        // Enemies are gathered around the player's feet, while the FX starts at the cast origin.
        // Only enemies that pass the cone test take the impact and join the bleed list.
        foreach (var enemy in Effects.EnemiesInRange(player.transform.position, HemorrhageRange, player))
        {
            if (!InsideCone(player, enemy, direction)) continue;
            Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_pierce = impact }, "SE_Norns_Bleed", 0f, 1f, 0f);
            wounded.Add(enemy);
        }
        if (wounded.Count > 0)
            Plugin.Instance.StartCoroutine(BleedRoutine(player, level, wounded));
    }

    /// <summary>
    /// Vector3.Angle is unsigned, so targets up to 48° to either side pass and the cone is 96°
    /// wide. A target whose horizontal offset is under 0.1 m counts as inside, because its
    /// direction cannot be measured.
    /// </summary>
    private static bool InsideCone(Player player, Character target, Vector3 direction)
    {
        if (target == null) return false;
        var toTarget = target.GetCenterPoint() - player.transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 0.01f) return true;
        return Vector3.Angle(direction, toTarget.normalized) <= HemorrhageAngle;
    }

    private static IEnumerator BleedRoutine(Player player, int level, List<Character> wounded)
    {
        var tick = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(BleedTickDamage, level));
        // 6 s / 1 s gives 6 ticks. Each tick waits 1 s first and then ResolveDelay, so a full
        // bleed runs about 7.08 s.
        var ticks = Mathf.Max(1, Mathf.RoundToInt(BleedDuration / BleedInterval));
        for (var i = 0; i < ticks; i++)
        {
            yield return new WaitForSeconds(BleedInterval);
            // The coroutine keeps running on the plugin instance, so it stops by itself if the
            // caster dies or is destroyed.
            if (player == null || player.IsDead()) yield break;

            var samples = new List<DrainSample>();
            // Iterating backwards lets dead or destroyed targets be removed in place. Their health
            // is sampled before the hit so HealFromDrain can measure the loss.
            for (var n = wounded.Count - 1; n >= 0; n--)
            {
                var target = wounded[n];
                if (target == null || target.IsDead()) { wounded.RemoveAt(n); continue; }
                samples.Add(new DrainSample { Target = target, HealthBefore = target.GetHealth() });
                Effects.DealDamage(player, target, new HitData.DamageTypes { m_pierce = tick }, "SE_Norns_Bleed", 0f, 1f, 0f);
            }
            if (wounded.Count == 0) yield break;

            // Without this wait, health would be read before the damage lands and the drain would
            // be zero.
            yield return new WaitForSeconds(ResolveDelay);
            HealFromDrain(player, samples, BleedHealFraction, BleedHealCapPerTick);
        }
    }

    // -------------------------------------------------------------- Sanguine Chains

    private static void CastSanguineChains(Player player, int level)
    {
        var chained = new List<Character>();
        foreach (var enemy in Effects.EnemiesInRange(player.transform.position, ChainRange, player))
        {
            chained.Add(enemy);
            // Takes the first four enemies in the order EnemiesInRange yields them, which is not
            // necessarily the nearest four.
            if (chained.Count >= ChainTargets) break;
        }
        var origin = Effects.CastOrigin(player);
        SpellFx.PlayShared(FxKind.SanguineChains, origin, player.transform.position);
        // The FX plays even when nothing is in range, but without targets there is no status
        // effect and no coroutine.
        if (chained.Count == 0) return;
        PassiveEffects.ApplySanguineChains(player);
        Plugin.Instance.StartCoroutine(ChainRoutine(player, level, chained));
    }

    private static IEnumerator ChainRoutine(Player player, int level, List<Character> chained)
    {
        var tick = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(ChainTickDamage, level));
        // 4.5 s / 0.75 s gives 6 ticks. The first tick lands immediately, and then 0.18 s plus
        // 0.57 s of waiting keep each tick 0.75 s apart.
        var ticks = Mathf.Max(1, Mathf.RoundToInt(ChainDuration / ChainInterval));
        for (var i = 0; i < ticks; i++)
        {
            if (player == null || player.IsDead()) yield break;

            var samples = new List<DrainSample>();
            for (var n = chained.Count - 1; n >= 0; n--)
            {
                var target = chained[n];
                // A chain breaks permanently for a target that dies, is destroyed, or is more than
                // 15 m from the caster at tick time. That target is not re-added later.
                if (target == null || target.IsDead() ||
                    Vector3.Distance(player.transform.position, target.transform.position) > ChainBreakRange)
                { chained.RemoveAt(n); continue; }
                samples.Add(new DrainSample { Target = target, HealthBefore = target.GetHealth() });
                Effects.DealDamage(player, target, new HitData.DamageTypes { m_pierce = tick }, "SE_Norns_BloodMark", 0f, 1f, 0f);
            }
            if (chained.Count == 0) yield break;

            yield return new WaitForSeconds(ResolveDelay);
            HealFromDrain(player, samples, ChainHealFraction, ChainHealCapPerTick);

            // The 0.02 s floor keeps a positive wait even if ResolveDelay were ever to exceed
            // ChainInterval.
            yield return new WaitForSeconds(Mathf.Max(0.02f, ChainInterval - ResolveDelay));
        }
    }

    // -------------------------------------------------------------- Crimson Bulwark

    private static string BulwarkBlockReason(Player player)
    {
        if (player == null) return null;
        // Serve abbastanza vita per pagare il sacrificio senza scendere quasi a zero.
        var sacrifice = player.GetMaxHealth() * BulwarkHealthFraction;
        // The cast is refused unless health exceeds the sacrifice by more than 5. For example,
        // with 200 max health the sacrifice is 44, so at least 49.01 health is needed. The !(>)
        // form also refuses a NaN value.
        if (!(player.GetHealth() > sacrifice + 5f)) return Loc.T("msg_bulwark_not_enough_blood");
        return null;
    }

    private static void CastCrimsonBulwark(Player player, int level)
    {
        var sacrifice = player.GetMaxHealth() * BulwarkHealthFraction;
        // The 1 health floor stops the sacrifice from killing the caster even if BlockReason was
        // bypassed.
        player.SetHealth(Mathf.Max(1f, player.GetHealth() - sacrifice));
        _bulwarkPlayer = player;
        // For example, a 44 health sacrifice becomes a 114.4 shield that lasts 20 s.
        _bulwarkShield = sacrifice * BulwarkShieldRatio;
        _bulwarkUntil = Time.time + BulwarkDuration;
        PassiveEffects.ApplyCrimsonBulwark(player);
        SpellFx.PlayShared(FxKind.CrimsonBulwark, player.transform.position, player.transform.position);
        XpSystem.Message(player, Loc.F("msg_bulwark_raised", _bulwarkShield));
    }

    /// <summary>Vero se il Crimson Bulwark del giocatore è attivo.</summary>
    public static bool BulwarkActive(Player player)
    {
        // All three checks are needed. The owner must match, the 20 s window must not have
        // expired, and the shield must not be used up.
        return player != null && player == _bulwarkPlayer && Time.time < _bulwarkUntil && _bulwarkShield > 0f;
    }

    /// <summary>Scudo residuo del Crimson Bulwark.</summary>
    public static float BulwarkRemaining(Player player)
    {
        if (!BulwarkActive(player)) return 0f;
        return _bulwarkShield;
    }

    /// <summary>Annulla la difesa.</summary>
    public static void Clear(Player player)
    {
        // Passing null clears unconditionally. Passing another player leaves the current owner's
        // shield untouched.
        if (player != null && player != _bulwarkPlayer) return;
        _bulwarkPlayer = null;
        _bulwarkShield = 0f;
        _bulwarkUntil = 0f;
    }

    /// <summary>Assorbe con lo scudo i danni in arrivo.</summary>
    public static void AbsorbIncomingDamage(Player player, float previousHealth, ref float health)
    {
        // Only health decreases are touched, so healing passes straight through. The shield takes
        // as much of the loss as it can. For example, previous 100, new 60 and shield 25 give an
        // absorbed 25 and final health 85.
        if (!BulwarkActive(player) || health >= previousHealth) return;
        var incoming = previousHealth - health;
        var absorbed = Mathf.Min(_bulwarkShield, incoming);
        _bulwarkShield -= absorbed;
        health = previousHealth - (incoming - absorbed);
        // Once the shield is spent, the state is cleared and the status effect removed, so later
        // hits and heals see no bulwark.
        if (_bulwarkShield > 0f) return;
        Clear(player);
        PassiveEffects.RemoveCrimsonBulwark(player);
        XpSystem.Message(player, Loc.T("msg_bulwark_shattered"));
    }

    // ---------------------------------------------------------------- Blood Rupture

    private static void CastRupture(Player player, int level)
    {
        var center = Effects.AimPoint(player, RuptureRange);
        SpellFx.PlayShared(FxKind.Rupture, center, center);

        // The radius and the damage both go through the specialization modifiers, while
        // RuptureRange only limits how far away the center can be aimed.
        var radius = MageSpecializationEffects.Radius(player, RuptureRadius);
        var strike = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(RuptureDamage, level));
        var healsUsed = 0;
        foreach (var enemy in Effects.EnemiesInRange(center, radius, player))
        {
            var wounded = HasBloodWound(enemy);
            // A marked target takes 1.65× the strike, so a strike of 90 becomes 148.5.
            Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_pierce = wounded ? strike * (1f + RuptureBonus) : strike },
                null, 0f, 1f, 0f);
            // The marks are consumed after the hit, so a second Rupture does not get the bonus
            // again until Hemorrhage or Chains reapply them.
            if (wounded) ConsumeBloodWound(enemy);
            // Each of the first five enemies hit grants 18 health. Enemies after the fifth still
            // take damage but heal nothing, so the cap is 90 health, or 135 under the bulwark.
            if (healsUsed >= RuptureHealTargetCap) continue;
            healsUsed++;
            Heal(player, RuptureHealPerTarget);
        }
    }

    private static bool HasBloodWound(Character target)
    {
        // Checks the same status names that Hemorrhage's bleed and Sanguine Chains pass to
        // DealDamage.
        if (target == null || target.m_seman == null) return false;
        return target.m_seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_Norns_Bleed")) ||
               target.m_seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_Norns_BloodMark"));
    }

    private static void ConsumeBloodWound(Character target)
    {
        if (target == null || target.m_seman == null) return;
        target.m_seman.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_Norns_Bleed"), true);
        target.m_seman.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_Norns_BloodMark"), true);
    }

    // ------------------------------------------------------------------ helpers

    private struct DrainSample
    {
        public Character Target;
        public float HealthBefore;
    }

    private static void HealFromDrain(Player player, List<DrainSample> samples, float fraction, float cap)
    {
        var drained = 0f;
        foreach (var sample in samples)
            drained += Mathf.Clamp((sample.HealthBefore - (sample.Target != null ? sample.Target.GetHealth() : 0f)), 0f, sample.HealthBefore);
        if (drained <= 0f) return;
        // The heal is a fraction of the total loss, capped per tick. For example, 30 drained at
        // 0.30 heals 9, while 60 drained would give 18, which the 12 cap cuts down.
        Heal(player, Mathf.Min(cap, drained * fraction));
    }

    private static void Heal(Player player, float amount)
    {
        if (player == null || amount <= 0f) return;
        // The 1.5 multiplier applies to every heal routed through here, including Rupture's flat
        // per-target heals.
        if (BulwarkActive(player)) amount *= 1.5f; // bonus guarigione di CrimsonBulwark
        player.Heal(amount, showText: true);
    }

    public static readonly Spell Hemorrhage = new()
    {
        Id = "hemorrhage",
        UnlockLevel = 20,
        Cooldown = 10f,
        ResourceCost = 18f,
        CastTime = 0.5f,
        HoldChannelPose = true,
        ChannelFx = FxKind.HemorrhageCharge,
        ChannelCancelFx = FxKind.HemorrhageChargeCancel,
        BaseDamage = HemorrhageImpactDamage,
        CastTrigger = "staff_fireball1",
        Describe = level =>
            Loc.F("spell_hemorrhage_desc", HemorrhageRange, Damage(HemorrhageImpactDamage, level),
                Damage(BleedTickDamage, level), BleedInterval, BleedDuration,
                BleedHealFraction * 100f),
        Cast = CastHemorrhage,
    };

    public static readonly Spell SanguineChains = new()
    {
        Id = "sanguine_chains",
        UnlockLevel = 30,
        Cooldown = 18f,
        ResourceCost = 26f,
        CastTime = 0.6f,
        HoldChannelPose = true,
        ChannelFx = FxKind.SanguineChainsCharge,
        ChannelCancelFx = FxKind.SanguineChainsChargeCancel,
        BaseDamage = ChainTickDamage,
        CastTrigger = "staff_lightningshot",
        Describe = level =>
            Loc.F("spell_sanguine_chains_desc", ChainTargets, ChainRange, ChainDuration,
                Damage(ChainTickDamage, level), ChainInterval, ChainHealFraction * 100f,
                ChainBreakRange),
        Cast = CastSanguineChains,
    };

    public static readonly Spell CrimsonBulwark = new()
    {
        Id = "crimson_bulwark",
        UnlockLevel = 40,
        Cooldown = 45f,
        ResourceCost = 30f,
        CastTime = 0.45f,
        HoldChannelPose = true,
        ChannelFx = FxKind.CrimsonBulwarkCharge,
        ChannelCancelFx = FxKind.CrimsonBulwarkChargeCancel,
        BaseDamage = 0f,
        CastTrigger = "staff_shield",
        BlockReason = BulwarkBlockReason,
        Describe = _ => Loc.F("spell_crimson_bulwark_desc", BulwarkHealthFraction * 100f,
            BulwarkShieldRatio, BulwarkDuration, BulwarkHealingBonus * 100f),
        Cast = CastCrimsonBulwark,
    };

    public static readonly Spell Rupture = new()
    {
        Id = "rupture",
        UnlockLevel = 50,
        Cooldown = 50f,
        ResourceCost = 45f,
        CastTime = 1.4f,
        HoldChannelPose = true,
        ChannelFx = FxKind.RuptureCharge,
        ChannelCancelFx = FxKind.RuptureChargeCancel,
        BaseDamage = RuptureDamage,
        CastTrigger = "staff_trollsummon",
        Describe = level =>
            Loc.F("spell_rupture_desc", RuptureRadius, Damage(RuptureDamage, level),
                Damage(RuptureDamage, level) * (1f + RuptureBonus),
                RuptureHealPerTarget),
        Cast = CastRupture,
    };

    /// <summary>
    /// The base attack from MageSpecializations comes first, followed by the four actives in
    /// unlock-level order.
    /// </summary>
    public static readonly Spell[] Spells =
    {
        MageSpecializations.BloodBolt, Hemorrhage, SanguineChains, CrimsonBulwark, Rupture
    };
}
