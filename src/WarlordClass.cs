/*
 * Implements the Warlord's five Fury-cost spells and the local bookkeeping for the statuses they
 * grant. Every standard, whether cast directly or created by Sundering or Muster, goes through
 * PlantStandardAt. That starts a coroutine that pulses every 0.8 seconds; each pulse applies the
 * standard locally, broadcasts it, and for Sundering also damages enemies. ReceiveStandard records
 * when and where each kind last held the player, and UpdateLocalStandards removes a status once no
 * pulse has come for 1.6 seconds. The Fury aura follows the same pattern with a broadcast tier,
 * ReceiveAura and UpdateLocalAura.
 */
using System.Collections;
using UnityEngine;

namespace Norns
{
    // WARLORD — the Berserker specialization: planted Standards and the Muster signature
    // ability, both paid with Fury.
    public static class WarlordClass
    {
        /// <summary>
        /// The four values double as indexes into the four-slot LastPulse and LastCenter arrays and
        /// are sent as ints in the standard broadcast, so their order is part of that mapping.
        /// </summary>
        public enum StandardKind { Rally, Warding, Sundering, WarbandStands }

        // Standards (Rally 8m/14s, Warding 8m/14s, Sundering 8m/12s, WarbandStands 15m/12s).
        public const float StandardRadius = 8f;
        public const float StandardDuration = 14f;
        public const float SunderingDuration = 12f;
        /// <summary>
        /// Equals the AuraRadius used in ReceiveAura.
        /// </summary>
        public const float WarbandStandsRadius = 15f;
        public const float WarbandStandsDuration = 12f;

        // Sundering targets a visible point ahead.
        public const float SunderingCastRange = 14f;
        public const float SunderingImpactRadius = 4.5f;
        /// <summary>
        /// Applied on every 0.8-second pulse, so a 12-second standard deals 15 ticks of the
        /// level-scaled value.
        /// </summary>
        private const float SunderingTickDamage = 6f;
        private const float SunderingImpactDamage = 36f;

        // Muster (15s, standards at +50% radius, +18% damage per member up to five members,
        // 100 Fury, 100s cooldown).
        public const float MusterDuration = 15f;
        public const float MusterRadiusScale = 1.5f;
        public const float MusterCastRange = 16f;
        public const float MusterImpactRadius = 6f;
        public const float MusterMemberBonus = 0.18f;
        public const int MusterMaximumMembers = 5;
        private const float MusterAssaultDamage = 70f;
        /// <summary>
        /// Static, so one Muster is tracked at a time. IsMustering is true only for that player and
        /// only until this time.
        /// </summary>
        private static float _musterUntil;
        private static Player _musterPlayer;

        private const float PulseInterval = 0.8f;

        /// <summary>
        /// Status removal targets Player.m_localPlayer, while the Muster owner is set to the player
        /// passed in.
        /// </summary>
        public static void ResetState(Player player)
        {
            _musterPlayer = player;
            _musterUntil = 0f;
            ClearLocalStandards(Player.m_localPlayer);
            _auraTier = 0;
            _auraSeenAt = 0f;
            ClearAuraStatus(Player.m_localPlayer);
        }

        public static bool IsMustering(Player player) =>
            player != null && player == _musterPlayer && Time.time < _musterUntil;

        // ---- Muster ------------------------------------------------------

