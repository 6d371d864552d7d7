/*
 * Casts abilities for the local player. UpdateInput polls the shortcut keys, and TryCast runs its
 * gates in order: level, weapon, the spell's own block reason, cooldown, health cost and resource.
 * It then either resolves at once or starts a Channel coroutine that watches for death, weapon
 * change, movement and damage before resolving. Resolve spends the costs, writes a wall-clock
 * cooldown deadline and plays an emote or animation trigger before the spell's Cast. Game pause
 * and unpause patches freeze the shown cooldowns and push deadlines back by the pause length. An
 * RPC_Damage patch bumps a revision counter that a running channel compares with its starting
 * value.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Norns
{
    public static class Casting
    {
        /// <summary>
        /// Horizontal drift beyond this distance during a channel interrupts it.
        /// </summary>
        private const float ChannelMoveTolerance = 0.4f;
        /// <summary>
        /// Bumped once per effective hit on the local player. Channel snapshots it at start and
        /// treats any later change as damage, whatever the hit's size or count.
        /// </summary>
        private static int channelDamageRevision;
        private static Player _spellReleasePlayer;
        /// <summary>
        /// Seconds after a mage "staff_" trigger during which SuppressStaffProjectile returns true
        /// for that caster's attacks.
        /// </summary>
        private const float StaffProjectileSuppressionWindow = 1.10f;

        public static bool IsChanneling { get; private set; }
        public static string ChannelName { get; private set; }
        public static float ChannelProgress { get; private set; }

        private static string MageStaffRequiredMessage => Loc.T("msg_require_mage_staff");
        private static string BerserkerWeaponRequiredMessage => Loc.T("msg_require_berserker_weapon");
        internal static void NotifyEffectiveChannelDamage(Player player, float healthLost)
        {
            // Only the local player counts, and only losses above 0.01 health, so tiny health
            // changes never interrupt a channel.
            if (player == null || player != Player.m_localPlayer || healthLost <= 0.01f) return;
            channelDamageRevision++;
        }

        public static void UpdateInput(Player player)
        {
            if (player == null || player.IsDead()) return;
            // A running channel blocks new input. This, together with the coroutine clearing the
            // flag at its end, keeps channels from overlapping.
            if (IsChanneling) return;
            if (!ClassSystem.HasClass(player)) return;
            // Never cast while the chat box owns the keyboard.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // Six ability shortcut keys.
            for (int slot = 0; slot < Spell.SlotCount; slot++)
            {
                if (NornsConfig.AbilityShortcuts[slot] == null) continue;
                // The first pressed key in slot order wins. At most one cast is attempted per
                // call.
                if (NornsConfig.AbilityShortcuts[slot].Value.IsDown())
                {
                    TryCast(player, slot);
                    return;
                }
            }
        }

        public static float CooldownRemaining(int slot) =>
            CooldownRemaining(Player.m_localPlayer, slot);

        private static float CooldownRemaining(Player player, int slot)
        {
            if (slot < 0 || slot >= Spell.SlotCount) return 0f;
            long until = ClassSystem.GetCooldownUntilUtc(player, slot);
            // While paused, "now" is frozen at the pause start, so the remaining time does not
            // shrink during the pause. A deadline 10,000 ms after the pause start reads 10 s
            // throughout.
            long now = _pauseStartedUtcMs > 0
                ? _pauseStartedUtcMs
                : System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long remaining = until - now;
            // Milliseconds are turned into seconds, with expired deadlines clamped to 0.
            // Out-of-range slots also report 0.
            return Mathf.Max(0f, remaining / 1000f);
        }

        private static void TryCast(Player player, int slot)
        {
            Spell spell = Spell.Slot(player, slot);
            if (spell == null) return;
            int level = ClassSystem.GetLevel(player);
            // Gates run in a fixed order and the first failure shows its message and stops.
            // Nothing is spent until Resolve.
            if (level < spell.UnlockLevel)
            {
                XpSystem.Message(player, Loc.F("msg_requires_level", spell.Name, spell.UnlockLevel));
                return;
            }
            if (!HasRequiredCastingWeapon(player))
            {
                XpSystem.Message(player, WeaponRequiredMessage(player));
                return;
            }
            string blockReason = spell.BlockReason?.Invoke(player);
            if (!string.IsNullOrEmpty(blockReason))
            {
                XpSystem.Message(player, blockReason);
                return;
            }
            if (CooldownRemaining(player, slot) > 0f)
            {
                XpSystem.Message(player, Loc.F("msg_cooldown", spell.Name, CooldownRemaining(player, slot)));
                return;
            }
            if (!MageSpecializationEffects.CanPayHealthCost(player, spell))
            {
                XpSystem.Message(player, Loc.T("msg_not_enough_health_blood"));
                return;
            }
            if (!HasResource(player, spell))
            {
                XpSystem.Message(player, Loc.F("msg_not_enough_resource", spell.ResourceName));
                return;
            }
            // A cast time of zero or less resolves immediately. Otherwise costs are checked now
            // and again when the channel ends, then paid in Resolve.
            float castTime = spell.CastTimeFor(player);
            if (castTime <= 0f)
            {
                Resolve(player, slot, spell, level);
                return;
            }
            // Only one channel at a time (the input gate also refuses while one is running).
            // Death, a weapon change or movement interrupts; damage interrupts unless a rune
            // effect ignores it.
            Plugin.Instance.StartCoroutine(Channel(player, slot, spell, level, castTime));
        }

        private static void Resolve(Player player, int slot, Spell spell, int level, bool gestureAlreadyPlayed = false)
        {
            SpendResource(player, spell);
            long cooldownUntilUtc = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                (long)System.Math.Ceiling(spell.CooldownFor(player) * 1000f);
            ClassSystem.SetCooldownUntilUtc(player, slot, cooldownUntilUtc);
            // When the channel already started its emote, nothing is replayed. Otherwise the emote
            // is tried first and the animation trigger is the fallback.
            if (!gestureAlreadyPlayed && !TryPlayEmote(player, spell.CastEmote))
                PlayCastAnimation(player, spell.CastTrigger);
            // BeginCast runs before spell.Cast and OnAbilityResolved after it, so rune hooks
            // bracket the spell's own effects.
            RuneEffects.BeginCast(player);
            spell.Cast(player, level);
            RuneEffects.OnAbilityResolved(player, slot, spell);
        }


        // Valheim writes a normalized 0-1 timer into the public `gpower`
        // controller property for the configured emote duration.  Start the
        // background marks on cast-button release because StartGPower clears
        // that timer before its Harmony postfix can observe it.
        public static float GestureStartedAt { get; private set; } = -999f;
        /// <summary>
        /// Time.time deadline, set in the past so nothing is suppressed before the first staff
        /// cast.
        /// </summary>
        private static float _suppressStaffProjectileUntil = -999f;

        private static bool TryPlayEmote(Player player, string emote)
        {
            if (string.IsNullOrEmpty(emote) || player == null) return false;
            // Emotes are attempted only while the player is not moving. A moving caster falls back
            // to the animation trigger.
            if (player.m_moveDir != Vector3.zero) return false;
            // Any exception from StartEmote counts as the emote not playing.
            try { return player.StartEmote(emote, true); }
            catch { return false; }
        }

        private static void StopEmote(Player player)
        {
            if (player == null) return;
            try { player.StopEmote(); } catch { }
        }

        /// <summary>
        /// True only for attacks by the player who last fired a mage "staff_" trigger, and only
        /// until that window expires.
        /// </summary>
        internal static bool SuppressStaffProjectile(Attack attack) =>
            attack != null && Time.time < _suppressStaffProjectileUntil && attack.m_character == _spellReleasePlayer;


        private static void PlayCastAnimation(Player player, string trigger)
        {
            if (string.IsNullOrEmpty(trigger)) return;
            if (player == null || player.m_zanim == null) return;
            try
            {
                if (trigger == "gpower") GestureStartedAt = Time.time;
                if (ClassSystem.GetClass(player) == PlayerClass.Mage &&
                    trigger.StartsWith("staff_", System.StringComparison.Ordinal))
                {
                    // The caster and the window are stored together. A later staff trigger by
                    // anyone replaces both.
                    _spellReleasePlayer = player;
                    _suppressStaffProjectileUntil = Time.time + StaffProjectileSuppressionWindow;
                }
                player.m_zanim.SetTrigger(trigger);
            }
            catch { }
        }

        private static IEnumerator Channel(Player player, int slot, Spell spell, int level, float castTime)
        {
            IsChanneling = true;
            ChannelName = spell.Name;
            ChannelProgress = 0f;
            if (spell.HoldChannelPose) SetChannelPose(player, spell, true);
            bool channelGesture = TryPlayEmote(player, spell.ChannelEmote);
            PlayChannelFx(player, spell.ChannelFx);
            // Drift is measured from this start position in the horizontal plane only, so vertical
            // motion alone never interrupts. Horizontal drift over 0.4 units does.
            Vector3 anchor = player.transform.position;
            int startingDamageRevision = channelDamageRevision;
            float elapsed = 0f;
            bool interrupted = false;
            string interruptionReason = null;
            while (elapsed < castTime)
            {
                // Checks run each frame in a fixed order, and the first failing one records the
                // reason and ends the loop.
                if (player == null || player.IsDead()) { interrupted = true; interruptionReason = "death"; break; }
                if (!HasRequiredCastingWeapon(player)) { interrupted = true; interruptionReason = "weapon"; break; }
                Vector3 drift = player.transform.position - anchor; drift.y = 0f;
                if (drift.magnitude > ChannelMoveTolerance) { interrupted = true; interruptionReason = "movement"; break; }
                if (channelDamageRevision != startingDamageRevision &&
                    !RuneEffects.IgnoresDamageInterrupt(player))
                {
                    interrupted = true; interruptionReason = "damage"; break;
                }
                elapsed += Time.deltaTime;
                // Progress is elapsed over cast time, clamped to 0–1. Halfway through a 2 s
                // channel it reads 0.5.
                ChannelProgress = Mathf.Clamp01(elapsed / castTime);
                yield return null;
            }
            // State is reset before branching, so both the interrupted and completed paths let
            // UpdateInput accept casts again.
            IsChanneling = false;
            ChannelName = null;
            ChannelProgress = 0f;
            if (spell.HoldChannelPose) SetChannelPose(player, spell, false);
            if (interrupted)
            {
                PlayChannelFx(player, spell.ChannelCancelFx);
                if (channelGesture) StopEmote(player);
                PlayCastAnimation(player, "attack_abort");
                // The weapon case reuses the class-specific weapon message. Movement and damage
                // have their own texts, and death falls to the generic one.
                string reason = interruptionReason == "weapon"
                    ? WeaponRequiredMessage(player)
                    : interruptionReason == "movement"
                        ? Loc.F("msg_interrupted_movement", spell.Name)
                        : interruptionReason == "damage"
                            ? Loc.F("msg_interrupted_damage", spell.Name)
                            : Loc.F("msg_interrupted", spell.Name);
                XpSystem.Message(player, reason);
                Plugin.Log.LogDebug($"{spell.Name} channel interrupted: {interruptionReason ?? "unknown"}.");
                yield break;
            }
            // The weapon is checked again at completion: a change is an interruption, not a
            // success that should cool down and visibly consume resources.
            if (!HasRequiredCastingWeapon(player))
            {
                XpSystem.Message(player, WeaponRequiredMessage(player));
                yield break;
            }
            // Health and resource can change during the channel, so they are checked again.
            // Failing here shows a message without any cooldown or spending.
            if (!MageSpecializationEffects.CanPayHealthCost(player, spell))
            {
                XpSystem.Message(player, Loc.T("msg_not_enough_health_blood"));
                yield break;
            }
            if (!HasResource(player, spell))
            {
                XpSystem.Message(player, Loc.F("msg_not_enough_resource", spell.ResourceName));
                yield break;
            }
            // Passing channelGesture stops Resolve from starting a second emote over the running
            // one.
            Resolve(player, slot, spell, level, channelGesture);
        }

        private static void PlayChannelFx(Player player, FxKind? cue)
        {
            if (!cue.HasValue || player == null) return;
            SpellFx.PlayShared(cue.Value, player.transform.position, Effects.CastOrigin(player));
        }

        /// <summary>
        /// Mages need an elemental or blood magic weapon; Berserkers need a two-handed
        /// melee weapon. Other classes need no particular weapon.
        /// </summary>
        private static bool HasRequiredCastingWeapon(Player player)
        {
            if (player == null) return false;
            PlayerClass cls = ClassSystem.GetClass(player);
            // Classes other than Mage and Berserker pass without any particular weapon.
            if (cls != PlayerClass.Mage && cls != PlayerClass.Berserker) return true;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return false;
            var skillType = weapon.m_shared.m_skillType;
            if (cls == PlayerClass.Mage)
                return skillType == Skills.SkillType.ElementalMagic || skillType == Skills.SkillType.BloodMagic;
            // The skill check keeps non-melee items from satisfying "a weapon in hand".
            if (!BerserkerFury.IsMeleeSkill(skillType)) return false;
            ItemDrop.ItemData.ItemType itemType = weapon.m_shared.m_itemType;
            // Both two-handed item types are accepted, provided the skill is melee.
            return itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static string WeaponRequiredMessage(Player player)
        {
            return ClassSystem.GetClass(player) == PlayerClass.Berserker
                ? BerserkerWeaponRequiredMessage
                : MageStaffRequiredMessage;
        }

        private static bool HasResource(Player player, Spell spell)
        {
            float cost = spell.ResourceCostFor(player);
            // Fury spells draw from the Berserker pool and everything else from eitr.
            // SpendResource uses the same split.
            if (spell.Resource == AbilityResource.Fury) return BerserkerFury.Has(cost);
            return player.HaveEitr(cost);
        }

        private static void SpendResource(Player player, Spell spell)
        {
            float cost = spell.ResourceCostFor(player);
            if (spell.Resource == AbilityResource.Fury) BerserkerFury.Spend(cost);
            else player.UseEitr(cost);
            // The health cost is paid after the resource in every Resolve, after CanPayHealthCost
            // has passed in TryCast or at channel end.
            MageSpecializationEffects.PayHealthCost(player, spell);
        }

        // Wall-clock start of the current pause. The Harmony patches on Game.Pause/Unpause
        // call into this.
        private static long _pauseStartedUtcMs;

        /// <summary>
        /// Cooldown wall-clock anchoring: cooldown deadlines are pushed back by the length
        /// of the pause.
        /// </summary>
        internal static void NotifyGamePaused()
        {
            // A second Pause call without an Unpause keeps the first start time, so the pause
            // length is measured from the earliest pause.
            if (_pauseStartedUtcMs != 0) return;
            _pauseStartedUtcMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        internal static void NotifyGameUnpaused()
        {
            if (_pauseStartedUtcMs == 0) return;
            long pauseStart = _pauseStartedUtcMs;
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The length is clamped to 0 if the clock went backward. The field is cleared before
            // any early return, so the next pause starts fresh.
            long pauseLength = System.Math.Max(0L, now - pauseStart);
            _pauseStartedUtcMs = 0;

            if (pauseLength <= 0L) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            for (int slot = 0; slot < Spell.SlotCount; slot++)
            {
                long cooldownUntilUtc = ClassSystem.GetCooldownUntilUtc(player, slot);
                // Only deadlines still in the future at pause start are pushed. With start 1,000,
                // deadline 5,000 and a 3,000 ms pause, the new deadline is 8,000. Earlier
                // deadlines had already expired and are left alone.
                if (cooldownUntilUtc > pauseStart)
                    ClassSystem.SetCooldownUntilUtc(player, slot, cooldownUntilUtc + pauseLength);
            }
        }

        /// <summary>
        /// Holds the staff-charging animator bool while a channel runs.
        /// </summary>
        private static void SetChannelPose(Player player, Spell spell, bool active)
        {
            if (player == null || player.m_zanim == null) return;
            try { player.m_zanim.SetBool("staff_charging", active); }
            catch { }
        }
    }

    // Pause/Unpause anchoring is on every client — the cooldown timers are
    // local simulation state, each client counting down its own.
    [HarmonyPatch(typeof(Game), nameof(Game.Pause))]
    internal static class NornsCooldownPausePatch
    {
        private static void Postfix() => Casting.NotifyGamePaused();
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Unpause))]
    internal static class NornsCooldownUnpausePatch
    {
        /// <summary>
        /// As a prefix, this closes the pause before Game.Unpause's own body runs.
        /// </summary>
        private static void Prefix() => Casting.NotifyGameUnpaused();
    }

    /// <summary>
    /// Combat-state witness for the spell-channel rules. A prefix samples the local
    /// player's health; a postfix reports only an actual health loss.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class CastingDamageInterruptWitnessPatch
    {
        private struct DamageState { public Player Player; public float HealthBefore; }
        /// <summary>
        /// Health is sampled only for the local player whose network view it owns, with a non-null
        /// hit. Otherwise the state stays default and the postfix does nothing.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out DamageState __state)
        { __state = default; if (__instance is Player player && player == Player.m_localPlayer && hit != null && player.m_nview != null && player.m_nview.IsOwner()) { __state.Player = player; __state.HealthBefore = player.GetHealth(); } }
        /// <summary>
        /// The loss is clamped to 0, so a hit that leaves health unchanged or higher reports
        /// nothing and cannot interrupt.
        /// </summary>
        private static void Postfix(DamageState __state)
        { if (__state.Player == null) return; float loss = Mathf.Max(0f, __state.HealthBefore - __state.Player.GetHealth()); Casting.NotifyEffectiveChannelDamage(__state.Player, loss); }
    }
}
