/*
 * Rewrites the instance Serialize(package) method of the ZDO type with a Harmony transpiler, so
 * that its ordered writes go straight to the package instead of through a capture object and one
 * Action delegate per value type. Install finds the method, capture class, callbacks and generic
 * WriteData helper by reflection, checks their IL against a fixed shape, and compiles one writer
 * per value type into Writer<T>. The patched body starts with a call to CanOptimize. When it
 * returns true, a copy runs with the capture construction turned into nops, package loads read
 * from the argument, and helper calls sent to WriteData<T>. When it returns false, control
 * branches to an unchanged copy, and any mismatch leaves the original body active.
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

namespace SkadiNet
{
    /// <summary>
    /// Removes the closure and the per-write delegate objects Serialize
    /// allocates for its ordered value and string/blob writes. All package
    /// calls and their order are reused unchanged.
    /// </summary>
    internal static class SerializeWriterOptimization
    {
        /// <summary>
        /// The order is shared: index i in _callbacks, _writes and _originalHelpers refers to
        /// ValueTypes[i], and Validate maps each helper's type argument back through Array.IndexOf.
        /// Validate also requires each of these seven types to appear exactly once in Serialize.
        /// </summary>
        private static readonly Type[] ValueTypes =
        {
            typeof(float), typeof(Vector3), typeof(Quaternion),
            typeof(int), typeof(long), typeof(string), typeof(byte[])
        };
        /// <summary>
        /// Transpile compares each registered transpiler against this method and Owner to tell its
        /// own patch from anyone else's.
        /// </summary>
        private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(
            typeof(SerializeWriterOptimization), nameof(Transpile));
        /// <summary>
        /// Emitted as the first call of the patched body; its bool chooses between the direct copy
        /// and the unchanged copy.
        /// </summary>
        private static readonly MethodInfo Gate = AccessTools.DeclaredMethod(
            typeof(SerializeWriterOptimization), nameof(CanOptimize));
        /// <summary>
        /// An open generic that Transpile closes with each helper's type argument and puts in place
        /// of the WriteData&lt;T&gt; call.
        /// </summary>
        private static readonly MethodInfo TypedWrite = AccessTools.DeclaredMethod(
            typeof(SerializeWriterOptimization), nameof(WriteData));
        /// <summary>
        /// The Harmony id used for patching and UnpatchSelf, and the only owner name Transpile
        /// accepts on a transpiler.
        /// </summary>
        private const string Owner = "zenritor.SkadiNet.serialize-writers";
        private static Harmony _harmony;
        private static MethodInfo _serialize, _writeDefinition;
        private static FieldInfo _packageField;
        private static ConstructorInfo _closureConstructor;
        private static MethodInfo[] _callbacks, _writes, _originalHelpers;
        private static SerializationPatchWatch _patchWatch;
        /// <summary>
        /// Transpile returns the unchanged body instead of throwing, so Install reads _rewritten
        /// after Patch to learn whether the rewrite really happened.
        /// </summary>
        private static bool _installed, _rewritten;

        internal static void Install()
        {
            // After a successful install, repeat calls do nothing. After a failure, _installed
            // stays false, so a later call tries again.
            if (_installed)
            {
                return;
            }

            try
            {
                // False means Serialize builds no delegates, so nothing is patched. Contract
                // mismatches throw instead and reach the catch.
                if (!Resolve())
                {
                    return;
                }

                // Checked against the unpatched IL before patching, so a changed method fails here
                // rather than inside Harmony.
                Validate(PatchProcessor.GetOriginalInstructions(_serialize));
                ValidateHelpers();
                // The capture callbacks and constructor are watched along with Serialize,
                // WriteData and its instantiations, because the direct path relies on their bodies
                // staying as validated.
                var watched = new List<MethodBase>(_callbacks) { _closureConstructor };
                _patchWatch = new SerializationPatchWatch(_serialize,
                    _writeDefinition, _originalHelpers, watched.ToArray());
                _harmony = new Harmony(Owner);
                // Priority.Last puts this transpiler after any others on the method, and Transpile
                // declines if any other patch is registered.
                _harmony.Patch(_serialize,
                    transpiler: new HarmonyMethod(Rewrite) { priority = Priority.Last });
                if (!_rewritten)
                {
                    // Transpile caught a mismatch and returned the body unchanged; throwing here
                    // sends control to the catch, which unpatches.
                    throw new InvalidOperationException(
                        "Serialize rewrite did not install.");
                }
                _patchWatch.RecordTranspiler(Owner, Rewrite);
                // Set only once the patch and the watch record exist. Until then CanOptimize
                // returns false, so calls made in between take the unchanged copy.
                _installed = true;
                Plugin.Log?.LogInfo(
                    "Installed allocation-reduced ZDO writers; per-call data snapshots and package bytes remain unchanged.");
            }
            catch (Exception ex)
            {
                // Shutdown also removes a partly applied patch, so a failed install leaves no
                // transpiler behind.
                Shutdown();
                Plugin.Log?.LogWarning(
                    $"Skipped ZDO writer optimization; original serialization remains active: {ex.Message}");
            }
        }

        internal static void Shutdown()
        {
            // Cleared before unpatching, so the gate turns the direct path off even if UnpatchSelf
            // throws.
            _installed = false;
            try
            {
                // UnpatchSelf removes only the patches registered under Owner.
                _harmony?.UnpatchSelf(); _harmony = null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"ZDO writers are inactive; cleanup failed: {ex.Message}");
            }
            _patchWatch = null;
        }

        internal static bool CanOptimize()
        {
            // A null Enabled setting counts as off. Because && short-circuits, _patchWatch is
            // never read after Shutdown nulls it, since _installed is already false by then.
            return _installed && (ModConfig.Enabled?.Value ?? false)
                && _patchWatch.AllowsOptimization();
        }

        private static bool Resolve()
        {
            Type package = ReflectionCache.ZPackageType;
            Type zdo = ReflectionCache.ZDOType;
            _serialize = AccessTools.DeclaredMethod(
                zdo, "Serialize", new[] { package });
            if (_serialize == null || _serialize.ReturnType != typeof(void)
                || _serialize.IsStatic)
            {
                throw new InvalidOperationException("Serialize signature changed.");
            }

            var instructions = PatchProcessor.GetOriginalInstructions(_serialize);
            // Looks for any newobj of a delegate type; a Serialize that builds none already avoids
            // these allocations.
            if (!instructions.Any(i =>
                i.opcode == OpCodes.Newobj && i.operand is ConstructorInfo c
                && typeof(Delegate).IsAssignableFrom(c.DeclaringType)))
            {
                Plugin.Log?.LogInfo(
                    "Using the game ZDO writer; Serialize constructs no per-call delegates.");
                return false;
            }
            // The capture class comes from the first instruction's operand, and Validate later
            // confirms that this instruction is the newobj.
            _closureConstructor = instructions.FirstOrDefault()?.operand as ConstructorInfo;
            Type closure = _closureConstructor?.DeclaringType;
            _packageField = closure?.GetField("pkg", BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            // The capture must be a class nested in ZDO with a parameterless constructor and a
            // single instance field, pkg, of the package type. Anything more could hold state that
            // dropping the capture would lose.
            if (closure == null || closure.DeclaringType != zdo
                || _packageField?.FieldType != package || _packageField.IsStatic
                || _closureConstructor.GetParameters().Length != 0
                || closure.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Length != 1)
            {
                throw new InvalidOperationException(
                    "Serialize capture layout changed.");
            }

            Type helpers = zdo.Assembly.GetType("ZDODataHelper");
            // SingleOrDefault yields null when several methods match, so an ambiguous set of
            // overloads is treated as unavailable too.
            _writeDefinition = helpers?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .SingleOrDefault(m => m.Name == "WriteData"
                    && m.IsGenericMethodDefinition
                    && m.GetGenericArguments().Length == 1);
            if (_writeDefinition == null)
            {
                throw new InvalidOperationException("WriteData unavailable.");
            }

            _callbacks = new MethodInfo[ValueTypes.Length];
            _writes = new MethodInfo[ValueTypes.Length + 1];
            _originalHelpers = new MethodInfo[ValueTypes.Length];
            for (int i = 0; i < ValueTypes.Length; i++)
            {
                Type valueType = ValueTypes[i];
                // Looks for exactly one void instance method taking this value type. Two
                // candidates make SingleOrDefault return null, and the check below then throws.
                _callbacks[i] = closure.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly).SingleOrDefault(m =>
                    m.ReturnType == typeof(void) && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType == valueType);
                _writes[i] = AccessTools.DeclaredMethod(package, "Write",
                    new[] { valueType });
                _originalHelpers[i] = _writeDefinition.MakeGenericMethod(valueType);
                if (_callbacks[i] == null || _writes[i] == null || _writes[i].IsStatic
                    || _writes[i].ReturnType != typeof(void))
                {
                    throw new InvalidOperationException(
                        $"Writer contract changed: {valueType}");
                }
                // Compiles Writer<T>.Value for this type now, before any patch exists, so a
                // redirected call never finds it unset for a validated type.
                MethodInfo initializer = AccessTools.DeclaredMethod(
                    typeof(SerializeWriterOptimization), nameof(InitializeWriter));
                initializer.MakeGenericMethod(valueType).Invoke(null,
                    new object[] { _writes[i] });
            }
            // The slot after the seven value writers holds WriteNumItems(int); a package without
            // it stops the install.
            _writes[ValueTypes.Length] = AccessTools.DeclaredMethod(package,
                "WriteNumItems", new[] { typeof(int) });
            if (_writes[ValueTypes.Length] == null)
            {
                throw new InvalidOperationException("Count writer unavailable.");
            }

            return true;
        }

        // Builds the same foreach statement as the closure callbacks, except
        // that package is an argument.
        private static void InitializeWriter<T>(MethodInfo writeValue)
        {
            // The package type is taken from writeValue's declaring type, and the lambda casts its
            // object argument to that type.
            Type package = writeValue.DeclaringType;
            var tableObject = Expression.Parameter(typeof(object));
            var values = Expression.Parameter(
                typeof(List<KeyValuePair<int, T>>));
            var typedPackage = Expression.Variable(package);
            var entries = Expression.Variable(
                typeof(List<KeyValuePair<int, T>>.Enumerator));
            var entry = Expression.Variable(typeof(KeyValuePair<int, T>));
            var done = Expression.Label();
            var loopEnd = Expression.Label();
            MethodInfo writeCount = AccessTools.DeclaredMethod(package,
                "WriteNumItems", new[] { typeof(int) });
            MethodInfo writeKey = AccessTools.DeclaredMethod(package,
                "Write", new[] { typeof(int) });
            // Each pass calls MoveNext, then writes Current's key through Write(int) and its value
            // through writeValue, breaking out when MoveNext is false. For example, [(5, 1.5f),
            // (9, 2f)] yields WriteNumItems(2), Write(5), Write(1.5f), Write(9), Write(2f).
            var body = Expression.Loop(
                Expression.IfThenElse(Expression.Call(entries,
                        nameof(List<KeyValuePair<int, T>>.Enumerator.MoveNext),
                        Type.EmptyTypes),
                    Expression.Block(Expression.Assign(entry,
                            Expression.Property(entries, "Current")),
                        Expression.Call(typedPackage, writeKey,
                            Expression.Property(entry, nameof(KeyValuePair<int, T>.Key))),
                        Expression.Call(typedPackage, writeValue,
                            Expression.Property(entry, nameof(KeyValuePair<int, T>.Value)))),
                    Expression.Break(loopEnd)), loopEnd);
            // The compiled delegate goes into Writer<T> once per type. The empty check comes
            // before the cast and the count write, so an empty list touches neither the package
            // nor the enumerator.
            Writer<T>.Value = Expression.Lambda<Action<object, List<KeyValuePair<int, T>>>>(
                Expression.Block(new[] { typedPackage, entries, entry },
                    // An empty list writes nothing.
                    Expression.IfThen(Expression.Equal(
                        Expression.Property(values, nameof(List<KeyValuePair<int, T>>.Count)),
                        Expression.Constant(0)), Expression.Return(done)),
                    Expression.Assign(typedPackage, Expression.Convert(tableObject, package)),
                    Expression.Call(typedPackage, writeCount,
                        Expression.Property(values, nameof(List<KeyValuePair<int, T>>.Count))),
                    Expression.Assign(entries, Expression.Call(values,
                        nameof(List<KeyValuePair<int, T>>.GetEnumerator), Type.EmptyTypes)),
                    // Matches the compiler's foreach cleanup.
                    Expression.TryFinally(body,
                        Expression.Call(entries,
                            nameof(List<KeyValuePair<int, T>>.Enumerator.Dispose),
                            Type.EmptyTypes)), Expression.Label(done)),
                tableObject, values).Compile();
        }

        /// <summary>
        /// The direct path calls this in place of WriteData&lt;T&gt;, with the package and list
        /// that remain on the stack once the delegate pushes become nops. The package arrives as
        /// object and the compiled writer casts it back.
        /// </summary>
        private static void WriteData<T>(object package,
            List<KeyValuePair<int, T>> data)
        {
            Writer<T>.Value(package, data);
        }

        private static void ValidateHelpers()
        {
            // Only the float instantiation's IL fingerprint is compared against a fixed value; any
            // other helper body stops the install.
            if (CandidateCacheContract.Fingerprint(_originalHelpers[0])
                != "5912C6595A87674063B519607CDD0C2C0618D541F7481F328BA5F5664E60DB46")
            {
                throw new InvalidOperationException("WriteData body changed.");
            }
            // The constructor may only call object's constructor, so building the capture has no
            // effect beyond the allocation.
            var constructor = PatchProcessor.GetOriginalInstructions(
                    _closureConstructor).Where(c => c.opcode != OpCodes.Nop).ToList();
            if (constructor.Count != 3 || constructor[0].opcode != OpCodes.Ldarg_0
                || !Equals(constructor[1].operand,
                    typeof(object).GetConstructor(Type.EmptyTypes))
                || constructor[2].opcode != OpCodes.Ret)
            {
                throw new InvalidOperationException("Capture constructor changed.");
            }
            for (int i = 0; i < _callbacks.Length; i++)
            {
                var callback = PatchProcessor.GetOriginalInstructions(
                        _callbacks[i]).Where(c => c.opcode != OpCodes.Nop).ToList();
                // Each callback must be exactly ldarg.0, ldfld pkg, ldarg.1, call Write(T), ret,
                // passing its argument to pkg.Write. The compiled writers call that same Write
                // directly.
                if (callback.Count != 5 || callback[0].opcode != OpCodes.Ldarg_0
                    || !callback[1].LoadsField(_packageField)
                    || callback[2].opcode != OpCodes.Ldarg_1
                    || !callback[3].Calls(_writes[i])
                    || callback[4].opcode != OpCodes.Ret)
                {
                    throw new InvalidOperationException(
                        "Capture callback changed.");
                }
            }
        }

        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Materialized once, so it can be indexed alongside the clones and returned as-is when
            // the method declines.
            var code = instructions.ToList();
            // Reset on every run, so a true left over from an earlier patch cannot report success.
            _rewritten = false;
            try
            {
                // Declines when the method carries any other prefix, postfix,
                // finalizer, IL manipulator or another owner's transpiler.
                PatchInfo info = PatchManager.GetPatchInfo(_serialize);
                // The transpiler test accepts only entries matching both Owner and Rewrite, so
                // this method's own registration does not count as foreign.
                if (info != null && (info.prefixes.Length != 0
                    || info.postfixes.Length != 0
                    || info.finalizers.Length != 0
                    || info.ilmanipulators.Length != 0
                    || info.transpilers.Any(p => p.owner != Owner
                        || p.PatchMethod != Rewrite)))
                {
                    return code;
                }

                // Throws on any mismatch, and the catch then returns the body unchanged.
                HashSet<int> remove = Validate(code);
                if (generator == null)
                {
                    throw new InvalidOperationException("No IL generator.");
                }

                // Both copies get fresh labels from Clone, so the direct copy can be edited in
                // place while code stays untouched for lookups.
                var directEntry = Clone(code, generator);
                for (int i = 0; i < directEntry.Count; i++)
                {
                    // Turning the instruction into a nop instead of removing it keeps indexes
                    // aligned with code and keeps any labels it carries.
                    if (remove.Contains(i))
                    {
                        directEntry[i].opcode = OpCodes.Nop;
                        directEntry[i].operand = null;
                    }
                    else if (code[i].LoadsField(_packageField))
                    {
                        // The entry stored argument 1 into pkg, so reading the argument gives the
                        // same package. The ldloc.0 before it is already a nop.
                        directEntry[i].opcode = OpCodes.Ldarg_1;
                        directEntry[i].operand = null;
                    }
                    else if (code[i].operand is MethodInfo m && m.IsGenericMethod
                        && m.GetGenericMethodDefinition() == _writeDefinition)
                    {
                        // The call opcode stays; only its target changes to the two-argument
                        // WriteData<T>.
                        directEntry[i].operand = TypedWrite.MakeGenericMethod(
                            m.GetGenericArguments());
                    }
                }

                var fallback = generator.DefineLabel();
                var callConstructor = Clone(code, generator);
                callConstructor[0].labels.Add(fallback);
                // The layout is call Gate, brfalse to fallback, the direct copy, then the fallback
                // copy. The direct copy ends in ret, which Validate checks, so it never runs on
                // into the fallback copy.
                var rewritten = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Call, Gate),
                    new CodeInstruction(OpCodes.Brfalse, fallback)
                };
                rewritten.AddRange(directEntry);
                rewritten.AddRange(callConstructor);
                _rewritten = true;
                return rewritten;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"Serialize allocation contract changed; original/current body retained: {ex.Message}");
                return code;
            }
        }

        // Returns the indexes of the capture construction that the direct
        // path drops.
        internal static HashSet<int> Validate(List<CodeInstruction> code)
        {
            // No exception blocks are accepted. The first five instructions must be newobj
            // capture, stloc.0, ldloc.0, ldarg.1, stfld pkg, so the capture lives in local 0 and
            // pkg holds argument 1.
            if (code.Count < 5 || code.Any(c => c.blocks.Count != 0)
                || code[0].opcode != OpCodes.Newobj
                || !Equals(code[0].operand, _closureConstructor)
                || code[1].opcode != OpCodes.Stloc_0
                || code[2].opcode != OpCodes.Ldloc_0
                || code[3].opcode != OpCodes.Ldarg_1
                || code[4].opcode != OpCodes.Stfld
                || !Equals(code[4].operand, _packageField)) throw new
                    InvalidOperationException("Capture entry changed.");

            var remove = new HashSet<int> { 0, 1, 2, 3, 4 };
            // Holds the indexes of ldfld pkg loads, which Transpile rewrites to ldarg.1 instead of
            // dropping.
            var storeIsolation = new HashSet<int>();
            var valueTypes = new HashSet<Type>();
            for (int i = 5; i < code.Count; i++)
            {
                if (code[i].LoadsField(_packageField))
                {
                    // Each load must read the field straight from local 0; that ldloc.0 is
                    // dropped.
                    if (code[i - 1].opcode != OpCodes.Ldloc_0)
                    {
                        throw new InvalidOperationException(
                            "Capture load changed.");
                    }
                    remove.Add(i - 1);
                    storeIsolation.Add(i);
                }

                if (code[i].operand is MethodInfo helper && helper.IsGenericMethod
                    && helper.GetGenericMethodDefinition() == _writeDefinition)
                {
                    Type value = helper.GetGenericArguments()[0];
                    int valueType = Array.IndexOf(ValueTypes, value);
                    // Each helper call must be preceded by ldloc.0, ldftn of this type's callback,
                    // and newobj Action<T>(object, nint). These three only build the delegate and
                    // are dropped. The i < 3 test guards the backward reads.
                    if (code[i].opcode != OpCodes.Call
                        || valueType < 0 || !valueTypes.Add(value) || i < 3
                        || code[i - 3].opcode != OpCodes.Ldloc_0
                        || code[i - 2].opcode != OpCodes.Ldftn
                        || !Equals(code[i - 2].operand, _callbacks[valueType])
                        || code[i - 1].opcode != OpCodes.Newobj
                        || !(code[i - 1].operand is ConstructorInfo actionConstructor)
                        || actionConstructor.DeclaringType != typeof(Action<>)
                            .MakeGenericType(value)
                        || !actionConstructor.GetParameters().Select(p => p.ParameterType)
                            .SequenceEqual(new[] { typeof(object), typeof(nint) }))
                    {
                        throw new InvalidOperationException(
                            "Writer callback construction changed.");
                    }
                    remove.Add(i - 3); remove.Add(i - 2); remove.Add(i - 1);
                }
            }

            // Requires seven distinct helper calls, twelve package loads and a final ret; any
            // other count means a different Serialize.
            if (valueTypes.Count != ValueTypes.Length || storeIsolation.Count != 12
                || code.Last().opcode != OpCodes.Ret)
            {
                throw new InvalidOperationException(
                    "Serialize capture count changed.");
            }
            for (int i = 0; i < code.Count; i++)
            {
                // A label on a dropped instruction is a branch into the capture construction. It
                // is allowed only at index 0 or on the ldloc.0 just before a package load, where
                // the nop falls into ldarg.1. A label on an ldftn, for example, throws.
                if (i > 0 && remove.Contains(i)
                    && !storeIsolation.Contains(i + 1)
                    && code[i].labels.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Branch enters capture construction.");
                }
                if (remove.Contains(i) || storeIsolation.Contains(i)) continue;
                // Any other use of local 0, pkg or a capture method would touch the capture
                // outside what is dropped, so the direct path could not run without it.
                if (UsesCaptureLocal(code[i]) || Equals(code[i].operand, _packageField)
                    || (code[i].operand is MethodBase method
                    && method.DeclaringType == _closureConstructor.DeclaringType))
                {
                    throw new InvalidOperationException("Unknown capture use.");
                }
            }
            return remove;
        }

        private static bool UsesCaptureLocal(CodeInstruction instruction)
        {
            // Reports any instruction that names local 0. The short forms are matched directly
            // here.
            if (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0)
            {
                return true;
            }
            // Prefix matching also catches ldloca and the .s forms, so taking the local's address
            // counts as a use.
            string name = instruction.opcode.Name;
            if (name == null || (!name.StartsWith("ldloc", StringComparison.Ordinal)
                && !name.StartsWith("stloc", StringComparison.Ordinal)))
            {
                return false;
            }
            if (instruction.operand is LocalBuilder builder)
            {
                return builder.LocalIndex == 0;
            }
            if (instruction.operand is LocalVariableInfo variable)
            {
                return variable.LocalIndex == 0;
            }
            // Raw numeric operands are compared by value; for example, stloc.s with operand 0
            // returns true, while ldloc.1 has a null operand and returns false.
            return instruction.operand != null
                && Convert.ToInt32(instruction.operand) == 0;
        }

        private static List<CodeInstruction> Clone(
            List<CodeInstruction> source, ILGenerator generator)
        {
            // Each distinct label is mapped to a new label from the generator, so the two copies
            // in one body each branch only within themselves.
            var labels = source.SelectMany(c => c.labels).Distinct()
                .ToDictionary(l => l, _ => generator.DefineLabel());
            var result = new List<CodeInstruction>(source.Count);
            foreach (var instruction in source)
            {
                var copy = new CodeInstruction(instruction)
                {
                    labels = instruction.labels.Select(l => labels[l]).ToList(),
                };
                if (instruction.operand is Label target)
                {
                    copy.operand = labels[target];
                }
                else if (instruction.operand is Label[] targets)
                {
                    copy.operand = targets.Select(l => labels[l]).ToArray();
                }
                // A short branch carries a one-byte offset, and the body roughly doubles in
                // length. Each one is therefore swapped for its long form by dropping ".s" from
                // its name, so "brtrue.s" becomes "brtrue".
                if (copy.opcode.OperandType == OperandType.ShortInlineBrTarget)
                {
                    copy.opcode = (OpCode)typeof(OpCodes).GetFields(
                            BindingFlags.Public | BindingFlags.Static)
                        .Single(f => f.FieldType == typeof(OpCode)
                            && ((OpCode)f.GetValue(null)).Name
                                == copy.opcode.Name.Substring(
                                    0, copy.opcode.Name.Length - 2))
                        .GetValue(null);
                }
                result.Add(copy);
            }
            return result;
        }

        /// <summary>
        /// Holds one compiled writer per value type; InitializeWriter sets it during Resolve, and
        /// WriteData&lt;T&gt; reads it as a plain static field.
        /// </summary>
        private static class Writer<T>
        {
            internal static Action<object, List<KeyValuePair<int, T>>> Value;
        }
    }
}
