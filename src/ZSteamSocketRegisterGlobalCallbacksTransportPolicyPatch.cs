/*
 * Harmony patch around ZSteamSocket.RegisterGlobalCallbacks: Prepare skips the patch when that
 * method cannot be found. The transpiler leaves the method's IL as it is but records the
 * SetConfigValue method it calls. The postfix uses that method to push the send-rate and
 * send-buffer policy. Toggling the Enabled setting only sets an atomic request flag, and
 * ApplyPendingPolicy, which must be called repeatedly, turns a request into up to three attempts
 * one second apart. Shutdown unsubscribes and pushes the stock values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SkadiNet
{
    /// <summary>
    /// Applies process-wide Steam networking SendRateMin, SendRateMax and
    /// SendBufferSize values after ZSteamSocket registers its global callbacks.
    /// While the mod is enabled the raised limits are used; otherwise the
    /// stock values are restored. Changes to the enabled setting are applied
    /// later with a small number of timed retries.
    /// </summary>
    [HarmonyPatch]
    internal static class ZSteamSocketRegisterGlobalCallbacksTransportPolicyPatch
    {
        private const int VanillaSteamSendRateBytes = 153600;
        private const int VanillaSteamSendBufferBytes = 524288;
        private const int FixedSteamSendRateBytes = 50000000;
        private const int FixedSteamSendBufferBytes = 100000000;
        /// <summary>
        /// Three attempts in total: if the first at 5.0 fails, the others run at 6.0 and 7.0, and a
        /// failure at 7.0 ends the cycle with a single warning.
        /// </summary>
        private const int MaxPolicyUpdateAttempts = 3;
        private const double PolicyUpdateRetrySeconds = 1.0;
        /// <summary>
        /// Set to 1 by the settings event and consumed with Interlocked.Exchange, so several
        /// requests made before the next poll collapse into one cycle.
        /// </summary>
        private static int _policyUpdateRequested;
        private static int _policyUpdateAttemptsRemaining;
        private static double _nextPolicyUpdateTime;
        /// <summary>
        /// Chosen by the transpiler. While it is null, RequestPolicyUpdate ignores requests and
        /// ApplyTransportPolicy returns false.
        /// </summary>
        private static MethodInfo _setConfigValue;
        /// <summary>
        /// One-shot log flags, cleared by Initialize.
        /// </summary>
        private static bool _policyAppliedLogged;
        private static bool _policyFailureLogged;
        internal static void Initialize()
        {
            if (ModConfig.Enabled == null)
                return;

            Interlocked.Exchange(ref _policyUpdateRequested, 0);
            _policyUpdateAttemptsRemaining = 0;
            _nextPolicyUpdateTime = 0.0;
            _policyAppliedLogged = false;
            _policyFailureLogged = false;
            // Removing before adding keeps the handler registered only once if Initialize runs
            // again.
            ModConfig.Enabled.SettingChanged -= OnEnabledChanged;
            ModConfig.Enabled.SettingChanged += OnEnabledChanged;
        }

        internal static void Shutdown()
        {
            if (ModConfig.Enabled != null)
                ModConfig.Enabled.SettingChanged -= OnEnabledChanged;

            Interlocked.Exchange(ref _policyUpdateRequested, 0);
            _policyUpdateAttemptsRemaining = 0;
            _nextPolicyUpdateTime = 0.0;
            // Has no effect, and returns false, when no SetConfigValue target was found.
            ApplyTransportPolicy(VanillaSteamSendRateBytes, VanillaSteamSendBufferBytes);
        }

        internal static void ApplyPendingPolicy()
        {
            // A new request restarts the retry budget and makes the first attempt due immediately.
            if (Interlocked.Exchange(ref _policyUpdateRequested, 0) != 0)
            {
                _policyUpdateAttemptsRemaining = MaxPolicyUpdateAttempts;
                _nextPolicyUpdateTime = 0.0;
            }
            if (_policyUpdateAttemptsRemaining <= 0)
                return;

            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextPolicyUpdateTime)
                return;

            // On success the cycle ends. On failure the budget drops by one and the next attempt
            // is scheduled PolicyUpdateRetrySeconds later; only when the budget reaches zero is
            // the failure logged.
            if (ApplyCurrentPolicy())
            {
                _policyUpdateAttemptsRemaining = 0;
            }
            else if (--_policyUpdateAttemptsRemaining > 0)
            {
                _nextPolicyUpdateTime = now + PolicyUpdateRetrySeconds;
            }
            else
            {
                LogPolicyFailureOnce();
            }
        }

        private static void OnEnabledChanged(object sender, EventArgs args)
        {
            RequestPolicyUpdate();
        }

        private static bool ApplyCurrentPolicy()
        {
            bool applied = ApplyTransportPolicy(CurrentSendRateBytes, CurrentSendBufferBytes);
            // Logged once, and only for the raised limits; restoring the stock values is silent.
            if (applied && ModConfig.Enabled.Value && !_policyAppliedLogged)
            {
                _policyAppliedLogged = true;
                Plugin.Log?.LogInfo(
                    "Steam transport policy applied via " +
                    (_setConfigValue?.DeclaringType?.FullName) + ": " +
                    $"sendRate={FixedSteamSendRateBytes}, " +
                    $"sendBuffer={FixedSteamSendBufferBytes}.");
            }
            return applied;
        }

        private static void RequestPolicyUpdate()
        {
            // Without a target there is nothing to apply, so the request is ignored.
            if (_setConfigValue != null)
                Interlocked.Exchange(ref _policyUpdateRequested, 1);
        }

        private static void LogPolicyFailureOnce()
        {
            if (_policyFailureLogged)
                return;
            _policyFailureLogged = true;
            Plugin.Log?.LogWarning(
                "Could not apply all Steam transport settings via " +
                (_setConfigValue?.DeclaringType?.FullName ?? "unknown API") +
                " after repeated attempts.");
        }

        /// <summary>
        /// The enum types come from the selected method's own parameters. SendRateMin and
        /// SendRateMax receive the same value, which fixes the rate instead of leaving a range. The
        /// non-short-circuit &amp; makes sure all three settings are attempted even after one
        /// fails, and any exception, such as an unknown enum name, yields false.
        /// </summary>
        private static bool ApplyTransportPolicy(int sendRateBytes, int sendBufferBytes)
        {
            try
            {
                MethodInfo setConfig = _setConfigValue;
                var parameters = setConfig?.GetParameters();
                if (parameters == null || parameters.Length != 5)
                    return false;

                Type configType = parameters[0].ParameterType;
                Type scopeType = parameters[1].ParameterType;
                Type dataType = parameters[3].ParameterType;
                object sendRateMin = Enum.Parse(configType,
                    "k_ESteamNetworkingConfig_SendRateMin");
                object sendRateMax = Enum.Parse(configType,
                    "k_ESteamNetworkingConfig_SendRateMax");
                object sendBufferSize = Enum.Parse(configType,
                    "k_ESteamNetworkingConfig_SendBufferSize");
                object globalScope = Enum.Parse(scopeType,
                    "k_ESteamNetworkingConfig_Global");
                object int32Data = Enum.Parse(dataType,
                    "k_ESteamNetworkingConfig_Int32");

                bool first = SetInt32ConfigValue(setConfig, sendRateMin, globalScope,
                    int32Data, sendRateBytes);
                bool second = SetInt32ConfigValue(setConfig, sendRateMax, globalScope,
                    int32Data, sendRateBytes);
                bool third = SetInt32ConfigValue(setConfig, sendBufferSize, globalScope,
                    int32Data, sendBufferBytes);
                return first & second & third;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool SetInt32ConfigValue(
            MethodInfo setConfigValue,
            object value,
            object scope,
            object dataType,
            int setting)
        {
            // The int is boxed and pinned so its address stays fixed while the setter reads it.
            // The handle is freed in finally even if Invoke throws.
            GCHandle handle = default;
            try
            {
                handle = GCHandle.Alloc(setting, GCHandleType.Pinned);
                // Argument order follows the five-parameter shape checked by
                // IsCompatibleSetConfigValue: setting, scope, IntPtr.Zero for the scope object,
                // data type, then a pointer to the value.
                object[] arguments =
                {
                    value,
                    scope,
                    IntPtr.Zero,
                    dataType,
                    handle.AddrOfPinnedObject(),
                };
                object result = setConfigValue.Invoke(null, arguments);
                // Anything other than a boxed true, including null, counts as failure.
                return result is bool success && success;
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
        }

        // Leaves RegisterGlobalCallbacks unchanged and only records the
        // 5-argument static SetConfigValue method it calls. If more than one
        // distinct compatible method is called, no target is selected and the
        // transport policy stays disabled.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
            MethodInfo selected = null;
            bool ambiguous = false;
            // The same method called several times counts as one target; only a second, distinct
            // compatible method marks the result ambiguous.
            foreach (CodeInstruction instruction in instructionList)
            {
                if (instruction.operand is MethodInfo method &&
                    IsCompatibleSetConfigValue(method))
                {
                    if (selected == null)
                        selected = method;
                    else if (selected != method)
                        ambiguous = true;
                }
            }
            _setConfigValue = ambiguous ? null : selected;
            if (_setConfigValue == null)
            {
                Plugin.Log?.LogWarning(
                    "Steam transport policy disabled: RegisterGlobalCallbacks has no " +
                    "unique SetConfigValue target.");
            }
            // The original instructions are returned unchanged.
            return instructionList;
        }

        /// <summary>
        /// Checks the shape first: static, bool return, and parameters of enum, enum, IntPtr, enum,
        /// IntPtr. It then checks that the enums define every name ApplyTransportPolicy parses.
        /// Enum.Parse throws on a missing name, which maps to false here.
        /// </summary>
        private static bool IsCompatibleSetConfigValue(MethodInfo method)
        {
            if (method == null || method.Name != "SetConfigValue" ||
                !method.IsStatic || method.ReturnType != typeof(bool))
            {
                return false;
            }
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 5 || !parameters[0].ParameterType.IsEnum ||
                !parameters[1].ParameterType.IsEnum ||
                parameters[2].ParameterType != typeof(IntPtr) ||
                !parameters[3].ParameterType.IsEnum ||
                parameters[4].ParameterType != typeof(IntPtr))
            {
                return false;
            }
            try
            {
                Enum.Parse(parameters[0].ParameterType,
                    "k_ESteamNetworkingConfig_SendBufferSize");
                Enum.Parse(parameters[0].ParameterType,
                    "k_ESteamNetworkingConfig_SendRateMin");
                Enum.Parse(parameters[0].ParameterType,
                    "k_ESteamNetworkingConfig_SendRateMax");
                Enum.Parse(parameters[1].ParameterType,
                    "k_ESteamNetworkingConfig_Global");
                Enum.Parse(parameters[3].ParameterType,
                    "k_ESteamNetworkingConfig_Int32");
                return true;
            }
            catch
            {
                return false;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch class, so neither the transpiler nor
            // the postfix runs.
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            // Falls back to a lookup by name when ReflectionCache has no type; only the
            // parameterless overload is matched.
            Type type = ReflectionCache.ZSteamSocketType ??
                        AccessTools.TypeByName("ZSteamSocket");
            return type == null
                ? null
                : AccessTools.Method(type, "RegisterGlobalCallbacks", Type.EmptyTypes);
        }

        private static void Postfix()
        {
            // Runs after each RegisterGlobalCallbacks call and does nothing when the transpiler
            // found no target.
            if (_setConfigValue == null)
                return;

            // On success any queued request and retry budget are cleared, because the current
            // setting is already in effect; on failure a retry cycle is queued.
            if (ApplyCurrentPolicy())
            {
                Interlocked.Exchange(ref _policyUpdateRequested, 0);
                _policyUpdateAttemptsRemaining = 0;
            }
            else
            {
                RequestPolicyUpdate();
            }
        }

        /// <summary>
        /// Enabled selects the fixed values and disabled the stock ones. The setting is read at
        /// each apply, so the latest value wins.
        /// </summary>
        private static int CurrentSendRateBytes =>
            ModConfig.Enabled.Value
                ? FixedSteamSendRateBytes
                : VanillaSteamSendRateBytes;

        private static int CurrentSendBufferBytes =>
            ModConfig.Enabled.Value
                ? FixedSteamSendBufferBytes
                : VanillaSteamSendBufferBytes;
    }
}
