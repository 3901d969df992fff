/*
 * Checks the client stutter guard, which holds back forced garbage collections while a window is
 * open. Windows are opened by combat, heavy ZDO traffic, loading or ship movement. Collects calls
 * GC.Collect and reports whether a generation 0 collection actually happened, so false means the
 * patched call was held. The server never holds a collection.
 */
using System;
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    [Collection("plugin")]
    public sealed class StutterGuardTests
    {
        /// <summary>
        /// The host parameter binds the class to the shared plugin fixture, so the plugin is
        /// running.
        /// </summary>
        public StutterGuardTests(PluginHost host)
        {
            // Every window closed, on a client.
            Time.Skip(60.0);
            new ZNet(false, 2L).Awake();
        }

        private static bool Collects()
        {
            // Every collection counts toward generation 0, so an unchanged count shows GC.Collect
            // returned without collecting.
            int before = GC.CollectionCount(0);
            GC.Collect();
            return GC.CollectionCount(0) > before;
        }

        [Fact]
        public void ForcedCollectionsWaitWhileAWindowIsOpen()
        {
            ClientStutterGuard.MarkCombatWindow();
            Assert.False(Collects());
            // Sixty seconds later the window has closed and collections run again.
            Time.Skip(60.0);
            Assert.True(Collects());

            // The server never holds one back.
            new ZNet(true, 1L).Awake();
            ClientStutterGuard.MarkCombatWindow();
            Assert.True(Collects());
        }

        [Fact]
        public void EachHookOpensItsWindow()
        {
            var session = new Session();
            // Setting up the session already opens a window, so this first collection is held.
            Assert.False(Collects());
            Time.Skip(60.0);

            // A 40000-byte ZDOData package followed by the client's Update opens a window.
            session.ServerPeer.m_rpc.Invoke("ZDOData", new ZPackage(new byte[40000]));
            session.Client.Awake();
            session.Client.Update(0.05f);
            Assert.False(Collects());
            Time.Skip(60.0);

            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            // A teleporting local player puts the scene in its loading screen, which opens a
            // window.
            Player.m_localPlayer.m_teleporting = true;
            try
            {
                Assert.True(new GameObject("_NetScene").AddComponent<ZNetScene>().InLoadingScreen());
                Assert.False(Collects());
            }
            finally
            {
                // Clears the static player so later cases do not see it.
                Player.m_localPlayer = null;
            }
            Time.Skip(60.0);

            var ship = new GameObject("Karve").AddComponent<Ship>();
            ship.m_body = ship.gameObject.AddComponent<Rigidbody>();
            // A ship moving at 3 m/s opens a window on its fixed update.
            ship.m_body.linearVelocity = new Vector3(3f, 0f, 0f);
            ship.CustomFixedUpdate(0.02f);
            Assert.False(Collects());
            Time.Skip(60.0);

            // Choosing a target, even null, opens the combat window.
            new GameObject("Wolf").AddComponent<MonsterAI>().SetTarget(null);
            Assert.False(Collects());
        }

        [Fact]
        public void QuietTrafficOpensNothingAndBadArgumentsStillThrow()
        {
            var session = new Session();
            Time.Skip(60.0);
            // A 1000-byte package opens no window, unlike the 40000-byte one, and a ship at about
            // 1.41 m/s opens none either.
            session.ServerPeer.m_rpc.Invoke("ZDOData", new ZPackage(new byte[1000]));
            session.Client.Awake();
            session.Client.Update(0.05f);
            var ship = new GameObject("Karve").AddComponent<Ship>();
            ship.m_body = ship.gameObject.AddComponent<Rigidbody>();
            ship.m_body.linearVelocity = new Vector3(1f, 0f, 1f);
            ship.CustomFixedUpdate(0.02f);
            Assert.True(Collects());

            // Even with a window open, an invalid generation or mode still throws.
            ClientStutterGuard.MarkCombatWindow();
            Assert.Throws<ArgumentOutOfRangeException>(() => GC.Collect(-1, GCCollectionMode.Forced, true, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => GC.Collect(0, (GCCollectionMode)42, true, false));
        }
    }
}
