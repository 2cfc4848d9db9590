/*
 * Sets the menu meta's run-count thresholds to zero so the gated menus are open from the first
 * run, when the config option is on. Harmony prefixes call Apply before MainMenu.Start and
 * MainMenu.RefreshButtons, so the zeros are in place before either reads them. Bind must run
 * before those prefixes, or Enabled is null and Apply throws.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace MorePots;

/// <summary>
/// Shop, Unlocks, Quests, Quick Quests and Leaderboards are available from the first run. The game gates
/// them behind run counters in the progression's menu meta; these are set to 0 before the main menu
/// reads them.
/// </summary>
internal static class MenuUnlocks
{
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Makes sure the original thresholds are logged only once, although Apply runs on every button
    /// refresh.
    /// </summary>
    private static bool logged;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Menu", "UnlockMenusFromStart", true,
            "Shop, Unlocks, Quests, Quick Quests and Leaderboards are available from the first run instead of after 1-6 runs.");
    }

    /// <summary>Called from the MainMenu.Start and MainMenu.RefreshButtons prefixes.</summary>
    internal static void Apply()
    {
        if (!Enabled.Value) { return; }
        var meta = SaveManager.Instance?.progression?.menuMeta;
        // If the save or progression isn't loaded yet, nothing changes; the next prefix call tries
        // again.
        if (meta == null) { return; }
        if (!logged) { logged = true; Plugin.Log.LogInfo($"Menu unlocks: runs needed Shop {meta.numRunsForShop}, Unlocks {meta.numRunsForUnlocks}, Quests {meta.numRunsForQuests}, Quick Quests {meta.numRunsForQuickQuests}, Leaderboards {meta.numRunsForLeaderboards} -> all 0."); }
        meta.numRunsForShop = 0;
        meta.numRunsForUnlocks = 0;
        meta.numRunsForQuests = 0;
        meta.numRunsForQuickQuests = 0;
        meta.numRunsForLeaderboards = 0;
    }
}

[HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
internal static class MainMenu_Start_MenuUnlocks
{
    private static void Prefix()
    {
        // Any exception is logged and swallowed, and since this void prefix never skips, the
        // original Start still runs.
        try { MenuUnlocks.Apply(); } catch (Exception e) { Plugin.Log.LogError("Menu unlocks failed: " + e); }
    }
}

[HarmonyPatch(typeof(MainMenu), nameof(MainMenu.RefreshButtons))]
internal static class MainMenu_RefreshButtons_MenuUnlocks
{
    private static void Prefix()
    {
        try { MenuUnlocks.Apply(); } catch (Exception e) { Plugin.Log.LogError("Menu unlocks failed: " + e); }
    }
}
