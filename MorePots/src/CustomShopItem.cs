using System;
using System.Collections.Generic;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MorePots;

/// <summary>
/// An extra upgrade added to the shop. Its purchase level is kept in the
/// config and its prices, one per level, come from a callback.
/// </summary>
internal class CustomShopItem
{
    internal readonly EShopItem Id;
    internal readonly string Title;
    /// <summary>
    /// Set by Register; null until DataManager has loaded.
    /// </summary>
    internal ShopItemData Data;
    // `Level` drives CurrentLevel, which the shop patches read.
    internal readonly ConfigEntry<int> Level;
    internal readonly Func<int[]> Prices;
    internal readonly Func<string> Description;
    internal readonly Func<string, bool> IconMatch;
    // Per-level stat line, shown as "Lv1 <this>" after the description.
    internal Func<int, string> LevelStat;

    internal string FullDescription()
    {
        string desc = Description();
        // Single-level items show only the description.
        if (LevelStat == null || MaxLevel <= 1) return desc;
        var parts = new List<string>();
        int cur = CurrentLevel;
        for (int lv = 1; lv <= MaxLevel; lv++)
        {
            string stat = $"Lv{lv} {LevelStat(lv)}";
            // Current level is gold and bold, unreached levels grey, past levels plain.
            if (lv == cur) stat = "<color=#ffd84d><b>" + stat + "</b></color>";
            else if (lv > cur) stat = "<color=#8a8a8a>" + stat + "</color>";
            parts.Add(stat);
        }
        return desc + "\n" + string.Join(" · ", parts);
    }

    internal static readonly List<CustomShopItem> All = new();

    internal CustomShopItem(int id, string title, ConfigEntry<int> level,
        Func<int[]> prices, Func<string> description, Func<string, bool> iconMatch)
    {
        // The id is cast into the game's enum; it must not clash with a native EShopItem value or
        // with another custom item.
        Id = (EShopItem)id;
        Title = title;
        Level = level;
        Prices = prices;
        Description = description;
        IconMatch = iconMatch;
        All.Add(this);
    }

    /// <summary>
    /// The price array's length is the level cap, so changing the price list changes MaxLevel.
    /// </summary>
    internal int MaxLevel => Prices().Length;
    internal int CurrentLevel => Math.Clamp(Level.Value, 0, MaxLevel);
    /// <summary>
    /// Out-of-range levels clamp to the first or last price, so a query at MaxLevel returns the
    /// last price instead of throwing; an empty price list prices every level at 0.
    /// </summary>
    internal int LevelPrice(int level) { int[] p = Prices(); return p.Length == 0 ? 0 : p[Math.Clamp(level, 0, p.Length - 1)]; }

    /// <summary>
    /// Levels live in the config, which survives a Max Level change. A saved
    /// level above the new cap is refunded in silver and the level is lowered
    /// to the cap.
    /// </summary>
    internal static void RefundLevelsOverCap()
    {
        var save = SaveManager.Instance?.progression;
        if (save == null) return;
        foreach (var item in All)
        {
            int cur = item.Level.Value;
            int cap = item.MaxLevel;
            if (cur <= cap) continue;
            int refund = 0;
            // Refunds the prices of levels cap..cur-1. Example: prices 100,200,300 cut to one
            // level from level 3 refund 200+300 = 500.
            for (int lv = cap; lv < cur; lv++) refund += item.LevelPrice(lv);
            save.AddSilver(refund);
            item.Level.Value = cap;
            SaveManager.Instance.SaveProgression();
            Plugin.Log.LogInfo($"{item.Title}: max level is now {cap}; refunded {cur - cap} level(s) above it for {refund} silver.");
        }
    }
    /// <summary>
    /// Refund returns the price paid for the current level, one level at a time.
    /// </summary>
    internal int RefundAmount() => CurrentLevel <= 0 ? 0 : LevelPrice(CurrentLevel - 1);

    internal static CustomShopItem For(EShopItem id)
    { foreach (var i in All) if (i.Id == id) return i; return null; }

    internal static CustomShopItem For(ShopItemData data)
        => data == null ? null : For(data.eShopItem);

    /// <summary>
    /// A non-number entry makes int.Parse throw; blanks are skipped.
    /// </summary>
    internal static int[] ParsePrices(string csv) =>
        Array.ConvertAll(csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), int.Parse);

    /// <summary>
    /// Clone the Silver shop item template into a new purchasable upgrade.
    /// </summary>
    internal void Register(DataManager dm, ShopItemData template)
    {
        // DataManager.Load can run again; an id already present is not added twice.
        if (dm.shopItems.ContainsKey(Id)) return;

        var data = UnityEngine.Object.Instantiate(template);
        data.name = "ShopItem_" + Title.Replace(" ", "");
        data.eShopItem = Id;
        data.maxLevel = MaxLevel;          // matches the GetMaxLevel patch
        data.unlockRequirement = null;     // no achievement gate
        data.canRefund = true;
        // Each custom item sits one slot further after Silver in the order they were created.
        data.sortingOrder = template.sortingOrder + 1 + All.IndexOf(this); // after Silver, before the rest
        UnityEngine.Object.DontDestroyOnLoad(data); // runtime clone, not in an AssetBundle

        // The icon matcher is given each loaded texture's name.
        var icon = IconMatch == null ? null : FindTexture(IconMatch);
        if (icon != null) data.icon = icon;

        dm.shopItems[Id] = data;
        dm.unsortedShopItems.Add(data);
        Data = data;
        Plugin.Log.LogInfo($"Added '{Title}' shop item (max level {MaxLevel}, level {CurrentLevel}, icon {(icon != null ? icon.name : "from template")}).");
    }

    private static UnityEngine.Texture FindTexture(Func<string, bool> match)
    {
        foreach (var tex in Resources.FindObjectsOfTypeAll<Texture2D>())
            if (match(tex.name)) return tex;
        return null;
    }
}
