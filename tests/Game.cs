using System.Diagnostics;
using System.Runtime.CompilerServices;
using Il2Cpp.Install;
using Il2CppRandomGeneration.Contracts;
using MelonLoader;
using MelonLoader.InternalUtils;
using MelonLoader.Utils;
using TellMeCosmetics;
using TellMeCosmetics.Predict;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The stand-in game installed in a folder of its own, with the mod loaded into this process as the
// launcher loads it; and the launcher itself, run as a process on a folder of a test's.
public static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "tmc-tests-" + Environment.ProcessId);
    public static string DataDir => MelonEnvironment.UnityGameDataDirectory;
    private static MelonMod mod;

    [ModuleInitializer]
    internal static void Install()
    {
        MelonEnvironment.GameRootDirectory = Root;
        UnityInformationHandler.GameVersion = Content.GameVersion;
        Installer.Install(Root, MelonEnvironment.GameExecutableName);
    }

    // Loads the mod, applies its patches and starts it, then waits for the preload.
    public static MelonMod Mod
    {
        get
        {
            if (mod != null) return mod;
            var preloaded = false;
            MelonLogger.Logged += line => preloaded |= line.StartsWith("Preload:");
            mod = MelonMod.Load(typeof(Mod).Assembly);
            mod.HarmonyInstance.PatchAll(typeof(Mod).Assembly);
            mod.OnInitializeMelon();
            Frames(() => preloaded, 2000);
            return mod;
        }
    }

    public static void Frames(Func<bool> done, int max)
    {
        for (int i = 0; i < max && !done(); i++)
        {
            UnityEngine.Time.deltaTime = 1f / 60f;
            mod?.OnUpdate();
            MelonCoroutines.Step();
            Thread.Sleep(5);
        }
    }

    // Plays a contract's map: loads its scene and generates it.
    public static void Play(Contract contract)
    {
        var scene = Content.LoadMap(contract);
        Il2Cpp.MazeGenerator.instance.GenerateMap();
        scene.Unload();
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Root, "launcher-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Runs the launcher on a folder and returns what it printed.
    public static string Launch(string folder, params string[] offers)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(folder);
        foreach (var o in offers) start.ArgumentList.Add(o);
        using var p = Process.Start(start);
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "launcher did not end");
        Assert.True(p.ExitCode == 0, output + error.Result);
        return output;
    }

    public static void WriteSettings(string folder, string settings)
    {
        Directory.CreateDirectory(Path.Combine(folder, "UserData"));
        File.WriteAllText(Path.Combine(folder, "UserData", "TellMeCosmetics.cfg"), "[Gameplay]\n" + settings + "\n");
    }
}
