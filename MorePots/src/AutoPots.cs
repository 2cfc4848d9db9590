using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Auto Pots, a CustomShopItem: each level multiplies the pot-breaking range (Level * base range).
/// Silver from auto-broken pots flies to the player, is added straight to the inventory, or drops
/// where the pot was, per the Silver setting.
/// </summary>
internal static class AutoPots
{
    internal static CustomShopItem Shop;

    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<float> RangeMultiplierPerLevel;
    internal static ConfigEntry<int> MaxPerCheck;
    internal static ConfigEntry<SilverMode> Silver;

    internal enum SilverMode { Fly, Instant, Drop }

    /// <summary>Silver coins auto-flown since the middleman patch loaded (this session).</summary>
    internal static int CoinsSent;

    /// <summary>Total silver gained this session, all sources.</summary>
    internal static int SilverCollected;

    private static int loggedSent = -1;
    private static float nextSummary;
    private static float nextCheck;
    private static readonly List<InteractablePot> pots = new();
    private static readonly List<(float, int)> inRange = new();

    /// <summary>Set when a new set of pots may have appeared; the next check rescans once.</summary>
    private static bool listDirty = true;

    /// <summary>True while we're breaking a pot automatically, so the silver middleman patches only
    /// redirect silver from Auto Pots, never from a player clicking their own pot.</summary>
    internal static bool Breaking;

    internal static void Bind(ConfigFile config, ConfigFile progress)
    {
        // The number of comma-separated entries sets the max level, so adding or removing an entry
        // changes how many levels can be bought.
        var prices = config.Bind("AutoPots", "Prices", "200,200,200,200,200,200",
            "Silver price of each Auto Pots level, comma separated. The count sets the max level.");
        Radius = config.Bind("AutoPots", "Radius", 4f,
            "Range at level 1, in world units.");
        RangeMultiplierPerLevel = config.Bind("AutoPots", "RangeMultiplierPerLevel", 2f,
            "Each level after the first multiplies the range by this.");
        Silver = config.Bind("AutoPots", "SilverFromAutoPots", SilverMode.Fly,
            "Fly: silver coins from auto-broken pots fly to you from wherever the pot was. " +
            "Instant: added straight to your silver, no coins. Drop: coins stay where the pot was " +
            "(the game's default; far ones are rarely collected).");
        MaxPerCheck = config.Bind("AutoPots", "MaxPotsPerCheck", 25,
            "Most pots broken per check (10 checks a second), closest first, " +
            "so a huge range can't freeze the game.");

        Shop = new CustomShopItem(
            104,
            "Auto Pots",
            progress.Bind("Progress", "AutoPotsLevel", 0, "Levels of the Auto Pots shop upgrade bought. Managed by the mod."),
            () => CustomShopItem.ParsePrices(prices.Value),
            Description,
            name => name == "ItemPot");
    }

    /// <summary>Level 1's base range times the per-level multiplier for each level after the first.</summary>
    internal static float RangeAt(int level)
    {
        // Level 0 or below means not bought, so the range is 0. With the defaults, level 3 gives 4
        // * 2^2 = 16 world units; growth is exponential, so MaxPerCheck keeps large ranges
        // bounded.
        return level <= 0 ? 0f : Radius.Value * MathF.Pow(RangeMultiplierPerLevel.Value, level - 1);
    }

    internal static float CurrentRange => RangeAt(Shop.CurrentLevel);

    internal static bool Active => Shop.CurrentLevel > 0;

    private static string Description()
    {
        return $"Pots within range break automatically, no button needed, and their silver flies to you. Each level after the first multiplies the range by {RangeMultiplierPerLevel.Value:0.#}.";
    }

    internal static void MarkDirty() { listDirty = true; }

    private static void LogSummary()
    {
        float now = Time.unscaledTime;
        // Logs at most every 10 seconds, and only when the coin count changed since the last
        // summary, so an idle session stays quiet.
        if (now < nextSummary || CoinsSent == loggedSent)
            return;
        nextSummary = now + 10f;
        loggedSent = CoinsSent;

        string bonus = MyPlayer.Instance?.inventory?.playerStats is PlayerStatsNew stats
            ? stats.GetStat(EStat.SILVER_GAIN).ToString("0.##")
            : "?";
        Plugin.Log.LogInfo($"Auto Pots: {CoinsSent} silver coins sent flying to you; {SilverCollected} silver collected this session (all sources); silver bonus x{bonus}.");
    }

