/*
 * Keeps the local Berserker's Fury as a value from 0 to 100, plus the Harmony patches that feed it
 * and shape damage around it. Fury rises from melee damage dealt and from hostile damage taken. It
 * decays after a five-second grace without combat and is pinned at maximum while Rage Unbound
 * runs. Dealt damage is measured on the client that owns the target, then credited locally or
 * relayed to the attacker's client. The SetHealth, stagger and pushback prefixes apply the
 * specialization, class, rune and blood-mage adjustments for the local player.
 */
using UnityEngine;
using System;
using HarmonyLib;

namespace Norns
{
    public static class BerserkerFury
    {
        public const float Maximum = 100f;
        public const float GraceDuration = 5f;
        public const float DecayPerSecond = 3.75f;
        private const float TwoHandedFuryScale = 1.35f;
        private const float OneHandedFuryScale = 0.78f;

        private static Player _trackedPlayer;
        private static float _value;
        /// <summary>
        /// -999 puts the last combat far in the past, so decay can start immediately after a reset.
        /// </summary>
        private static float _lastCombatAt = -999f;
        /// <summary>
        /// Lets death zero Fury only on the transition into death, not on every call while dead.
        /// </summary>
        private static bool _wasDead;

        public static float Value => _value;
        public static float Normalized => Mathf.Clamp01(_value / Maximum);

        public static void Update(Player player)
        {
            if (!ReferenceEquals(player, _trackedPlayer))
            {
                _trackedPlayer = player;
                _value = 0f;
                _lastCombatAt = -999f;
                _wasDead = false;
            }

            // Non-Berserkers hold zero Fury and skip the passive refresh.
            if (player == null || ClassSystem.GetClass(player) != PlayerClass.Berserker)
            {
                _value = 0f;
                return;
            }

            if (player.IsDead())
            {
                if (!_wasDead) { _value = 0f; }
                _wasDead = true;
                return;
            }
            _wasDead = false;

            // During Rage the value is pinned at maximum and never decays, whatever the combat
            // timing.
            if (MaximumIsLocked(player))
            {
                _value = Maximum;
            }
            else if (Time.time - _lastCombatAt > GraceDuration)
            {
                float decay = RuneEffects.FuryDecay(player, DecayPerSecond);
                // At 3.75 per second, full Fury empties in about 26.7 s once the grace period
                // ends, unless runes change the rate.
                _value = Mathf.MoveTowards(_value, 0f, decay * Time.deltaTime);
            }
            PassiveEffects.RefreshWrathbound(player);
        }

        /// <summary>
        /// The 0.001 tolerance absorbs float error, so 19.9995 still pays a cost of 20. Negative
        /// costs count as zero, and Rage makes any cost affordable.
        /// </summary>
        public static bool Has(float amount)
            => MaximumIsLocked(Player.m_localPlayer) || _value + 0.001f >= Mathf.Max(0f, amount);

        /// <summary>
        /// Spending counts as combat and restarts the grace period. During Rage it succeeds without
        /// lowering Fury.
        /// </summary>
        public static bool Spend(float amount)
        {
            if (!Has(amount)) { return false; }
            TouchCombat();
            if (!MaximumIsLocked(Player.m_localPlayer))
            {
                _value = Mathf.Max(0f, _value - Mathf.Max(0f, amount));
            }
            return true;
        }

        public static void AddFromWarCry(float amount) => Add(amount);

        public static void FillForRageUnbound()
        {
            _value = Maximum;
            TouchCombat();
        }

        public static void EmptyAfterRageUnbound()
        {
            _value = 0f;
            // Restarts the grace period, so fresh gains after Rage wait the full 5 s before
            // decaying.
            _lastCombatAt = Time.time;
        }

        public static void Reset(Player player)
        {
            _trackedPlayer = player;
            _value = 0f;
            _lastCombatAt = -999f;
            // Starting _wasDead from the player's current state avoids a second zeroing if they
            // are already dead.
            _wasDead = player != null && player.IsDead();
        }

        /// <summary>
        /// For the local Berserker only: turns damage into Fury with diminishing returns, scales it
        /// by weapon and runes, then applies lifesteal.
        /// </summary>
        public static void AddFromDamageDealt(float effectiveDamage)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ClassSystem.GetClass(player) != PlayerClass.Berserker) { return; }
            if (effectiveDamage <= 0.01f) { return; }

            // Example: 100 damage gives 2 + 10 * 0.75 = 9.5, which a two-handed weapon raises to
            // about 12.8 before runes. The cap of 14 is reached at 256 damage.
            float gain = Mathf.Clamp(2f + Mathf.Sqrt(effectiveDamage) * 0.75f, 2f, 14f);
            Add(RuneEffects.FuryGain(player, gain * WeaponFuryScale(player)));

