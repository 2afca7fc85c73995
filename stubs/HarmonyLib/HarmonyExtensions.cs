// Stand-in for the one member of the mod loader's Harmony fork that Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches of one class only.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
