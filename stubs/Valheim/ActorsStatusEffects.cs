// Stand-in for the game (Valheim): status effects (StatusEffect, SE_Stats) and their manager SEMan.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public int m_nameHash;
    public float m_time;
    public Character m_character;

    // The stable hash of the effect's name, unless one was set.
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character) => m_character = character;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public virtual void Stop() { }
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f;

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float regenMultiplier) { }
    public virtual void ModifyEitrRegen(ref float regenMultiplier) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyArmor(ref float armor) { }
    public virtual void ModifyAttack(Skills.SkillType skill, HitData hitData) { }
}

// Plain stat changes: regen multipliers, speed as a fraction of the base, flat armour, an attack
// damage multiplier for one skill (999 = all) and a health change every m_tickInterval seconds.
public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_addArmor;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public float m_tickInterval;
    public float m_healthPerTick;
    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_healthPerTick == 0f || m_character == null) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer -= m_tickInterval;
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
        else
        {
            var hit = new HitData { m_point = m_character.GetCenterPoint(), m_staggerMultiplier = 0f };
            hit.m_damage.m_damage = -m_healthPerTick;
            m_character.Damage(hit);
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float regenMultiplier) => regenMultiplier *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float regenMultiplier) => regenMultiplier *= m_eitrRegenMultiplier;
    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
    public override void ModifyArmor(ref float armor) => armor += m_addArmor;

    public override void ModifyAttack(Skills.SkillType skill, HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || (m_modifyAttackSkill != Skills.SkillType.None && m_modifyAttackSkill == skill))
            hitData.m_damage.Modify(m_damageModifier);
    }
}

// The status effects on one character: added as clones of a template, ticked every frame from
// Character.Update, removed when their m_ttl runs out (a ttl of 0 lasts until removed).
public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null || m_character == null || m_character.IsDead()) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        clone.m_nameHash = statusEffect.NameHash();
        clone.m_time = 0f;
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        m_statusEffects.Add(clone);
        return clone;
    }

    /// <summary>
    /// The effect is always added to this character's local list straight away, whoever owns it; in
    /// the game, SEMan sends this call by RPC to the owner when the network view is not its own.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void RemoveAllStatusEffects()
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.Stop();
        m_statusEffects.Clear();
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Remove(se)) se.Stop();
        }
    }

    // Speed after every effect's speed change, each a fraction of the same base speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
        speed = Mathf.Max(0f, speed);
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref regenMultiplier); }
    public void ModifyEitrRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref regenMultiplier); }
    public void ModifyArmor(ref float armor) { foreach (StatusEffect se in m_statusEffects) se.ModifyArmor(ref armor); }
    public void ModifyAttack(Skills.SkillType skill, HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, hitData); }
}
