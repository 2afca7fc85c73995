using System.Reflection;
using FistVR;
using HarmonyLib;

namespace StashBoard
{
    /// <summary>
    /// Rounds held over the board. While a round is held, the board may take it. When the board
    /// only partly handles it, the game does not see B/Y and touchpad-down for that update. When a
    /// stack is let go and the board keeps it (see Board.KeepStackOnRelease), the flag that would
    /// split the stack is cleared.
    /// </summary>
    internal static class RoundPatches
    {
        /// <summary>
        /// Looked up once by name. If the game has no such field this stays null, and
        /// EndInteractionPrefix then does nothing.
        /// </summary>
        private static readonly FieldInfo DumpFlag =
            typeof(FVRFireArmRound).GetField("m_proxyDumpFlag", BindingFlags.Instance | BindingFlags.NonPublic);

        [HarmonyPatch(typeof(FVRFireArmRound), "UpdateInteraction")]
        [HarmonyPrefix]
        private static bool UpdateInteractionPrefix(FVRFireArmRound __instance, FVRViveHand hand, out int __state)
        {
            // An out parameter must be set on every path. 0 tells the postfix there is nothing to
            // restore.
            __state = 0;
            int decision = 0;
            try
            {
                if (Board.Current == null || hand == null) return true;
                decision = Board.Current.TryInsertHeldRound(__instance, hand);
            }
            catch (System.Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Putting a round into the stash failed: " + e.Message);
                return true;
            }
            // 0: the board did not take the round, so the game handles it as usual. 2: the board
            // handled it fully, so the original UpdateInteraction is skipped and no presses are
            // given back.
            if (decision == 0) return true;
            if (decision == 2)
            {
                hand.Input.BYButtonDown = false;
                hand.Input.TouchpadDown = false;
                return false;
            }

            // Any other result lets the original run without these presses. Bit 1 is B/Y and bit 2
            // is touchpad-down, so the postfix restores only the presses that were really set.
            if (hand.Input.BYButtonDown) __state |= 1;
            if (hand.Input.TouchpadDown) __state |= 2;
            hand.Input.BYButtonDown = false;
            hand.Input.TouchpadDown = false;
            return true;
        }

        [HarmonyPatch(typeof(FVRFireArmRound), "UpdateInteraction")]
        [HarmonyPostfix]
        private static void UpdateInteractionPostfix(FVRViveHand hand, int __state)
        {
            if (__state == 0 || hand == null) return;
            if ((__state & 1) != 0) hand.Input.BYButtonDown = true;
            if ((__state & 2) != 0) hand.Input.TouchpadDown = true;
        }

        [HarmonyPatch(typeof(FVRFireArmRound), "EndInteraction")]
        [HarmonyPrefix]
        private static void EndInteractionPrefix(FVRFireArmRound __instance)
        {
            try
            {
                if (Board.Current == null || DumpFlag == null || __instance == null) return;
                if (__instance.ProxyRounds == null || __instance.ProxyRounds.Count == 0) return;
                // This runs before the game's own EndInteraction, so the cleared flag is what
                // stops that method from splitting the stack.
                if (Board.Current.KeepStackOnRelease(__instance)) DumpFlag.SetValue(__instance, false);
            }
            catch (System.Exception e)
            {
                StashBoardPlugin.Log.LogWarning("Round stack check failed: " + e.Message);
            }
        }
    }
}
