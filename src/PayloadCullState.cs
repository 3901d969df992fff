/*
 * Rate-limits repeated small value writes per ZDO, key and value kind. ShouldAllowByTime lets one
 * write through at most once a second and records it. MarkAllowed records a write that was let
 * through for another reason, so the second starts again. The table is capped at 8192 entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// When each (ZDO, key, kind) last had a write let through, so that a value that keeps changing
    /// by small steps still reaches peers about once a second.
    /// </summary>
    internal static class PayloadCullState
    {
        private const double AllowanceSeconds = 1.0;
        private const int MaxEntries = 8192;
        private static readonly Dictionary<PayloadCullKey, double> LastAllowed = new Dictionary<PayloadCullKey, double>();

        internal static void MarkAllowed(object zdo, int hash, PayloadCullValueKind kind)
        {
            if (TryKey(zdo, hash, kind, out PayloadCullKey key))
                Record(key, Time.realtimeSinceStartupAsDouble);
        }

        internal static bool ShouldAllowByTime(object zdo, int hash, PayloadCullValueKind kind)
        {
            // A ZDO without a readable id is never held back.
            if (!TryKey(zdo, hash, kind, out PayloadCullKey key))
                return true;
            double now = Time.realtimeSinceStartupAsDouble;
            // Example: a write allowed at 10.0 gives false when asked again at 10.4, and gives
            // true at 11.0, which is then recorded.
            if (LastAllowed.TryGetValue(key, out double last) && now - last < AllowanceSeconds)
                return false;
            Record(key, now);
            return true;
        }

        private static void Record(PayloadCullKey key, double now)
        {
            // Only a new key can grow the table past the cap. Entries older than a second are
            // dropped first, because they would be allowed anyway, and everything is cleared if
            // the table is still full.
            if (LastAllowed.Count >= MaxEntries && !LastAllowed.ContainsKey(key))
            {
                foreach (PayloadCullKey old in LastAllowed.Where(pair => now - pair.Value >= AllowanceSeconds).Select(pair => pair.Key).ToArray())
                    LastAllowed.Remove(old);
                if (LastAllowed.Count >= MaxEntries)
                    LastAllowed.Clear();
            }
            LastAllowed[key] = now;
        }

        private static bool TryKey(object zdo, int hash, PayloadCullValueKind kind, out PayloadCullKey key)
        {
            key = default;
            if (!ZdoReflection.TryGetIdKey(zdo, out ZdoIdKey id))
                return false;
            key = new PayloadCullKey(id, hash, kind);
            return true;
        }
    }
}
