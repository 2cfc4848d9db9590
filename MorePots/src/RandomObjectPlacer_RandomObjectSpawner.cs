using System;
using System.Collections.Generic;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MorePots;

// Scales how many pots spawn per map: the pot spawner's amountMultiplier is
// multiplied, and its maxAmount cap is lifted by the same factor so the cap
// does not swallow the increase. Optionally swaps normal pots for silver ones.
[HarmonyPatch(typeof(RandomObjectPlacer), nameof(RandomObjectPlacer.RandomObjectSpawner))]
internal static class RandomObjectPlacer_RandomObjectSpawner
{
    // Original cap and prefabs, restored after the spawner has run.
    internal class State
    {
        internal Il2CppReferenceArray<GameObject>? Prefabs;
        internal int MaxAmount = -1;
    }

    /// <summary>
    /// Sets __state to null for non-pot spawners, which tells Postfix to leave everything
    /// untouched. A non-null state means this is a pot spawner, even when nothing ends up being
    /// changed.
    /// </summary>
    static void Prefix(RandomObjectPlacer __instance, RandomMapObject randomObject, ref float amountMultiplier, out State? __state)
    {
        __state = null;
        if (randomObject == null || !IsPot(randomObject)) return;

        __state = new State();
        if (SilverPots.Active)
        {
            var swapped = SilverPrefabs.Swap(__instance, randomObject.prefabs!);
            if (swapped != null)
            {
                __state.Prefabs = randomObject.prefabs;
                randomObject.prefabs = swapped;
            }
        }

        float multiplier = MorePots.SpawnMultiplier;
        // At a factor of 1 this returns with MaxAmount still -1, so Postfix leaves the cap alone.
        if (multiplier == 1f) return;

        Plugin.Log.LogInfo($"Pot spawner: amount={randomObject.GetAmount()} x{amountMultiplier} -> x{amountMultiplier * multiplier}");
        amountMultiplier *= multiplier;
        __state.MaxAmount = randomObject.maxAmount;
        // A cap of 0 or below is left as it is. Otherwise it is rounded up, so a cap of 7 at x1.5
        // becomes 11 (10.5 rounded up).
        if (__state.MaxAmount > 0)
            randomObject.maxAmount = (int)MathF.Ceiling(__state.MaxAmount * multiplier);
    }

    static void Postfix(RandomMapObject randomObject, State? __state)
    {
        if (__state == null) return; // not pot

        if (__state.MaxAmount >= 0)
            randomObject.maxAmount = __state.MaxAmount; // -1 = cap was not changed
        if (__state.Prefabs != null)
            randomObject.prefabs = __state.Prefabs;
    }

    /// <summary>
    /// Keyed by the native object pointer. Nothing here removes entries, so each spawner's answer
    /// is worked out only once.
    /// </summary>
    private static readonly Dictionary<nint, bool> isPotCache = new();

    // Recognise pot spawners by what they spawn: any prefab containing an
    // InteractablePot. The result is cached per spawner.
    static bool IsPot(RandomMapObject obj)
    {
        if (isPotCache.TryGetValue(obj.Pointer, out var cached)) return cached;

        bool pot = false;
        var prefabs = obj.prefabs;
        if (prefabs != null)
            foreach (var p in prefabs)
                if (PotOf(p) != null) { pot = true; break; }
        isPotCache[obj.Pointer] = pot;
        return pot;
    }

    internal static InteractablePot? PotOf(GameObject? prefab)
        => prefab == null ? null : prefab.GetComponentInChildren<InteractablePot>(true);
}
