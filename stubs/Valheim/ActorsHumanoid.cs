// Stand-in for the game (Valheim): Humanoid, a character with an inventory, hands and weapon attacks.
using UnityEngine;

public partial class Humanoid : Character
{
    public Inventory m_inventory;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null && (m_dead || !m_currentAttack.Update(Time.deltaTime))) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;

    // The weapon in the right hand, else a two-handed-left weapon or bow in the left.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    /// <summary>
    /// triggerEquipEffects is ignored here, while the game uses it to choose whether equip effects
    /// play.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem);
                m_leftItem = item;
                break;
            // Armor, ammo and every other type land here and are refused, while the game's
            // EquipItem also equips armor pieces and ammo.
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect);
    }

    // Starts the current weapon's primary or secondary attack; false when busy, unarmed or out of stamina/eitr.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || InAttack() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public bool InAttack() => m_currentAttack != null;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
}
