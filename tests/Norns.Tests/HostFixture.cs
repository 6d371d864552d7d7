using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Norns.Host;
using Xunit;

// The game is one per process (static singletons), so the tests share it and run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norns.Tests
{
    /// <summary>
    /// Starts the game once through the host's own start, in a fresh working directory (its
    /// BepInEx/config and player.json live there); host.log there holds everything printed.
    /// </summary>
    public sealed class HostFixture
    {
        public HostGame Game { get; }

        public HostFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norns-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Game = HostGame.Start(new StreamWriter(Path.Combine(dir, "host.log")) { AutoFlush = true });
        }
    }

    [CollectionDefinition(Name)]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
        public const string Name = "Host";
    }

    /// <summary>What the tests read of the shared game: the local player and the creatures around it.</summary>
    public static class TestWorld
    {
        public static Player P => Player.m_localPlayer;

        /// <summary>The live creatures of a prefab, nearest to the player first.</summary>
        public static List<Character> All(string prefab) => Character.GetAllCharacters()
            .Where(c => c.name.StartsWith(prefab))
            .OrderBy(c => UnityEngine.Vector3.Distance(c.transform.position, P.transform.position)).ToList();

        public static Character Nearest(string prefab) => All(prefab).First();

        /// <summary>Each blow a Berserker takes gives at least 10 Fury.</summary>
        public static void GainFury(this HostGame game, int hurts)
        {
            for (int i = 0; i < hurts; i++)
                game.Run("hurt 1");
        }
    }
}
