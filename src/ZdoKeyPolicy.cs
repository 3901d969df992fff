/*
 * Classifies ZDO data keys by the names of the static int fields on a reflected variables type,
 * and uses those sets for culling and ownership decisions. Initialize must run first: it fills the
 * hash sets and builds compiled accessors for the reader's group parameters. ShouldNeverCull and
 * ClassifyOwnership both fail closed, treating unknown keys as never cullable and any doubt as
 * player-like.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SkadiNet
{
    internal static class ZdoKeyPolicy
    {
        /// <summary>
        /// Compiled accessors for one group type that read its Count and the Key of the item at an
        /// index without per-call reflection; the group is passed as object and cast inside.
        /// </summary>
        private sealed class GroupKeys
        {
            internal readonly Func<object, int> Count;
            internal readonly Func<object, int, int> KeyAt;
            internal GroupKeys(Type groupType)
            {
                var groupParameter = Expression.Parameter(typeof(object), "group");
                var indexParameter = Expression.Parameter(typeof(int), "index");
                var group = Expression.Convert(groupParameter, groupType);
                Count = Expression.Lambda<Func<object, int>>(Expression.Property(group, "Count"), groupParameter).Compile();
                var item = Expression.Property(group, "Item", indexParameter);
                KeyAt = Expression.Lambda<Func<object, int, int>>(Expression.Property(item, "Key"), groupParameter, indexParameter).Compile();
            }
        }

        /// <summary>
        /// A hash can sit in several sets; for example, a field name containing "rudder" is both
        /// critical and ship-like.
        /// </summary>
        private static readonly HashSet<int> KnownHashes = new HashSet<int>();
        private static readonly HashSet<int> CriticalHashes = new HashSet<int>();
        private static readonly HashSet<int> PlayerLikeHashes = new HashSet<int>();
        private static readonly HashSet<int> ShipLikeHashes = new HashSet<int>();
        private static GroupKeys[] _groups;
        private static bool _loggedClassificationFailure;

        internal static bool OwnershipReady => _groups != null;

        internal static void Initialize()
        {
            // Everything is reset first, so a repeated call rebuilds the sets and an early return
            // leaves OwnershipReady false.
            KnownHashes.Clear();
            CriticalHashes.Clear();
            PlayerLikeHashes.Clear();
            ShipLikeHashes.Clear();
            _groups = null;
            _loggedClassificationFailure = false;

            Type type = ReflectionCache.ZDOVarsType;
            if (type == null)
            {
                Plugin.Log?.LogWarning("ZDO key policy unavailable; payload reduction and adaptive ownership will fail closed.");
                return;
            }

            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(int)) continue;
                int hash;
                // Fields whose value cannot be read are skipped instead of aborting the scan.
                try { hash = (int)field.GetValue(null); }
                catch { continue; }

                KnownHashes.Add(hash);
                string name = field.Name.ToLowerInvariant();
                // Matching is by substring of the lowercased name, so "vel" also matches any name
                // that merely contains those letters.
                bool critical = name.Contains("owner") || name.Contains("target") ||
                                name.Contains("health") || name.Contains("level") ||
                                name.Contains("spawn") || name.Contains("dead") ||
                                name.Contains("attack") || name.Contains("tame") ||
                                name.Contains("rider") || name.Contains("rudder") ||
                                name.Contains("vel") || name.Contains("body");
                bool playerLike = name.Contains("player") || name.Contains("username") ||
                                  name.Contains("playername") || name.Contains("emote") ||
                                  name.Contains("hair") || name.Contains("beard") ||
                                  name.Contains("skin") || name.Contains("modelindex") ||
                                  name.Contains("gender");
                bool shipLike = name.Contains("ship") || name.Contains("rudder") ||
                                name.Contains("sail") || name.Contains("anchor") ||
                                name.Contains("waterlevel") || name.Contains("inwater") ||
                                name.Contains("forward") || name.Contains("ashlandsailer");
                if (critical) CriticalHashes.Add(hash);
                if (playerLike) PlayerLikeHashes.Add(hash);
                if (shipLike) ShipLikeHashes.Add(hash);
            }

            MethodInfo dataReader = ReflectionCache.ZDOExtraDataGetDataMethod;
            // Ownership needs known, player-like and ship-like hashes plus the reader; if any is
            // missing, _groups stays null.
            if (KnownHashes.Count == 0 || PlayerLikeHashes.Count == 0 || ShipLikeHashes.Count == 0 || dataReader == null)
            {
                Plugin.Log?.LogWarning("ZDO ownership classification is incomplete; adaptive ownership will fail closed.");
                return;
            }
            try
            {
                ParameterInfo[] parameters = dataReader.GetParameters();
                // The reader's first parameter is the id and its last is excluded, so a reader
                // with 9 parameters yields 7 groups taken from parameters 1 to 7; GetElementType
                // unwraps each by-ref parameter to its group type.
                GroupKeys[] groups = new GroupKeys[parameters.Length - 2];
                for (int index = 0; index < groups.Length; index++) groups[index] = new GroupKeys(parameters[index + 1].ParameterType.GetElementType());
                _groups = groups;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Cannot read ZDO ownership keys; adaptive ownership will fail closed: " + exception.Message);
            }
        }

        internal static bool ShouldNeverCull(int hash)
        {
            // An empty known set or an unrecognised hash keeps the key, as do critical hashes.
            if (KnownHashes.Count == 0 || !KnownHashes.Contains(hash)) return true;
            if (CriticalHashes.Contains(hash)) return true;
            return false;
        }

        /// <summary>
        /// Both outputs start false; playerLike is set true whenever the data cannot be read.
        /// </summary>
        internal static void ClassifyOwnership(object zdo, out bool playerLike, out bool shipLike)
        {
            playerLike = false; shipLike = false;
            if (!OwnershipReady || zdo == null) { playerLike = true; return; }
            object id = ZdoReflection.GetIdObject(zdo);
            if (id == null) { playerLike = true; return; }
            try
            {
                MethodInfo reader = ReflectionCache.ZDOExtraDataGetDataMethod;
                if (reader == null) { FailClassification(ref playerLike, "missing extra-data reader"); return; }
                // Reflection writes the reader's out arguments back into this array, so slot index
                // + 1 holds group index after the call.
                object[] arguments = new object[9]; arguments[0] = id;
                reader.Invoke(null, arguments);
                // Stops at the first group that reports a player-like key or a failure.
                for (int index = 0; index < _groups.Length; index++)
                    if (ClassifyGroup(index, arguments[index + 1], ref playerLike, ref shipLike)) return;
            }
            catch (Exception exception) { FailClassification(ref playerLike, exception.Message); }
        }

        /// <summary>
        /// Returns true to stop the scan; a ship-like key only sets shipLike and the loop
        /// continues, because a later player-like key takes precedence.
        /// </summary>
        private static bool ClassifyGroup(int index, object group, ref bool playerLike, ref bool shipLike)
        {
            try
            {
                GroupKeys keys = _groups[index];
                int count = keys.Count(group);
                // A negative count is treated as unreadable data.
                if (count < 0) return FailClassification(ref playerLike, "invalid extra-data group count");
                for (int item = 0; item < count; item++)
                {
                    int key = keys.KeyAt(group, item);
                    if (PlayerLikeHashes.Contains(key)) { playerLike = true; return true; }
                    if (ShipLikeHashes.Contains(key)) shipLike = true;
                }
            }
            catch (Exception exception) { return FailClassification(ref playerLike, exception.Message); }
            return false;
        }

        /// <summary>
        /// Forces playerLike, logs only the first failure after each Initialize, and returns true
        /// so callers stop scanning.
        /// </summary>
        private static bool FailClassification(ref bool playerLike, string reason)
        {
            playerLike = true;
            if (!_loggedClassificationFailure)
            {
                _loggedClassificationFailure = true;
                Plugin.Log?.LogWarning("ZDO ownership classification failed closed: " + reason);
            }
            return true;
        }
    }
}
