using FistVR;
using HarmonyLib;

namespace StashBoard
{
    /// <summary>
    /// Scene saves: when the scene is scanned for a save, the open board adds its marker to the
    /// save file; when a save file is spawned, the board reads its marker back.
    /// </summary>
    internal static class SceneSavePatches
    {
        [HarmonyPatch(typeof(VaultSystem), "FindAndScanObjectsInScene")]
        [HarmonyPostfix]
        private static void ScanScenePostfix(VaultFile file)
        {
            try
            {
                // As a postfix, this adds the marker after the game has filled the file with the
                // scanned objects.
                if (file != null && Board.Current != null) Board.Current.AddSaveMarker(file);
            }
            catch (System.Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Could not save the board with the scene: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(VaultSystem), "SpawnVaultFile")]
        [HarmonyPrefix]
        private static void SpawnVaultFilePrefix(VaultFile f, bool clearScene)
        {
            // Runs before the game spawns anything from the file. The routine below passes its
            // own, different arguments to the same reader.
            try { Board.ReadSaveMarker(f, true, clearScene); }
            catch (System.Exception e) { StashBoardPlugin.Log.LogWarning("Could not read the board from the save: " + e.Message); }
        }

        [HarmonyPatch(typeof(VaultSystem), "SpawnVaultFileRoutine")]
        [HarmonyPrefix]
        private static void SpawnRoutinePrefix(VaultFile f)
        {
            // Both entry points are patched, so a save is read whichever of them the game calls.
            try { Board.ReadSaveMarker(f, false, false); }
            catch (System.Exception e) { StashBoardPlugin.Log.LogWarning("Could not read the board from the save: " + e.Message); }
        }
    }
}
