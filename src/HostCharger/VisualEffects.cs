/*
 * Spawns real item prefabs as tiny objects far above the map and drives their own components to
 * produce effects. LaserCarrier keeps a laser gun aimed from the local player's eyes and runs its
 * beam on demand, while ProdzapEffect plays a stun baton's hit at a chosen point after a warmup.
 * Both disable the item's behaviour scripts, physics and plain colliders right after spawning,
 * then call selected private methods through Native's reflection helpers. LaserCarrier needs
 * Create, then Place before Fire; ProdzapEffect needs Create, one Reserve, then Tick until it
 * returns false, then Dispose.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostCharger;

internal sealed class LaserCarrier : IDisposable
{
    /// <summary>
    /// Scale shrinks the whole carrier to one ten-thousandth of its size; muzzleOffset and
    /// muzzleRotation hold the muzzle's pose relative to the prefab root at unit scale, computed
    /// once in Create.
    /// </summary>
    private const float Scale = .0001f; private readonly Plugin plugin; private GameObject root; private PhysGrabObject physics; private ItemGun gun; private ItemGunLaser nativeLaser; private PlayerEyes eyes; private PlayerAvatar player; private Vector3 muzzleOffset; private Quaternion muzzleRotation;
    /// <summary>
    /// nextMove and nextNoise are throttle deadlines for network pose updates and enemy alerts;
    /// positioned turns true after the first Place, firing after the first shot starts.
    /// </summary>
    private float createdAt, nextMove, nextNoise; private bool positioned, firing;
    /// <summary>
    /// Minimum seconds between Create and the first shot; Ready also requires Place to have run at
    /// least once.
    /// </summary>
    internal const float ActivationDelay = .08f;
    internal bool Ready => positioned && root && Time.time-createdAt>=ActivationDelay; internal bool IsFiring => firing && root; internal LaserCarrier(Plugin owner)=>plugin=owner; internal bool Contains(Component c)=>c && root && (c.gameObject==root||c.transform.IsChildOf(root.transform));
    /// <summary>
    /// Returns the first registered item whose prefab has a laser, a gun, a physics grab object and
    /// a non-empty resource path, which Photon spawning needs; throws if there is none.
    /// </summary>
    private static PrefabRef FindPrefab()
    {
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            if (item && item.prefab is{} r && r.IsValid() && r.Prefab is{}p && p && p.GetComponent<ItemGunLaser>() && p.GetComponent<ItemGun>() && p.GetComponent<PhysGrabObject>() && !string.IsNullOrEmpty(r.ResourcePath)) return r;
        throw new InvalidOperationException("Native ItemGunLaser item prefab unavailable.");
    }
    internal void Create()
    {
        // The pupils and the local camera are the aim anchors, and a missing one aborts creation
        // before anything spawns.
        player = PlayerAvatar.instance; eyes = player.playerAvatarVisuals ? player.playerAvatarVisuals.playerEyes : null;
        if (!eyes || !eyes.pupilLeft || !eyes.pupilRight || !player.localCamera) throw new InvalidOperationException("Laser eye anchors unavailable.");
        // Only the muzzle's offset and rotation relative to the prefab root are kept; the
        // accumulated scale is discarded.
        var prefab = FindPrefab(); Relative(prefab.Prefab.GetComponent<ItemGunLaser>().muzzleTransform, prefab.Prefab.transform, out muzzleOffset, out muzzleRotation, out _);
        // In multiplayer the instantiation data carries the scale three times plus a marker string
        // for other clients.
        root=SemiFunc.IsMultiplayer() ? PhotonNetwork.Instantiate(prefab.ResourcePath, new(0,5000,0), Quaternion.identity, 0, new object[]{Scale,Scale,Scale,"local.dramerex.hostcharger"}) : UnityEngine.Object.Instantiate(prefab.Prefab, new(0,5000,0), Quaternion.identity);
        if (!root) throw new InvalidOperationException("Laser carrier failed to spawn."); root.transform.localScale=Vector3.one*Scale; physics=root.GetComponent<PhysGrabObject>(); gun=root.GetComponent<ItemGun>(); nativeLaser=root.GetComponent<ItemGunLaser>();
        // Disabled scripts with stopped coroutines run no update logic of their own, so the gun
        // and laser run only through the reflective calls in Create and Fire.
        foreach (var c in root.GetComponents<MonoBehaviour>()) if (c is PhysGrabObject or PhysGrabObjectImpactDetector or ItemAttributes or ItemEquippable or ItemBattery or ItemToggle or ItemGun or ItemGunLaser or RoomVolumeCheck){c.enabled=false;c.StopAllCoroutines();}
        // A kinematic, gravity-free, non-colliding body follows SetPositionLogic exactly; the
        // local player is recorded as the last grabber.
        var rb=root.GetComponent<Rigidbody>(); rb.isKinematic=true; rb.useGravity=false; rb.detectCollisions=false; Native.Set(physics,"isKinematic",true); Native.Set(physics,"lastPlayerGrabbing",player);
        // Every collider outside a HurtCollider branch is turned off, leaving only the damage
        // colliders active.
        foreach (var collider in root.GetComponentsInChildren<Collider>(true)) if (!collider.GetComponentInParent<HurtCollider>()) collider.enabled=false;
        foreach (var hurt in root.GetComponentsInChildren<HurtCollider>(true))
        {
            // The local player and the carrier itself are excluded from its damage without adding
            // duplicates, and the player is recorded as the cause of any hurt.
            if (!hurt.ignorePlayers.Contains(player)) hurt.ignorePlayers.Add(player); if (!hurt.ignoreObjects.Contains(physics)) hurt.ignoreObjects.Add(physics);
            Native.Set(hurt,"playerCausingHurt",player); Native.Set(hurt,"playerCausingHurtOverride",player);
        }
        // The hitbox scale is restored before the native Start methods run, and createdAt starts
        // the ActivationDelay countdown.
        RestoreHitboxScale(); Native.Call(gun,"Start"); Native.Call(nativeLaser,"Start"); createdAt=Time.time; plugin.Detail("Laser carrier="+prefab.ResourcePath+"; range="+gun.gunRange+"; scale="+Scale);
    }
    /// <summary>
    /// Undoes the shrink on the damage branch only, so the beam hurts at full width while the
    /// visuals stay tiny: local scale 1 becomes 10000, which under the root's 0.0001 gives world
    /// scale 1.
    /// </summary>
    private void RestoreHitboxScale()
    {
        var branch=nativeLaser.semiLaser.hurtColliderRotation;
        // The branch must hold exactly one HurtCollider and no renderer or light, so enlarging it
        // cannot enlarge any visuals; otherwise creation fails.
        if (!branch || !branch.IsChildOf(root.transform) || branch.GetComponentsInChildren<HurtCollider>(true).Length!=1 || branch.GetComponentsInChildren<Renderer>(true).Length!=0 || branch.GetComponentsInChildren<Light>(true).Length!=0) throw new InvalidOperationException("Laser damage branch is not an isolated invisible hitbox; no visual-scale fallback.");
        branch.localScale/=Scale; plugin.Detail("Laser hitbox restored: world scale="+branch.lossyScale+"; native thickness="+nativeLaser.semiLaser.hurtColliderBeamThickness);
    }
    internal void Place()
    {
        if (!root||!eyes||!eyes.pupilLeft||!eyes.pupilRight||!player||!player.localCamera) throw new InvalidOperationException("Laser carrier/eye anchors lost.");
        // The origin sits midway between the pupils, 0.08 units ahead along the camera's forward
        // direction.
        var camera=player.localCamera.GetOverrideTransform(); var origin=(eyes.pupilLeft.position+eyes.pupilRight.position)*.5f + camera.forward*.08f; var cameraPosition=camera.position; var fromCamera=origin-cameraPosition;
        // If vision-obstructing geometry lies between the camera and that origin, the origin is
        // pulled back to 0.03 units before the hit point, keeping the beam start out of the wall.
        if (fromCamera.sqrMagnitude>1e-6f && Physics.Raycast(cameraPosition,fromCamera.normalized,out var blocked,fromCamera.magnitude,SemiFunc.LayerMaskGetVisionObstruct())) origin=blocked.point-fromCamera.normalized*.03f;
        // The rotation aligns the muzzle with the camera, and the shrunk muzzle offset is
        // subtracted so the muzzle rather than the root lands on the origin; an offset of (0,0,1)
        // moves the root back only 0.0001 units.
        var rotation=camera.rotation*Quaternion.Inverse(muzzleRotation); var position=origin-rotation*(muzzleOffset*Scale);
        physics.SetPositionLogic(position,rotation);
        // Other clients get the pose at most every 0.05 unscaled seconds, about twenty times a
        // second, while the local pose updates on every call.
        if (Time.unscaledTime>=nextMove) { nextMove=Time.unscaledTime+.05f;if(SemiFunc.IsMultiplayer())root.GetComponent<PhotonView>().RPC("SetPositionRPC",RpcTarget.Others,position,rotation);}
        positioned=true;
    }
    /// <summary>
    /// Does nothing until Ready; the first call enters the laser's shooting state locally and for
    /// other clients, and every call then steps the beam and its update once.
    /// </summary>
    internal void Fire()
    {
        if (!Ready) return;
        if (!firing)
        {
            firing=true; Native.Call(nativeLaser,"OnStateShootStart");
            if (SemiFunc.IsMultiplayer()) root.GetComponent<PhotonView>().RPC("StateSetRPC",RpcTarget.Others,(int)ItemGunLaser.State.Shooting);
        }
        Native.Call(nativeLaser,"LaserShooting"); Native.Call(nativeLaser,"Update");
        // Alerts enemies at the muzzle at most every half second, using the gun's investigate
        // radius.
        if (Time.time>=nextNoise && EnemyDirector.instance){nextNoise=Time.time+.5f;EnemyDirector.instance.SetInvestigate(nativeLaser.muzzleTransform.position,gun.investigateRadius,false);}
    }
    /// <summary>
    /// State is cleared first so repeated calls do nothing; network destruction is used only for an
    /// owned, registered view while in a room, otherwise a local Destroy.
    /// </summary>
    public void Dispose()
    {
        var r=root;root=null;positioned=firing=false;if(!r)return;
        foreach (var h in r.GetComponentsInChildren<HurtCollider>(true)) h.gameObject.SetActive(false);
        var view=r.GetComponent<PhotonView>(); if (view && view.ViewID>0 && PhotonNetwork.InRoom && view.IsMine) PhotonNetwork.Destroy(r); else UnityEngine.Object.Destroy(r);
    }
    /// <summary>
    /// Walks from part up to root composing each local transform, so position is the part's origin
    /// in root space while rotation and size are the products of the local rotations and scales;
    /// throws if root is not an ancestor.
    /// </summary>
    private static void Relative(Transform part,Transform root,out Vector3 position,out Quaternion rotation,out Vector3 size)
    {
        var m=Matrix4x4.identity;rotation=Quaternion.identity;size=Vector3.one;
        for(var t=part;t!=root;t=t.parent){if(!t)throw new InvalidOperationException("Laser is not a prefab child.");m=Matrix4x4.TRS(t.localPosition,t.localRotation,t.localScale)*m;rotation=t.localRotation*rotation;size=Vector3.Scale(size,t.localScale);}
        position=m.MultiplyPoint3x4(Vector3.zero);
    }
}
/// <summary>
/// A single-use carrier that plays the baton's hit once at the point given to Reserve and reports
/// through Tick how long its particles run.
/// </summary>
internal sealed class ProdzapEffect : IDisposable
{
    /// <summary>
    /// lifetime and warmup come from the baton's particle systems in Create; reserved marks the
    /// carrier as claimed.
    /// </summary>
    private const float Scale=.0001f; private GameObject root; private ItemMelee melee; private PhysGrabObject physics; private float createdAt,playedAt,lifetime,warmup; private bool played,reserved; private Vector3 impactPoint;
    internal bool Available => root && !reserved;
    /// <summary>
    /// Same search as the laser's, but for the first prefab with a stun baton and a melee
    /// component.
    /// </summary>
    internal static PrefabRef FindPrefab()
    {
        foreach(var item in StatsManager.instance.itemDictionary.Values)
            if(item&&item.prefab is{} r&&r.IsValid()&&r.Prefab is{}p&&p&&p.GetComponent<ItemStunBaton>()&&p.GetComponent<ItemMelee>()&&p.GetComponent<PhysGrabObject>()&&!string.IsNullOrEmpty(r.ResourcePath))return r;
        throw new InvalidOperationException("Native Prodzap prefab unavailable; no local-only substitute.");
    }
    internal void Create(PrefabRef source)
    {
        var prefabBaton=source.Prefab.GetComponent<ItemStunBaton>(); var prefabMelee=source.Prefab.GetComponent<ItemMelee>();
        bool found=false;
        // The effect is triggered through SwingHit, so the prefab's hit event must persistently
        // target the baton's PlayParticles.
        for(int i=0;i<prefabMelee.onHit.GetPersistentEventCount();i++) if(prefabMelee.onHit.GetPersistentTarget(i)==prefabBaton&&prefabMelee.onHit.GetPersistentMethodName(i)=="PlayParticles") found=true;
        if(!found||!prefabBaton.stunBatonEffects) throw new InvalidOperationException("Prodzap native hit-to-particle route unavailable.");
        var particles=prefabBaton.stunBatonEffects.GetComponentsInChildren<ParticleSystem>(true);
        if(particles.Length==0) throw new InvalidOperationException("Prodzap has no native electric particles.");
        lifetime=1; warmup=.4f;
        // Each system must be non-looping and locally scaled. Both values take the longest
        // duration plus start lifetime plus start delay, at least 1 and 0.4, with warmup 0.1
        // longer: duration 0.5, lifetime 0.3 and delay 0 give lifetime 1 and warmup 0.9.
        foreach(var p in particles){var main=p.main;if(main.scalingMode!=ParticleSystemScalingMode.Local||main.loop)throw new InvalidOperationException("Prodzap particles cannot preserve native size/lifetime on all peers.");lifetime=Mathf.Max(lifetime,main.duration+main.startLifetime.constantMax+main.startDelay.constantMax);warmup=Mathf.Max(warmup,main.duration+main.startLifetime.constantMax+main.startDelay.constantMax+.1f);}
        var offMap=new Vector3(0,5000,0);root=SemiFunc.IsMultiplayer()?PhotonNetwork.Instantiate(source.ResourcePath,offMap,Quaternion.identity,0,new object[]{Scale,Scale,Scale,"local.dramerex.hostcharger"}):UnityEngine.Object.Instantiate(source.Prefab,offMap,Quaternion.identity);if(!root)throw new InvalidOperationException("Prodzap effect carrier failed to spawn.");root.transform.localScale=Vector3.one*Scale;physics=root.GetComponent<PhysGrabObject>();melee=root.GetComponent<ItemMelee>();var baton=root.GetComponent<ItemStunBaton>();
        foreach(var c in root.GetComponents<MonoBehaviour>()) if(c is PhysGrabObject or PhysGrabObjectImpactDetector or ItemAttributes or ItemEquippable or ItemBattery or ItemMelee or ItemStunBaton or RoomVolumeCheck){c.enabled=false;c.StopAllCoroutines();} var rb=root.GetComponent<Rigidbody>();rb.isKinematic=true;rb.useGravity=false;rb.detectCollisions=false;Native.Set(physics,"isKinematic",true);
        // Native Start methods run after the components are disabled, and battery logic is then
        // switched off on the melee component.
        Native.Call(melee,"Start");Native.Call(baton,"Start");melee.usesBatteryLogic=false;
        // Unlike the laser, every hurt collider is deactivated here, so the carrier keeps no
        // active damage colliders.
        foreach(var h in root.GetComponentsInChildren<HurtCollider>(true)) {h.enabled=false;h.StopAllCoroutines();h.gameObject.SetActive(false);}
        foreach(var c in root.GetComponentsInChildren<Collider>(true)) c.enabled=false;
        createdAt=Time.time;
    }
    /// <summary>
    /// Returns true while the carrier should be kept. An unreserved one idles; a reserved one waits
    /// warmup seconds from Create, not from Reserve, then moves to the impact point, informs other
    /// clients and calls SwingHit once. With warmup 0.9 and lifetime 1 it ends about 1.9 seconds
    /// after Create.
    /// </summary>
    internal bool Tick()
    {
        if(!root)return false;
        if(!reserved) return true;
        if(!played&&Time.time-createdAt>=warmup)
        {
            physics.SetPositionLogic(impactPoint,Quaternion.identity);
            if(SemiFunc.IsMultiplayer())root.GetComponent<PhotonView>().RPC("SetPositionRPC",RpcTarget.Others,impactPoint,Quaternion.identity);
            Native.Call(melee,"SwingHit");played=true;playedAt=Time.time;
        }
        return !played||Time.time-playedAt<lifetime;
    }
    internal void Reserve(Vector3 point){if(!Available)throw new InvalidOperationException("Prodzap carrier is already in use.");reserved=true;impactPoint=point;}
    internal bool Contains(Component c)=>root&&c&&(c.gameObject==root||c.transform.IsChildOf(root.transform));
    /// <summary>
    /// Clearing root first makes repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if(!root)return;var r=root;root=null;
        if(SemiFunc.IsMultiplayer())PhotonNetwork.Destroy(r);else UnityEngine.Object.Destroy(r);
    }
}
/// <summary>
/// Reflection helpers that find fields and methods of any visibility, instance or static, on the
/// object's runtime type and throw when the member is missing.
/// </summary>
internal static class Native
{
    internal const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static;
    internal static System.Reflection.FieldInfo Field(Type t,string n)=>t.GetField(n,Flags)??throw new MissingFieldException(t.FullName,n);
    internal static T Get<T>(object o,string n)=>(T)Field(o.GetType(),n).GetValue(o);
    internal static void Set(object o,string n,object v)=>Field(o.GetType(),n).SetValue(o,v);
    internal static void Call(object o,string n,params object[] args)
    {
        var method=o.GetType().GetMethod(n,Flags)??throw new MissingMethodException(o.GetType().FullName,n);
        method.Invoke(o,args);
    }
}
