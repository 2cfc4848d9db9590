using Assets.Scripts.UI._Menus___UI.MainMenu.Shop;
using HarmonyLib;

namespace MorePots;

// After the footer is set for a clicked shop container, show the custom item's
// own title and description.
[HarmonyPatch(typeof(ShopFooter), nameof(ShopFooter.Set))]
internal static class ShopFooter_Set
{
    /// <summary>
    /// Runs after the game's Set, so these texts replace whatever it wrote for this container.
    /// </summary>
    private static void Postfix(ShopFooter __instance, ShopContainer shopContainerClicked)
    {
        // A null container or a vanilla item leaves the game's footer text in place.
        CustomShopItem custom = shopContainerClicked == null ? null : CustomShopItem.For(shopContainerClicked.data);
        if (custom == null) return;

        __instance.t_title.text = custom.Title;
        __instance.t_description.text = custom.FullDescription();
    }
}
