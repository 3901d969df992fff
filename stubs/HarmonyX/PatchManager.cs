// Stand-in for the two HarmonyX members that Lib.Harmony lacks. HarmonyX keeps one live PatchInfo
// per patched method; Lib.Harmony keeps its records serialized, so each record here is refreshed
// from Lib.Harmony's patch records whenever it is asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib.Public.Patching
{
    public static class PatchManager
    {
        public static Dictionary<MethodBase, PatchInfo> PatchInfos = new Dictionary<MethodBase, PatchInfo>();

        public static PatchInfo ToPatchInfo(MethodBase method)
        {
            lock (PatchInfos)
            {
                if (!PatchInfos.TryGetValue(method, out PatchInfo info))
                    PatchInfos[method] = info = new PatchInfo();
                Patches patches = Harmony.GetPatchInfo(method);
                info.prefixes = patches?.Prefixes.ToArray() ?? Array.Empty<Patch>();
                info.postfixes = patches?.Postfixes.ToArray() ?? Array.Empty<Patch>();
                info.transpilers = patches?.Transpilers.ToArray() ?? Array.Empty<Patch>();
                info.finalizers = patches?.Finalizers.ToArray() ?? Array.Empty<Patch>();
                return info;
            }
        }

        public static PatchInfo GetPatchInfo(MethodBase method)
        {
            return Harmony.GetPatchInfo(method) == null ? null : ToPatchInfo(method);
        }

        public static IEnumerable<MethodBase> GetPatchedMethods()
        {
            return Harmony.GetAllPatchedMethods().ToList();
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(PatchInfo info)
        {
            // Lib.Harmony has no IL manipulators.
            public Patch[] ilmanipulators => Array.Empty<Patch>();
        }

        // Lib.Harmony's UnpatchAll() without an id removes every owner's patches.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
