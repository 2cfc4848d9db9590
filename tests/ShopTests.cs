/*
 * Tests for the plug-in's custom upgrades inside the game's shop. They cover how the custom items
 * are added when shop data loads, how the game's level and price queries read the custom levels
 * and price lists, buying and refunding through ShopWindow, the silver guard that corrects
 * balances, the footer text, the refund of levels above a lowered cap, and the retuned Silver
 * upgrade. WithPots sets More Pots' price list, level and silver for one step, then restores them
 * and destroys new objects, so tests don't leak state into each other.
 */
using System.Linq;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using Assets.Scripts.UI._Menus___UI.MainMenu.Shop;
using BepInEx.Configuration;
using MorePots;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>MorePots' own shop upgrades in the game's shop (issue 4).</summary>
public class ShopTests
{
    private static ProgressionSaveFile Save => SaveManager.Instance.progression;
    private static CustomShopItem Pots => MorePots.MorePots.Shop;
    // Bind returns the plug-in's own bound entry.
    private static ConfigEntry<string> PotPrices => MorePots.MorePots.MultiplierPerLevel.ConfigFile.Bind("General", "Prices", "", "");

    /// <summary>Runs a shop step with More Pots' level, prices and silver set, restoring them and removing new objects after.</summary>
    private static void WithPots(string prices, int level, int silver, System.Action step)
    {
        TestHost.Start();
        (string p, int l, int s) = (PotPrices.Value, Pots.Level.Value, Save.silver);
        // Snapshot of every loaded object, so the finally block can find what the step created.
        Object[] before = Resources.FindObjectsOfTypeAll<Object>();
        try
        {
            PotPrices.Value = prices;
            Pots.Level.Value = level;
            Save.silver = silver;
            step();
        }
        finally
        {
            (PotPrices.Value, Pots.Level.Value, Save.silver) = (p, l, s);
            // Destroys only non-component objects created during the step. Destroying a GameObject
            // also removes its components.
            foreach (Object o in Resources.FindObjectsOfTypeAll<Object>().Except(before))
                if (o is not Component) Object.DestroyImmediate(o);
        }
    }

    private static T Make<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// Builds a shop window whose current container holds the given item data, which is what Buy
    /// and Refund act on.
    /// </summary>
    private static ShopWindow Window(ShopItemData data)
    {
        var window = Make<ShopWindow>();
        window.currentContainer = Make<ShopContainer>();
        window.currentContainer.data = data;
        return window;
    }

    [Fact]
    public void DataLoadAddsTwelveSilverCopiesAfterSilverOnceAndNoneWithoutSilver()
    {
        TestHost.Start();
        DataManager dm = DataManager.Instance;
        ShopItemData silver = dm.GetShopItemData(EShopItem.Silver);
        // The twelve custom items in registration order, with ids 100 through 111.
        string[] titles = { "More Pots", "Silver Pots", "Slow Timer", "More Choices", "Auto Pots", "Faster Shrines",
            "Auto Shrine Rewards", "Auto Fire", "Stamina", "Efficiency", "Fire Rate", "Recharge" };
        Assert.Equal(titles, CustomShopItem.All.Select(i => i.Title));
        for (int i = 0; i < titles.Length; i++)
        {
            ShopItemData d = dm.shopItems[(EShopItem)(100 + i)];
            Assert.Same(CustomShopItem.All[i].Data, d);
            Assert.Contains(d, dm.unsortedShopItems);
            Assert.NotSame(silver, d);
            Assert.Equal(silver.description, d.description);
            Assert.Equal("ShopItem_" + titles[i].Replace(" ", ""), d.name);
            // The custom items sort right after Silver, in list order.
            Assert.Equal(silver.sortingOrder + 1 + i, d.sortingOrder);
            Assert.True(d.canRefund);
            Assert.Null(d.unlockRequirement);
            // More Pots and Auto Pots use the pot icon, Slow Timer uses the hourglass, and the
            // rest reuse Silver's icon.
            string icon = i is 0 or 4 ? "ItemPot" : i == 2 ? "ItemHourglass" : silver.icon.name;
            Assert.Equal(icon, d.icon.name);
        }

        // Loading again must neither add duplicates nor replace the registered data objects.
        int count = dm.unsortedShopItems.Count;
        dm.Load();
        Assert.Equal(count, dm.unsortedShopItems.Count);
        Assert.Same(CustomShopItem.All[0].Data, dm.shopItems[(EShopItem)100]);

        // WithPots for its removal of the objects the fresh data creates.
        WithPots(PotPrices.Value, Pots.Level.Value, Save.silver, () =>
        {
            // Leaving Silver out of a fresh load has to log a warning and skip every custom item,
            // without touching the existing DataManager's items.
            DataManager.LeaveOut.Add(EShopItem.Silver);
            try
            {
                var fresh = new DataManager();
                int mark = TestHost.LogMark();
                fresh.Load();
                Assert.Contains("[Warning: MorePots] Silver shop item not found; custom shop items not added.", TestHost.LogSince(mark));
                Assert.DoesNotContain(fresh.unsortedShopItems, d => (int)d.eShopItem >= 100);
                Assert.Same(CustomShopItem.All[0].Data, dm.shopItems[(EShopItem)100]);
            }
            finally { DataManager.LeaveOut.Remove(EShopItem.Silver); }
        });
    }

