/*
 * Defines the Mage class's passive numbers and its five spells. Each spell is a Spell entry whose
 * Cast delegate runs one of the private cast methods. Spells with flight or chain timing hand
 * their work to coroutines started on Plugin.Instance. Those coroutines wait for the visual to
 * arrive before dealing damage and stop if the caster has become null in the meantime. Damage and
 * radii go through MageSpecializationEffects when the hit lands. The Describe text applies the
 * same scaling to the local player for display.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Norns;

public static class MageClass
{
    public const string PassiveId = "seidr_blood";
    public const float EitrRegenMultiplier = 1.25f;
    /// <summary>
    /// Maximum aim distance for the fireball and specialized bolts; AimPoint is given this as its
    /// range.
    /// </summary>
    private const float BoltRange = 40f;
    public const float NovaRadius = 8f;
    private const int ChainTargets = 5;
    /// <summary>
    /// Aim range for arc lightning; the first target is searched for around that aim point, not
    /// around the caster.
    /// </summary>
    private const float ChainRange = 25f;
    private const float ChainJump = 8f;
    /// <summary>Pause between a chain jump's visual and its damage.</summary>
    private const float ChainImpactDelay = 0.055f;
    /// <summary>
    /// Wait after a jump's damage before searching for the next target. One jump takes 0.055 +
    /// 0.030 = 0.085 s, so a full five-target chain lasts about 0.425 s.
    /// </summary>
    private const float ChainBouncePause = 0.030f;
    public const float WardDuration = 20f;
    public const float WardArmor = 50f;
    /// <summary>
    /// Only passed into the ward's description text; none of the cast code shown here uses it as a
    /// radius.
    /// </summary>
    public const float WardRadius = 3.8f;
    private const float FireRainRange = 40f;
    public const float FireRainRadius = 10f;
    /// <summary>
    /// Damage radius of each fire-rain bolt's impact.
    /// </summary>
    public const float FireRainImpactRadius = 3.2f;
    /// <summary>
    /// Total fire-rain bolt count across the spell's whole duration.
    /// </summary>
    public const int FireRainBolts = 20;
    public const float FireRainDamage = 55f;
    /// <summary>
    /// Delay between the opening fire-rain visual and the first bolt being spawned.
    /// </summary>
    public const float FireRainStartDelay = 0.4f;
    /// <summary>
    /// Spacing between bolt spawns. Bolt i spawns at 0.4 + 0.19·i s and lands 0.62 s later, so bolt
    /// 19 lands at 0.4 + 3.61 + 0.62 = 4.63 s.
    /// </summary>
    public const float FireRainInterval = 0.19f;
    public const float FireRainBoltTravelTime = 0.62f;
    public const float FireRainDuration = 5.13f;
    /// <summary>
    /// Height above each impact point at which a fire-rain bolt's visual starts.
    /// </summary>
    private const float FireRainHeight = 24f;

    public static string PassiveName => Loc.T("passive_seidr_blood_name");

    public static float EitrReserve(int level)
    {
        // Level is clamped to 1..50, so level 1 (or 0) gives 5 + 1.5 = 6.5 and level 50 or higher
        // gives 5 + 75 = 80.
        return 5f + (1.5f * Mathf.Clamp(level, 1, 50));
    }

    public static string PassiveDescription(int level)
    {
        // The second format argument is a fixed 25, not derived from the level.
        return Loc.F("passive_seidr_blood_desc",
            EitrReserve(level), 25f);
    }

    /// <summary>
    /// Mage Lv10: an eitr bolt with a physical travel time — on arrival it
    /// strikes an enemy near the landing point.
    /// </summary>
    private static void CastFireball(Player player, int level)
    {
        CastBolt(player, level, FxKind.Fireball);
    }

    /// <summary>Routes a specialized mage to their element-flavoured bolt.</summary>
    public static void CastSpecializedBolt(Player player, int level)
    {
        // Reads the specialization twice. Void maps to VoidBolt and Blood maps to BloodBolt. Dark,
        // or no specialization at all, falls back to the plain fireball. There is no level check
        // here.
        FxKind kind = MageSpecialization.Void == ClassSystem.GetMageSpecialization(player)
            ? FxKind.VoidBolt
            : MageSpecialization.Blood == ClassSystem.GetMageSpecialization(player)
                ? FxKind.BloodBolt
                : FxKind.Fireball;
        CastBolt(player, level, kind);
    }

    public static string DescribeSpecializedBolt(string id, int level)
    {
        // Uses the same 25 base damage as FireballImpact, so the text and the hit must be changed
        // together.
        return Loc.F("spell_" + id + "_desc", DisplayDamage(25f, level));
    }

    private static float DisplayDamage(float baseDamage, int level)
    {
        // Scales against the local player rather than a caster because it only feeds tooltip text.
        // With no local player, ModifyDamage returns the unscaled value.
        return MageSpecializationEffects.ModifyDamage(Player.m_localPlayer,
            Progression.Dmg(baseDamage, level));
    }

    private static float DisplayRadius(float radius)
    {
        return MageSpecializationEffects.Radius(Player.m_localPlayer, radius);
    }

    private static void CastBolt(Player player, int level, FxKind kind)
    {
        // The visual flies from the cast origin to an aim point up to 40 m away, and the coroutine
        // receives the same two points. This is why the damage lands where the visual ends.
        Vector3 origin = Effects.CastOrigin(player);
        Vector3 point = Effects.AimPoint(player, BoltRange);
        SpellFx.PlayShared(kind, origin, point);
        Plugin.Instance.StartCoroutine(FireballImpact(player, level, origin, point, kind));
    }

    private static IEnumerator FireballImpact(Player player, int level,
        Vector3 origin, Vector3 point, FxKind kind)
    {
        // Waits exactly the visual's flight time between these two points, so the hit lines up
        // with the bolt's arrival.
        yield return new WaitForSeconds(SpellFx.BoltTravelTime(origin, point));
        // The caster can be destroyed or leave during the flight; Unity's null check stops the hit
        // in that case.
        if (player == null)
        {
            yield break;
        }

        float damage = MageSpecializationEffects.ModifyDamage(player,
            Progression.Dmg(25f, level));
        // Base splash of 2.2 m: a Dark mage gets 2.42 m before RuneEffects scaling.
        float radius = MageSpecializationEffects.Radius(player, 2.2f);
        IReadOnlyList<Character> hit = Effects.EnemiesInRange(point, radius, player);
        // Every branch breaks, so only the first enemy in the returned list is damaged. An empty
        // list means no damage.
        foreach (Character enemy in hit)
        {
            if (kind == FxKind.VoidBolt)
            {
                // A Void bolt deals untyped damage and applies no status effect.
                Effects.DealDamage(player, enemy,
                    new HitData.DamageTypes { m_damage = damage });
                break;
            }

            if (kind == FxKind.BloodBolt)
            {
                // A Blood bolt deals pierce damage and applies the blood-mark status registered in
                // MageSpecializationEffects.
                Effects.DealDamage(player, enemy,
                    new HitData.DamageTypes { m_pierce = damage },
                    MageSpecializationEffects.BloodMarkName);
                break;
            }

            // A Fireball deals fire damage and applies "Burning" with the argument 10.
            Effects.DealDamage(player, enemy,
                new HitData.DamageTypes { m_fire = damage },
                "Burning", 10f);
            break;
        }
    }

    /// <summary>
    /// Mage Lv20: frost damage to every enemy around the caster.
    /// </summary>
    private static void CastFrostNova(Player player, int level)
    {
        // Resolves instantly with no coroutine. The centre is the caster's position at the moment
        // of the cast.
        Vector3 origin = player.transform.position;
        float nova = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(40f, level));
        SpellFx.PlayShared(FxKind.FrostNova, origin, origin);
        // Every enemy within the scaled 8 m radius takes the same frost damage; Dark raises the
        // radius to 8.8 m before RuneEffects.
        foreach (Character enemy in Effects.EnemiesInRange(origin,
                     MageSpecializationEffects.Radius(player, NovaRadius), player))
        {
            Effects.DealDamage(player, enemy,
                new HitData.DamageTypes { m_frost = nova },
                "Frost", 25f);
        }
    }

    /// <summary>
    /// Mage Lv30: a lightning bolt to the aimed target that re-arcs to
    /// nearby enemies, each jump weaker. SFX fire per jump so the player
    /// reads the chain propagation through space.
    /// </summary>
    private static void CastArcLightning(Player player, int level)
    {
        Vector3 aim = Effects.AimPoint(player, ChainRange);
        // Candidates are gathered around the aim point using the scaled NovaRadius. A target just
        // beyond the aim point can therefore start the chain.
        List<Character> nearby = Effects.EnemiesInRange(aim, MageSpecializationEffects.Radius(player, NovaRadius), player);
        if (nearby.Count == 0)
        {
            // No target: play the bolt anyway so the cast still reads.
            SpellFx.PlayShared(FxKind.ChainLightning, Effects.CastOrigin(player), aim);
            return;
        }

        // The coroutine keeps filling this set, so no enemy is struck twice within one chain.
        HashSet<Character> hit = new HashSet<Character>();
        Character closest = Nearest(nearby, aim, hit);
        Plugin.Instance.StartCoroutine(ArcLightningChain(player, level,
            Effects.CastOrigin(player), closest, hit));
    }

    private static IEnumerator ArcLightningChain(Player player, int level,
        Vector3 from, Character current, HashSet<Character> hit)
    {
        // Damage is computed once and then decays by 15% per jump. For a scaled base D, the jumps
        // deal D, 0.85D, 0.72D, 0.61D and 0.52D.
        float damage = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(55f, level));
        // Stops after five jumps, or earlier when Nearest finds no enemy that has not been hit yet
        // and returns null.
        for (int jump = 0; jump < ChainTargets && current != null; jump++)
        {
            // The target is marked before damage, so even a target that dies during the delay is
            // never chosen again.
            hit.Add(current);
            Vector3 to = current.GetCenterPoint();
            SpellFx.PlayShared(FxKind.ChainLightning, from, to);
            // The arc is drawn first and damage follows 0.055 s later, so the damage lines up with
            // the visual.
            yield return new WaitForSeconds(ChainImpactDelay);
            if (player == null)
            {
                yield break;
            }

            // The target may have been destroyed or killed by something else during the delay. In
            // that case the jump still happens, but it does no damage.
            if (current != null && !current.IsDead())
            {
                Effects.DealDamage(player, current, new HitData.DamageTypes { m_lightning = damage });
            }

            damage *= 0.85f;
            // Next search starts from the target's centre; if it was destroyed, the last drawn
            // endpoint is used instead.
            from = current != null ? current.GetCenterPoint() : to;
            yield return new WaitForSeconds(ChainBouncePause);
            // Each hop searches around the previous target, and the radius is rescaled on every
            // hop from the caster's current state.
            List<Character> near = Effects.EnemiesInRange(from, MageSpecializationEffects.Radius(player, NovaRadius), player);
            current = Nearest(near, from, hit);
        }
    }

    /// <summary>
    /// Linear scan for the closest candidate that is not in exclude. Returns null for an empty list
    /// or when every candidate is excluded. On a tie, the earlier candidate is kept.
    /// </summary>
    private static Character Nearest(List<Character> candidates, Vector3 from,
        HashSet<Character> exclude)
    {
        Character nearest = null;
        float best = float.MaxValue;
        foreach (Character c in candidates)
        {
            if (exclude.Contains(c))
            {
                continue;
            }

            // Squared distance keeps the same ordering as true distance without a square root.
            float dist = Vector3.SqrMagnitude(c.transform.position - from);
            if (dist < best)
            {
                best = dist;
                nearest = c;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Mage Lv40: raises a runic ward around the caster.
    /// </summary>
    private static void CastRunicWard(Player player, int level)
    {
        // The visual is played at the caster's feet, and the armor effect itself is left to
        // PassiveEffects.ApplyWard.
        SpellFx.PlayShared(FxKind.RunicWard, player.transform.position, player.transform.position);
        PassiveEffects.ApplyWard(player);
    }

    /// <summary>
    /// Mage Lv50: a rain of fire bolts falling from above around the aimed point.
    /// </summary>
    private static void CastFireRain(Player player, int level)
    {
        Vector3 point = Effects.AimPoint(player, FireRainRange);
        // The fire-rain passive effect is applied at cast time, before any bolt lands.
        PassiveEffects.ApplyFireRain(player);
        Plugin.Instance.StartCoroutine(FireRainRoutine(player, level, point));
    }

    private static IEnumerator FireRainRoutine(Player player, int level, Vector3 point)
    {
        // Snaps the aimed point to the ground first, so every bolt offset is measured from the
        // surface.
        point = Effects.SurfacePoint(point);
        SpellFx.PlayShared(FxKind.FireRainStart, point,
            point + Vector3.up * FireRainHeight);
        yield return new WaitForSeconds(FireRainStartDelay);
        if (player == null)
        {
            yield break;
        }

        // Seeded from the point's hash and the current time in milliseconds, so two casts on the
        // same spot scatter differently.
        System.Random random = new System.Random(point.GetHashCode()
            ^ Mathf.RoundToInt(Time.time * 1000f));
        float stormRadius = MageSpecializationEffects.Radius(player, FireRainRadius);
        for (int i = 0; i < FireRainBolts; i++)
        {
            // A square root spreads impacts evenly over the storm's area;
            // every fifth one is pulled in toward the centre.
            float distance = Mathf.Sqrt((float)random.NextDouble());
            // Indices 0, 5, 10 and 15 (four of the twenty) are scaled to at most 38% of the
            // radius. For example, with a 10 m storm a roll of 0.25 gives sqrt = 0.5, or 5 m, but
            // 1.9 m on those indices.
            if (i % 5 == 0)
            {
                distance *= 0.38f;
            }

            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            Vector3 center = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                * stormRadius * distance;
            // Each offset point is snapped to the surface again so impacts follow uneven terrain.
            Vector3 impact = Effects.SurfacePoint(point + center);
            // A random offset of ±4 m on x and z moves only the bolt's sky start, not its impact.
            // Bolts therefore fall at slight angles but land on the chosen spot.
            Vector3 scatter = new Vector3(
                ((float)random.NextDouble() - 0.5f) * 8f, 0f,
                ((float)random.NextDouble() - 0.5f) * 8f);
            Vector3 sky = impact + Vector3.up * FireRainHeight + scatter;
            // Each strike runs as its own coroutine, so bolts overlap in flight while this loop
            // keeps spawning every 0.19 s.
            Plugin.Instance.StartCoroutine(FireRainStrike(player, level, impact, sky));
            yield return new WaitForSeconds(FireRainInterval);
        }
    }

    private static IEnumerator FireRainStrike(Player player, int level,
        Vector3 impact, Vector3 sky)
    {
        SpellFx.PlayShared(FxKind.FireRainBolt, impact, sky);
        yield return new WaitForSeconds(FireRainBoltTravelTime);
        // The impact visual plays even when the caster is gone. Only the damage is skipped.
        SpellFx.PlayShared(FxKind.FireRainImpact, impact, impact);
        if (player == null)
        {
            yield break;
        }

        // Damage is scaled when the bolt lands, so a specialization change during the storm
        // affects the later bolts.
        float damage = MageSpecializationEffects.ModifyDamage(player,
            Progression.Dmg(FireRainDamage, level));
        foreach (Character enemy in Effects.EnemiesInRange(impact,
                     MageSpecializationEffects.Radius(player, FireRainImpactRadius), player))
        {
            // Every enemy within the scaled 3.2 m impact radius is hit with fire damage and
            // "Burning" with the argument 18; overlapping impacts can hit the same enemy again.
            Effects.DealDamage(player, enemy,
                new HitData.DamageTypes { m_fire = damage },
                "Burning", 18f);
        }
    }

    /// <summary>The Mage's five spells, unlocking at Levels 10/20/30/40/50.</summary>
    public static readonly Spell[] Spells =
    {
        new Spell
        {
            // Each Describe lambda repeats the base damage used by its cast (25, 40, 55,
            // FireRainDamage), so both places must change together. CastTime and ResourceCost are
            // base values, which MageSpecializationEffects adjusts for Dark mages; for example,
            // fall_of_ragnarok drops from 2.5 s to 2.0 s and from 60 to 69 eitr.
            Id = "fireball",
            UnlockLevel = 10,
            Cooldown = 3f,
            ResourceCost = 8f,
            CastTime = 1.15f,
            HoldChannelPose = true,
            ChannelFx = FxKind.FireballCharge,
            ChannelCancelFx = FxKind.FireballChargeCancel,
            BaseDamage = 25f,
            CastTrigger = "staff_fireball0",
            Describe = level => Loc.F("spell_fireball_desc",
                DisplayDamage(25f, level)),
            Cast = CastFireball
        },
        new Spell
        {
            Id = "frost_nova",
            UnlockLevel = 20,
            Cooldown = 12f,
            ResourceCost = 20f,
            CastTime = 0f,
            BaseDamage = 40f,
            CastTrigger = "staff_fireball1",
            Describe = level => Loc.F("spell_frost_nova_desc",
                DisplayDamage(40f, level), DisplayRadius(NovaRadius)),
            Cast = CastFrostNova
        },
        new Spell
        {
            Id = "arc_lightning",
            UnlockLevel = 30,
            Cooldown = 10f,
            ResourceCost = 25f,
            CastTime = 0.8f,
            BaseDamage = 55f,
            CastTrigger = "staff_lightningshot",
            ChannelFx = FxKind.ArcLightningCharge,
            ChannelCancelFx = FxKind.ArcLightningChargeCancel,
            Describe = level => Loc.F("spell_arc_lightning_desc", ChainTargets,
                DisplayDamage(55f, level)),
            Cast = CastArcLightning
        },
        new Spell
        {
            Id = "runic_ward",
            CastTrigger = "staff_shield",
            UnlockLevel = 40,
            Cooldown = 60f,
            ResourceCost = 30f,
            CastTime = 0f,
            BaseDamage = 0f,
            Describe = level => Loc.F("spell_runic_ward_desc",
                WardDuration, WardArmor, WardRadius),
            Cast = CastRunicWard
        },
        new Spell
        {
            Id = "fall_of_ragnarok",
            CastTrigger = "staff_trollsummon",
            UnlockLevel = 50,
            Cooldown = 90f,
            ResourceCost = 60f,
            CastTime = 2.5f,
            HoldChannelPose = true,
            ChannelFx = FxKind.FireRainCharge,
            ChannelCancelFx = FxKind.FireRainChargeCancel,
            BaseDamage = FireRainDamage,
            Describe = level => Loc.F("spell_fall_of_ragnarok_desc",
                DisplayRadius(FireRainRadius), FireRainBolts,
                FireRainDuration, DisplayDamage(FireRainDamage, level),
                DisplayRadius(FireRainImpactRadius)),
            Cast = CastFireRain
        }
    };
}
