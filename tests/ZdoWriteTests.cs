/*
 * Checks how the plugin trims ZDO writes on the owning side. Small Vector3 and Quaternion changes
 * to known non-critical keys are dropped, small moves of owned creatures are held back per channel
 * by CreatureSyncState, and a monster's ownership may pass to the player it targets. OwnedZdo
 * makes a server ZNet with uid 1 and a ZDO it owns. Creature wires a character, rigidbody and
 * ZSyncTransform onto such a ZDO, and Fight adds a monster ZDO owned here and a player ZDO owned
 * by uid 2. Each case reads the ZDO back to see which writes landed.
 */
using UnityEngine;
using Xunit;

namespace SkadiNet.Tests
{
    [Collection("plugin")]
    public sealed class ZdoWriteTests
    {
        public ZdoWriteTests(PluginHost host)
        {
        }

        private static ZDO OwnedZdo(float y = 10f)
        {
            new ZNet(true, 1L).Awake();
            return Session.Create(new Vector3(0f, y, 0f));
        }

        [Fact]
        public void SmallVectorWritesAreSkippedUnlessTheKeyIsCritical()
        {
            ZDO zdo = OwnedZdo();
            zdo.Set(ZDOVars.s_scaleHash, new Vector3(1f, 1f, 1f));
            // A change of 0.01 in scale is dropped, so the stored value stays at 1.
            zdo.Set(ZDOVars.s_scaleHash, new Vector3(1.01f, 1f, 1f));
            Assert.Equal(new Vector3(1f, 1f, 1f), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero));
            zdo.Set(ZDOVars.s_velHash, new Vector3(1f, 1f, 1f));
            // The same change to velocity is kept, because that key is critical.
            zdo.Set(ZDOVars.s_velHash, new Vector3(1.01f, 1f, 1f));
            Assert.Equal(new Vector3(1.01f, 1f, 1f), zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero));
        }

        [Fact]
        public void PayloadReducerRules()
        {
            ZDO zdo = OwnedZdo();
            // An unknown key is never culled.
            zdo.Set(12345, new Vector3(1f, 1f, 1f));
            zdo.Set(12345, new Vector3(1.01f, 1f, 1f));
            Assert.Equal(new Vector3(1.01f, 1f, 1f), zdo.GetVec3(12345, Vector3.zero));

            // Once the allowance passed, one small write goes through.
            zdo.Set(ZDOVars.s_scaleHash, new Vector3(1f, 1f, 1f));
            Time.Skip(1.1);
            zdo.Set(ZDOVars.s_scaleHash, new Vector3(1.01f, 1f, 1f));
            // The next small write comes right after, while the allowance is spent, and is
            // dropped.
            zdo.Set(ZDOVars.s_scaleHash, new Vector3(1.02f, 1f, 1f));
            Assert.Equal(new Vector3(1.01f, 1f, 1f), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero));

            // q and -q are the same rotation.
            var q = new Quaternion(0f, 0.6f, 0f, 0.8f);
            zdo.Set(ZDOVars.s_rotation, q);
            // Negating all four parts gives the same rotation, so the write is dropped and q is
            // kept.
            zdo.Set(ZDOVars.s_rotation, new Quaternion(0f, -0.6f, 0f, -0.8f));
            Assert.Equal(q, zdo.GetQuaternion(ZDOVars.s_rotation, Quaternion.identity));
            // A genuinely different rotation is stored.
            zdo.Set(ZDOVars.s_rotation, new Quaternion(0f, 0.8f, 0f, 0.6f));
            Assert.Equal(new Quaternion(0f, 0.8f, 0f, 0.6f), zdo.GetQuaternion(ZDOVars.s_rotation, Quaternion.identity));
        }

        // A moving creature whose ZDO this side owns.
        private static (ZSyncTransform sync, Character character, ZDO zdo) Creature()
        {
            // Height 0 puts the ZDO at the origin, which SmallCreatureMovesAreHeldBack compares
            // against.
            ZDO zdo = OwnedZdo(0f);
            var body = new GameObject("Wolf");
            var character = body.AddComponent<Character>();
            character.m_nview = body.AddComponent<ZNetView>();
            character.m_nview.m_zdo = zdo;
            character.m_body = body.AddComponent<Rigidbody>();
            // Starts the body at 1 m/s along x, which the first SyncVelocity writes as the
            // baseline.
            character.m_body.linearVelocity = new Vector3(1f, 0f, 0f);
            var sync = body.AddComponent<ZSyncTransform>();
            sync.m_nview = character.m_nview;
            sync.m_character = character;
            // A first OwnerSync writes the starting transform, so later calls are compared against
            // it.
            sync.OwnerSync();
            return (sync, character, zdo);
        }

        [Fact]
        public void SmallCreatureMovesAreHeldBack()
        {
            (ZSyncTransform sync, Character character, ZDO zdo) = Creature();
            sync.transform.position = new Vector3(0.01f, 0f, 0f);
            sync.OwnerSync();
            // A move of 0.01 is held and the ZDO stays at the origin, while a move of 0.05 is
            // written.
            Assert.Equal(Vector3.zero, zdo.GetPosition());
            sync.transform.position = new Vector3(0.05f, 0f, 0f);
            sync.OwnerSync();
            Assert.Equal(new Vector3(0.05f, 0f, 0f), zdo.GetPosition());

            // Body velocity and ground tilt are held the same way.
            character.SyncVelocity();
            character.m_body.linearVelocity = new Vector3(1.01f, 0f, 0f);
            character.SyncVelocity();
            // SyncVelocity first writes 1 m/s, then holds the change of 0.01.
            Assert.Equal(new Vector3(1f, 0f, 0f), zdo.GetVec3(ZDOVars.s_bodyVelocity, Vector3.zero));
            character.transform.rotation = new Quaternion(0f, 0.001f, 0f, 0.9999995f);
            character.UpdateGroundTilt(0.02f);
            // A rotation of about 0.11 degrees is held, so the tilt key is still unset and reads
            // as identity.
            Assert.Equal(Quaternion.identity, zdo.GetQuaternion(ZDOVars.s_tiltrot, Quaternion.identity));
        }

        [Fact]
        public void CreatureHoldRules()
        {
            // Parent-synced transforms, players and attached characters are never held.
            (ZSyncTransform sync, Character _, ZDO zdo) = Creature();
            // With parent sync on, the same 0.01 move that a plain creature holds is written.
            sync.m_characterParentSync = true;
            sync.transform.position = new Vector3(0.01f, 0f, 0f);
            sync.OwnerSync();
            Assert.Equal(new Vector3(0.01f, 0f, 0f), zdo.GetPosition());
            (sync, Character character, zdo) = Creature();
            // An attached character writes the 0.01 move as well.
            character.m_attached = true;
            sync.transform.position = new Vector3(0.01f, 0f, 0f);
            sync.OwnerSync();
            Assert.Equal(new Vector3(0.01f, 0f, 0f), zdo.GetPosition());

            var state = new CreatureSyncState();
            var id = new ZdoIdKey(1L, 7U);
            // Identify ties the state to a ZDO id, owner uid 1 and a third value starting at 0;
            // changing that value clears pending channels, as the end of this case shows.
            state.Identify(id, 1L, 0);
            // With the first flag set, Position is held at 10.0 and 10.1 s but released at 10.3 s,
            // and nothing is left pending.
            Assert.True(state.Suppress(CreatureSyncChannel.Position, true, false, true, 10.0));
            Assert.True(state.Suppress(CreatureSyncChannel.Position, true, false, true, 10.1));
            Assert.False(state.Suppress(CreatureSyncChannel.Position, true, false, true, 10.3));
            Assert.False(state.HasPending(CreatureSyncChannel.Position));
            // Held longer while idle; released at once when it stops.
            Assert.True(state.Suppress(CreatureSyncChannel.Tilt, false, false, true, 20.0));
            Assert.True(state.Suppress(CreatureSyncChannel.Tilt, false, false, true, 20.3));
            Assert.False(state.Suppress(CreatureSyncChannel.Tilt, false, true, true, 20.31));
            // An owner change starts the state fresh.
            state.Suppress(CreatureSyncChannel.BodyVelocity, true, false, true, 30.0);
            // Changing the third Identify value from 0 to 1 drops the pending BodyVelocity hold.
            state.Identify(id, 1L, 1);
            Assert.False(state.HasPending(CreatureSyncChannel.BodyVelocity));
        }

        // A monster owned here, at the given height, and a player owned by uid 2.
        private static (MonsterAI monster, Character player, ZDO zdo) Fight(Session session, float monsterY = 10f)
        {
            // Makes the session's server the active ZNet before the ZDOs are created.
            session.Server.Awake();
            ZDO zdo = Session.Create(new Vector3(0f, monsterY, 0f), "Wolf");
            var monster = new GameObject("Wolf").AddComponent<MonsterAI>();
            monster.m_nview = monster.gameObject.AddComponent<ZNetView>();
            monster.m_nview.m_zdo = zdo;
            var player = new GameObject("Player").AddComponent<Player>();
            player.m_nview = player.gameObject.AddComponent<ZNetView>();
            player.m_nview.m_zdo = Session.Create(new Vector3(2f, 10f, 0f), "Player");
            // Uid 2 is the owner a handover would move the monster to.
            player.m_nview.m_zdo.SetOwner(2L);
            return (monster, player, zdo);
        }

        [Fact]
        public void MonsterOwnershipFollowsItsTargetOnceWithinTheCooldown()
        {
            Session.World();
            // The client stands at the player's position, close to the monster at height 10.
            var session = new Session(clientPosition: new Vector3(2f, 10f, 0f));
            (MonsterAI monster, Character player, ZDO zdo) = Fight(session);
            session.Pump();
            session.Server.Awake();
            monster.SetTarget(player);
            session.Pump();
            // After a pump the monster ZDO belongs to the player's owner, uid 2.
            Assert.Equal(2L, zdo.GetOwner());
            // The new owner's own copy learns of the handover.
            session.Client.Awake();
            Assert.Equal(2L, ZDOMan.instance.GetZDO(zdo.m_uid).GetOwner());
            session.Server.Awake();
            // Taking the monster back and targeting again within the cooldown leaves it here, so
            // only one handover happens per cooldown.
            zdo.SetOwner(1L);
            monster.SetTarget(player);
            Assert.Equal(1L, zdo.GetOwner());

            // The peer's disconnect forgets the handover, so the cooldown no longer holds it.
            session.ServerPeer.Dispose();
            monster.SetTarget(player);
            Assert.Equal(2L, zdo.GetOwner());
        }

        [Fact]
        public void OwnershipHandoverRules()
        {
            Session.World();
            var session = new Session(clientPosition: new Vector3(2f, 10f, 0f));
            (MonsterAI monster, Character player, ZDO zdo) = Fight(session);
            // A monster ZDO that carries a player name is not handed over.
            zdo.Set(ZDOVars.s_playerName, "Ragnar");
            monster.SetTarget(player);
            Assert.Equal(1L, zdo.GetOwner());
            (monster, player, zdo) = Fight(session);
            // A ZDO with the forward key set also stays with uid 1.
            zdo.Set(ZDOVars.s_forward, 1f);
            monster.SetTarget(player);
            Assert.Equal(1L, zdo.GetOwner());
            (monster, player, zdo) = Fight(session, 2000f);
            monster.SetTarget(player);
            Assert.Equal(1L, zdo.GetOwner());

            // A link measured worse than the limit keeps the monster here.
            session.ServerPeer.m_rpc.m_ping = 0.5f;
            // The meter reads the ping from the server's RPC for the client peer.
            PeerQualityMeter.UpdateFromRpc(session.ServerPeer.m_rpc);
            (monster, player, zdo) = Fight(session);
            monster.SetTarget(player);
            Assert.Equal(1L, zdo.GetOwner());
        }
    }
}
