/*
 * Checks each Berserker specialization's sixth ability and the Jotunn passive by driving the
 * shared host game with text commands, then asserting on live characters, fury and cooldowns.
 * Every test first calls Path, which resets the host with saved player data for the class, XP, a
 * Meadows milestone and the chosen path, then moves to its own x and equips the Uruz Cleaver.
 * Expected damage is worked out through Progression.Dmg at level 50 rather than written as a
 * number, so the asserts follow the balance constants.
 */
using System.Collections.Generic;
using System.Linq;
using Norns.Host;
using UnityEngine;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    /// <summary>
    /// The xUnit collection runs these tests one at a time against the single HostFixture, so each
    /// one must reset the game state it depends on.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class BerserkerPathTests
    {
        private readonly HostGame _game;

        public BerserkerPathTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>A level-50 Berserker of that path at a spot of its own, holding the Uruz Cleaver.</summary>
        private void Path(BerserkerSpecialization path, float x)
        {
            // The specialization is stored as the enum's integer in the saved data, so Path also
            // works for BerserkerSpecialization.None.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "2", ["norns_berserker_xp"] = "97943", ["norns_berserker_milestones"] = "biome_Meadows",
                ["norns_berserker_specialization"] = ((int)path).ToString(),
            });
            // Each test passes its own x, so creatures spawned by earlier tests are not near this
            // player.
            _game.Execute(new[] { $"move {x} 400", "give " + BerserkerWeapons.UruzCleaverPrefab, "equip " + BerserkerWeapons.UruzCleaverPrefab });
        }

        [Fact]
        public void ExecutionersWakeStrikesAheadAndDoublesOnWoundedEnemies()
        {
            Path(BerserkerSpecialization.Ravager, 400);
            // Both deer sit ahead of the player at different distances, and "look Deer" turns the
            // player toward them, since the strike only lands ahead.
            _game.Execute(new[] { "spawn Deer 3 49", "spawn Deer 5 49", "look Deer" });
            List<Character> deer = All("Deer");
            // After this hit only the first deer is wounded, at 250 health, while the second stays
            // at full health. This gives one low-health target and one healthy target.
            _game.Run("hit Deer 250");
            _game.GainFury(6);
            float fury = BerserkerFury.Value;

            _game.Execute(new[] { "key LeftAlt+Alpha6", "wait 0.3" });

            // The strike is worked out at level 50. The wounded deer loses strike ×
            // ExecutionLowHealthMultiplier from 250, and the healthy deer loses a single strike
            // from its maximum.
            float strike = Progression.Dmg(BerserkerSpecializations.ExecutionDamage, 50);
            Assert.Equal(250f - strike * BerserkerSpecializations.ExecutionLowHealthMultiplier, deer[0].GetHealth(), 1);
            Assert.Equal(deer[1].GetMaxHealth() - strike, deer[1].GetHealth(), 1);
            // The cast costs 70 fury, and a slot 5 cooldown above 59 s shows it started on this
            // cast.
            Assert.Equal(fury - 70f, BerserkerFury.Value, 1);
            Assert.True(Casting.CooldownRemaining(5) > 59f);
        }

        [Fact]
        public void EarthshatterLeapsAheadAndCrushesEnemiesAtTheLanding()
        {
            Path(BerserkerSpecialization.Jotunn, 420);
            _game.Execute(new[] { "spawn Deer 12 49", "look Deer" });
            Character deer = All("Deer")[0];
            Vector3 start = P.transform.position;
            _game.GainFury(8);

            // Waiting 2.2 s lets the leap land before position and damage are checked.
            _game.Execute(new[] { "key LeftAlt+Alpha6", "wait 2.2" });

            // The leap must carry the player at least EarthshatterMinRange and at most
            // EarthshatterRange from the start.
            Assert.InRange(Vector3.Distance(start, P.transform.position), BerserkerSpecializations.EarthshatterMinRange, BerserkerSpecializations.EarthshatterRange);
            Assert.Equal(deer.GetMaxHealth() - Progression.Dmg(BerserkerSpecializations.EarthshatterDamage, 50), deer.GetHealth(), 1);
        }

        [Fact]
        public void WarbandsOathSummonsThreeSpiritsThatStrikeAndExpire()
        {
            Path(BerserkerSpecialization.Warlord, 440);
            _game.Run("spawn Deer 4 49");
            Character deer = All("Deer")[0];
            _game.GainFury(6);

            // No wait is run, so the spirits must exist as soon as the key press is handled.
            _game.Run("key LeftAlt+Alpha6");

            List<Character> spirits = All(WarbandSpirit.PrefabName);
            Assert.Equal(BerserkerSpecializations.WarbandSpiritCount, spirits.Count);
            Assert.All(spirits, s => Assert.True(s.IsTamed()));
            // Each spirit records the caster's player id as its owner.
            Assert.All(spirits, s => Assert.Equal(P.GetPlayerID(), s.GetComponent<WarbandSpiritBehaviour>().OwnerId));
            Assert.Contains(P.GetSEMan().GetStatusEffects(), se => se.name == "SE_Norns_WarbandsOath");
            // Three seconds is enough for the spirits to hit the deer, and ten more is enough for
            // all of them to expire.
            _game.Run("wait 3");
            Assert.True(deer.GetHealth() < deer.GetMaxHealth());
            _game.Run("wait 10");
            Assert.Empty(All(WarbandSpirit.PrefabName));
        }

        [Fact]
        public void ARallyStandardKeepsItsBuffWhileAnotherPulsesAfarAndDropsItOnLeaving()
        {
            Path(BerserkerSpecialization.Warlord, 480);
            _game.Run("spawn Deer 20");
            _game.GainFury(2);
            _game.Execute(new[] { "key LeftAlt+Alpha1", "wait 0.1" });
            // The local helper reads the status effects again on every call, so each assert sees
            // the current state.
            bool Rallied() => P.GetSEMan().GetStatusEffects().Any(se => se.name == BerserkerSpecializationEffects.RallyName);
            Assert.True(Rallied());

            // The peer command adds another player's Rally standard at the origin, far from this
            // one. The buff must survive that pulse.
            _game.Run($"peer Norns_Standard 0,0,0 {(int)WarlordClass.StandardKind.Rally} {WarlordClass.StandardRadius}");
            Assert.True(Rallied());

            // Moving 30 units off and waiting for a pulse takes the player out of their own
            // standard's reach, so the buff drops.
            _game.Execute(new[] { "move 480 430", "wait 0.9" });
            Assert.False(Rallied());
        }

        [Fact]
        public void JotunnResistsStaggerAndPushback()
        {
            // The same hit is applied once with no path and once as Jotunn, and the two results
            // are compared.
            foreach (BerserkerSpecialization path in new[] { BerserkerSpecialization.None, BerserkerSpecialization.Jotunn })
            {
                Path(path, 460);
                Vector3 start = P.transform.position;
                // The hit pushes along +x, so any pushback shows up as a change in x alone.
                P.Damage(new HitData { m_damage = { m_blunt = 60f }, m_pushForce = 300f, m_dir = Vector3.right, m_point = P.GetCenterPoint() });

                bool jotunn = path == BerserkerSpecialization.Jotunn;
                // Without a path the push moves the player 5 units and staggers them. Jotunn cuts
                // the push to 3 units and prevents the stagger.
                Assert.Equal(jotunn ? 3f : 5f, P.transform.position.x - start.x, 2);
                Assert.Equal(!jotunn, P.IsStaggering());
            }
        }
    }
}
