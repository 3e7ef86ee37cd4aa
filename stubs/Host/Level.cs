// Stand-in for the game's generated level and item catalogue, built in code: no scenes and no art.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host {
	/// <summary>
	/// Builds the game's persistent objects and each level in code, as plain GameObjects whose
	/// components are wired together by hand. BuildGame has to run before Load, because Prefab and
	/// Load both use the manager instances it sets. It keeps three item prefabs under an inactive
	/// Resources object and registers each in StatsManager.itemDictionary and in
	/// PhotonNetwork.Prefabs under "Items/" plus its name. Load starts the named scene, records the
	/// level kind in RunManager and builds the directors, the player with its avatar hierarchy, a
	/// flashlight, a crate, a charging station and an enemy. Part only looks up a component that
	/// was already added and runs its setup on it. At the end, the scene's PhotonViews take ids
	/// from a counter that keeps rising across loads.
	/// </summary>
	public static class Level {
		static int viewIds;

		static GameObject Make(string name, Transform parent, Vector3 position, params Type[] components) {
			GameObject made = new GameObject(name);
			made.transform.parent = parent; made.transform.localPosition = position;
			foreach (Type type in components) made.AddComponent(type);
			return made;
		}

		static T Part<T>(GameObject owner, Action<T> setup = null) where T : Component {
			T part = owner.GetComponent<T>(); setup?.Invoke(part); return part;
		}

		static Collider Body(GameObject owner, Vector3 center, Vector3 size) {
			Collider body = owner.AddComponent<Collider>(); body.center = center; body.size = size; return body;
		}

		static readonly Type[] Grabbable = { typeof(PhysGrabObject), typeof(Rigidbody), typeof(PhotonView), typeof(ItemAttributes),
			typeof(ItemEquippable), typeof(PhysGrabObjectImpactDetector), typeof(RoomVolumeCheck) };

		static GameObject Prefab(Transform resources, string name, params Type[] components) {
			GameObject prefab = Make(name, resources, Vector3.zero, components.Concat(Grabbable).ToArray());
			Body(prefab, Vector3.zero, Vector3.one * 0.3f);
			Item item = new Item { name = name, prefab = new PrefabRef { Prefab = prefab, ResourcePath = "Items/" + name } };
			StatsManager.instance.itemDictionary[name] = item; PhotonNetwork.Prefabs[item.prefab.ResourcePath] = prefab;
			return prefab;
		}

		/// <summary>The game's lasting objects: managers, and the item catalogue with its prefabs.</summary>
		public static void BuildGame() {
			GameObject game = Make("Game", null, Vector3.zero, typeof(GameManager), typeof(RunManager), typeof(StatsManager),
				typeof(InputManager), typeof(MenuManager), typeof(ChatManager));
			Object.DontDestroyOnLoad(game);
			GameManager.instance = Part<GameManager>(game); RunManager.instance = Part<RunManager>(game);
			StatsManager.instance = Part<StatsManager>(game); InputManager.instance = Part<InputManager>(game);
			MenuManager.instance = Part<MenuManager>(game); ChatManager.instance = Part<ChatManager>(game);
			Transform resources = Make("Resources", game.transform, Vector3.zero).transform;
			resources.gameObject.SetActive(false);

			GameObject drone = Prefab(resources, "Item Drone Battery", typeof(ItemDrone), typeof(ItemDroneBattery), typeof(ItemBattery), typeof(ItemToggle));
			Part<ItemBattery>(drone, b => b.batteryBars = 8);
			GameObject beam = Make("Beam", drone.transform, Vector3.zero, typeof(LineBetweenTwoPoints));
			Make("Line", beam.transform, Vector3.zero, typeof(LineRenderer));
			Part<ItemDrone>(drone, d => d.lineBetweenTwoPoints = Part<LineBetweenTwoPoints>(beam));

			GameObject gun = Prefab(resources, "Item Gun Laser", typeof(ItemGun), typeof(ItemGunLaser), typeof(ItemBattery), typeof(Renderer));
			Transform muzzle = Make("Muzzle", gun.transform, new Vector3(0f, 0.1f, 0.4f)).transform;
			GameObject laser = Make("Semi Laser", muzzle, Vector3.zero, typeof(SemiLaser));
			Transform branch = Make("Hurt Collider Rotation", laser.transform, Vector3.zero).transform;
			GameObject beamHurt = Make("Hurt Collider", branch, Vector3.zero, typeof(HurtCollider));
			Part<HurtCollider>(beamHurt, h => h.enemyLogic = true); Body(beamHurt, new Vector3(0f, 0f, 7.5f), new Vector3(0.5f, 0.5f, 15f));
			beamHurt.SetActive(false);
			Part<SemiLaser>(laser, s => s.hurtColliderRotation = branch);
			Part<ItemGunLaser>(gun, g => { g.muzzleTransform = muzzle; g.semiLaser = Part<SemiLaser>(laser); });

			GameObject baton = Prefab(resources, "Item Stun Baton", typeof(ItemMelee), typeof(ItemStunBaton), typeof(ItemBattery));
			Transform effects = Make("Effects", baton.transform, Vector3.zero).transform;
			foreach (string sparks in new[] { "Sparks", "Glow" })
				Part<ParticleSystem>(Make(sparks, effects, Vector3.zero, typeof(ParticleSystem)), p => {
					p.duration = 0.5f; p.startLifetime.constantMax = 0.3f; p.scalingMode = ParticleSystemScalingMode.Local;
				});
			GameObject batonHurt = Make("Hurt Collider", baton.transform, new Vector3(0f, 0f, 0.5f), typeof(HurtCollider));
			Part<HurtCollider>(batonHurt, h => { h.enemyLogic = h.enemyStun = true; h.enemyStunTime = 5f; h.enemyStunType = EnemyType.Medium; });
			Body(batonHurt, Vector3.zero, Vector3.one * 0.4f);
			Part<ItemStunBaton>(baton, b => b.stunBatonEffects = effects);
			Part<ItemMelee>(baton).onHit.AddPersistentListener(Part<ItemStunBaton>(baton), "PlayParticles");
		}

		/// <summary>
		/// A new scene of the given kind ("Level", "Shop" or "Main Menu"): the player, a Flashlight at 40 %,
		/// a Crate, the truck's Charging Station and an Enemy a few metres in front of the player.
		/// </summary>
		public static void Load(string kind) {
			SceneManager.LoadScene(kind);
			RunManager.instance.levelCurrent = kind; RunManager.instance.levelIsShop = kind == "Shop";
			Transform level = Make("Level", null, Vector3.zero, typeof(LevelGenerator), typeof(GameDirector), typeof(EnemyDirector)).transform;
			LevelGenerator.Instance = Part<LevelGenerator>(level.gameObject, l => l.Generated = true);
			GameDirector.instance = Part<GameDirector>(level.gameObject); EnemyDirector.instance = Part<EnemyDirector>(level.gameObject);

			GameObject player = Make("Player", level, Vector3.zero, typeof(PlayerController), typeof(Rigidbody), typeof(PlayerCollisionController), typeof(PhysGrabber));
			PlayerController.instance = Part<PlayerController>(player, c => {
				c.rb = Part<Rigidbody>(player); c.CollisionController = Part<PlayerCollisionController>(player);
				c.col = Body(player, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
			});
			PhysGrabber.instance = Part<PhysGrabber>(player);
			GameObject avatar = Make("Player Avatar", player.transform, Vector3.zero, typeof(PlayerAvatar), typeof(PhotonView), typeof(PlayerHealth), typeof(PlayerTumble), typeof(MapToolController));
			GameObject visuals = Make("Visuals", avatar.transform, Vector3.zero, typeof(PlayerAvatarVisuals));
			GameObject arm = Make("Right Arm", visuals.transform, new Vector3(0.25f, 1.3f, 0f), typeof(PlayerAvatarRightArm));
			Part<PlayerAvatarRightArm>(arm, a => a.grabberTransform = Make("Grabber", arm.transform, new Vector3(0f, 0f, 0.4f)).transform);
			GameObject eyes = Make("Eyes", visuals.transform, new Vector3(0f, 1.55f, 0.12f), typeof(PlayerEyes));
			Part<PlayerEyes>(eyes, e => { e.pupilLeft = Make("Pupil Left", eyes.transform, new Vector3(-0.05f, 0f, 0f)).transform; e.pupilRight = Make("Pupil Right", eyes.transform, new Vector3(0.05f, 0f, 0f)).transform; });
			Part<PlayerAvatarVisuals>(visuals, v => v.playerEyes = Part<PlayerEyes>(eyes));
			GameObject camera = Make("Camera", avatar.transform, new Vector3(0f, 1.6f, 0f), typeof(PlayerLocalCamera));
			GameObject tumbleHurt = Make("Tumble Hurt Collider", avatar.transform, Vector3.zero, typeof(HurtCollider));
			Part<HurtCollider>(tumbleHurt, h => h.enemyLogic = true); Body(tumbleHurt, new Vector3(0f, 1f, 1f), new Vector3(1f, 2f, 1.5f));
			tumbleHurt.SetActive(false);
			PlayerAvatar.instance = Part<PlayerAvatar>(avatar, a => {
				a.playerHealth = Part<PlayerHealth>(avatar); a.photonView = Part<PhotonView>(avatar); a.playerAvatarVisuals = Part<PlayerAvatarVisuals>(visuals);
				a.localCamera = Part<PlayerLocalCamera>(camera); a.mapToolController = Part<MapToolController>(avatar);
				a.tumble = Part<PlayerTumble>(avatar, t => { t.playerAvatar = a; t.hurtCollider = Part<HurtCollider>(tumbleHurt, h => h.playerCausingHurt = a); });
			});

			GameObject flashlight = Make("Flashlight", level, new Vector3(2f, 1f, 2f), Grabbable);
			flashlight.AddComponent<ItemBattery>().batteryLife = 40f;
			Part<ItemBattery>(flashlight, b => b.batteryLifeInt = b.batteryLifeCountBars = b.batteryLifeCountBarsPrev = 2);
			Part<ItemAttributes>(flashlight, a => a.instanceName = "Flashlight/1");
			GameObject crate = Make("Crate", level, new Vector3(-2f, 0.5f, 2f), Grabbable);
			foreach (GameObject item in new[] { flashlight, crate })
				Body(Make("Body", item.transform, Vector3.zero, typeof(PhysGrabObjectCollider)), Vector3.zero, Vector3.one * 0.5f);

			GameObject station = Make("Charging Station", level, new Vector3(8f, 0f, 0f), typeof(ChargingStation), typeof(PhotonView));
			Transform area = Make("Charge Area", station.transform, new Vector3(0f, 1f, 0f)).transform;
			area.localScale = new Vector3(3f, 2f, 3f);
			Part<ChargingStation>(station, s => { s.chargeArea = area; s.photonView = Part<PhotonView>(station); s.batteryChargeCost = 0.0045f; });

			GameObject enemy = Make("Enemy", level, new Vector3(0f, 0f, 4f), typeof(Enemy), typeof(EnemyStateStunned));
			Body(enemy, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
			Part<Enemy>(enemy, e => { e.CenterTransform = Make("Center", enemy.transform, new Vector3(0f, 1f, 0f)).transform; e.StateStunned = Part<EnemyStateStunned>(enemy); e.HasStateStunned = true; });
			// Scene objects have view ids of their own; copies of prefabs get theirs from PhotonNetwork.Instantiate.
			foreach (PhotonView view in level.GetComponentsInChildren<PhotonView>(true)) view.ViewID = ++viewIds;
		}
	}
}
