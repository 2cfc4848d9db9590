/*
 * Replaces the key item's free-chest chance with a linear one. After the game updates the chance
 * on init or when the key count changes, a Harmony postfix overwrites it with count times
 * ChancePerKey, when enabled.
 */
using System;
using Assets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations;
using BepInEx.Configuration;
using HarmonyLib;

namespace MorePots
{
    internal static class LinearKeys
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> ChancePerKey;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Keys", "LinearKeys", true,
                "Each key adds a flat chance to open a chest for free.");
            ChancePerKey = config.Bind("Keys", "ChancePerKey", 0.1f,
                "Free-chest chance per key (0.1 = 10%, so 10 keys = 100%).");
        }
    }

    [HarmonyPatch(typeof(ItemKey), nameof(ItemKey.OnInitOrAmountChanged))]
    internal static class ItemKey_OnInitOrAmountChanged
    {
        private static void Postfix(ItemKey __instance)
        {
            if (!LinearKeys.Enabled.Value || __instance == null) return;
            // Kept only for the log line.
            var vanilla = __instance.currentChance;
            // For example, 3 keys at 0.1 give 0.3, and 15 keys give 1.5, clamped to 1. A negative
            // setting clamps to 0.
            __instance.currentChance = Math.Clamp(__instance.amount * LinearKeys.ChancePerKey.Value, 0f, 1f);
            Plugin.Log.LogInfo($"Keys: {__instance.amount} -> free chest chance {__instance.currentChance:P0} " +
                               $"(vanilla {vanilla:P1}, GetChance {__instance.GetChance():P1})");
        }
    }
}
