/*
 * Runs the Berserker's passive and five spells from static state kept for one tracked player.
 * Spell Cast delegates set absolute Time.time deadlines or start coroutines. Harmony patches call
 * back into this class to scale outgoing melee, cut incoming damage and raise speed. EnsureState
 * clears every deadline whenever a different Player is passed in. Fury itself lives in
 * BerserkerFury: this class reads it for damage and speed, fills it when Rage Unbound starts and
 * empties it when Rage ends. Bloodstorm plays real weapon swings while the attack prefixes at the
 * end of the file block their hits, so only its pulses deal damage.
 */
using System.Collections;
using UnityEngine;
using HarmonyLib;

namespace Norns
{
    // The Berserker — a melee warrior fuelled by Fury, which builds in combat and
    // decays once the fighting stops.
    //
    // The Wrathbound Passive ties Fury to melee DAMAGE: -10% at zero Fury, rising
    // to a level-scaled bonus at full Fury (+20% at level 50). Fury also raises
    // movement speed, up to +15% at full Fury.
    //
    // Spellbook:
    //   level 10  Rending Blow     next melee hit deals extra slash damage
    //   level 20  War Cry          staggers nearby enemies + Fury
    //   level 30  Bloodstorm       spinning strikes that pulse damage around the player
    //   level 40  Bearskin         −40% damage taken + taunts nearby foes; light self-heal
    //   level 50  Rage Unbound     CAPSTONE: Fury fills and stays full, the Fury
    //                              damage bonus doubles and 15% lifesteal for 12s
    public static class BerserkerClass
    {
        public const string PassiveId = "wrathbound";

        // ── Tunables ────────────────────────────────────────────────────────────
        public const float RendingWindow = 8f;
        public const float RendingDamage = 34f;     // Progression.Dmg-scaled
        public const float WarCryRadius = 8f;
        public const float WarCryFuryGain = 50f;
        const float WarCryStagger = 10f;
        public const float BloodstormRadius = 5f;
        public const float BloodstormDamage = 28f;  // Progression.Dmg-scaled
        public const int BloodstormPulses = 3;
        public const float BloodstormDuration = 2.55f;
        /// <summary>
        /// 0.85 s between pulses (2.55 / 3). BloodstormRoutine uses it to schedule pulse timing.
        /// </summary>
        public const float BloodstormInterval = BloodstormDuration / BloodstormPulses;
        public const int BloodstormSpins = 4;
        /// <summary>
        /// Minimum gap in seconds before BloodstormRoutine may start another weapon swing. It is
        /// checked together with player.InAttack().
        /// </summary>
        const float SwingChainSettle = 0.15f;
        public const float BearskinDuration = 12f;
        public const float BearskinDamageReduction = 0.40f;
        public const float BearskinTauntRadius = 12f;
        public const float BearskinRegenPerSecond = 4f;
        const float BearskinTauntInterval = 1.5f;
        public const float RageDuration = 12f;
        public const float RageLifeSteal = 0.15f;       // +15%
        public const float RageBurstRadius = 6f;
        public const float RageBurstDamage = 40f;       // Progression.Dmg-scaled

        /// <summary>
        /// The one player whose timers below are valid. IsRageUnbound and BearskinRoutine compare
        /// against it by reference, and EnsureState clears every timer when it changes.
        /// </summary>
        static Player _statePlayer;
        /// <summary>
        /// Deadline and flat slash bonus for an armed Rending Blow. Both are zeroed together when
        /// the bonus is consumed.
        /// </summary>
        static float  _rendingUntil;
        static float  _rendingExtraDamage;
        static float  _bearskinUntil;
        static float  _rageUntil;
        /// <summary>
        /// Rage state from the previous Update, so Update can detect the single call where Rage
        /// ends and empty Fury once.
        /// </summary>
        static bool   _rageWasActive;
        /// <summary>
        /// Character whose melee and area attacks are blocked until _suppressAnimationAttackUntil.
        /// This keeps Bloodstorm's cosmetic swings from landing regular hits.
        /// </summary>
        static Player _animationAttackPlayer;
        static float  _suppressAnimationAttackUntil;

