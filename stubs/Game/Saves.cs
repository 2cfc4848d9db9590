// Stand-in for the game's classes, written for this project: the save files and SaveManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using Il2CppInterop.Runtime.InteropTypes;

namespace Assets.Scripts.Menu.Shop
{
    /// <summary>How many runs the player needs before the main menu offers each of its screens.</summary>
    public class MenuMeta
    {
        public int numRunsForShop = 1;
        public int numRunsForUnlocks = 2;
        public int numRunsForQuests = 3;
        public int numRunsForQuickQuests = 4;
        public int numRunsForLeaderboards = 6;
    }
}

namespace Assets.Scripts.Saves___Serialization.SaveFiles
{
    /// <summary>The player's progress: silver, bought shop levels, runs played, menu unlock gates.</summary>
    public class ProgressionSaveFile
    {
        public int silver;
        public Dictionary<EShopItem, int> shopItems = new();
        public int numRuns;
        public MenuMeta menuMeta = new();

        public static IntPtr NativeMethodInfoPtr_GetShopItemLevel_Public_Int32_EShopItem_0 = GameNativeMethods.For(typeof(ProgressionSaveFile), nameof(GetShopItemLevel));
        public static IntPtr NativeMethodInfoPtr_HasShopItem_Public_Boolean_EShopItem_0 = GameNativeMethods.For(typeof(ProgressionSaveFile), nameof(HasShopItem));
        public static IntPtr NativeMethodInfoPtr_PurchaseShopItem_Public_Boolean_ShopItemData_0 = GameNativeMethods.For(typeof(ProgressionSaveFile), nameof(PurchaseShopItem));
        public static IntPtr NativeMethodInfoPtr_RefundShopItem_Public_Boolean_ShopItemData_0 = GameNativeMethods.For(typeof(ProgressionSaveFile), nameof(RefundShopItem));

        public void AddSilver(int amount)
        {
            if (amount > 0) silver += amount;
        }

        public void RemoveSilver(int amount)
        {
            if (amount > 0) silver = Math.Max(0, silver - amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetShopItemLevel(EShopItem eShopItem)
        {
            if (shopItems.TryGetValue(eShopItem, out int level)) return level;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasShopItem(EShopItem eShopItem)
        {
            int level = GetShopItemLevel(eShopItem);
            return level > 0;
        }

        /// <summary>Buys the next level when the item is below its max level and the silver covers its price.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PurchaseShopItem(ShopItemData shopItemData)
        {
            if (shopItemData == null) return false;
            int level = GetShopItemLevel(shopItemData.eShopItem);
            if (level >= shopItemData.GetMaxLevel()) return false;
            int price = shopItemData.GetLevelPrice(level);
            if (silver < price) return false;
            RemoveSilver(price);
            shopItems[shopItemData.eShopItem] = level + 1;
            return true;
        }

        /// <summary>Gives back the price of the current level and lowers it by one, for a refundable item above level 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RefundShopItem(ShopItemData shopItemData)
        {
            if (shopItemData == null || !shopItemData.canRefund) return false;
            int level = GetShopItemLevel(shopItemData.eShopItem);
            if (level <= 0) return false;
            AddSilver(shopItemData.GetLevelPrice(level - 1));
            shopItems[shopItemData.eShopItem] = level - 1;
            return true;
        }
    }

    /// <summary>One section of the player's settings.</summary>
    public class CfSettings
    {
        public Dictionary<string, float> values = new();
    }

    /// <summary>The player's settings.</summary>
    public class ConfigSaveFile : Il2CppObjectBase
    {
        public CfSettings cfGameSettings = new();
        public CfSettings cfVideoSettings = new();
        public CfSettings cfAudioSettings = new();
        public CfSettings cfControlSettings = new();
        public CfSettings cfVisualsSettings = new();
        public CfSettings cfOtherSettings = new();
        public CfSettings otherSettings = new();
        public bool hasSelectedLanguage;
    }
}

/// <summary>Holds the save files and writes them as JSON under Application.persistentDataPath/Saves (when set).</summary>
public class SaveManager
{
    public static SaveManager Instance = new SaveManager();

    public ProgressionSaveFile progression = new();
    public ConfigSaveFile config = new();
    public int progressionSaves;

    public void SaveProgression()
    {
        progressionSaves++;
        var levels = new Dictionary<string, int>();
        foreach (var pair in progression.shopItems) levels[pair.Key.ToString()] = pair.Value;
        Write("progression.json", new Dictionary<string, object>
        {
            ["silver"] = progression.silver,
            ["numRuns"] = progression.numRuns,
            ["shopItems"] = levels,
        });
    }

    public void SaveConfig()
    {
        Write("config.json", new Dictionary<string, object>
        {
            ["cfGameSettings"] = config.cfGameSettings?.values,
            ["cfVideoSettings"] = config.cfVideoSettings?.values,
            ["cfAudioSettings"] = config.cfAudioSettings?.values,
            ["cfControlSettings"] = config.cfControlSettings?.values,
            ["cfVisualsSettings"] = config.cfVisualsSettings?.values,
            ["cfOtherSettings"] = config.cfOtherSettings?.values,
            ["otherSettings"] = config.otherSettings?.values,
            ["hasSelectedLanguage"] = config.hasSelectedLanguage,
        });
    }

    /// <summary>Starts over: a fresh progression and fresh settings, both saved.</summary>
    public void ResetAll()
    {
        progression = new ProgressionSaveFile();
        config = new ConfigSaveFile();
        SaveProgression();
        SaveConfig();
    }

    private static void Write(string file, object content)
    {
        string root = UnityEngine.Application.persistentDataPath;
        if (string.IsNullOrEmpty(root)) return;
        string dir = Path.Combine(root, "Saves");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file),
            JsonSerializer.Serialize(content, new JsonSerializerOptions { WriteIndented = true }));
    }
}
