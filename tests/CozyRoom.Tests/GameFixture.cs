using System;
using System.IO;
using CozyRoom.Example;
using UnityEngine;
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

    public static class HostAim
    {
        /// <summary>Turns the player's view (the example's `face` action) toward a world point.</summary>
        public static void Aim(this GameHost host, Vector3 target)
        {
            Vector3 d = target - host.Player.gameplayCamera.transform.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            host.Run(FormattableString.Invariant($"face {pitch} {yaw}"));
        }
    }
}
