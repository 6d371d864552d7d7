/*
 * The void mage's spells are defined here, and their effects run on the caster's machine. Each
 * Spell record binds cost, cooldown, channel effects and a description to a Cast delegate. The
 * casts pick a flattened aim direction or a ground point and play a shared effect. They then move
 * the player at once (blink), start a coroutine on Plugin.Instance (rift and time dilation), or
 * hand off to VoidPortal. Both coroutines stop early once the caster is null or dead.
 */
using System;
using System.Collections;
using UnityEngine;
using Jotunn.Managers;

namespace Norns
{
    public static class VoidMageClass
    {
        public const float VoidBlinkRange = 12f;
        public const float VoidRiftRange = 16f;
        public const float VoidRiftWidth = 2.4f;
        public const float VoidRiftDuration = 5f;
        public const float VoidRiftTickInterval = 0.85f;
        /// <summary>
        /// Base damage per rift tick, before level scaling by Progression.Dmg and caster modifiers
        /// from ModifyDamage.
        /// </summary>
        private const float VoidRiftDamage = 16f;
        /// <summary>
        /// At 0.18 s the pull runs roughly five times for every 0.85 s damage tick.
        /// </summary>
        private const float VoidRiftPullInterval = 0.18f;
        private const float VoidRiftPullRadius = 10f;
        /// <summary>
        /// Push force ramps linearly from this edge value to VoidRiftPullAtCenter as an enemy nears
        /// the rift's midpoint.
        /// </summary>
        private const float VoidRiftPullAtEdge = 20f;
        private const float VoidRiftPullAtCenter = 38f;
        public const float TimeDilationRange = 25f;
        public const float TimeDilationRadius = 8f;
        public const float TimeDilationDuration = 10f;

        public static readonly Spell VoidBlink = new Spell
        {
            Id = "void_blink",
            UnlockLevel = 20,
            Cooldown = 8f,
            ResourceCost = 18f,
            CastTime = 0f,
            BaseDamage = 0f,
            CastTrigger = "staff_lightningshot",
            Describe = _ => Loc.F("spell_void_blink_desc", VoidBlinkRange),
            Cast = CastVoidBlink
        };

        public static readonly Spell VoidRift = new Spell
        {
            Id = "void_rift",
            UnlockLevel = 30,
            Cooldown = 11f,
            ResourceCost = 25f,
            CastTime = 0.55f,
            HoldChannelPose = true,
            ChannelFx = FxKind.VoidRiftCharge,
            ChannelCancelFx = FxKind.VoidRiftChargeCancel,
            BaseDamage = VoidRiftDamage,
            CastTrigger = "staff_lightningshot",
            Describe = level => Loc.F("spell_void_rift_desc", VoidRiftRange, VoidRiftDuration, 
                Progression.Dmg(VoidRiftDamage, level), VoidRiftTickInterval),
            Cast = CastVoidRift
        };

        public static readonly Spell TimeDilation = new Spell
        {
            Id = "time_dilation",
            UnlockLevel = 40,
            Cooldown = 35f,
            ResourceCost = 35f,
            CastTime = 1.0f,
            HoldChannelPose = true,
            ChannelFx = FxKind.TimeDilationCharge,
            ChannelCancelFx = FxKind.TimeDilationChargeCancel,
            BaseDamage = 0f,
            CastTrigger = "staff_shield",
            Describe = _ => Loc.F("spell_time_dilation_desc", TimeDilationRadius, TimeDilationDuration),
            Cast = CastTimeDilation
        };

        /// <summary>
        /// Cooldown and BlockReason come from VoidPortal, so the portal's own rules decide when the
        /// cast is refused.
        /// </summary>
        public static readonly Spell VoidPortalSpell = new Spell
        {
            Id = "void_portal",
            UnlockLevel = 50,
            Cooldown = VoidPortal.Cooldown,
            ResourceCost = 55f,
            CastTime = 1.6f,
            HoldChannelPose = true,
            ChannelFx = FxKind.VoidPortalCharge,
            ChannelCancelFx = FxKind.VoidPortalChargeCancel,
            BaseDamage = 0f,
            CastTrigger = "staff_trollsummon",
            BlockReason = VoidPortal.BlockReason,
            Describe = _ => Loc.F("spell_void_portal_desc",
                VoidPortal.Duration),
            Cast = (player, level) => { VoidPortal.Place(player); }
        };

