/*
 * Takes over ZDOMan.SendZDOToPeers2 on the server through a Harmony prefix, reading and writing
 * ZDOMan's send timer, peer cursor and peer list by reflection. Frame deltas are added to the
 * stored timer; once the configured interval is reached the timer resets and a round-robin slice
 * of peers, starting at the stored cursor, is passed one by one to ZDOMan's SendZDOs method. The
 * slice size comes from ComputePeerBatchSize and is also cut short by a time budget after the
 * first peer. The vanilla method runs instead when the scheduler is disabled, the process is not
 * the server, a reflected member is missing or mistyped, or there are no peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SkadiNet
{
    // Replaces the vanilla SendZDOToPeers2 pacing with a configurable send
    // interval and peer batches that grow with the number of peers.
    [HarmonyPatch]
    internal static class ZDOManSendSchedulerPatch
    {
        /// <summary>
        /// Static, so the failure warning is written at most once for the life of the process.
        /// </summary>
        static bool _schedulerFailureLogged;

        [HarmonyPrepare]
        static bool Prepare()
        {
            // Returning false here makes Harmony skip the patch entirely when the target method
            // cannot be resolved.
            return TargetMethod() != null;
        }

        static MethodBase TargetMethod()
        {
            Type type = ReflectionCache.ZDOManType ?? AccessTools.TypeByName("ZDOMan");

            return type == null
                ? null
                : AccessTools.Method(type, "SendZDOToPeers2", new[] { typeof(float) });
        }

        // cancel-original: YES — Prefix just replaces the same pacing and peer
        // work with a larger, explicitly budgeted peer batch on the server.
        static bool Prefix(object __instance, float __0)
        {
            if (!EffectiveConfig.SchedulerEnabled)
            {
                // Diagnostics are cleared so stale batch data does not survive while vanilla
                // pacing is in use.
                SchedulerDiagnostics.Reset();
                return true;
            }

            if (!NetReflection.IsServer())
                return true;

            MethodInfo sendZdos = ReflectionCache.SendZDOsMethod;
            FieldInfo peersField = ReflectionCache.ZDOManPeersField;
            FieldInfo timerField = ReflectionCache.ZDOManSendTimerField;
            FieldInfo cursorField = ReflectionCache.ZDOManNextSendPeerField;

            // The field type checks guarantee that the unboxing casts to float and int further
            // down cannot throw.
            if (__instance == null ||
                sendZdos == null ||
                peersField == null ||
                timerField?.FieldType != typeof(float) ||
                cursorField?.FieldType != typeof(int))
            {
                return true;
            }

            bool sendAttempted = false;
            try
            {
                if (!(peersField.GetValue(__instance) is IList peers) || peers.Count == 0)
                    return true;

                float elapsed = (float)timerField.GetValue(__instance);
                int next = (int)cursorField.GetValue(__instance);
                elapsed += __0;
                float interval = EffectiveConfig.SendInterval;

                // With an interval of 0.05, a stored 0.02 plus a delta of 0.02 gives 0.04, which
                // is stored and vanilla is skipped; the next 0.02 gives 0.06, the timer resets to
                // 0 and the 0.01 overshoot is dropped.
                if (elapsed < interval)
                {
                    timerField.SetValue(__instance, elapsed);
                    return false;
                }

                timerField.SetValue(__instance, 0f);
                // Set before the batch starts so that an exception thrown mid-batch returns false
                // and vanilla does not send a second time in the same tick.
                sendAttempted = true;
                SendToPeerBatch(__instance, sendZdos, peers, next, cursorField);

                return false;
            }
            catch (Exception exception)
            {
                if (!_schedulerFailureLogged)
                {
                    _schedulerFailureLogged = true;
                    Plugin.Log.LogWarning(
                        "Scheduler failed; completed attempts keep their cursor " +
                        "and remaining peers resume on a later tick: " +
                        exception.Message);
                }

                // Continue with vanilla only if no send was attempted yet.
                return !sendAttempted;
            }
        }

        static void SendToPeerBatch(
            object zdoMan,
            MethodInfo sendZdos,
            IList peers,
            int next,
            FieldInfo cursorField)
        {
            // A cursor left out of range, for example after peers disconnected, restarts the
            // rotation at the first peer.
            if (next < 0 || next >= peers.Count)
                next = 0;

            int batch = ComputePeerBatchSize(peers.Count);
            int sent = 0;

            // The first selected peer is always attempted; further peers are
            // skipped once the frame budget has been spent.
            double budgetMs = EffectiveConfig.SchedulerFrameBudgetMs;
            long batchStart = Stopwatch.GetTimestamp();
            bool diagnostics = ModConfig.SchedulerDiagnostics?.Value ?? false;
            SchedulerDiagnostics.BeginBatch(peers, batchStart);
            bool budgetExhausted = false;

            // Only the selected slice can enter this tick's byte-level cache.
            // This bounds memory without changing ZDOMan's visit coverage.
            RawCandidateCache.BeginBatch(zdoMan, peers, next, Math.Min(batch, peers.Count));

            try
            {
                // The second bound stops a batch from visiting the same peer twice within one
                // tick.
                while (sent < batch && sent < peers.Count)
                {
                    if (sent > 0 &&
                        budgetMs > 0.0 &&
                        SchedulerDiagnostics.ElapsedMs(
                            batchStart,
                            Stopwatch.GetTimestamp()) >= budgetMs)
                    {
                        budgetExhausted = true;
                        break;
                    }

                    // Wraps the local index round the end of the peer list so the slice can
                    // continue from the start.
                    if (next >= peers.Count)
                        next = 0;

                    object peer = peers[next];
                    next++;
                    sent++;

                    // Advance before the send: a send error cannot strand the
                    // cursor at the same peer on the next fixed-size slice.
                    cursorField.SetValue(zdoMan, next % peers.Count);

                    long peerStart = diagnostics
                        ? Stopwatch.GetTimestamp()
                        : 0L;

                    if (diagnostics)
                        SchedulerDiagnostics.BeforeSend(peer);

                    bool due = false;
                    bool sendCompleted = false;
                    try
                    {
                        object result = sendZdos.Invoke(zdoMan, new object[] { peer, false });
                        // Only a boxed true counts as due; that flag goes only to diagnostics and
                        // does not affect the loop.
                        due = result is bool value && value;
                        sendCompleted = true;
                    }
                    finally
                    {
                        if (diagnostics)
                        {
                            SchedulerDiagnostics.AfterSend(
                                peer,
                                peerStart,
                                Stopwatch.GetTimestamp(),
                                due,
                                sendCompleted);
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally so the per-batch cache is closed even when a send throws.
                RawCandidateCache.EndBatch();

                if (diagnostics)
                {
                    SchedulerDiagnostics.EndBatch(
                        peers.Count,
                        sent,
                        batch,
                        budgetExhausted,
                        batchStart,
                        Stopwatch.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// With base 2, max 6 and 12 peers, dynamic is 2 + 8/4 = 4, so 4 peers are sent; with 2
        /// peers the count is returned as is; with 40 peers dynamic is 11 but max caps it at 6.
        /// </summary>
        static int ComputePeerBatchSize(int peerCount)
        {
            int baseBatch = Math.Max(1, EffectiveConfig.BasePeersPerTick);
            // The maximum is never allowed below the base batch size.
            int max = Math.Max(baseBatch, EffectiveConfig.MaxPeersPerTick);

            // The batch grows by one peer for every four peers beyond four,
            // bounded by both peer count and configured maximum.
            if (peerCount <= baseBatch)
                return peerCount;

            int dynamic = baseBatch + Math.Max(0, peerCount - 4) / 4;

            return Math.Max(1, Math.Min(peerCount, Math.Min(max, dynamic)));
        }
    }
}
