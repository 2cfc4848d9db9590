using Il2CppInterop.Runtime;

namespace MorePots;

/// <summary>
/// Faster Shrines hook: before each shrine update, writes the scaled charge time.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ChargeShrine), nameof(ChargeShrine.Update))]
internal static class ChargeShrine_Update
{
    /// <summary>
    /// Prefix so the scaled time is in place before this frame's update reads it.
    /// </summary>
    private static void Prefix(ChargeShrine __instance)
    {
        // An exception is logged instead of thrown, so a failure here leaves the shrine's own
        // Update still running.
        try { FasterShrines.BeforeUpdate(__instance); }
        catch (System.Exception e) { Plugin.Log.LogError("Faster Shrines failed: " + e); }
    }
}

/// <summary>
/// Resets the remembered charge times and the once-per-stage log when a new
/// stage starts.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Assets.Scripts.Utility.MyTime), nameof(Assets.Scripts.Utility.MyTime.OnNewStageStarted))]
internal static class MyTime_OnNewStageStarted_FasterShrines
{
    /// <summary>
    /// Runs after the game's handler for every new stage, clearing per-shrine state before shrines
    /// update again.
    /// </summary>
    private static void Postfix() => FasterShrines.NewMap();
}
