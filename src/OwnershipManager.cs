/*
 * Moves a monster's ZDO ownership to the owner of the player it targets, but only when this side
 * currently owns the monster. TryTransferCombatOwnership runs a chain of checks: enabled, owned
 * here, not player or ship, allowed by the dungeon layer filter, a different non-zero target
 * owner, the cooldown, and connection quality. It then sets the new owner through reflection. A
 * per-ZDO OwnerState records the last change, and it is dropped after two idle minutes or when the
 * peer it points at leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// Hands a monster's ZDO to the owner of the player it targets, so the fight runs where the
    /// player is. One OwnerState per monster ZDO keeps the handover from bouncing.
    /// </summary>
    internal static class OwnershipManager
    {
        /// <summary>
        /// The minimum number of seconds between two handovers of the same ZDO.
        /// </summary>
        private const double CooldownSeconds = 5.0;
        private const double StateLifetimeSeconds = 120.0;
        private const double PruneIntervalSeconds = 30.0;
        /// <summary>
        /// A peer whose measured quality exceeds this is refused. A peer with no samples yet, or no
        /// peer found, passes the check.
        /// </summary>
        private const float MaxConnectionQualityMs = 250f;
        private static readonly Dictionary<ZdoIdKey, OwnerState> States = new Dictionary<ZdoIdKey, OwnerState>();
        private static double _nextPrune;
        private static bool _failureLogged;

        internal static void TryTransferCombatOwnership(object monsterAI, object target)
        {
            try
            {
                if (ModConfig.Enabled?.Value != true || !ZdoKeyPolicy.OwnershipReady)
                    return;
                object zdo = GetZdo(monsterAI);
                object targetZdo = GetZdo(target);
                // Only the current owner hands ownership over, so other sides watching the same
                // fight do nothing.
                if (zdo == null || targetZdo == null || !ZdoReflection.IsOwner(zdo) || !ZdoReflection.TryGetIdKey(zdo, out ZdoIdKey id))
                    return;
                ZdoKeyPolicy.ClassifyOwnership(zdo, out bool playerLike, out bool shipLike);
                if (playerLike || shipLike)
                    return;
                if (!ZdoReflection.TryGetPosition(zdo, out Vector3 position) || !ZdoReflection.TryGetPosition(targetZdo, out Vector3 targetPosition) ||
                    !DungeonLayerFilter.IsOwnershipCandidateAllowed(position, targetPosition))
                    return;
                // A target owner of 0 is never handed to, and a target owner equal to the current
                // owner needs no change.
                if (!ZdoReflection.TryGetOwner(zdo, out long owner) || !ZdoReflection.TryGetOwner(targetZdo, out long newOwner) ||
                    newOwner == 0 || newOwner == owner)
                    return;

                double now = Time.realtimeSinceStartupAsDouble;
                // Pruning runs at most every 30 seconds and before the lookup, so a state touched
                // in this call is never removed during it.
                Prune(now);
                if (!States.TryGetValue(id, out OwnerState state))
                    States[id] = state = new OwnerState();
                // Touched even when a later check refuses, so the entry of a creature still in a
                // fight stays alive.
                state.LastTouchedTime = now;
                // No ping-pong: a ZDO that moved recently stays where it is.
                if (state.LastOwnerChangeTime > 0 && now - state.LastOwnerChangeTime < CooldownSeconds)
                    return;
                if (PeerQualityMeter.TryGetConnectionQualityMs(FindPeer(newOwner), out float quality) && quality > MaxConnectionQualityMs)
                    return;
                // If this call throws, the catch below handles it and the state records no change.
                ReflectionCache.ZDOSetOwnerMethod.Invoke(zdo, new object[] { newOwner });
                state.LastOwnerChangeTime = now;
                state.CombatTargetUid = newOwner;
                state.CombatTargetHintTime = now;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, so repeated failures during combat do not
                // flood the log.
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    Plugin.Log?.LogWarning("Combat ownership handover failed; ownership stays as the game's: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Forgets hints and states pointing at that uid.
        /// </summary>
        internal static void ClearPeer(long uid)
        {
            foreach (ZdoIdKey key in States.Where(pair => pair.Value.CombatTargetUid == uid).Select(pair => pair.Key).ToArray())
                States.Remove(key);
        }

        private static void Prune(double now)
        {
            if (now < _nextPrune)
                return;
            _nextPrune = now + PruneIntervalSeconds;
            foreach (ZdoIdKey key in States.Where(pair => now - pair.Value.LastTouchedTime > StateLifetimeSeconds).Select(pair => pair.Key).ToArray())
                States.Remove(key);
        }

        private static object GetZdo(object component)
        {
            // Looks up m_nview on the component's runtime type and calls its GetZDO. A missing
            // member yields null, which ends the handover.
            object view = component == null ? null : AccessTools.Field(component.GetType(), "m_nview")?.GetValue(component);
            return view == null ? null : AccessTools.Method(view.GetType(), "GetZDO")?.Invoke(view, null);
        }

        private static object FindPeer(long uid)
        {
            // A linear search over the game's peer list. It returns null when no connected peer
            // has the uid.
            IList peers = NetReflection.GetNetPeers();
            if (peers == null)
                return null;
            foreach (object peer in peers)
                if (NetReflection.TryGetPeerUid(peer, out long peerUid) && peerUid == uid)
                    return peer;
            return null;
        }
    }
}
