// Stand-in for the game's classes, written for this project: its data (shop items, weapons, tomes, items) and DataManager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Game.Combat.ConstantAttacks;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using UnityEngine;

namespace Assets.Scripts._Data.ShopItems
{
    /// <summary>The game's own shop items; the game's values stay below 100 (mods add their own above).</summary>
    public enum EShopItem
    {
        Silver = 1,
        Tomes = 2,
        ShopWeaponSlots = 3,
        Health = 4,
        Rerolls = 5,
    }
}

namespace Assets.Scripts.Saves___Serialization.Progression.Achievements
{
    /// <summary>An achievement that can gate a shop item.</summary>
    public class MyAchievement : ScriptableObject { }
}

namespace Assets.Scripts.Saves___Serialization.Progression
{
    /// <summary>What the progression unlocks (weapons, tomes, items); also what a level-up can offer.</summary>
    public class UnlockableData : ScriptableObject
    {
        public bool canAlwaysToggle;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    public class TomeData : Saves___Serialization.Progression.UnlockableData { }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Items
{
    public class ItemData : Saves___Serialization.Progression.UnlockableData { }
}

/// <summary>One upgrade of the silver shop. Its level lives in the save (progression.shopItems).</summary>
public class ShopItemData : ScriptableObject
{
    public EShopItem eShopItem;
    public string title;
    public string description;
    public Texture icon;
    public int maxLevel;
    /// <summary>Price of each level: prices[0] buys level 1.</summary>
    public int[] prices;
    /// <summary>What one level gives (for Silver: percent more silver).</summary>
    public float value;
    public int sortingOrder;
    public bool canRefund;
    public MyAchievement unlockRequirement;

    public static IntPtr NativeMethodInfoPtr_GetLevel_Public_Int32_0 = GameNativeMethods.For(typeof(ShopItemData), nameof(GetLevel));
    public static IntPtr NativeMethodInfoPtr_GetMaxLevel_Public_Int32_0 = GameNativeMethods.For(typeof(ShopItemData), nameof(GetMaxLevel));
    public static IntPtr NativeMethodInfoPtr_IsMaxLevel_Public_Boolean_0 = GameNativeMethods.For(typeof(ShopItemData), nameof(IsMaxLevel));
    public static IntPtr NativeMethodInfoPtr_GetLevelPrice_Public_Int32_Int32_0 = GameNativeMethods.For(typeof(ShopItemData), nameof(GetLevelPrice));
    public static IntPtr NativeMethodInfoPtr_GetRefundPrice_Public_Int32_0 = GameNativeMethods.For(typeof(ShopItemData), nameof(GetRefundPrice));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel()
    {
        ProgressionSaveFile progression = SaveManager.Instance?.progression;
        if (progression == null) return 0;
        return progression.GetShopItemLevel(eShopItem);
    }

