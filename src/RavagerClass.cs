/*
 * Defines five Fury-cost spells and a damage-over-time wound system that they share. Most Cast
 * delegates resolve at once. Flensing Storm instead starts a coroutine on Plugin.Instance that
 * spins the caster and fires damage pulses over FlensingDuration. Eviscerate and Flensing pulses
 * open wounds in one static list, while Maim only extends wounds that already exist. UpdateWounds
 * must be called repeatedly with the owning player to tick, expire and, under Slaughter, speed up
 * and spread those wounds. IsResolvingWound is true only while a wound tick's DealDamage call
 * runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Norns
{
    public static class RavagerClass
    {
        public const float EviscerateRange = 5f;
        public const float EviscerateWoundDuration = 5f;
        public const float EviscerateWoundInterval = 0.75f;
        public const float EviscerateWoundTickDamage = 15f;
        public const float MaimRange = 7f;
        public const float MaimAngle = 70f;
        public const float MaimDuration = 5f;
        public const float FlensingRadius = 4.5f;
        public const int FlensingPulses = 3;
        public const float FlensingDuration = 2.55f;
        /// <summary>
        /// 2.55 / 3 = 0.85 seconds between Flensing pulses.
        /// </summary>
        public const float FlensingInterval = FlensingDuration / FlensingPulses;
        public const float FlensingWoundDuration = 10f;
        public const float FlensingWoundInterval = 1.25f;
        public const float FlensingWoundTickDamage = 6f;
        /// <summary>
        /// Full turns the caster makes over FlensingDuration.
        /// </summary>
        private const int FlensingSpins = 4;
        private const float EviscerateDamage = 30f;
        private const float MaimDamage = 34f;
        private const float FlensingDamage = 26f;
    /// <summary>
    /// Minimum seconds between weapon-swing triggers inside the Flensing loop.
    /// </summary>
    private const float SwingChainSettle = 0.15f;

        /// <summary>
        /// Picks which duration, interval and tick-damage constants OpenWound uses.
        /// </summary>
        private enum WoundProfile
        {
            Flensing,
            Eviscerate
        }

        /// <summary>
        /// Times are Time.time seconds. Duration is kept so RefreshWound can extend by the same
        /// span, and Interval is the base gap that UpdateWounds halves under Slaughter.
        /// </summary>
        private sealed class Wound
        {
            public Character Target;
            public float ExpiresAt;
            public float NextTickAt;
            public float TickDamage;
            public float Interval;
            public float Duration;
        }

        /// <summary>
        /// Shared by all casters and holds at most one entry per target, because OpenWound updates
        /// a matching entry instead of adding one.
        /// </summary>
        private static readonly List<Wound> Wounds = new List<Wound>();

        // Eviscerate (lv10).
        public static readonly Spell Eviscerate = new Spell
        {
            Id = "eviscerate", UnlockLevel = 10, Cooldown = 5f, Resource = AbilityResource.Fury, ResourceCost = 16f, CastTime = 0f, BaseDamage = EviscerateDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_eviscerate_desc", EviscerateRange, Progression.Dmg(EviscerateDamage, lvl), Progression.Dmg(EviscerateWoundTickDamage, lvl), EviscerateWoundInterval, EviscerateWoundDuration, BerserkerSpecializationEffects.RendVulnerability * 100f),
            Cast = CastEviscerate
        };
        // Maim (lv20).
        public static readonly Spell Maim = new Spell
        {
            Id = "maim", UnlockLevel = 20, Cooldown = 14f, Resource = AbilityResource.Fury, ResourceCost = 28f, CastTime = 0f, BaseDamage = MaimDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_maim_desc", MaimRange, Progression.Dmg(MaimDamage, lvl), BerserkerSpecializationEffects.MaimSlow * 100f, MaimDuration),
            Cast = CastMaim
        };
        // Flensing Storm (lv30).
        public static readonly Spell FlensingStorm = new Spell
        {
            Id = "flensing_storm", UnlockLevel = 30, Cooldown = 18f, Resource = AbilityResource.Fury, ResourceCost = 45f, CastTime = 0f, BaseDamage = FlensingDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_flensing_storm_desc", FlensingPulses, FlensingRadius, Progression.Dmg(FlensingDamage, lvl), Progression.Dmg(FlensingWoundTickDamage, lvl), FlensingWoundInterval, FlensingWoundDuration),
            Cast = CastFlensingStorm
        };
        // Bloodlust (lv40).
        public static readonly Spell Bloodlust = new Spell
        {
            Id = "bloodlust", UnlockLevel = 40, Cooldown = 55f, Resource = AbilityResource.Fury, ResourceCost = 50f, CastTime = 0f, BaseDamage = 0f,
            CastEmote = "flex",
            CastTrigger = "gpower",
            Describe = lvl => Loc.F("spell_bloodlust_desc", BerserkerSpecializationEffects.BloodlustDuration, BerserkerSpecializationEffects.BloodlustLifeSteal * 100f),
            Cast = CastBloodlust
        };
        // Slaughter (lv50): 1.5s channel (see `CastTime`/`ChannelEmote`).
        public static readonly Spell Slaughter = new Spell
        {
            Id = "slaughter", UnlockLevel = 50, Cooldown = 100f, Resource = AbilityResource.Fury, ResourceCost = 100f, CastTime = 1.5f, BaseDamage = 0f,
            ChannelEmote = "challenge",
            CastTrigger = "gpower",
            Describe = lvl => Loc.F("spell_slaughter_desc", BerserkerSpecializationEffects.SlaughterDuration, BerserkerSpecializationEffects.SlaughterSpreadRadius),
            Cast = CastSlaughter
        };

        public static readonly Spell[] Spells = { Eviscerate, Maim, FlensingStorm, Bloodlust, Slaughter };

        public static bool IsResolvingWound { get; private set; }

        /// <summary>
        /// The swing and FX play even on a miss; the FX then ends at the full-range point ahead.
        /// Damage and the wound apply only when AimEnemy returns a target.
        /// </summary>
        private static void CastEviscerate(Player player, int level)
        {
            Vector3 direction = FacingDirection(player);
            Character target = Effects.AimEnemy(player, EviscerateRange, 1.25f);
            Vector3 impact = target != null ? target.GetCenterPoint() : player.transform.position + direction * EviscerateRange;
            BerserkerClass.TriggerWeaponSwing(player);
            SpellFx.PlayShared(FxKind.Eviscerate, Effects.CastOrigin(player), impact);
            if (target == null) return;
            float damage = Progression.Dmg(EviscerateDamage, level);
            Effects.DealDamage(player, target, new HitData.DamageTypes { m_slash = damage }, null, 18f);
            OpenWound(player, target, level, WoundProfile.Eviscerate);
        }

        /// <summary>
        /// Hits every enemy in the cone but opens no new wound; RefreshWound only extends a wound
        /// the target already carries.
        /// </summary>
        private static void CastMaim(Player player, int level)
        {
            Vector3 direction = FacingDirection(player);
            BerserkerClass.TriggerWeaponSwing(player);
            SpellFx.PlayShared(FxKind.Maim, Effects.CastOrigin(player), player.transform.position + direction * MaimRange);
            float damage = Progression.Dmg(MaimDamage, level);
            foreach (Character target in ConeTargets(player, direction, MaimRange, MaimAngle))
            {
                Effects.DealDamage(player, target, new HitData.DamageTypes { m_slash = damage }, "SE_Norns_Maim", 22f);
                RefreshWound(target);
            }
        }

        /// <summary>
        /// Returns at once, so cost and cooldown are settled before any pulse lands; the coroutine
        /// deals all the damage.
        /// </summary>
        private static void CastFlensingStorm(Player player, int level)
        {
            SpellFx.PlayShared(FxKind.FlensingStorm, player.transform.position, player.transform.position);
            Plugin.Instance.StartCoroutine(FlensingRoutine(player, level));
        }

        /// <summary>
        /// Stops early if the player is destroyed. It restores facing and stops if the player died
        /// or is no longer a Berserker, and any pulses not yet fired are then lost.
        /// </summary>
        private static IEnumerator FlensingRoutine(Player player, int level)
        {
            Quaternion startRotation = player.transform.rotation;
            float damage = Progression.Dmg(FlensingDamage, level);
            BerserkerClass.SuppressAnimationAttacks(player, 3.75f);
            float elapsed = 0f;
            float nextSwingAt = 0f;
            int pulsesDealt = 0;
            while (elapsed < FlensingDuration)
            {
                if (player == null) yield break;
                if (player.IsDead() || ClassSystem.GetClass(player) != PlayerClass.Berserker)
                {
                    BerserkerClass.RestoreFacing(player, startRotation);
                    yield break;
                }

                // A swing fires only when none is running and SwingChainSettle has passed since
                // the last trigger.
                if (elapsed >= nextSwingAt && !player.InAttack())
                {
                    BerserkerClass.TriggerWeaponSwing(player);
                    nextSwingAt = elapsed + SwingChainSettle;
                }

                // Example: at elapsed 1.275 (half the duration), turns = 2, giving 720° of yaw
                // from the start rotation.
                float turns = FlensingSpins * (elapsed / FlensingDuration);
                player.transform.rotation = startRotation * Quaternion.Euler(0f, turns * 360f, 0f);

                // Pulse k is due once elapsed + 0.408 ≥ 0.85k, that is at about 0.442, 1.292 and
                // 2.142 s. The clamp caps the count at FlensingPulses.
                int dueByTime = Mathf.Clamp(Mathf.FloorToInt((elapsed + FlensingInterval * 0.48f) / FlensingInterval),
                    0, FlensingPulses);
                // A loop, not an if, so one long frame can fire more than one overdue pulse.
                while (pulsesDealt < dueByTime)
                {
                    pulsesDealt++;
                    FlensingPulse(player, level, damage);
                }

                // Time advances after the checks, so the first frame runs with elapsed 0.
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Fires any pulse still owed, for example when one long frame pushed elapsed past
            // FlensingDuration before the third pulse came due.
            while (pulsesDealt < FlensingPulses)
            {
                pulsesDealt++;
                FlensingPulse(player, level, damage);
            }
            BerserkerClass.RestoreFacing(player, startRotation);
        }

        /// <summary>
        /// Centred on the player's current position, so targets change as the caster moves during
        /// the spin.
        /// </summary>
        private static void FlensingPulse(Player player, int level, float damage)
        {
            foreach (Character target in Effects.EnemiesInRange(player.transform.position, FlensingRadius, player))
            {
                Effects.DealDamage(player, target, new HitData.DamageTypes { m_slash = damage }, null, 12f);
                OpenWound(player, target, level, WoundProfile.Flensing);
            }
        }

        private static void CastBloodlust(Player player, int level)
        {
            BerserkerSpecializationEffects.BeginBloodlust(player);
            PassiveEffects.ApplyBloodlust(player);
            SpellFx.PlayShared(FxKind.Bloodlust, player.transform.position, player.transform.position);
            XpSystem.Message(player, "Bloodlust — melee steals life");
        }

        private static void CastSlaughter(Player player, int level)
        {
            BerserkerSpecializationEffects.BeginSlaughter(player);
            PassiveEffects.ApplySlaughter(player);
            SpellFx.PlayShared(FxKind.Slaughter, player.transform.position, player.transform.position);
        }

        /// <summary>
        /// One wound per target. A stronger tick replaces the tick, interval and duration and
        /// resets expiry, so an existing 6-per-tick wound hit by 15 becomes 15. An equal tick
        /// (within 0.001) only resets expiry. A weaker tick changes nothing.
        /// </summary>
        private static void OpenWound(Player player, Character target, int level, WoundProfile profile)
        {
            if (player == null || target == null || target.IsDead()) return;
            float duration = profile == WoundProfile.Eviscerate ? EviscerateWoundDuration : FlensingWoundDuration;
            float interval = profile == WoundProfile.Eviscerate ? EviscerateWoundInterval : FlensingWoundInterval;
            float tickDamage = Progression.Dmg(
                profile == WoundProfile.Eviscerate ? EviscerateWoundTickDamage : FlensingWoundTickDamage,
                level);
            foreach (Wound wound in Wounds)
            {
                if (!ReferenceEquals(wound.Target, target)) continue;
                if (tickDamage > wound.TickDamage + 0.001f)
                {
                    wound.TickDamage = tickDamage;
                    wound.Interval = interval;
                    wound.Duration = duration;
                    wound.ExpiresAt = Time.time + duration;
                    // Min keeps an earlier pending tick, so upgrading never delays the next
                    // damage.
                    wound.NextTickAt = Mathf.Min(wound.NextTickAt, Time.time + interval);
                }
                else if (Mathf.Abs(tickDamage - wound.TickDamage) <= 0.001f)
                {
                    wound.ExpiresAt = Time.time + duration;
                }
                return;
            }
            Wounds.Add(new Wound
            {
                Target = target,
                ExpiresAt = Time.time + duration,
                NextTickAt = Time.time + interval,
                TickDamage = tickDamage,
                Interval = interval,
                Duration = duration
            });
        }

        /// <summary>
        /// Extends by each wound's own stored Duration. A target without a wound is left untouched.
        /// </summary>
        private static void RefreshWound(Character target)
        {
            foreach (Wound wound in Wounds)
            {
                if (ReferenceEquals(wound.Target, target))
                    wound.ExpiresAt = Time.time + wound.Duration;
            }
        }

        public static void ClearWounds() => Wounds.Clear();

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. SpreadFrom may append new wounds
        /// during the loop; they sit above index i and are first processed on the next call.
        /// </summary>
        public static void UpdateWounds(Player player)
        {
            if (Wounds.Count == 0) return;
            // The single player is the damage source for every wound, so losing it drops them all.
            if (player == null || player.IsDead()) { Wounds.Clear(); return; }
            bool slaughter = BerserkerSpecializationEffects.IsSlaughter(player);
            float now = Time.time;
            for (int i = Wounds.Count - 1; i >= 0; i--)
            {
                Wound wound = Wounds[i];
                Character target = wound.Target;
                if (target == null || target.IsDead())
                {
                    // The null check matters because SpreadFrom reads the fallen target's
                    // position.
                    if (slaughter && target != null) SpreadFrom(player, target);
                    Wounds.RemoveAt(i);
                    continue;
                }
                // Expiry is checked before ticking, so a tick due at the expiry moment is dropped.
                if (now >= wound.ExpiresAt)
                {
                    Wounds.RemoveAt(i);
                    continue;
                }
                if (now < wound.NextTickAt) continue;

                // Example: a Flensing wound ticks every 1.25 s normally and every 0.625 s during
                // Slaughter.
                float interval = slaughter ? wound.Interval * 0.5f : wound.Interval;
                wound.NextTickAt = now + interval;
                // The finally block resets the flag even if DealDamage throws, so later direct
                // hits are not treated as wound ticks.
                IsResolvingWound = true;
                try { Effects.DealDamage(player, target, new HitData.DamageTypes { m_slash = wound.TickDamage }, "SE_Norns_Rend", 0f, 1f, Mathf.Max(0.05f, wound.ExpiresAt - now)); }
                finally { IsResolvingWound = false; }
            }
        }

        /// <summary>
        /// Uses the player's current class level. It opens Flensing-profile wounds on every enemy
        /// within SlaughterSpreadRadius of where the target fell.
        /// </summary>
        private static void SpreadFrom(Player player, Character fallen)
        {
            int level = ClassSystem.GetLevel(player);
            Vector3 position = fallen.transform.position;
            SpellFx.PlayShared(FxKind.SlaughterSpread, position, position);
            foreach (Character target in Effects.EnemiesInRange(position, BerserkerSpecializationEffects.SlaughterSpreadRadius, player))
                OpenWound(player, target, level, WoundProfile.Flensing);
        }

        /// <summary>
        /// Flattens the aim to the ground plane and falls back to the body's forward when the aim
        /// is vertical or zero.
        /// </summary>
        private static Vector3 FacingDirection(Player player)
        {
            Vector3 direction = Effects.AimDirection(player);
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) direction = player.transform.forward;
            return direction.normalized;
        }

        /// <summary>
        /// The angle is measured from the facing direction, so Maim's 70 covers a 140° cone.
        /// Targets within 0.1 m horizontally pass regardless of angle, and results are produced
        /// lazily.
        /// </summary>
        private static IEnumerable<Character> ConeTargets(Player player, Vector3 direction, float range,
            float angle)
        {
            foreach (Character target in Effects.EnemiesInRange(player.transform.position, range, player))
            {
                Vector3 toTarget = target.GetCenterPoint() - player.transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f && Vector3.Angle(direction, toTarget.normalized) > angle) continue;
                yield return target;
            }
        }
    }
}
