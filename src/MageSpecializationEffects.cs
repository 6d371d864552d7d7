/*
 * Registers the custom status effects for mage specializations and several other classes, and
 * applies the per-specialization modifiers to damage, radius, cast time, eitr cost and health
 * cost. Update must run with the local player. It re-applies the Void Thread buff once per second
 * and sends its position over the network. ReceiveVoidThread and ReceiveTimeDilation apply buffs
 * to the local player when a broadcast lands within range. A static timestamp removes Void Thread
 * once it stops being refreshed.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Norns;

/// <summary>
/// The level-50 Mage paths. Void grants movement boosts to the caster and
/// nearby allies; Blood pays health for extra damage; Dark trades a higher
/// eitr cost for damage, radius and faster casts.
/// </summary>
public static class MageSpecializationEffects
{
    /// <summary>
    /// These names are hashed with GetStableHashCode for registration and lookup, so renaming one
    /// breaks every reference to its status.
    /// </summary>
    public const string VoidSlowName = "SE_Norns_VoidSlow";
    public const string TimeDilationSlowName = "SE_Norns_TimeDilationSlow";
    public const string BloodMarkName = "SE_Norns_BloodMark";
    public const string BleedName = "SE_Norns_Bleed";
    private const string VoidThreadName = "SE_Norns_VoidThread";

    /// <summary>
    /// Distance limit that receivers check against the broadcast position.
    /// </summary>
    public const float VoidAuraRadius = 15f;
    public const float VoidSpeedBonus = 0.10f;
    public const float VoidJumpBonus = 0.10f;
    /// <summary>
    /// Stored positive and negated when applied, so 0.55 becomes a -0.55 fall-damage modifier.
    /// </summary>
    public const float VoidFallDamageReduction = 0.55f;
    public const float VoidSlow = 0.12f;
    /// <summary>
    /// Health cost fraction of max health at zero Blood Magic skill; it is interpolated down to
    /// BloodMasterHealthFraction at full skill.
    /// </summary>
    public const float BloodBaseHealthFraction = 0.05f;
    public const float BloodMasterHealthFraction = 0.035f;
    public const float BloodBaseDamageBonus = 0.10f;
    public const float BloodSkillDamageBonus = 0.10f;
    public const float DarkDamageBonus = 0.10f;
    public const float DarkRadiusBonus = 0.10f;
    public const float DarkEitrCostMultiplier = 1.15f;
    public const float DarkCastTimeMultiplier = 0.80f;

    /// <summary>
    /// Buff instances are created lazily on first use and then reused for every later application.
    /// </summary>
    private static SE_Stats _voidThread;
    private static SE_Stats _timeDilationAlly;
    /// <summary>
    /// Time before which Update will not refresh or broadcast the Void aura, so it runs at most
    /// once per second.
    /// </summary>
    private static float _nextAuraBroadcast;
    /// <summary>
    /// Time Void Thread was last applied; zero means it is not currently active on the local
    /// player.
    /// </summary>
    private static float _voidThreadSeenAt;
    private static bool _registered;
    /// <summary>
    /// Void Thread is removed once 2.5 s pass without a refresh, which allows up to two missed
    /// one-second broadcasts.
    /// </summary>
    private const float VoidThreadGrace = 2.5f;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        // The flag is set before any creation, so a second call does nothing even if this one
        // throws partway through.
        _registered = true;
        SE_Stats spatialDrag = ScriptableObject.CreateInstance<SE_Stats>();
        spatialDrag.name = VoidSlowName;
        spatialDrag.m_nameHash = VoidSlowName.GetStableHashCode();
        spatialDrag.m_name = Loc.Token("status_spatial_drag_name");
        spatialDrag.m_tooltip = Loc.Token("status_spatial_drag_tooltip");
        spatialDrag.m_ttl = 2.25f;
        // Stored as a negative modifier, so the drag slows the target by 12% for 2.25 s.
        spatialDrag.m_speedModifier = -VoidSlow;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(spatialDrag, false));

        SE_Stats timeDilation = ScriptableObject.CreateInstance<SE_Stats>();
        timeDilation.name = TimeDilationSlowName;
        timeDilation.m_nameHash = TimeDilationSlowName.GetStableHashCode();
        timeDilation.m_name = Loc.Token("status_time_dilation_name");
        timeDilation.m_tooltip = Loc.Token("status_time_dilation_tooltip");
        timeDilation.m_ttl = 1.15f;
        // Enemy time dilation slows by 35% for 1.15 s; the ally version built in
        // ReceiveTimeDilation speeds up by 18%.
        timeDilation.m_speedModifier = -0.35f;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(timeDilation, false));

        // The blood mark is a plain StatusEffect with no stat changes; it acts only as a marker
        // that lasts 8 s.
        StatusEffect blood = ScriptableObject.CreateInstance<StatusEffect>();
        blood.name = BloodMarkName;
        blood.m_nameHash = BloodMarkName.GetStableHashCode();
        blood.m_name = Loc.Token("status_blood_mark_name");
        blood.m_tooltip = Loc.Token("status_blood_mark_tooltip");
        blood.m_ttl = 8f;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(blood, false));

        StatusEffect bleed = ScriptableObject.CreateInstance<StatusEffect>();
        bleed.name = BleedName;
        bleed.m_nameHash = BleedName.GetStableHashCode();
        bleed.m_name = Loc.Token("status_hemorrhage_name");
        bleed.m_tooltip = Loc.Token("status_hemorrhage_tooltip");
        bleed.m_ttl = BloodMageClass.BleedDuration;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(bleed, false));
        // Other classes hand their status effects back through this callback, so they are
        // registered exactly once along with the mage ones.
        NecromancerClass.RegisterStatusEffects(status => ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(status, false)));
        BerserkerSpecializationEffects.RegisterStatusEffects(status => ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(status, false)));
        RuneEffects.RegisterStatusEffects(status => ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(status, false)));
    }

    public static void Update(Player player)
    {
        if (player == null)
        {
            return;
        }

        // The check and the broadcast happen only when the one-second timer elapses, not on every
        // call.
        if (Time.time >= _nextAuraBroadcast)
        {
            _nextAuraBroadcast = Time.time + 1f;
            if (IsSpecialized(player, MageSpecialization.Void))
            {
                ApplyVoidThread(player);
                // Only a Void specialist broadcasts. The caster applies the buff to itself
                // directly, and other players apply it in ReceiveVoidThread.
                Network.BroadcastVoidThread(player.transform.position);
            }
        }

        // The zero check skips removal when the buff was never applied. Because a Void caster
        // refreshes every second, it never reaches the 2.5 s limit.
        if (_voidThreadSeenAt > 0f && Time.time - _voidThreadSeenAt > VoidThreadGrace)
        {
            _voidThreadSeenAt = 0f;
            player.m_seman?.RemoveStatusEffect(VoidThreadName.GetStableHashCode(), true);
        }
    }

    public static void ReceiveVoidThread(Vector3 center)
    {
        Player player = Player.m_localPlayer;
        // Distance is measured from the local player's position, so allies more than 15 m from the
        // broadcast are ignored.
        if (player == null || Vector3.Distance(player.transform.position, center) > VoidAuraRadius)
        {
            return;
        }

        ApplyVoidThread(player);
    }

    public static void ReceiveTimeDilation(Vector3 center)
    {
        Player player = Player.m_localPlayer;
        if (player == null || Vector3.Distance(player.transform.position, center) > VoidMageClass.TimeDilationRadius)
        {
            return;
        }

        // The ally buff gives 18% extra speed and jump for 1.25 s. Each broadcast that arrives
        // refreshes it.
        if (_timeDilationAlly == null)
        {
            _timeDilationAlly = ScriptableObject.CreateInstance<SE_Stats>();
            _timeDilationAlly.name = "SE_Norns_TimeDilationAlly";
            _timeDilationAlly.m_nameHash = _timeDilationAlly.name.GetStableHashCode();
            _timeDilationAlly.m_name = Loc.Token("status_accelerated_time_name");
            _timeDilationAlly.m_ttl = 1.25f;
            _timeDilationAlly.m_speedModifier = 0.18f;
            _timeDilationAlly.m_jumpModifier = new Vector3(0f, 0.18f, 0f);
            _timeDilationAlly.m_icon = SpellIcons.StatusFor(VoidMageClass.TimeDilation);
            _timeDilationAlly.m_tooltip = Loc.Token("status_accelerated_time_tooltip");
        }

        player.m_seman?.AddStatusEffect(_timeDilationAlly, true);
    }

    public static float ModifyDamage(Player player, float damage)
    {
        // Only the Mage class is required here, not the level check in IsSpecialized.
        if (player == null || ClassSystem.GetClass(player) != PlayerClass.Mage)
        {
            return damage;
        }

        switch (ClassSystem.GetMageSpecialization(player))
        {
            case MageSpecialization.Blood:
                // Blood multiplies by 1 + 0.10 + 0.10 × skill: skill 0.5 turns 25 into 28.75, and
                // full skill gives ×1.2.
                damage *= 1f + BloodBaseDamageBonus + (BloodSkillDamageBonus * BloodSkill(player));
                break;
            case MageSpecialization.Dark:
                // Dark is a flat ×1.1, so 25 becomes 27.5. Void and no specialization leave damage
                // unchanged.
                damage *= 1f + DarkDamageBonus;
                break;
        }

        return damage;
    }

    public static float Radius(Player player, float radius)
    {
        if (IsSpecialized(player, MageSpecialization.Dark))
        {
            radius *= 1f + DarkRadiusBonus;
        }

        // Every caster's radius passes through RuneEffects after the Dark bonus. For example, an 8
        // m nova becomes 8.8 m for Dark before rune scaling.
        return RuneEffects.Radius(player, radius);
    }

    public static float CastTime(Player player, Spell spell)
    {
        if (spell == null)
        {
            return 0f;
        }

        // Dark shortens casts by 20%: a 1.15 s fireball charge becomes 0.92 s.
        return IsSpecialized(player, MageSpecialization.Dark)
            ? spell.CastTime * DarkCastTimeMultiplier
            : spell.CastTime;
    }

    public static float ResourceCost(Player player, Spell spell)
    {
        if (spell == null)
        {
            return 0f;
        }

        // Only spells paid in eitr cost more: a Dark 25-eitr spell costs 28.75, while other
        // resources keep their base cost.
        return spell.Resource == AbilityResource.Eitr
            && IsSpecialized(player, MageSpecialization.Dark)
                ? spell.ResourceCost * DarkEitrCostMultiplier
                : spell.ResourceCost;
    }

    public static float HealthCost(Player player, Spell spell)
    {
        if (spell == null || !IsSpecialized(player, MageSpecialization.Blood))
        {
            return 0f;
        }

        // Interpolated from 5% to 3.5% by skill. At skill 0.5 the fraction is 4.25%, so 200 max
        // health costs 8.5, and the cost never falls below 1.
        float fraction = Mathf.Lerp(
            BloodBaseHealthFraction,
            BloodMasterHealthFraction,
            BloodSkill(player));
        return Mathf.Max(1f, player.GetMaxHealth() * fraction);
    }

    public static bool CanPayHealthCost(Player player, Spell spell)
    {
        float amount = HealthCost(player, spell);
        // A zero cost always passes, even with a null player. Otherwise health must exceed the
        // cost plus 1: a cost of 8.5 needs more than 9.5 health.
        return amount <= 0f || (player != null && player.GetHealth() > amount + 1f);
    }

    public static void PayHealthCost(Player player, Spell spell)
    {
        float amount = HealthCost(player, spell);
        if (player == null || amount <= 0f)
        {
            return;
        }

        // Health is floored at 1, so paying a health cost can never kill the caster.
        player.SetHealth(Mathf.Max(1f, player.GetHealth() - amount));
    }

    public static bool IsSpecialized(Player player, MageSpecialization specialization)
    {
        // Requires the Mage class, the maximum level and the matching choice all together; a
        // lower-level mage with a stored choice does not count.
        return player != null
            && ClassSystem.GetClass(player) == PlayerClass.Mage
            && ClassSystem.GetLevel(player) >= ClassSystem.MaxLevel
            && ClassSystem.GetMageSpecialization(player) == specialization;
    }

    private static float BloodSkill(Player player)
    {
        return player == null
            ? 0f
            : Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.BloodMagic));
    }

    private static void ApplyVoidThread(Player player)
    {
        if (player == null || player.m_seman == null)
        {
            return;
        }

        if (_voidThread == null)
        {
            _voidThread = ScriptableObject.CreateInstance<SE_Stats>();
            _voidThread.name = VoidThreadName;
            _voidThread.m_nameHash = VoidThreadName.GetStableHashCode();
            _voidThread.m_name = Loc.Token("status_void_thread_name");
            // A ttl of zero gives Void Thread no expiry of its own, so its removal is handled by
            // Update's grace check.
            _voidThread.m_ttl = 0f;
            _voidThread.m_speedModifier = VoidSpeedBonus;
            _voidThread.m_jumpModifier = new Vector3(0f, VoidJumpBonus, 0f);
            // The fall-damage modifier is the negated reduction, so fall damage is cut by 55%.
            _voidThread.m_fallDamageModifier = -VoidFallDamageReduction;
            _voidThread.m_icon = SpellIcons.StatusFor(MageSpecializations.VoidSpell);
            _voidThread.m_tooltip = Loc.Token("status_void_thread_tooltip");
        }

        // Each application records the time, which restarts the 2.5 s window that Update checks
        // before removing the buff.
        _voidThreadSeenAt = Time.time;
        player.m_seman.AddStatusEffect(_voidThread, true);
    }

}
