/*
 * Holds back small creature position, velocity and tilt updates for a short while, and patches
 * three game sync methods so that their ZDO writes and cache stores go through that decision.
 * CreatureSyncState keeps one pending flag and start time per channel, indexed by
 * CreatureSyncChannel, and resets whenever the ZDO, owner or owner revision changes. The patch
 * class replaces each anchored write call with a replacement that also receives the method's first
 * argument, and each anchored cache field store with a call; everything else in the methods is
 * left alone. When an anchor is missing or appears twice, that method keeps its original IL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SkadiNet
{
    /// <summary>
    /// One creature's held-back writes. A held channel is pending: the game's cache keeps the old
    /// value, so the game offers the write again until it is released.
    /// </summary>
    internal sealed class CreatureSyncState
    {
        /// <summary>
        /// Hold limits in seconds, compared with the realtime passed to Suppress. For example, a
        /// hold started at 10.0 is released by the first call at or after 10.2 while moving, or at
        /// or after 10.5 otherwise.
        /// </summary>
        private const double MovingHoldSeconds = 0.2;
        private const double IdleHoldSeconds = 0.5;
        /// <summary>
        /// Indexed by (int)CreatureSyncChannel, so the length must match the enum's four values.
        /// </summary>
        private readonly bool[] _pending = new bool[4];
        /// <summary>
        /// Meaningful only while the matching _pending entry is true. It is left stale when a hold
        /// clears.
        /// </summary>
        private readonly double[] _pendingSince = new double[4];
        /// <summary>
        /// False until the first Identify, so the first call always takes the reset path.
        /// </summary>
        private bool _identified;
        private ZdoIdKey _id;
        private long _owner;
        private ushort _ownerRevision;

        /// <summary>
        /// A different ZDO, owner or owner revision starts the state fresh.
        /// </summary>
        internal void Identify(ZdoIdKey id, long owner, ushort ownerRevision)
        {
            if (_identified && _id.Equals(id) && _owner == owner && _ownerRevision == ownerRevision)
                return;
            _identified = true;
            _id = id;
            _owner = owner;
            _ownerRevision = ownerRevision;
            // Only the pending flags are cleared. Start times are overwritten when a channel next
            // becomes pending.
            Array.Clear(_pending, 0, _pending.Length);
        }

        /// <summary>
        /// True holds the write back. A change that is not small, a creature that stopped, or a
        /// hold that lasted long enough (shorter while moving) releases it.
        /// </summary>
        internal bool Suppress(CreatureSyncChannel channel, bool moving, bool stopped, bool small, double now)
        {
            int index = (int)channel;
            // A large change or a stopped creature is written at once and also drops any hold in
            // progress, so the next small change starts a new timer.
            if (!small || stopped)
            {
                _pending[index] = false;
                return false;
            }
            // The first small change starts the hold and is suppressed.
            if (!_pending[index])
            {
                _pending[index] = true;
                _pendingSince[index] = now;
                return true;
            }
            // Example: with a hold pending since 3.0 while moving, a call at 3.15 keeps
            // suppressing. A call at 3.2 releases the write and clears the pending flag, so the
            // next small change starts a new hold.
            if (now - _pendingSince[index] >= (moving ? MovingHoldSeconds : IdleHoldSeconds))
            {
                _pending[index] = false;
                return false;
            }
            return true;
        }

        internal bool HasPending(CreatureSyncChannel channel) => _pending[(int)channel];

        /// <summary>
        /// Clears only the position and transform velocity channels. Body velocity and tilt holds
        /// carry on.
        /// </summary>
        internal void ResetTransform()
        {
            _pending[(int)CreatureSyncChannel.Position] = false;
            _pending[(int)CreatureSyncChannel.TransformVelocity] = false;
        }
    }

    /// <summary>
    /// Routes the ZDO writes and cache stores of ZSyncTransform.OwnerSync, Character.SyncVelocity and
    /// Character.UpdateGroundTilt through CreatureSyncReduction.
    /// </summary>
    [HarmonyPatch]
    internal static class CreatureSyncReductionPatch
    {
        /// <summary>
        /// Harmony skips all three targets unless CreatureSyncReduction reports Ready.
        /// </summary>
        private static bool Prepare() => CreatureSyncReduction.Ready;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return CreatureSyncReduction.OwnerSyncMethod;
            yield return CreatureSyncReduction.SyncVelocityMethod;
            yield return CreatureSyncReduction.GroundTiltMethod;
        }

        /// <summary>
        /// __originalMethod tells which of the three targets is being rewritten, and so which write
        /// and store anchors apply.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var original = new List<CodeInstruction>(instructions);
            try
            {
                // Each write: the ZDO call, the ZDOVars key it writes (none for SetPosition) and
                // its replacement. Each store: the cache field and its replacement.
                (MethodInfo call, FieldInfo key, string write)[] writes;
                (FieldInfo field, string cache)[] stores;
                if (__originalMethod == CreatureSyncReduction.OwnerSyncMethod)
                {
                    writes = new[] { (CreatureSyncReduction.SetPositionMethod, (FieldInfo)null, nameof(CreatureSyncReduction.WritePosition)),
                        (CreatureSyncReduction.SetVectorMethod, CreatureSyncReduction.VelocityHashField, nameof(CreatureSyncReduction.WriteTransformVelocity)) };
                    stores = new[] { (CreatureSyncReduction.PositionCacheField, nameof(CreatureSyncReduction.CachePosition)),
                        (CreatureSyncReduction.TransformVelocityCacheField, nameof(CreatureSyncReduction.CacheTransformVelocity)) };
                }
                else if (__originalMethod == CreatureSyncReduction.SyncVelocityMethod)
                {
                    writes = new[] { (CreatureSyncReduction.SetVectorMethod, CreatureSyncReduction.BodyVelocityHashField, nameof(CreatureSyncReduction.WriteBodyVelocity)) };
                    stores = new[] { (CreatureSyncReduction.BodyVelocityCacheField, nameof(CreatureSyncReduction.CacheBodyVelocity)) };
                }
                else
                {
                    // Any target other than the first two can only be GroundTiltMethod, the last
                    // one TargetMethods yields.
                    writes = new[] { (CreatureSyncReduction.SetQuaternionMethod, CreatureSyncReduction.TiltHashField, nameof(CreatureSyncReduction.WriteTilt)) };
                    stores = new[] { (CreatureSyncReduction.TiltCacheField, nameof(CreatureSyncReduction.CacheTilt)) };
                }

                // Maps each anchored original instruction to the instructions that take its place.
                var replacements = new Dictionary<CodeInstruction, CodeInstruction[]>();
                foreach (var (call, key, write) in writes)
                {
                    // Unique returns -1 both when the call is absent and when it appears more than
                    // once, so either case skips the method.
                    int at = Unique(original, c => c.Calls(call));
                    // The key must be loaded once, before the write, as the write's first argument.
                    if (at < 0 || key != null && !(Unique(original, c => c.LoadsField(key)) is int load && load >= 0 && load < at))
                        return Skip(original, __originalMethod, call.Name + " anchor changed");
                    // The original call's arguments are already on the stack. Pushing argument 0
                    // after them means the replacement receives those arguments followed by that
                    // value, so its signature must match this stack layout.
                    replacements[original[at]] = new[] { new CodeInstruction(OpCodes.Ldarg_0), Call(write) };
                }
                foreach (var (field, cache) in stores)
                {
                    // At a Stfld the stack holds the target object and the value. The replacement
                    // call consumes both in place of the store.
                    int at = Unique(original, c => c.opcode == OpCodes.Stfld && Equals(c.operand, field));
                    if (at < 0)
                        return Skip(original, __originalMethod, field.Name + " store changed");
                    replacements[original[at]] = new[] { Call(cache) };
                }

                // The capacity allows for the extra instruction that each write replacement adds.
                var result = new List<CodeInstruction>(original.Count + writes.Length);
                foreach (CodeInstruction code in original)
                {
                    if (!replacements.TryGetValue(code, out CodeInstruction[] replacement))
                    {
                        result.Add(code);
                        continue;
                    }
                    // Labels and exception blocks move to the first replacement instruction, so
                    // branches into the old instruction still land on its replacement.
                    replacement[0].MoveLabelsFrom(code).MoveBlocksFrom(code);
                    result.AddRange(replacement);
                }
                return result;
            }
            catch (Exception ex)
            {
                return Skip(original, __originalMethod, ex.Message);
            }
        }

        /// <summary>
        /// Returns the index of the single match, or -1 when there are no matches or several.
        /// </summary>
        private static int Unique(List<CodeInstruction> codes, Func<CodeInstruction, bool> match)
        {
            int found = -1;
            for (int i = 0; i < codes.Count; i++)
                if (match(codes[i]))
                {
                    if (found >= 0)
                        return -1;
                    found = i;
                }
            return found;
        }

        private static CodeInstruction Call(string name)
        {
            return new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(CreatureSyncReduction), name));
        }

        private static IEnumerable<CodeInstruction> Skip(List<CodeInstruction> original, MethodBase method, string reason)
        {
            Plugin.Log?.LogWarning($"Skipped creature sync reduction in {method?.Name}: {reason}. Original writes remain active.");
            return original;
        }
    }
}
