/*
 * Entry point of the mod, loaded by BepInEx with Jotunn as a dependency. It binds config and
 * localization, registers the mod's prefabs and systems, then applies every Harmony patch in the
 * assembly. Each frame, Update drives the class systems for the local player and keeps spell input
 * blocked while menus are open; once per second it runs slower upkeep such as the mage passive and
 * rune passives. OnDestroy shuts the same systems down and removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Norns
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "evrorio.norns";
        public const string PluginName = "Norns";
        public const string PluginVersion = "2.0.0";

        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;
        private float _slowTimer;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config and strings are bound before anything is registered, and patching comes last,
            // after all registrations.
            NornsConfig.Bind(Config);
            Loc.Register();

            MageSpecializationEffects.Register();
            MageStaves.Register();
            SanguineFamiliar.Register();
            RisenThrall.Register();
            WarbandSpirit.Register();
            VoidPortal.Register();
            BerserkerWeapons.Register();
            ShrineOfNorns.Register();
            RunesmithStation.Register();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{PluginName} {PluginVersion} caricata.");
        }

        private void OnDestroy()
        {
            VfxAssets.Shutdown();
            HudOverlay.Shutdown();
            XpPopup.Shutdown();
            MageStaves.Shutdown();
            SanguineFamiliar.Shutdown();
            RisenThrall.Shutdown();
            WarbandSpirit.Shutdown();
            VoidPortal.Shutdown();
            BerserkerWeapons.Shutdown();
            ShrineOfNorns.Shutdown();
            RunesmithStation.Shutdown();
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // Runs every frame before the local player check, so network registration happens even
            // when there is no player.
            Network.EnsureRegistered();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, each per-player system is updated with null and every menu
                // is closed, so nothing stays open or active while no player exists.
                BerserkerClass.Update(null);
                BerserkerFury.Update(null);
                BerserkerSpecializationEffects.Update(null);
                HudOverlay.UpdateInput(null);
                ClassSelectionGui.Close();
                ClassCodexGui.Close();
                RunesmithGui.Close();
                return;
            }

            ClassSelectionGui.UpdateGate(player);
            // While class selection is open, nothing else runs for the player this frame,
            // including the one-second upkeep.
            if (ClassSelectionGui.IsOpen)
            {
                return;
            }

            BerserkerClass.Update(player);
            BerserkerFury.Update(player);
            BerserkerSpecializationEffects.Update(player);
            MageSpecializationEffects.Update(player);
            HudOverlay.UpdateInput(player);

            if (!HudOverlay.IsEditing)
            {
                ClassCodexGui.UpdateGate(player);
                RunesmithGui.UpdateGate(player);
                UpdateCodexInput(player);
                UpdateRunesmithInput();
            }

            WardRepulsion.Update(player);

            // Con codex/runesmith aperti o HUD in modifica i keybind di spell
            // restano bloccati
            if (!ClassCodexGui.IsOpen && !RunesmithGui.IsOpen && !HudOverlay.IsEditing)
            {
                Casting.UpdateInput(player);
            }

            // The timer resets to zero instead of subtracting one second, so upkeep runs about
            // once per second, on whichever frame crosses the mark.
            _slowTimer += Time.deltaTime;
            if (_slowTimer < 1f)
            {
                return;
            }

            _slowTimer = 0f;
            Loc.EnsureCurrent();
            PassiveEffects.EnsureApplied(player);
            RuneEffects.RefreshPassive(player);
            XpSystem.CheckMilestones(player);
        }

        private static void UpdateCodexInput(Player player)
        {
            // Keys typed into chat must not toggle the codex.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            if (!ClassSystem.HasClass(player))
            {
                return;
            }

            if (Input.GetKeyDown(NornsConfig.CodexKey.Value))
            {
                ClassCodexGui.Toggle();
            }
            else if (ClassCodexGui.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                ClassCodexGui.Close();
            }
        }

        private static void UpdateRunesmithInput()
        {
            if (!RunesmithGui.IsOpen)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                RunesmithGui.Close();
            }
        }

        /// <summary>
        /// The immediate-mode GUI is drawn only when there is a local player; the HUD and XP popups
        /// are drawn after the menus.
        /// </summary>
        private void OnGUI()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            ClassSelectionGui.Draw();
            ClassCodexGui.Draw();
            RunesmithGui.Draw();
            HudOverlay.Draw();
            XpPopup.Draw();
        }
    }
}