        /// <summary>
        /// MageSpecializations.VoidBolt appears first in the list, so this class shares that bolt
        /// rather than defining its own.
        /// </summary>
        public static readonly Spell[] Spells =
        {
            MageSpecializations.VoidBolt,
            VoidBlink,
            VoidRift,
            TimeDilation,
            VoidPortalSpell
        };

        private static void CastVoidBlink(Player player, int level)
        {
            Vector3 origin = player.transform.position;
            Vector3 direction = Effects.AimDirection(player);
            // Flattened so the blink stays horizontal wherever the camera points. When almost
            // nothing is left, for example when aiming straight up or down, the body's forward
            // direction is used.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
                direction = player.transform.forward;
            direction.Normalize();

            Vector3 dest = Effects.SafeMovementSurface(origin, direction, VoidBlinkRange);
            // A destination closer than 0.5 m is treated as blocked, and the cast ends without
            // playing the effect or moving the player.
            if (Vector3.Distance(origin, dest) < 0.5f)
                return;

            SpellFx.PlayShared(FxKind.VoidBlink, origin, dest);

            // Riposiziona direttamente giocatore e rigidbody sulla destinazione.
            Quaternion rot = player.transform.rotation;
            player.InvalidateCachedLiquidDepth();
            player.transform.SetPositionAndRotation(dest, rot);
            if (player.m_body != null)
            {
                // The rigidbody is moved along with the transform and its velocity is zeroed, so
                // physics does not carry old momentum into the new spot.
                player.m_body.position = dest;
                player.m_body.linearVelocity = Vector3.zero;
                player.m_body.WakeUp();
            }
            // Sets the tracked peak air altitude to the landing height, so airborne tracking after
            // the blink starts from the destination.
            player.m_maxAirAltitude = dest.y;
            player.ResetCloth();
        }

        private static void CastVoidRift(Player player, int level)
        {
            Vector3 direction = Effects.AimDirection(player);
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
                direction = player.transform.forward;
            direction.Normalize();

            // The rift is a flat segment that starts 1.2 m ahead of the cast origin and ends 16 m
            // further along the aim.
            Vector3 start = Effects.CastOrigin(player) + direction * 1.2f; // just ahead of her
            Vector3 end = start + direction * VoidRiftRange;

            SpellFx.PlayShared(FxKind.VoidRift, start, end);
            // Runs on Plugin.Instance so the effect outlives this call. The captured start and end
            // fix the rift's position for its whole duration.
            Plugin.Instance.StartCoroutine(VoidRiftRoutine(player, level, start, end));
        }

