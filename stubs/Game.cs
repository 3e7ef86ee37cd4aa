// Stand-in for the game's own types that the plug-ins name: plain behaviours written from what the
// plug-ins call, so that their jobs run for real on the host's level. None of the game's code.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class GameManager : MonoBehaviour { public static GameManager instance; }
public class LevelGenerator : MonoBehaviour { public static LevelGenerator Instance; public bool Generated; }
public class MenuManager : MonoBehaviour { public static MenuManager instance; public MenuState currentMenuState; public enum MenuState { Closed, Open } }
public class ChatManager : MonoBehaviour { public static ChatManager instance; public bool chatActive; }
public class MapToolController : MonoBehaviour { public bool Active; }
public class PlayerCollisionController : MonoBehaviour { public bool Grounded = true; }
public class PlayerAvatarVisuals : MonoBehaviour { public PlayerEyes playerEyes; }
public class PlayerAvatarRightArm : MonoBehaviour { public Transform grabberTransform; }
public class PlayerEyes : MonoBehaviour { public Transform pupilLeft, pupilRight; }
public class PlayerLocalCamera : MonoBehaviour { public Transform GetOverrideTransform() => transform; }
public class PhysGrabObjectCollider : MonoBehaviour { public int colliderID; }
public class PhysGrabObjectImpactDetector : MonoBehaviour { }
public class RoomVolumeCheck : MonoBehaviour { }
public class ItemEquippable : MonoBehaviour { }
public class ItemDroneBattery : MonoBehaviour { }
public class ItemAttributes : MonoBehaviour { public bool shopItem; public string instanceName; }
public class Item : Object { public PrefabRef prefab; }
public class PrefabRef {
	public GameObject Prefab;
	public string ResourcePath;
	public bool IsValid() => Prefab && !string.IsNullOrEmpty(ResourcePath);
}
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
public enum InputKey { Move, Rotate = 11, Tumble = 14 }

public class GameDirector : MonoBehaviour {
	public static GameDirector instance;
	public bool DisableInput;
	public gameState currentState = gameState.Main;
	public enum gameState { Load, Main }
}

public class RunManager : MonoBehaviour {
	public static RunManager instance;
	public bool restarting, levelIsShop;
	public string levelCurrent = "Level";
	/// <summary>A new run: the items' saved battery levels are forgotten.</summary>
	public void ResetProgress() => StatsManager.instance.itemStatBattery.Clear();
}

public class StatsManager : MonoBehaviour {
	public static StatsManager instance;
	public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
	public Dictionary<string, int> runStats = new Dictionary<string, int>(), itemStatBattery = new Dictionary<string, int>();
}

public class EnemyDirector : MonoBehaviour {
	public static EnemyDirector instance;
	public Vector3? investigatePoint;
	public float investigateRadius;
	public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly) { investigatePoint = position; investigateRadius = radius; }
}

public static class SemiFunc {
	public static bool IsMultiplayer() => PhotonNetwork.InRoom;
	public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
	public static bool MenuLevel() => RunManager.instance.levelCurrent == "Main Menu";
	public static bool RunIsShop() => RunManager.instance.levelCurrent == "Shop";
	public static bool BatteryChargeCondition(ItemBattery battery) => !battery.isUnchargable && battery.batteryLife < 100f;
	public static void StatSetBattery(string instanceName, int value) => StatsManager.instance.itemStatBattery[instanceName] = value;
	/// <summary>Every layer blocks sight.</summary>
	public static int LayerMaskGetVisionObstruct() => -1;
	public static bool NoTextInputsActive() => !ChatManager.instance || !ChatManager.instance.chatActive;
	public static bool NoExternalTextInputActive() => true;
}

public class InputManager : MonoBehaviour {
	public static InputManager instance;
	public bool textInputsActivePrevFrame, externalTextInputActivePrevFrame;
	public object rebindingOperation;
	public float gamepadTextInputBlockTimer;
	Dictionary<InputKey, InputAction> actions;
	void Awake() {
		KeyboardInput keys = UnityInput.Current; Gamepad pad = Gamepad.current;
		actions = new Dictionary<InputKey, InputAction> {
			[InputKey.Move] = new InputAction(keys[KeyCode.W], keys[KeyCode.A], keys[KeyCode.S], keys[KeyCode.D]),
			[InputKey.Rotate] = new InputAction(pad.leftShoulder),
			[InputKey.Tumble] = new InputAction(keys[KeyCode.Q], pad.rightShoulder)
		};
	}
	public InputAction GetAction(InputKey key) => actions.TryGetValue(key, out InputAction action) ? action : null;
	public bool KeyDown(InputKey key, bool includeGamepad = true) => Buttons(key, includeGamepad).Any(b => b.wasPressedThisFrame);
	public bool KeyHold(InputKey key, bool includeGamepad = true) => Buttons(key, includeGamepad).Any(b => b.isPressed);
	IEnumerable<UnityEngine.InputSystem.Controls.ButtonControl> Buttons(InputKey key, bool includeGamepad) =>
		GetAction(key).controls.OfType<UnityEngine.InputSystem.Controls.ButtonControl>().Where(b => includeGamepad || b.device is not Gamepad);
	public bool VehicleInputAllowed() => true;
	public bool ExpressionWheelActive() => false;
	bool VehicleGamepadOverrideActive() => false;
}

