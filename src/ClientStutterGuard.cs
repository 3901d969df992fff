using System;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// On a client, holds forced garbage collections back while a stutter would hurt: in combat,
    /// during the initial sync, snapshot bursts, teleports and ship travel.
    /// </summary>
    internal static class ClientStutterGuard
    {
        private const double CombatSeconds = 5.0;
        private const double InitialSyncSeconds = 15.0;
        private const double SnapshotBurstSeconds = 3.0;
        private const double TeleportSeconds = 5.0;
        private const double ShipTravelSeconds = 3.0;
        private static double _heldUntil;

        internal static void MarkCombatWindow() => Hold(CombatSeconds);
        internal static void MarkInitialSyncWindow() => Hold(InitialSyncSeconds);
        internal static void MarkFullSnapshotBurstWindow() => Hold(SnapshotBurstSeconds);
        internal static void MarkTeleportWindow() => Hold(TeleportSeconds);
        internal static void MarkShipTravelWindow() => Hold(ShipTravelSeconds);

        /// <summary>
        /// False, so the forced collection is skipped, only on a client with the plugin enabled
        /// while a window is open.
        /// </summary>
        internal static bool TryHandleGcCollect()
        {
            return ModConfig.Enabled?.Value != true || Time.realtimeSinceStartupAsDouble >= _heldUntil || NetReflection.IsServer();
        }

        // A later mark only extends the hold.
        private static void Hold(double seconds)
        {
            _heldUntil = Math.Max(_heldUntil, Time.realtimeSinceStartupAsDouble + seconds);
        }
    }
}
