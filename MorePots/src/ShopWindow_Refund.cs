using Assets.Scripts.Saves___Serialization.SaveFiles;
using Assets.Scripts.UI._Menus___UI.MainMenu.Shop;
using BepInEx.Logging;
using HarmonyLib;

namespace MorePots;

// Guards shop silver transactions. Before Buy()/Refund() runs, this captures the
// current silver, the item's level and the intended amount; afterwards it logs the
// change and, for a custom item whose level did change, brings silver to the
// expected result through the game's own AddSilver/RemoveSilver. The game's own
// Buy()/Refund() still run unchanged.
[HarmonyPatch(typeof(ShopWindow), nameof(ShopWindow.Refund))]
internal static class ShopWindow_Refund
{
    /// <summary>
    /// Harmony passes __state from Prefix to the matching Postfix, so the snapshot always belongs
    /// to this same Refund call.
    /// </summary>
    private static void Prefix(ShopWindow __instance, out ShopSilverGuard.Before __state)
        => __state = ShopSilverGuard.Capture(__instance, refund: true);

    private static void Postfix(ShopWindow __instance, ShopSilverGuard.Before __state)
        => ShopSilverGuard.Settle(__instance, __state, refund: true);
}

[HarmonyPatch(typeof(ShopWindow), nameof(ShopWindow.Buy))]
internal static class ShopWindow_Buy
{
    private static void Prefix(ShopWindow __instance, out ShopSilverGuard.Before __state)
        => __state = ShopSilverGuard.Capture(__instance, refund: false);

    private static void Postfix(ShopWindow __instance, ShopSilverGuard.Before __state)
        => ShopSilverGuard.Settle(__instance, __state, refund: false);
}

internal static class ShopSilverGuard
{
    internal struct Before
    {
        internal bool Valid;
        internal int Silver;
        internal int Level;
        internal int Amount;
    }

    internal static Before Capture(ShopWindow window, bool refund)
    {
        ShopItemData item = window.currentContainer?.data;
        ProgressionSaveFile progression = SaveManager.Instance?.progression;
        // A default Before has Valid false, so Settle does nothing when the item or progression
        // was missing at capture.
        if (item == null || progression == null) return default;
        return new Before
        {
            Valid = true,
            Silver = progression.silver,
            Level = item.GetLevel(),
            Amount = refund ? item.GetRefundPrice() : item.GetPrice()
        };
    }

    internal static void Settle(ShopWindow window, Before before, bool refund)
    {
        ShopItemData item = window.currentContainer?.data;
        ProgressionSaveFile progression = SaveManager.Instance?.progression;
        if (!before.Valid || item == null || progression == null) return;

        int levelAfter = item.GetLevel();
        int silverAfter = progression.silver;
        string action = refund ? "Refund" : "Buy";
        Plugin.Log.LogInfo($"{action} {item.eShopItem}: level {before.Level} -> {levelAfter}, silver {before.Silver} -> {silverAfter} (expected {(refund ? "+" : "-")}{before.Amount})");

        // Only a custom item whose level actually changed is corrected; any
        // shortfall goes through the game's own silver functions.
        CustomShopItem custom = CustomShopItem.For(item);
        // An unchanged level means the game turned the transaction down, and forcing silver then
        // would charge or pay for nothing.
        if (custom == null || levelAfter == before.Level) return;

        // Example: 500 silver before and a refund of 200 gives a target of 700; a buy costing 200
        // gives 300.
        int target = refund ? before.Silver + before.Amount : before.Silver - before.Amount;
        if (silverAfter == target) return;

        // Either branch moves silver by the exact difference, so after it silver equals the
        // target.
        if (silverAfter > target) progression.RemoveSilver(silverAfter - target);
        else progression.AddSilver(target - silverAfter);
        SaveManager.Instance.SaveProgression();
        Plugin.Log.LogWarning($"{action} {custom.Title}: corrected silver {silverAfter} -> {target}.");
    }
}
