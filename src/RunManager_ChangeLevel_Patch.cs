using HarmonyLib;

namespace REPO.Him;

/// <summary>
/// Every level change resets the round first so no lighting/fog/audio state bleeds into the next level.
/// </summary>
[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class RunManager_ChangeLevel_Patch
{
    [HarmonyPrefix]
    static void Prefix()
    {
        // An exception escaping the prefix would propagate into ChangeLevel; catching it lets the
        // level change go ahead.
        try
        {
            // Only worth tracing when something is running.
            if (HimRound.Phase != HimPhase.Dormant)
                HimTrace.Write("ChangeLevel prefix reached");
            HimRound.ResetAll("level change");
        }
        catch (System.Exception e) { HimPlugin.Log.Error($"[Him] ChangeLevel prefix threw: {e}"); }
    }
}
