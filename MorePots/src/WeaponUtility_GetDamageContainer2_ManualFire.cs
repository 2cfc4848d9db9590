using System.Collections.Generic;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using HarmonyLib;

namespace MorePots
{
    // Scales the damage of an always-on passive weapon while the manual fire is active.
    //
    // GetDamageContainer has the finished container and the source name by the time it returns; the source name tells which weapon the damage belongs to.
    [HarmonyPatch(typeof(WeaponUtility), nameof(WeaponUtility.GetDamageContainer), typeof(Assets.Scripts.Actors.DamageContainer), typeof(float), typeof(float), typeof(string), typeof(UnityEngine.Vector3), typeof(Enemy))]
    internal static class WeaponUtility_GetDamageContainer2_ManualFire
    {
        // Each new source name is logged once, up to 30 of them, while the manual fire is active.
        private static readonly HashSet<string> seen = new();

        private static void Postfix(string damageSourceName, Assets.Scripts.Actors.DamageContainer __result)
        {
            // Hits with no source name are left unchanged and are not logged.
            if (!ManualFire.Active || __result == null || string.IsNullOrEmpty(damageSourceName)) { return; }

            // The count is checked before the add, so after 30 names no new name is stored or
            // logged.
            if (seen.Count < 30 && seen.Add(damageSourceName))
            {
                Plugin.Log.LogInfo($"Manual fire: damage source seen: '{damageSourceName}'");
            }

            // The always-on weapon the damage source names, if any.
            var weapon = ManualFire.AlwaysOnWeaponNamed(damageSourceName);
            if (weapon == null) { return; }

            // Hits while InFullWindow holds keep their full damage; the rest are scaled by AlwaysOnDamage.
            if (ManualFire.InFullWindow(weapon))
            {
                ManualFire.FullHits++;
                return;
            }

            // The container is scaled in place. For example, AlwaysOnDamage 0.25 turns a hit of 40
            // into 10.
            __result.damage *= ManualFire.AlwaysOnDamage.Value;
            ManualFire.ReducedHits++;
        }
    }
}
