/*
 * Tests the MoreSlots plug-in through the game's own data loading, shop purchases and inventory
 * slot checks. Each test writes the four tome and weapon config entries (extra levels and price
 * per level), then reloads the data so the patched shop items pick up the new values. Run swaps in
 * a fresh progression save and player and returns the pair it replaced, and Restore puts that pair
 * back and saves it. Every test puts back its config and save in finally, so no test leaks state
 * into the next. Reload removes the Harmony patches and loads the plug-in again, so patch setup
 * can rerun against a different native pointer.
 */
using System;
using System.Linq;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using Assets.Scripts.UI._Menus___UI.MainMenu.Shop;
using BepInEx.Configuration;
using MoreSlots;
using UnityEngine;
using Xunit;

namespace Tests;

public class MoreSlotsTests
{
    /// <summary>
    /// A new array is built on every access, but its entries are shared static objects, so writes
    /// through it persist; the order Tomes Extra, Tomes Price, Weapons Extra, Weapons Price is the
    /// order Set and the saved arrays rely on.
    /// </summary>
    private static ConfigEntry<int>[] Entries => new[] { SlotShop.Tomes.Extra, SlotShop.Tomes.Price, SlotShop.Weapons.Extra, SlotShop.Weapons.Price };

    private static ShopItemData Data(EShopItem item) => DataManager.Instance.GetShopItemData(item);

    /// <summary>Sets Tomes ExtraSlots, PricePerSlot, Weapons ExtraSlots, PricePerSlot, then loads the data.</summary>
    private static void Set(params int[] values)
    {
        // Only as many entries as values given are written; the rest keep their current values.
        // Load runs after all writes so each cap is raised from the final settings.
        for (int i = 0; i < values.Length; i++) Entries[i].Value = values[i];
        DataManager.Instance.Load();
    }

    /// <summary>A fresh save with these levels and a player holding four tomes; returns what it replaced.</summary>
    private static (ProgressionSaveFile, MyPlayer) Run(int tomes, int weapons, int silver = 0)
    {
        // Captured before anything is overwritten, so Restore can put back exactly what the test
        // replaced.
        var old = (SaveManager.Instance.progression, MyPlayer.Instance);
        SaveManager.Instance.progression = new ProgressionSaveFile { silver = silver };
        SaveManager.Instance.progression.shopItems[EShopItem.Tomes] = tomes;
        SaveManager.Instance.progression.shopItems[EShopItem.ShopWeaponSlots] = weapons;
        MyPlayer.Instance = new GameObject("Player").AddComponent<MyPlayer>();
        for (int i = 0; i < 4; i++) MyPlayer.Instance.inventory.tomes.Add(new TomeData());
        (InventoryUtility.maxTomeSlots, InventoryUtility.maxWeaponSlots) = (4, 4);
        return old;
    }

    private static void Restore((ProgressionSaveFile, MyPlayer) old)
    {
        (SaveManager.Instance.progression, MyPlayer.Instance) = old;
        // This saves the restored progression, not the throwaway one the test used.
        SaveManager.Instance.SaveProgression();
    }

    [Fact]
    public void DataLoadRaisesEachCapOnceFromItsOwnSettingsAndSkipsAMissingItem()
    {
        TestHost.Start();
        int[] saved = Entries.Select(e => e.Value).ToArray();
        try
        {
            Set(4, 135, 2, 125);
            // Set has already loaded once, so this second Load checks the raise is not stacked:
            // tomes stay 4 + 4 = 8 and weapons 4 + 2 = 6, where stacking would give 12 and 8.
            DataManager.Instance.Load();
            Assert.Equal((8, 6), (Data(EShopItem.Tomes).maxLevel, Data(EShopItem.ShopWeaponSlots).maxLevel));

            // With Tomes missing from the data, the plug-in must warn and still patch weapons,
            // giving 4 + 3 = 7.
            DataManager.LeaveOut.Add(EShopItem.Tomes);
            int mark = TestHost.LogMark();
            Set(4, 135, 3, 125);
            Assert.Contains("[Warning: MoreSlots] Tomes shop item not found; not patched.", TestHost.LogSince(mark));
            Assert.Equal(7, Data(EShopItem.ShopWeaponSlots).maxLevel);
        }
        finally
        {
            // Tomes goes back into the data before the final reload, so that reload finds it
            // again.
            DataManager.LeaveOut.Remove(EShopItem.Tomes);
            Set(saved);
        }
    }

