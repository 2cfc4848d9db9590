// Stand-in for the game's classes, written for this project: the main menu's silver shop.
using System;
using System.Runtime.CompilerServices;
using Assets.Scripts.Saves___Serialization.SaveFiles;
using TMPro;
using UnityEngine;

namespace Assets.Scripts.UI._Menus___UI.MainMenu.Shop
{
    /// <summary>One item's card in the shop.</summary>
    public class ShopContainer : MonoBehaviour
    {
        public ShopItemData data;
    }

    /// <summary>The shop screen: buys or refunds the selected card's item.</summary>
    public class ShopWindow : MonoBehaviour
    {
        public ShopContainer currentContainer;
        public ShopFooter footer;

        public static IntPtr NativeMethodInfoPtr_Buy_Public_Void_0 = GameNativeMethods.For(typeof(ShopWindow), nameof(Buy));
        public static IntPtr NativeMethodInfoPtr_Refund_Public_Void_0 = GameNativeMethods.For(typeof(ShopWindow), nameof(Refund));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Buy() => Change((progression, data) => progression.PurchaseShopItem(data));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refund() => Change((progression, data) => progression.RefundShopItem(data));

        /// <summary>Stand-in only: applies a purchase or refund to the selected item, then saves and updates the footer.</summary>
        private void Change(Func<ProgressionSaveFile, ShopItemData, bool> change)
        {
            ShopItemData data = currentContainer?.data;
            SaveManager save = SaveManager.Instance;
            if (data == null || save?.progression == null) return;
            if (!change(save.progression, data)) return;
            save.SaveProgression();
            if (footer != null) footer.Set(currentContainer);
        }
    }

    /// <summary>The text under the shop: the clicked item's title and description.</summary>
    public class ShopFooter : MonoBehaviour
    {
        public TextMeshProUGUI t_title;
        public TextMeshProUGUI t_description;

        public static IntPtr NativeMethodInfoPtr_Set_Public_Void_ShopContainer_0 = GameNativeMethods.For(typeof(ShopFooter), nameof(Set));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(ShopContainer shopContainerClicked)
        {
            ShopItemData data = shopContainerClicked?.data;
            if (data == null) return;
            if (t_title != null) t_title.text = data.title;
            if (t_description != null) t_description.text = data.description;
        }
    }
}
