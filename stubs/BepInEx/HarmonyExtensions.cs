// Stand-in for the two members that BepInEx's own Harmony build has and Lib.Harmony lacks; both hand on to
// Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Applies the patches of one patch class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        // Removes every patch that this Harmony id applied, and no other.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
