using System;
using HarmonyLib;

namespace XpScaling;

internal static class PatchGroup
{
    // All or nothing: when any patch fails, what was already patched is undone and the mod stays off.
    public static bool TryApply(string harmonyId, Action<string> logError, params Type[] patches)
    {
        // The same id is used for undoing, so UnpatchSelf removes only this mod's patches.
        var harmony = new Harmony(harmonyId);
        try
        {
            foreach (var patchClass in patches)
            {
                harmony.PatchAll(patchClass);
            }
            return true;
        }
        catch (Exception exception)
        {
            // Patches applied before the failing class are removed, so the game is never left half
            // patched.
            harmony.UnpatchSelf();
            logError($"{harmonyId} is off, could not patch: {exception}");
            return false;
        }
    }
}
