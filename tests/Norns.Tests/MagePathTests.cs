/*
 * Checks each Mage path's abilities: Void's pull, Blood's health costs and familiar, and Dark's
 * thralls, interruption and death blast. MageOnPath resets to a level-50 Mage, sets the path
 * directly through ClassSystem, equips a fireball staff and moves to its own x. The summon tests
 * also change path mid-test to check that summons tied to a path are removed.
 */
using System.Collections.Generic;
using System.Linq;
using Norns.Host;
using UnityEngine;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class MagePathTests
    {
        private readonly HostGame _game;

        public MagePathTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>A level-50 Mage holding a staff, on the path given as the shrine gives it, at x.</summary>
        private void MageOnPath(MageSpecialization path, int x)
        {
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(50).ToString(),
                ["norns_mage_milestones"] = "biome_Meadows",
            });
            // The assert confirms the level-50 Mage may take the path.
            Assert.True(ClassSystem.SetMageSpecialization(P, path));
            _game.Execute(new[] { "give StaffFireball", "equip StaffFireball", $"move {x} 0" });
        }

        [Fact]
        public void BlackHolePullsAndDamagesTheEnemiesAroundItsCentreAndSlowsThem()
        {
            // The Lox walks at the player along z = 0 once hurt; only the pull draws it toward the centre at z = 6.
            MageOnPath(MageSpecialization.Void, 1100);
            // The Lox is spawned 6 units out from a spot offset in z. The player then returns and
            // looks at the hole's aim point.
            _game.Execute(new[] { "move 1106 -6", "spawn Lox 6", "move 1100 0", "look 1106 0 6" });
            Character lox = Nearest("Lox");

            _game.Execute(new[] { "key LeftAlt+Alpha6", "wait 2.5" });

            Assert.True(lox.GetHealth() < lox.GetMaxHealth());
            // The Lox ending up past z = 1 can only come from the pull.
            Assert.True(lox.transform.position.z > 1f);
            Assert.True(lox.GetSEMan().HaveStatusEffect(MageSpecializationEffects.VoidSlowName.GetStableHashCode()));
        }

        [Fact]
        public void BloodHarvestHealsTheCasterAndSummonsTheFamiliarThatLeavesWithThePath()
        {
            MageOnPath(MageSpecialization.Blood, 1200);
            _game.Run("spawn Deer 4 9");
            // Health is lowered first, so the heal shows as health above 40.
            P.SetHealth(40f);

            _game.Execute(new[] { "key LeftAlt+Alpha6", "wait 4.3" });

            Assert.True(P.GetHealth() > 40f);
            // Single also checks that exactly one familiar exists.
            SanguineFamiliarBehaviour familiar = Object.FindObjectsByType<SanguineFamiliarBehaviour>(FindObjectsSortMode.None).Single();
            Assert.Equal(P.GetPlayerID(), familiar.OwnerId);

            ClassSystem.SetMageSpecialization(P, MageSpecialization.Dark);
            _game.Run("wait 0.1");
            // Leaving the Blood path removes the familiar within 0.1 s.
            Assert.Empty(Object.FindObjectsByType<SanguineFamiliarBehaviour>(FindObjectsSortMode.None));
        }

        [Fact]
        public void ArmyOfTheDeadRaisesThrallsThatLeaveWithThePathAndItsInterruptionIsSilent()
        {
            MageOnPath(MageSpecialization.Dark, 1300);
            _game.Run("key LeftAlt+Alpha6");
            // Moving a single unit interrupts the channel: a message is shown but no sound is
            // played.
            string interrupted = _game.Run("move 1301 0");
            Assert.Contains(Loc.F("msg_interrupted_movement", NecromancerClass.ArmyOfTheDead.Name), interrupted);
            Assert.DoesNotContain("[audio]", interrupted);

            // Waiting 2.1 s lets the channel finish and raise the full army.
            _game.Execute(new[] { "key LeftAlt+Alpha6", "wait 2.1" });
            Assert.Equal(NecromancerClass.ArmyCount, RisenThrall.CountOwned(P));

            ClassSystem.SetMageSpecialization(P, MageSpecialization.Void);
            _game.Run("wait 0.1");
            Assert.Equal(0, RisenThrall.CountOwned(P));
        }

        [Fact]
        public void ASentencedEnemysDeathBlastsTheEnemiesAroundIt()
        {
            MageOnPath(MageSpecialization.Dark, 1400);
            _game.Execute(new[] { "spawn Greydwarf 6", "spawn Lox 7", "key LeftAlt+Alpha5", "wait 1.1" });
            Character lox = Nearest("Lox");
            float before = lox.GetHealth();

            // Killing the Greydwarf after Alpha5 must deal more than 50 damage to the nearby Lox.
            _game.Execute(new[] { "hit Greydwarf 1000", "wait 0.3" });

            Assert.True(before - lox.GetHealth() > 50f);
        }

        [Fact]
        public void BloodCastsCostHealthAndAreRefusedWithoutEnough()
        {
            MageOnPath(MageSpecialization.Blood, 1500);
            // The health cost is worked out for Hemorrhage, and it must be positive for the checks
            // below to mean anything.
            float cost = MageSpecializationEffects.HealthCost(P, BloodMageClass.Hemorrhage);
            Assert.True(cost > 0f);

            _game.Execute(new[] { "key LeftAlt+Alpha2", "wait 0.6" });
            // The Hemorrhage cast takes its cost from full health, compared to the nearest whole
            // number.
            Assert.Equal(P.GetMaxHealth() - cost, P.GetHealth(), 0);

            P.SetHealth(cost);
            // With health set equal to that cost, the slot 3 cast is refused with the blood health
            // message and starts no cooldown.
            Assert.Contains("[msg] " + Loc.T("msg_not_enough_health_blood"), _game.Run("key LeftAlt+Alpha3"));
            Assert.Equal(0f, Casting.CooldownRemaining(2));
        }
    }
}
