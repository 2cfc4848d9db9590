/*
 * Drives the mod's manual fire, weapon swap and passive effects through whole game frames, then
 * checks what can be seen from outside: attack counts per weapon, stamina, damage values, log
 * lines, UI objects and played sounds. Every test runs its body inside InRun. InRun starts the
 * host, saves the game singletons and resets every ManualFire and WeaponSwap setting and all five
 * shop levels. It then builds a player, a pad and a run before the body runs. Each change made
 * through Set or undo, and each object made through Make, is reverted in InRun's finally block, so
 * a failing assertion still leaves the shared static state as it found it. Time passes only
 * through Frame, and input set inside a frame is seen by that same frame's MyTime.Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using MorePots;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>Manual fire in a run: the plug-ins loaded by TestHost, a run started with MyTime.OnNewRunStarted,
/// then frames (Time.Advance, the pad's new frame, input set, MyTime.Update).</summary>
public class ManualFireTests
{
    /// <summary>
    /// Restore actions recorded by Set and InRun. InRun's finally runs them last-first, so an entry
    /// changed twice ends at the value it held before the test.
    /// </summary>
    private readonly List<Action> undo = new();
    /// <summary>
    /// Every GameObject created through Make, destroyed after the test whatever its outcome.
    /// </summary>
    private readonly List<GameObject> made = new();
    /// <summary>
    /// Both are replaced by each InRun before the body runs, so only code inside a body may use
    /// them.
    /// </summary>
    private Joystick pad;
    private WeaponInventory inv;

    /// <summary>
    /// The old value is captured before the write, so a later direct write to the same entry, such
    /// as the shop levels the tests set through Level.Value, is still undone.
    /// </summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    private GameObject Make(string name)
    {
        var go = new GameObject(name);
        made.Add(go);
        return go;
    }

    /// <summary>A run with a player holding the weapons and a pad (with the standard layout); everything put back after.</summary>
    private void InRun(Action body, params EWeapon[] weapons)
    {
        // TestHost.Start loads the plug-ins; the singletons read right after it belong to the host
        // and are put back in finally.
        TestHost.Start();
        MyPlayer player = MyPlayer.Instance;
        Player rewired = MyInputManager.player;
        AudioManager audio = AudioManager.Instance;
        EffectManager effects = EffectManager.Instance;
        try
        {
            // Clears key state that an earlier test may have left pressed.
            Input.Reset();
            // Every manual fire and weapon swap setting at its default, and no upgrade owned.
            foreach (ConfigEntryBase e in ManualFire.Enabled.ConfigFile.Entries.Where(e => e.Section is "ManualFire" or "WeaponSwap"))
            {
                // The entries are generic ConfigEntry<T>, so Value and DefaultValue are reached by
                // reflection; each old boxed value is kept for undo before the default is written.
                var value = e.GetType().GetProperty("Value");
                object old = e.BoxedValue;
                value.SetValue(e, e.GetType().GetProperty("DefaultValue").GetValue(e));
                undo.Add(() => value.SetValue(e, old));
            }
            // With every level at 0, the tests' numbers take stamina 5, cost 1 a weapon, 0.5 s
            // between actions and a refill of 1 a second as their starting point.
            foreach (CustomShopItem item in new[] { ManualFire.AutoFire, ManualFire.StaminaUp, ManualFire.Efficiency, ManualFire.FireRate, ManualFire.Recharge })
                Set(item.Level, 0);
            // A fresh player replaces the host's one, so the inventory holds only the weapons
            // passed in. The tests read their per-weapon arrays in inv.weapons.Values order and
            // expect it to match the order of this argument list.
            MyPlayer.Instance = Make("Player").AddComponent<MyPlayer>();
            inv = MyPlayer.Instance.inventory.weaponInventory;
            foreach (EWeapon id in weapons)
                inv.AddWeapon(DataManager.Instance.unsortedWeapons.First(w => w.eWeapon == id));
            // A pad with the standard gamepad layout attached. Tests press its buttons by index
            // and rename some of them.
            pad = new Joystick("Pad", 1, 14, 6);
            pad.templates.Add(new GamepadTemplate(pad));
            // A new Rewired player whose only controller is this pad; Frame rolls it to a new
            // frame every time.
            MyInputManager.player = new Player();
            MyInputManager.player.controllers.Joysticks.Add(pad);
            // A new AudioManager, so its played list holds only this test's sounds; some tests
            // compare that list with exact arrays.
            AudioManager.Instance = Make("Audio").AddComponent<AudioManager>();
            Make("XpVisuals").AddComponent<Inventory__Items__Pickups.Pickups.XpVisuals>();
            // The run starts only after the player, pad and audio are in place. One 1 s frame then
            // runs, so every body begins inside a run with full stamina.
            MyTime.OnNewRunStarted();
            Frame(1f);
            body();
        }
        finally
        {
            // Ends any run the body left going, including runs the body started itself, before the
            // settings are put back.
            TestHost.Menu.Start();
            Input.Reset();
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            MyPlayer.Instance = player;
            MyInputManager.player = rewired;
            AudioManager.Instance = audio;
            EffectManager.Instance = effects;
            // Never saved, because a body may leave the game paused; reset directly.
            MyTime.paused = false;
            foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>One frame of dt seconds: the clocks and the pad move on, the host sets the input, the game's MyTime.Update.</summary>
    private static void Frame(float dt = 0.1f, Action input = null)
    {
        Time.Advance(dt);
        // The pad moves to a new frame before the input action runs. Values set by input therefore
        // belong to this frame, and their change from the last frame shows to MyTime.Update as a
        // press or a release.
        MyInputManager.player?.NextFrame();
        input?.Invoke();
        MyTime.Update();
    }

    /// <summary>A boss lamp whose charging loop is the hold sound; the mod's own looping source.</summary>
    private void Hum()
    {
        BossLamp lamp = Make("BossLamp").AddComponent<BossLamp>();
        lamp.audioLoop = lamp.gameObject.AddComponent<AudioSource>();
        lamp.audioLoop.clip = AudioClip.Make("LampLoop");
        // Written through Set, so both settings are restored afterwards. With HoldClip empty, the
        // tests expect the hum to play the lamp's LampLoop clip.
        Set(PassiveFx.Hum, PassiveFx.HoldSound.BossLamp);
        Set(PassiveFx.HoldClip, "");
    }

    /// <summary>
    /// Single throws on zero or several matches, so each name must be unique. FindObjectsOfTypeAll
    /// also returns inactive objects and prefab assets, which lets the tests reach hidden bars and
    /// popups, and the JumpDust prefab.
    /// </summary>
    private static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == name);

    private WeaponBase W(EWeapon id) => inv.weapons[id];

    /// <summary>
    /// A weapon that has never attacked has no entry and counts 0. Tests only ever compare counts
    /// taken before and after an action.
    /// </summary>
    private static int Attacks(WeaponBase w) => WeaponUtility.attacks.TryGetValue(w, out int n) ? n : 0;

    [Fact]
    public void DataLoadFindsPassiveWeaponsAndTheListsDecideWhichAttackOnTheirOwn()
    {
        InRun(() =>
        {
            // Only lines logged after the mark are searched, so a message from an earlier test
            // cannot satisfy the Contains.
            int mark = TestHost.LogMark();
            DataManager.Instance.Load();
            Assert.Contains("[Info   : MorePots] Manual fire: passive weapons (constant attacks): Aura, Aegis; unaffected: Aegis,Chunkers.", TestHost.LogSince(mark));

            // The game's own weapon loop: the passive Aura and the unaffected Aegis attack, the others wait for a fire action.
            var before = inv.weapons.Values.ToDictionary(w => w, Attacks);
            inv.Update();
            // Differences in the order Sword, Bow, Aura, Aegis: from the game's own loop only Aura
            // and Aegis attack.
            Assert.Equal(new[] { 0, 0, 1, 1 }, inv.weapons.Values.Select(w => Attacks(w) - before[w]));

            // Listed by name instead: Sword attacks on its own and Aura waits; unaffected Chunkers joins Aegis.
            Set(ManualFire.AlwaysOnWeapons, " sword , Aegis");
            Set(ManualFire.UnaffectedWeapons, "Chunkers,Aegis");
            inv.AddWeapon(DataManager.Instance.unsortedWeapons.First(w => w.eWeapon == EWeapon.Chunkers));
            // After a 5 s frame the expected array has five entries with Chunkers last: Sword 1,
            // Bow 0, Aura 0, Aegis 1, Chunkers 1.
            Frame(5f);
            before = inv.weapons.Values.ToDictionary(w => w, Attacks);
            inv.Update();
            Assert.Equal(new[] { 1, 0, 0, 1, 1 }, inv.weapons.Values.Select(w => Attacks(w) - before[w]));
        }, EWeapon.Sword, EWeapon.Bow, EWeapon.Aura, EWeapon.Aegis);
    }

    [Fact]
    public void EachFireButtonFiresEachWeaponOnceForStaminaAndTheGameAttacksAreBlocked()
    {
        InRun(() =>
        {
            WeaponBase sword = W(EWeapon.Sword), bow = W(EWeapon.Bow);
            pad.Buttons[5].name = "Right";   // R1 is found only through the gamepad layout
            pad.Buttons[7].name = "RB";      // a fire button by name
            // Four fire inputs, each a down and an up action for Frame: the mouse, the R1 key
            // code, pad button 7 found by its name, and pad button 5 found through the layout.
            var presses = new (Action down, Action up)[]
            {
                (() => Input.Press(KeyCode.Mouse0), () => Input.Release(KeyCode.Mouse0)),
                (() => Input.Press(KeyCode.JoystickButton5), () => Input.Release(KeyCode.JoystickButton5)),
                (() => pad.Buttons[7].value = true, () => pad.Buttons[7].value = false),
                (() => pad.Buttons[5].value = true, () => pad.Buttons[5].value = false),
            };
            foreach (var (down, up) in presses)
            {
                int s0 = Attacks(sword), b0 = Attacks(bow);
                Frame(0.5f, down);
                // Sword, Bow and the always-on Aura cost 1 each; Aegis is left to the game and costs nothing.
                Assert.Equal((s0 + 1, b0 + 1), (Attacks(sword), Attacks(bow)));
                // 5 - 3 = 2: Sword, Bow and Aura cost 1 each, and Aegis costs nothing.
                Assert.Equal(2f, ManualFire.Stamina, 3);
                Frame(0.5f);   // held: no Auto Fire, so no second action
                Frame(0.5f);
                Assert.Equal((s0 + 1, b0 + 1), (Attacks(sword), Attacks(bow)));
                Frame(3f, up); // refills at 1 a second, up to 5
                Assert.Equal(5f, ManualFire.Stamina, 3);
            }

            // The game's own attacks stay blocked for Sword and Bow.
            int s1 = Attacks(sword), b1 = Attacks(bow);
            // A long frame, then a direct inventory update, which is the game's own attack path;
            // the counts must not move.
            Frame(5f);
            inv.Update();
            Assert.Equal((s1, b1), (Attacks(sword), Attacks(bow)));

            // With 1.5 stamina Sword fires, Bow and Aura are skipped.
            ManualFire.Stamina = 1.5f;
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Assert.Equal((s1 + 1, b1), (Attacks(sword), Attacks(bow)));
            // 1.5 - 1 = 0.5, which is less than Bow's cost of 1, so Bow is skipped and so is Aura
            // after it.
            Assert.Equal(0.5f, ManualFire.Stamina, 3);
        }, EWeapon.Sword, EWeapon.Bow, EWeapon.Aura, EWeapon.Aegis);
    }

    [Fact]
    public void ShopUpgradesSetStaminaCostRateAndRefillAndNothingFiresPausedOutsideARunOrOff()
    {
        InRun(() =>
        {
            WeaponBase sword = W(EWeapon.Sword);
            // Levels are written directly, because InRun already recorded these entries through
            // Set and puts them back.
            ManualFire.AutoFire.Level.Value = 1;
            ManualFire.StaminaUp.Level.Value = 2;   // 5 + 2 × 2 = 9
            ManualFire.Efficiency.Level.Value = 7;  // 1 - 0.1 × 5 - 0.05 × 2 = 0.4 a weapon
            ManualFire.FireRate.Level.Value = 1;    // 0.5 / 2 = 0.25 s an action
            ManualFire.Recharge.Level.Value = 2;    // 1 + 0.5 × 2 = 2 a second
            // A new run, so the raised maximum applies: stamina is expected to start at 9.
            MyTime.OnNewRunStarted();
            Assert.Equal(9f, ManualFire.Stamina, 3);

            // Held for 2 s in 0.2 s frames: an action on every other frame.
            int s0 = Attacks(sword);
            Frame(0.2f, () => Input.Press(KeyCode.Mouse0));
            for (int i = 0; i < 9; i++) Frame(0.2f);
            // With 0.25 s between actions and 0.2 s frames, actions land on frames 1, 3, 5, 7 and
            // 9 of the ten. Five actions cost 5 × 0.4 = 2, so 9 - 2 = 7, with no refill counted
            // while the button is held.
            Assert.Equal(s0 + 5, Attacks(sword));
            Assert.Equal(7f, ManualFire.Stamina, 3);
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            // The release frame refills 0.5 s × 2 = 1, giving 8. The next 1 s would reach 10 but
            // stops at the maximum of 9.
            Assert.Equal(8f, ManualFire.Stamina, 3);
            Frame(1f);
            Assert.Equal(9f, ManualFire.Stamina, 3);

            // Without Auto Fire holding fires once.
            ManualFire.AutoFire.Level.Value = 0;
            s0 = Attacks(sword);
            Frame(0.2f, () => Input.Press(KeyCode.Mouse0));
            for (int i = 0; i < 4; i++) Frame(0.2f);
            Assert.Equal(s0 + 1, Attacks(sword));
            Frame(0.2f, () => Input.Release(KeyCode.Mouse0));

            // Paused, outside a run, or with manual fire off, a press fires nothing; off, the game's own attacks pass.
            s0 = Attacks(sword);
            // Paused frames, then frames on the menu outside a run: none of them may add an
            // attack.
            MyTime.paused = true;
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            MyTime.paused = false;
            TestHost.Menu.Start();
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            Assert.Equal(s0, Attacks(sword));
            MyTime.OnNewRunStarted();
            // Back in a run with manual fire off. The press adds nothing, but the game's own
            // inventory update now lets Sword attack, giving s0 + 1.
            Set(ManualFire.Enabled, false);
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Assert.Equal(s0, Attacks(sword));
            inv.Update();
            Assert.Equal(s0 + 1, Attacks(sword));
        }, EWeapon.Sword);
    }

    [Fact]
    public void AlwaysOnHitsAreReducedOutsideTheFullDamageWindowAFireActionOpens()
    {
        InRun(() =>
        {
            WeaponBase aura = W(EWeapon.Aura), sword = W(EWeapon.Sword);
            // Always-on hits outside a full window are expected to be scaled by this factor.
            Set(ManualFire.AlwaysOnDamage, 0.25f);
            float Hit(WeaponBase w) => WeaponUtility.GetDamageContainer(w, null, null, Vector3.zero, 2f).damage;
            float Named(string source) => WeaponUtility.GetDamageContainer(null, 40f, 0f, source, Vector3.zero, null).damage;
            int mark = TestHost.LogMark(), reduced = ManualFire.ReducedHits, full = ManualFire.FullHits;

            // Aura deals 2 × 2 = 4 a hit, or 40 by its damage source's name; Sword's hits are untouched.
            Assert.Equal((1f, 10f, 20f, 40f), (Hit(aura), Named("AuraAttack(Clone)"), Hit(sword), Named("SwordSlash")));
            // Only the two Aura hits count as reduced; the full count does not move.
            Assert.Equal((reduced + 2, full), (ManualFire.ReducedHits, ManualFire.FullHits));
            Assert.Contains("[Info   : MorePots] Manual fire: damage source seen: 'AuraAttack(Clone)'", TestHost.LogSince(mark));

            // A press opens one cooldown (0.5 s) plus 0.05 s of full damage.
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            // The check comes 0.5 s after the press, inside 0.5 + 0.05 = 0.55 s, so the hits are
            // full. The name without "(Clone)" is matched as well.
            Assert.Equal((4f, 40f), (Hit(aura), Named("AuraAttack")));
            Frame(0.1f);
            // At 0.6 s the window has closed, so the hits are back to 1 and 10.
            Assert.Equal((1f, 10f), (Hit(aura), Named("AuraAttack")));
            // A zero cooldown still opens 0.1 + 0.05 s.
            aura.cooldown = 0f;
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Frame(0.1f, () => Input.Release(KeyCode.Mouse0));
            Assert.Equal(4f, Hit(aura));
            Frame(0.1f);
            // With a zero cooldown the window is 0.1 + 0.05 = 0.15 s: the check at 0.1 s is full
            // and the one at 0.2 s is reduced.
            Assert.Equal(1f, Hit(aura));
            // Reduced hits: 2 at the start, 2 after the first window and 1 at the end, making 5.
            // Full hits: 2 in the first window and 1 in the second, making 3.
            Assert.Equal((reduced + 5, full + 3), (ManualFire.ReducedHits, ManualFire.FullHits));
            Frame(11f);
            // After an 11 s frame the log is expected to hold a summary line with these same
            // totals.
            Assert.Contains($"[Info   : MorePots] Manual fire: always-on hits so far: {reduced + 5} reduced, {full + 3} full.", TestHost.LogSince(mark));
        }, EWeapon.Sword, EWeapon.Aura);
    }

    [Fact]
    public void RunStartFillsStaminaAndResetsTheChoiceAndTheMainMenuHidesAndStopsEverything()
    {
        InRun(() =>
        {
            Hum();
            ManualFire.AutoFire.Level.Value = 1;
            Frame(0.5f, () => Input.Press(KeyCode.Alpha2));   // Aura alone
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            AudioSource hum = Find("Mod_PassiveHum").GetComponent<AudioSource>();
            GameObject bar = Find("Mod_StaminaBar"), popup = Find("Mod_WeaponSwapPopup");
            // Aura alone with Auto Fire: one action in the 0.5 s frame costs 1, so 5 - 1 = 4. The
            // hum, the bar and the popup all show.
            Assert.Equal((true, true, true, 4f), (hum.isPlaying, bar.activeSelf, popup.activeSelf, ManualFire.Stamina));

            TestHost.Menu.Start();
            // Starting the menu must stop and hide them at once, while Mouse0 is still held.
            Assert.Equal((false, false, false), (hum.isPlaying, bar.activeSelf, popup.activeSelf));
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));

            // The next run: full stamina, all weapons chosen again, the bar back.
            int s0 = Attacks(W(EWeapon.Sword));
            MyTime.OnNewRunStarted();
            Assert.Equal((5f, true), (ManualFire.Stamina, bar.activeSelf));
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            // Sword fires again, so the Aura-only choice did not survive into the new run.
            Assert.Equal(s0 + 1, Attacks(W(EWeapon.Sword)));
            // A run started with manual fire off has no bar.
            Set(ManualFire.Enabled, false);
            MyTime.OnNewRunStarted();
            Assert.False(bar.activeSelf);
        }, EWeapon.Sword, EWeapon.Aura);
    }

    [Fact]
    public void StaminaBarShowsTheStaminaAsAShareOf300WideAndAsNumbers()
    {
        InRun(() =>
        {
            Transform back = Find("Mod_StaminaBar").transform.Find("Back");
            var fill = (RectTransform)back.Find("Fill");
            UnityEngine.UI.Text label = back.Find("Label").GetComponent<UnityEngine.UI.Text>();
            // The fill width is stamina / maximum × 300: 5 of 5 gives 300 and 4 of 5 gives 240.
            Assert.Equal((300f, "5 / 5"), (fill.sizeDelta.x, label.text));
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Assert.Equal((240f, "4 / 5"), (fill.sizeDelta.x, label.text));
            // Raising the level mid-run changes the maximum at once but not the stamina. The
            // release frame refills 0.5 × 1, so the bar shows 4.5 of 9, which is 150 wide.
            ManualFire.StaminaUp.Level.Value = 2;   // max 9
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            Assert.Equal((150f, "4.5 / 9"), (fill.sizeDelta.x, label.text));
        }, EWeapon.Sword);
    }

    [Fact]
    public void DpadAndNumberKeysChooseTheWeaponThatFiresAndTheCarouselShowsItsNeighbours()
    {
        InRun(() =>
        {
            // A pot whose break effect carries the crack clip. Cracks counts how often
            // AudioManager played that clip, and the test expects one crack for each swap.
            var pot = Make("Pot").AddComponent<Assets.Scripts.Inventory__Items__Pickups.Interactables.InteractablePot>();
            pot.potBreakFx = Make("PotBreakFx");
            AudioClip crack = AudioClip.Make("PotCrack");
            pot.potBreakFx.AddComponent<RandomSfx>().sounds = new[] { crack };
            Transform panel = null;
            RawImage Icon(string slot) => panel.Find(slot).Find("Icon0").GetComponent<RawImage>();
            int Cracks() => AudioManager.Instance.played.Count(c => c == crack);
            // Per-weapon attack differences across a press frame and a release frame, in the order
            // Sword, Bow, Aura.
            int[] Fired(Action input)
            {
                var before = inv.weapons.Values.Select(Attacks).ToArray();
                Frame(0.5f, input);
                Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
                return inv.weapons.Values.Select((w, i) => Attacks(w) - before[i]).ToArray();
            }
            // A button down for one 0.1 s frame, then up for the next.
            void Pad(int button) { Frame(0.1f, () => pad.Buttons[button].value = true); Frame(0.1f, () => pad.Buttons[button].value = false); }

            Pad(11);   // next: All → Sword
            // The panel is looked up only here, after the first swap; Icon reads it through the
            // closure.
            panel = Find("Mod_WeaponSwapPopup").transform.Find("Panel");
            Assert.Equal((true, 1), (panel.gameObject.activeInHierarchy, Cracks()));
            Assert.Equal("Sword", panel.Find("Name").GetComponent<Text>().text);
            Assert.Equal("T_Xp", Icon("Left").texture.name);
            // The All choice shows as the T_Xp texture with this tint, on Sword's left.
            Assert.Equal(new Color(0.3f, 0.6f, 1f, 1f), Icon("Left").color);
            Assert.Equal((W(EWeapon.Sword).weaponData.icon, W(EWeapon.Bow).weaponData.icon), (Icon("Center").texture, Icon("Right").texture));
            Assert.Equal(new[] { 1, 0, 0 }, Fired(() => Input.Press(KeyCode.Mouse0)));

            Pad(13);   // previous: Sword → All → Aura, wrapping
            Pad(13);
            // The choices run in a cycle: All, Sword, Bow, Aura. With Aura in the centre, All sits
            // on its right.
            Assert.Equal((W(EWeapon.Aura).weaponData.icon, "T_Xp"), (Icon("Center").texture, Icon("Right").texture.name));
            Assert.Equal(new[] { 0, 0, 0 }, Fired(() => Input.Press(KeyCode.Mouse0)));
            // Aura alone adds no counted attack, yet the press still opens Aura's full-damage
            // window.
            Assert.True(ManualFire.InFullWindow(W(EWeapon.Aura)));

            // Alpha2 picks the second weapon, Bow, in the same frame as the fire press, and only
            // Bow fires.
            Assert.Equal(new[] { 0, 1, 0 }, Fired(() => { Input.Press(KeyCode.Alpha2); Input.Press(KeyCode.Mouse0); }));
            // One crack for each swap so far: All to Sword, Sword to All, All to Aura and Aura to
            // Bow.
            Assert.Equal(4, Cracks());
            // The same weapon again: no sound, and the open carousel's clock goes back to 0.35 s.
            Frame(0.1f, () => Input.Press(KeyCode.Keypad2));
            Assert.Equal(4, Cracks());
            // It fades from 1.3 s and is gone at 1.8 s.
            Frame(1.1f);
            // The clock restarts at 0.35 s, and 0.35 + 1.1 = 1.45 s. That is 0.15 s into the 0.5 s
            // fade, so alpha is 1 - 0.3 = 0.7.
            Assert.Equal(0.7f, panel.GetComponent<CanvasGroup>().alpha, 3);
            Frame(0.4f);
            // 1.45 + 0.4 = 1.85 s, which is past 1.8 s, so the panel is hidden.
            Assert.False(panel.gameObject.activeInHierarchy);

            // A pad whose layout d-pad sits on buttons named in neither list: right is next, left previous.
            var layout = (GamepadTemplate)pad.templates[0];
            layout.Map(pad, GamepadTemplate.elementId_dPadRight, 12, "D-Pad Right");
            layout.Map(pad, GamepadTemplate.elementId_dPadLeft, 10, "D-Pad Left");
            Pad(12);   // Bow → Aura
            // Each layout d-pad swap opens the panel again and adds one crack: 5, then 6.
            Assert.Equal((true, "Aura", 5), (panel.gameObject.activeInHierarchy, panel.Find("Name").GetComponent<Text>().text, Cracks()));
            Pad(10);   // Aura → Bow
            Assert.Equal(("Bow", 6), (panel.Find("Name").GetComponent<Text>().text, Cracks()));
        }, EWeapon.Sword, EWeapon.Bow, EWeapon.Aura);
    }

    [Fact]
    public void OnlyJumpButtonsJumpAndAJumpTriggerReadsAsAJumpButton()
    {
        InRun(() =>
        {
            List<KeyCode> jump = MyInputManager.bindings[MyInputManager.Jump];
            // The game's shared binding list is changed here, so the removal is queued on undo.
            jump.Add(KeyCode.JoystickButton5);   // the game binds R1 to jump as well
            undo.Add(() => jump.Remove(KeyCode.JoystickButton5));
            // The trigger this test moves is pad.Axes[4].
            Set(ManualFire.JumpAxisNames, "Axis 4");
            int mark = TestHost.LogMark();
            (bool, bool, bool) Reads(string action = MyInputManager.Jump) =>
                (MyInputManager.GetButtonDown(action), MyInputManager.GetButton(action), MyInputManager.GetButtonUp(action));
            // A pad press is set both on the pad button and as its key code, within one frame.
            void Button(KeyCode key, int index, bool down)
            {
                Frame(0.1f, () =>
                {
                    pad.Buttons[index].value = down;
                    if (down) Input.Press(key); else Input.Release(key);
                });
            }

            Button(KeyCode.JoystickButton5, 5, true);   // R1, the fire button
            // R1 is a fire button, and no jump button is held, so jump reads nothing.
            Assert.Equal((false, false, false), Reads());
            Button(KeyCode.JoystickButton5, 5, false);
            Button(KeyCode.JoystickButton0, 0, true);   // A
            Assert.Equal((true, true, false), Reads(MyInputManager.JumpBhop));
            Button(KeyCode.JoystickButton0, 0, false);
            Set(ManualFire.UseGamepadLayout, false);    // A by its name, Button 0
            Button(KeyCode.JoystickButton0, 0, true);
            // With the layout off, A is still recognised, this time by its button name.
            Assert.Equal((true, true, false), Reads());
            Button(KeyCode.JoystickButton0, 0, false);
            Frame(0.1f, () => Input.Press(KeyCode.Space));
            Assert.Equal((true, true, false), Reads());
            Frame(0.1f, () => Input.Release(KeyCode.Space));

            // The trigger past halfway is a press, a hold and a release of jump; R1 then jumps too.
            Frame(0.1f, () => pad.Axes[4].value = 0.4f);
            // 0.4 is not past halfway, so it reads as nothing.
            Assert.Equal((false, false, false), Reads());
            Frame(0.1f, () => pad.Axes[4].value = 0.9f);
            Assert.Equal((true, true, false), Reads());
            Button(KeyCode.JoystickButton5, 5, true);
            Assert.Equal((true, true, false), Reads());
            Frame(0.1f, () => pad.Axes[4].value = 0f);
            // Dropping the trigger reads as a jump release even though R1 is still held.
            Assert.Equal((false, false, true), Reads());
            Button(KeyCode.JoystickButton5, 5, false);
            Set(ManualFire.FireButtonDoesNotJump, false);
            Button(KeyCode.JoystickButton5, 5, true);
            // With FireButtonDoesNotJump off, R1 alone jumps.
            Assert.Equal((true, true, false), Reads());

            string[] why = { "(Jump): blocked, no jump button held.", "(JumpBhop): allowed, A held (gamepad layout).", "(Jump): allowed, a jump button name held.",
                "(Jump): allowed, keyboard jump key held.", "(Jump): allowed, jump trigger held.", "(Jump): allowed, OnlyJumpButtonsJump is off." };
            // Each jump decision line is mapped to the first expected reason it contains, and null
            // if none. The sequence must therefore match both the order and the count of the six
            // reasons.
            var log = TestHost.LogSince(mark).Where(l => l.Contains("/20 (Jump")).ToList();
            Assert.Equal(why, log.Select(l => why.FirstOrDefault(l.Contains)));
        }, EWeapon.Sword);
    }

    [Fact]
    public void APressPlaysThePortalSoundAndDustAndAnAttackPlaysTheJumpSoundWeaponFxAndGrowPulse()
    {
        InRun(() =>
        {
            Hum();
            Set(PassiveFx.Sound, PassiveFx.PortalSound.Passing);
            Set(PassiveFx.LightningFx, PassiveFx.LightningKind.Zap);
            SpawnPlayerPortal portal = Make("Portal").AddComponent<SpawnPlayerPortal>();
            portal.audioOpen = portal.gameObject.AddComponent<AudioSource>();
            portal.audioOpen.clip = AudioClip.Make("PortalOpen");
            portal.audioPassing = portal.gameObject.AddComponent<AudioSource>();
            AudioClip passing = portal.audioPassing.clip = AudioClip.Make("PortalPassing"), jumped = AudioClip.Make("Jump");
            // A prefab root with one child holding a particle system and a renderer whose shader
            // has _TintColor. The mod's effects are expected to appear as clones named with
            // "(Clone)".
            GameObject Prefab(string name)
            {
                GameObject root = Make(name), child = Make(name + "Particles");
                child.transform.SetParent(root.transform, false);
                child.AddComponent<ParticleSystem>();
                var shader = new Shader { name = "Fx" };
                shader.colorProperties.Add("_TintColor");
                child.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
                return root.MakeAsset();
            }
            Make("PlayerFx").AddComponent<PlayerFx>().jumpFx = Prefab("JumpDust");
            // Finds the prefab asset itself and gives it the jump clip, so a dust clone also plays
            // the jump sound.
            Find("JumpDust").AddComponent<RandomSfx>().sounds = new[] { jumped };
            EffectManager.Instance = Make("Effects").AddComponent<EffectManager>();
            EffectManager.Instance.zapEffect = Prefab("ZapFx");
            Transform player = MyPlayer.Instance.transform;
            // The dust test later checks this exact world position.
            player.position = new Vector3(3f, 0f, 4f);

            // Sword alone: the portal sound, the jump sound and the weapon fx; the dust is for passive weapons.
            Frame(0.5f, () => { Input.Press(KeyCode.Alpha1); Input.Press(KeyCode.Mouse0); });
            // Sword fired: exactly the portal passing sound, then the jump sound, and no dust
            // clone.
            Assert.Equal(new[] { passing, jumped }, AudioManager.Instance.played);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "JumpDust(Clone)");
            GameObject zap = Find("ZapFx(Clone)");
            // The zap clone is parented to the player at one unit up and is active.
            Assert.Equal((player, Vector3.up, true), (zap.transform.parent, zap.transform.localPosition, zap.activeSelf));
            Transform spark = zap.transform.GetChild(0);
            Assert.Equal(Vector3.one * 0.5f, spark.localScale);   // WeaponFxSize
            var block = new MaterialPropertyBlock();
            spark.GetComponent<MeshRenderer>().GetPropertyBlock(block);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.5f), block.GetColor(Shader.PropertyToID("_TintColor")));   // WeaponFxOpacity
            Assert.True(spark.GetComponent<ParticleSystem>().isPlaying);

            // Up to 1.15 at half of the 0.2 s pulse, back to 1 at its end.
            Frame(0.1f);
            Assert.Equal(1.15f, player.localScale.x, 3);
            Frame(0.11f);
            Assert.Equal(Vector3.one, player.localScale);
            Frame(1.3f, () => Input.Release(KeyCode.Mouse0));
            // A destroyed object compares equal to null, so this checks that the zap was removed
            // once its time was over.
            Assert.True(zap == null);   // WeaponFxSeconds

            // Aura held with Auto Fire: the portal sound and the dust at the player, and the lamp's loop until release.
            ManualFire.AutoFire.Level.Value = 1;
            Frame(0.5f, () => { Input.Press(KeyCode.Alpha2); Input.Press(KeyCode.Mouse0); });
            // Aura fired: the portal sound plays a third time, with no jump sound after it.
            Assert.Equal(new[] { passing, jumped, passing }, AudioManager.Instance.played);
            GameObject dust = Find("JumpDust(Clone)");
            // The dust is placed at the player's world position and has no parent.
            Assert.Equal((new Vector3(3f, 0f, 4f), null), (dust.transform.position, dust.transform.parent));
            AudioSource hum = Find("Mod_PassiveHum").GetComponent<AudioSource>();
            Assert.Equal((true, "LampLoop", true), (hum.isPlaying, hum.clip.name, hum.loop));
            Frame(0.2f);
            Assert.True(hum.isPlaying);
            Frame(0.2f, () => Input.Release(KeyCode.Mouse0));
            // The looping hum keeps playing through held frames and stops on release.
            Assert.False(hum.isPlaying);
        }, EWeapon.Sword, EWeapon.Aura);
    }

    [Fact]
    public void AnIdleAlwaysOnAuraIsTintedAndShowsItsColoursInItsWindowWhileAutoFireIsHeldAndAfterTheRun()
    {
        InRun(() =>
        {
            // Read as the tint (0.2, 0.4, 0.6, 1) that the assertions compare with.
            Set(AuraTint.TintColor, "#336699");
            GameObject attack = W(EWeapon.Aura).attackObject;
            var aura = attack.GetComponent<Assets.Scripts.Game.Combat.ConstantAttacks.CombatAura>();
            // The prefab's own colours; the live aura's defaultColors are compared with them.
            Color[] own = W(EWeapon.Aura).weaponData.attack.GetComponent<Assets.Scripts.Game.Combat.ConstantAttacks.CombatAura>().defaultColors;
            var tint = new Color(0.2f, 0.4f, 0.6f, 1f);
            int id = Shader.PropertyToID("_Color");
            // When on, the renderer's block holds _Color = tint, and the aura's colours are the
            // prefab colours with their rgb replaced by the tint and their alpha kept. When off,
            // the block has no _Color and the colours are the prefab's own.
            void Tinted(bool on)
            {
                var block = new MaterialPropertyBlock();
                attack.GetComponent<MeshRenderer>().GetPropertyBlock(block);
                Assert.Equal(on, block.HasColor(id));
                if (on) Assert.Equal(tint, block.GetColor(id));
                Assert.Equal(on ? own.Select(c => new Color(tint.r, tint.g, tint.b, c.a)) : own, aura.defaultColors);
            }

            Frame(2.5f);   // the constant attacks are looked for every 2 s
            Tinted(true);
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));   // a window of 0.55 s
            Tinted(false);
            Frame(0.5f, () => Input.Release(KeyCode.Mouse0));
            // The release frame comes 0.5 s after the press, still inside 0.55 s, so the aura
            // stays untinted.
            Tinted(false);
            Frame(0.1f);
            // At 0.6 s the window is over and the tint returns.
            Tinted(true);

            ManualFire.AutoFire.Level.Value = 1;
            W(EWeapon.Aura).cooldown = 0.1f;   // a window of 0.15 s, shorter than the 0.5 s between actions
            Frame(0.5f, () => Input.Press(KeyCode.Mouse0));
            Frame(0.2f);
            // 0.2 s after the press is already outside the 0.15 s window, yet the aura stays
            // untinted while Auto Fire is held.
            Tinted(false);
            Frame(1f, () => Input.Release(KeyCode.Mouse0));
            Tinted(true);
            MyTime.OnNewRunStarted();
            // A new run clears the tint.
            Tinted(false);
        }, EWeapon.Aura);
    }
}
