// Stand-in for the game's executable: lays out the game folder (its own), loads the plug-in onto a
// manager object as BepInEx's chainloader does, starts at the main menu, then plays the game's part
// from typed commands, one a line, running frames of 0.1 s between them.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Host
{
    private const float FrameTime = 0.1f;
    private static GameObject manager;

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Run(line);
        }
    }

    public static void Start()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", "scenes_scenes_scenes"));
        SceneManager.LoadScene(GameManager.MenuScene);
        Engine.Frame(FrameTime);

        manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // Every BaseUnityPlugin subclass with the BepInPlugin attribute is added straight away.
        // BepInEx's chainloader also checks the BepInDependency, BepInProcess and incompatibility
        // attributes and orders plug-ins by their dependencies, none of which happens here.
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BuildYourOwnBench.dll"));
        foreach (var type in plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            manager.AddComponent(type);
        }

        var game = new GameObject("_GameManager");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<GameManager>();
        game.AddComponent<UIManager>();
        game.AddComponent<InputHandler>();
        Frames(1f);
    }

    public static void Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        var hero = HeroController.instance;
        var args = words.Skip(1).ToArray();
        try
        {
            switch (words[0])
            {
                case "newgame": UIManager.instance.StartNewGame(); break;
                case "continue": UIManager.instance.ContinueGame(); break;
                case "load": GameManager.instance.LoadScene(args[0]); break;
                case "pos": hero.transform.position = new Vector3(Number(args[0]), Number(args[1])); break;
                case "face": hero.cState.facingRight = args[0] == "right"; break;
                case "air": hero.cState.onGround = false; break;
                case "ground": hero.cState.onGround = true; break;
                case "shards": PlayerData.instance.shards = int.Parse(args[0]); break;
                case "hold": Hold(Key(args[0]), Number(args[1])); break;
                case "press": Hold(Key(args[0]), 0f); break;
                case "wait": Frames(Number(args[0])); break;
                case "rest": Rest(hero); break;
                case "die": GameManager.instance.PlayerDead(); break;
                case "menu": GameManager.instance.ReturnToMainMenu(); break;
                case "click": GUI.Click(Text(args, out int button), button); break;
                case "type": GUI.Type(Text(args, out int field), field); break;
                case "show": Show(); return;
                default: Console.WriteLine("commands: newgame, continue, load <scene>, pos <x> <y>, face left|right, air, ground, shards <n>, hold <key> <seconds>, press <key>, wait <seconds>, rest, die, menu, click <text> [n], type <text> [n], show, quit"); return;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is NullReferenceException)
        {
            Console.WriteLine($"cannot do '{line.Trim()}' now: {e.Message}");
            return;
        }
        Frames(1f);
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    // The text of a click or type; a last word that is a number picks the n-th control (from 1).
    private static string Text(string[] args, out int n)
    {
        int last = 0;
        bool numbered = args.Length > 1 && int.TryParse(args[^1], out last);
        n = numbered ? last : 1;
        return string.Join(" ", numbered ? args[..^1] : args);
    }

    /// <summary>
    /// Each frame advances game time by exactly 0.1 s however long it takes, whereas Unity's
    /// Time.deltaTime follows the real time between frames.
    /// </summary>
    private static void Frames(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / FrameTime); i++) Engine.Frame(FrameTime);
    }

    // The key goes down, stays held for the frames of the given time, then comes up.
    private static void Hold(KeyCode key, float seconds)
    {
        Input.Press(key);
        Engine.Frame(FrameTime);
        Frames(seconds - FrameTime);
        Input.Release(key);
        Engine.Frame(FrameTime);
    }

    // Sitting on the nearest usable bench makes it the respawn point.
    private static void Rest(HeroController hero)
    {
        var bench = Object.FindObjectsOfType<RestBench>().Where(b => b.enabled)
            .OrderBy(b => Vector3.Distance(b.transform.position, hero.transform.position)).FirstOrDefault();
        if (bench == null || !hero.cState.nearBench)
        {
            Console.WriteLine("no bench near");
            return;
        }
        PlayerData.instance.respawnScene = bench.gameObject.scene.name;
        PlayerData.instance.respawnMarkerName = bench.name;
        PlayerData.instance.respawnType = bench.GetComponent<RespawnTrigger>()?.respawnType ?? 1;
        Console.WriteLine($"resting at {bench.name}");
    }

    private static string Position(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", p.x, p.y);

    private static void Show()
    {
        var hero = HeroController.instance;
        var data = PlayerData.instance;
        Console.WriteLine($"scene: {SceneManager.GetActiveScene().name}");
        if (hero != null)
        {
            var s = hero.cState;
            Console.WriteLine($"hero: {Position(hero.transform.position)}, facing {(s.facingRight ? "right" : "left")}, {(s.onGround ? "on ground" : "in the air")}" +
                $"{(s.nearBench ? ", near a bench" : "")}, input {(hero.acceptingInput ? "open" : "blocked")}");
        }
        Console.WriteLine($"shards: {data.shards}");
        Console.WriteLine($"respawn: {data.respawnScene} {data.respawnMarkerName ?? "(no marker)"} (type {data.respawnType})");
        foreach (var bench in SceneManager.GetActiveScene().GetRootGameObjects().Where(go => go.GetComponent<RestBench>() != null))
        {
            Console.WriteLine($"bench: {bench.name} at {Position(bench.transform.position)}{(bench.GetComponent<RestBench>().enabled ? "" : " (destroyed)")}");
        }
        var pinManager = GameObject.Find("ModBenchPinManager");
        if (pinManager != null)
        {
            foreach (Transform pin in pinManager.transform) Console.WriteLine($"pin: {pin.name} at {Position(pin.localPosition)}");
        }
        var kept = manager.scene.GetRootGameObjects().Select(go => go.name + (go.activeSelf ? "" : " (inactive)"));
        Console.WriteLine($"kept across loads: {string.Join(", ", kept)}");
        Console.WriteLine($"particles playing: {Object.FindObjectsOfType<ParticleSystem>().Count(p => p.isPlaying)}");
        Console.WriteLine($"cursor: {(Cursor.visible ? "visible" : "hidden")}");
        foreach (var control in GUI.Drawn) Console.WriteLine($"gui {control}");
    }
}
