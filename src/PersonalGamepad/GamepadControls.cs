/*
 * Gates keyboard shortcuts and gamepad buttons so they register only while the game's InputManager
 * would accept input and the caller's predicate agrees. Every query runs Tick, which samples
 * everything once per frame. A key already held when input becomes allowed, when the pad changes,
 * or when a shortcut is first queried must be released before it counts. Static Harmony postfixes
 * on InputManager.KeyDown and KeyHold let other code claim input: KeyboardReservation hides any
 * key, and Reservation hides gamepad buttons bound to Tumble or Rotate.
 */
namespace PersonalGamepad;
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public sealed class GamepadControls {
    /// <summary>
    /// Private InputManager members found by reflection; if one is missing, its check in
    /// NativeInputsAllowed is skipped.
    /// </summary>
    static readonly FieldInfo rebind = AccessTools.Field(typeof(InputManager), "rebindingOperation");
    static readonly FieldInfo textBlock = AccessTools.Field(typeof(InputManager), "gamepadTextInputBlockTimer");
    static readonly MethodInfo vehicleOverride = AccessTools.Method(typeof(InputManager), "VehicleGamepadOverrideActive");
    /// <summary>
    /// Shared by all instances and keyed by key*100+button; cleared when the pad changes or when a
    /// postfix is installed.
    /// </summary>
    static readonly Dictionary<int, ReservationGate> reservations = new();
    static int reservationDevice = -1;
    readonly Func<bool> allowed;
    /// <summary>
    /// Indexed by PadButton value; index 0 is never sampled.
    /// </summary>
    readonly ButtonGate[] buttons = new ButtonGate[15];
    readonly Dictionary<KeyboardShortcut, KeyboardState> keyboards = new();
    readonly Dictionary<string, PairState> pairs = new();
    int frame = -1, deviceId = -1, blockedFrame = -1;
    bool ready, previouslyReady, resetThisFrame;

    public GamepadControls(Func<bool> allowed) {
        this.allowed = allowed ?? throw new ArgumentNullException(nameof(allowed));
        for (int i = 0; i < buttons.Length; i++) buttons[i] = new();
    }

    public static Func<InputKey, PadButton, bool> Reservation;
    public static Func<InputKey, bool> KeyboardReservation;

    public void Tick() {
        // Later calls in the same frame return here, so Down and Up edges are computed once per
        // frame.
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        Gamepad pad = CurrentPad();
        int id = pad?.deviceId ?? -1; bool changed = id != deviceId; deviceId = id;
        ready = blockedFrame != frame && NativeInputsAllowed() && allowed();
        // True only on the first ready frame after a not-ready one; as a reset it forces keys held
        // across that change to be released first.
        resetThisFrame = ready && !previouslyReady; previouslyReady = ready;

        for (int i = 1; i < buttons.Length; i++) {
            ButtonControl control = Control(pad, (PadButton)i);
            buttons[i].Sample(control != null && control.isPressed, ready, changed || resetThisFrame);
        }
        foreach (KeyboardState state in keyboards.Values)
            state.Gate.Sample(KeyboardPressed(state.Shortcut), ready, resetThisFrame);
        // Samples pairs as disallowed, dropping Held without an Up edge, and stamps the frame so
        // State won't resample them.
        if (!ready) foreach (PairState pair in pairs.Values) { pair.Gate.Sample(false, false, false); pair.Frame = frame; }
    }

    /// <summary>
    /// Invalidating frame and every pair's frame makes this frame's Tick rerun, with ready forced
    /// false.
    /// </summary>
    public void Block() { blockedFrame = Time.frameCount; foreach (PairState pair in pairs.Values) pair.Frame = -1; frame = -1; Tick(); }
    /// <summary>
    /// Out-of-range buttons, including None, report false.
    /// </summary>
    public bool PadHeld(PadButton button) { Tick(); return (int)button > 0 && (int)button < buttons.Length && buttons[(int)button].Held; }
    public bool Held(KeyboardShortcut keyboard, PadButton button) => State(keyboard, button).Held;
    public bool Held(KeyCode keyboard, PadButton button) => Held(new KeyboardShortcut(keyboard), button);
    public bool Down(KeyboardShortcut keyboard, PadButton button) => State(keyboard, button).Down;
    public bool Down(KeyCode keyboard, PadButton button) => Down(new KeyboardShortcut(keyboard), button);
    public bool Up(KeyboardShortcut keyboard, PadButton button) => State(keyboard, button).Up;
    public bool Up(KeyCode keyboard, PadButton button) => Up(new KeyboardShortcut(keyboard), button);

    CombinedGate State(KeyboardShortcut keyboard, PadButton button) {
        Tick();
        // On a shortcut's first query, a key already down counts only if its main key went down
        // this very frame; otherwise it must be released first.
        if (!keyboards.TryGetValue(keyboard, out var keyboardState)) {
            keyboardState = new(keyboard); keyboards.Add(keyboard, keyboardState);
            bool startedHeld = KeyboardPressed(keyboard);
            bool mainTransition = keyboard.MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(keyboard.MainKey);
            keyboardState.Gate.Sample(startedHeld, ready, resetThisFrame || (startedHeld && !mainTransition));
        }
        // The same shortcut paired with different buttons keeps separate edge state.
        string key = keyboard + "|" + (int)button;
        if (!pairs.TryGetValue(key, out var pair)) { pair = new(); pairs.Add(key, pair); }
        // Held if either side is held, with Down and Up on each change of the combined value.
        if (pair.Frame != frame) { pair.Frame = frame; pair.Gate.Sample(keyboardState.Gate.Held, PadHeld(button), ready); }
        return pair.Gate;
    }

    static bool KeyboardPressed(KeyboardShortcut shortcut) {
        // The main key and all modifiers must be down; other keys are not checked.
        if (shortcut.MainKey == KeyCode.None || !UnityInput.Current.GetKey(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers) if (!UnityInput.Current.GetKey(modifier)) return false;
        return true;
    }

    /// <summary>
    /// A removed or disabled current pad counts as no pad.
    /// </summary>
    static Gamepad CurrentPad() { Gamepad pad = Gamepad.current; return pad == null || !pad.added || !pad.enabled ? null : pad; }

    public static bool NativeInputsAllowed() {
        InputManager manager = InputManager.instance;
        if (!Application.isFocused || manager == null || !manager.isActiveAndEnabled) return false;
        InputAction move = manager.GetAction(InputKey.Move); if (move == null || !move.enabled) return false;
        if (!SemiFunc.NoTextInputsActive() || !SemiFunc.NoExternalTextInputActive()
            || manager.textInputsActivePrevFrame || manager.externalTextInputActivePrevFrame) return false;
        if (rebind != null && rebind.GetValue(manager) != null) return false;
        if (textBlock != null && (float)textBlock.GetValue(manager) > 0f) return false;
        if (!manager.VehicleInputAllowed() || manager.ExpressionWheelActive()) return false;
        if (vehicleOverride != null && (bool)vehicleOverride.Invoke(manager, null)) return false;
        return true;
    }

    /// <summary>
    /// None and unlisted values map to null.
    /// </summary>
    internal static ButtonControl Control(Gamepad pad, PadButton button) => pad == null ? null : button switch {
        PadButton.LeftShoulder => pad.leftShoulder, PadButton.RightShoulder => pad.rightShoulder,
        PadButton.LeftTrigger => pad.leftTrigger, PadButton.RightTrigger => pad.rightTrigger,
        PadButton.South => pad.buttonSouth, PadButton.East => pad.buttonEast,
        PadButton.West => pad.buttonWest, PadButton.North => pad.buttonNorth,
        PadButton.LeftStick => pad.leftStickButton, PadButton.RightStick => pad.rightStickButton,
        PadButton.DpadUp => pad.dpad.up, PadButton.DpadDown => pad.dpad.down,
        PadButton.DpadLeft => pad.dpad.left, PadButton.DpadRight => pad.dpad.right, _ => null };

    public static void Install(Harmony harmony) {
        InstallPostfix(harmony, nameof(InputManager.KeyDown), nameof(DownPostfix));
        InstallPostfix(harmony, nameof(InputManager.KeyHold), nameof(HoldPostfix));
    }

    static void InstallPostfix(Harmony harmony, string targetName, string patchName) {
        MethodInfo target = AccessTools.Method(typeof(InputManager), targetName, new[] { typeof(InputKey), typeof(bool) });
        MethodInfo patch = AccessTools.Method(typeof(GamepadControls), patchName);
        Patches info = Harmony.GetPatchInfo(target);
        // An existing postfix with this patch method from the same Harmony id makes a repeat
        // Install do nothing, including the reservation reset.
        if (info != null) foreach (Patch existing in info.Postfixes)
            if (existing.owner == harmony.Id && existing.PatchMethod == patch) return;
        reservations.Clear(); reservationDevice = -1;
        harmony.Patch(target, postfix: new(patch));
    }

    static void DownPostfix(InputManager __instance, InputKey key, ref bool __result) => FilterNative(__instance, key, true, ref __result);
    static void HoldPostfix(InputManager __instance, InputKey key, ref bool __result) => FilterNative(__instance, key, false, ref __result);

    static void FilterNative(InputManager manager, InputKey key, bool down, ref bool result) {
        // A claimed key reports false for every device and for both Down and Hold.
        if (KeyboardReservation != null && KeyboardReservation(key)) { result = false; return; }
        // Only Tumble and Rotate go through gamepad reservation.
        if (key != InputKey.Tumble && key != InputKey.Rotate) return;
        Gamepad pad = CurrentPad();
        int id = pad?.deviceId ?? -1;
        if (id != reservationDevice) { reservations.Clear(); reservationDevice = id; }
        bool usable = pad != null && NativeInputsAllowed();
        InputAction action = manager.GetAction(key);
        if (action == null) return;
        bool reserved = false, unreserved = false;
        foreach (InputControl control in action.controls) {
            if (control is not ButtonControl button) continue;
            bool active = down ? button.wasPressedThisFrame : button.isPressed;
            PadButton physical = PadButton.None;
            // Maps a control on the current pad back to its PadButton by identity; other devices
            // stay None and count as unreserved.
            if (pad != null && button.device == pad) for (int i = 1; i <= 14; i++)
                if (button == Control(pad, (PadButton)i)) { physical = (PadButton)i; break; }
            if (physical == PadButton.None) { unreserved |= active; continue; }
            // Example: key value 3 with button 5 gives row 305.
            int rowKey = (int)key * 100 + (int)physical;
            if (!reservations.TryGetValue(rowKey, out var gate)) { gate = new(); reservations.Add(rowKey, gate); }
            bool requested = usable && Reservation != null && Reservation(key, physical);
            bool visible = gate.Sample(requested, button.isPressed, button.wasReleasedThisFrame, usable);
            reserved |= visible; unreserved |= active && !visible;
        }
        // Only suppresses when a reserved pad button is showing and no other binding is active; a
        // pressed keyboard binding keeps the result true.
        if (result && reserved && !unreserved) result = false;
    }

    sealed class KeyboardState { internal readonly KeyboardShortcut Shortcut; internal readonly ButtonGate Gate = new(); internal KeyboardState(KeyboardShortcut shortcut) => Shortcut = shortcut; }
    sealed class PairState { internal readonly CombinedGate Gate = new(); internal int Frame = -1; }
}

internal sealed class ButtonGate {
    bool armed = true;
    internal bool Held { get; private set; }
    internal bool Sample(bool pressed, bool allowed, bool reset = false) {
        // A press held through a reset or disallowed sample stays disarmed until one sample sees
        // it released.
        if (reset || !allowed) { armed = !pressed; Held = false; return false; }
        if (!pressed) armed = true; Held = pressed && armed; return Held;
    }
}

internal sealed class CombinedGate {
    internal bool Held { get; private set; }
    internal bool Down { get; private set; }
    internal bool Up { get; private set; }
    internal void Sample(bool keyboard, bool gamepad, bool allowed) {
        bool next = allowed && (keyboard || gamepad);
        // Down and Up compare with the previous Held; when disallowed, Held turns false with no
        // Up.
        Down = allowed && next && !Held; Up = allowed && !next && Held; Held = next;
    }
}

internal sealed class ReservationGate {
    bool latched, unreserved;
    internal bool Sample(bool requested, bool pressed, bool released, bool usable) {
        // A button held while unusable is marked unreserved, so it can't latch until released.
        if (!usable) { latched = false; unreserved = pressed; return false; }
        if (pressed && !requested) unreserved = true;
        // Latches only when requested while pressed, and only if the press did not begin
        // unrequested.
        if (requested && pressed && !unreserved) latched = true;
        // Stays visible through the release frame; both flags clear once the button is neither
        // pressed nor just released.
        bool visible = latched && (pressed || released);
        if (!pressed && !released) latched = unreserved = false;
        return visible;
    }
}
