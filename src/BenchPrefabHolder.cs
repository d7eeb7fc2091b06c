using UnityEngine;

/// <summary>
/// Holds the copied game bench that every modded bench is instantiated from, for the plugin's
/// whole life.
/// </summary>
public static class BenchPrefabHolder
{
    public static GameObject BenchPrefab = null;
    public static bool IsReady = false;
}
