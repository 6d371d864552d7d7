// Stand-in for the game (Valheim): creature AI (BaseAI, MonsterAI) and small creature components.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_alertRange = 20f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public void SetAlerted(bool alert) => m_alerted = alert;
    public virtual void OnDamaged(Character attacker) => m_alerted = true;

    // Tamed creatures side with the players. Players are enemies of every other faction;
    // creature factions leave each other alone.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = Side(a), fb = Side(b);
        return fa != fb && (fa == Character.Faction.Players || fb == Character.Faction.Players);
    }

    private static Character.Faction Side(Character c) =>
        c.IsTamed() || c.m_faction == Character.Faction.PlayerSpawned ? Character.Faction.Players : c.m_faction;
}

// Follows its follow target; once alerted (hit, taunted) or tamed it picks the nearest enemy in
// m_alertRange, walks to it at run speed (status-effect speed mods applied) and strikes it once
// every m_attackInterval seconds with m_attackDamage blunt damage (+50 % per star).
public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public float m_attackDamage = 10f;
    public float m_attackRange = 1.5f;
    public float m_attackInterval = 2f;
    public float m_attackPushForce = 10f;
    public float m_followDistance = 3f;
    private GameObject m_follow;
    private float m_attackTimer;
    private float m_scanTimer;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public override void OnDamaged(Character attacker)
    {
        m_alerted = true;
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead() || m_character.IsStaggering() || (m_nview != null && !m_nview.IsOwner())) return;
        float dt = Time.deltaTime;
        m_attackTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null && (m_alerted || m_character.IsTamed()) && (m_scanTimer -= dt) <= 0f)
        {
            m_scanTimer = 0.5f;
            m_targetCreature = FindEnemy();
        }
        if (m_targetCreature != null)
        {
            float reach = m_attackRange + m_character.GetRadius() + m_targetCreature.GetRadius();
            if (MoveTowards(m_targetCreature.transform.position, reach, dt) && m_attackTimer <= 0f && m_attackDamage > 0f)
            {
                m_attackTimer = m_attackInterval;
                DoAttack(m_targetCreature);
            }
        }
        else if (m_follow != null) MoveTowards(m_follow.transform.position, m_followDistance, dt);
        else m_character.m_moveDir = Vector3.zero;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_alertRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }

    // Turns to the point and walks toward it; true once within stopDistance.
    private bool MoveTowards(Vector3 point, float stopDistance, float dt)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance > 0.01f) transform.rotation = Quaternion.LookRotation(to / distance);
        if (distance <= stopDistance + 0.05f)
        {
            m_character.m_moveDir = Vector3.zero;
            return true;
        }
        float speed = m_character.GetRunSpeed();
        m_character.m_moveDir = to / distance;
        transform.position += m_character.m_moveDir * Mathf.Min(speed * dt, distance - stopDistance);
        return false;
    }

    private void DoAttack(Character target)
    {
        var hit = new HitData
        {
            m_point = target.GetCenterPoint(),
            m_dir = (target.transform.position - transform.position).normalized,
            m_pushForce = m_attackPushForce
        };
        hit.m_damage.m_blunt = m_attackDamage * (1f + 0.5f * (m_character.GetLevel() - 1));
        hit.SetAttacker(m_character);
        m_character.m_seman.ModifyAttack(hit.m_skill, hit);
        if (m_character.m_zanim != null) m_character.m_zanim.SetTrigger("attack");
        target.Damage(hit);
    }
}

/// <summary>
/// The body is empty, while the game's Tameable runs taming, feeding and commands; nothing of that
/// happens in this stub.
/// </summary>
public class Tameable : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}

// Skill levels 0..100; each raise adds 0.1 x value.
public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Axes = 7,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, All = 999
    }

    private Dictionary<SkillType, float> m_levels;

    private void Awake() => m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;

    public void RaiseSkill(SkillType skill, float value = 1f)
    {
        if (skill == SkillType.None || skill == SkillType.All) return;
        // The level grows straight by 0.1 × value, unlike the game, which gathers experience
        // toward the next level and raises skills in whole steps.
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + 0.1f * value);
    }
}

// Holds the visible equipment instances of a character.
public partial class VisEquipment : MonoBehaviour
{
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_helmetItemInstance;
}

// Animation sync: passes triggers and flags to the character's Animator, if it has one.
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    /// <summary>
    /// This only sets the local Animator, while the game's ZSyncAnimation also shares triggers and
    /// flags with other peers over the network.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
    }
}
