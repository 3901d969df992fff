/*
 * Harmony patches that feed client-side events into ClientStutterGuard. Two prefixes intercept the
 * parameterless and the four-argument GC.Collect, and TryHandleGcCollect's result decides whether
 * the collection runs. Postfixes on a new-connection method, the loading-screen check and ship
 * fixed updates, plus a prefix on each method named RPC_ZDOData, mark timing windows for initial
 * sync, teleports, ship travel and large snapshot bursts. The connection, loading-screen and ship
 * patches use Prepare to skip themselves when their target cannot be found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SkadiNet;

internal sealed class ConfigurationManagerAttributes
{
  public int? Order;
}

[HarmonyPatch]
internal static class ClientStutterGuardGcCollectPatch
{
  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(GC), nameof(GC.Collect), Type.EmptyTypes);
  }

  private static bool Prefix()
  {
    // A false result makes Harmony skip the original GC.Collect.
    return ClientStutterGuard.TryHandleGcCollect();
  }
}

[HarmonyPatch]
internal static class ClientStutterGuardTerminalGcCollectPatch
{
  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(GC), nameof(GC.Collect), new[]
    {
      typeof(int),
      typeof(GCCollectionMode),
      typeof(bool),
      typeof(bool)
    });
  }

  private static bool Prefix(int generation, GCCollectionMode mode)
  {
    // Calls with a negative generation or an undefined mode go to GC.Collect untouched, so the
    // guard only judges well-formed requests.
    if (generation < 0 || !Enum.IsDefined(typeof(GCCollectionMode), mode))
    {
      return true;
    }

    return ClientStutterGuard.TryHandleGcCollect();
  }
}

[HarmonyPatch]
internal static class ClientStutterGuardZNetConnectionPatch
{
  [HarmonyPrepare]
  private static bool Prepare()
  {
    // Returning false here tells Harmony not to apply the patch.
    return TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return ReflectionCache.ZNetOnNewConnectionMethod;
  }

  private static void Postfix()
  {
    ClientStutterGuard.MarkInitialSyncWindow();
  }
}

[HarmonyPatch]
internal static class ClientStutterGuardZdoDataPatch
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    var type = ReflectionCache.ZDOManType ?? AccessTools.TypeByName("ZDOMan");
    if (type == null)
    {
      yield break;
    }

    var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    foreach (var method in methods)
    {
      if (method.Name == "RPC_ZDOData")
      {
        yield return method;
      }
    }
  }

  internal static void Prefix(object[] __args)
  {
    try
    {
      // Servers return early, so only clients mark burst windows.
      if (NetReflection.IsServer())
      {
        return;
      }

      if (__args == null || ReflectionCache.ZPackageType == null)
      {
        return;
      }

      foreach (var arg in __args)
      {
        if (arg == null || !ReflectionCache.ZPackageType.IsInstanceOfType(arg))
        {
          continue;
        }

        var size = ZPackageTools.Size(arg);
        // Packages under 32768 bytes, as measured by ZPackageTools.Size, are ignored; the first
        // larger one marks the window once and stops the scan.
        if (size < 32768)
        {
          continue;
        }

        ClientStutterGuard.MarkFullSnapshotBurstWindow();
        return;
      }
    }
    catch
    {
    }
  }
}

[HarmonyPatch]
internal static class ClientStutterGuardLoadingScreenPatch
{
  [HarmonyPrepare]
  private static bool Prepare()
  {
    return TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    var zNetSceneType = AccessTools.TypeByName("ZNetScene");
    if (zNetSceneType == null)
    {
      return null;
    }

    return AccessTools.Method(zNetSceneType, "InLoadingScreen", Type.EmptyTypes);
  }

  private static void Postfix(bool __result)
  {
    if (__result)
    {
      ClientStutterGuard.MarkTeleportWindow();
    }
  }
}

[HarmonyPatch]
internal static class ClientStutterGuardShipTravelPatch
{
  private static FieldInfo _bodyField;

  [HarmonyPrepare]
  private static bool Prepare()
  {
    return TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    var shipType = AccessTools.TypeByName("Ship");
    if (shipType == null)
    {
      return null;
    }

    // The field is cached here as a side effect, so Postfix relies on Prepare having called
    // TargetMethod first.
    _bodyField = ReflectionCache.SilentField(shipType, "m_body");
    return AccessTools.Method(shipType, "CustomFixedUpdate")
           ?? AccessTools.Method(shipType, "FixedUpdate");
  }

  private static void Postfix(object __instance)
  {
    if (__instance == null)
    {
      return;
    }

    try
    {
      var body = _bodyField?.GetValue(__instance) as Rigidbody;
      if (body == null)
      {
        return;
      }

      // The squared-speed limit of 4 means 2 units per second; for example, a velocity of (1,1,1)
      // gives 3 and is ignored.
      if (body.linearVelocity.sqrMagnitude <= 4f)
      {
        return;
      }

      ClientStutterGuard.MarkShipTravelWindow();
    }
    catch
    {
    }
  }
}
