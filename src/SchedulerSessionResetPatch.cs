using System.Reflection;
using HarmonyLib;

namespace SkadiNet;

/// <summary>
/// Player connect/disconnect is not a peer-identity signal: the host may retain the same ZRpc
/// while its transport handle changes. ZNet.StopAll is the connection-owner cleanup, so observer
/// state cannot outlive the session/net object and reconnect cannot report a stale socket.
/// </summary>
[HarmonyPatch]
static class SchedulerSessionResetPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(ReflectionCache.ZNetType, "StopAll", new[] { typeof(bool) });
    /// <summary>
    /// If StopAll(bool) cannot be found, the patch is skipped.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;
    /// <summary>
    /// Runs before StopAll, so no diagnostic, window or telemetry state carries into the next
    /// session.
    /// </summary>
    static void Prefix() { SchedulerDiagnostics.Reset(); AdaptiveSendWindow.Reset(); TransportTelemetry.Reset(); }
}
