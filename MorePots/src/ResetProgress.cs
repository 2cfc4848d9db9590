using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MorePots;

// Main menu "Reset Progress" button: wipes the whole save (characters, upgrades,
// unlocks, tomes, weapons, stats, silver) but keeps your settings.
// A timestamped backup of the save files and config files is always written
// first to <BepInEx>/backups and noted in RESTORE.txt inside that folder.
internal static class ResetProgress
{
    private const string ButtonName = "Mod_ResetProgress";
    // Fallback two-click window, used only if the confirm popup is not found.
    private const float ConfirmSeconds = 5f;

    /// <summary>
    /// Starts far in the past, so the first click can never fall within ConfirmSeconds and always
    /// only arms.
    /// </summary>
    private static float armedAt = -100f;
    /// <summary>
    /// Set only after a successful reset. It then blocks any further reset until the game restarts.
    /// </summary>
    private static bool done;

    private const string PromptHeader = "Reset Progress?";
    private const string PromptText = "Are you sure? This permanently wipes your progress: characters,"
        + " unlocks, tomes, weapons, stats, silver and this mod's upgrades. Your settings are kept."
        + " A backup is saved first to BepInEx/backups.";

    internal static string? LastBackup;

    // Copy the save and config folders somewhere safe, with instructions.
    // Returns the backup folder.
    internal static string Backup()
    {
        // The name is timestamped to the second. Two backups made in the same second share a
        // folder and overwrite each other's files.
        var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "backups",
            DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        Directory.CreateDirectory(dir);

        // The game's save folder.
        var saves = Path.Combine(Application.persistentDataPath, "Saves");
        if (Directory.Exists(saves))
            CopyDirectory(saves, Path.Combine(dir, "Saves"));

        // Mod configs (.cfg).
        var cfgDir = Path.Combine(dir, "config");
        Directory.CreateDirectory(cfgDir);
        // Both plug-ins' files share the Plugin.Guid prefix, so this copies their settings and the
        // MorePots progress file with the upgrade levels. Other config files are not part of the backup.
        foreach (var cfg in Directory.GetFiles(BepInEx.Paths.ConfigPath, "com.rennetia.*.cfg"))
            File.Copy(cfg, Path.Combine(cfgDir, Path.GetFileName(cfg)), true);

        File.WriteAllText(Path.Combine(dir, "RESTORE.txt"),
            "To restore: close the game, then copy the 'Saves' folder back to\r\n" +
            "  " + saves + "\r\n" +
            "and the files in 'config' back to\r\n" +
            "  " + BepInEx.Paths.ConfigPath + "\r\n" +
            "Steam Cloud may sync the save folder; if an old save reappears, check Steam Cloud for Megabonk.\r\n");
        return dir;
    }

    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from))
            CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // Set this mod's upgrades to level 0 directly.
    internal static void ResetModLevels()
    {
        foreach (var item in CustomShopItem.All)
            item.Level.Value = 0;
        Plugin.Log.LogInfo($"Reset: mod upgrade levels set to 0 ({string.Join(", ", CustomShopItem.All.ConvertAll(i => i.Title))}).");
    }

    // Add a button to the main menu beside the Shop button: a copy of the Shop
    // button with its click replaced by our action.
    internal static void AddMenuButton(MainMenu menu)
    {
        var shopBtn = menu.btnShop;
        if (shopBtn == null || shopBtn.transform.parent == null)
        {
            Plugin.Log.LogWarning("Reset: main menu Shop button not found; no Reset Progress button added.");
            return;
        }
        var parent = shopBtn.transform.parent;
        // Start can run again when the menu is re-entered. The name check keeps the button from
        // being added twice.
        if (parent.Find(ButtonName) != null) return;

        var go = UiClone.Clone(shopBtn, parent, ButtonName, true);
        go.transform.SetAsLastSibling();
        go.SetActive(true);

        var label = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.text = "Reset Progress";
            label.textWrappingMode = TextWrappingModes.NoWrap; // one line
            ButtonFit.Fit(go, label);
        }

        var button = go.GetComponent<Button>();
        if (button == null)
        {
            Plugin.Log.LogWarning("Reset: copied Shop button has no Button component.");
            return;
        }
        // Replaces the event so a click does not also run the Shop button's handlers carried over
        // by the copy.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener((System.Action)(() => OnClick(go, label)));
        Plugin.Log.LogInfo($"Reset: added 'Reset Progress' button to the main menu (under '{parent.name}').");
    }

    // Asks for confirmation with the game's popup; its confirm runs the reset.
    // Without the popup, a second click within ConfirmSeconds runs it.
    private static void OnClick(GameObject button, TextMeshProUGUI? label)
    {
        if (done) return;
        var window = FindDynamicWindows();
        if (window != null)
        {
            Plugin.Log.LogInfo("Reset: asking for confirmation.");
            window.NewWindowPrompt(PromptHeader, PromptText,
                DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((System.Action)(() => DoReset(button, label))));
            return;
        }

        // Popup unavailable: double-click within the window.
        float now = Time.realtimeSinceStartup;
        // Example: armed at 12.0 s, a click at 16.5 s resets, while a click at 17.5 s only
        // re-arms.
        if (now - armedAt <= ConfirmSeconds)
        {
            // Disarmed first so that any later click starts a new two-click cycle.
            armedAt = -100f;
            DoReset(button, label);
        }
        else
        {
            armedAt = now;
            SetLabel(button, label, "Click again to reset");
            Plugin.Log.LogInfo("Reset: popup unavailable; armed, click again within 5 seconds to reset.");
        }
    }

    private static void DoReset(GameObject button, TextMeshProUGUI? label)
    {
        // The popup confirm and the double-click both end here. This guard keeps a repeated
        // confirm from resetting twice.
        if (done) return;
        bool ok = ResetEverything();
        done = ok;
        SetLabel(button, label, ok ? "Reset done - restart game" : "Reset failed - see log");
    }

    // The game's confirm popup. Looked up each time; only an instance in a
    // loaded scene is used.
    private static DynamicWindows? FindDynamicWindows()
    {
        foreach (var d in Resources.FindObjectsOfTypeAll<DynamicWindows>())
            if (d != null && d.gameObject.scene.IsValid()) return d;
        return null;
    }

    private static void SetLabel(GameObject button, TextMeshProUGUI? label, string text)
    {
        if (label == null) return;
        label.text = text;
        ButtonFit.Fit(button, label); // refit: the result may be longer than the prompt
    }

    // Backs up first; proceeds only if the backup succeeded (so a reset always
    // leaves something to restore from).
    private static bool ResetEverything()
    {
        // If the backup throws, this returns before anything has been changed.
        try
        {
            LastBackup = Backup();
            Plugin.Log.LogInfo($"Reset: backed up save and mod files to {LastBackup}");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Reset: backup failed, nothing was reset: {ex}");
            return false;
        }

        try
        {
            var saveMgr = SaveManager.Instance;
            // A value of -1 in the log means there was no progression object.
            int beforeSilver = saveMgr.progression?.silver ?? -1;

            // Your settings survive: remember them before the reset and put
            // them back afterwards.
            var liveCfg = saveMgr.config;
            // These references are taken before ResetAll so they can be assigned back afterwards.
            // The log line below reports whether ResetAll swapped the config object.
            var cfGameSettings = liveCfg?.cfGameSettings;
            var cfVideoSettings = liveCfg?.cfVideoSettings;
            var cfAudioSettings = liveCfg?.cfAudioSettings;
            var cfControlSettings = liveCfg?.cfControlSettings;
            var cfVisualsSettings = liveCfg?.cfVisualsSettings;
            var cfOtherSettings = liveCfg?.cfOtherSettings;
            var otherSettings = liveCfg?.otherSettings;
            bool hasSelectedLanguage = liveCfg?.hasSelectedLanguage ?? false;

            saveMgr.ResetAll();

            // Put your settings back and save them, so relaunching shows your
            // old settings.
            var restoreTo = saveMgr.config;
            // Settings are restored only when the game settings were captured. Otherwise the
            // post-reset config stays as it is.
            if (restoreTo != null && cfGameSettings != null)
            {
                restoreTo.cfGameSettings = cfGameSettings;
                restoreTo.cfVideoSettings = cfVideoSettings;
                restoreTo.cfAudioSettings = cfAudioSettings;
                restoreTo.cfControlSettings = cfControlSettings;
                restoreTo.cfVisualsSettings = cfVisualsSettings;
                restoreTo.cfOtherSettings = cfOtherSettings;
                restoreTo.otherSettings = otherSettings;
                restoreTo.hasSelectedLanguage = hasSelectedLanguage;
                saveMgr.SaveConfig();
                Plugin.Log.LogInfo($"Reset: kept your settings (config object {(restoreTo.Pointer == liveCfg!.Pointer ? "reused" : "replaced")}).");
            }

            // Runs after the game reset. This only happens if ResetAll and the settings restore
            // did not throw.
            ResetModLevels();

            Plugin.Log.LogInfo($"Reset: game save reset (silver {beforeSilver} -> {saveMgr.progression?.silver}). Restart the game to reload menus.");
            LogSaveFiles();
            return true;
        }
        catch (Exception ex)
        {
            // A failure here can come after ResetAll, which may leave progress partly reset. The
            // backup path is logged so it can be restored.
            Plugin.Log.LogError($"Reset: reset failed (backup is at {LastBackup}): {ex}");
            return false;
        }
    }

    private static void LogSaveFiles()
    {
        var dir = Path.Combine(Application.persistentDataPath, "Saves");
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
        {
            var info = new FileInfo(f);
            Plugin.Log.LogInfo($"Reset:   {Path.GetFileName(f)} {info.Length} bytes, written {info.LastWriteTime:HH:mm:ss}");
        }
    }
}

// Adds the button whenever the main menu starts. Reset itself never runs on its own.
[HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
internal static class MainMenu_Start
{
    private static void Postfix(MainMenu __instance)
    {
        try { ResetProgress.AddMenuButton(__instance); }
        catch (Exception ex) { Plugin.Log.LogError($"Reset: adding main menu button failed: {ex}"); }
    }
}
