/*
 * Keeps ping statistics for each game RPC object and turns them into one connection-quality figure
 * in milliseconds. UpdateFromRpc reads the RPC's ping field in seconds. Add updates a moving
 * average along with the mean, standard deviation and jitter of the last 16 samples.
 * TryGetConnectionQualityMs looks the figure up through a peer's RPC.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// Ping statistics per ZRpc, from the round trip the ZRpc measured on each answered ping.
    /// </summary>
    internal static class PeerQualityMeter
    {
        private const int MaxSamples = 16;
        private const float EmaWeight = 0.2f;
        /// <summary>
        /// A weak table lets the state go away with its RPC object even when ClearPeer is never
        /// called.
        /// </summary>
        private static ConditionalWeakTable<object, PeerQualityState> _states = new ConditionalWeakTable<object, PeerQualityState>();

        internal static void UpdateFromRpc(object rpc)
        {
            if (rpc == null)
                return;
            if (!(ReflectionCache.ZRpcPingField?.GetValue(rpc) is float seconds))
                return;
            float ms = seconds * 1000f;
            // NaN, infinite or negative readings are dropped without creating any state.
            if (float.IsNaN(ms) || float.IsInfinity(ms) || ms < 0f)
                return;
            Add(_states.GetValue(rpc, _ => new PeerQualityState()), ms, Time.realtimeSinceStartupAsDouble);
        }

        internal static bool TryGetConnectionQualityMs(object peer, out float qualityMs)
        {
            qualityMs = 0f;
            object rpc = NetReflection.GetPeerRpc(peer);
            if (rpc == null || !_states.TryGetValue(rpc, out PeerQualityState state) || !state.HasAnySample)
                return false;
            qualityMs = state.ConnectionQualityMs;
            return true;
        }

        internal static void ClearPeer(object peer)
        {
            object rpc = NetReflection.GetPeerRpc(peer);
            if (rpc != null)
                _states.Remove(rpc);
        }

        private static void Add(PeerQualityState state, float ms, double now)
        {
            // Exponential average: the first sample sets it, and each later one moves it a fifth
            // of the way. For example, 100 followed by 150 gives 110.
            state.PingEmaMs = state.HasAnySample ? state.PingEmaMs + EmaWeight * (ms - state.PingEmaMs) : ms;
            state.Samples.Enqueue(ms);
            while (state.Samples.Count > MaxSamples)
                state.Samples.Dequeue();
            double sum = 0.0, squares = 0.0, changes = 0.0;
            float previous = float.NaN;
            foreach (float sample in state.Samples)
            {
                sum += sample;
                squares += (double)sample * sample;
                if (!float.IsNaN(previous))
                    changes += Math.Abs(sample - previous);
                previous = sample;
            }
            // Example with the samples 100, 120 and 100: the mean is about 106.7, the deviation
            // about 9.4 and the jitter 20, so the quality is about 145.5.
            int count = state.Samples.Count;
            double mean = sum / count;
            state.PingMeanMs = (float)mean;
            // Population variance is computed as the mean of the squares minus the squared mean.
            // Max stops small negative results from rounding.
            state.PingStdDevMs = (float)Math.Sqrt(Math.Max(0.0, squares / count - mean * mean));
            // Mean change between consecutive samples.
            state.PingJitterMs = count > 1 ? (float)(changes / (count - 1)) : 0f;
            // What a peer can count on most of the time: the mean plus two deviations and the jitter.
            state.ConnectionQualityMs = state.PingMeanMs + 2f * state.PingStdDevMs + state.PingJitterMs;
            state.LastPingMs = ms;
            state.LastUpdateTime = now;
            state.HasAnySample = true;
        }
    }
}
