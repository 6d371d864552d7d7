// Stand-in for the game (Valheim): Player, the local player's pools, regeneration, messages, profile data and input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // Plain stand-in for food: the pools a fed player has.
    public float m_baseHP = 100f;
    public float m_baseStamina = 100f;
    public float m_baseEitr = 40f;
    // Regeneration per second, before status-effect multipliers; stamina and eitr wait m_regenDelay after use.
    public float m_healthRegen = 0.5f;
    public float m_staminaRegen = 8f;
    public float m_eitrRegen = 2f;
    public float m_regenDelay = 1f;

    public long m_playerID = 1001L;
    public string m_playerName = "Player";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();

    private static readonly KeyCode[] HotbarKeys =
        { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };
    private float m_stamina, m_maxStamina, m_eitr, m_maxEitr;
    private float m_staminaRegenTimer, m_eitrRegenTimer, m_foodUpdateTimer;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_runSpeed = 7f;
        m_customData = new Dictionary<string, string>();
        m_knownBiome = new HashSet<Heightmap.Biome>();
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        if (m_zanim == null) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        if (m_eye == null)
        {
            m_eye = new GameObject("Eye").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        SetMaxStamina(stamina, false);
        SetMaxEitr(eitr, false);
        m_hp = GetMaxHealth();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnEnable() { base.OnEnable(); s_players.Add(this); }
    protected override void OnDisable() { base.OnDisable(); s_players.Remove(this); }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (m_dead || this != m_localPlayer) return;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown -= Time.deltaTime;
        m_knownBiome.Add(Heightmap.FindBiome(transform.position));
        for (int i = 0; i < HotbarKeys.Length; i++)
            if (Input.GetKeyDown(HotbarKeys[i])) UseHotbarItem(i + 1);
        if (Input.GetKeyDown(KeyCode.F)) ActivateGuardianPower();
    }

    protected override void UpdateStats(float dt)
    {
        float healthMul = 1f, staminaMul = 1f, eitrMul = 1f;
        m_seman.ModifyHealthRegen(ref healthMul);
        m_seman.ModifyStaminaRegen(ref staminaMul);
        m_seman.ModifyEitrRegen(ref eitrMul);
        if (m_hp < GetMaxHealth()) m_hp = Mathf.Min(GetMaxHealth(), m_hp + m_healthRegen * healthMul * dt);
        if ((m_staminaRegenTimer -= dt) <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMul * dt);
        if ((m_eitrRegenTimer -= dt) <= 0f) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * eitrMul * dt);
        // As the game's food update: once a second the pools' maxima are set again from food.
        if ((m_foodUpdateTimer += dt) < 1f) return;
        m_foodUpdateTimer -= 1f;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    // A fed player's pools; no food is modelled.
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = m_baseEitr;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_regenDelay;
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public override bool HaveEitr(float amount = 0f) => amount > 0f ? m_eitr >= amount : m_eitr > 0f;

    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_regenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = Mathf.Max(0f, eitr);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[msg] " + msg);
    }

    // Profile data: an int count, then that many (string key, string value) pairs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        // The game's Player.Load reads a versioned record holding much more, such as pools and
        // inventory; only the custom data pairs are read here.
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    // A freshly spawned player starts with full pools.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValley)
    {
        m_hp = GetMaxHealth();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    // Toggles the item in hotbar slot index (1..8: the inventory's first eight items).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        // Items are picked by list order, not by grid slot, unlike the game, whose hotbar is the
        // inventory's top row, so an empty slot there does nothing instead of shifting later items
        // forward.
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (index < 1 || index > items.Count) return;
        ItemDrop.ItemData item = items[index - 1];
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    // Applies the guardian power's status effect, then a 20-minute cooldown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        // The cooldown is fixed at 1200 seconds whatever the effect, while in the game it comes
        // from the guardian power's own setting.
        m_guardianPowerCooldown = 1200f;
        return true;
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (m_dead || InAttack()) return false;
        m_zanim.SetTrigger("emote_" + emote);
        return true;
    }

    public void StopEmote() => m_zanim.SetTrigger("emote_stop");

    public Quaternion GetLookYaw() => Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    /// <summary>
    /// These answers are fixed here, while in the game IsTeleportable is false when carried items
    /// block teleporting.
    /// </summary>
    public bool InIntro() => false;
    public bool IsTeleporting() => false;
    public bool IsTeleportable() => true;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_dead) return false;
        // The player moves at once, unlike the game, where teleporting is delayed while the
        // destination area loads.
        transform.SetPositionAndRotation(pos, rot);
        m_maxAirAltitude = pos.y;
        return true;
    }

    public void InvalidateCachedLiquidDepth() { }
    public void ResetCloth() { }

    // A plain death: the player stays in the world, dead, with no health.
    protected override void OnDeath()
    {
        // Unlike the game, no tombstone is made, the inventory stays with the player and no
        // respawn follows.
        m_dead = true;
        m_hp = 0f;
        m_currentAttack = null;
        m_seman.RemoveAllStatusEffects();
    }
}