        public const float EmptyFuryPenalty = 0.10f;  // -10% melee at zero Fury
        public const float FullFurySpeedBonus = 0.15f; // +15% total movement at full Fury
        public const float RegenFuryThreshold = 50f;
        public const float RegenFuryHysteresis = 10f;
        public const float WrathboundRegenPerTick = 2f;

        public static string PassiveName => Loc.T("passive_wrathbound_name");
        public static string PassiveDescription(int level)
            => Loc.F("passive_wrathbound_desc", EmptyFuryPenalty * 100f, MaximumMeleeBonus(level) * 100f, FullFurySpeedBonus * 100f, RegenFuryThreshold, BerserkerFury.GraceDuration);

        /// <summary>
        /// Example: level 1 gives 0.10 + 0.002 = 0.102. Levels outside 1..50 are clamped, so the
        /// bonus never exceeds 0.20.
        /// </summary>
        public static float MaximumMeleeBonus(int level)
            => EmptyFuryPenalty + 0.002f * Mathf.Clamp(level, 1, 50);

        /// <summary>
        /// Builds a multiplier from current Fury by Lerp from -0.10 to the level's maximum bonus.
        /// At level 50 and half Fury, Lerp(-0.10, 0.20, 0.5) = 0.05, giving 1.05.
        /// </summary>
        public static float FuryDamageModifier(Player player, int level)
        {
            float modifier = Mathf.Lerp(-EmptyFuryPenalty, MaximumMeleeBonus(level), BerserkerFury.Normalized);
            if (IsRageUnbound(player))
            {
                // During Rage a negative modifier is floored at zero before doubling. At full Fury
                // and level 50 this gives 1 + 0.40 = 1.40.
                modifier = Mathf.Max(modifier, 0f) * 2f;
            }
            return 1f + modifier;
        }

        /// <summary>
        /// Scales linearly with Fury, so half Fury gives 1.075. A null player or a non-Berserker
        /// always gets 1.
        /// </summary>
        public static float FurySpeedMultiplier(Player player)
        {
            if (player == null || ClassSystem.GetClass(player) != PlayerClass.Berserker)
            {
                return 1f;
            }
            return 1f + FullFurySpeedBonus * BerserkerFury.Normalized;
        }

        public static void Update(Player player)
        {
            EnsureState(player);
            if (player == null) { return; }

            bool rageActive = IsRageUnbound(player);
            // Fires only on the falling edge, so Fury is emptied once rather than on every call
            // after Rage ends.
            if (_rageWasActive && !rageActive)
            {
                BerserkerFury.EmptyAfterRageUnbound();
            }
            _rageWasActive = rageActive;

            // Dying clears the active states.
            if (player.IsDead())
            {
                // Zeroing _rageUntil also ends Rage, so the next Update sees the falling edge and
                // empties Fury.
                _rendingUntil  = 0f;
                _bearskinUntil = 0f;
                _rageUntil     = 0f;
            }
        }

        /// <summary>
        /// True only for the tracked player. Any other player reads as not raging, even while a
        /// Rage deadline is running.
        /// </summary>
        public static bool IsRageUnbound(Player player)
            => player != null && ReferenceEquals(player, _statePlayer) && Time.time < _rageUntil;

        /// <summary>
        /// Clears the timers only when the player reference changes. Repeated calls for the same
        /// player do nothing, so arming one spell never wipes another active buff.
        /// </summary>
        static void EnsureState(Player player)
        {
            if (ReferenceEquals(player, _statePlayer)) { return; }

            _statePlayer = player;
            _rendingUntil = 0f;
            _rendingExtraDamage = 0f;
            _bearskinUntil = 0f;
            _rageUntil = 0f;
            _rageWasActive = false;
            _animationAttackPlayer = null;
            _suppressAnimationAttackUntil = 0f;
        }

        /// <summary>
        /// Unconditional form of EnsureState: sets the tracked player and clears all timers even
        /// when the player is unchanged.
        /// </summary>
        public static void ResetState(Player player)
        {
            _statePlayer = player;
            _rendingUntil = 0f;
            _rendingExtraDamage = 0f;
            _bearskinUntil = 0f;
            _rageUntil = 0f;
            _rageWasActive = false;
            _animationAttackPlayer = null;
            _suppressAnimationAttackUntil = 0f;
        }

