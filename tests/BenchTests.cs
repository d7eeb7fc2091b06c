using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Play;

[Collection("Host")]
public class BenchTests
{
    [Fact]
    public void Load_WritesItsEightSettings_AndDeathClearsLastRecreatedScene()
    {
        NewGame();
        Assert.Contains("Build Your Own Bench Plugin Loaded", AllOutput);
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "buildyourownbench.cfg"));
        foreach (var key in new[] { "ToggleUIKey = F2", "EnableTeleport = False", "PanicButton = Backspace", "BuildKey = Z", "ShardCost = 150",
            "BenchLimitPerScene = 2", "BenchYAxisOffset = 0.9", "PromptOnBuild = True" })
        {
            Assert.Contains(key, cfg);
        }
        // Exactly eight lines contain " = ", so the plug-in writes its eight settings and nothing
        // more.
        Assert.Equal(8, cfg.Split('\n').Count(l => l.Contains(" = ")));

        Run("load Bone_East_01");
        Assert.Equal("Bone_East_01", BuildYourOwnBench.lastRecreatedScene);
        // Dying clears the remembered scene, so the next entry into a scene rebuilds its benches
        // again.
        GameManager.instance.PlayerDead();
        Assert.Null(BuildYourOwnBench.lastRecreatedScene);
        Run("wait 1");
    }

    [Fact]
    public void Build_TakesShards_SavesBench_AndPlacesItBelowTheHero()
    {
        NewGame();
        Run("load Bone_East_01", "pos 10 5", "face left", "shards 400", "hold Z 2.5", "click Cancel");

        // 400 shards less the default ShardCost of 150 leaves 250.
        Assert.Equal(250, PlayerData.instance.shards);
        var saved = Assert.Single(Saved());
        Assert.Equal((DockBench, "Bench_at_Deep Docks", 10f, 5f), (saved.ID, saved.CustomName, saved.PinPositionX, saved.PinPositionY));
        var bench = GameObject.Find(DockBench);
        // Pinned at y = 5, the bench sits BenchYAxisOffset lower: 5 − 0.9 = 4.1, compared to three
        // decimal places.
        Assert.Equal(4.1f, bench.transform.position.y, 3);
        // The hero faced left when building, so the bench's respawn marker does not face right.
        Assert.False(bench.GetComponent<RespawnMarker>().respawnFacingRight);
        Assert.Null(bench.transform.Find("Lit"));
        Assert.Contains(DockBench, SceneTeleportMap.GetTeleportMap()["Bone_East_01"].RespawnPoints);
        Assert.True(HeroController.instance.acceptingInput);
        Assert.Equal(new[] { "Pin_" + DockBench }, Pins());
    }

    [Fact]
    public void Build_IsCancelledByEarlyReleaseOrLeavingTheGround()
    {
        NewGame();
        Run("load Bone_East_01", "pos 10 5", "shards 400");
        Input.Press(KeyCode.Z);
        Frames(5);
        Assert.False(HeroController.instance.acceptingInput);
        // Five frames into the hold, input is locked and exactly one particle system, the build
        // effect, is playing.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), p => p.isPlaying);
        Input.Release(KeyCode.Z);
        Frames(1);
        Assert.True(HeroController.instance.acceptingInput);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), p => p.isPlaying);

        Input.Press(KeyCode.Z);
        Frames(5);
        // The hero leaves the ground part-way through the hold, so the build is dropped: no shards
        // are taken and no save file is written.
        Run("air");
        Input.Release(KeyCode.Z);
        Frames(1);
        Assert.Equal(400, PlayerData.instance.shards);
        Assert.False(File.Exists(SavePath));
        Assert.True(HeroController.instance.acceptingInput);
    }

    [Fact]
    public void Build_IsRefusedWithTooFewShardsOrAtTheSceneLimit()
    {
        NewGame();
        // 149 shards is one short of the 150 cost, so nothing is built or saved.
        Run("load Bone_East_01", "pos 10 5", "shards 149", "hold Z 2.5");
        Assert.False(File.Exists(SavePath));

        Build("Bone_East_01", 10, 5);
        Build("Bone_East_01", 20, 5);
        // The scene already holds BenchLimitPerScene = 2 benches, so the third build is refused
        // and all 400 shards are kept.
        Run("pos 30 5", "shards 400", "hold Z 2.5");
        Assert.Equal(400, PlayerData.instance.shards);
        Assert.Equal(2, Saved().Count);
    }

    [Fact]
    public void Destroy_RemovesTheBenchFromSceneListAndPins_UnlessReleasedEarly()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        // A 0.5 s hold at an existing bench is too short to destroy it; the 1.5 s hold below is
        // long enough.
        Run("hold Z 0.5");
        Assert.NotNull(GameObject.Find(DockBench));

        Run("hold Z 1.5");
        Assert.Null(GameObject.Find(DockBench));
        Assert.Empty(Saved());
        Assert.Empty(Pins());
        Assert.True(HeroController.instance.acceptingInput);

        Build("Weave_07", 10, 5);
        // Held 20 units from the Weave_07 bench, this hold leaves the saved list at one bench.
        Run("pos 30 12", "hold Z 1.5");
        Assert.Single(Saved());
    }

    [Fact]
    public void Destroy_OfTheRespawnBench_KeepsItDestroyed_UntilTheRespawnPointMoves()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        Run("rest", "hold Z 1.5");

        // Destroying the bench the hero rested at renames it to a TEMP_DESTROYED_ id and disables
        // it, but keeps it as the respawn point with respawnType 0.
        string tempId = "TEMP_DESTROYED_" + DockBench;
        var bench = GameObject.Find(tempId);
        Assert.False(bench.GetComponent<RestBench>().enabled);
        Assert.False(bench.GetComponent<BoxCollider2D>().enabled);
        Assert.Equal(0, bench.GetComponent<RespawnTrigger>().respawnType);
        Assert.Equal("modded_bench_destroyed_sprite_bench", bench.GetComponent<SpriteRenderer>().sprite.name);
        Assert.Null(bench.transform.Find("Particle B"));
        Assert.Null(bench.transform.Find("Particle F"));
        Assert.Equal((tempId, 0), (PlayerData.instance.respawnMarkerName, PlayerData.instance.respawnType));
        Assert.Contains(tempId, SceneTeleportMap.GetTeleportMap()["Bone_East_01"].RespawnPoints);
        Assert.Equal(tempId, Assert.Single(Saved()).ID);
        Assert.Equal(new[] { "Pin_" + tempId }, Pins());

        Build("Bone_East_01", 20, 5);
        Run("rest");
        Assert.Null(GameObject.Find(tempId));
        // Once the respawn point moves to the new bench, the temporary one is gone; the new id
        // joins scene and position to two decimals, so (20, 5) gives 20.00_5.00.
        Assert.Equal("MOD_BENCH_Bone_East_01_20.00_5.00", Assert.Single(Saved()).ID);
        Assert.Equal(new[] { "Pin_MOD_BENCH_Bone_East_01_20.00_5.00" }, Pins());
    }

    [Fact]
    public void EnteringAScene_RebuildsItsBenches_AlsoAfterADeathThere_AndDestroyedOnesStayDestroyed()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        Run("load Coral_02");
        Assert.Null(GameObject.Find(DockBench));
        Run("load Bone_East_01");
        Assert.Equal(4.1f, GameObject.Find(DockBench).transform.position.y, 3);

        // After resting and dying in this scene, the respawn rebuilds the bench.
        Run("rest", "die");
        Assert.NotNull(GameObject.Find(DockBench));

        // Leaving and coming back rebuilds the destroyed respawn bench still disabled.
        Run("hold Z 1.5", "load Coral_02", "load Bone_East_01");
        Assert.False(GameObject.Find("TEMP_DESTROYED_" + DockBench).GetComponent<RestBench>().enabled);
    }

    [Fact]
    public void PanicKey_HeldThreeSeconds_ReloadsTheScene()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        // A plain object in the active scene, used to detect the reload, which destroys it.
        new GameObject("Marker");
        // Two seconds is below the three-second panic hold, so nothing reloads.
        Run("hold Backspace 2");
        Assert.NotNull(GameObject.Find("Marker"));

        Assert.Contains("PANIC TRIGGERED! Reloading current scene 'Bone_East_01'", Run("hold Backspace 3.5"));
        Assert.Null(GameObject.Find("Marker"));
        Assert.Equal("Bone_East_01", SceneManager.GetActiveScene().name);
        Assert.NotNull(GameObject.Find(DockBench));
    }

    [Fact]
    public void AreaNames_ExactFirst_ThenLongestPrefix_ElseUnknown()
    {
        // Exact names match without regard to case, so "bone_east_01" finds Deep Docks;
        // "Bone_East_99" has no exact entry and falls back to the longest matching prefix.
        Assert.Equal("Deep Docks", BuildYourOwnBench.GetAreaNameForScene("bone_east_01"));
        Assert.Equal("The Marrow", BuildYourOwnBench.GetAreaNameForScene("Bone_East_99"));
        Assert.Equal("Songclave", BuildYourOwnBench.GetAreaNameForScene("Song_Enclave_01"));
        Assert.Equal("The Mist", BuildYourOwnBench.GetAreaNameForScene("Dust_Maze_01"));
        Assert.Equal("Blasted Steps", BuildYourOwnBench.GetAreaNameForScene("Room_Pinstress"));
        Assert.Equal("Unknown Area", BuildYourOwnBench.GetAreaNameForScene("Nowhere_01"));
        // An empty name gives "N/A", unlike an unmatched name, which gives "Unknown Area".
        Assert.Equal("N/A", BuildYourOwnBench.GetAreaNameForScene(""));
    }

    // Started as a player starts the game, from a copy of the game folder without weave_07.bundle.
    [Fact]
    public void BenchPrefab_ComesFromTheBackupBundle_WhenWeave07IsMissing()
    {
        // A fresh folder name for each run, so copies from earlier runs never collide.
        string game = Path.Combine(Path.GetTempPath(), "byob-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(AppContext.BaseDirectory, file);
            // weave_07.bundle is left out, so the bench prefab must come from the backup bundle;
            // the BepInEx folder is also left out of the copy.
            if (relative.StartsWith("BepInEx") || relative.EndsWith("weave_07.bundle")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, relative)));
            File.Copy(file, Path.Combine(game, relative));
        }
        var start = new ProcessStartInfo("dotnet", "Host.dll") { WorkingDirectory = game, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var host = Process.Start(start);
        // One command per line on standard input; the final quit lets the host exit, so ReadToEnd
        // returns.
        host.StandardInput.Write("newgame\nload Bone_East_01\npos 10 5\nshards 150\nhold Z 2.5\nshow\nquit\n");
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The copy is deleted before the assertions run, so a failed assertion still leaves no
        // folder behind.
        Directory.Delete(game, true);

        Assert.Contains("Failed to load the scene asset bundle, using backup asset", output);
        Assert.Contains("MODDED_BENCH_PREFAB (DoNotRemove) (inactive)", output);
        // The backup prefab puts the bench at the same height as in-process: 5 − 0.9 = 4.1.
        Assert.Contains("bench: " + DockBench + " at (10, 4.1)", output);
        Assert.DoesNotContain("[Error  :Build Your Own Bench]", output);
    }
}
