/*
 * Replaces the game's automatic weapon attacks with stamina-limited fire actions started by a fire
 * button. Each frame the MyTime.Update postfix calls Tick. Tick detects a fresh press, or a hold
 * when Auto Fire is owned, waits out the action interval and calls FireAction; otherwise stamina
 * refills while the button is up. FireAction spends stamina per weapon and opens a timed
 * full-damage window for always-on weapons. It calls WeaponAttack for the others with Releasing
 * set, which the WeaponAttack prefix lets through while blocking the game's own calls. The
 * GetDamageContainer postfix scales down always-on hits outside their window. Bind must run before
 * anything else, and FindPassiveWeapons must fill PassiveWeapons before "auto" matches any weapon.
 */
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MorePots;

// Weapons only attack on a fire action. Pressing the fire button (or holding
// it, with Auto Fire) starts one, and each weapon in it costs stamina.
// Always-on weapons attack by themselves at reduced damage and deal full
// damage for a short window after each action. Shop upgrades add stamina,
// lower the cost, shorten the time between actions and speed up the refill.
internal static class ManualFire
{
    /// <summary>
    /// All config entries stay null until Bind assigns them, so every property and method reading
    /// them needs Bind to have run first.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<KeyCode> MouseButton = null!;
    internal static ConfigEntry<KeyCode> PadButton = null!;
    internal static ConfigEntry<string> PadButtonNames = null!;
    internal static ConfigEntry<bool> FireButtonDoesNotJump = null!;
    internal static ConfigEntry<bool> UseGamepadLayout = null!;
    internal static ConfigEntry<bool> LogButtons = null!;
    internal static ConfigEntry<string> JumpButtonNames = null!;
    internal static ConfigEntry<string> KeyboardJumpKeys = null!;
    internal static ConfigEntry<string> JumpAxisNames = null!;
    internal static ConfigEntry<bool> LogAxes = null!;
    internal static ConfigEntry<float> BaseInterval = null!;
    internal static ConfigEntry<float> BaseStamina = null!;
    internal static ConfigEntry<float> StaminaPerLevel = null!;
    internal static ConfigEntry<float> RegenPerSecond = null!;
    internal static ConfigEntry<float> BaseCost = null!;
    internal static ConfigEntry<float> CostReductionPerLevel = null!;
    internal static ConfigEntry<float> MinCost = null!;
    internal static ConfigEntry<float> LateCostReduction = null!;
    internal static ConfigEntry<string> AlwaysOnWeapons = null!;
    internal static ConfigEntry<float> AlwaysOnDamage = null!;
    internal static ConfigEntry<string> UnaffectedWeapons = null!;
    // Weapons whose attack is a constant attack (EWeapon names, from the item
    // data).
    internal static readonly HashSet<string> PassiveWeapons =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Upgrade items whose CurrentLevel feeds MaxStamina, CostPerWeapon, Interval and Regen, and
    /// whose level for Auto Fire turns holding into repeated actions.
    /// </summary>
    internal static CustomShopItem AutoFire = null!;
    internal static CustomShopItem StaminaUp = null!;
    internal static CustomShopItem Efficiency = null!;
    internal static CustomShopItem FireRate = null!;
    internal static CustomShopItem Recharge = null!;

    /// <summary>
    /// Shown next to the shop items because the Recharge description reads it; Bind assigns it
    /// before creating Recharge.
    /// </summary>
    internal static ConfigEntry<float> RegenPerLevel = null!;
    /// <summary>
    /// Current stamina shared by Tick, which refills and clamps it, and FireAction, which spends
    /// it.
    /// </summary>
    internal static float Stamina;
    /// <summary>
    /// Tick does nothing while this is false.
    /// </summary>
    internal static bool InRun;

