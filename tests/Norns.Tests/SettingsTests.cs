/*
 * Tests settings and progression against the live game. It checks that the damage multiplier read
 * from the config file is clamped and scales spell damage, and that pausing freezes cooldowns. It
 * also covers the damage tier raised by boss keys, and the language choice with its automatic mode
 * and English fallback. Tests that change shared config or language restore it in a finally block,
 * because every test reuses one game.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Norns.Host;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class SettingsTests
    {
        private readonly HostGame _game;

        public SettingsTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>
        /// Sets up a level 50 Mage with the Meadows milestone and an equipped staff, ready to cast.
        /// </summary>
        private void Mage()
        {
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(50).ToString(),
                ["norns_mage_milestones"] = "biome_Meadows",
            });
            _game.Execute(new[] { "give StaffFireball", "equip StaffFireball" });
        }

        /// <summary>
        /// Returns the damage one Alpha2 cast deals to a freshly spawned troll, measured as max
        /// health minus current health.
        /// </summary>
        private float NovaDamageOnATroll()
        {
            Mage();
            _game.Run("spawn Troll 5");
            Character troll = Character.GetAllCharacters().First(c => c.name.StartsWith("Troll"));
            _game.Run("key LeftAlt+Alpha2");
            return troll.GetMaxHealth() - troll.GetHealth();
        }

        [Fact]
        public void DamageMultiplierReadFromTheFileScalesSpellDamageWithinItsRange()
        {
            // Setting the value to 1 first guarantees the file holds the exact line that the
            // Replace below edits.
            _game.Run("config Balance DamageMultiplier 1");
            string path = Plugin.Instance.Config.ConfigFilePath;
            string file = File.ReadAllText(path);
            Assert.Contains("## " + NornsConfig.DamageMultiplier.Description.Description, file);
            Assert.Contains("DamageMultiplier = 1\n", file);
            float normal = NovaDamageOnATroll();

            // Writes 9 into the file; reading it back gives 5, so the loaded value is clamped to 5
            // and damage is five times normal.
            File.WriteAllText(path, file.Replace("DamageMultiplier = 1\n", "DamageMultiplier = 9\n"));
            try
            {
                NornsConfig.Bind(new ConfigFile(path, false));
                Assert.Equal(5f, NornsConfig.DamageMultiplier.Value);
                Assert.Equal(5f * normal, NovaDamageOnATroll(), 2);
            }
            finally
            {
                // The live config is rebound and saved, which rewrites the edited file.
                NornsConfig.Bind(Plugin.Instance.Config);
                Plugin.Instance.Config.Save();
            }
        }

        [Fact]
        public void APauseKeepsTheCooldownsRemainingTime()
        {
            Mage();
            _game.Run("key LeftAlt+Alpha2");
            float left = Casting.CooldownRemaining(1);
            // More than 10 seconds must remain, so any countdown during the pause would be clearly
            // visible.
            Assert.True(left > 10f);

            _game.Execute(new[] { "pause", "wait 1" });
            // After one paused second the remaining time matches to one decimal.
            Assert.Equal(left, Casting.CooldownRemaining(1), 1);
            _game.Run("unpause");
            // Once unpaused it may fall by at most 0.15 seconds.
            Assert.InRange(Casting.CooldownRemaining(1), left - 0.15f, left);
        }

        [Fact]
        public void EachBossKeyRaisesTheDamageTier()
        {
            _game.Reset();
            _game.Execute(new[] { "globalkey defeated_queen", "wait 1.05" });
            // With no boss keys Dmg(10, 50) is 10. The Queen key alone gives 15, and all seven
            // keys give 90. Each check waits just over a second after the keys change.
            Assert.Equal(15f, Progression.Dmg(10f, 50), 3);

            _game.Execute(new[] { "globalkey defeated_eikthyr", "globalkey defeated_gdking", "globalkey defeated_bonemass",
                "globalkey defeated_dragon", "globalkey defeated_goblinking", "globalkey defeated_fader", "wait 1.05" });
            Assert.Equal(90f, Progression.Dmg(10f, 50), 3);

            // Reset clears the keys, so damage drops back to 10.
            _game.Reset();
            _game.Run("wait 1.05");
            Assert.Equal(10f, Progression.Dmg(10f, 50), 3);
        }

        [Fact]
        public void LanguageSettingShowsItsCatalogueAndAutoFollowsTheGameOrFallsBackToEnglish()
        {
            _game.Reset();
            string token = Loc.Token("item_apprentice_staff_name");
            string english = Loc.T("item_apprentice_staff_name");
            try
            {
                // Setting Italian selects its catalogue for both the on-screen text and the game's
                // own token lookup.
                _game.Execute(new[] { "config General Language Italian", "wait 1" });
                Assert.Equal("Italian", Loc.Language);
                Assert.Contains("\"Scegli il tuo filo\"", _game.Run("screen"));
                Assert.Equal("Bastone dell'apprendista", Localization.instance.Localize(token));

                // In Auto mode the language follows the game's, here German.
                _game.Execute(new[] { "config General Language Auto", "lang German" });
                Assert.Equal("German", Loc.Language);
                Assert.Equal("Lehrlingsstab", Loc.T("item_apprentice_staff_name"));

                // Swedish has no catalogue, so text falls back to the English captured before the
                // test.
                _game.Run("lang Swedish");
                Assert.Equal("Swedish", Loc.Language);
                Assert.Equal(english, Loc.T("item_apprentice_staff_name"));
                Assert.Equal(english, Localization.instance.Localize(token));
            }
            finally
            {
                // Auto and English are restored even on failure, so later tests see English text.
                _game.Execute(new[] { "config General Language Auto", "lang English" });
            }
        }
    }
}
