/*
 * Gathers per-peer and per-batch scheduler timings and transport readings, and logs them about
 * every 60 seconds while the diagnostics setting is on. BeginBatch registers the listed peers and
 * arms or fires the report. BeforeSend makes that peer's sample current for the calling thread, so
 * the phase, queue, outcome, workload and adaptive hooks write into it until AfterSend clears it
 * and adds the attempt's wait and cost. EndBatch adds batch-wide totals. Report logs each listed
 * peer, clears its interval counters and drops peers no longer listed. Any caught exception sets a
 * failed flag that stops collection until Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SkadiNet;

/// <summary>
/// Always available scheduler/transport counters; public settings decide whether they are logged.
/// This object is intentionally measurement-only: it never changes send/window decisions.
/// </summary>
static class SchedulerDiagnostics
{
    /// <summary>
    /// Times one send phase; Started holds a Stopwatch timestamp, and 0 means no phase is open.
    /// </summary>
    sealed class PhaseSample
    {
        internal long Started;
        internal int Count;
        internal double TotalMs;
        internal double MaxMs;

        internal void Clear()
        {
            Started = 0;
            Count = 0;
            TotalMs = MaxMs = 0;
        }
    }

    /// <summary>
    /// Per-peer accumulators; ClearInterval resets only the per-report counters, so FirstSeen,
    /// LastAttempt, LastSend, Transport, QueueBytes, the cached observation and the last cap and
    /// window carry across reports.
    /// </summary>
    sealed class PeerSample
    {
        internal long FirstSeen;
        internal long LastAttempt;
        internal long LastSend;
        internal int Attempts;
        internal int Sends;
        internal int Errors;
        internal double MaxWaitMs;
        internal double TotalCostMs;
        internal double MaxCostMs;
        internal string Transport = "unavailable";
        internal string Outcome;
        /// <summary>
        /// -1 means no queue size has been reported; Report prints such a value as "unavailable".
        /// </summary>
        internal int QueueBytes = -1;
        internal int PeakQueueBytes = -1;
        internal long Candidates;
        internal long SentZdos;
        internal long PackageBytes;
        internal long Remaining;
        internal int CandidateSamples;
        internal int PackageSamples;
        internal int LastCap;
        internal int LastWindow;
        /// <summary>
        /// Five slots indexed 0 to 4, which Report labels candidateTotal, rawGather, sort,
        /// packageAssembly and rpcHandoff.
        /// </summary>
        internal readonly PhaseSample[] Phases =
        {
            new PhaseSample(), new PhaseSample(), new PhaseSample(), new PhaseSample(), new PhaseSample(),
        };
        internal readonly Dictionary<string, int> Outcomes = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Decisions = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> ObservationFailures = new Dictionary<string, int>();
        internal bool HasObservation;
        internal TransportObservation Observation;
        /// <summary>
        /// -1 differs from the first observed timestamp, so the first observation is always counted
        /// as fresh.
        /// </summary>
        internal double LastObservationTimestamp = -1d;
        internal int FreshSamples;
        internal int ObservationUnavailable;
        internal double TelemetryMs;
        internal double RttTotal;
        internal double RttMax;
        internal double OutTotal;
        internal double OutMax;
        internal int PendingPeak;
        internal int UnackedPeak;
        /// <summary>
        /// Below zero means no remote quality has been seen yet; Quality prints it as
        /// "unavailable".
        /// </summary>
        internal float RemoteQualityMin = -1f;

        /// <summary>
        /// Runs after each peer's report line so the next line covers only the new interval.
        /// </summary>
        internal void ClearInterval()
        {
            Attempts = Sends = Errors = 0;
            MaxWaitMs = TotalCostMs = MaxCostMs = 0;
            PeakQueueBytes = -1;
            Candidates = SentZdos = PackageBytes = Remaining = 0;
            CandidateSamples = PackageSamples = 0;
            TelemetryMs = 0;
            FreshSamples = ObservationUnavailable = 0;
            RttTotal = RttMax = OutTotal = OutMax = 0d;
            PendingPeak = UnackedPeak = 0;
            RemoteQualityMin = -1f;
            Outcomes.Clear();
            Decisions.Clear();
            ObservationFailures.Clear();
            foreach (var phase in Phases) phase.Clear();
        }
    }

    /// <summary>
    /// Thread-static, so hooks on one thread never write into a sample made current on another;
    /// BeforeSend sets it and AfterSend clears it.
    /// </summary>
    [ThreadStatic] static PeerSample _current;
    static readonly Dictionary<object, PeerSample> Samples = new Dictionary<object, PeerSample>();
    /// <summary>
    /// Reused scratch list, because Samples cannot be changed while its keys are being enumerated.
    /// </summary>
    static readonly List<object> StalePeers = new List<object>();
    /// <summary>
    /// Stopwatch timestamp of the next report; 0 means no interval has been armed yet.
    /// </summary>
    static long _reportAt;
    static long _intervalStarted;
    /// <summary>
    /// Set by Disable; every collecting method returns early until Reset clears it.
    /// </summary>
    static bool _failed;
    static bool _initialized;
    static int _batches, _budgetStops, _peerLimitStops, _deferred, _batchAttempts;
    static double _batchTotalMs, _batchMaxMs;
    internal static bool QueueHooksAvailable;
    internal static bool SendDetailHooksAvailable;
    internal static bool CandidateHooksAvailable;
    internal static bool Active => _current != null;

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000, a 25,000-tick gap
    /// gives 2.5 ms.
    /// </summary>
    internal static double ElapsedMs(long start, long end) => (end - start) * 1000d / Stopwatch.Frequency;

    internal static void Initialize()
    {
        // Guards against subscribing the same handler twice.
        if (_initialized) return;
        _initialized = true;
        ModConfig.Enabled.SettingChanged += SettingsChanged;
        ModConfig.SchedulerThroughput.SettingChanged += SettingsChanged;
        ModConfig.SchedulerDiagnostics.SettingChanged += SettingsChanged;
        ModConfig.ExperimentalAdaptiveSendWindow.SettingChanged += SettingsChanged; // Evidence may exist without logging.
    }

    /// <summary>
    /// Unsubscribes only if Initialize ran, but always clears samples and telemetry.
    /// </summary>
    internal static void Shutdown()
    {
        if (_initialized)
        {
            ModConfig.Enabled.SettingChanged -= SettingsChanged;
            ModConfig.SchedulerThroughput.SettingChanged -= SettingsChanged;
            ModConfig.SchedulerDiagnostics.SettingChanged -= SettingsChanged;
            ModConfig.ExperimentalAdaptiveSendWindow.SettingChanged -= SettingsChanged;
            _initialized = false;
        }
        Reset();
        TransportTelemetry.Reset();
    }

    /// <summary>
    /// With diagnostics off but the adaptive send window on, only the samples are reset and the
    /// cached telemetry is kept; turning the scheduler off resets both.
    /// </summary>
    static void SettingsChanged(object sender, EventArgs args)
    {
        // Logging and mutation settings are independent; either enables cached observations.
        if (!EffectiveConfig.SchedulerEnabled || ModConfig.SchedulerDiagnostics?.Value != true) Reset();
        if (!EffectiveConfig.SchedulerEnabled || (ModConfig.SchedulerDiagnostics?.Value != true &&
            !EffectiveConfig.AdaptiveSendWindowEnabled)) TransportTelemetry.Reset();
    }

    /// <summary>
    /// Clears samples, the report schedule and the failed flag, so collection can restart after
    /// Disable.
    /// </summary>
    internal static void Reset()
    {
        _current = null;
        Samples.Clear();
        StalePeers.Clear();
        _reportAt = _intervalStarted = 0;
        _failed = false;
        ClearBatchInterval();
    }

    // ZNet transport objects can disappear when clients reconnect. Host-owned connections are
    // never evicted, so this removes only reconnect supersession, not host fairness data.
    // The player adapter holds the peer's ZRpc for its complete session lifetime; use that stable
    // owner rather than the ZRpc's socket, whose Close() deliberately replaces it with null.
    internal static void ForgetPeer(object netPeer)
    {
        // Every stored peer that resolves to the same ZRpc is removed, including the departing
        // one; removal waits until the enumeration of Samples has finished.
        object rpc = NetReflection.GetPeerRpc(netPeer);
        if (rpc == null) return;
        StalePeers.Clear();
        foreach (object peer in Samples.Keys) if (NetReflection.GetPeerRpc(peer) == rpc) StalePeers.Add(peer);
        foreach (object peer in StalePeers) Samples.Remove(peer);
        StalePeers.Clear();
    }

    /// <summary>
    /// The peers list is also used by Report to decide which samples are still live.
    /// </summary>
    internal static void BeginBatch(System.Collections.IList peers, long now)
    {
        if (ModConfig.SchedulerDiagnostics?.Value != true)
        {
            // When diagnostics are off, leftover data or a failed flag is discarded once; later
            // calls find nothing to reset and just return.
            if (Samples.Count != 0 || _reportAt != 0 || _failed) Reset();
            return;
        }
        if (_failed) return;
        try
        {
            // A new peer's wait is measured from its first listing until its first attempt.
            foreach (object peer in peers) if (peer != null && !Samples.ContainsKey(peer))
                Samples.Add(peer, new PeerSample { FirstSeen = now });
            // The first batch only arms the interval, so nothing is reported at that point.
            if (_reportAt == 0)
            {
                _intervalStarted = now;
                _reportAt = now + 60L * Stopwatch.Frequency;
            }
            // Reports fire on the first batch at or after the deadline, so an interval can run
            // past 60 seconds; Report logs the real elapsed time.
            if (now >= _reportAt)
            {
                Report(peers, now);
                _intervalStarted = now;
                _reportAt = now + 60L * Stopwatch.Frequency;
            }
        }
        catch (Exception ex) { Disable(ex); }
    }

    /// <summary>
    /// Example: peerCount 10, attempted 4, peerLimit 4 and no budget stop adds 6 deferred attempts
    /// and one peer-limit stop; a shortfall with neither cause only adds to the deferred count.
    /// </summary>
    internal static void EndBatch(int peerCount, int attempted, int peerLimit, bool budgetStopped, long started, long ended)
    {
        if (ModConfig.SchedulerDiagnostics?.Value != true || _failed) return;
        _batches++;
        _batchAttempts += attempted;
        _deferred += Math.Max(0, peerCount - attempted);
        if (attempted < peerCount)
        {
            if (budgetStopped) _budgetStops++; else if (attempted >= peerLimit) _peerLimitStops++;
        }
        double ms = ElapsedMs(started, ended);
        _batchTotalMs += ms;
        _batchMaxMs = Math.Max(_batchMaxMs, ms);
    }

    internal static void BeforeSend(object peer)
    {
        // Cleared first so hooks after a skipped or unknown peer cannot write into the previous
        // peer's sample.
        _current = null;
        if (peer == null || _failed || ModConfig.SchedulerDiagnostics?.Value != true ||
            !Samples.TryGetValue(peer, out PeerSample sample)) return;
        try
        {
            _current = sample;
            sample.Outcome = null;
            // Drops any phase left open by an earlier attempt so it is not closed and timed within
            // this one.
            foreach (var phase in sample.Phases) phase.Started = 0;
            object socket = NetReflection.GetSocketFromRpc(NetReflection.GetPeerRpc(peer));
            sample.Transport = socket == null ? "unavailable" : socket.GetType().Name;
            long lookupStarted = Stopwatch.GetTimestamp();
            // TryGet is given the current time in seconds, matching the TimestampSeconds unit of
            // the observation.
            sample.HasObservation = TransportTelemetry.TryGet(socket,
                (double)lookupStarted / Stopwatch.Frequency, out TransportObservation observed, out string failure);
            if (sample.HasObservation)
            {
                sample.Observation = observed;
                // A cached observation can be older than this send interval; count its actual
                // timestamp once instead of presenting a stale value as fresh for every attempt.
                if (sample.LastObservationTimestamp != observed.TimestampSeconds)
                {
                    sample.LastObservationTimestamp = observed.TimestampSeconds;
                    sample.FreshSamples++;
                    sample.RttTotal += observed.RttMs;
                    sample.RttMax = Math.Max(sample.RttMax, observed.RttMs);
                    sample.OutTotal += observed.OutBytesPerSecond;
                    sample.OutMax = Math.Max(sample.OutMax, observed.OutBytesPerSecond);
                    sample.PendingPeak = Math.Max(sample.PendingPeak, observed.PendingBytes);
                    sample.UnackedPeak = Math.Max(sample.UnackedPeak, observed.UnackedBytes);
                    // Negative remote quality means unavailable and is left out of the minimum.
                    if (observed.RemoteQuality >= 0)
                        sample.RemoteQualityMin = sample.RemoteQualityMin < 0 ? observed.RemoteQuality : Math.Min(sample.RemoteQualityMin, observed.RemoteQuality);
                }
            }
            else
            {
                sample.ObservationUnavailable++;
                Increment(sample.ObservationFailures, failure);
            }
            // Records the cost of the telemetry lookup itself, whether or not it succeeded.
            sample.TelemetryMs += ElapsedMs(lookupStarted, Stopwatch.GetTimestamp());
        }
        catch (Exception ex) { Disable(ex); }
    }

    internal static void ObserveQueue(int bytes)
    {
        PeerSample sample = _current;
        if (sample == null) return;
        sample.QueueBytes = bytes;
        // PeakQueueBytes starts at -1 each interval, so the first reported size always becomes the
        // peak.
        sample.PeakQueueBytes = Math.Max(sample.PeakQueueBytes, bytes);
    }

    internal static void RecordOutcome(string reason)
    {
        if (_current != null) _current.Outcome = reason;
    }

    internal static void BeginPhase(int phase)
    {
        PeerSample sample = _current;
        // The unsigned cast rejects negative indexes and indexes of 5 or more in one compare.
        if (sample == null || (uint)phase >= sample.Phases.Length) return;
        sample.Phases[phase].Started = Stopwatch.GetTimestamp();
    }

    internal static void EndPhase(int phase)
    {
        PeerSample sample = _current;
        if (sample == null || (uint)phase >= sample.Phases.Length) return;
        PhaseSample timing = sample.Phases[phase];
        // An end without a matching begin is ignored instead of being timed from zero.
        if (timing.Started == 0) return;
        double ms = ElapsedMs(timing.Started, Stopwatch.GetTimestamp());
        timing.Started = 0;
        timing.Count++;
        timing.TotalMs += ms;
        timing.MaxMs = Math.Max(timing.MaxMs, ms);
    }

    internal static void CandidateListBuilt(int count)
    {
        if (_current == null) return;
        _current.Candidates += Math.Max(0, count);
        _current.CandidateSamples++;
    }

    internal static void PackageBuilt(int bytes, int sentCount, int remaining)
    {
        if (_current == null) return;
        _current.PackageBytes += Math.Max(0, bytes);
        _current.SentZdos += Math.Max(0, sentCount);
        _current.Remaining += Math.Max(0, remaining);
        _current.PackageSamples++;
    }

    internal static void RecordAdaptive(object peer, int cap, int window, string reason)
    {
        // Only the peer whose sample is current is updated, so a decision for another peer cannot
        // be booked here.
        if (_current == null || _failed || peer == null || !Samples.TryGetValue(peer, out PeerSample sample) || !ReferenceEquals(_current, sample)) return;
        sample.LastCap = cap;
        sample.LastWindow = window;
        Increment(sample.Decisions, reason);
    }

    /// <summary>
    /// Attempts are counted here even for peers skipped by BeforeSend, as long as the peer has a
    /// sample.
    /// </summary>
    internal static void AfterSend(object peer, long start, long end, bool sent, bool completed)
    {
        _current = null;
        if (peer == null || _failed || !Samples.TryGetValue(peer, out PeerSample sample)) return;
        // Wait is the gap between the previous attempt's start, or FirstSeen, and this start; a
        // first attempt 30 ms after listing records 30 ms.
        sample.MaxWaitMs = Math.Max(sample.MaxWaitMs, ElapsedMs(sample.LastAttempt == 0 ? sample.FirstSeen : sample.LastAttempt, start));
        sample.LastAttempt = start;
        sample.Attempts++;
        if (sent) { sample.LastSend = end; sample.Sends++; }
        if (!completed) sample.Errors++;
        // Not completed is always "error"; otherwise a recorded outcome wins, then "sent", then
        // "unclassified-false".
        string reason = completed ? sample.Outcome ?? (sent ? "sent" : "unclassified-false") : "error";
        Increment(sample.Outcomes, reason);
        double ms = ElapsedMs(start, end);
        sample.TotalCostMs += ms;
        sample.MaxCostMs = Math.Max(sample.MaxCostMs, ms);
    }

    static void Increment(Dictionary<string, int> counts, string reason)
    {
        // Null reasons are counted under "unavailable" so they still show up in the totals.
        if (reason == null) reason = "unavailable";
        counts.TryGetValue(reason, out int count);
        counts[reason] = count + 1;
    }

    static void Report(System.Collections.IList peers, long now)
    {
        double seconds = ElapsedMs(_intervalStarted, now) / 1000d;
        Plugin.Log?.LogInfo(string.Create(CultureInfo.InvariantCulture, $"[SchedulerBatch] intervalSec={seconds:F1} batches={_batches} attempts={_batchAttempts} " +
            $"timeBudgetStops={_budgetStops} peerLimitStops={_peerLimitStops} deferredPeerAttempts={_deferred} " +
            $"meanBatchMs={(_batches == 0 ? 0 : _batchTotalMs / _batches):F3} maxBatchMs={_batchMaxMs:F3} " +
            $"budgetMs={EffectiveConfig.SchedulerFrameBudgetMs:F2} adaptive={EffectiveConfig.AdaptiveSendWindowEnabled} " +
            $"hooksQueue={QueueHooksAvailable} hooksSend={SendDetailHooksAvailable} hooksCandidates={CandidateHooksAvailable}"));
        StalePeers.Clear();
        foreach (KeyValuePair<object, PeerSample> item in Samples)
        {
            // Peers missing from the current list are dropped without a final line.
            if (!peers.Contains(item.Key)) { StalePeers.Add(item.Key); continue; }
            PeerSample sample = item.Value;
            NetReflection.TryGetPeerUid(item.Key, out long peerUid);
            // Time since the last attempt; maxServiceWaitMs uses the larger of this and MaxWaitMs,
            // so a peer not served this interval still shows its growing wait.
            double age = ElapsedMs(sample.LastAttempt == 0 ? sample.FirstSeen : sample.LastAttempt, now);
            string sinceSend = sample.LastSend == 0 ? "none" : Number(ElapsedMs(sample.LastSend, now));
            double mean = sample.Attempts == 0 ? 0 : sample.TotalCostMs / sample.Attempts;
            string queue = QueueHooksAvailable && sample.QueueBytes >= 0 ? sample.QueueBytes.ToString(CultureInfo.InvariantCulture) : "unavailable";
            string workload = SendDetailHooksAvailable
                ? $"candidateSamples={sample.CandidateSamples} candidates={sample.Candidates} packageSamples={sample.PackageSamples} sentZdos={sample.SentZdos} packageBytes={sample.PackageBytes} remainingCandidates={sample.Remaining}"
                : "workload=unavailable";
            string breakdown = $"candidateTotal={Phase(sample.Phases[0])} rawGather={Phase(sample.Phases[1])} sort={Phase(sample.Phases[2])} candidateOther={CandidateOther(sample)} packageAssembly={Phase(sample.Phases[3])} rpcHandoff={Phase(sample.Phases[4])}";
            // The window is shown only when a positive cap was recorded and queue hooks are
            // available.
            string adaptive = sample.LastCap <= 0 || !QueueHooksAvailable ? "window=unavailable" : $"windowCap={sample.LastCap} windowBytes={sample.LastWindow}";
            Plugin.Log?.LogInfo(FormattableString.Invariant($"[Scheduler] peer={peerUid} transport={sample.Transport} intervalSec={seconds:F1} attempts={sample.Attempts} sends={sample.Sends} errors={sample.Errors} sinceAttemptMs={age:F1} maxServiceWaitMs={Math.Max(age, sample.MaxWaitMs):F1} sinceSendMs={sinceSend} reportedQueueBytes={queue} peakReportedQueueBytes={sample.PeakQueueBytes} meanCostMs={mean:F3} maxCostMs={sample.MaxCostMs:F3} telemetryLookupMs={sample.TelemetryMs:F3} outcomes={Counts(sample.Outcomes)} {workload} phaseMs(mean/max)={breakdown} {Transport(sample, now)} {adaptive} decisions={Counts(sample.Decisions)}"));
            sample.ClearInterval();
        }
        foreach (object peer in StalePeers) Samples.Remove(peer);
        StalePeers.Clear();
        // Batch totals are cleared only after the summary line has used them.
        ClearBatchInterval();
    }

    static string Phase(PhaseSample phase) =>
        phase.Count == 0 ? "unavailable" : $"{Number(phase.TotalMs / phase.Count)}/{Number(phase.MaxMs)}";

    /// <summary>
    /// Candidate time not spent in raw gathering or sorting, per candidate pass; totals 12, 5 and 3
    /// ms over 4 passes give (12-5-3)/4 = 1.000.
    /// </summary>
    static string CandidateOther(PeerSample sample)
    {
        PhaseSample candidate = sample.Phases[0];
        // Needs equal pass counts in all three phases so the subtraction compares the same passes.
        if (!CandidateHooksAvailable || candidate.Count == 0 || sample.Phases[1].Count != candidate.Count || sample.Phases[2].Count != candidate.Count) return "unavailable";
        // Clamped at zero because the three phases are timed separately.
        return Number(Math.Max(0d, candidate.TotalMs - sample.Phases[1].TotalMs - sample.Phases[2].TotalMs) / candidate.Count);
    }

    static string Transport(PeerSample sample, long now)
    {
        string evidence = $"transportFreshSamples={sample.FreshSamples} transportUnavailableAttempts={sample.ObservationUnavailable} transportFailures={Counts(sample.ObservationFailures)}";
        // Means are over fresh samples only, so a cached reading reused across attempts counts
        // once.
        if (sample.FreshSamples > 0) evidence += FormattableString.Invariant($" sampledRttMeanMs={sample.RttTotal / sample.FreshSamples:F1} sampledRttMaxMs={sample.RttMax:F1} sampledOutMeanBytesPerSec={sample.OutTotal / sample.FreshSamples:F1} sampledOutMaxBytesPerSec={sample.OutMax:F1} sampledPendingPeak={sample.PendingPeak} sampledUnackedPeak={sample.UnackedPeak} sampledRemoteQualityMin={Quality(sample.RemoteQualityMin)}");
        if (!sample.HasObservation) return evidence + " observation=unavailable";
        TransportObservation o = sample.Observation;
        // Observation age in seconds, clamped at zero, and compared with the adaptive window's
        // freshness limit.
        double age = Math.Max(0d, now / (double)Stopwatch.Frequency - o.TimestampSeconds);
        return FormattableString.Invariant($"{evidence} observationAgeSec={age:F3} observationFresh={age <= AdaptiveWindowState.FreshnessSeconds} rttMs={o.RttMs:F1} actualOutBytesPerSec={o.OutBytesPerSecond:F1} pendingBytes={o.PendingBytes} unackedBytes={o.UnackedBytes} localQuality={Quality(o.LocalQuality)} remoteQuality={Quality(o.RemoteQuality)}");
    }

    static string Quality(float quality) => quality < 0 ? "unavailable" : Number(quality);
    /// <summary>
    /// Invariant culture keeps the decimal point the same in every log regardless of locale.
    /// </summary>
    static string Number(double value) => value.ToString("F3", CultureInfo.InvariantCulture);
    static string Counts(Dictionary<string, int> counts)
    {
        // An empty map is printed as "none" rather than as an empty string.
        if (counts.Count == 0) return "none";
        var text = new StringBuilder();
        foreach (var item in counts) { if (text.Length != 0) text.Append(','); text.Append(item.Key).Append(':').Append(item.Value); }
        return text.ToString();
    }

    /// <summary>
    /// Runs from Report after a summary line and from Reset.
    /// </summary>
    static void ClearBatchInterval()
    {
        _batches = _budgetStops = _peerLimitStops = _deferred = _batchAttempts = 0;
        _batchTotalMs = _batchMaxMs = 0d;
    }

    static void Disable(Exception ex)
    {
        // Resume normal scheduling while discarding every sample/marker from the failed diagnostic pass.
        _current = null;
        Samples.Clear();
        // The flag stays set until Reset runs, for example on shutdown, on ZNet.StopAll, or when
        // diagnostics are turned off and the next batch starts.
        _failed = true;
        Plugin.Log?.LogWarning("Scheduler diagnostics disabled for this session: " + ex.Message);
    }
}
