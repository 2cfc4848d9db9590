using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Assets.Scripts._Data.ShopItems;
using Assets.Scripts.Inventory__Items__Pickups;
using UnityEngine;

namespace MoreSlots;

/// <summary>
/// More Megabonk tome and weapon slots. The "Tomes" and "Weapons" upgrades in the
/// silver shop each gain extra levels beyond their usual cap, written into the
/// shop data on every load. The game's slot counters and inventory screens use the
/// raised cap only while one of those game checks is active.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin {
	public const string Guid = "com.rennetia.moreslots";
	public const string Name = "MoreSlots";
	public const string Version = "0.3.0";
	internal static new ManualLogSource Log;

	public override void Load() {
		Log = base.Log;

		SlotShop.Tomes = new SlotShop(EShopItem.Tomes,
			Config.Bind("Tomes", "ExtraSlots", 4,
				"Additional tome slot levels added to the shop's Tomes upgrade."),
			Config.Bind("Tomes", "PricePerSlot", 135,
				"Silver cost of each added tome slot level."));
		SlotShop.Weapons = new SlotShop(EShopItem.ShopWeaponSlots,
			Config.Bind("Weapons", "ExtraSlots", 4,
				"Additional weapon slot levels added to the shop's Weapons upgrade."),
			Config.Bind("Weapons", "PricePerSlot", 125,
				"Silver cost of each added weapon slot level."));
		Harmony harmony = new Harmony(Guid);
		harmony.PatchAll();
		MaxSlotPatches.Apply(harmony);
		Log.LogInfo($"{Name} {Version} loaded. {SlotShop.Tomes} | {SlotShop.Weapons}");
	}
}

/// <summary>One slot upgrade in the shop data, with its configured extra levels and price.</summary>
internal class SlotShop {
	internal static SlotShop Tomes;
	internal static SlotShop Weapons;

	internal readonly EShopItem Item;
	internal readonly ConfigEntry<int> Extra;
	internal readonly ConfigEntry<int> Price;
	/// <summary>
	/// -1 means the shop data has not loaded yet.
	/// </summary>
	internal int OrigMax = -1;

	internal SlotShop(EShopItem item, ConfigEntry<int> extra, ConfigEntry<int> price) {
		Item = item;
		Extra = extra;
		Price = price;
	}

	internal bool Ready => OrigMax >= 0;

	internal static SlotShop For(EShopItem item) =>
		item == EShopItem.Tomes ? Tomes : item == EShopItem.ShopWeaponSlots ? Weapons : null;

	/// <summary>
	/// Null until the first data load has recorded OrigMax, so the shop patches keep the game's
	/// values before then.
	/// </summary>
	internal static SlotShop For(ShopItemData data) => For(data.eShopItem) is { Ready: true } slot ? slot : null;

	internal int CurrentLevel() =>
		SaveManager.Instance?.progression?.shopItems is { } levels && levels.TryGetValue(Item, out int level) ? level : 0;

	/// <summary>
	/// Levels above the original cap. With OrigMax 4 and saved level 6 this gives 2, and it gives 0
	/// before the first data load.
	/// </summary>
	internal int BoughtExtra() => !Ready ? 0 : Math.Max(0, CurrentLevel() - OrigMax);

	public override string ToString() => $"{Item}: +{Extra.Value} @ {Price.Value} silver";
}

/// <summary>
/// Raises the cap of each slot upgrade whenever the shop data loads. The original
/// cap is remembered from the first load.
/// </summary>
[HarmonyPatch(typeof(DataManager), nameof(DataManager.Load))]
internal static class DataManager_Load {
	private static void Postfix(DataManager __instance) {
		foreach (SlotShop slot in new[] { SlotShop.Tomes, SlotShop.Weapons }) {
			ShopItemData data = __instance.GetShopItemData(slot.Item);
			if (data == null) {
				Plugin.Log.LogWarning($"{slot.Item} shop item not found; not patched.");
				continue;
			}

			// Only the first load records the original cap, so reloading never stacks extras. With
			// a cap of 4 and 4 extra, every load sets 8, not 12.
			if (slot.OrigMax < 0) slot.OrigMax = data.maxLevel;
			data.maxLevel = slot.OrigMax + slot.Extra.Value;
			Plugin.Log.LogInfo($"{slot.Item} shop item: maxLevel {slot.OrigMax} -> {data.maxLevel}");
		}
	}
}

/// <summary>
/// Reports the raised cap of the slot upgrades.
/// </summary>
[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetMaxLevel))]
internal static class ShopItemData_GetMaxLevel {
	private static void Postfix(ShopItemData __instance, ref int __result) {
		if (SlotShop.For(__instance) != null) __result = __instance.maxLevel;
	}
}

[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.IsMaxLevel))]
internal static class ShopItemData_IsMaxLevel {
	private static void Postfix(ShopItemData __instance, ref bool __result) {
		if (SlotShop.For(__instance) is { } slot) __result = slot.CurrentLevel() >= __instance.maxLevel;
	}
}

