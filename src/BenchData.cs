using System;

/// <summary>
/// A simple class to store all bench positions. This will be serialized to JSON.
/// </summary>
[Serializable]
public class BenchData
{
    public string SceneName;
    public float PositionX;
    public float PositionY;
    public float PinPositionX;
    public float PinPositionY;
    public bool FacingRight;
    public string ID; // Unique ID for this specific bench placement
    
    // This field stores the user's custom name
    public string CustomName;

    /// <summary>
    /// A helper method to create a unique ID string. This is the single source of truth for ID creation.
    /// </summary>
    public static string CreateId(string sceneName, float x, float y)
    {
        // Rounds to two decimals, so x=3.14159 gives "3.14" and nearby placements share an ID; the
        // decimal separator is always a point, whatever the culture.
        return FormattableString.Invariant($"MOD_BENCH_{sceneName}_{x:F2}_{y:F2}");
    }
}
