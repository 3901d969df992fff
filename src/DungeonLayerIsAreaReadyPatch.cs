/*
 * Four Harmony patches apply dungeon-layer filtering to scene and ownership code, and each records
 * through a DungeonLayerFilter Mark call whether it is active. The area-ready patch filters the
 * sector lookup's object list before that list is enumerated, and its postfix passes the readiness
 * result through a teleport floor guard that may change it. The ownership patch ANDs a same-layer
 * check into both active-area tests of the nearby-release method, after a prefix refreshes the
 * reference position. The prefab patch refreshes prefab policies after the zone system starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet;

[HarmonyPatch]
internal static class DungeonLayerIsAreaReadyPatch
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        // Reset before the checks so a failed Prepare leaves the area-ready flag off.
        DungeonLayerFilter.MarkAreaReadyPatch(false);
        return DungeonLayerFilter.HasPatchableBody(TargetMethod(), ReflectionCache.ZNetSceneType, typeof(bool)) &&
               ReflectionCache.ZNetSceneTempCurrentObjectsField != null &&
               ReflectionCache.ZdoListGetEnumeratorMethod != null &&
               DungeonLayerFilter.TeleportFloorGuardTargetsReady;
    }

    private static MethodBase TargetMethod() => ReflectionCache.ZNetSceneIsAreaReadyMethod!;

    /// <summary>
    /// __0 is the position argument of the target; __result is by ref so the guard can overwrite
    /// the readiness answer after the body runs.
    /// </summary>
    private static void Postfix(Vector3 __0, ref bool __result)
    {
        DungeonLayerFilter.ApplyTeleportFloorReadinessGuard(__0, ref __result);
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var original = new List<CodeInstruction>(instructions);
        var code = new List<CodeInstruction>(original);

        try
        {
            int sectorScan = DungeonLayerFilter.FindUniqueCall(code, ReflectionCache.ZDOManFindSectorObjectsMethod);
            int loopCall = DungeonLayerFilter.FindCall(code, ReflectionCache.ZdoListGetEnumeratorMethod!, sectorScan + 1);
            var filter = AccessTools.Method(
                typeof(DungeonLayerFilter),
                nameof(DungeonLayerFilter.FilterAreaReadyCandidates));

            // The enumerator call must follow the scan, so the inserted filter runs before the
            // loop reads the list.
            if (sectorScan < 0 || loopCall <= sectorScan || filter == null ||
                !DungeonLayerFilter.SafeToInsertAfter(code, sectorScan) ||
                !DungeonLayerFilter.LoadsInstanceListFieldBefore(
                    code,
                    sectorScan,
                    ReflectionCache.ZNetSceneTempCurrentObjectsField!,
                    ReflectionCache.ZNetSceneType))
            {
                return Skip(original, "IsAreaReady anchors changed");
            }

            // Ldarg_1 is the first declared parameter because Ldarg_0 is the scene instance; the
            // filter receives that parameter and the scene's list field.
            code.InsertRange(sectorScan + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, ReflectionCache.ZNetSceneTempCurrentObjectsField),
                new CodeInstruction(OpCodes.Call, filter)
            });
            DungeonLayerFilter.MarkAreaReadyPatch(true);

            return code;
        }
        catch (Exception ex)
        {
            return Skip(original, ex.Message);
        }
    }

    private static IEnumerable<CodeInstruction> Skip(
        List<CodeInstruction> original,
        string reason)
    {
        DungeonLayerFilter.MarkAreaReadyPatch(false);
        Plugin.Log?.LogWarning("Skipped dungeon area-ready patch: " + reason + ".");
        return original;
    }
}

[HarmonyPatch]
internal static class DungeonLayerReleaseNearbyZdosPatch
{
    /// <summary>
    /// Index of the local that the transpiler loads as the current object. Prepare confirms this
    /// local exists and has the object type, since a different local layout would make the inserted
    /// load read the wrong value.
    /// </summary>
    private const int CurrentZdoLocal = 4;

    [HarmonyPrepare]
    private static bool Prepare()
    {
        DungeonLayerFilter.MarkOwnershipPatch(false);
        var method = TargetMethod();
        if (!DungeonLayerFilter.HasPatchableBody(method, ReflectionCache.ZDOManType, typeof(void)) ||
            ReflectionCache.ZNetSceneInActiveAreaMethod == null)
        {
            return false;
        }

        try
        {
            // A null body or an exception both disable the patch.
            var body = method.GetMethodBody();
            return body != null &&
                   body.LocalVariables.Count > CurrentZdoLocal &&
                   body.LocalVariables[CurrentZdoLocal].LocalType == ReflectionCache.ZDOType;
        }
        catch
        {
            return false;
        }
    }

    private static MethodBase TargetMethod() => ReflectionCache.ZDOManReleaseNearbyZdosMethod!;

    private static void Prefix(
        object __instance,
        ref Vector3 __0,
        long __1)
    {
        // __0 is by ref so the filter can replace the reference position before the method body
        // uses it.
        DungeonLayerFilter.RefreshOwnershipReferencePosition(__instance, ref __0, __1);
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var original = new List<CodeInstruction>(instructions);
        var code = new List<CodeInstruction>(original);

        try
        {
            var anchors = new List<int>(capacity: 2);
            for (int i = 0; i < code.Count; i++)
            {
                if (DungeonLayerFilter.Calls(code[i], ReflectionCache.ZNetSceneInActiveAreaMethod))
                    anchors.Add(i);
            }

            var filter = AccessTools.Method(
                typeof(DungeonLayerFilter),
                nameof(DungeonLayerFilter.IsSameOwnershipLayer));
            // Exactly two active-area calls are expected, the first followed by a brtrue and the
            // second by a brfalse. After the insertion, the first branch is taken only when both
            // the area test and the layer test hold. The second branch is taken when either fails.
            if (anchors.Count != 2 || filter == null ||
                !DungeonLayerFilter.SafeToInsertAfter(code, anchors[0]) ||
                !DungeonLayerFilter.SafeToInsertAfter(code, anchors[1]) ||
                !IsBrtrue(code[anchors[0] + 1].opcode) ||
                !IsBrfalse(code[anchors[1] + 1].opcode))
            {
                return Skip(original, "ReleaseNearbyZDOS anchors changed");
            }

            // Walks anchors backwards so inserting at the later index does not shift the earlier
            // one; going forwards would move the second anchor by five instructions.
            for (int i = anchors.Count - 1; i >= 0; i--)
            {
                // Loads the current object local and the first two declared parameters, calls the
                // filter, then ANDs its bool with the active-area bool already on the stack.
                code.InsertRange(anchors[i] + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldloc_S, (byte)CurrentZdoLocal),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, filter),
                    new CodeInstruction(OpCodes.And)
                });
            }
            DungeonLayerFilter.MarkOwnershipPatch(true);

            return code;
        }
        catch (Exception ex)
        {
            return Skip(original, ex.Message);
        }
    }

    private static bool IsBrtrue(OpCode opcode)
    {
        return opcode == OpCodes.Brtrue || opcode == OpCodes.Brtrue_S;
    }

    private static bool IsBrfalse(OpCode opcode)
    {
        return opcode == OpCodes.Brfalse || opcode == OpCodes.Brfalse_S;
    }

    private static IEnumerable<CodeInstruction> Skip(
        List<CodeInstruction> original,
        string reason)
    {
        DungeonLayerFilter.MarkOwnershipPatch(false);
        Plugin.Log?.LogWarning("Skipped dungeon ownership-layer patch: " + reason + ".");
        return original;
    }
}

[HarmonyPatch]
internal static class DungeonLayerPrefabPolicyPatch
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        bool prepared = DungeonLayerFilter.HasPatchableBody(
                TargetMethod(),
                ReflectionCache.ZoneSystemType,
                typeof(void)) &&
               ReflectionCache.ZNetSceneInstanceField is { IsStatic: true } &&
               ReflectionCache.ZNetSceneInstanceField.FieldType == ReflectionCache.ZNetSceneType &&
               ReflectionCache.ZNetSceneNamedPrefabsField is { IsStatic: false } &&
               typeof(System.Collections.IDictionary).IsAssignableFrom(
                   ReflectionCache.ZNetSceneNamedPrefabsField.FieldType) &&
               ReflectionCache.TeleportType != null &&
               ReflectionCache.DungeonGeneratorType != null;
        // The flag is set straight from the checks because this patch has no transpiler step that
        // could still fail.
        DungeonLayerFilter.MarkPrefabPatch(prepared);
        return prepared;
    }

    private static MethodBase TargetMethod() => ReflectionCache.ZoneSystemStartMethod!;

    private static void Postfix()
    {
        // Runs after each zone system start, so prefab policies are rebuilt every time it starts.
        DungeonLayerFilter.RefreshPrefabPolicies();
    }
}
