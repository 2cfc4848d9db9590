using Assets.Scripts.Saves___Serialization.SaveFiles;
using BepInEx.Logging;
using HarmonyLib;

namespace MorePots;

// Custom shop items are refunded one level at a time: their own refund amount is
// paid out, the level drops by one and progression is saved. Vanilla items pass through.
[HarmonyPatch(typeof(ProgressionSaveFile), nameof(ProgressionSaveFile.RefundShopItem))]
internal static class Progression_RefundShopItem
{
    /// <summary>
    /// Returning false skips the game's refund for custom items; null from For means a vanilla
    /// item, which returns true and runs unchanged.
    /// </summary>
    private static bool Prefix(ProgressionSaveFile __instance, ShopItemData shopItemData, ref bool __result)
    {
        CustomShopItem custom = CustomShopItem.For(shopItemData);
        if (custom == null) return true;

        int level = custom.CurrentLevel;
        // A refund at level 0 reports failure and changes nothing, so the level never goes below
        // zero.
        __result = level > 0;
        if (__result)
        {
            int silverAdded = custom.RefundAmount();
            if (silverAdded > 0) __instance.AddSilver(silverAdded);
            // The refund amount is read before the level drops, so it is priced at the level being
            // given up.
            custom.Level.Value = level - 1;
            SaveManager.Instance.SaveProgression();
            Plugin.Log.LogInfo($"Refunded {custom.Title} level {level} for {silverAdded} silver.");
        }
        return false;
    }
}
