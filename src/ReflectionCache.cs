/*
 * Looks up the game's network types, methods, properties and fields by name in one pass and keeps
 * them in static fields, then wraps reads of live game objects in methods that return false or
 * null instead of throwing. Resolve must run before any other member is used; until then every
 * cached member is null and every reader fails quietly. A type that is not found leaves every
 * member that depends on it null, because Method rejects a null type or parameter type and
 * SilentField stops on a null type. NetReflection and ZdoReflection read through the cache,
 * sharing TryRead as the field-or-method reader, and ReflectionDelegateFactory compiles cached
 * members into delegates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// The game's types and members, looked up by name once at start-up. A member that is absent
    /// stays null, and whatever needs it falls back to the game's own behavior.
    /// </summary>
    internal static class ReflectionCache
    {
        /// <summary>
        /// Covers instance and static, public and non-public members. Every look-up below adds
        /// DeclaredOnly, so a member inherited from a base class is found only by SilentField's
        /// walk up the hierarchy, never by Method.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each stays null when AccessTools.TypeByName finds no type of that name, and the null
        /// then flows into every look-up that needs it.
        /// </summary>
        internal static Type ZDOManType, ZDOManPeerType, ZDOType, ZDOIDType, ZDOVarsType, ZNetType, ZNetPeerType, ZNetSceneType,
            ZPackageType, ZRpcType, ZSteamSocketType, ZoneSystemType, PlayerType, TeleportType, DungeonGeneratorType;

        internal static MethodInfo SendZDOsMethod, ZDOManCreateSyncListMethod, ZDOManFindSectorObjectsMethod,
            ZDOManServerSortSendZdosMethod, ZDOManAddForceSendZdosMethod, ZDOManReleaseNearbyZdosMethod, ZDOManGetZdoMethod,
            ZDOManGetSessionIdMethod, ZDOGetVec3Method, ZDOGetQuaternionMethod, ZDOGetPositionMethod, ZDOGetPrefabMethod,
            ZDOGetOwnerMethod, ZDOIsOwnerMethod, ZDOSetOwnerMethod, ZDOExtraDataGetDataMethod, ZNetOnNewConnectionMethod,
            ZNetIsServerMethod, ZNetGetReferencePositionMethod, ZNetSceneCreateDestroyObjectsMethod, ZNetSceneCreateObjectsMethod,
            ZNetSceneRemoveObjectsMethod, ZNetSceneIsAreaReadyMethod, ZNetSceneInActiveAreaMethod, ZRpcInvokeMethod,
            ZSteamSocketSendMethod, ZSteamSocketRecvMethod, ZdoListGetEnumeratorMethod, ZoneSystemStartMethod, ZDOManInstanceGetter,
            ZNetInstanceGetter, ZPackageGetArrayMethod, ZPackageSizeMethod;

        internal static ConstructorInfo ZPackageBytesConstructor;

        internal static PropertyInfo ZDOIDUserIdProperty, ZDOIDIdProperty;

        internal static FieldInfo ZDOManPeersField, ZDOManSendTimerField, ZDOManNextSendPeerField, ZDOManTempSectorObjectsField,
            ZDOManTempToSyncDistantField, ZDOManPeerNetPeerField, ZDOUidField, ZNetPeersField, ZNetPeerRpcField, ZNetPeerUidField,
            ZNetPeerRefPosField, ZNetPeerCharacterIdField, ZRpcSocketField, ZNetSceneInstanceField, ZNetSceneNamedPrefabsField,
            ZNetSceneTempCurrentObjectsField, ZNetSceneTempCurrentDistantObjectsField, PlayerLocalPlayerField, ZRpcPingField;

        internal static void Resolve()
        {
            ZDOManType = AccessTools.TypeByName("ZDOMan");
            // The null-conditional keeps a missing ZDOMan from throwing; GetNestedType with All
            // also finds a non-public nested type.
            ZDOManPeerType = ZDOManType?.GetNestedType("ZDOPeer", All);
            ZDOType = AccessTools.TypeByName("ZDO");
            ZDOIDType = AccessTools.TypeByName("ZDOID");
            ZDOVarsType = AccessTools.TypeByName("ZDOVars");
            ZNetType = AccessTools.TypeByName("ZNet");
            ZNetPeerType = AccessTools.TypeByName("ZNetPeer");
            ZNetSceneType = AccessTools.TypeByName("ZNetScene");
            ZPackageType = AccessTools.TypeByName("ZPackage");
            ZRpcType = AccessTools.TypeByName("ZRpc");
            ZSteamSocketType = AccessTools.TypeByName("ZSteamSocket");
            ZoneSystemType = AccessTools.TypeByName("ZoneSystem");
            PlayerType = AccessTools.TypeByName("Player");
            TeleportType = AccessTools.TypeByName("Teleport");
            DungeonGeneratorType = AccessTools.TypeByName("DungeonGenerator");
            // The closed List<ZDO> type serves as a parameter type for CreateSyncList and
            // FindSectorObjects and as the owner of GetEnumerator; when ZDO is missing it is null,
            // so all three look-ups give null.
            Type zdoList = ZDOType == null ? null : typeof(List<>).MakeGenericType(ZDOType);

            SendZDOsMethod = Method(ZDOManType, "SendZDOs", ZDOManPeerType, typeof(bool));
            ZDOManCreateSyncListMethod = Method(ZDOManType, "CreateSyncList", ZDOManPeerType, zdoList);
            // Vector2s and SimulationDistance are looked up inline and not cached; if either is
            // missing, Method sees a null parameter type and returns null.
            ZDOManFindSectorObjectsMethod = Method(ZDOManType, "FindSectorObjects", AccessTools.TypeByName("Vector2s"),
                AccessTools.TypeByName("SimulationDistance"), zdoList, zdoList);
            ZDOManServerSortSendZdosMethod = Method(ZDOManType, "ServerSortSendZDOS");
            ZDOManAddForceSendZdosMethod = Method(ZDOManType, "AddForceSendZdos");
            ZDOManReleaseNearbyZdosMethod = Method(ZDOManType, "ReleaseNearbyZDOS", typeof(Vector3), typeof(long));
            ZDOManGetZdoMethod = Method(ZDOManType, "GetZDO", ZDOIDType);
            ZDOManGetSessionIdMethod = Method(ZDOManType, "GetSessionID");
            // Reads the static "instance" property; callers invoke this getter with a null target.
            ZDOManInstanceGetter = ZDOManType == null ? null : AccessTools.PropertyGetter(ZDOManType, "instance");
            ZDOGetVec3Method = Method(ZDOType, "GetVec3", typeof(int), typeof(Vector3));
            ZDOGetQuaternionMethod = Method(ZDOType, "GetQuaternion", typeof(int), typeof(Quaternion));
            ZDOGetPositionMethod = Method(ZDOType, "GetPosition");
            ZDOGetPrefabMethod = Method(ZDOType, "GetPrefab");
            ZDOGetOwnerMethod = Method(ZDOType, "GetOwner");
            ZDOIsOwnerMethod = Method(ZDOType, "IsOwner");
            ZDOSetOwnerMethod = Method(ZDOType, "SetOwner", typeof(long));
            // The ZDOExtraData type is found here only to locate GetAllData and is not kept.
            ZDOExtraDataGetDataMethod = Method(AccessTools.TypeByName("ZDOExtraData"), "GetAllData");
            ZNetOnNewConnectionMethod = Method(ZNetType, "OnNewConnection", ZNetPeerType);
            ZNetIsServerMethod = Method(ZNetType, "IsServer");
            ZNetGetReferencePositionMethod = Method(ZNetType, "GetReferencePosition");
            ZNetInstanceGetter = ZNetType == null ? null : AccessTools.PropertyGetter(ZNetType, "instance");
            ZNetSceneCreateDestroyObjectsMethod = Method(ZNetSceneType, "CreateDestroyObjects");
            ZNetSceneCreateObjectsMethod = Method(ZNetSceneType, "CreateObjects");
            ZNetSceneRemoveObjectsMethod = Method(ZNetSceneType, "RemoveObjects");
            ZNetSceneIsAreaReadyMethod = Method(ZNetSceneType, "IsAreaReady", typeof(Vector3));
            ZNetSceneInActiveAreaMethod = Method(ZNetSceneType, "InActiveArea");
            // The signature (string, object[]) is the one a params object[] overload has, so
            // arguments must be packed into an array when invoking.
            ZRpcInvokeMethod = Method(ZRpcType, "Invoke", typeof(string), typeof(object[]));
            ZSteamSocketSendMethod = Method(ZSteamSocketType, "Send", ZPackageType);
            ZSteamSocketRecvMethod = Method(ZSteamSocketType, "Recv");
            // Type.GetMethod with default flags sees only public members; with an empty type list
            // it picks the parameterless overload.
            ZdoListGetEnumeratorMethod = zdoList?.GetMethod("GetEnumerator", Type.EmptyTypes);
            ZoneSystemStartMethod = Method(ZoneSystemType, "Start");
            // Type.EmptyTypes reaches Method as an empty array, so it takes the name-only look-up,
            // exactly as if no types were passed.
            ZPackageGetArrayMethod = Method(ZPackageType, "GetArray", Type.EmptyTypes);
            ZPackageSizeMethod = Method(ZPackageType, "Size", Type.EmptyTypes);
            // GetConstructor without flags finds only a public instance constructor taking a byte
            // array.
            ZPackageBytesConstructor = ZPackageType?.GetConstructor(new[] { typeof(byte[]) });
            // These two are read in TryGetIdKey and must return long and uint respectively there.
            ZDOIDUserIdProperty = ZDOIDType?.GetProperty("UserID");
            ZDOIDIdProperty = ZDOIDType?.GetProperty("ID");

            // Fields go through SilentField so a field declared on a base class is still found.
            ZDOManPeersField = SilentField(ZDOManType, "m_peers");
            ZDOManSendTimerField = SilentField(ZDOManType, "m_sendTimer");
            ZDOManNextSendPeerField = SilentField(ZDOManType, "m_nextSendPeer");
            ZDOManTempSectorObjectsField = SilentField(ZDOManType, "m_tempSectorObjects");
            ZDOManTempToSyncDistantField = SilentField(ZDOManType, "m_tempToSyncDistant");
            ZDOManPeerNetPeerField = SilentField(ZDOManPeerType, "m_peer");
            ZDOUidField = SilentField(ZDOType, "m_uid");
            ZNetPeersField = SilentField(ZNetType, "m_peers");
            ZNetPeerRpcField = SilentField(ZNetPeerType, "m_rpc");
            ZNetPeerUidField = SilentField(ZNetPeerType, "m_uid");
            ZNetPeerRefPosField = SilentField(ZNetPeerType, "m_refPos");
            ZNetPeerCharacterIdField = SilentField(ZNetPeerType, "m_characterID");
            ZRpcSocketField = SilentField(ZRpcType, "m_socket");
            // A static field; reading it needs a null instance, which TryRead refuses.
            ZNetSceneInstanceField = SilentField(ZNetSceneType, "s_instance");
            ZNetSceneNamedPrefabsField = SilentField(ZNetSceneType, "m_namedPrefabs");
            ZNetSceneTempCurrentObjectsField = SilentField(ZNetSceneType, "m_tempCurrentObjects");
            ZNetSceneTempCurrentDistantObjectsField = SilentField(ZNetSceneType, "m_tempCurrentDistantObjects");
            PlayerLocalPlayerField = SilentField(PlayerType, "m_localPlayer");
            ZRpcPingField = SilentField(ZRpcType, "m_ping");
        }

        /// <summary>
        /// A field look-up that logs nothing when the field or its type is missing.
        /// </summary>
        internal static FieldInfo SilentField(Type type, string name)
        {
            // Walks from the given type up through its base types; a null type skips the loop and
            // gives null.
            for (Type current = type; current != null; current = current.BaseType)
            {
                // DeclaredOnly at each level finds private fields of base classes, which a single
                // GetField on the derived type would miss; the nearest declaration wins when a
                // name is shadowed.
                FieldInfo field = current.GetField(name, All | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// With no parameter types the name must be unique on the type; a missing parameter type
        /// means the signature cannot match.
        /// </summary>
        private static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            // Any unresolved parameter type means the game signature cannot be expressed, so no
            // look-up is tried.
            if (type == null || Array.IndexOf(parameters, null) >= 0)
                return null;
            try
            {
                // The name-only form throws AmbiguousMatchException when the type declares
                // overloads of that name; the typed form needs an exact parameter match using the
                // default binder.
                return parameters.Length == 0
                    ? type.GetMethod(name, All | BindingFlags.DeclaredOnly)
                    : type.GetMethod(name, All | BindingFlags.DeclaredOnly, null, parameters, null);
            }
            catch (AmbiguousMatchException)
            {
                // An ambiguous name is treated as not found, so callers see null exactly as for a
                // missing method.
                return null;
            }
        }
    }

    /// <summary>
    /// Reads the game's network objects. Answers false or null on anything missing, never throws.
    /// </summary>
    internal static class NetReflection
    {
        internal static bool IsServer()
        {
            try
            {
                // The static getter is invoked with a null target; a null ZNet instance gives
                // false before IsServer is touched.
                object net = ReflectionCache.ZNetInstanceGetter?.Invoke(null, null);
                // If IsServer was not resolved, the call throws NullReferenceException, which the
                // catch turns into false, as it does for a return value that does not unbox to
                // bool.
                return net != null && (bool)ReflectionCache.ZNetIsServerMethod.Invoke(net, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a ZNetPeer, a ZDOMan.ZDOPeer (whose m_peer is the ZNetPeer) or the ZRpc itself.
        /// </summary>
        internal static object GetPeerRpc(object peer)
        {
            try
            {
                // A ZRpc comes back unchanged and null stays null; every other object goes through
                // GetNetPeer, which gives null for an unrecognized type.
                if (peer == null || ReflectionCache.ZRpcType?.IsInstanceOfType(peer) == true)
                    return peer;
                object netPeer = GetNetPeer(peer);
                return netPeer == null ? null : ReflectionCache.ZNetPeerRpcField?.GetValue(netPeer);
            }
            catch
            {
                return null;
            }
        }

        internal static object GetSocketFromRpc(object rpc)
        {
            object socket = null;
            // With T as object any non-null value is accepted; a null field or a failed read
            // leaves socket null.
            TryRead(rpc, ReflectionCache.ZRpcSocketField, ref socket);
            return socket;
        }

        internal static bool TryGetPeerUid(object peer, out long uid)
        {
            uid = 0;
            // GetNetPeer gives null for an unsupported peer type, so TryRead fails and uid stays
            // 0; the field's boxed value must be exactly a long.
            return TryRead(GetNetPeer(peer), ReflectionCache.ZNetPeerUidField, ref uid);
        }

        internal static bool TryGetPeerRefPos(object peer, out Vector3 position)
        {
            position = Vector3.zero;
            return TryRead(GetNetPeer(peer), ReflectionCache.ZNetPeerRefPosField, ref position);
        }

        /// <summary>
        /// False when the peer has no character yet (its id is the empty id).
        /// </summary>
        internal static bool TryGetPeerCharacterId(object peer, out object characterId)
        {
            characterId = null;
            try
            {
                object netPeer = GetNetPeer(peer);
                FieldInfo field = ReflectionCache.ZNetPeerCharacterIdField;
                if (netPeer == null || field == null)
                    return false;
                characterId = field.GetValue(netPeer);
                // Activator.CreateInstance on the field's type builds its default value for a
                // struct, and an id equal to it means no character; a type with no parameterless
                // constructor throws and lands in the catch.
                return characterId != null && !characterId.Equals(Activator.CreateInstance(field.FieldType));
            }
            catch
            {
                // Cleared so a value read before the failure is never handed back.
                characterId = null;
                return false;
            }
        }

        internal static bool TryGetReferencePosition(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                object net = ReflectionCache.ZNetInstanceGetter?.Invoke(null, null);
                if (net == null || ReflectionCache.ZNetGetReferencePositionMethod == null)
                    return false;
                // The unboxing cast throws if the method returns anything but a Vector3, and the
                // catch turns that into false with position left at zero.
                position = (Vector3)ReflectionCache.ZNetGetReferencePositionMethod.Invoke(net, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static IList GetNetPeers()
        {
            try
            {
                object net = ReflectionCache.ZNetInstanceGetter?.Invoke(null, null);
                // The list returned is the game's own object, since reading a reference-type field
                // yields the same reference, so changes to it reach the game; a field that is not
                // an IList gives null.
                return net == null ? null : ReflectionCache.ZNetPeersField?.GetValue(net) as IList;
            }
            catch
            {
                return null;
            }
        }

        private static object GetNetPeer(object peer)
        {
            try
            {
                if (peer == null)
                    return null;
                // Lets callers pass either a ZNetPeer or a ZDOMan.ZDOPeer; the latter is unwrapped
                // through its m_peer field.
                if (ReflectionCache.ZNetPeerType?.IsInstanceOfType(peer) == true)
                    return peer;
                return ReflectionCache.ZDOManPeerType?.IsInstanceOfType(peer) == true
                    ? ReflectionCache.ZDOManPeerNetPeerField?.GetValue(peer)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a field, or calls a parameterless method, of the instance.
        /// </summary>
        internal static bool TryRead<T>(object instance, MemberInfo member, ref T value)
        {
            try
            {
                if (instance == null || member == null)
                    return false;
                // Any member that is not a FieldInfo is cast to MethodInfo, so a PropertyInfo
                // throws InvalidCastException and a method with parameters throws on the empty
                // argument list; both end in false.
                object read = member is FieldInfo field ? field.GetValue(instance) : ((MethodInfo)member).Invoke(instance, null);
                // Fails on null and on any other boxed type, leaving the caller's value untouched;
                // a boxed int read into a long, for example, gives false.
                if (!(read is T typed))
                    return false;
                value = typed;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the game's ZDOs and ZDO manager. Answers false or null on anything missing, never
    /// throws.
    /// </summary>
    internal static class ZdoReflection
    {
        internal static object GetIdObject(object zdo)
        {
            object id = null;
            // The id comes back boxed, so the caller holds a copy if the id type is a struct.
            NetReflection.TryRead(zdo, ReflectionCache.ZDOUidField, ref id);
            return id;
        }

        internal static bool TryGetIdKey(object zdo, out ZdoIdKey key)
        {
            key = default;
            try
            {
                object id = GetIdObject(zdo);
                if (id == null)
                    return false;
                // Throws, and so gives false, if either property is unresolved or its boxed value
                // is not exactly long or uint.
                key = new ZdoIdKey((long)ReflectionCache.ZDOIDUserIdProperty.GetValue(id), (uint)ReflectionCache.ZDOIDIdProperty.GetValue(id));
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryGetPosition(object zdo, out Vector3 position)
        {
            position = Vector3.zero;
            return NetReflection.TryRead(zdo, ReflectionCache.ZDOGetPositionMethod, ref position);
        }

        /// <summary>
        /// A hash of 0 means the ZDO has no prefab.
        /// </summary>
        internal static bool TryGetPrefabHash(object zdo, out int hash)
        {
            hash = 0;
            // hash stays 0 on failure, so a false answer always leaves 0 behind whether the read
            // failed or the ZDO had no prefab.
            return NetReflection.TryRead(zdo, ReflectionCache.ZDOGetPrefabMethod, ref hash) && hash != 0;
        }

        internal static bool TryGetOwner(object zdo, out long owner)
        {
            owner = 0;
            return NetReflection.TryRead(zdo, ReflectionCache.ZDOGetOwnerMethod, ref owner);
        }

        internal static bool IsOwner(object zdo)
        {
            bool owner = false;
            // False both when the read fails and when the ZDO is not owned; callers cannot tell
            // the two apart.
            return NetReflection.TryRead(zdo, ReflectionCache.ZDOIsOwnerMethod, ref owner) && owner;
        }

        internal static bool TryGetServerSessionId(out long sessionId)
        {
            sessionId = 0;
            try
            {
                // Invoked with no target, so this works only for a static method; an instance
                // method throws and yields false, and a zero session id also counts as none.
                object value = ReflectionCache.ZDOManGetSessionIdMethod?.Invoke(null, null);
                if (!(value is long id) || id == 0)
                    return false;
                sessionId = id;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryGetZdo(object id, out object zdo)
        {
            zdo = null;
            try
            {
                object manager = ReflectionCache.ZDOManInstanceGetter?.Invoke(null, null);
                if (manager == null || id == null || ReflectionCache.ZDOManGetZdoMethod == null)
                    return false;
                // The id must be a boxed value of the parameter's exact type, or Invoke throws and
                // the catch returns false.
                zdo = ReflectionCache.ZDOManGetZdoMethod.Invoke(manager, new[] { id });
                return zdo != null;
            }
            catch
            {
                zdo = null;
                return false;
            }
        }

        internal static IEnumerable<object> EnumeratePeers(object zdoMan)
        {
            IList peers = null;
            try
            {
                // The field is read inside try while enumeration stays outside it, because C#
                // forbids yield return inside a try block that has a catch; nothing runs until the
                // caller starts enumerating.
                peers = zdoMan == null ? null : ReflectionCache.ZDOManPeersField?.GetValue(zdoMan) as IList;
            }
            catch
            {
            }
            if (peers == null)
                yield break;
            // Enumerates the game's live list, so it must not change during enumeration or List<T>
            // throws, and that exception is not caught here.
            foreach (object peer in peers)
                yield return peer;
        }
    }

    /// <summary>
    /// Compiles a cached member into a delegate once; calls through the delegate then skip
    /// MethodInfo and FieldInfo Invoke, so callers should keep the result instead of calling these
    /// per use.
    /// </summary>
    internal static class ReflectionDelegateFactory
    {
        internal static Func<object, object> BoxedFieldGetter(FieldInfo field)
        {
            // Static fields are rejected because the lambda always reads from the instance it is
            // given.
            if (field == null || field.IsStatic)
                return null;
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            // The object is converted to the declaring type, unboxing a struct into a copy, and
            // the field value is boxed back to object; an instance of the wrong type throws
            // InvalidCastException when the delegate runs.
            return Expression.Lambda<Func<object, object>>(
                Expression.Convert(Expression.Field(Expression.Convert(instance, field.DeclaringType), field), typeof(object)),
                instance).Compile();
        }

        /// <summary>
        /// Null unless the method is a parameterless instance method returning int.
        /// </summary>
        internal static Func<object, int> Int32InstanceMethod(MethodInfo method)
        {
            // The return type must be exactly int; a method with parameters or another return type
            // gives null.
            if (method == null || method.IsStatic || method.ReturnType != typeof(int) || method.GetParameters().Length != 0)
                return null;
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            return Expression.Lambda<Func<object, int>>(
                Expression.Call(Expression.Convert(instance, method.DeclaringType), method), instance).Compile();
        }
    }
}
