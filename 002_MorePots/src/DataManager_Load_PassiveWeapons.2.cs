using System;
using HarmonyLib;

namespace MorePots;

[HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
internal static class DataManager_Load_PassiveWeapons
{
    private static void Postfix(DataManager __instance)
    {
        try { ManualFire.FindPassiveWeapons(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Manual fire: finding passive weapons failed: " + e); }
    }
}
