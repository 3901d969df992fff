/*
 * Rewrites the IL of the game's ZDO send routine so that every comparison against the fixed queue
 * limit uses a per-call window instead, and passes the queue size the routine reads to the
 * diagnostics. Prepare clears the diagnostics flag and lets Harmony patch only when the target
 * method resolved. The transpiler first scans the method to confirm the shape it expects, then
 * rewrites it in a second pass. Any mismatch or exception returns the untouched instructions, so
 * the flag stays false and the game's own limit stays in force.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SkadiNet
{
    /// <summary>
    /// Puts AdaptiveSendWindow.ForPeer in place of the game's fixed 10240-byte queue limit in
    /// ZDOMan.SendZDOs, and reports the queue size SendZDOs reads to the diagnostics.
    /// </summary>
    [HarmonyPatch]
    internal static class AdaptiveSendWindowQueuePatch
    {
        /// <summary>
        /// The transpiler searches for this exact constant. A method that loads any other value
        /// yields no limit matches, so the patch is skipped.
        /// </summary>
        internal const int GameQueueLimitBytes = 10240;

        /// <summary>
        /// Harmony calls this before patching, and returning false skips the whole class. Clearing
        /// the flag first means an unresolved target leaves diagnostics reporting no queue hooks.
        /// </summary>
        private static bool Prepare()
        {
            SchedulerDiagnostics.QueueHooksAvailable = false;
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod() => ReflectionCache.SendZDOsMethod;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Copied into a list so the instructions can be scanned twice and returned as they
            // were on any skip.
            var original = new List<CodeInstruction>(instructions);
            SchedulerDiagnostics.QueueHooksAvailable = false;
            try
            {
                // Index of the only parameterless int GetSendQueueSize call, or -1 until one is
                // found.
                int queueRead = -1;
                // Every load of the constant is replaced later, so any count above zero is
                // accepted.
                int limits = 0;
                for (int i = 0; i < original.Count; i++)
                {
                    if (original[i].LoadsConstant(GameQueueLimitBytes))
                        limits++;
                    if (original[i].operand is MethodInfo method && method.Name == "GetSendQueueSize" &&
                        method.ReturnType == typeof(int) && method.GetParameters().Length == 0)
                    {
                        // A second matching call would make it unclear which read to report, so
                        // the patch is abandoned.
                        if (queueRead >= 0)
                            return Skip(original, "ambiguous queue size read");
                        queueRead = i;
                    }
                }
                if (queueRead < 0 || limits == 0)
                    return Skip(original, "queue size read or 10240-byte limit changed");

                // Once per call: window = ForPeer(peer, flush).
                LocalBuilder window = generator.DeclareLocal(typeof(int));
                // These instructions are put before the method's first instruction. The window is
                // therefore computed before any branch, and every replaced load reads the same
                // value for the whole call.
                var result = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(AdaptiveSendWindow), nameof(AdaptiveSendWindow.ForPeer))),
                    new CodeInstruction(OpCodes.Stloc, window),
                };
                for (int i = 0; i < original.Count; i++)
                {
                    CodeInstruction code = original[i];
                    if (code.LoadsConstant(GameQueueLimitBytes))
                    {
                        // The new load takes over the constant's labels and exception blocks, so
                        // jumps and try regions that began at the constant still begin at the
                        // replacement.
                        result.Add(new CodeInstruction(OpCodes.Ldloc, window).MoveLabelsFrom(code).MoveBlocksFrom(code));
                        continue;
                    }
                    result.Add(code);
                    // Right after the size call, its int result is on the stack. Dup copies it,
                    // ObserveQueue consumes the copy, and the game's code still gets the original.
                    if (i == queueRead)
                    {
                        result.Add(new CodeInstruction(OpCodes.Dup));
                        result.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(SchedulerDiagnostics), nameof(SchedulerDiagnostics.ObserveQueue))));
                    }
                }
                // Set only after a complete rewrite, so queue readings are reported only when the
                // hook is really in place.
                SchedulerDiagnostics.QueueHooksAvailable = true;
                return result;
            }
            catch (Exception ex)
            {
                // A reflection or rewrite failure falls back to the original IL instead of failing
                // the patch.
                return Skip(original, ex.Message);
            }
        }

        private static IEnumerable<CodeInstruction> Skip(List<CodeInstruction> original, string reason)
        {
            Plugin.Log?.LogWarning($"Skipped adaptive send window: {reason}. The game's queue limit remains active.");
            return original;
        }
    }
}
