using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HostRoleSeries {
	/// <summary>
	/// The host's role menu: role plug-ins register here, the host opens the menu with MenuKey and
	/// selects at most one role.
	/// </summary>
	[BepInPlugin("local.dramerex.hostroleselector", "HostRoleSelector", "1.0.0")]
	public sealed class RoleMenu : BaseUnityPlugin {
		sealed class Role {
			internal string Id, Name, Description;
			internal int Order;
			internal Func<bool> Available;
			internal Action<bool> Changed;
		}
		static List<Role> roles = new List<Role>();
		static string selected;
		static bool open;
		ConfigEntry<KeyCode> menuKey;
		/// <summary>While the menu is open, roles keep their hands off the game's input.</summary>
		public static bool InputBlocked => open;
		public static void Register(string id, string name, string description, int order, Func<bool> available, Action<bool> changed) {
			Role role = new Role { Id = id, Name = name, Description = description, Order = order, Available = available, Changed = changed };
			roles = roles.Where(r => r.Id != id).Append(role).OrderBy(r => r.Order).ToList();
		}
		public static void Unregister(string id) {
			Role role = roles.Find(r => r.Id == id); if (role == null) return;
			roles.Remove(role);
			if (selected == id) { selected = null; role.Changed(false); }
		}
		public static bool IsSelected(string id) { return selected != null && selected == id; }
		static void Select(Role role) {
			// Clicking the selected role deselects it; the old role hears of it before the new one.
			Role previous = roles.Find(r => r.Id == selected);
			selected = previous == role ? null : role.Id;
			previous?.Changed(false);
			if (selected != null) role.Changed(true);
		}
		void Awake() { menuKey = Config.Bind("General", "MenuKey", KeyCode.F10, "Opens and closes the host role menu."); }
		void Update() { if (UnityInput.Current.GetKeyDown(menuKey.Value)) open = !open; }
		void OnDestroy() { open = false; }
		void OnGUI() {
			if (!open) return;
			List<Role> shown = roles.Where(r => r.Available()).ToList();
			const float left = 560f, top = 160f, width = 800f, row = 130f;
			GUI.Box(new Rect(left, top, width, 60f + row * shown.Count), "Host roles (" + menuKey.Value + " closes)");
			for (int i = 0; i < shown.Count; i++) {
				float y = top + 40f + row * i;
				Color old = GUI.color;
				if (IsSelected(shown[i].Id)) GUI.color = Color.green;
				if (GUI.Button(new Rect(left + 20f, y, 180f, 40f), shown[i].Name)) Select(shown[i]);
				GUI.color = old;
				GUI.Label(new Rect(left + 220f, y, width - 240f, row - 10f), shown[i].Description);
			}
		}
	}
}
