using System;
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
}
