using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SkadiNet;

/// <summary>
/// Stock Prepare() builds a closed RpcMethod wrapper and immediately invokes its Action<Rpc,
/// ZPackage>. Only this invocation's delegate-validation/MakeGenericType/dynamic-thunk group is
/// replaced by a cached typed expression. Prepare/_Register, closed wrapper construction when
/// present, and all target validation/execution remain stock instructions in order.
/// </summary>
[HarmonyPatch]
static class RpcPackageInvokePatch
{
    static Type _wrapperType; // Closed RpcMethod<ZPackage>; accepted so the stock closed wrapper is still passed.
    static Type _rpcType;
    static Type _packageType;
    static Type _actionType;
    static FieldInfo _actionField;
    static MethodInfo _target; // Closed RpcMethod<ZPackage>.Invoke(Rpc, ZPackage).
    static MethodInfo _deserialize; // Rpc.Deserialize(Rpc, ParameterInfo[], ZPackage) -> object[].
    static Action<Delegate, object, object> _invoke;
    /// <summary>
    /// Harmony calls Prepare before this, and a false Prepare skips the patch, so a null _target is
    /// never used as a target.
    /// </summary>
    static MethodBase TargetMethod() => _target;

    static bool Prepare()
    {
        try
        {
            Type rpcType = ReflectionCache.ZRpcType;
            Type packageType = ReflectionCache.ZPackageType;
            Type genericWrapper = rpcType?.GetNestedType("RpcMethod`1", BindingFlags.NonPublic | BindingFlags.Public);
            // The nested type must be an open generic definition for MakeGenericType to close it
            // over ZPackage.
            if (packageType == null || genericWrapper == null || !genericWrapper.IsGenericTypeDefinition) return false;

            Type wrapperType = genericWrapper.MakeGenericType(packageType);
            Type actionType = typeof(Action<,>).MakeGenericType(rpcType, packageType);
            FieldInfo actionField = AccessTools.DeclaredField(wrapperType, "m_action");
            MethodInfo target = AccessTools.DeclaredMethod(wrapperType, "Invoke", new[] { rpcType, packageType });
            // This public RpcMethod`1.Invoke still resolves the receiving method and calls
            // Rpc.Deserialize; replacing that delegate would move or skip user work.
            MethodInfo deserialize = AccessTools.DeclaredMethod(rpcType, "Deserialize", new[] { rpcType, typeof(ParameterInfo[]), packageType });
            // The field must be exactly Action<Rpc, ZPackage> so that the compiled Convert in the
            // typed bridge matches what the stock field holds.
            if (actionField == null || actionField.IsStatic || actionField.FieldType != actionType ||
                target == null || target.IsStatic || target.ReturnType != typeof(void) ||
                deserialize == null || !deserialize.IsStatic || deserialize.ReturnType != typeof(object[]))
                return false;

            var callback = Expression.Parameter(typeof(Delegate), "callback");
            var rpc = Expression.Parameter(typeof(object), "rpc");
            var package = Expression.Parameter(typeof(object), "package");
            // Compiled once: it casts to the exact action type and calls Invoke directly. A null
            // rpc or package converts without error; any other mismatch is rejected in Invoke
            // before this runs.
            Action<Delegate, object, object> invoke = Expression.Lambda<Action<Delegate, object, object>>(
                Expression.Invoke(Expression.Convert(callback, actionType), Expression.Convert(rpc, rpcType), Expression.Convert(package, packageType)),
                callback, rpc, package).Compile();

            // Publish only after every prerequisite has been validated and the typed bridge compiled.
            _rpcType = rpcType;
            _packageType = packageType;
            _wrapperType = wrapperType;
            _actionType = actionType;
            _actionField = actionField;
            _target = target;
            _deserialize = deserialize;
            _invoke = invoke;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("RPC invoke optimization unavailable; original dispatch remains active: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Lowest priority runs this transpiler after the others, so it matches the final combined
    /// body, including any tracing NOPs.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source = new List<CodeInstruction>(instructions);
        // If the combined body is not the exact stock callback/inspection/dynamic-call/pop
        // sequence, leave the entire delegate untouched.
        if (!HasExpectedBody(source))
        {
            Plugin.Log?.LogWarning("RPC invoke call contract changed; original/current dispatch remains active.");
            return source;
        }

        // Replacing one call with two instructions (the wrapper load and the call) grows the body
        // by exactly one.
        var patched = new List<CodeInstruction>(source.Count + 1);
        foreach (var instruction in source)
        {
            if (instruction.Calls(DynamicInvoke))
            {
                // Stack at this point: [action, arguments]. Preserve both exactly, run the
                // inspected stock side effects, then discard the stock dynamic callback result.
                patched.Add(new CodeInstruction(OpCodes.Ldarg_0)); // wrapper
                // The call returns object just as DynamicInvoke does, so the stock Pop that
                // follows still balances the stack.
                patched.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(RpcPackageInvokePatch), nameof(Invoke))));
            }
            else patched.Add(new CodeInstruction(instruction));
        }
        return patched;
    }

    static bool HasExpectedBody(List<CodeInstruction> source)
    {
        // A label or exception block could let control enter mid-sequence, so any of them rejects
        // the rewrite. A null _invoke means Prepare never published.
        if (_invoke == null || source.Any(c => c.blocks.Count > 0 || c.labels.Count > 0)) return false;
        // CodeMatcher may have inserted ZNet tracing NOPs; normalize only those diagnostic no-ops.
        CodeInstruction[] body = source.Where(c => c.opcode != OpCodes.Nop).ToArray();
        // Expected order: m_action, then rpc, m_action.Method.GetParameters() and package feeding
        // Deserialize into object[], then DynamicInvoke, Pop, Ret.
        return body.Length == 12 &&
            body[0].opcode == OpCodes.Ldarg_0 && body[1].LoadsField(_actionField) &&
            body[2].opcode == OpCodes.Ldarg_1 && body[3].opcode == OpCodes.Ldarg_0 && body[4].LoadsField(_actionField) &&
            body[5].Calls(AccessTools.PropertyGetter(typeof(Delegate), nameof(Delegate.Method))) &&
            body[6].Calls(AccessTools.DeclaredMethod(typeof(MethodBase), nameof(MethodBase.GetParameters), Type.EmptyTypes)) &&
            body[7].opcode == OpCodes.Ldarg_2 && body[8].Calls(_deserialize) &&
            body[9].opcode == OpCodes.Callvirt && body[9].Calls(DynamicInvoke) && body[10].opcode == OpCodes.Pop && body[11].opcode == OpCodes.Ret;
    }

    internal static object Invoke(Delegate action, object[] arguments, object wrapper)
    {
        // Any failed check falls back to the exact stock DynamicInvoke call. Null arguments pass
        // the checks because a null reference converts to any reference type.
        if (ModConfig.Enabled?.Value != true || _invoke == null ||
            wrapper?.GetType() != _wrapperType || action == null || action.GetType() != _actionType ||
            arguments == null || arguments.Length != 2 ||
            arguments[0] != null && !_rpcType.IsInstanceOfType(arguments[0]) ||
            arguments[1] != null && !_packageType.IsInstanceOfType(arguments[1]) ||
            !Verdicts.GetValue(action, Classifier).Eligible)
            return action.DynamicInvoke(arguments);

        try { _invoke(action, arguments[0], arguments[1]); }
        // Reflection's DynamicInvoke reports a callee fault as TargetInvocationException with inner.
        catch (Exception ex) { throw new TargetInvocationException(ex); }
        return null; // Stock assigns and pops DynamicInvoke's null.
    }

    /// <summary>
    /// Eligible only for a single-target delegate whose non-generic void method takes exactly (Rpc,
    /// ZPackage). A static method must have no Target, and an instance method must have one.
    /// </summary>
    static Verdict Classify(Delegate action)
    {
        try
        {
            MethodInfo method = action.Method;
            ParameterInfo[] parameters = method.GetParameters();
            return new Verdict(action.GetInvocationList().Length == 1 &&
                !method.ContainsGenericParameters && method.ReturnType == typeof(void) &&
                parameters.Length == 2 && parameters[0].ParameterType == _rpcType &&
                parameters[1].ParameterType == _packageType &&
                (method.IsStatic ? action.Target == null : action.Target != null));
        }
        catch { return new Verdict(false); }
    }

    /// <summary>
    /// Weak keys tie each verdict to its delegate's lifetime, so classification runs about once per
    /// delegate and no delegate is kept alive.
    /// </summary>
    static readonly ConditionalWeakTable<Delegate, Verdict> Verdicts = new ConditionalWeakTable<Delegate, Verdict>();
    /// <summary>
    /// One cached callback avoids allocating a new delegate on every dispatch.
    /// </summary>
    static readonly ConditionalWeakTable<Delegate, Verdict>.CreateValueCallback Classifier = Classify;
    static readonly MethodInfo DynamicInvoke = typeof(Delegate).GetMethod(nameof(Delegate.DynamicInvoke), new[] { typeof(object[]) });

    sealed class Verdict
    {
        internal readonly bool Eligible;
        internal Verdict(bool eligible) { Eligible = eligible; }
    }
}