    /// <summary>
    /// Binds settings to config and upgrade levels to progress, so purchases are stored apart from
    /// the tunable values.
    /// </summary>
    internal static void Bind(ConfigFile config, ConfigFile progress)
    {
        Enabled = config.Bind("ManualFire", "Enabled", true,
            "Weapons only fire when you press the fire button (false = the game's normal auto attacks).");
        MouseButton = config.Bind("ManualFire", "MouseButton", KeyCode.Mouse0,
            "Fire button on mouse / keyboard.");
        PadButton = config.Bind("ManualFire", "PadButton", KeyCode.JoystickButton5,
            "Fire button on a controller through Unity input (JoystickButton5 = R1 / RB); usually not seen, the game reads controllers through Rewired.");
        PadButtonNames = config.Bind("ManualFire", "PadButtonNames",
            "Button 5,Right Shoulder,Right Shoulder 1,RB,R1,Right Bumper",
            "Controller fire button, by the game controller system's (Rewired) button name. The log lists your controller's button names once.");
        LogButtons = config.Bind("ManualFire", "LogControllerButtons", false,
            "Log each controller button name as it's pressed (to find a button's name).");
        FireButtonDoesNotJump = config.Bind("ManualFire", "OnlyJumpButtonsJump", true,
            "On a controller, only the buttons in OtherJumpButtonNames (A) jump; R1 and any other button bound to jump don't. The keyboard keys in KeyboardJumpKeys still jump.");
        UseGamepadLayout = config.Bind("ManualFire", "UseGamepadLayout", true,
            "Read A, R1 and the d-pad through the controller system's standard gamepad layout, the same on any pad that has it (false = by button name only).");
        JumpButtonNames = config.Bind("ManualFire", "OtherJumpButtonNames", "Button 0",
            "The controller buttons that jump (Button 0 = A).");
        KeyboardJumpKeys = config.Bind("ManualFire", "KeyboardJumpKeys", "Space",
            "Keyboard keys that still jump (Unity KeyCode names, comma separated).");
        JumpAxisNames = config.Bind("ManualFire", "JumpTriggerNames", "",
            "Controller trigger(s) that also jump, by the controller system's axis name (Axis 4 = L2, which the game uses to aim). Empty = off.");
        LogAxes = config.Bind("ManualFire", "LogControllerTriggers", false,
            "Log each controller axis/trigger as it's pulled past halfway (to find a trigger's name).");
        BaseInterval = config.Bind("ManualFire", "SecondsPerAction", 0.5f,
            "Time between fire actions at Fire Rate level 0. Each Fire Rate level adds one more action in this time.");
        BaseStamina = config.Bind("ManualFire", "BaseStamina", 5f,
            "Stamina points at Stamina level 0.");
        StaminaPerLevel = config.Bind("ManualFire", "StaminaPerLevel", 2f,
            "Extra stamina points per Stamina upgrade level.");
        RegenPerSecond = config.Bind("ManualFire", "RegenPerSecond", 1f,
            "Stamina refilled per second while not firing.");
        BaseCost = config.Bind("ManualFire", "StaminaPerWeapon", 1f,
            "Stamina each weapon costs per action at Efficiency level 0.");
        CostReductionPerLevel = config.Bind("ManualFire", "CostReductionPerLevel", 0.1f,
            "Stamina per weapon saved per Efficiency upgrade level.");
        LateCostReduction = config.Bind("ManualFire", "CostReductionPerLevelAfter5", 0.05f,
            "Stamina per weapon saved by each Efficiency level above 5.");
        MinCost = config.Bind("ManualFire", "MinStaminaPerWeapon", 0.25f,
            "Efficiency can't lower the cost per weapon below this.");
        AlwaysOnWeapons = config.Bind("ManualFire", "AlwaysOnWeapons", "auto",
            "Passive weapons that keep working on their own (at reduced damage) instead of waiting for the fire button. \"auto\" = every weapon whose attack is a constant attack in the game data (the log lists them); or a comma-separated list of weapon names.");
        UnaffectedWeapons = config.Bind("ManualFire", "UnaffectedWeapons", "Aegis,Chunkers",
            "Weapons left exactly as in the normal game: they fire on their own at full damage and cost no stamina.");
        AlwaysOnDamage = config.Bind("ManualFire", "AlwaysOnDamage", 0.1f,
            "Damage multiplier for passive weapons while not triggered (0.1 = 10%); triggering releases full damage.");

        // Prices are kept as strings and parsed inside the lambdas, so each read of the prices
        // parses the entry's current Value.
        ConfigEntry<string> autoPrice = config.Bind("ManualFire", "AutoFirePrice", "200",
            "Silver price of Auto Fire (hold to keep firing).");
        ConfigEntry<string> staminaPrices = config.Bind("ManualFire", "StaminaPrices",
            "50,50,50,50,100,100,100,100,150,150", "Silver price of each Stamina level.");
        ConfigEntry<string> efficiencyPrices = config.Bind("ManualFire", "EfficiencyPrices",
            "50,50,50,50,100,100,100,100,150,150", "Silver price of each Efficiency level.");
        ConfigEntry<string> ratePrices = config.Bind("ManualFire", "FireRatePrices",
            "50,50,50,50,100,100", "Silver price of each Fire Rate level.");
        ConfigEntry<string> rechargePrices = config.Bind("ManualFire", "RechargePrices",
            "50,50,50,50,100,100,100,100,150,150", "Silver price of each Recharge level.");
        RegenPerLevel = config.Bind("ManualFire", "RegenPerLevel", 0.5f,
            "Extra stamina refilled per second per Recharge upgrade level.");

        // Each item gets its level entry from the progress file and lambdas for prices and
        // description, so the description text follows the current config values.
        AutoFire = new CustomShopItem(107, "Auto Fire",
            progress.Bind("Progress", "AutoFireLevel", 0, "1 when Auto Fire is owned. Managed by the mod."),
            () => CustomShopItem.ParsePrices(autoPrice.Value),
            () => "Hold the fire button to keep firing, machine-gun style, while stamina lasts.",
            null);

        StaminaUp = new CustomShopItem(108, "Stamina",
            progress.Bind("Progress", "StaminaLevel", 0, "Stamina upgrade levels. Managed by the mod."),
            () => CustomShopItem.ParsePrices(staminaPrices.Value),
            () => $"More stamina for firing. Each level adds {StaminaPerLevel.Value:0.#} stamina.",
            null);

        Efficiency = new CustomShopItem(109, "Efficiency",
            progress.Bind("Progress", "EfficiencyLevel", 0, "Efficiency upgrade levels. Managed by the mod."),
            () => CustomShopItem.ParsePrices(efficiencyPrices.Value),
            () => $"Each weapon costs less stamina to fire. Levels 1-5 save {CostReductionPerLevel.Value:0.##} stamina per weapon each, later levels {LateCostReduction.Value:0.##}.",
            null);

        FireRate = new CustomShopItem(110, "Fire Rate",
            progress.Bind("Progress", "FireRateLevel", 0, "Fire Rate upgrade levels. Managed by the mod."),
            () => CustomShopItem.ParsePrices(ratePrices.Value),
            () => $"Fire more often. Each level adds one more fire action every {BaseInterval.Value:0.##}s.",
            null);

        Recharge = new CustomShopItem(111, "Recharge",
            progress.Bind("Progress", "RechargeLevel", 0, "Recharge upgrade levels. Managed by the mod."),
            () => CustomShopItem.ParsePrices(rechargePrices.Value),
            () => $"Stamina refills faster while not firing. Each level adds {RegenPerLevel.Value:0.##} stamina per second.",
            null);

        // Starts with full stamina at the saved Stamina level; this must follow StaminaUp's
        // creation, or MaxStamina would fall back to level 0.
        Stamina = MaxStamina;
    }

