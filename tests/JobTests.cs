/*
 * Runs the patcher and the plug-in against the stub game and the stub loader. The static
 * constructor starts the host once and keeps its start-up log, and each test captures console
 * output while it acts. Tests then check log text, the arguments that patched game methods
 * recorded, or the engine settings the plug-in set. The patcher tests cover forwarded defaults,
 * absent types and repeated runs. The plug-in tests fire game events through Program.Event and
 * read the log lines those events produce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Mono.Cecil;
using REPOCompatibilityPatch;
using REPOCompatibilityPatcher;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

// All tests share one class, so one host start: Harmony's patches and the loaded game are process-wide.
public class JobTests
{
    /// <summary>
    /// Holds everything written while Program.Start ran, so start-up checks such as Awake's message
    /// and the Illagers binding read it instead of starting again.
    /// </summary>
    private static readonly StringWriter StartLog = new StringWriter();

    static JobTests()
    {
        // Console output has to be redirected before Start, or the start-up lines would never
        // reach StartLog.
        Console.SetOut(StartLog);
        Program.Start();
    }

    /// <summary>
    /// Points Console.Out at a fresh writer, runs the action and returns only the text written
    /// during it.
    /// </summary>
    private static string Output(Action action)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        action();
        return output.ToString();
    }

    [Fact]
    public void Initialize_CreatesPluginsFolderUnderRootPath()
    {
        // A random name means the folder cannot exist yet, so the first Initialize has to create
        // it and log that.
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Paths.BepInExRootPath = root;
        Assert.Contains("Created directory", Output(Patcher.Initialize));
        Assert.True(Directory.Exists(Path.Combine(root, "patchers", "plugins")));
        // On the second call the folder already exists, so no creation line may appear.
        Assert.DoesNotContain("Created directory", Output(Patcher.Initialize));
    }

    [Fact]
    public void Initialize_FallsBackToBaseDirectoryAndOnlyWarnsOnFailure()
    {
        string fallback = Path.Combine(AppContext.BaseDirectory, "BepInEx", "patchers", "plugins");
        // Directory.Delete throws if the folder is missing or not empty, so this test relies on
        // the folder already existing and empty.
        Directory.Delete(fallback);
        Paths.BepInExRootPath = null;
        Patcher.Initialize();
        Assert.True(Directory.Exists(fallback));

        // GetTempFileName creates a file, so the plug-in folder cannot be created under this path,
        // and Initialize must log a warning rather than throw.
        Paths.BepInExRootPath = Path.GetTempFileName();
        Assert.Contains("[Warning:REPOCompatibilityPatch] [Initialize] Note", Output(Patcher.Initialize));
    }

    [Fact]
    public void Patch_AddsOlderOverloadsThatForwardTheDefaults()
    {
        // Each key is "Type.Method:args" for Program.Call, and each value is what the full-length
        // method recorded, joined by ", ". For example, "PlayerController.OverrideSpeed:1,2" calls
        // the two-argument overload, which must forward -1 as the third argument, giving "1, 2,
        // -1". The PhysGrabber key has no arguments, and its overload forwards -1 and 0.5.
        var calls = new Dictionary<string, string>
        {
            ["PlayerController.OverrideSpeed:1,2"] = "1, 2, -1",
            ["PlayerHealth.Hurt:10,true,2"] = "10, True, 2, False",
            ["PostProcessing.VignetteOverride:1,2,3,4,5,6,7"] = "1, 2, 3, 4, 5, 6, 7, 999",
            ["ParticleScriptExplosion.Spawn:1,2,3,4,5,6,7,true"] = "1, 2, 3, 4, 5, 6, 7, True, 0",
            ["PhysGrabObjectImpactDetector.DestroyObject:true"] = "True, False",
            ["PlayerVoiceChat.OverridePitch:1,2,3,4,true"] = "1, 2, 3, 4, True, 0",
            ["ChatManager.PossessChat:1,hi,2,3,4,5,6,true"] = "1, hi, 2, 3, 4, 5, 6, True, ",
            ["PlayerAvatar.Spawn:1,2"] = "1, 2, False",
            ["PlayerHealth.HurtOther:1,2,3,true"] = "1, 2, 3, True, False",
            ["EnemyNavMeshAgent.Warp:1"] = "1, False",
            ["Sound.PlayLoop:true,1,2,3"] = "True, 1, 2, 3, 1",
            ["PhysGrabber.OverrideGrabRelease"] = "-1, 0.5",
        };
        foreach (var call in calls)
            Assert.Equal(call.Value, string.Join(", ", Program.Call(call.Key).Select(arg => arg ?? "null")));
    }

    [Fact]
    public void Patch_SkipsMissingTypesAndOverloadsAlreadyPresent()
    {
        using AssemblyDefinition game = AssemblyDefinition.ReadAssembly(Path.Combine(Program.ManagedPath, "Assembly-CSharp.dll"));
        // With PlayerController gone, Patch meets a missing type, so only 11 of the 12 overloads
        // listed in the previous test can be added.
        game.MainModule.Types.Remove(game.MainModule.GetType("PlayerController"));
        Func<int> methods = () => game.MainModule.Types.Sum(type => type.Methods.Count);
        int before = methods();

        Assert.Contains("Type 'PlayerController' not found", Output(() => Patcher.Patch(game)));
        Assert.Equal(before + 11, methods());
        // The second run finds the overloads the first run added and adds none, so the count stays
        // at before + 11.
        Assert.Contains("already present", Output(() => Patcher.Patch(game)));
        Assert.Equal(before + 11, methods());
    }

    [Fact]
    public void Awake_SetsEngineSettingsAndAppliesEveryPatchClass()
    {
        Assert.NotNull(Plugin.Instance);
        Assert.Contains("REPO Compatibility Patch v1.1.0 initialized.", StartLog.ToString());
        // These are the values the plug-in's Awake must have set on the engine settings during
        // start-up.
        Assert.Equal(ThreadPriority.High, Application.backgroundLoadingPriority);
        Assert.Equal(16, QualitySettings.asyncUploadTimeSlice);
        Assert.Equal(64, QualitySettings.asyncUploadBufferSize);
        Assert.True(QualitySettings.asyncUploadPersistentBuffer);
        // Collects "DeclaringType.Method" for every method Harmony has patched in the process.
        // Subset then requires these five to be among them, and other patched methods are allowed.
        var patched = Harmony.GetAllPatchedMethods().Select(method => $"{method.DeclaringType.Name}.{method.Name}").ToHashSet();
        Assert.Subset(patched, new HashSet<string> { "AsyncInstantiateOperation.SetIntegrationTimeMS", "PatchClassProcessor.Patch",
            "LevelGenerator.PrefabLoadCheck", "StatsManager.LoadGame", "SteamLobbyManager.HostLobby" });
    }

    [Fact]
    public void FastAsyncInstantiate_RaisesBelow16AndKeepsLarger()
    {
        // 4 ms is below 16, so it is raised to 16. 30 ms is already above 16, so it is kept.
        Assert.Contains("kept 16 ms", Output(() => Program.Event("instantiate=4")));
        Assert.Contains("kept 30 ms", Output(() => Program.Event("instantiate=30")));
    }

    [Fact]
    public void HarmonyClassProcessor_BindsIllagersPrefixToDestroyObject()
    {
        // The binding happens during start-up, so it is checked in StartLog rather than in fresh
        // output.
        Assert.Contains("Bound Illagers.PatchTotemExitDelay", StartLog.ToString());
        Assert.Contains("Illagers prefix ran=True", Output(() => Program.Event("destroy")));
    }

    [Fact]
    public void PrefabLoadTimeoutFix_RefreshesTokenAndSkipsCheck()
    {
        Assert.Contains("token refreshed=True, original check ran=False", Output(() => Program.Event("level")));

        // With a null token the patched check still skips the original, and it logs no refresh
        // note.
        var generator = new LevelGenerator(null);
        Assert.DoesNotContain("Refresh note", Output(generator.PrefabLoadCheck));
        Assert.False(generator.prefabLoadChecked);
    }

    [Fact]
    public void REPOLibValuableFixes_TargetsRegisterValuableWhichStillRegisters()
    {
        // Prepare must return true for Harmony to apply the class, and TargetMethod must resolve
        // to Valuables.RegisterValuable.
        Assert.True(REPOLibValuableFixes.Prepare());
        Assert.Equal(AccessTools.Method(typeof(Valuables), "RegisterValuable"), REPOLibValuableFixes.TargetMethod());
        Assert.Contains("registered with presets Generic, Wizard", Output(() => Program.Event("register=Generic,Wizard")));
    }

    [Fact]
    public void SaveLoad_RecoversFromMissingFile()
    {
        // Reset first, so that "saveFileReady=True" in the output can only come from this load.
        StatsManager.instance.saveFileReady = false;
        string output = Output(() => Program.Event("load=missing.sav"));
        // The file does not exist, so the stub's File.ReadAllText throws. The patch must log its
        // recovery and still leave the save marked ready.
        Assert.Contains("'missing.sav' with 1 backup(s)", output);
        Assert.Contains("Recovered from exception", output);
        Assert.Contains("saveFileReady=True", output);
    }

    [Fact]
    public void SaveLoad_LoadsReadableFileAndCountsNoBackups()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "level 3");
        // A null backup list is reported as 0 backups, and the original load still runs and stores
        // the file's text.
        Assert.Contains("with 0 backup(s)", Output(() => StatsManager.instance.LoadGame(file, null)));
        Assert.Equal("level 3", StatsManager.instance.saveData);
    }

    [Fact]
    public void LobbyHostDiagnostic_LogsWhetherPrivate()
    {
        Assert.Contains("(Private=True)", Output(() => Program.Event("host=private")));
        Assert.Contains("(Private=False)", Output(() => Program.Event("host=open")));
    }
}
