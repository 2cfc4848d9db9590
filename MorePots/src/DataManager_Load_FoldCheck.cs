using System.Diagnostics;
using HarmonyLib;

namespace MorePots;

[HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
internal static class DataManager_Load_FoldCheck
{
    // DataManager.Load runs once per data load; guard against a second fire
    // so the diagnostic can't accidentally re-run.
    private static bool done;

    private static void Postfix()
    {
        // The flag is set before Run, so even a failing check is never tried again.
        if (done) return; done = true;
        var timer = Stopwatch.StartNew();
        try { FoldCheck.Run(); }
        catch (System.Exception error) { Plugin.Log.LogError("Fold check failed: " + error); }
        // The time is logged whether Run succeeded or threw.
        Plugin.Log.LogInfo($"Fold check took {timer.ElapsedMilliseconds} ms.");
    }
}