    /// <summary>
    /// With defaults 5 + 2 per level: level 0 gives 5, level 10 gives 25.
    /// </summary>
    internal static float MaxStaminaAt(int level) => BaseStamina.Value + StaminaPerLevel.Value * level;
    /// <summary>
    /// The null check gives level 0 before StaminaUp exists.
    /// </summary>
    internal static float MaxStamina => MaxStaminaAt(StaminaUp?.CurrentLevel ?? 0);

    /// <summary>
    /// Levels up to 5 save CostReductionPerLevel each, later ones LateCostReduction, clamped at
    /// MinCost. Defaults: level 3 gives 1 - 0.3 = 0.7, level 8 gives 1 - 0.5 - 0.15 = 0.35, level
    /// 10 reaches 0.25, and higher levels stay at the 0.25 floor.
    /// </summary>
    internal static float CostAt(int level) => System.Math.Max(MinCost.Value,
        BaseCost.Value - CostReductionPerLevel.Value * System.Math.Min(level, 5)
        - LateCostReduction.Value * System.Math.Max(0, level - 5));
    internal static float CostPerWeapon => CostAt(Efficiency?.CurrentLevel ?? 0);

    /// <summary>
    /// Defaults: 1 per second at level 0, 1 + 0.5 × 4 = 3 per second at level 4.
    /// </summary>
    internal static float RegenAt(int level) => RegenPerSecond.Value + RegenPerLevel.Value * level;
    internal static float Regen => RegenAt(Recharge?.CurrentLevel ?? 0);

