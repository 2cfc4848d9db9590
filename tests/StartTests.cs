/*
 * Checks that starting the host writes each plugin's config file with its default values and logs
 * a load line per plugin, and that the fold check warns when two patched methods resolve to one
 * native function. The second test swaps a static native pointer and restores it in finally, so
 * later tests see the original address.
 */
using System.IO;
using System.Runtime.InteropServices;
using Assets.Scripts.Inventory__Items__Pickups;
using MorePots;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void StartWritesEachConfigWithItsDefaultsAndLogsEachLoadedLine()
    {
        TestHost.Start();
        string slots = File.ReadAllText(TestHost.ConfigFile("com.rennetia.moreslots.cfg"));
        Assert.Contains("[Tomes]", slots);
        Assert.Contains("ExtraSlots = 4", slots);
        Assert.Contains("PricePerSlot = 125", slots);
        string pots = File.ReadAllText(TestHost.ConfigFile("com.rennetia.morepots.cfg"));
        Assert.Contains("Prices = 100,200,300,400,500", pots);
        Assert.Contains("UseGamepadLayout = true", pots);
        Assert.True(File.Exists(TestHost.ConfigFile("com.rennetia.morepots.progress.cfg")));

        var log = TestHost.Log();
        Assert.Contains(log, l => l.StartsWith("[Info   : MoreSlots] MoreSlots 0.3.0 loaded."));
        Assert.Contains(log, l => l.StartsWith("[Info   : MorePots] MorePots 0.38.0 loaded."));
        Assert.Contains(log, l => l.Contains("Fold check: ") && l.Contains("patched methods checked"));
        // Checks the on-disk log file as well as the captured lines.
        Assert.Contains("MorePots 0.38.0 loaded.", File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log")));
    }

    [Fact]
    public void FoldCheckNamesPatchedMethodsThatShareOneNativeFunction()
    {
        TestHost.Start();
        // Saves the weapon getter's pointer so the finally block can put it back.
        nint weapons = InventoryUtility.NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0;
        try
        {
            // Both cap getters are patched (they were apart at load); point them at one function.
            InventoryUtility.NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0 =
                InventoryUtility.NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0;
            // Records the log position so only lines written by this check run are examined.
            int mark = TestHost.LogMark();
            FoldCheck.Run();
            var lines = TestHost.LogSince(mark);
            // Assert.Single fails if the warning appears zero times or more than once.
            string warning = Assert.Single(lines, l => l.StartsWith("[Warning: MorePots] Fold check:"));
            Assert.Contains("InventoryUtility.GetNumMaxTomeSlots", warning);
            Assert.Contains("InventoryUtility.GetNumMaxWeaponSlots", warning);
            Assert.Contains(lines, l => l.Contains("with a native address, 1 shared group(s)."));
        }
        finally
        {
            // The pointer is static state shared with other tests, so it is restored even when an
            // assertion fails.
            InventoryUtility.NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0 = weapons;
        }
    }
}
