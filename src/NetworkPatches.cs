/*
 * Harmony patches hook networking methods located through ReflectionCache: a new-connection
 * postfix starts feature negotiation, a ping-receive postfix feeds PeerQualityMeter, and a prefix
 * on the peer's Dispose clears per-peer state through PeerLifecycle. A prefix on the package Write
 * overload that takes another package replaces that call with a direct buffer copy, but only when
 * the fields and method fingerprints match what it expects. Each Prepare returns false when its
 * target is missing, so Harmony skips that patch instead of failing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SkadiNet
{
    [HarmonyPatch]
    internal static class ZNetOnNewConnectionFeatureHandshakePatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return ReflectionCache.ZNetOnNewConnectionMethod;
        }

        /// <summary>
        /// __0 is the hooked method's first argument, passed through unchanged to negotiation.
        /// </summary>
        private static void Postfix(object __0)
        {
            FeatureNegotiation.OnNewConnection(__0);
        }
    }

    [HarmonyPatch]
    internal static class PackageWritePatch
    {
        /// <summary>
        /// Filled by Prepare and used by TryWrite, which calls them without null checks, so
        /// TryWrite depends on Prepare having succeeded.
        /// </summary>
        private static Func<object, object> _stream;
        private static Func<object, object> _writer;

        private static MethodBase TargetMethod()
        {
            Type type = ReflectionCache.ZPackageType;
            return type == null ? null : AccessTools.DeclaredMethod(type, "Write", new[] { type });
        }

        private static bool Prepare()
        {
            Type type = ReflectionCache.ZPackageType;
            FieldInfo stream = AccessTools.Field(type, "m_stream");
            FieldInfo writer = AccessTools.Field(type, "m_writer");
            MethodBase target = TargetMethod();
            MethodInfo getArray = type?.GetMethod("GetArray", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            // The patch is enabled only if the target, GetArray and both fields exist and the
            // fields have exactly the stream and writer types that TryWrite casts to.
            if (target == null || getArray == null || stream?.FieldType != typeof(MemoryStream) || writer?.FieldType != typeof(BinaryWriter))
                return false;
            try
            {
                // Both method bodies must match fixed fingerprints; any other body disables the
                // patch.
                if (CandidateCacheContract.Fingerprint(target) != "F340034D85967E07A53E810724687A467A4E48999BEA97896BFCF2BD943332B5"
                    || CandidateCacheContract.Fingerprint(getArray) != "4FA2B3A68E4DA550EEC94C68091D9D36C1E189C2DBF40A708858DB4FC1E158DA")
                    return false;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Skipped nested package write optimization: " + exception.Message);
                return false;
            }
            _stream = ReflectionDelegateFactory.BoxedFieldGetter(stream);
            _writer = ReflectionDelegateFactory.BoxedFieldGetter(writer);
            return _stream != null && _writer != null;
        }

        private static bool Prefix(object __instance, object __0, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix has already skipped the original, so
            // this prefix stays out of the way then, and also whenever the mod is disabled.
            if (!__runOriginal || ModConfig.Enabled?.Value != true)
                return true;
            // Returning false tells Harmony to skip the original Write; a failed TryWrite returns
            // true, so the original still runs.
            return !TryWrite(__instance, __0);
        }

        internal static bool TryWrite(object destination, object source)
        {
            if (source == null || destination == null || source == destination)
                return false;
            var sourceStream = _stream(source) as MemoryStream;
            var destinationStream = _stream(destination) as MemoryStream;
            var sourceWriter = _writer(source) as BinaryWriter;
            var destinationWriter = _writer(destination) as BinaryWriter;
            // Exact type matches exclude subclasses, each writer must wrap its own package's
            // stream, and the two packages must not share a stream.
            if (sourceStream?.GetType() != typeof(MemoryStream) || destinationStream?.GetType() != typeof(MemoryStream)
                || sourceWriter?.GetType() != typeof(BinaryWriter) || destinationWriter?.GetType() != typeof(BinaryWriter)
                || !ReferenceEquals(sourceWriter.BaseStream, sourceStream) || !ReferenceEquals(destinationWriter.BaseStream, destinationStream)
                || ReferenceEquals(sourceStream, destinationStream))
                return false;

            // Flushing the writer first pushes any bytes it still holds into the stream so they
            // are included in the copy.
            sourceWriter.Flush();
            sourceStream.Flush();
            // TryGetBuffer exposes the stream's bytes without copying and fails if the buffer is
            // not exposable; a shared backing array is rejected as well.
            if (!sourceStream.TryGetBuffer(out var source0) || !destinationStream.TryGetBuffer(out var destination0)
                || ReferenceEquals(source0.Array, destination0.Array))
                return false;

            // A length prefix is written, then the bytes: a 10-byte source adds a 4-byte Int32 10
            // plus those 10 bytes, 14 bytes in all.
            destinationWriter.Write(source0.Count);
            destinationWriter.Write(source0.Array, source0.Offset, source0.Count);
            return true;
        }
    }

    internal static class PeerLifecycle
    {
        internal static void ClearDisconnectedPeer(object peer)
        {
            // If the uid lookup fails, uid stays 0 and that value is still passed to
            // OwnershipManager.
            long uid = 0;
            NetReflection.TryGetPeerUid(peer, out uid);
            FeatureNegotiation.ClearPeer(peer);
            PeerQualityMeter.ClearPeer(peer);
            OwnershipManager.ClearPeer(uid);
            SchedulerDiagnostics.ForgetPeer(peer);
            AdaptiveSendWindow.ForgetPeer(peer);
            TransportTelemetry.Forget(NetReflection.GetSocketFromRpc(NetReflection.GetPeerRpc(peer)));
        }
    }

    [HarmonyPatch]
    internal static class PeerLifecycleDisposePatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            Type type = ReflectionCache.ZNetPeerType ?? AccessTools.TypeByName("ZNetPeer");
            return type == null ? null : AccessTools.Method(type, "Dispose", Type.EmptyTypes);
        }

        /// <summary>
        /// As a prefix, the cleanup runs before Dispose's own body.
        /// </summary>
        private static void Prefix(object __instance)
        {
            if (__instance != null) PeerLifecycle.ClearDisconnectedPeer(__instance);
        }
    }

    /// <summary>
    /// Per-peer ping statistics: Samples holds the recent ping values from which the mean,
    /// deviation and jitter fields are computed.
    /// </summary>
    internal sealed class PeerQualityState
    {
        public readonly Queue<float> Samples = new Queue<float>();
        public float LastPingMs;
        public float PingEmaMs;
        public float PingMeanMs;
        public float PingStdDevMs;
        public float PingJitterMs;
        public float ConnectionQualityMs;
        public double LastUpdateTime;
        public bool HasAnySample;
    }

    [HarmonyPatch]
    internal static class ZRpcReceivePingPatch
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            Type type = ReflectionCache.ZRpcType ?? AccessTools.TypeByName("ZRpc");
            return type == null ? null : AccessTools.Method(type, "ReceivePing");
        }

        /// <summary>
        /// Runs after each ping the ZRpc receives, passing the ZRpc itself to the meter.
        /// </summary>
        private static void Postfix(object __instance)
        {
            PeerQualityMeter.UpdateFromRpc(__instance);
        }
    }
}
