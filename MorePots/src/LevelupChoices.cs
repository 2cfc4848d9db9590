/*
 * Adds extra choices to the level-up screen through a shop upgrade, and turns the choice grid into
 * a scrollable list. A Harmony prefix on the picker's shuffle flags level-up shuffles when the
 * bought level is above zero. Before the game fills the buttons, that prefix moves the button grid
 * into a clipped ScrollRect. The postfix then clears the flag, puts extra upgrades that are not
 * already shown onto cloned buttons, scrolls back to the top and chains gamepad navigation through
 * the choices and the footer buttons. A postfix on the picker's Update scrolls the content to
 * follow the selection, and the static viewport, content and scrollRect fields carry the wrapped
 * list between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Inventory__Items__Pickups;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MorePots
{
    internal static class LevelupChoices
    {
        /// <summary>
        /// Null until Bind runs, so Extra and the shuffle prefix must not run before Bind.
        /// </summary>
        internal static CustomShopItem Shop;

        // Set by the Shuffle prefix while a level-up shuffle with extra choices is running.
        internal static bool ShufflingLevelup;

        // set when we wrap the buttons, so the content can be scrolled to the selection
        private static RectTransform viewport;
        /// <summary>
        /// The original button grid after it has been moved into the viewport; also used to tell
        /// that the grid is already wrapped.
        /// </summary>
        private static RectTransform content;
        private static ScrollRect scrollRect;
        /// <summary>
        /// Makes LogLayout dump the hierarchy only once per process.
        /// </summary>
        private static bool loggedLayout;

        /// <summary>
        /// Each bought level is one more choice; for example, level 2 with 3 choices shown by the
        /// game asks for 5 buttons in all.
        /// </summary>
        internal static int Extra => Shop.CurrentLevel;

        /// <summary>
        /// Prices live in the config file, while the bought level lives in the separate progress
        /// file. Prices are passed as a delegate, so each call re-reads the current config value.
        /// </summary>
        internal static void Bind(ConfigFile config, ConfigFile progress)
        {
            var prices = config.Bind("LevelUp", "MoreChoicesPrices", "200,200,200,200",
                "Silver price of each More Choices level, comma separated. The count sets the max level.");
            Shop = new CustomShopItem(103, "More Choices", progress.Bind("Progress", "MoreChoicesLevel", 0,
                "Levels of the More Choices shop upgrade bought. Managed by the mod."),
                () => CustomShopItem.ParsePrices(prices.Value), Description, null);
        }

        private static string Description()
        {
            return "Each level adds one more option to choose from when you level up. The list scrolls.";
        }

        // Runs before the game builds the real choices, and wraps the buttons in a scroll view.
        internal static void Prepare(UpgradePicker picker)
        {
            var buttons = picker.buttons;
            // Nothing to wrap without buttons; this also guards the buttons[0] reads in LogLayout
            // and EnsureScrollView.
            if (buttons == null || buttons.Length == 0) return;
            LogLayout(picker);

            // The first button's parent is taken as the grid that holds every choice.
            EnsureScrollView(buttons[0]);
        }

        /// <summary>
        /// Counts the buttons the game activated, grows the pool, then fills the slots after them
        /// with upgrades not already on screen and hides any slots left over.
        /// </summary>
        private static void AddExtraOptions(UpgradePicker picker)
        {
            var buttons = picker.buttons;
            var shown = 0;
            // Avoid clashing with whatever is actually on the buttons.
            var taken = new HashSet<IntPtr>();
            for (var i = 0; i < buttons.Length; i++)
            {
                var b = buttons[i];
                if (b == null || !b.gameObject.activeSelf) continue;
                shown++;
                // An active button with no upgrade still counts as shown, but it reserves nothing.
                if (b.upgradable != null) taken.Add(b.upgradable.Pointer);
            }

            var count = shown + Extra;
            EnsureButtonPool(picker, count);
            // Re-read, since EnsureButtonPool may have replaced picker.buttons with a larger
            // array.
            buttons = picker.buttons;
            var added = 0;
            // At most 10 random rolls; duplicates are skipped, and an empty roll stops early, so
            // fewer than Extra may be added, as the log below reports.
            for (var attempts = 0; attempts < 10 && added < Extra; attempts++)
            {
                var roll = InventoryUtility.GetRandomUpgrades();
                if (roll == null || roll.Count == 0) break;
                for (var j = 0; j < roll.Count && added < Extra; j++)
                {
                    var up = roll[j];
                    if (up == null || !taken.Add(up.Pointer)) continue;
                    // Writing at shown + added relies on the game's active buttons occupying the
                    // first indices.
                    var button = buttons[shown + added];
                    button.gameObject.SetActive(true);
                    button.SetUpgrade(up);
                    added++;
                }
            }

            // Hides unused slots, such as clones from a larger earlier pool or slots left empty
            // when the rolls ran out.
            for (var i = shown + added; i < buttons.Length; i++)
                buttons[i].gameObject.SetActive(false);
            Plugin.Log.LogInfo($"More Choices: game showed {shown}, added {added} of {Extra} extra.");
        }

        // Clones the last button until the picker has as many as needed.
        private static void EnsureButtonPool(UpgradePicker picker, int needed)
        {
            // The pool only grows; a larger array from an earlier shuffle is kept as it is.
            var buttons = picker.buttons;
            if (buttons.Length >= needed) return;
            var grown = new UpgradeButton[needed];
            for (var i = 0; i < buttons.Length; i++)
            {
                grown[i] = buttons[i];
            }

            // Clones copy the last button and sit under the same parent, so the grid lays them out
            // like the originals.
            var template = buttons[buttons.Length - 1];
            for (var i = buttons.Length; i < needed; i++)
            {
                var clone = UiClone.Clone(template.gameObject, template.transform.parent,
                    $"Mod_UpgradeButton{i}", true).GetComponent<UpgradeButton>();
                // Points each clone at this picker.
                clone.upgradePicker = picker;
                grown[i] = clone;
            }

            // picker.buttons is an Il2Cpp array, so the managed array is wrapped in a new
            // Il2CppReferenceArray and assigned back.
            picker.buttons = new Il2CppReferenceArray<UpgradeButton>(grown);
            Plugin.Log.LogInfo($"More Choices: level-up buttons {buttons.Length} -> {needed}.");
        }

        // Puts the buttons in a clipped ScrollRect, where the original grid was.
        private static void EnsureScrollView(UpgradeButton first)
        {
            var parent = first.transform.parent?.gameObject.GetComponent<RectTransform>();
            // Returns when the grid is already the wrapped content, so later shuffles reuse the
            // same scroll view.
            if (parent == null || (content != null && content.Pointer == parent.Pointer)) return;
            // The grid's old parent, which receives the viewport in the grid's place.
            var holder = parent.parent;
            if (holder == null) return;

            // A fixed box for the choices, kept where the grid was.
            var go = new GameObject("Mod_ChoicesViewport");
            var viewport = go.AddComponent<RectTransform>();
            viewport.SetParent(holder, false);
            // The same sibling index keeps the viewport at the grid's position in any surrounding
            // layout order.
            viewport.SetSiblingIndex(parent.GetSiblingIndex());
            viewport.anchorMin = parent.anchorMin;
            viewport.anchorMax = parent.anchorMax;
            viewport.pivot = parent.pivot;
            viewport.anchoredPosition = parent.anchoredPosition;
            viewport.sizeDelta = parent.sizeDelta;
            viewport.localScale = parent.localScale;
            // Size is read before reparenting, because the new anchors below change the grid's
            // rect.
            var size = parent.rect.size;
            // Takes the grid's place in the surrounding layout.
            var layout = go.AddComponent<LayoutElement>();
            var gridLayout = parent.gameObject.GetComponent<LayoutElement>();
            if (gridLayout != null)
            {
                layout.minWidth = gridLayout.minWidth;
                layout.minHeight = gridLayout.minHeight;
                layout.preferredWidth = gridLayout.preferredWidth;
                layout.preferredHeight = gridLayout.preferredHeight;
                layout.flexibleWidth = gridLayout.flexibleWidth;
                layout.flexibleHeight = gridLayout.flexibleHeight;
                layout.layoutPriority = gridLayout.layoutPriority;
                // Disabled so the outer layout sizes the viewport from the copied values and
                // ignores the growing grid.
                gridLayout.enabled = false;
            }
            else
            {
                // With no LayoutElement on the grid, the viewport is fixed at the grid's current
                // size.
                layout.preferredWidth = size.x;
                layout.preferredHeight = size.y;
            }

            // Clips buttons that fall outside the viewport.
            go.AddComponent<RectMask2D>();
            var back = go.AddComponent<Image>();
            // Fully transparent and not a raycast target, so it neither shows nor blocks clicks on
            // the buttons.
            back.color = new Color(0, 0, 0, 0);
            back.raycastTarget = false;

            // The grid keeps buttons and their offsets. It just grows and moves under the viewport.
            parent.SetParent(viewport, false);
            // Top-stretched with a top pivot: the grid spans the viewport's width and grows
            // downward from its top edge, and a zero anchoredPosition means scrolled to the top.
            parent.anchorMin = new Vector2(0, 1);
            parent.anchorMax = new Vector2(1, 1);
            parent.pivot = new Vector2(0.5f, 1);
            parent.anchoredPosition = Vector2.zero;
            parent.sizeDelta = new Vector2(0, size.y);
            parent.localScale = Vector3.one;
            var fit = parent.gameObject.GetComponent<ContentSizeFitter>() ?? parent.gameObject.AddComponent<ContentSizeFitter>();
            // The grid's height now follows its preferred height, so added buttons make it taller
            // than the viewport and give the ScrollRect room to scroll.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = go.AddComponent<ScrollRect>();
            scroll.content = parent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped keeps the list from scrolling past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            // Stored for FollowSelection and AfterShuffle, which act on the list outside this
            // method.
            LevelupChoices.viewport = viewport;
            LevelupChoices.scrollRect = scroll;
            content = parent;
            Plugin.Log.LogInfo($"More Choices: wrapped '{parent.name}' in a scroll view {size.x:F0}x{size.y:F0}.");
        }

        // After the buttons have the new upgrades: lay them out, and join rows and footer
        // so the gamepad can reach them all.
        internal static void AfterShuffle(UpgradePicker picker)
        {
            // Extra options are added even if wrapping failed; only the scroll handling below
            // needs content.
            AddExtraOptions(picker);
            if (content == null) return;
            // Computes the grid's new height now rather than at the next layout pass, so the reset
            // below uses the final size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            scrollRect?.StopMovement();
            // Each new shuffle starts scrolled to the top.
            content.anchoredPosition = Vector2.zero;
            LinkNavigation(picker);
        }

        // Chains the active choices up and down, and links the last one with the footer buttons.
        private static void LinkNavigation(UpgradePicker picker)
        {
            // Active choices with a Button, in array order.
            var list = new List<Button>();
            foreach (var b in picker.buttons)
            {
                var button = b?.gameObject.GetComponent<Button>();
                if (button != null && b.gameObject.activeSelf) list.Add(button);
            }

            if (list.Count == 0) return;
            var footer = FooterButtons(picker.levelupScreen);
            // Down from the last choice goes to the first footer button when there is one.
            var firstFooter = footer.Count > 0 ? footer[0] : null;
            for (var i = 0; i < list.Count; i++)
            {
                var nav = list[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // The first choice keeps its existing up target.
                nav.selectOnUp = i > 0 ? list[i - 1] : nav.selectOnUp;
                // For example, with 5 choices and footer [skip, refresh], choice 5 goes down to
                // skip; with no footer, the last choice keeps its existing down target.
                nav.selectOnDown = i < list.Count - 1 ? list[i + 1] : firstFooter ?? nav.selectOnDown;
                list[i].navigation = nav;
            }

            var bottom = list[list.Count - 1];
            foreach (var button in footer)
            {
                var nav = button.navigation;
                // Only footer buttons already in explicit mode are repointed; other modes are left
                // as they were.
                if (nav.mode != Navigation.Mode.Explicit) continue;
                nav.selectOnUp = bottom;
                button.navigation = nav;
            }
        }

        // The usable footer buttons of the level-up screen, from left to right.
        private static List<Button> FooterButtons(LevelupScreen screen)
        {
            var result = new List<Button>();
            if (screen == null) return result;
            GameObject[] sources =
            {
                screen.b_banish?.gameObject, screen.b_skip?.gameObject,
                screen.b_refresh?.gameObject, screen.b_leave?.gameObject,
            };

            foreach (var source in sources)
            {
                var button = source == null ? null : source.GetComponent<Button>();
                // Keeps only footer buttons that are visible and can be pressed.
                if (button != null && source.activeInHierarchy && button.interactable) result.Add(button);
            }

            // Sorted by world x, so footer[0] is the leftmost.
            result.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            return result;
        }

        // Moving between the buttons does not move the content, so this does.
        internal static void FollowSelection()
        {
            // Runs on every picker Update, and does nothing until a list has been wrapped and
            // something is selected inside it.
            if (content == null || viewport == null || EventSystem.current == null) return;
            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null || !selected.transform.IsChildOf(content)) return;
            var rect = selected.GetComponent<RectTransform>();
            if (rect == null) return;
            // Unity fills world corners as bottom-left, top-left, top-right, bottom-right; the
            // same array is reused for the viewport.
            var corners = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(corners);
            var top = corners[1].y;
            var bottom = corners[0].y;
            viewport.GetWorldCorners(corners);
            var viewportTop = corners[1].y;
            var viewportBottom = corners[0].y;
            var shift = 0f;
            // For example, a selection 20 units above the viewport's top gives a shift of 20, and
            // the content moves down 20. A selection below gives a negative shift and moves the
            // content up. The top is checked first, so a selection taller than the viewport is
            // aligned at its top.
            if (top > viewportTop) shift = top - viewportTop;
            else if (bottom < viewportBottom) shift = bottom - viewportBottom;
            if (shift != 0f) content.position -= new Vector3(0, shift, 0);
        }

        /// <summary>
        /// Logs the picker's button count and each level from the grid up to the nearest Canvas,
        /// once.
        /// </summary>
        private static void LogLayout(UpgradePicker picker)
        {
            if (loggedLayout) return;
            loggedLayout = true;
            var first = picker.buttons[0];
            Plugin.Log.LogInfo($"More Choices: picker has {picker.buttons.Length} buttons, numUpgrades={picker.numUpgrades}, " +
                               $"parent '{first.transform.parent?.name}' > '{first.transform.parent?.parent?.name}'");

            // Walk up from the button's parent to the nearest canvas, logging which components each
            // level has, so the right one can be found by name.
            for (var t = first.transform.parent; t != null; t = t.parent)
            {
                var comps = string.Join(",", t.gameObject.GetComponents<Component>()
                    .Select(c => c.GetIl2CppType().Name));
                var rect = t.gameObject.GetComponent<RectTransform>();
                Plugin.Log.LogInfo($"  {t.name}: size={rect?.rect.size} [{comps}]");
                // Stops at the first Canvas; without one, the walk continues to the root.
                if (t.gameObject.GetComponent<Canvas>() != null) break;
            }
        }
    }

    // Only level-up shuffles get the extra choices; the postfix adds them. Both time the shuffle.
    [HarmonyPatch(typeof(UpgradePicker), nameof(UpgradePicker.ShuffleUpgrades))]
    internal static class UpgradePicker_ShuffleUpgrades
    {
        /// <summary>
        /// Static, and shared by Prefix and Postfix to time the prepare step, the game's shuffle
        /// and the postfix work in turn.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        private static double prepareMs;

        private static void Prefix(UpgradePicker __instance, Assets.Scripts.UI.InGame.Rewards.EEncounter encounterType)
        {
            timer.Restart();
            prepareMs = 0;
            // Set on every shuffle, so a previous value never carries over.
            LevelupChoices.ShufflingLevelup = encounterType == Assets.Scripts.UI.InGame.Rewards.EEncounter.PickUpgrade
                                              && LevelupChoices.Extra > 0;
            if (!LevelupChoices.ShufflingLevelup) return;
            try
            {
                LevelupChoices.Prepare(__instance);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the game's shuffle still runs.
                Plugin.Log.LogError("More Choices: prepare failed: " + e);
            }

            prepareMs = timer.Elapsed.TotalMilliseconds;
            // Restarted so the postfix measures only the game's own shuffle.
            timer.Restart();
        }

        private static void Postfix(UpgradePicker __instance,
            Assets.Scripts.UI.InGame.Rewards.EEncounter encounterType)
        {
            // Time from the end of the prefix to the postfix, that is, the game's shuffle.
            var gameMs = timer.Elapsed.TotalMilliseconds;
            timer.Restart();
            if (LevelupChoices.ShufflingLevelup)
            {
                // Cleared before AfterShuffle, so the flag is false even if it throws.
                LevelupChoices.ShufflingLevelup = false;
                try
                {
                    LevelupChoices.AfterShuffle(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("More Choices: after shuffle failed: " + e);
                }
            }

            // Mod time is the prepare time plus the postfix work timed since the restart above.
            Performance.Mark($"shuffle {encounterType} (game {gameMs:F1}ms, mod {prepareMs + timer.Elapsed.TotalMilliseconds:F1}ms)");
        }
    }

    // Keeps the selected choice inside the visible part of the list.
    [HarmonyPatch(typeof(UpgradePicker), nameof(UpgradePicker.Update))]
    internal static class UpgradePicker_Update
    {
        private static void Postfix()
        {
            // Runs every frame the picker updates, keeping the selection scrolled into view.
            LevelupChoices.FollowSelection();
        }
    }

    // Times how long the level-up screen takes to open.
    [HarmonyPatch(typeof(LevelupScreen), nameof(LevelupScreen.ShowLevelupScreen))]
    internal static class LevelupScreen_ShowLevelupScreen_Timing
    {
        /// <summary>
        /// Measures from the prefix to the postfix of the same call.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

        private static void Prefix()
        {
            timer.Restart();
        }

        private static void Postfix()
        {
            Performance.Mark($"opened level-up ({timer.Elapsed.TotalMilliseconds:F1}ms)");
        }
    }
}