            // Lifesteal from two sources — the capstone Rage Unbound and the
            // Bloodlust specialization — resolves to the larger of the two
            float lifeSteal = 0f;
            if (BerserkerClass.IsRageUnbound(player)) { lifeSteal = BerserkerClass.RageLifeSteal; }
            if (BerserkerSpecializationEffects.IsBloodlust(player))
            {
                lifeSteal = Mathf.Max(lifeSteal, BerserkerSpecializationEffects.BloodlustLifeSteal);
            }
            if (lifeSteal > 0f)
            {
                float missing = Mathf.Max(0f, player.GetMaxHealth() - player.GetHealth());
                if (missing > 0.01f)
                {
                    // Heals the lifesteal share of damage dealt, capped by missing health: 100
                    // damage at 15% heals at most 15.
                    player.Heal(Mathf.Min(missing, effectiveDamage * lifeSteal));
                }
            }
        }

        public static void AddFromDamageTaken(float effectiveDamage)
        {
            if (effectiveDamage <= 0.01f) { return; }
            // Example: 50 damage gives 10 + 8 = 18. Every hit gives at least 10, and the cap of 26
            // is reached at 100 damage.
            Add(Mathf.Clamp(10f + effectiveDamage * 0.16f, 10f, 26f));
        }

        /// <summary>
        /// Two-handed weapons get 1.35x and any other weapon 0.78x. A missing weapon or missing
        /// weapon data leaves the gain unchanged.
        /// </summary>
        private static float WeaponFuryScale(Player player)
        {
            ItemDrop.ItemData weapon = player?.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) { return 1f; }
            ItemDrop.ItemData.ItemType type = weapon.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return TwoHandedFuryScale;
            }
            return OneHandedFuryScale;
        }

        /// <summary>
        /// Negative amounts are ignored and the result is clamped to 0..100; during Rage the value
        /// is simply set to maximum. Either way the combat timer restarts.
        /// </summary>
        private static void Add(float amount)
        {
            if (MaximumIsLocked(Player.m_localPlayer))
            {
                _value = Maximum;
            }
            else
            {
                _value = Mathf.Clamp(_value + Mathf.Max(0f, amount), 0f, Maximum);
            }
            TouchCombat();
        }

        private static void TouchCombat()
        {
            _lastCombatAt = Time.time;
        }

        private static bool MaximumIsLocked(Player player)
            => BerserkerClass.IsRageUnbound(player);

        /// <summary>
        /// Only these skills count as melee, both for Fury gain and for the outgoing melee
        /// modifiers.
        /// </summary>
        internal static bool IsMeleeSkill(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Axes
                || skill == Skills.SkillType.Swords
                || skill == Skills.SkillType.Spears
                || skill == Skills.SkillType.Knives
                || skill == Skills.SkillType.Clubs
                || skill == Skills.SkillType.Polearms
                || skill == Skills.SkillType.Unarmed;
        }

        /// <summary>
        /// Excludes players, tamed creatures and anything whose prefab or object name contains
        /// TrainingDummy, so hits on them give no Fury.
        /// </summary>
        internal static bool IsValidCombatTarget(Character target, Player attacker)
        {
            if (target == null || attacker == null || target.IsPlayer() || target.IsTamed()) { return false; }
            string name = target.m_nview != null ? target.m_nview.GetPrefabName() : target.gameObject.name;
            if (!string.IsNullOrEmpty(name) && name.IndexOf("TrainingDummy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            return BaseAI.IsEnemy(target, attacker);
        }

        /// <summary>
        /// Runs on the target's owner. It credits Fury directly when that client is the attacker,
        /// and always relays the hit so the attacker's own client can credit it through
        /// ReceiveRemoteHit.
        /// </summary>
        internal static void AwardDealtDamageFromWitness(long playerId, float effectiveDamage, Skills.SkillType skill)
        {
            if (playerId == 0L || effectiveDamage <= 0.01f || !IsMeleeSkill(skill)) { return; }
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId)
            {
                AddFromDamageDealt(effectiveDamage);
            }

            // Relay the hit so the attacking player's own client gains the Fury.
            Network.BroadcastFuryHit(playerId, effectiveDamage);
        }

        /// <summary>
        /// Relays meant for another player are ignored.
        /// </summary>
        internal static void ReceiveRemoteHit(long playerId, float effectiveDamage)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.GetPlayerID() != playerId) { return; }
            AddFromDamageDealt(effectiveDamage);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class BerserkerOutgoingDamagePatch
    {
        /// <summary>
        /// Changes the hit before the game applies it, but only for the local Berserker's melee
        /// hits.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !BerserkerFury.IsMeleeSkill(hit.m_skill)) { return; }
            if (!(hit.GetAttacker() is Player player) || player != Player.m_localPlayer) { return; }
            if (ClassSystem.GetClass(player) != PlayerClass.Berserker) { return; }
            BerserkerClass.ModifyOutgoingMelee(__instance, player, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "SetHealth")]
    public static class BerserkerIncomingDamagePatch
    {
        static void Prefix(Character __instance, ref float health)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer) { return; }
            float previous = player.GetHealth();
            // Ignores non-decreases and losses under 0.01 HP. Each reducer sees the same previous
            // health and the health left by the reducers before it, so their reductions compound
            // in this order.
            if (health >= previous - 0.01f) { return; }
            BerserkerSpecializationEffects.ReduceIncomingDamage(player, previous, ref health);
            BerserkerClass.ReduceIncomingDamage(player, previous, ref health);
            RuneEffects.ReduceIncomingDamage(player, previous, ref health);
            BloodMageClass.AbsorbIncomingDamage(player, previous, ref health);
        }
    }

    // Scales the stagger damage the local player receives.
    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    public static class JotunnStaggerResistancePatch
    {
        static void Prefix(Character __instance, ref float damage)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer) { return; }
            damage *= BerserkerSpecializationEffects.IncomingStaggerMultiplier(player);
        }
    }

    // Scales the pushback force the local player receives.
    [HarmonyPatch(typeof(Character), "ApplyPushback",
        new[] { typeof(Vector3), typeof(float) })]
    public static class JotunnPushResistancePatch
    {
        static void Prefix(Character __instance, ref float pushForce)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer) { return; }
            pushForce *= BerserkerSpecializationEffects.IncomingPushMultiplier(player);
        }
    }

    // Capture the local Berserker's health before RPC_Damage runs and turn the
    // health lost to a hostile attacker into Fury.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BerserkerIncomingDamageWitnessPatch
    {
        private struct DamageState
        {
            public Player Player;
            public float HealthBefore;
            public bool Hostile;
        }

        /// <summary>
        /// Records state only on the client that owns the local Berserker's network view. __state
        /// carries health and hostility to the Postfix.
        /// </summary>
        static void Prefix(Character __instance, HitData hit, out DamageState __state)
        {
            __state = default;
            if (!(__instance is Player player) || player != Player.m_localPlayer || hit == null) { return; }
            if (ClassSystem.GetClass(player) != PlayerClass.Berserker) { return; }
            if (player.m_nview == null || !player.m_nview.IsOwner()) { return; }

            Character attacker = hit.GetAttacker();
            __state.Player = player;
            __state.HealthBefore = player.GetHealth();
            // Self-damage and non-enemy sources leave Hostile false, so they give no Fury.
            __state.Hostile = attacker != null && attacker != player && BaseAI.IsEnemy(attacker, player);
        }

        static void Postfix(DamageState __state)
        {
            if (!__state.Hostile || __state.Player == null) { return; }
            // Measured after RPC_Damage finishes, so the gain reflects health actually lost after
            // every reduction.
            float applied = Mathf.Max(0f, __state.HealthBefore - __state.Player.GetHealth());
            BerserkerFury.AddFromDamageTaken(applied);
            RuneEffects.OnDamageTaken(__state.Player, applied);
        }
    }
    // On the target's owner, measure the health a player's hit really took and credit it to the
    // attacking Berserker as dealt damage.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BerserkerOutgoingDamageWitnessPatch
    {
        private struct HitState
        {
            public Character Target;
            public float HealthBefore;
            public long PlayerId;
            public Skills.SkillType Skill;
        }

        static void Prefix(Character __instance, HitData hit, out HitState __state)
        {
            __state = default;
            // Only the owner of the target's network view records the hit, so the hit is measured
            // there and not on other clients.
            if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) { return; }
            if (!(hit.GetAttacker() is Player attacker) || !BerserkerFury.IsValidCombatTarget(__instance, attacker)) { return; }
            __state.Target = __instance;
            __state.HealthBefore = __instance.GetHealth();
            __state.PlayerId = attacker.GetPlayerID();
            __state.Skill = hit.m_skill;
        }

        static void Postfix(HitState __state)
        {
            // The object cast checks only whether a target was recorded, not whether it has been
            // destroyed since.
            if (__state.PlayerId == 0L || (object)__state.Target == null) { return; }
            // Health lost during the call, floored at zero so a heal is never credited.
            float applied = Mathf.Max(0f, __state.HealthBefore - __state.Target.GetHealth());
            BerserkerFury.AwardDealtDamageFromWitness(__state.PlayerId, applied, __state.Skill);
        }
    }
}
