/*
 * Inserts a server-side save-marking call into the per-object receive handler, and keeps it active
 * only while the patches around that handler match reviewed shapes. Install resolves and
 * fingerprints the game methods, compiles the marking delegate and checks the existing hooks. It
 * then applies a transpiler that places a call to AfterDeserialize right after the ZDO's
 * Deserialize call. On each marking call, the config and hook compatibility are checked again
 * through ReviewedZdoHooks, which caches its verdict for each set of patch arrays. A failure
 * during install removes the patch; a failure while marking disables marking.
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

// On the server, a persistent ZDO received from a peer is marked dirty right after
// it is deserialized, and its portal registry is marked dirty when its prefab is a portal.
internal static class ReceivedSaveDirtyPatch {
	/// <summary>
	/// Harmony id for this patch alone. UnpatchSelf removes only patches under this id, and Install
	/// uses it to find its own transpiler among the handler's transpilers.
	/// </summary>
	private const string Owner = "zenritor.SkadiNet.received-save-dirty";
	private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(ReceivedSaveDirtyPatch), nameof(Transpile));
	private static readonly MethodInfo Mark = AccessTools.DeclaredMethod(typeof(ReceivedSaveDirtyPatch), nameof(AfterDeserialize));
	/// <summary>
	/// The one prefix tolerated from the plugin's main Harmony id on the receive handler, looked up
	/// by its object[] overload.
	/// </summary>
	private static readonly MethodInfo StutterPrefix = AccessTools.DeclaredMethod(typeof(ClientStutterGuardZdoDataPatch), nameof(ClientStutterGuardZdoDataPatch.Prefix), new Type[] { typeof(object[]) });
	/// <summary>
	/// Each entry is "Type:Method", resolved in the game assembly. Resolve reads the results by
	/// position: 0 receive handler, 1 sector marking, 2 portal marking, 6 persistence flag, 7
	/// prefab, 8-9 server check, 10-11 portal prefab list. Order matters here and in Expected.
	/// </summary>
	private static readonly string[] Names = new string[] {
		"ZDOMan:RPC_ZDOData", "ZDOMan:SetDirtySector", "ZDOMan:SetDirtyPortals", "ZDOMan:SetDirtyChunks",
		"ZDOMan:get_DirtyChunks", "ZDOMan:set_DirtyPortalObjects", "ZDO:get_Persistent", "ZDO:GetPrefab",
		"ZNet:get_instance", "ZNet:IsServer", "Game:get_instance", "Game:get_PortalPrefabHash"
	};
	/// <summary>
	/// Fingerprints paired by index with Names. Resolve refuses to install when any method's
	/// fingerprint differs.
	/// </summary>
	private static readonly string[] Expected = new string[] {
		"ACEC697B7FF8027BBBFDBFC64AE4819F64A66AF5B75AFA8610320AC345F4D551",
		"32AB9412DD8538ABA15440303DA9F415A781F13F662879CDE713FD08E4A1AC2E",
		"61FEFFFC881479F3A1D4062CEDD5189C3F9A6DA93417A7F400FF319F76F13A88",
		"F141AFBD45F96540A9B3E5C15448768D5E07295FEF6CC49EC0384012F4400085",
		"5A39D5C95B55568DF7A594AA6B5FDD44AA20CD3DF7D396C62B768E4917332334",
		"F34EA5A8F5526B3F512A7CB1EA0FE63BE9A1F5D2EA4509E313DB2BA2DA78A434",
		"B0E84E2ABD5C1E00EB70C090B57A3C622EABABD30AED05EC1F45195C6E3BC3B2",
		"5617B34E3B3108F67E9ADD5584774D8AE914E99258D4315764A9739BFBE5D64C",
		"0E59968ECCE834FDAA08BB0F4E4A05ED2A314F08A3B5771E81E1301712F24053",
		"7C3D4DF7A1D5C89F774C737BDA0A5556B5DE07C984A60B8E997022F073A1EE6E",
		"5E44D03F0FA8F1EDB605525985F50DCB41F3ABD85BA4B7C96F75D91A0FEDBFA7",
		"C37AFDED0E60459D2582C8F5003934B5C5856615CEF20831D2C9E7DEA7266FD4"
	};
	private static Harmony _harmony;
	private static MethodInfo _receive, _deserialize, _getPrefab, _addIfPortal;
	private static PatchInfo _state;
	private static Patch _ownPatch;
	private static ReviewedZdoHooks _wrappers;
	/// <summary>
	/// Compiled by Resolve; takes the manager and the ZDO as object and casts them inside.
	/// </summary>
	private static Action<object, object> _mark;
	/// <summary>
	/// _enabled gates marking at run time and can be cleared on its own after an API failure.
	/// _installed guards Install. _rewritten is set by Transpile when its pattern matched.
	/// </summary>
	private static bool _enabled, _installed, _rewritten;

	/// <summary>
	/// Hooks are checked before patching, while _ownPatch is still null, so no transpiler may exist
	/// yet. The transpiler is then applied at priority 0, and the own transpiler is captured so
	/// later checks can require it to be the only one.
	/// </summary>
	internal static void Install() {
		if (_installed) return;
		try {
			Resolve();
			// _wrappers is recreated on every install, so no cached verdict from an earlier
			// install survives.
			_state = PatchManager.ToPatchInfo(_receive); _wrappers = new ReviewedZdoHooks(ReviewReceiveHooks); if (!CompatibleHooks()) throw new InvalidOperationException("Receive handler has an unrecognized hook.");
			_rewritten = false; _harmony = new Harmony(Owner);
			_harmony.Patch(_receive, transpiler: new HarmonyMethod(Rewrite) { priority = 0 });
			// Transpile returns the code unchanged when its pattern is absent, so this flag is the
			// only sign of success. The throw leads to Shutdown, which removes the no-op patch.
			if (!_rewritten) throw new InvalidOperationException("Successful per-object receive boundary was not recognized.");
			// Single throws unless exactly one transpiler with this id and this method is
			// recorded, which also routes to the catch.
			_ownPatch = _state.transpilers.Single(p => p.owner == Owner && p.PatchMethod == Rewrite);
			_installed = true; _enabled = true;
			Plugin.Log?.LogInfo("Installed server receive save marking for persistent ZDOs and portals.");
		} catch (Exception ex) {
			Shutdown();
			Plugin.Log?.LogWarning("Skipped received ZDO save marking; original receiving and saving remain active: " + ex.Message);
		}
	}
	/// <summary>
	/// Clears run-time state so CanMark returns false. Resolved game methods stay cached, but a
	/// later Install resolves them again.
	/// </summary>
	internal static void Shutdown() {
		_enabled = false; _installed = false;
		try { _harmony?.UnpatchSelf(); _harmony = null; } catch (Exception ex) { Plugin.Log?.LogWarning("Received ZDO save marking is inactive; cleanup failed: " + ex.Message); }
		_state = null; _ownPatch = null; _mark = null; _wrappers = null;
	}

	/// <summary>
	/// Returns true only when there are no postfixes and every owner with a prefix or finalizer is
	/// accepted. Two patches of one kind from one owner make SingleOrDefault throw, which Allows
	/// turns into a refusal. Helpers checked for the portal owner are appended to inspected, so
	/// their own patching is watched too.
	/// </summary>
	private static bool ReviewReceiveHooks(Patch[] prefixes, Patch[] postfixes, Patch[] finalizers, List<MethodBase> inspected) {
		if (postfixes.Length != 0) return false;
		foreach (string owner in prefixes.Concat(finalizers).Select(p => p.owner).Distinct()) {
			Patch prefix = prefixes.SingleOrDefault(p => p.owner == owner); Patch finalizer = finalizers.SingleOrDefault(p => p.owner == owner);
			// The plugin's own id may contribute only the stutter prefix, with no finalizer.
			if (owner == "zenritor.SkadiNet") { if (prefix?.PatchMethod == StutterPrefix && finalizer == null) continue; return false; }
			Type declaring = prefix?.PatchMethod.DeclaringType;
			// Other owners must supply both a prefix and a finalizer from the same type; a missing
			// prefix leaves declaring null and fails here.
			if (declaring == null || declaring != finalizer?.PatchMethod.DeclaringType) return false;
			if (ReviewedZdoHooks.IsReceiveDepthScope(prefix, finalizer)) continue;
			// One further owner is accepted only when its prefix, finalizer, thread-static field
			// and four helper methods all match pinned names, parameter types and fingerprints.
			if (owner == "zenritor.PortalRules") {
				Type catalog = declaring.Assembly.GetType("PortalRules.PublicPortalCatalog");
				Type packageType = prefix.PatchMethod.GetParameters()[0].ParameterType;
				if (ReviewedZdoHooks.Matches(prefix, "Prefix", "FB539A78F8B1AB2EF4EDBD47836E9BB077B06EC153CE1D20FAB877CF829F3F58", "rpc", "__state")
					&& ReviewedZdoHooks.Matches(finalizer, "Finalizer", "589756E5B48C5D50872E173E8FA1C7BD0151DBFB479B8649790256751AC83ED0", "__exception", "__state")
					&& ReviewedZdoHooks.ThreadLocal(catalog, "_activePortalSync")
					&& ReviewedZdoHooks.Helper(inspected, catalog, "BeginPortalSync", "5E48154358F200BD42FD763338C04AE2C7393261B63160C80AA25B9361C4B368", packageType)
					&& ReviewedZdoHooks.Helper(inspected, declaring.Assembly.GetType("PortalRules.PublicPortalData"), "FindPeer", "BC5204816ADE92CB1CD3F4DCC87188099F74B9E5C51F4A5AF37B325F3EA4CA70", _receive.DeclaringType.Assembly.GetType("ZNet"), packageType)
					&& ReviewedZdoHooks.Helper(inspected, catalog, "RestorePortalSync", "12BEA420608FB755C82AA07310CD0C9352BF95964918F6B61436F0951AF443B0", finalizer.PatchMethod.GetParameters()[1].ParameterType)
					&& ReviewedZdoHooks.Helper(inspected, catalog, "RefreshAndBroadcast", "8479F22BD6B49767F34A58FF36116B81C6FF039823A80CD3A835992BFF9C3C65")) continue;
				return false;
			}
			return false;
		}
		return true;
	}
	/// <summary>
	/// With the own transpiler installed, it must be the sole transpiler; before installation, none
	/// may exist.
	/// </summary>
	private static bool CompatibleHooks() {
		if (_state == null || !_wrappers.Allows(_state)) return false;
		return _ownPatch != null ? _state.transpilers.Length == 1 && _state.transpilers[0] == _ownPatch : _state.transpilers.Length == 0;
	}
	/// <summary>
	/// Evaluated on every marking call, so a config change or a new foreign hook on the receive
	/// handler stops marking without unpatching.
	/// </summary>
	internal static bool CanMark() => _enabled && (ModConfig.Enabled?.Value ?? false) && CompatibleHooks();
	/// <summary>
	/// Called from the injected IL with the manager (the handler's this) and the ZDO just
	/// deserialized. An exception from the delegate clears _enabled, which stays off until Shutdown
	/// and a new Install; the receive handler itself carries on.
	/// </summary>
	private static void AfterDeserialize(object manager, object zdo) {
		if (!CanMark()) return;
		try { _mark(manager, zdo); } catch (Exception ex) {
			_enabled = false; Plugin.Log?.LogWarning("Disabled received ZDO save marking after an API failure: " + ex.Message);
		}
	}

	/// <summary>
	/// Throws on any mismatch, which Install treats as a reason not to patch.
	/// </summary>
	private static void Resolve() {
		Type zdoMan = ReflectionCache.ZDOManType, zdoType = ReflectionCache.ZDOType;
		if (zdoMan == null || zdoType == null) throw new InvalidOperationException("Game types unavailable.");
		Assembly game = zdoMan.Assembly; MethodInfo[] methods = new MethodInfo[Names.Length];
		for (int i = 0; i < Names.Length; i++) {
			// Splitting on ':' gives the type and method names; a method that cannot be found
			// fails the null check below.
			string[] p = Names[i].Split(':'); MethodInfo m = AccessTools.DeclaredMethod(game.GetType(p[0]), p[1]);
			if (m == null || CandidateCacheContract.Fingerprint(m) != Expected[i]) throw new InvalidOperationException("Unrecognized received-save contract: " + Names[i]);
			methods[i] = m;
		}
		_receive = methods[0]; _deserialize = AccessTools.DeclaredMethod(zdoType, "Deserialize", new Type[]{ ReflectionCache.ZPackageType });
		_getPrefab = methods[7]; _addIfPortal = AccessTools.DeclaredMethod(zdoMan, "AddIfPortal", new Type[] { zdoType, typeof(int) });
		// The injected call relies on the stack layout around an instance, void
		// Deserialize(package) call, so any other shape aborts.
		if (_deserialize == null || _deserialize.IsStatic || _deserialize.ReturnType != typeof(void) || _addIfPortal == null) throw new InvalidOperationException("Receive call signatures changed.");
		// These are the methods the compiled delegate calls.
		foreach (int i in new int[] { 1, 2, 6, 7, 8, 9, 10, 11 }) if (!methods[i].IsPublic) throw new InvalidOperationException("Required game API is not public: " + Names[i]);
		ParameterExpression manager = Expression.Parameter(typeof(object), "manager"), zdo = Expression.Parameter(typeof(object), "zdo");
		UnaryExpression typedManager = Expression.Convert(manager, zdoMan), typedZdo = Expression.Convert(zdo, zdoType);
		ParameterExpression net = Expression.Variable(methods[8].ReturnType, "net"), game2 = Expression.Variable(methods[10].ReturnType, "game");
		ParameterExpression portals = Expression.Variable(typeof(List<int>), "portals");
		if (methods[11].ReturnType != portals.Type) throw new InvalidOperationException("Portal prefab registry changed.");
		// Builds: game = Game.instance; if game is non-null, portals = its portal prefab list; if
		// that list is non-null and contains the ZDO's prefab, mark the manager's portals dirty.
		// Contains is taken from List<int>, which is why the return type must match exactly.
		Expression portalResolution = Expression.Block(new[] { game2, portals }, Expression.Assign(game2, Expression.Call(methods[10])), Expression.IfThen(Expression.ReferenceNotEqual(game2, Expression.Constant(null, game2.Type)),
			Expression.Block(Expression.Assign(portals, Expression.Call(game2, methods[11])), Expression.IfThen(Expression.AndAlso(Expression.ReferenceNotEqual(portals, Expression.Constant(null, portals.Type)), Expression.Call(portals, typeof(List<int>).GetMethod("Contains"), Expression.Call(typedZdo, _getPrefab))), Expression.Call(typedManager, methods[2])))));
		// Equivalent to: net = ZNet.instance; if net is non-null, IsServer() is true and the ZDO
		// is persistent, mark the ZDO's sector dirty and then run the portal check. AndAlso
		// short-circuits, so IsServer is never called on null and clients return before touching
		// the manager.
		_mark = Expression.Lambda<Action<object, object>>(Expression.Block(new[] { net }, Expression.Assign(net, Expression.Call(methods[8])),
			Expression.IfThen(Expression.AndAlso(Expression.ReferenceNotEqual(net, Expression.Constant(null, net.Type)), Expression.AndAlso(Expression.Call(net, methods[9]), Expression.Call(typedZdo, methods[6]))),
				Expression.Block(Expression.Call(typedManager, methods[1], typedZdo), portalResolution))), manager, zdo).Compile();
	}
	/// <summary>
	/// Expects exactly one Deserialize call in the shape ldloc zdo, ldloc package, call
	/// Deserialize, ldarg.0, ldloc zdo, ldloc zdo, call GetPrefab, call AddIfPortal. On a match it
	/// inserts ldarg.0, ldloc zdo, call AfterDeserialize right after Deserialize, so marking
	/// happens before AddIfPortal. Any mismatch, or an exception block marker on any of those eight
	/// instructions, returns the code untouched.
	/// </summary>
	private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) {
		// Reset on each run so the flag reflects this pass only.
		List<CodeInstruction> code = instructions.ToList(); _rewritten = false;
		int call = code.FindIndex(c => c.Calls(_deserialize));
		if (call < 2 || call + 5 >= code.Count || code.Count(c => c.Calls(_deserialize)) != 1 ||
			!code[call - 2].IsLdloc(null) || !code[call - 1].IsLdloc(null) || code[call + 1].opcode != OpCodes.Ldarg_0 ||
			!SameLoad(code[call - 2], code[call + 2]) || !SameLoad(code[call - 2], code[call + 3]) ||
			!code[call + 4].Calls(_getPrefab) || !code[call + 5].Calls(_addIfPortal) || code.Skip(call - 2).Take(8).Any(c => c.blocks.Count != 0)) return code;
		// The second inserted instruction copies the ZDO load found at call-2, reusing the same
		// local and opcode form.
		code.InsertRange(call + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(code[call - 2].opcode, code[call - 2].operand), new CodeInstruction(OpCodes.Call, Mark) });
		_rewritten = true; return code;
	}
	/// <summary>
	/// Short forms such as ldloc.1 carry no operand and match on opcode alone.
	/// </summary>
	private static bool SameLoad(CodeInstruction a, CodeInstruction b) => a.opcode == b.opcode && Equals(a.operand, b.operand);
}
/// <summary>
/// Decides whether a handler's prefixes, postfixes and finalizers are acceptable, using a supplied
/// review function and caching the outcome.
/// </summary>
internal sealed class ReviewedZdoHooks {
	private readonly Func<Patch[], Patch[], Patch[], List<MethodBase>, bool> _review;
	/// <summary>
	/// Volatile so a snapshot built on one thread is seen complete by another.
	/// </summary>
	private volatile Snapshot _last;
	internal ReviewedZdoHooks(Func<Patch[], Patch[], Patch[], List<MethodBase>, bool> review) { _review = review; }
	/// <summary>
	/// IL manipulators are always refused. The cache is hit only when all three arrays are the same
	/// objects as last time; new arrays force a fresh review.
	/// </summary>
	internal bool Allows(PatchInfo state) {
		if (state.ilmanipulators.Length != 0) return false;
		Patch[] prefixes = state.prefixes, postfixes = state.postfixes, finalizers = state.finalizers;
		Snapshot last = _last; if (last != null && prefixes == last.Prefixes && postfixes == last.Postfixes && finalizers == last.Finalizers) return last.Allows();
		PatchInfo[] dependencies = null;
		// Dependencies are every inspected helper plus each prefix and finalizer method,
		// deduplicated and mapped to their patch records. Any exception during review leaves
		// dependencies null, which Snapshot treats as a refusal.
		try { List<MethodBase> methods = new List<MethodBase>(); if (_review(prefixes, postfixes, finalizers, methods)) dependencies = methods.Concat(prefixes.Concat(finalizers).Select(p => p.PatchMethod)).Distinct().Select(PatchManager.ToPatchInfo).ToArray(); } catch (Exception) { }
		Snapshot current = new(prefixes, postfixes, finalizers, dependencies); _last = current; return current.Allows();
	}
	internal static bool Matches(Patch patch, string name, string fingerprint, params string[] arguments) {
		MethodInfo method = patch?.PatchMethod;
		// The owner must be "zenritor." followed by the declaring assembly's name.
		return method != null && method.Name == name && patch.owner == "zenritor." + method.DeclaringType.Assembly.GetName().Name
			&& HasBinding(patch, arguments) && CandidateCacheContract.Fingerprint(method) == fingerprint;
	}
	/// <summary>
	/// Requires a static patch at normal priority with no before/after ordering, parameter names
	/// equal to arguments in order, and no HarmonyArgument attribute on the method, its type or its
	/// parameters, so the injected values depend on those names alone.
	/// </summary>
	private static bool HasBinding(Patch patch, params string[] arguments) {
		MethodInfo method = patch?.PatchMethod;
		if (method == null || !method.IsStatic || patch.priority != HarmonyLib.Priority.Normal || patch.before.Length != 0 || patch.after.Length != 0) return false;
		ParameterInfo[] parameters = method.GetParameters();
		return parameters.Select(p => p.Name).SequenceEqual(arguments) && !method.IsDefined(typeof(HarmonyArgument), inherit: false) && !method.DeclaringType.IsDefined(typeof(HarmonyArgument), inherit: false) && !parameters.Any(p => p.IsDefined(typeof(HarmonyArgument), inherit: false));
	}
	/// <summary>
	/// Accepts "void Prefix(out bool __state) { __state = true; depth++; }" and "Exception
	/// Finalizer(Exception __exception, bool __state) { if (__state) depth--; return __exception;
	/// }", where depth is a private static thread-static int of the same type. Nops are ignored;
	/// each body must have exactly eight instructions and no try blocks.
	/// </summary>
	internal static bool IsReceiveDepthScope(Patch prefix, Patch finalizer) {
		if (!HasBinding(prefix, "__state") || !HasBinding(finalizer, "__exception", "__state")) return false;
		MethodInfo p = prefix.PatchMethod, f = finalizer.PatchMethod; ParameterInfo state = p.GetParameters()[0], x = f.GetParameters()[0], b = f.GetParameters()[1];
		if (p.DeclaringType != f.DeclaringType || p.ReturnType != typeof(void) || !state.IsOut || state.ParameterType != typeof(bool).MakeByRefType() || f.ReturnType != typeof(Exception) || x.ParameterType != typeof(Exception) || b.ParameterType != typeof(bool) || p.GetMethodBody().ExceptionHandlingClauses.Count != 0 || f.GetMethodBody().ExceptionHandlingClauses.Count != 0) return false;
		CodeInstruction[] init = PatchProcessor.GetOriginalInstructions(p).Where(i => i.opcode != OpCodes.Nop).ToArray(), exit = PatchProcessor.GetOriginalInstructions(f).Where(i => i.opcode != OpCodes.Nop).ToArray();
		if (init.Length != 8 || exit.Length != 8 || !(init[3].operand is FieldInfo depth) || depth.DeclaringType != p.DeclaringType || depth.FieldType != typeof(int) || !depth.IsStatic || !depth.IsPrivate || !depth.IsDefined(typeof(ThreadStaticAttribute), false)) return false;
		// The branch at exit[1] must land on exit[6], so the decrement is skipped when __state is
		// false and the exception is still returned.
		return init[0].IsLdarg(0) && init[1].LoadsConstant(1L) && init[2].opcode == OpCodes.Stind_I1 && init[3].LoadsField(depth) && init[4].LoadsConstant(1L) && init[5].opcode == OpCodes.Add && init[6].StoresField(depth) && init[7].opcode == OpCodes.Ret
			&& exit[0].IsLdarg(1) && (exit[1].opcode == OpCodes.Brfalse || exit[1].opcode == OpCodes.Brfalse_S) && exit[1].operand is Label throwError && exit[6].labels.Contains(throwError)
			&& exit[2].LoadsField(depth) && exit[3].LoadsConstant(1L) && exit[4].opcode == OpCodes.Sub && exit[5].StoresField(depth) && exit[6].IsLdarg(0) && exit[7].opcode == OpCodes.Ret;
	}
	/// <summary>
	/// Finds a static declared method by exact parameter types and, if its fingerprint matches,
	/// records it in inspected so Snapshot later requires it to stay unpatched.
	/// </summary>
	internal static bool Helper(List<MethodBase> inspected, Type type, string name, string fingerprint, params Type[] arguments) {
		MethodInfo method = type?.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arguments, null);
		if (method == null || CandidateCacheContract.Fingerprint(method) != fingerprint) return false;
		inspected.Add(method); return true;
	}
	/// <summary>
	/// True only for a static, non-public, declared field marked ThreadStatic; a null type or
	/// missing field gives false.
	/// </summary>
	internal static bool ThreadLocal(Type type, string name) => type?.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.IsDefined(typeof(ThreadStaticAttribute), false) == true;
	/// <summary>
	/// One review result, keyed by the patch arrays it was computed from.
	/// </summary>
	private sealed class Snapshot {
		internal readonly Patch[] Prefixes, Postfixes, Finalizers;
		private readonly PatchInfo[] _dependencies;
		internal Snapshot(Patch[] prefixes, Patch[] postfixes, Patch[] finalizers, PatchInfo[] dependencies) {
			Prefixes = prefixes; Postfixes = postfixes; Finalizers = finalizers; _dependencies = dependencies;
		}
		/// <summary>
		/// Reads the dependencies' patch records on every call. A null list (failed or refused
		/// review), or any hook of any kind on a dependency, means refusal.
		/// </summary>
		internal bool Allows() {
			if (_dependencies == null) return false;
			foreach (PatchInfo p in _dependencies) if (p.prefixes.Length != 0 || p.postfixes.Length != 0 || p.transpilers.Length != 0 || p.finalizers.Length != 0 || p.ilmanipulators.Length != 0) return false;
			return true;
		}
	}
}
