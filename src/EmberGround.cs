/*
 * Ember patches that burn nearby creatures after an ignited arrow hits. Ignite creates a local
 * patch carrying the shooter, fire damage and friendly-fire flags, and Update damages non-player
 * characters near it on a timer. Ignite also sends a routed RPC with the point and an expiry in
 * network time, so other peers show a visual-only fire through ShowRemote. Register must run once
 * ZRoutedRpc exists, and Clear undoes it. Patches, the fire template and remote visuals all hang
 * under one shared root.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment {
// Embers left at impact points by ignited arrows.
sealed class EmberGround : MonoBehaviour {
  const string VisualRpc = "MW_EquipmentEmberGround";
  /// <summary>
  /// Once this many remote fires exist, new ones are dropped until their Destroy timers free a
  /// slot.
  /// </summary>
  const int MaxRemoteVisuals = 64;

  static ZRoutedRpc _rpc;
  static Transform _root;
  static Transform _remoteVisuals;
  static GameObject _template;
  Player _shooter;
  float _fire;
  bool _hitFriendly, _noDamageFriendly;
  /// <summary>
  /// Local Time.timeAsDouble values, not network time.
  /// </summary>
  double _until, _next;

  // Each peer sees its own nearby patches from the synchronized shot point.
  internal static void Register() {
    var rpc = ZRoutedRpc.instance;
    // If the RPC instance has been replaced, the handler is moved from the old instance to the new
    // one.
    if (rpc == null || rpc == _rpc) return;
    _rpc?.m_functions.Remove(VisualRpc.GetStableHashCode());
    _rpc = rpc;
    RoutedRpcGuard.Register(VisualRpc);
    rpc.Register<Vector3, double>(VisualRpc, ShowRemote);
  }

  internal static void Clear() {
    _rpc?.m_functions.Remove(VisualRpc.GetStableHashCode());
    _rpc = null;
    // Destroying the root also removes every patch, the template store and the remote visuals
    // under it, so the other fields only need resetting.
    if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
    _remoteVisuals = null;
    _root = null;
    _template = null;
  }

  // Scene children avoid inheriting the shooter's or target's scale.
  internal static void Ignite(Projectile projectile, Vector3 point) {
    var scene = ZNetScene.instance;
    var net = ZNet.instance;
    if (scene == null || net == null) return;
    var go = new GameObject("CyriBex Ember Patch");
    go.transform.SetParent(SceneRoot(scene), false);
    go.transform.position = point;
    var patch = go.AddComponent<EmberGround>();
    patch._shooter = (Player)projectile.m_owner;
    patch._fire = ArrowRules.EmberPatchFire(projectile.m_damage.m_fire);
    patch._hitFriendly = projectile.m_hitFriendly;
    patch._noDamageFriendly = projectile.m_noDamageFriendly;
    var now = Time.timeAsDouble;
    patch._next = now; patch._until = now + ArrowRules.EmberPatchSeconds;
    ShowFire(scene, point, go.transform, (float)ArrowRules.EmberPatchSeconds);
    // Sends the expiry in network time, so each receiver works out the remaining seconds against
    // its own ZNet clock.
    _rpc?.InvokeRoutedRPC(0, VisualRpc, point, net.GetTimeSeconds() + ArrowRules.EmberPatchSeconds);
  }

  // Mods can enable after arrows ignite; a disabled patch undoes itself.
  void Update() {
    double now = Time.timeAsDouble;
    // Damage is only dealt on the shooter's own client, so a patch whose shooter is gone or not
    // the local player removes itself.
    if (now >= _until || _shooter == null || _shooter != Player.m_localPlayer
        || !EmberArrow.Enabled) {
      Destroy(gameObject);
      return;
    }
    if (_fire <= 0f || !ArrowRules.EmberPatchDue(now, _next, _until)) return;
    _next = now + ArrowRules.EmberPatchInterval;
    var point = transform.position;
    bool pvp = _shooter.IsPVPEnabled();
    var characters = Character.GetAllCharacters();
    for (int i = 0; i < characters.Count; i++) {
      var target = characters[i];
      if (target == null || target.IsPlayer() || target.IsDead()) continue;
      var collider = target.GetCollider();
      // Using the closest collider point lets large creatures count from their edge. Without an
      // enabled collider, the pivot is used instead.
      var surface = collider != null && collider.enabled
        ? collider.ClosestPoint(point)
        : target.transform.position;
      if (!ArrowRules.InEmberPatch((surface - point).sqrMagnitude)) continue;
      var ai = target.GetBaseAI();
      if (!ArrowRules.EmberPatchCanHit(
          BaseAI.IsEnemy(_shooter, target), ai != null && ai.IsAggravatable(),
          pvp, _hitFriendly, _noDamageFriendly)) continue;
      ArrowImpacts.Hurt(_shooter, target, _fire, false);
    }
  }

  static Transform SceneRoot(ZNetScene scene) {
    if (_root != null) return _root;
    _root = new GameObject("CyriBex Ember Patches").transform;
    _root.SetParent(scene.transform, false);
    return _root;
  }

  // Dedicated servers have no visual manager; clients cap visuals without
  // changing the shooter's authoritative damage schedule.
  static void ShowRemote(long sender, Vector3 point, double until) {
    var scene = ZNetScene.instance;
    var net = ZNet.instance;
    // Skips this peer's own broadcast, because Ignite has already shown that fire locally.
    if (_rpc is null || sender == _rpc.m_id || scene == null || net == null
        || !EmberArrow.Enabled || LootGlow.Headless
        || !(point.sqrMagnitude < float.PositiveInfinity)) return;
    double remaining = until - net.GetTimeSeconds();
    // The negated checks also reject NaN. A remaining time of 0 or less, or more than 5 seconds,
    // is ignored.
    if (!(remaining > 0d) || !(remaining <= 5d)) return;
    if (_remoteVisuals == null) {
      _remoteVisuals = new GameObject("Remote Ember Patches").transform;
      _remoteVisuals.SetParent(SceneRoot(scene), false);
    }
    if (_remoteVisuals.childCount >= MaxRemoteVisuals) return;
    ShowFire(scene, point, _remoteVisuals, (float)Math.Min(remaining, ArrowRules.EmberPatchSeconds));
  }

  static void ShowFire(ZNetScene scene, Vector3 point, Transform parent,
      float seconds) {
    if (LootGlow.Headless) return;
    if (_template == null) {
      var prefab = scene.GetPrefab("vfx_Burning");
      if (prefab == null) {
        MwLog.WarnOnce("ember patch fire", "Ember patch visual unavailable: vfx_Burning");
        return;
      }
      // Keep only the flame particles and their renderers.
      var store = new GameObject("Ember Fire Template");
      // The holder is inactive, so the cloned template's components stay dormant while they are
      // stripped.
      store.SetActive(false);
      store.transform.SetParent(SceneRoot(scene), false);
      _template = UnityEngine.Object.Instantiate(prefab, store.transform, false);
      // Only Transform, ParticleSystem, Renderer and MeshFilter are kept. DestroyImmediate removes
      // the rest before the first clone is made.
      foreach (var component in _template.GetComponentsInChildren<Component>(true))
        if (component != null && !(component is Transform)
            && !(component is ParticleSystem) && !(component is Renderer)
            && !(component is MeshFilter))
          UnityEngine.Object.DestroyImmediate(component);
      foreach (var system in _template.GetComponentsInChildren<ParticleSystem>(true)) {
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.stopAction = ParticleSystemStopAction.None;
        // Hierarchy scaling lets the doubled localScale on each clone enlarge the particles too.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        var collision = system.collision; collision.enabled = false;
        var trigger = system.trigger; trigger.enabled = false;
      }
      _template.SetActive(false);
    }
    var fire = UnityEngine.Object.Instantiate(
      _template, point + Vector3.up * 0.05f, Quaternion.identity, parent);
    fire.transform.localScale *= 2f;
    fire.SetActive(true);
    foreach (var system in fire.GetComponentsInChildren<ParticleSystem>())
      system.Play(false);
    // Each clone is removed after the patch's remaining time, even though its particles loop.
    Destroy(fire, seconds);
  }
}

}
