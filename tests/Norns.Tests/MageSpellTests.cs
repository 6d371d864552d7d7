/*
 * Drives the Mage class end to end through the shared host game. Each test resets the world with
 * seeded player data. It then sends text commands such as give, equip, key, spawn, wait and move,
 * and reads live game state to check crafting, damage, eitr, cooldowns, refusal messages and the
 * ward. The number keys pressed with LeftAlt map onto MageClass.Spells by position: Alpha2 is
 * Spells[1], Alpha4 is Spells[3], and so on. A test must call Mage before its commands because
 * Reset replaces all player data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Norns.Host;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    /// <summary>
    /// Being in the host collection makes xUnit run these tests one at a time against the single
    /// HostGame from HostFixture, so resets and commands from different tests never interleave.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class MageSpellTests
    {
        private readonly HostGame _game;

        public MageSpellTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>A Mage of that level (the Meadows already granted), holding a staff when asked.</summary>
        private void Mage(int level, bool staff = true)
        {
            // The XP saved is the total needed for the requested level, so Mage(50) starts exactly
            // at level 50 rather than partway towards it.
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(level).ToString(),
                ["norns_mage_milestones"] = "biome_Meadows",
            });
            // With staff set, StaffFireball is given and equipped, so casts are not refused for
            // lack of a staff.
            if (staff)
                _game.Execute(new[] { "give StaffFireball", "equip StaffFireball" });
        }

        [Fact]
        public void StavesAreCraftedAtTheirStationsAndCarrySpells()
        {
            Mage(50, staff: false);
            _game.Execute(new[] { "give Wood 30", "give Stone 10", "give Coal 10", "give Copper 10",
                "build piece_workbench 2", "move 0 4", "build forge 4" });
            string[] staves = { MageStaves.ApprenticePrefab, MageStaves.RunicPrefab, MageStaves.SeidrPrefab };
            // Crafting the first staff must report an error before any materials are given; the
            // same command succeeds once the loop below has supplied them.
            Assert.Contains("error", _game.Run("craft " + staves[0]));
            // Chunk(2) pairs each name with the count after it, so "RoundLog 10" becomes the
            // command "give RoundLog 10".
            foreach (string[] item in "RoundLog 10 Resin 8 GreydwarfEye 6 SurtlingCore 2 ElderBark 15 Iron 8 Crystal 6 FreezeGland 4 FineWood 20 BlackMetal 16 LinenThread 12 Needle 6"
                         .Split(' ').Chunk(2))
                _game.Run($"give {item[0]} {item[1]}");
            foreach (string staff in staves)
            {
                Assert.DoesNotContain("error", _game.Run("craft " + staff));
                Assert.DoesNotContain("error", _game.Run("equip " + staff));
                ItemDrop.ItemData weapon = P.GetCurrentWeapon();
                Assert.Equal(staff, weapon.m_dropPrefab.name);
                Assert.Equal(Skills.SkillType.ElementalMagic, weapon.m_shared.m_skillType);
                // No '$' may remain after localizing, which shows the staff's name token has a
                // translation.
                Assert.DoesNotContain("$", Localization.instance.Localize(weapon.m_shared.m_name));
            }
        }

        [Fact]
        public void FrostNovaDamagesSpendsEitrSetsTheCooldownAndASecondCastIsRefused()
        {
            Mage(50);
            _game.Run("spawn Troll 5");
            Character troll = Nearest("Troll");
            Spell nova = MageClass.Spells[1];
            float eitr = P.GetEitr();

            _game.Run("key LeftAlt+Alpha2");

            // Expected health is max health minus Progression.Dmg(40, 50), compared to two
            // decimals.
            Assert.Equal(troll.GetMaxHealth() - Progression.Dmg(40f, 50), troll.GetHealth(), 2);
            Assert.True(troll.GetSEMan().HaveStatusEffect("Frost".GetStableHashCode()));
            Assert.Equal(eitr - nova.ResourceCost, P.GetEitr(), 1);
            // Read straight after the cast, the cooldown must lie within half a second of the
            // spell's full cooldown.
            Assert.InRange(Casting.CooldownRemaining(1), nova.Cooldown - 0.5f, nova.Cooldown);

            float health = troll.GetHealth();
            eitr = P.GetEitr();
            string again = _game.Run("key LeftAlt+Alpha2");
            // The expected message is built with 1.5 seconds and escaped, then the escaped "1\.5"
            // is swapped for a one-decimal number pattern, so any remaining time matches.
            Assert.Matches(Regex.Escape(Loc.F("msg_cooldown", nova.Name, 1.5f)).Replace("1\\.5", @"\d+\.\d"), again);
            Assert.Equal(health, troll.GetHealth());
            // A refused cast must not spend eitr; ">=" allows for regeneration during the command.
            Assert.True(P.GetEitr() >= eitr);
        }

        [Fact]
        public void CastsAreRefusedWithoutStaffBelowTheLevelAndWithoutEitr()
        {
            Mage(50, staff: false);
            // Alpha4 with no staff equipped is refused with the staff message before any other
            // check is shown.
            Assert.Contains("[msg] " + Loc.T("msg_require_mage_staff"), _game.Run("key LeftAlt+Alpha4"));

            Mage(5);
            // At level 5, Alpha1 (Spells[0]) is refused with a message naming level 10 as its
            // requirement.
            Assert.Contains("[msg] " + Loc.F("msg_requires_level", MageClass.Spells[0].Name, 10), _game.Run("key LeftAlt+Alpha1"));

            Mage(50);
            // Draining all current eitr leaves too little for Spells[3].
            P.UseEitr(P.GetEitr());
            Assert.Contains("[msg] " + Loc.F("msg_not_enough_resource", MageClass.Spells[3].ResourceName), _game.Run("key LeftAlt+Alpha4"));

            // None of the refused casts left the ward on the player or started Spells[3]'s
            // cooldown.
            Assert.False(PassiveEffects.HasWard(P));
            Assert.Equal(0f, Casting.CooldownRemaining(3));
        }

        [Fact]
        public void MovingDuringAChannelInterruptsItWithoutCost()
        {
            Mage(50);
            float eitr = P.GetEitr();
            // Waiting 0.3 seconds after Alpha5 (Spells[4]) catches the spell mid-channel.
            _game.Execute(new[] { "key LeftAlt+Alpha5", "wait 0.3" });
            Assert.True(Casting.IsChanneling);

            string moved = _game.Run("move 1 0");

            Assert.Contains("[msg] " + Loc.F("msg_interrupted_movement", MageClass.Spells[4].Name), moved);
            Assert.False(Casting.IsChanneling);
            // An interrupted channel must not charge eitr or start the cooldown.
            Assert.True(P.GetEitr() >= eitr);
            Assert.Equal(0f, Casting.CooldownRemaining(4));
        }

        [Fact]
        public void TheEitrReserveGrowsWithTheLevelAndThePassiveIsApplied()
        {
            // A plain reset gives the player's max eitr without any class bonus, used as the
            // baseline.
            _game.Reset();
            float baseEitr = P.GetMaxEitr();

            Mage(1, staff: false);
            // Level 1 adds 6.5 max eitr and level 50 adds 80.
            Assert.Equal(baseEitr + 6.5f, P.GetMaxEitr(), 2);

            Mage(50, staff: false);
            Assert.Equal(baseEitr + 80f, P.GetMaxEitr(), 2);
            // The test waits just over a second before looking for the passive status effect.
            _game.Run("wait 1.1");
            Assert.Contains(P.m_seman.GetStatusEffects(), se => se.name == "SE_Norns_MagePassive");
        }

        [Fact]
        public void RunicWardPushesEnemiesAwayAndTheStaffShotIsSuppressedAfterTheCast()
        {
            Mage(50);
            _game.Execute(new[] { "spawn Troll 10", "look Troll" });
            Character troll = Nearest("Troll");
            // The first staff attack must hurt the troll, proving the shot reaches it; the
            // unchanged health after the next attack is then meaningful.
            _game.Run("attack");
            float health = troll.GetHealth();
            Assert.True(health < troll.GetMaxHealth());

            // A Greyling spawns 1.5 away, the ward is cast and attack is sent again. The troll
            // keeps its health, so the staff shot is suppressed. The Greyling ends more than 3
            // away, so it was pushed.
            Assert.DoesNotContain("error", _game.Execute(new[] { "spawn Greyling 1.5", "key LeftAlt+Alpha4", "attack" }));
            Assert.Equal(health, troll.GetHealth());
            Assert.True(PassiveEffects.HasWard(P));
            Assert.True(UnityEngine.Vector3.Distance(Nearest("Greyling").transform.position, P.transform.position) > 3f);
        }
    }
}
