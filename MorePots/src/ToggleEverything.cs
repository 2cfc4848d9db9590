using BepInEx.Configuration;
using HarmonyLib;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;

namespace MorePots;

/// <summary>
/// Lets every weapon, tome and item be toggled, not only the few the game
/// allows by default.
/// </summary>
static class ToggleEverything
{
    internal static ConfigEntry<bool> Enabled;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Toggles", "ToggleEverything", true,
            "Allow toggling all unlocked weapons, tomes and items (Toggler is " +
            "required).");
    }
}

/// <summary>
/// Sets canAlwaysToggle on every weapon, tome and item the data manager
/// loads.
/// </summary>
[HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
static class DataManager_Load_ToggleEverything
{
    /// <summary>
    /// This runs after Load fills the lists, and only ever sets the flag; it never clears it.
    /// </summary>
    static void Postfix(DataManager __instance)
    {
        if (!ToggleEverything.Enabled.Value)
        {
            return;
        }

        // The counts are only used for the log line.
        int weapons = 0, tomes = 0, items = 0;
        foreach (var w in __instance.unsortedWeapons)
        {
            w.canAlwaysToggle = true;
            weapons++;
        }
        foreach (var t in __instance.unsortedTomes)
        {
            t.canAlwaysToggle = true;
            tomes++;
        }
        foreach (var i in __instance.unsortedItems)
        {
            i.canAlwaysToggle = true;
            items++;
        }
        Plugin.Log.LogInfo(
            $"Toggle everything: {weapons} weapons, {tomes} tomes, {items} " +
            "items can always be toggled.");
    }
}
