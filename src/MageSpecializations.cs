/*
 * Defines the three mage specializations (Void, Blood, Dark), their tuning constants, signature
 * spells, localized names and accent colors. SpellFor picks a specialization's signature spell,
 * and CoreSpellFor swaps a core spell slot for the specialization class's spell at the same index
 * once the player reaches max class level. The Void and Blood spells cast by starting coroutines
 * on Plugin.Instance. The black hole pulls and damages enemies around an aim point for a fixed
 * time. The blood harvest pulses damage around the caster, heals from the health it removed, and
 * then summons a familiar; Dark reuses NecromancerClass spells.
 */
namespace Norns;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class MageSpecializations
{
    /// <summary>
    /// All holds only the real specializations, while Choices also puts None first as a selectable
    /// option.
    /// </summary>
    public static readonly MageSpecialization[] All =
    [
        MageSpecialization.Void,
        MageSpecialization.Blood,
        MageSpecialization.Dark,
    ];

    public static readonly MageSpecialization[] Choices =
    [
        MageSpecialization.None,
        MageSpecialization.Void,
        MageSpecialization.Blood,
        MageSpecialization.Dark,
    ];

    public const float BlackHoleDuration = 6f;
    public const float BlackHoleRadius = 9f;
    public const float BlackHoleTickInterval = 0.5f;
    public const float BloodRiteRadius = 8f;
    public const int BloodRitePulses = 5;
    public const float BloodRiteInterval = 0.68f;
    public const float BloodRiteDuration = 2.9f;
    const float BlackHoleRange = 35f;
    const float BlackHoleTickDamage = 15f;
    /// <summary>
    /// ApplyVoidPullOwned blends the pull speed between these two values by how close a target is
    /// to the center.
    /// </summary>
    const float BlackHolePullAtEdge = 22f;
    const float BlackHolePullAtCenter = 42f;
    const float BloodRiteTickDamage = 24f;
    /// <summary>
    /// Each pulse heals 28% of the health drained, capped at 35. For example, 100 drained heals 28,
    /// and 200 drained gives 56, which is capped to 35.
    /// </summary>
    const float BloodHealFraction = 0.28f;
    const float BloodHealCapPerPulse = 35f;
    /// <summary>
    /// This is the wait between dealing a pulse's damage and reading health again, so the drain is
    /// measured after the hits land.
    /// </summary>
    const float BloodResolveDelay = 0.18f;
    /// <summary>
    /// Both bolts come from the SpecializedBolt template and differ only in id and charge effects.
    /// </summary>
    public static readonly Spell VoidBolt = SpecializedBolt("void_bolt", FxKind.VoidBoltCharge, FxKind.VoidBoltChargeCancel);
    public static readonly Spell BloodBolt = SpecializedBolt("blood_bolt", FxKind.BloodBoltCharge, FxKind.BloodBoltChargeCancel);

    public static readonly Spell VoidSpell = new()
    {
        Id = "black_hole", UnlockLevel = 50, Cooldown = 75f, ResourceCost = 55f,
        CastTime = 1.5f, HoldChannelPose = true,
        ChannelFx = FxKind.BlackHoleCharge, ChannelCancelFx = FxKind.BlackHoleChargeCancel,
        BaseDamage = 15f, CastTrigger = "staff_lightningshot",
        Describe = l => Loc.F("spell_black_hole_desc", BlackHoleRadius,
            BlackHoleDuration, Progression.Dmg(BlackHoleTickDamage, l), BlackHoleTickInterval),
        Cast = CastBlackHole,
    };

    public static readonly Spell BloodSpell = new()
    {
        Id = "blood_harvest", UnlockLevel = 50, Cooldown = 50f, ResourceCost = 40f,
        CastTime = 1.2f, HoldChannelPose = true,
        ChannelFx = FxKind.BloodHarvestCharge, ChannelCancelFx = FxKind.BloodHarvestChargeCancel,
        BaseDamage = 24f, CastTrigger = "staff_fireball1",
        Describe = l => Loc.F("spell_blood_harvest_desc", BloodRiteRadius, BloodRitePulses,
            MageSpecializationEffects.ModifyDamage(Player.m_localPlayer, Progression.Dmg(BloodRiteTickDamage, l)),
            28f),
        Cast = CastBloodHarvest,
    };

