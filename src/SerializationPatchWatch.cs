/*
 * Guards a Harmony transpiler on a serialization method by checking that no other patch touches
 * the target, the closed instances of a generic helper, the listed dependencies or three of
 * PatchManager's own methods. The constructor takes each method's PatchInfo record from the static
 * registry and throws if any related hook already exists. RecordTranspiler then notes the plugin's
 * own transpiler, and AllowsOptimization checks the held records again, rescanning for closed
 * helpers whenever the registry size changes. The held records are not fetched again, so later
 * patches show up only if the registry updates those same objects in place.
 */
using HarmonyLib;
using HarmonyLib.Public.Patching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SkadiNet
{
    internal sealed class SerializationPatchWatch
    {
        private readonly MethodInfo _helperDefinition;
        private readonly Dictionary<MethodBase, PatchInfo> _registry;
        private readonly PatchInfo _target;
        private readonly bool _allowTargetPrefixPostfix;
        private readonly PatchInfo[] _dependencies;
        /// <summary>
        /// These are the closed instances of _helperDefinition that currently carry patches; each
        /// rescan replaces the array.
        /// </summary>
        private PatchInfo[] _closedHelpers;
        /// <summary>
        /// This is the registry size at the last rescan; a different size makes the next check
        /// rescan.
        /// </summary>
        private int _registryCount;
        private Patch _ownTranspiler;
        /// <summary>
        /// Once a rescan throws, optimization stays disallowed for the rest of this object's
        /// lifetime.
        /// </summary>
        private bool _refreshFailed;

        internal SerializationPatchWatch(MethodInfo target, MethodInfo helperDefinition,
            MethodInfo[] closedHelpers, MethodBase[] otherDependencies = null,
            bool allowTargetPrefixPostfix = false)
        {
            _helperDefinition = helperDefinition;
            _allowTargetPrefixPostfix = allowTargetPrefixPostfix;
            // PatchInfos is reached by reflection and must be a static field of exactly this
            // dictionary type, or construction fails.
            var registries = AccessTools.DeclaredField(typeof(PatchManager), "PatchInfos");
            if (registries == null || !registries.IsStatic || registries.FieldType != typeof(Dictionary<MethodBase, PatchInfo>))
                throw new InvalidOperationException("Harmony patch-record registry unavailable.");
            // The dependencies are the caller's extra methods, the helper definition and three
            // PatchManager methods. Each of those three must match its stored fingerprint, or
            // construction throws.
            var dependencies = new List<MethodBase>(otherDependencies ?? Array.Empty<MethodBase>()) {
                helperDefinition,
                RegistryMethod("ToPatchInfo", "32D9B3EC206625D852211C32ADFB5FCEFCA4B984E981D11AD0A71E788BD18D73"),
                RegistryMethod("GetPatchInfo", "1ADBF6B5D169CCF2191B8E20EBA25F5E99AB83A901958D384E66214D50010C72"),
                RegistryMethod("GetPatchedMethods", "41ED9AAC390F9E0472F70A1A29546B4C42778FABBA6D58053C2D1E3F117785DF") };
            _registry = (Dictionary<MethodBase, PatchInfo>)registries.GetValue(null);
            // This registers an entry for each given closed helper before RefreshClosedHelpers
            // records the registry size.
            foreach (var helper in closedHelpers) PatchManager.ToPatchInfo(helper);
            _target = PatchManager.ToPatchInfo(target);
            _dependencies = dependencies.Select(PatchManager.ToPatchInfo).ToArray();
            RefreshClosedHelpers();
            // Installation is refused if the target already has any transpiler or a disallowed
            // wrapper, or if any dependency or patched closed helper has any hook.
            if (_target.transpilers.Length != 0 || !AllowsTargetWrappers(_target) ||
                _dependencies.Any(state => !Empty(state)) || _closedHelpers.Any(state => !Empty(state)))
                throw new InvalidOperationException("Related serialization hooks are already installed.");
        }

        /// <summary>
        /// Finalizers and IL manipulators always disqualify the target; prefixes and postfixes
        /// disqualify it only when the constructor did not allow them.
        /// </summary>
        internal bool AllowsTargetWrappers(PatchInfo target)
        {
            return target.finalizers.Length == 0 && target.ilmanipulators.Length == 0 &&
                (_allowTargetPrefixPostfix || (target.prefixes.Length == 0 && target.postfixes.Length == 0));
        }

        private static MethodInfo RegistryMethod(string name, string fingerprint)
        {
            var method = AccessTools.DeclaredMethod(typeof(PatchManager), name);
            if (CandidateCacheContract.Fingerprint(method) != fingerprint)
                throw new InvalidOperationException("Harmony patch-record behavior changed: " + name);
            return method;
        }

        internal void RecordTranspiler(string owner, MethodInfo rewrite)
        {
            // Single throws unless exactly one transpiler on the target has this owner and method,
            // so call this after the transpiler is applied. Until then _ownTranspiler is null and
            // AllowsOptimization returns false.
            _ownTranspiler = _target.transpilers.Single(patch => patch.owner == owner && patch.PatchMethod == rewrite);
        }

        internal bool AllowsOptimization()
        {
            if (_refreshFailed) return false;
            if (_registry.Count != _registryCount)
            {
                try { RefreshClosedHelpers(); }
                catch { _refreshFailed = true; return false; }
            }
            // The target must carry exactly one transpiler, the recorded one, and only allowed
            // wrappers.
            if (!AllowsTargetWrappers(_target) || _target.transpilers.Length != 1 || _target.transpilers[0] != _ownTranspiler)
                return false;
            foreach (var state in _dependencies) if (!Empty(state)) return false;
            foreach (var helper in _closedHelpers) if (!Empty(helper)) return false;
            return true;
        }

        private void RefreshClosedHelpers()
        {
            // The size is read before the scan, so an entry added during the scan leaves a
            // mismatch and the next check rescans.
            int count = _registry.Count;
            _closedHelpers = PatchManager.GetPatchedMethods().OfType<MethodInfo>()
                .Where(m => m.IsGenericMethod && !m.IsGenericMethodDefinition &&
                    m.GetGenericMethodDefinition() == _helperDefinition)
                .Select(PatchManager.ToPatchInfo).ToArray();
            _registryCount = count;
        }

        private static bool HasWrappingHooks(PatchInfo state)
        {
            return state.prefixes.Length != 0 || state.postfixes.Length != 0 ||
                state.finalizers.Length != 0 || state.ilmanipulators.Length != 0;
        }

        private static bool Empty(PatchInfo state)
        {
            // A record counts as empty only if it has no hook of any of the five kinds.
            return state.transpilers.Length == 0 && !HasWrappingHooks(state);
        }
    }
}
