/*
 * Runs one check after the host has loaded the plugin. It confirms the plugin's registration with
 * the BepInEx chainloader, its bound config and its localization tokens. It also checks the
 * Harmony patch it owns on Character.RPC_Damage, its four items with recipes, its two hammer
 * pieces and its status effects.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class PluginLoadTests
    {
        /// <summary>
        /// The fixture is accepted only so that xUnit starts the host before the test runs.
        /// </summary>
        public PluginLoadTests(HostFixture fixture) { }

        [Fact]
        public void PluginLoadsAndRegistersItsContent()
        {
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
            Assert.NotNull(NornsConfig.DamageMultiplier);
            // Localizing the registered token must give the same text that Loc.T returns for that
            // key.
            Assert.Equal(Loc.T("ui_codex_tab_thread"), Localization.instance.Localize(Loc.Token("ui_codex_tab_thread")));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "RPC_Damage")).Owners);

            foreach (string item in new[] { "NornsStaffApprentice", "NornsStaffRunic", "NornsStaffSeidr", "NornsUruzCleaver" })
            {
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
                // Recipes whose m_item is null are skipped so the name comparison cannot throw.
                Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == item);
            }
            var hammer = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.name).ToList();
            Assert.Contains("piece_norns_shrine", hammer);
            Assert.Contains("piece_norns_runesmith", hammer);
            foreach (string effect in new[] { "SE_Norns_VoidSlow", "SE_Norns_BloodMark", "SE_Norns_Bleed", "SE_Norns_Rend" })
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(effect.GetStableHashCode()));
        }
    }
}