        private static IEnumerator VoidRiftRoutine(Player player, int level,
            Vector3 start, Vector3 end)
        {
            // Damage is computed once at cast time, so a modifier that changes while the rift is
            // open does not affect its ticks.
            float damage = Progression.Dmg(VoidRiftDamage, level);
            damage = MageSpecializationEffects.ModifyDamage(player, damage);
            float elapsed = 0f;
            float nextPull = 0f;
            float nextDamage = 0f;
            // Both schedules start at zero, so the first frame pulls and damages at once. With the
            // inclusive bound and a 5 s duration, damage ticks at 0, 0.85, 1.70, 2.55, 3.40 and
            // 4.25 s, which is six ticks.
            while (elapsed <= VoidRiftDuration)
            {
                if (player == null || player.IsDead())
                    yield break;
                if (elapsed >= nextPull)
                {
                    // The schedule advances by one interval per frame. After a long frame, the
                    // missed pulls run on the following frames instead of being dropped.
                    nextPull += VoidRiftPullInterval;
                    ApplyRiftPullOwned(start, end);
                    // The local call moves only enemies this peer owns, and the broadcast lets the
                    // other peers move theirs.
                    Network.BroadcastVoidRiftPull(start, end);
                }
                if (elapsed >= nextDamage)
                {
                    nextDamage += VoidRiftTickInterval;
                    DamageInsideRift(player, start, end, damage);
                }
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Finds enemies in a sphere around the midpoint that is large enough to hold the whole
        /// segment (8 + 2.4 = 10.4 m). It then keeps only those whose center point lies within 2.4
        /// m of the segment, which amounts to a capsule test.
        /// </summary>
        private static void DamageInsideRift(Player player, Vector3 start, Vector3 end, float damage)
        {
            Vector3 center = (start + end) * 0.5f;
            float searchRadius = VoidRiftRange / 2f + VoidRiftWidth;

            foreach (var ch in Effects.EnemiesInRange(center, searchRadius, player))
            {
                var pos = ch.GetCenterPoint();
                if (DistanceToSegment(pos, start, end) > VoidRiftWidth)
                    continue;

                // No knockback on a rift tick: the rift's pull handles crowd control.
                Effects.DealDamage(player, ch,
                    new HitData.DamageTypes { m_damage = damage },
                    "SE_Norns_VoidSlow", 0f);
            }
        }

        // Pulls enemies near the rift center toward it. Only the owner of each enemy's ZDO
        // applies the push, so the same call can run on every peer.
        public static void ApplyRiftPullOwned(Vector3 start, Vector3 end)
        {
            Vector3 center = (start + end) * 0.5f;
            foreach (var ch in Effects.EnemiesInRange(center, VoidRiftPullRadius, null))
            {
                if (ch == null || ch.m_nview == null || !ch.m_nview.IsOwner())
                    continue;
                Vector3 toCenter = center - ch.transform.position;
                toCenter.y = 0f;
                float distance = toCenter.magnitude;
                // Within 0.35 m of the center nothing is pushed, which also avoids dividing by a
                // near-zero distance below.
                if (distance < 0.35f)
                    continue;
                // For example, an enemy 5 m away gives t = 0.5 and a force of Lerp(20, 38, 0.5) =
                // 29. At 10 m or more, t clamps to 0 and the force is 20.
                float t = 1f - Mathf.Clamp01(distance / VoidRiftPullRadius);
                float force = Mathf.Lerp(VoidRiftPullAtEdge, VoidRiftPullAtCenter, t);
                Effects.PushOwned(ch, toCenter / distance, force);
            }
        }

        private static void CastTimeDilation(Player player, int level)
        {
            // Time Dilation: creates a time bubble where all enemies are slowed
            Vector3 aim = Effects.AimPoint(player, TimeDilationRange);
            // The bubble's center sits 0.06 m above the surface point under the aim, which is at
            // most 25 m away.
            Vector3 center = Effects.SurfacePoint(aim) + Vector3.up * 0.06f;

            SpellFx.PlayShared(FxKind.TimeDilation, center, center);

            Plugin.Instance.StartCoroutine(TimeDilationRoutine(player, center));
        }

        private static IEnumerator TimeDilationRoutine(Player player, Vector3 center)
        {
            // With 0.75 s spacing and a 10 s duration, the loop runs 14 times (elapsed 0 to 9.75).
            // Each pass re-sends the zone and re-applies the slow.
            float interval = 0.75f;
            float elapsed = 0f;

            while (elapsed < TimeDilationDuration)
            {
                if (player == null || player.IsDead())
                    yield break;

                // Applies the zone locally and sends its center to the other peers.
                MageSpecializationEffects.ReceiveTimeDilation(center);
                Network.BroadcastTimeDilation(center);
                // A near-zero hit on every enemy in range applies the slow status.
                foreach (var ch in Effects.EnemiesInRange(center,
                    TimeDilationRadius, player))
                {
                    Effects.DealDamage(player, ch,
                        new HitData.DamageTypes { m_spirit = 0.01f },
                        "SE_Norns_TimeDilationSlow", 0f);
                }

                // elapsed counts fixed intervals rather than measured time, so the pass count
                // stays at 14 even when frames run long.
                yield return new WaitForSeconds(interval);
                elapsed += interval;
            }
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the result to its ends. For start
        /// (0,0,0), end (10,0,0) and point (12,0,3), the ratio is 120/100 = 1.2, which clamps to 1
        /// and gives (10,0,0). A segment shorter than about 0.03 m returns start to avoid dividing
        /// by near zero.
        /// </summary>
        private static Vector3 ClosestPoint(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 line = end - start;
            float lengthSq = line.sqrMagnitude;
            if (lengthSq < 0.001f)
                return start;
            return start + line * Mathf.Clamp01(Vector3.Dot(point - start, line) / lengthSq);
        }

        /// <summary>
        /// DamageInsideRift compares this distance against the 2.4 m rift width.
        /// </summary>
        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            return Vector3.Distance(point, ClosestPoint(point, start, end));
        }
    }
}
