/*
 * Drives the bench-building mod end to end through the shared Play helpers. Each test starts a new
 * game, builds benches, feeds text commands to Run, and then checks pins, saved bench records,
 * drawn GUI lines and hero state. The tests cover reloading from the save file, the naming prompt,
 * the manager window, deletion and teleport.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests take turns on the
/// shared host and its game state.
/// </summary>
[Collection("Host")]
public class ManagerTests
{
    /// <summary>
    /// This is the bench ID the tests expect for a bench built in Coral_02 at (3, 2), with both
    /// coordinates written to two decimals.
    /// </summary>
    private const string CoralBench = "MOD_BENCH_Coral_02_3.00_2.00";

    [Fact]
    public void Continue_RecreatesPinsAndTeleportPoints_FromTheFile_AndABrokenFileGivesNone()
    {
        NewGame();
        Build("Coral_02", 3, 2);
        // Going to the menu drops the pin manager and every pin, so the continue that follows must
        // rebuild them from the save file alone.
        Run("menu");
        Assert.Null(ModBenchPinManager.Instance);
        Assert.Empty(Pins());

        Run("continue");
        Assert.Equal(new[] { "Pin_" + CoralBench }, Pins());
        Assert.Contains(CoralBench, SceneTeleportMap.GetTeleportMap()["Coral_02"].RespawnPoints);

        // A malformed file must log the load failure and leave the bench list empty rather than
        // keep the earlier benches. A file holding null must also give an empty list.
        File.WriteAllText(SavePath, "[{ broken");
        Assert.Contains("Failed to load benches from file", Run("menu", "continue"));
        Assert.Empty(BuildYourOwnBench.Instance.GetBenchList());
        File.WriteAllText(SavePath, "null");
        Run("menu", "continue");
        Assert.Empty(BuildYourOwnBench.Instance.GetBenchList());
    }

    [Fact]
    public void Prompt_ConfirmSavesTheName_AndHoldsGameInputWhileOpen()
    {
        NewGame();
        Run("load Bone_East_01", "pos 10 5", "shards 150", "hold Z 2.5");
        Assert.True(BenchManagerUI.IsPromptVisible);
        Assert.Contains("field: Bench_at_Deep Docks", GUI.Drawn);
        // While the prompt is open, LeftArrow must not turn the hero and the cursor stays shown.
        // After Confirm, the same key turns the hero left and hides the cursor.
        Run("press LeftArrow");
        Assert.True(HeroController.instance.cState.facingRight);
        Assert.True(Cursor.visible);

        Run("type Dock Seat", "click Confirm");
        Assert.False(BenchManagerUI.IsPromptVisible);
        Assert.Equal("Dock Seat", Assert.Single(Saved()).CustomName);
        Run("press LeftArrow");
        Assert.False(HeroController.instance.cState.facingRight);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void Window_OpensWithF2_ListsBenches_AndRenames()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        // Resting marks the bench as the respawn point. Teleport buttons stay hidden because the
        // cheat option is off by default.
        Run("rest", "press F2");
        Assert.True(BenchManagerUI.IsVisible);
        Assert.Contains("label: Current scene: Bone_East_01", GUI.Drawn);
        Assert.Contains("label: Bench_at_Deep Docks (respawn point)", GUI.Drawn);
        Assert.Contains("label: Deep Docks - Bone_East_01", GUI.Drawn);
        Assert.DoesNotContain("button: Teleport", GUI.Drawn);

        Run("type Quiet Corner", "click Rename");
        Assert.Equal("Quiet Corner", Assert.Single(Saved()).CustomName);
        Run("press F2");
        Assert.False(BenchManagerUI.IsVisible);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Window_DeletesBenchesOfAnotherScene_TheRespawnOneTurningTemporary()
    {
        NewGame();
        Build("Bone_East_01", 10, 5);
        Run("rest");
        Build("Bone_East_01", 20, 5);
        // From another scene, "Delete 2" removes the second listed bench, the one at (20, 5). The
        // rested bench and its pin remain.
        Run("load Coral_02", "press F2", "click Delete 2");
        Assert.Equal(DockBench, Assert.Single(Saved()).ID);
        Assert.Equal(new[] { "Pin_" + DockBench }, Pins());

        // Deleting the respawn bench keeps a TEMP_DESTROYED_ record, which becomes the respawn
        // marker with type 0 and keeps a pin, so the player still has somewhere to respawn.
        Run("click Delete");
        Assert.Equal("TEMP_DESTROYED_" + DockBench, Assert.Single(Saved()).ID);
        Assert.Equal(("TEMP_DESTROYED_" + DockBench, 0), (PlayerData.instance.respawnMarkerName, PlayerData.instance.respawnType));
        Assert.Equal(new[] { "Pin_TEMP_DESTROYED_" + DockBench }, Pins());
        Run("press F2");
    }

    [Fact]
    public void Window_TeleportsWithinAndAcrossScenes_OnlyWhenEnabled()
    {
        NewGame();
        // The finally block sets the option back to false so later tests in the collection see
        // teleport disabled.
        var teleport = BuildYourOwnBench.Instance.Config.Bind("Cheat", "EnableTeleport", false, "");
        teleport.Value = true;
        try
        {
            Build("Bone_East_01", 10, 5);
            Build("Coral_02", 3, 2);
            Run("press F2", "click Teleport 1");
            Assert.False(BenchManagerUI.IsVisible);
            Assert.Equal("Bone_East_01", GameManager.instance.sceneName);
            // The hero lands one unit above the bench, so the bench at (10, 5) gives (10, 6).
            Assert.Equal((10f, 6f), (HeroController.instance.transform.position.x, HeroController.instance.transform.position.y));

            // Teleporting within the current scene from (0, 0) gives the same placement as
            // arriving from another scene.
            Run("pos 0 0", "press F2", "click Teleport 1");
            Assert.Equal((10f, 6f), (HeroController.instance.transform.position.x, HeroController.instance.transform.position.y));
        }
        finally
        {
            teleport.Value = false;
        }
        // With the option off again, the window has no Teleport buttons. The last F2 closes the
        // window.
        Run("press F2");
        Assert.DoesNotContain("button: Teleport", GUI.Drawn);
        Run("press F2");
    }
}
