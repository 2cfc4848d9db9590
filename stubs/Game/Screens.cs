// Stand-in for the game's classes, written for this project: its screens (pause menu, level-up, main menu, prompts).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Saves___Serialization.Progression;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.UI.InGame.Rewards;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>The pause menu; main is its window (a canvas with a column of buttons).</summary>
public class PauseUi : MonoBehaviour
{
    public GameObject main;

    public static IntPtr NativeMethodInfoPtr_Pause_Public_Void_0 = GameNativeMethods.For(typeof(PauseUi), nameof(Pause));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        MyTime.paused = true;
        if (main != null) main.SetActive(true);
    }
}

/// <summary>The game's button behaviour: plays its click sound.</summary>
public class MyButton : MonoBehaviour
{
    /// <summary>Clicks played by every MyButton.</summary>
    public static int sfxPlayed;
    public AudioClip clickSfx;

    public void PlaySfx()
    {
        sfxPlayed++;
        if (clickSfx != null && AudioManager.Instance != null) AudioManager.Instance.PlaySfx(clickSfx);
    }
}

/// <summary>Sizes the label's rect to its text plus Padding on each side, no bigger than MaxSize (where above 0).</summary>
public class TextSizer : MonoBehaviour
{
    public Vector2 MaxSize;
    public Vector2 Padding;
    public Vector2 size;

    public void Refresh()
    {
        TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
        if (label == null) return;
        Vector2 text = label.GetPreferredValues(label.text);
        float width = text.x + Padding.x * 2f;
        float height = text.y + Padding.y * 2f;
        if (MaxSize.x > 0f) width = Math.Min(width, MaxSize.x);
        if (MaxSize.y > 0f) height = Math.Min(height, MaxSize.y);
        size = new Vector2(width, height);
        RectTransform rect = GetComponent<RectTransform>();
        if (rect != null) rect.sizeDelta = size;
    }
}

/// <summary>Keeps a button's label on as many lines as its width needs.</summary>
public class ButtonTextWrapper : MonoBehaviour
{
    public string text;

    public void Refresh()
    {
        text = GetComponentInChildren<TextMeshProUGUI>(true)?.text;
    }
}

/// <summary>One choice of the level-up picker.</summary>
public class UpgradeButton : MonoBehaviour
{
    public UnlockableData upgradable;
    public UpgradePicker upgradePicker;

    public void SetUpgrade(UnlockableData upgrade)
    {
        upgradable = upgrade;
        TextMeshProUGUI label = GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.text = upgrade != null ? upgrade.name : "";
    }
}

/// <summary>The level-up choices: numUpgrades buttons filled with random upgrades.</summary>
public class UpgradePicker : MonoBehaviour
{
    public Il2CppReferenceArray<UpgradeButton> buttons;
    public int numUpgrades = 3;
    public LevelupScreen levelupScreen;
    public EEncounter encounter;
    /// <summary>The button selected at the last Update, and the upgrade the last SelectUpgrade took.</summary>
    public UpgradeButton selected;
    public UnlockableData picked;

    public static IntPtr NativeMethodInfoPtr_ShuffleUpgrades_Public_Void_EEncounter_0 = GameNativeMethods.For(typeof(UpgradePicker), nameof(ShuffleUpgrades));
    public static IntPtr NativeMethodInfoPtr_Update_Public_Void_0 = GameNativeMethods.For(typeof(UpgradePicker), nameof(Update));
    public static IntPtr NativeMethodInfoPtr_SelectUpgrade_Public_Void_0 = GameNativeMethods.For(typeof(UpgradePicker), nameof(SelectUpgrade));

    /// <summary>Fills the first numUpgrades buttons with different upgrades and shows them; hides the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShuffleUpgrades(EEncounter encounterType)
    {
        encounter = encounterType;
        if (buttons == null) return;
        var chosen = new List<UnlockableData>();
        for (int attempt = 0; attempt < 10 && chosen.Count < numUpgrades; attempt++)
        {
            List<UnlockableData> roll = InventoryUtility.GetRandomUpgrades();
            if (roll == null || roll.Count == 0) break;
            foreach (UnlockableData upgrade in roll)
                if (chosen.Count < numUpgrades && upgrade != null && !chosen.Contains(upgrade)) chosen.Add(upgrade);
        }
        for (int i = 0; i < buttons.Length; i++)
        {
            UpgradeButton button = buttons[i];
            if (button == null) continue;
            bool shown = i < chosen.Count;
            button.gameObject.SetActive(shown);
            if (!shown) continue;
            button.upgradePicker = this;
            button.SetUpgrade(chosen[i]);
        }
    }

