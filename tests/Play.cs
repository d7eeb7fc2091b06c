using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so every test runs in this one collection against one host.
[CollectionDefinition("Host")]
public class HostCollection { }

/// <summary>
/// Drives the host as a player types at it, and reads what the plug-in left behind.
/// </summary>
internal static class Play
{
    // The bench that Build("Bone_East_01", 10, 5) makes.
    public const string DockBench = "MOD_BENCH_Bone_East_01_10.00_5.00";

    private static readonly StringWriter Output = new StringWriter();
    private static bool _started;

    public static string AllOutput => Output.ToString();
    public static string SavePath => Path.Combine(Paths.ConfigPath, "BenchesBuilt.json");

    // Runs the commands and returns what they printed.
    public static string Run(params string[] lines)
    {
        if (!_started)
        {
            _started = true;
            Console.SetOut(Output);
            Host.Start();
        }
        int from = Output.GetStringBuilder().Length;
        foreach (var line in lines) Host.Run(line);
        return Output.ToString().Substring(from);
    }

    // A new game with no saved benches, the manager window and the prompt closed.
    public static void NewGame()
    {
        Run();
        if (BenchManagerUI.IsPromptVisible) Run("click Cancel");
        if (BenchManagerUI.IsVisible) Run("press F2");
        File.Delete(SavePath);
        Run("menu", "newgame");
    }

    // Builds a bench where the hero stands in the scene, and dismisses the naming prompt.
    public static void Build(string scene, float x, float y)
    {
        Run($"load {scene}", $"pos {x} {y}", "shards 150", "hold Z 2.5", "click Cancel");
    }

    public static List<BenchData> Saved() => JsonConvert.DeserializeObject<List<BenchData>>(File.ReadAllText(SavePath));

    public static string[] Pins()
    {
        var manager = GameObject.Find("ModBenchPinManager");
        return manager == null ? new string[0] : manager.transform.Cast<Transform>().Select(t => t.name).ToArray();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(0.1f);
    }
}
