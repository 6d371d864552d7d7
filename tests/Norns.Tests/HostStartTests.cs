/*
 * Smoke test: after a fresh reset and 1.5 s, the class selection shows Mage, and choosing and
 * confirming it sets the local player's class, which status also reports.
 */
using Norns.Host;
using Xunit;

namespace Norns.Tests
{
    [Collection(HostCollection.Name)]
    public class HostStartTests
    {
        private readonly HostGame _game;

        public HostStartTests(HostFixture fixture) => _game = fixture.Game;

        [Fact]
        public void ClassSelectionOpensAndMageCanBeChosen()
        {
            _game.Reset();
            _game.Run("wait 1.5");
            string screen = _game.Run("screen");
            Assert.Contains("\"Mage\"", screen);

            _game.Run("click Mage");
            string confirm = Loc.F("ui_class_select_confirm", ClassSystem.NameOf(PlayerClass.Mage));
            string clicked = _game.Run("click " + confirm);
            Assert.DoesNotContain("error", clicked);
            // The extra second lets the confirm settle before the class is read.
            _game.Run("wait 1");

            Assert.Equal(PlayerClass.Mage, ClassSystem.GetClass(Player.m_localPlayer));
            Assert.Contains("class Mage", _game.Run("status"));
        }
    }
}
