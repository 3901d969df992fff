using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Steamworks;
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which matters here because the
    /// plugin, the stub registries and the config are shared by the whole process.
    /// </summary>
    [Collection("plugin")]
    public sealed class ConnectionTests
    {
        private readonly PluginHost _host;

        public ConnectionTests(PluginHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The bytes cycle from 0 to 63, so 64 KiB is 1024 repeats of one 64-byte run and
        /// compresses well, while 100 bytes is one run followed by 0 to 35.
        /// </summary>
        private static ZPackage Compressible(int bytes)
        {
            var data = new byte[bytes];
            for (int i = 0; i < bytes; i++)
                data[i] = (byte)(i % 64);
            return new ZPackage(data);
        }

        // Sends a package from the server to the client's "Blob" handler; returns what arrived and
        // how many bytes crossed the socket.
        private static (byte[] received, long crossed) SendBlob(Session session, ZPackage package)
        {
            byte[] received = null;
            session.ClientPeer.m_rpc.Register<ZPackage>("Blob", (rpc, pkg) => received = pkg.GetArray());
            // This is read before Pump, so crossed counts only what the server's Invoke wrote to
            // its socket; the pump then delivers it to the client.
            long before = session.ServerPeer.m_socket.m_totalSent;
            session.ServerPeer.m_rpc.Invoke("Blob", package);
            long crossed = session.ServerPeer.m_socket.m_totalSent - before;
            session.Pump(1);
            return (received, crossed);
        }

        [Fact]
        public void BothEndsFinishTheHandshake()
        {
            var session = new Session();
            session.Pump();
            Assert.True(FeatureNegotiation.IsCompressionActiveForSocket(session.ServerPeer.m_socket));
            Assert.True(FeatureNegotiation.IsCompressionActiveForSocket(session.ClientPeer.m_socket));
        }

        [Fact]
        public void LargePackagesCrossCompressedAndArriveWhole()
        {
            var session = new Session();
            session.Pump();
            ZPackage package = Compressible(64 * 1024);
            (byte[] received, long crossed) = SendBlob(session, package);
            Assert.Equal(package.GetArray(), received);
            // The compressed form must be under a quarter of the payload, which means fewer than
            // 16384 bytes for 65536.
            Assert.True(crossed < 64 * 1024 / 4, crossed + " bytes crossed");

            // Small packages stay plain.
            (received, crossed) = SendBlob(session, Compressible(100));
            Assert.Equal(Compressible(100).GetArray(), received);
            // Small packages are sent plain, so the 100 payload bytes plus whatever the RPC adds
            // come to more than 100.
            Assert.True(crossed > 100);
        }

        [Fact]
        public void APeerWithoutThePluginGetsPlainPackages()
        {
            var session = new Session(clientHandshake: false);
            session.Pump();
            ZPackage package = Compressible(64 * 1024);
            (byte[] received, long crossed) = SendBlob(session, package);
            Assert.Equal(package.GetArray(), received);
            // Without the client's handshake the server never compresses, so more than the 65536
            // payload bytes cross.
            Assert.True(crossed > 64 * 1024);
        }

        [Fact]
        public void DamagedCompressedPackagesAreDroppedAndRepeatedFailuresStopCompression()
        {
            var session = new Session();
            session.Pump();
            byte[] damaged = { (byte)'S', (byte)'K', (byte)'Z', 1, 200, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            // The log is cleared so that the single-line check below sees only what this loop
            // writes.
            _host.Clear();
            for (int i = 0; i < 3; i++)
            {
                // The bytes are written straight to the server socket, past m_rpc, so the client's
                // Recv gets them exactly as they are.
                session.ServerPeer.m_socket.Send(new ZPackage(damaged));
                // The test expects each bad package to be dropped with a null result while
                // compression stays on, and compression to stop only after the third failure, with
                // exactly one log line.
                Assert.True(FeatureNegotiation.IsCompressionActiveForSocket(session.ClientPeer.m_socket));
                Assert.Null(session.ClientPeer.m_socket.Recv());
            }
            Assert.False(FeatureNegotiation.IsCompressionActiveForSocket(session.ClientPeer.m_socket));
            Assert.Single(_host.Lines(), line => line.Contains("Package compression to a peer stopped"));
        }

        [Fact]
        public void PackageHandlersRunThroughTheFastPathAndFaultsStillSurface()
        {
            var session = new Session();
            byte[] received = null;
            StackFrame[] frames = null;
            // The stack is captured inside the handler so that the frames between it and the
            // patched Invoke can be checked.
            session.ClientPeer.m_rpc.Register<ZPackage>("Probe", (rpc, pkg) => (received, frames) = (pkg.GetArray(), new StackTrace().GetFrames()));
            var probe = new ZPackage();
            probe.Write("probe");
            session.ServerPeer.m_rpc.Invoke("Probe", probe);
            session.Pump(1);
            Assert.Equal(probe.GetArray(), received);
            // The typed call reaches the handler: no reflection invoke stands between it and the patched Invoke.
            Type[] callers = frames.Select(frame => frame.GetMethod()?.DeclaringType).ToArray();
            // Frames run innermost first, so patched > 0 means the handler sits above
            // RpcPackageInvokePatch, and the frames before that index are the ones in between.
            int patched = Array.IndexOf(callers, typeof(RpcPackageInvokePatch));
            Assert.True(patched > 0);
            Assert.DoesNotContain(callers.Take(patched), type => type?.Namespace == "System.Reflection");

            session.ClientPeer.m_rpc.Register<ZPackage>("Fault", (rpc, pkg) => throw new InvalidOperationException("handler fault"));
            session.ServerPeer.m_rpc.Invoke("Fault", new ZPackage());
            // The fault surfaces when the client's Update delivers the package, wrapped in a
            // TargetInvocationException with the handler's exception inside.
            var fault = Assert.Throws<TargetInvocationException>(() => session.Client.Update(0.05f));
            Assert.Equal("handler fault", fault.InnerException?.Message);
        }

        [Fact]
        public void PingQualityIsMeasuredPerPeer()
        {
            var session = new Session();
            Assert.False(PeerQualityMeter.TryGetConnectionQualityMs(session.ServerPeer, out _));
            session.Pump(3, 0.5f);
            Assert.True(PeerQualityMeter.TryGetConnectionQualityMs(session.ServerPeer, out float quality));
            Assert.InRange(quality, 0f, 1000f);
        }

        [Fact]
        public void PingStatisticsOverAKnownSequence()
        {
            // A bare ZRpc on one end of a loopback pair lets the test set m_ping directly; the
            // 0.100 ping it sets is expected back as 100 in the result.
            var rpc = new ZRpc(ZSteamSocket.CreateLoopbackPair()[0]);
            foreach (float ping in new[] { 0.100f, 0.120f, 0.110f, 0.130f })
            {
                rpc.m_ping = ping;
                PeerQualityMeter.UpdateFromRpc(rpc);
            }
            // Mean 115, deviation sqrt(125), jitter (20 + 10 + 20) / 3.
            PeerQualityMeter.TryGetConnectionQualityMs(rpc, out float quality);
            // Quality is the mean plus twice the deviation plus the jitter: 115 + 22.36 + 16.67 ≈
            // 154.03, checked to two decimals.
            Assert.Equal(115.0 + 2 * Math.Sqrt(125.0) + 50.0 / 3, quality, 2);

            // The window is bounded: old samples leave it.
            for (int i = 0; i < 16; i++)
            {
                rpc.m_ping = 0.05f;
                PeerQualityMeter.UpdateFromRpc(rpc);
            }
            PeerQualityMeter.TryGetConnectionQualityMs(rpc, out quality);
            // A result of exactly 50 means a mean of 50 with no deviation or jitter, so the 16 new
            // samples pushed out all four earlier ones and the step from 130 to 50 as well.
            Assert.Equal(50.0, quality, 2);
        }

        [Fact]
        public void DisposeClearsThePeersState()
        {
            var session = new Session();
            session.Pump(3, 0.5f);
            Assert.True(PeerQualityMeter.TryGetConnectionQualityMs(session.ServerPeer, out _));
            ZSteamSocket socket = session.ServerPeer.m_socket;
            ZRpc rpc = session.ServerPeer.m_rpc;
            // The socket and rpc are taken first so the same keys can still be looked up after
            // Dispose.
            session.ServerPeer.Dispose();
            Assert.False(FeatureNegotiation.IsCompressionActiveForSocket(socket));
            Assert.False(FeatureNegotiation.CanDecodeCompressionFromSocket(socket));
            Assert.False(PeerQualityMeter.TryGetConnectionQualityMs(rpc, out _));
        }

        [Fact]
        public void StopAllResetsTheSessionsTelemetry()
        {
            ZSteamSocket socket = ZSteamSocket.CreateLoopbackPair()[0];
            // A fresh socket outside any session already yields telemetry; the times are passed in
            // explicitly rather than read from the clock.
            Assert.True(TransportTelemetry.TryGet(socket, 500.0, out _));
            SteamLinks.Close(socket.m_con);
            // The test expects a value even after the Steam link is closed, when the stub's status
            // call returns NoConnection.
            Assert.True(TransportTelemetry.TryGet(socket, 500.5, out _));
            // StopAll on another session's server must also clear the telemetry of this unrelated
            // socket, which then fails with a reason string.
            new Session().Server.StopAll(false);
            Assert.False(TransportTelemetry.TryGet(socket, 500.6, out _, out string reason));
            Assert.Equal("fallback-telemetry-unavailable", reason);
        }
    }
}
