using System;
using Assets.Scripts.Utility;
using HarmonyLib;

namespace MorePots
{
    // Finds the passive weapons once the game's data has loaded.
    [HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
    internal static class DataManager_Load_PassiveWeapons
    {
        private static void Postfix(DataManager __instance)
        {
            // A failure is logged and not rethrown, so the game's Load still completes when the
            // search fails.
            try { ManualFire.FindPassiveWeapons(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Manual fire: finding passive weapons failed: {e}"); }
        }
    }

}
