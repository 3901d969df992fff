/*
 * Lets peers in one batch that share the same zone and simulation value reuse one sector-object
 * query instead of each running it again. Install builds a closed generic Cache from the
 * contract's types. It hooks the query with a prefix, postfix and finalizer, and hooks each
 * mutation method with enter and leave hooks that move a generation counter. BeginBatch finds the
 * keys that more than one peer in the batch maps to and turns reuse on. The prefix then serves a
 * stored entry or records state so the postfix can capture the result, and EndBatch turns reuse
 * off. Any failure, or any outside Harmony hook on a related method, makes the code fall back to
 * the unhooked gathering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace SkadiNet;

internal static class RawCandidateCache
{
    /// <summary>
    /// Harmony id for every patch made here, so UnpatchSelf in Shutdown removes only these patches.
    /// </summary>
    private const string Owner = "zenritor.SkadiNet.raw-candidates";
    private static Harmony _harmony;
    private static ICache _cache;
    /// <summary>
    /// Volatile because the mutation hooks read it. Begin sets it, and every safety failure clears
    /// it.
    /// </summary>
    private static volatile bool _active;
    /// <summary>
    /// _generation rises at both entry and exit of a guarded mutation, so an entry captured before
    /// or during a mutation can never match afterwards. _mutations counts mutations in progress,
    /// and a nonzero value blocks both serving and capture.
    /// </summary>
    private static int _generation, _mutations;
    private static bool _installed, _warned;
    /// <summary>
    /// Holds one PatchInfo per related method. _expected is index-aligned with it and holds the
    /// patches present just after Install, which ContractUnchanged compares against.
    /// </summary>
    private static PatchInfo[] _patchStates = Array.Empty<PatchInfo>();
    private static Patch[][] _expected = Array.Empty<Patch[]>();

    internal static void Install()
    {
        // Calling Install again after it succeeded does nothing.
        if (_installed) return;
        try
        {
            // A failed contract check throws into the catch below, which undoes any partial setup.
            if (!CandidateCacheContract.Validate()) throw new InvalidOperationException(CandidateCacheContract.FailureReason);
            Type open = typeof(Cache<, , , >);
            Type cacheType = open.MakeGenericType(CandidateCacheContract.ZoneType, CandidateCacheContract.SimulationType,
                CandidateCacheContract.ZdoType, CandidateCacheContract.SectorIndexType);
            // Passes true because the Cache constructor is private.
            _cache = (ICache)Activator.CreateInstance(cacheType, true);
            _harmony = new Harmony(Owner);
            var query = ReflectionCache.ZDOManFindSectorObjectsMethod;
            var pre = AccessTools.DeclaredMethod(cacheType, "Prefix");
            var post = AccessTools.DeclaredMethod(cacheType, "Postfix");
            var fin = AccessTools.DeclaredMethod(cacheType, "Finalizer");
            var enter = AccessTools.DeclaredMethod(typeof(RawCandidateCache), nameof(MutationEntering));
            var leave = AccessTools.DeclaredMethod(typeof(RawCandidateCache), nameof(MutationLeaving));
            // Distinct keeps a method listed in more than one contract list from getting two state
            // slots.
            _patchStates = CandidateCacheContract.ReadDependencies.Cast<MethodBase>()
                .Concat(CandidateCacheContract.ReadConstructors)
                .Concat(CandidateCacheContract.MutationMethods)
                .Distinct().Select(PatchManager.ToPatchInfo).ToArray();
            // Install refuses when any related method already carries a hook, because such a hook
            // could change the arguments or results the cache relies on.
            if (_patchStates.Any(s => AllPatches(s).Any()))
                throw new InvalidOperationException("Related sector-query/mutation Harmony hooks are already installed.");
            // The prefix runs last among prefixes so it sees the final arguments. The postfix runs
            // first so it stores the result before other postfixes can change it. The finalizer
            // always runs and undoes the query depth.
            _harmony.Patch(query, new HarmonyMethod(pre) { priority = Priority.Last },
                new HarmonyMethod(post) { priority = Priority.First }, finalizer: new HarmonyMethod(fin));
            // The enter hook runs first and the leave hook runs last, so the mutation window
            // surrounds every other hook on the method.
            foreach (var m in CandidateCacheContract.MutationMethods)
                _harmony.Patch(m, new HarmonyMethod(enter) { priority = Priority.First },
                    finalizer: new HarmonyMethod(leave) { priority = Priority.Last });
            // Taken after patching, so each snapshot holds exactly the patches present once
            // Install has finished.
            _expected = _patchStates.Select(s => AllPatches(s).ToArray()).ToArray();
            _installed = true;
            Plugin.Log?.LogInfo("Installed batch-local raw ZDO candidate reuse; per-peer filtering, sorting and sending remain live.");
        }
        catch (Exception exception)
        {
            // Removes any patches already applied, so the game's own gathering runs unchanged.
            Shutdown();
            Plugin.Log?.LogWarning($"Skipped raw candidate reuse; original sector gathering remains active: {exception.Message}");
        }
    }

    internal static void BeginBatch(object manager, IList peers, int start, int count)
    {
        if (!_installed) return;
        // Any error while planning disables the whole feature, not just this batch.
        try { _cache.Begin(manager, peers, start, count); }
        catch (Exception exception) { Shutdown(); Plugin.Log?.LogWarning($"Raw candidate admission failed; original gathering remains active: {exception.Message}"); }
    }

    /// <summary>
    /// Does nothing when the cache was never built or has been shut down.
    /// </summary>
    internal static void EndBatch() => _cache?.End();

    internal static void Shutdown()
    {
        // Reuse is cleared before the hooks are removed, so hooks still running stop serving at
        // once.
        _active = false;
        _installed = false;
        _cache?.Stop();
        _cache = null;
        // _harmony is nulled only when unpatching succeeds.
        try { _harmony?.UnpatchSelf(); _harmony = null; }
        catch (Exception exception) { Plugin.Log?.LogWarning($"Raw candidate cache is inactive; its patch cleanup failed: {exception.Message}"); }
        _patchStates = Array.Empty<PatchInfo>();
        _expected = Array.Empty<Patch[]>();
        // Resetting the flag lets a later install log its fallback notice once more.
        _warned = false;
    }

    private static IEnumerable<Patch> AllPatches(PatchInfo info) =>
        info.prefixes.Concat(info.postfixes).Concat(info.transpilers).Concat(info.finalizers).Concat(info.ilmanipulators);

    /// <summary>
    /// A method fails the check if it has any transpiler or IL manipulator, if its hook count
    /// differs from the snapshot, or if it has a hook not in the snapshot. For example, the query
    /// has three snapshot hooks; if another mod adds a prefix the count is four, so reuse falls
    /// back. The notice is logged only once.
    /// </summary>
    private static bool ContractUnchanged()
    {
        for (int index = 0; index < _patchStates.Length; index++)
        {
            var current = _patchStates[index];
            var expected = _expected[index];
            if (current.transpilers.Length != 0 || current.ilmanipulators.Length != 0 ||
                current.prefixes.Length + current.postfixes.Length + current.finalizers.Length != expected.Length ||
                !Matches(current.prefixes, expected) || !Matches(current.postfixes, expected) || !Matches(current.finalizers, expected))
            {
                if (!_warned) { _warned = true; Plugin.Log?.LogInfo("Raw candidate reuse falls back to original gathering while related Harmony hooks are present."); }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares by reference identity, so each actual patch must be one of the snapshot's patch
    /// objects.
    /// </summary>
    private static bool Matches(Patch[] actual, Patch[] expected)
    {
        for (int i = 0; i < actual.Length; i++)
        {
            bool found = false;
            for (int e = 0; e < expected.Length; e++) if (ReferenceEquals(actual[i], expected[e])) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }

    /// <summary>
    /// __state records whether reuse was active at entry, so the leave hook reverses only what this
    /// hook counted, even if _active changes in between.
    /// </summary>
    private static void MutationEntering(out bool __state)
    {
        __state = _active;
        if (!__state) return;
        Interlocked.Increment(ref _mutations);
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Returning the exception unchanged rethrows it, so the mutation fails exactly as it would
    /// without the hook.
    /// </summary>
    private static Exception MutationLeaving(Exception __exception, bool __state)
    {
        if (__state) { Interlocked.Increment(ref _generation); Interlocked.Decrement(ref _mutations); }
        return __exception;
    }

    private sealed class Cache<TZone, TSimulation, TZdo, TIndex> : ICache
    {
        /// <summary>
        /// At most four keys are stored per batch. Results larger than the candidate or visited
        /// limits are run but never stored.
        /// </summary>
        private const int MaxEntries = 4, MaxCandidates = 8192, MaxVisited = 2048;
        /// <summary>
        /// Static per closed generic type, because the static Harmony hooks reach the instance only
        /// through this field. Stop clears it.
        /// </summary>
        private static Cache<TZone, TSimulation, TZdo, TIndex> _current;

        /// <summary>
        /// Holds one zone and simulation key and the number of peers in the batch that map to it.
        /// </summary>
        private struct PlannedKey { internal TZone Zone; internal TSimulation Simulation; internal int Count; internal bool Matches(TZone zone, TSimulation simulation) => EqualityComparer<TZone>.Default.Equals(Zone, zone) && EqualityComparer<TSimulation>.Default.Equals(Simulation, simulation); }
        /// <summary>
        /// Holds copies of one query's near list, distant list and visited set, along with the zone
        /// system, zone size and generation that applied at capture.
        /// </summary>
        private sealed class Entry
        {
            internal TZone Zone;
            internal TSimulation Simulation;
            internal object ZoneSystem;
            internal float ZoneSize;
            internal int Generation;
            internal readonly List<TZdo> Near = new List<TZdo>();
            internal readonly List<TZdo> Distant = new List<TZdo>();
            internal readonly List<TIndex> Visited = new List<TIndex>();
            internal void Clear()
            {
                Zone = default; Simulation = default; ZoneSystem = null;
                Near.Clear(); Distant.Clear(); Visited.Clear();
            }
        }
        /// <summary>
        /// Carried from the prefix to the postfix and finalizer. Entered means the prefix raised
        /// the query depth, and Capture means the postfix may store a new entry.
        /// </summary>
        internal struct QueryState { internal bool Entered, Capture; internal int Generation; internal object ZoneSystem; internal float ZoneSize; }
        private readonly Func<object, List<TZdo>> _near, _distant;
        private readonly Func<object, HashSet<TIndex>> _visited;
        private readonly Func<object> _zoneSystem;
        private readonly Func<object, float> _zoneSize;
        private readonly Func<object, object> _netPeer;
        private readonly Func<object, Vector3> _position;
        private readonly Func<object, TSimulation> _simulation;
        private readonly Func<Vector3, TZone> _getZone;
        private object _manager;
        private int _batchDepth, _queryDepth, _used, _plannedCount;
        private readonly Entry[] _entries = new Entry[MaxEntries];
        private readonly PlannedKey[] _planned = new PlannedKey[32];
        /// <summary>
        /// Records the constructing thread. Begin, End and the prefix act only on that thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        private Cache()
        {
            // Compiled getters avoid a reflection call on every query.
            _near = Getter<List<TZdo>>(CandidateCacheContract.NearScratchField);
            _distant = Getter<List<TZdo>>(CandidateCacheContract.DistantScratchField);
            _visited = Getter<HashSet<TIndex>>(CandidateCacheContract.VisitedField);
            var prop = AccessTools.PropertyGetter(ReflectionCache.ZoneSystemType, "instance");
            _zoneSystem = Expression.Lambda<Func<object>>(Expression.Convert(Expression.Call(prop), typeof(object))).Compile();
            _zoneSize = Getter<float>(CandidateCacheContract.ZoneSizeField);
            _netPeer = Getter<object>(CandidateCacheContract.PeerNetField);
            _position = Getter<Vector3>(CandidateCacheContract.PeerPositionField);
            _simulation = Getter<TSimulation>(CandidateCacheContract.PeerSimulationField);
            var parameter = Expression.Parameter(typeof(Vector3));
            _getZone = Expression.Lambda<Func<Vector3, TZone>>(Expression.Call(CandidateCacheContract.ZoneGetZone, parameter), parameter).Compile();
            for (int i = 0; i < _entries.Length; i++) _entries[i] = new Entry();
            _current = this;
        }

        /// <summary>
        /// Compiles (object o) =&gt; (T)((DeclaringType)o).field, where the instance is cast to the
        /// field's declaring type.
        /// </summary>
        private static Func<object, T> Getter<T>(FieldInfo field)
        {
            var parameter = Expression.Parameter(typeof(object));
            return Expression.Lambda<Func<object, T>>(Expression.Convert(Expression.Field(Expression.Convert(parameter, field.DeclaringType), field), typeof(T)), parameter).Compile();
        }

        public void Begin(object manager, IList peers, int start, int count)
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread) return;
            _batchDepth++;
            // State is reset on every Begin, including nested ones, so a nested batch also drops
            // the outer batch's entries.
            Clear(); _manager = null; _active = false; _plannedCount = 0;
            // Another batch overlapping at any level disables all batch-local reuse.
            if (_batchDepth != 1 || count < 2 || peers == null || peers.Count < 2 ||
                !EffectiveConfig.SchedulerEnabled || !ContractUnchanged()) return;
            // Reuse needs at least two peers, and count is clamped to the list size.
            count = Math.Min(count, peers.Count);
            // Batches larger than the 32 planning slots get no reuse.
            if (count > _planned.Length) return;
            // An out-of-range start wraps to the first peer.
            if (start < 0 || start >= peers.Count) start = 0;
            int unique = 0;
            for (int offset = 0; offset < count; offset++)
            {
                // Peers are visited circularly. For example, with 5 peers, start 3 and count 4,
                // the indexes are 3, 4, 0 and 1.
                var peer = peers[(start + offset) % peers.Count];
                if (peer == null) continue;
                var net = _netPeer(peer);
                if (net == null) continue;
                var zone = _getZone(_position(net));
                var simulation = _simulation(net);
                int found = 0;
                while (found < unique && !_planned[found].Matches(zone, simulation)) found++;
                if (found == unique) _planned[unique++] = new PlannedKey { Zone = zone, Simulation = simulation };
                _planned[found].Count++;
            }
            // Capture materialized entries in bounded FIFO order across the
            // whole batch; do not keep replacing an early peer's entry.
            for (int i = 0; i < unique && _plannedCount < MaxEntries; i++)
                if (_planned[i].Count > 1)
                    _planned[_plannedCount++] = _planned[i];
            if (_plannedCount == 0) return;
            _manager = manager;
            // A null manager leaves reuse off.
            _active = manager != null;
        }

        public void End()
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread) return;
            // End always drops entries and lowers the batch depth, but never below zero.
            _active = false; _manager = null; Clear();
            if (_batchDepth > 0) _batchDepth--;
        }

        public void Stop() { _manager = null; Clear(); _batchDepth = 0; _current = null; }
        private void Clear()
        {
            // Only entries in use need clearing.
            for (int i = 0; i < _used; i++) _entries[i].Clear();
            _used = 0;
        }

        private static bool Prefix(object __instance, TZone __0, TSimulation __1,
            List<TZdo> __2, List<TZdo> __3, out QueryState __state)
        {
            // With the default state Entered is false, so the finalizer will not lower a depth
            // that was never raised.
            __state = default;
            var owner = _current;
            // Returning true lets the original query run.
            if (owner == null || !_active || Thread.CurrentThread.ManagedThreadId != owner._thread) return true;
            // Re-read every safety invariant at query time: another Harmony
            // prefix may change an argument or prepare a different result.
            if (!EffectiveConfig.SchedulerEnabled) { owner.Clear(); owner._manager = null; _active = false; return true; }
            // A query nested inside another query disables reuse for the rest of the batch.
            owner._queryDepth++; __state.Entered = true;
            if (owner._queryDepth != 1)
            {
                owner.Clear(); owner._manager = null; _active = false; return true;
            }
            // An entry is served only for the batch's own manager, while no mutation is running,
            // and only when the output lists are the manager's own scratch lists and are still
            // empty. Appending the stored items then gives the same lists the original would
            // build.
            if (owner._manager != __instance || Volatile.Read(ref _mutations) != 0 ||
                !ReferenceEquals(__2, owner._near(__instance)) || !ReferenceEquals(__3, owner._distant(__instance)) ||
                __2 == null || __3 == null || __2.Count != 0 || __3.Count != 0) return true;
            int planned = 0;
            while (planned < owner._plannedCount && !owner._planned[planned].Matches(__0, __1)) planned++;
            // Keys that only one peer uses are never served or captured.
            if (planned == owner._plannedCount) return true;
            if (!ContractUnchanged()) { owner.Clear(); owner._manager = null; _active = false; return true; }
            // The zone system instance and its zone size form part of the match, so a change to
            // either one stops the old entries from matching.
            var zoneSystem = owner._zoneSystem();
            if (zoneSystem == null) return true;
            float size = owner._zoneSize(zoneSystem);
            int generation = Volatile.Read(ref _generation);
            for (int i = 0; i < owner._used; i++)
            {
                var entry = owner._entries[i];
                // One entry with an old generation empties all entries, because any mutation since
                // capture may affect every result.
                if (entry.Generation != generation) { owner.Clear(); break; }
                if (ReferenceEquals(entry.ZoneSystem, zoneSystem) && entry.ZoneSize.Equals(size) &&
                    EqualityComparer<TZone>.Default.Equals(entry.Zone, __0) && EqualityComparer<TSimulation>.Default.Equals(entry.Simulation, __1))
                {
                    // Rebuilds the manager's visited set and fills both lists. Returning false
                    // then skips the original query.
                    var visited = owner._visited(__instance); visited.Clear(); visited.UnionWith(entry.Visited);
                    __2.AddRange(entry.Near); __3.AddRange(entry.Distant);
                    return false;
                }
            }
            __state.Generation = generation; __state.ZoneSystem = zoneSystem;
            // Capture is allowed only while a free entry slot remains.
            __state.ZoneSize = size; __state.Capture = owner._used < MaxEntries;
            return true;
        }

        private static void Postfix(object __instance, TZone __0, TSimulation __1, List<TZdo> __2, List<TZdo> __3, QueryState __state)
        {
            var owner = _current;
            // The generation still matching the one from the prefix shows that no guarded mutation
            // started or ended while the query ran.
            if (owner == null || !__state.Capture || !_active || owner._queryDepth != 1 ||
                __state.Generation != Volatile.Read(ref _generation) || Volatile.Read(ref _mutations) != 0 ||
                owner._manager != __instance || !ContractUnchanged()) return;
            var visited = owner._visited(__instance);
            // Results over the limits are used as they are but not stored.
            if (__2.Count + __3.Count > MaxCandidates || visited.Count > MaxVisited) return;
            // Cannot overflow because Capture was true only while _used was below MaxEntries.
            var entry = owner._entries[owner._used++];
            entry.Zone = __0; entry.Simulation = __1; entry.ZoneSystem = __state.ZoneSystem;
            entry.ZoneSize = __state.ZoneSize; entry.Generation = __state.Generation;
            // Stores copies, because the manager reuses its scratch lists and visited set for the
            // next query.
            entry.Near.AddRange(__2); entry.Distant.AddRange(__3); entry.Visited.AddRange(visited);
        }

        private static Exception Finalizer(Exception __exception, QueryState __state)
        {
            var owner = _current;
            if (owner != null && __state.Entered)
            {
                owner._queryDepth--;
                // An exception from the query disables reuse for the rest of the batch. The
                // exception is then returned to be rethrown.
                if (__exception != null) { owner.Clear(); owner._manager = null; _active = false; }
            }
            return __exception;
        }
    }

    /// <summary>
    /// A non-generic interface, so the outer static class can drive the cache without naming its
    /// type arguments.
    /// </summary>
    private interface ICache { void Begin(object manager, IList peers, int start, int count); void End(); void Stop(); }
}
