/*
 * Harmony patches and helpers for a BepInEx plugin's networking layer. A postfix on
 * MonsterAI.SetTarget marks a combat window and asks OwnershipManager to hand combat ownership
 * toward the new target. AdaptiveSendWindow chooses a per-socket send budget. It reads transport
 * telemetry for a peer's socket and feeds it to an AdaptiveWindowState, which shrinks the window
 * after two consecutive congestion samples and grows it after three healthy ones, staying inside
 * the cap it is given. Socket send and receive patches compress or decompress packages only for
 * peers whose feature negotiation allows it. OwnerState and PeerFeatureState are plain data
 * holders.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet
{
    // Patch MonsterAI.SetTarget(Character) explicitly and resolve it by name at startup.
    [HarmonyPatch]
    internal static class MonsterAISetTargetOwnershipPatch
    {
        // Skip the patch instead of failing when the expected signature is missing.
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Harmony calls this to get the method to patch. It returns null if either type name fails
        /// to resolve, or if MonsterAI has no SetTarget overload taking exactly one Character.
        /// Prepare reuses it so the patch is skipped in those cases.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("MonsterAI");
            Type character = AccessTools.TypeByName("Character");
            return type != null && character != null
                ? AccessTools.Method(type, "SetTarget", new[] { character })
                : null;
        }

        /// <summary>
        /// __args is Harmony's array of the original call's arguments, so __args[0] is the
        /// Character passed to SetTarget. It is forwarded untyped, and it may be null when the
        /// target is cleared.
        /// </summary>
        private static void Postfix(object __instance, object[] __args)
        {
            if (__args == null || __args.Length == 0)
            {
                return;
            }

            // SetTarget is the aggro event: open the combat window before handing over ownership.
            ClientStutterGuard.MarkCombatWindow();
            // Runs after the original SetTarget, so the monster's target is already updated when
            // ownership transfer is tried.
            OwnershipManager.TryTransferCombatOwnership(__instance, __args[0]);
        }
    }

    /// <summary>
    /// Plain mutable record. All fields start at zero, so a new instance reads as never moved,
    /// never seen unowned and with no combat target.
    /// </summary>
    internal sealed class OwnerState
    {
        // Last successful ownership move. Protects against ping-pong thrashing.
        public double LastOwnerChangeTime;
        // First time an unowned object was observed by the reclaim path.
        public double LastSeenUnownedTime;
        // Touch time for pruning stale states.
        public double LastTouchedTime;
        // Combat target learned from MonsterAI events (e.g. SetTarget).
        public long CombatTargetUid;
        public double CombatTargetHintTime;
    }

    // Adaptive per-peer send window, keyed by socket.
    internal static class AdaptiveSendWindow
    {
        /// <summary>
        /// Weak keys let an entry disappear once its socket object is no longer reachable, without
        /// an explicit ForgetPeer. The field is not readonly because Reset swaps in a new table.
        /// </summary>
        private static ConditionalWeakTable<object, PeerWindow> Windows = new ConditionalWeakTable<object, PeerWindow>();
        /// <summary>
        /// Guards against subscribing the settings handlers twice, and lets Shutdown unsubscribe
        /// only what Initialize added.
        /// </summary>
        private static bool _initialized;

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            ModConfig.Enabled.SettingChanged += SettingsChanged;
            ModConfig.SchedulerThroughput.SettingChanged += SettingsChanged;
            ModConfig.ExperimentalAdaptiveSendWindow.SettingChanged += SettingsChanged;
            // Starts from an empty table so no filters survive from before initialization.
            Reset();
        }

        internal static void Shutdown()
        {
            if (_initialized)
            {
                ModConfig.Enabled.SettingChanged -= SettingsChanged;
                ModConfig.SchedulerThroughput.SettingChanged -= SettingsChanged;
                ModConfig.ExperimentalAdaptiveSendWindow.SettingChanged -= SettingsChanged;
                _initialized = false;
            }

            // Runs even when not initialized, so Shutdown always leaves an empty table.
            Reset();
        }

        /// <summary>
        /// Shared handler for all three settings. If the change leaves the adaptive window enabled,
        /// the learned per-peer windows are kept.
        /// </summary>
        private static void SettingsChanged(object sender, EventArgs args)
        {
            // Reset only when the adaptive window ends up disabled.
            if (!EffectiveConfig.AdaptiveSendWindowEnabled)
            {
                Reset();
            }
        }

        internal static void Reset()
        {
            // Clearing drops every per-peer filter.
            Windows = new ConditionalWeakTable<object, PeerWindow>();
        }

        /// <summary>
        /// Finds the socket through the peer's RPC object, the same key SelectForSocket uses. A
        /// peer with no resolvable socket has no entry and is ignored.
        /// </summary>
        internal static void ForgetPeer(object peer)
        {
            object rpc = NetReflection.GetPeerRpc(peer);
            object socket = NetReflection.GetSocketFromRpc(rpc);
            if (socket == null)
            {
                return;
            }
            Windows.Remove(socket);
        }

        /// <summary>
        /// Returns the send budget for one peer. With the scheduler off, the game's own limit is
        /// used. Flush sends and a disabled adaptive window get the ZDO cap and are logged. Clients
        /// get the cap without a log entry. Only the server runs the adaptive controller.
        /// </summary>
        internal static int ForPeer(object peer, bool flush)
        {
            // Flush sends are exempt from the adaptive window and always get the full cap.
            if (!EffectiveConfig.SchedulerEnabled)
            {
                return AdaptiveSendWindowQueuePatch.GameQueueLimitBytes;
            }

            int cap = EffectiveConfig.ZdoQueueLimitBytes;
            if (flush || !EffectiveConfig.AdaptiveSendWindowEnabled)
            {
                Record(peer, cap, cap, flush ? "fixed-flush" : "fixed-disabled");
                return cap;
            }

            if (!NetReflection.IsServer())
            {
                return cap;
            }

            // Stopwatch ticks divided by Frequency give a monotonic clock in seconds.
            // AdaptiveWindowState compares this clock with telemetry timestamps.
            int window = SelectForSocket(NetReflection.GetSocketFromRpc(NetReflection.GetPeerRpc(peer)),
                (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency, cap, out string reason);
            Record(peer, cap, window, reason);
            return window;
        }

        /// <summary>
        /// Same selection as ForPeer, but for a caller that already holds the socket and time. It
        /// has no flush case and records no diagnostics.
        /// </summary>
        internal static int ForSocket(object socket, double nowSeconds)
        {
            // A disabled or out-of-scope path uses the unchanged master budget.
            if (!EffectiveConfig.SchedulerEnabled)
            {
                return AdaptiveSendWindowQueuePatch.GameQueueLimitBytes;
            }

            int cap = EffectiveConfig.ZdoQueueLimitBytes;
            if (!EffectiveConfig.AdaptiveSendWindowEnabled || !NetReflection.IsServer())
            {
                return cap;
            }

            return SelectForSocket(socket, nowSeconds, cap, out _);
        }

        private static int SelectForSocket(object socket, double nowSeconds, int cap, out string reason)
        {
            reason = "fallback-no-socket";
            if (socket == null)
            {
                return cap;
            }

            try
            {
                TransportObservation observation;
                // On failure TryGet also supplies the reason, which is passed back through the out
                // parameter.
                if (!TransportTelemetry.TryGet(socket, nowSeconds, out observation, out reason))
                {
                    // Do not retain an unhealthy handle; return the master cap.
                    Windows.Remove(socket);
                    return cap;
                }

                // GetValue creates the window on first use through NewWindow, so each live socket
                // has exactly one PeerWindow.
                PeerWindow peer = Windows.GetValue(socket, NewWindow);
                if (peer.Connection != observation.ConnectionId)
                {
                    peer.Connection = observation.ConnectionId;
                    // Replacing the state restarts the controller at the full cap for the new
                    // connection.
                    peer.Policy = new AdaptiveWindowState();
                }

                int window = peer.Policy.Select(observation, nowSeconds, cap, EffectiveConfig.SendInterval);
                reason = peer.Policy.LastDecisionReason;
                return window;
            }
            catch
            {
                Windows.Remove(socket);
                reason = "fallback-controller-error";
                return cap;
            }
        }

        private static void Record(object peer, int cap, int window, string reason)
        {
            // A missing config entry counts as diagnostics off.
            if (ModConfig.SchedulerDiagnostics?.Value ?? false)
            {
                SchedulerDiagnostics.RecordAdaptive(peer, cap, window, reason);
            }
        }

        private static PeerWindow NewWindow(object ignoredSocket)
        {
            return new PeerWindow();
        }

        private sealed class PeerWindow
        {
            // A new connection id resets the filters so the old connection's state is not reused.
            internal uint Connection;
            internal AdaptiveWindowState Policy = new AdaptiveWindowState();
        }
    }

    /// <summary>
    /// Per-connection controller. It keeps moving averages of outbound rate and RTT, the lowest RTT
    /// seen, and counters of consecutive congested or healthy samples. Select returns a window
    /// between min(10 KiB, cap) and the cap, and acts at most once per second of telemetry time.
    /// </summary>
    internal sealed class AdaptiveWindowState
    {
        internal const double FreshnessSeconds = 3.0;
        private const double ControlIntervalSeconds = 1.0;
        private const int MinimumWindowBytes = 10 * 1024;
        private const double ActiveRateBytesPerSecond = 1024.0;

        private bool _initialized;
        private double _lastSampleSeconds;
        private double _lastControlSeconds;
        private double _lastCallSeconds;
        private double _serviceIntervalSeconds;
        private double _outRateEma;
        private double _rttEma;
        private double _baselineRtt;
        private int _congestedSamples;
        private int _healthySamples;
        private int _previousPending;

        internal int LastWindowBytes { get; private set; }
        internal string LastDecisionReason { get; private set; } = "uninitialized";

        internal int Select(TransportObservation observation, double now, int capBytes, double configuredIntervalSeconds)
        {
            // Negative caps are treated as zero.
            int cap = Math.Max(0, capBytes);

            // The floor can never exceed the cap. For example, a cap of 8000 bytes gives a minimum
            // of 8000, so the window is fixed.
            int minimum = Math.Min(MinimumWindowBytes, cap);
            // A zero cap or invalid telemetry returns the cap unchanged. Reset clears
            // _initialized, so the next valid sample restarts the filters.
            if (cap == 0 || !Valid(observation, now))
            {
                Reset(cap);
                LastDecisionReason = cap == 0
                    ? "fallback-disabled-cap"
                    : Finite(now) && Finite(observation.TimestampSeconds) && now - observation.TimestampSeconds > FreshnessSeconds
                        ? "fallback-stale-telemetry"
                        : "fallback-invalid-telemetry";
                return cap;
            }

            // Falls back to 0.05 s when the configured send interval is not a positive finite
            // number.
            double interval = Finite(configuredIntervalSeconds) && configuredIntervalSeconds > 0.0
                ? configuredIntervalSeconds
                : 0.05;

            // A fresh handle starts at its cap; a telemetry gap or clock step restarts the state.
            if (!_initialized || now - _lastSampleSeconds > FreshnessSeconds || now < _lastCallSeconds)
            {
                _initialized = true;
                LastWindowBytes = cap;
                _lastSampleSeconds = observation.TimestampSeconds;
                // Setting the control time one interval back lets the very first sample pass the
                // control-interval check and be used at once.
                _lastControlSeconds = observation.TimestampSeconds - ControlIntervalSeconds;
                _lastCallSeconds = now;
                _serviceIntervalSeconds = interval;
                _outRateEma = observation.OutBytesPerSecond;
                _rttEma = observation.RttMs;
                _baselineRtt = observation.RttMs;
                _congestedSamples = 0;
                _healthySamples = 0;
                _previousPending = observation.PendingBytes;
            }

            // A cap lowered since the last decision applies immediately.
            int previousWindow = LastWindowBytes;
            // Clamps the window into [minimum, cap]. A raised cap does not raise the window; it
            // only grows through recovery steps.
            LastWindowBytes = Math.Max(minimum, Math.Min(cap, LastWindowBytes));
            bool capLowered = LastWindowBytes < previousWindow;

            double observedGap = now - _lastCallSeconds;
            if (observedGap >= 0.001)
            {
                // Moving average of the real gap between calls, with weight 0.25. For example, an
                // average of 0.05 s and a gap of 0.1 s gives 0.0625 s. Gaps under 1 ms are
                // ignored.
                _serviceIntervalSeconds += 0.25 * (observedGap - _serviceIntervalSeconds);
                _lastCallSeconds = now;
            }

            // Out-of-order samples, repeated samples and samples within one control interval
            // are not independent observations: keep the previous decision.
            if (observation.TimestampSeconds < _lastSampleSeconds
                || observation.TimestampSeconds - _lastControlSeconds < ControlIntervalSeconds)
            {
                LastDecisionReason = capLowered
                    ? "cap-lowered"
                    : observation.TimestampSeconds < _lastSampleSeconds
                        ? "hold-out-of-order-sample"
                        : observation.TimestampSeconds == _lastSampleSeconds
                            ? "hold-cached-sample"
                            : "hold-control-interval";
                return LastWindowBytes;
            }

            _lastSampleSeconds = observation.TimestampSeconds;
            _lastControlSeconds = observation.TimestampSeconds;
            _outRateEma += 0.25 * (observation.OutBytesPerSecond - _outRateEma);
            _rttEma += 0.25 * (observation.RttMs - _rttEma);
            // The baseline only ever falls, so it tracks the lowest RTT seen since the last
            // restart.
            _baselineRtt = Math.Min(_baselineRtt, observation.RttMs);

            // Do not adjust when there is neither an active drain rate nor a meaningful queue.
            if (observation.OutBytesPerSecond < ActiveRateBytesPerSecond && observation.PendingBytes < 2048)
            {
                _congestedSamples = 0;
                _healthySamples = 0;
                _previousPending = observation.PendingBytes;
                LastDecisionReason = capLowered ? "cap-lowered" : "hold-idle";
                return LastWindowBytes;
            }

            // Remote quality is the immediate danger signal; a standing backlog that drains slower
            // than the RTT tolerance is the pending signal.
            bool qualityBad = observation.RemoteQuality >= 0f && observation.RemoteQuality < 0.95f;
            // Time to drain the queue at the averaged rate, with the rate floored at 1 KiB/s. For
            // example, 50000 pending bytes at 100000 B/s is 500 ms. Against a limit of max(250,
            // 2×100 ms RTT) = 250 ms, that counts as suffering.
            double drainMs = observation.PendingBytes * 1000.0
                / Math.Max(ActiveRateBytesPerSecond, _outRateEma);
            double pendingLimitMs = Math.Max(250.0, _rttEma * 2.0);
            bool meaningfulPending = observation.PendingBytes >= 2048;
            bool sufferingPending = meaningfulPending && drainMs > pendingLimitMs;
            // Counts as not improving unless the backlog shrank by more than 20%. For example,
            // 40000 after 50000 is exactly 80%, so it is still not improving.
            bool notImproving = observation.PendingBytes >= _previousPending * 0.8;
            // One bad sample is a hold; a second consecutive one confirms congestion.
            bool congestionSignal = qualityBad || (sufferingPending && notImproving);
            _previousPending = observation.PendingBytes;
            if (congestionSignal)
            {
                _healthySamples = 0;
                _congestedSamples = Math.Min(2, _congestedSamples + 1);
                LastDecisionReason = qualityBad ? "hold-quality-confirmation" : "hold-pending-confirmation";
                if (_congestedSamples >= 2)
                {
                    // Target: outbound rate over the useful RTT plus one service interval,
                    // eased to between 75% and 80% of the current window.
                    double usefulRttSeconds = Math.Min(
                        _rttEma, Math.Max(5.0, _baselineRtt) * 1.5);
                    // RTT in ms times 0.00125 is seconds with a 1.25 factor. For example, an RTT
                    // average of 100, a baseline of 40 and a rate of 100000 B/s give useful RTT
                    // min(100, 60) = 60 ms. The target is then 100000 × (0.075 + 0.05) = 12500
                    // bytes.
                    double targetBytes = _outRateEma * (usefulRttSeconds * 0.00125
                        + Math.Max(interval, _serviceIntervalSeconds));
                    // Each shrink cuts 20–25%. From 64000 bytes with a target of 12500, eased =
                    // max(48000, min(51200, 12500)) = 48000.
                    double eased = Math.Max(LastWindowBytes * 0.75,
                        Math.Min(LastWindowBytes * 0.8, targetBytes));
                    int previous = LastWindowBytes;
                    LastWindowBytes = Math.Max(minimum, (int)Math.Floor(eased));
                    LastDecisionReason = LastWindowBytes == previous
                        ? "hold-minimum-window"
                        : qualityBad ? "shrink-remote-quality" : "shrink-pending";
                }
            }
            else
            {
                _congestedSamples = 0;
                // Three consecutive healthy samples are needed before the window grows.
                _healthySamples = sufferingPending ? 0 : Math.Min(3, _healthySamples + 1);
                LastDecisionReason = sufferingPending ? "hold-draining" : "hold-recovery-confirmation";
                if (_healthySamples >= 3)
                {
                    // 5% of the cap, never below 2 KiB.
                    int step = Math.Max(2048, (int)Math.Floor(cap * 0.05));
                    int previous = LastWindowBytes;
                    // The long cast keeps the addition from overflowing int before it is clamped
                    // to the cap.
                    LastWindowBytes = (int)Math.Min(cap, (long)LastWindowBytes + step);
                    LastDecisionReason = LastWindowBytes == previous ? "hold-at-cap" : "recover-healthy";
                }
            }

            return LastWindowBytes;
        }

        /// <summary>
        /// Keeps the averages but forces the next valid sample through the restart branch.
        /// </summary>
        private void Reset(int cap)
        {
            _initialized = false;
            LastWindowBytes = cap;
            _congestedSamples = 0;
            _healthySamples = 0;
        }

        /// <summary>
        /// Telemetry must be finite and non-negative, must not lie in the future, and must be at
        /// most 3 s old. Both quality values must be -1 or within 0..1.
        /// </summary>
        private static bool Valid(TransportObservation observation, double now)
        {
            if (!Finite(now) || !Finite(observation.TimestampSeconds)
                || observation.TimestampSeconds < 0.0 || now < observation.TimestampSeconds
                || now - observation.TimestampSeconds > FreshnessSeconds
                || !Finite(observation.RttMs) || observation.RttMs < 0f
                || !Finite(observation.OutBytesPerSecond) || observation.OutBytesPerSecond < 0f
                || !ValidQuality(observation.LocalQuality) || !ValidQuality(observation.RemoteQuality)
                || observation.PendingBytes < 0 || observation.UnackedBytes < 0)
            {
                return false;
            }
            return true;
        }

        private static bool ValidQuality(float value)
        {
            return Finite(value) && (value == -1f || (value >= 0f && value <= 1f));
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    // Compresses outgoing socket packages for peers that negotiated compression.
    [HarmonyPatch]
    internal static class ZSteamSocketSendCompressionPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return ReflectionCache.ZSteamSocketSendMethod != null;
        }

        private static MethodBase TargetMethod()
        {
            return ReflectionCache.ZSteamSocketSendMethod;
        }

        /// <summary>
        /// __0 is the outgoing package passed by ref, so replacing it changes what the original
        /// send method transmits.
        /// </summary>
        private static void Prefix(object __instance, ref object __0)
        {
            if (!EffectiveConfig.CompressionEnabled)
            {
                return;
            }

            if (__instance == null || __0 == null)
            {
                return;
            }
            // Peers without negotiated compression keep the vanilla ZPackage.
            if (!FeatureNegotiation.IsCompressionActiveForSocket(__instance))
            {
                return;
            }

            try
            {
                object compressed;
                // If building fails or throws, __0 is left as it was and the uncompressed package
                // is sent.
                if (ZPackageTools.TryBuildCompressedPackage(__0, out compressed))
                {
                    __0 = compressed;
                }
            }
            catch (Exception)
            {
                FeatureNegotiation.RecordCompressionFailure(__instance);
            }
        }
    }

    // Decompresses incoming socket packages for peers that negotiated compression.
    [HarmonyPatch]
    internal static class ZSteamSocketRecvCompressionPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return ReflectionCache.ZSteamSocketRecvMethod != null;
        }

        private static MethodBase TargetMethod()
        {
            return ReflectionCache.ZSteamSocketRecvMethod;
        }

        /// <summary>
        /// The receive side does not check CompressionEnabled. Decoding depends only on the
        /// socket's negotiated state, so packages from a compressing peer can still be read.
        /// </summary>
        private static void Postfix(object __instance, ref object __result)
        {
            if (__result == null)
            {
                return;
            }
            if (!FeatureNegotiation.CanDecodeCompressionFromSocket(__instance))
            {
                return;
            }

            try
            {
                object result;
                // When TryDecompressPackage returns false, the received package passes through
                // unchanged.
                if (ZPackageTools.TryDecompressPackage(__result, out result))
                {
                    __result = result;
                }
            }
            catch (Exception)
            {
                FeatureNegotiation.RecordCompressionFailure(__instance);
                // A package that cannot be decoded is discarded instead of reaching ZRpc.
                __result = null;
            }
        }
    }

    /// <summary>
    /// Per-peer negotiation record. It holds the RPC and socket, handshake progress flags, the
    /// capabilities the remote side announced, and a count of compression failures.
    /// </summary>
    internal sealed class PeerFeatureState
    {
        public object Rpc;
        public object Socket;
        public bool RegisteredRpc;
        public bool SendingHandshake;
        public bool HandshakeSent;
        public bool HandshakeReceived;
        public PeerFeatureFlags RemoteCapabilities;
        public int CompressionFailures;
    }
}
