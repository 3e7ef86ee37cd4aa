// Stand-in for the Unity Input System (devices, button controls, one gamepad, input actions) and for
// BepInEx's keyboard reader UnityInput.Current. The host sets each button's physical state; a frame
// samples it, and the edges compare with the previous frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem {
	public class InputDevice { public int deviceId; public bool added = true, enabled = true; }
	public class InputControl { public InputDevice device; }

	public sealed class InputAction {
		public InputControl[] controls;
		public bool enabled = true;
		public InputAction(params InputControl[] controls) => this.controls = controls;
	}

	public sealed class Gamepad : InputDevice {
		public static Gamepad current = new Gamepad { deviceId = 1 };
		readonly Dictionary<string, ButtonControl> buttons = new Dictionary<string, ButtonControl>();
		/// <summary>A button by its PadButton name, such as LeftShoulder or DpadUp.</summary>
		public ButtonControl this[string name] => buttons.TryGetValue(name, out ButtonControl b) ? b : buttons[name] = new ButtonControl { device = this };
		public ButtonControl leftShoulder => this["LeftShoulder"];
		public ButtonControl rightShoulder => this["RightShoulder"];
		public ButtonControl leftTrigger => this["LeftTrigger"];
		public ButtonControl rightTrigger => this["RightTrigger"];
		public ButtonControl buttonSouth => this["South"];
		public ButtonControl buttonEast => this["East"];
		public ButtonControl buttonWest => this["West"];
		public ButtonControl buttonNorth => this["North"];
		public ButtonControl leftStickButton => this["LeftStick"];
		public ButtonControl rightStickButton => this["RightStick"];
		public DpadControl dpad => new DpadControl(this);
	}
}

namespace UnityEngine.InputSystem.Controls {
	public sealed class ButtonControl : InputControl {
		static readonly List<ButtonControl> all = new List<ButtonControl>();
		/// <summary>Whether the host holds the button down.</summary>
		public bool physical;
		bool now, before;
		public ButtonControl() => all.Add(this);
		public bool isPressed => now;
		public bool wasPressedThisFrame => now && !before;
		public bool wasReleasedThisFrame => before && !now;
		internal static void SampleAll() { foreach (ButtonControl b in all) { b.before = b.now; b.now = b.physical; } }
		/// <summary>Lets go of every button, as a new session starts.</summary>
		public static void ReleaseAll() { foreach (ButtonControl b in all) b.physical = b.now = b.before = false; }
	}

	public sealed class DpadControl {
		readonly Gamepad pad;
		public DpadControl(Gamepad pad) => this.pad = pad;
		public ButtonControl up => pad["DpadUp"];
		public ButtonControl down => pad["DpadDown"];
		public ButtonControl left => pad["DpadLeft"];
		public ButtonControl right => pad["DpadRight"];
	}
}

namespace BepInEx {
	using UnityEngine;
	using UnityEngine.InputSystem;

	public sealed class KeyboardInput {
		readonly InputDevice keyboard = new InputDevice();
		readonly Dictionary<KeyCode, ButtonControl> keys = new Dictionary<KeyCode, ButtonControl>();
		public ButtonControl this[KeyCode key] => keys.TryGetValue(key, out ButtonControl b) ? b : keys[key] = new ButtonControl { device = keyboard };
		public bool GetKey(KeyCode key) => this[key].isPressed;
		public bool GetKeyDown(KeyCode key) => this[key].wasPressedThisFrame;
	}

	public static class UnityInput { public static readonly KeyboardInput Current = new KeyboardInput(); }
}
