/*
 * xUnit tests of the dungeon layer, where objects and players at height 2000 are treated as the
 * dungeon and those at 10 as the surface. They check that the server sends a negotiated peer only
 * its own layer, with players first, and which candidates cross anyway. They also check that a
 * client creates only its own layer and keeps the old one briefly, that teleports wait for a
 * floor, that ownership follows layers, and that Dungeon Splitter turns the feature off. Each
 * scenario calls Session.World() before building its Session and restores in finally any static it
 * changes.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    [Collection("plugin")]
    public sealed class DungeonTests
    {
        private readonly PluginHost _host;

        public DungeonTests(PluginHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Puts the client at y 2000, in the dungeon layer, optionally at another z, and pumps so
        /// the handshake completes before the test places objects.
        /// </summary>
        private static Session DungeonPlayer(float z = 0f)
        {
            Session.World();
            var session = new Session(clientPosition: new Vector3(0f, 2000f, z));
            session.Pump();
            return session;
        }

        [Fact]
        public void ServerSendsAPlayerInTheDungeonItsLayerAndThePlayersFirst()
        {
            Session session = DungeonPlayer();
            Assert.True(FeatureNegotiation.IsDungeonLayerNegotiatedForPeer(session.ServerPeer));
            // OnServer places an object at x, y, z under a prefab name, Rock unless one is given;
            // this rock at y 10 is on the surface and must not arrive.
            session.OnServer(1f, 2000f, 1f);
            session.OnServer(0f, 10f, 0f, "Player");
            session.OnServer(1f, 10f, 1f);
            session.OnServer(2f, 2000f, 2f, "Crypt");
            session.Pump();
            // The surface Player arrives anyway and ahead of the dungeon objects, which keep the
            // order they were created in.
            Assert.Equal(new[] { Session.Name("Player", 10f), Session.Name("Rock", 2000f), Session.Name("Crypt", 2000f) }, session.Received());
        }

        [Fact]
        public void ServerCandidateRules()
        {
            // Distant candidates never cross, even always-send ones; a custom name crosses at once.
            Session session = DungeonPlayer();
            // Both objects sit 128 away: the surface Player is held back, while the dungeon rock,
            // on the client's own layer, arrives; the nearby surface Torch waits for the config.
            session.OnServer(128f, 10f, 0f, "Player");
            session.OnServer(128f, 2000f, 0f);
            session.OnServer(1f, 10f, 1f, "Torch");
            session.Pump();
            Assert.Equal(new[] { Session.Name("Rock", 2000f) }, session.Received());
            // The config is shared by the process, hence the reset in finally; the next pump sends
            // the surface torch without any restart.
            ModConfig.DungeonLayerAlwaysSendPrefabs.Value = "Chest, Torch";
            try
            {
                session.Pump();
                Assert.Contains(Session.Name("Torch", 10f), session.Received());
            }
            finally
            {
                ModConfig.DungeonLayerAlwaysSendPrefabs.Value = "";
            }

            // A peer that did not negotiate gets every layer.
            Session.World();
            var vanilla = new Session(clientHandshake: false, clientPosition: new Vector3(0f, 2000f, 0f));
            vanilla.OnServer(1f, 10f, 1f);
            vanilla.Pump();
            Assert.Equal(new[] { Session.Name("Rock", 10f) }, vanilla.Received());

            // Next to a DeepNorth zone both layers are kept.
            Session north = DungeonPlayer(6950f);
            north.OnServer(1f, 10f, 6950f);
            north.Pump();
            Assert.Equal(new[] { Session.Name("Rock", 10f) }, north.Received());
        }

        [Fact]
        public void FlagsAreSentAgainWhenThePrefabPoliciesChange()
        {
            Session session = DungeonPlayer();
            // With the scene gone and ZoneSystem restarted, the client side reports the layer as
            // not negotiated; rebuilding the world and pumping must send the flags again.
            ZNetScene.s_instance = null;
            ZoneSystem.instance.Start();
            session.Pump();
            Assert.False(FeatureNegotiation.IsDungeonLayerNegotiatedForPeer(session.ClientPeer));
            Session.World();
            session.Pump();
            Assert.True(FeatureNegotiation.IsDungeonLayerNegotiatedForPeer(session.ClientPeer));
        }

        [Fact]
        public void ClientCreatesOnlyItsLayerAndKeepsTheOldOneBriefly()
        {
            ZNetScene scene = Session.World();
            var session = new Session(clientPosition: new Vector3(0f, 10f, 0f));
            session.Pump();
            // Player.m_localPlayer is static, so it is reset in finally for the tests that follow.
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            try
            {
                ZDO rock = session.OnClient(1f, 10f, 1f);
                ZDO crypt = session.OnClient(1f, 2000f, 1f);
                ZDO portal = session.OnClient(2f, 2000f, 2f, "Portal");
                scene.CreateDestroyObjects();
                // With the client at y 10, the surface rock and the dungeon Portal are created but
                // the dungeon crypt is not; the keys are sorted by uid ID so they line up with
                // creation order.
                Assert.Equal(new[] { rock, portal }, scene.m_instances.Keys.OrderBy(zdo => zdo.m_uid.ID));

                // After going down, the surface stays 2.5 s.
                session.Client.SetReferencePosition(new Vector3(0f, 2000f, 0f));
                scene.CreateDestroyObjects();
                Assert.Contains(rock, scene.m_instances.Keys);
                Assert.Contains(crypt, scene.m_instances.Keys);
                // Time.Skip moves the stub clock 0.1 s past the grace period without any real
                // waiting.
                Time.Skip(2.6);
                scene.CreateDestroyObjects();
                Assert.DoesNotContain(rock, scene.m_instances.Keys);
            }
            finally
            {
                Player.m_localPlayer = null;
            }
        }

        [Fact]
        public void TeleportAcrossLayersWaitsForAFloor()
        {
            ZNetScene scene = Session.World();
            var session = new Session(clientPosition: new Vector3(0f, 10f, 0f));
            session.Pump();
            Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            try
            {
                var target = new Vector3(0f, 2000f, 0f);
                session.OnClient(5f, 10f, 5f);
                // Readiness ignores the other layer's objects.
                Assert.True(scene.IsAreaReady(target));

                // Once a teleport from the surface to the dungeon is under way, the target is not
                // ready until a floor exists there.
                player.m_teleporting = true;
                player.m_teleportFromPos = new Vector3(0f, 10f, 0f);
                player.m_teleportTargetPos = target;
                Assert.False(scene.IsAreaReady(target));
                // An object at y 1999, just below the target, becomes the floor once the client
                // moves there and creates it.
                session.OnClient(0f, 1999f, 0f);
                session.Client.SetReferencePosition(target);
                scene.CreateDestroyObjects();
                Assert.True(scene.IsAreaReady(target));

                // Without a floor the wait gives up after 8 s, and a new target waits again.
                var other = new Vector3(40f, 2000f, 0f);
                player.m_teleportTargetPos = other;
                Assert.False(scene.IsAreaReady(other));
                // This lands just past the 8 s limit.
                Time.Skip(8.1);
                Assert.True(scene.IsAreaReady(other));
                // A new target at x 45 starts the wait over again.
                player.m_teleportTargetPos = other = new Vector3(45f, 2000f, 0f);
                Assert.False(scene.IsAreaReady(other));
            }
            finally
            {
                Player.m_localPlayer = null;
            }
        }

        [Fact]
        public void OwnershipStaysOnTheUidsLayer()
        {
            Session.World();
            var session = new Session(clientPosition: new Vector3(0f, 10f, 0f));
            session.Pump();
            ZDO surface = session.OnServer(1f, 10f, 1f);
            ZDO dungeon = session.OnServer(1f, 2000f, 1f);
            ZDO unknown = session.OnServer(2f, 2000f, 2f, null);
            ZDO proxy = session.OnServer(3f, 2000f, 3f, "LocationProxy");
            ZDO held = session.OnServer(4f, 2000f, 4f);
            foreach (ZDO zdo in new[] { surface, dungeon, unknown, proxy })
                zdo.SetOwner(0L);
            held.SetOwner(2L);
            ZDOMan.instance.ReleaseNearbyZDOS(new Vector3(0f, 10f, 0f), 2L);
            // Peer 2 releases near y 10: it takes the unowned surface object and the ones with no
            // prefab name or named LocationProxy whatever their layer, leaves the unowned dungeon
            // object alone, and gives up the dungeon object it held.
            Assert.Equal(new[] { 2L, 0L, 2L, 2L, 0L }, new[] { surface, dungeon, unknown, proxy, held }.Select(zdo => zdo.GetOwner()));
        }

        [Fact]
        public void DungeonSplitterTurnsFilteringOff()
        {
            // Stops the running plugin first; the PluginInfos entry under dungeon_splitter then
            // makes the restarted plugin log that it is disabled.
            _host.Plugin.SendMessage("OnDestroy");
            Chainloader.PluginInfos["dungeon_splitter"] = new PluginInfo();
            try
            {
                _host.Start();
                Assert.Contains(_host.StartLines, line => line.Contains("disabled because Dungeon Splitter is installed"));
                Session session = DungeonPlayer();
                session.OnServer(1f, 10f, 1f);
                session.Pump();
                // With filtering off, a surface rock reaches a player in the dungeon.
                Assert.Equal(new[] { Session.Name("Rock", 10f) }, session.Received());
            }
            finally
            {
                // Undoes everything so that later tests in the collection see the plugin running
                // as before.
                _host.Plugin.SendMessage("OnDestroy");
                Chainloader.PluginInfos.Remove("dungeon_splitter");
                _host.Start();
                ZSteamSocket.RegisterGlobalCallbacks();
            }
        }
    }
}
