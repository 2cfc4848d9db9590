/*
 * Sets up the mod at load time. It binds user settings from the main config and bought levels from
 * a separate progress file, then builds the More Pots and Silver Pots shop items and passes the
 * config to each feature's Bind. After that it attaches a LevelStat formatter to each shop item
 * and applies the Harmony patches. Other classes reach shared state through static fields such as
 * Log, MorePots.Shop and MorePots.MultiplierPerLevel.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace MorePots;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.rennetia.morepots";
    public const string Name = "MorePots";
    public const string Version = "0.38.0";

    /// <summary>
    /// Static so other classes can log through the plug-in; it is null until Load assigns it.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    public override void Load()
    {
        Log = base.Log;
        // Bought levels live in their own file so they are kept apart from user settings. The file
        // is written as soon as it is created.
        ConfigFile progress = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Guid + ".progress.cfg"), true);

        // "100,200,300,400,500" gives five levels. Level n costs the n-th price.
        var prices = Config.Bind("General", "Prices", "100,200,300,400,500",
            "Silver price of each More Pots level, comma separated. The count sets the max level.");
        MorePots.MultiplierPerLevel = Config.Bind("General", "MultiplierPerLevel", 2f,
            "Pot spawns are multiplied by this once per More Pots level owned.");
        // The price list is a lambda that reads prices.Value on every call, so a changed Prices
        // setting is parsed again without rebinding.
        MorePots.Shop = new CustomShopItem(
            100,
            "More Pots",
            progress.Bind("Progress", "PotsLevel", 0,
                "Levels of the More Pots shop upgrade bought. Managed by the mod."),
            () => CustomShopItem.ParsePrices(prices.Value),
            MorePots.Description,
            name => name == "ItemPot");

        ConfigEntry<int> silverPotsPrice = Config.Bind("General", "SilverPotsPrice", 50,
            "Silver price of the Silver Pots upgrade.");
        // The price list always holds exactly one entry, so Silver Pots has a single level, unlike
        // the five-entry default for More Pots.
        SilverPots.Shop = new CustomShopItem(
            101,
            "Silver Pots",
            progress.Bind("Progress", "SilverPotsLevel", 0,
                "1 when the Silver Pots shop upgrade is owned. Managed by the mod."),
            () => new int[] { silverPotsPrice.Value },
            SilverPots.Description,
            null);

        // These must run before the LevelStat lines below, which read the Shop items they set up.
        LinearKeys.Bind(Config);
        ToggleEverything.Bind(Config);
        TimeControl.Bind(Config, progress);
        ChestSkip.Bind(Config);
        PauseTimeButtons.Bind(Config);
        LevelupChoices.Bind(Config, progress);
        Performance.Bind(Config);
        SilverUpgrade.Bind(Config);
        AutoPots.Bind(Config, progress);
        FasterShrines.Bind(Config, progress);
        MenuUnlocks.Bind(Config);
        AutoShrineRewards.Bind(Config, progress);
        ManualFire.Bind(Config, progress);
        WeaponSwap.Bind(Config);
        AuraTint.Bind(Config);
        PassiveFx.Bind(Config);

        // With multiplier 2, level 3 shows "8x pots".
        MorePots.Shop.LevelStat = lv => $"{MathF.Pow(MorePots.MultiplierPerLevel.Value, lv):0.##}x pots";
        // Level 1 gives "+1 option" and level 3 gives "+3 options".
        LevelupChoices.Shop.LevelStat = lv => $"+{lv} option{(lv == 1 ? "" : "s")}";
        AutoPots.Shop.LevelStat = lv => $"range {AutoPots.RangeAt(lv):0.#}";
        // A fraction of zero or less shows "instant"; otherwise P0 formats 0.5 as "50% time".
        FasterShrines.Shop.LevelStat = lv => FasterShrines.TimeFraction(lv) <= 0
            ? "instant" : $"{FasterShrines.TimeFraction(lv):P0} time";
        TimeControl.SlowShop.LevelStat = lv => $"{MathF.Pow(TimeControl.SlowPerLevel.Value, lv):0.##}x slower";
        ManualFire.StaminaUp.LevelStat = lv => $"{ManualFire.MaxStaminaAt(lv):0.#} stamina";
        ManualFire.Efficiency.LevelStat = lv => $"{ManualFire.CostAt(lv):0.##}/weapon";
        // At level 2 with a BaseInterval of 1.5, this shows "3 per 1.5s".
        ManualFire.FireRate.LevelStat = lv => $"{1 + lv} per {ManualFire.BaseInterval.Value:0.##}s";
        ManualFire.Recharge.LevelStat = lv => $"{ManualFire.RegenAt(lv):0.##}/s";

        // Patching comes last so no patch can run before the config entries it reads are bound.
        new Harmony(Guid).PatchAll();
        // Reports the levels read from the progress file at startup; LinearKeys shows its per-key
        // chance only while it is enabled.
        Log.LogInfo($"{Name} {Version} loaded. More Pots level {MorePots.Shop.CurrentLevel}, Silver Pots {(SilverPots.Active ? "on" : "off")}, linear keys {(LinearKeys.Enabled.Value ? $"{LinearKeys.ChancePerKey.Value:P0}/key" : "off")}.");
    }
}