    [Fact]
    public void GameShopQueriesAnswerFromTheCustomLevelAndPrices()
    {
        // Three prices make the max level 3. At level 2 the price is index 2 (30), and a refund
        // returns index 1 (20), the price of the level given up.
        WithPots("10,20,30", 2, Save.silver, () =>
        {
            ShopItemData d = Pots.Data;
            Assert.Equal(2, d.GetLevel());
            Assert.Equal(2, Save.GetShopItemLevel(d.eShopItem));
            Assert.True(Save.HasShopItem(d.eShopItem));
            Assert.Equal(3, d.GetMaxLevel());
            Assert.False(d.IsMaxLevel());
            Assert.Equal(30, d.GetLevelPrice(2));
            Assert.Equal(30, d.GetPrice());
            Assert.Equal(20, d.GetRefundPrice());
            Pots.Level.Value = 3;
            Assert.True(d.IsMaxLevel());
            Pots.Level.Value = 0;
            Assert.False(Save.HasShopItem(d.eShopItem));
            Assert.Equal(0, d.GetRefundPrice());
        });
    }

    [Fact]
    public void BuyChargesTheLevelPriceAndSavesTheLevelUnlessTooPoorOrAtMax()
    {
        // At level 1 the buy costs prices[1] = 200, so 250 becomes 50 and the new level 2 is
        // written to the progress config file.
        WithPots("100,200", 1, 250, () =>
        {
            ShopWindow window = Window(Pots.Data);
            int mark = TestHost.LogMark();
            window.Buy();
            Assert.Equal((50, 2), (Save.silver, Pots.Level.Value));
            var reread = new ConfigFile(TestHost.ConfigFile("com.rennetia.morepots.progress.cfg"), false);
            Assert.Equal(2, reread.Bind("Progress", "PotsLevel", 0, "").Value);
            Assert.Contains("[Info   : MorePots] Bought More Pots level 2 for 200 silver.", TestHost.LogSince(mark));
            Assert.DoesNotContain(TestHost.LogSince(mark), l => l.StartsWith("[Warning"));

            // Level 2 is the max for two prices, so even with 1000 silver nothing changes.
            Save.silver = 1000;
            window.Buy();
            Assert.Equal((1000, 2), (Save.silver, Pots.Level.Value));
            Pots.Level.Value = 0;
            // Level 0 costs 100, and 99 silver is not enough, so nothing changes.
            Save.silver = 99;
            window.Buy();
            Assert.Equal((99, 0), (Save.silver, Pots.Level.Value));
        });
    }

    [Fact]
    public void RefundPaysTheGivenUpLevelsPriceDownToLevelZero()
    {
        // Level 2 refunds 200 (10 to 210), level 1 refunds 100 (210 to 310), and at level 0 a
        // refund does nothing.
        WithPots("100,200", 2, 10, () =>
        {
            ShopWindow window = Window(Pots.Data);
            int mark = TestHost.LogMark();
            window.Refund();
            Assert.Equal((210, 1), (Save.silver, Pots.Level.Value));
            window.Refund();
            Assert.Equal((310, 0), (Save.silver, Pots.Level.Value));
            Assert.DoesNotContain(TestHost.LogSince(mark), l => l.StartsWith("[Warning"));
            window.Refund();
            Assert.Equal((310, 0), (Save.silver, Pots.Level.Value));
        });
    }

