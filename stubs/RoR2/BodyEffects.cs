// Stand-in for the game's effects, projectiles and small helpers (RoR2, RoR2.Projectile): effects
// spawn as instances carrying their data; projectiles fly straight, hit the first world collider or
// enemy hurt box and deal their damage; camera shakes keep their values; layers and Util.
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
  // The game's physics layers: index and mask.
  public struct LayerIndex {
    public int intVal;
    public LayerMask mask => (LayerMask)(1 << intVal);
    LayerIndex(int i) { intVal = i; }
    public static readonly LayerIndex defaultLayer = new LayerIndex(0), water = new LayerIndex(4), world = new LayerIndex(11), debris = new LayerIndex(13), projectile = new LayerIndex(14), entityPrecise = new LayerIndex(22);
  }

  public static class Util {
    // One process acting as host: it has authority over every object.
    public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && NetworkServer.active;
    public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
  }

  public class EffectData {
    public Vector3 origin;
    public Quaternion rotation = Quaternion.identity;
    GameObject networkedObject;
    public void SetNetworkedObjectReference(GameObject networkedObject) { this.networkedObject = networkedObject; }
    public GameObject ResolveNetworkedObjectReference() => networkedObject;
  }
  public class EffectComponent : MonoBehaviour { public EffectData effectData; public bool applyScale; }
  public class VFXAttributes : MonoBehaviour { public bool DoNotPool; }
  public class EffectDef { public GameObject prefab { get; } public EffectDef(GameObject prefab) { this.prefab = prefab; } }
  public static class EffectManager {
    // An instance of the prefab at the data's origin and rotation, holding the data.
    public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) {
      if (!effectPrefab) return;
      var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
      var ec = go.GetComponent<EffectComponent>(); if (ec) ec.effectData = effectData;
      go.SetActive(true);
    }
  }

  public struct Wave { public float amplitude, frequency, cycleOffset; }
  /// <summary>
  /// Only holds its values: unlike the game's emitter, nothing here shakes a camera.
  /// </summary>
  public class ShakeEmitter : MonoBehaviour { public float duration, radius; public bool amplitudeTimeDecay; public Wave wave; }
}

namespace RoR2.Projectile {
  public struct FireProjectileInfo {
    public GameObject projectilePrefab, owner;
    public Vector3 position;
    public Quaternion rotation;
    public float damage, force;
    public bool crit;
    internal bool useSpeedOverride; float speed;
    public float speedOverride { get => speed; set { useSpeedOverride = value >= 0f; speed = value; } }
  }

  public class ProjectileController : MonoBehaviour { public GameObject owner; }
  public class ProjectileDamage : MonoBehaviour { public float damage, force; public bool crit; public DamageTypeCombo damageType; }
  public class ProjectileSingleTargetImpact : MonoBehaviour { public bool destroyWhenNotAlive = true, destroyOnWorld = true; }

  // Flies along its forward at desiredForwardSpeed for lifetime seconds. With a single-target
  // impact, the first hurt box of another team than its owner's takes the ProjectileDamage and the
  // first world collider ends it.
  public class ProjectileSimple : MonoBehaviour {
    public float desiredForwardSpeed = 30f, lifetime = 5f;
    float age;
    void FixedUpdate() {
      float dt = Time.fixedDeltaTime, step = desiredForwardSpeed * dt;
      age += dt;
      if (age > lifetime) { Destroy(gameObject); return; }
      Vector3 from = transform.position, dir = transform.forward;
      var impact = GetComponent<ProjectileSingleTargetImpact>();
      if (impact) {
        var pc = GetComponent<ProjectileController>(); GameObject owner = pc ? pc.owner : null;
        var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
        TeamIndex team = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.None;
        RaycastHit first = default; bool any = false;
        foreach (var h in Physics.SphereCastAll(from, .3f, dir, step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
          var hb = h.collider.GetComponent<HurtBox>();
          if (hb ? !hb.healthComponent || !hb.healthComponent.alive || hb.healthComponent.body == ownerBody || hb.teamIndex == team : h.collider.isTrigger || !impact.destroyOnWorld) continue;
          if (!any || h.distance < first.distance) { first = h; any = true; }
        }
        if (any) {
          var hb = first.collider.GetComponent<HurtBox>(); var d = GetComponent<ProjectileDamage>();
          if (hb && d && NetworkServer.active) hb.healthComponent.TakeDamage(new DamageInfo { attacker = owner, inflictor = gameObject, damage = d.damage, crit = d.crit, position = first.point, force = dir * d.force, damageType = d.damageType });
          Destroy(gameObject); return;
        }
      }
      transform.position = from + dir * step;
    }
  }

  public class ProjectileManager : MonoBehaviour {
    static ProjectileManager one;
    public static ProjectileManager instance => one ? one : one = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
    public void FireProjectile(FireProjectileInfo fireProjectileInfo) {
      var i = fireProjectileInfo;
      if (!i.projectilePrefab) return;
      var go = Object.Instantiate(i.projectilePrefab, i.position, i.rotation);
      var pc = go.GetComponent<ProjectileController>(); if (pc) pc.owner = i.owner;
      var pd = go.GetComponent<ProjectileDamage>(); if (pd) { pd.damage = i.damage; pd.force = i.force; pd.crit = i.crit; }
      var ps = go.GetComponent<ProjectileSimple>(); if (ps && i.useSpeedOverride) ps.desiredForwardSpeed = i.speedOverride;
      var tf = go.GetComponent<TeamFilter>(); var ownerTeam = i.owner ? i.owner.GetComponent<TeamComponent>() : null;
      if (tf && ownerTeam) tf.teamIndex = ownerTeam.teamIndex;
      go.SetActive(true);
      NetworkServer.Spawn(go);
    }
    /// <summary>
    /// target and damageColorIndex are dropped here, while the game carries both into the
    /// projectile's info.
    /// </summary>
    public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f) =>
      FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, speedOverride = speedOverride });
  }
}
