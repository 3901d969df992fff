/*
 * Rewrites the body of the ZDO type's Deserialize method at runtime with a Harmony transpiler. Its
 * seven generic ZDODataHelper.ReadData calls stop building a reader delegate and a setter delegate
 * on each call and instead go to readers compiled once per value type. Install resolves and checks
 * every reflected member and the unpatched IL, then patches. The emitted body calls CanOptimize
 * first and then runs either a rewritten copy of the body or an unchanged copy. Any failure
 * unpatches, logs a warning and leaves the original deserialization running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace SkadiNet;

internal static class DeserializeReaderOptimization
{
    private const string Owner = "zenritor.SkadiNet.deserialize-readers";
    /// <summary>
    /// ValueTypes and ReaderNames are parallel arrays, and _readers, _setters and _originalHelpers
    /// use the same index. Validate maps a ReadData call's type argument to that index with
    /// Array.IndexOf, so the order of these arrays ties each type to its reader and setter.
    /// </summary>
    private static readonly Type[] ValueTypes =
        { typeof(float), typeof(Vector3), typeof(Quaternion), typeof(int), typeof(long), typeof(string), typeof(byte[]) };
    private static readonly string[] ReaderNames =
        { "ReadSingle", "ReadVector3", "ReadQuaternion", "ReadInt", "ReadLong", "ReadString", "ReadByteArray" };
    /// <summary>
    /// These are handles to this class's own methods, used in three roles: the transpiler, the
    /// check emitted at the head of the patched body, and the new target of each ReadData call.
    /// </summary>
    private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(DeserializeReaderOptimization), nameof(Transpile));
    private static readonly MethodInfo Gate = AccessTools.DeclaredMethod(typeof(DeserializeReaderOptimization), nameof(CanOptimize));
    private static readonly MethodInfo TypedRead = AccessTools.DeclaredMethod(typeof(DeserializeReaderOptimization), nameof(ReadData));

    private static Harmony _harmony;
    private static MethodInfo _deserialize;
    private static MethodInfo _readDefinition;
    private static Type _kind;
    private static Type _uid;
    private static MethodInfo[] _readers;
    private static MethodInfo[] _setters;
    private static MethodInfo[] _originalHelpers;
    private static SerializationPatchWatch _patchWatch;
    private static bool _installed;
    /// <summary>
    /// Only Transpile sets this flag, and only when it returns the rewritten body. Transpile
    /// catches its own errors and returns the original IL, so Patch succeeding does not show that
    /// the rewrite happened.
    /// </summary>
    private static bool _rewritten;

    internal static void Install()
    {
        // A failed install leaves _installed false, so a later call retries from the start.
        if (_installed)
            return;
        try
        {
            Resolve();
            // Checks the unpatched IL before anything is patched, so a changed body aborts early;
            // the returned index set is not needed here.
            Validate(PatchProcessor.GetOriginalInstructions(_deserialize));
            ValidateHelper();
            // The watch is created before patching because Transpile consults it during Patch, and
            // it is recorded with this transpiler only after the rewrite is confirmed.
            _patchWatch = new SerializationPatchWatch(_deserialize, _readDefinition, _originalHelpers, null, true);
            _harmony = new Harmony(Owner);
            // Priority.Last runs this transpiler after other transpilers; Transpile itself still
            // returns the body unchanged if any foreign transpiler is registered.
            _harmony.Patch(_deserialize, transpiler: new HarmonyMethod(Rewrite) { priority = Priority.Last });
            if (!_rewritten)
                throw new InvalidOperationException("Deserialize rewrite did not install.");
            _patchWatch.RecordTranspiler(Owner, Rewrite);
            _installed = true;
            Plugin.Log?.LogInfo("Installed allocation-reduced ZDO readers; field order and received package format remain unchanged.");
        }
        catch (Exception e)
        {
            // Shutdown removes a patch that may already be applied and clears the watch, so the
            // gate reports false.
            Shutdown();
            Plugin.Log?.LogWarning($"Skipped ZDO reader optimization; original deserialization remains active: {e.Message}");
        }
    }

    internal static void Shutdown()
    {
        // _installed is cleared before unpatching, so even if UnpatchSelf throws, a patched body
        // still jumps to its unchanged copy.
        _installed = false;
        try { _harmony?.UnpatchSelf(); _harmony = null; }
        catch (Exception e) { Plugin.Log?.LogWarning($"ZDO readers are inactive; cleanup failed: {e.Message}"); }
        _patchWatch = null;
    }

    /// <summary>
    /// _installed is tested first, which keeps the null _patchWatch left by Shutdown from being
    /// dereferenced. A missing Enabled setting counts as disabled.
    /// </summary>
    internal static bool CanOptimize() => _installed && (ModConfig.Enabled?.Value ?? false) && _patchWatch.AllowsOptimization();

    private static void Resolve()
    {
        var zpackage = ReflectionCache.ZPackageType;
        var zdo = ReflectionCache.ZDOType;
        _deserialize = AccessTools.DeclaredMethod(zdo, "Deserialize", new[] { zpackage });
        var extra = zdo.Assembly.GetType("ZDOExtraData");
        _kind = extra?.GetNestedType("Type", BindingFlags.Public);
        _uid = zdo.Assembly.GetType("ZDOID");
        _readDefinition = zdo.Assembly.GetType("ZDODataHelper")?.GetMethods(BindingFlags.Static | BindingFlags.Public)
            .SingleOrDefault(m => m.Name == "ReadData" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1);
        // Each resolved member is checked for presence and shape; a mismatch throws, and Install
        // turns that into a warning.
        if (_deserialize is not { IsStatic: false, ReturnType: { } } || _deserialize.ReturnType != typeof(void) ||
            _kind is not { IsEnum: true } || _uid is not { IsValueType: true } || _readDefinition is null)
            throw new InvalidOperationException("Deserialize/helper signatures changed.");
        // ReadNumItems and Reserve are never patched; they are called from inside the compiled
        // readers.
        var readCount = AccessTools.DeclaredMethod(zdo, "ReadNumItems", new[] { zpackage });
        var reserve = AccessTools.DeclaredMethod(extra, "Reserve", new[] { _uid, _kind, typeof(int) });
        if (readCount is not { IsPublic: true, IsStatic: true, ReturnType: { } } ||
            readCount.ReturnType != typeof(int) || reserve is not { IsPublic: true, IsStatic: true } ||
            reserve.ReturnType != typeof(void))
            throw new InvalidOperationException("Read count/reserve API changed.");
        _readers = new MethodInfo[ValueTypes.Length];
        _setters = new MethodInfo[ValueTypes.Length];
        _originalHelpers = new MethodInfo[ValueTypes.Length];
        for (int i = 0; i < ValueTypes.Length; i++)
        {
            var type = ValueTypes[i];
            _readers[i] = AccessTools.DeclaredMethod(zpackage, ReaderNames[i], Type.EmptyTypes);
            _setters[i] = AccessTools.DeclaredMethod(extra, "Add", new[] { _uid, typeof(int), type });
            // The closed ReadData<T> for each type must take (bool, package, kind, id, Func<T>,
            // Action<id,int,T>) and return void, matching the delegates Validate expects to see
            // built in the IL.
            _originalHelpers[i] = _readDefinition.MakeGenericMethod(type);
            var expected = new[] { typeof(bool), zpackage, _kind, _uid, typeof(Func<>).MakeGenericType(type),
                typeof(Action<,,>).MakeGenericType(_uid, typeof(int), type) };
            if (_readers[i] is not { IsPublic: true, IsStatic: false, ReturnType: { } } || _readers[i].ReturnType != type ||
                _setters[i] is not { IsPublic: true, IsStatic: true, ReturnType: { } } || _setters[i].ReturnType != typeof(void) ||
                _originalHelpers[i].ReturnType != typeof(void) ||
                !_originalHelpers[i].GetParameters().Select(p => p.ParameterType).SequenceEqual(expected))
                throw new InvalidOperationException($"Typed reader contract changed: {type}");
            // _kind and _uid are known only at runtime, so they can become generic arguments only
            // through MakeGenericMethod and a reflective Invoke.
            typeof(DeserializeReaderOptimization)
                .GetMethod(nameof(InitializeReader), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(_kind, _uid, type)
                .Invoke(null, new object[] { _readers[i], _setters[i], reserve, readCount });
        }
    }

    /// <summary>
    /// Compiles a delegate that returns at once when read is false. Otherwise it reads a count with
    /// ReadNumItems, calls Reserve with that count, and then reads count pairs of an int key
    /// followed by a value, passing each pair to Add. With a count of 2, it calls ReadInt, the
    /// value reader, Add, then the same three again. With a count of zero or below, Reserve still
    /// runs but the loop body never does.
    /// </summary>
    private static void InitializeReader<TKind, TId, TValue>(MethodInfo readValue, MethodInfo addValue, MethodInfo reserve, MethodInfo readCount)
    {
        var package = readValue.DeclaringType!;
        var read = Expression.Parameter(typeof(bool));
        var pkg = Expression.Parameter(typeof(object));
        var kind = Expression.Parameter(typeof(TKind));
        var id = Expression.Parameter(typeof(TId));
        var typedPkg = Expression.Variable(package);
        var count = Expression.Variable(typeof(int));
        var index = Expression.Variable(typeof(int));
        var uid = Expression.Variable(typeof(int));
        var value = Expression.Variable(typeof(TValue));
        var ret = Expression.Label();
        var loopEnd = Expression.Label();
        var readID = AccessTools.DeclaredMethod(package, "ReadInt", Type.EmptyTypes);
        Reader<TKind, TId, TValue>.Value = Expression.Lambda<Action<bool, object, TKind, TId>>(Expression.Block(
            new[] { typedPkg, count, index, uid, value },
            Expression.IfThen(Expression.Not(read), Expression.Return(ret)), Expression.Assign(typedPkg, Expression.Convert(pkg, package)),
            Expression.Assign(count, Expression.Call(readCount, typedPkg)), Expression.Call(reserve, id, kind, count),
            Expression.Assign(index, Expression.Constant(0)), Expression.Loop(Expression.IfThenElse(Expression.LessThan(index, count),
            Expression.Block(Expression.Assign(uid, Expression.Call(typedPkg, readID)), Expression.Assign(value, Expression.Call(typedPkg, readValue)),
            Expression.Call(addValue, id, uid, value), Expression.PostIncrementAssign(index), Expression.Empty()), Expression.Break(loopEnd)), loopEnd),
            Expression.Label(ret)), read, pkg, kind, id).Compile();
    }

    /// <summary>
    /// Has the helper's first four parameters without the two delegates. Once the delegate-building
    /// instructions become nops, the arguments already on the stack fit this method directly.
    /// </summary>
    private static void ReadData<TKind, TId, TValue>(bool read, object package, TKind kind, TId uid)
        => Reader<TKind, TId, TValue>.Value(read, package, kind, uid);

    private static void ValidateHelper()
    {
        // A fingerprint of the float instantiation is compared with a fixed value. Any difference
        // aborts the install, because the compiled readers replace calls to that helper.
        if (CandidateCacheContract.Fingerprint(_originalHelpers[0]) != "E0FFC907DB5F703418F04AE3B365666087582259C1D6699E8BBFB3D5152A6A8A")
            throw new InvalidOperationException("ReadData body changed.");
    }

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        // The instructions are materialized into a list because they are validated and then cloned
        // twice.
        var original = instructions.ToList();
        _rewritten = false;
        try
        {
            var info = PatchManager.GetPatchInfo(_deserialize);
            // Existing patch info that the watch does not accept, or any transpiler other than
            // this one, leaves the body unchanged. _rewritten then stays false, and Install
            // reports a failure.
            if (info is not null && (_patchWatch == null || !_patchWatch.AllowsTargetWrappers(info) ||
                info.transpilers.Any(p => p.owner != Owner || p.PatchMethod != Rewrite)))
                return original;
            var removed = Validate(original);

            // Branches and exception state are copied as one body.  The gate is
            // checked once before it, so mid-package flags or reconfiguration
            // cannot mix typed and original helper execution.
            if (generator is null)
                throw new InvalidOperationException("No IL generator.");
            // Removed instructions become Nop instead of being deleted, so indices stay aligned
            // with original and the labels of the cloned instructions remain valid.
            var fast = Clone(original, generator);
            for (int i = 0; i < fast.Count; i++)
            {
                if (removed.Contains(i))
                {
                    fast[i].opcode = OpCodes.Nop;
                    fast[i].operand = null;
                }
                else if (original[i].operand is MethodInfo method && method.IsGenericMethod &&
                         method.GetGenericMethodDefinition() == _readDefinition)
                    fast[i].operand = TypedRead.MakeGenericMethod(_kind, _uid, method.GetGenericArguments()[0]);
            }
            // A false gate jumps to the first instruction of the unchanged copy. Validate requires
            // both copies to end in ret, so the fast copy never falls through into it.
            var fallback = generator.DefineLabel();
            // The second clone gets its own fresh labels, so branches in each copy target only
            // that copy.
            var originalCopy = Clone(original, generator);
            originalCopy[0].labels.Add(fallback);
            var output = new List<CodeInstruction>
            {
                new(OpCodes.Call, Gate),
                new(OpCodes.Brfalse, fallback),
            };
            output.AddRange(fast);
            output.AddRange(originalCopy);
            _rewritten = true;
            return output;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"Deserialize allocation contract changed; original/current body retained: {e.Message}");
            return original;
        }
    }

    internal static HashSet<int> Validate(List<CodeInstruction> code)
    {
        // The body must be non-empty, contain no exception blocks and end with ret. The final ret
        // is what keeps the two emitted copies apart.
        if (code.Count == 0 || code.Any(c => c.blocks.Count > 0) || code.Last().opcode != OpCodes.Ret)
            throw new InvalidOperationException("Deserialize body boundaries changed.");
        var removed = new HashSet<int>();
        var seen = new HashSet<Type>();
        foreach (int index in Enumerable.Range(0, code.Count))
        {
            if (code[index].operand is not MethodInfo callee || !callee.IsGenericMethod ||
                callee.GetGenericMethodDefinition() != _readDefinition)
                continue;
            var type = callee.GetGenericArguments()[0];
            int order = Array.IndexOf(ValueTypes, type);
            // Each ReadData call must be preceded by exactly six instructions: ldarg.1, ldftn of
            // the type's reader, newobj of Func<T>, ldnull, ldftn of the type's Add setter, and
            // newobj of the Action. For example, a ReadData<float> call at index 20 requires
            // indices 14 to 19 to match, using ReadSingle. Each type may appear only once.
            if (index < 6 || order < 0 || !seen.Add(type) || code[index].opcode != OpCodes.Call ||
                code[index - 6].opcode != OpCodes.Ldarg_1 || code[index - 5].opcode != OpCodes.Ldftn || !Equals(code[index - 5].operand, _readers[order]) ||
                !DelegateConstructor(code[index - 4], typeof(Func<>).MakeGenericType(type)) || code[index - 3].opcode != OpCodes.Ldnull ||
                code[index - 2].opcode != OpCodes.Ldftn || !Equals(code[index - 2].operand, _setters[order]) ||
                !DelegateConstructor(code[index - 1], typeof(Action<,,>).MakeGenericType(_uid, typeof(int), type)))
                throw new InvalidOperationException("Reader/setter callback construction changed.");
            // A label inside the sequence would let control enter partway through it, and the nop
            // replacement could not preserve that entry.
            for (int at = index - 6; at < index; at++)
            {
                if (code[at].labels.Count > 0)
                    throw new InvalidOperationException("Branch enters callback construction.");
                removed.Add(at);
            }
        }
        // All seven value types must be found, or the rewrite is refused.
        if (seen.Count != ValueTypes.Length)
            throw new InvalidOperationException("Deserialize reader count changed.");
        return removed;
    }

    /// <summary>
    /// Matches a newobj of the given delegate type through its (object, IntPtr) constructor.
    /// </summary>
    private static bool DelegateConstructor(CodeInstruction code, Type type)
        => code.opcode == OpCodes.Newobj && code.operand is ConstructorInfo constructor &&
            constructor.DeclaringType == type && constructor.GetParameters().Select(p => p.ParameterType)
                .SequenceEqual(new[] { typeof(object), typeof(IntPtr) });

    private static List<CodeInstruction> Clone(List<CodeInstruction> source, ILGenerator generator)
    {
        // Every label in the source gets a fresh label, so two clones can coexist in one method
        // body.
        var labels = source.SelectMany(c => c.labels).Distinct()
            .ToDictionary(l => l, _ => generator.DefineLabel());
        var clone = new List<CodeInstruction>(source.Count);
        foreach (var code in source)
        {
            var copy = new CodeInstruction(code)
            {
                labels = code.labels.Select(l => labels[l]).ToList(),
            };
            if (code.operand is Label target)
                copy.operand = labels[target];
            else if (code.operand is Label[] targets)
                copy.operand = targets.Select(l => labels[l]).ToArray();
            // Short branch opcodes are replaced by the OpCodes field whose name drops the trailing
            // ".s", for example "br.s" becomes "br". Emitted branches then use the long offset
            // form.
            if (copy.opcode.OperandType == OperandType.ShortInlineBrTarget)
                copy.opcode = (OpCode)typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Single(f => f.FieldType == typeof(OpCode) && ((OpCode)f.GetValue(null)).Name == copy.opcode.Name.Substring(0, copy.opcode.Name.Length - 2))
                    .GetValue(null);
            clone.Add(copy);
        }
        return clone;
    }

    /// <summary>
    /// Each generic closure has its own static field, so ReadData reaches its compiled delegate
    /// without a lookup; InitializeReader writes it once per type during Resolve.
    /// </summary>
    private static class Reader<TKind, TId, TValue>
    {
        internal static Action<bool, object, TKind, TId> Value;
    }
}