        /// <summary>
        /// Hooked from the Character.Damage Harmony patch — called for every
        /// outgoing melee hit so effects can modify it BEFORE delivery.
        /// </summary>
        public static void ModifyOutgoingMelee(Character target, Player attacker, HitData hit)
        {
            EnsureState(attacker);
            int level = ClassSystem.GetLevel(attacker);

            // Fury, specialization and rune factors multiply into one value applied to blunt,
            // slash and pierce only. Example: 1.05 from Fury times a further 1.2 gives 1.26 on
            // each of those types; other damage types in m_damage are left untouched.
            float damageMultiplier = FuryDamageModifier(attacker, level);
            damageMultiplier *= BerserkerSpecializationEffects.RendMultiplier(attacker, target);
            damageMultiplier *= BerserkerSpecializationEffects.CommandMultiplier(attacker);
            damageMultiplier *= RuneEffects.MeleeDamageMultiplier(attacker);
            hit.m_damage.m_blunt *= damageMultiplier;
            hit.m_damage.m_slash *= damageMultiplier;
            hit.m_damage.m_pierce *= damageMultiplier;
            hit.m_staggerMultiplier *= BerserkerSpecializationEffects.OutgoingStaggerMultiplier(attacker);
            if (BerserkerSpecializationEffects.IsJotunnForm(attacker))
            {
                // Uses the hit point when it is non-zero, otherwise the target's center, otherwise
                // the attacker's position.
                Vector3 shockPoint = hit.m_point != Vector3.zero
                    ? hit.m_point : target != null ? target.GetCenterPoint() : attacker.transform.position;
                JotunnClass.ReleaseFormShockwave(attacker, target, shockPoint);
            }
            RuneEffects.ApplyMeleeRiders(attacker, hit);
            RuneEffects.OnMeleeHit(attacker, target, hit);

            // Rending Blow: the next hit inside the window is empowered.
            if (Time.time < _rendingUntil && _rendingExtraDamage > 0f)
            {
                // Added after the multipliers and rune riders, so a level-scaled bonus is
                // delivered as extra slash that Fury does not scale.
                hit.m_damage.m_slash += _rendingExtraDamage;
                // Raises stagger to at least 2.2 without lowering a larger multiplier that is
                // already set.
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 2.2f);
                // Clearing both fields and the status effect makes the blow single-use: later hits
                // inside the window get nothing extra.
                _rendingUntil = 0f;
                _rendingExtraDamage = 0f;
                PassiveEffects.RemoveRending(attacker);

                Vector3 point = hit.m_point != Vector3.zero
                    ? hit.m_point
                    : target != null ? target.GetCenterPoint() : attacker.transform.position;
                SpellFx.PlayShared(FxKind.RendingBlow, attacker.transform.position, point);
            }
        }

        /// <summary>
        /// Bearskin damage reduction, applied at the health level so all damage
        /// types (projectile, AoE, melee) are covered without per-type patches.
        /// </summary>
        public static void ReduceIncomingDamage(Player player, float previousHealth, ref float health)
        {
            if (player == null || ClassSystem.GetClass(player) != PlayerClass.Berserker)
            {
                return;
            }

            EnsureState(player);
            // Heals, unchanged health and an expired Bearskin are skipped. Only a loss inside the
            // buff window is reduced.
            if (health >= previousHealth || Time.time >= _bearskinUntil) { return; }

            float damage = previousHealth - health;
            // Keeps 60% of the loss: going from 100 to 70 HP (30 damage) becomes 100 - 18 = 82.
            // Earlier reducers in the SetHealth chain have already raised health, so the
            // reductions compound.
            health = previousHealth - damage * (1f - BerserkerClass.BearskinDamageReduction);
        }

