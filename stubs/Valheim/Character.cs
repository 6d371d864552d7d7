// Stand-in for the game (Valheim): Character, the living creature (health, damage, stagger, push, death).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters,
        PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    // A boss sets this world key when it dies ("defeated_eikthyr").
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_runSpeed = 4f;
    public float m_staggerDamageFactor = 0.5f;
    public float m_height = 1.8f;
    public float m_radius = 0.5f;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;
    public Transform m_eye;
    public Vector3 m_moveDir;
    public float m_maxAirAltitude;

    protected float m_hp;
    protected float m_maxHealth;
    protected int m_level = 1;
    protected bool m_dead;
    protected bool m_tamed;
    private float m_staggerDamage;
    private float m_staggerTimer;

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this, m_nview);
        if (gameObject.layer == 0) gameObject.layer = LayerMask.NameToLayer("character");
        if (GetComponentInChildren<Collider>() == null)
        {
            CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, m_height * 0.5f, 0f);
            capsule.radius = m_radius;
            capsule.height = m_height;
        }
        m_maxHealth = m_health;
        m_hp = m_maxHealth;
    }

    protected virtual void OnEnable() => s_characters.Add(this);
    protected virtual void OnDisable() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (m_dead) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        // Stagger damage fades out over about five seconds.
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor * 0.2f * dt);
        UpdateStats(dt);
        CheckDeath();
    }

    protected virtual void UpdateStats(float dt) { }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;

    // Stars: level 2 is one star. Max health grows with each level.
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        SetMaxHealth(m_health * m_level);
        m_hp = m_maxHealth;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public float GetRadius() => m_radius;
    public Vector3 GetLookDir() => transform.forward;

    // The run speed after status effects, as the game works it out while a character moves.
    public float GetRunSpeed()
    {
        float speed = m_runSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        return speed;
    }

    // Creatures have endless stamina and eitr; Player keeps real pools.
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_hp = Mathf.Min(m_hp, m_maxHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, m_maxHealth);

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here and no text appears; in the game, a heal with showText set
        // shows a floating heal number over the character.
        if (m_dead || hp <= 0f) return;
        SetHealth(Mathf.Min(m_hp + hp, m_maxHealth));
    }

    // Everything is owned locally, so the hit goes straight to the owner's RPC_Damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_dead || (m_nview != null && !m_nview.IsOwner())) return;
        // The hit's total is taken as one sum with no per-type resistances, unlike the game, where
        // the character's damage modifiers scale each damage type before the damage is applied.
        float damage = hit.GetTotalDamage();
        if (IsPlayer()) damage = ApplyArmor(damage, GetBodyArmor());
        if (damage > 0f) SetHealth(m_hp - damage);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        if (damage > 0f && hit.m_staggerMultiplier > 0f) AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir);
        Character attacker = hit.GetAttacker();
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null && attacker != null) ai.OnDamaged(attacker);
        CheckDeath();
    }

    // Armour takes a share off: 100 armour halves the damage.
    private static float ApplyArmor(float damage, float armor) => armor > 0f ? damage * 100f / (100f + armor) : damage;

    public float GetBodyArmor()
    {
        float armor = 0f;
        m_seman.ModifyArmor(ref armor);
        return armor;
    }

    // Moves the body along the push direction by pushForce / mass metres (mass at least 10).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        dir.y = 0f;
        if (pushForce <= 0f || dir.sqrMagnitude < 0.0001f) return;
        float mass = m_body != null ? m_body.mass : 60f;
        // This moves the transform at once, in a single step; the game instead feeds the push into
        // the body's movement over the frames that follow.
        transform.position += dir.normalized * Mathf.Min(pushForce / Mathf.Max(mass, 10f), 10f);
    }

    // Stagger damage accumulates; past m_staggerDamageFactor of max health the character staggers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    protected void CheckDeath()
    {
        if (!m_dead && m_hp <= 0f) OnDeath();
    }

    // A creature dies and is removed from the world.
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_hp = 0f;
        m_seman.RemoveAllStatusEffects();
        if (m_defeatSetGlobalKey.Length > 0 && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
