/*
 * Two Harmony transpilers add timing and count probes to a ZDO send method and to the sync-list
 * builder that it calls. A shared helper class matches and edits their IL. Each transpiler first
 * checks the exact instruction shape around its anchor calls. If a check fails or throws, it logs
 * a warning and returns the instructions unchanged, and its availability flag stays false. On
 * success, the send patch wraps list building, package assembly and the RPC handoff in phases 0, 3
 * and 4 and reports candidate and package counts. The candidate patch wraps the gather and sort
 * calls in phases 1 and 2.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace SkadiNet
{
    [HarmonyPatch]
    internal static class SchedulerSendDiagnosticsPatch
    {
        /// <summary>
        /// Per-thread snapshot written by CandidatesBuilt and read by PackageComplete, so the
        /// candidate callback must run before the package callback on the same thread.
        /// </summary>
        [ThreadStatic]
        private static int _candidateCount;
        [ThreadStatic]
        private static int _sentBefore;
        /// <summary>
        /// Delegate for the package Size method, assigned only after a successful rewrite;
        /// PackageComplete reports nothing while it is null.
        /// </summary>
        private static Func<object, int> _packageSize;

        private static MethodBase TargetMethod()
        {
            return ReflectionCache.SendZDOsMethod;
        }

        /// <summary>
        /// Accepts the target only as an instance method on the ZDOMan type that returns bool and
        /// takes two parameters, the second a bool, and only when the list-building method is
        /// resolved. The short-circuit keeps parameters from being read when method is null.
        /// </summary>
        private static bool Prepare()
        {
            var method = ReflectionCache.SendZDOsMethod;
            var parameters = method?.GetParameters();
            return method != null && !method.IsStatic && method.ReturnType == typeof(bool) &&
                method.DeclaringType == ReflectionCache.ZDOManType && parameters.Length == 2 &&
                parameters[1].ParameterType == typeof(bool) && ReflectionCache.ZDOManCreateSyncListMethod != null;
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = new List<CodeInstruction>(instructions);
            // Cleared first so that any skipped or failed rewrite leaves detail hooks marked
            // unavailable; it is set true only once the edited list is built.
            SchedulerDiagnostics.SendDetailHooksAvailable = false;
            try
            {
                // Repeats the signature check before the parameter types are read below.
                if (!Prepare()) return Skip(original, "target signature changed");
                // Nops are dropped so that the fixed offsets below line up; the entries are still
                // the instances in original, which is what Insert keys on.
                var codes = original.FindAll(c => c.opcode != OpCodes.Nop);
                var zdoManType = ReflectionCache.ZDOManType;
                var packageType = ReflectionCache.ZPackageType;
                var tempField = AccessTools.Field(zdoManType, "m_tempToSync");
                var sentField = AccessTools.Field(zdoManType, "m_zdosSent");
                var invalidSectorField = AccessTools.Field(ReflectionCache.SendZDOsMethod.GetParameters()[0].ParameterType, "m_invalidSector");
                var countGetter = tempField == null ? null : AccessTools.PropertyGetter(tempField.FieldType, "Count");
                var invalidCountGetter = invalidSectorField == null ? null : AccessTools.PropertyGetter(invalidSectorField.FieldType, "Count");
                var packageSizeMethod = packageType == null ? null : AccessTools.Method(packageType, "Size", Type.EmptyTypes);
                var packageConstructor = packageType?.GetConstructor(Type.EmptyTypes);
                var handoffMethod = ReflectionCache.ZRpcInvokeMethod;
                var createList = SchedulerDiagnosticIl.UniqueCall(codes, ReflectionCache.ZDOManCreateSyncListMethod);
                var handoff = SchedulerDiagnosticIl.UniqueCall(codes, handoffMethod);
                // Every member the probes read must resolve with the expected types, and both
                // anchor calls must occur exactly once, with room for twelve instructions after
                // the list call and seven before the RPC call.
                if (tempField == null || !typeof(System.Collections.IList).IsAssignableFrom(tempField.FieldType) ||
                    sentField?.FieldType != typeof(int) || invalidSectorField == null ||
                    countGetter?.ReturnType != typeof(int) || invalidCountGetter?.ReturnType != typeof(int) ||
                    packageSizeMethod?.ReturnType != typeof(int) || packageSizeMethod.IsStatic ||
                    packageConstructor == null || createList < 0 || createList + 12 >= codes.Count || handoff < 8)
                    return Skip(original, "candidate/package members changed");
                // Index of the package constructor that both guard branches jump to; createList +
                // 12 must store its result, and that local's index is kept in candidatesLocal.
                var noChange = createList + 11;
                var candidatesLocal = SchedulerDiagnosticIl.LocalIndex(codes[createList + 12], false);
                // Expected guard: if m_tempToSync.Count or the first argument's
                // m_invalidSector.Count is nonzero, jump to the constructor; otherwise load 0 and
                // return, so the method returns false when nothing changed.
                if (codes[createList + 1].opcode != OpCodes.Ldarg_0 ||
                    !codes[createList + 2].LoadsField(tempField) || !codes[createList + 3].Calls(countGetter) ||
                    !SchedulerDiagnosticIl.BranchesTo(codes[createList + 4], codes[noChange], OpCodes.Brtrue, OpCodes.Brtrue_S) ||
                    codes[createList + 5].opcode != OpCodes.Ldarg_1 ||
                    !codes[createList + 6].LoadsField(invalidSectorField) || !codes[createList + 7].Calls(invalidCountGetter) ||
                    !SchedulerDiagnosticIl.BranchesTo(codes[createList + 8], codes[noChange], OpCodes.Brtrue, OpCodes.Brtrue_S) ||
                    !codes[createList + 9].LoadsConstant(0L) || codes[createList + 10].opcode != OpCodes.Ret ||
                    codes[noChange].opcode != OpCodes.Newobj || !Equals(codes[noChange].operand, packageConstructor) ||
                    candidatesLocal < 0)
                    return Skip(original, "no-change guard changed");
                // Finds the single store to m_zdosSent; a second store makes the position
                // ambiguous and aborts.
                int serializedCounter = -1;
                for (int i = 0; i < codes.Count; i++)
                    if (codes[i].opcode == OpCodes.Stfld && Equals(codes[i].operand, sentField))
                    {
                        if (serializedCounter >= 0) return Skip(original, "ambiguous sent counter");
                        serializedCounter = i;
                    }
                // The store must come from m_zdosSent = m_zdosSent + 1, and its five-instruction
                // pattern must start after the constructor and its local store, hence the minimum
                // of noChange + 6.
                if (serializedCounter < noChange + 6 || codes[serializedCounter - 5].opcode != OpCodes.Ldarg_0 ||
                    codes[serializedCounter - 4].opcode != OpCodes.Ldarg_0 || !codes[serializedCounter - 3].LoadsField(sentField) ||
                    !codes[serializedCounter - 2].LoadsConstant(1L) || codes[serializedCounter - 1].opcode != OpCodes.Add)
                    return Skip(original, "serialized counter update changed");
                // The element type comes from the temp list's first generic argument; a
                // non-generic list leaves serialize null and fails the next check.
                var elementType = tempField.FieldType.IsGenericType ? tempField.FieldType.GetGenericArguments()[0] : null;
                var serialize = elementType == null ? null : AccessTools.Method(elementType, "Serialize", new[] { packageType });
                var packageWrite = AccessTools.Method(packageType, "Write", new[] { packageType });
                var serializeIndex = SchedulerDiagnosticIl.UniqueCall(codes, serialize);
                var writeIndex = SchedulerDiagnosticIl.UniqueCall(codes, packageWrite);
                // Expected per-item shape: load local X, call Serialize(X), load the constructed
                // package, load X, call Write(X). All of it must lie between the constructor and
                // the counter update, so each item is serialized into X and then written into the
                // outer package.
                if (serialize?.ReturnType != typeof(void) || serializeIndex <= noChange ||
                    serializeIndex >= serializedCounter || writeIndex != serializeIndex + 3 ||
                    writeIndex >= serializedCounter || SchedulerDiagnosticIl.LocalIndex(codes[serializeIndex + 1], true) != candidatesLocal ||
                    SchedulerDiagnosticIl.LocalIndex(codes[serializeIndex - 1], true) < 0 ||
                    SchedulerDiagnosticIl.LocalIndex(codes[serializeIndex - 1], true) != SchedulerDiagnosticIl.LocalIndex(codes[serializeIndex + 2], true))
                    return Skip(original, "serialization/package/counter sequence changed");
                // Scans between the counter update and the RPC call for one sequence: load the
                // package, ldsfld ZDOID.None, call Write(ZDOID). The bound keeps the Write call
                // before the RPC. sentinel ends as the index of that call, and a second match
                // aborts.
                int sentinel = -1;
                for (int i = serializedCounter + 1; i + 2 < handoff; i++)
                {
                    var field = codes[i + 1].operand as FieldInfo;
                    if (field == null || codes[i + 1].opcode != OpCodes.Ldsfld || field.Name != "None" ||
                        field.DeclaringType?.Name != "ZDOID") continue;
                    var write = AccessTools.Method(packageType, "Write", new[] { field.FieldType });
                    if (SchedulerDiagnosticIl.LocalIndex(codes[i], true) != candidatesLocal || write == null || !codes[i + 2].Calls(write) || sentinel >= 0)
                        return Skip(original, "package sentinel changed");
                    sentinel = i + 2;
                }
                // The package local must be passed as the single element of a new object[] that
                // follows the string "ZDOData" immediately before the RPC call.
                if (sentinel < 0 || handoff <= sentinel || codes[handoff - 7].opcode != OpCodes.Ldstr ||
                    !Equals(codes[handoff - 7].operand, "ZDOData") || !codes[handoff - 6].LoadsConstant(1L) ||
                    codes[handoff - 5].opcode != OpCodes.Newarr || !Equals(codes[handoff - 5].operand, typeof(object)) ||
                    codes[handoff - 4].opcode != OpCodes.Dup || !codes[handoff - 3].LoadsConstant(0L) ||
                    SchedulerDiagnosticIl.LocalIndex(codes[handoff - 2], true) != candidatesLocal ||
                    codes[handoff - 1].opcode != OpCodes.Stelem_Ref)
                    return Skip(original, "final package/RPC handoff changed");
                // Built before any edits, so a missing accessor still returns the untouched
                // instructions.
                var size = ReflectionDelegateFactory.Int32InstanceMethod(packageSizeMethod);
                if (size == null) return Skip(original, "package size accessor unavailable");
                // Probe tables keyed by original instruction instance; before entries take over
                // that instruction's labels, and after entries follow it.
                var before = new Dictionary<CodeInstruction, CodeInstruction[]>();
                var after = new Dictionary<CodeInstruction, CodeInstruction[]>();
                // Phase 0 begins just before the list call, and CandidatesBuilt ends it.
                before.Add(codes[createList], SchedulerDiagnosticIl.Phase(true, 0));
                after.Add(codes[createList], new[] {
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, tempField),
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, sentField),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SchedulerSendDiagnosticsPatch), nameof(CandidatesBuilt)))});
                // This load of 0 is reached only when both guard branches fall through, so the
                // outcome is recorded only on the early return.
                before.Add(codes[createList + 9], new[] { new CodeInstruction(OpCodes.Ldstr, "no-changes"),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SchedulerDiagnostics), nameof(SchedulerDiagnostics.RecordOutcome))) });
                // The guard branches target the constructor, so moving its label onto this probe
                // starts phase 3 on both jump paths.
                before.Add(codes[noChange], SchedulerDiagnosticIl.Phase(true, 3));
                // After the sentinel write, the package and the current counter go to
                // PackageComplete, which ends phase 3.
                after.Add(codes[sentinel], new[] {
                    new CodeInstruction(OpCodes.Ldloc, candidatesLocal), new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, sentField),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SchedulerSendDiagnosticsPatch), nameof(PackageComplete)))});
                // Phase 4 brackets only the RPC invoke call itself.
                before.Add(codes[handoff], SchedulerDiagnosticIl.Phase(true, 4));
                after.Add(codes[handoff], SchedulerDiagnosticIl.Phase(false, 4));
                var result = SchedulerDiagnosticIl.Insert(original, before, after);
                _packageSize = size;
                SchedulerDiagnostics.SendDetailHooksAvailable = true;
                return result;
            }
            catch (Exception e) { return Skip(original, e.Message); }
        }

        /// <summary>
        /// Runs right after the list call with m_tempToSync and m_zdosSent, and records the
        /// candidate count (0 for a null list) and the counter baseline for PackageComplete. While
        /// diagnostics are inactive it returns at once and keeps the earlier snapshot.
        /// </summary>
        private static void CandidatesBuilt(System.Collections.IList candidates, int sent)
        {
            if (!SchedulerDiagnostics.Active) return;
            try { SchedulerDiagnostics.EndPhase(0); _candidateCount = candidates?.Count ?? 0; _sentBefore = sent; SchedulerDiagnostics.CandidateListBuilt(_candidateCount); }
            catch { /* Telemetry must never alter packet assembly. */ }
        }

        /// <summary>
        /// Serialized items are the counter growth since CandidatesBuilt, and the rest are unsent.
        /// For example, a baseline of 100, a counter of 130 and 50 candidates give 30 serialized
        /// and 20 unsent. A negative result or one above the candidate count drops the report,
        /// after phase 3 has already ended.
        /// </summary>
        private static void PackageComplete(object package, int sent)
        {
            if (!SchedulerDiagnostics.Active) return;
            try
            {
                SchedulerDiagnostics.EndPhase(3);
                int serialized = sent - _sentBefore;
                if (serialized < 0 || serialized > _candidateCount || _packageSize == null) return;
                SchedulerDiagnostics.PackageBuilt(_packageSize(package), serialized, _candidateCount - serialized);
            }
            catch { /* Telemetry must never alter packet assembly. */ }
        }

        /// <summary>
        /// Logs the reason and hands back the instructions as received, so the send method runs
        /// without probes.
        /// </summary>
        private static IEnumerable<CodeInstruction> Skip(List<CodeInstruction> original, string reason)
        {
            Plugin.Log?.LogWarning($"Skipped detailed SendZDOs instrumentation: {reason}. Original sender remains active.");
            return original;
        }
    }

    /// <summary>
    /// Times the sector gather and the global sort inside the list-building method as phases 1 and
    /// 2; when both patches apply, these run inside phase 0, which surrounds the call to that
    /// method.
    /// </summary>
    [HarmonyPatch]
    internal static class SchedulerCandidateDiagnosticsPatch
    {
        private static MethodBase TargetMethod()
        {
            return ReflectionCache.ZDOManCreateSyncListMethod;
        }

        /// <summary>
        /// Skipped when the list-building method was not resolved.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = new List<CodeInstruction>(instructions);
            // Same pattern as the send patch: the flag becomes true only after the edited list is
            // built.
            SchedulerDiagnostics.CandidateHooksAvailable = false;
            try
            {
                var sectorGather = ReflectionCache.ZDOManFindSectorObjectsMethod;
                var globalSort = ReflectionCache.ZDOManServerSortSendZdosMethod;
                var gather = SchedulerDiagnosticIl.UniqueCall(original, sectorGather);
                var sort = SchedulerDiagnosticIl.UniqueCall(original, globalSort);
                // Both anchors must be single calls to non-static void methods on ZDOMan, with
                // gather before sort, so each probe pair brackets exactly one call.
                if (gather < 0 || sort <= gather || sectorGather.ReturnType != typeof(void) ||
                    globalSort.ReturnType != typeof(void) || sectorGather.DeclaringType != ReflectionCache.ZDOManType ||
                    globalSort.DeclaringType != ReflectionCache.ZDOManType || sectorGather.IsStatic || globalSort.IsStatic)
                    return Skip(original, "gather/sort anchors changed");
                // Candidate assembly and the early no-change return remain untouched; only their boundaries are measured.
                var before = new Dictionary<CodeInstruction, CodeInstruction[]> {
                    { original[gather], SchedulerDiagnosticIl.Phase(true, 1) }, { original[sort], SchedulerDiagnosticIl.Phase(true, 2) } };
                var after = new Dictionary<CodeInstruction, CodeInstruction[]> {
                    { original[gather], SchedulerDiagnosticIl.Phase(false, 1) }, { original[sort], SchedulerDiagnosticIl.Phase(false, 2) } };
                var result = SchedulerDiagnosticIl.Insert(original, before, after);
                SchedulerDiagnostics.CandidateHooksAvailable = true;
                return result;
            }
            catch (Exception e) { return Skip(original, e.Message); }
        }

        private static IEnumerable<CodeInstruction> Skip(List<CodeInstruction> original, string reason)
        {
            Plugin.Log?.LogWarning($"Skipped detailed candidate instrumentation: {reason}. Original candidate selection remains active.");
            return original;
        }
    }

    internal static class SchedulerDiagnosticIl
    {
        /// <summary>
        /// Returns the index of the only instruction that calls method, or -1 when method is null,
        /// is never called or is called more than once; callers treat repeats as a changed shape.
        /// </summary>
        internal static int UniqueCall(List<CodeInstruction> codes, MethodInfo method)
        {
            if (method == null) return -1;
            int found = -1;
            for (int i = 0; i < codes.Count; i++)
                if (codes[i].Calls(method)) { if (found >= 0) return -1; found = i; }
            return found;
        }

        /// <summary>
        /// Two instructions that push the phase number and then call BeginPhase or EndPhase.
        /// </summary>
        internal static CodeInstruction[] Phase(bool begin, int phase)
        {
            return new[] { new CodeInstruction(OpCodes.Ldc_I4, phase), new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(SchedulerDiagnostics), begin ? nameof(SchedulerDiagnostics.BeginPhase) : nameof(SchedulerDiagnostics.EndPhase))) };
        }

        /// <summary>
        /// True when the branch uses either given opcode and its label is attached to target; it
        /// compares labels, not positions.
        /// </summary>
        internal static bool BranchesTo(CodeInstruction branch, CodeInstruction target, OpCode longForm, OpCode shortForm)
        {
            return (branch.opcode == longForm || branch.opcode == shortForm) && branch.operand is Label label && target.labels.Contains(label);
        }

        /// <summary>
        /// Returns the local slot that an ldloc form (load) or stloc form reads or writes. It
        /// covers the 0 to 3 shorthands and operands given as a LocalBuilder, int, byte or short,
        /// so Stloc_S with a LocalBuilder at index 5 gives 5. Any other instruction, ldloca
        /// included, gives -1.
        /// </summary>
        internal static int LocalIndex(CodeInstruction code, bool load)
        {
            var opcode = code.opcode;
            if (opcode == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
            if (opcode == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
            if (opcode == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
            if (opcode == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
            if (opcode != (load ? OpCodes.Ldloc : OpCodes.Stloc) &&
                opcode != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S)) return -1;
            if (code.operand is LocalBuilder builder) return builder.LocalIndex;
            if (code.operand is int index) return index;
            return code.operand is byte small ? small : code.operand is short tiny ? tiny : -1;
        }

        /// <summary>
        /// Rebuilds the list, putting each prefix before and each suffix after the instruction that
        /// is found by reference in the tables.
        /// </summary>
        internal static List<CodeInstruction> Insert(List<CodeInstruction> original,
            Dictionary<CodeInstruction, CodeInstruction[]> before,
            Dictionary<CodeInstruction, CodeInstruction[]> after)
        {
            var result = new List<CodeInstruction>();
            foreach (var code in original)
            {
                var moved = new CodeInstruction(code);
                if (before.TryGetValue(code, out var prefix))
                {
                    // Labels and exception-block markers move onto the first probe instruction, so
                    // jumps and block starts aimed at the original now run the probe first.
                    prefix[0].labels.AddRange(moved.labels);
                    prefix[0].blocks.AddRange(moved.blocks);
                    moved.labels.Clear();
                    moved.blocks.Clear();
                    result.AddRange(prefix);
                }
                result.Add(moved);
                // Suffix instructions carry no labels and are reached only by falling through the
                // original instruction.
                if (after.TryGetValue(code, out var suffix)) result.AddRange(suffix);
            }
            return result;
        }
    }
}
