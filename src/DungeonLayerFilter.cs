/*
 * Filters the per-peer object candidate lists built during network sync so that a player mostly
 * gets objects from its own height layer, where positions at or above y 1500 count as the dungeon
 * layer and all others as the surface layer. A Harmony transpiler on ZDOMan's CreateSyncList
 * injects FilterServerCandidates right after sector objects are gathered and PrioritizeAlwaysSend
 * right after the send list is sorted. Patch-readiness flags, prefab policies read from the scene,
 * config, feature negotiation and plugin presence all feed one _active flag that gates every
 * filter. On the client, a short grace period keeps the previous layer visible after a layer
 * change, and a floor guard can hold area readiness for up to 8 seconds during a cross-layer
 * teleport. Ownership checks rely on RefreshOwnershipReferencePosition running before
 * IsSameOwnershipLayer on the same thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet
{
    internal static class DungeonLayerFilter
    {
        /// <summary>
        /// Computed once with StableHash. It is a base always-load entry and also exempts an object
        /// from the cross-layer ownership check in IsLocationProxyOrUnknown.
        /// </summary>
        private static readonly int LocationProxyHash = StableHash("LocationProxy");

        /// <summary>
        /// If a plugin with this GUID is loaded, RefreshActive and CanNegotiate stay false, so no
        /// filtering or negotiation happens.
        /// </summary>
        private const string DungeonSplitterGuid = "dungeon_splitter";
        /// <summary>
        /// Holds per-batch snow-area data. It is cleared whenever prefab policies are rebuilt,
        /// layer settings change or the filter shuts down, so stale areas are never reused.
        /// </summary>
        private static readonly DungeonSnowAreas SnowAreas = new DungeonSnowAreas();
        /// <summary>
        /// Prefab hashes kept across layers in lists that allow always-load: the server near list,
        /// the client near list and area-ready lists. The set is replaced as a whole, never changed
        /// in place, so a filter pass sees either the old set or the new one.
        /// </summary>
        private static HashSet<int> _alwaysLoad = new HashSet<int>();
        /// <summary>
        /// Prefab hashes kept across layers only in the server near list and moved to the front by
        /// PrioritizeAlwaysSend. Like _alwaysLoad, it is swapped in as a new set.
        /// </summary>
        private static HashSet<int> _alwaysSend = new HashSet<int>();
        /// <summary>
        /// Hashes from the comma-separated config list, rebuilt whenever that setting changes. They
        /// are checked alongside _alwaysSend.
        /// </summary>
        private static HashSet<int> _customAlwaysSend = new HashSet<int>();
        /// <summary>
        /// These reflected members are looked up in Initialize and used by the teleport floor
        /// guard. TeleportFloorGuardTargetsReady checks their static-ness and types so the casts in
        /// TryGetActiveCrossLayerTeleport and TryFindFloor hold.
        /// </summary>
        private static MethodInfo _playerIsTeleportingMethod;
        private static FieldInfo _playerTeleportFromPositionField;
        private static FieldInfo _playerTeleportTargetPositionField;
        private static FieldInfo _playerDistantTeleportField;
        private static MethodInfo _zoneSystemInstanceGetter;
        private static MethodInfo _zoneSystemFindFloorMethod;
        /// <summary>
        /// Each patch sets its own flag through a Mark method. PatchTargetsReady needs all five to
        /// be true.
        /// </summary>
        private static bool _serverPatchReady;
        private static bool _clientPatchReady;
        private static bool _areaReadyPatchReady;
        private static bool _ownershipPatchReady;
        private static bool _prefabPatchReady;
        /// <summary>
        /// True only after RefreshPrefabPolicies has read the scene's prefab dictionary without
        /// error.
        /// </summary>
        private static bool _prefabPoliciesReady;
        private static bool _dungeonSplitterInstalled;
        private static bool _active;
        /// <summary>
        /// Client layer history for UpdateClientLayer. _hasClientLayer is false until the first
        /// reference position is seen, so the first call sets a baseline without any grace period.
        /// </summary>
        private static bool _hasClientLayer;
        private static bool _clientDungeon;
        private static bool _previousDungeon;
        private static double _previousLayerUntil;
        /// <summary>
        /// Longest time area readiness is held back while no floor is found at a cross-layer
        /// teleport target.
        /// </summary>
        private const double TeleportFloorWaitSeconds = 8;
        /// <summary>
        /// Tracks one pending teleport (player object and target) together with its deadline. A
        /// deadline of zero means the wait has not started yet.
        /// </summary>
        private static bool _floorWaitTracking;
        private static object _floorWaitPlayer;
        private static Vector3 _floorWaitTarget;
        private static double _floorWaitUntil;
        /// <summary>
        /// Set by RefreshOwnershipReferencePosition and read by IsSameOwnershipLayer on the same
        /// thread. Being per-thread keeps one thread's ownership pass from affecting another's.
        /// </summary>
        [ThreadStatic] private static bool _ownershipCheckActive;
        /// <summary>
        /// Per-thread scratch lists reused by PrioritizeAlwaysSend to avoid allocating on every
        /// call. They are cleared before and after use.
        /// </summary>
        [ThreadStatic] private static List<object> _priorityObjects;
        [ThreadStatic] private static List<object> _remainingObjects;

        /// <summary>
        /// Clears every readiness flag first, so only patches applied after this call can mark
        /// themselves ready. It then resolves the reflected teleport and floor members, detects the
        /// conflicting plugin, builds the base policy sets and subscribes to config changes.
        /// Shutdown removes those subscriptions.
        /// </summary>
        internal static void Initialize()
        {
            _serverPatchReady = false;
            _clientPatchReady = false;
            _areaReadyPatchReady = false;
            _ownershipPatchReady = false;
            _prefabPatchReady = false;
            _prefabPoliciesReady = false;
            _active = false;
            ResetClientLayerState();
            _playerIsTeleportingMethod = AccessTools.Method(
                ReflectionCache.PlayerType,
                "IsTeleporting",
                Type.EmptyTypes
            );
            _playerTeleportFromPositionField = AccessTools.Field(ReflectionCache.PlayerType, "m_teleportFromPos");
            _playerTeleportTargetPositionField = AccessTools.Field(ReflectionCache.PlayerType, "m_teleportTargetPos");
            _playerDistantTeleportField = AccessTools.Field(ReflectionCache.PlayerType, "m_distantTeleport");
            _zoneSystemInstanceGetter = AccessTools.PropertyGetter(ReflectionCache.ZoneSystemType, "instance");
            _zoneSystemFindFloorMethod = AccessTools.Method(
                ReflectionCache.ZoneSystemType,
                "FindFloor",
                new Type[] { typeof(Vector3), typeof(float).MakeByRefType() }
            );
            // This check runs once at initialization. A plugin loaded later is not noticed.
            _dungeonSplitterInstalled = Chainloader.PluginInfos.ContainsKey(DungeonSplitterGuid);
            _alwaysLoad = CreateBaseAlwaysLoad();
            _alwaysSend = CreateBaseAlwaysSend();
            RebuildCustomAlwaysSend();
            ModConfig.DungeonLayerFiltering.SettingChanged += OnLayerSettingChanged;
            ModConfig.Enabled.SettingChanged += OnLayerSettingChanged;
            ModConfig.DungeonLayerAlwaysSendPrefabs.SettingChanged += OnCustomPrefabsChanged;
        }

        /// <summary>
        /// Unsubscribes the same three handlers that Initialize added. The null checks allow
        /// shutdown even when the config entries were never created.
        /// </summary>
        internal static void Shutdown()
        {
            SnowAreas.Clear();
            _active = false;
            if (ModConfig.DungeonLayerFiltering != null)
            {
                ModConfig.DungeonLayerFiltering.SettingChanged -= OnLayerSettingChanged;
            }

            if (ModConfig.Enabled != null)
            {
                ModConfig.Enabled.SettingChanged -= OnLayerSettingChanged;
            }

            if (ModConfig.DungeonLayerAlwaysSendPrefabs != null)
            {
                ModConfig.DungeonLayerAlwaysSendPrefabs.SettingChanged -= OnCustomPrefabsChanged;
            }

            ResetClientLayerState();
        }

        /// <summary>
        /// Logs only when the feature is enabled in config. The reasons are checked in order:
        /// plugin conflict first, then patch targets, so only the first reason that applies is
        /// reported.
        /// </summary>
        internal static void LogStartupStatus()
        {
            if (!EffectiveConfig.DungeonLayerFilteringEnabled)
            {
                return;
            }

            if (_dungeonSplitterInstalled)
            {
                Plugin.Log.LogWarning(
                    "Dungeon layer filtering disabled because Dungeon Splitter is installed. Use only one layer filter."
                );
                return;
            }

            if (!PatchTargetsReady)
            {
                Plugin.Log.LogWarning(
                    "Dungeon layer filtering disabled because required Valheim methods, fields, or IL anchors "
                        + "did not match the dungeon-layer patch contract."
                );
                return;
            }

            Plugin.Log.LogInfo(
                "Dungeon layer filtering is enabled; prefab policies will activate when the world scene is ready."
            );
        }

        /// <summary>
        /// Accepts only a non-static MethodInfo whose declaring type and return type match exactly.
        /// GetMethodBody returns null for abstract or extern methods, and any reflection exception
        /// also counts as not patchable.
        /// </summary>
        internal static bool HasPatchableBody(
            MethodBase target,
            Type expectedDeclaringType,
            Type expectedReturnType
        )
        {
            MethodInfo method = target as MethodInfo;
            if (
                method == null
                || expectedDeclaringType == null
                || expectedReturnType == null
                || method.DeclaringType != expectedDeclaringType
                || method.IsStatic
                || method.ReturnType != expectedReturnType
            )
            {
                return false;
            }

            try
            {
                return target.GetMethodBody() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each Mark method records one patch's result and recomputes _active right away, so the
        /// filter switches off as soon as any patch reports false.
        /// </summary>
        internal static void MarkServerPatch(bool ready)
        {
            _serverPatchReady = ready;
            RefreshActive();
        }

        internal static void MarkClientPatch(bool ready)
        {
            _clientPatchReady = ready;
            RefreshActive();
        }

        internal static void MarkAreaReadyPatch(bool ready)
        {
            _areaReadyPatchReady = ready;
            RefreshActive();
        }

        internal static void MarkOwnershipPatch(bool ready)
        {
            _ownershipPatchReady = ready;
            RefreshActive();
        }

        internal static void MarkPrefabPatch(bool ready)
        {
            _prefabPatchReady = ready;
            RefreshActive();
        }

        private static bool PatchTargetsReady
        {
            get
            {
                return _serverPatchReady
                    && _clientPatchReady
                    && _areaReadyPatchReady
                    && _ownershipPatchReady
                    && _prefabPatchReady;
            }
        }

        private static bool Active
        {
            get { return _active; }
        }

        /// <summary>
        /// Uses the same conditions as RefreshActive except the config-enabled check, so the local
        /// capability can be advertised separately from whether filtering is switched on.
        /// </summary>
        internal static bool CanNegotiate
        {
            get
            {
                return FeatureNegotiation.Ready
                    && !_dungeonSplitterInstalled
                    && PatchTargetsReady
                    && _prefabPoliciesReady;
            }
        }

        /// <summary>
        /// Client-side filtering also needs either a peer that negotiated the dungeon-layer feature
        /// or this process acting as server.
        /// </summary>
        private static bool ClientSessionActive
        {
            get
            {
                return Active
                    && (
                        FeatureNegotiation.HasNegotiatedDungeonLayerPeer()
                        || NetReflection.IsServer()
                    );
            }
        }

        /// <summary>
        /// Rebuilds both policy sets from the base sets plus scene prefabs. A prefab containing a
        /// teleport component, searched in children and including inactive ones, joins always-load,
        /// and a prefab with a dungeon generator joins always-send. The new sets are published only
        /// if the whole scan succeeds. Both failure paths set policies not ready, update _active
        /// and refresh the local capabilities.
        /// </summary>
        internal static void RefreshPrefabPolicies()
        {
            SnowAreas.Clear();
            HashSet<int> alwaysLoad = CreateBaseAlwaysLoad();
            HashSet<int> alwaysSend = CreateBaseAlwaysSend();
            try
            {
                object scene = ReflectionCache.ZNetSceneInstanceField?.GetValue(null);
                IDictionary prefabs =
                    scene == null
                        ? null
                        : ReflectionCache.ZNetSceneNamedPrefabsField?.GetValue(scene) as IDictionary;
                if (prefabs == null)
                {
                    _prefabPoliciesReady = false;
                    RefreshActive();
                    FeatureNegotiation.RefreshLocalCapabilities();
                    Plugin.Log?.LogWarning(
                        "Dungeon layer filtering is waiting for ZNetScene prefab data."
                    );
                    return;
                }

                foreach (DictionaryEntry entry in prefabs)
                {
                    GameObject prefab = entry.Value as GameObject;
                    if (prefab == null)
                    {
                        continue;
                    }

                    // The dictionary's int key is used when present. Otherwise the prefab name is
                    // hashed with StableHash.
                    int hash =
                        entry.Key is int ? (int)entry.Key : StableHash(prefab.name);
                    // A component lookup that throws skips only that prefab's policy checks and
                    // leaves the rest of the scan running.
                    try
                    {
                        if (
                            ReflectionCache.TeleportType != null
                            && prefab.GetComponentInChildren(ReflectionCache.TeleportType, true) != null
                        )
                        {
                            alwaysLoad.Add(hash);
                        }

                        if (
                            ReflectionCache.DungeonGeneratorType != null
                            && prefab.GetComponentInChildren(
                                    ReflectionCache.DungeonGeneratorType,
                                    true
                                ) != null
                        )
                        {
                            alwaysSend.Add(hash);
                        }
                    }
                    catch
                    {
                    }
                }

                _alwaysLoad = alwaysLoad;
                _alwaysSend = alwaysSend;
                _prefabPoliciesReady = true;
                RefreshActive();
                FeatureNegotiation.RefreshLocalCapabilities();
            }
            catch (Exception ex)
            {
                _prefabPoliciesReady = false;
                RefreshActive();
                FeatureNegotiation.RefreshLocalCapabilities();
                Plugin.Log?.LogWarning(
                    "Dungeon layer prefab policy initialization failed; vanilla behavior retained: "
                        + ex.Message
                );
            }
        }

        /// <summary>
        /// Runs inside CreateSyncList for one peer. Nothing is filtered unless the peer negotiated
        /// the feature and its position is known. The near list may keep cross-layer always-load
        /// and always-send objects. The distant list keeps only same-layer objects, plus the
        /// snow-area and unknown-position cases in ShouldKeep, and has no grace for a previous
        /// layer.
        /// </summary>
        internal static void FilterServerCandidates(
            object peer,
            IList nearObjects,
            IList distantObjects
        )
        {
            Vector3 peerPosition;
            if (
                !Active
                || !FeatureNegotiation.IsDungeonLayerNegotiatedForPeer(peer)
                || !TryGetPeerPosition(peer, out peerPosition)
            )
            {
                return;
            }

            bool peerDungeon = IsDungeon(peerPosition);
            FilterCandidates(nearObjects, peerDungeon, false, false, true, true);
            FilterCandidates(distantObjects, peerDungeon, false, false, false, false);
        }

        /// <summary>
        /// The client filter uses the local reference position and the layer history from
        /// UpdateClientLayer. The near list allows always-load but not always-send prefabs. The
        /// distant list allows neither, and both lists accept the previous layer while its grace
        /// period runs.
        /// </summary>
        internal static void FilterClientCandidates(IList nearObjects, IList distantObjects)
        {
            Vector3 referencePosition;
            if (
                !ClientSessionActive
                || !HasLocalPlayer()
                || !NetReflection.TryGetReferencePosition(out referencePosition)
            )
            {
                return;
            }

            bool dungeon;
            bool allowPrevious;
            bool previousDungeon;
            UpdateClientLayer(
                referencePosition,
                out dungeon,
                out allowPrevious,
                out previousDungeon
            );
            FilterCandidates(nearObjects, dungeon, allowPrevious, previousDungeon, true, false);
            FilterCandidates(distantObjects, dungeon, allowPrevious, previousDungeon, false, false);
        }

        /// <summary>
        /// Judges the layer from the queried point rather than from the player, so an area check at
        /// a teleport target keeps objects of the target's layer plus always-load prefabs.
        /// </summary>
        internal static void FilterAreaReadyCandidates(Vector3 point, IList objects)
        {
            if (!ClientSessionActive)
            {
                return;
            }

            FilterCandidates(objects, IsDungeon(point), false, false, true, false);
        }

        /// <summary>
        /// Holds ready false only while four things are true: a non-distant teleport crosses
        /// layers, the queried point matches its target within 0.1 units, the caller already
        /// reports ready, and FindFloor reports no floor. The deadline starts on the first call
        /// with no floor. For example, a first call at 100 s sets 108 s, later calls before 108 s
        /// force false, and at 108 s the wait resets and ready passes through.
        /// </summary>
        internal static void ApplyTeleportFloorReadinessGuard(
            Vector3 point,
            ref bool ready
        )
        {
            if (!ClientSessionActive)
            {
                ResetTeleportFloorWait();
                return;
            }

            object player;
            Vector3 target;
            if (!TryGetActiveCrossLayerTeleport(out player, out target))
            {
                ResetTeleportFloorWait();
                return;
            }

            // A sqrMagnitude of 0.01 equals a distance of 0.1. Points farther away belong to some
            // other query and are left alone without touching the tracking state.
            if ((point - target).sqrMagnitude > 0.01f || !ready)
            {
                return;
            }

            // A new player object or a moved target starts a fresh wait, so an old deadline never
            // carries over to another teleport.
            if (
                !_floorWaitTracking
                || !ReferenceEquals(_floorWaitPlayer, player)
                || (target - _floorWaitTarget).sqrMagnitude > 0.01f
            )
            {
                _floorWaitTracking = true;
                _floorWaitPlayer = player;
                _floorWaitTarget = target;
                _floorWaitUntil = 0;
            }

            bool floorFound;
            // If FindFloor cannot be called or returns an odd result, the guard gives up and does
            // not block readiness.
            if (!TryFindFloor(point, out floorFound))
            {
                ResetTeleportFloorWait();
                return;
            }

            if (floorFound)
            {
                ResetTeleportFloorWait();
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (_floorWaitUntil <= 0)
            {
                _floorWaitUntil = now + TeleportFloorWaitSeconds;
            }

            if (now < _floorWaitUntil)
            {
                ready = false;
                return;
            }

            ResetTeleportFloorWait();
        }

        /// <summary>
        /// Checks every reflected member needed by the floor guard: presence, static or instance
        /// binding, and field or return type. The unchecked casts in the guard helpers rely on
        /// these shapes.
        /// </summary>
        internal static bool TeleportFloorGuardTargetsReady
        {
            get
            {
                return ReflectionCache.PlayerLocalPlayerField != null
                    && ReflectionCache.PlayerLocalPlayerField.IsStatic
                    && ReflectionCache.PlayerLocalPlayerField.FieldType == ReflectionCache.PlayerType
                    && _playerIsTeleportingMethod != null
                    && !_playerIsTeleportingMethod.IsStatic
                    && _playerIsTeleportingMethod.ReturnType == typeof(bool)
                    && _playerTeleportFromPositionField != null
                    && !_playerTeleportFromPositionField.IsStatic
                    && _playerTeleportFromPositionField.FieldType == typeof(Vector3)
                    && _playerTeleportTargetPositionField != null
                    && !_playerTeleportTargetPositionField.IsStatic
                    && _playerTeleportTargetPositionField.FieldType == typeof(Vector3)
                    && _playerDistantTeleportField != null
                    && !_playerDistantTeleportField.IsStatic
                    && _playerDistantTeleportField.FieldType == typeof(bool)
                    && _zoneSystemInstanceGetter != null
                    && _zoneSystemInstanceGetter.IsStatic
                    && _zoneSystemInstanceGetter.ReturnType == ReflectionCache.ZoneSystemType
                    && _zoneSystemFindFloorMethod != null
                    && !_zoneSystemFindFloorMethod.IsStatic
                    && _zoneSystemFindFloorMethod.ReturnType == typeof(bool);
            }
        }

        /// <summary>
        /// Moves cross-layer always-send objects to the front of the already sorted send list and
        /// keeps the relative order inside both groups. For example, [A, b, C] with A and C
        /// qualifying becomes [A, C, b]. The list's count never changes, and when nothing qualifies
        /// the list is left untouched.
        /// </summary>
        internal static void PrioritizeAlwaysSend(object peer, IList objects)
        {
            Vector3 peerPosition;
            if (
                !Active
                || objects == null
                || !FeatureNegotiation.IsDungeonLayerNegotiatedForPeer(peer)
                || !TryGetPeerPosition(peer, out peerPosition)
            )
            {
                return;
            }

            bool peerDungeon = IsDungeon(peerPosition);
            List<object> priority = _priorityObjects ?? (_priorityObjects = new List<object>());
            List<object> remaining = _remainingObjects ?? (_remainingObjects = new List<object>());
            priority.Clear();
            remaining.Clear();
            for (int i = 0; i < objects.Count; i++)
            {
                object zdo = objects[i];
                (IsCrossLayerAlwaysSend(zdo, peerDungeon) ? priority : remaining).Add(zdo);
            }

            if (priority.Count == 0)
            {
                remaining.Clear();
                return;
            }

            // Writes back over the same indices, which is valid because priority and remaining
            // together hold exactly the original elements.
            int target = 0;
            for (int i = 0; i < priority.Count; i++)
            {
                objects[target++] = priority[i];
            }

            for (int i = 0; i < remaining.Count; i++)
            {
                objects[target++] = remaining[i];
            }

            priority.Clear();
            remaining.Clear();
        }

        /// <summary>
        /// Resolves whose position ownership should be judged from. If uid is the server session,
        /// the local reference position is used; otherwise the peer whose uid matches is used. The
        /// flag is turned on only when uid matches, and the position is replaced only if it could
        /// be read. It starts false, so an inactive filter, a zero uid or an unmatched uid leaves
        /// IsSameOwnershipLayer permissive.
        /// </summary>
        internal static void RefreshOwnershipReferencePosition(
            object zdoMan,
            ref Vector3 referencePosition,
            long uid
        )
        {
            _ownershipCheckActive = false;
            if (!Active || uid == 0)
            {
                return;
            }

            long sessionId;
            if (
                ZdoReflection.TryGetServerSessionId(out sessionId)
                && uid == sessionId
            )
            {
                _ownershipCheckActive = true;
                Vector3 localPosition;
                if (NetReflection.TryGetReferencePosition(out localPosition))
                {
                    referencePosition = localPosition;
                }

                return;
            }

            foreach (object peer in ZdoReflection.EnumeratePeers(zdoMan))
            {
                long peerUid;
                if (!NetReflection.TryGetPeerUid(peer, out peerUid) || peerUid != uid)
                {
                    continue;
                }

                _ownershipCheckActive = true;
                Vector3 position;
                if (TryGetPeerPosition(peer, out position))
                {
                    referencePosition = position;
                }

                return;
            }
        }

        /// <summary>
        /// Must run after RefreshOwnershipReferencePosition on the same thread. Returns true,
        /// meaning no objection, when checking is off, the object's position is unknown, both
        /// positions are on the same layer, or the object is a location proxy or has an unknown
        /// prefab.
        /// </summary>
        internal static bool IsSameOwnershipLayer(
            object zdo,
            Vector3 referencePosition,
            long uid
        )
        {
            if (!_ownershipCheckActive || uid == 0 || zdo == null)
            {
                return true;
            }

            Vector3 zdoPosition;
            return !ZdoReflection.TryGetPosition(zdo, out zdoPosition)
                || IsDungeon(zdoPosition) == IsDungeon(referencePosition)
                || IsLocationProxyOrUnknown(zdo);
        }

        /// <summary>
        /// When inactive, every pairing is allowed. Otherwise the object and the peer must be on
        /// the same layer.
        /// </summary>
        internal static bool IsOwnershipCandidateAllowed(
            Vector3 zdoPosition,
            Vector3 peerPosition
        )
        {
            return !Active || IsDungeon(zdoPosition) == IsDungeon(peerPosition);
        }

        /// <summary>
        /// Prefers the peer's own reference position. Only while active does it fall back to the
        /// position of the peer's character object, so inactive callers get false rather than a
        /// guessed position.
        /// </summary>
        internal static bool TryGetPeerPosition(object peer, out Vector3 position)
        {
            position = Vector3.zero;
            if (peer == null)
            {
                return false;
            }

            if (NetReflection.TryGetPeerRefPos(peer, out position))
            {
                return true;
            }

            if (!Active)
            {
                return false;
            }

            object characterId;
            object zdo;
            return NetReflection.TryGetPeerCharacterId(peer, out characterId)
                && ZdoReflection.TryGetZdo(characterId, out zdo)
                && ZdoReflection.TryGetPosition(zdo, out position);
        }

        /// <summary>
        /// Returns -1 when the method is called zero times or more than once, so a transpiler
        /// anchor cannot land on an ambiguous site.
        /// </summary>
        internal static int FindUniqueCall(
            IList<CodeInstruction> codes,
            MethodInfo method
        )
        {
            if (codes == null || method == null)
            {
                return -1;
            }

            int found = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                if (!Calls(codes[i], method))
                {
                    continue;
                }

                if (found >= 0)
                {
                    return -1;
                }

                found = i;
            }

            return found;
        }

        /// <summary>
        /// Returns the first matching call at or after startIndex. A negative start is clamped to
        /// 0, so passing -1 + 1 from a failed search still scans from the beginning.
        /// </summary>
        internal static int FindCall(
            IList<CodeInstruction> codes,
            MethodInfo method,
            int startIndex
        )
        {
            if (codes == null || method == null)
            {
                return -1;
            }

            for (int i = Math.Max(0, startIndex); i < codes.Count; i++)
            {
                if (Calls(codes[i], method))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Matches only when the operand is the exact MethodInfo, so calls to overloads or through
        /// other operand kinds do not count.
        /// </summary>
        internal static bool Calls(CodeInstruction code, MethodInfo method)
        {
            MethodInfo calledMethod;
            return code != null
                && method != null
                && (calledMethod = code.operand as MethodInfo) != null
                && calledMethod == method;
        }

        /// <summary>
        /// Confirms the call is fed by this instance list field by looking for an ldfld of it among
        /// the 12 instructions just before the call. For example, with callIndex 5 it scans indices
        /// 0 to 4. The field must be an instance IList declared on the expected type.
        /// </summary>
        internal static bool LoadsInstanceListFieldBefore(
            IList<CodeInstruction> codes,
            int callIndex,
            FieldInfo field,
            Type expectedDeclaringType
        )
        {
            if (
                codes == null
                || callIndex < 0
                || field == null
                || field.IsStatic
                || field.DeclaringType != expectedDeclaringType
                || !typeof(IList).IsAssignableFrom(field.FieldType)
            )
            {
                return false;
            }

            for (int i = Math.Max(0, callIndex - 12); i < callIndex; i++)
            {
                FieldInfo loaded;
                if (
                    codes[i].opcode == OpCodes.Ldfld
                    && (loaded = codes[i].operand as FieldInfo) != null
                    && loaded == field
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Code is inserted at index + 1, in front of the next instruction. If that instruction
        /// carried labels, jumps to it would skip the inserted code, and exception-block markers
        /// would move with it. A missing next instruction also fails.
        /// </summary>
        internal static bool SafeToInsertAfter(IList<CodeInstruction> codes, int index)
        {
            if (codes == null || index < 0 || index + 1 >= codes.Count)
            {
                return false;
            }

            CodeInstruction next = codes[index + 1];
            return next.labels.Count == 0 && next.blocks.Count == 0;
        }

        /// <summary>
        /// Compacts the list in place while keeping order, then trims the tail from the end so each
        /// RemoveAt shifts nothing. For example, [a, x, b] with x dropped writes b to index 1 and
        /// removes index 2. One snow-area batch covers the whole pass.
        /// </summary>
        private static void FilterCandidates(
            IList objects,
            bool dungeon,
            bool allowPrevious,
            bool previousDungeon,
            bool allowAlwaysLoad,
            bool allowAlwaysSend
        )
        {
            if (objects == null || objects.Count == 0)
            {
                return;
            }

            object world = SnowAreas.BeginBatch();
            int count = objects.Count;
            int write = 0;
            for (int read = 0; read < count; read++)
            {
                object zdo = objects[read];
                if (!ShouldKeep(
                        zdo,
                        world,
                        dungeon,
                        allowPrevious,
                        previousDungeon,
                        allowAlwaysLoad,
                        allowAlwaysSend
                    ))
                {
                    continue;
                }

                if (write != read)
                {
                    objects[write] = zdo;
                }

                write++;
            }

            for (int i = count - 1; i >= write; i--)
            {
                objects.RemoveAt(i);
            }
        }

        /// <summary>
        /// Decides in order: keep objects with no position, keep the same layer, keep the previous
        /// layer during grace, keep objects in snow areas that need both layers, then drop if no
        /// exceptions are allowed. An object with an unknown prefab hash is kept, and otherwise the
        /// allowed policy sets decide.
        /// </summary>
        private static bool ShouldKeep(
            object zdo,
            object world,
            bool dungeon,
            bool allowPrevious,
            bool previousDungeon,
            bool allowAlwaysLoad,
            bool allowAlwaysSend
        )
        {
            Vector3 position;
            if (zdo == null || !ZdoReflection.TryGetPosition(zdo, out position))
            {
                return true;
            }

            bool zdoDungeon = IsDungeon(position);
            if (zdoDungeon == dungeon || (allowPrevious && zdoDungeon == previousDungeon))
            {
                return true;
            }

            if (SnowAreas.RequiresBothLayers(world, position))
            {
                return true;
            }

            if (!allowAlwaysLoad && !allowAlwaysSend)
            {
                return false;
            }

            int hash;
            if (!ZdoReflection.TryGetPrefabHash(zdo, out hash))
            {
                return true;
            }

            if (allowAlwaysLoad && _alwaysLoad.Contains(hash))
            {
                return true;
            }

            return allowAlwaysSend
                && (_alwaysSend.Contains(hash) || _customAlwaysSend.Contains(hash));
        }

        /// <summary>
        /// The first call only records the layer. After that, a layer change stores the old layer
        /// and opens a 2.5 second window. For example, moving from y 1600 to y 30 at 50 s sets
        /// previousDungeon true until 52.5 s, so dungeon objects still pass until then. The
        /// previous layer's value persists after the window ends, but allowPrevious turns false.
        /// </summary>
        private static void UpdateClientLayer(
            Vector3 referencePosition,
            out bool dungeon,
            out bool allowPrevious,
            out bool previousDungeon
        )
        {
            dungeon = IsDungeon(referencePosition);
            double now = Time.realtimeSinceStartupAsDouble;
            if (!_hasClientLayer)
            {
                _hasClientLayer = true;
                _clientDungeon = dungeon;
                _previousLayerUntil = 0;
            }
            else if (_clientDungeon != dungeon)
            {
                _previousDungeon = _clientDungeon;
                _clientDungeon = dungeon;
                _previousLayerUntil = now + 2.5;
            }

            allowPrevious = now < _previousLayerUntil;
            previousDungeon = _previousDungeon;
        }

        private static bool HasLocalPlayer()
        {
            try
            {
                return ReflectionCache.PlayerLocalPlayerField?.GetValue(null) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Qualifies only when the object is on the other layer from the peer and its prefab is in
        /// the built-in or custom always-send set. An unknown position or hash never qualifies.
        /// </summary>
        private static bool IsCrossLayerAlwaysSend(object zdo, bool peerDungeon)
        {
            Vector3 position;
            int hash;
            if (!ZdoReflection.TryGetPosition(zdo, out position))
            {
                return false;
            }

            bool zdoDungeon = IsDungeon(position);
            return zdoDungeon != peerDungeon
                && ZdoReflection.TryGetPrefabHash(zdo, out hash)
                && (_alwaysSend.Contains(hash) || _customAlwaysSend.Contains(hash));
        }

        /// <summary>
        /// Reports a teleport only when the local player is teleporting, the teleport is not
        /// distant, and its start and target are on different layers. Any reflection failure resets
        /// both outputs and returns false.
        /// </summary>
        private static bool TryGetActiveCrossLayerTeleport(
            out object player,
            out Vector3 target
        )
        {
            player = null;
            target = Vector3.zero;
            try
            {
                player = ReflectionCache.PlayerLocalPlayerField?.GetValue(null);
                if (player == null || !(bool)_playerIsTeleportingMethod.Invoke(player, null))
                {
                    return false;
                }

                if ((bool)_playerDistantTeleportField.GetValue(player))
                {
                    return false;
                }

                Vector3 from = (Vector3)_playerTeleportFromPositionField.GetValue(player);
                target = (Vector3)_playerTeleportTargetPositionField.GetValue(player);
                return IsDungeon(from) != IsDungeon(target);
            }
            catch
            {
                player = null;
                target = Vector3.zero;
                return false;
            }
        }

        /// <summary>
        /// Returns whether the call succeeded, and puts FindFloor's own answer in found. The by-ref
        /// float argument goes through the arguments array with 0f as its initial value.
        /// </summary>
        private static bool TryFindFloor(Vector3 point, out bool found)
        {
            found = false;
            try
            {
                object zoneSystem = _zoneSystemInstanceGetter.Invoke(null, null);
                if (zoneSystem == null)
                {
                    return false;
                }

                object[] arguments = new object[] { point, 0f };
                object result = _zoneSystemFindFloorMethod.Invoke(zoneSystem, arguments);
                if (!(result is bool))
                {
                    return false;
                }

                found = (bool)result;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ResetTeleportFloorWait()
        {
            _floorWaitTracking = false;
            _floorWaitPlayer = null;
            _floorWaitTarget = Vector3.zero;
            _floorWaitUntil = 0;
        }

        /// <summary>
        /// The boundary is inclusive: a y of exactly 1500 counts as dungeon.
        /// </summary>
        private static bool IsDungeon(Vector3 position)
        {
            return position.y >= 1500f;
        }

        private static bool IsLocationProxyOrUnknown(object zdo)
        {
            int hash;
            return !ZdoReflection.TryGetPrefabHash(zdo, out hash) || hash == LocationProxyHash;
        }

        private static HashSet<int> CreateBaseAlwaysLoad()
        {
            return new HashSet<int>
            {
                LocationProxyHash,
                StableHash("_ZoneCtrl"),
                StableHash("_TerrainCompiler"),
            };
        }

        private static HashSet<int> CreateBaseAlwaysSend()
        {
            return new HashSet<int> { StableHash("Player") };
        }

        /// <summary>
        /// Splits the config value on commas, trims each entry and skips empty ones. For example, "
        /// Foo , ,Bar" yields the hashes of "Foo" and "Bar". A missing config entry yields an empty
        /// set.
        /// </summary>
        private static void RebuildCustomAlwaysSend()
        {
            HashSet<int> custom = new HashSet<int>();
            string[] names = (
                ModConfig.DungeonLayerAlwaysSendPrefabs?.Value ?? string.Empty
            ).Split(',');
            foreach (string value in names)
            {
                string name = value.Trim();
                if (name.Length > 0)
                {
                    custom.Add(StableHash(name));
                }
            }

            _customAlwaysSend = custom;
        }

        /// <summary>
        /// Runs two multiply-by-33-and-xor accumulators, one over even-index characters and one
        /// over odd-index characters, and stops at the string end or a NUL character. It then
        /// combines them with wrapping int arithmetic. For example, "ab" feeds 'a' into hash1 and
        /// 'b' into hash2. A null or empty string gives 0.
        /// </summary>
        private static int StableHash(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < value.Length && value[i] != 0; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[i];
                if (i == value.Length - 1 || value[i + 1] == 0)
                {
                    break;
                }

                hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
            }

            return hash1 + (hash2 * 1566083941);
        }

        private static void ResetClientLayerState()
        {
            _hasClientLayer = false;
            _previousLayerUntil = 0;
            ResetTeleportFloorWait();
        }

        /// <summary>
        /// Changing the enabled settings discards cached snow areas and the client's layer history,
        /// so no grace window or floor wait from before the change survives it.
        /// </summary>
        private static void OnLayerSettingChanged(object sender, EventArgs args)
        {
            SnowAreas.Clear();
            ResetClientLayerState();
            RefreshActive();
        }

        private static void OnCustomPrefabsChanged(object sender, EventArgs args)
        {
            RebuildCustomAlwaysSend();
        }

        /// <summary>
        /// Recomputed on every readiness or setting change. Turning inactive also drops any pending
        /// teleport floor wait, so readiness is never held by a stale guard.
        /// </summary>
        private static void RefreshActive()
        {
            _active =
                EffectiveConfig.DungeonLayerFilteringEnabled
                && FeatureNegotiation.Ready
                && !_dungeonSplitterInstalled
                && PatchTargetsReady
                && _prefabPoliciesReady;
            if (!_active)
            {
                ResetTeleportFloorWait();
            }
        }
    }

    /// <summary>
    /// Applies the server-side layer filter to ZDOMan's CreateSyncList. The method is patched only
    /// if its anchors match exactly; otherwise the original instructions are returned and the
    /// server flag stays false.
    /// </summary>
    [HarmonyPatch]
    internal static class DungeonLayerCreateSyncListPatch
    {
        /// <summary>
        /// Clears the server flag before any checks, so if Harmony skips the patch the filter stays
        /// inactive. The Transpiler alone sets it true after a successful rewrite.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            DungeonLayerFilter.MarkServerPatch(false);
            return DungeonLayerFilter.HasPatchableBody(
                    TargetMethod(),
                    ReflectionCache.ZDOManType,
                    typeof(void)
                )
                && ReflectionCache.ZDOManTempSectorObjectsField != null
                && ReflectionCache.ZDOManTempToSyncDistantField != null
                && ReflectionCache.ZDOManServerSortSendZdosMethod != null
                && ReflectionCache.ZDOManAddForceSendZdosMethod != null;
        }

        private static MethodBase TargetMethod()
        {
            return ReflectionCache.ZDOManCreateSyncListMethod;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Keeps an untouched copy so any failed check or exception returns the method's IL
            // unchanged.
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);
            List<CodeInstruction> codes = new List<CodeInstruction>(original);
            try
            {
                int sectorCall = DungeonLayerFilter.FindUniqueCall(
                    codes,
                    ReflectionCache.ZDOManFindSectorObjectsMethod
                );
                // Each search starts after the previous anchor. forceSendCall is used only to
                // confirm this order: sector search, then sort, then force-send.
                int sortCall = DungeonLayerFilter.FindCall(
                    codes,
                    ReflectionCache.ZDOManServerSortSendZdosMethod,
                    sectorCall + 1
                );
                int forceSendCall = DungeonLayerFilter.FindCall(
                    codes,
                    ReflectionCache.ZDOManAddForceSendZdosMethod,
                    sortCall + 1
                );
                MethodInfo filter = AccessTools.Method(
                    typeof(DungeonLayerFilter),
                    "FilterServerCandidates"
                );
                MethodInfo prioritize = AccessTools.Method(
                    typeof(DungeonLayerFilter),
                    "PrioritizeAlwaysSend"
                );
                if (
                    sectorCall < 0
                    || sortCall <= sectorCall
                    || forceSendCall <= sortCall
                    || filter == null
                    || prioritize == null
                    || !DungeonLayerFilter.SafeToInsertAfter(codes, sectorCall)
                    || !DungeonLayerFilter.SafeToInsertAfter(codes, sortCall)
                    || !DungeonLayerFilter.LoadsInstanceListFieldBefore(
                        codes,
                        sectorCall,
                        ReflectionCache.ZDOManTempSectorObjectsField,
                        ReflectionCache.ZDOManType
                    )
                    || !DungeonLayerFilter.LoadsInstanceListFieldBefore(
                        codes,
                        sectorCall,
                        ReflectionCache.ZDOManTempToSyncDistantField,
                        ReflectionCache.ZDOManType
                    )
                )
                {
                    return Skip(original, "CreateSyncList anchors changed");
                }

                // The later index is patched first, so sectorCall stays valid for the second
                // insertion. The inserted code passes the patched method's first and second
                // parameters as the peer and the object list.
                codes.InsertRange(
                    sortCall + 1,
                    new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_1),
                        new CodeInstruction(OpCodes.Ldarg_2),
                        new CodeInstruction(OpCodes.Call, prioritize),
                    }
                );
                // Pushes the peer parameter and this instance's two temp lists, then calls the
                // server filter right after the sector objects are collected.
                codes.InsertRange(
                    sectorCall + 1,
                    new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_1),
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(
                            OpCodes.Ldfld,
                            ReflectionCache.ZDOManTempSectorObjectsField
                        ),
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(
                            OpCodes.Ldfld,
                            ReflectionCache.ZDOManTempToSyncDistantField
                        ),
                        new CodeInstruction(OpCodes.Call, filter),
                    }
                );
                DungeonLayerFilter.MarkServerPatch(true);
                return codes;
            }
            catch (Exception ex)
            {
                return Skip(original, ex.Message);
            }
        }

        /// <summary>
        /// Marks the server patch not ready, logs why, and returns the unmodified instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> Skip(
            List<CodeInstruction> original,
            string reason
        )
        {
            DungeonLayerFilter.MarkServerPatch(false);
            Plugin.Log?.LogWarning(
                "Skipped dungeon server-layer patch: " + reason + "."
            );
            return original;
        }
    }
}
