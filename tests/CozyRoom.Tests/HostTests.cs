/*
 * Checks that the shared host started: the three plug-ins load in this order, the round and
 * terminal are in place, and a frames action moves Time.frameCount forward by exactly its count.
 * It also checks that every class in the plug-in assembly marked with HarmonyPatch has at least
 * one of its methods applied as a patch.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CozyRoom.Tests
{
    [Collection(GameCollection.Name)]
    public class HostTests
    {
        private readonly GameFixture game;

        public HostTests(GameFixture game) { this.game = game; }

        [Fact]
        public void HostStartsTheSceneAndRunsFrames()
        {
            Assert.Equal(new[] { "com.velnetro.cozyroom", "evaisa.lethallib", "com.velnetro.cozyroom.nativebridge" },
                game.Host.Plugins.Select(p => p.Info.Metadata.GUID));
            Assert.Same(game.Host.Round, StartOfRound.Instance);
            Assert.Equal("TerminalScript", game.Host.Terminal.gameObject.name);
            int before = Time.frameCount;
            Assert.Equal("ran 3 frames", game.Host.Run("frames 3"));
            Assert.Equal(before + 3, Time.frameCount);
        }

        [Fact]
        public void EveryPatchClassOfThePlugInIsApplied()
        {
            Assert.NotEmpty(game.Host.Plugins);
            // Collects the declaring types of every prefix, postfix, transpiler and finalizer
            // across all methods patched in the process.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var classes = typeof(CozyRoom.CozyRoomPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            Assert.NotEmpty(classes);
            Assert.All(classes, t => Assert.Contains(t, applied));
        }
    }
}
