using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Prefabs are searched for only while both are null. Once either is found, it is kept for the rest
/// of the session.
/// </summary>
internal static class SilverPrefabs
{
    private static GameObject? small;
    private static GameObject? big;

    // Replaces each non-silver pot in the array with a silver pot of the same
    // size. Falls back to the other size if only one exists. Returns null when
    // nothing was swapped.
    internal static Il2CppReferenceArray<GameObject>? Swap(RandomObjectPlacer placer, Il2CppReferenceArray<GameObject> prefabs)
    {
        if (small == null && big == null) Find(placer);
        if (small == null && big == null)
        {
            Plugin.Log.LogWarning("Silver Pots: no silver pot prefab found; leaving pots unchanged.");
            return null;
        }

        // A fresh array is built so the spawner's own array is never modified. Postfix puts the
        // original array back.
        var result = new Il2CppReferenceArray<GameObject>(prefabs.Length);
        bool swapped = false;
        for (int i = 0; i < prefabs.Length; i++)
        {
            var prefab = prefabs[i];
            var pot = RandomObjectPlacer_RandomObjectSpawner.PotOf(prefab);
            if (pot == null || pot.isSilver)
            {
                result[i] = prefab;
                continue;
            }
            // One of the two is non-null because of the check above. A big pot falls back to the
            // small prefab, and the reverse.
            var silver = pot!.isBig ? (big ?? small) : (small ?? big);
            result[i] = silver!;
            swapped = true;
            Plugin.Log.LogInfo($"Silver Pots: {prefab.name} -> {silver!.name}");
        }
        return swapped ? result : null;
    }

    private static void Find(RandomObjectPlacer placer)
    {
        // Prefabs listed by the map's spawners.
        var randomObjects = placer.randomObjects;
        if (randomObjects != null)
            foreach (var random in randomObjects)
                if (random?.prefabs != null)
                    foreach (var p in random.prefabs)
                        Consider(p, "map spawner");

        // Fallback: pots on loaded prefabs that are not part of a scene.
        if (small == null || big == null)
            foreach (var pot in Resources.FindObjectsOfTypeAll<InteractablePot>())
                if (!pot.gameObject.scene.IsValid())
                    Consider(pot.transform.root.gameObject, "loaded prefab");
    }

    private static void Consider(GameObject? prefab, string source)
    {
        var pot = RandomObjectPlacer_RandomObjectSpawner.PotOf(prefab);
        if (pot == null) return;
        Plugin.Log.LogInfo($"Pot prefab ({source}): {prefab!.name} silver={pot.isSilver} big={pot.isBig} crypt={pot.isInCrypt} hasSilverPickup={pot.silverPrefab != null}");
        // Only silver pots outside the crypt that have a silver pickup qualify.
        if (!pot.isSilver || pot.isInCrypt || pot.silverPrefab == null) return;
        // The first match is kept, so pots from map spawners take priority over the loaded-prefab
        // fallback.
        if (pot.isBig) big ??= prefab;
        else small ??= prefab;
    }
}
