using Assets.Scripts.Utility;
using HarmonyLib;

namespace MorePots;

[HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
internal static class MainMenu_Start_HideStamina
{
    private static void Postfix()
    {
        ManualFire.InRun = false;
        StaminaBar.SetVisible(false);
        SwapPopup.Hide();
        AuraTint.Clear();
        PassiveFx.SetHum(false);
        PassiveFx.EndPulse();
    }
}

/// <summary>
/// Run start: fill the tank, reset the weapon swap and effects, show the bar.
/// </summary>
[HarmonyPatch(typeof(MyTime), nameof(MyTime.OnNewRunStarted))]
internal static class MyTime_OnNewRunStarted_Stamina
{
    private static void Postfix()
    {
        ManualFire.InRun = true;
        ManualFire.Stamina = ManualFire.MaxStamina;
        WeaponSwap.NewRun();
        AuraTint.Clear();
        PassiveFx.NewRun();
        StaminaBar.SetVisible(ManualFire.Active);
    }
}
