using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace StashBoard
{
    /// <summary>
    /// Lets the hand's grab laser reach the board's items up to <see cref="ExtendedMaxDistance"/>
    /// metres. The transpiler replaces the Physics.Raycast call that follows GrabLaserMask in
    /// FVRViveHand.Update with <see cref="GrabRaycast"/>, which casts again up to that distance when
    /// the original cast hits nothing and keeps the hit only if it is an item shown on the board.
    /// </summary>
    internal static class GrabLaserPatches
    {
        /// <summary>Board items count as grabbable up to this distance.</summary>
        internal const float ExtendedMaxDistance = 25f;   // metres

        [HarmonyPatch(typeof(FVRViveHand), "Update")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // Must be public and static, with the same six parameters as the Physics.Raycast
            // overload it replaces, so only the call's operand has to change.
            MethodInfo replacement = typeof(GrabLaserPatches).GetMethod("GrabRaycast", BindingFlags.Static | BindingFlags.Public);
            bool sawLaserMask = false;
            int replaced = 0;
            foreach (CodeInstruction instruction in list)
            {
                FieldInfo field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Ldfld && field != null
                    && field.Name == "GrabLaserMask" && field.DeclaringType == typeof(FVRViveHand))
                {
                    // Only a Raycast that comes after a load of GrabLaserMask is the grab laser's
                    // cast. Other Raycast calls in Update are left alone.
                    sawLaserMask = true;
                    continue;
                }
                MethodInfo call = instruction.operand as MethodInfo;
                if (sawLaserMask && instruction.opcode == OpCodes.Call && call != null
                    && call.Name == "Raycast" && call.DeclaringType == typeof(Physics)
                    && call.GetParameters().Length == 6)
                {
                    instruction.operand = replacement;
                    // Reset so that each load of the mask is paired with at most one call.
                    sawLaserMask = false;
                    replaced++;
                }
            }

            // The count is only reported here. The list is returned either way.
            if (replaced == 1) StashBoardPlugin.Detail("Grab laser: reaches the board's items up to " + ExtendedMaxDistance + " m.");
            else StashBoardPlugin.Log.LogWarning("Grab laser: expected 1 cast to extend, found " + replaced + " (left as it is).");
            return list;
        }

        public static bool GrabRaycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The normal cast runs first, so a hit within the usual distance always wins, even
            // over board items farther away.
            if (Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, query)) return true;

            Board board = Board.Current;
            if (board == null) return false;

            RaycastHit boardHit;
            if (!Physics.Raycast(origin, direction, out boardHit, ExtendedMaxDistance, layerMask, query)) return false;
            // A farther hit that is not an item shown on the board is dropped, so the longer reach
            // applies only to board items. A wall in front of a board item also ends the search.
            if (!board.IsShownItem(boardHit.collider)) return false;

            // hitInfo is replaced only when the longer cast succeeds.
            hitInfo = boardHit;
            return true;
        }
    }
}