        /// <summary>
        /// Spell table in unlock order. Cast delegates receive the player and their level. Describe
        /// formats the tooltip, using Progression.Dmg for level-scaled damage.
        /// </summary>
        public static readonly Spell[] Spells = new[]
        {
            new Spell
            {
                Id = "rending_blow", UnlockLevel = 10, Cooldown = 5f,
                Resource = AbilityResource.Fury, ResourceCost = 20f,
                BaseDamage = RendingDamage, CastTrigger = null,
                Describe = lvl => Loc.F("spell_rending_blow_desc",
                    RendingWindow, Progression.Dmg(RendingDamage, lvl)),
                Cast = ArmRendingBlow
            },
            new Spell
            {
                Id = "war_cry", UnlockLevel = 20, Cooldown = 30f,
                Resource = AbilityResource.Fury,
                CastEmote = "roar", CastTrigger = "gpower",
                Describe = _ => Loc.F("spell_war_cry_desc", WarCryRadius, WarCryFuryGain),
                Cast = CastWarCry
            },
            new Spell
            {
                Id = "bloodstorm", UnlockLevel = 30, Cooldown = 18f,
                Resource = AbilityResource.Fury, ResourceCost = 45f,
                BaseDamage = BloodstormDamage, CastTrigger = null,
                Describe = lvl => Loc.F("spell_bloodstorm_desc",
                    Progression.Dmg(BloodstormDamage, lvl), BloodstormRadius),
                Cast = CastBloodstorm
            },
            new Spell
            {
                Id = "bearskin", IconStem = "deathless", UnlockLevel = 40, Cooldown = 60f,
                Resource = AbilityResource.Fury, ResourceCost = 55f,
                CastEmote = "flex", CastTrigger = "gpower",
                Describe = _ => Loc.F("spell_bearskin_desc",
                    BearskinDuration, BearskinDamageReduction * 100f, BearskinRegenPerSecond, BearskinTauntRadius),
                Cast = CastBearskin
            },
            new Spell
            {
                Id = "rage_unbound", UnlockLevel = 50, Cooldown = 120f,
                Resource = AbilityResource.Fury, ResourceCost = 100f,
                BaseDamage = RageBurstDamage,
                CastEmote = "challenge", CastTrigger = "gpower",
                Describe = lvl => Loc.F("spell_rage_unbound_desc",
                    Progression.Dmg(RageBurstDamage, lvl), RageBurstRadius, RageDuration, RageLifeSteal * 100f),
                Cast = CastRageUnbound
            }
        };

        /// <summary>
        /// Arms the next melee hit by setting the window and precomputing the level-scaled bonus,
        /// which ModifyOutgoingMelee consumes. Recasting replaces the bonus rather than stacking
        /// it.
        /// </summary>
        static void ArmRendingBlow(Player player, int level)
        {
            EnsureState(player);
            _rendingUntil       = Time.time + RendingWindow;
            _rendingExtraDamage = Progression.Dmg(RendingDamage, level);
            PassiveEffects.ApplyRending(player);
            SpellFx.PlayShared(FxKind.RendingEmpower,
                player.transform.position, player.transform.position);
        }

        static void CastWarCry(Player player, int level)
        {
            Vector3 center = player.transform.position;
            SpellFx.PlayShared(FxKind.WarCry, center, center);

            // Each enemy in range takes a 1-point blunt hit that carries WarCryStagger. The Fury
            // gain happens even when no enemy is in range.
            foreach (Character c in Effects.EnemiesInRange(center, WarCryRadius, player))
            {
                Effects.DealDamage(player, c, new HitData.DamageTypes { m_blunt = 1f },
                    null, 40f, WarCryStagger);
            }
            BerserkerFury.AddFromWarCry(WarCryFuryGain);
        }

        static void CastBloodstorm(Player player, int level)
        {
            SpellFx.PlayShared(FxKind.Bloodstorm,
                player.transform.position, player.transform.position);
            Plugin.Instance.StartCoroutine(BloodstormRoutine(player, level));
        }

