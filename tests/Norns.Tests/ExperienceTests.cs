/*
 * Checks class XP from kills and milestones: catalogue rewards, level-ups along the curve,
 * once-per-class boss milestones, the level cap, and remote kills credited through peer messages.
 * The Mage helper resets to a Mage at the total XP for a level, at its own x. Tests that change
 * Balance config restore it in finally, because the host and its config are shared across tests.
 */
using System.Collections.Generic;
using System.Linq;
using Norns.Host;
using Xunit;
using static Norns.Tests.TestWorld;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class ExperienceTests
    {
        private readonly HostGame _game;

        public ExperienceTests(HostFixture fixture) => _game = fixture.Game;

        /// <summary>
        /// Meadows is marked for both classes so reaching the biome adds no XP to the totals these
        /// tests expect.
        /// </summary>
        private void Mage(int level, int x)
        {
            _game.Reset(new Dictionary<string, string>
            {
                ["norns_class"] = "1", ["norns_mage_xp"] = ClassSystem.TotalXpForLevel(level).ToString(),
                ["norns_mage_milestones"] = "biome_Meadows", ["norns_berserker_milestones"] = "biome_Meadows",
            });
            _game.Run($"move {x} 4000");
        }

        /// <summary>
        /// The reward is looked up for the first character whose name starts with the creature
        /// name, treated as a Meadows kill.
        /// </summary>
        private static int Reward(string creature) =>
            EnemyXpCatalog.Reward(Character.GetAllCharacters().First(c => c.name.StartsWith(creature)), Heightmap.Biome.Meadows);

        [Fact]
        public void KillsGiveTheCatalogueXpAndLevelUpAlongTheCurve()
        {
            Mage(1, 4000);
            // A kill multiplier of 1 makes granted XP equal the catalogue reward.
            _game.Execute(new[] { "config Balance KillXpMultiplier 1", "spawn Greyling 3", "spawn Troll 3" });
            int greyling = Reward("Greyling"), troll = Reward("Troll");
            Assert.Equal((6, 67), (greyling, troll));

            _game.Run("hit Greyling 5000");
            Assert.Equal((greyling, 1), (ClassSystem.GetXp(P), ClassSystem.GetLevel(P)));
            float eitr = P.GetMaxEitr();

            // From level 1, the Troll's 67 on top of the Greyling's 6 reaches level 3, so one kill
            // announces both level 2 and level 3.
            string killed = _game.Run("hit Troll 5000");
            Assert.Equal((greyling + troll, 3), (ClassSystem.GetXp(P), ClassSystem.GetLevel(P)));
            Assert.Contains("[msg] " + Loc.F("msg_level_up", 2), killed);
            Assert.Contains("[msg] " + Loc.F("msg_level_up", 3), killed);
            Assert.Contains("[audio] norns_levelup", killed);
            string screen = _game.Run("screen");
            Assert.Contains($"\"{Loc.F("ui_xp_popup_gain", troll)}\"", screen);
            Assert.Contains($"\"{Loc.F("ui_xp_popup_level", 3)}\"", screen);
            _game.Run("wait 1.1");
            // After 1.1 s, maximum eitr has grown by the reserve difference between level 3 and
            // level 1.
            Assert.Equal(eitr + MageClass.EitrReserve(3) - MageClass.EitrReserve(1), P.GetMaxEitr(), 2);
        }

        [Fact]
        public void BossMilestoneIsGrantedOncePerClassAndNotWhenDisabledNorPastTheCap()
        {
            Mage(1, 4100);
            // A boss milestone is worth the XP needed to pass the Meadows full-XP level.
            int eikthyr = ClassSystem.XpToNext(EnemyXpCatalog.FullXpLevel(Heightmap.Biome.Meadows));
            try
            {
                _game.Execute(new[] { "config Balance MilestoneXpEnabled true", "config Balance MilestoneXpMultiplier 1",
                    "config Balance KillXpMultiplier 1", "spawn Eikthyr 3" });
                int kill = Reward("Eikthyr");
                _game.Execute(new[] { "hit Eikthyr 9999", "wait 1.1" });
                Assert.Equal(kill + eikthyr, ClassSystem.GetXp(P));
                _game.Run("wait 1.1");
                // A second wait grants nothing: the milestone counts once for this class.
                Assert.Equal(kill + eikthyr, ClassSystem.GetXp(P));

                ClassSystem.SetClass(P, PlayerClass.Berserker);
                _game.Run("wait 1.1");
                // The Berserker claims the same milestone for itself without the Mage's kill XP,
                // so its XP is exactly the milestone value.
                Assert.Equal(eikthyr, ClassSystem.GetXp(P));

                _game.Execute(new[] { "config Balance MilestoneXpEnabled false", "globalkey defeated_gdking", "wait 1.1" });
                // While milestones are disabled, a new boss key grants no XP.
                Assert.Equal(eikthyr, ClassSystem.GetXp(P));

                Mage(50, 4150);
                string capped = _game.Execute(new[] { "config Balance MilestoneXpEnabled true", "biome Swamp", "wait 1.1" });
                // At the cap the Swamp milestone is still recorded, but XP stays at the max-level
                // total and no message is shown.
                Assert.Equal(ClassSystem.TotalXpForLevel(ClassSystem.MaxLevel), ClassSystem.GetXp(P));
                Assert.Contains("biome_Swamp", ClassSystem.GetMilestones(P));
                Assert.DoesNotContain("[msg]", capped);
            }
            finally
            {
                _game.Run("config Balance MilestoneXpEnabled true");
            }
        }

        [Fact]
        public void KillXpFadesPastTheNativeBiomeAndARemoteKillCreditsOnlyContributors()
        {
            Mage(12, 4200);
            int xp = ClassSystem.GetXp(P);
            long me = P.GetPlayerID();
            try
            {
                _game.Run("config Balance KillXpMultiplier 1");
                _game.Run("peer Norns_Kill 0,0,0 100 55,66 Greyling 1");
                // The contributor list 55,66 leaves out this player, so the remote kill credits
                // nothing.
                Assert.Equal(xp, ClassSystem.GetXp(P));

                // Level 12 is two past the Meadows' full-XP level 10: 60% of the reward.
                _game.Run($"peer Norns_Kill 0,0,0 100 55,{me} Greyling 1");
                Assert.Equal(xp += 60, ClassSystem.GetXp(P));

                // This Troll kill credits the full 100 from the message.
                _game.Run($"peer Norns_Kill 0,0,0 100 {me} Troll 8");
                Assert.Equal(xp += 100, ClassSystem.GetXp(P));

                _game.Run("config Balance KillXpMultiplier 2");
                _game.Run($"peer Norns_Kill 0,0,0 100 {me} Troll 8");
                // The multiplier doubles the 100 to 200.
                Assert.Equal(xp + 200, ClassSystem.GetXp(P));
            }
            finally
            {
                _game.Run("config Balance KillXpMultiplier 1");
            }
        }
    }
}
