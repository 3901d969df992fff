/*
 * Entry point started by the BepInEx loader. Awake binds the configuration, resolves reflected
 * game members, initializes each subsystem, applies every Harmony patch in the assembly and then
 * runs the Install steps. Update applies any pending transport policy each frame. OnDestroy shuts
 * things down in reverse order and removes this plugin's patches last. ModConfig and
 * EffectiveConfig hold the user settings and the fixed tuning values, and the remaining types are
 * small data shapes shared across the plugin.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SkadiNet
{
    /// <summary>
    /// The Harmony instance below uses the same id string.
    /// </summary>
    [BepInPlugin("zenritor.SkadiNet", "SkadiNet", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake. Other code logs through Log?., so calls made before that log
        /// nothing.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            // Must run before the Initialize calls, because FeatureNegotiation.Initialize reads
            // the types and members cached by ReflectionCache.
            ReflectionCache.Resolve();
            ZdoKeyPolicy.Initialize();
            // Before patching: Initialize resets the ready flags that the patches' Prepare and
            // transpilers set.
            DungeonLayerFilter.Initialize();
            CreatureSyncReduction.Initialize();
            AdaptiveSendWindow.Initialize();
            SchedulerDiagnostics.Initialize();
            ZSteamSocketRegisterGlobalCallbacksTransportPolicyPatch.Initialize();
            FeatureNegotiation.Initialize();
            _harmony = new Harmony("zenritor.SkadiNet");
            // Applies every [HarmonyPatch] class in this assembly. Each class's Prepare can still
            // decline its patch.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // After PatchAll: ReceivedSaveDirtyPatch accepts only the stutter-guard prefix from the
            // main id.
            RawCandidateCache.Install();
            ValueComparisonOptimization.Install();
            DeserializeReaderOptimization.Install();
            SerializeWriterOptimization.Install();
            ReceivedSaveDirtyPatch.Install();
            DungeonLayerFilter.LogStartupStatus();
        }

        private void Update()
        {
            ZSteamSocketRegisterGlobalCallbacksTransportPolicyPatch.ApplyPendingPolicy();
        }

        private void OnDestroy()
        {
            // The Install steps are undone in reverse order, then the initialized subsystems in
            // reverse, and the Harmony patches are removed last.
            ReceivedSaveDirtyPatch.Shutdown();
            SerializeWriterOptimization.Shutdown();
            DeserializeReaderOptimization.Shutdown();
            ValueComparisonOptimization.Shutdown();
            RawCandidateCache.Shutdown();
            ZSteamSocketRegisterGlobalCallbacksTransportPolicyPatch.Shutdown();
            SchedulerDiagnostics.Shutdown();
            AdaptiveSendWindow.Shutdown();
            CreatureSyncReduction.Shutdown();
            DungeonLayerFilter.Shutdown();
            // Null-conditional because Awake may have thrown before Harmony was created.
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }

    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> SchedulerThroughput;
        internal static ConfigEntry<bool> ExperimentalAdaptiveSendWindow;
        internal static ConfigEntry<bool> SchedulerDiagnostics;
        internal static ConfigEntry<bool> DungeonLayerFiltering;
        internal static ConfigEntry<string> DungeonLayerAlwaysSendPrefabs;

        internal static void Bind(ConfigFile config)
        {
            // The numbers passed to Describe only set the display order in the
            // ConfigurationManager list.
            Enabled = config.Bind("General", "Enabled", true, Describe("Turns every network optimization on or off.", 6));
            SchedulerThroughput = config.Bind("Scheduler", "SchedulerThroughput", true,
                Describe("Serves several peers per send interval on the server, in growing batches.", 5));
            ExperimentalAdaptiveSendWindow = config.Bind("Scheduler", "ExperimentalAdaptiveSendWindow", false,
                Describe("Sizes each peer's send queue limit from its transport telemetry.", 4));
            SchedulerDiagnostics = config.Bind("Scheduler", "SchedulerDiagnostics", false,
                Describe("Logs a scheduler and transport report every 60 seconds.", 3));
            DungeonLayerFiltering = config.Bind("Dungeon", "DungeonLayerFiltering", true,
                Describe("Keeps ZDO traffic and objects to the layer (surface or dungeon) each player stands on.", 2));
            DungeonLayerAlwaysSendPrefabs = config.Bind("Dungeon", "DungeonLayerAlwaysSendPrefabs", "",
                Describe("Comma-separated prefab names that are sent across layers.", 1));
        }

        private static ConfigDescription Describe(string text, int order)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { Order = order });
        }
    }

    internal static class EffectiveConfig
    {
        /// <summary>
        /// The master switch gates everything. For example, Enabled set to false turns the adaptive
        /// window off even when its own setting is true.
        /// </summary>
        internal static bool SchedulerEnabled => ModConfig.Enabled.Value && ModConfig.SchedulerThroughput.Value;
        internal static bool AdaptiveSendWindowEnabled => SchedulerEnabled && ModConfig.ExperimentalAdaptiveSendWindow.Value;
        internal static bool DungeonLayerFilteringEnabled => ModConfig.Enabled.Value && ModConfig.DungeonLayerFiltering.Value;
        /// <summary>
        /// Compression and payload reduction have no setting of their own and follow only the
        /// master switch.
        /// </summary>
        internal static bool CompressionEnabled => ModConfig.Enabled.Value;
        internal static bool PayloadReducerEnabled => ModConfig.Enabled.Value;
        /// <summary>
        /// Fixed tuning values that the configuration does not expose.
        /// </summary>
        internal const float SendInterval = 0.05f;
        internal const int BasePeersPerTick = 2;
        internal const int MaxPeersPerTick = 8;
        internal const double SchedulerFrameBudgetMs = 4.0;
        internal const int ZdoQueueLimitBytes = 40960;
        internal const float PayloadVec3CullSize = 0.05f;
        internal const float PayloadQuaternionDotThreshold = 0.9999f;
    }

    internal struct TransportObservation
    {
        public double TimestampSeconds;
        public float RttMs;
        public float OutBytesPerSecond;
        public float LocalQuality;
        public float RemoteQuality;
        public int PendingBytes;
        public int UnackedBytes;
        public uint ConnectionId;
    }

    /// <summary>
    /// The flags travel as an int in the handshake, so existing members must keep their numbers for
    /// peers to agree.
    /// </summary>
    [Flags]
    internal enum PeerFeatureFlags
    {
        None = 0,
        Compression = 1,
        DungeonLayer = 2,
    }

    internal enum PayloadCullValueKind : byte
    {
        Vector3,
        Quaternion,
    }

    /// <summary>
    /// The values index CreatureSyncState's four-slot arrays, so adding a channel needs larger
    /// arrays there.
    /// </summary>
    internal enum CreatureSyncChannel
    {
        Position,
        TransformVelocity,
        BodyVelocity,
        Tilt,
    }
}
