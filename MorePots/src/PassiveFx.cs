using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace MorePots
{
    // Visual/audio feedback for the fire actions: a stage portal sound and a dust cloud on
    // presses, an effect and a grow pulse per non-passive fire action, and a looped sound
    // while holding.
    //
    // The looked-up sounds and prefabs are cached in statics, cleared on a new run. The sound
    // fetch is retried until it works, since a portal isn't always in the scene when the run starts.
    internal static class PassiveFx
    {
        internal enum PortalSound
        {
            Open,    // the portal's opening sound (default)
            Passing, // its passing sound
            Close,   // closing sound
            Off      // silent
        }

        internal static ConfigEntry<PortalSound> Sound;
        internal static ConfigEntry<bool> Dust;
        internal static ConfigEntry<float> DustScale;

        internal enum HoldSound
        {
            BossPylon,   // the boss pylon's charging sound
            BossLamp,    // (default)
            ShrineCharge,
            PortalLoop,
            PortalPassing,
            Off
        }

        internal static ConfigEntry<HoldSound> Hum;

        // Overrides Hum with any loaded sound, looked up by name.
        internal static ConfigEntry<string> HoldClip;

        // The effect spawned on the character for each non-passive fire action.
        internal enum LightningKind
        {
            Dust,             // the jump dust cloud (jumpFx; sized by PassiveDustSize)
            EnemyHit,         // the effect manager's enemy hit effect (attackHit; effects only, no game logic)
            DifficultyShrine, // the difficulty shrine's activation burst (impactFx)
            DifficultyShrineGlow, // the difficulty shrine's idle effect (constantFx)
            ElectricPlug,     // the plug effect
            Zap,              // the zap effect
            GloveLightning,   // the glove lightning effect
            Off               // none
        }

        internal static ConfigEntry<LightningKind> LightningFx;
        internal static ConfigEntry<float> LightningSeconds;
        internal static ConfigEntry<float> LightningSize;
        internal static ConfigEntry<float> GrowScale;
        internal static ConfigEntry<float> GrowSeconds;
        // Effect opacity (alpha multiplier applied to the spawned copy's renderers only).
        internal static ConfigEntry<float> LightningOpacity;
        internal static ConfigEntry<float> HumVolume;

        // The looped hum plays on a dedicated source, routed to the chosen sound's mixer group.
        private static string humFor; // the binding the source was prepared for
        private static AudioSource humSource;

        /// <summary>Binds the settings.</summary>
        internal static void Bind(ConfigFile config)
        {
            Sound = config.Bind("ManualFire", "PassiveActivationSound", PortalSound.Open,
                "Stage portal sound played on each fire button press (all weapons) (Open, Passing, Close, or Off).");
            Dust = config.Bind("ManualFire", "PassiveActivationDust", true,
                "Spawn the jump dust cloud when a press fires a passive weapon.");
            DustScale = config.Bind("ManualFire", "PassiveDustSize", 1f,
                "Size of that dust cloud compared with the normal jump dust.");
            Hum = config.Bind("ManualFire", "PassiveHoldCharge", HoldSound.BossLamp,
                "Sound looped while holding the fire button with Auto Fire and a passive weapon firing: BossPylon or BossLamp (the boss pylon's / lamp's charging sound), ShrineCharge (a charge shrine's), PortalLoop, PortalPassing, or Off.");
            LightningFx = config.Bind("ManualFire", "WeaponFx", LightningKind.Dust,
                "Particle effect on the character for each non-passive fire action (repeats with each action while holding with Auto Fire): Dust (the jump dust cloud, sized by PassiveDustSize), EnemyHit (the enemy getting hit effect), DifficultyShrine (the difficulty shrine's activation burst), DifficultyShrineGlow (its idle effect), ElectricPlug, Zap, GloveLightning, or Off.");
            LightningSeconds = config.Bind("ManualFire", "WeaponFxSeconds", 1.5f,
                "How long each effect stays before it's removed.");
            LightningSize = config.Bind("ManualFire", "WeaponFxSize", 0.5f,
                "Size of that effect compared with the game's.");
            LightningOpacity = config.Bind("ManualFire", "WeaponFxOpacity", 0.5f,
                "Opacity of that effect (1 = as the game draws it, lower = more see-through).");
            GrowScale = config.Bind("ManualFire", "WeaponGrowScale", 1.15f,
                "On each non-passive fire action the character briefly grows to this size, then returns to normal (1 = off).");
            GrowSeconds = config.Bind("ManualFire", "WeaponGrowSeconds", 0.2f,
                "How long that grow-and-shrink takes (never longer than the time between fire actions).");
            HoldClip = config.Bind("ManualFire", "PassiveHoldClipName", "",
                "Optional: the name of any loaded sound to loop instead (overrides PassiveHoldCharge). The log lists candidates the first time the loop starts.");
            HumVolume = config.Bind("ManualFire", "PassiveHoldSoundVolume", 1f,
                "Volume of that looped sound (1 = full).");
        }

        /// <summary>Plays the chosen sound and/or spawns the dust, if any is enabled. Called on each press.</summary>
        internal static void Activated(bool dust)
        {
            try { PlaySound(); }
            catch (Exception e) { Plugin.Log.LogWarning("Passive fx: sound failed: " + e.Message); }
            if (dust && Dust.Value)
                try { SpawnDust(); }
                catch (Exception e) { Plugin.Log.LogWarning("Passive fx: dust failed: " + e.Message); }
        }

        // -- per normal jump -------------------------------------------------

        private static AudioClip jumpClip;
        private static bool jumpLooked;

        /// <summary>
        /// Plays the player's jump sound, read once from the jump dust cloud prefab (its first
        /// RandomSfx clip, else an AudioSource's clip) and played through the audio manager.
        /// </summary>
        internal static void JumpSound()
        {
            try
            {
                var audio = AudioManager.Instance;
                if (audio == null) return;
                // jumpLooked stops a second search after a prefab was found but held no clip.
                // Until the prefab exists, the search is retried on each call.
                if (jumpClip == null && !jumpLooked)
                {
                    var prefab = DustPrefab();
                    if (prefab == null) return;
                    // Set only once a prefab exists, so a jump before PlayerFx loads doesn't give
                    // up for good.
                    jumpLooked = true;
                    foreach (var r in prefab.GetComponentsInChildren<RandomSfx>(true))
                        if (r?.sounds != null && r.sounds.Length > 0 && r.sounds[0] != null)
                        {
                            jumpClip = r.sounds[0];
                            break;
                        }
                    // RandomSfx takes priority; an AudioSource clip is used only if no RandomSfx
                    // has a first clip.
                    if (jumpClip == null)
                        foreach (var src in prefab.GetComponentsInChildren<AudioSource>(true))
                            if (src?.clip != null)
                            {
                                jumpClip = src.clip;
                                break;
                            }
                    Plugin.Log.LogInfo("Passive fx: jump sound '" + (jumpClip ? jumpClip.name : "") + "' (from '" + prefab.name + "').");
                }
                if (jumpClip != null) audio.PlaySfx(jumpClip);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Passive fx: jump sound failed: " + e.Message); }
        }

        // -- per fire action -------------------------------------------------

        private static bool loggedLightning;

        /// <summary>
        /// Spawns the chosen effect on the character for a non-passive fire action (each
        /// repeats with each Auto Fire action while holding).
        /// </summary>
        internal static void Lightning()
        {
            try
            {
                var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
                var fx = EffectManager.Instance;
                if (LightningFx.Value == LightningKind.Off || player == null || fx == null)
                    return;
                if (LightningFx.Value == LightningKind.Dust)
                {
                    SpawnDust();
                    return;
                }
                // The difficulty-shrine effects come from the first loaded cursed shrine.
                var shrine = LightningFx.Value is LightningKind.DifficultyShrine or LightningKind.DifficultyShrineGlow
                    ? First<InteractableShrineCursed>() : null;
                var source = LightningFx.Value switch
                {
                    LightningKind.EnemyHit => fx.attackHit?.gameObject,
                    LightningKind.DifficultyShrine => shrine?.impactFx,
                    LightningKind.DifficultyShrineGlow => shrine?.constantFx,
                    LightningKind.Zap => fx.zapEffect,
                    LightningKind.GloveLightning => fx.gloveLightning,
                    _ => fx.electricPlugFx,
                };
                // Remembered so the log and the placement below treat the plug fallback as a
                // non-shrine, non-EnemyHit effect.
                bool missing = source == null;
                if (missing) source = fx.electricPlugFx; // unloaded effect falls back to the plug's
                if (!loggedLightning)
                {
                    loggedLightning = true;
                    Plugin.Log.LogInfo("Passive fx: weapon fx '" + (source ? source.name : "") + "' ("
                        + LightningFx.Value + (missing ? ", not loaded: using ElectricPlug" : "") + "), "
                        + source?.GetComponentsInChildren<ParticleSystem>(true).Length + " particle system(s).");
                }
                // Both the choice and the plug fallback may be unloaded, and then nothing spawns
                // for this action.
                if (source == null) return;
                // The shrine effects already sit at the character's feet; the others spawn
                // a unit up. The missing-effect fallback counts as the latter.
                var atFeet = !missing && shrine != null;
                GameObject copy;
                // Only the real enemy hit effect is stripped. The ElectricPlug fallback used when
                // it's missing is cloned as is.
                if (!missing && LightningFx.Value == LightningKind.EnemyHit) // never its game logic: no damage zone or weapon sound
                {
                    // Cloned from the inactive prefab so its components never wake before they're removed.
                    var wasActive = source.activeSelf;
                    // Deactivating the source before Instantiate makes the copy inactive too, so
                    // Awake/OnEnable on its AttackHit, RandomSfx and AudioSource never run. The
                    // finally restores the prefab's own state even if Instantiate throws.
                    source.SetActive(false);
                    try { copy = UnityEngine.Object.Instantiate(source, player.transform); }
                    finally { source.SetActive(wasActive); }
                    // DestroyImmediate is needed here: Destroy would only take effect at the end
                    // of the frame, after copy.SetActive(true) below had already woken these
                    // components.
                    foreach (var hit in copy.GetComponentsInChildren<AttackHit>(true))
                        UnityEngine.Object.DestroyImmediate(hit);
                    foreach (var sfx in copy.GetComponentsInChildren<RandomSfx>(true))
                        UnityEngine.Object.DestroyImmediate(sfx);
                    foreach (var src in copy.GetComponentsInChildren<AudioSource>(true))
                        UnityEngine.Object.DestroyImmediate(src);
                }
                else
                    copy = UnityEngine.Object.Instantiate(source, player.transform);
                // Local to player.transform, because the copy is parented to the character and so
                // follows it.
                copy.transform.localPosition = atFeet ? Vector3.zero : Vector3.up;
                copy.transform.localRotation = Quaternion.identity;
                // Floored at 0.05 so a zero or negative setting can't collapse or mirror the
                // effect.
                var size = Math.Max(0.05f, LightningSize.Value);
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    ps.transform.localScale *= size;
                foreach (var line in copy.GetComponentsInChildren<LineRenderer>(true))
                    line.widthMultiplier *= size;
                foreach (var trail in copy.GetComponentsInChildren<TrailRenderer>(true))
                    trail.widthMultiplier *= size;
                // Applied while the copy is still inactive or freshly cloned, before it plays.
                Fade(copy, Mathf.Clamp01(LightningOpacity.Value));
                // Needed for the EnemyHit path, whose copy was cloned inactive. For the other
                // kinds it activates the copy if the prefab itself was stored inactive.
                copy.SetActive(true);
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play();
                // Kept at least 0.2 s so a zero or negative WeaponFxSeconds still shows the effect
                // briefly.
                UnityEngine.Object.Destroy(copy, Math.Max(0.2f, LightningSeconds.Value));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Passive fx: lightning failed: " + e.Message); }
        }

        // Shader color properties scaled by the effect opacity, set through a property block
        // so the shared materials stay untouched. The RGB channels are scaled too, since
        // additive shaders ignore alpha.
        private static readonly int[] lightningColorIds =
        {
            Shader.PropertyToID("_TintColor"), Shader.PropertyToID("_Color"),
            Shader.PropertyToID("_Tint"), Shader.PropertyToID("_BaseColor"),
            Shader.PropertyToID("_MainColor"),
        };

        private static void Fade(GameObject go, float opacity)
        {
            // Opacity 1 (clamped from above) needs no property block, so renderers keep their
            // batching.
            if (opacity >= 0.999f) return;
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                var material = rend?.sharedMaterial;
                if (material == null) continue;
                var block = new MaterialPropertyBlock();
                // The existing block is read first so per-renderer values set by the effect itself
                // are kept. Only the listed color ids are replaced.
                rend.GetPropertyBlock(block);
                bool changed = false;
                foreach (var id in lightningColorIds)
                {
                    // A material can carry several of these names, and each one present is scaled.
                    if (!material.HasProperty(id)) continue;
                    var c = material.GetColor(id);
                    c.a *= opacity;
                    // Premultiplied, so additive shaders fade too. For example, opacity 0.5 on (1,
                    // 0.8, 0.2, 1) gives (0.5, 0.4, 0.1, 0.5).
                    block.SetColor(id, new Color(c.r * opacity, c.g * opacity, c.b * opacity, c.a));
                    changed = true;
                }
                if (changed) rend.SetPropertyBlock(block);
            }
        }

        // -- grow-and-shrink on the fire action --------------------------------

        // The grow-and-shrink state: the target transform, its rest scale and the timing.
        private static Transform pulseTarget;
        private static Vector3 pulseBase;
        private static float pulseStart;
        private static float pulseDuration;
        private static bool pulsing;
        private static bool loggedPulse;

        /// <summary>
        /// Starts the grow-and-shrink on the character for a fire action in which a weapon attacked. It
        /// lasts WeaponGrowSeconds, but never longer than the time between fire actions.
        /// </summary>
        internal static void Pulse()
        {
            var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
            if (GrowScale.Value == 1f || player == null) return;
            // A pulse still running is ended first, so the rest scale read below is not a grown one.
            EndPulse();
            pulseTarget = player.transform;
            pulseBase = pulseTarget.localScale;
            pulseStart = Time.time;
            pulseDuration = Math.Min(GrowSeconds.Value, ManualFire.Interval);
            pulsing = true;
            if (!loggedPulse)
            {
                loggedPulse = true;
                Plugin.Log.LogInfo($"Passive fx: grow pulse to {GrowScale.Value:0.##}x over {pulseDuration:0.##}s.");
            }
        }

        /// <summary>Advances the running grow-and-shrink: up to GrowScale and back along a sine.</summary>
        internal static void TickPulse()
        {
            if (!pulsing) return;
            if (pulseTarget == null) { pulsing = false; return; }
            // Elapsed fraction of the pulse. If pulseDuration is zero, t is infinity (or NaN when
            // no time has passed), and NaN fails the t >= 1 test, so a zero duration relies on
            // Clamp01 below.
            float t = (Time.time - pulseStart) / pulseDuration;
            if (t >= 1f) { EndPulse(); return; }
            // Sine over one half period: 1 at the start, GrowScale at the midpoint, back to 1 at
            // the end. For example, GrowScale 1.15 at t = 0.5 gives f = 1.15, and at t = 0.25
            // gives 1 + 0.15 * 0.707 ≈ 1.106.
            float f = 1f + (GrowScale.Value - 1f) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t));
            // Scaled from the stored rest scale, never from the current one, so repeated ticks
            // don't compound.
            pulseTarget.localScale = pulseBase * f;
        }

        /// <summary>Ends the grow-and-shrink, restoring the rest scale.</summary>
        internal static void EndPulse()
        {
            // The rest scale is written back only while a pulse is running, so a stale pulseBase
            // never overwrites a target that has since been scaled by something else.
            if (pulsing && pulseTarget != null)
                pulseTarget.localScale = pulseBase;
            pulsing = false;
        }

        // -----------------------------------------------------------------------

        private static GameObject dustPrefab;

        /// <summary>The jump dust cloud prefab (PlayerFx.jumpFx), cached.</summary>
        private static GameObject DustPrefab()
        {
            if (dustPrefab == null)
            {
                dustPrefab = UnityEngine.Object.FindObjectOfType<PlayerFx>()?.jumpFx;
                if (dustPrefab != null) Plugin.Log.LogInfo("Passive fx: dust cloud '" + dustPrefab.name + "'.");
            }
            return dustPrefab;
        }

        /// <summary>The cached portal sound and the setting it was fetched for.</summary>
        private static AudioClip clip;
        private static PortalSound clipFor = PortalSound.Off;

        /// <summary>Plays the chosen portal sound through the game's audio manager.</summary>
        private static void PlaySound()
        {
            if (Sound.Value == PortalSound.Off || AudioManager.Instance == null)
                return;
            // Also refetched when the setting changes in the middle of a run, since clipFor
            // records which setting the cached clip belongs to.
            if (clip == null || clipFor != Sound.Value)
            {
                // Refetch until it succeeds: one attempt before a portal exists left no
                // sound the whole run.
                clip = null;
                var portal = Portal();
                if (portal == null)
                    return;
                clip = (Sound.Value switch
                {
                    PortalSound.Passing => portal.audioPassing,
                    PortalSound.Close => portal.audioClose,
                    _ => portal.audioOpen,
                })?.clip;
                // Recorded even when the chosen portal source has no clip. The clip stays null, so
                // the next press tries again.
                clipFor = Sound.Value;
                Plugin.Log.LogInfo("Passive fx: portal sound '" + clip?.name + "' (" + Sound.Value + ").");
            }
            if (clip != null)
                AudioManager.Instance.PlaySfx(clip);
        }

        /// <summary>Spawns the jump dust cloud at the character's position.</summary>
        private static void SpawnDust()
        {
            var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
            if (player == null)
                return;
            GameObject prefab = DustPrefab();
            if (prefab == null)
                return; // tried again on the next press
            // World position with no parent, so the cloud stays where the press happened.
            var copy = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
            // Scaled by PassiveDustSize relative to the jump's cloud.
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                ps.transform.localScale *= DustScale.Value;
            copy.SetActive(true);
            // Removed after a fixed 4 s, regardless of the particle lifetimes.
            UnityEngine.Object.Destroy(copy, 4f);
        }

        // ------------------ per-stage loop (boss pylon / lamp hold) -------------- //

        private static bool loggedSounds;

        /// <summary>The first loaded instance of a type (Resources, so inactive ones count).</summary>
        private static T First<T>() where T : UnityEngine.Object
        {
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, not just scene
            // instances.
            foreach (var o in Resources.FindObjectsOfTypeAll<T>())
                if (o != null) return o;
            return null;
        }

        /// <summary>The loop source for <see cref="Hum"/>, with its output mixer group: a loaded clip named by <see cref="HoldClip"/>, else the chosen source, else the charge shrine's loop.</summary>
        private static (AudioClip clip, UnityEngine.Audio.AudioMixerGroup group, string desc) HoldSource()
        {
            // Fallback mixer group: the charge shrine loop's, else the portal's.
            var shrineLoop = First<ChargeShrine>()?.audioLoop;
            // A null mixer group falls through the ?? chain to the portal's group, and it can end
            // up null, which means Unity's default output.
            var group = shrineLoop?.outputAudioMixerGroup
                ?? Portal()?.audioOpen?.outputAudioMixerGroup;
            // An explicit clip name overrides the choice.
            if (!string.IsNullOrWhiteSpace(HoldClip.Value))
            {
                foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (clip != null && clip.name.Equals(HoldClip.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                        return (clip, group, "by name");
                Plugin.Log.LogWarning("Passive fx: no loaded sound named '" + HoldClip.Value + "'; using " + Hum.Value + ".");
            }
            var source = Hum.Value switch
            {
                HoldSound.BossPylon => First<BossPylon>()?.audioLoop,
                HoldSound.BossLamp => First<BossLamp>()?.audioLoop,
                HoldSound.PortalLoop => Portal()?.audioLoop,
                HoldSound.PortalPassing => Portal()?.audioPassing,
                _ => shrineLoop,
            };
            if (source?.clip != null)
                return (source.clip, source.outputAudioMixerGroup ?? group, Hum.Value.ToString());
            // The chosen one isn't loaded: fall back to the charge shrine's loop.
            if (shrineLoop?.clip != null)
            {
                Plugin.Log.LogWarning("Passive fx: " + Hum.Value + " sound isn't loaded; using the charge shrine's.");
                return (shrineLoop.clip, group, "ShrineCharge fallback");
            }
            return (null, null, null);
        }

        private static void LogPortalSounds(SpawnPlayerPortal portal)
        {
            if (loggedSounds) return;
            loggedSounds = true;
            string Describe(string name, AudioSource s) => name + "='" + s?.clip?.name + "' vol " + s?.volume.ToString("0.##");
            Plugin.Log.LogInfo("Passive fx: portal sources: " + string.Join(", ", new[]
            {
                Describe("Open", portal?.audioOpen), Describe("Loop", portal?.audioLoop),
                Describe("Passing", portal?.audioPassing), Describe("Close", portal?.audioClose),
            }));
            var names = new System.Collections.Generic.List<string>();
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip == null) continue;
                var lower = clip.name.ToLowerInvariant();
                if (lower.Contains("portal") || lower.Contains("shrine") || lower.Contains("charge")
                    || lower.Contains("pylon") || lower.Contains("lamp") || lower.Contains("loop") || lower.Contains("hum") || lower.Contains("beam"))
                    names.Add(clip.name + " (" + clip.length.ToString("0.#") + "s)");
            }
            Plugin.Log.LogInfo("Passive fx: loaded sounds (portal/shrine/charge/loop...): " + string.Join(", ", names));
            Plugin.Log.LogInfo("Passive fx: charge loops: shrine '" + First<ChargeShrine>()?.audioLoop?.clip?.name
                + "', boss pylon '" + First<BossPylon>()?.audioLoop?.clip?.name + "', boss lamp '" + First<BossLamp>()?.audioLoop?.clip?.name + "'.");
        }

        /// <summary>Starts/stops the looping hum (called on each fire action's press/release).</summary>
        internal static void SetHum(bool on)
        {
            // Off is treated the same as a release, so changing the setting to Off stops a running
            // loop on the next call.
            on &= Hum.Value != HoldSound.Off;
            // The source is rebuilt whenever either the choice or the clip name differs from what
            // it was prepared for.
            var binding = Hum.Value + "|" + HoldClip.Value;
            if (on && (humSource == null || humFor != binding))
            {
                // Logs only once per process: loggedSounds isn't reset by NewRun.
                LogPortalSounds(Portal());
                var (clip, group, desc) = HoldSource();
                // With no clip, the current source (if any) is left as it was and isn't started.
                if (clip == null)
                    return;
                // The loop plays on the mod's own persistent source.
                if (humSource == null)
                {
                    var holder = new GameObject("Mod_PassiveHum");
                    // Kept across scene loads so the hum survives stage changes. It's created only
                    // once and reused afterwards.
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    humSource = holder.AddComponent<AudioSource>();
                }
                // Stopped before the clip swap. Play below then restarts it with the new clip,
                // since isPlaying is now false.
                humSource.Stop();
                humSource.clip = clip;
                humSource.outputAudioMixerGroup = group;
                // Capped at 1 only. Unity clamps negative values to 0.
                humSource.volume = Math.Min(1f, HumVolume.Value);
                humSource.pitch = 1f;
                humSource.loop = true;
                humSource.spatialBlend = 0f;
                humSource.playOnAwake = false;
                humFor = binding;
                Plugin.Log.LogInfo("Passive fx: hold loop '" + clip.name + "' (" + desc + "), mixer '" + group?.name + "'.");
            }
            if (humSource == null)
                return;
            // Guarded by isPlaying so repeated presses don't restart the loop from the beginning.
            if (on && !humSource.isPlaying) humSource.Play();
            else if (!on && humSource.isPlaying) humSource.Stop();
        }

        private static SpawnPlayerPortal Portal() => UnityEngine.Object.FindObjectOfType<SpawnPlayerPortal>(true);

        /// <summary>On a new run the portal changes (stage): re-fetch the sound and the prefab.</summary>
        internal static void NewRun()
        {
            // Run before pulseTarget is cleared so the character is restored to its rest scale.
            EndPulse();
            pulseTarget = null;
            // Stops the hum but keeps humSource, so the same GameObject is reused in the next run.
            SetHum(false);
            // clipFor is left as it was. A null clip alone forces the refetch on the next press.
            clip = null;
            dustPrefab = null;
            jumpClip = null;
            jumpLooked = false;
        }
    }
}