    /// <summary>
    /// None and any unlisted value return null, so callers must handle a missing spell.
    /// </summary>
    public static Spell SpellFor(MageSpecialization specialization) => specialization switch
    {
        MageSpecialization.Void => VoidSpell,
        MageSpecialization.Blood => BloodSpell,
        MageSpecialization.Dark => NecromancerClass.ArmyOfTheDead,
        _ => null,
    };

    /// <summary>
    /// The swap happens only for a non-null player and core spell at level MaxLevel or above. A
    /// None specialization, or an index outside that class's Spells array, keeps core. Example: a
    /// Blood mage at max level with index 1 gets BloodMageClass.Spells[1].
    /// </summary>
    public static Spell CoreSpellFor(Player player, int index, Spell core) => player != null
        && core is not null && ClassSystem.GetLevel(player) >= ClassSystem.MaxLevel
        ? ClassSystem.GetMageSpecialization(player) switch
        {
            MageSpecialization.Void => index >= 0 && index < VoidMageClass.Spells.Length
                ? VoidMageClass.Spells[index] : core,
            MageSpecialization.Blood => index >= 0 && index < BloodMageClass.Spells.Length
                ? BloodMageClass.Spells[index] : core,
            MageSpecialization.Dark => index >= 0 && index < NecromancerClass.Spells.Length
                ? NecromancerClass.Spells[index] : core,
            _ => core,
        }
        : core;

    /// <summary>
    /// Shared bolt template that unlocks at level 10; its description and cast are routed through
    /// MageClass using the id.
    /// </summary>
    static Spell SpecializedBolt(string id, FxKind charge, FxKind cancel) => new()
    {
        Id = id, UnlockLevel = 10, Cooldown = 3f, ResourceCost = 8f,
        CastTime = 1.15f, HoldChannelPose = true,
        ChannelFx = charge, ChannelCancelFx = cancel,
        BaseDamage = 25f, CastTrigger = "staff_fireball0",
        Describe = l => MageClass.DescribeSpecializedBolt(id, l),
        Cast = MageClass.CastSpecializedBolt,
    };

    public static string NameOf(MageSpecialization specialization) =>
        Loc.T($"spec_mage_{KeyOf(specialization)}_name");

    /// <summary>
    /// Builds localization keys such as spec_mage_{key}_name. None and unknown values map to
    /// "none".
    /// </summary>
    static string KeyOf(MageSpecialization specialization) => specialization switch
    {
        MageSpecialization.Void => "void",
        MageSpecialization.Blood => "blood",
        MageSpecialization.Dark => "dark",
        _ => "none",
    };

    public static string ShortNameOf(MageSpecialization specialization) =>
        Loc.T($"spec_mage_{KeyOf(specialization)}_short");

    public static string DescriptionOf(MageSpecialization specialization) =>
        Loc.T($"spec_mage_{KeyOf(specialization)}_desc");

    public static Color AccentOf(MageSpecialization specialization) => specialization switch
    {
        MageSpecialization.Void => new Color(0.62f, 0.36f, 1f),
        MageSpecialization.Blood => new Color(0.88f, 0.16f, 0.2f),
        MageSpecialization.Dark => new Color(0.38f, 0.85f, 0.42f),
        _ => new Color(0.78f, 0.72f, 0.58f),
    };

    /// <summary>
    /// Aims up to BlackHoleRange, snaps to the surface and lifts the point 0.08 up. The coroutine
    /// runs on the plugin's MonoBehaviour, because this static class cannot host one.
    /// </summary>
    static void CastBlackHole(Player player, int level)
    {
        var raw = Effects.AimPoint(player, BlackHoleRange);
        var center = Effects.SurfacePoint(raw) + Vector3.up * 0.08f;

        PassiveEffects.ApplyBlackHole(player);
        SpellFx.PlayShared(FxKind.BlackHole, center, center);
        Plugin.Instance.StartCoroutine(BlackHoleRoutine(player, level, center));
    }

