/*
 * Covers the Berserker's base kit: crafting the Uruz Cleaver, how fury rises and decays, why casts
 * are refused, and Rage Unbound. The Berserker helper resets to a level-50 Berserker with no path
 * at its own x, optionally holding the cleaver. Fury is read from BerserkerFury, and spells are
 * taken from BerserkerClass.Spells by index, which matches the ability key number minus one.
 */
using System.Collections.Generic;
using System.Linq;
using Norns.Host;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class BerserkerTests
    {
        private readonly HostGame _game;

        public BerserkerTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>A level-50 Berserker at a spot of its own, holding the Uruz Cleaver when asked.</summary>
        private void Berserker(float x, bool cleaver = true)
        {
            // No specialization key is saved, so this Berserker has no path.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "2", ["norns_berserker_xp"] = "97943", ["norns_berserker_milestones"] = "biome_Meadows",
            });
            _game.Run($"move {x} 200");
            // The cleaver is optional so the crafting and refusal tests can start without a
            // weapon.
            if (cleaver)
                _game.Execute(new[] { "give " + BerserkerWeapons.UruzCleaverPrefab, "equip " + BerserkerWeapons.UruzCleaverPrefab });
        }

        [Fact]
        public void UruzCleaverIsCraftedAtTheWorkbenchAndEquipped()
        {
            Berserker(200, cleaver: false);
            _game.Execute(new[] { "give Wood 22", "give Flint 8", "give LeatherScraps 4", "give DeerHide 2" });
            // The materials are already in the inventory, so the error here comes from the missing
            // workbench.
            Assert.Contains("error", _game.Run("craft " + BerserkerWeapons.UruzCleaverPrefab));

            _game.Run("build piece_workbench");
            Assert.DoesNotContain("error", _game.Run("craft " + BerserkerWeapons.UruzCleaverPrefab));
            Assert.DoesNotContain("error", _game.Run("equip " + BerserkerWeapons.UruzCleaverPrefab));

            ItemDrop.ItemData weapon = P.GetCurrentWeapon();
            Assert.Equal(BerserkerWeapons.UruzCleaverPrefab, weapon.m_dropPrefab.name);
            // The crafted weapon is two-handed and trains the Axes skill.
            Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, weapon.m_shared.m_itemType);
            Assert.Equal(Skills.SkillType.Axes, weapon.m_shared.m_skillType);
        }

        [Fact]
        public void FuryRisesFromHitsDealtAndTakenAndDecaysOutOfCombat()
        {
            Berserker(220);
            _game.Run("spawn Deer 3 9");

            float speed = P.GetRunSpeed();
            _game.Run("hit Deer 36");
            // Worked example: one hit gives (2 + 6 × 0.75) × 1.35 = 8.775 fury.
            Assert.Equal((2f + 6f * 0.75f) * 1.35f, BerserkerFury.Value, 2);
            // Having fury raises run speed.
            Assert.True(P.GetRunSpeed() > speed);

            float dealt = BerserkerFury.Value;
            float health = P.GetHealth();
            _game.Run("hurt 50");
            // Taking a hit adds a flat 10 fury plus 16% of the health lost. For example, losing 40
            // health adds 10 + 6.4.
            Assert.Equal(dealt + 10f + (health - P.GetHealth()) * 0.16f, BerserkerFury.Value, 1);

            float fury = BerserkerFury.Value;
            // Fury holds unchanged for 4 s after combat. Within the next 2 s it decays by at least
            // 1 but stays above zero.
            _game.Run("wait 4");
            Assert.Equal(fury, BerserkerFury.Value);
            _game.Run("wait 2");
            Assert.InRange(BerserkerFury.Value, 0.1f, fury - 1f);
        }

        [Fact]
        public void CastsAreRefusedWithoutACleaverOrFuryThenAllowedAndCooledDown()
        {
            Berserker(240, cleaver: false);
            _game.Run("spawn Deer 5 9");
            // Fury is given first, so the refusal below can only come from the missing weapon.
            _game.GainFury(2);
            Assert.Contains("[msg] " + Loc.T("msg_require_berserker_weapon"), _game.Run("key LeftAlt+Alpha1"));

            _game.Execute(new[] { "give " + BerserkerWeapons.UruzCleaverPrefab, "equip " + BerserkerWeapons.UruzCleaverPrefab });
            Spell bloodstorm = BerserkerClass.Spells[2];
            // Two fury is too little for Bloodstorm (slot 2, key Alpha3). The refused cast must
            // not start a cooldown.
            Assert.Contains("[msg] " + Loc.F("msg_not_enough_resource", bloodstorm.ResourceName), _game.Run("key LeftAlt+Alpha3"));
            Assert.Equal(0f, Casting.CooldownRemaining(2));

            Spell rending = BerserkerClass.Spells[0];
            float fury = BerserkerFury.Value;
            _game.Run("key LeftAlt+Alpha1");
            Assert.Equal(fury - rending.ResourceCost, BerserkerFury.Value, 1);
            // Rending Blow spends its resource cost, and its cooldown starts within half a second
            // of full.
            Assert.InRange(Casting.CooldownRemaining(0), rending.Cooldown - 0.5f, rending.Cooldown);
            Assert.Contains(P.GetSEMan().GetStatusEffects(), se => se.name == "SE_Norns_RendingBlow");
        }

        [Fact]
        public void RageUnboundBurstsNearbyEnemiesAndKeepsFuryFull()
        {
            Berserker(260);
            _game.Execute(new[] { "spawn Deer 3 49", "spawn Deer 9 49" });
            // The near deer is 3 units out and the far one 9. Far is the first other character
            // whose name starts with Deer.
            Character near = Nearest("Deer");
            Character far = Character.GetAllCharacters().First(c => c.name.StartsWith("Deer") && c != near);
            // Ten fury fills the bar to BerserkerFury.Maximum.
            _game.GainFury(10);
            Assert.Equal(BerserkerFury.Maximum, BerserkerFury.Value);

            _game.Run("key LeftAlt+Alpha5");

            Assert.True(BerserkerClass.IsRageUnbound(P));
            // The burst hits only the deer in range, and the far deer keeps full health.
            Assert.Equal(near.GetMaxHealth() - Progression.Dmg(BerserkerClass.RageBurstDamage, 50), near.GetHealth(), 1);
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
            // While Rage Unbound lasts, casting Bloodstorm leaves fury at maximum, yet its
            // cooldown still starts.
            _game.Run("key LeftAlt+Alpha3");
            Assert.Equal(BerserkerFury.Maximum, BerserkerFury.Value);
            Assert.True(Casting.CooldownRemaining(2) > 0f);
        }
    }
}