        /// <summary>
        /// Runs for BloodstormDuration, measured by summed Time.deltaTime. It rotates the player
        /// through four full turns, chains cosmetic swings and deals exactly three pulses.
        /// </summary>
        static IEnumerator BloodstormRoutine(Player player, int level)
        {
            Quaternion startRotation = player.transform.rotation;
            float damage = Progression.Dmg(BloodstormDamage, level);
            // 3.75 s covers the 2.55 s spin with margin, so swings started during the spin cannot
            // land hits through DoMeleeAttack or DoAreaAttack.
            SuppressAnimationAttacks(player, 3.75f);

            float elapsed = 0f;
            float nextSwingAt = 0f;
            int pulsesDealt = 0;
            while (elapsed < BloodstormDuration)
            {
                if (player == null) { yield break; }
                // Stops early on death or class change and restores facing. A null player ends the
                // routine without touching rotation.
                if (player.IsDead() || ClassSystem.GetClass(player) != PlayerClass.Berserker)
                {
                    RestoreFacing(player, startRotation);
                    yield break;
                }

                // Starts a swing only when no attack is playing and the 0.15 s settle gap has
                // passed, so swings chain back to back.
                if (elapsed >= nextSwingAt && !player.InAttack())
                {
                    TriggerWeaponSwing(player);
                    nextSwingAt = elapsed + SwingChainSettle;
                }

                // Spin progress: halfway through (elapsed 1.275 s) gives 2 turns, which is 720
                // degrees around Y from the starting facing.
                float sweepRotations = BloodstormSpins * (elapsed / BloodstormDuration);
                player.transform.rotation = startRotation
                    * Quaternion.Euler(0f, sweepRotations * 360f, 0f);

                // Pulses are offset by 0.48 of an interval, so at 0.85 s intervals they fall due
                // at elapsed 0.442, 1.292 and 2.142 s. The clamp caps the count at three.
                int dueRings = Mathf.Clamp(
                    Mathf.FloorToInt((elapsed + BloodstormInterval * 0.48f) / BloodstormInterval),
                    0, BloodstormPulses);
                // A long frame can make several pulses due at once. All of them are dealt now
                // rather than skipped.
                while (pulsesDealt < dueRings)
                {
                    pulsesDealt++;
                    DealBloodstormPulse(player, damage);
                }

                elapsed += Time.deltaTime;
                yield return null;
            }

            // Deals any pulse the loop did not reach, so all three land even if frame timing ended
            // the loop early.
            while (pulsesDealt < BloodstormPulses)
            {
                pulsesDealt++;
                DealBloodstormPulse(player, damage);
            }
            RestoreFacing(player, startRotation);
        }

        /// <summary>
        /// Turns the player to their current look yaw, or to the fallback rotation. The Unity bool
        /// check also treats a destroyed player as absent.
        /// </summary>
        internal static void RestoreFacing(Player player, Quaternion fallback)
        {
            if (!player) { return; }
            Quaternion look = player.GetLookYaw();
            // An all-zero quaternion is not a valid rotation, so it is treated as having no look
            // direction.
            player.transform.rotation = look.x == 0f && look.y == 0f && look.z == 0f && look.w == 0f ? fallback : look;
        }

        static void DealBloodstormPulse(Player player, float damage)
        {
            // Each pulse hits enemies around the player's position at that moment, so moving
            // during the spin moves the area.
            foreach (Character c in Effects.EnemiesInRange(
                player.transform.position, BloodstormRadius, player))
            {
                Effects.DealDamage(player, c, new HitData.DamageTypes { m_slash = damage },
                    null, 12f, 1f);
            }
        }

        /// <summary>
        /// Keeps the later of the current and new deadlines, so a 0.9 s swing suppression never
        /// shortens the 3.75 s Bloodstorm window. Only one player is tracked, so a call for another
        /// player moves suppression to them.
        /// </summary>
        internal static void SuppressAnimationAttacks(Player player, float duration)
        {
            if (player == null) { return; }
            _animationAttackPlayer = player;
            _suppressAnimationAttackUntil = Mathf.Max(
                _suppressAnimationAttackUntil,
                Time.time + duration);
        }

        internal static void TriggerWeaponSwing(Player player)
        {
            if (player == null) { return; }
            float staminaBefore = player.GetStamina();
            // The started swing is suppressed and its stamina cost refunded, so the swing is for
            // show only.
            if (player.StartAttack(null, false))
            {
                SuppressAnimationAttacks(player, 0.9f);
                // The stamina difference is measured around StartAttack and refunded only when it
                // is positive.
                float refund = staminaBefore - player.GetStamina();
                if (refund > 0f)
                {
                    player.AddStamina(refund);
                }
                return;
            }

            // When StartAttack refuses, the weapon's attack animation trigger is set directly so
            // the spin still shows a swing.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            string animation = weapon?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(animation) && player.m_zanim != null)
            {
                player.m_zanim.SetTrigger(animation);
            }
        }

