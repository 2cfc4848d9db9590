/*
 * Tests for three screen additions: time buttons on the pause menu, extra choices on the level-up
 * screen, and a Reset Progress button on the main menu. Each test runs against the shared test
 * host, so TestHost.Start comes first. Every static value a test touches (config entries, the
 * stage timer, the upgrade pool, the save, the clock) is captured up front and put back in a
 * finally block, along with destroying the objects the test built. The private helpers build small
 * UI hierarchies shaped like the game's own buttons and screens, so the game's screen code can run
 * against them.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Saves___Serialization.Progression;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using Assets.Scripts.UI.InGame.Rewards;
using Assets.Scripts.Utility;
using MorePots;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>Issue 6: the pause menu's time buttons, More Choices on the level-up screen, and Reset Progress on the main menu.</summary>
public class ScreensTests
{
    /// <summary>
    /// Makes a UI object with a RectTransform of the given size. SetParent with false keeps local
    /// values rather than world position, and a null parent leaves it at the scene root.
    /// </summary>
    private static GameObject Ui(string name, Transform parent, float width, float height)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        return go;
    }

    /// <summary>A game button: Button, MyButton, ButtonTextWrapper, and a child label with a TextSizer.</summary>
    private static Button NewButton(string name, Transform parent, float height, string text)
    {
        var go = Ui(name, parent, 300, height);
        go.AddComponent<MyButton>();
        go.AddComponent<ButtonTextWrapper>();
        var label = Ui("Text", go.transform, 300, height);
        label.AddComponent<TextMeshProUGUI>().text = text;
        label.AddComponent<TextSizer>().MaxSize = new Vector2(300, 0);
        return go.AddComponent<Button>();
    }

    /// <summary>
    /// Child names in sibling order, so assertions can check where inserted buttons landed and that
    /// none were duplicated.
    /// </summary>
    private static string[] Names(Transform parent) =>
        Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).name).ToArray();

    [Fact]
    public void PauseAddsRewindAndSkipAfterTheLastStayButtonThatShiftTheTimerAndFitTheColumn()
    {
        TestHost.Start();
        // Snapshot of the config and timer state that this test changes, restored in the finally
        // block.
        var (enabled, step, slow, direction) = (PauseTimeButtons.Enabled.Value, TimeControl.StepSeconds.Value,
            TimeControl.SlowShop.Level.Value, TimeControl.Direction);
        var (timer, paused, dt) = (MyTime.stageTimer, MyTime.paused, Time.deltaTime);
        // The pause window: a 1920x1080 canvas with a column of 200-high buttons that grows with them.
        var canvas = Ui("PauseCanvas", null, 1920, 1080);
        canvas.AddComponent<Canvas>();
        canvas.GetComponent<RectTransform>().anchoredPosition = new Vector2(960, 540);
        var column = Ui("Buttons", canvas.transform, 400, 0).GetComponent<RectTransform>();
        column.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 20;
        column.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        NewButton("B_Resume", column, 200, "Resume");
        NewButton("B_Settings", column, 200, "Settings");
        // Restart is inactive, so the layout skips it. Once the two time buttons are added, five
        // active buttons of 200 with four gaps of 20 make the 1080 the scale check relies on.
        NewButton("B_Restart", column, 200, "Restart").gameObject.SetActive(false);
        var quit = NewButton("B_QuitToMenu", column, 200, "Quit").GetComponent<RectTransform>();
        var pauseUi = new GameObject("PauseUi").AddComponent<PauseUi>();
        pauseUi.main = canvas;
        try
        {
            Input.Reset();
            TimeControl.StepSeconds.Value = 30;
            TimeControl.SlowShop.Level.Value = 0;
            // A frame of the stage timer counting down, then the player pauses.
            MyTime.paused = false;
            MyTime.stageTimer = 126f;
            Time.deltaTime = 0.5f;
            // One frame of 0.5 s takes the timer from 126 to 125.5, and the labels below show 2:05
            // for that value.
            MyTime.Update();
            // With the feature off, Pause leaves the column's four buttons untouched.
            PauseTimeButtons.Enabled.Value = false;
            pauseUi.Pause();
            Assert.Equal(4, column.childCount);

            PauseTimeButtons.Enabled.Value = true;
            pauseUi.Pause();
            // Pausing again with the feature on places both buttons after B_Settings and ahead of
            // the inactive B_Restart.
            Assert.Equal(new[] { "B_Resume", "B_Settings", "Mod_RewindTime", "Mod_SkipTime", "B_Restart", "B_QuitToMenu" }, Names(column));
            var rewind = column.Find("Mod_RewindTime").GetComponentInChildren<TextMeshProUGUI>(true);
            var skip = column.Find("Mod_SkipTime").GetComponentInChildren<TextMeshProUGUI>(true);
            Assert.Equal("Rewind 30s  (2:05)", rewind.text);
            Assert.Equal("Skip 30s  (2:05)", skip.text);
            // Five buttons span 1080 about the middle: 540 - 43.2 of room over 540 gives 92%.
            Assert.Equal(0.92f, column.localScale.y, 3);

            // MyButton.sfxPlayed counts click sounds; the skip click below must add exactly one.
            int clicks = MyButton.sfxPlayed;
            skip.GetComponentInParent<Button>().onClick.Invoke();
            // Skip takes the 30 s step off the timer: 125.5 - 30 = 95.5. Both labels then refresh
            // to 1:35.
            Assert.Equal(95.5f, MyTime.stageTimer, 3);
            Assert.Equal("Rewind 30s  (1:35)", rewind.text);
            Assert.Equal("Skip 30s  (1:35)", skip.text);
            Assert.Equal(clicks + 1, MyButton.sfxPlayed);
            rewind.GetComponentInParent<Button>().onClick.Invoke();
            // Rewind adds the step back: 95.5 + 30 = 125.5.
            Assert.Equal(125.5f, MyTime.stageTimer, 3);

            // Each pause fits from the original scale: a far too tall column stops at 30%, then back to 92%.
            quit.sizeDelta = new Vector2(300, 5000);
            pauseUi.Pause();
            Assert.Equal(0.3f, column.localScale.y, 3);
            quit.sizeDelta = new Vector2(300, 200);
            pauseUi.Pause();
            Assert.Equal(0.92f, column.localScale.y, 3);
            // Three more pauses still leave six children, so the time buttons are added only once.
            Assert.Equal(6, column.childCount);
        }
        finally
        {
            (PauseTimeButtons.Enabled.Value, TimeControl.StepSeconds.Value, TimeControl.SlowShop.Level.Value, TimeControl.Direction) =
                (enabled, step, slow, direction);
            (MyTime.stageTimer, MyTime.paused, Time.deltaTime) = (timer, paused, dt);
            // Destroying the canvas also takes the column and every button under it.
            Object.Destroy(canvas);
            Object.Destroy(pauseUi.gameObject);
        }
    }

    /// <summary>
    /// The level-up screen: a 660-high grid of three 200-high choices 30 apart (the picker), and footer buttons
    /// left to right: banish (not usable now), skip (explicit navigation), refresh, leave.
    /// </summary>
    private static LevelupScreen NewLevelupScreen()
    {
        var canvas = Ui("LevelupCanvas", null, 1920, 1080);
        canvas.AddComponent<Canvas>();
        var screen = Ui("LevelupScreen", canvas.transform, 1000, 1000).AddComponent<LevelupScreen>();
        var grid = Ui("Upgrades", screen.transform, 800, 660);
        grid.AddComponent<VerticalLayoutGroup>().spacing = 30;
        // The picker and the screen refer to each other, as the screen and picker code expects.
        var picker = screen.upgradePicker = grid.AddComponent<UpgradePicker>();
        picker.levelupScreen = screen;
        picker.numUpgrades = 3;
        picker.buttons = Enumerable.Range(0, 3)
            .Select(i => NewButton("Upgrade" + i, grid.transform, 200, "").gameObject.AddComponent<UpgradeButton>()).ToArray();
        var footer = Ui("Footer", screen.transform, 1000, 100).transform;
        var b = new[] { "Banish", "Skip", "Refresh", "Leave" }.Select((n, i) =>
        {
            var button = NewButton("B_" + n, footer, 80, n);
            // Footer buttons sit at x = -300, -100, 100 and 300, so list order matches
            // left-to-right order.
            button.GetComponent<RectTransform>().anchoredPosition = new Vector2(-300 + 200 * i, 0);
            return button;
        }).ToArray();
        // Banish is left unusable so Skip becomes the leftmost usable footer button, which the
        // navigation test expects down-navigation to reach.
        b[0].interactable = false;
        // Skip starts with explicit navigation, so whatever selectOnUp the feature sets on it
        // stays visible to the assertions.
        b[1].navigation = new Navigation { mode = Navigation.Mode.Explicit };
        (screen.b_banish, screen.b_skip, screen.b_refresh, screen.b_leave) =
            (b[0].GetComponent<MyButton>(), b[1].GetComponent<MyButton>(), b[2].GetComponent<MyButton>(), b[3].GetComponent<MyButton>());
        return screen;
    }

    /// <summary>
    /// Creates separate UnlockableData instances with distinct names, used as the upgrade pool.
    /// </summary>
    private static UnlockableData[] Upgrades(int count) => Enumerable.Range(0, count).Select(i =>
    {
        var upgrade = ScriptableObject.CreateInstance<UnlockableData>();
        upgrade.name = "Upgrade " + i;
        return upgrade;
    }).ToArray();

    [Fact]
    public void MoreChoicesLevelTwoAddsTwoChoicesInAScrollViewJoinedToTheFooter()
    {
        TestHost.Start();
        // Saves the pool, the shop level and the current EventSystem so the finally block can put
        // them back.
        var (pool, level, events) = (InventoryUtility.upgradePool, LevelupChoices.Shop.Level.Value, EventSystem.current);
        var screen = NewLevelupScreen();
        var picker = screen.upgradePicker;
        var grid = picker.transform as RectTransform;
        try
        {
            // Eight upgrades are enough for five distinct choices.
            InventoryUtility.upgradePool = Upgrades(8).ToList();
            // Level 2 raises the three base choices to five.
            LevelupChoices.Shop.Level.Value = 2;
            screen.ShowLevelupScreen();

            var buttons = picker.buttons.ToArray();
            Assert.Equal(5, buttons.Length);
            Assert.All(buttons, b => Assert.True(b.gameObject.activeSelf));
            // All five buttons must offer different upgrades.
            Assert.Equal(5, buttons.Select(b => b.upgradable).Distinct().Count());
            Assert.All(buttons, b => Assert.Same(picker, b.upgradePicker));
            // The grid is the content of a clipped vertical scroll view where it stood, grown to its five choices.
            var viewport = grid.parent;
            Assert.Equal("Mod_ChoicesViewport", viewport.name);
            Assert.Equal(0, viewport.GetSiblingIndex());
            Assert.NotNull(viewport.GetComponent<RectMask2D>());
            var scroll = viewport.GetComponent<ScrollRect>();
            Assert.Same(grid, scroll.content);
            Assert.True(scroll.vertical && !scroll.horizontal);
            // Five choices of 200 plus four gaps of 30 give 1120.
            Assert.Equal(5 * 200 + 4 * 30, grid.rect.height);

            // Down runs through the choices to skip, the leftmost usable footer button, and up back again.
            var nav = buttons.Select(b => b.GetComponent<Button>()).ToArray();
            var skip = screen.b_skip.GetComponent<Button>();
            // Checks both directions for each adjacent pair among the five choices.
            for (int i = 0; i < 4; i++)
            {
                Assert.Same(nav[i + 1], nav[i].navigation.selectOnDown);
                Assert.Same(nav[i], nav[i + 1].navigation.selectOnUp);
            }
            Assert.Same(skip, nav[4].navigation.selectOnDown);
            Assert.Same(nav[4], skip.navigation.selectOnUp);

            // Selecting the last choice (bottom 1120 down, the view 660 high) scrolls the content up by 460.
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            EventSystem.current.SetSelectedGameObject(buttons[4].gameObject);
            // Update is called by hand so the picker reacts to the selection just made.
            picker.Update();
            Assert.Equal(460f, grid.anchoredPosition.y, 3);
        }
        finally
        {
            (InventoryUtility.upgradePool, LevelupChoices.Shop.Level.Value) = (pool, level);
            // Destroys only an EventSystem this test created, then puts the saved one back.
            if (EventSystem.current != events) Object.Destroy(EventSystem.current.gameObject);
            EventSystem.current = events;
            Object.Destroy(screen.transform.root.gameObject);
        }
    }

    [Fact]
    public void MoreChoicesLeavesOtherShufflesAloneAndWrapsOnce()
    {
        TestHost.Start();
        var (pool, level) = (InventoryUtility.upgradePool, LevelupChoices.Shop.Level.Value);
        var screen = NewLevelupScreen();
        var picker = screen.upgradePicker;
        // Counts the active choice buttons, whatever the length of the button array.
        int Shown() => picker.buttons.Count(b => b.gameObject.activeSelf);
        try
        {
            InventoryUtility.upgradePool = Upgrades(8).ToList();
            // The screen opens at level 0 with three choices. The level is raised afterwards so
            // the chest shuffle runs with More Choices at 2.
            LevelupChoices.Shop.Level.Value = 0;
            screen.ShowLevelupScreen();
            LevelupChoices.Shop.Level.Value = 2;
            picker.ShuffleUpgrades(EEncounter.Chest);
            Assert.Equal(3, picker.buttons.Length);
            Assert.Equal(3, Shown());
            // A chest shuffle keeps three choices, and the grid is not wrapped into a scroll view.
            Assert.Same(screen.transform, picker.transform.parent);

            // Showing the screen at level 2 wraps the grid. The later show at level 1 must reuse
            // that wrapper and the five buttons.
            screen.ShowLevelupScreen();
            LevelupChoices.Shop.Level.Value = 1;
            screen.ShowLevelupScreen();
            Assert.Equal(5, picker.buttons.Length);
            // At level 1, four of the five buttons show and the fifth is hidden.
            Assert.Equal(4, Shown());
            Assert.False(picker.buttons[4].gameObject.activeSelf);
            // The screen is the grid's grandparent, so there is exactly one viewport between them.
            Assert.Same(screen.transform, picker.transform.parent.parent);
        }
        finally
        {
            (InventoryUtility.upgradePool, LevelupChoices.Shop.Level.Value) = (pool, level);
            Object.Destroy(screen.transform.root.gameObject);
        }
    }

    /// <summary>The Reset Progress button the host's main menu start added, and its label.</summary>
    private static (GameObject, TextMeshProUGUI) ResetButton()
    {
        // The button lives beside the menu's shop button, and the assertion requires exactly one
        // with this name.
        var parent = TestHost.Menu.btnShop.transform.parent;
        Assert.Single(Names(parent), n => n == "Mod_ResetProgress");
        var go = parent.Find("Mod_ResetProgress").gameObject;
        return (go, go.GetComponentInChildren<TextMeshProUGUI>(true));
    }

    /// <summary>Puts the button back as the menu start made it, ready to reset again.</summary>
    private static void Relabel(GameObject go, TextMeshProUGUI label)
    {
        // Clears ResetProgress's private static done flag through reflection so a later test can
        // reset again.
        typeof(ResetProgress).GetField("done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        label.text = "Reset Progress";
        // Refits the button to its restored label.
        ButtonFit.Fit(go, label);
    }

    [Fact]
    public void ResetProgressConfirmedBacksUpThenResetsTheSaveAndModLevelsKeepingSettings()
    {
        TestHost.Start();
        var save = SaveManager.Instance;
        // Keeps the real save objects, which the finally block restores and writes back.
        var (progression, config) = (save.progression, save.config);
        // Levels of every custom shop item, restored one by one after the reset zeroes them.
        var levels = CustomShopItem.All.Select(i => i.Level.Value).ToArray();
        var (go, label) = ResetButton();
        // With DynamicWindows present, a click opens a confirmation prompt instead of needing a
        // second click.
        var windows = new GameObject("DynamicWindows").AddComponent<DynamicWindows>();
        try
        {
            // Running the menu start again must not add a second button, as the next line checks.
            TestHost.Menu.Start();
            ResetButton();
            save.progression = new ProgressionSaveFile { silver = 777 };
            save.config = new ConfigSaveFile();
            save.config.cfAudioSettings.values["master"] = 0.25f;
            // Writes silver 777 to disk so it must appear in the backup.
            save.SaveProgression();
            LevelupChoices.Shop.Level.Value = 2;
            // These levels must show up in the backed-up progress config.
            TimeControl.SlowShop.Level.Value = 3;

            go.GetComponent<Button>().onClick.Invoke();
            // The click only opens the prompt, and silver stays at 777 until Confirm.
            Assert.Equal((1, "Reset Progress?"), (windows.prompts, windows.header));
            Assert.Equal(777, save.progression.silver);
            windows.Confirm();

            // LastBackup is the folder of the newest backup, created under the backups folder of
            // the BepInEx root.
            string dir = ResetProgress.LastBackup;
            Assert.Equal(Path.Combine(BepInEx.Paths.BepInExRootPath, "backups"), Path.GetDirectoryName(dir));
            Assert.Contains("777", File.ReadAllText(Path.Combine(dir, "Saves", "progression.json")));
            string backedUp = File.ReadAllText(Path.Combine(dir, "config", "com.rennetia.morepots.progress.cfg"));
            Assert.Contains("MoreChoicesLevel = 2", backedUp);
            Assert.Contains("SlowTimerLevel = 3", backedUp);
            Assert.True(File.Exists(Path.Combine(dir, "config", "com.rennetia.moreslots.cfg")));
            Assert.Contains(BepInEx.Paths.ConfigPath, File.ReadAllText(Path.Combine(dir, "RESTORE.txt")));

            // After the reset, progression is back to zero silver while the audio setting survives
            // in memory and in config.json.
            Assert.Equal(0, save.progression.silver);
            Assert.Equal(0.25f, save.config.cfAudioSettings.values["master"]);
            Assert.Contains("master", File.ReadAllText(Path.Combine(TestHost.Dir, "Saves", "config.json")));
            // Every custom item's level is zeroed and written to the progress config.
            Assert.All(CustomShopItem.All, i => Assert.Equal(0, i.Level.Value));
            Assert.Contains("MoreChoicesLevel = 0", File.ReadAllText(TestHost.ConfigFile("com.rennetia.morepots.progress.cfg")));
            Assert.Equal("Reset done - restart game", label.text);
        }
        finally
        {
            // Restores and saves the original save files, restores the item levels and relabels
            // the button, in that order.
            Object.Destroy(windows.gameObject);
            (save.progression, save.config) = (progression, config);
            save.SaveProgression();
            save.SaveConfig();
            for (int i = 0; i < levels.Length; i++) CustomShopItem.All[i].Level.Value = levels[i];
            Relabel(go, label);
        }
    }

    [Fact]
    public void ResetWithoutAPromptTakesTwoClicksWithinFiveSecondsAndAFailedBackupResetsNothing()
    {
        // No DynamicWindows exists here, so the button falls back to its click-twice confirmation.
        TestHost.Start();
        var save = SaveManager.Instance;
        var (progression, level, configPath, now) =
            (save.progression, LevelupChoices.Shop.Level.Value, BepInEx.Paths.ConfigPath, Time.realtimeSinceStartup);
        var (go, label) = ResetButton();
        var click = go.GetComponent<Button>().onClick;
        try
        {
            save.progression = new ProgressionSaveFile { silver = 777 };
            LevelupChoices.Shop.Level.Value = 2;
            // The first click only arms the reset.
            click.Invoke();
            Assert.Equal("Click again to reset", label.text);
            // The config folder can't be read: the backup fails, and nothing is reset.
            BepInEx.Paths.ConfigPath = Path.Combine(TestHost.Dir, "missing");
            // 4.9 s after arming is still within the five-second window, so this click attempts
            // the reset, and the unreadable config folder makes the backup fail.
            Time.realtimeSinceStartup += 4.9f;
            click.Invoke();
            Assert.Equal("Reset failed - see log", label.text);
            BepInEx.Paths.ConfigPath = configPath;
            // With the path restored, this click starts a new attempt. The one after it comes 5.1
            // s later, past the window, so it only arms again.
            click.Invoke();
            Time.realtimeSinceStartup += 5.1f;
            click.Invoke();
            Assert.Equal("Click again to reset", label.text);
            // Neither the failed attempt nor the late click changed silver or the shop level.
            Assert.Equal(777, save.progression.silver);
            Assert.Equal(2, LevelupChoices.Shop.Level.Value);
        }
        finally
        {
            BepInEx.Paths.ConfigPath = configPath;
            // Puts the clock back so later tests see the time they expect.
            Time.realtimeSinceStartup = now;
            (save.progression, LevelupChoices.Shop.Level.Value) = (progression, level);
            Relabel(go, label);
        }
    }
}
