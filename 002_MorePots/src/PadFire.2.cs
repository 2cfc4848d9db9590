using System;
using System.Collections.Generic;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using HarmonyLib;
using MorePots;
using Rewired;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Reads the controller's buttons directly from Rewired and matches them by name against a
/// comma-separated list, ignoring case.
/// </summary>
internal static class PadFire
{
    private static bool listed;

    internal static bool Held() { return AnyHeld(ManualFire.PadButtonNames.Value, true); }

    /// <summary>First frame any of the given button names reads down.</summary>
    internal static bool AnyPressed(string nameList)
    {
        try
        {
            var helper = MyInputManager.GetPlayer()?.controllers;
            if (helper == null || helper.joystickCount <= 0) { return false; }
            var names = nameList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var joysticks = helper.Joysticks;
            for (int j = 0; j < helper.joystickCount; j++)
            {
                var joy = joysticks[j];
                if (joy == null) { continue; }
                var buttons = joy.Buttons;
                for (int k = 0; k < joy.buttonCount; k++)
                {
                    var button = buttons[k];
                    if (button == null || !button.value || button.valuePrev) { continue; }
                    foreach (var name in names)
                    {
                        if (string.Equals(name, button.name, StringComparison.OrdinalIgnoreCase)) { return true; }
                    }
                }
            }
        }
        catch { }
        return false;
    }

    internal static bool AnyHeld(string nameList, bool logPresses = false)
    {
        try
        {
            var helper = MyInputManager.GetPlayer()?.controllers;
            if (helper == null) { return false; }
            int count = helper.joystickCount;
            if (count <= 0) { return false; }
            var joysticks = helper.Joysticks;
            var names = nameList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int j = 0; j < count; j++)
            {
                var joy = joysticks[j];
                if (joy == null) { continue; }
                var buttons = joy.Buttons;
                int n = joy.buttonCount;
                if (!listed)
                {
                    listed = true;
                    var names2 = new List<string>();
                    for (int k = 0; k < n; k++) { names2.Add(buttons[k]?.name); }
                    Plugin.Log.LogInfo($"Manual fire: controller '{joy.name}' buttons: {string.Join(", ", names2)}");
                }
                for (int k = 0; k < n; k++)
                {
                    var button = buttons[k];
                    if (button == null) { continue; }
                    // Surface what the pad calls the button you actually pulled, so the default can be
                    // set without guesswork.
                    if (logPresses && button.value && !button.valuePrev && ManualFire.LogButtons.Value)
                    {
                        Plugin.Log.LogInfo($"Manual fire: controller button pressed: '{button.name}'");
                    }
                    if (!button.value) { continue; }
                    foreach (var name in names)
                    {
                        if (string.Equals(name, button.name, StringComparison.OrdinalIgnoreCase)) { return true; }
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (!listed) { listed = true; Plugin.Log.LogWarning("Manual fire: reading the controller failed: " + e.Message); }
        }
        return false;
    }
}

/// <summary>
/// Logs the first distinct damage source names, and when a source names an always-on weapon, scales
/// its damage down outside the full-damage window. Full and reduced hits are counted.
/// </summary>
[HarmonyPatch(typeof(WeaponUtility), nameof(WeaponUtility.GetDamageContainer),
    new Type[] { typeof(DamageContainer), typeof(float), typeof(float), typeof(string), typeof(Vector3), typeof(Enemy) })]
internal static class WeaponUtility_GetDamageContainer2_ManualFire
{
    private static readonly HashSet<string> seen = new HashSet<string>();

    private static void Postfix(string damageSourceName, DamageContainer __result)
    {
        if (!ManualFire.Active || __result == null || string.IsNullOrEmpty(damageSourceName)) { return; }
        if (seen.Count < 30 && seen.Add(damageSourceName)) { Plugin.Log.LogInfo($"Manual fire: damage source seen: '{damageSourceName}'"); }
        var w = ManualFire.AlwaysOnWeaponNamed(damageSourceName);
        if (w == null) { return; }
        if (ManualFire.InFullWindow(w)) { ManualFire.FullHits++; return; }
        __result.damage *= ManualFire.AlwaysOnDamage.Value;
        ManualFire.ReducedHits++;
    }
}
