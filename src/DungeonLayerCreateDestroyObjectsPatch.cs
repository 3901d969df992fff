/*
 * Harmony transpiler for the scene's create/destroy pass: right after its single sector-object
 * lookup call, it passes the scene's two list fields to DungeonLayerFilter.FilterClientCandidates,
 * ahead of the create and remove calls. Prepare clears the client-patch flag and enables the patch
 * only when the target body and each reflected member it checks are present. The transpiler sets
 * the flag only after a successful insertion. On any anchor mismatch or exception it returns the
 * untouched instructions and logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SkadiNet;

[HarmonyPatch]
internal static class DungeonLayerCreateDestroyObjectsPatch
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        // Cleared first so the flag stays false if Prepare returns false or the transpiler never
        // runs.
        DungeonLayerFilter.MarkClientPatch(false);
        return DungeonLayerFilter.HasPatchableBody(TargetMethod(), ReflectionCache.ZNetSceneType, typeof(void)) &&
               ReflectionCache.PlayerLocalPlayerField is { IsStatic: true } &&
               ReflectionCache.PlayerLocalPlayerField.FieldType == ReflectionCache.PlayerType &&
               ReflectionCache.ZNetSceneTempCurrentObjectsField != null &&
               ReflectionCache.ZNetSceneTempCurrentDistantObjectsField != null &&
               ReflectionCache.ZNetSceneCreateObjectsMethod != null &&
               ReflectionCache.ZNetSceneRemoveObjectsMethod != null;
    }

    private static MethodBase TargetMethod() => ReflectionCache.ZNetSceneCreateDestroyObjectsMethod!;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = new List<CodeInstruction>(instructions);
        // Edits go into a copy so the unmodified list stays available for Skip.
        var code = new List<CodeInstruction>(original);

        try
        {
            int sectorScan = DungeonLayerFilter.FindUniqueCall(code, ReflectionCache.ZDOManFindSectorObjectsMethod);
            int createCall = DungeonLayerFilter.FindCall(code, ReflectionCache.ZNetSceneCreateObjectsMethod!, sectorScan + 1);
            int removeCall = DungeonLayerFilter.FindCall(code, ReflectionCache.ZNetSceneRemoveObjectsMethod!, createCall + 1);
            var filter = AccessTools.Method(
                typeof(DungeonLayerFilter),
                nameof(DungeonLayerFilter.FilterClientCandidates));

            // Create must come after the scan and remove after create, so a not-found result at or
            // before its anchor fails here. Both list fields must also be loaded before the scan,
            // so the inserted reads target the lists the scan works on.
            if (sectorScan < 0 || createCall <= sectorScan || removeCall <= createCall || filter == null ||
                !DungeonLayerFilter.SafeToInsertAfter(code, sectorScan) ||
                !DungeonLayerFilter.LoadsInstanceListFieldBefore(
                    code,
                    sectorScan,
                    ReflectionCache.ZNetSceneTempCurrentObjectsField!,
                    ReflectionCache.ZNetSceneType)
                ||
                !DungeonLayerFilter.LoadsInstanceListFieldBefore(
                    code,
                    sectorScan,
                    ReflectionCache.ZNetSceneTempCurrentDistantObjectsField!,
                    ReflectionCache.ZNetSceneType))
            {
                return Skip(original, "CreateDestroyObjects anchors changed");
            }

            // Loads this scene's two list fields as the two arguments of the static filter call,
            // placed directly after the scan call.
            code.InsertRange(sectorScan + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, ReflectionCache.ZNetSceneTempCurrentObjectsField),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, ReflectionCache.ZNetSceneTempCurrentDistantObjectsField),
                new CodeInstruction(OpCodes.Call, filter)
            });
            DungeonLayerFilter.MarkClientPatch(true);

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
        DungeonLayerFilter.MarkClientPatch(false);
        Plugin.Log?.LogWarning("Skipped dungeon client-layer patch: " + reason + ".");
        return original;
    }
}