/// <summary>
/// Levels beyond the normal cap cost one flat amount each. Below the cap, the
/// game's own price applies.
/// </summary>
[HarmonyPatch(typeof(ShopItemData), nameof(ShopItemData.GetLevelPrice))]
internal static class ShopItemData_GetLevelPrice {
	private static bool Prefix(ShopItemData __instance, int level, ref int __result) {
		// Levels below the original cap keep the game's price. With OrigMax 4, levels 4 and up
		// cost the flat configured price.
		if (SlotShop.For(__instance) is not { } slot || level < slot.OrigMax) return true;
		__result = slot.Price.Value;
		return false;
	}
}

/// <summary>
/// Adds the bought extra slots to the game's tome and weapon slot caps, but only
/// while one of the game's slot checks or inventory screens is running.
/// </summary>
internal static class MaxSlotPatches {
	private enum Kind { None, Tomes, Weapons, Both }

	/// <summary>
	/// Per thread, so a check running on one thread never raises caps seen by another.
	/// </summary>
	[ThreadStatic] private static int depth;
	[ThreadStatic] private static Kind kind;

	internal static void Apply(Harmony harmony) {
		MethodInfo tomes = AccessTools.Method(typeof(InventoryUtility), nameof(InventoryUtility.GetNumMaxTomeSlots));
		MethodInfo weapons = AccessTools.Method(typeof(InventoryUtility), nameof(InventoryUtility.GetNumMaxWeaponSlots));
		// When both cap getters resolve to one native function, a single postfix already covers
		// both, and only the scope kind tells the two callers apart.
		bool shared = NativeAddress("NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0")
			== NativeAddress("NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0");

		harmony.Patch(tomes, postfix: new HarmonyMethod(typeof(MaxSlotPatches), nameof(CapPostfix)));
		if (!shared) harmony.Patch(weapons,
			postfix: new HarmonyMethod(typeof(MaxSlotPatches), nameof(CapPostfix)));

		Scope(harmony, nameof(InventoryUtility.GetNumAvailableTomeSlots), nameof(TomesPrefix));
		Scope(harmony, nameof(InventoryUtility.CanUnlockTomes), nameof(TomesPrefix));
		Scope(harmony, nameof(InventoryUtility.GetNumAvailableWeaponSlots), nameof(WeaponsPrefix));
		Scope(harmony, nameof(InventoryUtility.CanUnlockWeapons), nameof(WeaponsPrefix));
		ScopeOn(harmony, AccessTools.Method(typeof(InventoryHud), nameof(InventoryHud.Refresh)), nameof(BothPrefix));
		ScopeOn(harmony, AccessTools.Method(typeof(UpgradeInventoryUI), nameof(UpgradeInventoryUI.Refresh)), nameof(BothPrefix));
		Plugin.Log.LogInfo("Slot caps patched (" + (shared ? "tome and weapon caps share one native function" : "separately")
			+ "), applied only inside the game's slot checks.");
	}

	private static void Scope(Harmony harmony, string method, string prefix) =>
		ScopeOn(harmony, AccessTools.Method(typeof(InventoryUtility), method), prefix);

	private static void ScopeOn(Harmony harmony, MethodBase method, string prefix) => harmony.Patch(method,
		prefix: new HarmonyMethod(typeof(MaxSlotPatches), prefix),
		finalizer: new HarmonyMethod(typeof(MaxSlotPatches), nameof(ExitScope)));

	private static void Enter(Kind k) {
		// The outermost scope always sets the kind. A nested Both scope keeps the kind set further
		// out, so a tome check that has a screen refresh inside it still counts tomes only.
		if (depth++ == 0 || k != Kind.Both) kind = k;
	}

	private static void TomesPrefix(out Kind __state) {
		__state = kind;
		Enter(Kind.Tomes);
	}

	private static void WeaponsPrefix(out Kind __state) {
		__state = kind;
		Enter(Kind.Weapons);
	}

	private static void BothPrefix(out Kind __state) {
		__state = kind;
		Enter(Kind.Both);
	}

	/// <summary>
	/// Runs as a finalizer, so depth and kind are restored even when the patched method throws. The
	/// exception is returned unchanged and still propagates. __state restores the kind seen before
	/// the matching prefix.
	/// </summary>
	private static Exception ExitScope(Exception __exception, Kind __state) {
		if (depth > 0 && --depth > 0) {
			kind = __state;
		} else
			kind = Kind.None;

		return __exception;
	}

	private static void CapPostfix(ref int __result) {
		if (depth == 0) return;
		int extra = kind switch {
			Kind.Tomes => SlotShop.Tomes.BoughtExtra(),
			Kind.Weapons => SlotShop.Weapons.BoughtExtra(),
			_ => Math.Max(SlotShop.Tomes.BoughtExtra(), SlotShop.Weapons.BoughtExtra()),
		};
		__result += extra;
	}

	/// <summary>
	/// Reads the first pointer-sized value behind the stored method info pointer. The result is
	/// only compared and never called.
	/// </summary>
	private static unsafe nint NativeAddress(string methodInfoField) => *(nint*)(nint)AccessTools
		.Field(typeof(InventoryUtility), methodInfoField)
		.GetValue(null)!;
}
