/*
 * Adds three craftable staffs through Jotunn by cloning vanilla staff prefabs once vanilla prefabs
 * are available. Register subscribes Create to that event once. Create unsubscribes itself and
 * builds each staff through AddStaff. AddStaff builds the item config, clones the base prefab,
 * overrides its shared item data and visual, then hands it to ItemManager. Success is recorded
 * only when all three are added.
 */
namespace Norns;

using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

public static class MageStaves
{
    public const string ApprenticePrefab = "NornsStaffApprentice";
    public const string RunicPrefab = "NornsStaffRunic";
    public const string SeidrPrefab = "NornsStaffSeidr";

    /// <summary>
    /// _hooked tracks the event subscription; _created stops any rebuild after a full success.
    /// </summary>
    static bool _hooked;
    static bool _created;

    public static void Register()
    {
        if (_hooked) return;
        _hooked = true;
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    public static void Shutdown()
    {
        if (_hooked) PrefabManager.OnVanillaPrefabsAvailable -= Create;
        _hooked = false;
    }

    static void Create()
    {
        // Unsubscribes first, so each Register leads to at most one attempt.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        _hooked = false;
        if (_created) return;

        try
        {
            bool apprentice = AddStaff(
                ApprenticePrefab, "StaffFireball", "apprentice_staff", "apprentice_staff.jpg",
                CraftingStations.Workbench, 2,
                [
                    new RequirementConfig("RoundLog", 10, 5, true),
                    new RequirementConfig("Resin", 8, 4, true),
                    new RequirementConfig("GreydwarfEye", 6, 3, true),
                    new RequirementConfig("SurtlingCore", 2, 1, true),
                ],
                Damage(blunt: 4f, fire: 14f), Damage(blunt: 1f, fire: 3f),
                8f, 18f, 100f, 40f,
                NornsStaffModels.Style.Apprentice);

            bool runic = AddStaff(
                RunicPrefab, "StaffIceShards", "runic_staff", "runic_staff.jpg",
                CraftingStations.Forge, 3,
                [
                    new RequirementConfig("ElderBark", 15, 6, true),
                    new RequirementConfig("Iron", 8, 4, true),
                    new RequirementConfig("Crystal", 6, 3, true),
                    new RequirementConfig("FreezeGland", 4, 2, true),
                ],
                Damage(frost: 14f), Damage(frost: 3f),
                7f, 12f, 120f, 45f,
                NornsStaffModels.Style.Runic);

            bool seidr = AddStaff(
                SeidrPrefab, "StaffLightning", "seidr_staff", "seidr_staff.jpg",
                CraftingStations.Forge, 4,
                [
                    new RequirementConfig("FineWood", 20, 8, true),
                    new RequirementConfig("BlackMetal", 16, 6, true),
                    new RequirementConfig("LinenThread", 12, 5, true),
                    new RequirementConfig("Needle", 6, 3, true),
                ],
                Damage(lightning: 6f), Damage(lightning: 1.5f),
                18f, 28f, 140f, 50f,
                NornsStaffModels.Style.Seidr);

            // _created is true only if all three succeed; otherwise a later Register lets Create
            // attempt all three again.
            _created = apprentice && runic && seidr;
            if (_created)
                Plugin.Log.LogInfo("Tre bastoni Norns pre-Mistlands registrati.");
            else
                Plugin.Log.LogError("Registrazione incompleta dei bastoni Norns.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Registrazione dei bastoni Norns fallita: {e}");
        }
    }

    static bool AddStaff(string prefabName, string basePrefab, string locKey, string iconFile,
        string station, int stationLevel, RequirementConfig[] requirements,
        HitData.DamageTypes damage, HitData.DamageTypes damagePerLevel,
        float eitrCost, float attackForce, float durability, float durabilityPerLevel,
        NornsStaffModels.Style modelStyle)
    {
        // Name and description are localization tokens. The same station is used for crafting and
        // repair, and the weight is fixed at 2.
        var config = new ItemConfig
        {
            Name = Loc.Token($"item_{locKey}_name"),
            Description = Loc.Token($"item_{locKey}_desc"),
            CraftingStation = station,
            RepairStation = station,
            MinStationLevel = stationLevel,
            Weight = 2f,
            Icon = LoadIcon(iconFile),
            Requirements = requirements,
        };

        var item = new CustomItem(prefabName, basePrefab, config);
        // If cloning gives no prefab or ItemDrop, the staff is skipped and Create records an
        // incomplete registration.
        if (item.ItemPrefab == null || item.ItemDrop == null)
        {
            Plugin.Log.LogError($"Impossibile clonare {basePrefab} per {prefabName}.");
            return false;
        }

        // These overrides set elemental magic skill, damage and per-level damage, force, four
        // quality levels, durability and a 5% movement penalty.
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_skillType = Skills.SkillType.ElementalMagic;
        shared.m_damages = damage;
        shared.m_damagesPerLevel = damagePerLevel;
        shared.m_attackForce = attackForce;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = durability;
        shared.m_durabilityPerLevel = durabilityPerLevel;
        shared.m_movementModifier = -0.05f;
        // The attack is replaced by its Clone() before editing, so the eitr cost and zero stamina
        // apply to that clone rather than the object the field held before.
        if (shared.m_attack is not null)
        {
            shared.m_attack = shared.m_attack.Clone();
            shared.m_attack.m_attackEitr = eitrCost;
            shared.m_attack.m_attackStamina = 0f;
        }
        if (shared.m_secondaryAttack is not null)
            shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();

        // The visual is swapped before ItemManager receives the item.
        NornsStaffModels.ReplaceVanillaVisual(item.ItemPrefab, modelStyle);

        if (!ItemManager.Instance.AddItem(item))
        {
            Plugin.Log.LogError($"Jotunn ha rifiutato {prefabName}.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any damage type not given stays 0, so each staff sets only its own elements.
    /// </summary>
    static HitData.DamageTypes Damage(float blunt = 0f, float fire = 0f, float frost = 0f,
        float lightning = 0f) => new()
    {
        m_blunt = blunt,
        m_fire = fire,
        m_frost = frost,
        m_lightning = lightning,
    };

    /// <summary>
    /// Looks in art/items beside the plugin assembly. A missing folder or file returns null,
    /// leaving the item without a custom icon.
    /// </summary>
    static Sprite LoadIcon(string fileName)
    {
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrEmpty(folder)) return null;

        string path = Path.Combine(folder, "art", "items", fileName);
        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning($"Icona bastone non trovata: {path}");
            return null;
        }
        return AssetUtils.LoadSpriteFromFile(path);
    }
}
