using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Choose which weapon the fire button fires - or All to keep the usual
/// behaviour. Pick the weapon with the D-pad (read the button numbers from
/// ManualFire.LogControllerButtons) or the number keys. The choice resets at
/// the start of each run.
/// </summary>
static class WeaponSwap
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> NextButtons;      // D-pad right
    internal static ConfigEntry<string> PreviousButtons;  // D-pad left
    internal static ConfigEntry<bool> NumberRow;
    internal static ConfigEntry<bool> PotSound;

    /// <summary>The game's pot break sound clips, grabbed from a pot.</summary>
    static Il2CppReferenceArray<AudioClip> potClips;
    static bool loggedPot;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("WeaponSwap", "Enabled", true,
            "Choose which weapon the fire button fires (or All) with the " +
            "D-pad or number keys.");
        NextButtons = config.Bind("WeaponSwap", "NextButtons", "Button 11",
            "Controller button(s) that select the next weapon: D-pad right " +
            "(Steam Input names buttons \"Button N\"; the D-pad is 10-13, " +
            "usually up / right / down / left). Turn on LogControllerButtons in " +
            "[ManualFire] to see each button's number.");
        PreviousButtons = config.Bind("WeaponSwap", "PreviousButtons", "Button 13",
            "Controller button(s) that select the previous weapon: D-pad left.");
        NumberRow = config.Bind("WeaponSwap", "AlsoNumberRow", true,
            "Number keys on the main keyboard row work too (not just the " +
            "number pad).");
        PotSound = config.Bind("WeaponSwap", "PotBreakSound", true,
            "Play the pot breaking sound when switching weapons.");
    }

    /// <summary>The weapons a shot will fire right now, in a stable order.</summary>
    internal static List<WeaponBase> Choices()
    {
        var list = new List<WeaponBase>();
        // With no player or inventory the list is empty, and the selection falls back to All.
        WeaponInventory inv = MyPlayer.Instance?.inventory?.weaponInventory;
        if (inv == null)
        {
            return list;
        }
        foreach (var kv in inv.weapons)
        {
            // Null, disabled and unaffected weapons are left out, so indexes count only fireable
            // weapons.
            if (kv.Value != null && kv.Value.enabled &&
                !ManualFire.IsUnaffected(kv.Value))
            {
                list.Add(kv.Value);
            }
        }
        return list;
    }

    /// <summary>What the one-weapon fire path fires: the selection, or all.</summary>
    internal static List<WeaponBase> ToFire(List<WeaponBase> all)
    {
        // A missing or out-of-range selection fires every weapon.
        if (!Enabled.Value || selected < 0 || selected >= all.Count)
        {
            return all;
        }
        return new List<WeaponBase> { all[selected] };
    }

    /// <summary>Reads the buttons / number keys pressed this frame.</summary>
    internal static void Tick()
    {
        if (!Enabled.Value)
        {
            return;
        }

        var choices = Choices();
        // The list can shrink between frames, leaving the stored index past its end.
        if (selected >= choices.Count)
        {
            selected = -1;        // a weapon went away - back to All
        }

        // int.MinValue = nothing pressed, >=0 = that weapon, -1 = All.
        int newSelected = int.MinValue;

        // Next wins over Previous, and both win over the number keys.
        bool next = PadFire.AnyPressed(NextButtons.Value) || PadLayout.DRight.pressed;
        bool previous = PadFire.AnyPressed(PreviousButtons.Value) || PadLayout.DLeft.pressed;
        if (next)
        {
            newSelected = Step(selected, +1, choices.Count);
        }
        else if (previous)
        {
            newSelected = Step(selected, -1, choices.Count);
        }
        else
        {
            // 1-9 pick a weapon; the key after the last weapon picks All.
            for (int i = 0; i <= choices.Count && i < 9; i++)
            {
                // This relies on Keypad1..Keypad9 and Alpha1..Alpha9 being consecutive KeyCode
                // values.
                bool numPad = Input.GetKeyDown(KeyCode.Keypad1 + i);
                bool numRow = NumberRow.Value &&
                    Input.GetKeyDown(KeyCode.Alpha1 + i);
                if (numPad || numRow)
                {
                    newSelected = i < choices.Count ? i : -1;
                    break;
                }
            }
        }

        // With no weapons a press does nothing.
        if (newSelected != int.MinValue && choices.Count > 0)
        {
            // Step the animation the way the button moves the selection.
            int fromPos = selected < 0 ? choices.Count : selected;
            int toPos = newSelected < 0 ? choices.Count : newSelected;
            // Pad presses use the button's direction even across the wrap: Next from All (3) to
            // weapon 0 is +1, not the -3 the difference would give.
            int dir = next ? +1
                    : previous ? -1
                    : System.Math.Sign(toPos - fromPos);
            bool changed = newSelected != selected;
            selected = newSelected;
            // Re-picking the current weapon still shows the popup, but only an actual change plays
            // the sound.
            SwapPopup.Show(choices, selected, dir);
            if (changed)
            {
                PlayPotSound();
            }
        }

        SwapPopup.Animate();
    }

    /// <summary>Next / previous, wrapping, with the position after the last
    /// weapon meaning "All".</summary>
    internal static int Step(int current, int dir, int count)
    {
        // With no weapons the only choice is All.
        if (count <= 0)
        {
            return -1;
        }
        int pos = current < 0 ? count : current;       // count == the All slot
        // C# % keeps the dividend's sign, so the second modulo makes it non-negative. Example,
        // count 3: (0 - 1) % 4 = -1, then (-1 + 4) % 4 = 3, which is All.
        pos = ((pos + dir) % (count + 1) + (count + 1)) % (count + 1);
        return pos == count ? -1 : pos;
    }

    /// <summary>What to show: the selected weapon, or "All".</summary>
    internal static string SelectedName(List<WeaponBase> choices) =>
        selected >= 0 && selected < choices.Count
            ? choices[selected].weaponData?.eWeapon.ToString()
            : "All";

    internal static void NewRun()
    {
        selected = -1;
        // Clearing the clips makes the next swap search the new run's pots again.
        potClips = null;
    }

    /// <summary>
    /// Play one of the game's own pot breaking sounds through AudioManager.
    /// The clips come off a pot's break effect: a RandomSfx's clips, or else
    /// the first AudioSource clip found. They are looked up the first time
    /// they are needed and kept until the next run.
    /// </summary>
    static void PlayPotSound()
    {
        // A failure here is only logged, so the swap itself still goes through.
        try
        {
            if (!PotSound.Value || AudioManager.Instance == null)
            {
                return;
            }
            // An empty array counts as not found.
            if (potClips == null || potClips.Length == 0)
            {
                // Reset so each pot's search can tell whether that pot supplied clips.
                potClips = null;
                // FindObjectsOfTypeAll also returns inactive objects; the search stops at the
                // first pot that yields clips.
                foreach (var pot in Resources.FindObjectsOfTypeAll<InteractablePot>())
                {
                    GameObject go = pot?.potBreakFx;
                    if (go == null)
                    {
                        continue;
                    }
                    foreach (var rnd in go.GetComponentsInChildren<RandomSfx>(true))
                    {
                        if (rnd?.sounds != null && rnd.sounds.Length > 0)
                        {
                            potClips = rnd.sounds;
                            break;
                        }
                    }
                    if (potClips == null)
                    {
                        foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
                        {
                            if (src?.clip != null)
                            {
                                potClips = new Il2CppReferenceArray<AudioClip>(
                                    new[] { src.clip });
                                break;
                            }
                        }
                    }
                    if (potClips != null)
                    {
                        // Logged once per process, because NewRun does not reset loggedPot.
                        if (!loggedPot)
                        {
                            loggedPot = true;
                            Plugin.Log.LogInfo(
                                $"Weapon swap: pot break sound from '{go.name}' " +
                                $"({potClips.Length} clip(s), first '{potClips[0]?.name}').");
                        }
                        break;
                    }
                }
                if (potClips == null)
                {
                    // Nothing is cached here, so every later swap searches again until a pot is
                    // loaded.
                    return;               // no pot in memory
                }
            }
            // The int overload of Random.Range excludes the upper bound, so the index stays in
            // range.
            var clip = potClips[UnityEngine.Random.Range(0, potClips.Length)];
            if (clip != null)
            {
                AudioManager.Instance.PlaySfx(clip);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Weapon swap: pot sound failed: " + ex.Message);
        }
    }

    /// <summary>
    /// -1 means All, and NewRun resets it to All.
    /// </summary>
    static int selected = -1;            // -1 = All
}
