/*
 * Checks two peer messages. A message this client broadcasts itself is not acted on locally. The
 * same message injected with the "peer" command, as if from another peer, is acted on. Each test
 * moves far out to its own coordinates so creatures from other areas stay out of reach.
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
    public class NetworkTests
    {
        private readonly HostGame _game;

        public NetworkTests(HostFixture fixture) => _game = fixture.Game;

        [Fact]
        public void WardPulseFromAnotherPeerPushesACreatureButOwnCopyIsIgnored()
        {
            _game.Reset(new Dictionary<string, string> { ["norns_class"] = "1", ["norns_mage_milestones"] = "biome_Meadows" });
            _game.Execute(new[] { "move 4400 4000", "spawn Greyling 3" });
            Character greyling = Character.GetAllCharacters().First(c => c.name.StartsWith("Greyling"));
            Vector3 start = greyling.transform.position;
            Vector3 center = P.transform.position;

            Network.BroadcastWardPulse(center);
            _game.Run("wait 0.2");
            // The exact equality shows that broadcasting the pulse moved nothing on this client.
            Assert.Equal(start, greyling.transform.position);

            // The pulse centre is sent as comma-separated x,y,z coordinates.
            _game.Execute(new[] { $"peer Norns_WardPulse {center.x},{center.y},{center.z}", "wait 0.2" });
            // The Greyling must end at least 0.3 further from the centre than where it began.
            Assert.True(Vector3.Distance(greyling.transform.position, center) > Vector3.Distance(start, center) + 0.3f);
        }

        [Fact]
        public void FuryHitFromAnotherPeerFeedsThisBerserkerOnlyButOwnCopyIsIgnored()
        {
            _game.Reset(new Dictionary<string, string> { ["norns_class"] = "2", ["norns_berserker_milestones"] = "biome_Meadows" });
            _game.Run("move 4500 4000");
            long me = P.GetPlayerID();

            // Neither this client's own broadcast nor a peer hit naming a different player id (me
            // + 1) may feed fury.
            Network.BroadcastFuryHit(me, 30f);
            _game.Run($"peer Norns_FuryHit {me + 1} 30");
            Assert.Equal(0f, BerserkerFury.Value);

            _game.Run($"peer Norns_FuryHit {me} 30");
            // Only a hit naming this player's id raises fury above zero.
            Assert.True(BerserkerFury.Value > 0f);
        }
    }
}