    /// <summary>
    /// Each level adds one action per base interval: 0.5 s at level 0, 0.25 s at level 1, about
    /// 0.167 s at level 2.
    /// </summary>
    internal static float Interval => BaseInterval.Value / (1 + (FireRate?.CurrentLevel ?? 0));

    internal static bool Active => Enabled.Value;

    // An always-on weapon keeps attacking on its own at reduced damage. With
    // AlwaysOnWeapons set to "auto" it's every weapon whose attack is a
    // constant attack; unaffected weapons are excluded.
    internal static bool IsAlwaysOn(WeaponBase w)
    {
        // Unaffected weapons are never always-on, even when they are listed in AlwaysOnWeapons or
        // found passive.
        if (w?.weaponData == null || IsUnaffected(w))
            return false;
        // "auto" is matched after trimming and ignoring case; it depends on PassiveWeapons, which
        // is empty until FindPassiveWeapons runs.
        if (string.Equals(AlwaysOnWeapons.Value.Trim(), "auto",
                System.StringComparison.OrdinalIgnoreCase))
            return PassiveWeapons.Contains(w.weaponData.eWeapon.ToString());
        return InList(w, AlwaysOnWeapons.Value);
    }
    // Finds the game's constant-attack weapons from the item data: a weapon is
    // passive if its attack prefab has a ConstantAttack.
    internal static void FindPassiveWeapons(DataManager dm)
    {
        // Clearing first makes each call rebuild the set from the current data instead of adding
        // to an old one.
        PassiveWeapons.Clear();
        foreach (WeaponData data in dm.unsortedWeapons)
        {
            GameObject attack = data?.attack;
            // The true argument includes inactive child objects, so a ConstantAttack on a disabled
            // part of the prefab still marks the weapon passive.
            if (attack != null && attack.GetComponentInChildren<Assets.Scripts.Game.Combat.ConstantAttacks.ConstantAttack>(true) != null)
                PassiveWeapons.Add(data.eWeapon.ToString());
        }

        Plugin.Log.LogInfo($"Manual fire: passive weapons (constant attacks): {string.Join(", ", PassiveWeapons)}; unaffected: {UnaffectedWeapons.Value}.");
    }
    internal static bool IsUnaffected(WeaponBase w) => InList(w, UnaffectedWeapons.Value);

