/*
 * Greys out the visual effect of passive, always-on weapons while they are not triggered, and
 * restores their normal colours while they are. Tick runs the whole cycle: every two seconds of
 * unscaled time Scan registers newly found always-on ConstantAttack objects in byWeapon, keyed by
 * weapon pointer. Then, on every call, each registered weapon is checked and either switched with
 * Set or kept tinted with Reapply. Set saves the renderer property blocks and CombatAura default
 * colours before overriding them, and puts them back later. Clear undoes any active tint and
 * forgets every weapon.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat.ConstantAttacks;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Aura tint for passive ConstantAttack weapons: while not triggered the effect renders plain gray;
/// it shows its normal colours while triggered (or while holding with Auto Fire), via a
/// MaterialPropertyBlock override applied on top of every renderer, so every original is captured
/// and restored.
/// </summary>
internal static class AuraTint
{
    /// <summary>
    /// When false, Tick stops after the hum call, so no tint is toggled or reapplied; a tint that
    /// is already on stays on until Clear.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> TintColor;

    /// <summary>
    /// Starts at 0, so the first enabled Tick scans immediately.
    /// </summary>
    private static float nextScan;
    private static string lastScanReport;

    /// <summary>
    /// Entries are added only by Scan and removed only by Clear. A weapon that leaves the inventory
    /// keeps its entry, and Tick restores its colours.
    /// </summary>
    private static readonly Dictionary<nint, Tinted> byWeapon = new();

    // Common colour property names; the scan logs every colour property of each renderer's shader.
    private static readonly int[] colorIds = {
        Shader.PropertyToID("_Tint"),
        Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_BaseColor"),
        Shader.PropertyToID("_MainColor"),
    };

    /// <summary>
    /// The renderers and saved lists run in parallel by index, and Set relies on that; on records
    /// whether the tint is currently applied.
    /// </summary>
    private class Tinted
    {
        internal CombatAura combatAura;
        /// <summary>
        /// Filled each time the tint is switched on, and written back when it is switched off.
        /// </summary>
        internal Color[] savedDefaults;
        internal bool on;
        internal readonly List<Renderer> renderers = new();
        internal readonly List<MaterialPropertyBlock> saved = new();
        internal readonly List<ParticleSystem> particles = new();
        internal readonly List<ParticleSystem.MinMaxGradient> savedStart = new();
    }

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("ManualFire", "PassiveIdleTint", true,
            "Passive weapons' effect is tinted (gray) while not triggered, and shows its normal colour " +
            "while triggered or while holding with Auto Fire.");
        TintColor = config.Bind("ManualFire", "PassiveIdleColor", "#7A7A7AFF",
            "Tint colour for passive weapons while not triggered, as #RRGGBB or #RRGGBBAA.");
    }

    internal static void Tick(List<WeaponBase> alwaysOnSelected, bool holdingAuto)
    {
        PassiveFx.SetHum(holdingAuto && alwaysOnSelected.Count > 0);
        if (!Enabled.Value)
            return;

        // Pick up attack objects spawned since the last scan (rescan rate-limited; the per-frame
        // loop below is a cheap in-window test per known weapon).
        float now = Time.unscaledTime;
        if (now >= nextScan)
        {
            nextScan = now + 2f;
            Scan();
        }

        // AllAlwaysOn builds a fresh list for each registered weapon, so this costs inventory size
        // times registered weapons on every call.
        foreach (var kv in byWeapon)
        {
            WeaponBase weapon = null;
            foreach (WeaponBase a in AllAlwaysOn())
                if (a.Pointer == kv.Key) { weapon = a; break; }
            // Example: the weapon is in the inventory, outside its window, and Auto Fire is not
            // held, so active is false and want is true, giving gray. If it leaves the inventory,
            // weapon is null and want is false, so its colours are restored.
            bool active = weapon != null && (ManualFire.InFullWindow(weapon)
                || (holdingAuto && alwaysOnSelected.Exists(w => w.Pointer == kv.Key)));
            bool want = weapon != null && !active;
            // Set runs only on a change; otherwise the tint is rewritten every call, so a changed
            // colour setting or a game-side write is overridden.
            if (want != kv.Value.on)
                Set(kv.Value, want);
            else if (want)
                Reapply(kv.Value); // keep the tint applied while not triggered
        }
    }

    private static Color Tint()
    {
        // A string that fails to parse falls back to a medium gray instead of throwing.
        return ColorUtility.TryParseHtmlString(TintColor.Value, out Color c) ? c : new Color(0.48f, 0.48f, 0.48f, 1f);
    }

    internal static void Clear()
    {
        // Only weapons that are currently tinted need restoring; after Clear, the next Scan
        // captures everything afresh.
        foreach (Tinted t in byWeapon.Values)
            if (t.on) Set(t, false); // restore the normal colour
        byWeapon.Clear();
    }

    private static List<WeaponBase> AllAlwaysOn()
    {
        var result = new List<WeaponBase>();
        var inv = MyPlayer.Instance?.inventory?.weaponInventory;
        if (inv == null)
            return result;
        foreach (var kv in inv.weapons)
            if (ManualFire.IsAlwaysOn(kv.Value))
                result.Add(kv.Value);
        return result;
    }

    private static void Scan()
    {
        // The true argument includes inactive objects, so attacks that have spawned but are
        // disabled still get registered.
        var all = UnityEngine.Object.FindObjectsOfType<ConstantAttack>(true);
        var report = new List<string>();
        foreach (ConstantAttack ca in all)
            report.Add($"{ca.GetIl2CppType().Name}:{(ca.weaponBase?.weaponData != null ? ca.weaponBase.weaponData.eWeapon.ToString() : "no weapon")}:{(ca.gameObject.activeInHierarchy ? "active" : "inactive")}:{(ca.weaponBase != null && ManualFire.IsAlwaysOn(ca.weaponBase) ? "passive" : "-")}");
        string reportStr = string.Join(", ", report);
        // Logging only when the joined text changes keeps an unchanged scan every two seconds out
        // of the log.
        if (reportStr != lastScanReport)
        {
            lastScanReport = reportStr;
            Plugin.Log.LogInfo($"Aura tint: scan found {all.Length} constant attack(s): {reportStr}");
        }
        foreach (ConstantAttack ca in all)
        {
            WeaponBase w = ca.weaponBase;
            // Already-registered weapons are skipped, so renderers added under an attack after its
            // first scan are never captured.
            if (w == null || !ManualFire.IsAlwaysOn(w) || byWeapon.ContainsKey(w.Pointer))
                continue;

            var t = new Tinted();
            foreach (Renderer r in ca.gameObject.GetComponentsInChildren<Renderer>(true))
            {
                t.renderers.Add(r);
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                t.saved.Add(block);
            }
            foreach (ParticleSystem p in ca.gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                t.particles.Add(p);
                t.savedStart.Add(p.main.startColor);
            }
            // This can be null, in which case Set and Reapply skip the default colours.
            t.combatAura = ca.gameObject.GetComponent<CombatAura>();
            byWeapon[w.Pointer] = t;

            Plugin.Log.LogInfo($"Aura tint: {w.weaponData?.eWeapon} has {t.renderers.Count} renderer(s), {t.particles.Count} particle system(s), combat aura colours: {(t.combatAura?.defaultColors != null ? t.combatAura.defaultColors.Length : 0)}.");
            // Diagnostic only: logs each renderer's shader colour properties, which helps to pick
            // entries for colorIds.
            foreach (Renderer r in t.renderers)
            {
                Material m = r?.sharedMaterial;
                if (m?.shader == null)
                    continue;
                var names = new List<string>();
                for (int i = 0; i < m.shader.GetPropertyCount(); i++)
                    if (m.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                        names.Add(m.shader.GetPropertyName(i));
                Plugin.Log.LogInfo($"Aura tint:   {r.name}: shader '{m.shader.name}', colour properties [{string.Join(", ", names)}]");
            }
        }
    }

    // Rewrite the current tint without disturbing the displayed state.
    private static void Reapply(Tinted t)
    {
        Color c = Tint();
        foreach (Renderer r in t.renderers)
        {
            if (r == null) continue;
            // Reading the current block first keeps any non-colour overrides the game has set.
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            r.GetPropertyBlock(mpb);
            // All five IDs are set whether or not the shader declares them.
            foreach (int id in colorIds)
                mpb.SetColor(id, c);
            r.SetPropertyBlock(mpb);
        }
        var defaults = t.combatAura?.defaultColors;
        if (defaults != null)
            for (int i = 0; i < defaults.Length; i++)
                defaults[i] = new Color(c.r, c.g, c.b, defaults[i].a);
    }

    private static void Set(Tinted t, bool on)
    {
        t.on = on;
        for (int i = 0; i < t.renderers.Count; i++)
        {
            Renderer r = t.renderers[i];
            if (r == null) continue;
            if (on)
            {
                // The block is captured again right before overriding, so the restore returns
                // whatever was current when the tint went on, not what Scan first saw.
                var saved = new MaterialPropertyBlock();
                r.GetPropertyBlock(saved);
                t.saved[i] = saved;
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                foreach (int id in colorIds) mpb.SetColor(id, Tint());
                r.SetPropertyBlock(mpb);
            }
            else
            {
                // Writing back the saved block removes the tint override from that renderer.
                r.SetPropertyBlock(t.saved[i]);
            }
        }
        Color c = Tint();
        var defaults = t.combatAura?.defaultColors;
        if (defaults != null)
        {
            if (on)
            {
                t.savedDefaults = new Color[defaults.Length];
                for (int i = 0; i < defaults.Length; i++)
                {
                    t.savedDefaults[i] = defaults[i];
                    defaults[i] = new Color(c.r, c.g, c.b, defaults[i].a);
                }
            }
            else if (t.savedDefaults != null)
            {
                // Both lengths bound the loop in case the defaults array changed size while the
                // tint was on.
                for (int i = 0; i < defaults.Length && i < t.savedDefaults.Length; i++)
                    defaults[i] = t.savedDefaults[i];
            }
        }
    }
}