    static IEnumerator BlackHoleRoutine(Player player, int level, Vector3 center)
    {
        float elapsed = 0f, nextPull = 0f, nextDamage = 0f;
        // Damage is fixed once at cast time for the whole effect.
        float damage = MageSpecializationEffects.ModifyDamage(player,
            Progression.Dmg(BlackHoleTickDamage, level));
        // Elapsed time grows by Time.deltaTime each frame. Both schedules start at 0, so the first
        // frame pulls and damages; over 6 s damage can tick at 0, 0.5 … 5.5, up to 12 times.
        while (elapsed < BlackHoleDuration)
        {
            if (player == null || player.IsDead()) yield break;

            if (elapsed >= nextPull)
            {
                nextPull += 0.18f;
                // The pull moves only enemies this peer owns; the same center is then broadcast.
                ApplyVoidPullOwned(center);
                Network.BroadcastVoidPulse(center);
            }

            if (elapsed >= nextDamage)
            {
                nextDamage += BlackHoleTickInterval;
                // The damage radius goes through MageSpecializationEffects.Radius, while the pull
                // uses the raw BlackHoleRadius.
                foreach (var target in Effects.EnemiesInRange(center,
                    MageSpecializationEffects.Radius(player, BlackHoleRadius), player))
                    Effects.DealDamage(player, target,
                        new HitData.DamageTypes { m_damage = damage });
            }

            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Pushes each owned enemy horizontally toward the center. Example: at distance 4.5 of radius
    /// 9, nearness is 0.5, so speed = lerp(22, 42, 0.5) = 32.
    /// </summary>
    public static void ApplyVoidPullOwned(Vector3 center)
    {
        foreach (var target in Effects.EnemiesInRange(center, BlackHoleRadius, null))
        {
            if (target == null || target.m_nview == null || !target.m_nview.IsOwner()) continue;
            var toCenter = center - target.transform.position;
            toCenter.y = 0f;
            float distance = toCenter.magnitude;
            // Skips targets almost at the center, where dividing by distance would give an
            // unstable direction.
            if (distance < 0.15f) continue;
            float nearness = 1f - Mathf.Clamp01(distance / BlackHoleRadius);
            Effects.PushOwned(target, toCenter / distance,
                Mathf.Lerp(BlackHolePullAtEdge, BlackHolePullAtCenter, nearness));
        }
    }

    static void CastBloodHarvest(Player player, int level)
    {
        // The center is used only for the visual; each pulse re-reads the player's position, so
        // the rite follows the caster.
        var center = player.transform.position;
        PassiveEffects.ApplyBloodHarvest(player);
        SpellFx.PlayShared(FxKind.BloodHarvest, center, center);
        Plugin.Instance.StartCoroutine(BloodHarvestRoutine(player, level));
    }

    static IEnumerator BloodHarvestRoutine(Player player, int level)
    {
        float damage = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(BloodRiteTickDamage, level));
        // Each pulse deals damage, waits 0.18 s, sums health lost and heals, then waits 0.5 s
        // except after the last pulse: 5 × 0.18 + 4 × 0.5 = 2.9 s.
        for (int pulse = 0; pulse < BloodRitePulses; pulse++)
        {
            if (player == null || player.IsDead()) yield break;

            var drainedTargets = new List<DrainSample>();
            foreach (var target in Effects.EnemiesInRange(player.transform.position,
                BloodRiteRadius, player))
            {
                drainedTargets.Add(new DrainSample
                {
                    Target = target,
                    HealthBefore = target.GetHealth(),
                });
                Effects.DealDamage(player, target, new HitData.DamageTypes { m_pierce = damage });
            }

            yield return new WaitForSeconds(BloodResolveDelay);
            float drained = 0f;
            foreach (var sample in drainedTargets)
            {
                // A target destroyed during the wait counts as reaching 0, so all its earlier
                // health counts as drained. The clamp keeps health gained meanwhile from making
                // the drain negative.
                float healthAfter = sample.Target != null ? sample.Target.GetHealth() : 0f;
                drained += Mathf.Clamp(sample.HealthBefore - healthAfter, 0f, sample.HealthBefore);
            }
            if (drained > 0f)
                player.Heal(Mathf.Min(BloodHealCapPerPulse, drained * BloodHealFraction), true);
            if (pulse + 1 < BloodRitePulses) yield return new WaitForSeconds(0.5f);
        }

        // The familiar appears only when all pulses finished and the caster is alive; an early
        // yield break skips it.
        if (player != null && !player.IsDead()) SanguineFamiliar.SummonOrRenew(player, level);
    }

    struct DrainSample
    {
        public Character Target;
        public float HealthBefore;
    }
}
