/*
 * Harmony prefix on the object's Set(int, Vector3). It skips a write whose value lies within the
 * configured cull size of the stored one, unless PayloadCullState allows it by time; larger
 * changes are reported to PayloadCullState and written. Disabled reduction, a null instance, a
 * missing getter, never-cull hashes and exceptions all leave the write to run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet;

[HarmonyPatch]
internal static class ZDOSetVector3ReducerPatch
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
        return AccessTools.Method(type, "Set", new[] { typeof(int), typeof(Vector3) });
    }

    private static bool Prefix(
        object __instance,
        int __0,
        Vector3 __1)
    {
        if (!EffectiveConfig.PayloadReducerEnabled)
            return true;
        if (__instance == null || ReflectionCache.ZDOGetVec3Method == null)
            return true;

        int hash = __0;
        var value = __1;
        if (ZdoKeyPolicy.ShouldNeverCull(hash))
            return true;

        try
        {
            // Passes zero as the getter's fallback, so an unset key is compared against the
            // origin.
            var current = (Vector3)ReflectionCache.ZDOGetVec3Method.Invoke(
                __instance,
                new object[] { hash, Vector3.zero });

            // Negative sizes clamp to zero, which culls nothing because a squared distance is
            // never below zero. A size of 0.5 culls moves shorter than 0.5 units, compared squared
            // against 0.25.
            float cullSize = Math.Max(0f, EffectiveConfig.PayloadVec3CullSize);
            float cullRadiusSquared = cullSize * cullSize;

            if ((current - value).sqrMagnitude < cullRadiusSquared)
            {
                if (PayloadCullState.ShouldAllowByTime(
                    __instance,
                    hash,
                    PayloadCullValueKind.Vector3))
                {
                    return true;
                }

                return false;
            }

            PayloadCullState.MarkAllowed(
                __instance,
                hash,
                PayloadCullValueKind.Vector3);
            return true;
        }
        catch
        {
            return true;
        }
    }
}
