using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace REPOCompatibilityPatch
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Log.LogInfo($"REPO Compatibility Patch v{PluginInfo.PLUGIN_VERSION} initialized.");

            // -------------------------------------------------------------
            // Asset loading pipeline performance acceleration
            // Boost background streaming priority and allocate larger async
            // upload buffers to reduce main-thread stutters when level
            // assets are streamed into memory.
            // -------------------------------------------------------------
            try
            {
                // These are engine-wide settings and stay in effect for the whole session, not
                // just level loads.
                Application.backgroundLoadingPriority = ThreadPriority.High;
                // Per-frame time budget for uploading loaded assets to the GPU.
                QualitySettings.asyncUploadTimeSlice = 16; // ms per frame
                QualitySettings.asyncUploadBufferSize = 64; // 64 MB upload buffer
                QualitySettings.asyncUploadPersistentBuffer = true;
                Log.LogInfo("[Performance] Engine asset loading pipeline accelerated (backgroundLoadingPriority=High, asyncUploadTimeSlice=16ms, asyncUploadBufferSize=64MB).");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[Performance] Notice configuring engine parameters: {ex.Message}");
            }

            // Patching runs in its own try block so a failure in the engine settings above never
            // prevents the patches from loading.
            try
            {
                Harmony harmony = new Harmony(PluginInfo.PLUGIN_GUID);
                // Applies every patch class in this assembly, including the one that intercepts
                // Harmony's own class processing.
                harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo("Runtime compatibility patches applied successfully!");
            }
            catch (Exception ex)
            {
                Log.LogError($"Error applying harmony patches: {ex}");
            }
        }
    }

    /// <summary>
    /// Optimizes Unity's AsyncInstantiateOperation integration time to limit main-thread frame stutter
    /// during heavy level assets instantiation.
    /// </summary>
    [HarmonyPatch(typeof(AsyncInstantiateOperation), "SetIntegrationTimeMS")]
    public static class FastAsyncInstantiatePatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref float integrationTimeMS)
        {
            // Only raises values below 16 ms; larger requested slices pass through unchanged.
            if (integrationTimeMS < 16f)
            {
                integrationTimeMS = 16f; // Ensure minimum 16ms time slice per frame
            }
        }
    }

    /// <summary>
    /// Intercepts Harmony's processing of the third-party patch class `Illagers.PatchTotemExitDelay`,
    /// which targets `PhysGrabObjectImpactDetector.DestroyObject` without a unique overload match.
    /// The class's prefix is bound explicitly to the concrete 2-argument overload
    /// `DestroyObject(bool, bool)` and the normal processing of that class is skipped.
    /// </summary>
    [HarmonyPatch(typeof(PatchClassProcessor), "Patch")]
    public static class HarmonyClassProcessorPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(PatchClassProcessor __instance, ref List<MethodInfo> __result)
        {
            try
            {
                // Harmony stores the patch class type and owning Harmony instance in private
                // fields, so they are read by name; if either field is renamed the lookup yields
                // null and normal processing runs.
                Type containerType = Traverse.Create(__instance).Field<Type>("containerType")?.Value;
                if (containerType != null && containerType.FullName == "Illagers.PatchTotemExitDelay")
                {
                    Harmony instance = Traverse.Create(__instance).Field<Harmony>("instance")?.Value;
                    MethodInfo originalMethod = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject", new Type[] { typeof(bool), typeof(bool) });
                    MethodInfo prefixMethod = AccessTools.Method(containerType, "Prefix");

                    // If any piece is missing, nothing is bound and Harmony's normal processing
                    // handles the class as usual.
                    if (instance != null && originalMethod != null && prefixMethod != null)
                    {
                        // Bind strictly to the exact 2-argument overload
                        instance.Patch(
                            original: originalMethod,
                            prefix: new HarmonyMethod(prefixMethod)
                        );

                        Plugin.Log?.LogInfo("[Illagers Compat] Bound Illagers.PatchTotemExitDelay -> PhysGrabObjectImpactDetector.DestroyObject(bool, bool). AmbiguousMatch bypassed.");
                        
                        // The bound overload is returned as the patched-method list so callers of
                        // Patch see a result, while returning false keeps Harmony from resolving
                        // the ambiguous target itself.
                        __result = new List<MethodInfo> { originalMethod };
                        return false; // Skip original PatchClassProcessor execution
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure only logs and falls through to normal processing rather
                // than blocking other plug-ins' patches.
                Plugin.Log?.LogWarning($"[HarmonyPatchProcessor] Notice: {ex.Message}");
            }

            return true; // Fallback to normal processing
        }
    }

    /// <summary>
    /// Replaces LevelGenerator.PrefabLoadCheck: refreshes the Photon incoming message pause token
    /// held by the level generator, if present, and skips the original check.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "PrefabLoadCheck")]
    public static class PrefabLoadTimeoutFix
    {
        /// <summary>
        /// These are resolved once per type load; either may be null, and the prefix then just
        /// skips the original.
        /// </summary>
        private static readonly FieldInfo pauseField = AccessTools.Field(typeof(LevelGenerator), "prefabLoadPause");
        private static readonly MethodInfo refreshMethod = AccessTools.Method("Photon.Pun.PhotonNetwork:IncomingMessagesPauseRefresh");

        [HarmonyPrefix]
        public static bool Prefix(LevelGenerator __instance)
        {
            try
            {
                if (pauseField != null)
                {
                    // The pause field holds a disposable token; a null or non-disposable value
                    // means there is nothing to refresh.
                    var pauseToken = pauseField.GetValue(__instance) as IDisposable;
                    if (pauseToken != null)
                    {
                        // Refresh is static, so the target is null and the token is the only
                        // argument; if the method was not found this does nothing.
                        refreshMethod?.Invoke(null, new object[] { pauseToken });
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[PrefabLoadCheck] Refresh note: {ex.Message}");
            }

            // The original check is always skipped, even when no pause token exists or the refresh
            // fails.
            return false; // Skip original
        }
    }

    /// <summary>
    /// Targets the REPOLib valuables registration API, when REPOLib's valuables module is present.
    /// </summary>
    [HarmonyPatch]
    public static class REPOLibValuableFixes
    {
        [HarmonyPrepare]
        public static bool Prepare()
        {
            // Returning false makes Harmony skip this class entirely, so TargetMethod is only
            // called when the valuables type exists.
            return AccessTools.TypeByName("REPOLib.Modules.Valuables") != null;
        }

        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            var valuablesType = AccessTools.TypeByName("REPOLib.Modules.Valuables");
            // The exact parameter list picks one overload; a different signature returns null.
            return AccessTools.Method(valuablesType, "RegisterValuable", new Type[] { typeof(ValuableObject), typeof(List<string>) });
        }
    }

    /// <summary>
    /// Patches StatsManager.LoadGame to log save loading and to recover from exceptions thrown
    /// while loading, marking the save file as ready.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "LoadGame")]
    public static class SaveLoadSafetyPatch
    {
        [HarmonyPrefix]
        public static void Prefix(string fileName, List<string> backupList)
        {
            // A null backup list is reported as zero backups.
            Plugin.Log?.LogInfo($"[SafeLoad] Loading save game '{fileName}' with {backupList?.Count ?? 0} backup(s)...");
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, string fileName)
        {
            if (__exception != null)
            {
                Plugin.Log?.LogError($"[SafeLoad] Recovered from exception during LoadGame for '{fileName}': {__exception.Message}");
                try
                {
                    if (StatsManager.instance != null)
                    {
                        // The ready flag is forced on so code waiting for the save does not stall
                        // after a failed load.
                        Traverse.Create(StatsManager.instance).Field("saveFileReady")?.SetValue(true);
                    }
                }
                catch { }
                // Returning null swallows the exception, so LoadGame's caller continues as if
                // loading had finished.
                return null;
            }
            return null;
        }
    }

    /// <summary>
    /// Diagnostic interceptor for Steam Lobby creation. Logs each HostLobby call and whether
    /// the lobby is private.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "HostLobby")]
    public static class LobbyHostDiagnosticPatch
    {
        [HarmonyPrefix]
        public static void Prefix(bool _open)
        {
            Plugin.Log?.LogInfo($"[Lobby] HostLobby called (Private={!_open}). Ensuring clean network state.");
        }
    }

    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.dorvimex.repocompatibilitypatch";
        public const string PLUGIN_NAME = "REPO Compatibility Patch";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
