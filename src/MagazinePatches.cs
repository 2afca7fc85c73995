using FistVR;
using HarmonyLib;

namespace StashBoard
{
    /// <summary>
    /// A magazine held over the board: when the board unloads a round from it, the game does not
    /// see B/Y and touchpad-down for that update; they are restored afterwards.
    /// </summary>
    internal static class MagazinePatches
    {
        [HarmonyPatch(typeof(FVRFireArmMagazine), "UpdateInteraction")]
        [HarmonyPrefix]
        private static void UpdateInteractionPrefix(FVRFireArmMagazine __instance, FVRViveHand hand, out int __state)
        {
            // An out parameter must be set on every path, and 0 means the postfix restores
            // nothing. This prefix returns void, so the game's UpdateInteraction always runs.
            __state = 0;
            try
            {
                if (Board.Current == null || hand == null) return;
                if (!Board.Current.TryUnloadRound(__instance, hand)) return;

                // Bit 1 is B/Y and bit 2 is touchpad-down. The game's update runs without them,
                // and the postfix puts back only the presses that were set.
                if (hand.Input.BYButtonDown) __state |= 1;
                if (hand.Input.TouchpadDown) __state |= 2;
                hand.Input.BYButtonDown = false;
                hand.Input.TouchpadDown = false;
            }
            catch (System.Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Unloading into the stash failed: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(FVRFireArmMagazine), "UpdateInteraction")]
        [HarmonyPostfix]
        private static void UpdateInteractionPostfix(FVRViveHand hand, int __state)
        {
            if (__state == 0 || hand == null) return;
            if ((__state & 1) != 0) hand.Input.BYButtonDown = true;
            if ((__state & 2) != 0) hand.Input.TouchpadDown = true;
        }
    }
}
