/*
 * Registers the Uruz Cleaver, a two-handed axe cloned from the vanilla Battleaxe, through Jotunn
 * once vanilla prefabs are available. Register subscribes Create to that event once, and Shutdown
 * detaches it if it has not fired yet. Create unsubscribes itself and then builds the recipe and
 * icon. It clones the prefab, overwrites combat and durability stats, swaps the visual model and
 * hands the item to ItemManager. Any failure is logged and leaves _created false, so a later
 * Register can try again.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Norns
{
    /// <summary>Custom Berserker weapons. Uruz is the stamina-oriented first blade.</summary>
    public static class BerserkerWeapons
    {
        /// <summary>
        /// Name given to the cloned prefab, used as the item's identifier.
        /// </summary>
        public const string UruzCleaverPrefab = "NornsUruzCleaver";

        /// <summary>
        /// True while Create is subscribed, which stops Register from adding a second handler.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Set only after ItemManager accepts the item, so partial or failed attempts can be
        /// retried.
        /// </summary>
        private static bool _created;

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

        private static void Create()
        {
            // Unsubscribes before doing any work, so a throw later in the method cannot leave the
            // handler attached.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            _hooked = false;
            if (_created) return;

            try
            {
                // Each RequirementConfig is item, amount, extra amount per upgrade level, and
                // whether it is recovered on deconstruction.
                var config = new ItemConfig
                {
                    Name = Loc.Token("item_uruz_cleaver_name"),
                    Description = Loc.Token("item_uruz_cleaver_desc"),
                    CraftingStation = CraftingStations.Workbench,
                    RepairStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    Weight = 4.5f,
                    Icon = LoadIcon("uruz_cleaver.jpg"),
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 12, 4, true),
                        new RequirementConfig("Flint", 8, 4, true),
                        new RequirementConfig("LeatherScraps", 4, 2, true),
                        new RequirementConfig("DeerHide", 2, 1, true)
                    }
                };

                var item = new CustomItem(UruzCleaverPrefab, "Battleaxe", config);
                // If the clone has no prefab or ItemDrop, the method returns with _created still
                // false.
                if (item.ItemPrefab == null || item.ItemDrop == null)
                {
                    Plugin.Log.LogError("Impossibile clonare Battleaxe per Uruz Cleaver.");
                    return;
                }

                var shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                shared.m_skillType = Skills.SkillType.Axes;
                // Valheim adds the per-level values once for each quality step above 1, so at
                // m_maxQuality 4 slash reaches 24 + 3 × 3 = 33 and blunt reaches 7.
                shared.m_damages = new HitData.DamageTypes { m_slash = 24f, m_blunt = 4f };
                shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 3f, m_blunt = 1f };
                shared.m_attackForce = 55f;
                shared.m_backstabBonus = 3f;
                shared.m_blockPower = 12f;
                shared.m_blockPowerPerLevel = 3f;
                shared.m_deflectionForce = 20f;
                shared.m_deflectionForcePerLevel = 5f;
                shared.m_timedBlockBonus = 2f;
                shared.m_maxQuality = 4;
                shared.m_useDurability = true;
                // Durability grows by 45 per level: 140 at quality 1 and 275 at quality 4.
                shared.m_maxDurability = 140f;
                shared.m_durabilityPerLevel = 45f;
                // Negative value: movement speed is reduced by 8% while the weapon is equipped.
                shared.m_movementModifier = -0.08f;
                if (shared.m_attack != null)
                {
                    // The attack is replaced by its Clone() before the stamina cost is changed, so
                    // the edit goes to a new Attack instance.
                    shared.m_attack = shared.m_attack.Clone();
                    shared.m_attack.m_attackStamina = 12f;
                }
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                    shared.m_secondaryAttack.m_attackStamina = 18f;
                }

                // The visual is swapped before AddItem, so the registered prefab already carries
                // the new model.
                NornsStaffModels.ReplaceVanillaVisual(item.ItemPrefab, NornsStaffModels.Style.UruzCleaver);
                // AddItem returns false when Jotunn refuses the item; the method then logs and
                // leaves _created false.
                if (!ItemManager.Instance.AddItem(item))
                {
                    Plugin.Log.LogError("Jotunn ha rifiutato Uruz Cleaver.");
                    return;
                }
                _created = true;
                Plugin.Log.LogInfo("Uruz Cleaver iniziale registrata.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Registrazione di Uruz Cleaver fallita: {ex}");
            }
        }

        /// <summary>
        /// Looks for art/items/&lt;fileName&gt; beside the plugin assembly. It returns null when
        /// the assembly folder is unknown or the file is missing, logging a warning in the second
        /// case.
        /// </summary>
        private static Sprite LoadIcon(string fileName)
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(dir)) return null;
            var path = Path.Combine(dir, "art", "items", fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Icona arma Berserker non trovata: " + path);
                return null;
            }
            return AssetUtils.LoadSpriteFromFile(path);
        }
    }
}
