/*
 * Defines the necromancer's spells, the cast handlers behind them, their status effects, and a
 * charge effect that follows the caster's hand. Each handler plays a shared effect and turns a
 * level-scaled base damage into a final figure via Progression.Dmg, then
 * MageSpecializationEffects.ModifyDamage. Instant hits land right away; delayed or repeating work
 * runs as coroutines on Plugin.Instance and stops once the caster is gone or dead. Status effects
 * are attached by passing their name to Effects.DealDamage. RegisterStatusEffects must have
 * registered those names first, and AmplifyForCurse later checks for the Grave Chill one by name
 * hash.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public static class NecromancerClass
    {
        /// <summary>
        /// These names are the shared key: NewStatus hashes them into m_nameHash, DealDamage calls
        /// pass them to apply the effect, and AmplifyForCurse looks one up by the same stable hash,
        /// so renaming one must stay consistent everywhere.
        /// </summary>
        public const string WitheredName    = "SE_Norns_Withered";
        public const string GraveChillName  = "SE_Norns_GraveChill";
        public const string DeathSentenceName = "SE_Norns_DeathSentence";

        public const int RaiseDeadCount = 2;
        public const float ThrallDuration = 45f;
        public const int ThrallCap = 6;
        public const float BloomRange = 28f;
        public const float BloomRadius = 5f;
        public const float PlagueDuration = 6f;
        public const float PlagueInterval = 1f;
        public const float ChillRange = 25f;
        public const float ChillRadius = 12f;
        public const float ChillDuration = 16f;
        public const float ChillVulnerability = 0.35f;
        public const float SentenceRange = 12f;
        public const int SentenceTargets = 5;
        public const float SentenceDuration = 12f;
        public const float SentenceBlastRadius = 4f;
        public const int ArmyCount = 4;
        public const float ArmyDuration = 40f;

        /// <summary>
        /// Base values before scaling; the public figures shown in descriptions go through Damage,
        /// which applies level progression and then specialization modifiers.
        /// </summary>
        private const float WitherDamage = 26f;
        private const float BloomImpactDamage = 44f;
        private const float PlagueTickDamage = 9f;
        private const float SentenceBlastDamage = 70f;
        private const float ThrallBaseDamage = 16f;
        private const float ArmyThrallDamage = 22f;
        private const float ChillSlow = 0.30f;
        private const float WitherSlow = 0.18f;

        // ---------- plumbing ----------
        private static float Damage(float baseDamage, int level) =>
            MageSpecializationEffects.ModifyDamage(Player.m_localPlayer, Progression.Dmg(baseDamage, level));

        /// <summary>
        /// Returns damage unchanged unless the caster is a Dark-specialized mage and the target
        /// carries Grave Chill, in which case it is multiplied by 1.35 (e.g. 100 becomes 135).
        /// </summary>
        public static float AmplifyForCurse(Player caster, Character target, float damage)
        {
            if (caster == null || target == null || target.m_seman == null) return damage;
            if (!MageSpecializationEffects.IsSpecialized(caster, MageSpecialization.Dark)) return damage;
            if (!target.m_seman.HaveStatusEffect(GraveChillName.GetStableHashCode())) return damage;
            return damage * 1.35f;
        }

        /// <summary>
        /// Used as a spell's BlockReason: a non-null localized message prevents casting, null
        /// allows it. Thralls are refused when the thrall system is not ready or the caster already
        /// owns ThrallCap (6).
        /// </summary>
        private static string ThrallBlockReason(Player player)
        {
            if (!RisenThrall.Ready) return Loc.T("msg_thralls_unavailable");
            if (RisenThrall.CountOwned(player) >= ThrallCap) return Loc.T("msg_thralls_too_many");
            return null;
        }

        // ---------- spells ----------
        public static readonly Spell WitherBolt = new Spell
        {
            Id = "wither_bolt", UnlockLevel = 10, Cooldown = 3f, ResourceCost = 8f, CastTime = 1.15f,
            HoldChannelPose = true,
            ChannelFx = FxKind.WitherBoltCharge, ChannelCancelFx = FxKind.WitherBoltChargeCancel,
            BaseDamage = WitherDamage, CastTrigger = "staff_fireball0",
            Describe = (level) => Loc.F("spell_wither_bolt_desc", Damage(WitherDamage, level), (WitherDamage - 8f)),
            Cast = CastWitherBolt
        };

        public static readonly Spell RaiseDead = new Spell
        {
            Id = "raise_dead", UnlockLevel = 20, Cooldown = 24f, ResourceCost = 25f, CastTime = 1f,
            HoldChannelPose = true,
            ChannelFx = FxKind.RaiseDeadCharge, ChannelCancelFx = FxKind.RaiseDeadChargeCancel,
            BaseDamage = ThrallBaseDamage, CastTrigger = "staff_trollsummon", BlockReason = ThrallBlockReason,
            Describe = (level) => Loc.F("spell_raise_dead_desc", RaiseDeadCount, ThrallDuration,
                Damage(ThrallBaseDamage, level), ThrallCap),
            Cast = CastRaiseDead
        };

        public static readonly Spell CorpseBloom = new Spell
        {
            Id = "corpse_bloom", UnlockLevel = 30, Cooldown = 14f, ResourceCost = 28f, CastTime = 0.8f,
            HoldChannelPose = true,
            ChannelFx = FxKind.CorpseBloomCharge, ChannelCancelFx = FxKind.CorpseBloomChargeCancel,
            BaseDamage = BloomImpactDamage, CastTrigger = "staff_fireball1",
            Describe = (level) => Loc.F("spell_corpse_bloom_desc", BloomRadius, Damage(BloomImpactDamage, level), Damage(PlagueTickDamage, level),
                PlagueInterval, PlagueDuration),
            Cast = CastCorpseBloom
        };

        public static readonly Spell GraveChill = new Spell
        {
            Id = "grave_chill", UnlockLevel = 40, Cooldown = 30f, ResourceCost = 32f, CastTime = 0.9f,
            HoldChannelPose = true,
            ChannelFx = FxKind.GraveChillCharge, ChannelCancelFx = FxKind.GraveChillChargeCancel,
            BaseDamage = 0f, CastTrigger = "staff_shield",
            Describe = (_) => Loc.F("spell_grave_chill_desc", ChillRadius, ChillDuration, ChillSlow * 100f, ChillVulnerability * 100f),
            Cast = CastGraveChill
        };

        public static readonly Spell DeathSentence = new Spell
        {
            Id = "death_sentence", UnlockLevel = 50, Cooldown = 40f, ResourceCost = 40f, CastTime = 1.2f,
            HoldChannelPose = true,
            ChannelFx = FxKind.DeathSentenceCharge, ChannelCancelFx = FxKind.DeathSentenceChargeCancel,
            BaseDamage = SentenceBlastDamage, CastTrigger = "staff_lightningshot",
            Describe = (level) => Loc.F("spell_death_sentence_desc", SentenceTargets, SentenceRange, SentenceDuration,
                Damage(SentenceBlastDamage, level), SentenceBlastRadius),
            Cast = CastDeathSentence
        };

        public static readonly Spell ArmyOfTheDead = new Spell
        {
            Id = "army_of_the_dead", UnlockLevel = 50, Cooldown = 120f, ResourceCost = 70f, CastTime = 2.5f,
            HoldChannelPose = true,
            ChannelFx = FxKind.ArmyOfTheDeadCharge, ChannelCancelFx = FxKind.ArmyOfTheDeadChargeCancel,
            BaseDamage = ArmyThrallDamage, CastTrigger = "staff_trollsummon", BlockReason = ThrallBlockReason,
            Describe = (level) => Loc.F("spell_army_of_the_dead_desc", ArmyCount, ArmyDuration,
                Damage(ArmyThrallDamage, level)),
            Cast = CastArmyOfTheDead
        };

        /// <summary>
        /// Army of the Dead is defined above but is not part of this array.
        /// </summary>
        public static readonly Spell[] Spells = { WitherBolt, RaiseDead, CorpseBloom, GraveChill, DeathSentence };

        // ---------- cast handlers ----------
        private static void CastWitherBolt(Player player, int level)
        {
            // L'impatto è ritardato al tempo di volo del proiettile (SpellFx.BoltTravelTime).
            Vector3 from = Effects.CastOrigin(player);
            // Aim point is limited to 40 m; the bolt effect travels from the cast origin to it and
            // the damage is applied later by WitherImpact.
            Vector3 point = Effects.AimPoint(player, 40f);
            SpellFx.PlayShared(FxKind.WitherBolt, from, point);
            Plugin.Instance.StartCoroutine(WitherImpact(player, level, from, point));
        }

        private static IEnumerator WitherImpact(Player player, int level, Vector3 origin, Vector3 point)
        {
            // Waits the same travel time the visual uses, so damage lands when the bolt arrives;
            // the caster may have vanished in the meantime, hence the null check.
            yield return new WaitForSeconds(SpellFx.BoltTravelTime(origin, point));
            if (player == null) yield break;
            float damage = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(WitherDamage, level));
            float radius = MageSpecializationEffects.Radius(player, 2.2f);
            // Only the first enemy returned within the (specialization-adjusted) 2.2 m radius is
            // hit; the break after one DealDamage makes this a single-target bolt that also
            // applies Withered.
            foreach (var e in Effects.EnemiesInRange(point, radius, player))
            {
                Effects.DealDamage(player, e, new HitData.DamageTypes { m_damage = damage },
                    WitheredName, 0f, 1f, 0f);
                break;
            }
        }

        private static void CastRaiseDead(Player player, int level)
        {
            Vector3 point = player.transform.position;
            SpellFx.PlayShared(FxKind.RaiseDead, point, point);
            RaiseThralls(player, level, RaiseDeadCount, ThrallBaseDamage, ThrallDuration);
        }

        /// <summary>
        /// Shared by Raise Dead and Army of the Dead. Damage is computed once for the batch;
        /// thralls are spread in a fan in front of the caster, and the cap is rechecked before each
        /// one, so fewer than count may appear.
        /// </summary>
        private static void RaiseThralls(Player player, int level, int count, float baseDamage, float duration)
        {
            float damage = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(baseDamage, level));
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // Flattening the forward vector can leave it near zero when the player looks straight
            // up or down; world forward is used then so Normalize has a valid direction.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            for (int i = 0; i < count; i++)
            {
                if (RisenThrall.CountOwned(player) >= ThrallCap) break;
                // Angles are centred on the facing direction in 34 degree steps: for count 2 this
                // gives -17 and +17, for count 4 it gives -51, -17, 17 and 51, each placed 2.2 m
                // out and snapped to the surface.
                float angle = (i - (count - 1) * 0.5f) * 34f;
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * forward * 2.2f;
                Vector3 point = Effects.SurfacePoint(player.transform.position + offset);
                SpellFx.PlayShared(FxKind.RisenBurst, point, point);
                RisenThrall.Raise(player, point, damage, duration);
            }
        }

        private static void CastCorpseBloom(Player player, int level)
        {
            // Il bloom nasce nel punto mirato entro 28 m dal caster, alzato appena sopra la superficie.
            Vector3 center = Effects.SurfacePoint(Effects.AimPoint(player, BloomRange)) + Vector3.up * 0.08f;
            SpellFx.PlayShared(FxKind.CorpseBloom, center, center);
            float radius = MageSpecializationEffects.Radius(player, BloomRadius);
            // Initial burst damage hits every enemy in the radius once and applies Withered; the
            // lingering plague is handled separately by PlagueRoutine with the same centre and
            // radius.
            float impact = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(BloomImpactDamage, level));

            foreach (var e in Effects.EnemiesInRange(center, radius, player))
            {
                Effects.DealDamage(player, e, new HitData.DamageTypes { m_damage = impact },
                    WitheredName, 0f, 1f, 0f);
            }
            Plugin.Instance.StartCoroutine(PlagueRoutine(player, level, center, radius));
        }

        private static IEnumerator PlagueRoutine(Player player, int level, Vector3 center, float radius)
        {
            float tick = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(PlagueTickDamage, level));
            // Number of plague ticks is duration divided by interval, rounded, with at least one:
            // 6 / 1 gives 6 ticks. Each tick waits first, so the first plague damage comes one
            // interval after the burst.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(PlagueDuration / PlagueInterval));
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(PlagueInterval);
                // Stops the remaining ticks as soon as the caster is missing or dead; ticks
                // already dealt are not undone.
                if (player == null || player.IsDead()) yield break;
                foreach (var e in Effects.EnemiesInRange(center, radius, player))
                {
                    Effects.DealDamage(player, e, new HitData.DamageTypes { m_damage = tick },
                        WitheredName, 0f, 1f, 0f);
                }
            }
        }

        private static void CastGraveChill(Player player, int level)
        {
            // Come il bloom: il cerchio nasce nel punto mirato entro 25 m, alzato appena sopra la superficie.
            Vector3 center = Effects.SurfacePoint(Effects.AimPoint(player, ChillRange)) + Vector3.up * 0.06f;
            SpellFx.PlayShared(FxKind.GraveChill, center, center);
            Plugin.Instance.StartCoroutine(ChillRoutine(player, center));
        }

        /// <summary>
        /// Re-applies Grave Chill every 0.8 s to everything inside the circle for ChillDuration,
        /// about 20 pulses over 16 s. The 0.01 damage hit exists only to carry the status through
        /// DealDamage; enemies leaving the circle keep the status until it expires.
        /// </summary>
        private static IEnumerator ChillRoutine(Player player, Vector3 center)
        {
            // Radius is fixed at start, so a specialization change mid-effect does not resize the
            // circle.
            float radius = MageSpecializationEffects.Radius(player, ChillRadius);
            float elapsed = 0f;
            while (elapsed < ChillDuration)
            {
                if (player == null || player.IsDead()) yield break;
                foreach (var e in Effects.EnemiesInRange(center, radius, player))
                {
                    Effects.DealDamage(player, e, new HitData.DamageTypes { m_damage = 0.01f },
                        GraveChillName, 0f, 1f, 0f);
                }
                yield return new WaitForSeconds(0.8f);
                elapsed += 0.8f;
            }
        }

        private static void CastDeathSentence(Player player, int level)
        {
            Vector3 point = player.transform.position;
            SpellFx.PlayShared(FxKind.DeathSentence, point, point);
            // Up to SentenceTargets (5) enemies within 12 m of the caster are marked with Death
            // Sentence via a token 0.01 hit and remembered; extra enemies in range are ignored.
            var condemned = new List<Character>();
            foreach (var e in Effects.EnemiesInRange(point, SentenceRange, player))
            {
                Effects.DealDamage(player, e, new HitData.DamageTypes { m_damage = 0.01f },
                    DeathSentenceName, 0f, 1f, 0f);
                condemned.Add(e);
                if (condemned.Count >= SentenceTargets) break;
            }
            // Nothing is tracked when no enemy was marked, so no coroutine is started.
            if (condemned.Count == 0) return;
            Plugin.Instance.StartCoroutine(SentenceRoutine(player, level, condemned));
        }

        /// <summary>
        /// Polls the marked enemies every 0.2 s for up to 12 s, about 60 checks. When a marked
        /// enemy is dead or destroyed, a blast at its last recorded position hits enemies within 4
        /// m and applies Withered. The loop ends early once every mark is resolved.
        /// </summary>
        private static IEnumerator SentenceRoutine(Player player, int level, List<Character> condemned)
        {
            float blast = MageSpecializationEffects.ModifyDamage(player, Progression.Dmg(SentenceBlastDamage, level));
            // Positions are refreshed each poll while the target lives, so the blast uses the last
            // known spot even after the object itself is gone.
            var lastSeen = new Dictionary<Character, Vector3>();
            foreach (var c in condemned)
            {
                if (c != null) lastSeen[c] = c.transform.position;
            }

            for (float elapsed = 0f; elapsed < SentenceDuration && condemned.Count > 0; elapsed += 0.2f)
            {
                if (player == null || player.IsDead()) yield break;
                // Walks backwards so RemoveAt does not shift the indices still to be visited.
                for (int i = condemned.Count - 1; i >= 0; i--)
                {
                    Character c = condemned[i];
                    if (c != null && !c.IsDead())
                    {
                        lastSeen[c] = c.transform.position;
                        continue;
                    }

                    // The cast to object bypasses Unity's overloaded null check, so a destroyed
                    // character still finds its stored position. Only a missing entry falls back
                    // to zero.
                    Vector3 deathPoint = (object)c != null && lastSeen.TryGetValue(c, out Vector3 seen) ? seen : Vector3.zero;
                    condemned.RemoveAt(i);
                    // A zero position means no recorded position; such a target is dropped without
                    // a blast.
                    if (deathPoint == Vector3.zero) continue;

                    SpellFx.PlayShared(FxKind.DeathSentenceBlast, deathPoint, deathPoint);
                    foreach (var nearby in Effects.EnemiesInRange(deathPoint, SentenceBlastRadius, player))
                    {
                        Effects.DealDamage(player, nearby, new HitData.DamageTypes { m_damage = blast },
                            WitheredName, 0f, 1f, 0f);
                    }
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        private static void CastArmyOfTheDead(Player player, int level)
        {
            Vector3 point = player.transform.position;
            // Applies the passive part before raising four thralls; the thrall cap still applies
            // inside RaiseThralls.
            PassiveEffects.ApplyArmyOfTheDead(player);
            SpellFx.PlayShared(FxKind.ArmyOfTheDead, point, point);
            RaiseThralls(player, level, ArmyCount, ArmyThrallDamage, ArmyDuration);
            XpSystem.Message(player, Loc.T("msg_army_raised"));
        }

        // ---------- status effects ----------
        public static void RegisterStatusEffects(System.Action<StatusEffect> register)
        {
            // Withered lasts 6 s and slows by 18%, Grave Chill lasts as long as the chill field
            // and slows by 30%, Death Sentence only lasts as long as the sentence window and has
            // no slow. Negative speed modifiers slow.
            register(NewStatus(NecromancerClass.WitheredName, "withered", 6f, -WitherSlow));
            register(NewStatus(NecromancerClass.GraveChillName, "grave_chill", ChillDuration, -ChillSlow));
            register(NewStatus(NecromancerClass.DeathSentenceName, "death_sentence", SentenceDuration, 0f));
        }

        private static SE_Stats NewStatus(string name, string locKey, float ttl, float speedModifier)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_nameHash = name.GetStableHashCode();
            se.m_name = Loc.Token("status_" + locKey + "_name");
            se.m_tooltip = Loc.Token("status_" + locKey + "_tooltip");
            se.m_ttl = ttl;
            // The speed modifier is written only when it is meaningfully non-zero, so Death
            // Sentence keeps the SE_Stats default.
            if (Mathf.Abs(speedModifier) > 0.0001f) se.m_speedModifier = speedModifier;
            return se;
        }
    }

    /// <summary>
    /// Attached to a charge effect object: on enable it latches onto the right hand of the nearest
    /// player within 3.5 m, follows it each frame, and destroys itself after Lifetime seconds. All
    /// live instances are kept in a static list so a cancel can find the one closest to a position.
    /// </summary>
    public sealed class NecromancerChargeVfxController : MonoBehaviour
    {
        public float Lifetime = 2.6f;
        /// <summary>
        /// Kept in step with OnEnable/OnDisable, so destroyed or disabled instances leave the list.
        /// </summary>
        private static readonly List<NecromancerChargeVfxController> Active = new List<NecromancerChargeVfxController>();
        private Transform _handAnchor;
        private float _startedAt;

        private void OnEnable()
        {
            Active.Add(this);
            _startedAt = Time.time;
            // Resolved once when the object is enabled; if no humanoid player is close, the effect
            // stays where it spawned.
            _handAnchor = FindNearestRightHand(transform.position);
        }

        private void OnDisable() => Active.Remove(this);

        private void Update()
        {
            if (_handAnchor != null)
            {
                var target = _handAnchor.position + _handAnchor.forward * 0.15f;
                // Frame-rate independent smoothing: at 60 fps the factor is 1 - e^(-22/60), about
                // 0.31 of the remaining gap per frame, 15 cm in front of the hand.
                transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-Time.deltaTime * 22f));
            }
            // Lifetime acts as a safety timeout even when the charge is never cancelled
            // explicitly.
            if (Time.time - _startedAt >= Lifetime)
            {
                Destroy(gameObject);
            }
        }

        private static Transform FindNearestRightHand(Vector3 position)
        {
            Player player = null;
            // Only players closer than 3.5 m qualify; the nearest one wins.
            float best = 3.5f;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null) continue;
                float d = Vector3.Distance(position, candidate.transform.position);
                if (d >= best) continue;
                best = d;
                player = candidate;
            }
            if (player == null) return null;
            var animator = player.GetComponentInChildren<Animator>();
            // Bone lookup needs a humanoid rig, so any other animator yields no anchor.
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        /// <summary>
        /// Destroys only the single closest active charge effect within 3 m of the given position;
        /// nothing happens if none is that close.
        /// </summary>
        public static void CancelNearest(Vector3 position)
        {
            NecromancerChargeVfxController best = null;
            float bestDistance = 3f;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var candidate = Active[i];
                if (candidate == null) continue;
                float d = Vector3.Distance(candidate.transform.position, position);
                if (d >= bestDistance) continue;
                bestDistance = d;
                best = candidate;
            }
            if (best != null) Destroy(best.gameObject);
        }
    }
}
