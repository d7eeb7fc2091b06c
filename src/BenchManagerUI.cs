/*
 * Rebuilds its controls every frame in OnGUI with Unity's immediate-mode GUI, and draws the naming
 * prompt instead of the bench list whenever the prompt flag is set. Button clicks go straight to
 * the plug-in passed to Initialize, which owns the benches, so nothing here changes bench data
 * itself. Typed text lasts between frames only in _promptName and _editNames.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The in-game window that lists the player's modded benches, and the naming prompt shown after a
/// bench is built. While either is open, the InputHandler patch holds the game's input.
/// </summary>
public class BenchManagerUI : MonoBehaviour
{
    /// <summary>
    /// Static, so other code can read these flags without a reference to this component.
    /// </summary>
    public static bool IsVisible { get; private set; }
    public static bool IsPromptVisible { get; private set; }

    private BuildYourOwnBench _plugin;
    private BenchData _promptBench;
    private string _promptName = "";
    // The text in each bench's rename field, by bench ID.
    private readonly Dictionary<string, string> _editNames = new Dictionary<string, string>();
    private Vector2 _scrollPosition;

    /// <summary>
    /// Must run before either view opens, because both drawing methods call _plugin and would throw
    /// on null.
    /// </summary>
    public void Initialize(BuildYourOwnBench plugin)
    {
        _plugin = plugin;
    }

    public void Toggle()
    {
        IsVisible = !IsVisible;
        // Rename fields are seeded only when their entry is missing, so clearing the dictionary
        // here makes a reopened window start from the current names.
        _editNames.Clear();
    }

    public void Hide()
    {
        IsVisible = false;
    }

    /// <summary>
    /// IsVisible is left as it is, so an open manager window hides while the prompt shows and comes
    /// back when the prompt closes.
    /// </summary>
    public void ShowCreationPrompt(BenchData benchData)
    {
        _promptBench = benchData;
        _promptName = benchData.CustomName ?? "";
        IsPromptVisible = true;
    }

    private void OnGUI()
    {
        if (!IsVisible && !IsPromptVisible) return;
        GUI.skin = BuildYourOwnBench.GetModSkin();
        if (IsPromptVisible)
        {
            DrawCreationPrompt();
        }
        else
        {
            DrawManagerWindow();
        }
    }

    private void DrawCreationPrompt()
    {
        GUILayout.BeginArea(new Rect(20f, 20f, 400f, 140f), "Name Your Bench", GUI.skin.window);
        GUILayout.Label("Bench in " + BuildYourOwnBench.GetAreaNameForScene(_promptBench.SceneName));
        _promptName = GUILayout.TextField(_promptName);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Confirm"))
        {
            _plugin.RenameBench(_promptBench.ID, _promptName);
            IsPromptVisible = false;
        }
        if (GUILayout.Button("Cancel"))
        {
            IsPromptVisible = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    private void DrawManagerWindow()
    {
        GUILayout.BeginArea(new Rect(20f, 20f, 560f, 480f), "Modded Bench Manager", GUI.skin.window);
        GUILayout.BeginHorizontal(GUI.skin.GetStyle("HeaderBox"));
        GUILayout.Label("Current scene: " + _plugin.GetCurrentSceneName(), GUI.skin.GetStyle("HeaderLabel"));
        GUILayout.EndHorizontal();

        string respawnId = _plugin.GetCurrentRespawnId();
        _scrollPosition = GUILayout.BeginScrollView(_scrollPosition);
        // A copy, since a delete changes the list while it is drawn.
        foreach (var bench in _plugin.GetBenchList().ToList())
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(bench.CustomName + (bench.ID == respawnId ? " (respawn point)" : ""));
            GUILayout.Label(BuildYourOwnBench.GetAreaNameForScene(bench.SceneName) + " - " + bench.SceneName);
            GUILayout.BeginHorizontal();
            // Seeding only once keeps typed text across frames. A bench renamed by other means
            // keeps its old text here until Toggle clears the dictionary.
            if (!_editNames.ContainsKey(bench.ID)) _editNames[bench.ID] = bench.CustomName ?? "";
            _editNames[bench.ID] = GUILayout.TextField(_editNames[bench.ID]);
            if (GUILayout.Button("Rename")) _plugin.RenameBench(bench.ID, _editNames[bench.ID]);
            if (GUILayout.Button("Delete")) _plugin.RequestDeleteBench(bench.ID);
            // With teleport off, && skips the Button call, so the control is never drawn.
            if (_plugin.IsTeleportEnabled() && GUILayout.Button("Teleport")) _plugin.RequestTeleportToBench(bench);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
        GUILayout.EndScrollView();

        if (GUILayout.Button("Close")) Hide();
        GUILayout.EndArea();
    }
}
