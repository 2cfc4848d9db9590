using System;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using BepInEx.Configuration;
using HarmonyLib;

namespace MorePots;

/// <summary>The More Pots shop upgrade.</summary>
internal static class MorePots
{
    internal static CustomShopItem Shop;
    internal static ConfigEntry<float> MultiplierPerLevel;
    /// <summary>
    /// With multiplier 2 and level 3 this gives 8. Level 0 always gives 1.
    /// </summary>
    internal static float SpawnMultiplier => MathF.Pow(MultiplierPerLevel.Value, Shop.CurrentLevel);

    /// <summary>
    /// The text is built on each call, so it follows config changes.
    /// </summary>
    internal static string Description() => $"Spawns more pots on every map. Each level multiplies the number of pots by {MultiplierPerLevel.Value:0.#}.";
}

/// <summary>Every pot on the map becomes a silver pot once the upgrade is owned.</summary>
internal static class SilverPots
{
    internal static CustomShopItem Shop;

    /// <summary>
    /// Any level above 0 turns it on. Refunding back to 0 turns it off.
    /// </summary>
    internal static bool Active => Shop.CurrentLevel > 0;

    internal static string Description() => "Free. Every pot on the map spawns as a silver pot. Refund to turn it off.";
}
