/*
 * Replaces the boxed equality check inside the game dictionary's SetValue, for five value types,
 * with a direct call to a typed helper. Install checks method fingerprints, verifies the IL shape
 * with Validate, caches per-type hooks and delegates in Comparison<T>, records each setter in
 * Targets and then patches it with Transpile. At run time a helper uses the typed Equals only
 * while the checks in CanOptimize pass, and otherwise calls the boxed Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace SkadiNet;

internal static class ValueComparisonOptimization
{
    private const string Owner = "zenritor.SkadiNet.value-comparison";
    /// <summary>
    /// Types, Helpers and the rows of Contracts are parallel: index i names a value type, its
    /// helper and its three expected fingerprints, e.g. index 1 is Vector3 with EqualVector.
    /// </summary>
    private static readonly Type[] Types = { typeof(float), typeof(Vector3), typeof(Quaternion), typeof(int), typeof(long) };
    private static readonly string[] Helpers = { nameof(EqualFloat), nameof(EqualVector), nameof(EqualQuaternion), nameof(EqualInt), nameof(EqualLong) };
    /// <summary>
    /// Columns follow the order of harmonyRecords in Install: SetValue, Equals(object), Equals(T);
    /// each entry must equal CandidateCacheContract.Fingerprint of that method.
    /// </summary>
    private static readonly string[,] Contracts =
    {
        { "08ADEE71EC60556319E60CD199B6298D8293C303B29BD2536A01029B39FCDB71", "34F1D388FAF97EC80AAFAD26CA8CD3DE25AB7B7580E4B7EDF2D8811EB6BA85FF", "5DFA326B387C859ADC6FD6F88FD46770386880A304007C51B104C1752FB06B0A" },
        { "B6BD9AEEEF5967E7622EFD7EDC30059C82F0BF62152C654F0A8B1C5555C5819D", "99AC1A0203B773519F978CD39075D0AC3100C41FB9B7676C88B0265CC58FD321", "AE7F2CE2125E013F48D99826E5B6765C943E79559DF9A3283C916DAD0DBDCBC1" },
        { "346582D1507D88E682EEDDF05A48DEF5BD6B540B1D3A0B10E5A1FFD2A2E3F0C7", "31EA2132576D64E2BA96335BF734B5546372AC435A2E0D50E8C5D976294EF2D8", "B9156E8D096A9F8CE0B22EC766A8E7DBA15F08A3C51BE31DF82BDC745417FBF5" },
        { "205F34DD54E7C4F6A1E9E7F20DAA75C3DB3BB4FF648FF82522D84FAB06D376FE", "D91C86E2E8FB2668A77888B3491887472339E0968A76E7999A9AEF9051F74732", "4B7CA9D9293DA8EE769683C8B755C781E311A5564CCF5C22FACBBAD91AFFDDD2" },
        { "9ADD3672728A1F2D5A920535533A9B87444020F055180F10E60F5FA55EBD545E", "72436DD4275B475EE12010ED6066C9AB07E07894E21D25CACD393261108D0C43", "BE5A1D13E70DA42C474C058CCC3F9783F483F9571D5275CEEA43FF1A35451458" }
    };
    private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(ValueComparisonOptimization), nameof(Transpile));
    private static readonly MethodInfo ObjectEquals = typeof(object).GetMethod(nameof(Equals), new[] { typeof(object) });
    /// <summary>
    /// Maps each patched setter to its index in Types; Transpile leaves any method not listed here
    /// unchanged.
    /// </summary>
    private static readonly Dictionary<MethodBase, int> Targets = new();
    private static Harmony _harmony;
    private static bool _enabled;

    internal static void Install()
    {
        // A non-null _harmony means an earlier call already ran, so repeated calls do nothing; the
        // early return for a missing SetValue leaves it null.
        if (_harmony != null) return;
        try
        {
            if (CandidateCacheContract.Fingerprint(AccessTools.DeclaredMethod(typeof(PatchManager), "ToPatchInfo")) != "32D9B3EC206625D852211C32ADFB5FCEFCA4B984E981D11AD0A71E788BD18D73") throw new InvalidOperationException("Harmony retained patch-record contract changed.");
            Type dictionary = ReflectionCache.ZPackageType?.Assembly.GetType("BinarySearchDictionary`2") ?? AccessTools.TypeByName("BinarySearchDictionary`2");
            if (dictionary == null || !dictionary.IsGenericTypeDefinition || dictionary.GetGenericArguments().Length != 2) throw new InvalidOperationException("Dictionary type unavailable.");
            if (!dictionary.GetMethods(AccessTools.allDeclared).Any(method => method.Name == "SetValue"))
            {
                Plugin.Log?.LogInfo("Using game ZDO value comparisons; the legacy dictionary SetValue method is absent.");
                return;
            }
            _harmony = new Harmony(Owner);
            for (var type = 0; type < Types.Length; type++)
            {
                MethodInfo setter = null;
                try
                {
                    Type value = Types[type];
                    setter = AccessTools.DeclaredMethod(dictionary.MakeGenericType(typeof(int), value), "SetValue", new[] { typeof(int), value });
                    MethodInfo boxed = value.GetMethod(nameof(Equals), new[] { typeof(object) });
                    MethodInfo typed = value.GetMethod(nameof(Equals), new[] { value });
                    MethodInfo[] harmonyRecords = { setter, boxed, typed };
                    // All three methods must exist, be public instance methods returning bool and
                    // match their stored fingerprint; any mismatch skips only this value type.
                    for (var harmonyRecord = 0; harmonyRecord < harmonyRecords.Length; harmonyRecord++)
                        if (harmonyRecords[harmonyRecord] == null || !harmonyRecords[harmonyRecord].IsPublic || harmonyRecords[harmonyRecord].IsStatic || harmonyRecords[harmonyRecord].ReturnType != typeof(bool) || CandidateCacheContract.Fingerprint(harmonyRecords[harmonyRecord]) != Contracts[type, harmonyRecord])
                            throw new InvalidOperationException("SetValue/Equals method contract changed.");
                    Validate(PatchProcessor.GetOriginalInstructions(setter), value);
                    AccessTools.DeclaredMethod(typeof(ValueComparisonOptimization), nameof(InitializeComparison)).MakeGenericMethod(value).Invoke(null, new object[] { boxed, typed });
                    // The setter is registered before patching so that Transpile recognises it,
                    // and so the catch below can unpatch it if Patch throws.
                    Targets[setter] = type;
                    // Priority.Last runs this transpiler after others, and Transpile keeps the
                    // body unchanged when it finds any other transpiler.
                    _harmony.Patch(setter, transpiler: new HarmonyMethod(Rewrite) { priority = Priority.Last });
                }
                catch (Exception exception)
                {
                    if (setter != null && Targets.ContainsKey(setter)) { _harmony.Unpatch(setter, Rewrite); Targets.Remove(setter); }
                    Plugin.Log?.LogWarning($"Skipped {Types[type].Name} value comparison optimization: {exception.Message}");
                }
            }
            _enabled = Targets.Count > 0;
            if (_enabled) Plugin.Log?.LogInfo($"Installed allocation-reduced value comparisons for {Targets.Count} dictionary types.");
        }
        catch (Exception exception)
        {
            Shutdown();
            Plugin.Log?.LogWarning($"Skipped value comparison optimization; original dictionaries remain active: {exception.Message}");
        }
    }

    internal static void Shutdown()
    {
        // Cleared first so helpers already in patched code fall back to the boxed Equals even if
        // unpatching fails.
        _enabled = false;
        try { _harmony?.UnpatchSelf(); _harmony = null; Targets.Clear(); }
        catch (Exception exception) { Plugin.Log?.LogWarning($"Value comparison optimization is inactive; cleanup failed: {exception.Message}"); }
    }

    private delegate bool BoxedEquals<T>(ref T left, object right);

    /// <summary>
    /// Static generic class that holds one set of fields per value type, filled by
    /// InitializeComparison.
    /// </summary>
    private static class Comparison<T>
    {
        internal static PatchInfo ObjectHooks;
        internal static PatchInfo TypedHooks;
        /// <summary>
        /// Open instance delegate over T's Equals(object): its first argument is the receiver by
        /// reference, and passing the value boxes it, so calls go through the original method.
        /// </summary>
        internal static BoxedEquals<T> Boxed;
    }

    private static void InitializeComparison<T>(MethodInfo boxed, MethodInfo typed)
    {
        Comparison<T>.ObjectHooks = PatchManager.ToPatchInfo(boxed);
        Comparison<T>.TypedHooks = PatchManager.ToPatchInfo(typed);
        Comparison<T>.Boxed = (BoxedEquals<T>)Delegate.CreateDelegate(typeof(BoxedEquals<T>), boxed);
    }

    /// <summary>
    /// A null PatchInfo counts as not empty, so missing hook data disables the typed path.
    /// </summary>
    private static bool Empty(PatchInfo state) => state != null && state.prefixes.Length == 0 && state.postfixes.Length == 0 && state.transpilers.Length == 0 && state.finalizers.Length == 0 && state.ilmanipulators.Length == 0;
    /// <summary>
    /// Evaluated on every helper call, so the config value, _enabled and the stored hook records
    /// are read each time.
    /// </summary>
    private static bool CanOptimize<T>() => _enabled && (ModConfig.Enabled?.Value ?? false) && Empty(Comparison<T>.ObjectHooks) && Empty(Comparison<T>.TypedHooks);

    /// <summary>
    /// Each helper takes the element by reference and the new value, matching the stack left by
    /// ldelema and ldarg_2 once box and the constrained prefix are gone.
    /// </summary>
    private static bool EqualFloat(ref float left, float right) => CanOptimize<float>() ? left.Equals(right) : Comparison<float>.Boxed(ref left, right);
    private static bool EqualVector(ref Vector3 left, Vector3 right) => CanOptimize<Vector3>() ? left.Equals(right) : Comparison<Vector3>.Boxed(ref left, right);
    private static bool EqualQuaternion(ref Quaternion left, Quaternion right) => CanOptimize<Quaternion>() ? left.Equals(right) : Comparison<Quaternion>.Boxed(ref left, right);
    private static bool EqualInt(ref int left, int right) => CanOptimize<int>() ? left.Equals(right) : Comparison<int>.Boxed(ref left, right);
    private static bool EqualLong(ref long left, long right) => CanOptimize<long>() ? left.Equals(right) : Comparison<long>.Boxed(ref left, right);

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = instructions.ToList();
        try
        {
            // Returns the body unchanged for methods not in Targets, and when IL manipulators or a
            // transpiler other than this one are present, since the instruction sequence could
            // then differ.
            if (!Targets.TryGetValue(__originalMethod, out int type)) return code;
            PatchInfo patches = PatchManager.GetPatchInfo(__originalMethod);
            if (patches != null && (patches.ilmanipulators.Length != 0 || patches.transpilers.Any(patch => patch.owner != Owner || patch.PatchMethod != Rewrite))) return code;
            int match = Validate(code, Types[type]);
            // Edits new CodeInstruction objects rather than the validated list; turning box and
            // constrained into nop keeps every index, and callvirt object.Equals becomes a call to
            // the helper at the same type index.
            List<CodeInstruction> copy = code.Select(instruction => new CodeInstruction(instruction)).ToList();
            copy[match].opcode = OpCodes.Nop; copy[match].operand = null;
            copy[match + 1].opcode = OpCodes.Nop; copy[match + 1].operand = null;
            copy[match + 2].opcode = OpCodes.Call; copy[match + 2].operand = AccessTools.DeclaredMethod(typeof(ValueComparisonOptimization), Helpers[type]);
            return copy;
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning($"Value comparison body changed; retained original/current body: {exception.Message}");
            return code;
        }
    }

    /// <summary>
    /// Runs at install on the original IL and again inside Transpile on the current IL; returns the
    /// index of the box instruction.
    /// </summary>
    internal static int Validate(List<CodeInstruction> code, Type value)
    {
        if (!Types.Contains(value) || code.Any(instruction => instruction.blocks.Count > 0))
            throw new InvalidOperationException("Unsupported value or exception region.");
        // Scans every start index that leaves two following instructions for the exact box T;
        // constrained. T; callvirt object.Equals(object) triple, and requires exactly one match.
        int[] matches = Enumerable.Range(0, Math.Max(0, code.Count - 2)).Where(i => code[i].opcode == OpCodes.Box && Equals(code[i].operand, value) && code[i + 1].opcode == OpCodes.Constrained && Equals(code[i + 1].operand, value) && code[i + 2].opcode == OpCodes.Callvirt && Equals(code[i + 2].operand, ObjectEquals)).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("Expected exactly one boxed equality site.");
        int start = matches[0];
        // Before the box, readonly. ldelema T pushes the stored element's address and ldarg_2 the
        // new value; after it, brfalse skips ldc.i4.0 and ret, so SetValue returns false when the
        // values are equal. No labels from ldelema through callvirt, so no branch lands inside the
        // rewritten span.
        bool stackOk = start >= 4 && start + 5 < code.Count && code[start - 1].opcode == OpCodes.Ldarg_2 && code[start - 2].opcode == OpCodes.Ldelema && Equals(code[start - 2].operand, value) && code[start - 3].opcode == OpCodes.Readonly && (code[start + 3].opcode == OpCodes.Brfalse || code[start + 3].opcode == OpCodes.Brfalse_S) && code[start + 4].opcode == OpCodes.Ldc_I4_0 && code[start + 5].opcode == OpCodes.Ret && Enumerable.Range(start - 2, 5).All(i => code[i].labels.Count == 0);
        if (!stackOk) throw new InvalidOperationException("Equality stack, branch or label contract changed.");
        return start;
    }
}
