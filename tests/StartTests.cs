/*
 * Checks the plugin's start and stop through the shared PluginHost. JobTargets lists every game
 * and runtime method the plugin must hold a Harmony patch on, and PatchedByPlugin asks Harmony
 * whether the plugin's id is among a method's patch owners. The start case also reads the lines
 * logged at start for the parts the plugin refused to patch. The stop case sends OnDestroy and
 * checks that the patches and Steam values are gone, then restarts the plugin so later cases in
 * the collection still see a patched game.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    [Collection("plugin")]
    public sealed class StartTests
    {
        private readonly PluginHost _host;

        public StartTests(PluginHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Where a name is shared, overloads are chosen by parameter types: the two ZDO.Set
        /// overloads for Vector3 and Quaternion, and GC.Collect with no arguments, which the
        /// stutter guard holds back.
        /// </summary>
        private static readonly MethodBase[] JobTargets =
        {
            AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"),
            AccessTools.Method(typeof(ZDOMan), "SendZDOs"),
            AccessTools.Method(typeof(ZDOMan), "CreateSyncList"),
            AccessTools.Method(typeof(ZSteamSocket), "RegisterGlobalCallbacks"),
            AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            AccessTools.Method(typeof(ZSteamSocket), "Send"),
            AccessTools.Method(typeof(ZSteamSocket), "Recv"),
            AccessTools.Method(typeof(ZRpc.RpcMethod<ZPackage>), "Invoke"),
            AccessTools.Method(typeof(ZRpc), "ReceivePing"),
            AccessTools.Method(typeof(ZNetPeer), "Dispose"),
            AccessTools.Method(typeof(ZNet), "StopAll"),
            AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"),
            AccessTools.Method(typeof(ZNetScene), "IsAreaReady"),
            AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
            AccessTools.Method(typeof(ZoneSystem), "Start"),
            AccessTools.Method(typeof(ZDO), "Set", new[] { typeof(int), typeof(Vector3) }),
            AccessTools.Method(typeof(ZDO), "Set", new[] { typeof(int), typeof(Quaternion) }),
            AccessTools.Method(typeof(ZSyncTransform), "OwnerSync"),
            AccessTools.Method(typeof(Character), "SyncVelocity"),
            AccessTools.Method(typeof(Character), "UpdateGroundTilt"),
            AccessTools.Method(typeof(MonsterAI), "SetTarget"),
            AccessTools.Method(typeof(GC), "Collect", Type.EmptyTypes),
        };

        private static bool PatchedByPlugin(MethodBase method)
        {
            // Harmony returns null for a method that has never been patched, which is why null is
            // checked.
            Patches patches = Harmony.GetPatchInfo(method);
            return patches != null && patches.Owners.Contains("zenritor.SkadiNet");
        }

        [Fact]
        public void StartPatchesEveryJobAndEachFingerprintedPartRefuses()
        {
            // The failure message names the method that lacks the patch.
            Assert.All(JobTargets, method => Assert.True(PatchedByPlugin(method), method.DeclaringType + "." + method.Name));
            string[] refusals =
            {
                "Skipped raw candidate reuse", "Skipped value comparison optimization", "Skipped ZDO reader optimization",
                "Skipped ZDO writer optimization", "Skipped received ZDO save marking",
            };
            // Each refused part must have logged its skip line at start.
            Assert.All(refusals, refusal => Assert.Contains(_host.StartLines, line => line.Contains(refusal)));
            // Nothing else is skipped, and the nested package write keeps the game's body.
            Assert.Equal(refusals.Length, _host.StartLines.Count(line => line.Contains("Skipped")));
            Assert.False(PatchedByPlugin(AccessTools.Method(typeof(ZPackage), "Write", new[] { typeof(ZPackage) })));
            Assert.Contains(_host.StartLines, line => line.Contains("Dungeon layer filtering is enabled"));
        }

        [Fact]
        public void StopRemovesThePatchesAndRestoresSteamAndAStartBringsThemBack()
        {
            // OnDestroy is the plugin's stop path.
            _host.Plugin.SendMessage("OnDestroy");
            try
            {
                Assert.DoesNotContain(JobTargets, PatchedByPlugin);
                // Stop sets Steam's global maximum send rate back to the lower value.
                Assert.Equal(153600, SteamNetworkingUtils.GetGlobalInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax));
            }
            finally
            {
                // Restarting inside finally keeps the plugin running for the other classes in the
                // collection even when an assertion above fails.
                _host.Start();
                // Registering again reapplies the plugin's Steam values, which the last assertion
                // checks.
                ZSteamSocket.RegisterGlobalCallbacks();
            }
            Assert.All(JobTargets, method => Assert.True(PatchedByPlugin(method), method.Name));
            Assert.Equal(50000000, SteamNetworkingUtils.GetGlobalInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax));
        }
    }
}
