/*
 * Tests runes from carving through socketing to their effects in play. Player data comes from the
 * Mage helper, a level-appropriate mage whose known runes and socket contents are seeded as text.
 * Carving happens at a built runesmith. Setting a rune in a socket takes effect only at a built
 * shrine, and socket 0 accepts a different rank from socket 1. RuneSystem's Try methods are called
 * directly as well as through GUI clicks, and their error strings are compared with the localized
 * messages.
 */
using System.Collections.Generic;
using Norns.Host;
using Xunit;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class RuneTests
    {
        private readonly HostGame _game;

        public RuneTests(HostFixture fixture)
        {
            // Both rune windows are closed so each test starts with neither open, whatever the
            // previous test left.
            _game = fixture.Game;
            ClassCodexGui.Close();
            RunesmithGui.Close();
        }

        /// <summary>
        /// Known runes are a comma-separated id list. Each socket entry i is stored under the
        /// socket prefix followed by i, so an empty entry leaves that index empty.
        /// </summary>
        private static Dictionary<string, string> Mage(string runes = "", params string[] sockets)
        {
            var data = new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = "97943", [RuneSystem.KeyMageKnown] = runes,
            };
            for (int i = 0; i < sockets.Length; i++)
                data[RuneSystem.KeyMageSocketPrefix + i] = sockets[i];
            return data;
        }

        /// <summary>
        /// Items are counted by the shared item name taken from the prefab, not by the prefab name.
        /// </summary>
        private static int Have(string prefab) =>
            Player.m_localPlayer.GetInventory().CountItems(RuneCatalog.SharedDataFor(prefab).m_name);

        [Fact]
        public void CarvingNeedsTheBossKeyAndAllMaterialsThenConsumesThem()
        {
            _game.Reset(Mage());
            _game.Execute(new[] { "move 200 0", "give Wood 100", "give Stone 100", "give Flint 40", "give HardAntler 2",
                "build piece_workbench", "move 204 0", "build piece_norns_runesmith", "use piece_norns_runesmith", "wait 0.1" });
            Assert.True(RunesmithGui.IsOpen);
            Player player = Player.m_localPlayer;
            RuneDefinition fehu = RuneCatalog.ById("mage_fehu");

            // Before the Eikthyr key is set, TryForge fails with the boss-locked message naming
            // the rune's boss.
            Assert.False(RuneSystem.TryForge(player, fehu, out string error));
            Assert.Equal(Loc.F("rune_err_boss_locked", fehu.BossName), error);

            _game.Execute(new[] { "globalkey defeated_eikthyr", "give TrophyBoar 1", "wait 0.1", "click Fehu", "click Carve" });
            Assert.False(RuneSystem.IsKnown(player, fehu));
            // The failed carve consumed nothing: Stone stays at 70 (30 of the 100 went on
            // building) and the boar trophy remains.
            Assert.Equal(70, Have("Stone"));
            Assert.Equal(1, Have("TrophyBoar"));

            _game.Execute(new[] { "give Amber 4", "click Carve" });
            // With Amber added the carve succeeds. It uses the trophy, all 4 Amber and 20 Stone
            // (70 down to 50), leaving 15 Flint.
            Assert.True(RuneSystem.IsKnown(player, fehu));
            Assert.Equal(0, Have("TrophyBoar"));
            Assert.Equal(0, Have("Amber"));
            Assert.Equal(50, Have("Stone"));
            Assert.Equal(15, Have("Flint"));

            Assert.False(RuneSystem.TryForge(player, fehu, out error));
            Assert.Equal(Loc.F("rune_err_already_carved", fehu.Name), error);
            // A rune already carved is refused, and so is a Berserker rune for a Mage.
            Assert.False(RuneSystem.TryForge(player, RuneCatalog.ById("berserker_fehu"), out error));
            Assert.Equal(Loc.T("rune_err_other_class"), error);

            _game.Run("key Escape");
            Assert.False(RunesmithGui.IsOpen);
        }

        [Fact]
        public void RunesAreSetInSocketsOfTheirRankOnlyAtTheShrine()
        {
            _game.Reset(Mage("mage_fehu,mage_kenaz"));
            Player player = Player.m_localPlayer;
            RuneDefinition fehu = RuneCatalog.ById("mage_fehu");

            _game.Execute(new[] { "key K", "wait 0.1", "click Runes", "click Fehu", "click MINOR I", "key Escape" });
            // Picking a socket from the codex away from any shrine leaves socket 1 empty.
            Assert.Null(RuneSystem.Socketed(player, 1));

            _game.Execute(new[] { "move 300 0", "give Wood 100", "give Stone 100", "build piece_workbench", "move 306 0",
                "build piece_norns_shrine", "use piece_norns_shrine", "wait 0.1", "click Runes", "click Fehu", "click MAJOR" });
            // The MAJOR socket is index 0, and Fehu cannot go there; the direct TrySocket call
            // gives the minor-only error.
            Assert.Null(RuneSystem.Socketed(player, 0));
            Assert.False(RuneSystem.TrySocket(player, fehu, 0, out string error));
            Assert.Equal(Loc.T("rune_err_minor_slot_only"), error);

            _game.Execute(new[] { "click Fehu", "click MINOR I", "wait 0.1" });
            Assert.Same(fehu, RuneSystem.Socketed(player, 1));
            Assert.Contains("\"Fehu\"", _game.Run("screen"));

            _game.Execute(new[] { "click Remove", "key Escape" });
            Assert.Null(RuneSystem.Socketed(player, 1));
        }

        [Fact]
        public void MinorRunesCutSpellCostAndAddArmourScaledByRunePower()
        {
            try
            {
                // Both powers are run so the values are seen to scale. At power 1 armour is 12 and
                // the cost is 20 × 0.88 = 17.6; at power 2 armour is 24 and the cost is 20 × 0.76
                // = 15.2.
                foreach (float power in new[] { 1f, 2f })
                {
                    _game.Run($"config Balance RunePowerMultiplier {power}");
                    // Fehu is seeded into socket 1 with socket 0 left empty; Algiz is then set
                    // into socket 2 directly.
                    _game.Reset(Mage("mage_algiz,mage_fehu", "", "mage_fehu"));
                    Player player = Player.m_localPlayer;
                    Assert.True(RuneSystem.TrySocket(player, RuneCatalog.ById("mage_algiz"), 2, out _));
                    _game.Execute(new[] { "give NornsStaffApprentice", "equip NornsStaffApprentice", "wait 1.1" });
                    Assert.Equal(12f * power, player.GetBodyArmor(), 2);

                    float eitr = player.GetEitr();
                    _game.Run("key LeftAlt+Alpha2");
                    Assert.Equal(20f * (1f - 0.12f * power), eitr - player.GetEitr(), 2);
                }
            }
            finally
            {
                // The multiplier is put back to 1 even if an assertion failed, since later tests
                // share the game.
                _game.Run("config Balance RunePowerMultiplier 1");
            }
        }

        [Fact]
        public void SeedOfEmbersSurvivesOneLethalBlowAtOneHealth()
        {
            _game.Reset(Mage("mage_ingwaz", "mage_ingwaz"));
            Player player = Player.m_localPlayer;
            // The first lethal blow leaves the player alive with between 1 and 1.5 health.
            _game.Execute(new[] { "move 400 0", "spawn Greyling 60", "hurt 500" });
            Assert.False(player.IsDead());
            Assert.InRange(player.GetHealth(), 1f, 1.5f);

            _game.Run("hurt 500");
            // A second lethal blow straight after still does not kill.
            Assert.False(player.IsDead());

            _game.Execute(new[] { "wait 3.1", "hurt 500" });
            // After waiting 3.1 seconds another lethal blow kills, so the save is not renewed
            // within that time.
            Assert.True(player.IsDead());
        }
    }
}