        private static void CastMuster(Player player, int level)
        {
            _musterPlayer = player;
            _musterUntil = Time.time + MusterDuration;
            PassiveEffects.ApplyMuster(player);
            SpellFx.PlayShared(FxKind.Muster, player.transform.position, player.transform.position);

            // A completed Muster creates, in addition to its impact, BOTH Battle Standards for
            // its duration at +50% radius.
            float standardRadius = StandardRadius * MusterRadiusScale;
            PlantStandard(player, StandardKind.Rally, MusterDuration, standardRadius);
            PlantStandard(player, StandardKind.Warding, MusterDuration, standardRadius);

            Vector3 impactCenter = Effects.SurfacePoint(Effects.AimPoint(player, MusterCastRange));
            // The 12-meter standard radius (8 × 1.5) is also the range within which Muster members
            // are counted.
            int members = CountMusterMembers(player, standardRadius);
            // Members run from 1 to 5, so the factor runs from 1 to 1.72. Three members give 1 + 2
            // × 0.18 = 1.36 times the level-scaled damage.
            float musterFactor = 1f + (members - 1) * MusterMemberBonus;
            float musterDamage = Progression.Dmg(MusterAssaultDamage, level) * musterFactor;

            // The member count and impact radius are packed into the effect's second vector
            // argument in place of a position.
            SpellFx.PlayShared(FxKind.MusterAssault, impactCenter, new Vector3(members, MusterImpactRadius, 0f));
            // Enemies near the aim point, not around the caster, take the blunt hit.
            foreach (Character enemy in Effects.EnemiesInRange(impactCenter, MusterImpactRadius, player))
                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = musterDamage }, null, 0f, 1.35f);
        }

        // ---- Sundering ----------------------------------------------------

        /// <summary>Strikes an aimed point and plants a Sundering Standard there.</summary>
        private static void CastSundering(Player player, int level)
        {
            // The aim point is placed on the surface, so both the burst and the standard sit on
            // the ground.
            Vector3 center = Effects.SurfacePoint(Effects.AimPoint(player, SunderingCastRange));
            SpellFx.PlayShared(FxKind.SunderingStrike, center, new Vector3(SunderingImpactRadius, 0f, 0f));

            // Sundering Strike BURST — one instantaneous hit at cast.
            float strikeDamage = Progression.Dmg(SunderingImpactDamage, level);
            foreach (Character enemy in Effects.EnemiesInRange(center, SunderingImpactRadius, player))
                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_blunt = strikeDamage }, "SE_Norns_Sundered", 0f, 1.5f);

            // A 12s Sundering Standard at the impact point damages enemies inside it every pulse.
            PlantStandardAt(player, StandardKind.Sundering, center, SunderingDuration, StandardRadius);
        }

        private static int CountMusterMembers(Player player, float radius)
        {
            int count = 1; // the caster
            foreach (Player ally in Player.GetAllPlayers())
            {
                if (ally == null || ally == player || ally.IsDead()) continue;
                // Hostile players are skipped. Living allies within the radius each add one.
                if (BaseAI.IsEnemy(player, ally)) continue;
                if (Vector3.Distance(ally.transform.position, player.transform.position) > radius) continue;
                count++;
            }
            // Owned warband spirits in the same radius are added before the clamp, so spirits can
            // fill the five places.
            count += WarbandSpirit.CountOwnedNear(player, player.transform.position, radius);
            return Mathf.Clamp(count, 1, MusterMaximumMembers);
        }

        // ---- Standards ---------------------------------------------------

        private static void PlantStandard(Player player, StandardKind kind, float duration, float radius = StandardRadius)
        {
            if (player == null) return;
            // A standard planted on the caster is fixed to the surface below the cast position and
            // does not follow the caster.
            Vector3 center = Effects.SurfacePoint(player.transform.position);
            PlantStandardAt(player, kind, center, duration, radius);
        }

        /// <summary>Plants an un-moving standard at a chosen point. The center is fixed at cast
        /// time (stationary), the canonical pulse loop keeps the field active for the full
        /// standard duration on every client, and each pulse's buff has a grace longer than the
        /// pulse interval so there is no flicker.</summary>
        private static void PlantStandardAt(Player player, StandardKind kind, Vector3 center, float duration, float radius = StandardRadius)
        {
            if (player == null) return;
            SpellFx.PlayShared(FxKindFor(kind), center, center);
            // The coroutine runs on the plugin instance, so it outlives this call.
            Plugin.Instance.StartCoroutine(StandardRoutine(player, kind, center, duration, radius));
        }

        private static IEnumerator StandardRoutine(Player player, StandardKind kind, Vector3 center, float duration, float radius)
        {
            // The level is read once, so Sundering ticks keep the cast-time level for the
            // standard's whole life.
            int level = ClassSystem.GetLevel(player);
            float elapsed = 0f;
            // Pulses start at once and repeat every 0.8 seconds while elapsed is under duration.
            // 14 seconds gives 18 pulses (0 to 13.6), 12 gives 15, and Muster's 15 gives 19.
            while (elapsed < duration)
            {
                // Stops early if the caster is destroyed, dies or is no longer a Berserker; the
                // status then expires through the grace check.
                if (player == null || player.IsDead()) yield break;
                if (ClassSystem.GetClass(player) != PlayerClass.Berserker) yield break;

                // Applies the pulse to the local player here, then broadcasts it with the kind as
                // an int.
                ReceiveStandard(center, kind, radius);
                Network.BroadcastStandard(center, (int)kind, radius);

                if (kind == StandardKind.Sundering)
                    PunishInsideStandard(player, center, radius, level);

                yield return new WaitForSeconds(PulseInterval);
                elapsed += PulseInterval;
            }
        }

        private static void PunishInsideStandard(Player player, Vector3 center, float radius, int level)
        {
            // Each tick deals untyped damage scaled to the cast level and applies the Sundered
            // status.
            float damage = Progression.Dmg(SunderingTickDamage, level);
            foreach (Character enemy in Effects.EnemiesInRange(center, radius, player))
                Effects.DealDamage(player, enemy, new HitData.DamageTypes { m_damage = damage }, "SE_Norns_Sundered", 0f, 1f);
        }

        public static void ReceiveStandard(Vector3 center, StandardKind kind, float radius)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.m_seman == null) return;
            if (kind == StandardKind.Sundering) return; // the Sundering standard grants allies no status
            string status = BerserkerSpecializationEffects.StandardStatusFor(kind);
            if (string.IsNullOrEmpty(status)) return;

            int index = (int)kind;
            // Rejects any kind value outside the four slots before indexing the arrays.
            if (index < 0 || index >= LastPulse.Length) return;
            // Leaving the radius removes the status at once instead of waiting for the grace
            // period. Only the standard that last kept it does so: another of the same kind may
            // still hold the player.
            if (Vector3.Distance(local.transform.position, center) > radius)
            {
                // If a different standard of this kind refreshed the slot last, leaving this one
                // leaves the status alone. For example, a player between two Rally standards loses
                // Rally only on leaving the one that last refreshed it.
                if (LastPulse[index] > 0f && LastCenter[index] != center) return;
                LastPulse[index] = 0f;
                local.m_seman.RemoveStatusEffect(status.GetStableHashCode(), true);
                return;
            }
            // Stamping the time and center lets UpdateLocalStandards expire the status, and lets
            // the out-of-radius check tell which standard owns the slot.
            LastPulse[index] = Time.time;
            LastCenter[index] = center;
            // Adds only when absent, so repeated pulses do not stack or restart the status.
            if (!local.m_seman.HaveStatusEffect(status.GetStableHashCode()))
                local.m_seman.AddStatusEffect(status.GetStableHashCode(), true);
        }

        private static readonly float[] LastPulse = new float[4];
        private static readonly Vector3[] LastCenter = new Vector3[4];
        /// <summary>
        /// 1.6 seconds is two pulse intervals, so one missed pulse does not drop the status.
        /// </summary>
        private const float StandardGrace = 1.6f; // longer than PulseInterval → no flicker

        /// <summary>
        /// Needs regular calls on the local client. A slot whose last pulse is more than 1.6
        /// seconds old is reset to 0 and its status removed.
        /// </summary>
        public static void UpdateLocalStandards(Player local)
        {
            if (local == null || local.m_seman == null) return;
            for (int i = 0; i < LastPulse.Length; i++)
            {
                if (LastPulse[i] <= 0f) continue;
                if (Time.time - LastPulse[i] <= StandardGrace) continue;
                LastPulse[i] = 0f;
                string status = BerserkerSpecializationEffects.StandardStatusFor((StandardKind)i);
                if (!string.IsNullOrEmpty(status))
                    local.m_seman.RemoveStatusEffect(status.GetStableHashCode(), true);
            }
        }

        /// <summary>Clears all standard statuses from the local player.</summary>
        public static void ClearLocalStandards(Player local)
        {
            // Resets every slot even with no local player, so stale times cannot trigger a removal
            // later.
            for (int i = 0; i < LastPulse.Length; i++)
            {
                LastPulse[i] = 0f;
                string status = BerserkerSpecializationEffects.StandardStatusFor((StandardKind)i);
                if (local != null && local.m_seman != null && !string.IsNullOrEmpty(status))
                    local.m_seman.RemoveStatusEffect(status.GetStableHashCode(), true);
            }
        }

        /// <summary>
        /// Every kind other than the first three maps to the WarbandStands effect, including values
        /// outside the enum.
        /// </summary>
        private static FxKind FxKindFor(StandardKind kind) => kind switch
        {
            StandardKind.Rally => FxKind.RallyStandard,
            StandardKind.Warding => FxKind.WardingStandard,
            StandardKind.Sundering => FxKind.SunderingStandard,
            _ => FxKind.WarbandStands,
        };

        // ---- Warlord's Fury aura ------------------------------------------
        //
        // Four tiers, each a separate status; only one of them is active at a time.

        private static float _nextAuraPulse;
        private static float _auraSeenAt;
        private static int _auraTier; // 0 none, 1..4 the active aura tier
        private const float AuraPulseInterval = 0.8f;

        /// <summary>
        /// Runs on the Warlord's client every 0.8 seconds and broadcasts the tier for the current
        /// normalized Fury. It never applies the aura to the caster.
        /// </summary>
        public static void UpdateAura(Player player)
        {
            if (!BerserkerSpecializationEffects.IsSpecialized(player, BerserkerSpecialization.Warlord)) return;
            if (player.IsDead() || Time.time < _nextAuraPulse) return;
            _nextAuraPulse = Time.time + AuraPulseInterval;

            int tier = BerserkerSpecializationEffects.WarlordAuraTierFor(BerserkerFury.Normalized);
            Network.BroadcastWarlordAura(player.transform.position, tier);
        }

        public static void ReceiveAura(Vector3 center, int tier)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.m_seman == null || local.IsDead()) return;
            // A Warlord does not receive the aura.
            if (BerserkerSpecializationEffects.IsSpecialized(local, BerserkerSpecialization.Warlord)) return;
            const float AuraRadius = 15f; // the widest Warlord standard radius (Warband Stands)
            if (Vector3.Distance(local.transform.position, center) > AuraRadius) return;

            // Refreshes the last-seen time even when the tier is unchanged, which keeps
            // UpdateLocalAura from clearing it.
            _auraSeenAt = Time.time;
            ApplyAuraTier(local, tier);
        }

        private static void ApplyAuraTier(Player local, int tier)
        {
            // An unchanged tier needs no work. Otherwise all tier statuses are cleared first, so
            // at most one stays active.
            if (tier == _auraTier) return;
            ClearAuraStatus(local);
            _auraTier = tier;
            string status = BerserkerSpecializationEffects.WarlordAuraStatus(tier);
            if (!string.IsNullOrEmpty(status))
                local.m_seman.AddStatusEffect(status.GetStableHashCode(), true);
        }

        private static void ClearAuraStatus(Player local)
        {
            if (local?.m_seman == null) return;
            // Tiers are numbered from 1, matching _auraTier, where 0 means none.
            for (int t = 1; t <= BerserkerSpecializationEffects.WarlordAuraTiers; t++)
            {
                string status = BerserkerSpecializationEffects.WarlordAuraStatus(t);
                if (!string.IsNullOrEmpty(status))
                    local.m_seman.RemoveStatusEffect(status.GetStableHashCode(), true);
            }
        }

        public static void UpdateLocalAura(Player local)
        {
            // Drops the aura 1.6 seconds after the last received pulse, the same grace period used
            // for standards.
            if (_auraTier == 0) return;
            if (Time.time - _auraSeenAt <= StandardGrace) return;
            _auraTier = 0;
            ClearAuraStatus(local);
        }

        /// <summary>
        /// An 18-second cooldown: the 14-second standard plus 4 seconds without one.
        /// </summary>
        public static readonly Spell RallyStandard = new Spell
        {
            Id = "rally_standard", UnlockLevel = 10, Cooldown = StandardDuration + 4f,
            Resource = AbilityResource.Fury, ResourceCost = 18f, CastTime = 0f, BaseDamage = 0f,
            CastEmote = "challenge", CastTrigger = "gpower",
            Describe = _ => Loc.F("spell_rally_standard_desc", StandardDuration, StandardRadius, (BerserkerSpecializationEffects.RallyDamageBonus - 1f) * 100f),
            Cast = (p, _) => PlantStandard(p, StandardKind.Rally, StandardDuration),
        };

        /// <summary>
        /// A 24-second cooldown: 14 seconds of standard, then 10 seconds without.
        /// </summary>
        public static readonly Spell WardingStandard = new Spell
        {
            Id = "warding_standard", UnlockLevel = 20, Cooldown = StandardDuration + 10f,
            Resource = AbilityResource.Fury, ResourceCost = 28f, CastTime = 0f, BaseDamage = 0f,
            CastEmote = "challenge", CastTrigger = "gpower",
            Describe = _ => Loc.F("spell_warding_standard_desc", StandardDuration, StandardRadius, BerserkerSpecializationEffects.WardingArmor),
            Cast = (p, _) => PlantStandard(p, StandardKind.Warding, StandardDuration),
        };

        /// <summary>
        /// BaseDamage is the cast burst. The per-pulse tick damage appears only in the description.
        /// </summary>
        public static readonly Spell SunderingStandard = new Spell
        {
            Id = "sundering_standard", UnlockLevel = 30, Cooldown = SunderingDuration + 14f,
            Resource = AbilityResource.Fury, ResourceCost = 40f, CastTime = 0f, BaseDamage = SunderingImpactDamage,
            CastEmote = "challenge", CastTrigger = "gpower",
            Describe = lvl => Loc.F("spell_sundering_standard_desc", SunderingDuration, StandardRadius,
                BerserkerSpecializationEffects.SunderedSlow * 100f, Progression.Dmg(SunderingImpactDamage, lvl),
                Progression.Dmg(SunderingTickDamage, lvl), PulseInterval, SunderingCastRange),
            Cast = CastSundering,
        };

        /// <summary>
        /// A 60-second cooldown for a 12-second, 15-meter standard.
        /// </summary>
        public static readonly Spell TheWarbandStands = new Spell
        {
            Id = "the_warband_stands", UnlockLevel = 40, Cooldown = WarbandStandsDuration + 48f,
            Resource = AbilityResource.Fury, ResourceCost = 55f, CastTime = 0f, BaseDamage = 0f,
            CastEmote = "roar", CastTrigger = "gpower",
            Describe = _ => Loc.F("spell_the_warband_stands_desc", WarbandStandsDuration, WarbandStandsRadius,
                BerserkerSpecializationEffects.WarbandStandsArmor),
            Cast = (p, _) => PlantStandard(p, StandardKind.WarbandStands, WarbandStandsDuration, WarbandStandsRadius),
        };

        /// <summary>
        /// The cooldown is 15 + 85 = 100 seconds. The 1.5-second cast is channelled, and the 18 in
        /// the description equals MusterMemberBonus × 100.
        /// </summary>
        public static readonly Spell Muster = new Spell
        {
            Id = "muster", UnlockLevel = 50, Cooldown = MusterDuration + 85f,
            Resource = AbilityResource.Fury, ResourceCost = 100f, CastTime = 1.5f, BaseDamage = MusterAssaultDamage,
            ChannelEmote = "challenge", CastTrigger = "gpower",
            Describe = lvl => Loc.F("spell_muster_desc", MusterDuration, MusterRadiusScale,
                Progression.Dmg(MusterAssaultDamage, lvl), 18f,
                MusterMaximumMembers, MusterCastRange, MusterImpactRadius),
            Cast = CastMuster,
        };

        /// <summary>
        /// Lists the five spells in unlock order, from level 10 to level 50.
        /// </summary>
        public static readonly Spell[] Spells =
        {
            RallyStandard, WardingStandard, SunderingStandard, TheWarbandStands, Muster,
        };
    }
}
