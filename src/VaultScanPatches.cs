using HarmonyLib;
using System;
using FistVR;

namespace StashBoard
{
    // Hides the board's displayed items while the vault scans the scene, and closes the board before a level change.
    internal static class VaultScanPatches
    {
        /// <summary>
        /// This prefix and the finalizer below always come as a pair, so hiding is always followed
        /// by showing again.
        /// </summary>
        [HarmonyPatch(typeof(VaultSystem), "FindAndScanObjectsInScene")]
        [HarmonyPrefix]
        private static void ScanScenePrefix() { Board.SetDisplayedActive(false); }

        // The finalizer shows the displayed items again whether the scan finished or threw, and passes any exception on unchanged.
        [HarmonyPatch(typeof(VaultSystem), "FindAndScanObjectsInScene")]
        [HarmonyFinalizer]
        private static Exception ScanSceneFinalizer(Exception __exception) { Board.SetDisplayedActive(true); return __exception; }

        // Before a level loads, cancel any pending open and close the board.
        [HarmonyPatch(typeof(SteamVR_LoadLevel), "Begin")]
        [HarmonyPrefix]
        private static void LoadLevelPrefix()
        {
            // A Harmony prefix that throws would break Begin, so any failure here is logged with
            // the full exception instead.
            try
            {
                // The pending open is cancelled first, so it cannot reopen the board after it
                // closes.
                Board.CancelPendingOpen();
                if (Board.Current != null) Board.Current.CloseBoard();
            }
            catch (Exception e) { StashBoardPlugin.Log.LogError("Closing the board before scene change failed: " + e); }
        }
    }
}
