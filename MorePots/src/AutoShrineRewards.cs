/*
 * Automatically picks an offer in reward windows whose encounter type is listed in the config,
 * once the shop upgrade has a level above zero. The Open postfix records the window's type and
 * open time and sets Pending. With no delay it picks straight away inside Open; otherwise the
 * Update postfix calls TryPick each frame until the delay has passed. TryPick clears Pending
 * before choosing, so each window gets at most one attempt, and the OnClose postfix clears it so a
 * closed window is never picked later. Bind must run before anything else here, since Shop and the
 * config entries stay null until then.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.UI.InGame.Rewards;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Picks an offer in the reward windows named in the config, once the
/// Auto Shrine Rewards upgrade is owned. The encounter type is logged when a
/// window opens, so other window types can be added to the config by name.
/// </summary>
internal static class AutoShrineRewards
{
    internal enum PickMode { Best, Random }

    internal static CustomShopItem Shop;
    internal static ConfigEntry<PickMode> Mode;
    internal static ConfigEntry<string> Encounters;
    internal static ConfigEntry<float> Delay;

    internal static EEncounter OpenType;
    internal static float OpenedAt;
    internal static bool Pending;

    /// <summary>
    /// CurrentLevel is clamped to the number of prices, and there is one price, so this is true
    /// only at level 1.
    /// </summary>
    internal static bool Active => Shop.CurrentLevel > 0;

    internal static void Bind(ConfigFile config, ConfigFile progress)
    {
        Mode = config.Bind("AutoShrineRewards", "Mode", PickMode.Best,
            "Best: highest rarity offer. Random: any offer.");
        Encounters = config.Bind("AutoShrineRewards", "Encounters", "RandomStats",
            "Reward windows to auto-pick, comma separated (RandomStats = charge shrine). The log names each window type as it opens.");
        Delay = config.Bind("AutoShrineRewards", "DelaySeconds", 0f,
            "0 = pick instantly, before the window is ever drawn. Above 0: seconds the window stays open (so you can see the offers) before picking.");
        var price = config.Bind("AutoShrineRewards", "Price", 300, "Silver price of the Auto Shrine Rewards upgrade.");
        // The price array has one entry, so MaxLevel is 1. Description is passed as a method and
        // rebuilt on each call, so a change of Mode shows up in the shop text.
        Shop = new CustomShopItem(
            id: 106, title: "Auto Shrine Rewards",
            level: progress.Bind("Progress", "AutoShrineRewardsLevel", 0,
                "1 when the Auto Shrine Rewards shop upgrade is owned. Managed by the mod."),
            prices: () => new[] { price.Value },
            description: Description,
            iconMatch: null);
    }

    private static string Description() =>
        "Free. Charge shrine rewards are picked for you instantly (" +
        (Mode.Value == PickMode.Best ? "highest rarity" : "random") +
        "). Refund to turn it off.";

    internal static bool Handles(EEncounter type)
    {
        // Entries are trimmed and empty ones dropped, so " RandomStats, ,Foo" yields "RandomStats"
        // and "Foo". Each is compared to the enum name ignoring case, and an empty setting matches
        // nothing.
        foreach (var s in Encounters.Value.Split(
            new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.Equals(s, type.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // Rarity 0 ranks below every other rarity.
    private static int Rank(ERarity r) => r == ERarity.None ? -1 : (int)r;

    internal static void TryPick(EncounterUi ui)
    {
        // Unscaled time keeps a paused or slowed game from stretching the delay. With a delay of 2
        // and an open time of 10.0, a call at 11.5 returns and a call at 12.0 goes on.
        if (!Pending || Time.unscaledTime - OpenedAt < Delay.Value) return;
        // Cleared before any early return or throw, so a window with no usable offer is not
        // retried every frame.
        Pending = false;
        Il2CppReferenceArray<EncounterOffer> offers = ui.offers;
        if (offers == null || offers.Length == 0) return;

        var useful = new List<int>();
        string reason = null;
        for (int i = 0; i < offers.Length; i++)
        {
            var o = offers[i];
            // Only offers the game says can be accepted are candidates; the reason text is not
            // read.
            if (o != null && o.CanAccept(ref reason)) useful.Add(i);
        }
        if (useful.Count == 0)
        {
            Plugin.Log.LogInfo($"Auto Shrine Rewards: no acceptable offer in {OpenType}; leaving it to you.");
            return;
        }

        int pick;
        // The integer Range excludes its upper bound, so the index falls in 0 to Count-1.
        if (Mode.Value == PickMode.Random) pick = useful[UnityEngine.Random.Range(0, useful.Count)];
        else
        {
            // The strict comparison keeps the earliest offer among ties, and Rank puts None below
            // any rarity. With rarities None, 2, 2, the pick is index 1.
            pick = useful[0];
            foreach (int i in useful)
                if (Rank(offers[i].rarity) > Rank(offers[pick].rarity)) pick = i;
        }
        Plugin.Log.LogInfo(
            $"Auto Shrine Rewards: {OpenType} picked offer {pick + 1} of {offers.Length} " +
            $"({offers[pick].rarity}, {Mode.Value}): {offers[pick].GetEffectsDescription()}");
        ui.ChooseOffer(pick);
    }
}

[HarmonyLib.HarmonyPatch(typeof(EncounterUi), "Open")]
internal static class EncounterUi_Open
{
    private static void Postfix(EncounterUi __instance, EEncounter encounterType)
    {
        // The window type is logged whether or not it is handled, so its name can be copied into
        // the Encounters setting.
        bool owned = AutoShrineRewards.Active && AutoShrineRewards.Handles(encounterType);
        Plugin.Log.LogInfo($"Reward window opened: {encounterType}{(owned ? " (auto-pick)" : "")}");
        AutoShrineRewards.OpenType = encounterType;
        AutoShrineRewards.OpenedAt = Time.unscaledTime;
        // Each open overwrites the pending state left by any earlier window.
        AutoShrineRewards.Pending = owned;
        // A zero delay picks before the window is first drawn. If that throws, Pending is cleared
        // so Update does not retry.
        if (owned && AutoShrineRewards.Delay.Value <= 0f)
        {
            try { AutoShrineRewards.TryPick(__instance); }
            catch (Exception e)
            { AutoShrineRewards.Pending = false; Plugin.Log.LogError("Auto Shrine Rewards failed: " + e); }
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(EncounterUi), "Update")]
internal static class EncounterUi_Update
{
    private static void Postfix(EncounterUi __instance)
    {
        // Early exit keeps the per-frame cost low when nothing is waiting.
        if (!AutoShrineRewards.Pending) return;
        try { AutoShrineRewards.TryPick(__instance); }
        catch (Exception e)
        { AutoShrineRewards.Pending = false; Plugin.Log.LogError("Auto Shrine Rewards failed: " + e); }
    }
}

[HarmonyLib.HarmonyPatch(typeof(EncounterUi), "OnClose")]
internal static class EncounterUi_OnClose
{
    /// <summary>
    /// Closing the window before the delay ends cancels the pick.
    /// </summary>
    private static void Postfix() => AutoShrineRewards.Pending = false;
}
