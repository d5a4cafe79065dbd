/*
 * Adds overloads with shorter parameter lists to chosen methods of the game's Assembly-CSharp
 * module before it loads, so callers built against the old argument count still find a match.
 * Initialize makes sure a patchers/plugins folder exists under the BepInEx root. Patch then calls
 * AddOverload once per entry. AddOverload picks a longer target, emits a stub that forwards its
 * own arguments plus fixed defaults, and uses EmitConstant to load each default. Failures inside
 * Initialize and AddOverload are caught and logged through the shared Log source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using BepInEx.Logging;
using BepInEx;

namespace REPOCompatibilityPatcher
{
    /// <summary>
    /// Universal REPO Compatibility Patcher.
    /// Runs on Assembly-CSharp.dll in memory before the game loads it
    /// and adds overloads with the older, shorter signatures to guard against MissingMethodException.
    /// No auxiliary DLLs (HarmonyX/0Harmony.dll) are needed.
    /// </summary>
    public static class Patcher
    {
        // 1) SADmodelfix 초기화 오류 방어용 patchers/plugins 폴더 생성
        public static void Initialize()
        {
            try
            {
                // When BepInExRootPath is null, this falls back to a BepInEx folder under the
                // application base directory.
                string basePath = BepInEx.Paths.BepInExRootPath ?? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx"));
                string patchersPluginsDir = Path.Combine(basePath, "patchers", "plugins");
                // The folder is created only when missing, and CreateDirectory also builds the
                // intermediate patchers folder.
                if (!Directory.Exists(patchersPluginsDir))
                {
                    Directory.CreateDirectory(patchersPluginsDir);
                    Log.LogInfo("Created directory 'patchers/plugins' to prevent SADmodelfix DirectoryNotFoundException.");
                }
            }
            catch (Exception ex)
            {
                // An IO or permission failure only produces a warning, so patching can still go
                // ahead.
                Log.LogWarning($"[Initialize] Note: {ex.Message}");
            }
        }

        /// <summary>
        /// Static field initializers run before any static method, so Log is ready inside
        /// Initialize even though it is declared below it.
        /// </summary>
        private static readonly ManualLogSource Log = Logger.CreateLogSource("REPOCompatibilityPatch");

        /// <summary>
        /// Only this assembly is listed, so Patch receives its definition.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = new[]
        {
            "Assembly-CSharp.dll"
        };

        // 2) Assembly-CSharp.dll 메모리상에서 오버로드(어댑터 우회 패치) 삽입
        public static void Patch(AssemblyDefinition assembly)
        {
            Log.LogInfo("=== Starting In-Memory Assembly-CSharp Compatibility Patching ===");
            ModuleDefinition module = assembly.MainModule;

            // 주요 오버로드 패치: 구형 DLL에서 인자 수가 다른 호출을 처리하기 위해 프록시 메서드 자동 생성
            AddOverload(module, "PlayerController", "OverrideSpeed", 2, new object[] { -1f });
            // Each entry gives the type, the method, the old parameter count and the constants for
            // the remaining parameters in order. For example, Hurt gets a 3-argument stub that
            // passes false after its three forwarded arguments.
            AddOverload(module, "PlayerHealth", "Hurt", 3, new object[] { false });
            AddOverload(module, "PostProcessing", "VignetteOverride", 7, new object[] { 999 });
            AddOverload(module, "ParticleScriptExplosion", "Spawn", 8, new object[] { 0f });
            AddOverload(module, "PhysGrabObjectImpactDetector", "DestroyObject", 1, new object[] { false });
            AddOverload(module, "PlayerVoiceChat", "OverridePitch", 5, new object[] { 0f });
            AddOverload(module, "ChatManager", "PossessChat", 8, new object[] { "" });
            AddOverload(module, "PlayerAvatar", "Spawn", 2, new object[] { false });
            AddOverload(module, "PlayerHealth", "HurtOther", 4, new object[] { false });
            AddOverload(module, "EnemyNavMeshAgent", "Warp", 1, new object[] { false });
            AddOverload(module, "Sound", "PlayLoop", 4, new object[] { 1f });
            // With an old count of zero, the stub forwards nothing and pushes only -1 and then
            // 0.5f.
            AddOverload(module, "PhysGrabber", "OverrideGrabRelease", 0, new object[] { -1, 0.5f });

            Log.LogInfo("=== Assembly-CSharp Compatibility Patching Finished Successfully ===");
        }

        private static void AddOverload(ModuleDefinition module, string typeName, string methodName, int oldArgCount, params object[] extraDefaults)
        {
            try
            {
                TypeDefinition? type = module.GetType(typeName);
                if (type == null)
                {
                    Log.LogWarning($"Type '{typeName}' not found in Assembly-CSharp; skipping '{methodName}'.");
                    return;
                }

                // Only methods with more parameters than the old count qualify, and sorting makes
                // First pick the closest one. For example, with an old count of 1 and overloads of
                // 2 and 3 parameters, the 2-parameter method is used.
                List<MethodDefinition> targetCandidates = type.Methods
                    .Where(m => m.Name == methodName && m.Parameters.Count > oldArgCount)
                    .OrderBy(m => m.Parameters.Count)
                    .ToList();

                if (!targetCandidates.Any())
                {
                    Log.LogWarning($"No target method '{typeName}.{methodName}' found with > {oldArgCount} parameters.");
                    return;
                }

                MethodDefinition target = targetCandidates.First();

                // 중복 등록 방지
                bool exists = type.Methods.Any(m =>
                    m.Name == methodName &&
                    m.IsStatic == target.IsStatic &&
                    m.Parameters.Count == oldArgCount);
                // The check compares name, static-ness and parameter count but not parameter
                // types, so any same-length method counts as present. This also stops repeated
                // runs from adding duplicates.
                if (exists)
                {
                    Log.LogInfo($"Overload '{typeName}.{methodName}({oldArgCount} args)' already present; skipping.");
                    return;
                }

                // 구형(작은) 시그니처 메서드 생성
                MethodAttributes attrs = MethodAttributes.Public | MethodAttributes.HideBySig;
                if (target.IsStatic)
                    attrs |= MethodAttributes.Static;

                var newMethod = new MethodDefinition(methodName, attrs, target.ReturnType);

                // 파라미터 복사
                for (int i = 0; i < oldArgCount; i++)
                {
                    // The stub reuses the target's first oldArgCount parameter names and types, so
                    // its list is a prefix of the target's.
                    newMethod.Parameters.Add(new ParameterDefinition(
                        target.Parameters[i].Name,
                        ParameterAttributes.None,
                        target.Parameters[i].ParameterType));
                }

                // MSIL 구조 생성: ldarg.0, [args...], [defaults...], call/callvirt target, ret
                newMethod.Body.MaxStackSize = oldArgCount + 1 + extraDefaults.Length + 1;
                // The stack bound counts a this slot, the forwarded arguments, the defaults and
                // one spare. For Hurt that is 3+1+1+1 = 6.
                var il = newMethod.Body.GetILProcessor();

                // For an instance target, the receiver is pushed before the arguments.
                if (!target.IsStatic)
                    il.Emit(OpCodes.Ldarg_0);

                for (int i = 0; i < oldArgCount; i++)
                    il.Emit(OpCodes.Ldarg, newMethod.Parameters[i]);

                // Defaults follow the forwarded arguments in array order, filling the target's
                // next parameters from left to right.
                foreach (var v in extraDefaults)
                    EmitConstant(il, v);

                // A virtual target goes through callvirt so overrides are still dispatched.
                il.Emit(target.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, target);
                il.Emit(OpCodes.Ret);

                // 타입에 메서드 추가
                type.Methods.Add(newMethod);

                Log.LogInfo($"Added compat overload {typeName}.{methodName}({oldArgCount} args) -> {target.Parameters.Count}-arg target.");
            }
            catch (Exception e)
            {
                // A failure for one entry is logged with its full exception, and the remaining
                // entries still run.
                Log.LogError($"Failed to add overload for {typeName}.{methodName}: {e}");
            }
        }

        /// <summary>
        /// Maps a boxed constant to a single load instruction; a bool becomes ldc.i4.1 or ldc.i4.0.
        /// </summary>
        private static void EmitConstant(ILProcessor il, object? v)
        {
            if (v == null) { il.Emit(OpCodes.Ldnull); return; }
            if (v is bool vb) { il.Emit(vb ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0); return; }
            if (v is int vi) { il.Emit(OpCodes.Ldc_I4, vi); return; }
            if (v is float vf) { il.Emit(OpCodes.Ldc_R4, vf); return; }
            if (v is double vd) { il.Emit(OpCodes.Ldc_R8, vd); return; }
            if (v is string vs) { il.Emit(OpCodes.Ldstr, vs); return; }
            // Any other type, such as long, loads null instead.
            il.Emit(OpCodes.Ldnull);
        }
    }
}
