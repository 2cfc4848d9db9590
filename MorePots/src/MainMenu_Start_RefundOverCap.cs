/*
 * Calls CustomShopItem.RefundLevelsOverCap after the main menu's Start has run, logging any
 * exception instead of letting it escape the menu start-up.
 */
using Assets.Scripts.Saves___Serialization.SaveFiles;
using HarmonyLib;

namespace MorePots;

[HarmonyPatch(typeof(MainMenu), "Start")]
internal static class MainMenu_Start_RefundOverCap
{
    private static void Postfix()
    {
        try { CustomShopItem.RefundLevelsOverCap(); }
        catch (System.Exception ex) { Plugin.Log.LogError("Refunding levels over the cap failed: " + ex); }
    }
}
