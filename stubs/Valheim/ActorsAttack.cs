// Stand-in for the game (Valheim): a weapon's attack (melee, area, or a staff's projectile as a plain hitscan).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_hitDelay = 0.3f;
    public float m_duration = 0.7f;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Pays the attack's stamina and eitr and starts the swing; the hit lands m_hitDelay later.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!character.HaveStamina(m_attackStamina) || (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr))) return false;
        m_character = character;
        m_weapon = weapon;
        character.UseStamina(m_attackStamina);
        if (m_attackEitr > 0f) character.UseEitr(m_attackEitr);
        if (character.m_zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) character.m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    // Returns false once the attack is over.
    public bool Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= m_hitDelay)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_time < m_duration;
    }

    private void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead()) return;
        switch (m_attackType)
        {
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            default: DoMeleeAttack(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack() => HitAround(m_attackAngle);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack() => HitAround(360f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered() => FireProjectileBurst();

    // The projectile strikes the first enemy along the look direction within 40 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        Vector3 origin = m_character.GetCenterPoint();
        Vector3 dir = m_character.GetLookDir().normalized;
        Character best = null;
        float bestAlong = 40f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsTarget(c)) continue;
            Vector3 to = c.GetCenterPoint() - origin;
            float along = Vector3.Dot(to, dir);
            if (along < 0f || along > bestAlong || (to - dir * along).magnitude > c.GetRadius() + 0.5f) continue;
            best = c;
            bestAlong = along;
        }
        if (best == null) return;
        Hit(best, true);
        if (m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    /// <summary>
    /// Only living enemy Characters are hit, judged by flat distance and angle, unlike the game's
    /// melee attack, which uses physics casts and also strikes objects such as trees and rocks.
    /// </summary>
    private void HitAround(float angle)
    {
        Vector3 pos = m_character.transform.position;
        Vector3 forward = m_character.transform.forward;
        bool any = false;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (!IsTarget(c)) continue;
            Vector3 to = c.transform.position - pos;
            to.y = 0f;
            if (to.magnitude - c.GetRadius() > m_attackRange) continue;
            if (angle < 360f && to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > angle * 0.5f) continue;
            Hit(c, false);
            any = true;
        }
        if (any && m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    private bool IsTarget(Character c) => c != null && c != m_character && !c.IsDead() && BaseAI.IsEnemy(m_character, c);

    private void Hit(Character target, bool ranged)
    {
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - m_character.transform.position).normalized, m_ranged = ranged };
        if (m_weapon != null)
        {
            ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
            hit.m_damage = m_weapon.GetDamage();
            hit.m_skill = shared.m_skillType;
            hit.m_pushForce = shared.m_attackForce;
            hit.m_skillLevel = m_character.GetSkillLevel(shared.m_skillType);
        }
        hit.SetAttacker(m_character);
        m_character.m_seman.ModifyAttack(hit.m_skill, hit);
        target.Damage(hit);
    }
}
