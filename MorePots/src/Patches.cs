/*
 * Adds each custom upgrade to the game's shop data after DataManager loads, by cloning the Silver
 * item. The prefixes then intercept the game's level, price, refund and purchase queries. For ids
 * that are not custom, they return true and the game's method runs. For custom ids, they set the
 * result and return false, skipping the game's method. Levels are read from and written to the
 * config entry, not to the save file.
 */
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Saves___Serialization.Progression;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using HarmonyLib;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Makes the custom items behave like native ones: the game's level, price,
/// refund and purchase queries are answered for their ids.
/// </summary>

[HarmonyPatch(typeof(DataManager), "Load")]
internal static class DataManager_Load
{
    private static void Postfix(DataManager __instance)
    {
        var template = __instance.GetShopItemData(EShopItem.Silver);
        // Without the template no custom items are registered, but the query prefixes below still
        // answer for their ids.
        if (template == null) { Plugin.Log.LogWarning("Silver shop item not found; custom shop items not added."); return; }
        // Register skips ids already present, so a repeated Load adds no duplicates.
        foreach (var item in CustomShopItem.All) item.Register(__instance, template);
    }
}

[HarmonyPatch(typeof(ProgressionSaveFile), nameof(ProgressionSaveFile.GetShopItemLevel))]
internal static class Progression_GetShopItemLevel
{
    /// <summary>
    /// CurrentLevel is clamped, so a hand-edited config value above the cap still reads as
    /// MaxLevel.
    /// </summary>
    private static bool Prefix(EShopItem eShopItem, ref int __result)
    { var c = CustomShopItem.For(eShopItem); if (c == null) return true; __result = c.CurrentLevel; return false; }
}

[HarmonyPatch(typeof(ProgressionSaveFile), nameof(ProgressionSaveFile.HasShopItem))]
internal static class Progression_HasShopItem
{
    private static bool Prefix(EShopItem eShopItem, ref bool __result)
    { var c = CustomShopItem.For(eShopItem); if (c == null) return true; __result = c.CurrentLevel > 0; return false; }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetLevel))]
internal static class ShopItemData_GetLevel
{
    private static bool Prefix(ShopItemData __instance, ref int __result)
    { var c = CustomShopItem.For(__instance); if (c == null) return true; __result = c.CurrentLevel; return false; }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetMaxLevel))]
internal static class ShopItemData_GetMaxLevel
{
    private static bool Prefix(ShopItemData __instance, ref int __result)
    { var c = CustomShopItem.For(__instance); if (c == null) return true; __result = c.MaxLevel; return false; }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.IsMaxLevel))]
internal static class ShopItemData_IsMaxLevel
{
    /// <summary>
    /// Because CurrentLevel is clamped to MaxLevel, the two are equal at the cap.
    /// </summary>
    private static bool Prefix(ShopItemData __instance, ref bool __result)
    { var c = CustomShopItem.For(__instance); if (c == null) return true; __result = c.CurrentLevel >= c.MaxLevel; return false; }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetLevelPrice))]
internal static class ShopItemData_GetLevelPrice
{
    /// <summary>
    /// An out-of-range level is clamped to the first or last price.
    /// </summary>
    private static bool Prefix(ShopItemData __instance, int level, ref int __result)
    { var c = CustomShopItem.For(__instance); if (c == null) return true; __result = c.LevelPrice(level); return false; }
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetRefundPrice))]
internal static class ShopItemData_GetRefundPrice
{
    /// <summary>
    /// The refund is the price of the last level bought. At level 1 with a price of 300, 300 silver
    /// comes back.
    /// </summary>
    private static bool Prefix(ShopItemData __instance, ref int __result)
    { var c = CustomShopItem.For(__instance); if (c == null) return true; __result = c.RefundAmount(); return false; }
}

[HarmonyPatch(typeof(ProgressionSaveFile), nameof(ProgressionSaveFile.PurchaseShopItem))]
internal static class Progression_PurchaseShopItem
{
    private static bool Prefix(ProgressionSaveFile __instance, ShopItemData shopItemData, ref bool __result)
    {
        var c = CustomShopItem.For(shopItemData);
        if (c == null) return true;
        int lvl = c.CurrentLevel;
        // Indexing by the current level gives the price of the next level, so level 0 buys at the
        // first price. At the cap the purchase fails before this price is charged.
        int price = c.LevelPrice(lvl);
        __result = lvl < c.MaxLevel && __instance.silver >= price;
        if (__result)
        {
            // A free level skips the silver removal.
            if (price > 0) __instance.RemoveSilver(price);
            // The new level goes to the config; saving progression persists the silver change.
            c.Level.Value = lvl + 1;
            SaveManager.Instance.SaveProgression();
            Plugin.Log.LogInfo($"Bought {c.Title} level {lvl + 1} for {price} silver.");
        }
        // Always false for custom items, so the game's own purchase never runs for them, even when
        // the purchase is refused.
        return false;
    }
}
