// Stand-in for the game's character motion and model (RoR2): the character motor (velocity, gravity,
// root motion and jumps against world colliders, done as plain capsule sweeps), facing, the model
// locator and character model, footsteps and surfaces.
using System;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
  public struct CharacterGravityParameters { public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount; }

  // The body's transform is the capsule's centre (its CapsuleCollider: radius, height, center). Each
  // fixed step: horizontal velocity eases toward moveDirection * moveSpeed, gravity pulls while
  // airborne, then the move sweeps the capsule against the world layer, sliding along walls and
  // standing on ground up to 60 degrees steep (snapping down steps while grounded). It steps after
  // the scripts of the frame (states, controllers), so what they set this step moves the body now.
  [DefaultExecutionOrder(100)]
  public class CharacterMotor : BaseCharacterController {
    public struct HitGroundInfo { public Vector3 velocity, position; public bool isValidForEffect; }
    const float Skin = .01f, Step = .3f;
    public Vector3 velocity, moveDirection, rootMotion;
    public int jumpCount;
    public float airControl = .25f;
    public CharacterGravityParameters gravityParameters { get; set; }
    public bool useGravity { get { var g = gravityParameters; return g.channeledAntiGravityGranterCount <= 0 && (g.environmentalAntiGravityGranterCount <= 0 || g.antiGravityNeutralizerCount > 0); } }
    public bool isGrounded { get; private set; }
    public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
    CharacterBody cachedBody;
    CharacterBody body => cachedBody ? cachedBody : cachedBody = GetComponent<CharacterBody>();

    void FixedUpdate() {
      if (!Motor.enabled || !hasEffectiveAuthority) return;
      float dt = Time.fixedDeltaTime;
      var b = body;
      Vector3 target = moveDirection * (b ? b.moveSpeed : 0f);
      Vector3 flat = new Vector3(velocity.x, 0f, velocity.z), change = new Vector3(target.x, 0f, target.z) - flat;
      float most = (b ? b.acceleration : 80f) * (isGrounded ? 1f : airControl) * dt;
      if (change.sqrMagnitude > most * most) change = change.normalized * most;
      velocity.x += change.x; velocity.z += change.z;
      if (useGravity && !isGrounded) velocity += Physics.gravity * dt;
      Vector3 delta = velocity * dt + rootMotion; rootMotion = Vector3.zero;
      Simulate(delta);
    }

    void Simulate(Vector3 delta) {
      var cap = GetComponent<CapsuleCollider>();
      float r = cap ? cap.radius : .5f, half = Mathf.Max(cap ? cap.height * .5f : .91f, r), low = half - r, step = Mathf.Min(Step, low);
      Vector3 offset = cap ? cap.center : Vector3.zero, pos = transform.position + offset;
      int mask = LayerIndex.world.mask;
      RaycastHit hit;
      pos = Depenetrate(pos, r, low, mask);
      // Horizontal: sweep the raised foot sphere and the head sphere, slide along what they meet.
      Vector3 h = new Vector3(delta.x, 0f, delta.z);
      for (int i = 0; i < 3 && h.sqrMagnitude > 1e-10f; i++) {
        float dist = h.magnitude; Vector3 dir = h / dist;
        bool lowHit = Physics.SphereCast(pos - Vector3.up * (low - step), r, dir, out RaycastHit a, dist + Skin, mask, QueryTriggerInteraction.Ignore);
        bool highHit = Physics.SphereCast(pos + Vector3.up * low, r, dir, out RaycastHit c, dist + Skin, mask, QueryTriggerInteraction.Ignore);
        if (!lowHit && !highHit) { pos += h; break; }
        hit = !highHit || (lowHit && a.distance < c.distance) ? a : c;
        float move = Mathf.Max(0f, hit.distance - Skin); pos += dir * move;
        Vector3 n = hit.normal; n.y = 0f;
        if (n.sqrMagnitude < 1e-6f) break;
        n.Normalize();
        h = dir * (dist - move); h -= n * Vector3.Dot(h, n);
        float vn = Vector3.Dot(velocity, n); if (vn < 0f) velocity -= n * vn;
      }
      // Vertical: up against ceilings; down onto ground, snapping down steps while grounded.
      bool unground = Time.fixedTime < Motor.ungroundUntil, grounded = false;
      Vector3 foot = pos - Vector3.up * low;
      if (delta.y > 0f) {
        if (Physics.SphereCast(pos + Vector3.up * low, r, Vector3.up, out hit, delta.y + Skin, mask, QueryTriggerInteraction.Ignore)) { pos.y += Mathf.Max(0f, hit.distance - Skin); if (velocity.y > 0f) velocity.y = 0f; }
        else pos.y += delta.y;
      } else {
        float need = -delta.y, probe = !unground && isGrounded ? step + .05f : .02f, lift = .2f;
        if (Physics.SphereCast(foot + Vector3.up * lift, r, Vector3.down, out hit, lift + need + probe + Skin, mask, QueryTriggerInteraction.Ignore)) {
          float travel = hit.distance - lift - Skin;
          if (hit.normal.y > .5f && !unground) { pos.y -= travel; grounded = true; }
          else { pos.y -= Mathf.Clamp(travel, 0f, need); if (travel < need) { float vn = Vector3.Dot(velocity, hit.normal); if (vn < 0f) velocity -= hit.normal * vn; } }
        } else pos.y -= need;
      }
      transform.position = pos - offset;
      if (grounded && !isGrounded) {
        var info = new HitGroundInfo { velocity = velocity, position = pos - Vector3.up * half, isValidForEffect = true };
        jumpCount = 0;
        if (UnityEngine.Networking.NetworkServer.active && GlobalEventManager.instance && body) GlobalEventManager.instance.OnCharacterHitGroundServer(body, info);
      } else if (!grounded && isGrounded && jumpCount < 1) jumpCount = 1;
      if (grounded && velocity.y < 0f) velocity.y = 0f;
      isGrounded = grounded;
    }

    // Pushes the capsule's two spheres out of world colliders they overlap.
    static Vector3 Depenetrate(Vector3 pos, float r, float low, int mask) {
      for (int s = -1; s <= 1; s += 2) {
        Vector3 c = pos + Vector3.up * (low * s);
        foreach (var col in Physics.OverlapSphere(c, r, mask, QueryTriggerInteraction.Ignore)) {
          Vector3 p = col.ClosestPoint(c), d = c - p; float m = d.magnitude;
          if (m < 1e-4f) { float top = 2f * (r + low); if (Physics.Raycast(c + Vector3.up * top, Vector3.down, out RaycastHit t, top, mask, QueryTriggerInteraction.Ignore) && t.collider == col) { float up = t.point.y + r - c.y; pos.y += up; c.y += up; } }
          else if (m < r) { pos += d / m * (r - m); c += d / m * (r - m); }
        }
      }
      return pos;
    }
  }

  // Facing: turns toward moveVector (the state sets it from move input or aim) and turns the model
  // base (targetTransform) to match.
  public class CharacterDirection : MonoBehaviour {
    public Vector3 moveVector;
    public Transform targetTransform;
    public float turnSpeed = 720f;
    float yaw;
    public Vector3 forward {
      get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
      set { value.y = 0f; if (value.sqrMagnitude < 1e-6f) return; yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; Apply(); }
    }
    void Awake() { yaw = (targetTransform ? targetTransform : transform).eulerAngles.y; }
    void FixedUpdate() {
      Vector3 v = new Vector3(moveVector.x, 0f, moveVector.z);
      if (v.sqrMagnitude < 1e-6f) return;
      float turn = Mathf.Repeat(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg - yaw + 180f, 360f) - 180f, most = turnSpeed * Time.fixedDeltaTime;
      yaw += Mathf.Clamp(turn, -most, most); Apply();
    }
    void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
  }

  public class RigidbodyMotor : MonoBehaviour {}

  public class ModelLocator : MonoBehaviour { public Transform modelTransform, modelBaseTransform; public Transform modelParentTransform => modelBaseTransform; }

  public class ItemDisplayRuleSet : ScriptableObject {}

  public class CharacterModel : MonoBehaviour {
    [Serializable] public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public ShadowCastingMode defaultShadowCastingMode; public bool ignoreOverlays; }
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }
    public CharacterBody body;
    public VisibilityLevel visibility = VisibilityLevel.Visible;
    public ItemDisplayRuleSet itemDisplayRuleSet;
    public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
  }

  // As in the game, a body's model wears the body's skin (its loadout's) from its start.
  public class ModelSkinController : MonoBehaviour {
    public SkinDef[] skins = new SkinDef[0];
    void Start() { var model = GetComponent<CharacterModel>(); var body = model ? model.body : null; if (body && body.skinIndex < skins.Length) skins[body.skinIndex].Apply(gameObject); }
  }

  public class FootstepHandler : MonoBehaviour { public string baseFootstepString; }

  public class SurfaceDef : ScriptableObject { public string materialSwitchString; }
  public class SurfaceDefProvider : MonoBehaviour {
    public SurfaceDef surfaceDef;
    public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position) { var p = collider ? collider.GetComponent<SurfaceDefProvider>() : null; return p ? p.surfaceDef : null; }
  }
}
