/*
 * Harmony prefix on the object's Set(int, Quaternion). It skips the write when the new rotation is
 * within the configured dot threshold of the stored one, unless PayloadCullState allows it by
 * time. Writes inside a matching CreatureQuaternionWriteScope, disabled reduction, a null
 * instance, a missing getter, never-cull hashes and any exception all let the original write run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet;

[HarmonyPatch]
internal static class ZDOSetQuaternionReducerPatch
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static MethodBase TargetMethod()
    {
        var type = ReflectionCache.ZDOType ?? AccessTools.TypeByName("ZDO");
        if (type == null)
            return null;
        return AccessTools.Method(type, "Set", new[] { typeof(int), typeof(Quaternion) });
    }

    private static bool Prefix(
        object __instance,
        int __0,
        Quaternion __1)
    {
        if (CreatureQuaternionWriteScope.Contains(__instance, __0))
            return true;
        if (!EffectiveConfig.PayloadReducerEnabled)
            return true;
        if (__instance == null || ReflectionCache.ZDOGetQuaternionMethod == null)
            return true;

        int hash = __0;
        var value = __1;
        if (ZdoKeyPolicy.ShouldNeverCull(hash))
            return true;

        try
        {
            var current = (Quaternion)ReflectionCache.ZDOGetQuaternionMethod.Invoke(
                __instance,
                new object[] { hash, Quaternion.identity });

            float threshold = EffectiveConfig.PayloadQuaternionDotThreshold;
            // The absolute dot treats q and -q as the same rotation; identity against its negation
            // gives 1, which exceeds any threshold below 1.
            float dot = Math.Abs(Quaternion.Dot(current, value));

            if (dot > threshold)
            {
                if (PayloadCullState.ShouldAllowByTime(
                    __instance,
                    hash,
                    PayloadCullValueKind.Quaternion))
                {
                    return true;
                }

                return false;
            }

            // Changes large enough to pass the threshold are reported to PayloadCullState before
            // the write runs.
            PayloadCullState.MarkAllowed(
                __instance,
                hash,
                PayloadCullValueKind.Quaternion);
            return true;
        }
        catch
        {
            return true;
        }
    }
}
