/*
 * Spawns a tiny copy of a battery drone item next to the local player's right hand, and uses that
 * drone's own world-space line to draw a beam to the collider of the battery the local grabber is
 * holding. Create must run first and throws InvalidOperationException whenever a required piece is
 * missing. Tick keeps the carrier at the hand and, after a short delay, arms it once into the
 * Attached state. In multiplayer, Tick then replays that setup to players who join later. Render
 * drives the carrier's disabled scripts by hand, and Dispose removes the carrier.
 */
namespace HostCharger;
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

internal sealed class ChargeBeam : IDisposable
{
    /// <summary>
    /// Set on the carrier's localScale and, in multiplayer, also passed as instantiation data, so
    /// every peer gets the same shrunken carrier.
    /// </summary>
    private const float Scale = 0.0001f;
    private readonly Plugin plugin; private readonly ItemBattery target;
    private GameObject root; private ItemDrone drone; private PhysGrabObject physics; private PhotonView view;
    private PhotonView targetView; private Transform attachment, hand; private Collider targetCollider; private int colliderId;
    /// <summary>
    /// Photon actor number mapped to the unscaled time when that player is due the attach RPCs; -1
    /// means already handled.
    /// </summary>
    private float createdAt, nextMove; private readonly Dictionary<int, float> observers = new();
    internal bool Ready { get; private set; }
    internal ChargeBeam(Plugin owner, ItemBattery item) { plugin = owner; target = item; }
    /// <summary>
    /// True when c is the carrier root or any descendant of it; false once either object is
    /// destroyed.
    /// </summary>
    internal bool Contains(Component c) => c && root && (c.gameObject == root || c.transform.IsChildOf(root.transform));
    internal void Create()
    {
        PlayerAvatarRightArm arm = PlayerAvatar.instance.playerAvatarVisuals.GetComponentInChildren<PlayerAvatarRightArm>(true);
        if (!arm || !arm.grabberTransform) throw new InvalidOperationException("Charge beam hand unavailable.");
        hand = arm.grabberTransform;
        // Read from the grabber by reflection and matched against the target's colliders below; a
        // negative id is rejected.
        colliderId = Native.Get<int>(PhysGrabber.instance, "grabbedPhysGrabObjectColliderID");
        if (colliderId < 0) throw new InvalidOperationException("No native item collider for charge beam.");
        // The first PhysGrabObjectCollider whose colliderID equals the grabber's becomes the
        // beam's anchor and end collider.
        foreach (PhysGrabObjectCollider collider in target.GetComponentsInChildren<PhysGrabObjectCollider>(true))
            if (Native.Get<int>(collider, "colliderID") == colliderId)
            { attachment = collider.transform; targetCollider = collider.GetComponent<Collider>(); break; }
        if (!attachment || !targetCollider) throw new InvalidOperationException("Charge beam target collider unavailable.");
        targetView = target.GetComponent<PhotonView>();
        // A positive ViewID is needed because SyncNewObservers sends it to other players.
        if (SemiFunc.IsMultiplayer() && (!targetView || targetView.ViewID <= 0))
            throw new InvalidOperationException("Charge beam target has no network identity.");
        PrefabRef carrierPrefab = null;
        // Takes the first dictionary entry whose prefab has both drone components and a resource
        // path; PhotonNetwork.Instantiate needs that path.
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
            if (item && item.prefab?.IsValid() == true) { var prefab = item.prefab.Prefab; if (prefab && prefab.GetComponent<ItemDroneBattery>() && prefab.GetComponent<ItemDrone>() && !string.IsNullOrEmpty(item.prefab.ResourcePath)) { carrierPrefab = item.prefab; break; } }
        if (carrierPrefab == null) throw new InvalidOperationException("Native battery drone prefab unavailable.");
        LineBetweenTwoPoints points = carrierPrefab.Prefab.GetComponent<ItemDrone>().lineBetweenTwoPoints;
        Transform lineTransform = points ? points.transform.Find("Line") : null;
        LineRenderer line = lineTransform ? lineTransform.GetComponent<LineRenderer>() : null;
        // A world-space line keeps its endpoints in world coordinates, so the 0.0001 carrier scale
        // does not shrink the beam.
        if (!line || !line.useWorldSpace) throw new InvalidOperationException("Native charge beam is not world-space; no host-only fallback.");
        root = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.Instantiate(carrierPrefab.ResourcePath, hand.position, Quaternion.identity, 0, new object[] { Scale, Scale, Scale, "local.example.hostcharger" })
            : UnityEngine.Object.Instantiate(carrierPrefab.Prefab, hand.position, Quaternion.identity);
        if (!root) throw new InvalidOperationException("Charge beam carrier failed to spawn.");
        root.transform.localScale = Vector3.one * Scale;
        drone = root.GetComponent<ItemDrone>(); physics = root.GetComponent<PhysGrabObject>(); view = root.GetComponent<PhotonView>();
        // Stops the carrier's item scripts from running on their own; the needed methods are then
        // called directly through Native.
        foreach (MonoBehaviour script in root.GetComponents<MonoBehaviour>())
            if (script is ItemDrone or ItemDroneBattery or PhysGrabObject or PhysGrabObjectImpactDetector or ItemAttributes or ItemEquippable or ItemBattery or ItemToggle or RoomVolumeCheck)
            { script.enabled = false; script.StopAllCoroutines(); }
        // Kinematic, gravity-free and non-colliding, so SetPositionLogic alone moves the carrier.
        Rigidbody body = root.GetComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.detectCollisions = false;
        Native.Set(physics, "isKinematic", true);
        Native.Call(drone, "Start"); Native.Call(root.GetComponent<ItemToggle>(), "Start"); Native.Call(root.GetComponent<ItemToggle>(), "Update");
        // Disabled colliders keep the carrier out of collisions and raycasts.
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Start of the 0.2 s delay that Tick waits before arming.
        createdAt = Time.time;
        plugin.Detail("Charge beam carrier=" + carrierPrefab.ResourcePath + "; native world-space line, identical prefab scale for all peers.");
    }
    /// <summary>
    /// Centre of the held collider's world bounds, recomputed on each read so the beam follows the
    /// item.
    /// </summary>
    private Vector3 EndPoint => targetCollider.bounds.center;
    internal void Tick()
    {
        // Unlike Render, a lost reference here throws instead of skipping the frame.
        if (!root || !target || !attachment || !hand) throw new InvalidOperationException("Charge beam target/hand lost.");
        Transform camera = PlayerAvatar.instance.localCamera.GetOverrideTransform();
        Vector3 position = hand.position + camera.right * 0.04f;
        physics.SetPositionLogic(position, Quaternion.identity);
        // The local position is set on every Tick, but the RPC to others goes out at most once per
        // 0.05 s of unscaled time, about 20 per second.
        if (Time.unscaledTime >= nextMove) { nextMove = Time.unscaledTime + 0.05f; if (SemiFunc.IsMultiplayer()) view.RPC("SetPositionRPC", RpcTarget.Others, position, Quaternion.identity); }
        // One-time arming after 0.2 s of game time: toggle on for the local avatar's view, aim the
        // ray at EndPoint, enable the magnet, enter Attached.
        if (!Ready && Time.time - createdAt >= 0.2f)
        {
            PhotonView owner = PlayerAvatar.instance.GetComponent<PhotonView>();
            Native.Call(root.GetComponent<ItemToggle>(), "ToggleItem", true, owner.ViewID);
            Native.Call(drone, "NewRayHitPoint", EndPoint, targetView ? targetView.ViewID : 0, colliderId, target.transform);
            Native.Call(drone, "MagnetActiveToggle", true);
            Native.Call(drone, "StateSet", ItemDrone.State.Attached);
            Ready = true;
            // Players in the room at arming are marked -1, so SyncNewObservers only serves players
            // it has not seen before.
            if (SemiFunc.IsMultiplayer())
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList) observers[player.ActorNumber] = -1;
        }
        if (Ready && SemiFunc.IsMultiplayer()) SyncNewObservers();
    }
    internal void Render()
    {
        // Quietly skips frames while not ready or while the target is inactive.
        if (!Ready || !root || !target || !attachment || !target.gameObject.activeInHierarchy) return;
        Native.Call(root.GetComponent<ItemToggle>(), "Update");
        Native.Call(drone, "StateAttached");
    }
    /// <summary>
    /// A remote player missing from observers is scheduled 0.5 s ahead; once due, that player alone
    /// gets the three attach RPCs and is marked -1. Example: a join seen at 30.0 is stored as 30.5,
    /// skipped at 30.2, sent at 30.5.
    /// </summary>
    private void SyncNewObservers()
    {
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            if (!observers.TryGetValue(player.ActorNumber, out float sentAt)) { observers[player.ActorNumber] = Time.unscaledTime + 0.5f; continue; }
            if (sentAt < 0 || Time.unscaledTime < sentAt) continue;
            view.RPC("NewRayHitPointRPC", player, EndPoint, targetView.ViewID, colliderId);
            view.RPC("MagnetActiveToggleRPC", player, true);
            view.RPC("StateSetRPC", player, (int)ItemDrone.State.Attached);
            observers[player.ActorNumber] = -1;
        }
    }
    public void Dispose()
    {
        // root is cleared before destroying, so Render returns at once and a second Dispose call
        // returns early.
        GameObject owned = root; root = null; Ready = false; observers.Clear();
        if (!owned) return;
        var networkView = owned.GetComponent<PhotonView>();
        // A network destroy is used only for a networked carrier this peer owns while still in a
        // room; otherwise the object is destroyed locally.
        if (networkView && networkView.ViewID > 0 && PhotonNetwork.InRoom && networkView.IsMine)
            PhotonNetwork.Destroy(owned); else UnityEngine.Object.Destroy(owned);
    }
}