    [Fact]
    public void ShopSellsTheExtraLevelsAtTheFlatPriceUpToTheRaisedCap()
    {
        TestHost.Start();
        int[] saved = Entries.Select(e => e.Value).ToArray();
        var old = Run(3, 0, 5000);
        try
        {
            Set(4, 90, 4, 125);
            ShopItemData tomes = Data(EShopItem.Tomes);
            var shop = new GameObject("Shop").AddComponent<ShopWindow>();
            shop.currentContainer = shop.gameObject.AddComponent<ShopContainer>();
            shop.currentContainer.data = tomes;
            Assert.Equal(8, tomes.GetMaxLevel());
            // The save starts at level 3, so five buys reach 8. The level-4 buy is inside the
            // original range and costs 800 at the game's own price; levels 5 to 8 are extra and
            // cost the flat 90 each, which leaves 5000 - 800 - 360.
            for (int level = 4; level <= 8; level++)
            {
                shop.Buy();
                Assert.Equal(level, SaveManager.Instance.progression.shopItems[EShopItem.Tomes]);
                Assert.Equal(level == 8, tomes.IsMaxLevel());
            }
            Assert.Equal(5000 - 800 - 4 * 90, SaveManager.Instance.progression.silver);
            // A further buy at the raised cap must leave the level at 8.
            shop.Buy();
            Assert.Equal(8, SaveManager.Instance.progression.shopItems[EShopItem.Tomes]);

            // Health is not patched, so it keeps the game's cap of 5 and its price of 250 at level
            // 4.
            ShopItemData health = Data(EShopItem.Health);
            Assert.Equal((5, 250), (health.GetMaxLevel(), health.GetLevelPrice(4)));
        }
        finally
        {
            Restore(old);
            Set(saved);
        }
    }

    [Fact]
    public void BoughtSlotsCountOnlyInsideTheGamesSlotChecks()
    {
        TestHost.Start();
        var old = Run(6, 7);
        try
        {
            // Called directly, the tome cap still reads the base 4. Inside the available-slot
            // check the bought level 6 counts, so four held tomes leave 6 - 4 = 2 free and tomes
            // can still be unlocked.
            Assert.Equal(4, InventoryUtility.GetNumMaxTomeSlots());
            Assert.Equal(2, InventoryUtility.GetNumAvailableTomeSlots());
            Assert.True(InventoryUtility.CanUnlockTomes());

            var hud = new GameObject("Hud").AddComponent<InventoryHud>();
            hud.Refresh();
            Assert.Equal((7, 7, 2, 7), (hud.maxTomeSlots, hud.maxWeaponSlots, hud.availableTomeSlots, hud.availableWeaponSlots));
            var panel = new GameObject("Panel").AddComponent<UpgradeInventoryUI>();
            panel.Refresh();
            Assert.Equal((7, 2), (panel.maxWeaponSlots, panel.availableTomeSlots));

            // With no player the unlock check throws, yet the direct cap call still returns 4.
            MyPlayer.Instance = null;
            Assert.Throws<NullReferenceException>(() => InventoryUtility.CanUnlockTomes());
            Assert.Equal(4, InventoryUtility.GetNumMaxTomeSlots());
        }
        finally
        {
            Restore(old);
        }
    }

    /// <summary>Takes MoreSlots' patches off, points the weapon cap's native field, and loads the plug-in and data again.</summary>
    private static void Reload(nint weaponsField)
    {
        // Each raised cap goes back to its original max first, so the reload raises it from the
        // base rather than on top of the earlier raise.
        foreach (SlotShop slot in new[] { SlotShop.Tomes, SlotShop.Weapons })
            if (slot.Ready) Data(slot.Item).maxLevel = slot.OrigMax;
        new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // The weapon cap's native pointer is swapped before the plug-in loads, so patch setup sees
        // whichever function the test chose.
        InventoryUtility.NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0 = weaponsField;
        new Plugin().Load();
        DataManager.Instance.Load();
    }

    [Fact]
    public void OnePostfixCoversBothCapsWhenTheyShareOneNativeFunction()
    {
        TestHost.Start();
        nint weapons = InventoryUtility.NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0;
        var old = Run(6, 5);
        try
        {
            int mark = TestHost.LogMark();
            // Pointing the weapon cap at the tome function makes both caps share one native
            // function. The plug-in must log this and still apply both raises: 6 - 4 = 2 tome
            // slots free and 5 weapon slots free with none held, while the direct weapon cap reads
            // 4.
            Reload(InventoryUtility.NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0);
            Assert.Contains(TestHost.LogSince(mark), l => l.Contains("(tome and weapon caps share one native function)"));
            Assert.Equal((2, 5, 4), (InventoryUtility.GetNumAvailableTomeSlots(),
                InventoryUtility.GetNumAvailableWeaponSlots(), InventoryUtility.GetNumMaxWeaponSlots()));
        }
        finally
        {
            // Reloading with the saved pointer reinstalls the normal patches before the save is
            // put back.
            Reload(weapons);
            Restore(old);
        }
    }
}