    /// <summary>Follows the selection of the event system.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        selected = current != null ? current.GetComponent<UpgradeButton>() : null;
    }

    /// <summary>Takes the selected choice (else the first shown one) and closes the level-up screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectUpgrade()
    {
        UpgradeButton button = selected;
        if (button == null && buttons != null)
            foreach (UpgradeButton b in buttons)
                if (b != null && b.gameObject.activeSelf) { button = b; break; }
        picked = button?.upgradable;
        if (levelupScreen != null) levelupScreen.CloseLevelupScreen();
    }
}

/// <summary>The level-up screen: the picker and the footer buttons.</summary>
public class LevelupScreen : MonoBehaviour
{
    public UpgradePicker upgradePicker;
    public MyButton b_banish;
    public MyButton b_skip;
    public MyButton b_refresh;
    public MyButton b_leave;
    public bool isOpen;

    public static IntPtr NativeMethodInfoPtr_ShowLevelupScreen_Public_Void_0 = GameNativeMethods.For(typeof(LevelupScreen), nameof(ShowLevelupScreen));
    public static IntPtr NativeMethodInfoPtr_CloseLevelupScreen_Public_Void_0 = GameNativeMethods.For(typeof(LevelupScreen), nameof(CloseLevelupScreen));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLevelupScreen()
    {
        isOpen = true;
        gameObject.SetActive(true);
        if (upgradePicker != null) upgradePicker.ShuffleUpgrades(EEncounter.PickUpgrade);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseLevelupScreen()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }
}

/// <summary>The main menu. Its buttons show once the player has played the runs the menu meta asks for.</summary>
public class MainMenu : MonoBehaviour
{
    public GameObject btnShop;
    public bool shopUnlocked;
    public bool unlocksUnlocked;
    public bool questsUnlocked;
    public bool quickQuestsUnlocked;
    public bool leaderboardsUnlocked;

    public static IntPtr NativeMethodInfoPtr_Start_Public_Void_0 = GameNativeMethods.For(typeof(MainMenu), nameof(Start));
    public static IntPtr NativeMethodInfoPtr_RefreshButtons_Public_Void_0 = GameNativeMethods.For(typeof(MainMenu), nameof(RefreshButtons));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        RefreshButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshButtons()
    {
        ProgressionSaveFile progression = SaveManager.Instance?.progression;
        if (progression == null) return;
        MenuMeta meta = progression.menuMeta ?? new MenuMeta();
        int runs = progression.numRuns;
        shopUnlocked = runs >= meta.numRunsForShop;
        unlocksUnlocked = runs >= meta.numRunsForUnlocks;
        questsUnlocked = runs >= meta.numRunsForQuests;
        quickQuestsUnlocked = runs >= meta.numRunsForQuickQuests;
        leaderboardsUnlocked = runs >= meta.numRunsForLeaderboards;
        if (btnShop != null) btnShop.SetActive(shopUnlocked);
    }
}

/// <summary>The game's pop-up windows. A prompt waits until Confirm runs onConfirm.</summary>
public class DynamicWindows : MonoBehaviour
{
    public string header;
    public string text;
    public Il2CppSystem.Action onConfirm;
    public int prompts;

    public void NewWindowPrompt(string header, string text, Il2CppSystem.Action onConfirm)
    {
        this.header = header;
        this.text = text;
        this.onConfirm = onConfirm;
        prompts++;
    }

    /// <summary>The player clicks the prompt's confirm button.</summary>
    public void Confirm()
    {
        Il2CppSystem.Action action = onConfirm;
        onConfirm = null;
        action?.Invoke();
    }

}