public class PlayerAvatar : MonoBehaviour {
	public static PlayerAvatar instance;
	public PlayerHealth playerHealth;
	public PhotonView photonView;
	public PlayerAvatarVisuals playerAvatarVisuals;
	public PlayerLocalCamera localCamera;
	public MapToolController mapToolController;
	public PlayerTumble tumble;
	public bool spawned = true, deadSet, isDisabled, isTumbling;
}

public class PlayerHealth : MonoBehaviour {
	public enum EyeOverrideState { None, Red, Green, Yellow }
	public bool isMenuAvatar, overrideEyeActive;
	public EyeOverrideState overrideEyeState;
	public int overrideEyePriority;
	public float overrideEyeTimer;
	/// <summary>Colours the eyes for a time, unless an override of higher priority holds them.</summary>
	public void EyeMaterialOverride(EyeOverrideState state, float time, int priority) {
		if (overrideEyeActive && priority < overrideEyePriority) return;
		overrideEyeActive = true; overrideEyeState = state; overrideEyeTimer = time; overrideEyePriority = priority;
	}
	void Update() { if (overrideEyeActive && (overrideEyeTimer -= Time.deltaTime) <= 0f) overrideEyeActive = false; }
}

public class PlayerTumble : MonoBehaviour {
	public PlayerAvatar playerAvatar;
	public HurtCollider hurtCollider;
	public float tumbleTimer;
	void Update() {
		if (playerAvatar.isTumbling) {
			if ((tumbleTimer -= Time.deltaTime) > 0f) return;
			playerAvatar.isTumbling = false; hurtCollider.gameObject.SetActive(false);
		} else if (InputManager.instance.KeyDown(InputKey.Tumble)) {
			playerAvatar.isTumbling = true; tumbleTimer = 1f; hurtCollider.gameObject.SetActive(true);
		}
	}
}

public class PlayerController : MonoBehaviour {
	public static PlayerController instance;
	public PlayerCollisionController CollisionController;
	public Rigidbody rb;
	public Collider col;
	public bool Sliding, sprinting, Crouching;
	public float MoveSpeed = 3f, SprintSpeed = 5f, CrouchSpeed = 1f;
	public float MoveForceTimer, InputDisableTimer, platformVelocityTimer;
	public Vector3 InputDirection, platformVelocity;
	void Update() {
		KeyboardInput k = UnityInput.Current;
		InputDirection = new Vector3((k.GetKey(KeyCode.D) ? 1f : 0f) - (k.GetKey(KeyCode.A) ? 1f : 0f), 0f,
			(k.GetKey(KeyCode.W) ? 1f : 0f) - (k.GetKey(KeyCode.S) ? 1f : 0f)).normalized;
		sprinting = k.GetKey(KeyCode.LeftShift); Crouching = k.GetKey(KeyCode.LeftControl);
	}
	void FixedUpdate() {
		// Sprinting is never slower than walking.
		float speed = Crouching ? CrouchSpeed : sprinting ? Mathf.Max(MoveSpeed, SprintSpeed) : MoveSpeed;
		rb.linearVelocity = transform.TransformDirection(InputDirection) * speed;
		transform.position += rb.linearVelocity * Time.deltaTime;
	}
}

public class PhysGrabObject : MonoBehaviour {
	public bool isKinematic, grabbedLocal;
	public PlayerAvatar lastPlayerGrabbing;
	/// <summary>Links the local grabber to this object; the link then starts the grab.</summary>
	public void GrabLink() { lastPlayerGrabbing = PlayerAvatar.instance; GrabStartedRPC(); }
	void GrabStartedRPC() => grabbedLocal = true;
	public void SetPositionLogic(Vector3 position, Quaternion rotation) { transform.position = position; transform.rotation = rotation; }
}