        /// <summary>
        /// Read by the two Attack prefixes below. True means the game's attack method is skipped
        /// for that character until the deadline.
        /// </summary>
        internal static bool SuppressAnimationAttack(Attack attack)
            => attack != null && Time.time < _suppressAnimationAttackUntil
               && ReferenceEquals(attack.m_character, _animationAttackPlayer);

        /// <summary>
        /// Sets the damage-reduction deadline read by ReduceIncomingDamage, then starts the
        /// taunt-and-heal loop over the same 12 s.
        /// </summary>
        static void CastBearskin(Player player, int level)
        {
            EnsureState(player);
            _bearskinUntil = Time.time + BearskinDuration;
            PassiveEffects.ApplyBearskin(player);
            SpellFx.PlayShared(FxKind.Bearskin,
                player.transform.position, player.transform.position);
            XpSystem.Message(player, Loc.T("msg_bearskin_taunt"));
            Plugin.Instance.StartCoroutine(BearskinRoutine(player));
        }

        static IEnumerator BearskinRoutine(Player player)
        {
            float elapsed = 0f;
            while (elapsed < BearskinDuration)
            {
                if (player == null || player.IsDead()) { yield break; }
                // Stops once another player has become the tracked one, because EnsureState has
                // already cleared this Bearskin's deadline.
                if (!ReferenceEquals(player, _statePlayer)) { yield break; }

                Vector3 pos = player.transform.position;
                ZDOID id = player.GetZDOID();
                // Taunts nearby enemies locally, then broadcasts the same position, radius and id.
                Effects.TauntOwned(pos, BearskinTauntRadius, id);
                Network.BroadcastTaunt(pos, BearskinTauntRadius, id);

                // 4 HP/s
                float missing = Mathf.Max(0f, player.GetMaxHealth() - player.GetHealth());
                // 6 HP per 1.5 s tick, capped by missing health, so a nearly full player is only
                // topped up.
                float tick = BearskinRegenPerSecond * BearskinTauntInterval;
                if (missing > 0.01f)
                {
                    player.Heal(Mathf.Min(missing, tick));
                }

                yield return new WaitForSeconds(BearskinTauntInterval);
                // Elapsed advances by the nominal interval rather than real time, giving eight
                // ticks at 0, 1.5, and so on up to 10.5 s.
                elapsed += BearskinTauntInterval;
            }
        }

        /// <summary>
        /// Sets the Rage deadline and fills Fury, which BerserkerFury then pins at maximum. Then
        /// deals a one-off slash burst to enemies within 6 m.
        /// </summary>
        static void CastRageUnbound(Player player, int level)
        {
            EnsureState(player);
            _rageUntil = Time.time + RageDuration;
            // Set here so Update empties Fury when Rage ends, even if no Update ran while Rage was
            // active.
            _rageWasActive = true;
            PassiveEffects.ApplyRageUnbound(player);
            BerserkerFury.FillForRageUnbound();
            SpellFx.PlayShared(FxKind.RageUnbound,
                player.transform.position, player.transform.position);
            float burst = Progression.Dmg(RageBurstDamage, level);
            foreach (Character c in Effects.EnemiesInRange(player.transform.position, RageBurstRadius, player))
            {
                Effects.DealDamage(player, c, new HitData.DamageTypes { m_slash = burst });
            }
        }
    }

    // Fury raises the local Berserker's movement speed.
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    static class BerserkerFurySpeedPatch
    {
        /// <summary>
        /// Multiplies the speed already computed by status effects, for the local player only.
        /// FurySpeedMultiplier returns 1 for other classes.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float speed)
        {
            Player player = __instance?.m_character as Player;
            if (player == null || player != Player.m_localPlayer) { return; }
            speed *= BerserkerClass.FurySpeedMultiplier(player);
        }
    }

    /// <summary>
    /// Returning false skips the game's hit logic for suppressed swings, so Bloodstorm's animations
    /// deal no regular damage.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    static class BerserkerAnimationMeleePatch
    {
        static bool Prefix(Attack __instance)
            => !BerserkerClass.SuppressAnimationAttack(__instance);
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    static class BerserkerAnimationAreaPatch
    {
        static bool Prefix(Attack __instance)
            => !BerserkerClass.SuppressAnimationAttack(__instance);
    }
}
