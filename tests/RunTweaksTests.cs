/*
 * Tests MorePots' run tweaks by calling the game's own methods: pot spawning through
 * RandomObjectPlacer, auto-breaking nearby pots on frame updates, the stage timer and its hotkeys,
 * chest skipping, key chance, data-load toggles, menu counters, shrine charge times, shrine reward
 * picks and the performance options. Every config write, created object and captured piece of
 * static state adds an action to the undo list. Restore runs those actions last to first in
 * finally, so the host ends each test as it began. Frame advances the test clock and then runs
 * MyTime.Update, the per-frame step the time-based tweaks act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Saves___Serialization.Progression;
using Assets.Scripts.UI.InGame.Rewards;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using MorePots;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;
using Pots = MorePots.MorePots;

namespace Tests;

/// <summary>Issue 5: the map and run tweaks of MorePots, driven through the game's own methods.</summary>
public class RunTweaksTests
{
    private readonly List<Action> undo = new();

    /// <summary>
    /// The old value is captured before each write. Because Restore runs the actions in reverse, an
    /// entry set several times ends at the value it had before the test's first write.
    /// </summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    private T Make<T>(T o) where T : Object
    {
        undo.Add(() => Object.DestroyImmediate(o));
        return o;
    }

    private void Restore()
    {
        // Running last to first undoes later changes before earlier ones, so the oldest capture is
        // the value that remains.
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        undo.Clear();
    }

    /// <summary>Keeps the run's clock, the frame times, the timer's direction and the input as they were, with manual fire out of the run.</summary>
    private void KeepClock()
    {
        // Captures everything the frame-driven tests change: the stage clock, Unity's frame times,
        // the pause flag, the stage number, the timer direction and the manual-fire flag. The undo
        // action also clears simulated input.
        float timer = MyTime.stageTimer, dt = Time.deltaTime, udt = Time.unscaledDeltaTime, fdt = Time.fixedDeltaTime, direction = TimeControl.Direction;
        bool paused = MyTime.paused, inRun = ManualFire.InRun;
        int stage = MyTime.stage;
        undo.Add(() =>
        {
            (MyTime.stageTimer, MyTime.paused, MyTime.stage, ManualFire.InRun, TimeControl.Direction) = (timer, paused, stage, inRun, direction);
            (Time.deltaTime, Time.unscaledDeltaTime, Time.fixedDeltaTime) = (dt, udt, fdt);
            Input.Reset();
        });
        // These are set only after the capture, so the undo action restores the original values
        // rather than these.
        ManualFire.InRun = false;
        MyTime.paused = false;
    }

    private static void Frame(float dt)
    {
        // The frame time must move before MyTime.Update runs, so the update sees this frame's
        // delta.
        Time.Advance(dt);
        MyTime.Update();
    }

    /// <summary>A pot prefab (an asset), optionally with a renderer of the material.</summary>
    private GameObject Pot(string name, bool silver = false, bool big = false, Material material = null)
    {
        var go = Make(new GameObject(name));
        InteractablePot pot = go.AddComponent<InteractablePot>();
        (pot.isSilver, pot.isBig, pot.silverAmount) = (silver, big, 5);
        pot.silverPrefab = go;
        if (material != null)
        {
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            mesh.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        // The prefab becomes an asset, so placements clone it and the clones are named with a
        // "(Clone)" suffix.
        return go.MakeAsset();
    }

    /// <summary>A placer that drops everything on its own position; what it places is destroyed on restore.</summary>
    private RandomObjectPlacer Placer()
    {
        var placer = Make(new GameObject("Placer")).AddComponent<RandomObjectPlacer>();
        // A map size of zero puts every placement on the placer's own position; the pot-position
        // helper below relies on this to place pots at exact distances.
        placer.mapSize = 0f;
        undo.Add(() => placer.spawned.ForEach(Object.DestroyImmediate));
        return placer;
    }

    /// <summary>
    /// Returns how many objects this one call placed, measured from the placer's spawned list.
    /// </summary>
    private static int Spawn(RandomObjectPlacer placer, RandomMapObject spawner)
    {
        int before = placer.spawned.Count;
        placer.RandomObjectSpawner(spawner, 1f);
        return placer.spawned.Count - before;
    }

    private static string[] Last(RandomObjectPlacer placer, int n) =>
        placer.spawned.Skip(placer.spawned.Count - n).Select(g => g.name).ToArray();

    [Fact]
    public void MorePotsMultipliesPotSpawnsAndLiftsTheirCapForTheCallOnly()
    {
        TestHost.Start();
        try
        {
            Set(Pots.Shop.Level, 2);
            Set(Pots.MultiplierPerLevel, 2f);
            Set(SilverPots.Shop.Level, 0);
            RandomObjectPlacer placer = Placer();
            var pots = new RandomMapObject { prefabs = new[] { Pot("Pot") }, amount = 3, maxAmount = 5 };
            var rocks = new RandomMapObject { prefabs = new[] { Make(new GameObject("Rock").MakeAsset()) }, amount = 3, maxAmount = 5 };

            // Level 2 at 2 per level gives 2 x 2 = 4, so 3 pots become 12. The cap of 5 becomes 20
            // only during the call and reads 5 again afterwards.
            Assert.Equal(12, Spawn(placer, pots)); // 3 x 4, past the cap of 5 (20 for the call)
            Assert.Equal(5, pots.maxAmount);
            // Rocks are not pots, so the multiplier leaves their count at 3.
            Assert.Equal(3, Spawn(placer, rocks));
            // x2.25: 22.5 pots, the cap 11.25 rounded up to 12.
            Set(Pots.MultiplierPerLevel, 1.5f);
            pots.amount = 10;
            Assert.Equal(12, Spawn(placer, pots));
            Assert.Equal(5, pots.maxAmount);
            // At level 0 the factor is 1, so an amount of 10 is held to the cap of 5.
            Set(Pots.Shop.Level, 0);
            Assert.Equal(5, Spawn(placer, pots));
        }
        finally { Restore(); }
    }

    [Fact]
    public void SilverPotsSwapEachPotForASilverOneOfItsSizeAndWarnWithoutOne()
    {
        TestHost.Start();
        // The silver prefab lookup keeps its results in these private static fields. They are
        // saved here and put back in finally, and Forget clears them so the next spawn searches
        // again.
        FieldInfo[] cache = { typeof(SilverPrefabs).GetField("small", BindingFlags.NonPublic | BindingFlags.Static),
            typeof(SilverPrefabs).GetField("big", BindingFlags.NonPublic | BindingFlags.Static) };
        object[] cached = cache.Select(f => f.GetValue(null)).ToArray();
        void Forget() { foreach (FieldInfo f in cache) f.SetValue(null, null); }
        try
        {
            Set(SilverPots.Shop.Level, 1);
            Set(Pots.Shop.Level, 0);
            Forget();
            RandomObjectPlacer placer = Placer();
            var spawner = new RandomMapObject { prefabs = new[] { Pot("Small"), Pot("Big", big: true) }, amount = 2 };
            placer.randomObjects = new[] { spawner };
            var own = spawner.prefabs;

            int mark = TestHost.LogMark();
            Spawn(placer, spawner);
            // With no silver pot anywhere, the swap only warns and the original pots are placed
            // unchanged.
            Assert.Contains(TestHost.LogSince(mark), l => l.StartsWith("[Warning: MorePots] Silver Pots: no silver pot prefab found"));
            Assert.Equal(new[] { "Small(Clone)", "Big(Clone)" }, Last(placer, 2));

            Pot("BigSilver", silver: true, big: true); // only a big one, loaded as a prefab
            Spawn(placer, spawner);
            // With only a big silver pot available, both the small and the big pot become it. The
            // spawner's prefab array stays the same instance, so the swap happens per placement
            // and the array is not rewritten.
            Assert.Equal(new[] { "BigSilver(Clone)", "BigSilver(Clone)" }, Last(placer, 2));
            Assert.Same(own, spawner.prefabs);

            Forget();
            // After the caches are cleared, a small silver pot that exists only in another spawner
            // on the placer is found, so small pots now map to it.
            placer.randomObjects = new[] { spawner, new RandomMapObject { prefabs = new[] { Pot("SmallSilver", silver: true) } } };
            Spawn(placer, spawner);
            Assert.Equal(new[] { "SmallSilver(Clone)", "BigSilver(Clone)" }, Last(placer, 2));
            Assert.Same(own, spawner.prefabs);
        }
        finally
        {
            for (int i = 0; i < cache.Length; i++) cache[i].SetValue(null, cached[i]);
            Restore();
        }
    }

    [Fact]
    public void AutoPotsBreakPotsInRangeClosestFirstTenChecksASecondAndSendTheirSilver()
    {
        TestHost.Start();
        // Coins that already exist are recorded so the undo destroys only coins made in this test.
        SilverFlying[] oldCoins = Object.FindObjectsOfType<SilverFlying>(true);
        int coinsSpawned = MoneyUtility.coinsSpawned;
        MyPlayer oldPlayer = MyPlayer.Instance;
        try
        {
            undo.Add(() =>
            {
                foreach (SilverFlying c in Object.FindObjectsOfType<SilverFlying>(true).Except(oldCoins)) Object.DestroyImmediate(c.gameObject);
                (MoneyUtility.coinsSpawned, MyPlayer.Instance) = (coinsSpawned, oldPlayer);
            });
            KeepClock();
            Set(AutoPots.Shop.Level, 1);
            Set(AutoPots.Radius, 4f);
            // A radius of 4 with one break per check means the pots at 1, 3 and 10 units from the
            // player break one check at a time, or never.
            Set(AutoPots.MaxPerCheck, 1);
            Set(AutoPots.Silver, AutoPots.SilverMode.Fly);
            Set(Pots.Shop.Level, 0);
            Set(SilverPots.Shop.Level, 0);
            MyPlayer player = MyPlayer.Instance = Make(new GameObject("Player")).AddComponent<MyPlayer>();
            player.transform.position = new Vector3(500f, 0f, 0f);
            RandomObjectPlacer placer = Placer();
            GameObject prefab = Pot("SilverPot", silver: true);
            InteractablePot At(float x)
            {
                placer.transform.position = new Vector3(500f + x, 0f, 0f);
                Spawn(placer, new RandomMapObject { prefabs = new[] { prefab }, amount = 1 });
                return placer.spawned[^1].GetComponent<InteractablePot>();
            }
            SilverFlying LastCoin() => Object.FindObjectsOfType<SilverFlying>().Last();

            // The pot at 1 unit is closest, so the first check breaks it. The pot at 3 waits for a
            // later check, and the pot at 10 is outside the radius.
            InteractablePot three = At(3f), one = At(1f), far = At(10f);
            Frame(0.2f);
            Assert.True(one.broken);
            Assert.False(three.broken);
            // In Fly mode the coin is sent toward the player's transform.
            Assert.Same(player.transform, LastCoin().target);
            Set(AutoPots.Silver, AutoPots.SilverMode.Instant);
            int coins = MoneyUtility.coinsSpawned;
            Frame(0.05f); // within a tenth of a second of the last check
            Assert.False(three.broken);
            Frame(0.06f);
            Assert.True(three.broken);
            // Instant mode adds the pot's 5 silver straight to the player and spawns no coin.
            Assert.Equal((5, coins), (player.inventory.silver, MoneyUtility.coinsSpawned));

            Set(AutoPots.Silver, AutoPots.SilverMode.Drop);
            InteractablePot two = At(2f);
            // While paused, no check runs, however much frame time passes.
            MyTime.paused = true;
            Frame(0.2f);
            Assert.False(two.broken);
            MyTime.paused = false;
            Frame(0.2f);
            Assert.True(two.broken);
            // Drop mode spawns one coin with no target.
            Assert.Null(LastCoin().target);
            Assert.Equal(coins + 1, MoneyUtility.coinsSpawned);

            InteractablePot placed = Make(new GameObject("Pot")).AddComponent<InteractablePot>();
            placed.transform.position = player.transform.position;
            Frame(0.2f);
            Assert.False(placed.broken); // not spawned: found only once a new stage starts
            // A new stage rescans for pots, so the pot added by hand becomes a target and breaks
            // on the next frame.
            MyTime.OnNewStageStarted();
            Frame(0.2f);
            Assert.True(placed.broken);
            // The far pot is still outside the radius after the rescan.
            Assert.False(far.broken);
        }
        finally { Restore(); }
    }

    [Fact]
    public void SlowTimerSlowsTheStageTimerAndTheHotkeysMoveIt()
    {
        TestHost.Start();
        try
        {
            KeepClock();
            Set(TimeControl.SlowShop.Level, 2);
            Set(TimeControl.SlowPerLevel, 2f);
            Set(TimeControl.HotkeysEnabled, true);
            Set(TimeControl.StepSeconds, 30f);
            Set(TimeControl.RewindKey, KeyCode.LeftBracket);
            Set(TimeControl.SkipKey, KeyCode.RightBracket);
            (Time.deltaTime, Time.fixedDeltaTime) = (0.02f, 0.02f);
            float After(Action step, float timer, KeyCode key = KeyCode.None)
            {
                Input.Reset();
                Input.Press(key);
                MyTime.stageTimer = timer;
                step();
                return MyTime.stageTimer;
            }

            // Level 2 at 2 per level slows the timer to a quarter here: a 0.02 s frame takes 0.005
            // off, in both Update and FixedUpdate.
            Assert.Equal(99.995f, After(MyTime.Update, 100f), 4);
            Assert.Equal(99.995f, After(MyTime.FixedUpdate, 100f), 4);
            // The timer counts down, so rewind adds the 30 s step and skip removes it, on top of
            // the normal slowed tick.
            Assert.Equal(129.995f, After(MyTime.Update, 100f, KeyCode.LeftBracket), 4);
            Assert.Equal(69.995f, After(MyTime.Update, 100f, KeyCode.RightBracket), 4);
            // Skipping 30 s from 10 s stops at zero instead of going negative.
            Assert.Equal(0f, After(MyTime.Update, 10f, KeyCode.RightBracket));
            MyTime.paused = true;
            // While paused, neither the tick nor the hotkey changes the timer.
            Assert.Equal(100f, After(MyTime.Update, 100f, KeyCode.LeftBracket));
            MyTime.paused = false;
            Set(TimeControl.HotkeysEnabled, false);
            // With hotkeys off, the key is ignored but the slowdown still applies.
            Assert.Equal(99.995f, After(MyTime.Update, 100f, KeyCode.LeftBracket), 4);
        }
        finally { Restore(); }
    }

    [Fact]
    public void ChestSkipSkipsOnJumpTheExtraKeyOrThePadButtonAndForcesNothingElse()
    {
        TestHost.Start();
        try
        {
            KeepClock();
            Set(ChestSkip.Enabled, true);
            Set(ChestSkip.ExtraKey, KeyCode.F);
            Set(ChestSkip.ExtraPadButton, KeyCode.JoystickButton5);
            ChestOpening Chest(float skipDelay, bool canSkip = true)
            {
                var chest = Make(new GameObject("Chest")).AddComponent<ChestOpening>();
                (chest.skipDelay, chest.canSkip) = (skipDelay, canSkip);
                chest.Update();
                return chest;
            }

            foreach (KeyCode key in new[] { KeyCode.Space, KeyCode.F, KeyCode.JoystickButton5 })
            {
                Input.Reset();
                Input.Press(key);
                int mark = TestHost.LogMark();
                // Each of jump, the extra key and the pad button must skip the chest. With a skip
                // delay of 0 the game is asking for its skip button, so the game's own skip is
                // used; with a delay of 10 it isn't asking yet, so the plug-in sets skipped
                // directly, and the log lines show which path ran.
                Assert.True(Chest(0f).skipped); // the game asks for its button
                Assert.True(Chest(10f).skipped); // it doesn't yet
                Assert.Equal(new[] { "Chest skip: skipped via the game's own skip.", "Chest skip: set skipped directly (game didn't ask for a button this frame)." },
                    TestHost.LogSince(mark).Where(l => l.Contains("Chest skip: s")).Select(l => l.Substring(l.IndexOf("Chest"))));
                // Skipping must not make the Interact button read as pressed, and a chest that
                // cannot be skipped stays unskipped.
                Assert.False(MyInputManager.GetButtonDown(MyInputManager.Interact));
                Assert.False(Chest(0f, canSkip: false).skipped);
            }
            Input.Reset();
            // With no key pressed, no chest is skipped.
            Assert.False(Chest(0f).skipped);
        }
        finally { Restore(); }
    }

    [Fact]
    public void LinearKeysGiveAFlatChancePerKeyUpToCertain()
    {
        TestHost.Start();
        try
        {
            Set(LinearKeys.Enabled, true);
            Set(LinearKeys.ChancePerKey, 0.1f);
            static float Chance(int keys)
            {
                var key = new ItemKey { amount = keys };
                key.OnInitOrAmountChanged();
                return key.currentChance;
            }

            // Linear chance is 0.1 per key: 3 keys give 0.3, and 15 keys would give 1.5 but stop
            // at 1.
            Assert.Equal(0.3f, Chance(3), 5);
            Assert.Equal(1f, Chance(15));
            Set(LinearKeys.Enabled, false);
            // When disabled, the game's own chance applies, which for 3 keys at 0.1 each is 1 -
            // 0.9^3 = 0.271.
            Assert.Equal(1f - MathF.Pow(0.9f, 3), Chance(3), 5);
        }
        finally { Restore(); }
    }

    [Fact]
    public void ToggleEverythingMarksEveryWeaponTomeAndItemOnDataLoad()
    {
        TestHost.Start();
        DataManager data = DataManager.Instance;
        List<UnlockableData> all = data.unsortedWeapons.Cast<UnlockableData>().Concat(data.unsortedTomes).Concat(data.unsortedItems).ToList();
        bool[] flags = all.Select(u => u.canAlwaysToggle).ToArray();
        // The load counter is recorded so the extra loads in this test can be reset afterwards.
        int loads = data.loadCount;
        try
        {
            Set(ToggleEverything.Enabled, true);
            // Every flag is cleared before each load, so only the load itself can set it.
            all.ForEach(u => u.canAlwaysToggle = false);
            data.Load();
            Assert.All(all, u => Assert.True(u.canAlwaysToggle));
            Set(ToggleEverything.Enabled, false);
            all.ForEach(u => u.canAlwaysToggle = false);
            data.Load();
            Assert.All(all, u => Assert.False(u.canAlwaysToggle));
        }
        finally
        {
            for (int i = 0; i < all.Count; i++) all[i].canAlwaysToggle = flags[i];
            data.loadCount = loads;
            Restore();
        }
    }

    [Fact]
    public void MenuUnlocksZeroTheRunCountersBeforeTheMenuReadsThem()
    {
        TestHost.Start();
        var save = SaveManager.Instance.progression;
        (MenuMeta meta, int runs, bool inRun) = (save.menuMeta, save.numRuns, ManualFire.InRun);
        try
        {
            undo.Add(() => (save.menuMeta, save.numRuns, ManualFire.InRun) = (meta, runs, inRun));
            save.numRuns = 0;
            var menu = Make(new GameObject("Menu")).AddComponent<MainMenu>();
            int[] Counters(Action step)
            {
                MenuMeta m = save.menuMeta = new MenuMeta();
                step();
                return new[] { m.numRunsForShop, m.numRunsForUnlocks, m.numRunsForQuests, m.numRunsForQuickQuests, m.numRunsForLeaderboards };
            }

            Set(MenuUnlocks.Enabled, true);
            // When enabled, both Start and RefreshButtons leave every run threshold at zero.
            // Leaderboards unlock even with no runs, which shows the zeroing happens before the
            // menu checks the thresholds.
            Assert.Equal(new int[5], Counters(menu.Start));
            Assert.Equal(new int[5], Counters(menu.RefreshButtons));
            Assert.True(menu.leaderboardsUnlocked); // zeroed before the menu read them
            Set(MenuUnlocks.Enabled, false);
            // When disabled, the fresh MenuMeta keeps its own thresholds, and with no runs the
            // shop stays locked.
            Assert.Equal(new[] { 1, 2, 3, 4, 6 }, Counters(menu.Start));
            Assert.Equal(new[] { 1, 2, 3, 4, 6 }, Counters(menu.RefreshButtons));
            Assert.False(menu.shopUnlocked);
        }
        finally { Restore(); }
    }

    [Fact]
    public void FasterShrinesScaleEachShrinesOwnChargeTimeUntilANewStage()
    {
        TestHost.Start();
        try
        {
            KeepClock();
            var shrine = Make(new GameObject("Shrine")).AddComponent<ChargeShrine>();
            shrine.chargeTime = 6f;
            float At(int level)
            {
                Set(FasterShrines.Shop.Level, level);
                shrine.Update();
                return shrine.chargeTime;
            }

            Assert.Equal(10, FasterShrines.Shop.MaxLevel);
            // Level 5 halves the shrine's 6 s. Running it again still gives 3, because each frame
            // scales the shrine's own time rather than the last result.
            Assert.Equal(3f, At(5));
            Assert.Equal(3f, At(5)); // every frame from the shrine's own time
            // Level 10 gives 0.001 s, not zero.
            Assert.Equal(0.001f, At(10));
            Assert.Equal(6f, At(0));
            Assert.Equal(3f, At(5));
            MyTime.OnNewStageStarted(); // 3 s is now the shrine's own time
            // After a new stage, the current 3 s becomes the shrine's own time, so level 5 now
            // halves it to 1.5.
            Assert.Equal(1.5f, At(5));
        }
        finally { Restore(); }
    }

    [Fact]
    public void AutoShrineRewardsPickTheBestAcceptableOfferOfAShrineWindow()
    {
        TestHost.Start();
        System.Random generator = UnityEngine.Random.Generator;
        try
        {
            undo.Add(() => UnityEngine.Random.Generator = generator);
            KeepClock();
            Set(AutoShrineRewards.Shop.Level, 1);
            Set(AutoShrineRewards.Mode, AutoShrineRewards.PickMode.Best);
            Set(AutoShrineRewards.Encounters, "RandomStats");
            Set(AutoShrineRewards.Delay, 0f);
            static EncounterOffer Offer(ERarity rarity, bool ok = true) => new() { rarity = rarity, acceptable = ok };
            static EncounterOffer[] Offers() => new[] { Offer(ERarity.Rare), Offer(ERarity.Legendary, false), Offer(ERarity.Epic), Offer(ERarity.Epic) };
            EncounterUi Window() => Make(new GameObject("Window")).AddComponent<EncounterUi>();
            EncounterUi ui = Window(), other = Window();

            ui.Open(EEncounter.RandomStats, Offers());
            // Best mode skips the unacceptable Legendary and takes the first of the two Epics, at
            // index 2.
            Assert.Equal(2, ui.chosenIndex);
            ui.Open(EEncounter.PickUpgrade, Offers());
            // PickUpgrade is not in the configured encounters and a lone unacceptable offer can't
            // be picked, so both leave -1.
            Assert.Equal(-1, ui.chosenIndex);
            ui.Open(EEncounter.RandomStats, new[] { Offer(ERarity.Rare, false) });
            Assert.Equal(-1, ui.chosenIndex);

            Set(AutoShrineRewards.Delay, 1f);
            other.Open(EEncounter.PickUpgrade, Offers());
            ui.Open(EEncounter.RandomStats, Offers());
            Assert.Equal(-1, ui.chosenIndex);
            Time.Advance(0.5f);
            ui.Update();
            // With a 1 s delay nothing is picked at 0.5 s; the pick comes once 1.1 s has passed.
            Assert.Equal(-1, ui.chosenIndex);
            Time.Advance(0.6f);
            ui.Update();
            Assert.Equal(2, ui.chosenIndex);
            ui.Open(EEncounter.RandomStats, Offers());
            ui.OnClose();
            Time.Advance(1.1f);
            other.Update(); // a window still open must not take the closed one's pick
            // Once a window is closed, its pending pick is dropped, and another open window must
            // not take it.
            Assert.Equal((-1, -1), (ui.chosenIndex, other.chosenIndex));

            Set(AutoShrineRewards.Delay, 0f);
            Set(AutoShrineRewards.Mode, AutoShrineRewards.PickMode.Random);
            UnityEngine.Random.Generator = new System.Random(5);
            var picks = new SortedSet<int>();
            for (int i = 0; i < 30; i++)
            {
                ui.Open(EEncounter.RandomStats, Offers());
                picks.Add(ui.chosenIndex);
            }
            // With a fixed seed, 30 random picks land only on the acceptable offers 0, 2 and 3,
            // never on the unacceptable index 1.
            Assert.Equal(new[] { 0, 2, 3 }, picks);
        }
        finally { Restore(); }
    }

    [Fact]
    public void PotPerformanceTurnsOffPotShadowsAndInstancesTheirMaterialsAsSet()
    {
        TestHost.Start();
        try
        {
            Set(Pots.Shop.Level, 0);
            Set(SilverPots.Shop.Level, 0);
            RandomObjectPlacer placer = Placer();
            (Renderer, Material) SpawnPot()
            {
                Material material = Make(new Material());
                Spawn(placer, new RandomMapObject { prefabs = new[] { Pot("Pot", material: material) }, amount = 1 });
                return (placer.spawned[^1].GetComponentInChildren<Renderer>(true), material);
            }

            Set(Performance.PotShadowsOff, false);
            Set(Performance.PotInstancing, true);
            (Renderer renderer, Material material) = SpawnPot();
            // Each option is applied exactly as set: shadows stay on while instancing is switched
            // on, and shadows go off while instancing is switched off again.
            Assert.Equal((ShadowCastingMode.On, true), (renderer.shadowCastingMode, material.enableInstancing));
            Set(Performance.PotShadowsOff, true);
            Set(Performance.PotInstancing, false);
            (renderer, material) = SpawnPot();
            Assert.Equal((ShadowCastingMode.Off, false), (renderer.shadowCastingMode, material.enableInstancing));
        }
        finally { Restore(); }
    }

    [Fact]
    public void FpsLogLogsEachIntervalAndSlowFramesWithTheRecentMarks()
    {
        TestHost.Start();
        try
        {
            KeepClock();
            Set(Performance.MonitorEnabled, true);
            Set(Performance.MonitorInterval, 0.5f);
            Frame(0.02f); // opens a window (or ends one left open)
            int mark = TestHost.LogMark();
            for (int i = 0; i < 20; i++) Frame(0.02f);
            // With a 0.5 s interval, twenty 0.02 s frames add only 0.4 s, so no report is due yet.
            Assert.DoesNotContain(TestHost.LogSince(mark), l => l.Contains("Perf:") || l.Contains("Spike:"));
            for (int i = 0; i < 10; i++) Frame(0.02f);
            // Ten more frames pass the 0.5 s mark, which gives exactly one fps report.
            Assert.Single(TestHost.LogSince(mark), l => l.Contains("] Perf:") && l.Contains("fps avg"));

            var screen = Make(new GameObject("Levelup")).AddComponent<LevelupScreen>();
            var picker = screen.gameObject.AddComponent<UpgradePicker>();
            picker.levelupScreen = screen;
            picker.SelectUpgrade();
            Make(new GameObject("ChestWindow")).AddComponent<ChestWindowUi>().Open();
            mark = TestHost.LogMark();
            // A 100 ms frame counts as a spike, and its log line lists the recent marks left by
            // picking an upgrade, closing the level-up screen and opening the chest window.
            Frame(0.1f);
            string spike = Assert.Single(TestHost.LogSince(mark), l => l.Contains("] Spike: 100 ms frame"));
            Assert.Contains("picked upgrade", spike);
            Assert.Contains("closed level-up", spike);
            Assert.Contains("chest window opened", spike);
        }
        finally { Restore(); }
    }
}
