// Stand-in for SteamVR's level loader (the real SteamVR plug-in is not available here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class SteamVR_LoadLevel : MonoBehaviour
{
    /// <summary>True while a level change is under way; the host sets it back to false when done.</summary>
    public static bool loading;

    /// <summary>Starts a change to the named level. Kept out of line so Harmony can patch it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin(string levelName, bool showGrid = false, float fadeOutTime = 0.5f,
        float r = 0f, float g = 0f, float b = 0f, float a = 1f)
    {
        loading = true;
    }
}
