/*
 * Tests first-spawn class selection, changing class at the shrine, and choosing a level-50
 * specialization through the host's command loop. UI state is read from ClassSelectionGui,
 * ClassCodexGui and GUIRecorder.LastPass, which holds the controls drawn on the last GUI pass.
 * Buttons are clicked by their visible text. BuildShrineAt places a workbench and then the shrine
 * 4 units further along z, and every shrine test uses it before "use piece_norns_shrine".
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Norns.Host;
using UnityEngine;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class ClassAndShrineTests
    {
        // Every milestone already granted, so no biome or boss XP moves a level during a test.
        private const string AllMilestones = "biome_Meadows,defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader";

        private readonly HostGame _game;

        public ClassAndShrineTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>
        /// The workbench is placed first and its build output is asserted, so a missing station
        /// fails here and not later at the shrine.
        /// </summary>
        private void BuildShrineAt(int x)
        {
            _game.Run($"move {x} 0");
            _game.Run("give Wood 50");
            _game.Run("give Stone 60");
            Assert.Contains("built piece_workbench", _game.Run("build piece_workbench"));
            _game.Run($"move {x} 4");
            Assert.Contains("built piece_norns_shrine", _game.Run("build piece_norns_shrine"));
        }

        [Fact]
        public void FirstSpawnOpensTheSelectionAfterTheWorldSettlesAndBerserkerIsChosen()
        {
            // Reset with no saved data leaves the player classless. The selection window stays
            // shut until a second of world time has passed.
            _game.Reset();
            Assert.False(ClassSelectionGui.IsOpen);
            _game.Run("wait 1");
            Assert.True(ClassSelectionGui.IsOpen);
            Assert.True(GUIManager.IsInputBlocked);

            _game.Run("click " + ClassSystem.NameOf(PlayerClass.Berserker));
            // The confirm button's label includes the class name, so it is built with Loc.F like
            // the game builds it.
            string chosen = _game.Run("click " + Loc.F("ui_class_select_confirm", ClassSystem.NameOf(PlayerClass.Berserker)));

            Assert.Equal(PlayerClass.Berserker, ClassSystem.GetClass(P));
            Assert.False(ClassSelectionGui.IsOpen);
            Assert.False(GUIManager.IsInputBlocked);
            Assert.Contains("[msg] " + Loc.F("msg_class_chosen", ClassSystem.NameOf(PlayerClass.Berserker)), chosen);
            // Confirming shows the chosen message and plays the level-up sound.
            Assert.Contains("[audio] norns_levelup", chosen);
        }

        [Fact]
        public void ClassChangeAtTheShrineKeepsEachClassProgressApart()
        {
            // Legacy shared progress, not yet claimed: the active Berserker claims it once.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "2", ["norns_xp"] = "300", ["norns_milestones"] = AllMilestones,
                ["norns_mage_milestones"] = AllMilestones,
            });
            // The saved data holds legacy shared XP of 300 with no per-class Berserker XP.
            // Milestones for both classes stop milestone XP from changing the numbers.
            BuildShrineAt(500);
            _game.Run("use piece_norns_shrine");
            Assert.True(ClassCodexGui.IsOpen && ClassCodexGui.OpenedFromShrine);

            // Clicking the class name alone leaves the class unchanged until the reweave is
            // confirmed.
            _game.Run("click " + ClassSystem.NameOf(PlayerClass.Mage).ToUpperInvariant());
            Assert.Equal(PlayerClass.Berserker, ClassSystem.GetClass(P));
            _game.Run("click " + Loc.T("ui_reweave_confirm"));
            Assert.Equal(PlayerClass.Mage, ClassSystem.GetClass(P));
            // The new Mage starts at level 1 with 0 XP. The legacy 300 XP now belongs to the
            // Berserker, which status reports as level 5.
            Assert.Equal(1, ClassSystem.GetLevel(P));
            Assert.Equal(0, ClassSystem.GetXp(P));
            Assert.Equal(300, ClassSystem.GetXpForClass(P, PlayerClass.Berserker));
            Assert.Contains("other class Berserker: level 5, XP 300", _game.Run("status"));

            _game.Run("click " + ClassSystem.NameOf(PlayerClass.Berserker).ToUpperInvariant());
            _game.Run("click " + Loc.T("ui_reweave_confirm"));
            Assert.Equal(PlayerClass.Berserker, ClassSystem.GetClass(P));
            Assert.Equal(300, ClassSystem.GetXp(P));
            // Switching back restores the Berserker's 300, and the legacy XP is not also handed to
            // the Mage.
            Assert.Equal(0, ClassSystem.GetXpForClass(P, PlayerClass.Mage));
        }

        [Fact]
        public void SpecializationIsRefusedBelow50AndSetAt50ChangingTheBar()
        {
            // One XP short of level 50, so the path buttons must not appear and slot 5 stays
            // empty.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = (ClassSystem.TotalXpForLevel(50) - 1).ToString(),
                ["norns_mage_milestones"] = AllMilestones,
            });
            BuildShrineAt(600);
            string voidButton = MageSpecializations.ShortNameOf(MageSpecialization.Void);
            _game.Run("use piece_norns_shrine");
            Assert.True(ClassCodexGui.OpenedFromShrine);
            Assert.DoesNotContain(GUIRecorder.LastPass, c => c.Kind == "Button" && c.Text == voidButton);
            Assert.Null(Spell.Slot(P, 5));

            // Exactly level 50. Reset replaces the player, so the shrine is built again.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(50).ToString(),
                ["norns_mage_milestones"] = AllMilestones,
            });
            // Slot 0 is captured before the choice to show that choosing Void replaces that spell.
            Spell core = Spell.Slot(P, 0);
            BuildShrineAt(600);
            _game.Run("use piece_norns_shrine");
            _game.Run("click " + voidButton);
            Assert.Equal(MageSpecialization.Void, ClassSystem.GetMageSpecialization(P));
            Assert.NotEqual(core.Name, Spell.Slot(P, 0).Name);
            _game.Run("key Escape");
            // After the codex closes, the ability bar on screen shows the new slot 0 and slot 5
            // spells.
            string bar = _game.Run("screen");
            Assert.Contains($"\"{Spell.Slot(P, 0).Name}\"", bar);
            Assert.Contains($"\"{Spell.Slot(P, 5).Name}\"", bar);

            // Away from the shrine, K opens the codex read-only: it shows the chosen path's name
            // but no button to choose one.
            _game.Run("move 700 0");
            _game.Run("key K");
            Assert.True(ClassCodexGui.IsOpen && !ClassCodexGui.OpenedFromShrine);
            Assert.Contains(GUIRecorder.LastPass, c => c.Text == MageSpecializations.NameOf(MageSpecialization.Void).ToUpperInvariant());
            Assert.DoesNotContain(GUIRecorder.LastPass, c => c.Kind == "Button" && c.Text == voidButton);
            _game.Run("key K");
        }
    }
}
