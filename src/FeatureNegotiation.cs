/*
 * Exchanges a bitmask of supported features with each peer over a custom RPC, answers whether
 * package compression and dungeon layer filtering may be used towards that peer, and builds and
 * reads compressed packages. Initialize resolves the game's RPC and package members by reflection
 * and emits a handler. OnNewConnection registers the handler on the peer's RPC and sends the local
 * flags. ReceiveHandshake stores the peer's flags and answers once if this side had not sent yet.
 * Two dictionaries hold the same PeerFeatureState objects, one keyed by RPC and one by socket, and
 * ClearPeer removes an entry from both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SkadiNet
{
    /// <summary>
    /// Tells each connected peer which features this side supports, over one RPC on the peer's
    /// ZRpc. A peer without the plugin never answers, so nothing towards it changes.
    /// </summary>
    internal static class FeatureNegotiation
    {
        /// <summary>
        /// Both sides must register this same name for a handshake to reach the handler.
        /// </summary>
        private const string RpcName = "SkadiNet.Features";
        /// <summary>
        /// Once this many failures are recorded for a socket, IsCompressionActiveForSocket stays
        /// false for it.
        /// </summary>
        private const int MaxCompressionFailures = 3;
        /// <summary>
        /// Keyed by the peer's ZRpc object. BySocket shares the same state instances, so a change
        /// made through either dictionary is seen by both.
        /// </summary>
        private static readonly Dictionary<object, PeerFeatureState> ByRpc = new Dictionary<object, PeerFeatureState>();
        private static readonly Dictionary<object, PeerFeatureState> BySocket = new Dictionary<object, PeerFeatureState>();
        private static MethodInfo _register;
        private static MethodInfo _invoke;
        private static MethodInfo _writeInt;
        private static MethodInfo _readInt;
        private static ConstructorInfo _newPackage;
        private static Delegate _handler;
        /// <summary>
        /// The flags last sent. A fresh LocalCapabilities is compared with this value to decide
        /// whether to resend.
        /// </summary>
        private static PeerFeatureFlags _local;

        internal static bool Ready { get; private set; }

        internal static void Initialize()
        {
            // Cleared first, so a failed resolve below leaves every query false and
            // OnNewConnection doing nothing.
            Ready = false;
            ByRpc.Clear();
            BySocket.Clear();
            Type rpc = ReflectionCache.ZRpcType;
            Type package = ReflectionCache.ZPackageType;
            if (rpc == null || package == null)
                return;
            // The generic Register that takes two parameters is closed over the package type,
            // giving a Register call that takes a name and a handler over that package type.
            _register = AccessTools.GetDeclaredMethods(rpc)
                .FirstOrDefault(m => m.Name == "Register" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                ?.MakeGenericMethod(package);
            _invoke = ReflectionCache.ZRpcInvokeMethod;
            _writeInt = AccessTools.DeclaredMethod(package, "Write", new[] { typeof(int) });
            _readInt = AccessTools.DeclaredMethod(package, "ReadInt", Type.EmptyTypes);
            _newPackage = AccessTools.DeclaredConstructor(package, Type.EmptyTypes);
            if (_register == null || _invoke == null || _writeInt == null || _readInt == null || _newPackage == null)
                return;
            // The game's dispatch reads a handler's arguments from its parameter list, so the
            // handler takes exactly (ZRpc, ZPackage).
            var handler = new DynamicMethod("SkadiNetFeatureHandshake", typeof(void), new[] { rpc, package }, typeof(FeatureNegotiation).Module, true);
            ILGenerator il = handler.GetILGenerator();
            // The emitted body only forwards both arguments to ReceiveHandshake, whose object
            // parameters accept the game types.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, AccessTools.DeclaredMethod(typeof(FeatureNegotiation), nameof(ReceiveHandshake)));
            il.Emit(OpCodes.Ret);
            // An Action typed over the game's own RPC and package types matches what the closed
            // Register expects.
            _handler = handler.CreateDelegate(typeof(Action<,>).MakeGenericType(rpc, package));
            _local = LocalCapabilities();
            Ready = true;
        }

        internal static void OnNewConnection(object peer)
        {
            // A connection that arrives while not Ready gets no state, so every later query about
            // it returns false.
            object rpc = NetReflection.GetPeerRpc(peer);
            if (!Ready || rpc == null)
                return;
            try
            {
                var state = new PeerFeatureState { Rpc = rpc, Socket = NetReflection.GetSocketFromRpc(rpc) };
                ByRpc[rpc] = state;
                if (state.Socket != null)
                    BySocket[state.Socket] = state;
                // The state is stored before registering, so a handshake that arrives later still
                // finds it.
                _register.Invoke(rpc, new object[] { RpcName, _handler });
                // Set only after Register succeeds. RefreshLocalCapabilities resends only to peers
                // where this is true.
                state.RegisteredRpc = true;
                SendHandshake(state);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Feature handshake failed for a connection; it stays as the game's: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the local flags again to every connected peer when they changed.
        /// </summary>
        internal static void RefreshLocalCapabilities()
        {
            PeerFeatureFlags local = LocalCapabilities();
            // Flags that have not changed send nothing. _local is updated only when Ready is true.
            if (!Ready || local == _local)
                return;
            _local = local;
            // Iterates over a snapshot, so the dictionary can change while handshakes are being
            // sent.
            foreach (PeerFeatureState state in ByRpc.Values.ToArray())
            {
                try
                {
                    if (state.RegisteredRpc)
                        SendHandshake(state);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("Could not send updated features to a peer: " + ex.Message);
                }
            }
        }

        internal static bool IsCompressionActiveForSocket(object socket)
        {
            // Compression needs a received handshake carrying the compression bit and fewer than
            // three recorded failures. SendingHandshake is true only during the handshake's own
            // Invoke, so packages sent at that moment are not compressed.
            return socket != null && BySocket.TryGetValue(socket, out PeerFeatureState state) && state.HandshakeReceived &&
                (state.RemoteCapabilities & PeerFeatureFlags.Compression) != 0 && !state.SendingHandshake &&
                state.CompressionFailures < MaxCompressionFailures;
        }

        /// <summary>
        /// True once this side told the peer that it decodes compressed packages.
        /// </summary>
        internal static bool CanDecodeCompressionFromSocket(object socket)
        {
            // Depends only on this side's own flags and on having sent them, not on what the peer
            // announced.
            return socket != null && BySocket.TryGetValue(socket, out PeerFeatureState state) && state.HandshakeSent &&
                (_local & PeerFeatureFlags.Compression) != 0;
        }

        internal static void RecordCompressionFailure(object socket)
        {
            if (socket == null || !BySocket.TryGetValue(socket, out PeerFeatureState state))
                return;
            // The pre-increment is compared for equality, so the warning is logged exactly once,
            // on the third failure. Later failures keep counting without logging.
            if (++state.CompressionFailures == MaxCompressionFailures)
                Plugin.Log?.LogWarning("Package compression to a peer stopped after repeated failures.");
        }

        internal static bool IsDungeonLayerNegotiatedForPeer(object peer)
        {
            object rpc = NetReflection.GetPeerRpc(peer);
            return rpc != null && ByRpc.TryGetValue(rpc, out PeerFeatureState state) && DungeonLayerNegotiated(state);
        }

        internal static bool HasNegotiatedDungeonLayerPeer()
        {
            return ByRpc.Values.Any(DungeonLayerNegotiated);
        }

        internal static void ClearPeer(object peer)
        {
            object rpc = NetReflection.GetPeerRpc(peer);
            if (rpc == null || !ByRpc.TryGetValue(rpc, out PeerFeatureState state))
                return;
            ByRpc.Remove(rpc);
            if (state.Socket != null)
                BySocket.Remove(state.Socket);
        }

        private static bool DungeonLayerNegotiated(PeerFeatureState state)
        {
            // Both directions must have exchanged flags and both must carry DungeonLayer. A peer
            // without the plugin never sets HandshakeReceived, so this stays false for it.
            return state.HandshakeSent && state.HandshakeReceived && (_local & PeerFeatureFlags.DungeonLayer) != 0 &&
                (state.RemoteCapabilities & PeerFeatureFlags.DungeonLayer) != 0;
        }

        private static PeerFeatureFlags LocalCapabilities()
        {
            // Compression is always offered. DungeonLayer is offered only when DungeonLayerFilter
            // reports that it can negotiate.
            return PeerFeatureFlags.Compression | (DungeonLayerFilter.CanNegotiate ? PeerFeatureFlags.DungeonLayer : PeerFeatureFlags.None);
        }

        private static void SendHandshake(PeerFeatureState state)
        {
            object package = _newPackage.Invoke(null);
            // The package carries a single int, the flags' numeric value. For example, Compression
            // with DungeonLayer is 3.
            _writeInt.Invoke(package, new object[] { (int)_local });
            // Cleared in the finally block, so a send that throws does not leave compression
            // blocked for this peer.
            state.SendingHandshake = true;
            try
            {
                _invoke.Invoke(state.Rpc, new object[] { RpcName, new[] { package } });
                // Only a send that returns without throwing counts as sent.
                state.HandshakeSent = true;
            }
            finally
            {
                state.SendingHandshake = false;
            }
        }

        private static void ReceiveHandshake(object rpc, object package)
        {
            // Packages from a ZRpc that this side never stored are ignored.
            if (rpc == null || package == null || !ByRpc.TryGetValue(rpc, out PeerFeatureState state))
                return;
            state.RemoteCapabilities = (PeerFeatureFlags)(int)_readInt.Invoke(package, null);
            state.HandshakeReceived = true;
            // Answers once when the peer spoke first, so both sides learn each other's flags
            // without an endless exchange. Later handshakes from the peer only update its flags.
            if (!state.HandshakeSent)
                SendHandshake(state);
        }
    }

    /// <summary>
    /// Reads and rebuilds the game's packages. A compressed package is a marker, the original
    /// length and the deflated original bytes.
    /// </summary>
    internal static class ZPackageTools
    {
        /// <summary>
        /// The four marker bytes and the 4-byte original length together make up the 8-byte header.
        /// </summary>
        private static readonly byte[] Marker = { (byte)'S', (byte)'K', (byte)'Z', 1 };
        private const int HeaderBytes = 8;
        /// <summary>
        /// Packages smaller than this are never compressed.
        /// </summary>
        private const int MinimumCompressibleBytes = 512;

        internal static int Size(object package)
        {
            return (int)ReflectionCache.ZPackageSizeMethod.Invoke(package, null);
        }

        internal static bool TryBuildCompressedPackage(object package, out object compressed)
        {
            compressed = null;
            byte[] data = GetArray(package);
            if (data.Length < MinimumCompressibleBytes)
                return false;
            var output = new MemoryStream();
            output.Write(Marker, 0, Marker.Length);
            // BitConverter uses the machine's byte order, and TryDecompressPackage reads the
            // length back the same way.
            output.Write(BitConverter.GetBytes(data.Length), 0, 4);
            // leaveOpen keeps output usable after the deflate stream is disposed, and that dispose
            // writes the last compressed bytes.
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
                deflate.Write(data, 0, data.Length);
            // The length checked here includes the header. For example, 600 bytes that deflate to
            // 595 give 603 in total, so the original package is kept.
            if (output.Length >= data.Length)
                return false;
            compressed = ReflectionCache.ZPackageBytesConstructor.Invoke(new object[] { output.ToArray() });
            return true;
        }

        /// <summary>
        /// False, leaving the package untouched, when it carries no marker. Damaged data throws.
        /// </summary>
        internal static bool TryDecompressPackage(object package, out object result)
        {
            result = null;
            byte[] data = GetArray(package);
            // A package shorter than the header, or without the marker, is treated as
            // uncompressed.
            if (data.Length < HeaderBytes || !data.AsSpan(0, Marker.Length).SequenceEqual(Marker))
                return false;
            // The stored length sizes the buffer. ReadExactly throws when the deflate data ends
            // before the buffer is full.
            var original = new byte[BitConverter.ToInt32(data, Marker.Length)];
            using (var inflate = new DeflateStream(new MemoryStream(data, HeaderBytes, data.Length - HeaderBytes), CompressionMode.Decompress))
                inflate.ReadExactly(original, 0, original.Length);
            result = ReflectionCache.ZPackageBytesConstructor.Invoke(new object[] { original });
            return true;
        }

        private static byte[] GetArray(object package)
        {
            return (byte[])ReflectionCache.ZPackageGetArrayMethod.Invoke(package, null);
        }
    }
}
