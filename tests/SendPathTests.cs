/*
 * Drives the plugin's ZDO send path on an in-process server. Server builds a fresh ZNet with
 * loopback peers and one ZDO at the origin. Each case then calls SendZDOToPeers2 with a frame time
 * and uses Served to read which peers received data. The cases pin down the batch scheduler (batch
 * size, cursor, timer and frame budget), the adaptive send window and its telemetry, the
 * diagnostics log, and the Steam networking values the plugin sets. Config switches a case changes
 * are put back in finally blocks, because every class in the plugin collection shares one
 * PluginHost and xUnit runs that collection's cases one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Steamworks;
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    [Collection("plugin")]
    public sealed class SendPathTests
    {
        /// <summary>
        /// Shared plugin fixture, used here to clear and read captured log lines and to send Unity
        /// messages to the plugin.
        /// </summary>
        private readonly PluginHost _host;

        public SendPathTests(PluginHost host)
        {
            _host = host;
        }

        // A server with this many connected players, all at the origin, and one ZDO there.
        private static List<ZNetPeer> Server(int players)
        {
            // Each call makes a new server ZNet with uid 1, so a case can call Server again to
            // start from nothing served.
            var server = new ZNet(true, 1L);
            server.Awake();
            var peers = new List<ZNetPeer>();
            for (int i = 0; i < players; i++)
            {
                // Peer uids start at 10, so the first peer shows up as peer=10 in the diagnostics
                // log; only one end of each loopback pair is kept.
                var peer = new ZNetPeer(ZSteamSocket.CreateLoopbackPair()[0], 10L + i);
                server.OnNewConnection(peer);
                peers.Add(peer);
            }
            Session.Create(Vector3.zero);
            return peers;
        }

        /// <summary>
        /// Returns, in m_peers order, the indexes of peers whose m_sent map holds at least one ZDO,
        /// so a peer counts as served once anything was sent to it.
        /// </summary>
        private static int[] Served() =>
            ZDOMan.instance.m_peers.Select((peer, index) => peer.m_sent.Count > 0 ? index : -1).Where(index => index >= 0).ToArray();

        [Fact]
        public void SchedulerServesAGrowingBatchOfPeersPerInterval()
        {
            Server(12);
            // A frame time of 0.06 s is past the send interval, so one batch goes out.
            ZDOMan.instance.SendZDOToPeers2(0.06f);
            // 2 + (12 - 4) / 4 peers; the overshoot past the interval is dropped.
            Assert.Equal(new[] { 0, 1, 2, 3 }, Served());
            Assert.Equal(4, ZDOMan.instance.m_nextSendPeer);
            Assert.Equal(0f, ZDOMan.instance.m_sendTimer);
        }

        [Fact]
        public void SchedulerBatchRules()
        {
            // The batch stops growing at the maximum.
            Server(40);
            ZDOMan.instance.SendZDOToPeers2(0.05f);
            // The growth rule would give 2 + (40 - 4) / 4 = 11 peers, but only 8 are served, so 8
            // is the cap.
            Assert.Equal(8, Served().Length);

            // The cursor wraps past the last peer; below the interval nothing is sent.
            Server(12);
            // With the cursor at 10, a batch of four serves peers 10 and 11, then wraps to 0 and
            // 1.
            ZDOMan.instance.m_nextSendPeer = 10;
            ZDOMan.instance.SendZDOToPeers2(0.03f);
            Assert.Empty(Served());
            // The unspent 0.03 s stays in the timer, so the next 0.03 s call reaches 0.06 s and
            // sends.
            Assert.Equal(0.03f, ZDOMan.instance.m_sendTimer);
            ZDOMan.instance.SendZDOToPeers2(0.03f);
            // Served lists indexes in peer order, so the wrapped batch shows as 0, 1, 10, 11, and
            // the cursor ends one past peer 1.
            Assert.Equal(new[] { 0, 1, 10, 11 }, Served());
            Assert.Equal(2, ZDOMan.instance.m_nextSendPeer);
        }

        [Fact]
        public void SchedulerStopsABatchWhenTheFrameBudgetIsSpent()
        {
            Server(12);
            // Sending this ZDO takes far longer than the frame budget.
            ZDOExtraData.s_byteArrays.Set(Session.Create(Vector3.zero).m_uid, 1, new byte[32 * 1024 * 1024]);
            ZDOMan.instance.SendZDOToPeers2(0.05f);
            // Only peer 0 is served before the budget runs out, and the cursor stops at 1 so the
            // next batch resumes with peer 1 instead of skipping the rest.
            Assert.Equal(new[] { 0 }, Served());
            Assert.Equal(1, ZDOMan.instance.m_nextSendPeer);
        }

        [Fact]
        public void GamePacingRunsWithTheSchedulerOffOrOnAClient()
        {
            // With SchedulerThroughput off, the game's own pacing serves a single peer, even
            // though 0.06 s would give the scheduler a batch of four.
            ModConfig.SchedulerThroughput.Value = false;
            try
            {
                Server(12);
                ZDOMan.instance.SendZDOToPeers2(0.06f);
                Assert.Equal(new[] { 0 }, Served());
            }
            finally
            {
                ModConfig.SchedulerThroughput.Value = true;
            }

            // A client ZNet with uid 2 and the same twelve connections also serves one peer per
            // call, with SchedulerThroughput back on.
            var client = new ZNet(false, 2L);
            client.Awake();
            for (int i = 0; i < 12; i++)
                client.OnNewConnection(new ZNetPeer(ZSteamSocket.CreateLoopbackPair()[0], 10L + i));
            Session.Create(Vector3.zero);
            ZDOMan.instance.SendZDOToPeers2(0.06f);
            Assert.Equal(new[] { 0 }, Served());
        }

        [Fact]
        public void AdaptiveWindowShrinksOnACongestedLinkAndSendZDOsStopsThere()
        {
            // The adaptive window applies only while this switch is on; finally turns it off so
            // later cases see the fixed window.
            ModConfig.ExperimentalAdaptiveSendWindow.Value = true;
            try
            {
                ZNetPeer peer = Server(1)[0];
                SteamLink link = SteamLinks.Get(peer.m_socket.m_con);
                // A remote quality of 0.5 counts as congestion, but a first congested sample only
                // holds the window, as AdaptiveWindowRules shows.
                link.QualityRemote = 0.5f;
                link.OutBytesPerSec = 100000f;
                // 31500 bytes wait in the queue: room under the 40960-byte cap, none under 32768.
                peer.m_socket.Send(new ZPackage(new byte[31500 - peer.m_socket.GetSendQueueSize()]));
                ZDO zdo = ZDOMan.instance.Objects.Single();
                ZDOMan.instance.SendZDOToPeers2(0.05f);
                // On this first call the window is still at the 40960 cap, so the ZDO fits and is
                // recorded as sent.
                Assert.True(ZDOMan.instance.m_peers[0].m_sent.ContainsKey(zdo.m_uid));

                // The second congested sample, a control interval later, shrinks the window.
                Thread.Sleep(1100);
                // Moving the ZDO bumps its revision, so it has to be sent again.
                zdo.SetPosition(new Vector3(1f, 0f, 0f));
                ZDOMan.instance.SendZDOToPeers2(0.05f);
                // m_sent keeps the owner revision in the high 32 bits and the data revision in the
                // low 32. A mismatch means the move was not sent, because 31500 queued bytes leave
                // no room under the shrunk window.
                Assert.NotEqual(((ulong)zdo.OwnerRevision << 32) | zdo.DataRevision, ZDOMan.instance.m_peers[0].m_sent[zdo.m_uid]);

                Assert.InRange(AdaptiveSendWindow.ForSocket(peer.m_socket, (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency), 30720, 32768);
            }
            finally
            {
                ModConfig.ExperimentalAdaptiveSendWindow.Value = false;
            }
        }

        [Fact]
        public void AdaptiveWindowRules()
        {
            ModConfig.SchedulerThroughput.Value = false;
            try
            {
                // With SchedulerThroughput off and no peer, the fixed 10240-byte window comes
                // back.
                Assert.Equal(10240, AdaptiveSendWindow.ForPeer(null, true));
            }
            finally
            {
                ModConfig.SchedulerThroughput.Value = true;
            }
            ModConfig.ExperimentalAdaptiveSendWindow.Value = true;
            try
            {
                // With the adaptive switch on and no peer to measure, the window is the 40960-byte
                // cap.
                Assert.Equal(40960, AdaptiveSendWindow.ForPeer(null, true));
            }
            finally
            {
                ModConfig.ExperimentalAdaptiveSendWindow.Value = false;
            }

            var state = new AdaptiveWindowState();
            // Builds a sample with fixed RTT, rate and local quality, varying only the time and
            // the remote quality.
            TransportObservation Sample(double at, float quality) => new TransportObservation
            {
                TimestampSeconds = at, RttMs = 30f, OutBytesPerSecond = 100000f, LocalQuality = 1f, RemoteQuality = quality,
            };
            // One congested sample is not enough: the window holds at 40960, and the reason says
            // it is waiting for confirmation.
            Assert.Equal(40960, state.Select(Sample(10, 0.5f), 10, 40960, 0.05));
            Assert.Equal("hold-quality-confirmation", state.LastDecisionReason);
            // A second congested sample one second later confirms the congestion and shrinks the
            // window into the 30720 to 32768 range.
            int shrunk = state.Select(Sample(11, 0.5f), 11, 40960, 0.05);
            Assert.Equal("shrink-remote-quality", state.LastDecisionReason);
            Assert.InRange(shrunk, 30720, 32768);
            // Recovery waits: healthy samples at 12 and 13 keep the shrunk size, and the one at 14
            // grows it by 2048 bytes.
            Assert.Equal(shrunk, state.Select(Sample(12, 1f), 12, 40960, 0.05));
            Assert.Equal(shrunk, state.Select(Sample(13, 1f), 13, 40960, 0.05));
            Assert.Equal(shrunk + 2048, state.Select(Sample(14, 1f), 14, 40960, 0.05));
            Assert.Equal("recover-healthy", state.LastDecisionReason);
        }

        [Fact]
        public void TelemetryReadsTheLinkAndFallsBackWhenItCannot()
        {
            // SteamLinks.Get gives a handle on the link behind the socket, whose ping, quality and
            // rates feed TransportTelemetry.
            ZSteamSocket socket = ZSteamSocket.CreateLoopbackPair()[0];
            SteamLink link = SteamLinks.Get(socket.m_con);
            link.Ping = 45;
            socket.Send(new ZPackage(new byte[700]));
            // At 100 s a fresh read returns the link ping as RTT, the 700 queued bytes as pending
            // bytes, and the Steam connection handle as the id.
            Assert.True(TransportTelemetry.TryGet(socket, 100.0, out TransportObservation sample, out string reason));
            Assert.Equal(("sampled", 45f, 700, socket.m_con.m_HSteamNetConnection), (reason, sample.RttMs, sample.PendingBytes, sample.ConnectionId));

            // A failed refresh keeps the sample for its lifetime, then it is stale.
            SteamLinks.Close(socket.m_con);
            // Two seconds later the refresh fails on the closed link but the cached sample is
            // still returned; at 3.5 s it is past its lifetime and TryGet fails.
            Assert.True(TransportTelemetry.TryGet(socket, 102.0, out _, out reason));
            Assert.Equal("cached-refresh-failed", reason);
            Assert.False(TransportTelemetry.TryGet(socket, 103.5, out _, out reason));
            Assert.Equal("fallback-stale-telemetry", reason);

            // A new connection on the socket starts from a fresh sample.
            socket.m_con = SteamLinks.Open(() => 0);
            SteamLinks.Get(socket.m_con).Ping = 80;
            Assert.True(TransportTelemetry.TryGet(socket, 103.6, out sample, out reason));
            Assert.Equal(80f, sample.RttMs);

            ZSteamSocket invalid = ZSteamSocket.CreateLoopbackPair()[0];
            // A remote quality of 2 is out of range, so the sample is rejected as invalid.
            SteamLinks.Get(invalid.m_con).QualityRemote = 2f;
            Assert.False(TransportTelemetry.TryGet(invalid, 200.0, out _, out reason));
            Assert.Equal("fallback-invalid-telemetry", reason);
            // After Dispose there is no connection left to read.
            invalid.Dispose();
            Assert.False(TransportTelemetry.TryGet(invalid, 201.0, out _, out reason));
            Assert.Equal("fallback-no-connection", reason);
        }

        [Fact]
        public void DiagnosticsReportEveryPeerWithAllHooks()
        {
            ModConfig.SchedulerDiagnostics.Value = true;
            try
            {
                List<ZNetPeer> peers = Server(3);
                // One send round gives each peer a send counter to report.
                ZDOMan.instance.SendZDOToPeers2(0.05f);
                // Clearing the log here means only the forced report below is counted.
                _host.Clear();
                // A timestamp 61 seconds ahead of now makes the batch report due at once.
                SchedulerDiagnostics.BeginBatch(ZDOMan.instance.m_peers, Stopwatch.GetTimestamp() + 61 * Stopwatch.Frequency);
                List<string> lines = _host.Lines();
                string batch = Assert.Single(lines, line => line.Contains("[SchedulerBatch]"));
                // The batch line reports that the queue, send and candidate hooks are all in
                // place.
                Assert.Contains("hooksQueue=True hooksSend=True hooksCandidates=True", batch);
                Assert.Equal(3, lines.Count(line => line.Contains("[Scheduler] peer=")));
                // Peer 10, the first connection, got one send carrying one ZDO in the round above.
                Assert.Contains(lines, line => line.Contains("[Scheduler] peer=10 ") && line.Contains("sends=1") && line.Contains("sentZdos=1"));
            }
            finally
            {
                ModConfig.SchedulerDiagnostics.Value = false;
            }
        }

        [Fact]
        public void SteamPolicyFollowsEnabledWithRetries()
        {
            // Local readers for Steam's global minimum send rate and send buffer size.
            int Rate() => SteamNetworkingUtils.GetGlobalInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin);
            int Buffer() => SteamNetworkingUtils.GetGlobalInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize);
            // After registration the plugin's own values are in place.
            ZSteamSocket.RegisterGlobalCallbacks();
            Assert.Equal((50000000, 100000000), (Rate(), Buffer()));
            try
            {
                // Disabling the plugin and running Update puts back the lower values.
                ModConfig.Enabled.Value = false;
                _host.Plugin.SendMessage("Update");
                Assert.Equal((153600, 524288), (Rate(), Buffer()));

                // Steam refuses: the plugin tries again a second later.
                SteamNetworkingUtils.Initialized = false;
                ModConfig.Enabled.Value = true;
                _host.Plugin.SendMessage("Update");
                SteamNetworkingUtils.Initialized = true;
                // An Update right away does not retry, so the rate stays at the lower value.
                _host.Plugin.SendMessage("Update");
                Assert.Equal(153600, Rate());
                // Once more than a second has passed, Update tries again and applies both values.
                Time.Skip(1.1);
                _host.Plugin.SendMessage("Update");
                Assert.Equal((50000000, 100000000), (Rate(), Buffer()));
            }
            finally
            {
                // Leaves Steam available and the plugin enabled, with its values applied for the
                // rest of the collection.
                SteamNetworkingUtils.Initialized = true;
                ModConfig.Enabled.Value = true;
                _host.Plugin.SendMessage("Update");
            }
        }
    }
}
