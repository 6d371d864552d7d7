// Stand-in for the game (Valheim): items, inventory, recipes, build pieces, crafting stations and the object database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class ItemDrop : MonoBehaviour
{
    // Unity copies an item's data with the prefab when it is instantiated; the engine stand-in copies the
    // reference only, so a copy takes its own data (and shared data) the first time it reads them.
    private static readonly ConditionalWeakTable<ItemData, ItemDrop> s_owners = new ConditionalWeakTable<ItemData, ItemDrop>();
    private ItemData m_data = new ItemData();

    public ItemData m_itemData
    {
        get
        {
            if (m_data == null) return null;
            if (s_owners.TryGetValue(m_data, out ItemDrop owner) && !ReferenceEquals(owner, this)) m_data = m_data.DeepCopy();
            s_owners.AddOrUpdate(m_data, this);
            return m_data;
        }
        set => m_data = value;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // Item data that every copy of an item shares (the prefab's).
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }

        internal ItemData DeepCopy()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_shared = m_shared.Copy();
            return copy;
        }

        // A copy of the item; the shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        // Base damage plus the per-level damage once for every quality level above 1.
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return damage;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }
}

// Items are matched by their shared name ("$item_wood"), as in the game, or by their prefab name ("Wood").
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    private static bool Named(ItemDrop.ItemData item, string name) =>
        item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);

    // Adds stack items of the ObjectDB prefab named name; returns the last stack it went into, or null
    // when the prefab is unknown or the inventory is full.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            item.m_equipped = false;
            item.m_durability = item.GetMaxDurability();
            item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
            stack -= item.m_stack;
            if (!AddItem(item)) return last;
            last = item;
        }
        return last;
    }

    // Merges into stacks of the same item and quality first, then takes a free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int room = other.m_shared.m_maxStackSize - other.m_stack;
            if (room <= 0) continue;
            int moved = Mathf.Min(room, item.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack <= 0) return true;
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (!Named(item, name) || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Named(item, name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => Named(i, name));
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    // Every live piece (inactive prefab templates are skipped by the lookups that use this).
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_groundOnly;
    public bool m_clipEverything;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The cost of crafting quality 1, or of upgrading to qualityLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A placed station. Its level is m_level (the game counts extensions placed around it; here the host
// sets the level when it builds the station).
public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;
    public int m_level = 1;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public int GetLevel() => m_level;

    // The nearest live station called name (its m_name, e.g. "$piece_workbench") whose range covers point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || !station.gameObject.activeInHierarchy || station.m_name != name) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d <= station.m_rangeBuild && d < bestDistance) { best = station; bestDistance = d; }
        }
        return best;
    }
}

public class WearNTear : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class TeleportWorldTrigger : MonoBehaviour { }

// Items, recipes and status effects. Awake takes the vanilla catalogue (VanillaPrefabs.Create);
// Jotunn adds its own to the same lists.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        VanillaPrefabs.Create();
        foreach (GameObject prefab in VanillaPrefabs.Prefabs)
            if (prefab.GetComponent<ItemDrop>() != null) m_items.Add(prefab);
        m_recipes.AddRange(VanillaPrefabs.Recipes);
        m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects);
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        return m_items.Find(i => i != null && i.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

// Host-facing rules of the build and craft commands. Both return null and an error text when refused.
public static class WorldActions
{
    // Places the Hammer piece prefabName at position: it must be in the Hammer's piece table, its
    // crafting station (if any) must be in range, and its requirements are taken from inventory.
    // A placed CraftingStation gets the given level.
    public static GameObject Build(Inventory inventory, string prefabName, Vector3 position, Quaternion rotation, int level, out string error)
    {
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        GameObject prefab = table?.m_pieces.Find(p => p != null && string.Equals(p.name, prefabName, StringComparison.OrdinalIgnoreCase));
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) { error = $"'{prefabName}' is not a piece of the Hammer's table"; return null; }
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position) == null)
        {
            error = "requires " + Localization.instance.Localize(piece.m_craftingStation.m_name) + " in range";
            return null;
        }
        if (!TakeRequirements(inventory, piece.m_resources, 1, out error)) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        CraftingStation station = go.GetComponent<CraftingStation>();
        if (station != null) station.m_level = Mathf.Max(1, level);
        return go;
    }

    // Crafts the item prefab itemName by its ObjectDB recipe at a station of the needed name and
    // level whose range covers position; the recipe's resources go, m_amount items come in.
    public static ItemDrop.ItemData Craft(Inventory inventory, string itemName, Vector3 position, out string error)
    {
        Recipe recipe = ObjectDB.instance?.m_recipes.Find(r => r != null && r.m_enabled && r.m_item != null
            && string.Equals(r.m_item.gameObject.name, itemName, StringComparison.OrdinalIgnoreCase));
        if (recipe == null) { error = $"no recipe for '{itemName}'"; return null; }
        if (recipe.m_craftingStation != null)
        {
            string stationName = Localization.instance.Localize(recipe.m_craftingStation.m_name);
            CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, position);
            if (station == null) { error = "requires " + stationName + " in range"; return null; }
            if (station.GetLevel() < recipe.m_minStationLevel)
            {
                error = $"requires {stationName} level {recipe.m_minStationLevel} (it is level {station.GetLevel()})";
                return null;
            }
        }
        if (!TakeRequirements(inventory, recipe.m_resources, 1, out error)) return null;
        ItemDrop.ItemData item = inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount);
        if (item == null) error = "the inventory is full";
        return item;
    }

    private static bool TakeRequirements(Inventory inventory, Piece.Requirement[] requirements, int quality, out string error)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int have = inventory.CountItems(name);
            if (have < req.GetAmount(quality))
            {
                error = $"missing {Localization.instance.Localize(name)}: {have}/{req.GetAmount(quality)}";
                return false;
            }
        }
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        error = null;
        return true;
    }
}
