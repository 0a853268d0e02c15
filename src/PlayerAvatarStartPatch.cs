using HarmonyLib;
using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Attaches ParanoiaManager to the local PlayerAvatar.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), "Start")]
internal static class PlayerAvatar_Start_Patch
{
    [HarmonyPostfix]
    static void Postfix(PlayerAvatar __instance)
    {
        HimTrace.Write($"PlayerAvatar.Start postfix: isLocal={__instance.isLocal}");
        // Start runs for remote avatars too; only the local one gets a manager.
        if (!__instance.isLocal)
            return;

        // Guard against double-attach.
        if (__instance.GetComponent<ParanoiaManager>() != null)
            return;

        __instance.gameObject.AddComponent<ParanoiaManager>();
        HimTrace.Write("ParanoiaManager attached (Harmony postfix)");
    }
}

/// <summary>
/// Turns our state into our values, overwriting whatever Update() just wrote.  One method, one direction.
/// </summary>
[HarmonyPatch(typeof(FlashlightController), "Update")]
internal static class FlashlightController_Update_Patch
{
    [HarmonyPostfix]
    static void Postfix(FlashlightController __instance)
    {
        if (!FlashlightDirector.IsOverriding)
            return;
        // The director's state is local, so every other player's flashlight is left as the game
        // set it.
        if (__instance.PlayerAvatar == null || !__instance.PlayerAvatar.isLocal)
            return;
        if (__instance.spotlight == null)
            return;

        if (FlashlightDirector.ForcedOff)
        {
            // Held dark: the beam stays off.
            __instance.spotlight.enabled = false;
            return;
        }

        // The game still decides on or off; only the brightness is scaled. Example: baseIntensity
        // 2 with a multiplier of 0.5 gives 1.
        __instance.spotlight.enabled = __instance.LightActive;
        __instance.spotlight.intensity = __instance.baseIntensity * FlashlightDirector.IntensityMultiplier;
    }
}