    /// <summary>The game sells only the levels it has a price for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMaxLevel()
    {
        int max = maxLevel;
        if (prices != null && prices.Length < max) max = prices.Length;
        return Math.Max(0, max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsMaxLevel()
    {
        int level = GetLevel();
        return level >= GetMaxLevel();
    }

    /// <summary>Price of buying the level after <paramref name="level"/>; past the price list, the last price.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevelPrice(int level)
    {
        if (prices == null || prices.Length == 0) return 0;
        int index = level < 0 ? 0 : level >= prices.Length ? prices.Length - 1 : level;
        return prices[index];
    }

    /// <summary>The next level's price.</summary>
    public int GetPrice() => GetLevelPrice(GetLevel());

    /// <summary>What refunding the current level gives back: the price it was bought for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRefundPrice()
    {
        int level = GetLevel();
        if (level <= 0) return 0;
        return GetLevelPrice(level - 1);
    }
}

/// <summary>Holds the game's data. Load fills it once; later loads keep the same objects.</summary>
public class DataManager
{
    public static DataManager Instance = new DataManager();

    /// <summary>Stand-in only: game shop items left out of the data by every Load while listed here.</summary>
    public static readonly HashSet<EShopItem> LeaveOut = new();

    public Dictionary<EShopItem, ShopItemData> shopItems = new();
    public List<ShopItemData> unsortedShopItems = new();
    public List<WeaponData> unsortedWeapons = new();
    public List<TomeData> unsortedTomes = new();
    public List<ItemData> unsortedItems = new();
    /// <summary>The textures the data loaded (as assets).</summary>
    public List<Texture2D> textures = new();
    public int loadCount;

    private readonly List<ShopItemData> gameShopItems = new();

    public static IntPtr NativeMethodInfoPtr_Load_Public_Void_0 = GameNativeMethods.For(typeof(DataManager), nameof(Load));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (gameShopItems.Count == 0) CreateData();
        foreach (ShopItemData data in gameShopItems)
        {
            if (LeaveOut.Contains(data.eShopItem))
            {
                shopItems.Remove(data.eShopItem);
                unsortedShopItems.Remove(data);
            }
            else if (!shopItems.ContainsKey(data.eShopItem))
            {
                shopItems[data.eShopItem] = data;
                unsortedShopItems.Add(data);
            }
        }
        loadCount++;
    }

    public ShopItemData GetShopItemData(EShopItem eShopItem) =>
        shopItems.TryGetValue(eShopItem, out ShopItemData data) ? data : null;

    private void CreateData()
    {
        MakeTexture("ItemPot");
        MakeTexture("ItemHourglass");
        MakeTexture("T_Xp");

        var firstRun = new MyAchievement { name = "A_FirstRun" };
        gameShopItems.Add(Shop(EShopItem.Silver, "Silver", "Earn more silver from every source.", 5,
            new[] { 75, 150, 300, 600, 1200 }, 2.5f, 10, false, MakeTexture("ShopSilver"), firstRun));
        gameShopItems.Add(Shop(EShopItem.Tomes, "Tomes", "One more tome slot per level.", 4,
            new[] { 100, 200, 400, 800 }, 1f, 100, true, MakeTexture("ShopTomes"), null));
        gameShopItems.Add(Shop(EShopItem.ShopWeaponSlots, "Weapons", "One more weapon slot per level.", 4,
            new[] { 150, 300, 600, 1000 }, 1f, 110, true, MakeTexture("ShopWeapons"), null));
        gameShopItems.Add(Shop(EShopItem.Health, "Health", "More max health per level.", 5,
            new[] { 50, 100, 150, 200, 250 }, 10f, 120, true, MakeTexture("ShopHealth"), null));

        unsortedWeapons.Add(Weapon(EWeapon.Sword, 10f, 1f, Attack("SwordAttack", false)));
        unsortedWeapons.Add(Weapon(EWeapon.Bow, 8f, 0.8f, Attack("BowAttack", false)));
        unsortedWeapons.Add(Weapon(EWeapon.Aura, 2f, 0.5f, Attack("AuraAttack", true)));
        unsortedWeapons.Add(Weapon(EWeapon.Aegis, 5f, 2f, Attack("AegisAttack", true)));
        unsortedWeapons.Add(Weapon(EWeapon.Chunkers, 12f, 1.5f, Attack("ChunkersAttack", false)));

        unsortedTomes.Add(new TomeData { name = "TomeDamage" });
        unsortedTomes.Add(new TomeData { name = "TomeCooldown" });
        unsortedItems.Add(new ItemData { name = "Key" });
        unsortedItems.Add(new ItemData { name = "Magnet" });
        unsortedItems.Add(new ItemData { name = "Clover" });
    }

    private Texture2D MakeTexture(string name)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        textures.Add(texture);
        return texture;
    }

    private static ShopItemData Shop(EShopItem item, string title, string description, int maxLevel, int[] prices,
        float value, int sortingOrder, bool canRefund, Texture icon, MyAchievement unlock) => new()
    {
        name = "ShopItem_" + title,
        eShopItem = item,
        title = title,
        description = description,
        maxLevel = maxLevel,
        prices = prices,
        value = value,
        sortingOrder = sortingOrder,
        canRefund = canRefund,
        icon = icon,
        unlockRequirement = unlock,
    };

    private WeaponData Weapon(EWeapon id, float damage, float cooldown, GameObject attack) => new()
    {
        name = "Weapon_" + id,
        eWeapon = id,
        damage = damage,
        cooldown = cooldown,
        attack = attack,
        icon = MakeTexture("Icon" + id),
    };

    /// <summary>An attack prefab (an asset). A constant attack is an aura around the player: its renderer,
    /// particles and the aura's own colours.</summary>
    private static GameObject Attack(string name, bool constant)
    {
        var root = new GameObject(name);
        if (constant)
        {
            root.AddComponent<ConstantAttack>();
            root.AddComponent<CombatAura>().defaultColors = new[] { new Color(1f, 0.5f, 0.1f, 0.8f), new Color(1f, 0.9f, 0.2f, 0.5f) };
            var shader = new Shader { name = "Aura" };
            shader.colorProperties.Add("_Color");
            shader.colorProperties.Add("_TintColor");
            root.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = name + "_Mat" };
            var particles = new GameObject(name + "_Particles");
            particles.transform.SetParent(root.transform, false);
            ParticleSystem.MainModule main = particles.AddComponent<ParticleSystem>().main;
            main.startColor = new Color(1f, 0.6f, 0.1f, 1f);
        }
        return root.MakeAsset();
    }
}
