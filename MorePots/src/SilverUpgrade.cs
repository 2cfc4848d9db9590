using BepInEx.Configuration;
using HarmonyLib;
using Assets.Scripts._Data.ShopItems;
using UnityEngine;

namespace MorePots;

// Retunes the game's Silver shop upgrade: PercentPerLevel Silver earned per
// level (default 10%), and level N costs PriceStep x N silver (default
// 50, 100, 150, ...). The price goes through GetLevelPrice and the per-level
// bonus is the item's value, set when the game loads its data.
internal static class SilverUpgrade
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> PercentPerLevel = null!;
    internal static ConfigEntry<int> PriceStep = null!;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Silver", "RetuneSilverUpgrade", true,
            "Change the game's Silver shop upgrade using the values below.");
        PercentPerLevel = config.Bind("Silver", "PercentPerLevel", 10f,
            "Silver earned bonus per level, in percent (vanilla 2.5).");
        PriceStep = config.Bind("Silver", "PriceStep", 50,
            "Level N costs N x this much silver (50 = 50, 100, 150, ...).");
    }

    /// <summary>
    /// Enabled is read on every call, so the price follows the config at once. The bonus, by
    /// contrast, changes only when Load runs.
    /// </summary>
    internal static bool Is(ShopItemData? data)
        => Enabled.Value && data != null && data.eShopItem == EShopItem.Silver;
}

// Sets the upgrade's per-level value right after the game loads its data.
[HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
internal static class DataManager_Load_Silver
{
    private static void Postfix(DataManager __instance)
    {
        // The bonus is set once per data load. When the upgrade is disabled, the game's own value
        // is kept.
        if (!SilverUpgrade.Enabled.Value) return;
        var data = __instance.GetShopItemData(EShopItem.Silver);
        if (data == null) return;
        float old = data.value;
        data.value = SilverUpgrade.PercentPerLevel.Value;
        // Example: 10% with a maxLevel of 5 gives +50% in total.
        Plugin.Log.LogInfo($"Silver upgrade: {old}% -> {data.value}% per level, level N costs {SilverUpgrade.PriceStep.Value} x N (max {data.maxLevel} levels = +{data.value * data.maxLevel}%).");
    }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetLevelPrice))]
internal static class ShopItemData_GetLevelPrice_Silver
{
    private static bool Prefix(ShopItemData __instance, int level, ref int __result)
    {
        if (!SilverUpgrade.Is(__instance)) return true;
        // level counts from 0: with a step of 50, level 0 costs 50 and level 2 costs 150.
        __result = (level + 1) * SilverUpgrade.PriceStep.Value;
        // Returning false skips the game's own price calculation for this item.
        return false;
    }
}