public class PhysGrabber : MonoBehaviour {
	public static PhysGrabber instance;
	public bool grabbed;
	public PhysGrabObject grabbedPhysGrabObject;
	public int grabbedPhysGrabObjectColliderID = -1;
	/// <summary>Holds the object only when its grab started; a refused grab keeps what was held.</summary>
	public bool Grab(PhysGrabObject target) {
		target.grabbedLocal = false; target.GrabLink();
		if (!target || !target.grabbedLocal) return false;
		Release();
		PhysGrabObjectCollider part = target.GetComponentInChildren<PhysGrabObjectCollider>(true);
		grabbed = true; grabbedPhysGrabObject = target; grabbedPhysGrabObjectColliderID = part ? part.colliderID : -1;
		return true;
	}
	public void Release() {
		if (grabbedPhysGrabObject) grabbedPhysGrabObject.grabbedLocal = false;
		grabbed = false; grabbedPhysGrabObject = null; grabbedPhysGrabObjectColliderID = -1;
	}
	void Update() {
		if (grabbed && !grabbedPhysGrabObject) Release();
		else if (grabbed && InputManager.instance.KeyHold(InputKey.Rotate)) {
			Transform held = grabbedPhysGrabObject.transform;
			held.rotation = Quaternion.AngleAxis(90f * Time.deltaTime, Vector3.up) * held.rotation;
		}
	}
}

public class ItemBattery : MonoBehaviour {
	public float batteryLife = 100f, chargeTimer;
	public int batteryBars = 4, batteryLifeInt, batteryLifeCountBars, batteryLifeCountBarsPrev;
	public bool isUnchargable, isCharging;
	public void BatteryChargeToggle(bool toggle) => isCharging = toggle;
	public void BatteryFullPercentChange(int bars, bool charge, bool sync) => batteryLifeInt = bars;
}

public class ItemToggle : MonoBehaviour {
	public bool toggleState, toggleImpulse;
	public int playerTogglePhotonID;
	bool toggleStatePrevious;
	void Start() => toggleStatePrevious = toggleState;
	void ToggleItem(bool toggle, int player) {
		toggleState = toggle; playerTogglePhotonID = player;
		if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ToggleItemRPC", RpcTarget.Others, toggle, player);
	}
	/// <summary>The impulse is true on the frame the toggle changed.</summary>
	void Update() { toggleImpulse = toggleState != toggleStatePrevious; toggleStatePrevious = toggleState; }
}

public class LineBetweenTwoPoints : MonoBehaviour {
	public void DrawLine(Vector3 from, Vector3 to) {
		LineRenderer line = transform.Find("Line").GetComponent<LineRenderer>();
		line.positionCount = 2; line.SetPosition(0, from); line.SetPosition(1, to);
	}
}

public class ItemDrone : MonoBehaviour {
	public enum State { Idle, Attached }
	public LineBetweenTwoPoints lineBetweenTwoPoints;
	public State currentState;
	public bool magnetActive;
	public Vector3 rayHitPosition;
	public int hitViewID, hitColliderID;
	public Transform hitTransform;
	ItemToggle itemToggle;
	void Start() { itemToggle = GetComponent<ItemToggle>(); currentState = State.Idle; }
	/// <summary>Each of these does its work here and, in a room, sends its RPC form to the other players.</summary>
	void StateSet(State state) { currentState = state; Send("StateSetRPC", (int)state); }
	void NewRayHitPoint(Vector3 point, int viewID, int colliderID, Transform target) {
		rayHitPosition = point; hitViewID = viewID; hitColliderID = colliderID; hitTransform = target;
		Send("NewRayHitPointRPC", point, viewID, colliderID);
	}
	void MagnetActiveToggle(bool active) { magnetActive = active; Send("MagnetActiveToggleRPC", active); }
	void Send(string rpc, params object[] parameters) { if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC(rpc, RpcTarget.Others, parameters); }
	/// <summary>While attached and switched on, the line runs from the drone to the hit point.</summary>
	void StateAttached() { if (magnetActive && itemToggle.toggleState) lineBetweenTwoPoints.DrawLine(transform.position, rayHitPosition); }
}

