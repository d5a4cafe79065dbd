// The host's part, which neither the mod loader nor the game can play here: the preloader patches the
// game's Assembly-CSharp in memory, the chainloader starts the plug-ins, then each argument is a game event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Illagers;
using Mono.Cecil;
using Photon.Pun;
using REPOCompatibilityPatcher;
using REPOLib.Modules;
using UnityEngine;

public static class Program
{
    public static readonly string ManagedPath = Path.Combine(AppContext.BaseDirectory, "Managed");

    public static void Main(string[] args)
    {
        Start();
        foreach (string arg in args)
            Event(arg);
    }

    // The mod loader's preloader, then its chainloader, before the game uses its own assembly.
    public static void Start()
    {
        Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        Patcher.Initialize();
        foreach (string dll in Patcher.TargetDLLs)
        {
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(Path.Combine(ManagedPath, dll));
            Patcher.Patch(assembly);
            var patched = new MemoryStream();
            assembly.Write(patched);
            patched.Position = 0;
            AssemblyLoadContext.Default.LoadFromStream(patched);
        }

        // Dependencies first; each plug-in is created and woken as the engine does with a component.
        foreach (string name in new[] { "REPOLib", "REPOCompatibilityPatch", "Illagers" })
            foreach (Type type in Assembly.Load(name).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Activator.CreateInstance(type), null);
    }

    public static void Event(string arg)
    {
        string[] pair = arg.Split('=', 2);
        string value = pair.Length > 1 ? pair[1] : "";
        switch (pair[0])
        {
            case "load":
                StatsManager.instance.LoadGame(value, new List<string> { value + ".bak" });
                Console.WriteLine($"load: saveFileReady={StatsManager.instance.saveFileReady}");
                break;
            case "host":
                new SteamLobbyManager().HostLobby(value == "open");
                Console.WriteLine($"host: the game hosted with _open={Calls.Received[0]}");
                break;
            case "instantiate":
                AsyncInstantiateOperation.SetIntegrationTimeMS(float.Parse(value, CultureInfo.InvariantCulture));
                Console.WriteLine($"instantiate: the engine kept {AsyncInstantiateOperation.IntegrationTimeMS} ms");
                break;
            case "level":
                var token = new PauseToken();
                var generator = new LevelGenerator(token);
                generator.PrefabLoadCheck();
                Console.WriteLine($"level: token refreshed={token.refreshes > 0}, original check ran={generator.prefabLoadChecked}");
                break;
            case "destroy":
                int runs = PatchTotemExitDelay.Runs;
                new PhysGrabObjectImpactDetector().DestroyObject(false, false);
                Console.WriteLine($"destroy: Illagers prefix ran={PatchTotemExitDelay.Runs > runs}");
                break;
            case "register":
                var valuable = new ValuableObject();
                Valuables.RegisterValuable(valuable, value.Split(',').ToList());
                Console.WriteLine($"register: registered with presets {string.Join(", ", Valuables.Registered[valuable])}");
                break;
            case "call":
                Console.WriteLine($"call: the game received ({string.Join(", ", Call(value))})");
                break;
            default:
                Console.WriteLine($"Unknown event '{arg}': skipped.");
                break;
        }
    }

    // Calls Type.Method with as many arguments as given, each converted to its parameter's type, as a
    // mod built against the older game does, and returns what the game's method received.
    public static object[] Call(string call)
    {
        string[] parts = call.Split(':', 2);
        string[] args = parts.Length > 1 ? parts[1].Split(',') : new string[0];
        int dot = parts[0].LastIndexOf('.');
        Type type = typeof(Calls).Assembly.GetType(parts[0].Substring(0, dot));
        MethodInfo method = type.GetMethods().Single(m => m.Name == parts[0].Substring(dot + 1) && m.GetParameters().Length == args.Length);
        object[] values = method.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), values);
        return Calls.Received;
    }
}
