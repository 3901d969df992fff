// Stand-in for Steamworks.NET's networking API. A connection's real-time status is the state of its
// stand-in link: pending bytes come from the socket's queue; ping, out rate and qualities are what a
// test or the example set. Global config values are stored and can be read back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value)
        {
            m_HSteamNetConnection = value;
        }
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
        public int m_cbPendingUnreliable;
        public int m_cbPendingReliable;
        public int m_cbSentUnackedReliable;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
        public int m_cbPendingUnreliable;
        public int m_cbPendingReliable;
    }

    // The link behind one connection handle.
    public sealed class SteamLink
    {
        public int Ping = 30;
        public float QualityLocal = 1f;
        public float QualityRemote = 1f;
        public float OutBytesPerSec;
        public int UnackedReliable;
        public bool Connected = true;
        internal Func<int> PendingReliable;
    }

    public static class SteamLinks
    {
        private static readonly Dictionary<uint, SteamLink> Links = new Dictionary<uint, SteamLink>();
        private static uint _next;

        public static HSteamNetConnection Open(Func<int> pendingReliable)
        {
            lock (Links)
            {
                var handle = new HSteamNetConnection(++_next);
                Links[handle.m_HSteamNetConnection] = new SteamLink { PendingReliable = pendingReliable };
                return handle;
            }
        }

        public static SteamLink Get(HSteamNetConnection connection)
        {
            lock (Links)
                return Links.TryGetValue(connection.m_HSteamNetConnection, out SteamLink link) ? link : null;
        }

        public static void Close(HSteamNetConnection connection)
        {
            lock (Links)
                Links.Remove(connection.m_HSteamNetConnection);
        }

        internal static EResult Status(HSteamNetConnection connection, ref SteamNetConnectionRealTimeStatus_t status)
        {
            SteamLink link = Get(connection);
            if (link == null)
                return EResult.k_EResultNoConnection;
            // The state here is only Connected or ClosedByPeer, taken from the link's Connected
            // flag, whereas Steamworks also reports Connecting and other states.
            status.m_eState = link.Connected
                ? ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
                : ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
            status.m_nPing = link.Ping;
            status.m_flConnectionQualityLocal = link.QualityLocal;
            status.m_flConnectionQualityRemote = link.QualityRemote;
            status.m_flOutBytesPerSec = link.OutBytesPerSec;
            status.m_cbPendingReliable = link.PendingReliable?.Invoke() ?? 0;
            // Pending unreliable bytes are always 0 in this stub, where Steamworks reports what is
            // actually queued.
            status.m_cbPendingUnreliable = 0;
            status.m_cbSentUnackedReliable = link.UnackedReliable;
            return EResult.k_EResultOK;
        }
    }

    public static class SteamNetworkingSockets
    {
        /// <summary>
        /// nLanes and pLanes are ignored, so no lane status is ever written, unlike Steamworks,
        /// which fills one entry per requested lane.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            return SteamLinks.Status(hConn, ref pStatus);
        }
    }

    public static class SteamGameServerNetworkingSockets
    {
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            return SteamLinks.Status(hConn, ref pStatus);
        }
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendBufferSize = 9,
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11,
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1,
        k_ESteamNetworkingConfig_Connection = 4,
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1,
    }

    public static class SteamNetworkingUtils
    {
        private static readonly Dictionary<ESteamNetworkingConfigValue, int> Global = new Dictionary<ESteamNetworkingConfigValue, int>();

        // False while Steam is not running, as the real call fails then.
        public static bool Initialized = true;

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            // Only global Int32 values are accepted here; other scopes return false, where
            // Steamworks sets them on the given connection or interface.
            if (!Initialized || eScopeType != ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global ||
                eDataType != ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32 || pArg == IntPtr.Zero)
                return false;
            lock (Global)
                Global[eValue] = Marshal.ReadInt32(pArg);
            return true;
        }

        public static int GetGlobalInt32(ESteamNetworkingConfigValue eValue)
        {
            lock (Global)
                return Global.TryGetValue(eValue, out int value) ? value : 0;
        }
    }
}