public class HurtCollider : MonoBehaviour {
	public bool enemyLogic, enemyStun;
	public float enemyStunTime;
	public EnemyType enemyStunType;
	public int enemyDamage = 10;
	public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
	public List<PhysGrabObject> ignoreObjects = new List<PhysGrabObject>();
	public PlayerAvatar playerCausingHurt, playerCausingHurtOverride;
	List<Enemy> hurt = new List<Enemy>();
	int lastFrame = -2;
	/// <summary>Each enemy that this collider overlaps is hurt once per activation.</summary>
	void Update() {
		if (Time.frameCount != lastFrame + 1) hurt.Clear();
		lastFrame = Time.frameCount;
		Collider own = GetComponent<Collider>();
		if (!enemyLogic || !own || !own.enabled) return;
		foreach (Enemy enemy in FindObjectsOfType<Enemy>())
			if (!hurt.Contains(enemy) && enemy.GetComponentInChildren<Collider>() is { } body && body.bounds.Intersects(own.bounds)) {
				hurt.Add(enemy); EnemyHurt(enemy);
			}
	}
	bool EnemyHurt(Enemy enemy) {
		if (enemy.health <= 0 || enemyDamage <= 0) return false;
		enemy.health -= enemyDamage; enemy.hurtBy = playerCausingHurtOverride ? playerCausingHurtOverride : playerCausingHurt;
		return true;
	}
}

public class Enemy : MonoBehaviour {
	public int health = 100;
	public EnemyType Type;
	public Transform CenterTransform;
	public EnemyStateStunned StateStunned;
	public bool HasStateStunned;
	public PlayerAvatar hurtBy;
}

public class EnemyStateStunned : MonoBehaviour {
	public float stunTimer;
	public void Set(float time) => stunTimer = time;
	void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class ChargingStation : MonoBehaviour {
	public float chargeFloat = 1f, batteryChargeCost;
	public int chargeInt, chargeTotal = 100, chargeSegments = 10, chargeSegmentCurrent, lastSentSegment;
	public bool isCharging;
	public Transform chargeArea;
	public PhotonView photonView;
	void Start() { CrystalsItShouldHave(); lastSentSegment = chargeSegmentCurrent = Mathf.CeilToInt(chargeFloat * chargeSegments); }
	void Update() { ChargeAreaCheck(); chargeSegmentCurrent = Mathf.RoundToInt(chargeFloat * chargeSegments); }
	/// <summary>No item stands in the area here, so nothing is charged.</summary>
	void ChargeAreaCheck() => StopCharge();
	void StartCharge() => isCharging = true;
	public void StopCharge() => isCharging = false;
	void CrystalsItShouldHave() => chargeInt = Mathf.CeilToInt(chargeFloat * chargeSegments);
}

public class ItemGun : MonoBehaviour {
	public float gunRange = 15f, investigateRadius = 10f;
	public ItemBattery itemBattery;
	void Start() => itemBattery = GetComponent<ItemBattery>();
}

public class SemiLaser : MonoBehaviour {
	public Transform hurtColliderRotation;
	public float hurtColliderBeamThickness = 0.5f;
	public int activeFrame = -10;
	/// <summary>The beam's hurt collider is on for the frame it is fired and the next.</summary>
	public void LaserActive() { activeFrame = Time.frameCount; hurtColliderRotation.GetComponentInChildren<HurtCollider>(true).gameObject.SetActive(true); }
	void Update() { if (Time.frameCount > activeFrame + 1) hurtColliderRotation.GetComponentInChildren<HurtCollider>(true).gameObject.SetActive(false); }
}

public class ItemGunLaser : MonoBehaviour {
	public enum State { Idle, Shooting }
	public Transform muzzleTransform;
	public SemiLaser semiLaser;
	public State stateCurrent;
	ItemGun itemGun;
	void Start() { itemGun = GetComponent<ItemGun>(); stateCurrent = State.Idle; }
	void OnStateShootStart() => stateCurrent = State.Shooting;
	void LaserShooting() => semiLaser.LaserActive();
	/// <summary>Shooting lasts while the beam is fired each frame.</summary>
	void Update() { if (semiLaser.activeFrame != Time.frameCount) stateCurrent = State.Idle; }
}

public class ItemMelee : MonoBehaviour {
	public UnityEvent onHit = new UnityEvent();
	public bool usesBatteryLogic;
	void Start() => usesBatteryLogic = GetComponent<ItemBattery>();
	void SwingHit() => onHit.Invoke();
}

public class ItemStunBaton : MonoBehaviour {
	public Transform stunBatonEffects;
	ItemMelee itemMelee;
	void Start() => itemMelee = GetComponent<ItemMelee>();
	public void PlayParticles() { foreach (ParticleSystem p in stunBatonEffects.GetComponentsInChildren<ParticleSystem>(true)) p.Play(); }
}