    private static bool InList(WeaponBase w, string list)
    {
        if (w?.weaponData == null) return false;
        string name = w.weaponData.eWeapon.ToString();
        // Entries are split on commas, trimmed and stripped of empties, so "Aegis, ,Chunkers"
        // matches Aegis and Chunkers and an empty list matches nothing.
        foreach (string part in list.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            if (string.Equals(part, name, System.StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // Returns an owned always-on weapon whose name appears in source.
    internal static WeaponBase AlwaysOnWeaponNamed(string source)
    {
        WeaponInventory inventory = MyPlayer.Instance?.inventory?.weaponInventory;
        if (inventory == null) return null;
        // Matches by substring of the weapon key's name, ignoring case, and returns the first
        // always-on weapon found in the dictionary's iteration order; null when no inventory
        // exists or nothing matches.
        foreach (var pair in inventory.weapons)
            if (IsAlwaysOn(pair.Value) &&
                source.IndexOf(pair.Key.ToString(), System.StringComparison.OrdinalIgnoreCase) >= 0)
                return pair.Value;
        return null;
    }

    // Always-on hits up to this time deal full damage; hits after it are
    // reduced (GetDamageContainer postfix).
    internal static readonly Dictionary<System.IntPtr, float> FullDamageUntil =
        new Dictionary<System.IntPtr, float>();
    /// <summary>
    /// Keyed by the weapon's native pointer; a weapon with no entry, or whose time has passed, is
    /// outside the window.
    /// </summary>
    internal static bool InFullWindow(WeaponBase w) =>
        FullDamageUntil.TryGetValue(w.Pointer, out float until) && Time.time <= until;

    private static bool FireHeld()
    {
        // Unity's Input only sees the mouse/keyboard key and the Unity joystick button;
        // controllers read by name go through PadFire.
        return Input.GetKey(MouseButton.Value) || Input.GetKey(PadButton.Value) ||
            PadFire.Held();
    }

    /// <summary>
    /// Earliest time of the next action; starting at 0 lets the first press fire at once.
    /// </summary>
    private static float nextActionAt;
    /// <summary>
    /// Last frame's button state, used to detect a fresh press.
    /// </summary>
    private static bool wasHeld;
    private static float lastLog;
    private static float lastHitLog;
    /// <summary>
    /// Starts at -1 so the first hit-count check differs from the totals even when both are 0.
    /// </summary>
    private static int loggedHits = -1;

    /// <summary>
    /// True only during FireAction's own WeaponAttack call, which is what lets the WeaponAttack
    /// prefix tell manual shots from the game's.
    /// </summary>
    internal static bool Releasing;
    internal static int ReducedHits;
    internal static int FullHits;

    internal static void Tick()
    {
        // While paused or without an inventory, the held state is cleared so a press made then
        // counts as fresh later, and the hum and pulse are stopped.
        if (!Active || !InRun) return;
        WeaponInventory inventory = MyPlayer.Instance?.inventory?.weaponInventory;
        if (inventory == null || MyTime.paused)
        {
            wasHeld = false;
            PassiveFx.SetHum(false);
            PassiveFx.EndPulse();
            return;
        }

        WeaponSwap.Tick();

        bool held = FireHeld();
        // True only on the frame the button goes down; holding yields one action unless Auto Fire
        // is owned.
        bool ready = held && !wasHeld;
        wasHeld = held;
        float now = Time.time;

        float max = MaxStamina;
        // Both paths also wait for nextActionAt, so a fast press repeated inside the interval is
        // ignored.
        if ((ready || (held && AutoFire.CurrentLevel > 0)) && now >= nextActionAt)
        {
            // The next time is set before firing, so an action that fires nothing, for lack of
            // stamina, still uses up the interval.
            nextActionAt = now + Interval;
            (bool any, bool firedWeapon) = FireAction(inventory);
            // Each fresh press plays the activation sound; the dust comes only
            // when it opened a full-damage window.
            if (ready)
                PassiveFx.Activated(any);
            // Sound and flash only when a weapon actually attacked.
            if (firedWeapon)
            {
                PassiveFx.JumpSound();
                PassiveFx.Lightning();
                PassiveFx.Pulse();
            }
        }
        else if (!held)
            Stamina = System.Math.Min(max, Stamina + Regen * Time.deltaTime);
        // Also brings stamina down if the maximum has dropped, for example after lowering
        // BaseStamina.
        Stamina = System.Math.Min(Stamina, max);

        StaminaBar.Update(Stamina, max);

        PassiveFx.TickPulse();

        // The always-on weapons an action would fire, and whether auto fire
        // is being held with stamina for another weapon.
        List<WeaponBase> always = WeaponSwap.ToFire(WeaponSwap.Choices()).FindAll(IsAlwaysOn);
        // The small epsilon keeps float rounding from reporting too little stamina when it exactly
        // equals the cost.
        bool waiting = held && AutoFire.CurrentLevel > 0 && Stamina + 0.0001f >= CostPerWeapon;
        AuraTint.Tick(always, waiting);
        // Uses unscaled time so slowed or stopped game time doesn't hold back the log; logs at
        // most every 10 s and only when the totals changed.
        if (Time.unscaledTime - lastHitLog > 10f && ReducedHits + FullHits != loggedHits)
        {
            lastHitLog = Time.unscaledTime;
            loggedHits = ReducedHits + FullHits;
            Plugin.Log.LogInfo($"Manual fire: always-on hits so far: {ReducedHits} reduced, {FullHits} full.");
        }
    }

    // WeaponSwap decides which weapons this action fires. Each costs stamina;
    // always-on weapons get a full-damage window, the others attack once
    // through WeaponAttack. Returns whether a full-damage window was opened
    // and whether a weapon attacked.
    private static (bool any, bool firedWeapon) FireAction(WeaponInventory inventory)
    {
        float cost = CostPerWeapon;
        bool any = false, firedWeapon = false;
        int fired = 0, skipped = 0;
        // Disabled, null and unaffected weapons are left out before WeaponSwap narrows the list,
        // so they never cost stamina.
        List<WeaponBase> weapons = new List<WeaponBase>();
        foreach (var pair in inventory.weapons)
            if (pair.Value != null && pair.Value.enabled && !IsUnaffected(pair.Value))
                weapons.Add(pair.Value);

        // The selected name is taken from the unfiltered list for the log line only.
        string name = WeaponSwap.SelectedName(weapons);
        weapons = WeaponSwap.ToFire(weapons);
        foreach (WeaponBase w in weapons)
        {
            // The cost is the same for every weapon and stamina doesn't change on a skip, so once
            // one weapon is skipped all later ones are too.
            if (Stamina + 0.0001f < cost)
            {
                skipped++;
                continue;
            }

            // Stamina is spent before the attack, so a weapon whose attack throws still costs its
            // share.
            Stamina -= cost;
            if (IsAlwaysOn(w))
            {
                // Full damage lasts one cooldown, at least 0.1 s, plus 0.05 s: a 1.2 s cooldown
                // gives 1.25 s, and a cooldown of 0 gives 0.15 s.
                FullDamageUntil[w.Pointer] = Time.time + System.Math.Max(0.1f, w.GetCooldown()) + 0.05f;
                fired++;
                any = true;
                continue;
            }
            // The finally block clears the flag even when the attack throws, so later game attacks
            // are blocked again.
            Releasing = true;
            try
            {
                WeaponUtility.WeaponAttack(w);
                fired++;
                firedWeapon = true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Manual fire: weapon failed: {e.Message}"); }
            finally { Releasing = false; }
        }

        // At most one summary every 5 s of unscaled time, however fast actions come.
        if (Time.unscaledTime - lastLog > 5f)
        {
            lastLog = Time.unscaledTime;
            Plugin.Log.LogInfo($"Manual fire [{name}]: fired {fired} weapon(s){(skipped > 0 ? $", {skipped} skipped (no stamina)" : "")}, stamina {Stamina:0.#}/{MaxStamina:0.#} (+{Regen:0.##}/s), cost {cost:0.##}/weapon, {Interval:0.##}s per action; always-on hits: {ReducedHits} reduced, {FullHits} full.");
        }
        return (any, firedWeapon);
    }
}

// Always-on hits outside their full-damage window are cut to AlwaysOnDamage.
[HarmonyPatch(typeof(WeaponUtility), nameof(WeaponUtility.GetDamageContainer),
    new System.Type[] { typeof(WeaponBase), typeof(Assets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles.ProjectileBase), typeof(Assets.Scripts.Actors.Enemies.Enemy), typeof(Vector3), typeof(float) })]
internal static class WeaponUtility_GetDamageContainer_ManualFire
{
    // Runs after the game builds the hit, so only the returned container's damage is changed.
    private static void Postfix(WeaponBase weaponBase, Assets.Scripts.Actors.DamageContainer __result)
    {
        if (!ManualFire.Active || __result == null || !ManualFire.IsAlwaysOn(weaponBase)) return;
        // Hits inside the window keep full damage and are only counted.
        if (ManualFire.InFullWindow(weaponBase)) { ManualFire.FullHits++; return; }
        // Example: a 40-damage hit with the default 0.1 becomes 4.
        __result.damage *= ManualFire.AlwaysOnDamage.Value;
        ManualFire.ReducedHits++;
    }
}

// Blocks the game's own weapon attacks: only fire actions, unaffected weapons
// and always-on weapons get through.
[HarmonyPatch(typeof(WeaponUtility), nameof(WeaponUtility.WeaponAttack))]
internal static class WeaponUtility_WeaponAttack_ManualFire
{
    private static bool Prefix(WeaponBase weapon)
    {
        // Returning true runs the game's attack; with manual fire off, or during FireAction's own
        // call, every attack passes.
        if (!ManualFire.Active || ManualFire.Releasing) return true;
        // Returning false skips the game's method, so other weapons attack only through fire
        // actions.
        return ManualFire.IsUnaffected(weapon) || ManualFire.IsAlwaysOn(weapon);
    }
}

// Runs manual fire once per frame.
[HarmonyPatch(typeof(MyTime), nameof(MyTime.Update))]
internal static class MyTime_Update_ManualFire
{
    private static void Postfix()
    {
        // Errors are caught and logged with their stack trace so they don't escape into the game's
        // update; a throw partway through Tick skips the rest of that frame's steps.
        try { ManualFire.Tick(); }
        catch (System.Exception e) { Plugin.Log.LogError("Manual fire failed: " + e); }
    }
}
