/*
 * Tests the ability bar's editor and the codex shortcut. The editor opens with F7, lets shortcuts
 * be rebound and the bar be dragged and scaled, and saves the result to BepInEx config. Since
 * NornsConfig values and the config file outlive a test, each editor test restores defaults and
 * leaves the editor in finally.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Managers;
using Norns.Host;
using UnityEngine;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class HudAndCodexTests
    {
        private readonly HostGame _game;

        public HudAndCodexTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>
        /// A level-50 Mage with only the Meadows milestone. Each call replaces the player.
        /// </summary>
        private void SpawnMage50() => _game.Reset(new Dictionary<string, string>
        {
            ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(50).ToString(),
            ["norns_mage_milestones"] = "biome_Meadows",
        });

        [Fact]
        public void ShortcutReboundInTheEditorCastsFromItsNewKeyAndIsSaved()
        {
            SpawnMage50();
            _game.Run("move -300 300");
            _game.Run("give NornsStaffApprentice");
            _game.Run("equip NornsStaffApprentice");
            try
            {
                _game.Run("key F7");
                Assert.True(HudOverlay.IsEditing);
                _game.Run("key LeftAlt+Alpha2");
                // While the editor is open, the ability key does not cast.
                Assert.Equal(0f, Casting.CooldownRemaining(1));

                _game.Run("click Slot 3");
                // Escape here only cancels the slot being captured. The editor stays open and slot
                // 3's shortcut is unchanged.
                _game.Run("key Escape");
                Assert.True(HudOverlay.IsEditing);
                Assert.Equal(NornsConfig.DefaultAbilityShortcut(2), NornsConfig.AbilityShortcuts[2].Value);

                _game.Run("click Slot 2");
                // The next key pressed after picking slot 2 becomes its shortcut. The following
                // Escape closes the editor.
                _game.Run("key LeftShift+Q");
                _game.Run("key Escape");
                Assert.False(HudOverlay.IsEditing);
                Assert.Equal(new KeyboardShortcut(KeyCode.Q, KeyCode.LeftShift), NornsConfig.AbilityShortcuts[1].Value);
                // The new shortcut is written to the config file and shown on the bar as
                // "Q+LShift".
                Assert.Contains("Ability2Shortcut = Q + LeftShift", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
                Assert.Contains("\"Q+LShift\"", _game.Run("screen"));

                // The old key no longer casts slot 2, and the new one does.
                _game.Run("key LeftAlt+Alpha2");
                Assert.Equal(0f, Casting.CooldownRemaining(1));
                _game.Run("key LeftShift+Q");
                Assert.True(Casting.CooldownRemaining(1) > 0f);

                // The default ability key shares Alpha1 with the hotbar: the staff in hotbar slot 1 stays in hand.
                _game.Run("key LeftAlt+Alpha1");
                Assert.True(Casting.IsChanneling);
                Assert.Equal("NornsStaffApprentice", P.GetCurrentWeapon()?.m_dropPrefab?.name);

                _game.Run("key F7");
                _game.Run("click " + Loc.T("ui_hud_editor_reset"));
                // The editor's reset puts slot 2's shortcut back to its default.
                Assert.Equal(NornsConfig.DefaultAbilityShortcut(1), NornsConfig.AbilityShortcuts[1].Value);
            }
            finally
            {
                // This is set directly as well, so a failed assert cannot leave the rebinding
                // behind for later tests.
                NornsConfig.AbilityShortcuts[1].Value = NornsConfig.DefaultAbilityShortcut(1);
                _game.Run("key Escape");
            }
        }

        [Fact]
        public void BarDragAndScaleAreSavedAndClamped()
        {
            SpawnMage50();
            string slot = Spell.Slot(P, 0).Name;
            try
            {
                _game.Run("key F7");
                _game.Run($"drag {slot} 0 0");
                // Dragging to 0,0 clamps the anchor: X becomes 316 px (616 × 0.5 + 8) as a
                // fraction of the screen width.
                Assert.Equal((616f * 0.5f + 8f) / Screen.width, NornsConfig.HudAnchorX.Value, 4);
                // The box reaches 96 units above the anchor: its top stays 8 px inside.
                Assert.Equal((96f + 8f) / Screen.height, NornsConfig.HudAnchorY.Value, 4);

                _game.Run($"scroll -100 {slot}");
                // A large scroll down is clamped to the maximum scale of 1.8, and a scroll up to
                // the minimum of 0.55.
                Assert.Equal(1.8f, NornsConfig.HudScale.Value);
                _game.Run($"scroll 100 {slot}");
                Assert.Equal(0.55f, NornsConfig.HudScale.Value);

                _game.Run("click " + Loc.T("ui_hud_editor_reset"));
                // The reset puts back anchor 0.5, 0.82 and scale 1.
                Assert.Equal(0.5f, NornsConfig.HudAnchorX.Value);
                Assert.Equal(0.82f, NornsConfig.HudAnchorY.Value);
                Assert.Equal(1f, NornsConfig.HudScale.Value);
            }
            finally
            {
                _game.Run("key Escape");
            }
        }

        [Fact]
        public void CodexOpensOnlyWithAClassAndClosesWhenThePlayerGoes()
        {
            _game.Reset();
            // A player with no class cannot open the codex.
            _game.Run("key K");
            Assert.False(ClassCodexGui.IsOpen);

            SpawnMage50();
            _game.Run("key K");
            Assert.True(ClassCodexGui.IsOpen);
            Assert.Contains(GUIRecorder.LastPass, c => c.Kind == "Button" && c.Text == Loc.T("ui_codex_tab_runes"));
            _game.Run("key K");
            Assert.False(ClassCodexGui.IsOpen);

            // The codex is left open when the player is replaced. The codex must close and release
            // input blocking.
            _game.Run("key K");
            SpawnMage50();
            Assert.False(ClassCodexGui.IsOpen);
            Assert.False(GUIManager.IsInputBlocked);
        }
    }
}
