// Stand-in for the game's classes, written for this project: weapons, their attacks and damage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat.ConstantAttacks;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Assets.Scripts.Actors
{
    /// <summary>One hit's damage.</summary>
    public class DamageContainer
    {
        public float damage;
        public float knockback;
        public string damageSourceName;
    }
}

namespace Assets.Scripts.Actors.Enemies
{
    public class Enemy : MonoBehaviour { }
}

namespace Assets.Scripts.Managers
{
    public class EnemyManager : MonoBehaviour
    {
        public static EnemyManager Instance;
        public int numEnemies;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles
{
    public class ProjectileBase : MonoBehaviour { }
}

namespace Assets.Scripts.Game.Combat.ConstantAttacks
{
    /// <summary>An attack that stays on around the player (an aura), belonging to one weapon.</summary>
    public class ConstantAttack : MonoBehaviour
    {
        public WeaponBase weaponBase;
    }

    /// <summary>The aura's look; it keeps its own colours.</summary>
    public class CombatAura : MonoBehaviour
    {
        public Color[] defaultColors;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons
{
    public enum EWeapon
    {
        Sword,
        Bow,
        Aura,
        Aegis,
        Chunkers,
    }

    public class WeaponData : Saves___Serialization.Progression.UnlockableData
    {
        public EWeapon eWeapon;
        public Texture icon;
        /// <summary>The attack prefab; a constant (aura) weapon's holds a ConstantAttack.</summary>
        public GameObject attack;
        public float damage;
        public float cooldown;
    }

    /// <summary>A weapon the player owns in a run.</summary>
    public class WeaponBase : Il2CppObjectBase
    {
        public WeaponData weaponData;
        public bool enabled = true;
        public float cooldown;
        /// <summary>Time.time of its next attack on its own cooldown.</summary>
        public float nextAttackAt;
        /// <summary>The attack object in the scene, for a constant attack.</summary>
        public GameObject attackObject;

        public WeaponBase() { }

        public WeaponBase(WeaponData weaponData)
        {
            this.weaponData = weaponData;
            cooldown = weaponData != null ? weaponData.cooldown : 1f;
        }

        public float GetCooldown() => cooldown;
    }

    public class WeaponInventory
    {
        public Dictionary<EWeapon, WeaponBase> weapons = new();

        /// <summary>Gives the player the weapon. A constant attack is placed in the scene on the player, owned by it.</summary>
        public WeaponBase AddWeapon(WeaponData weaponData)
        {
            var weapon = new WeaponBase(weaponData);
            weapons[weaponData.eWeapon] = weapon;
            if (weaponData.attack != null && weaponData.attack.GetComponentInChildren<ConstantAttack>(true) != null)
            {
                Transform parent = MyPlayer.Instance != null ? MyPlayer.Instance.transform : null;
                weapon.attackObject = Object.Instantiate(weaponData.attack, parent);
                foreach (ConstantAttack attack in weapon.attackObject.GetComponentsInChildren<ConstantAttack>(true))
                    attack.weaponBase = weapon;
            }
            return weapon;
        }

        /// <summary>The game's weapon loop for one frame: each enabled weapon attacks on its own cooldown.</summary>
        public void Update()
        {
            foreach (WeaponBase weapon in new List<WeaponBase>(weapons.Values))
            {
                if (weapon == null || !weapon.enabled || Time.time < weapon.nextAttackAt) continue;
                weapon.nextAttackAt = Time.time + weapon.GetCooldown();
                WeaponUtility.WeaponAttack(weapon);
            }
        }
    }

    public class WeaponUtility
    {
        /// <summary>Attacks made by each weapon through WeaponAttack.</summary>
        public static readonly Dictionary<WeaponBase, int> attacks = new();

        public static IntPtr NativeMethodInfoPtr_WeaponAttack_Public_Static_Void_WeaponBase_0 = GameNativeMethods.For(typeof(WeaponUtility), nameof(WeaponAttack));

        /// <summary>One attack of the weapon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WeaponAttack(WeaponBase weapon)
        {
            if (weapon == null) return;
            attacks.TryGetValue(weapon, out int count);
            attacks[weapon] = count + 1;
        }

        /// <summary>A hit of the weapon's projectile: the weapon's damage times the multiplier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DamageContainer GetDamageContainer(WeaponBase weaponBase, ProjectileBase projectile, Enemy enemy,
            Vector3 hitPosition, float damageMultiplier)
        {
            WeaponData data = weaponBase?.weaponData;
            return new DamageContainer
            {
                damage = (data != null ? data.damage : 0f) * damageMultiplier,
                damageSourceName = data != null ? data.eWeapon.ToString() : "",
            };
        }

        /// <summary>A hit from a named source with the damage given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DamageContainer GetDamageContainer(DamageContainer source, float damage, float knockback,
            string damageSourceName, Vector3 hitPosition, Enemy enemy)
        {
            return new DamageContainer
            {
                damage = damage,
                knockback = knockback,
                damageSourceName = damageSourceName ?? source?.damageSourceName,
            };
        }
    }
}
