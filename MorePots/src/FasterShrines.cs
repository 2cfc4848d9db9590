namespace MorePots;

/// <summary>
/// "Faster Shrines": charge shrines fill in less time the higher the shop level.
///
/// Each shrine's original <c>chargeTime</c> is remembered per instance and the
/// scaled value is written back, so the multiply never compounds. The scale is
/// 1.0 at level 0 and 0 at MaxLevel; the last level uses a tiny floor instead
/// of zero, so shrines fill almost instantly.
///
/// Default prices 200,200,200,200,200,200,200,200,200,200: ten levels.
/// </summary>
internal static class FasterShrines
{
    internal static CustomShopItem Shop;

    // Logged once per stage; reset when a new stage starts.
    private static bool loggedThisMap;

    // Floor for the scaled charge time at the last level.
    private const float InstantSeconds = 0.001f;

    internal static void Bind(BepInEx.Configuration.ConfigFile config, BepInEx.Configuration.ConfigFile progress)
    {
        var prices = config.Bind("FasterShrines", "Prices", "200,200,200,200,200,200,200,200,200,200",
            "Silver price of each Faster Shrines level, comma separated. The count sets the max level (the last level is instant).");
        // 105 is passed as this item's identifier; the level lives in the progress file, not the
        // user config.
        Shop = new CustomShopItem(105, "Faster Shrines", progress.Bind("Progress", "FasterShrinesLevel", 0,
            "Levels of the Faster Shrines shop upgrade bought. Managed by the mod."),
            () => CustomShopItem.ParsePrices(prices.Value), Description, null);
    }

    /// <summary>
    /// Fraction of the original charge time left at a level: 1.0 at level 0,
    /// 0 at MaxLevel.
    /// </summary>
    internal static float TimeFraction(int level)
        => System.Math.Clamp(1f - level / (float)System.Math.Max(1, Shop.MaxLevel), 0f, 1f);

    private static string Describe(int level)
    {
        float fraction = TimeFraction(level);
        // P0 format shows 0.7 as "70 %", depending on culture.
        return fraction <= 0f ? "instant" : $"{fraction:P0} of the normal time";
    }

    private static string Description()
        => $"Charge shrines fill faster. Each level cuts the charge time by "
            + $"{100f / Shop.MaxLevel:0}% of normal; the last level fills them instantly.";

    internal static void BeforeUpdate(ChargeShrine shrine)
    {
        int level = Shop.CurrentLevel;
        // The native pointer identifies the shrine across managed wrappers, which can differ per
        // call.
        nint key = shrine.Pointer;
        // First pass for this shrine: remember its original charge time.
        // Nothing to do at level 0 for a shrine not seen yet.
        if (!originalTime.TryGetValue(key, out float original))
        {
            if (level <= 0) return;
            originalTime[key] = original = shrine.chargeTime;
        }
        float fraction = TimeFraction(level);
        // Level 0 restores the remembered original, so selling every level undoes the change on
        // shrines already scaled.
        float target = level <= 0
            ? original
            : System.Math.Max(InstantSeconds, original * fraction);
        // Skipping an equal value keeps the write and the log from repeating on every frame.
        if (shrine.chargeTime == target) return;
        shrine.chargeTime = target;

        if (!loggedThisMap && level > 0)
        {
            loggedThisMap = true;
            Plugin.Log.LogInfo($"Faster Shrines level {level}: shrine charge time {original:0.##}s -> "
                + (fraction <= 0f ? "instant." : $"{target:0.##}s."));
        }
    }

    internal static void NewMap()
    {
        loggedThisMap = false;
        // Pointers can be reused by new shrines on the next stage, so stale originals must not
        // carry over.
        originalTime.Clear();
    }

    // Original charge time per shrine instance, keyed by its native pointer;
    // cleared when a new stage starts.
    private static readonly System.Collections.Generic.Dictionary<nint, float> originalTime = new();
}
