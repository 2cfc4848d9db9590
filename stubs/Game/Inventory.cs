// Stand-in for the game's classes, written for this project: the player, the inventory and its slot caps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Saves___Serialization.Progression;
using UnityEngine;

namespace Assets.Scripts.Inventory__Items__Pickups.Stats
{
    public enum EStat
    {
        SILVER_GAIN,
    }

    public class PlayerStatsNew
    {
        public Dictionary<EStat, float> stats = new() { [EStat.SILVER_GAIN] = 1f };

        public float GetStat(EStat stat) => stats.TryGetValue(stat, out float value) ? value : 0f;
    }
}

namespace Assets.Scripts.Actors.Player
{
    /// <summary>What the player carries in a run.</summary>
    public class PlayerInventory
    {
        public WeaponInventory weaponInventory = new();
        public List<TomeData> tomes = new();
        public PlayerStatsNew playerStats = new();
        public int silver;

        public static IntPtr NativeMethodInfoPtr_AddSilver_Public_Void_Int32_0 = GameNativeMethods.For(typeof(PlayerInventory), nameof(AddSilver));

        /// <summary>Adds silver picked up in the run, raised by the SILVER_GAIN stat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddSilver(int amount)
        {
            float gain = playerStats != null ? playerStats.GetStat(EStat.SILVER_GAIN) : 1f;
            silver += (int)MathF.Round(amount * gain, MidpointRounding.AwayFromZero);
        }
    }

    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance;
        public PlayerInventory inventory = new();
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    public enum ERarity
    {
        None,
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    /// <summary>The inventory's slot caps and the level-up upgrade rolls.</summary>
    public class InventoryUtility
    {
        /// <summary>The game's cap of tome and weapon slots.</summary>
        public static int maxTomeSlots = 4;
        public static int maxWeaponSlots = 4;

        /// <summary>What a level-up can offer; empty means every weapon, tome and item of DataManager.Instance.</summary>
        public static List<UnlockableData> upgradePool = new();
        public static int upgradesPerRoll = 3;

        public static IntPtr NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0;
        public static IntPtr NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0;
        public static IntPtr NativeMethodInfoPtr_GetNumAvailableTomeSlots_Public_Static_Int32_0;
        public static IntPtr NativeMethodInfoPtr_GetNumAvailableWeaponSlots_Public_Static_Int32_0;
        public static IntPtr NativeMethodInfoPtr_CanUnlockTomes_Public_Static_Boolean_0;
        public static IntPtr NativeMethodInfoPtr_CanUnlockWeapons_Public_Static_Boolean_0;

        static InventoryUtility()
        {
            NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(GetNumMaxTomeSlots));
            NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(GetNumMaxWeaponSlots));
            NativeMethodInfoPtr_GetNumAvailableTomeSlots_Public_Static_Int32_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(GetNumAvailableTomeSlots));
            NativeMethodInfoPtr_GetNumAvailableWeaponSlots_Public_Static_Int32_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(GetNumAvailableWeaponSlots));
            NativeMethodInfoPtr_CanUnlockTomes_Public_Static_Boolean_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(CanUnlockTomes));
            NativeMethodInfoPtr_CanUnlockWeapons_Public_Static_Boolean_0 = GameNativeMethods.For(typeof(InventoryUtility), nameof(CanUnlockWeapons));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumMaxTomeSlots()
        {
            int cap = maxTomeSlots;
            return cap < 0 ? 0 : cap;
        }

        /// <summary>When its native block names the tome getter's code (a build that folded the two), runs that code.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumMaxWeaponSlots()
        {
            if (System.Runtime.InteropServices.Marshal.ReadIntPtr(NativeMethodInfoPtr_GetNumMaxWeaponSlots_Public_Static_Int32_0)
                == System.Runtime.InteropServices.Marshal.ReadIntPtr(NativeMethodInfoPtr_GetNumMaxTomeSlots_Public_Static_Int32_0))
                return GetNumMaxTomeSlots();
            int cap = maxWeaponSlots;
            return cap < 0 ? 0 : cap;
        }

        /// <summary>Free tome slots: the cap less the tomes held. Needs a player (throws without one, as outside a run).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumAvailableTomeSlots()
        {
            int held = MyPlayer.Instance.inventory.tomes.Count;
            return Math.Max(0, GetNumMaxTomeSlots() - held);
        }

        /// <summary>Free weapon slots: the cap less the weapons held. Needs a player (throws without one).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNumAvailableWeaponSlots()
        {
            int held = MyPlayer.Instance.inventory.weaponInventory.weapons.Count;
            return Math.Max(0, GetNumMaxWeaponSlots() - held);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanUnlockTomes()
        {
            int available = GetNumAvailableTomeSlots();
            return available > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanUnlockWeapons()
        {
            int available = GetNumAvailableWeaponSlots();
            return available > 0;
        }

        /// <summary>One roll of level-up upgrades: up to upgradesPerRoll different ones from the pool.</summary>
        public static List<UnlockableData> GetRandomUpgrades()
        {
            var pool = new List<UnlockableData>();
            if (upgradePool != null && upgradePool.Count > 0) pool.AddRange(upgradePool);
            else if (DataManager.Instance != null)
            {
                pool.AddRange(DataManager.Instance.unsortedWeapons);
                pool.AddRange(DataManager.Instance.unsortedTomes);
                pool.AddRange(DataManager.Instance.unsortedItems);
            }
            var roll = new List<UnlockableData>();
            while (roll.Count < upgradesPerRoll && pool.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, pool.Count);
                roll.Add(pool[i]);
                pool.RemoveAt(i);
            }
            return roll;
        }
    }
}

/// <summary>Stand-in only: what both slot views show, the tome and weapon caps and free slots.</summary>
public abstract class SlotsView : MonoBehaviour
{
    public int maxTomeSlots;
    public int maxWeaponSlots;
    public int availableTomeSlots;
    public int availableWeaponSlots;

    /// <summary>Reads both caps, and the free slots when there is a player.</summary>
    protected void ReadSlots()
    {
        maxTomeSlots = InventoryUtility.GetNumMaxTomeSlots();
        maxWeaponSlots = InventoryUtility.GetNumMaxWeaponSlots();
        if (MyPlayer.Instance == null) return;
        availableTomeSlots = InventoryUtility.GetNumAvailableTomeSlots();
        availableWeaponSlots = InventoryUtility.GetNumAvailableWeaponSlots();
    }
}

/// <summary>The in-run inventory bar: shows the tome and weapon slots.</summary>
public class InventoryHud : SlotsView
{
    public static IntPtr NativeMethodInfoPtr_Refresh_Public_Void_0 = GameNativeMethods.For(typeof(InventoryHud), nameof(Refresh));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() => ReadSlots();
}

/// <summary>The level-up screen's inventory panel: shows the tome and weapon slots.</summary>
public class UpgradeInventoryUI : SlotsView
{
    public static IntPtr NativeMethodInfoPtr_Refresh_Public_Void_0 = GameNativeMethods.For(typeof(UpgradeInventoryUI), nameof(Refresh));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() => ReadSlots();
}
