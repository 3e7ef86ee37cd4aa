// Stand-in for the Unity engine's object model, player loop and physics queries. Nothing here is
// Unity's own code: objects, components and transforms with real math, Instantiate's copy of a
// hierarchy, one frame of 1/60 s a call to Engine.Frame, and box tests on collider bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine {
	public class Object {
		static int lastId;
		internal int id = NextId();
		internal static int NextId() => ++lastId;
		internal bool destroyed, persistent;
		public virtual string name { get; set; }
		public int GetInstanceID() => id;
		public static implicit operator bool(Object o) => o is not null && !o.destroyed;
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
			GameObject copy = Engine.Clone(original);
			copy.transform.position = position; copy.transform.rotation = rotation;
			return copy;
		}
		/// <summary>
		/// Destruction happens at once here, with OnDisable and OnDestroy sent right away; Unity
		/// only marks the object and destroys it after the current Update loop, before rendering.
		/// </summary>
		public static void Destroy(Object o) => Engine.Destroy(o);
		/// <summary>
		/// Only the object passed is flagged, and Unload reads the flag on GameObjects alone; Unity
		/// also accepts a component and keeps its root GameObject.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) => o.persistent = true;
		/// <summary>Live components of a type on active objects, in creation order.</summary>
		public static T[] FindObjectsOfType<T>() =>
			Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
	}

	public sealed class GameObject : Object {
		internal List<Component> components = new List<Component>();
		internal bool active = true;
		public GameObject(string name) { this.name = name; AddComponent<Transform>(); Engine.objects.Add(this); }
		public Transform transform => (Transform)components[0];
		public bool activeSelf => active;
		public bool activeInHierarchy => this && active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
		/// <summary>
		/// Only the flag changes; Unity also sends OnEnable or OnDisable here, and Awake on first
		/// activation. This stub never sends OnEnable at all.
		/// </summary>
		public void SetActive(bool value) => active = value;
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type) {
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this; components.Add(c);
			// Only Awake is sent; on an active object Unity sends OnEnable right after it.
			if (activeInHierarchy) Engine.Send(c, "Awake");
			return c;
		}
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
			Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
		internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Hierarchy()));
	}

	public class Component : Object {
		public GameObject gameObject;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() {
			// Inactive parents are searched too; Unity's GetComponentInParent without arguments
			// skips inactive objects.
			for (Transform t = transform; t; t = t.parent) if (t.GetComponent<T>() is { } found) return found;
			return default;
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
		public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour {
		internal bool started;
		/// <summary>No stand-in runs coroutines, so there is never one to stop.</summary>
		public void StopAllCoroutines() { }
	}

	public sealed class Transform : Component {
		internal Transform parentTransform;
		internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition, localScale = Vector3.one;
		public Quaternion localRotation = Quaternion.identity;
		public Transform parent {
			get => parentTransform;
			// Local position, rotation and scale are kept, so the world pose moves with the new
			// parent; Unity's parent setter keeps the world pose instead.
			set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
		}
		public Matrix4x4 localToWorldMatrix =>
			(parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
		public Vector3 position {
			get => parent ? parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
			set {
				if (!parent) { localPosition = value; return; }
				Vector3 s = parent.lossyScale;
				localPosition = Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position), new Vector3(1f / s.x, 1f / s.y, 1f / s.z));
			}
		}
		public Quaternion rotation {
			get => parent ? parent.rotation * localRotation : localRotation;
			set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
		}
		public Transform root => parent ? parent.root : this;
		public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
		/// <summary>
		/// Only a direct child's exact name matches; Unity's Find also takes a slash-separated path
		/// to deeper children.
		/// </summary>
		public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
		public bool IsChildOf(Transform other) {
			for (Transform t = this; t; t = t.parent) if (t == other) return true;
			return false;
		}
	}

	public class Collider : Behaviour {
		public Vector3 center, size = Vector3.one;
		public bool isTrigger;
		/// <summary>The world box of this collider through the whole transform chain, made axis-aligned.</summary>
		public Bounds bounds => Bounds.Of(transform.localToWorldMatrix * Matrix4x4.TRS(center, Quaternion.identity, size));
	}

	public sealed class Rigidbody : Component {
		public bool isKinematic, useGravity = true, detectCollisions = true;
		public Vector3 linearVelocity;
	}

	public class Renderer : Behaviour { }

	public sealed class LineRenderer : Renderer {
		public bool useWorldSpace = true;
		public Vector3[] positions = new Vector3[0];
		public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
		public void SetPosition(int index, Vector3 position) => positions[index] = position;
	}

	public sealed class Light : Behaviour { }

	public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
	public struct MinMaxCurve { public float constantMax; }

	/// <summary>A particle system that only keeps time: it plays for its duration plus its particles' lifetime.</summary>
	public sealed class ParticleSystem : Component {
		public float duration = 1f;
		public bool loop;
		public ParticleSystemScalingMode scalingMode;
		public MinMaxCurve startLifetime, startDelay;
		float playedAt = float.NegativeInfinity;
		public ParticleSystem main => this;
		public bool isPlaying => loop || Time.time < playedAt + startDelay.constantMax + duration + startLifetime.constantMax;
		public void Play() => playedAt = Time.time;
	}

	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
	public struct RaycastHit { public Vector3 point; public Collider collider; }

	/// <summary>Queries on the enabled colliders of active objects, by their world bounds.</summary>
	public static class Physics {
		static IEnumerable<Collider> Colliders(QueryTriggerInteraction triggers) =>
			Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));
		public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers) {
			// The layer mask is ignored, and a rotated box is widened to its axis-aligned bounds;
			// Unity filters by layer and tests the oriented box.
			Bounds box = Bounds.Of(Matrix4x4.TRS(center, orientation, halfExtents * 2f));
			return Colliders(triggers).Where(c => c.bounds.Intersects(box)).ToArray();
		}
		/// <summary>The nearest collider entered along the ray; one that holds the origin is not hit.</summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) {
			// The layer mask is ignored; Unity hits only colliders on the layers it names.
			hit = default; float best = maxDistance; Vector3 d = direction.normalized;
			foreach (Collider c in Colliders(QueryTriggerInteraction.UseGlobal)) {
				Bounds b = c.bounds; float near = float.MinValue, far = float.MaxValue;
				for (int axis = 0; axis < 3; axis++) {
					if (MathF.Abs(d[axis]) < 1e-8f) { if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis]) far = -1f; continue; }
					float t1 = (b.min[axis] - origin[axis]) / d[axis], t2 = (b.max[axis] - origin[axis]) / d[axis];
					near = MathF.Max(near, MathF.Min(t1, t2)); far = MathF.Min(far, MathF.Max(t1, t2));
				}
				if (near > 0f && near <= far && near < best) { best = near; hit = new RaycastHit { point = origin + d * near, collider = c }; }
			}
			return hit.collider;
		}
	}

	public static class Time {
		public static float time, unscaledTime, deltaTime, timeScale = 1f;
		public static int frameCount;
	}

	public static class Application { public static bool isFocused = true; }
	public static class Screen { public static int width = 1920, height = 1080; }

	/// <summary>The host's side of the engine: the player loop, destruction and Instantiate's copy.</summary>
	public static class Engine {
		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		/// <summary>One frame: time and input edges advance, then Start, FixedUpdate, Update, LateUpdate and OnGUI run.</summary>
		public static void Frame() {
			Time.frameCount++; Time.deltaTime = Time.timeScale / 60f; Time.time += Time.deltaTime; Time.unscaledTime += 1f / 60f;
			ButtonControl.SampleAll();
			MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
			foreach (MonoBehaviour b in live) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
			// FixedUpdate runs exactly once a frame, with that frame's Time.deltaTime; Unity runs
			// it zero or more times a frame on a fixed step.
			foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
				foreach (MonoBehaviour b in live) if (b.started && b.isActiveAndEnabled) Send(b, message);
			GUI.BeginFrame();
			foreach (MonoBehaviour b in live) if (b.started && b.isActiveAndEnabled) Send(b, "OnGUI");
			GUI.EndFrame();
		}

		/// <summary>Calls a message method declared on the component's class or a base class, as the engine finds it by name.</summary>
		internal static void Send(Component c, string message) {
			Type type = c.GetType();
			if (!messages.TryGetValue((type, message), out MethodInfo method)) {
				for (Type t = type; method == null && t != null; t = t.BaseType) method = t.GetMethod(message, Declared, Type.EmptyTypes);
				messages[(type, message)] = method;
			}
			try { method?.Invoke(c, null); }
			catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + e.InnerException); }
		}

		internal static void Destroy(Object o) {
			if (!o) return;
			if (o is Component c) { c.gameObject.components.Remove(c); Gone(c); return; }
			GameObject root = (GameObject)o;
			foreach (GameObject g in root.Hierarchy().ToList()) {
				foreach (Component part in g.components) Gone(part);
				g.destroyed = true; objects.Remove(g);
			}
			root.transform.parent = null;
		}

		static void Gone(Component c) {
			if (c is MonoBehaviour b && b.isActiveAndEnabled) Send(b, "OnDisable");
			// Every MonoBehaviour gets OnDestroy here; Unity sends it only to objects that have
			// been active.
			if (c is MonoBehaviour) Send(c, "OnDestroy");
			c.destroyed = true;
		}

		/// <summary>A new scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
		internal static void Unload(bool all) {
			foreach (GameObject g in objects.Where(g => !g.transform.parent && (all || !g.persistent)).ToList()) Destroy(g);
		}

		/// <summary>
		/// Copies a hierarchy: each object and component is copied field by field; a reference into the
		/// copied hierarchy points at its copy, and lists, arrays and UnityEvents are copied, not shared.
		/// </summary>
		internal static GameObject Clone(GameObject original) {
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			foreach (GameObject g in original.Hierarchy()) {
				map[g] = RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
				foreach (Component c in g.components) map[c] = RuntimeHelpers.GetUninitializedObject(c.GetType());
			}
			foreach (KeyValuePair<object, object> pair in map.ToList()) CopyFields(pair.Key, pair.Value, map);
			GameObject copy = (GameObject)map[original];
			copy.name = original.name + "(Clone)";
			copy.transform.parentTransform = null;
			foreach (GameObject g in copy.Hierarchy()) {
				objects.Add(g);
				foreach (Component c in g.components) { c.id = Object.NextId(); if (c is MonoBehaviour b) b.started = false; }
				g.id = Object.NextId(); g.persistent = false;
			}
			foreach (Component c in copy.GetComponentsInChildren<Component>()) Send(c, "Awake");
			return copy;
		}

		static void CopyFields(object from, object to, Dictionary<object, object> map) {
			for (Type t = from.GetType(); t != null; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Declared)) f.SetValue(to, Map(f.GetValue(from), map));
		}

		static object Map(object value, Dictionary<object, object> map) {
			switch (value) {
				case Object o: return map.TryGetValue(o, out object copy) ? copy : o;
				case Array a: {
					Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) n.SetValue(Map(a.GetValue(i), map), i);
					return n;
				}
				case IList l: {
					IList n = (IList)Activator.CreateInstance(l.GetType());
					foreach (object item in l) n.Add(Map(item, map));
					return n;
				}
				case Events.UnityEvent e: {
					object n = RuntimeHelpers.GetUninitializedObject(e.GetType());
					CopyFields(e, n, map); return n;
				}
				default: return value;
			}
		}
	}
}

namespace UnityEngine.Events {
	/// <summary>Persistent listeners only: a target object and the name of a method to call on it.</summary>
	public class UnityEvent {
		List<Object> targets = new List<Object>();
		List<string> methods = new List<string>();
		public void AddPersistentListener(Object target, string method) { targets.Add(target); methods.Add(method); }
		public int GetPersistentEventCount() => targets.Count;
		public Object GetPersistentTarget(int index) => targets[index];
		public string GetPersistentMethodName(int index) => methods[index];
		public void Invoke() {
			for (int i = 0; i < targets.Count; i++)
				if (targets[i]) targets[i].GetType().GetMethod(methods[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(targets[i], null);
		}
	}
}

namespace UnityEngine.SceneManagement {
	public struct Scene { public int handle; public string name; }

	public static class SceneManager {
		static Scene active;
		public static Scene GetActiveScene() => active;
		/// <summary>Unloads the scene's objects (all of them when <paramref name="all"/>) and opens a new scene with a new handle.</summary>
		public static void LoadScene(string name, bool all = false) { Engine.Unload(all); active = new Scene { handle = active.handle + 1, name = name }; }
	}
}