    internal static void Tick()
    {
        // Nothing runs until a level is bought or while the game is paused.
        if (!Active || MyTime.paused)
            return;
        LogSummary();
        float now = Time.unscaledTime;
        if (now < nextCheck)
            return;
        // Checks run at most ten times a second on unscaled time, so slow-motion or time scaling
        // does not change the check rate.
        nextCheck = now + 0.1f;

        var player = MyPlayer.Instance;
        if (player == null)
            return;

        // Rescan on the first check after pots spawn; the list otherwise maintains itself below.
        if (listDirty)
        {
            listDirty = false;
            pots.Clear();
            // FindObjectsOfType is costly, so it runs only when a spawn or stage start has marked
            // the list dirty.
            foreach (InteractablePot p in UnityEngine.Object.FindObjectsOfType<InteractablePot>())
                if (!p.broken) pots.Add(p);
            Plugin.Log.LogInfo($"Auto Pots: tracking {pots.Count} pots.");
        }

        Vector3 center = player.transform.position;
        float range = CurrentRange;
        // Squared distances avoid a square root per pot and compare the same way as true
        // distances.
        float rangeSqr = range * range;

        // Drop destroyed and broken pots in O(n), then break in-range ones closest first.
        pots.RemoveAll(pot => pot == null || pot.broken);
        inRange.Clear();
        for (int i = 0; i < pots.Count; i++)
        {
            float d = (pots[i].transform.position - center).sqrMagnitude;
            if (d > rangeSqr) continue;
            // Indices are stored rather than pots so the same entries can be removed afterwards
            // without a second search.
            inRange.Add((d, i));
        }
        if (inRange.Count == 0)
            return;

        inRange.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        // At least one pot is always broken per check, even if MaxPerCheck is set to zero or
        // negative.
        int count = Math.Min(inRange.Count, Math.Max(1, MaxPerCheck.Value));
        var done = new List<int>(count);
        for (int k = 0; k < count; k++)
        {
            int i = inRange[k].Item2;
            // Breaking stays true only for the duration of Interact, so the silver patches act on
            // coins from this break alone. finally clears it even if Interact throws, so later
            // player clicks are never redirected.
            Breaking = true;
            try { pots[i].Interact(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Auto Pots: breaking a pot failed: " + ex.Message); }
            finally { Breaking = false; }
            // Failed pots are still removed from tracking, so one pot that keeps throwing is not
            // retried every check.
            done.Add(i);
        }
        // Remove the broken ones from the highest index down so the lower indices stay valid.
        done.Sort();
        for (int i = done.Count - 1; i >= 0; i--)
            pots.RemoveAt(done[i]);
    }
}

[HarmonyPatch(typeof(RandomObjectPlacer), "RandomObjectSpawner")]
internal static class RandomObjectPlacer_RandomObjectSpawner_AutoPots
{
    private static void Postfix()
    {
        // New pots may have been placed, so the next check rescans.
        AutoPots.MarkDirty();
    }
}

// Also rescan once a new stage is up.
[HarmonyPatch(typeof(MyTime), "OnNewStageStarted")]
internal static class MyTime_OnNewStageStarted_AutoPots
{
    private static void Postfix()
    {
        AutoPots.MarkDirty();
    }
}

[HarmonyPatch(typeof(MyTime), "Update")]
internal static class MyTime_Update_AutoPots
{
    private static void Postfix()
    {
        // MyTime.Update is the per-frame hook; Tick limits its own work.
        AutoPots.Tick();
    }
}

/// <summary>With Instant, silver an auto-break would spawn is added straight to the inventory instead.</summary>
[HarmonyPatch(typeof(MoneyUtility), "SpawnSilverNoTimerImpact")]
internal static class MoneyUtility_SpawnSilverNoTimerImpact_AutoPots
{
    private static bool Prefix(int amount)
    {
        // Returning true lets the game spawn coins as usual; only auto-breaks in Instant mode are
        // diverted.
        if (!AutoPots.Breaking || AutoPots.Silver.Value != AutoPots.SilverMode.Instant)
            return true;
        var inv = MyPlayer.Instance?.inventory;
        // Without an inventory the coins spawn normally, so the silver is not lost.
        if (inv == null)
            return true;
        inv.AddSilver(amount);
        // Returning false skips the original, so the silver is not given twice.
        return false;
    }
}

/// <summary>Flies the spawned coin to the player.</summary>
[HarmonyPatch(typeof(SilverFlying), "Set")]
internal static class SilverFlying_Set_AutoPots
{
    private static void Postfix(SilverFlying __instance)
    {
        if (!AutoPots.Breaking || AutoPots.Silver.Value != AutoPots.SilverMode.Fly)
            return;
        var player = MyPlayer.Instance;
        if (player == null)
            return;
        // Retargeting happens after Set so it overrides whatever target Set assigned.
        __instance.target = player.transform;
        AutoPots.CoinsSent++;
    }
}

[HarmonyPatch(typeof(PlayerInventory), "AddSilver")]
internal static class PlayerInventory_AddSilver_AutoPots
{
    private static void Postfix(int amount)
    {
        // Counts every AddSilver call, including Instant-mode silver from Auto Pots.
        AutoPots.SilverCollected += amount;
    }
}
