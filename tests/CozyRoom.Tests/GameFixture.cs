using System;
using System.IO;
using CozyRoom.Example;
using Xunit;

// The stand-in engine and Harmony's patches are process-wide, so every test runs in one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CozyRoom.Tests
{
    /// <summary>One game session for the whole test process, with its own temporary data folder.</summary>
    public sealed class GameFixture : IDisposable
    {
        private static readonly Lazy<GameHost> Shared = new Lazy<GameHost>(
            () => GameHost.Start(Path.Combine(Path.GetTempPath(), "cozyroom-tests-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"))));

        public GameHost Host => Shared.Value;

        public void Dispose()
        {
            if (!Shared.IsValueCreated) return;
            Shared.Value.Quit();
            try { Directory.Delete(Shared.Value.DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [CollectionDefinition(Name)]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
        public const string Name = "Game";
    }
}
