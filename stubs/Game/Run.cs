// Stand-in for the game's classes, written for this project: the run's clock, the map's spawners, pots,
// silver, chests, keys, shrines and reward windows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Assets.Scripts.Utility
{
    /// <summary>The run's clock: the stage timer counts down while the game is not paused.</summary>
    public class MyTime
    {
        public static float stageTimer;
        public static bool paused;
        /// <summary>Seconds a stage's timer starts from.</summary>
        public static float stageDuration = 600f;
        public static int stage;
        public static int runs;

        public static IntPtr NativeMethodInfoPtr_Update_Public_Static_Void_0 = GameNativeMethods.For(typeof(MyTime), nameof(Update));
        public static IntPtr NativeMethodInfoPtr_FixedUpdate_Public_Static_Void_0 = GameNativeMethods.For(typeof(MyTime), nameof(FixedUpdate));
        public static IntPtr NativeMethodInfoPtr_OnNewStageStarted_Public_Static_Void_0 = GameNativeMethods.For(typeof(MyTime), nameof(OnNewStageStarted));
        public static IntPtr NativeMethodInfoPtr_OnNewRunStarted_Public_Static_Void_0 = GameNativeMethods.For(typeof(MyTime), nameof(OnNewRunStarted));

        /// <summary>One frame: the stage timer drains by Time.deltaTime, not below 0, unless paused.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update()
        {
            if (paused) return;
            stageTimer = Math.Max(0f, stageTimer - Time.deltaTime);
        }

        /// <summary>One physics step: the stage timer drains by Time.fixedDeltaTime, not below 0, unless paused.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FixedUpdate()
        {
            if (paused) return;
            stageTimer = Math.Max(0f, stageTimer - Time.fixedDeltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnNewStageStarted()
        {
            stage++;
            stageTimer = stageDuration;
            paused = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnNewRunStarted()
        {
            runs++;
            stage = 0;
            stageTimer = stageDuration;
            paused = false;
        }
    }
}

namespace Assets.Scripts.Game.MapGeneration
{
    /// <summary>One kind of object the map scatters: its prefabs and how many.</summary>
    public class RandomMapObject : Il2CppObjectBase
    {
        public Il2CppReferenceArray<GameObject> prefabs;
        public int amount;
        /// <summary>The most placed in one spawn; 0 or less for no cap.</summary>
        public int maxAmount;

        public int GetAmount() => Math.Max(0, amount);
    }
}

/// <summary>Scatters the map's random objects (pots and the like) over the map.</summary>
public class RandomObjectPlacer : MonoBehaviour
{
    public Il2CppReferenceArray<RandomMapObject> randomObjects;
    /// <summary>Width of the square, centred on the placer, that objects land in.</summary>
    public float mapSize = 200f;
    public List<GameObject> spawned = new();

    public static IntPtr NativeMethodInfoPtr_RandomObjectSpawner_Public_Void_RandomMapObject_Single_0 =
        GameNativeMethods.For(typeof(RandomObjectPlacer), nameof(RandomObjectSpawner));

    /// <summary>Places GetAmount() × amountMultiplier copies of the spawner's prefabs (in turn), at most maxAmount when above 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomObjectSpawner(RandomMapObject randomObject, float amountMultiplier)
    {
        Il2CppReferenceArray<GameObject> prefabs = randomObject?.prefabs;
        if (prefabs == null || prefabs.Length == 0) return;
        int count = (int)MathF.Round(randomObject.GetAmount() * amountMultiplier, MidpointRounding.AwayFromZero);
        if (randomObject.maxAmount > 0 && count > randomObject.maxAmount) count = randomObject.maxAmount;
        Vector3 center = transform.position;
        float half = mapSize / 2f;
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = prefabs[i % prefabs.Length];
            if (prefab == null) continue;
            var position = new Vector3(center.x + Random.Range(-half, half), center.y, center.z + Random.Range(-half, half));
            GameObject copy = Object.Instantiate(prefab, position, Quaternion.identity);
            copy.SetActive(true);
            spawned.Add(copy);
        }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Interactables
{
    public class InteractablePot : MonoBehaviour
    {
        public bool broken;
        public bool isSilver;
        public bool isBig;
        public bool isInCrypt;
        public int silverAmount = 1;
        /// <summary>The silver pickup a silver pot drops.</summary>
        public GameObject silverPrefab;
        public GameObject potBreakFx;

        /// <summary>Breaks the pot; a silver pot drops its silver.</summary>
        public void Interact()
        {
            if (broken) return;
            broken = true;
            if (isSilver) MoneyUtility.SpawnSilverNoTimerImpact(silverAmount, transform.position);
        }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.GoldAndMoney
{
    public class MoneyUtility
    {
        public static int coinsSpawned;

        public static IntPtr NativeMethodInfoPtr_SpawnSilverNoTimerImpact_Public_Static_Void_Int32_Vector3_0 =
            GameNativeMethods.For(typeof(MoneyUtility), nameof(SpawnSilverNoTimerImpact));

        /// <summary>Drops a silver coin worth the amount at the position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnSilverNoTimerImpact(int amount, Vector3 position)
        {
            var go = new GameObject("SilverFlying");
            go.transform.position = position;
            SilverFlying coin = go.AddComponent<SilverFlying>();
            coin.Set(amount, position);
            coinsSpawned++;
        }
    }

    /// <summary>A silver coin; it flies to its target once it has one.</summary>
    public class SilverFlying : MonoBehaviour
    {
        public int amount;
        public Transform target;

        public static IntPtr NativeMethodInfoPtr_Set_Public_Void_Int32_Vector3_0 = GameNativeMethods.For(typeof(SilverFlying), nameof(Set));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(int amount, Vector3 position)
        {
            this.amount = amount;
            transform.position = position;
            target = null;
        }
    }
}

/// <summary>A chest's opening animation; the game's skip button (Interact) skips it once it can be skipped.</summary>
public class ChestOpening : MonoBehaviour
{
    public bool canSkip;
    public bool skipped;
    /// <summary>Seconds after opening before the chest asks for the skip button.</summary>
    public float skipDelay;
    public float openTime;

    public static IntPtr NativeMethodInfoPtr_Update_Public_Void_0 = GameNativeMethods.For(typeof(ChestOpening), nameof(Update));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (skipped) return;
        openTime += Time.deltaTime;
        if (canSkip && openTime >= skipDelay && MyInputManager.GetButtonDown(MyInputManager.Interact)) skipped = true;
    }
}

public class ChestWindowUi : MonoBehaviour
{
    public bool isOpen;
    public int opened;

    public static IntPtr NativeMethodInfoPtr_Open_Public_Void_0 = GameNativeMethods.For(typeof(ChestWindowUi), nameof(Open));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        isOpen = true;
        opened++;
        gameObject.SetActive(true);
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations
{
    /// <summary>The Key item: the more keys, the likelier a chest opens for free.</summary>
    public class ItemKey
    {
        public int amount;
        public float currentChance;

        public static IntPtr NativeMethodInfoPtr_OnInitOrAmountChanged_Public_Void_0 = GameNativeMethods.For(typeof(ItemKey), nameof(OnInitOrAmountChanged));

        /// <summary>Each key adds less: 1 - 0.9^amount.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInitOrAmountChanged()
        {
            int keys = Math.Max(0, amount);
            currentChance = 1f - MathF.Pow(0.9f, keys);
        }

        public float GetChance() => Math.Clamp(currentChance, 0f, 1f);
    }
}

/// <summary>A shrine that charges while the player stands in it; charged after chargeTime seconds.</summary>
public class ChargeShrine : MonoBehaviour
{
    public float chargeTime = 5f;
    public bool charging;
    public float charge;
    public bool charged;
    public AudioSource audioLoop;

    public static IntPtr NativeMethodInfoPtr_Update_Public_Void_0 = GameNativeMethods.For(typeof(ChargeShrine), nameof(Update));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (charged || !charging) return;
        charge += Time.deltaTime;
        if (charge >= chargeTime) charged = true;
    }
}

namespace Assets.Scripts.UI.InGame.Rewards
{
    public enum EEncounter
    {
        PickUpgrade,
        RandomStats,
        Chest,
        Shady,
    }

    /// <summary>One offer of a reward window.</summary>
    public class EncounterOffer : Il2CppObjectBase
    {
        public ERarity rarity;
        public string description = "";
        /// <summary>Whether the player can take it; refusal says why not.</summary>
        public bool acceptable = true;
        public string refusal = "";
        public bool accepted;

        public bool CanAccept(ref string reason)
        {
            if (acceptable) return true;
            reason = refusal;
            return false;
        }

        public string GetEffectsDescription() => description;
    }

    /// <summary>A reward window (level-up stats, shrine rewards…): shows offers, the player takes one.</summary>
    public class EncounterUi : MonoBehaviour
    {
        public Il2CppReferenceArray<EncounterOffer> offers;
        public EEncounter encounter;
        public bool isOpen;
        public float timeOpen;
        public int chosenIndex = -1;
        public EncounterOffer chosenOffer;

        public static IntPtr NativeMethodInfoPtr_Open_Public_Void_EEncounter_Il2CppReferenceArray_1_EncounterOffer_0 = GameNativeMethods.For(typeof(EncounterUi), nameof(Open));
        public static IntPtr NativeMethodInfoPtr_Update_Public_Void_0 = GameNativeMethods.For(typeof(EncounterUi), nameof(Update));
        public static IntPtr NativeMethodInfoPtr_OnClose_Public_Void_0 = GameNativeMethods.For(typeof(EncounterUi), nameof(OnClose));

        /// <summary>Opens the window for the encounter with these offers (null keeps the ones it has).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounterType, Il2CppReferenceArray<EncounterOffer> newOffers)
        {
            encounter = encounterType;
            if (newOffers != null) offers = newOffers;
            isOpen = true;
            timeOpen = 0f;
            chosenIndex = -1;
            chosenOffer = null;
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!isOpen) return;
            timeOpen += Time.unscaledDeltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClose()
        {
            isOpen = false;
            gameObject.SetActive(false);
        }

        /// <summary>Takes the offer at the index when it can be accepted, and closes the window.</summary>
        public void ChooseOffer(int index)
        {
            if (!isOpen || offers == null || index < 0 || index >= offers.Length) return;
            EncounterOffer offer = offers[index];
            string reason = null;
            if (offer == null || !offer.CanAccept(ref reason)) return;
            offer.accepted = true;
            chosenIndex = index;
            chosenOffer = offer;
            OnClose();
        }
    }
}