    [Fact]
    public void SilverGuardLogsEachTransactionAndCorrectsSilverOffTheExpectedAmount()
    {
        // A negative price is never charged or paid by the purchase and refund, so silver ends
        // off the amount the shop showed and the guard corrects it both ways.
        WithPots("-50", 0, 500, () =>
        {
            ShopWindow window = Window(Pots.Data);
            int mark = TestHost.LogMark();
            window.Buy();
            // Expected silver after the buy is 500 - (-50) = 550. Silver was left at 500, so the
            // guard sets it to 550.
            Assert.Equal((550, 1), (Save.silver, Pots.Level.Value));
            window.Buy();
            // With one price, level 1 is the max. The buy is logged with no level change, and no
            // correction follows.
            Assert.Equal((550, 1), (Save.silver, Pots.Level.Value));
            window.Refund();
            // Expected silver after the refund is 550 + (-50) = 500, so the guard corrects 550
            // down to 500.
            Assert.Equal((500, 0), (Save.silver, Pots.Level.Value));
            Assert.Equal(new[]
            {
                "[Info   : MorePots] Buy 100: level 0 -> 1, silver 500 -> 500 (expected --50)",
                "[Warning: MorePots] Buy More Pots: corrected silver 500 -> 550.",
                "[Info   : MorePots] Buy 100: level 1 -> 1, silver 550 -> 550 (expected --50)",
                "[Info   : MorePots] Refund 100: level 1 -> 0, silver 550 -> 550 (expected +-50)",
                "[Warning: MorePots] Refund More Pots: corrected silver 550 -> 500.",
            }, TestHost.LogSince(mark).Where(l => l.Contains("silver") && !l.Contains("Bought") && !l.Contains("Refunded")));
        });
    }

    [Fact]
    public void FooterShowsCustomTitleAndLevelLinesAndKeepsTheGameText()
    {
        TestHost.Start();
        // Saves the multiplier outside WithPots, which doesn't restore it.
        float multiplier = MorePots.MorePots.MultiplierPerLevel.Value;
        WithPots("100,200,300", 2, Save.silver, () =>
        {
            try
            {
                // With multiplier 2, the levels read 2x, 4x and 8x. The current level 2 is
                // highlighted and level 3 is greyed.
                MorePots.MorePots.MultiplierPerLevel.Value = 2f;
                var footer = Make<ShopFooter>();
                footer.t_title = Make<TextMeshProUGUI>();
                footer.t_description = Make<TextMeshProUGUI>();
                var container = Make<ShopContainer>();
                container.data = Pots.Data;
                footer.Set(container);
                Assert.Equal("More Pots", footer.t_title.text);
                Assert.Equal(MorePots.MorePots.Description() + "\nLv1 2x pots · <color=#ffd84d><b>Lv2 4x pots</b></color> · "
                    + "<color=#8a8a8a>Lv3 8x pots</color>", footer.t_description.text);

                // For the game's own Silver item, the footer shows the game's title and
                // description unchanged.
                container.data = DataManager.Instance.GetShopItemData(EShopItem.Silver);
                footer.Set(container);
                Assert.Equal((container.data.title, container.data.description), (footer.t_title.text, footer.t_description.text));
            }
            finally { MorePots.MorePots.MultiplierPerLevel.Value = multiplier; }
        });
    }

    [Fact]
    public void MainMenuStartRefundsLevelsAboveALoweredCapAndSaves()
    {
        WithPots("100,200,300,400,500", 5, 1000, () =>
        {
            // Lowering the price list to three entries sets a cap of 3 while the saved level is
            // still 5.
            PotPrices.Value = "100,200,300";
            int saves = SaveManager.Instance.progressionSaves;
            TestHost.Menu.Start();
            // Menu start brings the level down to the cap, and silver goes from 1000 to 1600.
            Assert.Equal((1600, 3), (Save.silver, Pots.Level.Value));
            // The progression save counter must go up, so the refund is written to disk.
            Assert.True(SaveManager.Instance.progressionSaves > saves);
        });
    }

    [Fact]
    public void SilverUpgradeRetuneSetsBonusAndPricesOnlyWhenEnabled()
    {
        TestHost.Start();
        ShopItemData silver = DataManager.Instance.GetShopItemData(EShopItem.Silver);
        (bool on, float percent, int step, float value) = (SilverUpgrade.Enabled.Value, SilverUpgrade.PercentPerLevel.Value, SilverUpgrade.PriceStep.Value, silver.value);
        try
        {
            (SilverUpgrade.Enabled.Value, SilverUpgrade.PercentPerLevel.Value, SilverUpgrade.PriceStep.Value) = (true, 20f, 40);
            DataManager.Instance.Load();
            Assert.Equal(20f, silver.value);
            Assert.Equal((40, 120), (silver.GetLevelPrice(0), silver.GetLevelPrice(2)));

            (SilverUpgrade.Enabled.Value, SilverUpgrade.PercentPerLevel.Value) = (false, 30f);
            DataManager.Instance.Load();
            Assert.Equal(20f, silver.value);
            Assert.Equal(silver.prices[2], silver.GetLevelPrice(2));
        }
        finally
        {
            (SilverUpgrade.Enabled.Value, SilverUpgrade.PercentPerLevel.Value, SilverUpgrade.PriceStep.Value, silver.value) = (on, percent, step, value);
        }
    }
}
