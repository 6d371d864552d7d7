/*
 * Defines the five Fury spells of the Jotunn path as Spell entries, together with the cast
 * routines they point to. Each entry's Describe delegate builds its localized tooltip through
 * Loc.F from the same constants the cast uses. Tremor, Seismic Slam and Titan's Grasp read the
 * caster position, play shared effects, collect enemies with Effects.EnemiesInRange and deal
 * level-scaled blunt damage. Mountainform and Jotunn Form hand off to specialization and passive
 * effect code. ReleaseFormShockwave is a separate public entry that deals the form's shockwave
 * damage around a struck point.
 */
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Jotunn path (Fury): earth and stone.
    /// </summary>
    public static class JotunnClass
    {
        /// <summary>
        /// Describe passes the level-scaled damage first and the radius second, so the
        /// spell_tremor_desc pattern must use placeholder 0 for damage and placeholder 1 for
        /// radius.
        /// </summary>
        public static readonly Spell Tremor = new Spell
        {
            Id = "tremor",
            UnlockLevel = 10,
            Cooldown = 6f,
            Resource = AbilityResource.Fury,
            ResourceCost = 18f,
            CastTime = 0f,
            BaseDamage = TremorDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_tremor_desc", Progression.Dmg(TremorDamage, lvl), TremorRadius),
            Cast = CastTremor
        };

        /// <summary>
        /// Describe passes range before damage, the reverse of Tremor, so spell_seismic_slam_desc
        /// uses placeholder 0 for the 12 m range and placeholder 1 for damage.
        /// </summary>
        public static readonly Spell SeismicSlam = new Spell
        {
            Id = "seismic_slam",
            UnlockLevel = 20,
            Cooldown = 14f,
            Resource = AbilityResource.Fury,
            ResourceCost = 30f,
            CastTime = 0f,
            BaseDamage = SlamDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_seismic_slam_desc", SlamRange, Progression.Dmg(SlamDamage, lvl)),
            Cast = CastSeismicSlam
        };

        public static readonly Spell TitansGrasp = new Spell
        {
            Id = "titans_grasp",
            UnlockLevel = 30,
            Cooldown = 20f,
            Resource = AbilityResource.Fury,
            ResourceCost = 40f,
            CastTime = 0f,
            BaseDamage = GraspDamage,
            CastTrigger = null,
            Describe = lvl => Loc.F("spell_titans_grasp_desc", GraspRadius, Progression.Dmg(GraspDamage, lvl), GraspSlowDuration),
            Cast = CastTitansGrasp
        };

        /// <summary>
        /// BaseDamage is zero because the cast deals no damage. Describe ignores the level and
        /// turns the fractions into percents, 0.50 into 50 and 0.25 into 25.
        /// </summary>
        public static readonly Spell Mountainform = new Spell
        {
            Id = "mountainform",
            UnlockLevel = 40,
            Cooldown = 60f,
            Resource = AbilityResource.Fury,
            ResourceCost = 55f,
            CastTime = 0f,
            BaseDamage = 0f,
            CastEmote = "flex",
            CastTrigger = "gpower",
            Describe = _ => Loc.F("spell_mountainform_desc", MountainDuration, MountainDamageReduction * 100f, MountainSlow * 100f),
            Cast = CastMountainform
        };

        /// <summary>
        /// This is the only spell here with a cast time (1.5 s) and a full 100 Fury cost.
        /// CastJotunnForm deals no damage itself; FormShockwaveDamage is applied later through
        /// ReleaseFormShockwave.
        /// </summary>
        public static readonly Spell JotunnForm = new Spell
        {
            Id = "jotunn_form",
            UnlockLevel = 50,
            Cooldown = 100f,
            Resource = AbilityResource.Fury,
            ResourceCost = 100f,
            CastTime = 1.5f,
            BaseDamage = FormShockwaveDamage,
            ChannelEmote = "challenge",
            CastTrigger = "gpower",
            Describe = lvl => Loc.F("spell_jotunn_form_desc", FormDuration, FormShockwaveRadius, Progression.Dmg(FormShockwaveDamage, lvl), FormStaggerMultiplier),
            Cast = CastJotunnForm
        };

        /// <summary>
        /// Listed in unlock order, from level 10 to level 50.
        /// </summary>
        public static readonly Spell[] Spells =
        {
            Tremor,
            SeismicSlam,
            TitansGrasp,
            Mountainform,
            JotunnForm
        };

        public const float TremorRadius = 5f;
        public const float SlamRange = 12f;
        /// <summary>
        /// Half-width of the slam corridor: an enemy is hit when its center lies within 3.2 m of
        /// the line from the caster to the point 12 m ahead.
        /// </summary>
        public const float SlamWidth = 3.2f;
        public const float GraspRadius = 10f;
        public const float GraspSlowDuration = 4f;

        public const float MountainDuration = 12f;
        public const float MountainDamageReduction = 0.50f;
        public const float MountainSlow = 0.25f;

        public const float FormDuration = 15f;
        public const float FormShockwaveRadius = 4f;
        public const float FormStaggerMultiplier = 2f;

        /// <summary>
        /// The casts and the Spell entries above (BaseDamage and Describe) share these values, so
        /// the tooltip and the hit stay equal.
        /// </summary>
        private const float TremorDamage = 32f;
        private const float SlamDamage = 46f;
        private const float GraspDamage = 24f;
        private const float FormShockwaveDamage = 20f;
        /// <summary>
        /// Titan's Grasp interpolates its pull strength between these two values: 24 at the 10 m
        /// edge and 40 right next to the caster.
        /// </summary>
        private const float GraspPullAtEdge = 24f;
        private const float GraspPullAtCenter = 40f;
        private const float SwingChainSettle = 0.15f;

        // ---------------------------- Casts ------------------------------

        private static void CastTremor(Player player, int level)
        {
            Vector3 center = player.transform.position;
            BerserkerClass.TriggerWeaponSwing(player);
            SpellFx.PlayShared(FxKind.Tremor, center, center);

            // Every enemy within 5 m of the caster takes the same blunt damage, with no falloff
            // over distance.
            float damage = Progression.Dmg(TremorDamage, level);
            foreach (Character enemy in Effects.EnemiesInRange(center, TremorRadius, player))
            {
                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = damage }, staggerMultiplier: 18f, pushForce: 2.4f);
            }
        }

        private static void CastSeismicSlam(Player player, int level)
        {
            // The direction is flattened so the slam segment stays level with the caster even when
            // aiming up or down.
            Vector3 forward = FacingDirection(player);
            Vector3 start = player.transform.position;
            Vector3 end = start + forward * SlamRange;
            BerserkerClass.TriggerWeaponSwing(player);
            SpellFx.PlayShared(FxKind.SeismicSlam, start, end);

            float damage = Progression.Dmg(SlamDamage, level);
            // The search circle around the segment's midpoint must contain the whole corridor.
            // Half the range plus the width, 6 + 3.2 = 9.2 m, reaches the far end of the capsule;
            // each enemy then gets the exact test below.
            float searchRadius = SlamRange * 0.5f + SlamWidth;
            foreach (Character enemy in Effects.EnemiesInRange((start + end) * 0.5f, searchRadius, player))
            {
                // Measures from the enemy's center point, not its transform position, to the
                // nearest point on the segment.
                if (DistanceToSegment(enemy.GetCenterPoint(), start, end) <= SlamWidth)
                {
                    Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = damage }, staggerMultiplier: 48f, pushForce: 2f);
                }
            }
        }

        private static void CastTitansGrasp(Player player, int level)
        {
            Vector3 center = player.transform.position;
            BerserkerClass.TriggerWeaponSwing(player);
            SpellFx.PlayShared(FxKind.TitansGrasp, center, center);

            float damage = Progression.Dmg(GraspDamage, level);
            foreach (Character enemy in Effects.EnemiesInRange(center, GraspRadius, player))
            {
                // Every enemy in range gets the damage and the SE_Norns_TitansGrasp status effect
                // before any pull is applied.
                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = damage }, statusEffect: "SE_Norns_TitansGrasp");
            }

            // The local pull runs first, and then the same center is broadcast over the network.
            ApplyGraspPullOwned(center);
            Network.BroadcastTitanGrasp(center);
        }

        /// <summary>
        /// Needs only a center point and no Player object. It moves only characters whose network
        /// view this client owns and skips all others.
        /// </summary>
        public static void ApplyGraspPullOwned(Vector3 center)
        {
            foreach (Character enemy in Effects.EnemiesInRange(center, GraspRadius, null))
            {
                if (enemy == null || enemy.m_nview == null || !enemy.m_nview.IsOwner())
                    continue;
                Vector3 toCaster = center - enemy.transform.position;
                toCaster.y = 0f;
                float distance = toCaster.magnitude;
                // No pull is applied within 0.35 m, which also keeps the division by distance
                // below away from zero.
                if (distance < 0.35f)
                    continue;
                // Example: an enemy 5 m away gives proximity 0.5 and a pull of Lerp(24, 40, 0.5) =
                // 32. At 10 m or more, proximity is 0 and the pull is 24.
                float proximity = 1f - Mathf.Clamp01(distance / GraspRadius);
                float pull = Mathf.Lerp(GraspPullAtEdge, GraspPullAtCenter, proximity);
                Effects.PushOwned(enemy, toCaster / distance, pull);
            }
        }

        private static void CastMountainform(Player player, int level)
        {
            // Hands the effect to BerserkerSpecializationEffects and PassiveEffects, then shows a
            // localized message; nothing here targets enemies.
            BerserkerSpecializationEffects.BeginMountainform(player);
            PassiveEffects.ApplyMountainform(player);
            SpellFx.PlayShared(FxKind.Mountainform, player.transform.position, player.transform.position);
            XpSystem.Message(player, Loc.T("msg_mountainform"));
        }

        private static void CastJotunnForm(Player player, int level)
        {
            BerserkerSpecializationEffects.BeginJotunnForm(player);
            PassiveEffects.ApplyJotunnForm(player);
            SpellFx.PlayShared(FxKind.JotunnForm, player.transform.position, player.transform.position);
        }

        /// <summary>
        /// Returns without effect when player is null. The level is read from ClassSystem at call
        /// time rather than passed in.
        /// </summary>
        public static void ReleaseFormShockwave(Player player, Character struck, Vector3 point)
        {
            if (player == null)
            {
                return;
            }

            int level = ClassSystem.GetLevel(player);
            float damage = Progression.Dmg(FormShockwaveDamage, level);
            SpellFx.PlayShared(FxKind.JotunnShockwave, point, point);

            foreach (Character enemy in Effects.EnemiesInRange(point, FormShockwaveRadius, player))
            {
                // The struck character is left out, so only the enemies around it take shockwave
                // damage.
                if (enemy == struck)
                    continue;

                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = damage }, staggerMultiplier: 16f, pushForce: 1.6f);
            }
        }

        /// <summary>
        /// Example: aiming straight down flattens to zero length, below the 0.001 threshold, so the
        /// player's own forward direction is used instead.
        /// </summary>
        private static Vector3 FacingDirection(Player player)
        {
            Vector3 dir = Effects.AimDirection(player);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = player.transform.forward;
            }

            return dir.normalized;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to the range 0 to 1, so a projection
        /// past either end snaps to that end. A segment shorter than about 0.03 m returns start.
        /// </summary>
        private static Vector3 ClosestPoint(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 line = end - start;
            float lengthSq = line.sqrMagnitude;
            if (lengthSq < 0.001f)
            {
                return start;
            }

            float t = Mathf.Clamp01(Vector3.Dot(point - start, line) / lengthSq);
            return start + line * t;
        }

        /// <summary>
        /// Example: for a segment from (0,0,0) to (0,0,12) and the point (2,0,15), the projection
        /// clamps to the end, giving a distance of sqrt(4 + 9) ≈ 3.6, outside the 3.2 slam width.
        /// </summary>
        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            return Vector3.Distance(point, ClosestPoint(point, start, end));
        }
    }
}
